using Microsoft.Data.Sqlite;
using GestionMagazine.Donnees;
using System.IO;

namespace GestionMagazine.Metier;

public record InfoSauvegarde(string Chemin, DateTime Date, long Taille)
{
    public string Nom => Path.GetFileName(Chemin);
}

/// <summary>Sauvegardes de la base SQLite (dossier Sauvegardes).</summary>
public class SauvegardeService
{
    public const int NombreConserve = 30;
    private const string Prefixe = "gestion_";

    private readonly string? _cheminBase;
    private readonly string? _dossierSauvegardes;
    private readonly Func<DateTime> _maintenant;

    public SauvegardeService(string? cheminBase = null, string? dossierSauvegardes = null,
                             Func<DateTime>? horloge = null)
    {
        _cheminBase = cheminBase;
        _dossierSauvegardes = dossierSauvegardes;
        _maintenant = horloge ?? (() => DateTime.Now);
    }

    private string Base => _cheminBase ?? Emplacements.Base;
    private string Dossier => _dossierSauvegardes ?? Emplacements.Sauvegardes;

    /// <summary>Crée une copie à chaud (API de sauvegarde de SQLite) du fichier vers
    /// destination, ou gestion_AAAA-MM-JJ_HHmmss.db dans le dossier. Retourne le chemin.</summary>
    public string Sauvegarder(string? destination = null)
    {
        Directory.CreateDirectory(Dossier);
        // The timestamp format sorts chronologically as text, which Lister and Nettoyer rely on
        // when ordering by name.
        destination ??= Path.Combine(Dossier, $"{Prefixe}{_maintenant():yyyy-MM-dd_HHmmss}.db");
        // The copy is written beside its destination first, so the final name only ever holds a
        // complete, checked database.
        var temp = destination + ".tmp";
        try
        {
            using (var source = new SqliteConnection("Data Source=" + Base + ";Mode=ReadOnly"))
            using (var copie = new SqliteConnection("Data Source=" + temp))
            {
                source.Open();
                copie.Open();
                source.BackupDatabase(copie);
            }
            // Sous Windows, les connexions du pool gardent un verrou sur le fichier ;
            // sans vidage, la permutation atomique échoue (fichier en cours d'utilisation).
            SqliteConnection.ClearAllPools();
            if (!EstIntegre(temp))
                throw new InvalidOperationException("Erreur.SauvegardeInvalide");
            // Integrity is checked on the temporary file so that a corrupt copy never replaces an
            // existing backup of the same name; the move overwrites it only after the check
            // passes.
            File.Move(temp, destination, true);
        }
        finally
        {
            // Pools are cleared again so that the temporary file is not locked when it is deleted,
            // including when the copy or the check threw.
            SqliteConnection.ClearAllPools();
            if (File.Exists(temp)) File.Delete(temp);
        }
        return destination;
    }

    /// <summary>Vrai si le fichier est une base SQLite saine et cohérente (contrôle
    /// d'intégrité de SQLite, pas seulement les en-têtes).</summary>
    public static bool EstIntegre(string fichier)
    {
        // The application tables are checked first, so a sound SQLite file from another program is
        // still rejected.
        if (!EstBaseValide(fichier)) return false;
        try
        {
            using var conn = new SqliteConnection("Data Source=" + fichier + ";Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check";
            // quick_check returns the single row "ok" when no problem is found; any other text
            // counts as failure.
            return cmd.ExecuteScalar() as string == "ok";
        }
        catch (SqliteException)
        {
            return false;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
        }
    }

    /// <summary>Sauvegarde automatique du jour : gestion_AAAA-MM-JJ_auto.db, suivie du
    /// nettoyage des anciennes sauvegardes. Retourne null si la base n'existe pas.</summary>
    public string? SauvegardeAutomatique()
    {
        if (!File.Exists(Base)) return null;
        // The automatic name has no time, so a second run on the same day overwrites that day's
        // automatic backup instead of adding a file.
        var chemin = Sauvegarder(Path.Combine(Dossier, $"{Prefixe}{_maintenant():yyyy-MM-dd}_auto.db"));
        // Cleanup runs only after a successful backup; if Sauvegarder throws, no old backup is
        // deleted.
        Nettoyer();
        return chemin;
    }

    /// <summary>Recopie la sauvegarde vers un autre dossier (copie externe) :
    /// GestionMagazine_AAAA-MM-JJ.db, écrasement atomique, 30 plus récentes conservées.
    /// Retourne le chemin.</summary>
    public string CopierVersDossier(string fichierSauvegarde, string dossier)
    {
        if (!Directory.Exists(dossier))
            throw new DirectoryNotFoundException(dossier);
        var destination = Path.Combine(dossier, $"GestionMagazine_{_maintenant():yyyy-MM-dd}.db");
        var temp = destination + ".tmp";
        File.Copy(fichierSauvegarde, temp, true);
        File.Move(temp, destination, true);
        // Names carry only the date, so one copy per day is kept and a same-day copy replaces it;
        // 31 dated files leave 30.
        foreach (var ancien in Directory.GetFiles(dossier, "GestionMagazine_*.db")
                                        .OrderByDescending(f => Path.GetFileName(f))
                                        .Skip(NombreConserve))
            File.Delete(ancien);
        return destination;
    }

    /// <summary>Sauvegardes présentes, les plus récentes d'abord.</summary>
    public IReadOnlyList<InfoSauvegarde> Lister()
    {
        if (!Directory.Exists(Dossier)) return Array.Empty<InfoSauvegarde>();
        return Directory.GetFiles(Dossier, Prefixe + "*.db")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.Name)
            .Select(f => new InfoSauvegarde(f.FullName, f.LastWriteTime, f.Length))
            .ToList();
    }

    /// <summary>Garde les 30 sauvegardes les plus récentes, supprime les plus anciennes.</summary>
    public void Nettoyer()
    {
        foreach (var ancienne in Lister().Skip(NombreConserve))
            File.Delete(ancienne.Chemin);
    }

    /// <summary>Vrai si le fichier est bien une base SQLite de l'application
    /// (table utilisateurs + EF migrations history).</summary>
    public static bool EstBaseValide(string fichier)
    {
        if (!File.Exists(fichier)) return false;
        try
        {
            using var conn = new SqliteConnection("Data Source=" + fichier + ";Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('utilisateurs','__EFMigrationsHistory')";
            // Both tables must exist; a count of one means the file is not a database of this
            // application.
            return Convert.ToInt32(cmd.ExecuteScalar()) == 2;
        }
        catch (SqliteException)
        {
            return false;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
        }
    }

    /// <summary>Restauration : la base actuelle est sauvegardée à la date/heure
    /// courante, puis le fichier choisi remplace la base. Retourne le chemin de cette sauvegarde.
    /// Le redémarrage est à la charge de l'appelant.</summary>
    public string Restaurer(string fichier)
    {
        if (!EstBaseValide(fichier))
            throw new InvalidOperationException("Erreur.FichierSauvegardeInvalide");
        // The current database is backed up before being overwritten; when no database exists the
        // returned path is empty.
        var sauvegardeActuelle = File.Exists(Base) ? Sauvegarder() : "";
        using (var source = new SqliteConnection("Data Source=" + fichier + ";Mode=ReadOnly"))
        using (var cible = new SqliteConnection("Data Source=" + Base))
        {
            source.Open();
            cible.Open();
            // The backup API writes into the live database through SQLite rather than replacing
            // the file on disk.
            source.BackupDatabase(cible);
        }
        SqliteConnection.ClearAllPools();
        return sauvegardeActuelle;
    }
}
