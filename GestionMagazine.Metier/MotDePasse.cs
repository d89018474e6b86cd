/*
 * Hashes passwords with bcrypt at cost 11, verifies them, and checks a new password against its
 * confirmation, returning an error key or null.
 */
using BCrypt.Net;

namespace GestionMagazine.Metier;

public static class MotDePasse
{
    public const int LongueurMinimale = 6;

    public static string Hacher(string motDePasse) =>
        BCrypt.Net.BCrypt.HashPassword(motDePasse, 11);

    public static bool Verifier(string motDePasse, string hachage)
    {
        if (string.IsNullOrEmpty(hachage)) return false;
        try { return BCrypt.Net.BCrypt.Verify(motDePasse, hachage); }
        catch (SaltParseException) { return false; }     // hachage illisible : refusé
    }

    public static string? Controler(string motDePasse, string confirmation)
    {
        // A null password counts as length zero, so it fails the length rule before equality is
        // checked.
        if ((motDePasse ?? "").Length < LongueurMinimale) return "Erreur.MdpTropCourt";
        if (motDePasse != confirmation)                   return "Erreur.MdpDifferents";
        return null;
    }
}
