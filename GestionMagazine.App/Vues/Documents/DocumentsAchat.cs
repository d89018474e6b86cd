/*
 * Builds a printable purchase voucher for one purchase, in the language given by `code`. It loads
 * the purchase, then adds to a `ConstructeurDocument` in order: header, a title with the purchase
 * number, a supplier and date block, an item grid ending in a totals row, and a right-aligned
 * total block. The builder's page is then returned.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;

namespace GestionMagazine.App.Vues.Documents;

/// <summary>Bon d'achat (code document)</summary>
public static class DocumentsAchat
{
    /// <summary>
    /// Formats an amount with `Nombres.Montant`, then wraps it with `Ltr`, as done for the other
    /// numeric cells.
    /// </summary>
    static string M(decimal x) => ConstructeurDocument.Ltr(Nombres.Montant(x));

    public static FrameworkElement Bon(int achatId, string code)
    {
        // An unknown id stops the build with an exception whose message is the key
        // "Erreur.Introuvable".
        Achat a = Contexte.Achats.Obtenir(achatId) ?? throw new InvalidOperationException("Erreur.Introuvable");
        var b = new ConstructeurDocument(code, 794, 44);
        b.Entete();
        b.Titre(Langue.Instance.FormatEn(code, "Achats.Detail", ConstructeurDocument.Ltr(a.Numero)));
        var v = b.Valeurs(new[] { (b.Ui("Achats.Fournisseur"), b.Auto(a.Fournisseur?.Nom), false), (b.Ui("Achats.Date"), ConstructeurDocument.Ltr(a.DateAchat.ToString("dd/MM/yyyy")), false) },
            0.35);
        v.Width = 420;
        v.HorizontalAlignment = HorizontalAlignment.Left;
        v.Margin = new Thickness(0, 0, 0, 12);
        b.Ajouter(v);

        var lignes = a.Lignes
            .Select(l => new LigneGrille(new[] { b.Auto(l.Produit?.Nom), b.Auto(l.Produit?.Reference),
                ConstructeurDocument.Ltr(l.Quantite.ToString()), M(l.PrixUnitaire), M(l.Frais), M(l.PrixVente), M(l.SousTotal) }, false, null))
            .ToList();
        // The totals row sums the quantities of all lines and puts the total label, stripped of
        // trailing spaces and colons, in the sale-price column. Unlike the item rows, it is built
        // with `true`.
        lignes.Add(new LigneGrille(new[] { "", "", ConstructeurDocument.Ltr(a.Lignes.Sum(l => l.Quantite).ToString()), "", "",
            b.Ui("Achats.Total").TrimEnd(' ', ':'), M(a.MontantTotal) }, true, null));
        b.Ajouter(b.Grille(new[]
        {
            new ColonneGrille(b.Ui("Produits.Nom"), 0, TextAlignment.Left),
            new ColonneGrille(b.Ui("Produits.Reference"), 80, TextAlignment.Left),
            new ColonneGrille(b.Ui("Achats.Quantite"), 68, TextAlignment.Center),
            new ColonneGrille(b.Ui("Achats.PrixUnitaire"), 90, TextAlignment.Right),
            new ColonneGrille(b.Ui("Achats.Frais"), 75, TextAlignment.Right),
            new ColonneGrille(b.Ui("Produits.PrixVente"), 90, TextAlignment.Right),
            new ColonneGrille(b.Ui("Achats.SousTotal"), 100, TextAlignment.Right),
        }, lignes, true));

        // This total goes through `b.Da` rather than `M`, unlike the grid amounts.
        var tot = b.Valeurs(new[] { (b.Ui("Achats.Total").TrimEnd(' ', ':'), b.Da(a.MontantTotal), true) }, 0.5);
        tot.Width = 340;
        tot.HorizontalAlignment = HorizontalAlignment.Right;
        tot.Margin = new Thickness(0, 14, 0, 0);
        b.Ajouter(tot);

        return b.Page;
    }

}
