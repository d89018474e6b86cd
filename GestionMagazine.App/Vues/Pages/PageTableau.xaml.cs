/*
 * A dashboard built entirely in code: on each Loaded event, and on each language change while
 * loaded, Construire empties the Contenu panel and rebuilds a header card, an optional alert
 * banner, rows of cards chosen by the user's viewing rights, and a footer line. Every card reads
 * its figures from the one TableauBordService held by the page. The only state kept between
 * rebuilds is _jour, the day shown in the sales card, and the date picker changes it and then
 * queues a rebuild. The small builders at the end (Carte, Titre, Chiffre, LigneMontant, Bouton,
 * Pastille) make the visual pieces, and Pinceau resolves colours by resource key with fallbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Le tableau de bord : ventes du jour, facilités, dettes, stock, graphique et meilleurs produits.</summary>
public partial class PageTableau : UserControl
{
    /// <summary>Le jour affiché dans le bloc des ventes.</summary>
    private DateTime _jour = DateTime.Today;

    /// <summary>
    /// The service is given a factory lambda rather than a context; each call of that lambda goes
    /// to FabriqueContexte.Creer with a null argument.
    /// </summary>
    private readonly TableauBordService _service = new(() => FabriqueContexte.Creer(null));

    public PageTableau()
    {
        InitializeComponent();
        // Loaded can fire again when the control is reattached, and Construire clears Contenu
        // first, so a repeated load rebuilds instead of stacking a second copy.
        Loaded += (_, _) => Construire();
        // The weak event manager lets the Langue singleton notify the page without holding a
        // strong reference to it. The IsLoaded guard skips rebuilding while the page is off
        // screen; the next Loaded rebuilds it in the new language anyway.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(
            Langue.Instance, (_, _) => { if (IsLoaded) Construire(); }, "");
    }

    private static Utilisateur? Moi => Contexte.Utilisateur;
    private static bool Peut(string ecran) => Droits.PeutVoir(Moi, ecran);
    private static string L(string cle) => Langue.Instance[cle];
    /// <summary>
    /// Formats the amount with Nombres.Montant and appends the currency label of the current
    /// language, so every amount on the page follows the same pattern.
    /// </summary>
    private static string Da(decimal montant) => Nombres.Montant(montant) + " " + L("App.Devise");

    /// <summary>Reconstruit toute la page selon les droits de l'utilisateur.</summary>
    private void Construire()
    {
        // Everything below is recreated from scratch, so any handler or control from the previous
        // build is dropped with it.
        Contenu.Children.Clear();

        var entete = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Langue.Instance.Format("Tableau.Bienvenue", Moi?.Nom ?? string.Empty),
                    Style = (Style)FindResource("Titre"), Margin = new Thickness(0) },
                new TextBlock { Text = Culture().TextInfo.ToTitleCase(
                    DateTime.Today.ToString("dddd d MMMM yyyy", Culture())),
                    Foreground = Pinceau("Gris") },
            },
        };

        // Carte forces a zero margin, so the gap under the header has to be set after the card is
        // built.
        var carteEntete = Carte(entete);
        carteEntete.Margin = new Thickness(0, 0, 0, 16);
        Contenu.Children.Add(carteEntete);

        var alerte = Alertes();
        if (alerte != null) Contenu.Children.Add(alerte);

        // Ligne drops null blocks and adds no row when both are null. The instalment card appears
        // with either the "echeances" or the "contrats" right, but its navigation button needs
        // "echeances".
        Ligne(Peut("ventes") ? BlocJour() : null,
              Peut("echeances") || Peut("contrats") ? BlocFacilite() : null);

        Ligne(Peut("dettes") ? BlocDettes() : null, Peut("stock") ? BlocStock() : null);

        // Both chart and top products depend on the same right; ratio 2 gives the chart two star
        // parts against one for the product list.
        if (Peut("rapports.ventes"))
            Ligne(BlocGraphique(), BlocTop(), ratio: 2);

        // Un rappel discret de la dernière sauvegarde et du dossier des données.
        var dernier = Contexte.Sauvegarde.Lister().FirstOrDefault();
        // The first entry returned by Lister() is the one shown as the latest backup; with no
        // entry the "none" label is shown instead of a date.
        Contenu.Children.Add(new TextBlock
        {
            Text = Langue.Instance.Format("Tableau.Infos", Emplacements.Base,
                dernier == null ? L("Tableau.Aucune") : dernier.Date.ToString("dd/MM/yyyy HH:mm")),
            Foreground = Pinceau("Gris"), FontSize = 11, Margin = new Thickness(4, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>La sauvegarde externe, l'essai de licence, et un import des bons non fait ce mois-ci.</summary>
    private UIElement? Alertes()
    {
        // Collects one message per triggered alert; the banner is built only if at least one was
        // added.
        var lignes = new List<string>();

        // Backup and licence alerts are limited to a user whose Role equals the literal "admin";
        // any other role, or no user, skips them.
        if (Moi?.Role == "admin")
        {
            // une sauvegarde externe qui ne part plus doit se voir
            if (SauvegardeExterne.Dossier != null)
            {
                // No recorded state gives the "never" message. Otherwise the alert shows when the
                // last run failed, when its date can't be parsed with the invariant culture, or
                // when it is older than two days: a success recorded 49 hours ago is earlier than
                // now minus 48 hours and is reported.
                var dernier = SauvegardeExterne.DernierEtat();
                if (dernier == null)
                    lignes.Add(L("Tableau.AlerteDriveJamais"));
                else if (!dernier.Value.Ok
                    || !DateTime.TryParse(dernier.Value.Date, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var du)
                    || du < DateTime.Now.AddDays(-2))
                    lignes.Add(Langue.Instance.Format("Tableau.AlerteDrive", dernier.Value.Date));
            }

            // The property pattern matches only a non-null state with EssaiEnCours true, so a
            // missing state raises no alert.
            var etat = Contexte.Licence.Etat();
            if (etat is { EssaiEnCours: true })
                lignes.Add(Langue.Instance.Format("Tableau.AlerteEssai", etat.JoursRestants));
        }

        // Des contrats actifs et aucun import des bons collectés ce mois-ci : le rappeler.
        if (Peut("import"))
        {
            // This asks the service for the same monthly figures that BlocFacilite fetches again
            // later; only the active contract count is used here. With zero active contracts no
            // import check is made.
            var actifs = _service.Facilite(DateTime.Today).ContratsActifs;
            if (actifs > 0 && !_service.ImportPostalFaitCeMois(DateTime.Today))
                lignes.Add(Langue.Instance.Format("Tableau.AlerteImport", actifs));
        }

        // Returning null tells Construire to add nothing, so the page has no empty banner.
        if (lignes.Count == 0) return null;

        var contenu = new StackPanel();
        contenu.Children.Add(new TextBlock { Text = "⚠  " + L("Tableau.Alertes"), FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4) });
        foreach (var ligne in lignes)
            contenu.Children.Add(new TextBlock { Text = "• " + ligne, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0) });

        // The banner colours are fixed hex values, not theme resources, so the banner looks the
        // same under any theme.
        return new Border
        {
            Background = Couleur("#FFF3CD"), BorderBrush = Couleur("#FFE69C"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 16), Child = contenu,
        };
    }

    private UIElement BlocJour()
    {
        // Figures are for _jour, which may be a past day picked in the calendar, not always today.
        var jour = _service.Jour(_jour);

        var contenu = new StackPanel();

        var entete = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The selected date is set in the initializer before the handler is attached, so building
        // the picker does not itself trigger a rebuild. DisplayDateEnd stops the calendar from
        // offering future days.
        var calendrier = new DatePicker { SelectedDate = _jour, Width = 130, DisplayDateEnd = DateTime.Today };
        calendrier.SelectedDateChanged += (_, _) =>
        {
            // A cleared selection (null) is ignored, and picking the day already shown does
            // nothing, so rebuilding the picker can't start a loop of rebuilds.
            if (calendrier.SelectedDate is { } d && d.Date != _jour)
            {
                _jour = d.Date;
                // The rebuild is queued on the dispatcher instead of being run inline, because
                // Construire removes the very DatePicker that is still raising this event.
                Dispatcher.BeginInvoke(Construire);
            }
        };
        DockPanel.SetDock(calendrier, Dock.Right);
        entete.Children.Add(calendrier);
        entete.Children.Add(Titre(_jour == DateTime.Today ? L("Tableau.Aujourdhui")
            : _jour.ToString("dd/MM/yyyy")));
        contenu.Children.Add(entete);

        var ventes = new UniformGrid { Columns = 2 };
        ventes.Children.Add(Chiffre(L("Tableau.Ventes"), jour.NbVentes.ToString(),
            Langue.Instance.Format("Tableau.VentesDetail", jour.NbComptant, jour.NbFacilite)));
        ventes.Children.Add(Chiffre(L("Tableau.MontantVentes"), Da(jour.MontantVentes), null, "Primaire"));
        contenu.Children.Add(ventes);

        contenu.Children.Add(new TextBlock { Text = L("Tableau.Encaisse"), FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 4) });

        // With no collected payment a grey placeholder replaces the list and the total. Otherwise
        // known modes come first, in the order of ModesPaiement.Tous, followed by any unknown
        // keys. For example, Tous = [A, B, C] and keys {C, X} give C then X.
        if (jour.EncaisseParMode.Count == 0)
            contenu.Children.Add(new TextBlock { Text = L("Tableau.AucunEncaissement"), Foreground = Pinceau("Gris") });
        else
        {
            // Dans l'ordre des modes connus ; un mode qu'on n'a plus se range à la fin.
            foreach (var mode in ModesPaiement.Tous.Where(jour.EncaisseParMode.ContainsKey)
                .Concat(jour.EncaisseParMode.Keys.Except(ModesPaiement.Tous)))
                contenu.Children.Add(LigneMontant(L("Modes." + mode), jour.EncaisseParMode[mode]));

            // A border with only its top edge drawn acts as a rule between the per-mode lines and
            // the total.
            contenu.Children.Add(new Border { BorderBrush = Pinceau("Bordure"),
                BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 4, 0, 0) });
            contenu.Children.Add(LigneMontant(L("Tableau.TotalEncaisse"), jour.TotalEncaisse, gras: true,
                couleur: "Succes"));
        }

        // La liste des ventes du jour s'ouvre dans l'écran des rapports, filtrée sur ce jour.
        if (Peut("rapports.ventes"))
        {
            var btn = Bouton(L("Tableau.VoirVentes"), "Succes");
            // The local copy fixes the day this button was built for; a closure over the field
            // would read whatever _jour holds at click time.
            var jourFiltre = _jour;
            // The callback runs on the page reached by navigation; the "as" cast yields null for
            // any other page type, and the null-conditional call then skips it.
            btn.Click += (_, _) => FenetrePrincipale.Naviguer("rapports",
                p => (p as PageRapports)?.MontrerVentes(jourFiltre, jourFiltre));
            contenu.Children.Add(btn);
        }

        return Carte(contenu);
    }

    private UIElement BlocFacilite()
    {
        // The instalment figures always cover the current month, whatever day is picked in the
        // sales card.
        var f = _service.Facilite(DateTime.Today);

        var contenu = new StackPanel();
        contenu.Children.Add(Titre(Langue.Instance.Format("Tableau.Facilite",
            Culture().TextInfo.ToTitleCase(
                DateTime.Today.ToString("MMMM yyyy", Culture())))));

        var grille = new UniformGrid { Columns = 3 };
        grille.Children.Add(Chiffre(L("Echeances.DuMois"), Da(f.DuMois)));
        grille.Children.Add(Chiffre(L("Echeances.PayeMois"), Da(f.PayeMois), null, "Succes"));
        grille.Children.Add(Chiffre(L("Echeances.ResteMois"), Da(f.ResteMois)));
        contenu.Children.Add(grille);

        var retard = new UniformGrid { Columns = 2, Margin = new Thickness(0, 10, 0, 0) };
        // The danger colour applies only to a non-zero count; null lets Chiffre fall back to the
        // normal text brush.
        retard.Children.Add(Chiffre(L("Tableau.ClientsRetard"), f.ClientsEnRetard.ToString(),
            couleur: f.ClientsEnRetard > 0 ? "Danger" : null));
        retard.Children.Add(Chiffre(L("Echeances.Retards"), Da(f.MontantRetard),
            couleur: f.MontantRetard > 0 ? "Danger" : null));
        contenu.Children.Add(retard);

        // This card can be shown through the "contrats" right alone, so the button checks
        // "echeances" separately.
        if (Peut("echeances"))
        {
            var btn = Bouton(L("Tableau.VoirEcheances"), "Primaire");
            btn.Click += (_, _) => FenetrePrincipale.Naviguer("echeances");
            contenu.Children.Add(btn);
        }

        return Carte(contenu);
    }

    private UIElement BlocDettes()
    {
        // The debts button needs no extra check, because Construire builds this card only with the
        // "dettes" right.
        var d = _service.Dettes();

        var contenu = new StackPanel();
        contenu.Children.Add(Titre(L("Tableau.Dettes")));
        contenu.Children.Add(Chiffre(L("Tableau.DettesTotal"), Da(d.Total),
            Langue.Instance.Format("Tableau.DettesClients", d.NbClients),
            d.Total > 0 ? "Danger" : null));

        var btn = Bouton(L("Tableau.VoirDettes"), "Primaire");
        btn.Click += (_, _) => FenetrePrincipale.Naviguer("dettes");
        contenu.Children.Add(btn);

        return Carte(contenu);
    }

    private UIElement BlocStock()
    {
        // The rows below list whatever PlusUrgents holds, each with its current stock against its
        // threshold.
        var s = _service.Stock(5);

        var contenu = new StackPanel();
        contenu.Children.Add(Titre(L("Tableau.Stock")));

        var grille = new UniformGrid { Columns = 2 };
        grille.Children.Add(Chiffre(L("Tableau.SousSeuil"), s.NbSousSeuil.ToString(),
            couleur: s.NbSousSeuil > 0 ? "Danger" : "Succes"));
        grille.Children.Add(Chiffre(L("Tableau.Rupture"), s.NbRupture.ToString(),
            couleur: s.NbRupture > 0 ? "Danger" : null));
        contenu.Children.Add(grille);

        // An empty urgent list shows a reassurance line, and the loop that follows then adds no
        // rows.
        if (s.PlusUrgents.Count == 0)
            contenu.Children.Add(new TextBlock { Text = L("Tableau.StockOk"), Foreground = Pinceau("Succes"),
                Margin = new System.Windows.Thickness(0, 8, 0, 0) });

        foreach (var p in s.PlusUrgents)
        {
            var ligne = new DockPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            // Stockouts get the danger colour and other low items the warning colour. LeftToRight
            // keeps "stock / seuil" in reading order when the page flows right to left for Arabic.
            var pastille = new Border
            {
                Background = Pinceau(p.Rupture ? "Danger" : "Avertissement"),
                CornerRadius = new CornerRadius(9), Padding = new System.Windows.Thickness(8, 1, 8, 1),
                Child = new TextBlock { Text = $"{p.Stock} / {p.Seuil}",
                    Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12,
                    FlowDirection = FlowDirection.LeftToRight },
            };
            // The pill is docked right and added before the name, because a DockPanel's last child
            // fills the remaining space; the name then trims with an ellipsis instead of pushing
            // the pill out.
            DockPanel.SetDock(pastille, Dock.Right);
            ligne.Children.Add(pastille);
            ligne.Children.Add(new TextBlock { Text = p.Nom, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center });
            contenu.Children.Add(ligne);
        }

        var btn = Bouton(L("Tableau.VoirStock"), "Primaire");
        btn.Click += (_, _) => FenetrePrincipale.Naviguer("stock");
        contenu.Children.Add(btn);

        return Carte(contenu);
    }

    private UIElement BlocGraphique()
    {
        // The maximum monthly total sets the bar scale. The floor of 1 avoids dividing by zero
        // when every month is zero, in which case all bars are 0 pixels high.
        var mois = _service.VentesParMois(DateTime.Today, 12);
        var max = Math.Max(1, mois.Max(m => m.Total));
        // Short month names are split on '|' and indexed by Mois - 1, so Mois runs from 1 to 12
        // and the resource must hold twelve names.
        var courts = L("Rapports.MoisCourts").Split('|');

        // The bar area is 170 pixels high; LeftToRight keeps the months in the order the service
        // returns them, left to right, even in Arabic layout.
        var grille = new Grid { Height = 194, FlowDirection = FlowDirection.LeftToRight };      // 12 · 170 · 12
        for (int i = 0; i < mois.Count; i++)
        {
            grille.ColumnDefinitions.Add(new ColumnDefinition());
            var m = mois[i];

            var colonne = new DockPanel { Margin = new Thickness(4, 0, 4, 0) };
            var etiquette = new TextBlock { Text = courts[m.Mois - 1], FontSize = 11,
                Foreground = Pinceau("Gris"), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(etiquette, Dock.Bottom);
            colonne.Children.Add(etiquette);

            // Bottom alignment makes the stacked bars rise from the month label. The tooltip lists
            // cash, instalment and total for that month.
            var barres = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                ToolTip = $"{courts[m.Mois - 1]} {m.Annee}\n{L("Rapports.Comptant")} : {Da(m.Comptant)}\n{L("Rapports.Facilite")} : {Da(m.Facilite)}\n{L("Rapports.Total")} : {Da(m.Total)}",
            };
            // la part facilité s'empile au-dessus du comptant : un seul bloc coupé
            barres.Children.Add(new Border { Height = (double)(m.Facilite / max) * 170,
                Background = Pinceau("Succes"), CornerRadius = new CornerRadius(3, 3, 0, 0) });
            // Example: with max = 200000, a month with Facilite 50000 and Comptant 100000 gets
            // 42.5 px on top of 85 px. The cash part rounds its top corners only when no
            // instalment part sits above it.
            barres.Children.Add(new Border
            {
                Height = (double)(m.Comptant / max) * 170, Background = Pinceau("Primaire"),
                CornerRadius = m.Facilite > 0 ? new CornerRadius(0) : new CornerRadius(3, 3, 0, 0),
            });
            colonne.Children.Add(barres);

            // Each month gets its own star column, so the twelve columns share the width equally.
            Grid.SetColumn(colonne, i);
            grille.Children.Add(colonne);
        }

        var legende = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        legende.Children.Add(Pastille("Primaire", L("Rapports.Comptant")));
        legende.Children.Add(Pastille("Succes", L("Rapports.Facilite")));
        // The yearly total is the sum of Total over the months returned, not a separate query.
        legende.Children.Add(new TextBlock
        {
            Text = Langue.Instance.Format("Tableau.TotalAnnee", Da(mois.Sum(m => m.Total))),
            Foreground = Pinceau("Gris"), Margin = new Thickness(16, 0, 0, 0),
        });

        var contenu = new StackPanel();
        contenu.Children.Add(Titre(L("Tableau.Graphique")));
        contenu.Children.Add(grille);
        contenu.Children.Add(legende);
        return Carte(contenu);
    }

    private UIElement BlocTop()
    {
        // An empty list shows the "no sale this month" text and the loop then adds nothing.
        var produits = _service.TopProduits(DateTime.Today, 5);

        var contenu = new StackPanel();
        contenu.Children.Add(Titre(L("Tableau.TopProduits")));

        if (produits.Count == 0)
            contenu.Children.Add(new TextBlock { Text = L("Tableau.AucuneVenteMois"), Foreground = Pinceau("Gris") });

        int rang = 1;
        foreach (var p in produits)
        {
            var ligne = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };

            var chiffres = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            chiffres.Children.Add(new TextBlock { Text = Langue.Instance.Format("Tableau.QteVendue", p.Quantite),
                FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
            chiffres.Children.Add(new TextBlock { Text = Da(p.ChiffreAffaires), FontSize = 11,
                Foreground = Pinceau("Gris"), HorizontalAlignment = HorizontalAlignment.Right,
                FlowDirection = FlowDirection.LeftToRight });
            DockPanel.SetDock(chiffres, Dock.Right);
            ligne.Children.Add(chiffres);

            // The post-increment numbers the rows 1., 2., 3. and so on, in the order the service
            // returns the products.
            ligne.Children.Add(new TextBlock { Text = $"{rang++}. {p.Nom}", VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis });
            contenu.Children.Add(ligne);
        }

        return Carte(contenu);
    }

    /// <summary>Place un ou deux blocs côte à côte ; un bloc absent est omis. Avec deux blocs, le premier
    /// prend <paramref name="ratio"/> parts de la largeur contre une pour le second ; un bloc seul
    /// prend toute la place.</summary>
    private void Ligne(UIElement? a, UIElement? b, double ratio = 1)
    {
        // Null blocks are removed first. With two blocks the grid has three columns: ratio stars,
        // a 16-pixel gutter, then one star. With ratio 2 the first block takes two thirds of the
        // width left after the gutter.
        var cases = new[] { a, b }.Where(x => x != null).ToList();
        if (cases.Count == 0) return;

        var grille = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        for (int i = 0; i < cases.Count; i++)
        {
            grille.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(i == 0 && cases.Count == 2 ? ratio : 1, GridUnitType.Star) });
            if (i == 0 && cases.Count == 2)
                grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        }
        for (int i = 0; i < cases.Count; i++)
        {
            // Blocks go in columns 0 and 2, skipping the gutter; a single block sits alone in
            // column 0. The null-forgiving operator is sound because nulls were filtered above.
            Grid.SetColumn(cases[i]!, i * 2);
            grille.Children.Add(cases[i]!);
        }

        Contenu.Children.Add(grille);
    }

    /// <summary>
    /// The zero margin overrides any margin in the "Carte" style; spacing between cards comes from
    /// the row grids and the gutter.
    /// </summary>
    private Border Carte(UIElement contenu) => new()
    {
        Style = (Style)FindResource("Carte"), Child = contenu, Margin = new Thickness(0),
    };

    private TextBlock Titre(string texte) => new()
    {
        Text = texte, FontSize = 17, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The label is grey, the value large and forced LeftToRight so numbers and amounts keep their
    /// order in Arabic. A null colour uses the "Texte" brush, and the note line appears only when
    /// given.
    /// </summary>
    private StackPanel Chiffre(string libelle, string valeur, string? note = null, string? couleur = null)
    {
        var panneau = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        panneau.Children.Add(new TextBlock { Text = libelle, Foreground = Pinceau("Gris"), FontSize = 12,
            TextWrapping = TextWrapping.Wrap });
        panneau.Children.Add(new TextBlock { Text = valeur, FontSize = 20, FontWeight = FontWeights.SemiBold,
            Foreground = couleur == null ? Pinceau("Texte") : Pinceau(couleur),
            FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left });
        if (note != null)
            panneau.Children.Add(new TextBlock { Text = note, Foreground = Pinceau("Gris"), FontSize = 11 });
        return panneau;
    }

    /// <summary>
    /// The amount is docked right before the label is added, so the label fills the rest of the
    /// line; bold applies to both parts when gras is set.
    /// </summary>
    private DockPanel LigneMontant(string libelle, decimal montant, bool gras = false, string? couleur = null)
    {
        var ligne = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
        var valeur = new TextBlock { Text = Da(montant), FlowDirection = FlowDirection.LeftToRight,
            FontWeight = gras ? FontWeights.Bold : FontWeights.Normal };
        if (couleur != null) valeur.Foreground = Pinceau(couleur);
        DockPanel.SetDock(valeur, Dock.Right);
        ligne.Children.Add(valeur);
        ligne.Children.Add(new TextBlock { Text = libelle, FontWeight = gras ? FontWeights.Bold : FontWeights.Normal });
        return ligne;
    }

    private Button Bouton(string texte, string couleur) => new()
    {
        Content = texte, Style = (Style)FindResource("Bouton"), Margin = new Thickness(0, 12, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left, Background = Pinceau(couleur),
    };

    private StackPanel Pastille(string couleur, string texte) => new()
    {
        Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0),
        Children =
        {
            new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
                Background = Pinceau(couleur), Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = texte, FontSize = 12 },
        },
    };

    /// <summary>
    /// A missing resource, or one that is not a Brush, falls back to a fixed colour:
    /// "Avertissement" and "Texte" have their own values, and every other key becomes gray.
    /// </summary>
    private Brush Pinceau(string ressource) =>
        TryFindResource(ressource) as Brush
        ?? ressource switch
        {
            // couleurs de repli quand la ressource n'est pas définie
            "Avertissement" => Couleur("#FD7E14"),
            "Texte" => Couleur("#212529"),
            _ => Brushes.Gray,
        };

    /// <summary>
    /// Parses a "#RRGGBB" string with the WPF ColorConverter and wraps it in a new solid brush on
    /// each call.
    /// </summary>
    private static SolidColorBrush Couleur(string hex)
        => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// A new culture is created on each call from the current language flag, so date text and title
    /// casing follow a language switch at the next rebuild.
    /// </summary>
    private static System.Globalization.CultureInfo Culture() =>
        new(Langue.Instance.EstArabe ? "ar-DZ" : "fr-FR");
}
