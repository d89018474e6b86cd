/*
 * Edits one product in a dialog. The constructor either fills defaults for a new product or loads
 * an existing one and shows its stock summary. Enregistrer parses the numeric fields, sends a
 * SaisieProduit to Contexte.Produits and sets DialogResult on success. Parse errors and save
 * errors both go to the Formulaire, keyed by field name.
 */
using System;
using System.Linq;
using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

public partial class FenetreProduit : Window
{
    /// <summary>
    /// Zero means a new product, because the constructor maps a null id to 0.
    /// </summary>
    private readonly int _id;
    private readonly Formulaire _formulaire;
    public int? IdEnregistre { get; private set; }

    public FenetreProduit(int? id)
    {
        InitializeComponent();
        _id = id ?? 0;
        // The keys are the field names passed to Afficher, both here and in the save result's
        // errors.
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, System.Windows.Controls.Control>
        {
            ["Nom"] = ChampNom, ["Reference"] = ChampReference, ["Unite"] = ChampUnite,
            ["PrixAchat"] = ChampPrixAchat, ["PrixVente"] = ChampPrixVente,
            ["SeuilAlerte"] = ChampSeuil, ["CodesBarres"] = ChampCodes
        });
        Title = Titre.Text = Langue.Instance[_id == 0 ? "Produits.Nouveau" : "Produits.Modifier"];
        if (_id == 0)
        {
            ChampUnite.Text = "pièce";
            ChampSeuil.Text = "5";
            ChampActif.IsChecked = true;
        }
        else
        {
            // An unknown id throws rather than opening an empty form.
            var p = Contexte.Produits.Obtenir(_id) ?? throw new InvalidOperationException("Erreur.Introuvable");
            ChampNom.Text = p.Nom;
            ChampReference.Text = p.Reference;
            ChampUnite.Text = p.Unite;
            ChampPrixAchat.Text = p.PrixAchat.ToString(Nombres.Culture);
            ChampPrixVente.Text = p.PrixVente.ToString(Nombres.Culture);
            ChampSeuil.Text = p.SeuilAlerte.ToString(Nombres.Culture);
            ChampActif.IsChecked = p.Actif;
            ChampCodes.Text = string.Join(Environment.NewLine, p.CodesBarres.Select(c => c.Code));
            TexteStock.Text = Langue.Instance.Format("Produits.InfoStock", p.QuantiteStock, p.Unite, Nombres.Montant(p.PrixAchatMoyen));
            InfosStock.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => ChampNom.Focus();
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        // Checking stops at the first unreadable field, so only one error shows and nothing is
        // saved.
        if (!Nombres.LireMontant(ChampPrixAchat.Text, out var achat)) { _formulaire.Afficher("PrixAchat", "Erreur.MontantIllisible"); return; }
        if (!Nombres.LireMontant(ChampPrixVente.Text, out var vente)) { _formulaire.Afficher("PrixVente", "Erreur.MontantIllisible"); return; }
        if (!Nombres.LireEntier(ChampSeuil.Text, out var seuil)) { _formulaire.Afficher("SeuilAlerte", "Erreur.NombreIllisible"); return; }
        var r = Contexte.Produits.Enregistrer(new SaisieProduit
        {
            Id = _id, Nom = ChampNom.Text, Reference = ChampReference.Text, Unite = ChampUnite.Text,
            PrixAchat = achat, PrixVente = vente, SeuilAlerte = seuil, Actif = ChampActif.IsChecked == true,
            CodesBarres = [.. ChampCodes.Text.Split(['\r', '\n', ';', ','], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)]
        });
        if (!r.Ok) { _formulaire.Afficher(r.Erreurs); return; }
        // IdEnregistre is set before DialogResult, which closes a dialog opened with ShowDialog,
        // so the caller can read the saved id.
        IdEnregistre = r.Id; DialogResult = true;
    }
}
