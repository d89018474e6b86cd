/*
 * Lists cash sales ("comptant") between two dates that match a text filter, and shows their count,
 * total and outstanding amount. The new, edit, invoice and delete actions open dialogs or
 * confirmations on the selected sale and reload the list after any change that succeeds.
 */
using System.Windows;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Ventes au comptant.</summary>
public partial class PageVentes
{
    public PageVentes()
    {
        InitializeComponent();
        // The default range runs from the first day of the current month to today.
        Debut.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Fin.SelectedDate = DateTime.Today;
        // The first load runs only here, because Actualiser ignores calls made before the page is
        // loaded.
        Loaded += (_, _) => { Actualiser(); Filtre.Focus(); };
        // Any change notification from the language instance reloads the list, so the summary text
        // is formatted again in the new language.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(Outils.Langue.Instance, (_, _) => Actualiser(), "");
    }

    private void Actualiser(object? sender = null, RoutedEventArgs? e = null)
    {
        // Calls before loading, such as any that occur while the constructor sets the dates, do
        // nothing.
        if (!IsLoaded) return;
        var liste = Services.Contexte.Ventes.Lister(Debut.SelectedDate, Fin.SelectedDate, Filtre.Text,
            clientId: null, type: "comptant");
        Liste.ItemsSource = liste;
        // Sums the total and outstanding amounts over exactly the sales listed, so the summary
        // follows the filter and the date range.
        Compte.Text = Outils.Langue.Instance.Format("Ventes.Compte", liste.Count, Outils.Nombres.Montant(liste.Sum(v => v.MontantTotal)),
            Outils.Nombres.Montant(liste.Sum(v => v.MontantRestant)));
    }

    private void Nouvelle(object? sender, RoutedEventArgs e)
    {
        // A null id opens the dialog for a new sale.
        var fenetre = new FenetreVente(null, "comptant") { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() != true) return;
        Actualiser();
        // The invoice is offered only when the dialog asked for it and reported the saved id.
        if (fenetre.ImprimerFacture && fenetre.IdEnregistre is { } id)
            new FenetreFacture(id) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Modifier(object? sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Metier.ResumeVente v) return;
        var fenetre = new FenetreVente(v.Id, "comptant") { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() == true) Actualiser();
    }

    private void Facture(object? sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is Metier.ResumeVente v)
            new FenetreFacture(v.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>Supprime la vente sélectionnée après confirmation. Si des
    /// versements ont déjà été reçus, la confirmation indique qu'ils
    /// passent au crédit du client.</summary>
    private void Supprimer(object? sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Metier.ResumeVente v) return;
        // When money was already received on the sale, the confirmation adds a note that this
        // amount becomes the client's credit.
        var versement = Services.Contexte.Ventes.VerseSur(v.Id);
        var message = Outils.Langue.Instance.Format("Ventes.ConfirmerSuppression", v.Numero);
        if (versement > 0)
            message += "\n\n" + Outils.Langue.Instance.Format("Ventes.VersementDevientCredit",
                Outils.Nombres.Montant(versement));
        if (!Services.Messages.Confirmer(message)) return;
        // The current user's id is passed along and may be null when no user is set.
        var resultat = Services.Contexte.Ventes.Supprimer(v.Id, Services.Contexte.Utilisateur?.Id);
        if (!resultat.Ok)
        {
            // Each error key is formatted with its arguments and shown one per line. The list is
            // not reloaded after a failure.
            Services.Messages.Erreur(string.Join("\n",
                resultat.Erreurs.Select(x => Outils.Langue.Instance.Format(x.Cle, x.Arguments))));
            return;
        }
        Actualiser();
    }
}
