namespace GestionMagazine.Metier;

/// <summary>
///     Vue d'un versement enrichie de son contexte de vente, pour les états de synthèse par mode
///     de paiement et par type : ventes éligibles et versements de chaque client d'un
///     intervalle ramenés au mois — pour un <see cref="VersementType" />, une ligne du « cahier »
///     par client/mois (dont les étiquettes <see cref="Type" />, <see cref="Client" />,
///     <see cref="VenteNumero" />).
/// </summary>
public record VersementType(int Id, DateTime Date, decimal Montant, string Mode, string? Commentaire,
    string Type, int ClientId, string Client, int? VenteId, string? VenteNumero,
    string? Fichier, string? Utilisateur);
