/*
 * Builds printable WPF pages for an installment sale: the contract, the payment schedule, an
 * attestation, a payment reminder and a payment receipt. Each public method loads its data from
 * Services.Contexte, creates a new ConstructeurDocument for the language code, and appends
 * elements in reading order: header, title, body, then signatures. It returns the builder's Page.
 * Labels come from d.T and d.F keyed by the same code. Numbers, phone numbers and account numbers
 * go through ConstructeurDocument.Ltr so digits keep their order inside Arabic text. No state is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GestionMagazine.App.Outils;

namespace GestionMagazine.App.Vues.Documents;

/// Documents liés à une vente en facilité : contrat, échéancier, attestation, relance, reçu,
/// imprimés en français ou en arabe selon le code de langue.
public static class DocumentsFacilite
{
    /// <summary>
    /// Looks up both the sale and its installment contract. If either is missing it throws
    /// InvalidOperationException with the message key "Erreur.Introuvable", before any page element
    /// is created, and none of the callers here catch it.
    /// </summary>
    private static (Domaine.Vente Vente, Metier.Contrat Contrat) Charger(int venteId)
    {
        var v = Services.Contexte.Ventes.Obtenir(venteId) ?? throw new InvalidOperationException("Erreur.Introuvable");
        var contrat = Services.Contexte.Facilite.Contrat(venteId) ?? throw new InvalidOperationException("Erreur.Introuvable");
        return (v, contrat);
    }

    /// <summary>
    /// The Arabic full name is used only when the code is exactly "ar" and NomCompletAr is not
    /// null. Otherwise NomComplet is used. An empty but non-null Arabic name is kept, because only
    /// null falls back.
    /// </summary>
    private static string NomClient(Domaine.Client c, string code)
        => (code == "ar" ? c.NomCompletAr : null) ?? c.NomComplet;

    /// Numéro CCP et sa clé éventuelle, chiffres forcés de gauche à droite (`ConstructeurDocument.Ltr`).
    private static string Ccp(ConstructeurDocument d, Domaine.Client c)
        => ConstructeurDocument.Ltr(c.NumeroCcp) + (string.IsNullOrWhiteSpace(c.CleCcp) ? "" : $" {d.T("cle")} " + ConstructeurDocument.Ltr(c.CleCcp));

    /// <summary>Contrat de facilité : identification des parties, articles, clauses commerciales et
    /// signatures du vendeur et de l'acheteur.</summary>
    public static FrameworkElement Contrat(int venteId, string code)
    {
        // Page order is fixed: header, title and number, the two parties, article 1 (items),
        // article 2 (price and terms), optional article 3 (clauses), then the two signatures.
        var (v, contrat) = Charger(venteId);
        var d = new ConstructeurDocument(code);
        var p = Services.Contexte.Parametres;
        var c = v.Client;
        var echeances = contrat.Etat.Echeances;
        // With an empty schedule, both values are null, and the amount and date fields of article
        // 2 print "-".
        var premiere = echeances.FirstOrDefault();
        var derniere = echeances.LastOrDefault();
        d.Entete();
        d.Titre(d.T("contratTitre"));
        d.SousTitre($"{d.F("contratNumero", v.Numero)} — {d.F("duDate", v.DateVente.ToString("dd/MM/yyyy"))}");

        d.Paragraphe(d.T("entre"), true);
        // Identification des parties, côte à côte : vendeur à gauche, acheteur à droite.
        var moitie = new StackPanel();
        moitie.Children.Add(d.Texte(d.T("leVendeur"), gras: true));
        // The pattern { Length: > 0 } rejects both null and empty settings, so a missing shop name
        // falls back to the application name. The optional address, RC and phone lines below are
        // left out the same way.
        moitie.Children.Add(d.Texte(p.Lire("magasin_nom") is { Length: > 0 } mn ? mn : d.Ui("App.Nom")));
        if (p.Lire("magasin_adresse") is { Length: > 0 } ma) moitie.Children.Add(d.Texte(d.Auto(ma)));
        if (p.Lire("magasin_rc") is { Length: > 0 } mr) moitie.Children.Add(d.Texte(d.F("rcLigne", ConstructeurDocument.Ltr(mr))));
        if (p.Lire("magasin_telephone") is { Length: > 0 } mt) moitie.Children.Add(d.Texte(d.F("telLigne", ConstructeurDocument.Ltr(mt))));

        var acheteur = new StackPanel();
        acheteur.Children.Add(d.Texte(d.T("lAcheteur"), gras: true));
        acheteur.Children.Add(d.Texte(NomClient(c, code)));
        // Each optional buyer detail is added only when it is not null, empty or whitespace, so
        // the buyer box shrinks to the lines that are filled in.
        if (!string.IsNullOrWhiteSpace(c.Nin)) acheteur.Children.Add(d.Texte($"{d.T("nin")} : {ConstructeurDocument.Ltr(c.Nin)}"));
        if (!string.IsNullOrWhiteSpace(c.Adresse)) acheteur.Children.Add(d.Texte(d.Auto(c.Adresse)));
        if (!string.IsNullOrWhiteSpace(c.Telephone)) acheteur.Children.Add(d.Texte(d.F("telLigne", ConstructeurDocument.Ltr(c.Telephone))));
        if (!string.IsNullOrWhiteSpace(c.NumeroCcp)) acheteur.Children.Add(d.Texte($"{d.T("ccp")} : {Ccp(d, c)}"));
        if (!string.IsNullOrWhiteSpace(c.NumeroRib)) acheteur.Children.Add(d.Texte($"{d.T("rib")} : {ConstructeurDocument.Ltr(c.NumeroRib)}"));

        // Three columns: two equal default columns with a fixed 10-unit gutter between them. The
        // seller box keeps the default column 0, and the buyer box is placed explicitly in column
        // 2.
        var deux = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        deux.ColumnDefinitions.Add(new ColumnDefinition());
        deux.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        deux.ColumnDefinitions.Add(new ColumnDefinition());
        deux.Children.Add(ConstructeurDocument.Cadre(moitie));
        var colDroite = ConstructeurDocument.Cadre(acheteur);
        Grid.SetColumn(colDroite, 2);
        deux.Children.Add(colDroite);
        d.Ajouter(deux);

        d.Section(d.T("article1"));
        d.Paragraphe(d.T("objetTexte"));
        // Item table with one row per sale line. The line total is computed here as quantity ×
        // unit price, for example 3 × 1 500 = 4 500, not read from the sale.
        d.Ajouter(d.Grille(
            [
                new(d.T("produit"), 0, TextAlignment.Left),
                new(d.T("quantite"), 60, TextAlignment.Right),
                new(d.T("prixFaciliteU"), 130, TextAlignment.Right),
                new(d.T("total"), 130, TextAlignment.Right)
            ],
            v.Lignes.Select(l => new LigneGrille(
                [l.Produit.Nom, l.Quantite.ToString(), ConstructeurDocument.Ltr(Nombres.Montant(l.PrixUnitaire)),
                    ConstructeurDocument.Ltr(Nombres.Montant(l.Quantite * l.PrixUnitaire))])), avecEntete: true));

        d.Section(d.T("article2"));
        // Gross amount before discount, summed the same way as the table rows. It is shown only
        // when a discount exists.
        var avantRemise = v.Lignes.Sum(l => l.Quantite * l.PrixUnitaire);
        List<(string Cle, string Valeur, bool Accent)> paires = [];
        // With no discount (Remise 0 or less), the "total" and "remise" rows are omitted, and the
        // installment price row stands alone.
        if (v.Remise > 0)
        {
            paires.Add((d.T("total"), d.Da(avantRemise), false));
            paires.Add((d.T("remise"), $"− {d.Da(v.Remise)}", false));
        }
        // Montant de la première échéance ; la dernière, ajustée, n'est mentionnée que si elle
        // diffère de la première.
        var quotite = premiere is null ? "-" : d.Da(premiere.Montant);
        // The 0.001 tolerance ignores rounding noise. A first installment of 2 500 and a last of 2
        // 500.0004 print only 2 500, while a last of 2 400 adds the "last adjusted" note with 2
        // 400.
        if (premiere is not null && derniere is not null
            && Math.Abs(derniere.Montant - premiere.Montant) > 0.001m)
            quotite += $" {d.F("derniereAjustee", ConstructeurDocument.Ltr(Nombres.Montant(derniere.Montant)))}";
        // The remainder payable in installments is total minus down payment, for example 60 000 −
        // 10 000 = 50 000. The payment mode row always shows the CCP direct-debit label.
        paires.AddRange(new (string, string, bool)[]
        {
            (d.T("prixFacilite"), d.Da(v.MontantTotal), true),
            (d.T("apport"), d.Da(v.Apport), false),
            (d.T("resteTranches"), d.Da(v.MontantTotal - v.Apport), true),
            (d.T("nbTranches"), echeances.Count.ToString(), false),
            (d.T("montantTranche"), quotite, false),
            (d.T("premiereEcheance"), premiere?.DateEcheance.ToString("dd/MM/yyyy") ?? "-", false),
            (d.T("derniereEcheance"), derniere?.DateEcheance.ToString("dd/MM/yyyy") ?? "-", false),
            (d.T("modePaiement"), d.T("prelevementCcp"), false)
        });
        d.Ajouter(d.Valeurs(paires, 0.42));
        // Writes the contract total in words, with a small top margin separating it from the value
        // table.
        d.Ajouter(d.Texte(d.F("arreteSomme", d.EnLettres(v.MontantTotal)), marge: new Thickness(0, 7, 0, 0)));

        // Clauses contractuelles, numérotées de façon continue : articles 1 (identification),
        // 2 (prix et modalités) puis 3 (les clauses elles-mêmes).
        var clauses = (p.Lire(code == "ar" ? "contrat_clauses_ar" : "contrat_clauses_fr") ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Clauses come from the setting that matches the language, one per line. Lines that are
        // empty after trimming are dropped, and TrimEntries also removes a trailing carriage
        // return. With no clauses, article 3 is not printed at all.
        if (clauses.Length > 0)
        {
            d.Section(d.T("article3"));
            for (var i = 0; i < clauses.Length; i++) d.Paragraphe($"{i + 1}. {clauses[i]}");
            // One more numbered item, pointing to the attached schedule, follows the clauses. With
            // 4 clauses it is numbered 5.
            d.Paragraphe($"{clauses.Length + 1}. {d.T("echeancierJoint")}");
        }
        d.Signatures(d.T("signatureVendeur"), d.T("signatureAcheteur"));
        return d.Page;
    }

    /// <summary>L'échéancier autonome des échéances de la facilité et de leur état.</summary>
    public static FrameworkElement Echeancier(int venteId, string code)
    {
        string Ltr(decimal x) => ConstructeurDocument.Ltr(Nombres.Montant(x));
        var (v, contrat) = Charger(venteId);
        var d = new ConstructeurDocument(code);
        var c = v.Client;
        d.Entete();
        d.Titre(d.T("echeancierTitre"));
        // The subtitle carries today's date, because the paid and remaining columns reflect the
        // contract state at print time.
        d.SousTitre($"{d.F("venteNumero", v.Numero)} — {d.F("duDate", v.DateVente.ToString("dd/MM/yyyy"))}\n{d.F("situationAu", DateTime.Today.ToString("dd/MM/yyyy"))}");
        List<(string Cle, string Valeur, bool Accent)> infos = [(d.T("nomPrenom"), NomClient(c, code), true)];
        if (!string.IsNullOrWhiteSpace(c.NumeroCcp)) infos.Add((d.T("ccp"), Ccp(d, c), false));
        if (!string.IsNullOrWhiteSpace(c.Telephone)) infos.Add((d.T("telephone"), ConstructeurDocument.Ltr(c.Telephone), false));
        var identite = d.Valeurs(infos, 0.30);
        identite.Margin = new Thickness(0, 0, 0, 12);
        d.Ajouter(identite);
        // Status text colors by status key. A status not in this map gets no color override,
        // because the row receives a null dictionary.
        var statutCouleur = new Dictionary<string, Brush>
        {
            ["payee"] = ConstructeurDocument.Vert,
            ["retard"] = ConstructeurDocument.Rouge,
            ["a_venir"] = ConstructeurDocument.GrisTexte
        };
        List<LigneGrille> lignes = [];
        // The down payment row is shown only when there is a down payment. Payments are counted
        // against it first. For example, Apport 10 000 with Paye 6 000 shows 6 000 paid and 4 000
        // due; with Paye 25 000 it shows 10 000 and 0. The empty sixth cell keeps the row aligned
        // with the status column.
        if (v.Apport > 0)
            lignes.Add(new(["—", v.DateVente.ToString("dd/MM/yyyy") + " (" + d.T("apportLigne") + ")",
                Ltr(v.Apport), Ltr(Math.Min(v.Apport, contrat.Paye)),
                Ltr(Math.Max(0, v.Apport - contrat.Paye)), ""], false));
        // Cell index 5 is the status column, which is the only cell that gets the status color.
        foreach (var e in contrat.Etat.Echeances)
            lignes.Add(new([
                e.Numero.ToString(), e.DateEcheance.ToString("dd/MM/yyyy"), Ltr(e.Montant), Ltr(e.Paye), Ltr(e.Reste),
                d.Ui("Echeances.Statuts." + e.Statut)], false,
                statutCouleur.TryGetValue(e.Statut, out var br) ? new Dictionary<int, Brush> { [5] = br } : null));
        d.Ajouter(d.Grille(
            [
                new(d.T("numero"), 50),
                new(d.T("dateEcheance")),
                new(d.T("montant"), Alignement: TextAlignment.Right),
                new(d.T("paye"), Alignement: TextAlignment.Right),
                new(d.T("reste"), Alignement: TextAlignment.Right),
                new(d.T("statut"), 110, TextAlignment.Center)
            ],
            lignes, avecEntete: true));
        // Contract totals, with the amount due highlighted. The box is fixed at 420 units wide and
        // aligned to the left under the table.
        var totaux = d.Valeurs(
            [
                (d.T("totalContrat"), d.Da(v.MontantTotal), false),
                (d.T("totalPaye"), d.Da(contrat.Paye), false),
                (d.T("resteDu"), d.Da(contrat.Reste), true)
            ], 0.5);
        totaux.Margin = new Thickness(0, 12, 0, 0); totaux.Width = 420;
        totaux.HorizontalAlignment = HorizontalAlignment.Left;
        d.Ajouter(totaux);
        d.Signatures(d.T("signatureVendeur"), d.T("signatureAcheteur"));
        return d.Page;
    }

    /// <summary>Attestation relative à la vente, signée par le vendeur.</summary>
    public static FrameworkElement Attestation(int venteId, string code)
    {
        // Only the sale is used; the contract is loaded just so that Charger fails when the sale
        // has none.
        var (v, _) = Charger(venteId);
        var d = new ConstructeurDocument(code);
        var nom = Services.Contexte.Parametres.Lire("magasin_nom") is { Length: > 0 } mn ? mn : d.Ui("App.Nom");
        d.Entete();
        // The title is 6 units larger than the body text and centered, with wide vertical margins.
        d.Ajouter(d.Texte(d.T("attestationTitre"), d.Taille + 6, true, ConstructeurDocument.Bleu, TextAlignment.Center,
            new Thickness(0, 40, 0, 40)));
        // Three paragraphs in order: the generated text with shop, client, sale number, date and
        // amount, then two fixed texts. Each uses a slightly larger font and a bottom spacing.
        foreach (var paragraphe in new[]
        {
            d.F("attestationTexte", nom, NomClient(v.Client, code), v.Numero,
                v.DateVente.ToString("dd/MM/yyyy"), ConstructeurDocument.Ltr(Nombres.Montant(v.MontantTotal))),
            d.T("attestationLibre"), d.T("attestationUsage")
        }) d.Ajouter(d.Texte(paragraphe, d.Taille + 1.5, marge: new Thickness(0, 0, 0, 14)));
        // The left signature is empty. The right one stacks "done on" with today's date above the
        // seller label, followed by a larger signature space.
        d.Signatures("", d.F("faitLe", DateTime.Today.ToString("dd/MM/yyyy")) + "\n\n"
            + d.T("signatureVendeur"), 160);
        return d.Page;
    }

    /// <summary>Relance client : les échéances en retard et le reste dû, ou à défaut un rappel
    /// de la prochaine échéance.</summary>
    public static FrameworkElement Relance(int venteId, string code)
    {
        var (v, contrat) = Charger(venteId);
        var d = new ConstructeurDocument(code);
        var client = v.Client;
        d.Entete();
        StackPanel destinataire = new();
        destinataire.Children.Add(d.Texte(d.F("aClient", NomClient(client, code))));
        if (!string.IsNullOrWhiteSpace(client.Adresse)) destinataire.Children.Add(d.Texte(d.Auto(client.Adresse)));
        if (!string.IsNullOrWhiteSpace(client.Telephone)) destinataire.Children.Add(d.Texte(d.F("telLigne", ConstructeurDocument.Ltr(client.Telephone))));
        // The recipient block is boxed, fixed at 340 units wide and aligned to the right, like a
        // letter address.
        var adresse = ConstructeurDocument.Cadre(destinataire, new Thickness(0, 0, 0, 18));
        adresse.Width = 340;
        adresse.HorizontalAlignment = HorizontalAlignment.Right;
        d.Ajouter(adresse);
        d.Titre(d.T("relanceTitre"));
        d.Ajouter(d.Texte(d.F("objetRelance", v.Numero), gras: true, marge: new Thickness(0, 12, 0, 8)));
        d.Paragraphe(d.T("madameMonsieur"));
        // Overdue installments are picked by exact comparison of Statut with "retard". Any other
        // status counts as not overdue.
        var retard = contrat.Etat.Echeances.Where(e => e.Statut == "retard").ToList();
        // The letter takes one of two forms. If there are overdue installments, it lists them with
        // totals and asks for payment. Otherwise it only reminds the client of the balance and the
        // next due date.
        if (retard.Count > 0)
        {
            d.Paragraphe(d.F("relanceIntro", v.Numero, v.DateVente.ToString("dd/MM/yyyy")));
            // The "reste" cell (index 4) of each overdue row is colored red.
            var lignes = retard.Select(e => new LigneGrille([
                e.Numero.ToString(), e.DateEcheance.ToString("dd/MM/yyyy"),
                MontantLtr(e.Montant), MontantLtr(e.Paye), MontantLtr(e.Reste)], false, new Dictionary<int, Brush> { [4] = ConstructeurDocument.Rouge })).ToList();
            // The overdue total row is the only one with the second argument set to true. Its
            // amount is contrat.Etat.MontantRetard, followed by the whole remaining contract
            // balance.
            lignes.Add(new(["", d.T("totalImpaye"), "", "", d.Da(contrat.Etat.MontantRetard)], true, new Dictionary<int, Brush> { [4] = ConstructeurDocument.Rouge }));
            lignes.Add(new(["", d.T("resteContrat"), "", "", d.Da(contrat.Reste)], false));
            var tabl = d.Grille(
                [
                    new(d.T("numero"), 50),
                    new(d.T("dateEcheance")),
                    new(d.T("montant"), Alignement: TextAlignment.Right),
                    new(d.T("paye"), Alignement: TextAlignment.Right),
                    new(d.T("reste"), Alignement: TextAlignment.Right)
                ],
                lignes, avecEntete: true);
            tabl.Margin = new Thickness(0, 0, 0, 10);
            d.Ajouter(tabl);
            d.Paragraphe(d.T("relanceDemande"));
            d.Paragraphe(d.T("relanceIgnorer"));
        }
        else
        {
            // Rien d'impayé : simple rappel du reste dû et de la prochaine échéance.
            var prochaine = contrat.Etat.Prochaine;
            d.Paragraphe(d.F("relanceSansRetard", MontantLtr(contrat.Reste), v.Numero,
                prochaine?.DateEcheance.ToString("dd/MM/yyyy") ?? "-",
                prochaine is null ? "-" : MontantLtr(prochaine.Reste)));
            d.Paragraphe(d.T("relanceRappel"));
        }
        d.Ajouter(d.Texte(d.T("salutations"), marge: new Thickness(0, 10, 0, 0)));
        d.Signatures("", d.T("signatureVendeur"));
        return d.Page;
    }

    /// <summary>Le numéro du reçu (`REC-000123`).</summary>
    public static string NumeroRecu(int paiementId) => $"REC-{paiementId:000000}";

    /// <summary>Reçu d'encaissement : montant, client, date, et le reliquat après ce
    /// versement.</summary>
    public static FrameworkElement Recu(int paiementId, string code)
    {
        // The receipt is built from the payment alone. A missing payment throws the same "not
        // found" exception as Charger.
        var pm = Services.Contexte.Paiements.Obtenir(paiementId) ?? throw new InvalidOperationException("Erreur.Introuvable");
        var d = new ConstructeurDocument(code);
        // A payment may not be tied to a sale. In that case v stays null, and the receipt refers
        // to all of the client's sales.
        var v = pm.VenteId is int vid ? Services.Contexte.Ventes.Obtenir(vid) : null;
        // Reliquat après ce versement : le solde du client, ou celui restant sur la vente
        // concernée le cas échéant.
        var tous = Services.Contexte.Paiements.Allouer(pm.ClientId);
        // The balance after this payment depends on the sale link. Without a sale, it is the
        // client's overall amount due, clamped at zero, so a credit of −500 prints 0. With a sale,
        // it is that sale's remaining amount from the allocation, or 0 if the allocation has no
        // entry for it.
        var reliquat = v is null ? Math.Max(0, tous.SoldeDu) : tous.Vente(v.Id)?.MontantRestant ?? 0;
        var c = pm.Client;
        // A walk-in client (Passage) is named with the generic UI label in the document language
        // instead of a client name.
        var personne = c.Passage ? Langue(code, "Ventes.ClientPassage") : NomClient(c, code);
        d.Entete();
        d.Titre(d.T("recuTitre"));
        d.SousTitre(d.F("recuNumero", NumeroRecu(pm.Id)));
        d.Paragraphe(d.F("recuTexte", personne));
        // The paid amount is shown large and boxed, followed by the same amount in words in grey
        // text.
        d.Ajouter(ConstructeurDocument.Cadre(
            d.Texte(d.Da(pm.Montant), d.Taille + 6, true, null, TextAlignment.Center),
            new Thickness(0, 0, 0, 4)));
        d.Ajouter(d.Texte(d.EnLettres(pm.Montant), marge: new Thickness(0, 0, 0, 10), couleur: ConstructeurDocument.GrisTexte, alignement: TextAlignment.Center));
        List<(string Cle, string Valeur, bool Accent)> infos =
        [
            (d.T("datePaiement"), pm.DatePaiement.ToString("dd/MM/yyyy"), false),
            (d.T("modeVersement"), pm.Mode is null ? "—" : d.Ui("Modes." + pm.Mode), false),
            (d.T("venteConcernee"), v is not null ? d.F("venteNumero", v.Numero) : d.T("toutesVentes"), false)
        ];
        if (!string.IsNullOrWhiteSpace(pm.Commentaire)) infos.Add((d.T("commentaire"), d.Auto(pm.Commentaire), false));
        // The last, highlighted row is labeled as either the sale balance or the client balance,
        // matching the choice made for the balance amount.
        infos.Add((d.T(v is not null ? "resteVente" : "resteClient"), d.Da(reliquat), true));
        d.Ajouter(d.Valeurs(infos, 0.42));
        d.Signatures("", d.T("signatureCaissier"), 80);
        return d.Page;
    }

    /// <summary>
    /// Reads a UI string for an explicit language code. It is used where the text must follow the
    /// document language rather than go through the builder's document-text keys.
    /// </summary>
    private static string Langue(string code, string cle)
        => Outils.Langue.Instance.Texte(code, cle);

    /// Le montant à la mode locale, chiffres forcés de gauche à droite, sans suffixe.
    internal static string MontantLtr(decimal x) => ConstructeurDocument.Ltr(Nombres.Montant(x));
}
