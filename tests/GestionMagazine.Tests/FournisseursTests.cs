using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class FournisseursTests : Base
{
    [Fact]
    public void Fournisseur_enregistre_puis_supprime()
    {
        var s = new FournisseurService(Ctx);
        var r = s.Enregistrer(new Fournisseur { Nom = "Sarl Atlas", Email = "a@b.dz" });
        Assert.True(r.Ok);
        Assert.Single(s.Lister("atlas"));
        Assert.True(s.Supprimer(r.Id).Ok);
        Assert.Empty(s.Lister());
    }
}
