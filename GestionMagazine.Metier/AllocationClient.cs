using System.Collections.Generic;
using System.Linq;

namespace GestionMagazine.Metier;

/// <summary>
/// Situation d'un client calculée sur ses ventes.
/// </summary>
public record AllocationClient(
    List<EtatVente> Ventes,
    decimal TotalFacture,
    decimal TotalPaye,
    decimal SoldeDu,
    decimal CreditRestant,
    decimal PerteEchec = 0m)
{
    /// <summary>
    /// Returns null when no sale has this id; callers must check.
    /// </summary>
    public EtatVente Vente(int id) => Ventes.FirstOrDefault(v => v.Id == id);
}
