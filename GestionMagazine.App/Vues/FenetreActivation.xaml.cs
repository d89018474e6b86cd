/*
 * Builds the license activation dialog entirely in code: it hosts a license page and a footer with
 * a save button and a quit button. The page's activation event closes the dialog with a true
 * result, and the quit button closes it with a false result. The save button exports the database
 * to a file the user picks and reports success or the logged error.
 */
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues;

/// Fenêtre d'activation de la licence.
public class FenetreActivation : Window
{
    public FenetreActivation()
    {
        Title = Outils.Langue.Instance["App.Nom"];
        Width = 720;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Fond");
        FlowDirection = Outils.Langue.Instance.Direction;

        var page = new Pages.PageLicence();
        // The result is queued on the dispatcher, so the dialog closes only after the page's own
        // activation handler has returned.
        page.Activee += (_, _) => Dispatcher.BeginInvoke(() => DialogResult = true);

        var pied = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var sauvegarder = new Button { Content = Outils.Langue.Instance["Licence.Sauvegarder"], Style = (Style)Application.Current.FindResource("BoutonSecondaire") };
        sauvegarder.Click += Sauvegarder;
        // IsCancel makes the Escape key click this button, so Escape also ends the dialog with a
        // false result.
        var quitter = new Button { Content = Outils.Langue.Instance["Licence.Quitter"], Style = (Style)Application.Current.FindResource("BoutonSecondaire"), IsCancel = true };
        quitter.Click += (_, _) => DialogResult = false;
        pied.Children.Add(sauvegarder);
        pied.Children.Add(quitter);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { page, pied }
        };
    }

    private void Sauvegarder(object sender, RoutedEventArgs e)
    {
        var dialogue = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"gestion_{DateTime.Now:yyyy-MM-dd_HHmm}.db",
            Filter = "Base (*.db)|*.db"
        };
        // ShowDialog returns a nullable bool, and both false and null mean the user cancelled.
        if (dialogue.ShowDialog(this) != true) return;

        try
        {
            Services.Contexte.Sauvegarde.Sauvegarder(dialogue.FileName);
            Services.Messages.Info(Outils.Langue.Instance.Format("Licence.SauvegardeFaite", dialogue.FileName));
        }
        catch (Exception ex)
        {
            // The exception is logged first, and the value Journaliser returns becomes the
            // argument of the error message.
            Services.Messages.Erreur(Outils.Langue.Instance.Format("Erreur.Inattendue", Services.Contexte.Journaliser(ex)));
        }
    }
}
