/*
 * Holds a licence check result; use is authorised when active or during trial.
 */
namespace GestionMagazine.Metier;

public record EtatLicence(bool Active, int JoursRestants, string CodeMachine, bool Fraude)
{
    public bool EssaiEnCours => !Active && JoursRestants > 0;
    public bool Autorise => Active || EssaiEnCours;
}
