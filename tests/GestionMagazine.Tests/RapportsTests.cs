/*
 * Checks report and dashboard figures against one scenario that Preparer builds at the start of
 * each test: a purchase into stock, a cash sale, and an instalment sale paid by a down payment, by
 * hand and by a postal import. RapportService produces yearly payment grids, client statements,
 * sales, purchases and profit. TableauBordService produces the daily dashboard. A last test checks
 * the limits of the instalment scale in FaciliteService.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class RapportsTests : Base
{
    private static readonly DateTime Auj = DateTime.Today;
    /// <summary>
    /// Ids filled by Preparer and read by the assertions.
    /// </summary>
    private int _produit, _client, _comptant, _facilite;

    /// <summary>
    /// Achat de 10 frigos à 50 (+5 de frais) ; client Benali (CCP 12345678) : une vente au comptant
    /// de 2 × 100 payée, une vente en 3 tranches de 100 avec 40 d'apport, 20 versés à la main et
    /// 20 importés d'un relevé postal.
    /// </summary>
    private void Preparer()
    {
        var parametres = new ParametresService(Ctx);
        parametres.Ecrire(ParametresMagasin.CcpCreancier, "1234567");
        _produit = new ProduitService(Ctx).Enregistrer(new SaisieProduit { Nom = "Frigo", Reference = "F1", PrixVente = 100, SeuilAlerte = 8 }).Id;
        int f = new FournisseurService(Ctx).Enregistrer(new Fournisseur { Nom = "Atlas" }).Id;
        new AchatService(Ctx).Enregistrer(new SaisieAchat { FournisseurId = f, Lignes = { new() { ProduitId = _produit, Quantite = 10, PrixUnitaire = 50, Frais = 5, PrixVente = 100 } } }, null);
        _client = new ClientService(Ctx).Enregistrer(new Client { Nom = "Benali", Prenom = "Aïcha", NumeroCcp = "12345678" }).Id;
        var facilite = new FaciliteService(Ctx);
        facilite.EnregistrerOption(0, 3, 0);
        var ventes = new VenteService(Ctx);
        _comptant = ventes.Enregistrer(new SaisieVente { ClientId = _client, MontantVerse = 200, Lignes = { new() { ProduitId = _produit, Quantite = 2, PrixUnitaire = 100 } } }, null).Id;
        _facilite = ventes.Enregistrer(new SaisieVente { ClientId = _client, TypeVente = "facilite", NbTranches = 3, MontantVerse = 40,
            DatePremiereEcheance = Auj.AddMonths(1), Lignes = { new() { ProduitId = _produit, Quantite = 1, PrixUnitaire = 100 } } }, null).Id;
        facilite.ChangerDossier(_facilite, "77");
        new PaiementService(Ctx).Encaisser(_client, _facilite, 20, Auj, "especes", "", null);
        // The statement pays 20 on dossier 77 and is dated today, so it counts in the current
        // month.
        string releve = $"CREANCIER;0001234567\n{Auj:dd/MM/yyyy};PAYE;77;20,00;0012345678;BENALI AICHA;R1\n";
        Assert.True(new ImportPostalService(Ctx).Valider("releve.txt", releve, new() { [0] = _facilite }, null, "").Ok);
    }

    [Fact]
    public void Versements_de_l_annee_et_releve_client()
    {
        Preparer();
        var rapports = new RapportService(Ctx);
        // Zero-based month index into the twelve-entry Mois and Types arrays.
        int m = Auj.Month - 1;

        var annee = rapports.VersementsAnnee(Auj.Year);
        // 280 = 200 for the cash sale + 40 down payment + 20 by hand + 20 imported.
        Assert.Equal(280m, annee.Total);
        Assert.Equal(2, annee.Lignes.Count);
        var ligne = annee.Lignes.Single(l => l.Dossier == "77");
        Assert.Equal((80m, "en_cours", "12345678"), (ligne.Mois[m], ligne.Statut, ligne.Ccp));
        Assert.Equal(new[] { "apport", "import", "manuel" }, ligne.Types[m].Order());
        // For this month, manuel holds 220: the 200 cash payment plus the 20 entered by hand.
        Assert.Equal((20m, 40m, 220m), (annee.TotalTypes["import"][m], annee.TotalTypes["apport"][m], annee.TotalTypes["manuel"][m]));
        // Keeping only instalment sales leaves the contract line: 40 + 20 + 20 = 80.
        Assert.Equal(80m, Assert.Single(rapports.VersementsAnnee(Auj.Year, faciliteSeulement: true).Lignes).Total);
        Assert.Equal(20m, rapports.VersementsAnnee(Auj.Year, TypesVersement.Import).Total);
        Assert.Empty(rapports.VersementsAnnee(Auj.Year - 1).Lignes);

        var releve = rapports.Releve(_client)!;
        Assert.Equal(2, releve.Ventes.Count);
        Assert.Equal(("solde", "comptant"), (releve.Ventes[0].Statut, releve.Ventes[0].TypeVente));
        var import = releve.Versements.Single(v => v.Type == "import");
        Assert.Equal(("releve.txt", null), (import.Fichier, import.Utilisateur));
        // 300 invoiced against 280 paid leaves 20 due.
        Assert.Equal(20m, releve.Allocation.SoldeDu);
        Assert.Null(rapports.Releve(0));

        // A payment with a time of day on 31 December still counts in its year.
        using (var db = Ctx())
        {
            // The payment is added directly so its time of day is kept, and the yearly report must
            // still count it in the previous year.
            db.Paiements.Add(new Paiement { ClientId = _client, Montant = 5, DatePaiement = new DateTime(Auj.Year - 1, 12, 31, 15, 0, 0) });
            db.SaveChanges();
        }
        Assert.Equal(5m, rapports.VersementsAnnee(Auj.Year - 1).Total);
    }

    [Fact]
    public void Ventes_achats_et_benefices()
    {
        Preparer();
        var rapports = new RapportService(Ctx);

        var ventes = rapports.Ventes(Auj, Auj);
        // 3 units sold for 300 today with 280 collected leaves 20.
        Assert.Equal((300m, 280m, 20m, 3), (ventes.Total, ventes.Paye, ventes.Reste, ventes.Quantite));
        var contrat = ventes.ParVente.Single(v => v.VenteId == _facilite);
        Assert.Equal((3, 80m, 20m, false), (contrat.NbTranches, contrat.Paye, contrat.Reste, contrat.Echec));
        Assert.Equal((3, 300m, 2), (ventes.ParProduit.Single().Quantite, ventes.ParProduit.Single().ChiffreAffaires, ventes.ParProduit.Single().NbVentes));
        Assert.Single(rapports.Ventes(Auj, Auj, "comptant").ParVente);

        var achats = rapports.Achats(Auj, Auj);
        // Ten units at 50 make 500, and 5 of fees per unit make 50.
        Assert.Equal((500m, 50m), (achats.Montant, achats.Frais));

        // Marge au coût enregistré sur chaque ligne (50), même si le coût moyen change ensuite.
        new StockService(Ctx).Ajuster(_produit, 1, "abime", null, null);
        Assert.True(new FaciliteService(Ctx).MarquerEchec(_facilite, Auj, "refus", null, null).Ok);
        var b = rapports.Benefices(Auj, Auj);
        // Margin (100 - 50) × 3 = 150; fees 5 × 3 = 15; the damaged unit costs 50; the failed
        // contract loses its unpaid 20.
        Assert.Equal((300m, 150m, 15m, 50m, 20m), (b.ChiffreAffaires, b.Marge, b.Frais, b.PertesAjustement, b.PertesEchec));
        // 65 = 150 - 15 - 50 - 20.
        Assert.Equal(65m, b.NetApresPertes);
        Assert.True(rapports.Ventes(Auj, Auj).ParVente.Single(v => v.VenteId == _facilite).Echec);
    }

    [Fact]
    public void Tableau_de_bord()
    {
        Preparer();
        var tableau = new TableauBordService(Ctx);

        var jour = tableau.Jour(Auj);
        Assert.Equal((2, 300m, 1, 1, 280m), (jour.NbVentes, jour.MontantVentes, jour.NbComptant, jour.NbFacilite, jour.TotalEncaisse));
        // The 20 from the postal import is counted under the ccp mode.
        Assert.Equal(20m, jour.EncaisseParMode["ccp"]);
        Assert.Equal((1, 20m), (tableau.Dettes().NbClients, tableau.Dettes().Total));
        Assert.Equal(1, tableau.Facilite(Auj).ContratsActifs);
        var stock = tableau.Stock();
        // 10 bought minus 3 sold leaves 7, under the alert threshold of 8.
        Assert.Equal((1, 7), (stock.NbSousSeuil, stock.PlusUrgents.Single().Stock));
        Assert.Equal((200m, 100m), (tableau.VentesParMois(Auj)[^1].Comptant, tableau.VentesParMois(Auj)[^1].Facilite));
        Assert.Equal((3, 300m), (tableau.TopProduits(Auj).Single().Quantite, tableau.TopProduits(Auj).Single().ChiffreAffaires));
        Assert.True(tableau.ImportPostalFaitCeMois(Auj));
    }

    [Fact]
    public void Bareme_bornes_et_doublons()
    {
        var facilite = new FaciliteService(Ctx);
        // 61 tranches is out of range, and a negative surcharge is refused.
        Assert.Equal("Erreur.TranchesBornes", facilite.EnregistrerOption(0, 61, 5).Erreurs.Single().Cle);
        Assert.Equal("Erreur.MajorationBornes", facilite.EnregistrerOption(0, 6, -1).Erreurs.Single().Cle);
        int id = facilite.EnregistrerOption(0, 6, 12.345m).Id;
        // A second option for 6 tranches is a duplicate, but editing the existing option by its id
        // is accepted.
        Assert.Equal("Erreur.TranchesExiste", facilite.EnregistrerOption(0, 6, 10).Erreurs.Single().Cle);
        Assert.True(facilite.EnregistrerOption(id, 6, 10).Ok);
        Assert.Equal((6, 10m), facilite.Bareme().Select(b => (b.NbTranches, b.Majoration)).Single());
    }
}
