/*
 * Lists purchases for a date range and text filter, shows their count and total, and opens dialogs
 * to create, view, edit or delete the selected one. Actualiser reloads from Contexte.Achats on
 * load, on any language change, and after a dialog reports a change or a deletion succeeds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

public partial class PageAchats : UserControl
{
    public PageAchats()
    {
        InitializeComponent();
        // The default period runs from the first day of the current month to today.
        Debut.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Fin.SelectedDate = DateTime.Today;
        Loaded += (_, _) => { Actualiser(); Filtre.Focus(); };
        // PropertyChangedEventManager holds the handler weakly, and the empty property name
        // listens to every property change.
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => Actualiser(), "");
    }

    private void Actualiser(object? sender = null, RoutedEventArgs? e = null)
    {
        // Calls before the page is loaded are ignored; the Loaded handler does the first load.
        if (!IsLoaded) return;
        var liste = Contexte.Achats.Lister(Debut.SelectedDate, Fin.SelectedDate, null, Filtre.Text);
        Liste.ItemsSource = liste;
        Compte.Text = Langue.Instance.Format("Achats.Compte", liste.Count, Nombres.Montant(liste.Sum(a => a.MontantTotal)));
    }

    private void Nouveau(object sender, RoutedEventArgs e)
    {
        var dlg = new FenetreAchat(null) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Actualiser();
    }

    private void Voir(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not ResumeAchat a) return;
        var dlg = new FenetreAchatDetail(a.Id) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        if (dlg.Modifie) Actualiser();
    }

    private void Modifier(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not ResumeAchat a) return;
        var dlg = new FenetreAchat(a.Id) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Actualiser();
    }

    private void Supprimer(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not ResumeAchat a) return;
        if (!Messages.Confirmer(Langue.Instance.Format("Achats.ConfirmerSuppression", a.Numero))) return;
        // Passes the current user's id, or null when no one is signed in.
        var res = Contexte.Achats.Supprimer(a.Id, Contexte.Utilisateur?.Id);
        if (!res.Ok)
        {
            // Each error is translated from its key and arguments, one per line.
            Messages.Erreur(string.Join("\n", res.Erreurs.Select(x => Langue.Instance.Format(x.Cle, x.Arguments))));
            return;
        }
        Actualiser();
    }
}
