/*
 * WPF stock page with two tabs, a state view (rows, total value and threshold alerts, filtered by
 * text and an alerts-only box) and a movement journal (optional product and date range), plus an
 * inventory adjustment form. The refresh methods return early until the page is loaded. The Loaded
 * handler does the first fill. A language change reloads the localized reasons and both views.
 * After an adjustment, the product lists are rebuilt so their labels show the new quantities.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>
/// Stock : vue d'ensemble des quantités (avec l'alerte de seuil), correction d'inventaire
/// avec motif obligatoire (Ajustement) et journal des mouvements.
/// </summary>
public partial class PageStock : UserControl
{
    public PageStock()
    {
        InitializeComponent();
        // Default journal range covers the last 30 days up to today.
        DebutMouvements.SelectedDate = DateTime.Today.AddDays(-30);
        FinMouvements.SelectedDate = DateTime.Today;
        // Les listes ne se chargent qu'une fois la page affichée.
        Loaded += (_, _) => { ChargerListes(); ActualiserEtat(); };
        // Les motifs sont bilingues : on les recharge au changement de langue, en gardant le choix.
        PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) =>
        {
            ChargerMotifs();
            ActualiserEtat();
            ActualiserMouvements();
        }, "");
    }

    /// <summary>
    /// Id is the combo value, Nom is used in messages, and Libelle shows the stock, for example
    /// "Paper (12 kg)".
    /// </summary>
    private record ChoixProduit(int Id, string Nom, string Libelle);

    private void ChargerListes()
    {
        // The same list feeds both combos; its labels reflect quantities at load time.
        List<ChoixProduit> produits = Contexte.Produits.Lister()
            .Select(p => new ChoixProduit(p.Id, p.Nom, $"{p.Nom} ({p.QuantiteStock} {p.Unite})")).ToList();
        ProduitMouvements.ItemsSource = produits;
        ProduitAjustement.ItemsSource = produits;
        ChargerMotifs();
    }

    private void ChargerMotifs()
    {
        object? choix = MotifAjustement.SelectedValue;
        // Keys are reason codes and values their localized labels.
        MotifAjustement.ItemsSource = MotifsAjustement.Tous.ToDictionary(m => m, m => Langue.Instance["Stock.Motifs." + m]);
        // The previous choice is restored after rebuilding, falling back to the first reason.
        MotifAjustement.SelectedValue = choix ?? MotifsAjustement.Tous[0];
    }

    private void OngletChange(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from inner lists and combos, so only the tab control's own
        // events are handled.
        if (!ReferenceEquals(e.Source, Onglets)) return;          // un changement de sélection venu des listes
        if (Onglets.SelectedIndex == 0) ActualiserEtat();
        if (Onglets.SelectedIndex == 1) ActualiserMouvements();
    }

    /// <summary>Totaux et alerte de seuil, recalculés à chaque saisie de la recherche.</summary>
    private void ActualiserEtat(object? sender = null, RoutedEventArgs? e = null)
    {
        if (!IsLoaded) return;
        EtatStock etat = Contexte.Stock.Etat(FiltreEtat.Text, AlertesSeulement.IsChecked == true);
        ListeEtat.ItemsSource = etat.Lignes;
        // Summary shows the row count, the formatted total value and the alert count.
        ResumeEtat.Text = Langue.Instance.Format("Stock.Resume", etat.Lignes.Count,
            Nombres.Montant(etat.ValeurTotale), etat.NbAlertes);
    }

    private void ActualiserMouvements(object? sender = null, EventArgs? e = null)
    {
        if (!IsLoaded) return;
        // A missing selection or date is passed as null.
        ListeMouvements.ItemsSource = Contexte.Stock.Mouvements(ProduitMouvements.SelectedValue as int?,
            DebutMouvements.SelectedDate, FinMouvements.SelectedDate);
    }

    private void TousProduits(object sender, RoutedEventArgs e)
    {
        ProduitMouvements.SelectedIndex = -1;
        // Clearing the index alone would leave typed text in the editable combo.
        ProduitMouvements.Text = "";                                  // la saisie libre du ComboBox editable aussi
        ActualiserMouvements();
    }

    private void Ajuster(object sender, RoutedEventArgs e)
    {
        // Previous messages are hidden before validation starts.
        ErreursAjustement.Visibility = SuccesAjustement.Visibility = Visibility.Collapsed;
        if (ProduitAjustement.SelectedItem is not ChoixProduit produit)
        {
            Afficher(Langue.Instance["Erreur.ProduitObligatoire"]);
            return;
        }
        if (!Nombres.LireEntier(QuantiteAjustement.Text, out int quantite))
        {
            Afficher(Langue.Instance["Erreur.NombreIllisible"]);
            return;
        }
        // No selected reason yields an empty code.
        string motif = MotifAjustement.SelectedValue as string ?? "";
        if (!Messages.Confirmer(Langue.Instance.Format("Stock.ConfirmerAjustement",
                quantite, produit.Nom, Langue.Instance["Stock.Motifs." + motif])))
            return;

        // The user id is null when no one is signed in.
        Resultat resultat = Contexte.Stock.Ajuster(produit.Id, quantite, motif, CommentaireAjustement.Text,
            Contexte.Utilisateur?.Id);
        if (!resultat.Ok)
        {
            // Each error is localized from its key and arguments, one per line.
            Afficher(string.Join("\n", resultat.Erreurs.Select(x => Langue.Instance.Format(x.Cle, x.Arguments))));
            return;
        }
        SuccesAjustement.Text = Langue.Instance.Format("Stock.AjustementFait", quantite, produit.Nom);
        SuccesAjustement.Visibility = Visibility.Visible;
        QuantiteAjustement.Clear();
        CommentaireAjustement.Clear();
        // Rebuilding creates new items, so the product is reselected by Id.
        ChargerListes();
        ProduitAjustement.SelectedValue = produit.Id;                 // on garde le produit à portée de main
    }

    private void Afficher(string texte)
    {
        ErreursAjustement.Text = texte;
        ErreursAjustement.Visibility = Visibility.Visible;
    }
}
