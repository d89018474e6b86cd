/*
 * Immutable display row: a date, a decimal amount and four text fields.
 */
using System;

namespace GestionMagazine.App.Vues.Pages
{
    public record VersementReleveVM(DateTime Date, decimal Montant, string Mode, string Origine, string Vente, string Detail);
}
