/*
 * Checks a chosen statement file before opening the import preview, and shows the import history.
 * A file is refused unless it is a .txt of at most 2 MiB that decodes to at least one parsed line.
 * Only then does FenetreImport receive the file name and the decoded text, and the history reloads
 * when that window returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;
using Microsoft.Win32;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Import des relevés postaux : choix du fichier, prévisualisation, historique.</summary>
public partial class PageImport : UserControl
{
    public PageImport()
    {
        InitializeComponent();
        Actualiser();
    }

    private void Actualiser()
    {
        Liste.ItemsSource = Contexte.ImportPostal.Historique();
    }

    private void Choisir(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = Langue.Instance["Import.FiltreFichier"] };
        if (dlg.ShowDialog() != true)
            return;

        var fichier = new FileInfo(dlg.FileName);
        if (!fichier.Extension.Equals(".txt", System.StringComparison.OrdinalIgnoreCase))
        {
            Messages.Erreur(Langue.Instance["Import.msg.formatFichier"]);
            return;
        }
        // 2 * 1024 * 1024 = 2,097,152 bytes; a larger file gets the same message as a wrong
        // extension.
        if (fichier.Length > 2 * 1024 * 1024)
        {
            Messages.Erreur(Langue.Instance["Import.msg.formatFichier"]);
            return;
        }

        var contenu = ImportPostalService.Decoder(File.ReadAllBytes(fichier.FullName));
        // The content is parsed here only to refuse a file with no lines before any window opens.
        if (ImportPostalService.Lire(contenu).Lignes.Count == 0)
        {
            Messages.Erreur(Langue.Instance["Import.msg.aucuneOperation"]);
            return;
        }

        var fenetre = new FenetreImport(fichier.Name, contenu)
        {
            Owner = Window.GetWindow(this),
        };
        if (fenetre.ShowDialog() == true)
            Actualiser();
    }

    private void Detail(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is ResumeImport resume)
            new FenetreImportDetail(resume) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
