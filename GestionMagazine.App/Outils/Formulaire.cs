/*
 * Displays a form's validation errors. Afficher first calls Effacer to reset every border and hide
 * the message block. It then adds one bulleted, translated line per error and turns the border of
 * the matching control red. An error whose Champ is not a key of champs still shows its text but
 * marks no control.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Outils;

/// <summary>
/// Affiche les erreurs d’un formulaire sous le formulaire et entoure les champs fautifs en rouge.
/// </summary>
public sealed class Formulaire(TextBlock zoneErreurs, IReadOnlyDictionary<string, Control> champs)
{
    private static readonly Brush Rouge = new SolidColorBrush(Color.FromRgb(220, 53, 69));
    private static readonly Brush Normal = new SolidColorBrush(Color.FromRgb(222, 226, 230));

    public void Effacer()
    {
        foreach (Control c in champs.Values)
            c.BorderBrush = Normal;
        zoneErreurs.Text = "";
        zoneErreurs.Visibility = Visibility.Collapsed;
    }

    public void Afficher(IEnumerable<ErreurChamp> erreurs)
    {
        Effacer();
        var lignes = new List<string>();
        foreach (ErreurChamp e in erreurs)
        {
            lignes.Add("• " + Langue.Instance.Traduire(e));
            if (champs.TryGetValue(e.Champ, out Control c))
                c.BorderBrush = Rouge;
        }
        zoneErreurs.Text = string.Join("\n", lignes);
        // With no errors, the block stays hidden.
        zoneErreurs.Visibility = lignes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Red borders are found by reference to the shared Rouge brush, which Effacer cleared from
        // every control beforehand; focus goes to the first red control in dictionary order, not
        // in error order.
        champs.Values.FirstOrDefault(c => c.BorderBrush == Rouge)?.Focus();
    }

    public void Afficher(string champ, string cle)
        => Afficher([new ErreurChamp(champ, cle)]);
}
