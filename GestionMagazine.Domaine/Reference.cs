/*
 * Groups the string codes stored in text fields: languages, roles, contract and instalment
 * statuses, and sale types.
 */
namespace GestionMagazine.Domaine;

public static class Langues
{
    public const string Arabe = "ar";
    public const string Francais = "fr";
}

public static class Roles
{
    /// <summary>
    /// Utilisateur.EstAdmin compares Role with the literal "admin", equal to this value.
    /// </summary>
    public const string Admin = "admin";
    public const string Utilisateur = "utilisateur";
}

public static class StatutsContrat
{
    public const string EnCours = "en_cours";
    public const string Retard = "retard";
    public const string Solde = "solde";
    public const string Echec = "echec";
}

public static class StatutsEcheance
{
    public const string Payee = "payee";
    public const string Partielle = "partielle";
    public const string Retard = "retard";
    public const string AVenir = "a_venir";
}

public static class TypesVente
{
    public const string Comptant = "comptant";
    /// <summary>
    /// Vente.EstFacilite compares TypeVente with this value; any other text counts as cash.
    /// </summary>
    public const string Facilite = "facilite";
}
