using System.Linq;
using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Services;

/// <summary>
/// Boîtes de dialogue. En arabe, le titre est traduit et le texte se lit de droite à gauche.
/// </summary>
public static class Messages
{
    /// <summary>
    /// Evaluated on every call, so a language change applies to the next dialog without restarting.
    /// </summary>
    private static MessageBoxOptions Options =>
        Langue.Instance.EstArabe ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

    public static void Info(string texte)
        => MessageBox.Show(texte, Langue.Instance["App.Information"],
            MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, Options);

    public static void Erreur(string texte)
        => MessageBox.Show(texte, Langue.Instance["App.Erreur"],
            MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, Options);

    /// <summary>
    /// The default button is No: pressing Enter does not confirm.
    /// </summary>
    public static bool Confirmer(string texte)
        => MessageBox.Show(texte, Langue.Instance["App.Confirmation"],
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, Options)
            == MessageBoxResult.Yes;

    /// <summary>
    /// Versement déjà enregistré pour ce client à la date saisie : on le signale avant de l’enregistrer à nouveau.
    /// </summary>
    /// <remarks>
    /// Ce n’est pas une anomalie — un client peut verser plusieurs fois dans le mois — mais c’est la façon
    /// la plus simple de repérer un double enregistrement.
    /// </remarks>
    public static bool ConfirmerVersementMemeMois(int clientId, int? venteId, DateTime date)
    {
        var deja = Contexte.Paiements.VersementsDuMois(clientId, venteId, date);
        // Nothing recorded yet for this period: proceed without asking.
        if (deja.Count == 0)
            return true;

        var detail = deja.Select(v =>
        {
            // A payment without a mode is displayed as cash.
            string origine = " — " + Langue.Instance["Modes." + (v.Mode ?? "especes")];
            string import = v.Importe ? " (" + Langue.Instance["Import.origineImport"] + ")" : "";
            // The sale number is shown only when the check covers all of the client's sales, since
            // otherwise every line belongs to the same sale.
            string vente = v.VenteNumero is not null && venteId is null ? " — " + v.VenteNumero : "";
            return $"• {v.Date:dd/MM/yyyy} — {Nombres.Montant(v.Montant)} {Langue.Instance["App.Devise"]}{origine}{import}{vente}";
        });

        // The period is shown as MM/yyyy, e.g. 03/2024, followed by one bullet per existing
        // payment.
        return Confirmer(Langue.Instance.Format("Paiements.ConfirmerMemeMois",
            date.ToString("MM/yyyy"), string.Join("\n", detail)));
    }
}
