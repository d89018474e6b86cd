/*
 * Logs each sign-in attempt with the email entered, the workstation, a reason code and whether it
 * succeeded, and defines the reason codes.
 */
namespace GestionMagazine.Domaine;

// Trace d'une tentative de connexion.
public class Connexion
{
    public int Id { get; set; }
    public int? UtilisateurId { get; set; }
    public string Email { get; set; } = "";
    public string Poste { get; set; } = "";
    /// <summary>
    /// The default "ok" equals MotifsConnexion.Ok.
    /// </summary>
    public string Motif { get; set; } = "ok";
    public bool Succes { get; set; }
    public bool CompteBlocage { get; set; } = true;
    public DateTime CreeLe { get; set; } = DateTime.Now;
}

// Motifs d'échec possibles.
public static class MotifsConnexion
{
    public const string Ok = "ok";
    public const string MotDePasse = "mot_de_passe";
    public const string Inconnu = "inconnu";
    public const string Inactif = "inactif";
    public const string Bloque = "bloque";
    public const string Deconnexion = "deconnexion";
    public const string DemandeReinit = "demande_reinit";
    public const string Reinitialisation = "reinitialisation";

    /// <summary>
    /// Only three codes are in this list; Bloque, Deconnexion and the reset codes are not.
    /// </summary>
    public static readonly string[] Echecs = { MotDePasse, Inconnu, Inactif };
}
