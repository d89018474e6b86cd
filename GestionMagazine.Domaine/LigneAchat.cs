/*
 * One line of a purchase, linked to it by AchatId, carrying the product, quantity, unit amounts
 * and a stored SousTotal rather than a computed one.
 */
namespace GestionMagazine.Domaine;

public class LigneAchat
{
    public int Id { get; set; }
    public int AchatId { get; set; }
    public int ProduitId { get; set; }
    public Produit Produit { get; set; } = null!;
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal Frais { get; set; }       // frais unitaires répartis
    public decimal PrixVente { get; set; }
    public decimal SousTotal { get; set; }
}
