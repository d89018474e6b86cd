/*
 * Models a client payment with its date, amount and optional mode, stamped with its creation time.
 */
namespace GestionMagazine.Domaine;

public class Paiement
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public Client? Client { get; set; }
    /// <summary>
    /// Nullable, so a payment need not belong to a sale.
    /// </summary>
    public int? VenteId { get; set; }
    public DateTime DatePaiement { get; set; } = DateTime.Today;
    public decimal Montant { get; set; }
    public string? Mode { get; set; } // especes | cheque | virement | ccp | carte
    public string? Commentaire { get; set; }
    public int? UtilisateurId { get; set; }
    public DateTime CreeLe { get; set; } = DateTime.Now;
}

public static class ModesPaiement
{
    /// <summary>
    /// The same five codes noted on Mode.
    /// </summary>
    public static readonly string[] Tous =
        { "especes", "cheque", "virement", "ccp", "carte" };
}
