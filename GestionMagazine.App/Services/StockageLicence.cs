/*
 * Provides two IStockageLicence stores of string values by key. The first uses a fixed subkey
 * under HKCU, and the second delegates to ParametresService. In the registry store, any exception
 * makes Lire return null and Ecrire do nothing, and a value that is not a string also reads as
 * null.
 */
using GestionMagazine.Donnees;
using GestionMagazine.Metier;
using Microsoft.Win32;

namespace GestionMagazine.App.Services;

/// <summary>
/// Registre Windows (HKCU), écrit en clair.
/// </summary>
public class StockageRegistre : IStockageLicence
{
    private const string Chemin = @"Software\GestionMagazine\Licence";

    public string? Lire(string cle)
    {
        try
        {
            using RegistryKey? cle_ = Registry.CurrentUser.OpenSubKey(Chemin);
            return cle_?.GetValue(cle) as string;
        }
        catch (Exception) { return null; }
    }

    public void Ecrire(string cle, string valeur)
    {
        try
        {
            using RegistryKey cle_ = Registry.CurrentUser.CreateSubKey(Chemin)!;
            // CreateSubKey opens the subkey or creates it, so the first write also works when the
            // subkey does not exist yet.
            cle_.SetValue(cle, valeur);
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Stockage en base, repli quand le registre n’est pas accessible.
/// </summary>
public class StockageParametres : IStockageLicence
{
    private ParametresService _parametres;

    public StockageParametres(ParametresService parametres) => _parametres = parametres;

    public string? Lire(string cle) => _parametres.Lire(cle);
    public void Ecrire(string cle, string valeur) => _parametres.Ecrire(cle, valeur);
}
