/*
 * Shows the lines of one import in a window. The title names the file, the subtitle sums up the
 * date, the line counts and the total amount, and the list is bound to the lines that `Detail`
 * returns now.
 */
using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>Détail des lignes d'un import, avec le montant de chaque ligne.</summary>
public partial class FenetreImportDetail : Window
{
    public FenetreImportDetail(ResumeImport import)
    {
        InitializeComponent();
        Title = Titre.Text = Langue.Instance.Format("Import.detail", import.NomFichier);

        var lignes = Contexte.ImportPostal.Detail(import.Id);
        // The amount is summed from the lines returned now, not taken from the import summary, so
        // it matches the list. The imported count reads as current/recorded, for example 7/12.
        SousTitre.Text = $"{import.CreeLe:dd/MM/yyyy HH:mm} — {Langue.Instance["Import.lignes"]} : {import.NbLignes} — " +
                         $"{Langue.Instance["Import.importees"]} : {lignes.Count}/{import.NbImportees} — " +
                         $"{Langue.Instance["Import.montant"]} : {Nombres.Montant(lignes.Sum(l => l.Montant))} {Langue.Instance["App.Devise"]}" +
                         (import.Utilisateur != null ? $" — {Langue.Instance["Import.par"]} : {import.Utilisateur}" : "");

        Liste.ItemsSource = lignes;
        // An import that recorded imported lines but now returns none shows 0/12, for example, and
        // the `Import.tousSupprimes` text is added on a new line.
        if (lignes.Count == 0 && import.NbImportees > 0)
            SousTitre.Text += "\n" + Langue.Instance["Import.tousSupprimes"];
    }

    private void Fermer(object sender, RoutedEventArgs e) => Close();
}
