/*
 * Lets the signed-in user change their password, showing the name and email of
 * Contexte.Utilisateur.
 */
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Changer son mot de passe, directement dans l'application.</summary>
public partial class PageMonCompte : UserControl
{
    public PageMonCompte()
    {
        InitializeComponent();
        Identite.Text = Contexte.Utilisateur.Nom;
        Email.Text = Contexte.Utilisateur.Email;
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        // ChangerMotDePasse returns null on success or an error key. That key selects the message
        // text, and the brush is Succes or Danger to match.
        string? erreur = Contexte.Auth.ChangerMotDePasse(
            Contexte.Utilisateur.Id, ChampActuel.Password, ChampNouveau.Password, ChampConfirmation.Password);
        Message.Text = Langue.Instance[erreur ?? "MonCompte.Modifie"];
        Message.Foreground = (System.Windows.Media.Brush)FindResource(erreur is null ? "Succes" : "Danger");
        Message.Visibility = Visibility.Visible;
        if (erreur is null)
        {
            // Fields are cleared only on success, so a failed attempt keeps the input for
            // correction.
            ChampActuel.Clear(); ChampNouveau.Clear(); ChampConfirmation.Clear();
        }
    }
}
