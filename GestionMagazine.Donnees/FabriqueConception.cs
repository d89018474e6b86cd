using Microsoft.EntityFrameworkCore.Design;

namespace GestionMagazine.Donnees;

/// <summary>Utilisé uniquement par les outils de migration (dotnet ef), pas par l'application.</summary>
public class FabriqueConception : IDesignTimeDbContextFactory<GestionDbContext>
{
    public GestionDbContext CreateDbContext(string[] args)
        => FabriqueContexte.Creer(Path.Combine(Path.GetTempPath(), "gestionmagazine_conception.db"));
}
