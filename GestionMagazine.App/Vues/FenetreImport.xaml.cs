/*
 * Builds a preview window for a postal payment import from the raw file text.
 * Contexte.ImportPostal.Analyser produces the analysis, which feeds alerts at the top and one
 * block per section below, each with a clickable chip that scrolls to it. Each paid line watches
 * its tick and contract choice, so MettreAJourTotal can recompute the total, per-line anomalies
 * and blocking messages, and then enable or disable validation. Validation sends the ticked lines
 * with their chosen contracts to ImportPostal.Valider. On failure the errors are shown and
 * everything is rebuilt from a fresh analysis; on success the dialog closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>
/// Aperçu de l'import postal : alertes en tête, puis les lignes classées par section.
/// Un clic sur une pastille descend droit à la bonne liste.
/// </summary>
public partial class FenetreImport : Window
{
    /// <summary>
    /// File name and raw content are kept unchanged so that Valider can resend exactly what was
    /// analysed and Analyser can rerun on the same text.
    /// </summary>
    private readonly string _nomFichier;
    private readonly string _contenu;
    /// <summary>
    /// Null until Analyser runs and replaced by every reanalysis, hence the null-forgiving uses
    /// elsewhere.
    /// </summary>
    private AnalyseImport? _analyse;
    /// <summary>
    /// Only lines of the "paye" section, the ones that can be ticked, counted by MettreAJourTotal
    /// and sent by Valider.
    /// </summary>
    private List<LigneImportVM> _payees = new();
    private readonly List<FrameworkElement> _cibles = new();

    /// <summary>
    /// Fixes the order of section blocks and chips; lines whose Section is not in this list are
    /// never displayed.
    /// </summary>
    private static readonly string[] OrdreSections = { "paye", "impaye", "rejet", "ccpErrone", "autre" };

    /// <summary>Au-delà de 8 lignes, le détail d'une alerte est replié.</summary>
    private const int LignesVisibles = 8;

    public FenetreImport(string nomFichier, string contenu)
    {
        InitializeComponent();
        _nomFichier = nomFichier;
        _contenu = contenu;
        // The window title and the heading text share one formatted string.
        Title = Titre.Text = Langue.Instance.Format("Import.apercu", nomFichier);
        // The analysis runs inside the constructor, so the window opens already filled.
        Analyser();
    }

    private void Analyser()
    {
        _analyse = Contexte.ImportPostal.Analyser(_contenu);
        // Resume must be cleared before AfficherAlertes, because alerts add their own chips there;
        // alert chips therefore come before section chips.
        Resume.Children.Clear();
        _cibles.Clear();
        AfficherAlertes();
        Sections.Children.Clear();

        var lignes = _analyse.Lignes.Select(l => new LigneImportVM(l)).ToList();
        // Only paid lines get a PropertyChanged handler, since only their grid has the tick and
        // contract columns.
        _payees = lignes.Where(v => v.A.Section == "paye").ToList();
        foreach (var l in _payees)
        {
            l.PropertyChanged += LigneModifiee;
        }

        foreach (var section in OrdreSections)
        {
            var lesLignes = lignes.Where(v => v.A.Section == section).ToList();
            // The paid section is always shown, even when empty, so its placeholder text and total
            // stay visible; other empty sections are skipped.
            if (lesLignes.Count == 0 && section != "paye")
            {
                continue;
            }
            var bloc = AjouterSection(section, lesLignes);
            var texte = $"{Langue.Instance["Import.sections." + section]} : {lesLignes.Count}";
            if (section == "paye")
            {
                // Lines with Statut "doublon" are counted but left out of the amount: paid lines
                // of 10, 20 and 30 where the 30 is a duplicate show a count of 3 and an amount of
                // 30.
                texte += $"  ({Nombres.Montant(lesLignes.Where(l => l.A.Statut != "doublon").Sum(l => l.L.Montant))} {Langue.Instance["App.Devise"]})";
            }
            Pastille(texte, section == "paye" ? "Succes" : "Primaire", bloc);
        }
        // Runs after the handlers are attached so that the banner and button state match the
        // freshly built lines.
        MettreAJourTotal();
    }

    /// <summary>Une pastille en haut : un compte et un montant agissent mieux qu'un mot.</summary>
    private void Pastille(string texte, string couleur, FrameworkElement cible)
    {
        _cibles.Add(cible);
        var pastille = new Border
        {
            Background = (Brush)FindResource(couleur),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 8, 6),
            Cursor = Cursors.Hand,
            Child = new TextBlock { Text = texte, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold },
        };
        // The target rectangle is capped at 200 pixels high, so only the top of a tall block is
        // brought into view instead of the whole block.
        pastille.MouseLeftButtonUp += (_, _) => cible.BringIntoView(new Rect(0, 0, cible.ActualWidth, Math.Min(cible.ActualHeight, 200)));
        Resume.Children.Add(pastille);
    }

    private void AfficherAlertes()
    {
        Alertes.Children.Clear();
        var a = _analyse!;
        // A missing creditor takes precedence: when it is set, the different-creditors alert is
        // not shown.
        if (a.CreancierAbsent)
        {
            Alerte(Langue.Instance["Import.creancierAbsentTitre"], Langue.Instance["Import.CreancierAbsentTexte"], grave: true);
        }
        else if (a.CreanciersDifferents.Count > 0)
        {
            Alerte(Langue.Instance["Import.creancierTitre"], Langue.Instance.Format("Import.creancierTexte", string.Join(", ", a.CreanciersDifferents.Keys), a.CreancierMagasin));
        }
        // The pattern binds the list only when it is non-null and non-empty.
        if (a.SansClient is { Count: > 0 } ccpInconnus)
        {
            var bloc = Alerte(Langue.Instance.Format("Import.sansClientTitre", ccpInconnus.Count),
                Langue.Instance["Import.sansClientTexte"],
                ccpInconnus.Select(l => "• " + l.L.CcpBrut + "  " + l.L.Nom + (l.CcpConnu ? "  (" + Langue.Instance.Format("Import.nomResume", l.NomScore.GetValueOrDefault()) + ")" : "")).ToList());
            Pastille(Langue.Instance.Format("Import.chipCcpInconnus", ccpInconnus.Count), "Danger", bloc);
        }
        if (a.DossierInconnu is { Count: > 0 } dossierKo)
        {
            var bloc = Alerte(Langue.Instance.Format("Import.dossierKoTitre", dossierKo.Count), Langue.Instance["Import.dossierKoTexte"],
                dossierKo.Select(l => "• " + l.L.Nom + " — " + l.L.Dossier).ToList());
            Pastille(Langue.Instance.Format("Import.chipDossierKo", dossierKo.Count), "Danger", bloc);
        }
        if (a.Illisibles.Count > 0)
        {
            // Unreadable lines get the only non-grave (yellow) alert, with no body text and no
            // chip.
            Alerte(Langue.Instance.Format("Import.illisibles", a.Illisibles.Count), "", a.Illisibles.Select(i => $"{i.Index} : {i.Raison}").ToList(), grave: false);
        }
    }

    /// <summary>Une alerte repliable quand elle porte une liste — sinon elle mange l'écran.</summary>
    private Border Alerte(string titre, string texte, IReadOnlyList<string>? details = null, bool grave = true)
    {
        // Title, then optional text, then at most LignesVisibles detail lines, with any rest
        // placed in an Expander; 11 details show 8 lines plus an expander announcing 3.
        var corps = new StackPanel();
        corps.Children.Add(new TextBlock { Text = titre, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        if (texte.Length > 0)
        {
            corps.Children.Add(new TextBlock { Text = texte, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }
        if (details is { Count: > 0 })
        {
            corps.Children.Add(new TextBlock { Text = string.Join("\n", details.Take(LignesVisibles)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (details.Count > LignesVisibles)
            {
                // Les premières lignes restent visibles, le reste se déplie.
                corps.Children.Add(new Expander { Header = Langue.Instance.Format("Import.voirLignes", details.Count - LignesVisibles),
                    Margin = new Thickness(0, 4, 0, 0),
                    Content = new TextBlock { Text = string.Join("\n", details.Skip(LignesVisibles)), TextWrapping = TextWrapping.Wrap } });
            }
        }
        // Grave alerts use red tones and others use yellow. The returned border serves as the
        // scroll target of a chip.
        var b = new Border
        {
            Background = new SolidColorBrush(grave ? Color.FromRgb(0xF8, 0xD7, 0xDA) : Color.FromRgb(0xFF, 0xF3, 0xCD)),
            BorderBrush = new SolidColorBrush(grave ? Color.FromRgb(0xF1, 0xAE, 0xB5) : Color.FromRgb(0xFF, 0xE6, 0x9C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = corps,
        };
        Alertes.Children.Add(b);
        return b;
    }

    private Border AjouterSection(string section, List<LigneImportVM> lignes)
    {
        var titre = Langue.Instance.Format("Import.Section", Langue.Instance["Import.sections." + section], lignes.Count);
        var contenu = new StackPanel();
        var entete = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The paid total is docked right and added before the title, because a DockPanel lets its
        // last child fill the remaining width.
        if (section == "paye")
        {
            var total = new TextBlock
            {
                Text = $"{Langue.Instance["Import.montantGlobal"]} " + Nombres.Montant(lignes.Where(l => l.A.Statut != "doublon").Sum(l => l.L.Montant)) + " " + Langue.Instance["App.Devise"],
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Succes"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(total, Dock.Right);
            entete.Children.Add(total);
        }
        entete.Children.Add(new TextBlock { Text = titre, FontSize = 16, FontWeight = FontWeights.SemiBold });
        contenu.Children.Add(entete);

        if (lignes.Count == 0)
        {
            contenu.Children.Add(new TextBlock { Text = Langue.Instance["Import.sectionVide"], Foreground = (Brush)FindResource("Gris") });
        }
        else
        {
            var grille = new DataGrid
            {
                Style = (Style)FindResource("Liste"),
                ItemsSource = lignes,
                RowStyle = (Style)FindResource("LigneColoree"),
                CanUserSortColumns = false,
                MaxHeight = section == "paye" ? double.PositiveInfinity : 8 * 40,
            };
            // Défilement au pixel, sans barre horizontale.
            ScrollViewer.SetCanContentScroll(grille, false);
            ScrollViewer.SetHorizontalScrollBarVisibility(grille, ScrollBarVisibility.Disabled);
            if (section == "paye")
            {
                // A tick column appears only in the paid grid.
                grille.Columns.Add(new DataGridTemplateColumn { CellTemplate = (DataTemplate)FindResource("CelluleCoche"), Width = 40 });
            }
            Colonne(grille, "Import.Ligne", "L.Ligne", 55);
            Colonne(grille, "Clients.Ccp", "L.CcpBrut", 100);
            Colonne(grille, "Import.nomFichier", "L.Nom", 165);
            Colonne(grille, "App.Montant", "L.Montant", 95, "#,##0.00");
            Colonne(grille, "App.Date", "L.Date", 95, "dd/MM/yyyy");
            Colonne(grille, "Import.moisCol", "Mois", 75);
            Colonne(grille, "Import.codeDossier", "CodeDossier", 100);
            if (section == "paye")
            {
                // Status, contract choice and reasons columns exist only for paid lines, and the
                // reasons column takes whatever width remains.
                Colonne(grille, "Import.Statut", "StatutTexte", 85);
                grille.Columns.Add(new DataGridTemplateColumn { Header = Langue.Instance["Import.affecterA"], CellTemplate = (DataTemplate)FindResource("CelluleContrat"), Width = 250 });
                grille.Columns.Add(new DataGridTemplateColumn { Header = Langue.Instance["Import.Motifs"], CellTemplate = (DataTemplate)FindResource("CelluleMotifs"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 160 });
            }
            contenu.Children.Add(grille);
        }

        var bloc = new Border { Style = (Style)FindResource("Carte"), Margin = new Thickness(0, 0, 0, 12), Child = contenu };
        Sections.Children.Add(bloc);
        return bloc;
    }

    private static void Colonne(DataGrid g, string cle, string chemin, double largeur, string? format = null)
    {
        // Bindings are one-way, since these columns only display analysed values.
        var liaison = new System.Windows.Data.Binding(chemin) { Mode = System.Windows.Data.BindingMode.OneWay };
        if (format != null)
        {
            // The format is wrapped as a composite format: "#,##0.00" becomes "{0:#,##0.00}".
            liaison.StringFormat = "{0:" + format + "}";
        }
        g.Columns.Add(new DataGridTextColumn { Header = Langue.Instance[cle], Binding = liaison, Width = largeur });
    }

    /// <summary>Cocher, choisir un contrat : on recompte tout de suite — la bannière voit le même chiffre que la validation.</summary>
    private void LigneModifiee(object? sender, PropertyChangedEventArgs e)
    {
        // Only the tick and contract choice trigger a recount; other properties, such as Anomalie
        // written by MettreAJourTotal, do not.
        if (e.PropertyName is nameof(LigneImportVM.Coche) or nameof(LigneImportVM.VenteChoisie))
        {
            MettreAJourTotal();
        }
    }

    /// <summary>Compte comme le serveur : une ligne qui bloquerait ne doit pas avoir l'air validable.</summary>
    private void MettreAJourTotal()
    {
        var cochees = _payees.Where(l => l.Coche).ToList();
        var vus = new Dictionary<string, int>();
        var partsParContrat = new Dictionary<int, decimal>();
        var anomalies = 0;
        foreach (var l in _payees)
        {
            // Every paid line's anomaly is reset first, so a line that was unticked loses its
            // stale message.
            l.Anomalie = "";
            // Unticked lines and lines without a chosen contract take no part in either check.
            if (!l.Coche || l.VenteChoisie is not int contrat)
            {
                continue;
            }
            var mois = ImportPostalService.CleMois(contrat, null, l.L.Date);
            if (vus.TryGetValue(mois, out var premiere))
            {
                l.Anomalie = Langue.Instance.Format("Import.js.anomalieFichier", premiere);
                anomalies++;
            }
            else
            {
                vus[mois] = l.L.Ligne;
            }
            // Amounts accumulate per contract in line order, so only the line that crosses the
            // limit and those after it are flagged.
            partsParContrat[contrat] = partsParContrat.GetValueOrDefault(contrat) + l.L.Montant;
            // The limit is the option's Reste plus a tolerance of 5: with Reste 100, lines of 60
            // then 50 reach 110 and flag the second, while 60 then 45 reach 105 and pass.
            // Contracts with no matching option are not checked.
            if (l.A.Options.FirstOrDefault(o => o.VenteId == contrat) is { } option && partsParContrat[contrat] > option.Reste + 5m + 0.001m)
            {
                // Both anomalies can stack on one line, separated by a newline, and each adds to
                // the count.
                l.Anomalie = (l.Anomalie == "" ? "" : l.Anomalie + "\n") + Langue.Instance.Format("Import.js.anomalieReste", Nombres.Montant(option.Reste), Nombres.Montant(5m));
                anomalies++;
            }
        }

        // The total counts every ticked line, including ticked lines with no contract.
        TexteTotal.Text = Langue.Instance.Format("Import.Total", cochees.Count, cochees.Sum(l => l.L.Montant));

        var blocages = new List<string>();
        // Blockers coming from the analysis apply whatever is ticked.
        if (_analyse!.CreancierAbsent || _analyse.CreanciersDifferents.Count > 0)
        {
            blocages.Add(Langue.Instance["Import.validationBloqueeCreancier"]);
        }
        if (_analyse.SansClient.Count > 0)
        {
            blocages.Add(Langue.Instance["Import.validationBloquee"]);
        }
        if (_analyse.DossierInconnu.Count > 0)
        {
            blocages.Add(Langue.Instance["Import.validationBloqueeDossier"]);
        }
        if (anomalies > 0)
        {
            blocages.Add(Langue.Instance.Format("Import.js.anomaliesBloquent", anomalies));
        }
        TexteBlocage.Text = string.Join("\n", blocages);
        // Validation needs no blocker and at least one ticked line.
        BoutonValider.IsEnabled = blocages.Count == 0 && cochees.Count > 0;
    }

    private void Valider(object sender, RoutedEventArgs e)
    {
        var cochees = _payees.Where(l => l.Coche).ToList();
        // Ticked lines without a contract are counted separately; the confirmed count and amount
        // cover only lines that have a contract.
        var sansContrat = cochees.Count(l => l.VenteChoisie == null);
        if (!Messages.Confirmer(Langue.Instance.Format("Import.js.confirmer", cochees.Count - sansContrat, Nombres.Montant(cochees.Where(l => l.VenteChoisie != null).Sum(l => l.L.Montant))) + (sansContrat > 0 ? "\n" + Langue.Instance.Format("Import.js.sansContrat", sansContrat) : "") + "\n\n" + Langue.Instance["Import.js.confirmerFin"]))
        {
            return;
        }
        // Decisions are keyed by the line's Index, and the value stays null for ticked lines
        // without a contract.
        var decisions = cochees.ToDictionary(l => l.L.Index, l => l.VenteChoisie);
        var resultat = Contexte.ImportPostal.Valider(_nomFichier, _contenu, decisions, Contexte.Utilisateur?.Id, Langue.Instance["Import.msg.commentaire"]);
        if (!resultat.Ok)
        {
            Messages.Erreur(string.Join("\n", resultat.Erreurs.Select(Langue.Instance.Traduire)));
            // Reanalysis rebuilds the whole view from the content, which drops the current ticks
            // and contract choices.
            Analyser();
            return;
        }
        var message = Langue.Instance.Format("Import.msg.importReussi", resultat.NbImportees, Nombres.Montant(resultat.Total) + " " + Langue.Instance["App.Devise"]);
        if (resultat.Ignorees.Count > 0)
        {
            // The ignored count is complete, but at most 10 ignored lines are listed.
            message += "\n\n" + Langue.Instance.Format("Import.msg.lignesIgnorees", resultat.Ignorees.Count, string.Join("\n", resultat.Ignorees.Take(10).Select(Langue.Instance.Traduire)));
        }
        Messages.Info(message);
        // Setting DialogResult closes a window opened with ShowDialog and reports success to the
        // caller.
        DialogResult = true;
    }

    private void Fermer(object sender, RoutedEventArgs e)
    {
        // Closing here leaves DialogResult unset, so the caller does not see a success.
        Close();
    }
}
