using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Données pour la saisie/édition d'un produit : identité, prix, seuil + codes-barres
/// rattachés.
/// </summary>
public class SaisieProduit
{
    public int Id { get; set; }
    public string Nom { get; set; } = null!;
    public string? Reference { get; set; }
    public decimal PrixAchat { get; set; }
    public decimal PrixVente { get; set; }
    /// <summary>
    /// Defaults for a new product: an alert threshold of five, counted in pieces, and active.
    /// </summary>
    public int SeuilAlerte { get; set; } = 5;
    public string Unite { get; set; } = "pièce";
    public bool Actif { get; set; } = true;
    /// <summary>
    /// Starts empty instead of null, so the barcodes list can be iterated straight away.
    /// </summary>
    public List<string> CodesBarres { get; set; } = [];
}
