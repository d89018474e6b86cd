namespace GestionMagazine.Metier;

/// <summary>État d'une échéance : montant, somme payée, reste et statut.</summary>
public record EtatEcheance(int Numero, DateTime DateEcheance, decimal Montant, decimal Paye, decimal Reste, string Statut);
