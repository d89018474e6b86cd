/*
 * Lists products from Contexte.Produits, filtered by the search text and the inactive checkbox. It
 * opens FenetreProduit to create or edit a product and refreshes the list only when the dialog
 * returns true.
 */
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Consulter la liste des produits.</summary>
public partial class PageProduits : UserControl
{
    public PageProduits()
    {
        InitializeComponent();
        Loaded += (_, _) => { Actualiser(); Filtre.Focus(); };
        // An empty property name subscribes to every change on Langue.Instance, so the count text
        // is rebuilt in the new language.
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => Actualiser(), "");
    }

    private void Actualiser(object? sender = null, RoutedEventArgs? e = null)
    {
        // Events fired before the page is loaded do nothing; the Loaded handler performs the first
        // fill.
        if (!IsLoaded) return;
        List<Produit> produits = Contexte.Produits.Lister(Filtre.Text, AvecInactifs.IsChecked == true);
        Liste.ItemsSource = produits;
        // Low stock counts active products only: 10 listed, 3 of them low and 1 of those inactive,
        // gives 10 and 2.
        Compte.Text = Langue.Instance.Format(
            "Produits.Compte", produits.Count, produits.Count(p => p.StockBas && p.Actif));
    }

    private void Nouveau(object sender, RoutedEventArgs e)
    {
        var fenetre = new FenetreProduit(null) { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() == true) Actualiser();
    }

    private void Modifier(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Produit produit) return;
        var fenetre = new FenetreProduit(produit.Id) { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() == true) Actualiser();
    }

    private void Supprimer(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Produit produit) return;
        if (!Services.Messages.Confirmer(Langue.Instance.Format("Produits.ConfirmerSuppression", produit.Nom))) return;

        var resultat = Contexte.Produits.Supprimer(produit.Id);
        if (!resultat.Ok)
        {
            // Each error is translated from its key and arguments, one per line, and the list
            // stays unchanged.
            Services.Messages.Erreur(string.Join("\n", resultat.Erreurs.Select(x => Langue.Instance.Format(x.Cle, x.Arguments))));
            return;
        }
        Actualiser();
    }
}
