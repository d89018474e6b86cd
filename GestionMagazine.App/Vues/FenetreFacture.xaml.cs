using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;

namespace GestionMagazine.App.Vues;

/// <summary>
/// Facture d'une vente : aperçu par un <see cref="FactureVisuel"/> et impression par la
/// fenêtre d'impression de Windows, la facture ramenée à la zone imprimable.
/// </summary>
public partial class FenetreFacture : Window
{
    /// <summary>
    /// Only the identifier is kept, because the previewed visual is a child of Page and cannot be
    /// printed as well.
    /// </summary>
    private readonly int _venteId;         // référence de la facture ; chaque rendu (aperçu, impression) reconstruit le visuel

    public FenetreFacture(int venteId)
    {
        InitializeComponent();
        _venteId = venteId;
        Title = Langue.Instance["Facture.Titre"];
        Page.Child = new FactureVisuel(venteId);
    }

    // Imprime un nouveau visuel de la facture, mis à l'échelle de la zone imprimable
    // (échelle plafonnée à 1).
    private void Imprimer(object sender, RoutedEventArgs e)
    {
        var boite = new PrintDialog();
        if (boite.ShowDialog() != true) return;
        var visuel = new FactureVisuel(_venteId);
        // Unlike the document window, Width is read as is; FactureVisuel is expected to set a
        // fixed width, otherwise NaN would make the scale invalid.
        visuel.Measure(new Size(visuel.Width, double.PositiveInfinity));
        double largeur = visuel.Width;
        double hauteur = visuel.DesiredSize.Height;
        // Scale is capped at 1 so a small invoice prints at its natural size instead of being
        // enlarged.
        double echelle = Math.Min(1, Math.Min(boite.PrintableAreaWidth / largeur, boite.PrintableAreaHeight / hauteur));
        visuel.LayoutTransform = new System.Windows.Media.ScaleTransform(echelle, echelle);
        var page = new Size(boite.PrintableAreaWidth, boite.PrintableAreaHeight);
        // Measure and arrange again at page size so that the scale transform is applied before
        // printing.
        visuel.Measure(page);
        visuel.Arrange(new Rect(new Point(0, 0), page));
        visuel.UpdateLayout();
        boite.PrintVisual(visuel, Title);
    }

    private void Fermer(object sender, RoutedEventArgs e) => Close();
}
