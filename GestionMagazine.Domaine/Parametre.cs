namespace GestionMagazine.Domaine;

public class Parametre
{
    /// <summary>
    /// Cle is the setting's identifier; values are stored as nullable text whatever the setting's
    /// kind.
    /// </summary>
    public string Cle { get; set; } = "";
    public string? Valeur { get; set; }
}

// Clés des paramètres de l'application.
public static class ClesParametres
{
    public const string LangueParDefaut = "langue_defaut";   // ar | fr
    public const string DerniereSauvegardeAuto = "derniere_sauvegarde_auto";
    public const string MagasinNom = "magasin_nom";          // nom du magasin
    /// <summary>
    /// Setting key stored as text; its value is read elsewhere.
    /// </summary>
    public const string VenteStockNegatif = "vente_stock_negatif";
}
