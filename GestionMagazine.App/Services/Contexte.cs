using System.IO;
using GestionMagazine.Donnees;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Services;

/// <summary>
/// Point d’accès unique aux services. Chaque appel crée sa propre instance de contexte.
/// Pas d’injection de dépendances : cette application locale n’en a pas besoin.
/// </summary>
public static class Contexte
{
    /// <summary>Utilisateur connecté à la session courante, null tant que personne ne s’est connecté.</summary>
    public static Domaine.Utilisateur? Utilisateur { get; set; }

    /// <summary>
    /// Ajoute une exception au journal d’erreurs du jour et retourne le chemin de ce fichier.
    /// </summary>
    public static string Journaliser(Exception e)
    {
        // One file per day, named by the local date; every exception of that day is appended to
        // the same file.
        string fichier = Path.Combine(
            Donnees.Emplacements.Journaux,
            $"erreurs_{DateTime.Now:yyyy-MM-dd}.log");
        // AppendAllText creates the file when absent; the blank line separates entries. If the
        // Journaux folder is missing this call throws instead of logging.
        File.AppendAllText(fichier, $"[{DateTime.Now:HH:mm:ss}] {e}\n\n");
        return fichier;
    }

    /// <summary>Crée un nouveau contexte à chaque appel : pas d’état partagé entre deux opérations.</summary>
    public static AuthService Auth { get; } =
        new(() => FabriqueContexte.Creer());

    /// <summary>
    /// Built without a context factory, unlike the other services.
    /// </summary>
    public static SauvegardeService Sauvegarde { get; } = new();

    public static ParametresService Parametres { get; } =
        new(() => FabriqueContexte.Creer());

    public static ProduitService Produits { get; } =
        new(() => FabriqueContexte.Creer());

    public static ClientService Clients { get; } =
        new(() => FabriqueContexte.Creer());

    public static FournisseurService Fournisseurs { get; } =
        new(() => FabriqueContexte.Creer());

    public static AchatService Achats { get; } =
        new(() => FabriqueContexte.Creer());

    public static StockService Stock { get; } =
        new(() => FabriqueContexte.Creer());

    public static VenteService Ventes { get; } =
        new(() => FabriqueContexte.Creer());

    public static PaiementService Paiements { get; } =
        new(() => FabriqueContexte.Creer());

    public static FaciliteService Facilite { get; } =
        new(() => FabriqueContexte.Creer());

    public static ImportPostalService ImportPostal { get; } =
        new(() => FabriqueContexte.Creer());

    /// <summary>
    /// Receives the same Auth instance exposed above, so both share one authentication service.
    /// </summary>
    public static CompteService Comptes { get; } =
        new(() => FabriqueContexte.Creer(), Auth);

    /// <summary>
    /// Depends on Parametres, so Parametres must be initialized before this line; static
    /// initializers run in declaration order.
    /// </summary>
    public static EmailService Email { get; } =
        new(Parametres, new EnvoiSmtp());

    public static RapportService Rapports { get; } =
        new(() => FabriqueContexte.Creer());

    /// <summary>
    /// Registry first, then database parameters; the machine identifier is read once, when the
    /// class is first used.
    /// </summary>
    public static LicenceService Licence { get; } =
        new([new StockageRegistre(), new StockageParametres(Parametres)], IdentifiantMachine.Lire());
}
