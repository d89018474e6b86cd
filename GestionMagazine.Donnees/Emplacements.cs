/*
 * Resolves the data folder from GESTIONMAGAZINE_DONNEES, or else the shared application data
 * folder, and builds the database, backup and log paths under it; every folder getter creates its
 * directory on each read.
 */
namespace GestionMagazine.Donnees;

/// <summary>Emplacements des fichiers de l'application sur cette machine. Variable GESTIONMAGAZINE_DONNEES pour les surcharger.</summary>
public static class Emplacements
{
    public static string Dossier
    {
        get
        {
            var d = Environment.GetEnvironmentVariable("GESTIONMAGAZINE_DONNEES");
            // A variable that is empty or only whitespace counts as unset.
            if (string.IsNullOrWhiteSpace(d))
            {
                d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "GestionMagazine");
            }
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static string Base => Path.Combine(Dossier, "gestion.db");

    public static string Sauvegardes
    {
        get { var d = Path.Combine(Dossier, "sauvegardes"); Directory.CreateDirectory(d); return d; }
    }

    public static string Journaux
    {
        get { var d = Path.Combine(Dossier, "journaux"); Directory.CreateDirectory(d); return d; }
    }
}
