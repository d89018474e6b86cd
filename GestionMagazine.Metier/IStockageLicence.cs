namespace GestionMagazine.Metier;

/// <summary>Un emplacement où la licence et l'essai sont conservés.</summary>
public interface IStockageLicence
{
    string? Lire(string cle);
    void Ecrire(string cle, string valeur);
}
