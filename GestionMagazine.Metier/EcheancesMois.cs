using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

/// <summary>Une échéance d'un contrat pour l'état du mois.</summary>
public record LigneEcheanceMois(int VenteId, string VenteNumero, int ClientId, string Client,
    string? Telephone, string? Ccp, int Numero, int NbTranches, DateTime DateEcheance,
    decimal Montant, decimal Paye, decimal Reste, string Statut, bool HorsMois);

/// <summary>État des échéances d'un mois, avec les totaux dus, payés, restants et en retard.</summary>
public record EcheancesMois(List<LigneEcheanceMois> Lignes, decimal DuMois, decimal PayeMois,
    decimal ResteMois, decimal Retards);
