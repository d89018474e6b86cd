/*
 * Per-sale amounts; a sale counts as settled once its remaining amount reaches zero or below.
 */
using System;

namespace GestionMagazine.Metier;

public record EtatVente(int Id, string Numero, DateTime DateVente, decimal MontantTotal,
    decimal MontantPaye, decimal MontantRestant, decimal CreditAvant, decimal Arrondi,
    decimal Surplus, bool EnEchec = false)
{
    public bool Soldee => MontantRestant <= 0;
}
