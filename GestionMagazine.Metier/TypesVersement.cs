namespace GestionMagazine.Metier;

/// <summary>
///     Valeurs stables du type d'un versement (<see cref="VersementType.Type" />),
///     partagées entre les chemins d'enregistrement (import OCR, BIC) et les états de synthèse
///     par mode/type — un simple <see langword="const" /> car ce sont de véritables
///     constantes de l'application.
/// </summary>
public static class TypesVersement
{
    /// <summary>Versement enregistré depuis un fichier CCP/BIC importé.</summary>
    public const string Import = "import";

    /// <summary>Versement saisi manuellement.</summary>
    public const string Manuel = "manuel";

    /// <summary>Apport enregistré dans la caisse depuis l'interface « Traiter » :
    ///     le client amène de l'argent liquide saisi explicitement, comptabilisable par mode et
    ///     par type comme tout versement.</summary>
    public const string Apport = "apport";

    /// <summary>Tous les types reconnus — repli des filtres et états sur l'ensemble des valeurs
    ///     attendues, même si aucun versement n'en porte encore.</summary>
    public static readonly string[] Tous = [Import, Manuel, Apport];
}
