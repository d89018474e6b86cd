/*
 * Records one postal payment file import: the file name, the count of lines read and of lines
 * imported, the total amount, and its detail rows.
 */
namespace GestionMagazine.Domaine;

public class ImportPostal
{
    public int Id { get; set; }
    public string NomFichier { get; set; } = "";
    public int NbLignes { get; set; }
    public int NbImportees { get; set; }
    public decimal MontantTotal { get; set; }
    public int? UtilisateurId { get; set; }
    public DateTime CreeLe { get; set; } = DateTime.Now;
    public List<ImportPostalLigne> Lignes { get; set; } = new();
}

// Détail d'un import.
public class ImportPostalLigne
{
    public int Id { get; set; }
    public int ImportId { get; set; }
    /// <summary>
    /// Each detail row points to a payment and to its import through ImportId.
    /// </summary>
    public int PaiementId { get; set; }

    public string CleUnique { get; set; } = "";
    public string Ccp { get; set; } = "";
    public string Nom { get; set; } = "";
    public decimal Montant { get; set; }
    public DateTime DateOperation { get; set; }
    public string Reference { get; set; } = "";
}
