using System;

namespace GestionMagazine.App.Vues.Pages
{
    // DTOs d'affichage
    public record VenteReleveVM(string Numero, DateTime Date, string Type, decimal Total, decimal Paye, decimal Reste, string Statut);
}
