namespace GestionMagazine.Metier;

/// <summary>
/// Conversion d'un montant en toutes lettres (français) — domaine pur, sans I/O.
/// Format des reçus papier : « mille neuf cent quatre-vingt-trois dinars
/// algériens et quatre-vingt-dix centimes ».
/// </summary>
public static class MontantEnLettres
{
    /// <summary>Montant en toutes lettres, devise algérienne (dinar + centimes).</summary>
    public static string Francais(decimal montant)
    {
        // Sign is dropped and the amount rounded to cents first, so the dinar part and centime
        // part come from the same rounded value; the text never reads negative.
        montant = Math.Round(Math.Abs(montant), 2);
        long entier = (long)Math.Floor(montant);
        // After rounding, the fractional part is an exact multiple of 0.01, so this yields 0–99;
        // for 1983.90, entier 1983 and centimes 90.
        int centimes = (int)((montant - entier) * 100);

        // Plural "s" only from 2 up, so 0 and 1 both give "dinar algérien".
        string resultat = $"{Nombre(entier)} dinar{(entier > 1 ? "s" : "")} algérien{(entier > 1 ? "s" : "")}";
        // A whole amount gets no centimes clause at all, rather than "et zéro centime".
        if (centimes > 0)
        {
            resultat += $" et {Nombre(centimes)} centime{(centimes > 1 ? "s" : "")}";
        }
        return resultat;
    }

    /// <summary>Nombre entier positif en lettres (règles d'accord du français).</summary>
    public static string Nombre(long n)
    {
        if (n < 0) return "moins " + Nombre(-n);
        // Below a thousand the whole number is one final group, so "deux cents" and
        // "quatre-vingts" keep their "s".
        if (n < 1000) return Centaines((int)n, final: true);

        // Groupes de milliers : milliards, millions, milliers, puis reste.
        List<string> parties = [];
        // Milliards and millions are nouns and take "s" when the count exceeds one, unlike "mille"
        // below, which never does.
        foreach ((long valeur, string mot) in new[] { (1_000_000_000L, "milliard"), (1_000_000L, "million") })
        {
            if (n >= valeur)
            {
                long q = n / valeur;
                parties.Add(Nombre(q) + " " + mot + (q > 1 ? "s" : ""));
                n %= valeur;
            }
        }
        if (n >= 1000)
        {
            int q = (int)(n / 1000);
            // One thousand is "mille", not "un mille"; the count before it is not final, so 200000
            // gives "deux cent mille".
            parties.Add(q == 1 ? "mille" : Centaines(q, final: false) + " mille");
            n %= 1000;
        }
        if (n > 0)
        {
            // The trailing group is skipped when zero, so 2000 ends on "mille" without "zéro".
            parties.Add(Centaines((int)n, final: true));
        }
        return string.Join(" ", parties);
    }

    private static readonly string[] Unites =
    [
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
        "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf",
    ];

    private static readonly string[] Dizaines =
    [
        "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt",
    ];

    private static string Centaines(int n, bool final)
    {
        // final: « cents » et « quatre-vingts » ne prennent leur « s » pluriel
        // que lorsqu'ils terminent le nombre (pas devant « mille »).
        if (n == 0) return "zéro";
        int c = n / 100;
        int r = n % 100;
        string tete = c switch
        {
            0 => "",
            1 => "cent",
            _ => Unites[c] + " cent" + (r == 0 && final ? "s" : ""),
        };
        // Round hundreds stop here, so 300 is "trois cents" with no trailing tens word.
        if (r == 0) return tete;
        return (tete.Length > 0 ? tete + " " : "") + Dizaine(r, final);
    }

    private static string Dizaine(int n, bool final)
    {
        if (n < 20) return Unites[n];
        int d = n / 10, u = n % 10;
        // Seventies and nineties reuse the 60 and 80 words plus ten to nineteen: 77 is
        // "soixante-dix-sept", 91 is "quatre-vingt-onze".
        if (d is 7 or 9)
        {
            // soixante-dix / quatre-vingt-dix : soixante ou quatre-vingt suivi
            // de dix à dix-neuf ; « et » seulement dans soixante et onze.
            int decalage = d == 7 ? 60 : 80;
            int reste = n - decalage;
            return Dizaines[d] + (d == 7 && reste == 11 ? " et " : "-") + Unites[reste];
        }
        if (u == 0) return Dizaines[d] + (d == 8 && final ? "s" : "");
        // "et un" applies to 21 through 61 only; 81 falls through to "quatre-vingt-un".
        if (u == 1 && d < 8) return Dizaines[d] + " et un";
        return Dizaines[d] + "-" + Unites[u];
    }
}
