namespace GestionMagazine.Domaine;

// Mouvement de stock, ajouté à chaque variation.
public class MouvementStock
{
    public int Id { get; set; }
    public int ProduitId { get; set; }
    public Produit? Produit { get; set; }
    // achat, achat_modifie, achat_supprime, vente, vente_modifiee, vente_supprimee, ajustement
    public string Type { get; set; } = "achat";
    /// <summary>
    /// Sign carries direction, so summing Quantite over a product's movements gives its net stock
    /// change.
    /// </summary>
    public int Quantite { get; set; }       // + entrée / − sortie
    /// <summary>
    /// StockApres records the product's stock right after this movement, letting history be read
    /// without replaying earlier rows.
    /// </summary>
    public int StockApres { get; set; }
    public int? SourceId { get; set; }      // id de l'achat / vente d'origine
    public string? Reference { get; set; }  // numéro de l'achat / vente
    public string? Commentaire { get; set; }
    public int? UtilisateurId { get; set; }
    public DateTime CreeLe { get; set; } = DateTime.Now;
}

// Types de mouvement (constantes).
public static class TypesMouvement
{
    public const string Initialisation = "initialisation";
    public const string Achat = "achat";
    public const string AchatModifie = "achat_modifie";
    public const string AchatSupprime = "achat_supprime";
    public const string Vente = "vente";
    public const string VenteModifiee = "vente_modifiee";
    public const string VenteSupprimee = "vente_supprimee";
    public const string Ajustement = "ajustement";
    /// <summary>
    /// Tous lists every movement type in one place; a new constant must also be added here to be
    /// offered or validated.
    /// </summary>
    public static readonly string[] Tous =
    {
        Initialisation, Achat, AchatModifie, AchatSupprime,
        Vente, VenteModifiee, VenteSupprimee, Ajustement
    };
}

// Motifs possibles d'un ajustement de stock.
public static class MotifsAjustement
{
    /// <summary>
    /// Reasons offered for an adjustment movement; kept as plain strings, stored as is.
    /// </summary>
    public static readonly string[] Tous =
        { "defectueux", "abime", "perdu", "perime", "autre" };
}
