namespace GestionMagazine.Metier;

/// <summary>
///     Rapport ≪ Achats ≫ de la recherche multicritères : le <em>filtre</em> qui borne la
///     recherche délimite en même temps ce rapport — synthèse par achat
///     (<see cref="ParAchat" />) et par produit (<see cref="ParProduit" />), dont les totaux
///     recalculent l'en-tête d'affichage « N achats · somme ». Valeur immuable,
///     indépendante de l'affichage et de l'export.
/// </summary>
public record RapportAchats(decimal Montant, decimal Frais, List<SyntheseAchat> ParAchat,
    List<SyntheseAchatProduit> ParProduit) {
    /// <summary>Quantité totale des produits achetés inclus dans le filtre.</summary>
    public int Quantite => ParProduit.Sum(p => p.Quantite);

    /// <summary>Montant global du rapport : achats + frais.</summary>
    public decimal Total => Montant + Frais;
}
