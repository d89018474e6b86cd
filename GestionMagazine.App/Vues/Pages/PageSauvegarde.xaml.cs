/*
 * WPF page for the database backups: it lists the local backups, takes a manual backup or a backup
 * to a chosen file, restores a validated and confirmed backup and then restarts the application,
 * and manages an external copy folder. The external copy settings are written through
 * Contexte.Parametres under "sauvegarde_dossier_copie" and "sauvegarde_copie_etat". Actualiser
 * reloads the backup list, and AfficherCopie redraws the copy folder and the state of its last
 * copy. Handlers that change either one call the matching refresh afterwards.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Donnees;
using GestionMagazine.Metier;
using Microsoft.Win32;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Gestion des sauvegardes de la base de données (métier dans Metier.SauvegardeService).</summary>
public partial class PageSauvegarde : UserControl
{
    /// <summary>
    /// Shared by the save-as and restore dialogs, so only .db files are offered.
    /// </summary>
    private const string Filtre = "Gestion Magazine (*.db)|*.db";

    public PageSauvegarde()
    {
        InitializeComponent();
        // Both the list and the copy state are filled as soon as the page is built.
        Actualiser();
        AfficherCopie();
    }

    /// <summary>Etat de la copie externe configurée : chemin (ou « aucune »), dernière copie.</summary>
    private void AfficherCopie()
    {
        string? dossier = SauvegardeExterne.Dossier;
        DossierCopie.Text = dossier ?? Langue.Instance["Sauvegarde.CopieAucun"];
        // Copy-now and remove are only usable while a copy folder is configured.
        BoutonCopier.IsEnabled = BoutonRetirer.IsEnabled = dossier is not null;
        if (dossier is null)
        {
            EtatCopie.Text = "";
            return;
        }
        (bool ok, string date, string detail)? etat = SauvegardeExterne.DernierEtat();
        // Null means no copy attempt has been recorded yet, shown in grey.
        if (etat is null)
        {
            EtatCopie.Text = Langue.Instance["Sauvegarde.CopieJamais"];
            EtatCopie.Foreground = (System.Windows.Media.Brush)FindResource("Gris");
        }
        else if (etat.Value.ok)
        {
            EtatCopie.Text = Langue.Instance.Format("Sauvegarde.CopieOk", etat.Value.date, etat.Value.detail);
            EtatCopie.Foreground = (System.Windows.Media.Brush)FindResource("Succes");
        }
        else
        {
            // The detail "absent" is a marker that gets the localized missing-folder text; any
            // other detail is shown as it is.
            string erreur = etat.Value.detail == "absent" ? Langue.Instance["Sauvegarde.CopieAbsent"]
                                                          : etat.Value.detail;
            EtatCopie.Text = Langue.Instance.Format("Sauvegarde.CopieErreur", etat.Value.date, erreur);
            EtatCopie.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        }
        // Le dossier a pu disparaître (disque retiré) : l'avertir même sans nouvelle tentative ratée.
        if (!Directory.Exists(dossier))
        {
            // Overrides whichever state text and colour were set above.
            EtatCopie.Text = Langue.Instance["Sauvegarde.CopieAbsent"];
            EtatCopie.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        }
    }

    private void ChoisirDossierCopie(object sender, RoutedEventArgs e)
    {
        var dialogue = new OpenFolderDialog { Title = Langue.Instance["Sauvegarde.CopieTitre"] };
        string? actuel = SauvegardeExterne.Dossier;
        if (actuel is not null && Directory.Exists(actuel))
            dialogue.InitialDirectory = actuel;
        // Cancelling the dialog leaves the current setting untouched.
        if (dialogue.ShowDialog(Window.GetWindow(this)) != true) return;

        // « GestionMagazine » est créé dans le dossier choisi s'il ne l'est pas déjà.
        string dossier = Path.GetFileName(dialogue.FolderName.TrimEnd('\\')).Equals(
            "GestionMagazine", StringComparison.OrdinalIgnoreCase)
            ? dialogue.FolderName
            : Path.Combine(dialogue.FolderName, "GestionMagazine");
        // For example, choosing a folder named Backups gives Backups\GestionMagazine, while a
        // folder already named GestionMagazine (even with a trailing backslash) is kept.
        // CreateDirectory does nothing if the folder exists; on an IO or access error the setting
        // is not saved.
        try { Directory.CreateDirectory(dossier); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Messages.Erreur(ex.Message);
            return;
        }

        Contexte.Parametres.Ecrire("sauvegarde_dossier_copie", dossier);
        // The old state belonged to the previous folder, so it is cleared before the first copy to
        // the new one.
        Contexte.Parametres.Ecrire("sauvegarde_copie_etat", null);   // repart sur un état vierge
        // Copies at once so the new folder holds a backup and the state text is filled.
        CopierMaintenant(sender, e);
    }

    private void CopierMaintenant(object sender, RoutedEventArgs e)
    {
        // Any failure is logged through Contexte.Journaliser and reported, and both the list and
        // the copy state are still refreshed.
        try { SauvegardeExterne.Automatique(); }
        catch (Exception ex)
        {
            Messages.Erreur(Langue.Instance.Format("Erreur.Inattendue", Contexte.Journaliser(ex)));
        }
        Actualiser();
        AfficherCopie();
    }

    private void RetirerDossierCopie(object sender, RoutedEventArgs e)
    {
        // Only the settings are cleared; the local list is unchanged, so only the copy state is
        // redrawn.
        Contexte.Parametres.Ecrire("sauvegarde_dossier_copie", null);
        Contexte.Parametres.Ecrire("sauvegarde_copie_etat", null);
        AfficherCopie();
    }

    private void Actualiser() => Liste.ItemsSource = Contexte.Sauvegarde.Lister();

    private void Afficher(string texte)
    {
        Message.Text = texte;
        Message.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Order: create the backup, prune old ones with Nettoyer, copy the new file to the external
    /// folder, then report and refresh. No exception is caught here.
    /// </summary>
    private void SauvegarderMaintenant(object sender, RoutedEventArgs e)
    {
        string fichier = Contexte.Sauvegarde.Sauvegarder();
        Contexte.Sauvegarde.Nettoyer();
        SauvegardeExterne.Copier(fichier);
        Afficher(Langue.Instance.Format("Sauvegarde.Faite", fichier));
        Actualiser();
        AfficherCopie();
    }

    private void SauvegarderVers(object sender, RoutedEventArgs e)
    {
        // Suggested name uses the current time in yyyy-MM-dd_HHmm form.
        var dialogue = new SaveFileDialog
        {
            Filter = Filtre,
            FileName = $"GestionMagazine_{DateTime.Now:yyyy-MM-dd_HHmm}.db",
        };
        if (dialogue.ShowDialog() != true) return;
        // Le remplacement a déjà été confirmé dans la boîte de dialogue : on supprime l'ancien fichier.
        if (File.Exists(dialogue.FileName)) File.Delete(dialogue.FileName);
        // Writes to the chosen path only: no pruning, no external copy and no list refresh.
        Contexte.Sauvegarde.Sauvegarder(dialogue.FileName);
        Afficher(Langue.Instance.Format("Sauvegarde.Faite", dialogue.FileName));
    }

    private void Restaurer(object sender, RoutedEventArgs e)
    {
        var dialogue = new OpenFileDialog
        {
            Filter = Filtre,
            InitialDirectory = Emplacements.Sauvegardes,
        };
        if (dialogue.ShowDialog() != true) return;

        // The file is checked before asking for confirmation, so an invalid file never reaches the
        // confirm step.
        if (!SauvegardeService.EstBaseValide(dialogue.FileName))
        {
            Messages.Erreur(Langue.Instance["Erreur.FichierSauvegardeInvalide"]);
            return;
        }
        if (!Messages.Confirmer(Langue.Instance.Format("Sauvegarde.ConfirmerRestaurer",
                Path.GetFileName(dialogue.FileName))))
            return;

        // After the restore the application is restarted.
        Contexte.Sauvegarde.Restaurer(dialogue.FileName);
        Messages.Info(Langue.Instance["Sauvegarde.Restauree"]);
        App.Redemarrer();
    }

    /// <summary>
    /// Opens Explorer on the local backup folder through the shell.
    /// </summary>
    private void OuvrirDossier(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", Emplacements.Sauvegardes) { UseShellExecute = true });
}
