/*
 * Edits one client in a modal form, either creating one or loading an existing one for
 * modification. The constructor maps validation field names to their input controls and fills the
 * fields when an identifier is given. Saving sends every field back as a new client object. Errors
 * keep the window open and are shown through the form helper. On success the window records the
 * saved identifier and then closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;

namespace GestionMagazine.App.Vues;

/// <summary>Fenêtre d'ajout ou de modification d'un client.</summary>
public partial class FenetreClient : Window
{
    private readonly int _id;
    private readonly Formulaire _formulaire;

    /// <summary>Identifiant du client enregistré (<c>null</c> en cas d'annulation).</summary>
    public int? IdEnregistre { get; private set; }

    public FenetreClient(int? id)
    {
        InitializeComponent();
        // An identifier of 0 stands for "new client", and the title, the loading step and the
        // saved object all depend on it.
        _id = id ?? 0;

        // Each key is the field name expected in the save result's errors, so that an error can be
        // placed beside its control; a key that does not match reaches no control.
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, Control>
        {
            ["Nom"] = ChampNom,
            ["Prenom"] = ChampPrenom,
            ["NomAr"] = ChampNomAr,
            ["PrenomAr"] = ChampPrenomAr,
            ["Telephone"] = ChampTelephone,
            ["Email"] = ChampEmail,
            ["Adresse"] = ChampAdresse,
            ["Nin"] = ChampNin,
            ["NumeroCcp"] = ChampCcp,
            ["CleCcp"] = ChampCle,
            ["NumeroRib"] = ChampRib
        });

        // The same localized text is assigned both to the window title and to the heading text
        // block.
        Title = Titre.Text = Langue.Instance[_id == 0 ? "Clients.Nouveau" : "Clients.Modifier"];

        if (_id != 0)
        {
            // An unknown identifier aborts construction with an exception, so the caller must be
            // ready for the window not to open.
            var client = Contexte.Clients.Obtenir(_id) ?? throw new InvalidOperationException(Langue.Instance["Erreur.Introuvable"]);
            ChampNom.Text = client.Nom;
            // Optional properties may be null, so they become empty strings for the text boxes.
            ChampPrenom.Text = client.Prenom ?? "";
            ChampNomAr.Text = client.NomAr ?? "";
            ChampPrenomAr.Text = client.PrenomAr ?? "";
            ChampTelephone.Text = client.Telephone ?? "";
            ChampEmail.Text = client.Email ?? "";
            ChampAdresse.Text = client.Adresse ?? "";
            ChampNin.Text = client.Nin ?? "";
            ChampCcp.Text = client.NumeroCcp ?? "";
            ChampCle.Text = client.CleCcp ?? "";
            ChampRib.Text = client.NumeroRib ?? "";
        }

        Loaded += (_, _) => ChampNom.Focus();
    }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        // Every field is sent as raw text, and blank fields stay empty strings rather than null;
        // validation is left to the save service.
        var resultat = Contexte.Clients.Enregistrer(new Client
        {
            Id = _id,
            Nom = ChampNom.Text,
            Prenom = ChampPrenom.Text,
            NomAr = ChampNomAr.Text,
            PrenomAr = ChampPrenomAr.Text,
            Telephone = ChampTelephone.Text,
            Email = ChampEmail.Text,
            Adresse = ChampAdresse.Text,
            Nin = ChampNin.Text,
            NumeroCcp = ChampCcp.Text,
            CleCcp = ChampCle.Text,
            NumeroRib = ChampRib.Text
        });

        if (!resultat.Ok)
        {
            // When saving fails, the window stays open with the errors shown and IdEnregistre
            // stays null.
            _formulaire.Afficher(resultat.Erreurs);
            return;
        }

        // IdEnregistre is set before DialogResult because setting DialogResult closes the dialog,
        // and the caller reads the identifier after ShowDialog returns.
        IdEnregistre = resultat.Id;
        DialogResult = true;
    }
}
