/*
 * Shows one month's instalments. `_mois` selects the month, and `Actualiser` fetches its data and
 * totals, rebuilds the status list and then calls `Afficher`. `Afficher` refilters the cached
 * `_donnees` by status and text without querying again, while the previous and next buttons shift
 * `_mois` and reload.
 */
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Échéances du mois, navigation mois par mois.</summary>
public partial class PageEcheances : UserControl
{
    /// <summary>
    /// Pinned to day 1 so that `AddMonths` never clamps. Starting from day 31, one step forward
    /// would give day 28 or 29 and every later month would keep the shortened day.
    /// </summary>
    private DateTime _mois = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Stays null until the first load, which makes `Afficher` a no-op.
    /// </summary>
    private EcheancesMois? _donnees;
    private const string NonPayees = "non_payees";
    /// <summary>
    /// While this is true, `Afficher` returns at once. `Actualiser` calls it itself right after the
    /// rebuild.
    /// </summary>
    private bool _chargement;

    /// <summary>Nouvelle page échéances.</summary>
    public PageEcheances()
    {
        InitializeComponent();
        Loaded += (_, _) => Actualiser();
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => Actualiser(), "");
    }

    private void Actualiser()
    {
        if (!IsLoaded) return;
        // Arabic (Algeria) or French month names, following the interface language.
        var culture = Langue.Instance.EstArabe ? new CultureInfo("ar-DZ") : new CultureInfo("fr-FR");
        // Capitalises the month name, so "mars" is shown as "Mars".
        Mois.Text = culture.TextInfo.ToTitleCase(_mois.ToString("MMMM yyyy", culture));
        _donnees = Contexte.Facilite.Echeances(_mois.Year, _mois.Month);
        DuMois.Text = Nombres.Montant(_donnees.DuMois);
        PayeMois.Text = Nombres.Montant(_donnees.PayeMois);
        ResteMois.Text = Nombres.Montant(_donnees.ResteMois);
        Retards.Text = Nombres.Montant(_donnees.Retards);
        ChargerStatuts();
        Afficher();
    }

    private void ChargerStatuts()
    {
        // The empty key stands for all statuses and is the default.
        var choisi = ChampStatut.SelectedValue as string ?? "";
        _chargement = true;
        // un seul statut à la fois — « Non payées » regroupe notamment les retards
        ChampStatut.ItemsSource = new List<KeyValuePair<string, string>>
        {
            new("", Langue.Instance["Echeances.TousStatuts"]),
            new(NonPayees, Langue.Instance["Echeances.NonPayees"]),
            new("retard", Langue.Instance["Echeances.Statuts.retard"]),
            new("partielle", Langue.Instance["Echeances.Statuts.partielle"]),
            new("a_venir", Langue.Instance["Echeances.Statuts.a_venir"]),
            new("payee", Langue.Instance["Echeances.Statuts.payee"])
        };
        ChampStatut.SelectedValue = choisi;
        _chargement = false;
    }

    private void Afficher(object? sender = null, RoutedEventArgs? e = null)
    {
        // This also returns while `CompteFiltre` is still unassigned.
        if (_donnees is null || _chargement || CompteFiltre is null) return;
        var filtre = Filtre.Text.Trim();
        var statut = ChampStatut.SelectedValue as string ?? "";
        // `NonPayees` keeps every status except "payee". Client and sale number match without
        // regard to case, while phone and CCP use a plain `Contains`, with null treated as empty.
        var lignes = _donnees.Lignes
            .Where(l => statut == "" || (statut == NonPayees ? l.Statut != "payee" : l.Statut == statut))
            .Where(l => filtre.Length == 0
                        || l.Client.Contains(filtre, StringComparison.OrdinalIgnoreCase)
                        || l.VenteNumero.Contains(filtre, StringComparison.OrdinalIgnoreCase)
                        || (l.Telephone ?? "").Contains(filtre)
                        || (l.Ccp ?? "").Contains(filtre))
            .ToList();
        Liste.ItemsSource = lignes;
        // The filtered count and remaining total appear only when a status or text filter is
        // active.
        CompteFiltre.Text = statut == "" && filtre.Length == 0
            ? ""
            : Langue.Instance.Format("Echeances.CompteFiltre", lignes.Count, Nombres.Montant(lignes.Sum(l => l.Reste)));
    }

    private void MoisPrecedent(object sender, RoutedEventArgs e) { _mois = _mois.AddMonths(-1); Actualiser(); }
    private void MoisSuivant(object sender, RoutedEventArgs e) { _mois = _mois.AddMonths(1); Actualiser(); }

    /// <summary>Double-clic / bouton Ouvrir → contrat de l'échéance.</summary>
    private void Ouvrir(object sender, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not LigneEcheanceMois l) return;
        new FenetreContrat(l.VenteId) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Reloads the whole month, because the contract window may have changed payments.
        Actualiser();
    }
}
