/*
 * Lists the clients that match the search box. Dialogs create or edit a client, and the list
 * reloads when a dialog returns true, when the language changes, or when a deletion succeeds.
 * Clients marked Passage are listed but left out of the count, and they cannot be deleted.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues.Pages;

public partial class PageClients : UserControl
{
    public PageClients()
    {
        InitializeComponent();

        //=== Évènements : recherche, mise à jour , ouverture d’un client ============
        Loaded+=(_,_)=>
        {
            Actualiser();
            Filtre.Focus();
        };
        // Any language change reruns Actualiser so the translated count is rebuilt. The empty
        // property name listens to every property, and the weak event manager keeps the language
        // object from holding the page alive.
        PropertyChangedEventManager.AddHandler(Langue.Instance,(_,_)=>Actualiser(),"");
    }

    /// <summary>Recharge la liste selon le contenu de la recherche.</summary>
    private void Actualiser(object? sender = null, RoutedEventArgs? e = null)
    {
        // The language handler can fire before the page loads. Loaded runs Actualiser itself once
        // the controls are ready.
        if (!IsLoaded)
        {
            return;
        }

        var liste = Contexte.Clients.Lister(Filtre.Text);
        Liste.ItemsSource = liste;
        // For example, 10 rows with one Passage client give a count of 9.
        Compte.Text       = Langue.Instance.Format("Clients.Compte",
                             liste.Count(c => !c.Passage));
    }

    //=== Actions =============================================================

    private void Nouveau(object sender,RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new client, while Modifier passes the selected
        // client's id.
        var fenetre=new FenetreClient(null){Owner=Window.GetWindow(this)};
        if(fenetre.ShowDialog()==true){
            Actualiser();
        }
    }

    private void Modifier(object sender,RoutedEventArgs e)
    {
        if(Liste.SelectedItem is not Client client){
            return;
        }
        var fenetre=new FenetreClient(client.Id){Owner=Window.GetWindow(this)};
        if(fenetre.ShowDialog()==true){
            Actualiser();
        }
    }

    private void Supprimer(object sender,RoutedEventArgs e)
    {
        if(Liste.SelectedItem is not Client client){
            return;
        }
        // Passage clients are refused before any confirmation is asked.
        if(client.Passage){
            Messages.Erreur(Langue.Instance["Erreur.PassageProtege"]);
            return;
        }
        if(!Messages.Confirmer(Langue.Instance.Format("Clients.ConfirmerSuppression",client.NomComplet))){
            return;
        }

        var r=Contexte.Clients.Supprimer(client.Id);
        if(!r.Ok){
            // Each error key is translated with its arguments, and all errors are shown in one
            // message, one per line.
            Messages.Erreur(string.Join("\n",r.Erreurs.Select(x=>Langue.Instance.Format(x.Cle,x.Arguments))));
            return;
        }
        Actualiser();
    }
}
