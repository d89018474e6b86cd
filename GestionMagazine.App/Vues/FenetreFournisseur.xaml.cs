/*
 * Window for creating or editing a supplier. A null id becomes 0 and means a new supplier;
 * otherwise the constructor loads the existing supplier into the fields. Enregistrer sends the
 * form as a Fournisseur to Contexte.Fournisseurs, shows any errors beside their fields, and on
 * success records the saved id and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>
/// Création ou modification d'un fournisseur : nom, téléphone, e-mail et adresse.
/// </summary>
public partial class FenetreFournisseur : Window
{
    private readonly int _id;
    private readonly Formulaire _formulaire;

    public int? IdEnregistre { get; private set; }

    public FenetreFournisseur(int? id)
    {
        InitializeComponent();
        _id = id ?? 0;
        // The keys tie error names in the save result to the controls where Formulaire shows them.
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, Control>
        {
            ["Nom"] = ChampNom,
            ["Telephone"] = ChampTelephone,
            ["Email"] = ChampEmail,
            ["Adresse"] = ChampAdresse,
        });

        Title = Titre.Text = Langue.Instance[_id == 0 ? "Fournisseurs.Nouveau" : "Fournisseurs.Modifier"];
        if (_id != 0)
        {
            // An unknown id throws here, so the window never opens with blank fields for an
            // existing supplier.
            var f = Contexte.Fournisseurs.Obtenir(_id) ?? throw new InvalidOperationException(Langue.Instance["Erreur.Introuvable"]);
            ChampNom.Text = f.Nom;
            ChampTelephone.Text = f.Telephone ?? "";
            ChampEmail.Text = f.Email ?? "";
            ChampAdresse.Text = f.Adresse ?? "";
        }

        Loaded += delegate { ChampNom.Focus(); };
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        var resultat = Contexte.Fournisseurs.Enregistrer(new Fournisseur
        {
            Id = _id,
            Nom = ChampNom.Text,
            Telephone = ChampTelephone.Text,
            Email = ChampEmail.Text,
            Adresse = ChampAdresse.Text,
        });
        if (!resultat.Ok) { _formulaire.Afficher(resultat.Erreurs); return; }
        // Set only on success, so the caller can read the id of a newly created supplier.
        IdEnregistre = resultat.Id;
        DialogResult = true;
    }
}
