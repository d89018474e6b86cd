/*
 * Describes one menu screen or one grantable tab, as used by Droits.
 */
namespace GestionMagazine.Metier;

public record Ecran(string Cle, string CleTexte, string Icone, string Section, bool AdminSeulement = false);
