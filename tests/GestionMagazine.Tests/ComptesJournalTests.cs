/*
 * Checks the login journal that AuthService records and CompteService.Journal filters by date
 * range, outcome and a search term. Injected clocks place three attempts at 23:30 on one day and
 * one successful login an hour later on the next day, so a single-day query sees three entries and
 * a two-day query sees four.
 */
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class ComptesJournalTests : Base
{
    [Fact]
    public void Journal_filtre_periode_resultat_et_email()
    {
        var soir = new DateTime(2026, 3, 10, 23, 30, 0);
        var auth = new AuthService(Ctx, () => soir);
        Assert.Null(auth.CreerAdministrateurInitial("Amine", "amine@magasin.dz", "secret123", "secret123", "fr").Erreur);
        Assert.True(auth.Connecter("amine@magasin.dz", "secret123").Succes);
        Assert.False(auth.Connecter("amine@magasin.dz", "mauvais").Succes);
        Assert.False(auth.Connecter("inconnu@magasin.dz", "mauvais").Succes);
        // A second service with a clock one hour later puts this successful login just past
        // midnight, on the following day.
        Assert.True(new AuthService(Ctx, () => soir.AddHours(1)).Connecter("amine@magasin.dz", "secret123").Succes);

        var comptes = new CompteService(Ctx, auth);
        var jour = soir.Date;
        // The 23:30 attempts fall inside a period ending that day; the one after midnight does not.
        Assert.Equal(3, comptes.Journal(jour, jour, "tous", "").Count);
        var reussie = Assert.Single(comptes.Journal(jour, jour, "reussies", ""));
        Assert.Equal(("Amine", "ok"), (reussie.Utilisateur, reussie.Motif));
        var echecs = comptes.Journal(jour, jour, "echecs", "");
        // The two failures are told apart by Motif: an unknown address versus a wrong password for
        // a known account.
        Assert.Equal(["inconnu", "mot_de_passe"], echecs.Select(c => c.Motif).Order());
        Assert.Equal("", echecs.Single(c => c.Motif == "inconnu").Utilisateur);
        // The padded, upper-case term still matches exactly one of the three entries, so
        // surrounding spaces and case do not matter.
        Assert.Single(comptes.Journal(jour, jour, "tous", " INCONNU "));
        Assert.Equal(4, comptes.Journal(jour, jour.AddDays(1), "tous", "").Count);
    }
}
