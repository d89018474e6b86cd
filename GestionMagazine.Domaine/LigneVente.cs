namespace GestionMagazine.Domaine;

public class LigneVente
{
    public int Id { get; set; }
    public int VenteId { get; set; }
    public int ProduitId { get; set; }
    public Produit Produit { get; set; } = null!;
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal? PrixComptant { get; set; }  // prix comptant du produit, pour une vente en facilité
    public decimal Remise { get; set; }
    public decimal SousTotal { get; set; }
    public decimal CoutUnitaire { get; set; }   // coût moyen au moment de la vente
    public decimal FraisUnitaire { get; set; }
    public decimal Benefice { get; set; }
}
