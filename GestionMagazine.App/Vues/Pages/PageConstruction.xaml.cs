using GestionMagazine.Metier;
using System.Windows.Controls;
using System.Windows.Markup;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Écran « en construction ».</summary>
public partial class PageConstruction : UserControl
{
    /// <summary>Nouvel écran « en construction ».</summary>
    public PageConstruction(Ecran ecran)
    {
        InitializeComponent();
        // Only the icon of the Ecran is shown; the rest of it is not used by this screen.
        Icone.Text = ecran.Icone;
    }
}
