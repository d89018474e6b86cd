/*
 * Carries account form input: identity, role, active flag, interface language, screen list and a
 * password with its confirmation, defaulting to an active "utilisateur" in language "ar".
 */
namespace GestionMagazine.Metier;

/// <summary>
/// Saisie d'un compte utilisateur issue des formulaires.
/// </summary>
public class SaisieCompte
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "utilisateur";
    public bool Actif { get; set; } = true;
    public string Langue { get; set; } = "ar";
    public List<string> Ecrans { get; set; } = new();
    public string MotDePasse { get; set; } = "";
    public string Confirmation { get; set; } = "";
}
