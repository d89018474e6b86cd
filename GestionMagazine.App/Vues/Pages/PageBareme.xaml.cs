/*
 * Edits the installment schedule, where each option is a number of installments plus a surcharge
 * read from and saved to Contexte.Facilite. A form beside the list creates an option when _id is 0
 * and edits the selected one otherwise. Selecting a row copies it into the form. Saving parses
 * both fields, hands them to the service, and on success reloads the list and resets the form.
 * Deleting needs a selected option and a confirmation.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.Domaine;

namespace GestionMagazine.App.Vues.Pages;

public partial class PageBareme : UserControl{

    /// <summary>
    /// Maps the error keys "NbTranches" and "Majoration" to their fields, so errors from parsing or
    /// from the service appear next to the matching input.
    /// </summary>
    private readonly Formulaire _formulaire;
    /// <summary>
    /// 0 means a new option; otherwise this is the id of the option being edited, which both saving
    /// and deleting send to the service.
    /// </summary>
    private int _id;

    public PageBareme(){
        InitializeComponent();
        _formulaire=new Formulaire(ZoneErreurs,new Dictionary<string,Control>{
            ["NbTranches"]=ChampNb,
            ["Majoration"]=ChampMajoration,
        });
        Actualiser();
    }

    //=== Lecture ===============================================================

    private void Actualiser(){
        Liste.ItemsSource=Contexte.Facilite.Bareme();
    }

    //=== Sélection d'une option ================================================

    private void Selection(object sender,SelectionChangedEventArgs e){
        // This also fires when the selection is cleared, for example by Vider, and a null item
        // leaves the form untouched.
        if(Liste.SelectedItem is not BaremeFacilite f){
            return;
        }
        _id=f.Id;
        ChampNb.Text=f.NbTranches.ToString();
        // Shows at most two decimals with no trailing zeros: 2.50 shows as "2.5" and 3 as "3".
        ChampMajoration.Text=f.Majoration.ToString("0.##",Nombres.Culture);
        TitreForm.Text=Langue.Instance["Bareme.Modifier"];
        BoutonSupprimer.IsEnabled=true;
    }

    //=== Formulaire ============================================================

    private void Vider(object sender=null,RoutedEventArgs? e=null){
        _id=0;
        ChampNb.Clear();
        ChampMajoration.Clear();
        TitreForm.Text=Langue.Instance["Bareme.Nouvelle"];
        BoutonSupprimer.IsEnabled=false;
        Liste.SelectedItem=null;
        _formulaire.Effacer();
    }

    //=== Enregistrement ========================================================

    private void Enregistrer(object sender,RoutedEventArgs e){
        // Each field is parsed in turn, and the first unreadable one stops the save with its own
        // error. The service is called only once both fields parse.
        if(!Nombres.LireEntier(ChampNb.Text,out int tranches)){
            _formulaire.Afficher("NbTranches","Erreur.NombreIllisible");
            return;
        }
        if(!Nombres.LireMontant(ChampMajoration.Text,out decimal majoration)){
            _formulaire.Afficher("Majoration","Erreur.MontantIllisible");
            return;
        }

        // An _id of 0 creates an option; any other value updates that option. Validation errors
        // from the service are shown through the field mapping.
        var r=Contexte.Facilite.EnregistrerOption(_id,tranches,majoration);
        if(!r.Ok){
            _formulaire.Afficher(r.Erreurs);
            return;
        }
        // The reload comes before Vider so the list already holds the saved option when the
        // selection is cleared.
        Actualiser();
        Vider();
    }

    //=== Suppression ===========================================================

    private void Supprimer(object sender,RoutedEventArgs e){
        // With nothing selected, or after a reset, there is no option to delete.
        if(_id==0){
            return;
        }
        if(!Messages.Confirmer(Langue.Instance["Bareme.ConfirmerSuppression"])){
            return;
        }

        Contexte.Facilite.SupprimerOption(_id);
        Actualiser();
        Vider();
    }
}
