/*
 * Drives a purchase entry window: editable purchase lines live in an observable collection bound
 * to the grid, a running total is kept, and extra costs are either typed per line or typed once as
 * a global amount and split across lines by AchatService.RepartirFrais. Two flags coordinate this:
 * _fraisRepartis records which fee mode is active, and _majFrais marks writes made by the program
 * so the change handlers don't treat them as user input. Products come from the search box, the
 * suggestion list or a new-product dialog, and Enter walks through the quantity, purchase price
 * and sale price cells. On save, each line is validated and converted before the purchase goes to
 * Contexte.Achats.Enregistrer, and the window closes only if that succeeds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

public partial class FenetreAchat : Window
{
    /// <summary>
    /// Zero means a new purchase; any other value is the id of an existing purchase being edited.
    /// </summary>
    private readonly int _id;
    private readonly ObservableCollection<LigneAchatVM> _lignes = new();
    private readonly Formulaire _formulaire;
    /// <summary>
    /// True once the user types a global fee amount; while it is set, line fees are recomputed from
    /// that amount instead of being summed into it. Hand-editing a line's fee clears it.
    /// </summary>
    private bool _fraisRepartis;
    /// <summary>Vrai pendant que le programme met à jour les frais (total ou lignes).</summary>
    private bool _majFrais;

    public FenetreAchat(int? id)
    {
        InitializeComponent();
        _id = id ?? 0;

        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, Control>
        {
            ["Fournisseur"] = ChampFournisseur,
            ["Date"] = ChampDate
        });

        Lignes.ItemsSource = _lignes;
        // New lines are subscribed so their edits reach LigneModifiee, and in global mode every
        // add or remove splits the amount again over the new set of lines.
        _lignes.CollectionChanged += (_, e) =>
        {
            // NewItems is null when lines are removed, hence the empty fallback.
            foreach (LigneAchatVM ligne in e.NewItems ?? Array.Empty<LigneAchatVM>())
                ligne.PropertyChanged += LigneModifiee;
            if (_fraisRepartis)
                RepartirFrais();
            CalculerTotal();
        };

        ChargerFournisseurs();
        Title = Titre.Text = Langue.Instance[_id == 0 ? "Achats.Nouveau" : "Achats.Modifier"];
        ChampDate.SelectedDate = DateTime.Today;
        // Prevents picking a date in the future.
        ChampDate.DisplayDateEnd = DateTime.Today;

        if (_id != 0)
        {
            // Throws before any field is filled if the purchase can't be loaded.
            Achat achat = Contexte.Achats.Obtenir(_id) ?? throw new InvalidOperationException(Langue.Instance["Erreur.Introuvable"]);
            Title = Titre.Text = Langue.Instance.Format("Achats.ModifierNumero", achat.Numero);
            ChampFournisseur.SelectedValue = achat.FournisseurId;
            ChampDate.SelectedDate = achat.DateAchat;
            foreach (LigneAchat ligne in achat.Lignes)
            {
                // Values are stored as text formatted with Nombres.Culture, the same culture used
                // to parse them back. _fraisRepartis is still false here, so the stored fees are
                // kept as loaded.
                _lignes.Add(new LigneAchatVM
                {
                    ProduitId = ligne.ProduitId,
                    Produit = ligne.Produit.Nom,
                    Reference = ligne.Produit.Reference,
                    Stock = ligne.Produit.QuantiteStock,
                    Seuil = ligne.Produit.SeuilAlerte,
                    Unite = ligne.Produit.Unite,
                    Quantite = ligne.Quantite.ToString(),
                    PrixUnitaire = ligne.PrixUnitaire.ToString(Nombres.Culture),
                    Frais = ligne.Frais.ToString(Nombres.Culture),
                    PrixVente = ligne.PrixVente.ToString(Nombres.Culture)
                });
            }
        }

        // A new purchase starts at the supplier field; an existing one starts at product search.
        Loaded += (_, _) => (_id == 0 ? (UIElement)ChampFournisseur : ChampRecherche).Focus();
    }

    private void ChargerFournisseurs(int? selection = null)
    {
        // Keeps the current selection across the reload unless an explicit id is given, such as a
        // supplier just created.
        int? actuel = selection ?? ChampFournisseur.SelectedValue as int?;
        ChampFournisseur.ItemsSource = Contexte.Fournisseurs.Lister();
        if (actuel is int id)
            ChampFournisseur.SelectedValue = id;
    }

    /// <summary>Recalcule la répartition des frais si besoin, puis le total.</summary>
    private void LigneModifiee(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Fee writes made by RepartirFrais are ignored here so they don't switch global mode off.
        if (!_majFrais)
        {
            // Otherwise, a quantity or price change alters the split, so the global amount is
            // distributed again.
            if (e.PropertyName == nameof(LigneAchatVM.Frais))
                _fraisRepartis = false;
            else if (_fraisRepartis && e.PropertyName is nameof(LigneAchatVM.Quantite) or nameof(LigneAchatVM.PrixUnitaire))
                RepartirFrais();
        }
        CalculerTotal();
    }

    private void CalculerTotal()
    {
        Total.Text = Nombres.Montant(_lignes.Sum(l => l.SousTotal));
        // In per-line mode the global field mirrors the sum of the line fees; in global mode it
        // keeps what the user typed.
        if (!_fraisRepartis && !_majFrais)
            AfficherTotalFrais();
    }

    /// <summary>Affiche le total des frais saisis ligne par ligne.</summary>
    private void AfficherTotalFrais()
    {
        // Lines whose quantity or fee can't be parsed count as 0. Example: quantities 2 and 3 with
        // fees 1.5 and 0.5 give 2 × 1.5 + 3 × 0.5 = 4.5.
        decimal total = _lignes.Sum(l => Nombres.LireEntier(l.Quantite, out int q) && Nombres.LireMontant(l.Frais, out decimal f)
            ? q * f : 0);
        // A zero total shows as an empty field rather than "0".
        string texte = total == 0 ? "" : total.ToString(Nombres.Culture);
        if (ChampTotalFrais.Text == texte)
            return;
        // The flag makes TotalFraisModifie return early, so this write doesn't switch to global
        // mode; finally clears it even if the write throws.
        _majFrais = true;
        try { ChampTotalFrais.Text = texte; }
        finally { _majFrais = false; }
    }

    /// <summary>L'utilisateur saisit les frais globaux : on les répartit entre les lignes.</summary>
    private void TotalFraisModifie(object sender, TextChangedEventArgs e)
    {
        if (_majFrais)
            return;
        // Typing in the global field switches to global mode.
        _fraisRepartis = true;
        RepartirFrais();
        CalculerTotal();
    }

    /// <summary>Recalcule les frais de chaque ligne selon les frais globaux saisis.</summary>
    private void RepartirFrais()
    {
        // If the global amount can't be parsed, line fees are left unchanged.
        if (!Nombres.LireMontant(ChampTotalFrais.Text, out decimal total))
            return;
        // Each line is passed as a (quantity, unit price) pair, with unparseable values as 0; the
        // returned array is applied to _lignes by index.
        decimal[] repartis = AchatService.RepartirFrais(_lignes
            .Select(l => (Nombres.LireEntier(l.Quantite, out int q) ? q : 0,
                Nombres.LireMontant(l.PrixUnitaire, out decimal p) ? p : 0m))
            .ToList(), total);
        // Stops LigneModifiee from treating these writes as hand edits and CalculerTotal from
        // overwriting the global field.
        _majFrais = true;
        try
        {
            for (int i = 0; i < _lignes.Count; i++)
                _lignes[i].Frais = repartis[i].ToString(Nombres.Culture);
        }
        finally { _majFrais = false; }
    }

    private void AjouterProduit(Produit produit, bool editer = true)
    {
        Suggestions.IsOpen = false;
        ChampRecherche.Clear();

        // Picking a product already in the list increments its quantity; if that quantity isn't a
        // valid integer, a second line is added instead.
        LigneAchatVM? existante = _lignes.FirstOrDefault(l => l.ProduitId == produit.Id);
        if (existante is not null && Nombres.LireEntier(existante.Quantite, out int q))
        {
            existante.Quantite = (q + 1).ToString();
        }
        else
        {
            // Price and fee are prefilled from the last purchase of this product, falling back to
            // the catalogue purchase price and a zero fee.
            SaisieLigneAchat? precedent = Contexte.Achats.DernierPrix(produit.Id);
            existante = new LigneAchatVM
            {
                ProduitId = produit.Id,
                Produit = produit.Nom,
                Reference = produit.Reference,
                Stock = produit.QuantiteStock,
                Seuil = produit.SeuilAlerte,
                Unite = produit.Unite,
                PrixUnitaire = (precedent?.PrixUnitaire ?? produit.PrixAchat).ToString(Nombres.Culture),
                Frais = (precedent?.Frais ?? 0m).ToString(Nombres.Culture),
                PrixVente = produit.PrixVente.ToString(Nombres.Culture)
            };
            _lignes.Add(existante);
            Lignes.ScrollIntoView(existante);
        }

        if (editer)
            EditerCellule(existante, ColonneQuantite);
        else
            ChampRecherche.Focus();
    }

    private void RechercheTouche(object sender, KeyEventArgs e)
    {
        // Captured before the call to RechercheProduit.Touche.
        string saisi = ChampRecherche.Text.Trim();
        Produit? p = RechercheProduit.Touche(e, ChampRecherche, Suggestions, ListeSuggestions, MessageRecherche);
        if (p is not null)
            AjouterProduit(p, Contexte.Produits.TrouverParCode(saisi)?.Id != p.Id);
    }

    /// <summary>Colonnes saisissables, dans l'ordre de la touche Entrée.</summary>
    private DataGridColumn[] OrdreSaisie => new[] { ColonneQuantite, ColonnePrixAchat, ColonnePrixVente };

    /// <summary>Déplace le curseur sur une cellule de la ligne et la met en édition.</summary>
    private void EditerCellule(LigneAchatVM ligne, DataGridColumn colonne)
    {
        // Différé : la cellule précédente vient d'être validée, le tableau doit se stabiliser.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Lignes.SelectedItem = ligne;
            Lignes.ScrollIntoView(ligne, colonne);
            Lignes.CurrentCell = new DataGridCellInfo(ligne, colonne);
            Lignes.Focus();
            // Starting the edit raises CelluleEnEdition, which selects the cell text.
            Lignes.BeginEdit();
        }), DispatcherPriority.Background);
    }

    private void CelluleEnEdition(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is TextBox box)
        {
            box.Focus();
            // Selecting all lets a typed value replace the old one.
            box.SelectAll();
        }
    }

    private void LignesTouche(object sender, KeyEventArgs e)
    {
        if (Lignes.CurrentItem is not LigneAchatVM ligne)
            return;
        if (e.Key == Key.Escape)
        {
            // Escape commits the row rather than cancelling it, then returns to search.
            Lignes.CommitEdit(DataGridEditingUnit.Row, true);
            e.Handled = true;
            ChampRecherche.Focus();
            return;
        }
        if (e.Key != Key.Enter)
            return;

        DataGridColumn[] ordre = OrdreSaisie;
        int i = Array.IndexOf(ordre, Lignes.CurrentCell.Column);
        // Enter in a column outside OrdreSaisie keeps the grid's default behaviour.
        if (i < 0)
            return;
        // Marked handled so the grid doesn't also move down a row.
        e.Handled = true;
        Lignes.CommitEdit(DataGridEditingUnit.Cell, true);
        // Example: Enter on quantity (index 0) opens purchase price; on sale price (index 2) it
        // commits the row and returns to search.
        if (i < ordre.Length - 1)
            EditerCellule(ligne, ordre[i + 1]);
        else
        {
            Lignes.CommitEdit(DataGridEditingUnit.Row, true);
            ChampRecherche.Focus();
        }
    }

    private void RechercheModifiee(object sender, TextChangedEventArgs e)
        => RechercheProduit.Modifiee(ChampRecherche, Suggestions, ListeSuggestions, MessageRecherche);

    private void SuggestionChoisie(object sender, MouseButtonEventArgs e)
    {
        if (ListeSuggestions.SelectedItem is Produit p)
            AjouterProduit(p);
    }

    private void SuggestionTouche(object sender, KeyEventArgs e)
    {
        Produit? p = RechercheProduit.ToucheListe(e, ChampRecherche, Suggestions, ListeSuggestions);
        if (p is not null)
            AjouterProduit(p);
    }

    private void NouveauProduit(object sender, RoutedEventArgs e)
    {
        var fenetre = new FenetreProduit(null) { Owner = this };
        if (fenetre.ShowDialog() == true && fenetre.IdEnregistre is int id)
            if (Contexte.Produits.Obtenir(id) is Produit p)
                AjouterProduit(p);
    }

    private void NouveauFournisseur(object sender, RoutedEventArgs e)
    {
        var fenetre = new FenetreFournisseur(null) { Owner = this };
        if (fenetre.ShowDialog() == true)
            ChargerFournisseurs(fenetre.IdEnregistre);
    }

    private void RetirerLigne(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row's view model; removing it triggers the re-split and
        // the total update.
        if (((FrameworkElement)sender).DataContext is LigneAchatVM ligne)
            _lignes.Remove(ligne);
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        // Commits any pending cell edit so the typed value reaches the view model before
        // validation.
        Lignes.CommitEdit(DataGridEditingUnit.Row, true);

        var lignes = new List<SaisieLigneAchat>();
        foreach (LigneAchatVM v in _lignes)
        {
            // Stops at the first unreadable line and reports it by product name; nothing is saved.
            if (!v.Valide(out SaisieLigneAchat? saisie))
            {
                _formulaire.Afficher(new[] { new ErreurChamp("Lignes", "Erreur.LigneIllisible", v.Produit) });
                return;
            }
            lignes.Add(saisie);
        }

        Resultat resultat = Contexte.Achats.Enregistrer(new SaisieAchat
        {
            Id = _id,
            FournisseurId = ChampFournisseur.SelectedValue as int? ?? 0,
            DateAchat = ChampDate.SelectedDate ?? DateTime.Today,
            Lignes = lignes
        }, Contexte.Utilisateur?.Id);

        if (!resultat.Ok)
        {
            _formulaire.Afficher(resultat.Erreurs);
            return;
        }
        // Setting DialogResult closes the dialog and returns true to the caller.
        DialogResult = true;
    }
}
