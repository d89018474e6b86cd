namespace GestionMagazine.Metier;

/// <summary>
///     Statut de paiement d'une vente du relevé : <see cref="Etat" /> (11.2.5, 000006) et
///     <see cref="Statut" /> dérivé de <see cref="Vente.Paye" /> (FR40/FR52) — mémorisé avec
///     chaque ligne du relevé (12.4.9), de sorte que les totaux relus de l'historique
///     ventilent <em>montants perçus</em> et <em>restant dû</em> par statut.
/// </summary>
public record VenteReleve(EtatVente Etat, string TypeVente, string Statut);
