/*
 * Edits the SMTP settings held by Contexte.Email and sends a test message. Charger copies the
 * stored settings into the fields, and Enregistrer passes the raw field text on for validation and
 * saving, then reruns Charger. Tester sends an HTML message on a worker thread and reports the
 * outcome through Resultat. The stored password never comes back into the form; a status line only
 * says whether one exists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Comptes e-mail : paramètres du serveur SMTP et essai d'envoi.</summary>
public partial class PageEmail : UserControl
{
    private readonly Formulaire _formulaire;

    public PageEmail()
    {
        InitializeComponent();
        // Maps error keys to the controls they concern, so Afficher can point at a field; only
        // Expediteur and Port have a control here.
        _formulaire = new Formulaire(ZoneErreurs,
            new Dictionary<string, Control> { ["Expediteur"] = ChampExpediteur, ["Port"] = ChampPort });

        // The empty key stands for the entry labelled Comptes.email.aucune; Enregistrer also sends
        // an empty string when nothing is selected.
        ChampSecurite.ItemsSource = new Dictionary<string, string>
        {
            ["tls"] = "TLS (STARTTLS)",
            ["ssl"] = "SSL",
            [""] = Langue.Instance["Comptes.email.aucune"],
        };
        Charger();
        ChampDestinataire.Text = Contexte.Utilisateur?.Email ?? "";
    }

    private void Charger()
    {
        var p = Contexte.Email.Lire();
        ChampServeur.Text = p.Serveur;
        // A port of 0 or less means none is stored, so 587 is proposed.
        ChampPort.Text = p.Port > 0 ? p.Port.ToString() : "587";
        // Only a fresh configuration, with both server and security empty, defaults to tls; a
        // saved server with empty security keeps the empty choice.
        ChampSecurite.SelectedValue = p.Serveur == "" && p.Securite == "" ? "tls" : p.Securite;
        ChampUtilisateur.Text = p.Utilisateur;
        ChampExpediteur.Text = p.Expediteur;
        ChampNomExpediteur.Text = p.NomExpediteur;
        ChampMdp.Clear();
        ChampEffacer.IsChecked = false;
        EtatMdp.Text = Langue.Instance[p.MotDePasse != "" ? "Comptes.email.mdpEnregistre" : "Comptes.email.mdpVide"];
        ChampEffacer.Visibility = p.MotDePasse != "" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        Message.Visibility = Visibility.Collapsed;
        var resultat = Contexte.Email.Enregistrer(ChampServeur.Text, ChampPort.Text,
            ChampSecurite.SelectedValue as string ?? "", ChampUtilisateur.Text, ChampMdp.Password,
            ChampEffacer.IsChecked == true, ChampExpediteur.Text, ChampNomExpediteur.Text);
        if (!resultat.Ok)
        {
            _formulaire.Afficher(resultat.Erreurs);
            return;
        }
        _formulaire.Effacer();
        // Reloading after a save refreshes the password status line and clears the password box.
        Charger();
        Message.Text = Langue.Instance["Comptes.email.enregistre"];
        Message.Visibility = Visibility.Visible;
    }

    private async void Tester(object sender, RoutedEventArgs e)
    {
        var destinataire = ChampDestinataire.Text.Trim();
        if (!Saisie.EmailValide(destinataire))
        {
            Resultat(Langue.Instance["Comptes.email.destinataireInvalide"], false);
            return;
        }

        var l = Langue.Instance;
        var sujet = l.Format("Comptes.email.testSujet", l["App.Nom"]);
        var html = $"<p dir=\"{(l.EstArabe ? "rtl" : "ltr")}\">{WebUtility.HtmlEncode(l["Comptes.email.testTexte"])}</p>";

        BoutonTest.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        Resultat(l["Comptes.email.envoiEnCours"], true);
        try
        {
            // Sending runs on a worker thread so the window stays responsive, while the disabled
            // button blocks a second test.
            var erreur = await Task.Run(() => Contexte.Email.Envoyer(destinataire, sujet, html));
            // A null result means success; an error starting with Comptes. is a dictionary key to
            // translate, and any other text follows the generic failure message.
            if (erreur == null)
                Resultat(l.Format("Comptes.email.testOk", destinataire), true);
            else
                Resultat(erreur.StartsWith("Comptes.") ? l[erreur] : l["Comptes.email.echecEnvoi"] + " " + erreur, false);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            BoutonTest.IsEnabled = true;
        }
    }

    private void Resultat(string texte, bool ok)
    {
        ResultatTest.Text = texte;
        ResultatTest.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Succes" : "Danger");
    }
}
