/*
 * Lists the contracts returned by `Contexte.Facilite.Contrats` for the search text, then narrows
 * them in memory by the chosen status key. A summary line gives per-status counts and the balance
 * still due on active contracts. The list reloads when the page loads, after a dialog reports a
 * change, and on any language change, which first rebuilds the status labels.
 */
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Liste des contrats, avec recherche et filtre par statut.</summary>
public partial class PageContrats : UserControl
{
    /// <summary>Nouvelle liste des contrats.</summary>
    public PageContrats()
    {
        InitializeComponent();
        ChargerStatuts();
        // `Actualiser` does nothing before the page is loaded, so the first real load happens
        // here.
        Loaded += (_, _) => { Actualiser(); Filtre.Focus(); };
        // An empty property name means every property change of `Langue.Instance` fires this.
        // Labels are rebuilt before the reload so the counts use the new language.
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => { ChargerStatuts(); Actualiser(); }, "");
    }

    private void ChargerStatuts()
    {
        // Keeps the previously chosen key across rebuilds; it falls back to "actifs" when nothing
        // is selected yet.
        var choisi = ChampStatut.SelectedValue as string ?? "actifs";
        ChampStatut.ItemsSource = new[] { "actifs", "en_cours", "retard", "solde", "echec", "tous" }
            .ToDictionary(s => s, s => Langue.Instance["Facilite.Filtres." + s]);
        ChampStatut.SelectedValue = choisi;
    }

    private void Actualiser(object? sender = null, EventArgs? e = null)
    {
        if (!IsLoaded) return;
        var contrats = Contexte.Facilite.Contrats(null, Filtre.Text, null);
        var statut = ChampStatut.SelectedValue as string ?? "actifs";
        // "actifs" filters on the `Actif` flag rather than on a status code, and "tous" keeps the
        // list as fetched. Every other key must equal `Statut` exactly.
        var affiches = statut switch
        {
            "actifs" => contrats.Where(c => c.Actif).ToList(),
            "tous" => contrats,
            _ => contrats.Where(c => c.Statut == statut).ToList()
        };
        Liste.ItemsSource = affiches;
        // The counts use the text-filtered list, not the displayed one, so changing the status
        // filter leaves the summary unchanged. The remaining amount sums `Reste` over active
        // contracts only.
        Compte.Text = Langue.Instance.Format("Facilite.Compte",
            contrats.Count(c => c.Statut == "en_cours"),
            contrats.Count(c => c.Statut == "retard"),
            contrats.Count(c => c.Statut == "solde"),
            contrats.Count(c => c.Statut == "echec"),
            Nombres.Montant(contrats.Where(c => c.Actif).Sum(c => c.Reste)));
    }

    private void Nouvelle(object sender, RoutedEventArgs e)
    {
        var fenetre = new FenetreVente(null, "facilite") { Owner = Window.GetWindow(this) };
        if (fenetre.ShowDialog() != true) return;
        // The first refresh makes the new contract visible behind its window. The second one picks
        // up changes made inside that window.
        Actualiser();
        if (fenetre.IdEnregistre is { } id)   // ouvre le contrat enregistré
            new FenetreContrat(id) { Owner = Window.GetWindow(this) }.ShowDialog();
        Actualiser();
    }

    private void Ouvrir(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Contrat c) return;
        new FenetreContrat(c.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
        Actualiser();
    }

    /// <summary>Modifie un contrat.</summary>
    private void Modifier(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Contrat c) return;
        if (new FenetreVente(c.Id, "comptant") { Owner = Window.GetWindow(this) }.ShowDialog() == true) Actualiser();
    }

    private void Supprimer(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Contrat c) return;
        var verse = Contexte.Ventes.VerseSur(c.Id);   // montant déjà versé sur le contrat
        var message = Langue.Instance.Format("Ventes.ConfirmerSuppression", c.Numero);
        // The credit notice is added only when something has already been paid, for example 5000
        // paid out of 20000.
        if (verse > 0)
            message += "\n\n" + Langue.Instance.Format("Ventes.VersementDevientCredit", Nombres.Montant(verse));
        if (!Messages.Confirmer(message)) return;
        // The user id is null when no one is logged in.
        Contexte.Ventes.Supprimer(c.Id, Contexte.Utilisateur?.Id);
        Actualiser();
    }
}
