/*
 * Models a user account with email, password field, role, language, active flag and reset-code
 * fields, plus a ';'-separated permission string.
 */
namespace GestionMagazine.Domaine;

public class Utilisateur
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Email { get; set; } = "";
    public string MotDePasse { get; set; } = "";
    public string Role { get; set; } = "utilisateur"; // admin | utilisateur
    public string Langue { get; set; } = "ar";        // ar | fr
    public bool Actif { get; set; } = true;
    public DateTime CreeLe { get; set; } = DateTime.Now;
    public DateTime? DerniereConnexion { get; set; }
    public DateTime? ModifieLe { get; set; }
    /// <summary>
    /// ListePermissions splits this string, trims each entry and drops empty ones, so " a; ;b "
    /// gives [a, b] and null gives an empty list.
    /// </summary>
    public string? Permissions { get; set; }          // permissions séparées par ';'
    public string? CodeReinit { get; set; }           // code de réinitialisation
    public DateTime? CodeReinitExpire { get; set; }
    public int CodeReinitEssais { get; set; }

    /// <summary>
    /// Exact, case-sensitive match: "Admin" or " admin" is not admin.
    /// </summary>
    public bool EstAdmin => Role == "admin";

    // Liste des clés de permissions accordées à cet utilisateur.
    public IReadOnlyList<string> ListePermissions =>
        (Permissions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
