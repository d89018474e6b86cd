/*
 * Password recovery that moves between three panels in one window. `Envoyer` asks the auth
 * service, on a background task, to e-mail a code, with the message built in a callback, and then
 * shows panel 2. There `Changer` resets the password with that code. `OuvrirDeblocage` instead
 * shows panel 3 with a request built from the machine code, and `Debloquer` resets the password
 * from the typed response. Each action first clears the error and reports a failure through the
 * message key returned by the service. A success shows a confirmation and closes the window.
 */
using System.Windows;
using System.Windows.Input;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;

namespace GestionMagazine.App.Vues;

/// <summary>Récupération du mot de passe, par étapes dans la même fenêtre.
/// 1 — email : un code est envoyé par e-mail. 2 — le code reçu + le nouveau mot de passe.
/// 3 — déblocage local à partir du code machine et d'une réponse.</summary>
public partial class FenetreMotDePasseOublie : Window
{
    public FenetreMotDePasseOublie(string email)
    {
        InitializeComponent();
        ChampEmail.Text = email ?? "";
        Loaded += (_, _) => ChampEmail.Focus();
    }

    /// <summary>
    /// A null text hides the error area; any other text shows it.
    /// </summary>
    private void Erreur(string? texte)
    {
        TexteErreur.Text = texte ?? "";
        TexteErreur.Visibility = texte == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Envoyer(object sender, RoutedEventArgs e)
    {
        Erreur(null);
        // The email is read on the UI thread before `Task.Run`, because the background task must
        // not touch WPF controls.
        var email = ChampEmail.Text;
        // The button is disabled and the cursor waits during the send, so a second click cannot
        // start another request. The `finally` block restores both even if the send throws.
        BoutonEnvoyer.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Dans un thread de fond, pour ne pas bloquer l'affichage pendant l'envoi.
            var erreur = await Task.Run(() => Contexte.Auth.DemanderCode(email, Contexte.Email,
                (nom, code, minutes) =>
                {
                    // The callback gets the name, the code and the validity in minutes, and
                    // returns the subject and the HTML body. The texts are HTML-encoded, while the
                    // code is set in its own left-to-right paragraph.
                    var l = Langue.Instance;
                    var dir = l.EstArabe ? "rtl" : "ltr";
                    // Le code est envoyé dans l'e-mail lui-même (et sa durée).
                    var corps = $"<div dir=\"{dir}\" style=\"font-family:Segoe UI,Arial,sans-serif;font-size:15px;color:#222\">\n"
                        + $"<p>{System.Net.WebUtility.HtmlEncode(l.Format("Auth.emailBonjour", nom))}</p>\n"
                        + $"<p>{System.Net.WebUtility.HtmlEncode(l["Auth.emailTexteCode"])}</p>\n"
                        + $"<p style=\"font-size:30px;font-weight:bold;letter-spacing:6px;direction:ltr\">{code}</p>\n"
                        + $"<p>{System.Net.WebUtility.HtmlEncode(l.Format("Auth.emailValiditeCode", minutes))}</p>\n"
                        + $"<p style=\"color:#777\">{System.Net.WebUtility.HtmlEncode(l["Auth.emailIgnorer"])}</p>\n</div>";
                    return (l.Format("Auth.emailSujet", l["App.Nom"]), corps);
                }));
            // A non-null result is a message key, and the window stays on panel 1.
            if (erreur != null) { Erreur(Langue.Instance[erreur]); return; }
            // The displayed validity comes from the `AuthService.ValiditeCodeMinutes` constant,
            // not from the callback.
            TexteEnvoye.Text = Langue.Instance.Format("Auth.codeEnvoye", Metier.AuthService.ValiditeCodeMinutes);
            Etape1.Visibility = Visibility.Collapsed;
            Etape2.Visibility = Visibility.Visible;
            ChampCode.Focus();
        }
        finally { Mouse.OverrideCursor = null; BoutonEnvoyer.IsEnabled = true; }
    }

    private void Changer(object sender, RoutedEventArgs e)
    {
        Erreur(null);
        var erreur = Contexte.Auth.ReinitialiserAvecCode(ChampEmail.Text, ChampCode.Text,
            ChampMdp.Password, ChampConfirmation.Password);
        if (erreur != null) { Erreur(Langue.Instance[erreur]); return; }
        Messages.Info(Langue.Instance["Auth.motDePasseChange"]);
        Close();
    }

    private void OuvrirDeblocage(object sender, RoutedEventArgs e)
    {
        Erreur(null);
        ChampDemande.Text = Contexte.Auth.DemanderDeblocage(Contexte.Licence.CodeMachine);
        // The email typed in panel 1 is carried over to the unlock panel.
        ChampEmailDeblocage.Text = ChampEmail.Text;
        Etape1.Visibility = Visibility.Collapsed;
        Etape2.Visibility = Visibility.Collapsed;
        Etape3.Visibility = Visibility.Visible;
        ChampReponse.Focus();
    }

    private void CopierDemande(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are ignored; the request stays in its field and can be copied by hand.
        try { Clipboard.SetText(ChampDemande.Text); } catch (Exception) { }
    }

    private void Debloquer(object sender, RoutedEventArgs e)
    {
        Erreur(null);
        var erreur = Contexte.Auth.DebloquerParIngenieur(ChampEmailDeblocage.Text, ChampReponse.Text,
            ChampMdpDeblocage.Password, ChampConfirmationDeblocage.Password);
        if (erreur != null) { Erreur(Langue.Instance[erreur]); return; }
        Messages.Info(Langue.Instance["Auth.motDePasseChange"]);
        Close();
    }

    private void Fermer(object sender, RoutedEventArgs e) { Close(); }
}
