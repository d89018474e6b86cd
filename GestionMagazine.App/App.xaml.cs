using System;
using System.IO;
using System.Windows;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.App.Vues;
using GestionMagazine.Donnees;
using GestionMagazine.Metier;

namespace GestionMagazine.App;

/// <summary>
/// Point d'entrée et démarrage : vérifie la base et les données, choisit
/// la première fenêtre puis ouvre l'espace de travail.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += ErreurNonGeree;

        try
        {
            // Sauvegarde la base AVANT d'appliquer une mise à jour de version (retour arrière sûr)
            if (File.Exists(Emplacements.Base) && Donnees.FabriqueContexte.MigrationsEnAttente())
                Services.Contexte.Sauvegarde.Sauvegarder();

            Donnees.FabriqueContexte.MettreAJourBase();       // crée/met à jour la base
            Services.Contexte.Clients.AssurerClientPassage();
            ParametresMagasin.AssurerDefauts(Services.Contexte.Parametres);
            // Arabic is used when no default language is stored.
            Langue.Instance.Changer(Services.Contexte.Parametres.Lire("langue_defaut") ?? "ar");
        }
        catch (System.Exception ex)
        {
            // Any failure while preparing the database or defaults is logged and shown, then the
            // application exits with code 1 before the licence check.
            Messages.Erreur(Langue.Instance.Format("Erreur.Inattendue", Services.Contexte.Journaliser(ex)));
            Shutdown(1);
            return;
        }

        if (!Services.Contexte.Licence.Etat().Autorise)
        {
            // Closing or cancelling activation ends the application without opening any window.
            if (new Vues.FenetreActivation().ShowDialog() != true) { Shutdown(); return; }
        }

        AfficherAccueil();
    }

    /// <summary>Ouvre la première fenêtre : installation pour un nouveau magasin, connexion sinon.</summary>
    public static void AfficherAccueil()
    {
        // With no account yet, installation opens instead of login.
        System.Windows.Window fenetre = Services.Contexte.Auth.ExisteUnCompte()
            ? new Vues.FenetreConnexion()
            : new Vues.FenetreInstallation();
        fenetre.Show();
    }

    /// <summary>Espace de travail : ouvre la fenêtre principale pour l'utilisateur connecté.</summary>
    public static void OuvrirPrincipale(Domaine.Utilisateur u)
    {
        Services.Contexte.Utilisateur = u;
        // The user's own language overrides the shop default set at startup.
        Langue.Instance.Changer(u.Langue);
        new Vues.FenetrePrincipale().Show();
    }

    /// <summary>Relance l'application.</summary>
    public static void Redemarrer()
    {
        var exe = Environment.ProcessPath;
        // When the executable path is unknown, the application still shuts down without
        // relaunching.
        if (exe != null) System.Diagnostics.Process.Start(exe);
        Current.Shutdown();
    }

    private void ErreurNonGeree(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Messages.Erreur(Langue.Instance.Format("Erreur.Inattendue", Services.Contexte.Journaliser(e.Exception)));
        // Marking it handled keeps the application running after an unhandled UI-thread error.
        e.Handled = true;       // l'application continue ; le détail est dans le journal
    }
}
