/*
 * Builds the settings tabs in code. The Magasin tab is added for every user, and the Email and
 * Licence tabs only for a user whose Role is "admin".
 */
using GestionMagazine.App.Outils;
using System.Windows;
using System.Windows.Controls;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Onglets de paramétrage</summary>
public class PageParametres : UserControl
{
    public PageParametres()
    {
        TabControl onglets = new()
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 12, 0, 0)
        };
        // Magasin : les informations et l'apparence de vos documents.
        onglets.Items.Add(Onglet("Menu.Magasin", new PageMagasin()));
        // Email et licence : réservés à l'administrateur.
        if (Services.Contexte.Utilisateur is { Role: "admin" })
        {
            // A null user also fails the pattern, so these tabs appear only for a signed-in admin.
            onglets.Items.Add(Onglet("Menu.Email", new PageEmail()));
            onglets.Items.Add(Onglet("Licence.Onglet", new PageLicence()));
        }
        Content = onglets;
    }

    private static TabItem Onglet(string cle, UIElement contenu)
    {
        // The binding path "[Menu.Magasin]" calls the indexer of Langue.Instance with the key, so
        // the header shows the translated text rather than the key itself.
        TextBlock entete = new();
        // Libellé traduit : il suit le changement de langue de l'interface.
        entete.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding($"[{cle}]")
            {
                Source = Langue.Instance,
                Mode = System.Windows.Data.BindingMode.OneWay
            });
        return new TabItem
        {
            Header = entete,
            Content = contenu,
            Padding = new Thickness(14, 6, 14, 6)
        };
    }
}
