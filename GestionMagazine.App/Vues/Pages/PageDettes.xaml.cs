/*
 * Shows the debtor accounts from `Contexte.Paiements.Dettes`, filtered by the search text and the
 * credits checkbox. It reloads on load, on language change and after an account's window closes.
 */
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Liste des comptes clients débiteurs, avec recherche.</summary>
public partial class PageDettes : UserControl
{
    /// <summary>Nouvelle liste des dettes clients.</summary>
    public PageDettes()
    {
        InitializeComponent();
        Loaded += (_, _) => { Actualiser(); Filtre.Focus(); };
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => Actualiser(), "");
    }

    private void Actualiser(object? sender = null, RoutedEventArgs? e = null)
    {
        if (!IsLoaded) return;
        // A null `IsChecked` compares unequal to true, so it counts as unchecked.
        var comptes = Contexte.Paiements.Dettes(Filtre.Text, AvecCredits.IsChecked == true);
        Liste.ItemsSource = comptes;
        // The count takes only positive balances, but the total sums every returned line.
        Compte.Text = Langue.Instance.Format("Dettes.Compte",
            comptes.Count(l => l.SoldeDu > 0), Nombres.Montant(comptes.Sum(l => l.SoldeDu)));
    }

    /// <summary>Double-clic / bouton Ouvrir → dettes du client.</summary>
    private void Ouvrir(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not LigneDette l) return;
        new FenetreDettesClient(l.ClientId) { Owner = Window.GetWindow(this) }.ShowDialog();
        Actualiser();
    }
}
