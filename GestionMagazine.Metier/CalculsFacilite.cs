using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

/// <summary>État courant d'un échéancier.</summary>
public record EtatEcheancier(
    List<EtatEcheance> Echeances,
    decimal Paye,
    decimal Reste,
    int NbPayees,
    int NbRetard,
    decimal MontantRetard,
    decimal Arrondi)
{
    public EtatEcheance? Prochaine =>
        Echeances.FirstOrDefault(e => e.Statut != "payee");
}

/// <summary>
/// Calculs des ventes à tempérament : majoration, échéances, arrondi aux tranches
/// et état de l'échéancier.
/// </summary>
public static class CalculsFacilite
{
    /// <summary>Ajoute un nombre de mois à une date, en gardant le quantième (31 janvier → 28 février…).</summary>
    public static DateTime AjouterMois(DateTime date, int mois)
    {
        // Starting from the first of the month keeps AddMonths from clamping the day before the
        // target month is known; the day is clamped afterwards, so 31 January plus one month gives
        // 28 or 29 February.
        var premier = new DateTime(date.Year, date.Month, 1).AddMonths(mois);
        int jour = Math.Min(date.Day, DateTime.DaysInMonth(premier.Year, premier.Month));
        return new DateTime(premier.Year, premier.Month, jour);
    }

    /// <summary>
    /// Découpe le financement en <paramref name="nb"/> mensualités arrondies au centime
    /// par le bas ; le dernier versement absorbe le reste pour tomber juste.
    /// Le <paramref name="decalage"/> permet de reprendre une série à la fin d'une autre.
    /// </summary>
    public static List<Echeance> Generer(decimal montant, int nb, DateTime datePremiere, int decalage = 0)
    {
        montant = Math.Round(montant, 2);
        if (montant <= 0 || nb <= 0) return new();

        // Each instalment is floored to the cent, so the sum of the tranches never exceeds the
        // amount: 100.00 over 3 gives 33.33 each.
        decimal tranche = Math.Floor(montant / nb * 100) / 100;
        var liste = new List<Echeance>();
        decimal cumul = 0;
        for (int i = 0; i < nb; i++)
        {
            // The last instalment takes whatever the floored tranches left, so the series sums
            // exactly to the amount: 100.00 over 3 ends with 33.34.
            decimal m = i == nb - 1 ? montant - cumul : tranche;
            cumul += m;
            liste.Add(new Echeance
            {
                Numero = decalage + i + 1,
                DateEcheance = AjouterMois(datePremiere.Date, decalage + i),
                Montant = m,
            });
        }
        return liste;
    }

    /// <summary>
    /// Part du financement qui dépasse <paramref name="nb"/> tranches entières en dinar.
    /// Renvoie toujours une valeur positive ou nulle.
    /// </summary>
    public static decimal ArrondiTranches(decimal finance, int nb)
    {
        if (nb <= 0 || finance <= 0) return 0;
        decimal cent = Math.Round(finance, 2);
        // Whole-dinar tranche per instalment; below one dinar no rounding is applied and the whole
        // amount stays financed.
        decimal tranche = Math.Floor(cent / nb);
        if (tranche < 1) return 0;

        decimal regle = tranche * nb;
        // The share above nb whole tranches: 1000.50 over 3 gives tranches of 333, settled 999,
        // rounding 1.50.
        return Math.Max(0, Math.Round(finance - regle, 2));
    }

    /// <summary>Prix au comptant majoré du pourcentage du plan.</summary>
    public static decimal PrixMajore(decimal prixComptant, decimal majoration)
        => Math.Round(prixComptant * (1 + majoration / 100), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// État de l'échéancier à partir de ce que le client a déjà versé de ce plan.
    /// L'apport initial est soustrait du montant versé.
    /// </summary>
    public static EtatEcheancier Etat(decimal apport, IEnumerable<Echeance> echeances, decimal paye, decimal arrondi,
        decimal montantTotal, DateTime aujourdhui)
    {
        // The rounding counts as already paid and the down payment is not applied to instalments;
        // the result never goes negative.
        decimal disponible = Math.Max(0, paye + arrondi - apport);
        var liste = new List<EtatEcheance>();
        int nbPayees = 0;
        int nbRetard = 0;
        decimal montantRetard = 0;

        // Payments are applied in instalment order, so earlier instalments are always filled
        // before later ones.
        foreach (var e in echeances.OrderBy(x => x.Numero))
        {
            decimal regle = Math.Min(disponible, e.Montant);
            disponible -= regle;
            decimal reste = e.Montant - regle;

            string statut;
            // An instalment counts as paid when nothing meaningful remains, or when something was
            // paid and at most 5 is left; such a small remainder is never reported late.
            if (reste <= 0.001m || (regle > 0 && reste <= 5))
            {
                statut = "payee";
                nbPayees++;
            }
            else if (e.DateEcheance.Date < aujourdhui.Date)
            {
                statut = "retard";
                nbRetard++;
                montantRetard += reste;
            }
            else
            {
                statut = regle > 0 ? "partielle" : "a_venir";
            }

            liste.Add(new EtatEcheance(e.Numero, e.DateEcheance, e.Montant, regle, reste, statut));
        }

        // The remaining balance treats the rounding as settled and is floored at zero.
        return new EtatEcheancier(liste, paye,
            Math.Max(0, montantTotal - paye - arrondi),
            nbPayees, nbRetard, montantRetard, arrondi);
    }
}
