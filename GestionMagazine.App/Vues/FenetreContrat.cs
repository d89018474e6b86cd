/*
 * A WPF window for one installment-sale contract, identified by a sale id. It shows the totals,
 * the schedule, the payments tied to that sale, the CCP dossier number and any failure status.
 * From it the user can record or delete payments, change the dossier, mark a failure or
 * reactivate, and open documents. Handlers call the Contexte services and, after a change, call
 * Actualiser, which reloads the contract and redraws every field from it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

public partial class FenetreContrat : Window
{
    private readonly int _venteId;
    private readonly Formulaire _formulaire;
    /// <summary>
    /// Set only by Actualiser, so it holds the last loaded state; Encaisser and the document
    /// handlers read it.
    /// </summary>
    private Contrat _contrat;

    public FenetreContrat(int venteId)
    {
        InitializeComponent();
        _venteId = venteId;

        // Maps error keys to controls so Formulaire can flag the matching field; the keys must
        // match those in service results.
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, Control>
        {
            ["Montant"] = ChampMontant, ["Date"] = ChampDate,
            ["Mode"] = ChampMode, ["Commentaire"] = ChampCommentaire,
        });

        // Mêmes clés Modes.* que pour les paiements normaux : pas de
        // deuxième jeu de libellés à tenir en synchronisation.
        ChampMode.ItemsSource = ModesPaiement.Tous.ToDictionary(m => m, m => Langue.Instance[$"Modes.{m}"]);
        ChampMode.SelectedValue = "ccp";
        // DisplayDateEnd set to today keeps future dates out of the calendar.
        ChampDate.SelectedDate = ChampDate.DisplayDateEnd = DateTime.Today;

        // Runs in the constructor, so a sale with no contract makes construction throw.
        Actualiser();
    }

    // ------------------------------------------------------------------
    // Affichage
    // ------------------------------------------------------------------

    private void Actualiser()
    {
        // Reloaded on every refresh rather than patched, so the view matches what the service now
        // returns.
        _contrat = Contexte.Facilite.Contrat(_venteId)
            ?? throw new InvalidOperationException("Erreur.Introuvable");
        var c = _contrat;

        Title = Titre.Text = $"{c.Numero} — {c.Client}";
        SousTitre.Text = Langue.Instance.Format("Facilite.SousTitre",
            c.DateVente.ToString("dd/MM/yyyy"), c.NbTranches,
            c.Majoration.ToString("0.##", Nombres.Culture), c.Ccp ?? "—",
            Langue.Instance[$"Facilite.Statuts.{c.Statut}"]);

        Total.Text   = Nombres.Montant(c.MontantTotal);
        Apport.Text  = Nombres.Montant(c.Apport);
        Paye.Text    = Nombres.Montant(c.Paye);
        Reste.Text   = Nombres.Montant(c.Reste);
        InfoArrondi.Text       = c.Etat.Arrondi > 0 ? Langue.Instance.Format("Facilite.ArrondiAbandonne", c.Etat.Arrondi) : "";
        InfoArrondi.Visibility = c.Etat.Arrondi > 0 ? Visibility.Visible : Visibility.Collapsed;

        Echeancier.ItemsSource = c.Etat.Echeances;
        // History is loaded per client and kept only for lines whose VenteNumero equals this
        // contract's number.
        Versements.ItemsSource = Contexte.Paiements.Historique(c.ClientId)
            .Where(p => p.VenteNumero == c.Numero).ToList();

        ChampDossier.Text = c.DossierCcp ?? "";

        var echec = c.Statut == "echec";
        BandeauEchec.Visibility = echec ? Visibility.Visible : Visibility.Collapsed;
        if (echec)
        {
            // Failure details live on the sale record; if it is not found, the banner text is left
            // as it was.
            var v = Contexte.Ventes.Obtenir(_venteId);
            if (v is not null)
                TexteEchec.Text = Langue.Instance.Format("Facilite.BandeauEchec",
                    v.EchecDate!.Value.ToString("dd/MM/yyyy"),
                    Langue.Instance[$"Facilite.MotifsEchec.{v.EchecMotif}"], c.Reste)
                    + (v.EchecCommentaire is { } com ? $" — {com}" : "");
        }
        // Offered only when the contract is not already failed and money is still owed.
        BoutonEchec.Visibility = !echec && c.Reste > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Same Reste <= 0 test as DocSolde, so the label matches the document that opens:
        // settlement certificate or reminder letter.
        BoutonSolde.Content = Langue.Instance[c.Reste <= 0 ? "Doc.attestationSolde" : "Doc.lettreRelance"];
        BoutonSolde.ToolTip = Langue.Instance["Doc.aideSolde"];

        // Proposer le montant du mois en cours, ou à défaut le premier
        // impayé : c'est le cas d'usage le plus fréquent.
        var finMois = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1);
        // Counts every unpaid instalment due by month end, overdue ones included: 3000 left from
        // February plus 5000 for March proposes 8000.
        var dueMois = c.Etat.Echeances.Where(e => e.Reste > 0 && e.DateEcheance <= finMois).Sum(e => e.Reste);
        // With nothing due this month, falls back to the next instalment's remainder, then to the
        // whole balance.
        var propose = dueMois > 0 ? dueMois : c.Etat.Prochaine?.Reste ?? c.Reste;
        ChampMontant.Text = propose > 0 ? propose.ToString(Nombres.Culture) : "";
        AideMontant.Text = Langue.Instance.Format("Facilite.AideVirement", c.Reste, 5m);
        BoutonEncaisser.IsEnabled = c.Reste > 0;
    }

    /// <summary>
    /// Enregistre un versement sur le contrat.
    /// </summary>
    private void Encaisser(object sender, RoutedEventArgs e)
    {
        Message.Visibility = Visibility.Collapsed;
        // An unreadable amount stops here, before any confirmation prompt.
        if (!Nombres.LireMontant(ChampMontant.Text, out var montant))
        { _formulaire.Afficher("Montant", "Erreur.MontantIllisible"); return; }

        // A false answer returns with nothing recorded.
        if (!Messages.ConfirmerVersementMemeMois(_contrat.ClientId, _venteId, ChampDate.SelectedDate ?? DateTime.Today))
            return;

        // Date falls back to today when none is picked; the mode is null if nothing is selected.
        var resultat = Contexte.Paiements.Encaisser(_contrat.ClientId, _venteId, montant,
            ChampDate.SelectedDate ?? DateTime.Today,
            ChampMode.SelectedValue as string, ChampCommentaire.Text, Contexte.Utilisateur?.Id);
        if (!resultat.Ok) { _formulaire.Afficher(resultat.Erreurs); return; }

        // Cleared only on success; Actualiser then proposes a new amount, and the message is set
        // after it so the refresh does not hide it.
        _formulaire.Effacer();
        ChampCommentaire.Clear();
        Actualiser();
        Message.Text       = Langue.Instance.Format("Dettes.Encaisse", montant);
        Message.Visibility = Visibility.Visible;
    }

    private void SupprimerVersement(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the grid row; anything other than a LignePaiement is
        // ignored.
        if (((FrameworkElement)sender).DataContext is not LignePaiement ligne) return;
        if (!Messages.Confirmer(Langue.Instance.Format("Dettes.ConfirmerSuppression", ligne.Montant, ligne.Date.ToString("dd/MM/yyyy")))) return;
        Contexte.Paiements.SupprimerPaiement(ligne.Id);
        Actualiser();
    }

    private void EnregistrerDossier(object sender, RoutedEventArgs e)
    {
        ErreurDossier.Visibility = Visibility.Collapsed;
        var n = ChampDossier.Text.Trim();
        // Confirmer avant d'écraser un N° de dossier existant.
        if (_contrat.DossierCcp is { } ancien && ancien != n)
        {
            // Empty text picks the erase wording; cancelling puts the old number back in the
            // field.
            if (!Messages.Confirmer(Langue.Instance.Format(n.Length == 0 ? "Facilite.DossierEffacer" : "Facilite.DossierModifier", ancien, n)))
            { ChampDossier.Text = ancien; return; }
        }
        var resultat = Contexte.Facilite.ChangerDossier(_venteId, n);
        // Each error is localized from its key and arguments and shown one per line.
        if (!resultat.Ok)
        { ErreurDossier.Text = string.Join("\n", resultat.Erreurs.Select(x => Langue.Instance.Format(x.Cle, x.Arguments))); ErreurDossier.Visibility = Visibility.Visible; return; }
        Actualiser();
    }

    private void MarquerEchec(object sender, RoutedEventArgs e)
    {
        // Refreshes only when the failure dialog returns true.
        if (new FenetreEchec(_contrat) { Owner = this }.ShowDialog() == true) Actualiser();
    }

    private void Reactiver(object sender, RoutedEventArgs e)
    {
        if (!Messages.Confirmer(Langue.Instance["Facilite.ConfirmerReactiver"])) return;
        var resultat = Contexte.Facilite.Reactiver(_venteId);
        if (!resultat.Ok) Messages.Erreur(string.Join("\n", resultat.Erreurs.Select(x => Langue.Instance.Format(x.Cle, x.Arguments))));
        // Refreshes even after an error, so the view shows the stored state.
        Actualiser();
    }

    // ------------------------------------------------------------------
    // Documents
    // ------------------------------------------------------------------

    private void Facture(object sender, RoutedEventArgs e) => new FenetreFacture(_venteId) { Owner = this }.ShowDialog();
    private void DocContrat(object sender, RoutedEventArgs e) => FenetreDocument.Contrat(this, _venteId, _contrat.Numero);
    private void DocEcheancier(object sender, RoutedEventArgs e) => FenetreDocument.Echeancier(this, _venteId, _contrat.Numero);
    private void DocCcp(object sender, RoutedEventArgs e) => FenetreDocument.AutorisationCcp(this, _venteId, _contrat.Numero);

    /// <summary>
    /// The last argument is true once the balance is settled.
    /// </summary>
    private void DocSolde(object sender, RoutedEventArgs e)
        => FenetreDocument.SoldeOuRelance(this, _venteId, _contrat.Numero, _contrat.Reste <= 0);

    private void DocRecu(object sender, RoutedEventArgs e)
    {
        // Same row lookup as SupprimerVersement; the receipt is built from the payment id.
        if (((FrameworkElement)sender).DataContext is LignePaiement ligne)
            FenetreDocument.Recu(this, ligne.Id);
    }

    private void Fermer(object sender, RoutedEventArgs e) => Close();
}
