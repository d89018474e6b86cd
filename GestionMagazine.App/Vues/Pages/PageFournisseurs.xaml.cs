/*
 * Lists suppliers filtered by the text in Filtre and opens dialogs to create, edit or delete them,
 * reloading the list after each change that succeeded.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;

namespace GestionMagazine.App.Vues.Pages;

public partial class PageFournisseurs : UserControl
{
    public PageFournisseurs()
    {
        InitializeComponent();
        Loaded += (_, _) => { Actualiser(); Filtre.Focus(); };
        // This weak-event subscription reloads on any language property change, so the count text
        // is formatted again in the new language.
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => Actualiser(), "");
    }

    private void Actualiser(object sender = null, RoutedEventArgs e = null)
    {
        // Nothing is read until the page is loaded, since the language handler can fire earlier;
        // the optional parameters let this method also serve as a click handler.
        if (!IsLoaded)
            return;
        var liste = Contexte.Fournisseurs.Lister(Filtre.Text);
        Liste.ItemsSource = liste;
        Compte.Text = Langue.Instance.Format("Fournisseurs.Compte", liste.Count);
    }

    private void Nouveau(object sender, RoutedEventArgs e)
    {
        // A null id opens the dialog for a new supplier.
        var fenetre = new FenetreFournisseur(null) { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() == true)
            Actualiser();
    }

    private void Modifier(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Fournisseur f)
            return;
        var fenetre = new FenetreFournisseur(f.Id) { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() == true)
            Actualiser();
    }

    private void Supprimer(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Fournisseur f)
            return;
        if (!Messages.Confirmer(Langue.Instance.Format("Fournisseurs.ConfirmerSuppression", f.Nom)))
            return;
        var resultat = Contexte.Fournisseurs.Supprimer(f.Id);
        // Each error carries a dictionary key and its arguments; all are formatted and joined one
        // per line.
        if (!resultat.Ok)
            Messages.Erreur(string.Join("\n", resultat.Erreurs.Select(x => Langue.Instance.Format(x.Cle, x.Arguments))));
        else
            Actualiser();
    }
}
