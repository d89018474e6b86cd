/*
 * Runs the login window, including a popup of account suggestions that follows what is typed in
 * the email field. Each text change asks the account service for up to eight matches and shows
 * them in a list. The keyboard and the mouse can pick an entry, which copies its email into the
 * field and moves focus to the password. A successful login opens the main window and marks the
 * close as intended. Closing the window by any other path shuts the application down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;

namespace GestionMagazine.App.Vues;

/// <summary>Fenêtre de connexion : point d'entrée de l'application.</summary>
public partial class FenetreConnexion : Window
{
    /// <summary>
    /// Set only after a successful login, so that the Closed handler can tell a deliberate hand-off
    /// from the user closing the window.
    /// </summary>
    private bool _suite;
    /// <summary>
    /// Guards against re-entry, because setting the field's Text from Choisir raises EmailModifie
    /// synchronously and would reopen the popup.
    /// </summary>
    private bool _choixEnCours;

    public FenetreConnexion()
    {
        InitializeComponent();
        Loaded += (_, _) => ChampEmail.Focus();
        Closed += (_, _) => { if (!_suite) System.Windows.Application.Current.Shutdown(); };
    }

    private void EmailModifie(object sender, TextChangedEventArgs e)
    {
        if (_choixEnCours) return;
        // The lookup is capped at 8 entries, and each one is projected to the small CompteSuggere
        // record used by the list.
        var suggestions = Contexte.Comptes.SuggestionsConnexion(ChampEmail.Text, 8)
            .Select(c => new CompteSuggere(c.Nom, c.Email))
            .ToList();

        // Une adresse déjà entièrement saisie n'a pas besoin d'être proposée à nouveau.
        if (suggestions.Count == 1 && string.Equals(suggestions[0].Email, ChampEmail.Text.Trim(),
            StringComparison.OrdinalIgnoreCase))
            suggestions.Clear();

        ListeComptes.ItemsSource = suggestions;
        // The first entry is preselected, so Enter in the field picks it without any navigation.
        ListeComptes.SelectedIndex = suggestions.Count > 0 ? 0 : -1;
        Suggestions.IsOpen = suggestions.Count > 0;
    }

    /// <summary>Flèche bas dans le champ : descend dans la liste des comptes.</summary>
    private void EmailTouche(object sender, KeyEventArgs e)
    {
        // With the popup closed or empty, every key is left to the text box's normal handling.
        if (!Suggestions.IsOpen || ListeComptes.Items.Count == 0) return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Falls back to the first item when nothing is selected.
            Choisir(ListeComptes.SelectedItem ?? ListeComptes.Items[0]);
        }
        else if (e.Key == Key.Down)
        {
            e.Handled = true;
            ListeComptes.SelectedIndex = 0;
            // UpdateLayout forces the item containers to be generated; without it
            // ContainerFromIndex can return null and focus would stay in the field.
            ListeComptes.UpdateLayout();
            if (ListeComptes.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem premier)
                premier.Focus();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Suggestions.IsOpen = false;
        }
    }

    private void ListeTouche(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Choisir(ListeComptes.SelectedItem);
        }
        else if (e.Key == Key.Escape || e.Key == Key.Up && ListeComptes.SelectedIndex <= 0)
        {
            // Escape, or Up pressed on the first entry, sends focus back to the email field.
            e.Handled = true;
            // Only Escape closes the popup; Up at the top leaves the list open so Down can return
            // to it.
            if (e.Key == Key.Escape) Suggestions.IsOpen = false;
            ChampEmail.Focus();
            // Places the caret at the end of the text so the user can keep typing.
            ChampEmail.CaretIndex = ChampEmail.Text.Length;
        }
    }

    private void CompteClique(object sender, MouseButtonEventArgs e) => Choisir(ListeComptes.SelectedItem);

    private void Choisir(object? element)
    {
        // A null selection or an item of another type is ignored.
        if (element is not CompteSuggere choisi) return;
        _choixEnCours = true;
        try { ChampEmail.Text = choisi.Email; }
        finally { _choixEnCours = false; }

        Suggestions.IsOpen = false;
        ChampMdp.Focus();
    }

    private void ChangerLangue(object sender, RoutedEventArgs e)
    {
        // The language toggles between exactly two codes, and the choice is saved as the default
        // for the next start.
        var autre = Langue.Instance.EstArabe ? "fr" : "ar";
        Langue.Instance.Changer(autre);
        Contexte.Parametres.Ecrire("langue_defaut", autre);
    }

    private void MotDePasseOublie(object sender, RoutedEventArgs e)
        => new FenetreMotDePasseOublie(ChampEmail.Text) { Owner = this }.ShowDialog();

    private void SeConnecter(object sender, RoutedEventArgs e)
    {
        var resultat = Contexte.Auth.Connecter(ChampEmail.Text, ChampMdp.Password);
        if (!resultat.Succes)
        {
            // CleMessage is a localization key formatted with the failure's arguments, and the
            // password is cleared after each failure.
            TexteErreur.Text = Langue.Instance.Format(resultat.CleMessage!, resultat.Arguments);
            TexteErreur.Visibility = Visibility.Visible;
            ChampMdp.Clear();
            ChampMdp.Focus();
            return;
        }

        // This must be set before Close, because Closed fires during Close and would otherwise
        // shut the application down.
        _suite = true;
        App.OuvrirPrincipale(resultat.Utilisateur!);
        Close();
    }

    /// <summary>
    /// Holds the display name and the email of one suggested account; a choice copies only the
    /// email into the field.
    /// </summary>
    public record CompteSuggere(string Nom, string Email);
}
