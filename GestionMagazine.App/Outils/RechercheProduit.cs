using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GestionMagazine.Domaine;
using GestionMagazine.App.Services;

namespace GestionMagazine.App.Outils;

/// <summary>
/// Recherche des produits dans les écrans de saisie : on tape, une liste de
/// suggestions apparaît, qu'on parcourt des flèches et dont on valide la ligne
/// surlignée d'un Entrée.
///
/// Un seul endroit pour ce comportement : chaque écran n'en garde que les
/// routines d'événements, qui passent leurs contrôles ici.
/// </summary>
public static class RechercheProduit
{
    /// <summary>Nombre maximal de suggestions proposées.</summary>
    private const int Proposees = 15;

    /// <summary>Texte tapé dans la zone : recherche sur un code ou un libellé.</summary>
    public static void Modifiee(TextBox champ, Popup suggestions, ListBox liste, TextBlock message)
    {
        message.Visibility = Visibility.Collapsed;
        string texte = champ.Text.Trim();
        // Under two characters no search runs; the message was already hidden above.
        if (texte.Length < 2) { suggestions.IsOpen = false; return; }
        var trouves = Contexte.Produits.Lister(texte, false).Take(Proposees).ToList();
        liste.ItemsSource = trouves;
        // First line highlighted so Enter without the arrows takes it.
        liste.SelectedIndex = trouves.Count > 0 ? 0 : -1;
        suggestions.IsOpen = trouves.Count > 0;
        // Aucune suggestion et aucun code exact : le produit est signalé introuvable
        if (trouves.Count == 0 && Contexte.Produits.TrouverParCode(texte) is null)
            Introuvable(message, texte);
    }

    /// <summary>Touche pressée dans la zone : choisir, entrer dans la liste ou la fermer.</summary>
    public static Produit? Touche(KeyEventArgs e, TextBox champ, Popup suggestions, ListBox liste, TextBlock message)
    {
        switch (e.Key)
        {
            case Key.Escape:
                suggestions.IsOpen = false;
                message.Visibility = Visibility.Collapsed;
                return null;

            case Key.Enter:
                // Handled even when nothing is found, so Enter goes no further.
                e.Handled = true;
                string texte = champ.Text.Trim();
                if (texte.Length == 0) return null;
                // Un code exact l'emporte
                Produit? direct = Contexte.Produits.TrouverParCode(texte);
                if (direct != null) return direct;
                // Liste ouverte : la ligne surlignée, sinon la première
                if (suggestions.IsOpen
                    && (liste.SelectedItem ?? liste.Items.Cast<object?>().FirstOrDefault())
                        is Produit dansListe)
                    return dansListe;
                // Closed even if it was not open: nothing to choose.
                suggestions.IsOpen = false;
                Introuvable(message, texte);
                // Tout sélectionner : la frappe qui suit remplace sans effacer à la main
                champ.SelectAll();
                return null;

            // Flèche bas : entrer dans la liste des suggestions
            case Key.Down
                when liste.Items.Count > 0 && champ.Text.Trim().Length >= 2:
                e.Handled = true;
                // Same two-character rule as the search, so the list matches the text.
                suggestions.IsOpen = true;
                EntrerDansListe(liste);
                break;
        }
        // Only Enter returns a product; Down and other keys give null.
        return null;
    }

    /// <summary>
    /// Touche pressée dans la liste des suggestions, qui a le focus : Entrée
    /// renvoie le produit surligné ; Échap, ou flèche haut sur la première
    /// ligne, rend le focus à la zone de saisie (Échap ferme aussi la liste).
    /// </summary>
    public static Produit? ToucheListe(KeyEventArgs e, TextBox champ, Popup suggestions, ListBox liste)
    {
        // Enter without a product selected is left unhandled.
        if (e.Key == Key.Enter && liste.SelectedItem is Produit produit)
        {
            e.Handled = true;
            return produit;
        }
        // && binds first: Escape always, Up only on the first line or with none selected.
        if (e.Key == Key.Escape
            || e.Key == Key.Up && liste.SelectedIndex <= 0)
        {
            e.Handled = true;
            if (e.Key == Key.Escape) suggestions.IsOpen = false;
            champ.Focus();
            // Caret at the end so typing continues after the text.
            champ.CaretIndex = champ.Text.Length;
        }
        return null;
    }

    private static void EntrerDansListe(ListBox liste)
    {
        liste.SelectedIndex = 0;
        // Only reached with at least one item, so Items[0] exists.
        liste.ScrollIntoView(liste.Items[0]!);
        // Generates the row containers so the first one can take focus.
        liste.UpdateLayout();
        if (liste.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem premier)
            premier.Focus();
        // Sans ligne encore rendue : le focus va à la liste elle-même
        else liste.Focus();
    }

    private static void Introuvable(TextBlock message, string texte)
    {
        message.Text = Langue.Instance.Format("Ventes.ProduitIntrouvable", texte);
        message.Visibility = Visibility.Visible;
    }
}
