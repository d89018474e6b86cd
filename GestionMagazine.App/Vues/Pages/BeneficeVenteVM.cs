/*
 * Pairs a BeneficeVente with a type label and exposes its number, date and client for binding.
 */
using System;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages
{
    public record BeneficeVenteVM(BeneficeVente B, string TypeTexte)
    {
        // Raccourcis pour le XAML
        public string Numero => B.Numero;
        public DateTime DateVente => B.DateVente;
        public string Client => B.Client;
    }
}
