using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Documents;

/// <summary>Une ligne d'un tableau. <c>Couleurs</c> indexé par colonne.</summary>
public record LigneGrille(string[] Cellules, bool Total = false, IReadOnlyDictionary<int, Brush>? Couleurs = null);

/// <summary>Une colonne d'un tableau.</summary>
public record ColonneGrille(string Entete, double Largeur = 0, TextAlignment Alignement = TextAlignment.Left);

/// <summary>
/// Assemble une feuille imprimable : polices Segoe, fond blanc, couleurs fixes.
/// Le RTL est posé une fois à la racine et hérite partout.
/// </summary>
public sealed class ConstructeurDocument
{
    /// <summary>
    /// Each brush is frozen by `Pinceau`, so every page reuses the same read-only instances.
    /// </summary>
    public static readonly Brush Encre = Pinceau("#222222");
    public static readonly Brush Bleu = Pinceau("#1E2A3A");
    public static readonly Brush GrisTexte = Pinceau("#555555");
    public static readonly Brush Rouge = Pinceau("#B02A37");
    public static readonly Brush Vert = Pinceau("#1E7B34");
    private static readonly Brush Trait = Pinceau("#999999");
    private static readonly Brush FondEntete = Pinceau("#E9EDF2");
    private static readonly Brush FondTotal = Pinceau("#F3F5F8");

    public string Code { get; }
    /// <summary>
    /// The constructor keeps only "ar" as a code, so `Rtl` is true only for Arabic.
    /// </summary>
    public bool Rtl => Code == "ar";
    public double Taille { get; }
    public StackPanel Corps { get; }
    public Border Page { get; }
    public Thickness PaddingCellule { get; set; } = new(7, 4, 7, 4);

    public ConstructeurDocument(string code, double largeur = 794, double marge = 44)
    {
        // Any other code, null included, becomes "fr". For example "en" gives a left-to-right
        // French page.
        Code = code == "ar" ? "ar" : "fr";
        // Every other size is an offset from `Taille`. `Titre` uses +6 and `Section` uses +1.
        // Addresses, ids and the date use −2, so the French header lines are 10.5.
        Taille = Rtl ? 14 : 12.5;
        Corps = new StackPanel { Margin = new Thickness(marge, 36, marge, 36) };
        // The flow direction is set once here and inherited by every child. Grids are mirrored in
        // Arabic.
        Page = new Border { Width = largeur, Background = Brushes.White, Child = Corps,
            FlowDirection = Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        // These attached properties are inherited by every `TextBlock` on the page. `Texte`
        // overrides size and colour only when a value is passed.
        TextElement.SetFontFamily(Page, new FontFamily("Segoe UI"));
        TextElement.SetFontSize(Page, Taille);
        TextElement.SetForeground(Page, Encre);
    }

    public static Brush Pinceau(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Une phrase du document.</summary>
    public string T(string cle) => Langue.Instance.Texte(Code, "Doc." + cle);
    /// <summary>
    /// `F` formats the `Doc.` phrase with the given arguments. `Ui` reads a key as given, without
    /// the `Doc.` prefix.
    /// </summary>
    public string F(string cle, params object[] args) => Langue.Instance.FormatEn(Code, "Doc." + cle, args);
    public string Ui(string cle) => Langue.Instance.Texte(Code, cle);

    // ---------- helpers ----------

    /// <summary>Sépare un terme latin (article, n° de compte…) du texte arabe : la balise <c>\u202A</c>
    /// pose l'isolation dans <see cref="Texte"/>, qui garde l'arabe à sa place.</summary>
    public static string Ltr(string t) => string.IsNullOrEmpty(t) ? "" : "\u202A" + t + "\u202C";

    /// <summary>Le nom de l'article reste lisible dans un flux RTL :
    /// le texte sans caractère arabe y est isolé, l'arabe passe tel quel.</summary>
    public string Auto(string t) => Rtl && !string.IsNullOrEmpty(t) && !t.Any(ch => ch >= 0x0600 && ch <= 0x06FF)
        ? Ltr(t) : t ?? "";

    /// <summary>Sépare un montant (virgule décimale, chiffres latins) du texte arabe pour qu'il sorte dans le bon sens.</summary>
    public string Da(decimal montant) => Ltr(Nombres.Montant(montant)) + " " + T("da");

    /// <summary>Montant en lettres, sans le terme monétaire : chaque document ajoute le sien
    /// (« dinars », « dinars algériens », « ج.ج »).</summary>
    public string EnLettres(decimal montant)
    {
        // The sign is dropped and the amount is rounded to cents. For example −1234.567 gives d =
        // 1234 and c = 57.
        montant = Math.Round(Math.Abs(montant), 2);
        var d = (long)Math.Floor(montant);
        var c = (int)Math.Round((montant - d) * 100);
        // Arabic words come from `NombreEnArabe`, every other language from `MontantEnLettres`.
        // Only the integer part is spelled out.
        var nb = Rtl ? NombreEnArabe.Nombre(d) : MontantEnLettres.Nombre(d);
        // With zero centimes the shorter phrase is used, so 1234.00 reads as the words alone.
        return c > 0 ? F("enLettresCentimes", nb, c) : F("enLettres", nb);
    }

    public TextBlock Texte(string texte, double? taille = null, bool gras = false, Brush? couleur = null,
                           TextAlignment alignement = TextAlignment.Left, Thickness? marge = null)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = alignement,
            FontWeight = gras ? FontWeights.Bold : FontWeights.Normal,
            Margin = marge ?? new Thickness(0),
        };
        // Les segments entre \u202A…\u202C (numéros, montants) gardent leur sens de lecture
        // dans un flux RTL.
        var parties = texte.Split('\u202A');
        tb.Inlines.Add(new Run(parties[0]));
        foreach (var p in parties.Skip(1))
        {
            // If the closing marker is missing, the whole rest of the segment is isolated.
            var fin = p.IndexOf('\u202C');
            var isole = fin < 0 ? p : p[..fin];
            // The isolated part is an inner `TextBlock` forced left to right. Digits and Latin
            // terms then keep their order inside an Arabic line.
            tb.Inlines.Add(new InlineUIContainer(new TextBlock { Text = isole, FlowDirection = FlowDirection.LeftToRight })
                { BaselineAlignment = BaselineAlignment.Baseline });
            // Text after the closing marker is added as a run only when it is not empty.
            if (fin >= 0 && fin + 1 < p.Length) tb.Inlines.Add(new Run(p[(fin + 1)..]));
        }
        // With no size given, the `TextBlock` keeps the size inherited from `Page`.
        if (taille != null) tb.FontSize = taille.Value;
        if (couleur != null) tb.Foreground = couleur;
        return tb;
    }

    /// <summary>
    /// Elements are stacked in call order, so the call order is the vertical order on the page. The
    /// element is returned so the caller can keep adjusting it.
    /// </summary>
    public T Ajouter<T>(T element) where T : UIElement
    {
        Corps.Children.Add(element);
        return element;
    }

    /// <summary>
    /// Each paragraph leaves 7 units below it.
    /// </summary>
    public void Paragraphe(string texte, bool gras = false, Brush? couleur = null, TextAlignment alignement = TextAlignment.Left)
        => Ajouter(Texte(texte, gras: gras, couleur: couleur, alignement: alignement, marge: new Thickness(0, 0, 0, 7)));

    /// <summary>
    /// A centred bold blue title: 18.5 in French, 20 in Arabic.
    /// </summary>
    public void Titre(string texte)
        => Ajouter(Texte(texte, Taille + 6, true, Bleu, TextAlignment.Center, new Thickness(0, 8, 0, 3)));

    public void SousTitre(string texte)
        => Ajouter(Texte(texte, null, false, GrisTexte, TextAlignment.Center, new Thickness(0, 0, 0, 14)));

    public void Section(string texte)
    {
        // A section heading is underlined by a one-unit bottom border only.
        var bord = new Border
        {
            BorderBrush = Pinceau("#CCCCCC"), BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 14, 0, 7), Padding = new Thickness(0, 0, 0, 3),
            Child = Texte(texte, Taille + 1, true, Bleu),
        };
        Ajouter(bord);
    }

    /// <summary>Cadre léger autour d'un bloc (identité magasin, encarts).</summary>
    public static Border Cadre(UIElement contenu, Thickness? marge = null) => new()
    {
        BorderBrush = Trait, BorderThickness = new Thickness(1),
        Margin = marge ?? new Thickness(0), Padding = new Thickness(10, 8, 10, 8), Child = contenu,
    };

    /// <summary>En-tête commercial : logo s'il est chargé, nom, adresse,
    /// téléphone, RC, NIF, et la date du jour.</summary>
    public void Entete()
    {
        // The shop settings are read each time the header is built.
        var p = Contexte.Parametres;
        var grille = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        // Column 0 holds the logo, column 1 takes the remaining width for the shop identity, and
        // column 2 holds the date. In Arabic the grid is mirrored, so the logo goes to the right.
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grille.ColumnDefinitions.Add(new ColumnDefinition());
        grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A missing or unreadable logo gives null. The logo is then skipped and its auto-width
        // column takes no space.
        var logo = Image(p.Lire("magasin_logo"));
        if (logo != null)
            grille.Children.Add(new Image { Source = logo, MaxHeight = 76, MaxWidth = 92,
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });

        var raison = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nom = p.Lire("magasin_nom");
        // An empty shop name falls back to the application name.
        raison.Children.Add(Texte(!string.IsNullOrEmpty(nom) ? nom : Langue.Instance.Texte(Code, "App.Nom"),
            Taille + 5, true, Bleu));
        var adresse = p.Lire("magasin_adresse");
        // In Arabic, an address without Arabic letters is isolated so it reads left to right.
        if (!string.IsNullOrEmpty(adresse))
            raison.Children.Add(Texte(Auto(adresse), Taille - 2, false, GrisTexte));
        // Each phone, RC and NIF value is wrapped by `Ltr` and added only when set. They share one
        // line separated by middle dots.
        var ids = new List<string>();
        var tel = p.Lire("magasin_telephone");
        if (!string.IsNullOrEmpty(tel)) ids.Add(F("telLigne", Ltr(tel)));
        var rc = p.Lire("magasin_rc");
        if (!string.IsNullOrEmpty(rc)) ids.Add(F("rcLigne", Ltr(rc)));
        var nif = p.Lire("magasin_nif");
        if (!string.IsNullOrEmpty(nif)) ids.Add(F("nifLigne", Ltr(nif)));
        if (ids.Count > 0)
            raison.Children.Add(Texte(string.Join("   ·   ", ids), Taille - 2, false, GrisTexte));
        Grid.SetColumn(raison, 1);
        grille.Children.Add(raison);

        // The date is the day the document is built.
        var date = Texte(F("faitLe", DateTime.Today.ToString("dd/MM/yyyy")), Taille - 2, false, GrisTexte);
        date.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(date, 2);
        grille.Children.Add(date);

        // A 2-unit blue rule separates the header from the body.
        Ajouter(new Border
        {
            BorderBrush = Bleu, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 8), Margin = new Thickness(0, 0, 0, 10), Child = grille,
        });
    }

    /// <summary>Tableau : la largeur <c>0</c> donne une colonne proportionnelle, les autres sont fixes.</summary>
    public Grid Grille(IReadOnlyList<ColonneGrille> colonnes, IEnumerable<LigneGrille> lignes, bool avecEntete = true)
    {
        // A width of 0 gives a star column. With widths [0, 80, 0], the middle column is 80 and
        // the two others share the rest equally.
        var g = new Grid();
        foreach (var c in colonnes)
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c.Largeur > 0 ? new GridLength(c.Largeur)
                                      : new GridLength(1, GridUnitType.Star),
            });
        // `rang` counts the header too. Only the first row ever drawn is row 0 and gets the top
        // border.
        int rang = 0;
        if (avecEntete)
            AjouterRangee(g, rang++, colonnes, colonnes.Select(c => c.Entete).ToArray(),
                FondEntete, true, null);
        foreach (var l in lignes)
            AjouterRangee(g, rang++, colonnes, l.Cellules, l.Total ? FondTotal : null, l.Total, l.Couleurs);
        return g;
    }

    private void AjouterRangee(Grid g, int rang, IReadOnlyList<ColonneGrille> colonnes, string[] cellules,
                               Brush? fond, bool gras, IReadOnlyDictionary<int, Brush>? couleurs)
    {
        // Each row is sized to its tallest cell.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The loop follows the columns, not the cells. A missing cell is drawn empty and extra
        // cells are ignored.
        for (int col = 0; col < colonnes.Count; col++)
        {
            var cell = new Border
            {
                BorderBrush = Trait, Background = fond ?? Brushes.Transparent,
                Padding = PaddingCellule,
                // Bordure commune aux cellules : pas de double trait entre colonnes/lignes.
                BorderThickness = new Thickness(col == 0 ? 1 : 0, rang == 0 ? 1 : 0, 1, 1),
                Child = Texte(col < cellules.Length ? cellules[col] : "", gras: gras,
                    couleur: couleurs != null && couleurs.TryGetValue(col, out var b) ? b : null,
                    alignement: colonnes[col].Alignement),
            };
            Grid.SetRow(cell, rang);
            Grid.SetColumn(cell, col);
            g.Children.Add(cell);
        }
    }

    /// <summary>Bloc libellé / valeur en deux colonnes (identité, comptage).</summary>
    public Grid Valeurs(IEnumerable<(string libelle, string valeur, bool entete)> lignes, double largeurLibelle = 0.42)
    {
        // Labels sit on the left and values are right-aligned. Ordinary rows grey the label. Rows
        // marked `entete` are drawn like total rows: bold on a light background.
        var cols = new[] { new ColonneGrille(""), new ColonneGrille("", 0, TextAlignment.Right) };
        var g = Grille(cols, lignes.Select(l => new LigneGrille(
            new[] { l.libelle, l.valeur }, l.entete, l.entete ? null : new Dictionary<int, Brush> { [0] = GrisTexte })),
            avecEntete: false);
        // The star widths from `Grille` are replaced afterwards. The default 0.42 gives 0.42* and
        // 0.58*, so the label takes 42 % of the width. `largeurLibelle` must stay between 0 and 1.
        g.ColumnDefinitions[0].Width = new GridLength(largeurLibelle, GridUnitType.Star);
        g.ColumnDefinitions[1].Width = new GridLength(1 - largeurLibelle, GridUnitType.Star);
        return g;
    }

    /// <summary>Une ligne de signatures en bas de feuille.</summary>
    public void Signatures(string gauche, string droite, double hauteur = 100)
    {
        // The fixed height leaves blank room under both labels for handwritten signatures.
        var g = new Grid { Margin = new Thickness(0, 26, 0, 0), Height = hauteur };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var a = Texte(gauche, alignement: TextAlignment.Center);
        var b = Texte(droite, alignement: TextAlignment.Center);
        // The left label keeps the default column 0.
        Grid.SetColumn(b, 1);
        g.Children.Add(a);
        g.Children.Add(b);
        Ajouter(g);
    }

    /// <summary>Logo chargé : base64 PNG dans les paramètres. Absent : l'emblème intégré.</summary>
    public static string? LogoPoste(ParametresService p)
        => p.Existe("logo_poste") ? p.Lire("logo_poste") : LogoPosteParDefaut();

    /// <summary>
    /// Reads the embedded emblem and returns it as base64, so it goes through the same `Image` path
    /// as a loaded logo. It returns null when the resource is absent.
    /// </summary>
    public static string? LogoPosteParDefaut()
    {
        using var s = typeof(ConstructeurDocument).Assembly
            .GetManifestResourceStream("GestionMagazine.App.Ressources.logo_poste.png");
        if (s == null) return null;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return Convert.ToBase64String(m.ToArray());
    }

    public static BitmapImage? Image(string? base64)
    {
        // An empty or whitespace string means no image.
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            // With `OnLoad`, the whole stream is read during `EndInit`. The bitmap then no longer
            // depends on the `MemoryStream`.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            b.EndInit();
            // Freezing makes the bitmap read-only so it can be shared.
            b.Freeze();
            return b;
        }
        catch (Exception) { return null; }
    }
}
