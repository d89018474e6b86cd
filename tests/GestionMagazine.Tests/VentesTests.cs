/*
 * Covers sales and payments: cash sales with their stock movements, edits and deletion; instalment
 * sales with their schedule; how targeted and free payments are spread over a client's sales; and
 * the life of instalment contracts. Preparer buys ten units of one product and creates a plain
 * client. Vendre wraps VenteService.Enregistrer and switches to the instalment type, with a first
 * due date one month later, whenever a tranche count is given.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class VentesTests : Base
{
    private static readonly DateTime Auj = DateTime.Today;

    // Un produit avec 10 en stock (par un achat) et un client ordinaire.
    private (int produit, int client) Preparer()
    {
        var p = new ProduitService(Ctx).Enregistrer(new SaisieProduit { Nom = "Frigo", Reference = "FR1", PrixAchat = 50, PrixVente = 100 }).Id;
        var f = new FournisseurService(Ctx).Enregistrer(new Fournisseur { Nom = "Atlas" }).Id;
        new AchatService(Ctx).Enregistrer(new SaisieAchat { FournisseurId = f, Lignes = { new SaisieLigneAchat { ProduitId = p, Quantite = 10, PrixUnitaire = 50, PrixVente = 100 } } }, null);
        return (p, new ClientService(Ctx).Enregistrer(new Client { Nom = "Amrani" }).Id);
    }

    private ResultatVente Vendre(int client, int produit, int qte, decimal prix, decimal verse, DateTime date, int tranches = 0) =>
        new VenteService(Ctx).Enregistrer(new SaisieVente { ClientId = client, DateVente = date, MontantVerse = verse,
            TypeVente = tranches > 0 ? "facilite" : "comptant", NbTranches = tranches, DatePremiereEcheance = tranches > 0 ? date.AddMonths(1) : null,
            Lignes = { new SaisieLigneVente { ProduitId = produit, Quantite = qte, PrixUnitaire = prix } } }, null);

    private int Stock(int produit) => new ProduitService(Ctx).Obtenir(produit)!.QuantiteStock;

    [Fact]
    public void Vente_comptant_stock_paiement_modification_suppression()
    {
        var (p, client) = Preparer();
        var clients = new ClientService(Ctx);
        clients.AssurerClientPassage();
        var passage = clients.Lister().First(c => c.Passage).Id;
        var ventes = new VenteService(Ctx);

        // The walk-in client must pay in full, so 150 toward a total of 200 is refused.
        Assert.Equal("Erreur.PassageTotalite", Vendre(passage, p, 2, 100, 150, Auj).Erreurs.Single().Cle);
        var r = Vendre(passage, p, 2, 100, 250, Auj);
        // Handing over 250 for 200 records 200 paid and 50 of change, with nothing left due.
        Assert.Equal((200m, 200m, 50m, 0m), (r.MontantTotal, r.MontantPaye, r.MonnaieARendre, r.Reste));
        Assert.Equal(8, Stock(p));
        Assert.Equal(-2, new StockService(Ctx).Mouvements(p, type: "vente").Single().Quantite);
        Assert.Equal(r.Numero, new PaiementService(Ctx).Historique(passage).Single().VenteNumero);

        // Edit: only the difference goes out; delete: the stock comes back, the payment stays detached.
        var s = new SaisieVente { Id = r.Id, ClientId = passage, DateVente = Auj, Lignes = { new SaisieLigneVente { ProduitId = p, Quantite = 3, PrixUnitaire = 100 } } };
        // Raising the quantity from 2 to 3 takes one more unit, so stock goes from 8 to 7.
        Assert.True(ventes.Enregistrer(s, null).Ok);
        Assert.Equal(7, Stock(p));
        Assert.True(ventes.Supprimer(r.Id, null).Ok);
        Assert.Equal(10, Stock(p));
        // After deletion the payment remains with an empty sale number, and its 200 becomes
        // credit.
        Assert.Equal(("", 200m), new PaiementService(Ctx).Historique(passage).Select(l => (l.VenteNumero, l.Montant)).Single());
        Assert.Equal(200m, new PaiementService(Ctx).Allouer(passage).CreditRestant);

        // Past the stock: refused, unless negative stock is allowed.
        Assert.Equal("Erreur.StockInsuffisant", Vendre(client, p, 11, 100, 0, Auj).Erreurs.Single().Cle);
        new ParametresService(Ctx).Ecrire("vente_stock_negatif", "1");
        // Once vente_stock_negatif is set to 1, the same sale of 11 goes through and the stock
        // drops to -1.
        Assert.True(Vendre(client, p, 11, 100, 0, Auj).Ok);
        Assert.Equal(-1, Stock(p));
    }

    [Fact]
    public void Vente_facilite_echeancier_apport_et_arrondi()
    {
        var (p, client) = Preparer();
        new FaciliteService(Ctx).EnregistrerOption(0, 3, 10);
        // 1000.50 less a down payment of 100 leaves 900.50: 0.50 goes to the discount, 3 × 300.
        var r = Vendre(client, p, 1, 1000.50m, 100, Auj, 3);
        Assert.Equal((1000m, 100m, 900m, 0.50m), (r.MontantTotal, r.MontantPaye, r.Reste, r.ArrondiTranches));
        var v = new VenteService(Ctx).Obtenir(r.Id)!;
        Assert.Equal((0.50m, 100m, 10m), (v.Remise, v.Apport, v.Majoration!.Value));
        // The stored schedule must equal CalculsFacilite.Generer for 900 in 3 tranches from the
        // first due date, in instalment order.
        Assert.Equal(CalculsFacilite.Generer(900, 3, Auj.AddMonths(1)).Select(e => (e.DateEcheance, e.Montant)),
            v.Echeances.OrderBy(e => e.Numero).Select(e => (e.DateEcheance, e.Montant)));
    }

    [Fact]
    public void Versements_cible_libre_credit_dettes_et_mois()
    {
        var (p, client) = Preparer();
        var s = new PaiementService(Ctx);
        var v1 = Vendre(client, p, 1, 100, 0, Auj.AddDays(-10)).Id;
        var v2 = Vendre(client, p, 2, 100, 0, Auj.AddDays(-5)).Id;

        var err = s.Encaisser(client, null, 0, Auj.AddDays(1), "bitcoin", "", null);
        // A zero amount, a future date and an unknown mode are each reported, in that order.
        Assert.Equal(["Montant", "Date", "Mode"], err.Erreurs.Select(e => e.Champ));

        Assert.True(s.Encaisser(client, v2, 150, Auj, "especes", "", null).Ok);
        var libre = s.Encaisser(client, null, 180, Auj, "ccp", "", null).Id;
        // The free payment pays the older sale first, then the rest of v2, and leaves credit.
        var a = s.Allouer(client);
        // v1 owes 100 and takes 100 of the free 180; v2 owes 200, already had 150 targeted, takes
        // the remaining 50, and 30 is left over.
        Assert.Equal([(v1, 100m, 0m, 100m), (v2, 200m, 0m, 50m)], a.Ventes.Select(e => (e.Id, e.MontantPaye, e.MontantRestant, e.CreditAvant)));
        // 300 invoiced against 330 paid gives a balance of -30, which is the credit left.
        Assert.Equal((300m, 330m, -30m, 30m), (a.TotalFacture, a.TotalPaye, a.SoldeDu, a.CreditRestant));
        Assert.Empty(s.Dettes(null, false));
        // A client in credit is not listed as a debtor, but searching "amr" with the flag set
        // lists them with 30 of credit.
        Assert.Equal(30m, s.Dettes("amr", true).Single().Credit);
        Assert.Equal(2, s.VersementsDuMois(client, null, Auj).Count);
        Assert.Equal(new VenteService(Ctx).Obtenir(v2)!.Numero, s.VersementsDuMois(client, v2, Auj).Single().VenteNumero);

        Assert.True(s.SupprimerPaiement(libre).Ok);
        // With the free payment removed, 150 of the 300 over two sales is due again.
        Assert.Equal(new LigneDette(client, "Amrani", null, 300, 150, 150, 0, 2), s.Dettes(null, false).Single());

        // Targeted overpayment becomes credit; a remainder of at most 5 left by a payment is rounding.
        Assert.True(s.Encaisser(client, v1, 120, Auj, null, "", null).Ok);
        Assert.True(s.Encaisser(client, v2, 28, Auj, null, "", null).Ok);
        var e2 = s.Allouer(client).Vente(v2);
        // Paying 120 on v1, which owes 100, leaves a surplus of 20 that v2 then receives as
        // credit; v2 owed 50, so 20 of credit plus 28 paid leaves 2, which is counted as rounding.
        Assert.Equal((20m, 20m, 0m, 2m), (s.Allouer(client).Vente(v1).Surplus, e2.CreditAvant, e2.MontantRestant, e2.Arrondi));
    }

    [Fact]
    public void Contrats_statuts_echec_dossier_et_echeances_du_mois()
    {
        var (p, client) = Preparer();
        var jour = Auj;
        // The contract service reads its day from the local variable, so the test can move time
        // forward.
        var f = new FaciliteService(Ctx, () => jour);
        f.EnregistrerOption(0, 3, 0);
        var c1 = Vendre(client, p, 1, 300, 0, Auj, 3).Id;
        var c2 = Vendre(client, p, 1, 300, 0, Auj, 3).Id;
        var c3 = Vendre(client, p, 1, 300, 0, Auj, 3).Id;

        Assert.Equal("en_cours", f.Contrat(c1)!.Statut);
        jour = Auj.AddMonths(1).AddDays(1);
        // One day past the first due date with nothing paid, the contract is late.
        Assert.Equal("retard", f.Contrat(c1)!.Statut);
        new PaiementService(Ctx).Encaisser(client, c1, 300, Auj, "ccp", "", null);
        Assert.Equal("solde", f.Contrat(c1)!.Statut);
        // 300 paid settles the contract, which can then no longer be marked as failed.
        Assert.Equal("Erreur.EchecSoldee", f.MarquerEchec(c1, Auj, "refus", null, null).Erreurs.Single().Cle);

        // A dossier is not shared between active contracts, nor taken back on reactivation.
        Assert.True(f.ChangerDossier(c2, "55 5").Ok);
        // "55 5" and "555" clash, so spaces are not significant in a dossier number.
        Assert.Equal("Erreur.DossierPris", f.ChangerDossier(c3, "555").Erreurs.Single().Cle);
        Assert.True(f.MarquerEchec(c2, Auj, "refus", "injoignable", null).Ok);
        Assert.Equal("echec", f.Contrat(c2)!.Statut);
        // The failed contract's unpaid 300 counts as a loss.
        Assert.Equal(300m, new PaiementService(Ctx).Allouer(client).PerteEchec);
        Assert.True(f.ChangerDossier(c3, "555").Ok);
        // c3 now holds 555, so reactivating c2 would clash with it.
        Assert.Equal("Erreur.ConflitDossier", f.Reactiver(c2).Erreurs.Single().Cle);

        // Month of the second instalment: c1 paid, c2 failed (left out), c3 with its first one late.
        var m = Auj.AddMonths(2);
        var e = f.Echeances(m.Year, m.Month);
        Assert.Equal([(c3, 1, "retard", true), (c1, 2, "payee", false), (c3, 2, "a_venir", false)],
            e.Lignes.Select(l => (l.VenteId, l.Numero, l.Statut, l.HorsMois)).OrderBy(l => l.Item4 ? 0 : 1).ThenBy(l => l.VenteId));
        // Due this month are the second instalments of c1 and c3, 100 each; c1's is paid and c3's
        // is not, and c3's earlier 100 counts as late.
        Assert.Equal((200m, 100m, 100m, 100m), (e.DuMois, e.PayeMois, e.ResteMois, e.Retards));

        Assert.True(f.ChangerDossier(c3, null).Ok);
        Assert.True(f.Reactiver(c2).Ok);
        // After c3 frees the dossier, c2 can be reactivated, and it comes back late because its
        // first instalment has passed unpaid.
        Assert.Equal("retard", f.Contrat(c2)!.Statut);
    }
}
