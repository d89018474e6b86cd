using System;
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
    /// Compared on every read, so the marker follows the current user; a null user matches no row.
    /// </summary>
    public string Nom                           => C.Nom+(C.Id==Contexte.Utilisateur?.Id
                                                          ?" ("+Langue.Instance["Comptes.vous"]+")"
                                                          :"");
    public string Email                         => C.Email;
    /// <summary>
    /// Any role other than "admin" is shown as a seller.
    /// </summary>
    public string RoleTexte                     => Langue.Instance[C.Role=="admin"?"Comptes.roles.admin":"Comptes.roles.vendeur"];
    public string EcransTexte                   => C.Role=="admin"?Langue.Instance["Comptes.tousEcrans"]:C.NbEcrans.ToString();
    public string StatutTexte{get{
        // A lock time takes precedence over the active flag; only the hour and minute are shown.
        if(C.BloqueJusqua is DateTime jusqua){
            return Langue.Instance.Format("Comptes.bloqueJusqua",jusqua.ToString("HH:mm"));
        }
        return Langue.Instance[C.Actif?"Comptes.actif":"Comptes.inactif"];
    }}
    public DateTime? DerniereConnexion          => C.DerniereConnexion;
}
