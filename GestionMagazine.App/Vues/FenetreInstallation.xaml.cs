/*
 * Creates the first administrator account. On success it stores the current language as the
 * default, opens the main window for the new user and closes. Closing the window in any other way
 * shuts the application down.
 */
using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;

namespace GestionMagazine.App.Vues;

/// Premier démarrage : création du compte administrateur.
public partial class FenetreInstallation : Window
{
    /// <summary>
    /// Set only after a successful creation, so that the `Closed` handler can tell that closing is
    /// not quitting.
    /// </summary>
    private bool _suite;

    public FenetreInstallation()
    {
        InitializeComponent();
        Loaded += (_, _) => ChampNom.Focus();
        // Fermer cette fenêtre sans avoir créé le compte = quitter l'application.
        Closed += (_, _) => { if (!_suite) Application.Current.Shutdown(); };
    }

    private void ChangerLangue(object sender, RoutedEventArgs e)
    {
        // Toggles between the two languages: Arabic goes to French, and anything else goes to
        // Arabic.
        var code = Langue.Instance.EstArabe ? "fr" : "ar";
        Langue.Instance.Changer(code);
        Contexte.Parametres.Ecrire("langue_defaut", code);
    }

    private void Creer(object sender, RoutedEventArgs e)
    {
        var (user, erreur) = Contexte.Auth.CreerAdministrateurInitial(ChampNom.Text, ChampEmail.Text,
            ChampMdp.Password, ChampConfirmation.Password, Langue.Instance.Code);
        if (erreur != null)
        {
            TexteErreur.Text = Langue.Instance[erreur];
            TexteErreur.Visibility = Visibility.Visible;
            return;
        }
        Contexte.Parametres.Ecrire("langue_defaut", Langue.Instance.Code);
        // This must come before `Close()`, or the `Closed` handler would end the application just
        // after the main window opened.
        _suite = true;
        App.OuvrirPrincipale(user!);
        Close();
    }
}
