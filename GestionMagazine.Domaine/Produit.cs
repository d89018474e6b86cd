/*
 * Models a stock item with purchase, average and sale prices, its stock count against an alert
 * threshold, and its barcodes.
 */
namespace GestionMagazine.Domaine;

public class Produit
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Reference { get; set; } = "";
    public decimal PrixAchat { get; set; }
    public decimal PrixAchatMoyen { get; set; }
    public decimal FraisMoyen { get; set; }
    public decimal PrixVente { get; set; }
    public int QuantiteStock { get; set; }
    public int SeuilAlerte { get; set; } = 5;
    public string Unite { get; set; } = "pièce";
    public bool Actif { get; set; } = true;
    public DateTime CreeLe { get; set; } = DateTime.Now;
    public DateTime? ModifieLe { get; set; }

    public List<CodeBarre> CodesBarres { get; set; } = new();

    /// <summary>
    /// The comparison is inclusive: with the default threshold 5, a stock of 5 counts as low and 6
    /// does not.
    /// </summary>
    public bool StockBas => QuantiteStock <= SeuilAlerte;
}

public class CodeBarre
{
    public int Id { get; set; }
    /// <summary>
    /// Links a barcode to its product; a product may have several.
    /// </summary>
    public int ProduitId { get; set; }
    public string Code { get; set; } = "";
    public DateTime CreeLe { get; set; } = DateTime.Now;
}
