namespace GestionMagazine.Metier;

/// <summary>
///     Rapport annuel des clients versants : autant de
///     lignes que de couples client/vente (client sans vente → ligne marquée
///     COMPTE), toutes sur les 12 mois de l'année civile. Le montant mensuel d'une
///     ligne est la <em>somme des versements du mois</em> — le rapport additionne
///     donc là où la fiche client prend le dernier. La feuille d'un client
///     apparaît dès son premier versement de l'année et reste affichée ensuite,
///     même à zéro.
/// </summary>
public record RapportVersementsAnnee(
    int Annee,
    List<LigneVersementsAnnee> Lignes,
    decimal[] TotalMois,
    Dictionary<string, decimal[]> TotalTypes)
{
    /// <summary>Total général = somme des totaux mensuels.</summary>
    public decimal Total => TotalMois.Sum();

    /// <summary>Nombre de clients distincts (un client peut compter plusieurs dossiers).</summary>
    public int NbClients => Lignes.Select(l => l.ClientId).Distinct().Count();

    /// <summary>Lignes retenues par le filtre texte (client/CCP/vente/dossier)
    ///     et la filtration CCP — la somme se rapporte à l'ensemble visible.</summary>
    public List<LigneVersementsAnnee> Filtrer(string texte, string ccp)
    {
        // Null text or CCP filters count as empty, so a blank filter keeps every line instead of
        // throwing.
        var t = (texte ?? "").Trim();
        // Only ASCII digits of the CCP filter are kept, so spaces or separators typed by the user
        // still match: "12 34-5" searches for "12345".
        var chiffres = new string((ccp ?? "").Where(char.IsAsciiDigit).ToArray());
        // Both filters must pass; the text filter matches client, CCP, sale and file together,
        // ignoring case in the current culture.
        return Lignes.Where(l =>
                (t == "" || $"{l.Client} {l.Ccp} {l.Vente} {l.Dossier}".Contains(t, StringComparison.CurrentCultureIgnoreCase)) &&
                (chiffres == "" || new string((l.Ccp ?? "").Where(char.IsAsciiDigit).ToArray()).Contains(chiffres)))
            .ToList();
    }

    /// <summary>Totaux mensuels d'un sous-ensemble de lignes (filtré).</summary>
    public static decimal[] TotauxMois(IEnumerable<LigneVersementsAnnee> lignes)
    {
        // Always twelve months, index 0 for January, matching the length of each line's Mois
        // array.
        var t = new decimal[12];
        foreach (var l in lignes)
        {
            // Months without payments add zero, so an empty set of lines yields twelve zeros.
            for (int m = 0; m < 12; m++) t[m] += l.Mois[m];
        }
        return t;
    }
}

/// <summary>Une ligne du rapport annuel.</summary>
public class LigneVersementsAnnee
{
    public int ClientId { get; init; }
    public string Client { get; init; } = "";
    public string? Ccp { get; init; }
    public string? Vente { get; init; }
    public string Statut { get; init; } = "";
    public string? Dossier { get; init; }
    /// <summary>Somme des versements de chaque mois (index 0-11) — toujours présents,
    ///     à zéro les mois sans versement.</summary>
    public decimal[] Mois { get; } = new decimal[12];
    /// <summary>Types de versement rencontrés chaque mois (index 0-11) — plusieurs
    ///     types possibles pour un même mois.</summary>
    public HashSet<string>[] Types { get; } = [.. Enumerable.Range(0, 12).Select(_ => new HashSet<string>())];
    /// <summary>Total de la ligne = somme de ses mois.</summary>
    public decimal Total => Mois.Sum();
}
