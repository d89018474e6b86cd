/*
 * Builds a cash or installment ("facilite") sale, or edits an existing one, and keeps its totals
 * live as the user types. The constructor wires the product lines collection so that adding a
 * line, or changing any property of one, calls CalculerTotaux, which computes gross, discount and
 * net. In installment mode it then refreshes the repayment preview; otherwise, for a new sale, it
 * fills the paid amount and shows change or remaining credit. Enregistrer validates the lines,
 * discount and paid amount, hands everything to Contexte.Ventes.Enregistrer, then exposes
 * IdEnregistre and ImprimerFacture and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>Nouvelle vente ou modification. La remise, le net à payer et la monnaie se recalculent à chaque frappe.</summary>
public partial class FenetreVente : Window
{
    /// <summary>
    /// Zero means a new sale; any other value is the identifier of the sale being edited.
    /// </summary>
    private readonly int _id;
    private readonly string _type;
    /// <summary>
    /// Down payment already recorded on the edited sale, used by the preview instead of ChampVerse
    /// because the payment block is hidden when editing.
    /// </summary>
    private decimal _apportExistant;
    private readonly ObservableCollection<LigneVenteVM> _lignes = new();
    private readonly Formulaire _formulaire;
    /// <summary>
    /// Quantity of each product already held by the edited sale, added back to stock so those units
    /// count as available. For example, stock 3 plus 2 already taken gives Disponible 5.
    /// </summary>
    private readonly Dictionary<int, int> _dejaPris = [];
    private decimal _net;
    /// <summary>
    /// While true, ChampVerse is kept equal to the net amount; the first user edit of that field
    /// turns it off and ToutPaye turns it back on.
    /// </summary>
    private bool _verseAuto = true;
    /// <summary>
    /// Raised while the code itself writes ChampVerse, so the resulting change event is not
    /// mistaken for a user edit.
    /// </summary>
    private bool _majVerse;
    /// <summary>
    /// Stops PremiereChangee and JourChoisi from triggering each other endlessly when one sets the
    /// other's control.
    /// </summary>
    private bool _syncJour;

    /// <summary>Identifiant de la vente enregistrée.</summary>
    public int? IdEnregistre { get; private set; }

    /// <summary>Indique s'il faut imprimer la facture à la caisse.</summary>
    public bool ImprimerFacture { get; private set; }

    public FenetreVente(int? id, string type = "comptant")
    {
        InitializeComponent();
        _id = id ?? 0;
        // Editing an identifier that no longer exists throws instead of opening an empty window.
        Vente? existante = _id != 0 ? Contexte.Ventes.Obtenir(_id) ?? throw new InvalidOperationException("Erreur.Introuvable") : null;
        // When editing, the stored sale type wins over the type argument.
        _type = existante?.TypeVente ?? type;
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, System.Windows.Controls.Control>
        {
            ["Client"] = ChampClient,
            ["Date"] = ChampDate,
            ["Remise"] = ChampRemise,
            ["Verse"] = ChampVerse,
            ["Mode"] = ChampMode,
            ["Tranches"] = ChampTranches,
            ["DatePremiere"] = ChampPremiere
        });
        Lignes.ItemsSource = _lignes;
        // Each added line gets a PropertyChanged handler, so editing a quantity or price in the
        // grid recalculates totals, not only adding or removing lines.
        _lignes.CollectionChanged += (_, e) =>
        {
            // NewItems is null on removals and resets, hence the empty array fallback.
            foreach (object item in e.NewItems ?? Array.Empty<object>())
                ((LigneVenteVM)item).PropertyChanged += (_, _) => CalculerTotaux();
            CalculerTotaux();
        };
        // Index 0 means a discount in currency and index 1 a percentage; CalculerTotaux and
        // Enregistrer both test SelectedIndex == 1.
        TypeRemise.ItemsSource = new[] { Langue.Instance["App.Devise"], "%" };
        TypeRemise.SelectedIndex = 0;
        ChampMode.ItemsSource = ModesPaiement.Tous.ToDictionary(m => m, m => Langue.Instance["Modes." + m]);
        ChampMode.SelectedValue = "especes";
        ChampDate.SelectedDate = DateTime.Today;
        // A sale cannot be dated in the future.
        ChampDate.DisplayDateEnd = DateTime.Today;
        // Must run before PreparerFacilite, which casts ChampClient.ItemsSource to a list of
        // ChoixClient and filters it.
        ChargerClients();

        if (EstFacilite)
            PreparerFacilite(existante);
        Title = Titre.Text = Langue.Instance[EstFacilite ? "Facilite.NouvelleVente" : "Ventes.Nouvelle"];

        if (_id == 0)
        {
            // A new cash sale preselects the walk-in client, if one exists.
            if (!EstFacilite)
                ChampClient.SelectedValue = ((List<ChoixClient>)ChampClient.ItemsSource).FirstOrDefault(c => c.Passage)?.Id;
        }
        else
        {
            // existante is non-null here, since a nonzero id either loads a sale or throws.
            Title = Titre.Text = Langue.Instance.Format("Ventes.ModifierNumero", existante.Numero);
            ChampClient.SelectedValue = existante.ClientId;
            ChampDate.SelectedDate = existante.DateVente;
            BlocVersement.Visibility = Visibility.Collapsed;
            InfoModification.Visibility = Visibility.Visible;
            // A product may appear on several lines, so its quantities are summed before being
            // added back to stock.
            foreach (var grp in existante.Lignes.GroupBy(l => l.ProduitId))
                _dejaPris[grp.Key] = grp.Sum(l => l.Quantite);
            foreach (var l in existante.Lignes)
                _lignes.Add(new LigneVenteVM
                {
                    ProduitId = l.ProduitId,
                    Produit = l.Produit.Nom,
                    Reference = l.Produit.Reference,
                    Unite = l.Produit.Unite,
                    Disponible = l.Produit.QuantiteStock + _dejaPris[l.ProduitId],
                    PrixComptant = l.PrixComptant ?? 0,
                    Seuil = l.Produit.SeuilAlerte,
                    Quantite = l.Quantite.ToString(),
                    PrixUnitaire = l.PrixUnitaire.ToString(Nombres.Culture)
                });
            if (existante.Remise > 0)
                ChampRemise.Text = existante.Remise.ToString(Nombres.Culture);
        }
        // A new installment sale needs a real client first, so focus goes to the client list;
        // otherwise straight to product search.
        Loaded += (_, _) => (EstFacilite && _id == 0 ? (Control)ChampClient : ChampRecherche).Focus();
    }

    private bool EstFacilite => _type == "facilite";

    /// <summary>
    /// Null while no installment option is selected; the preview and new lines then fall back to no
    /// markup or no plan.
    /// </summary>
    private ChoixTranches? Tranches => ChampTranches.SelectedItem as ChoixTranches;

    /// <summary>Met l'écran en mode vente à crédit facilité : barème, apport, première échéance, colonne comptant.</summary>
    private void PreparerFacilite(Vente? existante)
    {
        BlocFacilite.Visibility = BlocApercu.Visibility = Visibility.Visible;
        ColonneComptant.Visibility = Visibility.Visible;
        LibelleVerse.Text = Langue.Instance["Facilite.Apport"];
        ImprimerApres.Visibility = Visibility.Collapsed;
        ImprimerApres.IsChecked = false;

        // Each scale entry becomes an option whose label shows the number of instalments and the
        // markup.
        var tranches = Contexte.Facilite.Bareme()
            .Select(b => new ChoixTranches(b.NbTranches, b.Majoration,
                Langue.Instance.Format("Facilite.OptionTranche", b.NbTranches, b.Majoration.ToString("0.##", Nombres.Culture))))
            .ToList();
        // Modifier une vente facilitée dont le barème a changé depuis : son nombre de tranches reste proposable.
        if (existante?.NbTranches is { } nb && existante.Majoration is { } pour)
        {
            // The sale's own count replaces any scale entry with the same count, keeping its
            // recorded markup. For example, a scale offering 6 at 10% and a sale saved with 6 at
            // 8% shows 6 at 8%, then the list is re-sorted by count.
            tranches.RemoveAll(o => o.NbTranches == nb);
            tranches.Add(new ChoixTranches(nb, pour, Langue.Instance.Format("Facilite.OptionTranche", nb, pour.ToString("0.##", Nombres.Culture))));
            tranches = tranches.OrderBy(o => o.NbTranches).ToList();
        }
        ChampTranches.ItemsSource = tranches;
        // Days stop at 28 so that every month contains the chosen day.
        ChampJour.ItemsSource = Enumerable.Range(1, 28).ToList();
        ChampTranches.SelectedValue = existante?.NbTranches ?? tranches.FirstOrDefault()?.NbTranches;
        // Without a stored date, the first instalment falls one month after today.
        ChampPremiere.SelectedDate = existante?.DatePremiereEcheance ?? CalculsFacilite.AjouterMois(DateTime.Today, 1);
        _apportExistant = existante?.Apport ?? 0;
        ChampClient.ItemsSource = ((List<ChoixClient>)ChampClient.ItemsSource).Where(c => !c.Passage).ToList();
        // With no scale entry, the user is warned; the tranche list stays empty and no preview can
        // be built.
        if (tranches.Count == 0) Messages.Erreur(Langue.Instance["Facilite.AucunBareme"]);
    }

    private void PremiereChangee(object? sender, SelectionChangedEventArgs e)
    {
        // Items is empty outside installment mode, so this mirroring only happens once the day
        // list exists.
        if (!_syncJour && ChampJour.Items.Count > 0)
        {
            _syncJour = true;
            // Days 29 to 31 cannot be offered, so such a date clears the day selection instead.
            try { ChampJour.SelectedItem = (ChampPremiere.SelectedDate is { } d) && d.Day <= 28 ? d.Day : (int?)null; }
            finally { _syncJour = false; }
        }
        CalculerTotaux();
    }

    private void JourChoisi(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncJour || ChampJour.SelectedItem is not int jour) return;
        var date = ChampPremiere.SelectedDate ?? CalculsFacilite.AjouterMois(DateTime.Today, 1);
        // Keeps the year and month of the current first due date and swaps in the chosen day.
        var choix = new DateTime(date.Year, date.Month, jour);
        // A day earlier than the sale date moves to the following month. For example, a sale on
        // the 20th and day 5 of the same month gives the 5th of the next month.
        if (choix < (ChampDate.SelectedDate ?? DateTime.Today).Date) choix = choix.AddMonths(1);
        // Nothing changed, so no write and no recalculation.
        if (choix == ChampPremiere.SelectedDate) return;
        _syncJour = true;
        try { ChampPremiere.SelectedDate = choix; }
        finally { _syncJour = false; }
        CalculerTotaux();
    }

    private void TranchesChangees(object? sender, SelectionChangedEventArgs e)
    {
        // Every line is repriced with the selected option's markup before totals are recomputed.
        if (Tranches is { } t)
            foreach (var l in _lignes) l.AppliquerMajoration(t.Majoration);
        CalculerTotaux();
    }

    private void ChargerClients(int? selection = null)
    {
        // Keeps the given client, such as one just created, or else the current selection across
        // the reload.
        int? choisi = selection ?? ChampClient.SelectedValue as int?;
        ChampClient.ItemsSource = Contexte.Clients.Lister().Where(c => !(EstFacilite && c.Passage)).Select(c => new ChoixClient(
            c.Id, c.Passage ? Langue.Instance["Ventes.ClientPassage"] : c.NomComplet + (string.IsNullOrEmpty(c.Telephone) ? "" : " — " + c.Telephone), c.Passage)).ToList();
        if (choisi is { } c) ChampClient.SelectedValue = c;
    }

    /// <summary>Rappelle l'ardoise du client : ce qu'il doit déjà, ce qui reste sur son crédit.</summary>
    private void ClientChange(object? sender, SelectionChangedEventArgs e)
    {
        if (ChampClient.SelectedItem is not ChoixClient c || c.Passage)
        {
            InfoClient.Visibility = Visibility.Collapsed;
            CalculerTotaux();
            return;
        }
        var al = Contexte.Paiements.Allouer(c.Id);
        // Le solde de la vente modifiée ne se compte pas : elle sera réallouée, son apport aussi.
        decimal dette = al.Ventes.Where(v => v.Id != _id).Sum(v => v.MontantRestant);
        InfoClient.Text = dette > 0 ? Langue.Instance.Format("Ventes.ClientDoit", Nombres.Montant(dette))
            : al.CreditRestant > 0 ? Langue.Instance.Format("Ventes.ClientCredit", Nombres.Montant(al.CreditRestant)) : "";
        InfoClient.Visibility = InfoClient.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        CalculerTotaux();
    }

    /// <summary>
    /// The optional sender and args let this method serve directly as an event handler; the sender
    /// is how a user edit of ChampVerse is detected.
    /// </summary>
    private void CalculerTotaux(object? sender = null, EventArgs? e = null)
    {
        // Handlers can fire during InitializeComponent, before the lower controls exist.
        if (TotalNet is null) return; // Tapé avant la fin de l'affichage du formulaire.
        decimal brut = _lignes.Sum(l => l.SousTotal);
        decimal remise = 0;
        // An unreadable discount, or one VenteService rejects, counts as zero here; Enregistrer
        // reports the unreadable case.
        if (Nombres.LireMontant(ChampRemise.Text, out decimal saisie))
        {
            (decimal? remiseCalculee, ErreurChamp? problemeRemise) = VenteService.CalculerRemise(brut, saisie, TypeRemise.SelectedIndex == 1);
            remise = problemeRemise is null ? remiseCalculee ?? 0 : 0;
        }
        _net = brut - remise;

        TotalBrut.Text = Nombres.Montant(brut);
        MontantRemise.Text = remise > 0 ? "− " + Nombres.Montant(remise) : "";
        TotalNet.Text = Nombres.Montant(_net);

        // Installment mode shows the repayment preview instead of change or credit.
        if (EstFacilite) { ApercuEcheancier(); return; }
        // Editing hides the payment block, so there is nothing more to show.
        if (_id != 0) return;

        if (sender == ChampVerse && !_majVerse) _verseAuto = false;
        if (_verseAuto)
        {
            // A zero or negative net leaves the field empty rather than writing 0.
            string auto = _net > 0 ? _net.ToString(Nombres.Culture) : "";
            if (ChampVerse.Text != auto)
                try { _majVerse = true; ChampVerse.Text = auto; }
                finally { _majVerse = false; }
        }

        // An empty field gets no summary even if it parses.
        if (!Nombres.LireMontant(ChampVerse.Text, out decimal verse) || ChampVerse.Text.Trim().Length == 0)
        {
            ResumeVersement.Text = "";
            return;
        }
        bool passage = ChampClient.SelectedItem is ChoixClient choisi && choisi.Passage;
        // With net 150, paying 200 shows 50 change; paying 100 shows 50 left, as credit for a
        // named client or as a shortfall for a walk-in.
        ResumeVersement.Text = verse >= _net
            ? Langue.Instance.Format("Ventes.MonnaieARendre", Nombres.Montant(verse - _net))
            : Langue.Instance.Format(passage ? "Ventes.ManquePassage" : "Ventes.ResteCredit", Nombres.Montant(_net - verse));
        ResumeVersement.Foreground = (System.Windows.Media.Brush)FindResource(verse >= _net ? "Succes" : "Danger");
    }

    /// <summary>Aperçu en direct du plan de règlement.</summary>
    private void ApercuEcheancier()
    {
        // Without an option or a first due date no plan can be built, so both preview texts are
        // cleared.
        if (TexteApercu is null || Tranches is not { } bareme || ChampPremiere.SelectedDate is not { } premiere)
        {
            if (TexteApercu is not null) TexteApercu.Text = TexteArrondi.Text = "";
            return;
        }
        decimal apport = _id != 0 ? _apportExistant
            : Nombres.LireMontant(ChampVerse.Text, out decimal v) ? Math.Min(v, _net) : 0;
        decimal reste = Math.Max(0, _net - apport);
        // The rounding amount is computed only for new sales; it is taken off the financed
        // remainder before the plan is generated and shown separately.
        decimal arrondi = _id == 0 ? CalculsFacilite.ArrondiTranches(reste, bareme.NbTranches) : 0;
        var plan = CalculsFacilite.Generer(reste - arrondi, bareme.NbTranches, premiere, 0);

        // An empty plan means the down payment covers everything; otherwise the count, first
        // amount and first and last due dates are shown.
        TexteApercu.Text = plan.Count == 0 ? Langue.Instance["Facilite.ApportCouvreTout"]
            : Langue.Instance.Format("Facilite.Apercu", plan.Count, plan[0].Montant, plan[0].DateEcheance.ToString("dd/MM/yyyy"), plan[^1].DateEcheance.ToString("dd/MM/yyyy"));
        TexteArrondi.Text = arrondi > 0 ? Langue.Instance.Format("Facilite.ArrondiApercu", arrondi, _net - arrondi) : "";
        if (_id == 0)
        {
            ResumeVersement.Text = Langue.Instance.Format("Facilite.ResteAFinancer", reste - arrondi);
            ResumeVersement.Foreground = (System.Windows.Media.Brush)FindResource("Primaire");
        }
    }

    private void ToutPaye(object sender, RoutedEventArgs e)
    {
        // Resumes automatic filling of the paid amount with the net.
        _verseAuto = true;
        CalculerTotaux();
    }

    /// <summary>Ajoute (ou incrémente) une ligne pour le produit choisi, puis rend le focus à la recherche.</summary>
    private void AjouterProduit(Produit p)
    {
        Suggestions.IsOpen = false;
        ChampRecherche.Clear();
        var existante = _lignes.FirstOrDefault(l => l.ProduitId == p.Id);
        // Choosing a product already present bumps its quantity by one when that quantity is
        // readable.
        if (existante is not null && Nombres.LireEntier(existante.Quantite, out int deja))
            existante.Quantite = (deja + 1).ToString(); // Viser deux fois le même produit l'incrémente, pas de doublon.
        else
        {
            var ligne = new LigneVenteVM
            {
                ProduitId = p.Id,
                Produit = p.Nom,
                Reference = p.Reference,
                Unite = p.Unite,
                Disponible = p.QuantiteStock + _dejaPris.GetValueOrDefault(p.Id),
                PrixComptant = p.PrixVente,
                Seuil = p.SeuilAlerte
            };
            // Cash sales are priced with no markup; installment lines take the selected option's
            // markup, or none when no option is chosen.
            if (EstFacilite) ligne.AppliquerMajoration(Tranches?.Majoration ?? 0);
            else ligne.AppliquerMajoration(0);
            _lignes.Add(ligne);
            // Brings the newly added line into view.
            Lignes.ScrollIntoView(_lignes[^1]);
        }
        ChampRecherche.Focus();
    }

    private void RechercheTouche(object sender, KeyEventArgs e)
    {
        // The search helper returns the chosen product, or null while the user is only navigating.
        if (RechercheProduit.Touche(e, ChampRecherche, Suggestions, ListeSuggestions, MessageRecherche) is { } p) AjouterProduit(p);
    }

    private void RechercheModifiee(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RechercheProduit.Modifiee(ChampRecherche, Suggestions, ListeSuggestions, MessageRecherche);
    }

    private void SuggestionChoisie(object sender, MouseButtonEventArgs e)
    {
        if (ListeSuggestions.SelectedItem is Produit p) AjouterProduit(p);
    }

    private void SuggestionTouche(object sender, KeyEventArgs e)
    {
        if (RechercheProduit.ToucheListe(e, ChampRecherche, Suggestions, ListeSuggestions) is { } p) AjouterProduit(p);
    }

    private void NouveauClient(object sender, RoutedEventArgs e)
    {
        var f = new FenetreClient(null) { Owner = this };
        // Reloads the client list and selects the newly created client.
        if (f.ShowDialog() == true) ChargerClients(f.IdEnregistre);
    }

    private void RetirerLigne(object sender, RoutedEventArgs e)
    {
        // The remove button sits in a row, so its DataContext is that row's line.
        if (((FrameworkElement)sender).DataContext is LigneVenteVM l) _lignes.Remove(l);
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        // Pushes the cell still being edited into its line before the lines are read.
        Lignes.CommitEdit(DataGridEditingUnit.Row, true); // La dernière cellule éditée.
        var lignes = new List<SaisieLigneVente>();
        foreach (var l in _lignes)
        {
            // The first unreadable line stops saving and is named in the error.
            if (!l.Valide(out var saisie))
            {
                _formulaire.Afficher([new ErreurChamp("Lignes", "Erreur.LigneIllisible", l.Produit)]);
                return;
            }
            lignes.Add(saisie!);
        }
        if (!Nombres.LireMontant(ChampRemise.Text, out decimal remise))
        {
            _formulaire.Afficher("Remise", "Erreur.MontantIllisible");
            return;
        }
        if (!Nombres.LireMontant(ChampVerse.Text, out decimal verse))
        {
            _formulaire.Afficher("Verse", "Erreur.MontantIllisible");
            return;
        }
        // No selected client is sent as 0; further checks are left to the service.
        var r = Contexte.Ventes.Enregistrer(new SaisieVente
        {
            Id = _id,
            ClientId = (ChampClient.SelectedValue as int?).GetValueOrDefault(),
            DateVente = ChampDate.SelectedDate ?? DateTime.Today,
            Lignes = lignes,
            RemiseValeur = remise,
            RemiseEnPourcent = TypeRemise.SelectedIndex == 1,
            MontantVerse = verse,
            ModePaiement = ChampMode.SelectedValue as string,
            TypeVente = _type,
            NbTranches = Tranches?.NbTranches ?? 0,
            DatePremiereEcheance = ChampPremiere.SelectedDate
        }, Contexte.Utilisateur?.Id);
        // Service errors are shown on their fields and the window stays open.
        if (!r.Ok)
        {
            _formulaire.Afficher(r.Erreurs);
            return;
        }
        // Confirmation messages only for new sales: down payment and plan for installments, change
        // and credit for cash.
        if (_id == 0 && EstFacilite)
        {
            string message = Langue.Instance.Format("Ventes.Enregistree", r.Numero, Nombres.Montant(r.MontantTotal));
            if (r.MontantPaye > 0) message += "\n" + Langue.Instance.Format("Facilite.ApportEncaisse", r.MontantPaye);
            if (r.Echeances.Count > 0) message += "\n" + Langue.Instance.Format("Facilite.Apercu", r.Echeances.Count, r.Echeances[0].Montant, r.Echeances[0].DateEcheance.ToString("dd/MM/yyyy"), r.Echeances[^1].DateEcheance.ToString("dd/MM/yyyy"));
            if (r.ArrondiTranches > 0) message += "\n" + Langue.Instance.Format("Facilite.ArrondiApercu", r.ArrondiTranches, r.MontantTotal);
            Messages.Info(message);
        }
        else if (_id == 0)
        {
            string message = Langue.Instance.Format("Ventes.Enregistree", r.Numero, Nombres.Montant(r.MontantTotal));
            if (r.MonnaieARendre > 0) message += "\n" + Langue.Instance.Format("Ventes.MonnaieARendre", Nombres.Montant(r.MonnaieARendre));
            if (r.Reste > 0) message += "\n" + Langue.Instance.Format("Ventes.ResteCredit", Nombres.Montant(r.Reste));
            Messages.Info(message);
        }
        IdEnregistre = r.Id;
        // Printing is offered only for new sales; in installment mode the option is hidden and
        // unchecked.
        ImprimerFacture = _id == 0 && ImprimerApres.IsChecked == true;
        DialogResult = true;
    }

    /// <summary>Client proposé dans la liste déroulante.</summary>
    public record ChoixClient(int Id, string Libelle, bool Passage);

    /// <summary>Nombre de tranches proposé, avec sa majoration.</summary>
    public record ChoixTranches(int NbTranches, decimal Majoration, string Libelle);
}
