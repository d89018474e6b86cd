using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace GestionMagazine.Donnees;

/// <summary>Crée des contextes de données. Les clés étrangères SQLite sont activées par chaîne de connexion.</summary>
public static class FabriqueContexte
{
    public static GestionDbContext Creer(string? cheminBase = null)
    {
        // SQLite turns foreign key checks off for each new connection by default. The connection
        // string turns them on for every connection.
        var options = new DbContextOptionsBuilder<GestionDbContext>()
            .UseSqlite($"Data Source={cheminBase ?? Emplacements.Base};Foreign Keys=True")
            .Options;
        return new GestionDbContext(options);
    }

    /// <summary>Applique les migrations en attente. À appeler une fois au démarrage.</summary>
    public static void MettreAJourBase(string? cheminBase = null)
    {
        using var db = Creer(cheminBase);
        // Creates the database if it is absent and applies pending migrations in order.
        db.Database.Migrate();
    }

    public static bool MigrationsEnAttente(string? cheminBase = null)
    {
        using var db = Creer(cheminBase);
        // Only compares applied and known migrations. Nothing is changed.
        return db.Database.GetPendingMigrations().Any();
    }
}
