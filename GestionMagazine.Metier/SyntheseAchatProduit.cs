/*
 * Summarises purchases of one product: the average price divides only Montant by quantity, leaving
 * Frais out, while Total adds both.
 */
using System;

namespace GestionMagazine.Metier
{
    public record SyntheseAchatProduit(int ProduitId, string Nom, string Reference, int Quantite, decimal Montant, decimal Frais)
    {
        public decimal Total => Montant + Frais;

        public decimal PrixMoyen => Quantite <= 0 ? 0 : Math.Round(Montant / Quantite, 2);
    }
}
