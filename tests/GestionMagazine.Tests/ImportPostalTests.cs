/*
 * Tests the import of postal payment statements, a semicolon-separated text with a CREANCIER
 * header followed by one line per payment. Analyser classifies each line against stored clients
 * and contract dossier numbers. Valider records the chosen line-to-contract mapping as payments
 * and keeps an import history. Lire and CleMois are the static parsing and monthly-key helpers.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class ImportPostalTests : Base
{
    private const string Tete = "CREANCIER;0001234567\n";
    private const string Payee = "01/12/2026;PAYE;77;100,00;0012345678;BENALI AICHA;R1\n";

    /// <summary>Magasin de CCP 1234567 ; client Benali Aïcha (CCP 12345678) avec un contrat de 10 × 100, dossier 77.</summary>
    private int Contrat()
    {
        var p = new ParametresService(Ctx);
        p.Ecrire(ParametresMagasin.CcpCreancier, "1234567");
        p.Ecrire(ClesParametres.VenteStockNegatif, "1");
        var client = new ClientService(Ctx).Enregistrer(new Client { Nom = "Benali", Prenom = "Aïcha", NumeroCcp = "12345678" }).Id;
        var produit = new ProduitService(Ctx).Enregistrer(new SaisieProduit { Nom = "Frigo", Reference = "F1", PrixVente = 1000 }).Id;
        var f = new FaciliteService(Ctx);
        f.EnregistrerOption(0, 10, 0);
        var v = new VenteService(Ctx).Enregistrer(new SaisieVente { ClientId = client, TypeVente = "facilite", NbTranches = 10,
            DatePremiereEcheance = DateTime.Today, Lignes = [new() { ProduitId = produit, Quantite = 1, PrixUnitaire = 1000 }] }, null).Id;
        f.ChangerDossier(v, "77");
        return v;
    }

    [Fact]
    public void Ligne_payee_affectee_compte_au_contrat_puis_refusee_a_la_reimport()
    {
        var v = Contrat();
        var s = new ImportPostalService(Ctx);
        var fichier = Tete + Payee + "01/12/2026;IMPAYE;77;100;12345678;BENALI AICHA;R2\n";
        var a = s.Analyser(fichier);
        Assert.Equal(["paye", "impaye"], a.Lignes.Select(l => l.Section));
        // The paid line matches by CCP and dossier: its status is empty, it is importable, and it
        // offers exactly this contract.
        Assert.Equal(("", true, v), (a.Lignes[0].Statut, a.Lignes[0].Importable, Assert.Single(a.Lignes[0].Options).VenteId));

        var r = s.Valider("releve.txt", fichier, new() { [0] = v }, null, "import");
        Assert.Equal((true, 1, 100m), (r.Ok, r.NbImportees, r.Total));
        var etat = new FaciliteService(Ctx).Contrat(v)!.Etat;
        Assert.Equal((100m, 1), (etat.Paye, etat.NbPayees));
        Assert.Equal(100m, Assert.Single(s.Detail(Assert.Single(s.Historique()).Id)).Montant);

        // The same file is marked as a duplicate when imported again, and Valider skips the line
        // with a reason instead of failing.
        Assert.Equal("doublon", s.Analyser(fichier).Lignes[0].Statut);
        r = s.Valider("releve.txt", fichier, new() { [0] = v }, null, "import");
        Assert.Equal((true, 0), (r.Ok, r.NbImportees));
        Assert.Equal("Erreur.ImportDejaImportee", Assert.Single(r.Ignorees).Cle);
    }

    [Fact]
    public void Ccp_inconnu_dossier_inconnu_et_autre_creancier_bloquent()
    {
        var v = Contrat();
        var s = new ImportPostalService(Ctx);
        var fichier = Tete + "01/12/2026;PAYE;78;100;12345678;BENALI AICHA;R1\n"
            + "01/12/2026;PAYE;77;100;999;KACI OMAR;R2\n01/12/2026;PAYE;77;100;12345678;KACI OMAR;R3\n";
        var a = s.Analyser(fichier);
        // Dossier 78 is unknown, so its line is an anomaly; the other two lack a client, one
        // through the unknown CCP 999 and one through a known CCP under another name.
        Assert.Equal(["anomalie", "inconnu", "inconnu"], a.Lignes.Select(l => l.Statut));
        Assert.Equal([false, true], a.SansClient.Select(l => l.CcpConnu));
        Assert.Single(a.DossierInconnu);
        // Unresolved lines block the whole validation; the empty Paiements check below confirms
        // nothing was written.
        Assert.Equal(["Erreur.ImportSansClient", "Erreur.ImportDossierInconnu"],
            s.Valider("r.txt", fichier, new() { [0] = v }, null, "").Erreurs.Select(e => e.Cle));

        // A header naming another creditor, or no header at all, is also refused.
        Assert.Equal(["Erreur.ImportCreancier"], s.Valider("r.txt", "CREANCIER;555\n" + Payee, new() { [0] = v }, null, "").Erreurs.Select(e => e.Cle));
        Assert.Equal(["Erreur.ImportCreancierAbsent"], s.Valider("r.txt", Payee, new() { [0] = v }, null, "").Erreurs.Select(e => e.Cle));
        using var db = Ctx();
        Assert.Empty(db.Paiements);
    }

    [Fact]
    public void Ligne_illisible_signalee_et_sautee()
    {
        var r = ImportPostalService.Lire(Tete + "\n31/02/2026;PAYE;77;100;1;A;R\n01/12/2026;PAYE;77;abc;1;A;R\nbonjour\n" + Payee);
        // The blank line is skipped without a report; the impossible date, the non-numeric amount
        // and the free text are reported by their 1-based file line.
        Assert.Equal([3, 4, 5], r.Illisibles.Select(i => i.Index));
        var l = Assert.Single(r.Lignes);
        // Index counts accepted lines from 0 while Ligne is the file line, and the amount "100,00"
        // is read with a comma decimal as 100.
        Assert.Equal((0, 6, "001234567", 100m), (l.Index, l.Ligne, l.Creancier, l.Montant));
    }

    [Fact]
    public void Deux_lignes_d_un_contrat_dans_un_mois_partagent_la_cle()
    {
        var cle = ImportPostalService.CleMois(5, null, new DateTime(2026, 3, 1));
        // The key depends on the contract and the calendar month, not on the day.
        Assert.Equal(cle, ImportPostalService.CleMois(5, null, new DateTime(2026, 3, 28)));
        Assert.NotEqual(cle, ImportPostalService.CleMois(5, null, new DateTime(2026, 4, 1)));
        Assert.NotEqual(cle, ImportPostalService.CleMois(6, null, new DateTime(2026, 3, 1)));
    }
}
