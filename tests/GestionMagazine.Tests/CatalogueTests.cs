/*
 * Exercises the catalogue services against the per-test database: products and barcodes, clients,
 * purchases with their fees and average cost, stock adjustments, default settings, and backup and
 * restore. Each test builds its data through the services themselves, so it also checks how they
 * work together, for example a purchase changing a product's stock and cost, and a stock movement
 * blocking the purchase's deletion.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class CatalogueTests : Base
{
    /// <summary>
    /// Registers a product with purchase price 5, sale price 9 and the given barcodes, and returns
    /// its Id.
    /// </summary>
    private int Produit(string nom, string reference, params string[] codes) =>
        new ProduitService(Ctx).Enregistrer(new SaisieProduit { Nom = nom, Reference = reference, PrixAchat = 5, PrixVente = 9, CodesBarres = codes.ToList() }).Id;

    [Fact]
    public void Produits_et_codes_barres_uniques()
    {
        var produits = new ProduitService(Ctx);
        int stylo = Produit("Stylo", "ST-1", "6130001", "6130002");
        Assert.Equal(stylo, produits.TrouverParCode("6130002")!.Id);

        // References and barcodes share one space: a used reference, a reference equal to an
        // existing barcode, and a barcode equal to an existing reference each give exactly one
        // error.
        Assert.Equal("Erreur.ReferenceExiste", produits.Enregistrer(new SaisieProduit { Nom = "Crayon", Reference = "ST-1" }).Erreurs.Single().Cle);
        Assert.Equal("Erreur.ReferenceEstCode", produits.Enregistrer(new SaisieProduit { Nom = "Crayon", Reference = "6130001" }).Erreurs.Single().Cle);
        Assert.Equal("Erreur.CodeExiste", produits.Enregistrer(new SaisieProduit { Nom = "Crayon", Reference = "CR-1", CodesBarres = { "ST-1" } }).Erreurs.Single().Cle);

        // Modifier son propre produit n'est pas un doublon ; un code retiré disparaît.
        Assert.True(produits.Enregistrer(new SaisieProduit { Id = stylo, Nom = "Stylo bleu", Reference = "ST-1", CodesBarres = { "6130001" } }).Ok);
        Assert.Null(produits.TrouverParCode("6130002"));

        int gomme = Produit("Gomme", "GO-1");
        Assert.True(produits.Supprimer(gomme).Ok);
    }

    [Fact]
    public void Client_de_passage_unique_et_protege()
    {
        var clients = new ClientService(Ctx);
        // Calling it twice still leaves a single walk-in client, which cannot be deleted.
        clients.AssurerClientPassage();
        clients.AssurerClientPassage();
        var passage = Assert.Single(clients.Lister());
        Assert.Equal("Erreur.PassageProtege", clients.Supprimer(passage.Id).Erreurs.Single().Cle);

        var r = clients.Enregistrer(new Client { Nom = "Benali", NumeroCcp = "0012 3456", CleCcp = "", Nin = "123" });
        // The client has a CCP with an empty key, yet the only error reported is the NIN.
        Assert.Equal("Erreur.Nin", r.Erreurs.Single().Cle);
        Assert.Equal("Erreur.CleSansCcp", clients.Enregistrer(new Client { Nom = "Benali", CleCcp = "12" }).Erreurs.Single().Cle);
        int id = clients.Enregistrer(new Client { Nom = "Benali", NumeroCcp = "0012 3456", CleCcp = "12" }).Id;
        // The space in the entered CCP is removed, and the key is shown after a slash.
        Assert.Equal("00123456 / 12", clients.Obtenir(id)!.CcpAffiche);
        // The walk-in client stays first in the list even after another client is added.
        Assert.Equal(ClientService.NomPassage, clients.Lister()[0].Nom);
        Assert.True(clients.Supprimer(id).Ok);
    }

    [Fact]
    public void Achats_stock_cout_moyen_et_frais()
    {
        var achats = new AchatService(Ctx);
        var fournisseurs = new FournisseurService(Ctx);
        var produits = new ProduitService(Ctx);
        int f = fournisseurs.Enregistrer(new Fournisseur { Nom = "Sarl Atlas" }).Id;
        int a = Produit("Cahier", "CA-1"), b = Produit("Classeur", "CL-1");

        // 300 de frais répartis au prorata de la valeur : 100 × 10 et 50 × 40 → 1 et 4 par unité.
        var frais = AchatService.RepartirFrais(new[] { (100, 10m), (50, 40m) }, 300);
        Assert.Equal(new[] { 1m, 4m }, frais);

        var premier = achats.Enregistrer(new SaisieAchat { FournisseurId = f, DateAchat = DateTime.Today, Lignes =
            { new() { ProduitId = a, Quantite = 100, PrixUnitaire = 10, Frais = 1, PrixVente = 15 },
              new() { ProduitId = b, Quantite = 50, PrixUnitaire = 40, Frais = 4, PrixVente = 60 } } }, null);
        Assert.True(premier.Ok);
        var second = achats.Enregistrer(new SaisieAchat { FournisseurId = f, DateAchat = DateTime.Today, Lignes =
            { new() { ProduitId = a, Quantite = 100, PrixUnitaire = 12, Frais = 0, PrixVente = 16 } } }, null);

        var cahier = produits.Obtenir(a)!;
        // Average cost (100 × 10 + 100 × 12) / 200 = 11, average fee (100 × 1 + 100 × 0) / 200 =
        // 0.5, and the sale price becomes that of the latest purchase, 16.
        Assert.Equal((200, 11m, 0.5m, 16m), (cahier.QuantiteStock, cahier.PrixAchatMoyen, cahier.FraisMoyen, cahier.PrixVente));
        var liste = achats.Lister(fournisseurId: f, filtre: "atlas");
        Assert.Equal(2, liste.Count);
        // The first purchase's total includes the fees: 100 × (10 + 1) + 50 × (40 + 4) = 3300.
        Assert.Equal(100 * 11 + 50 * 44m, liste.Single(x => x.Id == premier.Id).MontantTotal);
        Assert.Equal(12m, achats.DernierPrix(a)!.PrixUnitaire);

        // Modification : 100 → 20 au premier achat, le coût moyen est recalculé sur l'état final.
        var modif = new SaisieAchat { Id = premier.Id, FournisseurId = f, DateAchat = DateTime.Today, Lignes =
            { new() { ProduitId = a, Quantite = 20, PrixUnitaire = 10, Frais = 1, PrixVente = 15 },
              new() { ProduitId = b, Quantite = 50, PrixUnitaire = 40, Frais = 4, PrixVente = 60 } } };
        Assert.True(achats.Enregistrer(modif, null).Ok);
        cahier = produits.Obtenir(a)!;
        // Stock is 20 + 100 = 120, and the cost is (20 × 10 + 100 × 12) / 120 = 11.666…, rounded
        // to 11.67.
        Assert.Equal((120, 11.67m), (cahier.QuantiteStock, cahier.PrixAchatMoyen));
        var mouvements = new StockService(Ctx).Mouvements(a);
        // Movements come newest first: the modification, then the two purchases.
        Assert.Equal(new[] { "achat_modifie", "achat", "achat" }, mouvements.Select(m => m.Type));
        Assert.Equal(120, mouvements[0].StockApres);

        // Refus : date future, stock déjà sorti, fournisseur utilisé, produit utilisé.
        modif.DateAchat = DateTime.Today.AddDays(1);
        Assert.Equal("Erreur.DateFuture", achats.Enregistrer(modif, null).Erreurs.Single().Cle);
        // Removing 10 units of the binder takes stock that came from the first purchase, which is
        // why deleting that purchase is then refused.
        Assert.True(new StockService(Ctx).Ajuster(b, 10, "abime", null, null).Ok);
        Assert.Equal("Erreur.StockDejaVendu", achats.Supprimer(premier.Id, null).Erreurs.Single().Cle);
        Assert.Equal("Erreur.FournisseurUtilise", fournisseurs.Supprimer(f).Erreurs.Single().Cle);
        Assert.Equal("Erreur.ProduitUtilise", produits.Supprimer(a).Erreurs.Single().Cle);

        Assert.True(achats.Supprimer(second.Id, null).Ok);
        cahier = produits.Obtenir(a)!;
        // Once the second purchase is gone, only the modified first one remains: 20 units at cost
        // 10 with a fee of 1.
        Assert.Equal((20, 10m, 1m), (cahier.QuantiteStock, cahier.PrixAchatMoyen, cahier.FraisMoyen));
    }

    [Fact]
    public void Ajustement_de_stock_et_parametres_par_defaut()
    {
        var stock = new StockService(Ctx);
        int p = Produit("Agrafeuse", "AG-1");
        // The product has no stock yet, so adjusting even one unit is refused.
        Assert.Equal("Erreur.QuantiteSuperieureStock", stock.Ajuster(p, 1, "perdu", null, null).Erreurs.Single().Cle);
        new AchatService(Ctx).Enregistrer(new SaisieAchat { FournisseurId = new FournisseurService(Ctx).Enregistrer(new Fournisseur { Nom = "Atlas" }).Id,
            Lignes = { new() { ProduitId = p, Quantite = 8, PrixUnitaire = 3, PrixVente = 5 } } }, null);
        // The reason "vole" given without a comment is refused.
        Assert.Equal("Erreur.MotifObligatoire", stock.Ajuster(p, 1, "vole", null, null).Erreurs.Single().Cle);
        Assert.Equal("Erreur.QuantitePositive", stock.Ajuster(p, 0, "perdu", null, null).Erreurs.Single().Cle);
        // The comment is stored trimmed, and the 8 units bought drop to 3.
        Assert.True(stock.Ajuster(p, 5, "perime", "  date passée ", 1).Ok);
        var m = stock.Mouvements(p, type: "ajustement").Single();
        Assert.Equal((-5, 3, "perime", "date passée"), (m.Quantite, m.StockApres, m.Reference, m.Commentaire));
        // With 3 left, the product is the only one listed among the stock alerts.
        Assert.Equal(p, stock.Etat(alertesSeulement: true).Lignes.Single().Id);

        var parametres = new ParametresService(Ctx);
        parametres.Ecrire(ParametresMagasin.CcpAnnexe, "");
        // The setting was already written as empty, and filling in the defaults does not overwrite
        // it.
        ParametresMagasin.AssurerDefauts(parametres);
        Assert.Equal("", parametres.Lire(ParametresMagasin.CcpAnnexe));
        Assert.All(ParametresMagasin.Defauts.Keys, k => Assert.True(parametres.Existe(k)));
        Assert.Equal(ParametresMagasin.Defauts[ParametresMagasin.ClausesFr], parametres.Lire(ParametresMagasin.ClausesFr));
    }

    [Fact]
    public void Sauvegarde_controle_et_restauration()
    {
        var clients = new ClientService(Ctx);
        clients.Enregistrer(new Client { Nom = "Avant" });
        var heure = new DateTime(2026, 6, 1, 8, 0, 0);
        // Each call of the clock returns a time one minute later than the previous one, so
        // successive backups get different times.
        var sauvegardes = new SauvegardeService(Chemin, Path.Combine(Dossier, "sauvegardes"), () => heure = heure.AddMinutes(1));
        string copie = sauvegardes.Sauvegarder();
        Assert.True(SauvegardeService.EstIntegre(copie));
        Assert.Single(sauvegardes.Lister());

        clients.Enregistrer(new Client { Nom = "Après" });
        string autre = Path.Combine(Dossier, "autre.db");
        File.WriteAllText(autre, "pas une base");
        // A file that is not a database fails the check, and restoring from it throws.
        Assert.False(SauvegardeService.EstBaseValide(autre));
        Assert.Throws<InvalidOperationException>(() => sauvegardes.Restaurer(autre));

        // Restoring first saves the current database, which is why two backups are then listed,
        // and it returns that copy's path; the client "Après" added after the first backup is
        // gone.
        string avantRestauration = sauvegardes.Restaurer(copie);
        Assert.Equal(new[] { "Avant" }, clients.Lister().Select(c => c.Nom));
        Assert.Equal(2, sauvegardes.Lister().Count);
        Assert.True(SauvegardeService.EstIntegre(avantRestauration));
    }
}
