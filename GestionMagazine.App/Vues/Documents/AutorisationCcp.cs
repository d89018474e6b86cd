/*
 * Builds, as a WPF element tree, a landscape page that shows a direct-debit request and a
 * direct-debit authorisation for a sale's CCP account side by side, separated by a dashed cut
 * line. Creer loads the sale, its instalment contract and the stored settings, and gathers the
 * printed values once into a Champs object. It then renders that object into both halves through
 * the same helpers, so the two halves always carry identical data. The helpers stack labelled rows
 * of one-character boxes, with each box built by Cases and each row by Champ. The authorisation
 * text is a settings template whose markers TexteAutorisation turns into formatted runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using GestionMagazine.App.Services;

namespace GestionMagazine.App.Vues.Documents;

/// <summary>Autorisation de prélèvement sur compte CCP : la demande de
/// prélèvement et l'autorisation de prélèvement côte à côte, avec logo,
/// ligne de découpe en pointillés et le cadre réservé au CCP (case
/// « OUI NON » de la demande acceptée). Source des montants et dates :
/// <see cref="GestionMagazine.Metier.ValeursCcp"/>.</summary>
public static class AutorisationCcp
{
    private static readonly Brush Bleu = ConstructeurDocument.Pinceau("#0B3D91"),
                                  Rouge = ConstructeurDocument.Pinceau("#D0021B"),
                                  Noir = ConstructeurDocument.Pinceau("#111111");
    /// <summary>
    /// Converts millimetres to WPF device-independent pixels, which are 96 per inch with 25.4 mm
    /// per inch; for example, 10 * Mm is about 37.8 px.
    /// </summary>
    const double Mm = 96d / 25.4;

    public static FrameworkElement Creer(int venteId)
    {
        // A missing sale or a sale without an instalment contract stops the build with an
        // exception whose message is the lookup key "Erreur.Introuvable".
        var v = Services.Contexte.Ventes.Obtenir(venteId)
            ?? throw new InvalidOperationException("Erreur.Introuvable");
        var contrat = Services.Contexte.Facilite.Contrat(venteId)
            ?? throw new InvalidOperationException("Erreur.Introuvable");
        var p = Services.Contexte.Parametres;
        var c = v.Client;
        // Dates, daily amount, day of month and instalment count all come from the contract's
        // schedule through ValeursCcp.
        var val = Metier.ValeursCcp.Depuis(contrat.Etat.Echeances);
        var champs = new Champs
        {
            Nom = $"{c.Nom.Trim().ToUpperInvariant()} {(c.Prenom ?? "").Trim().ToUpperInvariant()}".Trim(),
            Nin = c.Nin ?? "",
            CcpClient = Metier.ValeursCcp.Ccp9(c.NumeroCcp),
            CleClient = Chiffres(c.CleCcp),
            Creancier = Metier.ValeursCcp.Ccp9(p.Lire("ccp_creancier")),
            CleCreancier = Chiffres(p.Lire("ccp_creancier_cle")),
            Valeurs = val,
        };
        var magasin = (p.Lire("magasin_nom") ?? "").ToUpperInvariant();
        var logo = ConstructeurDocument.Image(ConstructeurDocument.LogoPoste(p));
        // The label falls back to "ANNEXE 4" when the setting is null or empty.
        var annexe = p.Lire("ccp_annexe") is { Length: > 0 } a ? a.Trim() : "ANNEXE 4";

        // The page is 297 mm wide, and the two 133 mm halves plus the 6 mm gutter and 10 mm side
        // margins use 292 mm of it.
        var racine = new StackPanel
        {
            Margin = new Thickness(10 * Mm, 8 * Mm, 10 * Mm, 6 * Mm),
        };
        racine.Children.Add(new TextBlock
        {
            Text = annexe, FontWeight = FontWeights.Bold, FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2 * Mm),
        });
        var grille = new Grid();
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(133 * Mm) }); // 133 mm
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6 * Mm) });
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(133 * Mm) });

        var demande = new StackPanel();
        // The same logo ImageSource and the same Champs instance feed both halves, so any change
        // to the printed fields shows on both.
        demande.Children.Add(Entete("DEMANDE DE PRELEVEMENT\nSUR COMPTE CCP*", logo));
        AjouterChamps(demande, champs);
        demande.Children.Add(new TextBlock
        {
            Text = "CADRE RESERVE AU CCP", FontWeight = FontWeights.Bold, FontSize = 9.5,
            Margin = new Thickness(0, 2 * Mm, 0, 0),
        });
        var bas = new StackPanel();
        bas.Children.Add(Petit("DEMANDE ACCEPTEE (1)", 9.5));
        // The "OUI" and "NON" boxes are drawn empty of marks, and the footnote below tells the
        // reader to strike out the unused one.
        var ouiNon = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2 * Mm, 0, 2 * Mm) };
        foreach (var lettre in new[] { "OUI", "NON" })
            ouiNon.Children.Add(new Border
            {
                BorderBrush = Noir, BorderThickness = new Thickness(1),
                Padding = new Thickness(3 * Mm, Mm, 3 * Mm, Mm),
                Child = Petit(lettre, 10.5),
            });
        bas.Children.Add(ouiNon);
        bas.Children.Add(Petit("MOTIF DU REJET : ......................................................................................"));
        bas.Children.Add(Petit("\n.........................................................................................................................."));
        bas.Children.Add(Petit("\n(1) Barrer la mention inutile", 8));
        demande.Children.Add(new Border
        {
            BorderBrush = ConstructeurDocument.Pinceau("#444444"),
                BorderThickness = new Thickness(1), Padding = new Thickness(3 * Mm),
            Margin = new Thickness(0, 2 * Mm, 0, 0), Child = bas,
        });
        demande.Children.Add(Petit("*A remplir par le titulaire du Compte CCP", 9, new Thickness(0, 3 * Mm, 0, 0)));
        grille.Children.Add(demande);

        // A line from (0,0) to (0,1) with Stretch.Fill is scaled to the full cell, so the dashed
        // cut spans the height of the taller half; the dash pattern is 4 units drawn and 3 units
        // skipped, in multiples of the stroke thickness.
        var decoupe = new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = 1, Stretch = Stretch.Fill,
            Stroke = ConstructeurDocument.Pinceau("#555555"), StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 }, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(decoupe, 1);
        grille.Children.Add(decoupe);

        var autor = new StackPanel();
        autor.Children.Add(Entete("AUTORISATION DE PRELEVEMENT\nSUR COMPTE CCP*", logo));
        AjouterChamps(autor, champs);
        autor.Children.Add(TexteAutorisation(p.Lire("ccp_texte_autorisation") ?? "", magasin));
        autor.Children.Add(new Border
        {
            BorderBrush = ConstructeurDocument.Pinceau("#6B8FC7"), BorderThickness = new Thickness(1.5, 0, 0, 0),
            Padding = new Thickness(3 * Mm, 0, 0, 0), Margin = new Thickness(0, 3 * Mm, 0, 0), Height = 18 * Mm,
            Child = Petit("Cachet de l'APC", 10.5),
        });
        autor.Children.Add(Petit("*A remplir par le titulaire du Compte CCP", 9, new Thickness(0, 3 * Mm, 0, 0)));
        Grid.SetColumn(autor, 2);
        grille.Children.Add(autor);
        racine.Children.Add(grille);
        // LeftToRight is forced on the page so that the boxes and digits keep their order even
        // when an enclosing element is laid out right-to-left.
        var page = new Border { Width = 297 * Mm, Background = Brushes.White, Child = racine,
            FlowDirection = FlowDirection.LeftToRight };
        // The font and the black foreground are set as inherited values on the page, so every
        // TextBlock that does not set its own picks them up, while the boxes in Cases keep their
        // explicit blue or red.
        TextElement.SetFontFamily(page, new FontFamily("Segoe UI"));
        TextElement.SetForeground(page, Noir);
        return page;
    }

    /// <summary>
    /// Keeps only the ASCII digits 0 to 9, so a key entered as " 4-2" becomes "42"; null gives an
    /// empty string.
    /// </summary>
    static string Chiffres(string? t) => new string((t ?? "").Where(char.IsAsciiDigit).ToArray());

    static TextBlock Petit(string t, double taille = 9.5, Thickness? marge = null) =>
        new() { Text = t, FontSize = taille, TextWrapping = TextWrapping.Wrap, Margin = marge ?? new Thickness(0) };

    /// <summary>
    /// Lays out a 24 mm logo column, an 82 mm boxed bold title and an empty remaining column, with
    /// the subtitle line centred under them. The logo is skipped when no image is available.
    /// </summary>
    static UIElement Entete(string titre, ImageSource? logo)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, Mm) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24 * Mm) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82 * Mm) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        if (logo is not null) g.Children.Add(new Image { Source = logo, Height = 17 * Mm, HorizontalAlignment = HorizontalAlignment.Left });
        var cadre = new Border { BorderBrush = Noir, BorderThickness = new Thickness(1.5),
                                 Padding = new Thickness(3 * Mm, 2.5 * Mm, 3 * Mm, 2.5 * Mm), VerticalAlignment = VerticalAlignment.Center,
                                 Child = new TextBlock { Text = titre, FontWeight = FontWeights.Bold, FontSize = 12, TextAlignment = TextAlignment.Center } };
        Grid.SetColumn(cadre, 1); g.Children.Add(cadre);
        var ensemble = new StackPanel();
        ensemble.Children.Add(g);
        ensemble.Children.Add(new TextBlock { Text = "INFORMATIONS DU TITULAIRE DE COMPTE CCP", FontSize = 8.7,
                                              HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3 * Mm) });
        return ensemble;
    }

    /// <summary>
    /// Appends the nine labelled rows in a fixed order to the given half. Each value is cut or
    /// padded to the number of boxes its row allows.
    /// </summary>
    static void AjouterChamps(Panel volet, Champs c)
    {
        // A null date yields three empty strings, so the day, month and year boxes stay blank
        // instead of the row being dropped.
        static string[] Date(DateTime? d) =>
            d is { } x ? new[] { x.ToString("dd"), x.ToString("MM"), x.ToString("yyyy") } : new[] { "", "", "" };

        var v = c.Valeurs;
        // Both account rows get the same box count, at least 9 and otherwise the longer of the two
        // formatted numbers, so their boxes and their "CLE" parts line up vertically.
        var cols = Math.Max(9, Math.Max(c.CcpClient.Length, c.Creancier.Length));
        // Au-delà de 20 cases, le nom/prénom reçoit des cases plus étroites
        // (100 / nombre de cases, en mm, au plus 26 cases) afin de tenir
        // sur une seule ligne ; en dessous, la largeur standard s'applique.
        var largeurNom = c.Nom.Length > 20
            ? 100d / Math.Min(26, Math.Max(12, c.Nom.Length))
            : (double?)null;
        // The amount is rounded to two decimals, then splits into whole units and a two-digit
        // fraction. For example, 1234.567 gives 1234 and "57", 12.996 gives 13 and "00". Zero or
        // less leaves both groups blank.
        var arrondi = Math.Round(v.Montant, 2);
        var montant = (long)Math.Floor(arrondi);
        var centimes = ((arrondi - montant) * 100).ToString("00");
        var dd = Date(v.Debut);
        var ff = Date(v.Fin);
        // The name row has between 12 and 26 boxes, so a 30-character name keeps only its first 26
        // characters, while a 5-character name still shows 12 boxes.
        volet.Children.Add(Champ("NOM ET PRENOM", Cases(c.Nom, Math.Min(26, Math.Max(12, c.Nom.Length)), Bleu, false, largeurNom)));
        volet.Children.Add(Champ("NUMERO IDENTIFIANT NATIONAL", Cases(c.Nin, 18, Bleu)));
        volet.Children.Add(Champ("N° COMPTE CCP A DEBITER",
            Cases(c.CcpClient, cols, Bleu, true), Sep("CLE"), Cases(c.CleClient, 2, Bleu)));
        volet.Children.Add(Champ("N° COMPTE CCP A CREDITER",
            Cases(c.Creancier, cols, Rouge, true), Sep("CLE"), Cases(c.CleCreancier, 2, Rouge)));
        volet.Children.Add(Champ("JOUR DE PRELEVEMENT DANS LE MOIS",
            Cases(v.Jour, 2, Bleu), Sep("DE CHAQUE MOIS")));
        volet.Children.Add(Champ("DATE DEBUT PRELEVEMENT",
            Cases(dd[0], 2, Bleu), Sep("/"), Cases(dd[1], 2, Bleu), Sep("/"), Cases(dd[2], 4, Bleu)));
        volet.Children.Add(Champ("DATE FIN PRELEVEMENT",
            Cases(ff[0], 2, Bleu), Sep("/"), Cases(ff[1], 2, Bleu), Sep("/"), Cases(ff[2], 4, Bleu)));
        volet.Children.Add(Champ("MONTANT A PRELEVER",
            Cases(montant > 0 ? $"{montant}" : "", Math.Max(7, $"{montant}".Length), Bleu, true),
            Sep(","), Cases(montant > 0 ? centimes : "", 2, Bleu), Sep("DA")));
        volet.Children.Add(Champ("NOMBRE ECHEANCES",
            Cases(v.NbEcheances > 0 ? $"{v.NbEcheances:00}" : "", 2, Bleu), Sep("FOIS")));
    }

    /// <summary>
    /// The fixed 29 mm right-aligned label puts the first box of every row at the same horizontal
    /// position; the parts follow in the order given.
    /// </summary>
    static UIElement Champ(string libelle, params UIElement[] parties)
    {
        var rangee = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2.6 * Mm) };
        rangee.Children.Add(new TextBlock
        {
            Text = libelle, Width = 29 * Mm, FontSize = 8.3, FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 2 * Mm, 0),
            VerticalAlignment = VerticalAlignment.Center, LineHeight = 10, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        });
        foreach (var p in parties) rangee.Children.Add(p);
        return rangee;
    }

    static UIElement Sep(string t) => new TextBlock
    {
        Text = t, FontSize = 10, Margin = new Thickness(1.5 * Mm, 0, 1.5 * Mm, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Rangée de <paramref name="n"/> cases de saisie, une par
    /// caractère (alignées à droite si <paramref name="droite"/>). Les cases
    /// font 4,6 mm de large, ou <paramref name="largeurMm"/> si fourni ;
    /// dans ce cas la police suit la largeur des cases.</summary>
    static UIElement Cases(string valeur, int n, Brush couleur, bool droite = false, double? largeurMm = null)
    {
        // Cutting keeps the leading characters. With right alignment, left padding pushes the text
        // to the last boxes: "123" in 7 boxes becomes "    123".
        var t = valeur.Length > n ? valeur[..n] : valeur;
        if (droite) t = t.PadLeft(n);
        // Boxes default to 4.6 mm wide. With a custom width, the font follows at 2.8 points per
        // millimetre with a floor of 9, so a 4 mm box gets 11.2 and a 3 mm box gets 9.
        var largeurPx = (largeurMm ?? 4.6) * Mm;
        var taillePolice = largeurMm is { } l ? Math.Max(9, l * 2.8) : 13;
        var rangee = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < n; i++)
        {
            // Only the first box draws a left edge; each later box relies on its neighbour's right
            // edge, so adjacent boxes share a single 1 px line.
            rangee.Children.Add(new Border
            {
                Width = largeurPx, Height = 6.6 * Mm, BorderBrush = Noir,
                BorderThickness = new Thickness(i == 0 ? 1 : 0, 1, 1, 1),
                Child = new TextBlock
                {
                    Text = i < t.Length ? $"{t[i]}".Trim() : "", FontSize = taillePolice,
                    FontWeight = FontWeights.Bold, Foreground = couleur,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            });
        }
        return rangee;
    }

    /// <summary>
    /// Turns a plain-text template into inline runs. "{RAISON}" becomes the shop name in red, a
    /// line feed becomes a line break, and text wrapped in double asterisks becomes bold
    /// underlined. Carriage returns are removed first, so Windows line endings give one break each.
    /// </summary>
    static TextBlock TexteAutorisation(string modele, string raison)
    {
        var t = new TextBlock { FontSize = 8.8, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Justify, Margin = new Thickness(0, Mm, 0, 0), LineHeight = 12 };
        // Because the pattern is a capturing group, Regex.Split keeps the markers as separate
        // pieces. The lazy match lets "**a** et **b**" produce two formatted pieces instead of one
        // spanning both.
        foreach (var morceau in System.Text.RegularExpressions.Regex.Split(modele.Replace("\r", ""), @"(\{RAISON\}|\*\*.+?\*\*|\n)"))
        {
            // Adjacent markers, or a marker at either end, produce empty pieces between them, and
            // these are skipped.
            if (morceau.Length == 0) continue;
            if (morceau == "{RAISON}") t.Inlines.Add(new Run(raison) { Foreground = Rouge });
            else if (morceau == "\n") t.Inlines.Add(new LineBreak());
            else if (morceau.StartsWith("**") && morceau.EndsWith("**") && morceau.Length > 4)
                t.Inlines.Add(new Underline(new Bold(new Run(morceau[2..^2])))); // souligné + gras
            else t.Inlines.Add(new Run(morceau));
        }
        return t;
    }

    /// <summary>
    /// Holds the values printed in both halves, filled once in Creer; Valeurs is always assigned
    /// there before AjouterChamps reads it.
    /// </summary>
    sealed class Champs
    {
        public string Nom = "", Nin = "", CcpClient = "", CleClient = "", Creancier = "", CleCreancier = "";
        public Metier.ValeursCcp Valeurs = null!;
    }
}
