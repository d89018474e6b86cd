/*
 * Shows five reports on separate tabs: payments per year, a statement for one client, sales,
 * profits, and purchases over a period. Each Afficher* method queries Contexte.Rapports once and
 * keeps the result in a field. The matching Filtrer* method then re-applies the on-screen filters
 * to that cached result without querying again. Imprimer* opens a FenetreDocument whose callback
 * rebuilds the document from the same cached data for a given language code. The constructor sets
 * the defaults and builds the payment grid's columns before it loads any tab, and it loads only
 * the tabs the current user has the right to see.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.App.Vues.Documents;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>
/// États et rapports : versements par année, relevé par client, ventes,
/// bénéfices et achats d'une période, tous calculés par
/// <see cref="GestionMagazine.Metier.RapportService"/>.
/// </summary>
public partial class PageRapports : UserControl
{
    // Données des onglets, conservées pour reconstruire le document.
    private RapportVersementsAnnee? _versements;
    /// <summary>
    /// Set only when a client selection yields a statement, so printing the statement does nothing
    /// until then.
    /// </summary>
    private ReleveClient? _releve;
    private RapportBenefices? _benefices;
    private RapportAchats? _achats;
    private RapportVentes? _ventes;

    public PageRapports()
    {
        InitializeComponent();

        // Annee courante par defaut de l'etat de versements + selecteur type.
        int anneeCourante = DateTime.Today.Year;
        // Eight years, from one year ahead of the current one back to six years before it, listed
        // newest first. For current year Y the list runs Y+1, Y, Y-1 … Y-6.
        ChampAnnee.ItemsSource = Enumerable.Range(anneeCourante - 6, 8)
            .Reverse().ToList();
        // The items are boxed ints, so selecting the current year matches by value.
        ChampAnnee.SelectedItem = anneeCourante;

        // Filtre de la grille des versements : recapitule les types acceptes
        // (le jeu vient du metier).
        ChampTypeVersement.ItemsSource = new Dictionary<string, string>
        {
            [""] = Langue.Instance["Rapports.tousTypes"]
        }.Concat(TypesVersement.Tous.Select(
            t => KeyValuePair.Create(t, Langue.Instance["Rapports.types." + t]))).ToDictionary();
        // The empty key means "all types". AfficherVersements passes this empty string to the
        // service unchanged, whereas the other tabs turn it into null.
        ChampTypeVersement.SelectedValue = "";

        // Synthese des ventes : filtre distinct de celui des benefices.
        ChampTypeVente.ItemsSource = new Dictionary<string, string>
        {
            [""] = Langue.Instance["Rapports.Toutes"],
            ["comptant"] = Langue.Instance["Rapports.Comptant"],
            ["facilite"] = Langue.Instance["Rapports.Facilite"],
        };
        ChampTypeVente.SelectedValue = "";
        // ToDictionary makes a separate copy, so the sales tab filter and the profits filter show
        // the same choices without sharing one ItemsSource instance.
        ChampTypeVenteRapport.ItemsSource =
            ((Dictionary<string, string>)ChampTypeVente.ItemsSource).ToDictionary();
        ChampTypeVenteRapport.SelectedValue = "";

        // Mois calendaire courant par défaut.
        DateTime aujourdHui = DateTime.Today;
        var premier = new DateTime(aujourdHui.Year, aujourdHui.Month, 1);
        BeneficeDebut.SelectedDate = premier;
        AchatDebut.SelectedDate = premier;
        VenteDebut.SelectedDate = premier;
        // End = first day + one month − one day, which gives the last day of the current month
        // whatever its length, for example the 28th or 29th in February.
        BeneficeFin.SelectedDate = BeneficeDebut.SelectedDate.Value.AddMonths(1).AddDays(-1);
        AchatFin.SelectedDate = AchatDebut.SelectedDate.Value.AddMonths(1).AddDays(-1);
        VenteFin.SelectedDate = VenteDebut.SelectedDate.Value.AddMonths(1).AddDays(-1);

        // The columns must exist before the first AfficherVersements call fills the grid.
        LegendeVersements.Text = Legende();
        ConstruireColonnesVersements();
        // Autoriser hides a tab and returns false when the right is missing, so that tab's report
        // is never queried for this user.
        if (Autoriser(OngletVersements, "rapports.versements")) AfficherVersements(this, new RoutedEventArgs());
        if (Autoriser(OngletClient, "rapports.client")) FiltrerClients(this, null);
        if (Autoriser(OngletVentes, "rapports.ventes")) AfficherVentes(this, new RoutedEventArgs());
        if (Autoriser(OngletBenefices, "rapports.benefices")) AfficherBenefices(this, new RoutedEventArgs());
        if (Autoriser(OngletAchats, "rapports.achats")) AfficherAchats(this, new RoutedEventArgs());
        // Opens on the first tab left visible. If the user has none of the rights, nothing is
        // selected.
        Onglets.SelectedItem = Onglets.Items.OfType<TabItem>()
            .FirstOrDefault(o => o.Visibility == Visibility.Visible);

        // Un onglet n'est montré qu'aux utilisateurs qui ont le droit de le voir.
        static bool Autoriser(TabItem onglet, string droit)
        {
            // Rights are checked against the user held in Contexte at the moment the page is
            // built.
            bool permis = Droits.PeutVoir(Contexte.Utilisateur, droit);
            onglet.Visibility = permis ? Visibility.Visible : Visibility.Collapsed;
            return permis;
        }
    }

    // --- Etat des versements par annee ----------------------------------

    private static string Legende() => Langue.Instance["Rapports.legende"] + " "
        + string.Join("  ·  ", TypesVersement.Tous.Select(
            t => Langue.Instance["Rapports.lettres." + t] + " = "
                 + Langue.Instance["Rapports.types." + t]));

    /// <summary>
    /// An empty status stays empty; any other value is looked up under Facilite.Statuts.
    /// </summary>
    private static string Statut(string s) => s == ""
        ? "" : Langue.Instance["Facilite.Statuts." + s];

    /// <summary>
    /// Colonnes fixes + 12 colonnes de mois construites en code.
    /// </summary>
    private void ConstruireColonnesVersements()
    {
        DataGrid grille = GrilleVersements;
        // Width 0 makes the client column a star column, so it takes whatever width the fixed
        // columns leave.
        ColonneTexte(Langue.Instance["Ventes.Client"], nameof(LigneAnneeVM.Client), 0);
        ColonneTexte("CCP", nameof(LigneAnneeVM.Ccp), 110);
        ColonneTexte(Langue.Instance["Rapports.vente"], nameof(LigneAnneeVM.Vente), 120);
        ColonneTexte(Langue.Instance["Produits.Statut"], nameof(LigneAnneeVM.Statut), 75);
        // The localized string must hold at least twelve '|'-separated names, since the loop
        // indexes mois[0] to mois[11].
        string[] mois = Langue.Instance["Rapports.MoisCourts"].Split('|');
        // Each month column binds to one slot of the row's Mois array, Mois[0] through Mois[11].
        for (int m = 0; m < 12; m++)
            ColonneTexte(mois[m], $"{nameof(LigneAnneeVM.Mois)}[{m}]", 68, droite: true);
        ColonneTexte(Langue.Instance["Rapports.Total"], nameof(LigneAnneeVM.Total), 90, droite: true);
        // La ligne "Total général" est en gras.
        grille.RowStyle = new Style(typeof(DataGridRow))
        {
            Triggers =
            {
                new DataTrigger
                {
                    // The trigger matches only the row built with EstTotal = true, which is the
                    // last row from LignesAnnee.
                    Binding = new System.Windows.Data.Binding(nameof(LigneAnneeVM.EstTotal)),
                    Value = true,
                    Setters =
                    {
                        new Setter(FontWeightProperty, FontWeights.Bold),
                        new Setter(BackgroundProperty, new SolidColorBrush(
                            Color.FromRgb(233, 237, 242))),
                    }
                }
            }
        };

        // Colonne texte à retour à la ligne ; largeur 0 = le reste de la place.
        void ColonneTexte(string entete, string chemin, double largeur, bool droite = false)
        {
            // Each column gets its own TextBlock style, so the right alignment applies only to
            // amount columns while wrapping applies to all.
            var style = new Style(typeof(TextBlock));
            if (droite)
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            grille.Columns.Add(new DataGridTextColumn
            {
                Header = entete,
                Binding = new System.Windows.Data.Binding(chemin),
                ElementStyle = style,
                Width = largeur > 0
                    ? new DataGridLength(largeur)
                    : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }
    }

    /// <summary>Une cellule de mois : montant + lettres des catégories ; vide à 0.</summary>
    private static string CelluleMois(decimal montant, HashSet<string> types) =>
        montant == 0m ? "" :
        Nombres.Montant(montant) + " " + string.Join("",
            TypesVersement.Tous.Where(types.Contains)
                .Select(t => Langue.Instance["Rapports.lettres." + t]));

    /// <summary>
    /// Produces one row per payment line, then a final total row. The total row sets only Client,
    /// Mois and Total, so the other cells of that row bind to empty values. TotauxMois supplies the
    /// per-month sums, and the grand total is the sum of those twelve sums.
    /// </summary>
    private static List<LigneAnneeVM> LignesAnnee(
        List<LigneVersementsAnnee> filtrees) =>
        [.. filtrees.Select(l => new LigneAnneeVM
        {
            Client = l.Client,
            Ccp = l.Ccp ?? "",
            Statut = Statut(l.Statut),
            // N° de la vente du versement (le dossier si la vente n'a pas de
            // numéro) ; dette générale pour les versements sans affectation.
            Vente = l.Vente is null ? Langue.Instance["Rapports.detteGenerale"]
                : l.Vente + (l.Dossier is not null
                    ? "\n" + Langue.Instance.Format("Rapports.dossier", l.Dossier) : ""),
            Mois = Enumerable.Range(0, 12)
                .Select(m => CelluleMois(l.Mois[m], l.Types[m])).ToArray(),
            Total = Nombres.Montant(l.Total),
        }),
        // Ligne "Total général" tout en bas, avec la même ventilation mois par mois.
            new LigneAnneeVM
            {
                Client = Langue.Instance["Rapports.totalAnnee"],
                EstTotal = true,
                Mois = RapportVersementsAnnee.TotauxMois(filtrees)
                    .Select(m => m == 0m ? "" : Nombres.Montant(m)).ToArray(),
                Total = Nombres.Montant(RapportVersementsAnnee.TotauxMois(filtrees).Sum()),
            }];

    /// <summary>
    /// With no year selected it falls back to the current year. faciliteSeulement restricts the
    /// state to installment sales, which is why the summary line says so.
    /// </summary>
    private void AfficherVersements(object sender, RoutedEventArgs e)
    {
        _versements = Contexte.Rapports.VersementsAnnee(
            (int)(ChampAnnee.SelectedItem ?? DateTime.Today.Year),
            (string)ChampTypeVersement.SelectedValue, faciliteSeulement: true);
        // Display is always routed through the filter, so the text boxes apply immediately to
        // freshly loaded data.
        FiltrerVersements(this, null);
    }

    private void FiltrerVersements(object sender, TextChangedEventArgs e)
    {
        // This also runs from TextChanged; the guard makes it do nothing while there is no data
        // yet or while the CCP text box is not yet available.
        if (_versements is null || FiltreCcpVersements is null) return;
        // Filters the cached yearly report by client text and CCP text without a new query.
        List<LigneVersementsAnnee> filtrees = _versements.Filtrer(FiltreVersements.Text, FiltreCcpVersements.Text);
        GrilleVersements.ItemsSource = LignesAnnee(filtrees);
        // The resume counts distinct clients, not lines: a client with three sales counts once
        // among clients but three times among lines. The total sums only the filtered lines.
        ResumeVersements.Text = Langue.Instance.Format("Rapports.annuelTitre", _versements.Annee)
            + " — " + Langue.Instance["Rapports.faciliteSeulement"] + " — "
            + Langue.Instance.Format("Rapports.resume", filtrees.Select(l => l.ClientId).Distinct().Count(), filtrees.Count)
            + " — " + $"{Langue.Instance["Rapports.totalAnnee"]} : {Nombres.Montant(filtrees.Sum(l => l.Total))} "
            + $"{Langue.Instance["App.Devise"]}";
    }

    /// <summary>
    /// The printed document does not reuse the grid's rows. It receives the whole report plus the
    /// trimmed filters and type, and DocumentsRapports applies them for the language code chosen in
    /// the window.
    /// </summary>
    private void ImprimerVersements(object sender, RoutedEventArgs e)
    {
        if (_versements is null) return;
        string filtre = FiltreVersements.Text.Trim();
        string ccp = FiltreCcpVersements.Text.Trim();
        // A null selection is sent as an empty string.
        string type = (string)ChampTypeVersement.SelectedValue ?? "";
        new FenetreDocument(Langue.Instance.Format("Rapports.annuelTitre", _versements.Annee),
                             code => DocumentsRapports.Versements(_versements, filtre, type, code, ccp),
                             paysage: true)
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // --- Relevé par client -----------------------------------------------

    private void FiltrerClients(object sender, TextChangedEventArgs e) =>
        ListeClients.ItemsSource = Contexte.Rapports.ClientsAvecVentes(FiltreClients.Text)
            .Select(c => new ClientRapportVM(c.Id, c.Nom, c.Tel, c.Ccp, c.Nb))
            .ToList();

    /// <summary>
    /// A deselection, or a client for whom Releve returns null, leaves the previous statement and
    /// its zone unchanged.
    /// </summary>
    private void ClientChoisi(object sender, SelectionChangedEventArgs e)
    {
        if (ListeClients.SelectedItem is not ClientRapportVM c) return;
        ReleveClient? r = Contexte.Rapports.Releve(c.Id);
        if (r is null) return;
        _releve = r;

        // The statement zone stays hidden until the first client with a statement is chosen.
        ZoneReleve.Visibility = Visibility.Visible;
        NomReleve.Text = r.Client.NomComplet;
        // Phone and "CCP …" are joined with a separator; a missing or empty part is dropped rather
        // than leaving a dangling separator.
        InfosReleve.Text = string.Join("   ·   ", new[] { r.Client.Telephone,
            r.Client.CcpAffiche is { } ccp ? "CCP " + ccp : null }
            .Where(x => !string.IsNullOrEmpty(x)));

        // The strip is rebuilt from scratch on each selection, otherwise tiles would pile up.
        ResumeReleve.Children.Clear();
        AllocationClient alloc = r.Allocation;
        Chiffre(ResumeReleve, "Rapports.TotalFacture", alloc.TotalFacture);
        Chiffre(ResumeReleve, "Rapports.TotalPaye", alloc.TotalPaye, "Succes");
        // The balance tile never shows a negative amount. Red appears only when money is owed, and
        // any overpayment is shown by the separate credit tile below.
        Chiffre(ResumeReleve, "Rapports.SoldeDu", Math.Max(0m, alloc.SoldeDu),
                alloc.SoldeDu > 0 ? "Danger" : null);
        if (alloc.CreditRestant > 0) Chiffre(ResumeReleve, "Rapports.Credit", alloc.CreditRestant);
        if (alloc.PerteEchec > 0) Chiffre(ResumeReleve, "Rapports.PerteEchec", alloc.PerteEchec, "Danger");
        // One tile per payment type with a positive total, in TypesVersement.Tous order. ParType
        // must contain a key for every type in that list.
        foreach (string t in TypesVersement.Tous.Where(t => r.ParType[t] > 0))
            Chiffre(ResumeReleve, "Rapports.types." + t, r.ParType[t]);

        GrilleVentesClient.ItemsSource =
            VentesReleve(r);
        GrilleVersementsClient.ItemsSource = VersementsReleve(r);
    }

    /// <summary>Ventes du relevé, telles que listées dans la grille d'écran.</summary>
    public static List<VenteReleveVM> VentesReleve(ReleveClient r) =>
        [.. r.Ventes.Select(v => new VenteReleveVM(
            v.Etat.Numero, v.Etat.DateVente,
            v.TypeVente == "facilite" ? Langue.Instance["Rapports.Facilite"] : Langue.Instance["Rapports.Comptant"],
            v.Etat.MontantTotal, v.Etat.MontantPaye, v.Etat.MontantRestant,
            Statut(v.Statut)))];

    /// <summary>Versements du relevé, du plus récent au plus ancien.</summary>
    public static List<VersementReleveVM> VersementsReleve(ReleveClient r) =>
        [.. r.Versements.OrderByDescending(p => p.Date).ThenByDescending(p => p.Id).Select(p =>
            new VersementReleveVM(
                p.Date,
                p.Montant,
                p.Mode is { } mode ? Langue.Instance["Modes." + mode] : "",
                Langue.Instance["Rapports.types." + p.Type],
                p.VenteNumero ?? Langue.Instance["Rapports.detteGenerale"],
                string.Join(" — ", new[]
                {
                    p.Fichier is { } f ? Langue.Instance.Format("Rapports.fichier", f) : null,
                    p.Utilisateur is { } u ? Langue.Instance.Format("Rapports.saisiPar", u) : null,
                    p.Type == "import" ? null : p.Commentaire,
                }.Where(x => !string.IsNullOrEmpty(x)))))];

    /// <summary>
    /// Prints the statement last shown, not the current list selection.
    /// </summary>
    private void ImprimerReleve(object sender, RoutedEventArgs e)
    {
        if (_releve is null) return;
        new FenetreDocument(Langue.Instance.Format("Rapports.clientTitreNom", _releve.Client.NomComplet),
                             code => DocumentsRapports.Releve(_releve, code))
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // --- Benefices d'une periode ------------------------------------------

    /// <summary>
    /// Bornes nettoyées de la période : début non choisi = aujourd'hui,
    /// fin non choisie = début, bornes inversées = permutées. Commun aux trois
    /// états de périodes.
    /// </summary>
    private (DateTime Debut, DateTime Fin) Periode(DatePicker debut, DatePicker fin)
    {
        // With no start date the period starts today; with no end date it ends on the start date.
        // Start on the 10th with no end gives the single day 10 to 10.
        DateTime d = debut.SelectedDate ?? DateTime.Today;
        DateTime f = fin.SelectedDate ?? d;
        // Reversed bounds are swapped: start 20th and end 5th give the period 5th to 20th.
        return f < d ? (f, d) : (d, f);
    }

    /// <summary>
    /// Profits use the period and type filter of their own tab; an empty type is sent as null,
    /// meaning all sales.
    /// </summary>
    private void AfficherBenefices(object sender, RoutedEventArgs e)
    {
        (DateTime debut, DateTime fin) = Periode(BeneficeDebut, BeneficeFin);
        string typeVente = (string)ChampTypeVente.SelectedValue;
        _benefices = Contexte.Rapports.Benefices(debut, fin,
            string.IsNullOrEmpty(typeVente) ? null : typeVente);
        // Short alias for the tile calls below; _benefices keeps the same object for printing.
        RapportBenefices r = _benefices;

        ResumeBenefices.Children.Clear();
        Chiffre(ResumeBenefices, "Rapports.S.chiffreAffaires", r.ChiffreAffaires);
        Chiffre(ResumeBenefices, "Rapports.S.coutEstime", r.Cout);
        // The gross-profit tile carries the margin percentage as a note, with one decimal, for
        // example 23.5 %.
        Chiffre(ResumeBenefices, "Rapports.S.beneficeBrut", r.Marge, "Succes",
                $"{Langue.Instance["Rapports.S.marge"]} {r.MargePourcent:0.0} %");
        Chiffre(ResumeBenefices, "Rapports.S.fraisTotal", r.Frais);
        Chiffre(ResumeBenefices, "Rapports.S.beneficeNet", r.Net, "Succes");
        Chiffre(ResumeBenefices, "Rapports.S.pertes", r.PertesAjustement, r.PertesAjustement > 0 ? "Danger" : null);
        Chiffre(ResumeBenefices, "Rapports.S.pertesEchec", r.PertesEchec, r.PertesEchec > 0 ? "Danger" : null);
        // Net after losses is green when zero or positive and red when negative.
        Chiffre(ResumeBenefices, "Rapports.S.beneficeApresPertes", r.NetApresPertes,
                r.NetApresPertes >= 0 ? "Succes" : "Danger");

        GrilleProduits.ItemsSource = r.ParProduit;
        // Each per-sale row is wrapped with a readable type text: cash, or installments with their
        // number of months.
        GrilleVentes.ItemsSource = r.ParVente
            .Select(v => new BeneficeVenteVM(v, TypeVente(v.TypeVente, v.NbTranches)))
            .ToList();
    }

    /// <summary>Type d'une vente d'état — commun aux grilles et aux impressions.</summary>
    public static string TypeVente(string type, int nbTranches) =>
        type == "facilite" ? Langue.Instance.Format("Rapports.faciliteMois", nbTranches) : Langue.Instance["Rapports.Comptant"];

    /// <summary>
    /// Printing reads the period from the date pickers at the time of printing; it is not stored
    /// with _benefices.
    /// </summary>
    private void ImprimerBenefices(object sender, RoutedEventArgs e)
    {
        if (_benefices is null) return;
        (DateTime debut, DateTime fin) = Periode(BeneficeDebut, BeneficeFin);
        RapportBenefices r = _benefices;
        new FenetreDocument(Langue.Instance["Rapports.S.beneficeTitre"],
                            code => DocumentsRapports.Benefices(r, debut, fin, code))
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // --- Ventes d'une période ---------------------------------------------

    public void MontrerVentes(DateTime debut, DateTime fin)
    {
        // Does nothing for a user who cannot see the sales tab.
        if (OngletVentes.Visibility != Visibility.Visible) return;
        VenteDebut.SelectedDate = debut.Date;
        VenteFin.SelectedDate = fin.Date;
        ChampTypeVenteRapport.SelectedValue = "";
        // Resets every filter (type, client 0 = all, product text) so the requested period is
        // shown unfiltered.
        ChampClientVente.SelectedValue = 0;
        FiltreProduitVente.Text = "";
        // Reloads before switching tab, so the tab opens on the new period.
        AfficherVentes(this, new RoutedEventArgs());
        Onglets.SelectedItem = OngletVentes;
    }

    private void AfficherVentes(object sender, RoutedEventArgs e)
    {
        (DateTime debut, DateTime fin) = Periode(VenteDebut, VenteFin);
        // An empty type becomes null, meaning all sales; any non-empty key is passed as is.
        _ventes = Contexte.Rapports.Ventes(debut, fin,
            (string)ChampTypeVenteRapport.SelectedValue is { Length: > 0 } tv ? tv : null);

        ResumeVentes.Children.Clear();
        Nombre(ResumeVentes, "Rapports.nbVentes", _ventes.ParVente.Count);
        Nombre(ResumeVentes, "Rapports.S.quantiteVendue", _ventes.Quantite);
        Chiffre(ResumeVentes, "Rapports.S.chiffreAffaires", _ventes.Total, "Primaire");
        Chiffre(ResumeVentes, "Facture.Paye", _ventes.Paye, "Succes");
        Chiffre(ResumeVentes, "Facture.Reste", _ventes.Reste,
                _ventes.Reste > 0 ? "Danger" : null);

        // Remembers the chosen client before the list is rebuilt from the new sales.
        int client = ClientVente ?? 0;
        var clients = new Dictionary<int, string> { [0] = Langue.Instance["Rapports.tousClients"] };
        // Clients come sorted by name; TryAdd keeps one entry per client id even if that client
        // has several sales.
        foreach (SyntheseVente v in _ventes.ParVente.OrderBy(v => v.Client))
            clients.TryAdd(v.ClientId, v.Client);
        ChampClientVente.ItemsSource = clients.ToList();
        // Restores the previous client if it still has sales in the new period; otherwise falls
        // back to 0 (all clients).
        ChampClientVente.SelectedValue = clients.ContainsKey(client) ? client : 0;

        FiltrerVentes(this, null);
    }

    /// <summary>
    /// 0 or a non-int selection gives null, which means no client filter.
    /// </summary>
    private int? ClientVente =>
        ChampClientVente.SelectedValue is int c && c > 0 ? c : null;

    /// <summary>
    /// With no sales loaded this yields an empty list instead of null.
    /// </summary>
    private List<SyntheseVente> VentesFiltrees =>
        _ventes?.ParVente.Where(v => ClientVente is not int c || v.ClientId == c).ToList() ?? [];

    private List<SyntheseVenteProduit> ProduitsVendusFiltres
    {
        get
        {
            // Both the search text and each name or reference go through Normaliser before
            // Contains. An empty search keeps every product.
            string texte = RechercheListe.Normaliser(FiltreProduitVente.Text.Trim());
            return _ventes?.ParProduit
                .Where(p => texte.Length == 0
                            || RechercheListe.Normaliser(p.Nom).Contains(texte)
                            || RechercheListe.Normaliser(p.Reference).Contains(texte))
                .ToList() ?? [];
        }
    }

    /// <summary>
    /// Adds the failure marker after the type text for sales flagged Echec.
    /// </summary>
    private static string TypeTexte(SyntheseVente v) =>
        TypeVente(v.TypeVente, v.NbTranches) + (v.Echec ? Langue.Instance["Rapports.echec"] : "");

    /// <summary>
    /// Row for the sales grid. Exposes the columns the grid binds to directly and keeps the whole
    /// SyntheseVente in V.
    /// </summary>
    public record LigneVenteRapport(SyntheseVente V, string TypeTexte)
    {
        public string Numero => V.Numero;
        public DateTime DateVente => V.DateVente;
        public string Client => V.Client;
    }

    /// <summary>
    /// The client filter narrows only the sales grid and its total. The product grid is filtered
    /// only by the product text, so its total covers all clients.
    /// </summary>
    private void FiltrerVentes(object sender, RoutedEventArgs e)
    {
        if (_ventes is null || TotalFiltreVentes is null || TotalFiltreProduitsVente is null) return;
        List<SyntheseVente> ventes = VentesFiltrees;
        GrilleVentesRapport.ItemsSource = ventes
            .Select(v => new LigneVenteRapport(v, TypeTexte(v))).ToList();
        // The total line shows the count and sum of the filtered rows only.
        TotalFiltreVentes.Text = Langue.Instance.Format("Rapports.totalFiltre",
            ventes.Count, Nombres.Montant(ventes.Sum(v => v.Total)));

        var produits = ProduitsVendusFiltres;
        GrilleVentesProduits.ItemsSource = produits;
        TotalFiltreProduitsVente.Text = Langue.Instance.Format("Rapports.totalFiltre",
            produits.Count, Nombres.Montant(produits.Sum(p => p.ChiffreAffaires)));
    }

    /// <summary>
    /// A new RapportVentes is built from the filtered lists, so the printed figures equal what the
    /// grids show.
    /// </summary>
    private void ImprimerVentes(object sender, RoutedEventArgs e)
    {
        if (_ventes is null) return;
        (DateTime debut, DateTime fin) = Periode(VenteDebut, VenteFin);
        // Les impressions suivent les filtres visibles, comme les grilles.
        var rapport = new RapportVentes(VentesFiltrees, ProduitsVendusFiltres);
        // The printed type label is the displayed text of the selected pair; this cast assumes an
        // item is selected.
        string type = ((KeyValuePair<string, string>)ChampTypeVenteRapport.SelectedItem).Value;
        // A client name is printed only when a specific client is filtered.
        string client = ClientVente is null
            ? null
            : ((KeyValuePair<int, string>)ChampClientVente.SelectedItem).Value;
        string filtre = FiltreProduitVente.Text.Trim();
        new FenetreDocument(
            Langue.Instance["Rapports.syntheseVenteTitre"],
            code => DocumentsRapports.Ventes(rapport, debut, fin, code, type, client,
                                             filtre is { Length: > 0 } ? filtre : null,
                                             v => TypeTexteEn(code, v)))
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>Type d'une vente traduit dans la langue d'une impression.</summary>
    private static string TypeTexteEn(string code, SyntheseVente v) =>
        (v.TypeVente == "facilite"
            ? Langue.Instance.FormatEn(code, "Rapports.faciliteMois", v.NbTranches)
            : Langue.Instance.Texte(code, "Rapports.Comptant"))
        + (v.Echec ? Langue.Instance.Texte(code, "Rapports.echec") : "");

    // --- Achats d'une periode ---------------------------------------------

    private void ChargerFournisseursAchat()
    {
        // Key 0 stands for all suppliers. Add requires supplier ids to be unique in the listing.
        var liste = new Dictionary<int, string> { [0] = Langue.Instance["Rapports.tousFournisseurs"] };
        foreach (Fournisseur f in Contexte.Fournisseurs.Lister(null))
            liste.Add(f.Id, f.Nom);
        ChampFournisseurAchat.ItemsSource = liste;
        // Starts with no supplier filter.
        ChampFournisseurAchat.SelectedValue = 0;
    }

    /// <summary>
    /// 0 or a non-int selection means no supplier filter.
    /// </summary>
    private int? FournisseurAchat =>
        ChampFournisseurAchat.SelectedValue is int f && f > 0 ? f : null;

    private void AfficherAchats(object sender, RoutedEventArgs e)
    {
        // Suppliers are loaded only once, on the first display, and later refreshes keep the
        // current choice.
        if (ChampFournisseurAchat.ItemsSource is null) ChargerFournisseursAchat();
        (DateTime debut, DateTime fin) = Periode(AchatDebut, AchatFin);
        // The service is asked for all suppliers; the supplier filter is applied locally in
        // AchatsFiltres.
        _achats = Contexte.Rapports.Achats(debut, fin, null);

        ResumeAchats.Children.Clear();
        Nombre(ResumeAchats, "Rapports.nbAchats", _achats.ParAchat.Count);
        Nombre(ResumeAchats, "Rapports.quantiteAchetee", _achats.Quantite);
        Chiffre(ResumeAchats, "Rapports.S.totalHorsFrais", _achats.Montant);
        Chiffre(ResumeAchats, "Rapports.S.fraisTotal", _achats.Frais);
        // The resume tiles describe the whole period, not the filtered grids.
        Chiffre(ResumeAchats, "Rapports.S.totalAvecFrais", _achats.Total, "Primaire");

        FiltrerAchats(this, null);
    }

    /// <summary>
    /// With no purchases loaded this yields an empty list.
    /// </summary>
    private List<SyntheseAchat> AchatsFiltres =>
        _achats?.ParAchat.Where(a => FournisseurAchat is not int f || a.FournisseurId == f).ToList() ?? [];

    private List<SyntheseAchatProduit> ProduitsFiltres
    {
        get
        {
            // Same matching as the sales product filter: normalized text against name or
            // reference, with empty matching all.
            string texte = RechercheListe.Normaliser(FiltreProduitAchat.Text.Trim());
            return _achats?.ParProduit
                .Where(p => texte.Length == 0
                            || RechercheListe.Normaliser(p.Nom).Contains(texte)
                            || RechercheListe.Normaliser(p.Reference).Contains(texte))
                .ToList() ?? [];
        }
    }

    /// <summary>
    /// The supplier filter narrows the purchase grid only, and the product text narrows the product
    /// grid only.
    /// </summary>
    private void FiltrerAchats(object sender, RoutedEventArgs e)
    {
        if (_achats is null || TotalFiltreAchats is null || TotalFiltreProduits is null) return;
        List<SyntheseAchat> achats = AchatsFiltres;
        GrilleAchats.ItemsSource = achats;
        TotalFiltreAchats.Text = Langue.Instance.Format("Rapports.totalFiltre",
            achats.Count, Nombres.Montant(achats.Sum(a => a.Total)));

        var produits = ProduitsFiltres;
        GrilleAchatsProduits.ItemsSource = produits;
        TotalFiltreProduits.Text = Langue.Instance.Format("Rapports.totalFiltre",
            produits.Count, Nombres.Montant(produits.Sum(p => p.Total)));
    }

    private void ImprimerAchats(object sender, RoutedEventArgs e)
    {
        if (_achats is null) return;
        (DateTime debut, DateTime fin) = Periode(AchatDebut, AchatFin);
        // L'impression suit les filtres visibles, comme les grilles.
        List<SyntheseAchat> achats = AchatsFiltres;
        // Amount and fees are re-summed from the filtered purchases, so the printed totals follow
        // the supplier filter rather than the whole period.
        var rapport = new RapportAchats(achats.Sum(a => a.Montant), achats.Sum(a => a.Frais),
                                        achats, ProduitsFiltres);
        // A supplier name is printed only when a specific supplier is chosen.
        string fournisseur = FournisseurAchat is null
            ? null : ((KeyValuePair<int, string>)ChampFournisseurAchat.SelectedItem).Value;
        string filtre = FiltreProduitAchat.Text.Trim();
        new FenetreDocument(Langue.Instance["Rapports.S.syntheseAchatTitre"],
                            code => DocumentsRapports.Achats(rapport, debut, fin, code,
                                                             fournisseur,
                                                             filtre is { Length: > 0 } ? filtre : null))
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // --- Bandeaux de chiffres ------------------------------------------------

    /// <summary>Compteur (nombre de ventes, de lignes), sans devise.</summary>
    private void Nombre(Panel bandeau, string cle, int valeur) =>
        Chiffre(bandeau, cle, valeur, enDinars: false);

    /// <summary>Vignette d'indicateur — commune aux rapports ; montant en devise ou compteur.</summary>
    private void Chiffre(Panel bandeau, string cle, decimal montant, string? couleur = null,
                         string? note = null, bool enDinars = true)
    {
        // One tile: caption, value, and an optional note, added at the end of the given strip.
        var vignette = new StackPanel
        {
            Margin = new Thickness(0, 0, 24, 6),
            MinWidth = 140,
        };
        vignette.Children.Add(new TextBlock
        {
            Text = Langue.Instance[cle],
            Foreground = (Brush)FindResource("Gris"),
            FontSize = 12,
        });
        // Amounts get the currency suffix. Counts use "#,##0" in Nombres.Culture, so 1234 shows
        // with that culture's group separator and no decimals. Left-to-right flow keeps digits in
        // order on a right-to-left page.
        var valeur = new TextBlock
        {
            Text = enDinars
                ? Nombres.Montant(montant) + " " + Langue.Instance["App.Devise"]
                : montant.ToString("#,##0", Nombres.Culture),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // couleur is a resource key such as "Succes" or "Danger"; with none, the default text
        // colour stays.
        if (couleur is not null) valeur.Foreground = (Brush)FindResource(couleur);
        vignette.Children.Add(valeur);
        if (note is not null)
            vignette.Children.Add(new TextBlock
            {
                Text = note,
                Foreground = (Brush)FindResource("Gris"),
                FontSize = 11,
            });
        // Tiles appear in call order, which is why callers clear the strip first.
        bandeau.Children.Add(vignette);
    }
}
