/*
 * A supplier record: required Nom, optional contact fields, CreeLe stamped with local time on
 * construction.
 */
namespace GestionMagazine.Domaine;

public class Fournisseur
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Adresse { get; set; }
    public DateTime CreeLe { get; set; } = DateTime.Now;
}
