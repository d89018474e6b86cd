using Microsoft.EntityFrameworkCore;
using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

/// <summary>Une ligne d'état de stock.</summary>
public record LigneEtatStock(int Id, string Reference, string Nom, int Stock, string Unite,
                             int Seuil, decimal CoutMoyen, decimal PrixVente)
{
    /// <summary>
    /// Stock is converted to decimal before multiplying, so the value stays exact: 12 × 3.50 =
    /// 42.00.
    /// </summary>
    public decimal Valeur => Stock * CoutMoyen;      // valorisation au coût moyen
    /// <summary>
    /// A stock equal to the threshold already raises an alert; with threshold 5, a stock of 5
    /// counts.
    /// </summary>
    public bool Alerte => Stock <= Seuil;            // rupture ≤ seuil
}

/// <summary>État de stock.</summary>
public record EtatStock(List<LigneEtatStock> Lignes)
{
    public decimal ValeurTotale => Lignes.Sum(l => l.Valeur);
    /// <summary>
    /// Counts the rows in alert, including those with zero or negative stock.
    /// </summary>
    public int NbAlertes => Lignes.Count(l => l.Alerte);
}

/// <summary>Une ligne de l'historique des mouvements.</summary>
public record LigneMouvement(DateTime Date, string Produit, string ReferenceProduit,
                             string Type, int Quantite, int StockApres,
                             string Reference, string Commentaire);
