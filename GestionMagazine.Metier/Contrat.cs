/*
 * Models one credit sale with its client, terms and schedule state, taking paid and remaining
 * amounts from that state.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Contrat = une vente (ventes_credit).</summary>
public record Contrat(int Id, string Numero, DateTime DateVente, int ClientId, string Client,
    string? Telephone, string? Ccp, int NbTranches, decimal Majoration, decimal MontantTotal, decimal Apport,
    string? DossierCcp, DateTime? EchecDate, EtatEcheancier Etat, string Statut)
{
    public decimal Paye => Etat.Paye;
    public decimal Reste => Etat.Reste;
    /// <summary>
    /// Only the statuses "en_cours" and "retard" count as active; any other text gives false.
    /// </summary>
    public bool Actif => Statut is "en_cours" or "retard";
}
