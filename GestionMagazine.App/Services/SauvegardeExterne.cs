using System.IO;

namespace GestionMagazine.App.Services;

/// <summary>
/// Copie de sauvegarde vers un dossier externe (clé USB en général).
/// </summary>
/// <remarks>
/// Quand le dossier est absent, l’échec est seulement noté : la prochaine tentative recommencera.
/// L’état de la dernière tentative est gardé en paramètre.
/// </remarks>
public static class SauvegardeExterne
{
    /// <summary>Un dossier vide désactive la copie.</summary>
    public const string CleDossier = "sauvegarde_dossier_copie";
    /// <summary>
    /// Stored value: "ok|date|file" or "erreur|date|reason", split back by DernierEtat.
    /// </summary>
    public const string CleEtat = "sauvegarde_copie_etat";

    public static string? Dossier
    {
        get
        {
            string? v = Contexte.Parametres.Lire(CleDossier);
            // An empty string counts as disabled, the same as an absent key.
            return v is { Length: > 0 } ? v : null;
        }
    }

    /// <summary>Sauvegarde automatique, puis copie vers le dossier externe.</summary>
    public static void Automatique()
    {
        string? fichier = Contexte.Sauvegarde.SauvegardeAutomatique();
        // Null means no automatic backup was produced, so there is nothing to copy.
        if (fichier is not null)
            Copier(fichier);
    }

    /// <returns>Le message d’échec, null si la copie est faite ou si la fonction est désactivée.</returns>
    public static string? Copier(string fichier)
    {
        string? dossier = Dossier;
        if (dossier is null) return null;

        try
        {
            string dest = Contexte.Sauvegarde.CopierVersDossier(fichier, dossier);
            Contexte.Parametres.Ecrire(CleEtat, $"ok|{DateTime.Now:yyyy-MM-dd HH:mm}|{Path.GetFileName(dest)}");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // « absent » : sentinelle remplacée au rendu en langue courante — un code de résultat, pas du texte
            string raison = ex is DirectoryNotFoundException ? "absent" : ex.Message.Replace("|", " ");
            // Pipes are removed from the message above so the three fields split back correctly.
            Contexte.Parametres.Ecrire(CleEtat, $"erreur|{DateTime.Now:yyyy-MM-dd HH:mm}|{raison}");
            // For a missing folder the caller receives the sentinel "absent", not translated text.
            return raison;
        }
    }

    /// <summary>Dernière tentative : réussie ou non, date, détail d’échec. Null si jamais tentée.</summary>
    public static (bool Ok, string Date, string Detail)? DernierEtat()
    {
        // At most 3 parts, so a detail that still contains a pipe remains whole in the third
        // field.
        string[]? p = Contexte.Parametres.Lire(CleEtat)?.Split('|', 3);
        return p is { Length: 3 } ? (p[0] == "ok", p[1], p[2]) : null;
    }
}
