/*
 * Summarises sales per sale and per product. The report's totals are summed over the per-sale list
 * only, so the per-product list never changes them, and an empty list gives zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GestionMagazine.Metier
{
    public record SyntheseVente(int VenteId, string Numero, DateTime DateVente, int ClientId, string Client, string TypeVente, int NbTranches, int Quantite, decimal Remise, decimal Total, decimal Paye, decimal Reste, bool Echec);

    public record SyntheseVenteProduit(int ProduitId, string Nom, string Reference, int Quantite, decimal ChiffreAffaires, int NbVentes)
    {
        /// <summary>
        /// Zero or negative quantity returns 0 instead of dividing. Otherwise, for example, 100
        /// over 3 units gives 33.33 after rounding to two places.
        /// </summary>
        public decimal PrixMoyen => Quantite <= 0 ? 0 : Math.Round(ChiffreAffaires / Quantite, 2);
    }

    public record RapportVentes(List<SyntheseVente> ParVente, List<SyntheseVenteProduit> ParProduit)
    {
        public int Quantite => ParVente.Sum(v => v.Quantite);

        public decimal Total => ParVente.Sum(v => v.Total);

        public decimal Paye => ParVente.Sum(v => v.Paye);

        public decimal Reste => ParVente.Sum(v => v.Reste);

        public decimal Remise => ParVente.Sum(v => v.Remise);
    }
}
