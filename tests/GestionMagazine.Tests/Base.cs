/*
 * Gives each test its own SQLite database file in a fresh temporary folder, built with
 * FabriqueContexte.MettreAJourBase, and a Ctx factory that opens a new context on that file for
 * every call.
 */
using GestionMagazine.Donnees;

namespace GestionMagazine.Tests;

/// <summary>Une base SQLite neuve par test, créée comme au démarrage de l'application.</summary>
public abstract class Base : IDisposable
{
    protected readonly string Dossier = Path.Combine(Path.GetTempPath(), "gm-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly string Chemin;
    protected readonly Func<GestionDbContext> Ctx;

    protected Base()
    {
        Directory.CreateDirectory(Dossier);
        Chemin = Path.Combine(Dossier, "gestion.db");
        FabriqueContexte.MettreAJourBase(Chemin);
        Ctx = () => FabriqueContexte.Creer(Chemin);
    }

    public void Dispose()
    {
        // Pooled connections are cleared first so that the database file is no longer held open
        // when the folder is deleted; a failed delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }
}
