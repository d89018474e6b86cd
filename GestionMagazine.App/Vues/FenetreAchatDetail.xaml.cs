/*
 * Shows a read-only summary of one purchase: header, lines and total, all reloaded from
 * Contexte.Achats by Charger. Editing opens FenetreAchat on the same id; after a successful save
 * the window reloads and sets Modifie so the owner can refresh. Printing uses the id and the
 * number kept from the last load.
 */
using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;

namespace GestionMagazine.App.Vues;

public partial class FenetreAchatDetail : Window
{
    private readonly int _id;
    private string _numero = "";

    /// <summary>Vrai quand l'achat a été modifié depuis l'ouverture de la fenêtre.</summary>
    public bool Modifie { get; private set; }

    public FenetreAchatDetail(int id)
    {
        InitializeComponent();
        _id = id;
        Charger();
    }

    private void Charger()
    {
        // Also runs after an edit, so it throws if the purchase can't be reloaded.
        Achat a = Contexte.Achats.Obtenir(_id) ?? throw new InvalidOperationException(Langue.Instance["Erreur.Introuvable"]);
        _numero = a.Numero;
        Title = Titre.Text = Langue.Instance.Format("Achats.Detail", a.Numero);
        SousTitre.Text = Langue.Instance.Format("Achats.InfoDetail",
            a.Fournisseur?.Nom ?? "", a.DateAchat.ToString("dd/MM/yyyy"), a.Lignes.Count, a.Lignes.Sum(l => l.Quantite));
        Lignes.ItemsSource = a.Lignes;
        Total.Text = Nombres.Montant(a.MontantTotal);
    }

    private void Imprimer(object sender, RoutedEventArgs e)
        => FenetreDocument.BonAchat(this, _id, _numero);

    private void Modifier(object sender, RoutedEventArgs e)
    {
        var fenetre = new FenetreAchat(_id) { Owner = this };
        if (fenetre.ShowDialog() != true)
            return;
        Modifie = true;
        Charger();
    }
}
