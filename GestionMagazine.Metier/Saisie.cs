/*
 * Normalizes form input and gathers per-field validation errors. Resultat counts as a success only
 * while its error list is empty. Texte and Chiffres return null when nothing remains after
 * cleaning.
 */
using System.Text.RegularExpressions;

namespace GestionMagazine.Metier;

// Une erreur de champ.
public record ErreurChamp(string Champ, string Cle, params object[] Arguments);

// Base commune des validations : soit succès (Id), soit erreurs par champ.
public class Resultat
{
    public int Id { get; set; }
    /// <summary>
    /// Any Ajouter call makes the result a failure, even when Id is set.
    /// </summary>
    public bool Ok => Erreurs.Count == 0;
    public List<ErreurChamp> Erreurs { get; } = new();

    public Resultat Ajouter(string champ, string cle, params object[] args)
    {
        Erreurs.Add(new ErreurChamp(champ, cle, args));
        return this;
    }

    public static Resultat Echec(string champ, string cle, params object[] args) =>
        new Resultat().Ajouter(champ, cle, args);
}

// Normalisation des champs envoyés par les formulaires.
public static partial class Saisie
{
    public static string? Texte(string? s)
    {
        string t = MultiEspaces().Replace((s ?? "").Trim(), " ");
        return t.Length > 0 ? t : null;
    }

    public static string? Chiffres(string? s)
    {
        // Example: "06 12-34.56" becomes "06123456"; Trim then removes only other whitespace, such
        // as tabs.
        string t = (s ?? "").Replace(" ", "").Replace("-", "").Replace(".", "").Trim();
        return t.Length > 0 ? t : null;
    }

    /// <summary>
    /// An empty string returns true.
    /// </summary>
    public static bool EstChiffres(string s) => s.All(char.IsAsciiDigit);

    public static bool EmailValide(string email) => EmailRegex().IsMatch(email);

    [GeneratedRegex(@"\s+")] private static partial Regex MultiEspaces();
    /// <summary>
    /// Needs exactly one @, followed by a dot with text on both sides.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")] private static partial Regex EmailRegex();
}
