using System.Globalization;
using System.Linq;

namespace GestionMagazine.App.Outils;

/// <summary>
/// Lecture et affichage des montants dans une culture invariante.
/// </summary>
public static class Nombres
{
    /// <summary>
    /// Fixed separators (dot for decimals, comma for thousands), whatever the Windows regional
    /// settings.
    /// </summary>
    public static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>Sépare les milliers, les décimales restent sur deux chiffres.</summary>
    public static string Montant(decimal d) => d.ToString("#,##0.00", Culture);

    public static bool LireMontant(string? texte, out decimal valeur)
    {
        // Normal and non-breaking spaces are removed: "1 234,50" becomes "1234,50".
        string s = (texte ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
        if (s.Length == 0)
        {
            // An empty entry counts as a valid zero, not an error.
            valeur = 0;
            return true;
        }

        // « 1,5 » est saisi comme en français : la virgule seule est la décimale, pas un séparateur de milliers
        if (s.Contains(',') && !s.Contains('.') && s.Count(ch => ch == ',') == 1)
            s = s.Replace(',', '.');
        else
            s = s.Replace(",", "");

        // "1,234.50" loses its comma and gives 1234.50; "1,5" gives 1.5; "1,2,3" gives 123.
        return decimal.TryParse(s, NumberStyles.Number, Culture, out valeur);
    }

    /// <summary>
    /// Only leading and trailing spaces are tolerated, with no thousands separator.
    /// </summary>
    public static bool LireEntier(string? texte, out int valeur)
        => int.TryParse((texte ?? "").Trim(), NumberStyles.Integer, Culture, out valeur);
}
