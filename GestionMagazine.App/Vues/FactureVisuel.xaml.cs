/*
 * Builds a read-only on-screen invoice for one sale. The constructor loads the sale, gets the
 * client's payment allocation from the payments service, and fills the XAML text blocks from shop
 * settings and sale data. It then calls AjouterLigne once per table row and Total once per summary
 * line. Both helpers only append children to the Tableau grid or the Totaux panel, so the order of
 * calls is the order shown on screen.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.App.Vues.Documents;

namespace GestionMagazine.App.Vues;

/// <summary>
/// Vue "papier" de la facture, à l'écran : un <see cref="UserControl"/> qui affiche les données
/// de la vente (magasin, client, lignes, totaux et reste à payer), en WPF pur, en lecture seule.
/// </summary>
public partial class FactureVisuel : UserControl
{
    public FactureVisuel(int venteId)
    {
        InitializeComponent();

        // A missing sale stops construction; the exception message is a resource key rather than
        // display text.
        var v = Services.Contexte.Ventes.Obtenir(venteId) ?? throw new System.InvalidOperationException("Erreur.Introuvable");
        var compte = Services.Contexte.Paiements.Allouer(v.ClientId);
        var etat = compte.Vente(v.Id);
        // Sums what is still owed on the client's sales listed before this one, so it depends on
        // the order of compte.Ventes. For example, earlier sales owing 200 and 0 give 200. If this
        // sale is absent from the list, TakeWhile keeps every sale.
        var ancienImpaye = compte.Ventes.TakeWhile(x => x.Id != v.Id).Sum(x => x.MontantRestant);

        // An unset or empty shop name falls back to the application name.
        Magasin.Text = Services.Contexte.Parametres.Lire("magasin_nom") is { Length: > 0 } n ? n : Langue.Instance["App.Nom"];

        var infosM = new System.Collections.Generic.List<string>();
        if (Services.Contexte.Parametres.Lire("magasin_adresse") is { Length: > 0 } adr) infosM.Add(adr);
        var ligneID = new System.Collections.Generic.List<string>();
        if (Services.Contexte.Parametres.Lire("magasin_telephone") is { Length: > 0 } tel)
            ligneID.Add(Langue.Instance.Format("Doc.telLigne", tel));
        if (Services.Contexte.Parametres.Lire("magasin_rc") is { Length: > 0 } rc)
            ligneID.Add(Langue.Instance.Format("Doc.rcLigne", rc));
        if (Services.Contexte.Parametres.Lire("magasin_nif") is { Length: > 0 } nif)
            ligneID.Add(Langue.Instance.Format("Doc.nifLigne", nif));
        // Phone, RC and NIF share a single line under the address, and that line is added only if
        // at least one of them is set.
        if (ligneID.Count > 0) infosM.Add(string.Join("   ·   ", ligneID));
        MagasinInfos.Text = string.Join("\n", infosM);

        // The logo stays in its XAML state unless the stored value yields an image.
        if (ConstructeurDocument.Image(Services.Contexte.Parametres.Lire("magasin_logo")) is { } logo)
        {
            Logo.Source = logo;
            Logo.Visibility = System.Windows.Visibility.Visible;
        }

        Numero.Text = Langue.Instance.Format("Facture.Numero", v.Numero);
        Date.Text = v.DateVente.ToString("dd/MM/yyyy");
        Client.Text = v.Client.Passage ? Langue.Instance["Ventes.ClientPassage"] : v.Client.NomComplet;
        // Blank phone or address values are dropped so no stray spacing appears.
        ClientInfos.Text = string.Join("   ", new[] { v.Client.Telephone, v.Client.Adresse }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

        string[] enTetes = { "Produits.Nom", "Achats.Quantite", "Achats.PrixUnitaire", "Ventes.Remise", "Achats.SousTotal" };
        // The header takes grid row 0 and sale lines start at row 1, matching the row definitions
        // added one per call.
        AjouterLigne(0, enTetes.Select(c => Langue.Instance[c]).ToArray(), entete: true);
        int rang = 1;
        // The discount cell stays empty when a line has no discount.
        foreach (var l in v.Lignes)
            AjouterLigne(rang++,
            [
                l.Produit.Nom,
                l.Quantite.ToString(),
                Nombres.Montant(l.PrixUnitaire),
                l.Remise > 0 ? Nombres.Montant(l.Remise) : "",
                Nombres.Montant(l.SousTotal)
            ]);

        // Gross is rebuilt as net plus discount. For example, net 900 and discount 100 show 1000,
        // then −100, then 900.
        if (v.Remise > 0)
        {
            Total("Ventes.TotalBrut", v.MontantTotal + v.Remise);
            Total("Ventes.Remise", -v.Remise);
        }
        Total("Ventes.NetAPayer", v.MontantTotal, gras: true, grand: true);

        // Without an allocation entry for this sale, the credit, paid and remaining lines are
        // skipped.
        if (etat != null)
        {
            if (etat.CreditAvant > 0) Total("Facture.AncienCredit", etat.CreditAvant);
            Total("Facture.Paye", etat.MontantPaye);
            Total("Facture.Reste", etat.MontantRestant, gras: true, rouge: etat.MontantRestant > 0);
        }
        // The total due adds this sale's remainder to older debt. For example, 200 + 50 = 250, or
        // 200 alone when etat is null.
        if (ancienImpaye > 0)
        {
            Total("Facture.AncienImpaye", ancienImpaye, rouge: true);
            Total("Facture.TotalDu", ancienImpaye + (etat?.MontantRestant ?? 0), gras: true, rouge: true);
        }
        if (compte.CreditRestant > 0) Total("Facture.CreditRestant", compte.CreditRestant);

        // The settled mention appears only when an allocation exists and nothing remains to pay.
        Mention.Text = etat is { MontantRestant: <= 0 } ? Langue.Instance["Facture.Soldee"] : "";
    }

    private void AjouterLigne(int rang, string[] cellules, bool entete = false)
    {
        Tableau.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        for (int col = 0; col < cellules.Length; col++)
        {
            var b = new System.Windows.Controls.Border
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(6, 5, 6, 5),
                Background = entete
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 237, 242))
                    : System.Windows.Media.Brushes.Transparent
            };
            b.Child = new System.Windows.Controls.TextBlock
            {
                Text = cellules[col],
                FontWeight = entete ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = col == 0 ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Right
            };
            System.Windows.Controls.Grid.SetRow(b, rang);
            System.Windows.Controls.Grid.SetColumn(b, col);
            Tableau.Children.Add(b);
        }
    }

    private void Total(string cle, decimal montant, bool gras = false, bool grand = false, bool rouge = false)
    {
        var ligne = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        var style = gras ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        double taille = grand ? 17 : 13;

        var valeur = new System.Windows.Controls.TextBlock
        {
            Text = (montant < 0 ? "− " : "") + Nombres.Montant(System.Math.Abs(montant)) + " " + Langue.Instance["App.Devise"],
            FontWeight = style,
            FontSize = taille,
            Foreground = rouge ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.Black
        };
        // The amount is docked right and added first, so the label added after it fills the
        // remaining width.
        System.Windows.Controls.DockPanel.SetDock(valeur, System.Windows.Controls.Dock.Right);
        ligne.Children.Add(valeur);
        ligne.Children.Add(new System.Windows.Controls.TextBlock { Text = Langue.Instance[cle], FontWeight = style, FontSize = taille });
        Totaux.Children.Add(ligne);
    }
}
