using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace GestionMagazine.App.Outils;

/// <summary>
/// Recherche sur les combobox des écrans paramètres (catégories, pays,
/// emplacements…) : tape, la liste se filtre. Échap efface le filtre au lieu de
/// fermer l'écran ; Entrée valide l'élément affiché et passe au champ suivant.
/// </summary>
public static class RechercheListe
{
    public static readonly DependencyProperty ActiveProperty =
        DependencyProperty.RegisterAttached("Active", typeof(bool), typeof(RechercheListe),
            new PropertyMetadata(false, ActiveChange));

    /// <summary>
    /// Set while this code changes filter, text or selection itself, so the TextChanged those
    /// changes raise is ignored.
    /// </summary>
    private static readonly DependencyProperty OccupeProperty =
        DependencyProperty.RegisterAttached("Occupe", typeof(bool), typeof(RechercheListe), new PropertyMetadata(false));

    // Garde le branchement des événements de la zone de saisie et du conteneur
    private static readonly DependencyProperty BrancheProperty =
        DependencyProperty.RegisterAttached("Branche", typeof(bool), typeof(RechercheListe), new PropertyMetadata(false));

    public static bool GetActive(DependencyObject d) => (bool)d.GetValue(ActiveProperty);
    public static void SetActive(DependencyObject d, bool v) => d.SetValue(ActiveProperty, v);

    private static void ActiveChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox c || e.NewValue is not true) return;

        // Off so the built-in prefix search does not complete or select items while the filter
        // works.
        c.IsTextSearchEnabled = false;
        // Chargées en style, le modèle se monte au premier rendu : avant qu'il
        // existe, on ne connaît pas la zone de saisie et on raccroche ici
        c.Loaded += (_, _) =>
        {
            // Loaded can fire more than once; without this flag the handlers would be attached
            // again each time.
            if ((bool)c.GetValue(BrancheProperty)) return;
            if (c.Template.FindName("PART_EditableTextBox", c) is not TextBox tb) return;
            // Set only once the text box is found: a template without it is retried at the next
            // Loaded.
            c.SetValue(BrancheProperty, true);
            tb.TextChanged += (_, _) => TexteModifie(c, tb);
            // Keys come from the parent's tunnelling event, before the combobox handles them;
            // focus is checked because the parent also sees keys for its other children.
            if (VisualTreeHelper.GetParent(c) is UIElement conteneur)
                conteneur.PreviewKeyDown += (_, ev) => { if (c.IsKeyboardFocusWithin) Touche(c, ev); };
        };
        // Quitter la zone sans valider : on rend toute la liste, pour le suivant
        c.LostKeyboardFocus += (_, _) => { if (!c.IsKeyboardFocusWithin) RetirerFiltre(c); };
        // Without a selection the filter stays, so the list still matches the typed text.
        c.DropDownClosed += (_, _) => { if (c.SelectedItem != null) RetirerFiltre(c); };
    }

    /// <summary>
    /// The default view is shared by every control bound to the same collection, so a filter set
    /// here shows there too.
    /// </summary>
    private static ICollectionView? Vue(ComboBox c) => c.ItemsSource == null ? null : CollectionViewSource.GetDefaultView(c.ItemsSource);

    /// <summary>Texte affiché par un élément (DisplayMemberPath ou ToString).</summary>
    private static string Libelle(ComboBox c, object? item)
    {
        if (item == null) return "";
        if (string.IsNullOrEmpty(c.DisplayMemberPath)) return item.ToString() ?? "";
        // Only a single property name is read: a dotted path or unknown name gives "".
        return item.GetType().GetProperty(c.DisplayMemberPath)?.GetValue(item)?.ToString() ?? "";
    }

    /// <summary>Minuscules + sans accents ("électricité" trouvé par "elec").</summary>
    public static string Normaliser(string s)
    {
        // Lowercase, split accented letters into base letter plus combining mark, drop the marks:
        // "Électricité" becomes "electricite", so "elec" matches it.
        string d = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var b = new System.Text.StringBuilder(d.Length);
        foreach (char ch in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                b.Append(ch);
        // Recompose what remains so both sides of Contains compare in the same form.
        return b.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    private static void TexteModifie(ComboBox c, TextBox tb)
    {
        // Changement fait par le programme, ou hors saisie : rien à faire
        if ((bool)c.GetValue(OccupeProperty) || !c.IsKeyboardFocusWithin) return;
        string txt = tb.Text;

        // Texte posé par la sélection elle-même : pas de filtre
        if (c.SelectedItem != null && Libelle(c, c.SelectedItem) == txt) return;
        var v = Vue(c);
        if (v == null) return;

        string cherche = Normaliser(txt.Trim());
        c.SetValue(OccupeProperty, true);
        try
        {
            v.Filter = cherche.Length == 0
                ? null
                : new Predicate<object>(o => Normaliser(Libelle(c, o)).Contains(cherche));
            // Changing the filter can rewrite the editable text; the typed text is put back.
            if (tb.Text != txt) tb.Text = txt; // le filtrage ne doit jamais retaper
            c.IsDropDownOpen = cherche.Length > 0 && !v.IsEmpty;
            // Caret at the end with nothing selected, so the next key appends instead of replacing
            // the text.
            tb.SelectionStart = txt.Length;
            tb.SelectionLength = 0;
        }
        finally { c.SetValue(OccupeProperty, false); }
    }

    private static void Touche(ComboBox c, KeyEventArgs e)
    {
        var tb = c.Template.FindName("PART_EditableTextBox", c) as TextBox;
        // Null when focus is in the text box rather than on a list item.
        var item = Keyboard.FocusedElement as ComboBoxItem;

        // Échap efface le filtre : la liste est rendue, la zone garde le focus,
        // l'écran reste ouvert
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RetirerFiltre(c);
            c.IsDropDownOpen = false;
            tb?.Focus();
            return;
        }

        // Flèche bas depuis la zone de saisie : la liste s'ouvre et son premier
        // élément prend le focus
        if (e.Key == Key.Down && item == null)
        {
            var l = Vue(c);
            if (l == null || l.IsEmpty) return;
            e.Handled = true;
            c.IsDropDownOpen = true;
            // Forces the item containers to exist; otherwise ContainerFromIndex returns null right
            // after opening.
            c.UpdateLayout();
            if (c.ItemContainerGenerator.ContainerFromIndex(0) is ComboBoxItem premier)
                premier.Focus();
            return;
        }

        // Flèche haut sur le premier élément : retour à la zone de saisie
        if (e.Key == Key.Up && item != null && c.ItemContainerGenerator.IndexFromContainer(item) <= 0)
        {
            e.Handled = true;
            tb?.Focus();
            if (tb != null) tb.CaretIndex = tb.Text.Length;
            return;
        }

        if (e.Key != Key.Return) return;

        var v = Vue(c);
        string texte = c.Text;

        // L'élément focusé dans la liste, sinon la sélection si son libellé est
        // toujours celui du texte, sinon le premier élément restant
        object? membre = item != null
            ? c.ItemContainerGenerator.ItemFromContainer(item)
            : (c.SelectedItem != null && Libelle(c, c.SelectedItem) == texte ? c.SelectedItem
               : v?.Cast<object>().FirstOrDefault());
        // UnsetValue comes back when the container does not belong to this list.
        if (membre == null || membre == DependencyProperty.UnsetValue) return;

        c.SetValue(OccupeProperty, true);
        try
        {
            // Under Occupe, so the text set by the selection does not filter again.
            if (v != null) v.Filter = null;
            c.SelectedItem = membre;
            c.IsDropDownOpen = false;
        }
        finally { c.SetValue(OccupeProperty, false); }

        e.Handled = true;
        tb?.Focus();
        // Passe au champ suivant, en sautant les boutons
        for (int n = 0; n < 5; n++)
        {
            (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Five moves at most: past that, focus stays on the button reached.
            if (Keyboard.FocusedElement is not ButtonBase) break;
        }
    }

    /// <summary>Rend toute la liste, sans déplacer la sélection déjà faite.</summary>
    private static void RetirerFiltre(ComboBox c)
    {
        var v = Vue(c);
        // Nothing filtered: selection and text are left untouched.
        if (v?.Filter == null) return;
        var sel = c.SelectedItem;
        string txt = c.Text;
        c.SetValue(OccupeProperty, true);
        try
        {
            v.Filter = null;
            // Clearing the filter can reset the selection or text; whichever was there is
            // restored.
            if (sel != null) c.SelectedItem = sel; else c.Text = txt;
        }
        finally { c.SetValue(OccupeProperty, false); }
    }
}
