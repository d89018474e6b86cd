using Microsoft.Win32;

namespace GestionMagazine.App.Services;

/// <summary>
/// Empreinte de la machine pour la licence locale.
/// </summary>
/// <remarks>
/// MachineGuid du registre, le nom de l’ordinateur en repli.
/// </remarks>
public static class IdentifiantMachine
{
    /// <summary>
    /// The 64-bit view is forced so a 32-bit process reads the real MachineGuid rather than the
    /// redirected node.
    /// </summary>
    public static string Lire()
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? cle = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? guid = cle?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrEmpty(guid))
                return guid;
        }
        catch (Exception) { }

        // Fallback: the computer name, which changes if the machine is renamed and is not unique.
        return Environment.MachineName;
    }
}
