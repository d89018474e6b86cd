/*
 * Builds printable report pages: an annual grid of installment payments, a client statement, a
 * profit report, a sales summary and a purchase summary. Each public method creates a
 * ConstructeurDocument for the language code and calls Entete, Titre and SousTitre. It then adds
 * value tables built with Valeurs and grids built with Grille, and returns the builder's Page. The
 * private helpers format grid amounts, translate status keys, fill the period template and build
 * the label/amount/total tuples that Valeurs takes. Labels come from d.Ui, d.T or
 * Langue.Instance.FormatEn with the same code, so one call yields a page in a single language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using GestionMagazine.App.Outils;

namespace GestionMagazine.App.Vues.Documents;
public static class DocumentsRapports
{
    /// <summary>
    /// Grid amounts go through Nombres.Montant and are then wrapped by Ltr; the Valeurs tables use
    /// d.Da for their amounts instead.
    /// </summary>
    static string M(decimal x) => ConstructeurDocument.Ltr(Nombres.Montant(x));
    /// <summary>
    /// An empty status gives an empty cell without any lookup; any other value is translated under
    /// the "Facilite.Statuts." prefix.
    /// </summary>
    static string Statut(ConstructeurDocument d, string s) => s == "" ? "" : d.Ui("Facilite.Statuts." + s);
    /// <summary>
    /// Fills the {0} and {1} placeholders of the translated template with the two dates, each
    /// written as two-digit day, two-digit month and four-digit year separated by slashes.
    /// </summary>
    static string Periode(ConstructeurDocument d, DateTime debut, DateTime fin) =>
        d.Ui("Rapports.S.periode").Replace("{0}", debut.ToString("dd/MM/yyyy")).Replace("{1}", fin.ToString("dd/MM/yyyy"));
    /// <summary>
    /// Returns the (label, amount text, total flag) tuple that Valeurs takes; the flag is false
    /// unless a caller passes true.
    /// </summary>
    static (string, string, bool) Ligne(ConstructeurDocument d, string cle, decimal montant, bool total = false) => (d.Ui(cle), d.Da(montant), total);

    /// <summary>
    /// Annual payment grid with one row per filtered line: four descriptive columns, one column per
    /// month, a total column, and a final year-total row.
    /// </summary>
    public static FrameworkElement Versements(Metier.RapportVersementsAnnee r, string filtre, string type,
        string code, string ccp = "")
    {
        var d = new ConstructeurDocument(code, 1123, 26);
        // The grid has seventeen columns, so this page sets a font size of 9 and a 3-unit cell
        // padding on every side.
        TextElement.SetFontSize(d.Page, 9); d.PaddingCellule = new Thickness(3, 3, 3, 3);
        d.Entete();
        d.Titre(Langue.Instance.FormatEn(code, "Rapports.annuelTitre", r.Annee));
        // All later content, including the subtitle counts and the year totals, is built from the
        // filtered lines t and not from the whole report.
        var t = r.Filtrer(filtre, ccp);
        // The summary counts distinct ClientId values and lines; for example, three lines
        // belonging to two clients give the arguments (2, 3).
        var sous = d.Ui("Rapports.faciliteSeulement") + " — " + Langue.Instance.FormatEn(code, "Rapports.resume", t.Select(l => l.ClientId).Distinct().Count(), t.Count);
        // Here type only adds a label to the subtitle; it is not passed to Filtrer. The CCP label
        // below is added only when ccp is non-empty.
        if (type != "") sous += " — " + d.Ui("Rapports.types." + type);
        if (ccp != "") sous += " — CCP « " + ConstructeurDocument.Ltr(ccp) + " »";
        // The legend pairs each payment type's letter with its name, in TypesVersement.Tous order,
        // separated by middle dots.
        d.SousTitre(sous + "\n" + d.Ui("Rapports.legende") + " " +
            string.Join("  ·  ", Metier.TypesVersement.Tous.Select(x => d.Ui("Rapports.lettres." + x) + " = " + d.Ui("Rapports.types." + x))));

        // MoisCourts is split on '|' and each piece becomes a right-aligned month header. The data
        // cells always use indices 0 to 11, so the headers line up with the data only when the
        // list has twelve entries.
        var mois = d.Ui("Rapports.MoisCourts").Split('|');
        var colonnes = new List<ColonneGrille>
        {
            new(d.Ui("Ventes.Client"), 0, TextAlignment.Left), new("CCP", 104, TextAlignment.Left),
            new(d.Ui("Rapports.vente"), 92, TextAlignment.Left), new(d.Ui("Produits.Statut"), 50, TextAlignment.Left),
        };
        colonnes.AddRange(mois.Select(m => new ColonneGrille(m, 56, TextAlignment.Right)));
        colonnes.Add(new(d.Ui("Rapports.Total"), 72, TextAlignment.Right));

        // A month with a zero amount stays blank. Otherwise the cell shows the amount, then on a
        // second line the letters of the types paid that month, in Tous order whatever the order
        // of the set.
        string cell(decimal montant, HashSet<string> types)
        {
            if (montant == 0) return "";
            return M(montant) + "\n" + string.Concat(Metier.TypesVersement.Tous.Where(types.Contains).Select(x => d.Ui("Rapports.lettres." + x)));
        }
        // When Vente is null the row shows the general-debt label. When Dossier is non-null a
        // second line with the dossier is added. The row ends with the twelve month cells and the
        // line total.
        var lignes = t.Select(l => new LigneGrille(new[]
        {
                l.Client, ConstructeurDocument.Ltr(l.Ccp), (l.Vente ?? d.Ui("Rapports.detteGenerale")) + (l.Dossier != null
                    ? "\n" + Langue.Instance.FormatEn(code, "Rapports.dossier", l.Dossier) : ""), Statut(d, l.Statut)
            }.Concat(Enumerable.Range(0, 12).Select(m => cell(l.Mois[m], l.Types[m]))).Append(M(l.Total)).ToArray())).ToList();
        // Monthly totals come from the filtered lines. Zero months stay blank, and the grand total
        // is the sum of the twelve monthly totals.
        var totaux = Metier.RapportVersementsAnnee.TotauxMois(t);
        lignes.Add(new LigneGrille(new[] { d.Ui("Rapports.totalAnnee"), "", "", "" }
            .Concat(totaux.Select(m => m == 0 ? "" : M(m))).Append(M(totaux.Sum())).ToArray(), true));
        d.Ajouter(d.Grille(colonnes, lignes, true));
        return d.Page;
    }

    /// <summary>
    /// Client statement: key figures first, then a grid of the client's sales and a grid of their
    /// payments.
    /// </summary>
    public static FrameworkElement Releve(Metier.ReleveClient r, string code)
    {
        var d = new ConstructeurDocument(code);
        var c = r.Client;
        d.Entete();
        d.Titre(d.Ui("Rapports.clientPdfTitre"));
        // For the "ar" code the Arabic full name is used, falling back to NomComplet when it is
        // null.
        d.SousTitre(code == "ar" ? c.NomCompletAr ?? c.NomComplet : c.NomComplet);
        var lignes = new List<(string, string, bool)>();
        // The CCP row appears only when CcpAffiche is non-null; the phone row appears only when
        // Telephone is not blank.
        if (c.CcpAffiche is { } ccp) lignes.Add(("CCP", ConstructeurDocument.Ltr(ccp), false));
        if (!string.IsNullOrWhiteSpace(c.Telephone)) lignes.Add((d.T("telephone"), ConstructeurDocument.Ltr(c.Telephone), false));
        var a = r.Allocation;
        lignes.Add(Ligne(d, "Rapports.TotalFacture", a.TotalFacture));
        lignes.Add(Ligne(d, "Rapports.TotalPaye", a.TotalPaye));
        // Each payment type with a positive amount gets an indented sub-line under the total paid,
        // in Tous order. This requires ParType to hold an entry for every type in Tous.
        foreach (var type in Metier.TypesVersement.Tous.Where(t => r.ParType[t] > 0))
            lignes.Add(("   " + d.Ui("Rapports.types." + type), d.Da(r.ParType[type]), false));
        // Credit and failure-loss rows appear only when their value is positive.
        if (a.CreditRestant > 0) lignes.Add(Ligne(d, "Rapports.Credit", a.CreditRestant));
        if (a.PerteEchec > 0) lignes.Add(Ligne(d, "Rapports.PerteEchec", a.PerteEchec));
        // The balance is floored at zero: a SoldeDu of -200 is shown as 0. The row is flagged as a
        // total.
        lignes.Add(Ligne(d, "Rapports.SoldeDu", Math.Max(0, a.SoldeDu), true));
        var gT = d.Valeurs(lignes, 0.5); gT.Width = 460; gT.HorizontalAlignment = HorizontalAlignment.Left;
        d.Ajouter(gT);

        // The sale type is shown as Facilite only when TypeVente is exactly "facilite"; every
        // other value is shown as Comptant.
        d.Section(d.Ui("Rapports.ventesClient"));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("Rapports.vente"), 110, TextAlignment.Left), new(d.Ui("App.Date"), 80, TextAlignment.Center),
                new(d.Ui("Rapports.typeVente"), 0, TextAlignment.Left), new(d.T("total"), 90, TextAlignment.Right),
                new(d.T("paye"), 90, TextAlignment.Right), new(d.T("reste"), 90, TextAlignment.Right),
                new(d.T("statut"), 80, TextAlignment.Left),
            }, r.Ventes.Select(v => new LigneGrille(new[]
            {
                v.Etat.Numero, v.Etat.DateVente.ToString("dd/MM/yyyy"),
                d.Ui(v.TypeVente == "facilite" ? "Rapports.Facilite" : "Rapports.Comptant"),
                M(v.Etat.MontantTotal), M(v.Etat.MontantPaye), M(v.Etat.MontantRestant), Statut(d, v.Statut),
            })), true));

        // A payment with a null Mode has an empty mode cell. A payment with no VenteNumero shows
        // the general-debt label.
        d.Section(d.Ui("Rapports.versementsClient"));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("App.Date"), 80, TextAlignment.Center), new(d.T("montant"), 95, TextAlignment.Right),
                new(d.Ui("Ventes.Mode"), 80, TextAlignment.Left), new(d.Ui("Rapports.Origine"), 110, TextAlignment.Left),
                new(d.Ui("Rapports.vente"), 0, TextAlignment.Left),
            }, r.Versements.Select(p => new LigneGrille(new[]
            {
                p.Date.ToString("dd/MM/yyyy"), M(p.Montant),
                p.Mode is { } m ? d.Ui("Modes." + m) : "",
                d.Ui("Rapports.types." + p.Type), p.VenteNumero ?? d.Ui("Rapports.detteGenerale"),
            })), true));
        return d.Page;
    }

    /// <summary>
    /// Profit report for a period: a value table going from revenue down to profit after losses,
    /// then a per-product grid and a per-sale grid.
    /// </summary>
    public static FrameworkElement Benefices(Metier.RapportBenefices r, DateTime debut, DateTime fin, string code)
    {
        var d = new ConstructeurDocument(code);
        d.Entete();
        d.Titre(d.Ui("Rapports.S.beneficeTitre"));
        d.SousTitre(Periode(d, debut, fin));
        // The gross-profit label carries the margin percentage with one decimal, formatted with
        // the current culture. For example, 23.456 gives "23.5 %" with a dot separator. Net profit
        // and profit after losses are flagged as totals.
        var gB = d.Valeurs(new[]
        {
                Ligne(d, "Rapports.S.chiffreAffaires", r.ChiffreAffaires),
                Ligne(d, "Rapports.S.coutEstime", r.Cout),
                (d.Ui("Rapports.S.beneficeBrut") + " (" + ConstructeurDocument.Ltr(r.MargePourcent.ToString("0.0") + " %") + ")", d.Da(r.Marge), false),
                Ligne(d, "Rapports.S.fraisTotal", r.Frais),
                Ligne(d, "Rapports.S.beneficeNet", r.Net, true),
                Ligne(d, "Rapports.S.pertes", r.PertesAjustement),
                Ligne(d, "Rapports.S.pertesEchec", r.PertesEchec),
                Ligne(d, "Rapports.S.beneficeApresPertes", r.NetApresPertes, true),
            }, 0.6); gB.Width = 480; gB.HorizontalAlignment = HorizontalAlignment.Left;
        d.Ajouter(gB);

        // Products with zero or negative quantity are left out of this grid.
        d.Section(d.Ui("Rapports.S.detailParProduit"));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.T("produit"), 0, TextAlignment.Left), new(d.T("quantite"), 50, TextAlignment.Right),
                new(d.Ui("Rapports.S.chiffreAffaires"), 105, TextAlignment.Right),
                new(d.Ui("Rapports.S.beneficeCol"), 95, TextAlignment.Right),
                new(d.Ui("Rapports.S.fraisSupp"), 85, TextAlignment.Right),
                new(d.Ui("Rapports.S.beneficeMoinsFrais"), 105, TextAlignment.Right),
            }, r.ParProduit.Where(p => p.Quantite > 0).Select(p => new LigneGrille(new[]
            { p.Nom, p.Quantite.ToString(), M(p.ChiffreAffaires), M(p.Marge), M(p.Frais), M(p.Net) })), true));

        // This per-sale grid has no total row, unlike the grids in Ventes and Achats.
        d.Section(d.Ui("Rapports.S.syntheseVenteTitre"));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("Rapports.vente"), 105, TextAlignment.Left), new(d.Ui("App.Date"), 75, TextAlignment.Center),
                new(d.Ui("Ventes.Client"), 0, TextAlignment.Left), new(d.Ui("Rapports.S.chiffreAffaires"), 95, TextAlignment.Right),
                new(d.Ui("Rapports.S.beneficeCol"), 85, TextAlignment.Right),
                new(d.Ui("Rapports.S.beneficeMoinsFrais"), 95, TextAlignment.Right),
            }, r.ParVente.Select(v => new LigneGrille(new[]
            { v.Numero, v.DateVente.ToString("dd/MM/yyyy"), v.Client, M(v.ChiffreAffaires), M(v.Marge), M(v.Net) })), true));
        return d.Page;
    }

    /// <summary>
    /// Sales summary. Here type is display text for the subtitle, and typeTexte supplies the type
    /// cell of each sale row.
    /// </summary>
    public static FrameworkElement Ventes(Metier.RapportVentes r, DateTime debut, DateTime fin, string code, string type,
        string? client, string? filtreProduit, Func<Metier.SyntheseVente, string> typeTexte)
    {
        var d = new ConstructeurDocument(code);
        d.PaddingCellule = new Thickness(5, 4, 5, 4);
        d.Entete();
        d.Titre(d.Ui("Rapports.syntheseVenteTitre"));
        d.SousTitre(Periode(d, debut, fin) + "  ·  " + type);
        // The client line is added only when client is non-null, centered below the subtitle.
        if (client != null) d.Paragraphe(d.Ui("Ventes.Client") + " : " + d.Auto(client), false, null, TextAlignment.Center);
        var gV = d.Valeurs(new[]
        {
                Ligne(d, "Rapports.S.chiffreAffaires", r.Total),
                Ligne(d, "Facture.Paye", r.Paye),
                Ligne(d, "Facture.Reste", r.Reste, true),
            }, 0.6); gV.Width = 420; gV.HorizontalAlignment = HorizontalAlignment.Left; gV.Margin = new Thickness(0, 0, 0, 12);
        d.Ajouter(gV);
        var lignesVentes = r.ParVente.Select(v => new LigneGrille(new[]
        {
                v.Numero, v.DateVente.ToString("dd/MM/yyyy"), d.Auto(v.Client),
                typeTexte(v), ConstructeurDocument.Ltr(v.Quantite.ToString()), M(v.Total), M(v.Paye), M(v.Reste),
            })).ToList();
        // The sales total row takes its quantity and amounts from the report's own totals
        // (r.Quantite, r.Total, r.Paye, r.Reste), not from a sum of the rows.
        lignesVentes.Add(new LigneGrille(new[] { d.Ui("Rapports.Total"), "", "", "", ConstructeurDocument.Ltr(r.Quantite.ToString()), M(r.Total), M(r.Paye), M(r.Reste) }, true));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("Rapports.vente"), 100, TextAlignment.Left), new(d.Ui("App.Date"), 82, TextAlignment.Center),
                new(d.Ui("Ventes.Client"), 0, TextAlignment.Left), new(d.Ui("Rapports.typeVente"), 95, TextAlignment.Left),
                new(d.Ui("Achats.Quantite"), 62, TextAlignment.Center),
                new(d.Ui("Ventes.Total"), 85, TextAlignment.Right), new(d.Ui("Facture.Paye"), 85, TextAlignment.Right),
                new(d.Ui("Facture.Reste"), 85, TextAlignment.Right),
            }, lignesVentes, true));

        // The product filter is shown in quotes after the section title only when one is given.
        d.Section(d.Ui("Rapports.ParProduit") + (filtreProduit == null ? "" : "  —  « " + d.Auto(filtreProduit) + " »"));
        var produits = r.ParProduit;
        var lignes = produits.Select(p => new LigneGrille(new[]
            {
                d.Auto(p.Nom), ConstructeurDocument.Ltr(p.Quantite.ToString()), ConstructeurDocument.Ltr(p.NbVentes.ToString()), M(p.PrixMoyen), M(p.ChiffreAffaires),
            })).ToList();
        // The product total row sums quantity and revenue over the rows. Sale count and average
        // price are left blank, since a sum of them would mean nothing.
        lignes.Add(new LigneGrille(new[]
        {
                d.Ui("Rapports.Total"), ConstructeurDocument.Ltr(produits.Sum(p => p.Quantite).ToString()), "", "", M(produits.Sum(p => p.ChiffreAffaires)),
            }, true));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("Produits.Nom"), 0, TextAlignment.Left), new(d.Ui("Rapports.S.quantiteVendue"), 90, TextAlignment.Center),
                new(d.Ui("Rapports.nbVentes"), 80, TextAlignment.Center), new(d.Ui("Rapports.prixMoyenVente"), 100, TextAlignment.Right),
                new(d.Ui("Rapports.S.chiffreAffaires"), 115, TextAlignment.Right),
            }, lignes, true));
        return d.Page;
    }

    /// <summary>
    /// Purchase summary for a period: a value table of amount, charges and total, a per-purchase
    /// grid, then a per-product grid with a total row.
    /// </summary>
    public static FrameworkElement Achats(Metier.RapportAchats r, DateTime debut, DateTime fin, string code,
        string? fournisseur = null, string? filtreProduit = null)
    {
        var d = new ConstructeurDocument(code);
        d.Entete();
        d.Titre(d.Ui("Rapports.S.syntheseAchatTitre"));
        d.SousTitre(Periode(d, debut, fin));
        // The supplier line is added only when fournisseur is non-null.
        if (fournisseur != null) d.Paragraphe(d.Ui("Rapports.Fournisseur") + " : " + d.Auto(fournisseur), false, null, TextAlignment.Center);
        var gA = d.Valeurs(new[]
        {
                Ligne(d, "Rapports.S.totalHorsFrais", r.Montant),
                Ligne(d, "Rapports.S.fraisTotal", r.Frais),
                Ligne(d, "Rapports.S.totalAvecFrais", r.Total, true),
            }, 0.6); gA.Width = 420; gA.HorizontalAlignment = HorizontalAlignment.Left; gA.Margin = new Thickness(0, 0, 0, 12);
        d.Ajouter(gA);
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("Rapports.Achat"), 110, TextAlignment.Left), new(d.Ui("App.Date"), 80, TextAlignment.Center),
                new(d.Ui("Rapports.Fournisseur"), 0, TextAlignment.Left), new(d.Ui("Rapports.S.totalHorsFrais"), 110, TextAlignment.Right),
                new(d.Ui("Rapports.S.fraisSupp"), 90, TextAlignment.Right),
                new(d.Ui("Rapports.S.totalAvecFrais"), 110, TextAlignment.Right),
            }, r.ParAchat.Select(a => new LigneGrille(new[]
            { a.Numero, a.DateAchat.ToString("dd/MM/yyyy"), a.Fournisseur, M(a.Montant), M(a.Frais), M(a.Total) })), true));

        d.Section(d.Ui("Rapports.ParProduit") + (filtreProduit == null ? "" : "  —  « " + d.Auto(filtreProduit) + " »"));
        var produits = r.ParProduit;
        var lignes = produits.Select(p => new LigneGrille(new[]
        { d.Auto(p.Nom), ConstructeurDocument.Ltr(p.Quantite.ToString()), M(p.PrixMoyen), M(p.Montant), M(p.Frais), M(p.Total) })).ToList();
        // Product totals are summed over the listed products for quantity, amount, charges and
        // total, with the average price left blank.
        lignes.Add(new LigneGrille(new[]
        {
                d.Ui("Rapports.Total"), ConstructeurDocument.Ltr(produits.Sum(p => p.Quantite).ToString()), "",
                M(produits.Sum(p => p.Montant)), M(produits.Sum(p => p.Frais)), M(produits.Sum(p => p.Total)),
            }, true));
        d.Ajouter(d.Grille(new List<ColonneGrille>
        {
                new(d.Ui("Produits.Nom"), 0, TextAlignment.Left), new(d.Ui("Rapports.quantiteAchetee"), 80, TextAlignment.Center),
                new(d.Ui("Rapports.prixMoyenAchat"), 95, TextAlignment.Right),
                new(d.Ui("Rapports.S.totalHorsFrais"), 105, TextAlignment.Right),
                new(d.Ui("Rapports.S.fraisSupp"), 85, TextAlignment.Right),
                new(d.Ui("Rapports.S.totalAvecFrais"), 105, TextAlignment.Right),
            }, lignes, true));
        return d.Page;
    }
}
