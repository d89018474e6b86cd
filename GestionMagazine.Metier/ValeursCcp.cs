using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Calcul des valeurs de remplissage du mandat CCP. Pur.</summary>
public record ValeursCcp(
    string Jour,
    DateTime? Debut,
    DateTime? Fin,
    decimal Montant,
    int NbEcheances)
{
    /// <summary>Valeurs tirées de l'échéancier de l'engagement.</summary>
    public static ValeursCcp Depuis(IReadOnlyList<EtatEcheance> echeances)
    {
        // An empty schedule yields empty day, null dates, zero amount and a count of zero, rather
        // than throwing.
        var premier = echeances.FirstOrDefault();
        var dernier = echeances.LastOrDefault();
        return new ValeursCcp(
            Jour: premier?.DateEcheance.Day.ToString("00") ?? "",
            Debut: premier?.DateEcheance,
            Fin: dernier?.DateEcheance,
            Montant: premier is null ? 0 : Math.Round(premier.Montant, 2),
            NbEcheances: echeances.Count);
    }

    /// <summary>Numéro CCP sur 9 chiffres, justifié à droite avec des zéros
    /// à gauche (« 43 » => « 000000043 ») ; vide s'il n'y a aucun chiffre
    /// significatif.</summary>
    public static string Ccp9(string ccp)
    {
        // Non-digits such as spaces or dashes are dropped and leading zeros removed, so "00 43"
        // and "43" both give "000000043"; all zeros gives an empty string.
        string chiffres = new string((ccp ?? "").Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
        return chiffres.Length == 0 ? "" : chiffres.PadLeft(9, '0');
    }
}
