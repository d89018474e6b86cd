/*
 * Immutable records carrying per-client debt totals and payment lines; they hold values only and
 * compare by value, as records do.
 */
using System;

namespace GestionMagazine.Metier;

/// <summary>Une ligne du récapitulatif par client.</summary>
public record LigneDette(
    int ClientId, string Client, string? Telephone,
    decimal TotalOuvert, decimal PayeOuvert, decimal SoldeDu,
    decimal Credit, int NbFacturesOuvertes);

/// <summary>
/// VenteNumero may be null here, unlike in LignePaiement.
/// </summary>
public record VersementMois(DateTime Date, decimal Montant, string Mode, bool Importe, string? VenteNumero);
public record LignePaiement(int Id, DateTime Date, decimal Montant, string Mode, string Commentaire, string VenteNumero);
