/*
 * Report view models; a LigneAnneeVM holds preformatted text for each column.
 */
namespace GestionMagazine.App.Vues.Pages;

public class LigneAnneeVM
{
    public bool EstTotal { get; init; }
    public string Client { get; init; } = "";
    public string Ccp { get; init; } = "";
    public string Vente { get; init; } = "";
    public string Statut { get; init; } = "";
    /// <summary>
    /// Twelve month slots, each null until set.
    /// </summary>
    public string[] Mois { get; init; } = new string[12];
    public string Total { get; init; } = "";
}

public record ClientRapportVM(int Id, string Nom, string Telephone, string Ccp, int NbVentes);
