/*
 * Models a sale, cash or instalment, with its lines, its instalment schedule, the instalment
 * settings, and the date, reason and author of a payment failure.
 */
namespace GestionMagazine.Domaine;

public class Vente
{
    public int Id { get; set; }
    public string Numero { get; set; } = "";
    public DateTime DateVente { get; set; } = DateTime.Today;
    /// <summary>
    /// The default "comptant" leaves EstFacilite false until this is set to the facilite code.
    /// </summary>
    public string TypeVente { get; set; } = "comptant"; // comptant | facilite
    public int ClientId { get; set; }
    public Client? Client { get; set; }
    public int? UtilisateurId { get; set; }
    public decimal Remise { get; set; }
    public decimal MontantTotal { get; set; }

    // Champs de facilité
    public int? NbTranches { get; set; }
    public decimal? Majoration { get; set; }
    /// <summary>
    /// Unlike the other instalment fields, Apport is not nullable and defaults to 0.
    /// </summary>
    public decimal Apport { get; set; }
    public DateTime? DatePremiereEcheance { get; set; }
    public string? DossierCcp { get; set; }

    // Échec de paiement
    public DateTime? EchecDate { get; set; }
    public string? EchecMotif { get; set; }
    public string? EchecCommentaire { get; set; }
    public int? EchecUtilisateurId { get; set; }

    public DateTime CreeLe { get; set; } = DateTime.Now;

    public List<LigneVente> Lignes { get; set; } = new();
    public List<Echeance> Echeances { get; set; } = new();

    public bool EstFacilite => TypeVente == TypesVente.Facilite;

    /// <summary>
    /// Only EchecDate decides failure; EchecMotif and EchecCommentaire are not checked.
    /// </summary>
    public bool EnEchec => EchecDate != null;
}
