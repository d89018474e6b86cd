/*
 * Spells a whole number in Arabic words by peeling off billion, million and thousand groups, then
 * the remainder under a thousand, and joining the parts with "و". Nombre handles zero, sign and
 * grouping, and MoinsDeMille spells each 1–999 chunk from the digit tables.
 */
namespace GestionMagazine.Metier;

/// <summary>
/// Nombre en lettres ARABES pour le CCP.
/// </summary>
public static class NombreEnArabe
{
    private static readonly string[] Unites = ["", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة"];
    private static readonly string[] Dizaines = ["", "عشرة", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"];
    private static readonly string[] Centaines = ["", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة"];

    /// <summary>Nombre entier positif en lettres arabes.</summary>
    public static string Nombre(long n)
    {
        if (n == 0) return "صفر";
        if (n < 0) return "سالب " + Nombre(-n);
        (long valeur, string s1, string s2, string p)[] groupes =
            [(1_000_000_000, "مليار", "ملياران", "مليارات"),
             (1_000_000, "مليون", "مليونان", "ملايين"),
             (1000, "ألف", "ألفان", "آلاف")];
        var parties = new List<string>();
        foreach (var (valeur, s1, s2, p) in groupes)
        {
            if (n >= valeur)
            {
                long q = n / valeur;
                n %= valeur;
                // A count of 1 uses the group's first form and 2 its second; 3 to 10 get a spelled
                // count before the third form; above 10, the count is spelled recursively before
                // the first form. For example, 5000 gives MoinsDeMille(5) plus the third thousand
                // word.
                parties.Add(q == 1 ? s1 : q == 2 ? s2 : q <= 10 ? MoinsDeMille((int)q) + " " + p : Nombre(q) + " " + s1);
            }
        }
        if (n > 0) parties.Add(MoinsDeMille((int)n));
        return string.Join(" و", parties);
    }

    private static string MoinsDeMille(int n)
    {
        var parties = new List<string>();
        if (n >= 100) parties.Add(Centaines[n / 100]);
        int r = n % 100;
        if (r > 0)
        {
            parties.Add(r switch
            {
                <= 10 => Unites[r],
                11 => "أحد عشر",
                12 => "اثنا عشر",
                < 20 => Unites[r - 10] + " عشر",
                _ => r % 10 == 0 ? Dizaines[r / 10] : Unites[r % 10] + " و" + Dizaines[r / 10],
            });
        }
        return string.Join(" و", parties);
    }
}
