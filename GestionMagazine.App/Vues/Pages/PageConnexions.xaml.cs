using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Une personne bloquée, prête pour la grille.</summary>
public record LigneBloque(string Email, string Texte);

/// <summary>Une ligne du journal, avec ce qui s'écrit de verbe.</summary>
public record LigneJournal(LigneConnexion C)
{
    public System.DateTime CreeLe => C.CreeLe;
    public string Email => C.Email;
    public string Utilisateur => C.Utilisateur;
    public string Poste => C.Poste;

    /// <summary>
    /// Le motif traduit ; un échec qui ne compte pas pour le blocage porte
    /// en plus une mention qui le dit.
    /// </summary>
    public string Resultat => Langue.Instance["Comptes.connexions.motifs." + C.Motif]
                             + (!C.CompteBlocage && MotifsConnexion.Echecs.Contains(C.Motif)
                                 ? " " + Langue.Instance["Comptes.connexions.efface"]
                                 : "");

    /// <summary>
    /// Logouts are stored as non-successes, so they are greyed rather than shown red like real
    /// failures.
    /// </summary>
    public Brush Couleur => !C.Succes ? (C.Motif == "deconnexion" ? Brushes.Gray : Brushes.Firebrick) : Brushes.ForestGreen;
}

/// <summary>
/// Le journal des tentatives de connexion — pour voir un essai suspect —
/// et les comptes momentanément bloqués, avec un bouton pour en lever un par
/// erreur.
/// </summary>
public partial class PageConnexions : UserControl
{
    public PageConnexions()
    {
        InitializeComponent();

        // The help text states the lockout rules: the number of failures and the lock duration.
        AideBlocage.Text = Langue.Instance.Format(
            "Comptes.connexions.aidePc", AuthService.MaxEchecs, AuthService.DureeMinutes);

        // Opens on the last 30 days including today; the same range is used when a date picker is
        // cleared.
        ChampDebut.SelectedDate = System.DateTime.Today.AddDays(-30);
        ChampFin.SelectedDate = System.DateTime.Today;
        ChampFiltre.ItemsSource = new Dictionary<string, string>
        {
            ["tous"] = Langue.Instance["Comptes.connexions.toutes"],
            ["reussies"] = Langue.Instance["Comptes.connexions.reussies"],
            ["echecs"] = Langue.Instance["Comptes.connexions.echecs"]
        };
        ChampFiltre.SelectedValue = "tous";
        Actualiser();
    }

    private void Actualiser()
    {
        // Blocked accounts come as email and end time; only hours and minutes are shown, so an end
        // on another day reads the same.
        var bloques = Contexte.Comptes.BloquesActuels()
            .Select(b => new LigneBloque(
                b.Email, Langue.Instance.Format("Comptes.bloqueJusqua", b.BloqueJusqua.ToString("HH:mm"))))
            .ToList();
        Bloques.ItemsSource = bloques;
        AucunBloque.Visibility = bloques.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var journal = Contexte.Comptes
            .Journal(
                ChampDebut.SelectedDate ?? System.DateTime.Today.AddDays(-30),
                ChampFin.SelectedDate ?? System.DateTime.Today,
                (string?)ChampFiltre.SelectedValue ?? "tous",
                ChampEmail.Text)
            .Select(c => new LigneJournal(c))
            .ToList();
        Liste.ItemsSource = journal;
        Vide.Visibility = journal.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Filtrer(object sender, RoutedEventArgs e) => Actualiser();

    private void Debloquer(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the email bound from its row; a click without one does nothing.
        if (sender is not FrameworkElement { Tag: string email })
            return;
        Contexte.Auth.Debloquer(email);
        // Reloads both the blocked list and the journal with the current filters before
        // confirming.
        Actualiser();
        Messages.Info(Langue.Instance.Format("Comptes.connexions.debloque", email));
    }
}
