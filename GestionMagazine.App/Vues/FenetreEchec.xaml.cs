using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>
/// Saisie du constat d'échec d'un contrat de vente à terme : date du constat, motif
/// choisi dans la liste, commentaire facultatif.
/// </summary>
public partial class FenetreEchec : Window
{
    private readonly Contrat _contrat;
    private readonly Formulaire _formulaire;

    public FenetreEchec(Contrat contrat)
    {
        InitializeComponent();
        _contrat = contrat;
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, System.Windows.Controls.Control>
        {
            ["Date"] = ChampDate,
            ["Motif"] = ChampMotif,
        });

        Title = Langue.Instance["Facilite.MarquerEchec"];
        Avertissement.Text = Langue.Instance.Format("Facilite.AvertissementEchec", contrat.Reste);
        ChampDate.SelectedDate = DateTime.Today;
        // The picker limits only what the calendar shows; a typed date outside these bounds is
        // still accepted and left to MarquerEchec to validate.
        ChampDate.DisplayDateStart = contrat.DateVente;      // deux bornes : pas de constat avant la vente, pas de constat dans le futur
        ChampDate.DisplayDateEnd = DateTime.Today;

        // Motifs de la liste fixe, affichés par leur libellé traduit.
        ChampMotif.ItemsSource = MotifsEchec.Tous.ToDictionary(m => m, m => Langue.Instance["Facilite.MotifsEchec." + m]);
        ChampMotif.SelectedIndex = 0;
    }

    private void Valider(object sender, RoutedEventArgs e)
    {
        // An empty date falls back to today, and a missing motif is sent as an empty string so
        // that validation reports it rather than this window.
        var resultat = Contexte.Facilite.MarquerEchec(_contrat.Id, ChampDate.SelectedDate ?? DateTime.Today,
            ChampMotif.SelectedValue as string ?? "", ChampCommentaire.Text, Contexte.Utilisateur?.Id);
        // On errors the window stays open with the messages placed beside the matching fields;
        // DialogResult is set only on success.
        if (!resultat.Ok) { _formulaire.Afficher(resultat.Erreurs); return; }
        DialogResult = true;
    }
}
