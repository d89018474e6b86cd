/*
 * Models a supplier purchase with its lines and a stored total; the date defaults to today and the
 * creation stamp to the current time.
 */
namespace GestionMagazine.Domaine;

public class Achat
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public DateTime DateAchat { get; set; } = DateTime.Today;
    public int FournisseurId { get; set; }
    public Fournisseur? Fournisseur { get; set; }
    public int? UtilisateurId { get; set; }
    public decimal MontantTotal { get; set; }
    public DateTime CreeLe { get; set; } = DateTime.Now;
    public List<LigneAchat> Lignes { get; set; } = new();
}
