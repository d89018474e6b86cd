/*
 * Manages user accounts through a list of LigneCompte rows and a form that creates an account when
 * _id is 0 or edits the selected one. The permission checkboxes are built once at construction
 * from Droits.Attribuables and stored in _cases by permission key. Selecting an account ticks the
 * boxes from its permissions, and saving sends the ticked keys with the other fields as a
 * SaisieCompte. On success the list reloads with the saved account reselected and a created or
 * modified message appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>
/// Ligne de la liste des comptes : textes traduits.
/// </summary>
public record LigneCompte(ResumeCompte C)
{
    public int Id                               => C.Id;
    /// <summary>
    /// Marks the signed-in user's own row; Contexte.Utilisateur may be null, and then no row is
    /// marked.
    /// </summary>
    public string Nom                           => C.Nom+(C.Id==Contexte.Utilisateur?.Id
                                                          ?" ("+Langue.Instance["Comptes.vous"]+")"
                                                          :"");
    public string Email                         => C.Email;
    /// <summary>
    /// Any role other than "admin" is shown as the seller role.
    /// </summary>
    public string RoleTexte                     => Langue.Instance[C.Role=="admin"?"Comptes.roles.admin":"Comptes.roles.vendeur"];
    public string EcransTexte                   => C.Role=="admin"?Langue.Instance["Comptes.tousEcrans"]:C.NbEcrans.ToString();
    public string StatutTexte{get{
        // A lock time takes priority over the active flag, and only its hour and minutes are
        // shown.
        if(C.BloqueJusqua is DateTime jusqua){
            return Langue.Instance.Format("Comptes.bloqueJusqua",jusqua.ToString("HH:mm"));
        }
        return Langue.Instance[C.Actif?"Comptes.actif":"Comptes.inactif"];
    }}
    public DateTime? DerniereConnexion          => C.DerniereConnexion;
}

/// <summary>
/// Gestion des comptes : création, modification, cases à cocher des droits
/// (un groupe d'écrans coche aussi ceux qui en dépendent), réinitialisation
/// du mot de passe.
/// </summary>
public partial class PageComptes : UserControl
{
    private readonly Formulaire _formulaire;

    /// <summary>0 = nouveau, sinon compte en cours de modification.</summary>
    private int _id;

    /// <summary>Une case par droit cochable, indexée par son écran.</summary>
    private readonly Dictionary<string, CheckBox> _cases = new();

    public PageComptes()
    {
        InitializeComponent();

        // The "Ecrans" key points at the role picker, so permission errors appear there.
        _formulaire = new Formulaire(ZoneErreurs, new Dictionary<string, Control>
        {
            ["Nom"] = ChampNom,
            ["Email"] = ChampEmail,
            ["MotDePasse"] = ChampMdp,
            ["Ecrans"] = ChampRole
        });

        // The keys are the role values the form sets and reads through SelectedValue; the values
        // are the text shown to the user.
        ChampRole.ItemsSource = new Dictionary<string, string>
        {
            ["utilisateur"] = Langue.Instance["Comptes.roles.vendeur"],
            ["admin"] = Langue.Instance["Comptes.roles.admin"]
        };
        ChampLangue.ItemsSource = new Dictionary<string, string>
        {
            ["ar"] = "العربية",
            ["fr"] = "Français"
        };

        // The checkboxes must exist before Nouveau unticks them.
        ConstruireEcrans();
        Actualiser();
        // The page opens in creation mode.
        Nouveau(this, new());
    }

    /// <summary>
    /// Les écrans sont regroupés par section pour la liste ; les groupes n'y
    /// figurent pas, on les y trouve via ceux qu'ils contiennent.
    /// </summary>
    private void ConstruireEcrans()
    {
        // Entries are walked in order, and a header is added each time the section changes, so a
        // section gets a single header only if its entries are contiguous. An empty section uses
        // the main heading.
        string? section = null;
        foreach (var ecran in Droits.Attribuables)
        {
            if (ecran.Section != section)
            {
                section = ecran.Section;
                Ecrans.Children.Add(new TextBlock
                {
                    Text = Langue.Instance[section == "" ? "Comptes.principal" : section],
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("Gris"),
                    Margin = new Thickness(0, 6, 0, 2)
                });
            }

            // Le groupe coche également ce qu'il contient.
            var cible = Droits.SousDroitsDe(ecran.Cle).ToList();
            // An entry with sub-rights produces one box per sub-right and none for itself. For
            // example, a group with three sub-rights gives three boxes.
            var cases = cible.Count > 0 ? cible : [ecran];

            foreach (var droit in cases)
            {
                var case_ = new CheckBox
                {
                    Content = Langue.Instance[droit.CleTexte],
                    Margin = new Thickness(8, 2, 0, 2)
                };
                _cases[droit.Cle] = case_;
                Ecrans.Children.Add(case_);
            }
        }
    }

    private void Actualiser(int? selection = null)
    {
        var comptes = Contexte.Comptes.Lister().Select(c => new LigneCompte(c)).ToList();
        Liste.ItemsSource = comptes;
        // Reselecting the row runs Selection, which reloads the saved account into the form.
        if (selection is { } id)
            Liste.SelectedItem = comptes.FirstOrDefault(l => l.Id == id);
    }

    private void Selection(object sender, SelectionChangedEventArgs e)
    {
        // The full account is read again because the row holds only a summary; if the account is
        // not found, the form keeps its current content.
        if (Liste.SelectedItem is not LigneCompte ligne
            || Contexte.Comptes.Obtenir(ligne.Id) is not { } c)
            return;

        _id = c.Id;
        _formulaire.Effacer();
        TitreForm.Text = Langue.Instance.Format("Comptes.modifierTitre", c.Nom);
        ChampNom.Text = c.Nom;
        ChampEmail.Text = c.Email;
        ChampRole.SelectedValue = c.Role;
        ChampLangue.SelectedValue = c.Langue;
        ChampActif.IsChecked = c.Actif;

        // On compare aux droits résolus, pour qu'un cocher un groupe face
        // cocher ceux qu'il contient lorsqu'on rouvre.
        var droits = c.ListePermissions.ToHashSet();
        foreach (var (cle, case_) in _cases)
        {
            // Boxes that stand for sub-rights are ticked through Droits.Accorde, and all other
            // boxes by plain membership in the account's permissions.
            var ecran = Droits.SousDroits.FirstOrDefault(s => s.Cle == cle);
            case_.IsChecked = ecran is not null
                ? Droits.Accorde(droits, ecran)
                : droits.Contains(cle);
        }

        ChampMdp.Clear();
        ChampConfirmation.Clear();
        // When editing, both password fields start empty and the editing hint replaces the
        // password rule shown for new accounts.
        AideMdp.Text = Langue.Instance["Comptes.mdpInchange"];
    }

    private void Nouveau(object sender, RoutedEventArgs e)
    {
        _id = 0;
        Liste.SelectedItem = null;
        _formulaire.Effacer();
        Message.Visibility = Visibility.Collapsed;

        TitreForm.Text = Langue.Instance["Comptes.nouveau"];
        ChampNom.Clear();
        ChampEmail.Clear();
        ChampRole.SelectedValue = "utilisateur";
        ChampLangue.SelectedValue = "ar";
        ChampActif.IsChecked = true;
        foreach (var case_ in _cases.Values) case_.IsChecked = false;
        ChampMdp.Clear();
        ChampConfirmation.Clear();
        AideMdp.Text = Langue.Instance["Auth.mdpRegle"];
    }

    private void RoleChange(object sender, SelectionChangedEventArgs e)
    {
        // Admins see every screen, so the checkboxes are hidden and a note is shown instead. The
        // ticks are kept and are still sent on save.
        bool administrateur = (string?)ChampRole.SelectedValue == "admin";
        BlocEcrans.Visibility = administrateur ? Visibility.Collapsed : Visibility.Visible;
        AdminToutVoit.Visibility = administrateur ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToutCocher(object sender, RoutedEventArgs e) { foreach (var c in _cases.Values) c.IsChecked = true; }
    private void ToutDecocher(object sender, RoutedEventArgs e) { foreach (var c in _cases.Values) c.IsChecked = false; }

    private void Enregistrer(object sender, RoutedEventArgs e)
    {
        Message.Visibility = Visibility.Collapsed;
        // Missing selections fall back to "utilisateur" and "ar", the same defaults Nouveau sets.
        var saisie = new SaisieCompte
        {
            Id = _id,
            Nom = ChampNom.Text,
            Email = ChampEmail.Text,
            Role = (string?)ChampRole.SelectedValue ?? "utilisateur",
            Langue = (string?)ChampLangue.SelectedValue ?? "ar",
            Actif = ChampActif.IsChecked == true,
            Ecrans = _cases.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToList(),
            MotDePasse = ChampMdp.Password,
            Confirmation = ChampConfirmation.Password
        };

        // The signed-in user's id is passed along with the form as the account making the change.
        var resultat = Contexte.Comptes.Enregistrer(saisie, Contexte.Utilisateur.Id);
        if (!resultat.Ok)
        {
            _formulaire.Afficher(resultat.Erreurs);
            return;
        }

        // This is read before Actualiser because its reselection runs Selection, which sets _id to
        // the saved account. Read afterwards, a creation would be reported as a modification.
        bool creation = _id == 0;
        Actualiser(resultat.Id);
        Message.Text = Langue.Instance.Format(
            creation ? "Comptes.msg.cree" : "Comptes.msg.modifie",
            saisie.Nom.Trim());
        Message.Visibility = Visibility.Visible;
    }
}
