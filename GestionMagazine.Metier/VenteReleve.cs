namespace GestionMagazine.Metier;

/// <summary>
///     Statut de paiement d'une vente du relevé : <see cref="Etat" /> et
///     <see cref="Statut" /> dérivé de <see cref="Vente.Paye" /> — mémorisé avec
///     chaque ligne du relevé, de sorte que les totaux relus de l'historique
///     ventilent <em>montants perçus</em> et <em>restant dû</em> par statut.
/// </summary>
public record VenteReleve(EtatVente Etat, string TypeVente, string Statut);
