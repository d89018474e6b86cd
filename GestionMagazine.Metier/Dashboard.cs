/*
 * Records that carry dashboard figures: stock alert counts, monthly sales split into Comptant and
 * Facilite, and top products.
 */
using System.Collections.Generic;

namespace GestionMagazine.Metier;

public record ResumeStock(int NbSousSeuil, int NbRupture, List<ProduitAlerte> PlusUrgents);

public record VentesMois(int Annee, int Mois, decimal Comptant, decimal Facilite)
{
    /// <summary>
    /// Computed on each read, not stored: Comptant 300 plus Facilite 200 gives 500.
    /// </summary>
    public decimal Total => Comptant + Facilite;
}

public record TopProduit(int ProduitId, string Nom, int Quantite, decimal ChiffreAffaires);
