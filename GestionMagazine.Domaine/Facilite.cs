/*
 * Holds instalment-plan data: surcharge scales keyed by number of instalments, the dated
 * instalments of a sale linked by VenteId, and the failure reason codes.
 */
namespace GestionMagazine.Domaine;

public class BaremeFacilite
{
    public int Id { get; set; }
    public int NbTranches { get; set; }
    public decimal Majoration { get; set; }
    public DateTime CreeLe { get; set; } = DateTime.Now;
}

public class Echeance
{
    public int Id { get; set; }
    public int VenteId { get; set; }
    public int Numero { get; set; }       // 1..n de la tranche
    public DateTime DateEcheance { get; set; }
    public decimal Montant { get; set; }
}

// Motifs possibles d'un échec de paiement.
public static class MotifsEchec
{
    public static readonly string[] Tous =
        { "injoignable", "ccp_ferme", "refus", "deces", "autre" };
}
