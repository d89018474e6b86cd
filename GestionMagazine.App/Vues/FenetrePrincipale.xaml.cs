using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.App.Vues.Pages;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>Fenêtre principale : barre latérale de navigation et zone de contenu. Le menu n'affiche
/// que les écrans autorisés pour l'utilisateur connecté.</summary>
public partial class FenetrePrincipale : Window
{
    private string _cleTitre = "";
    /// <summary>
    /// True only when logout was asked for. FermerSession then returns to the welcome screen
    /// instead of quitting.
    /// </summary>
    private bool _deconnexion;

    /// <summary>Sauvegarde automatique périodique, toutes les heures.</summary>
    private readonly DispatcherTimer _minuterieSauvegarde = new() { Interval = TimeSpan.FromHours(1) };

    public FenetrePrincipale()
    {
        InitializeComponent();
        NomUtilisateur.Text = Contexte.Utilisateur.Nom;

        var licence = Contexte.Licence.Etat();
        // The property pattern also rejects a null state, so the banner stays hidden then.
        if (licence is { EssaiEnCours: true })
        {
            TexteEssai.Text = Langue.Instance.Format("Licence.Essai", licence.JoursRestants);
            BandeauEssai.Visibility = Visibility.Visible;
        }

        ConstruireMenu();
        // First() throws if the user has no permitted screen at all.
        Ouvrir(Droits.EcransDe(Contexte.Utilisateur).First());

        // Le titre de la page suit le changement de langue.
        // The weak handler lets a closed window be collected after a logout.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(Langue.Instance, (_, _) => TitrePage.Text = Langue.Instance[_cleTitre], "");

        // The timer is stopped first so no tick can run during or after FermerSession, which sets
        // the user to null.
        Closing += (_, _) => { _minuterieSauvegarde.Stop(); FermerSession(); };
        _minuterieSauvegarde.Tick += (_, _) =>
        {
            // Errors are only logged, so a failed hourly backup never ends the session or reaches
            // the dispatcher.
            try { SauvegardeExterne.Automatique(); }
            catch (Exception ex) { Contexte.Journaliser(ex); }
        };
        _minuterieSauvegarde.Start();
    }

    /// <summary>Regroupe les accès par section ; un titre de section est placé avant chaque groupe.</summary>
    private void ConstruireMenu()
    {
        Menu.Children.Clear();
        string sectionPrecedente = "";
        foreach (var ecran in Droits.EcransDe(Contexte.Utilisateur))
        {
            // A header is added only when the section changes, so screens of one section must come
            // in a row or the header repeats. An empty section gets no header but still resets the
            // comparison.
            if (ecran.Section != sectionPrecedente && ecran.Section != "")
            {
                var titre = new TextBlock
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(138, 155, 176)),
                    FontSize = 12, Margin = new Thickness(18, 14, 18, 4)
                };
                titre.SetBinding(TextBlock.TextProperty, Traduit(ecran.Section));
                Menu.Children.Add(titre);
            }
            sectionPrecedente = ecran.Section;

            var libelle = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            libelle.SetBinding(TextBlock.TextProperty, Traduit(ecran.CleTexte));

            var bouton = new Button { Style = (Style)FindResource("BoutonMenu") };
            bouton.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = ecran.Icone, FontFamily = new FontFamily("Segoe MDL2 Assets"), VerticalAlignment = VerticalAlignment.Center },
                    libelle
                }
            };
            bouton.Click += (_, _) => Ouvrir(ecran);
            Menu.Children.Add(bouton);
        }
    }

    /// <summary>
    /// The indexer path "[key]" on Langue.Instance makes the text follow language changes with no
    /// further code.
    /// </summary>
    private static Binding Traduit(string cle) =>
        new("[" + cle + "]") { Source = Langue.Instance, Mode = BindingMode.OneWay };

    /// <summary>Ouvre un écran identifié par sa clé, dans la fenêtre principale actuellement
    /// ouverte. <paramref name="apres"/> est appelé avec la page nouvellement affichée.</summary>
    public static void Naviguer(string cleEcran, Action<UserControl>? apres = null)
    {
        // Nothing happens if no main window is open or if the key is not among the user's screens.
        // An unknown or forbidden key is ignored silently.
        var fenetre = Application.Current.Windows.OfType<FenetrePrincipale>().FirstOrDefault();
        var ecran = fenetre == null ? null
            : Droits.EcransDe(Contexte.Utilisateur).FirstOrDefault(e => e.Cle == cleEcran);
        if (ecran == null)
            return;
        fenetre!.Ouvrir(ecran);
        // If Ouvrir refused, Content is still the previous page, and apres would receive that
        // page.
        if (fenetre.Contenu.Content is UserControl page && apres != null)
            apres(page);
    }

    private void Ouvrir(Ecran ecran)
    {
        // Rights are checked again here because Naviguer and the constructor also reach this
        // method, not only the filtered menu.
        if (!Droits.PeutVoir(Contexte.Utilisateur, ecran.Cle))
        {
            Messages.Erreur(Langue.Instance["Erreur.AccesRefuse"]);
            return;
        }

        /* Les écrans déjà conçus sont ouverts directement ; les autres sont encore des
         * maquettes présentant leur rôle et les parties déjà disponibles. */
        UserControl page = ecran.Cle switch
        {
            "tableau" => new PageTableau(),
            "produits" => new PageProduits(),
            "clients" => new PageClients(),
            "fournisseurs" => new PageFournisseurs(),
            "achats" => new PageAchats(),
            "ventes" => new PageVentes(),
            "dettes" => new PageDettes(),
            "contrats" => new PageContrats(),
            "echeances" => new PageEcheances(),
            "import" => new PageImport(),
            "rapports" => new PageRapports(),
            "comptes" => new PageComptes(),
            "connexions" => new PageConnexions(),
            "bareme" => new PageBareme(),
            "stock" => new PageStock(),
            "magasin" => new PageParametres(),
            "sauvegarde" => new PageSauvegarde(),
            _ => new PageConstruction(ecran)
        };
        // A new page instance is built on every opening, so nothing is kept from a previous visit.
        AfficherPage(ecran.CleTexte, page);
    }

    private void AfficherPage(string cleTitre, UserControl page)
    {
        _cleTitre = cleTitre;
        TitrePage.Text = Langue.Instance[cleTitre];
        Contenu.Content = page;
    }

    /// <summary>
    /// This page is outside the rights list and always reachable.
    /// </summary>
    private void OuvrirMonCompte(object sender, RoutedEventArgs e)
        => AfficherPage("MonCompte.Titre", new PageMonCompte());

    /// <summary>La langue est une préférence de l'utilisateur : elle est rangée dans son compte et
    /// devient aussi la langue par défaut.</summary>
    private void ChangerLangue(object sender, RoutedEventArgs e)
    {
        var code = Langue.Instance.EstArabe ? "fr" : "ar";
        Langue.Instance.Changer(code);
        // The choice is stored in the account and in the in-memory user, so both agree until the
        // next login.
        Contexte.Auth.ChangerLangue(Contexte.Utilisateur.Id, code);
        Contexte.Utilisateur.Langue = code;
        /* Alignée sur ce choix : l'accueil s'ouvrira aussi dans cette langue. */
        Contexte.Parametres.Ecrire("langue_defaut", code);
    }

    private void Deconnecter(object sender, RoutedEventArgs e)
    {
        _deconnexion = true;
        Close();
    }

    /// <summary>A la fermeture de la session : déconnexion et sauvegarde externe, puis retour à
    /// l'accueil ou sortie de l'application.</summary>
    private void FermerSession()
    {
        try
        {
            Contexte.Auth.Deconnecter(Contexte.Utilisateur);
            SauvegardeExterne.Automatique();
        }
        catch (Exception ex) { Contexte.Journaliser(ex); }

        // This is cleared only after Deconnecter and the backup, which still use the current user.
        Contexte.Utilisateur = null;
        if (_deconnexion) App.AfficherAccueil();
        else Application.Current.Shutdown();
    }
}
