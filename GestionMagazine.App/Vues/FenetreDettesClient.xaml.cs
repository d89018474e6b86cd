/*
 * Shows one customer's debt position and records payments against it. The constructor loads the
 * customer, sets up the payment-mode list and date defaults, then calls Actualiser. Actualiser
 * rebuilds the invoices, payment history, balance, credit text and invoice selector from a fresh
 * allocation. Encaisser and SupprimerPaiement call Actualiser after changing payments so the
 * display matches them. Row buttons open a receipt or an invoice.
 */
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues;

public partial class FenetreDettesClient : Window
{
    private readonly int _clientId;
    private readonly Formulaire? _formulaire;
    /// <summary>
    /// Replaced by each Actualiser call with a new result of Allouer.
    /// </summary>
    private AllocationClient? _allocation;

    public FenetreDettesClient(int clientId)
    {
        InitializeComponent();
        _clientId = clientId;
        // Keys are the field names passed to Afficher, both directly and through the error list
        // returned by the payment service.
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, Control>
        {
            ["Montant"]=ChampMontant, ["Date"]=ChampDate, ["Mode"]=ChampMode, ["Vente"]=ChampVente, ["Commentaire"]=ChampCommentaire
        });

        // An unknown id aborts construction with an exception instead of opening an empty window.
        var c=Contexte.Clients.Obtenir(clientId)??throw new InvalidOperationException(Langue.Instance["Erreur.Introuvable"]);
        Title=Titre.Text=c.NomComplet;
        ChampMode.ItemsSource=ModesPaiement.Tous.ToDictionary(m=>m, m=>Langue.Instance["Modes."+m]);
        ChampMode.SelectedValue="especes";
        ChampDate.SelectedDate=DateTime.Today;
        // Dates after today cannot be picked.
        ChampDate.DisplayDateEnd=DateTime.Today;
        Actualiser();
        Loaded+=(_,_)=>ChampMontant.Focus();
    }

    private void Actualiser()
    {
        _allocation=Contexte.Paiements.Allouer(_clientId);
        // Newest invoices first; on equal dates the higher Id comes first.
        Factures.ItemsSource=_allocation.Ventes.OrderByDescending(v=>v.DateVente).ThenByDescending(v=>v.Id).ToList();
        Paiements.ItemsSource=Contexte.Paiements.Historique(_clientId);
        // A negative balance is shown as zero, and the credit line stays empty unless
        // CreditRestant is positive.
        Solde.Text=Langue.Instance.Format("Dettes.SoldeTexte", Nombres.Montant(Math.Max(0, _allocation.SoldeDu)));
        Credit.Text=_allocation.CreditRestant>0?Langue.Instance.Format("Dettes.CreditTexte", Nombres.Montant(_allocation.CreditRestant)):"";

        // The first choice, with a null Id, is not tied to one invoice and suggests the whole
        // balance clamped at zero; only invoices with something left follow it.
        var choix=new List<ChoixVente> { new(null, Langue.Instance["Dettes.ToutesFactures"], Math.Max(0,_allocation.SoldeDu)) };
        choix.AddRange(_allocation.Ventes.Where(v=>v.MontantRestant>0)
            .Select(v=>new ChoixVente(v.Id, Langue.Instance.Format("Dettes.ChoixVente", v.Numero, v.DateVente.ToString("dd/MM/yyyy"), Nombres.Montant(v.MontantRestant)), v.MontantRestant)));
        ChampVente.ItemsSource=choix;
        ChampVente.SelectedIndex=0;
    }

    private void VenteChoisie(object sender, SelectionChangedEventArgs e)
    {
        if(ChampVente.SelectedItem is not ChoixVente c)return;
        // With 1200.50 left on the chosen invoice, the field gets 1200.50 in the culture's format;
        // a zero remainder leaves it empty.
        ChampMontant.Text=c.Reste>0?c.Reste.ToString(Nombres.Culture):"";
        AideMontant.Text=c.Id is null?Langue.Instance["Dettes.AideGeneral"]:Langue.Instance.Format("Dettes.AideCible", Nombres.Montant(5m));
    }

    private void Encaisser(object sender, RoutedEventArgs e)
    {
        Message.Visibility=Visibility.Collapsed;
        // An unreadable amount stops here, before any confirmation or service call.
        if(!Nombres.LireMontant(ChampMontant.Text, out var montant))
        {
            _formulaire!.Afficher("Montant", "Erreur.MontantIllisible");
            return;
        }
        var cible=ChampVente.SelectedItem as ChoixVente;
        // The user can cancel at the same-month warning; the check and the payment use the same
        // fallback to today.
        if(!Messages.ConfirmerVersementMemeMois(_clientId, cible?.Id, ChampDate.SelectedDate??DateTime.Today))return;
        var r=Contexte.Paiements.Encaisser(_clientId, cible?.Id, montant, ChampDate.SelectedDate??DateTime.Today,
            ChampMode.SelectedValue as string, ChampCommentaire.Text, Contexte.Utilisateur?.Id);
        // On failure the inputs are kept so the user can correct them.
        if(!r.Ok)
        {
            _formulaire!.Afficher(r.Erreurs);
            return;
        }
        // Only after success are the errors and comment cleared; the refresh also resets the
        // selector to its first choice.
        _formulaire!.Effacer();
        ChampCommentaire.Clear();
        Actualiser();
        Message.Text=Langue.Instance.Format("Dettes.Encaisse", Nombres.Montant(montant));
        Message.Visibility=Visibility.Visible;
    }

    private void Recu(object sender, RoutedEventArgs e)
    {
        // These buttons sit in payment rows, so the row's DataContext identifies the payment.
        if(((FrameworkElement)sender).DataContext is LignePaiement l)FenetreDocument.Recu(this, l.Id);
    }

    private void SupprimerPaiement(object sender, RoutedEventArgs e)
    {
        if(((FrameworkElement)sender).DataContext is not LignePaiement l)return;
        if(!Messages.Confirmer(Langue.Instance.Format("Dettes.ConfirmerSuppression", Nombres.Montant(l.Montant), l.Date.ToString("dd/MM/yyyy"))))return;
        Contexte.Paiements.SupprimerPaiement(l.Id);
        Actualiser();
    }

    private void VoirFacture(object sender, RoutedEventArgs e)
    {
        // Nothing opens when no invoice row is selected.
        if(Factures.SelectedItem is EtatVente v)new FenetreFacture(v.Id){Owner=this}.ShowDialog();
    }

    /// <summary>
    /// Id is null for the all-invoices choice; Reste is the amount put in the amount field.
    /// </summary>
    private record ChoixVente(int? Id, string Libelle, decimal Reste);
}
