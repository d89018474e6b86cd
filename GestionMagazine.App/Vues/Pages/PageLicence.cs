/*
 * Builds the licence activation page in code: a status line, the machine code with a copy button,
 * and a key entry shown only while no licence is active. Labels are bound to Langue.Instance
 * through Liaison, while the status and result messages are set as plain text. AfficherEtat reads
 * Contexte.Licence.Etat when the page is built and again after each successful activation, which
 * also raises Activee.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Activation de la licence.</summary>
public class PageLicence : UserControl
{
    /// <summary>Levé quand la licence est activée.</summary>
    public event EventHandler Activee;

    /// <summary>
    /// _etat shows the licence status, _message the result of the last activation attempt, and
    /// _saisie holds the key label, box and button so they can be hidden together.
    /// </summary>
    private readonly TextBlock _etat;
    private readonly TextBox _cle;
    private readonly TextBlock _message;
    private readonly StackPanel _saisie;

    public PageLicence()
    {
        _etat = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Keys are typed in upper case, up to 30 characters, and always left to right, even inside
        // a right-to-left layout.
        _cle = new TextBox { FontSize = 18, FlowDirection = FlowDirection.LeftToRight, CharacterCasing = CharacterCasing.Upper, MaxLength = 30 };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };
        _saisie = new StackPanel();

        var code = Contexte.Licence.CodeMachine;
        var carte = new StackPanel { MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        carte.Children.Add(Texte("Licence.Titre", 20, true));
        carte.Children.Add(_etat);
        carte.Children.Add(Texte("Licence.Contact", marge: new Thickness(0, 12, 0, 0)));
        carte.Children.Add(Texte("Licence.CodeMachine", gras: true, marge: new Thickness(0, 12, 0, 4)));

        var ligneCode = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight };
        ligneCode.Children.Add(new TextBox { Text = code, IsReadOnly = true, FontSize = 22,
            FontFamily = new FontFamily("Consolas"), Width = 220, FontWeight = FontWeights.Bold,
            VerticalContentAlignment = VerticalAlignment.Center });
        var copier = new Button { Style = (Style)Application.Current.FindResource("BoutonSecondaire"), Margin = new Thickness(8, 0, 0, 0) };
        copier.SetBinding(ContentControl.ContentProperty, Liaison("Licence.Copier"));
        // A clipboard failure is ignored, so the click then does nothing.
        copier.Click += (_, _) => { try { Clipboard.SetText(code); } catch (Exception) { } };
        ligneCode.Children.Add(copier);
        carte.Children.Add(ligneCode);

        _saisie.Children.Add(Texte("Licence.Cle", gras: true, marge: new Thickness(0, 16, 0, 4)));
        var ligneCle = new StackPanel { Orientation = Orientation.Horizontal };
        _cle.Width = 320;
        ligneCle.Children.Add(_cle);
        // IsDefault lets Enter in the key box trigger activation.
        var activer = new Button { Style = (Style)Application.Current.FindResource("Bouton"), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        activer.SetBinding(ContentControl.ContentProperty, Liaison("Licence.Activer"));
        activer.Click += Activer;
        ligneCle.Children.Add(activer);
        _saisie.Children.Add(ligneCle);
        carte.Children.Add(_saisie);
        carte.Children.Add(_message);

        Content = new Border { Style = (Style)Application.Current.FindResource("Carte"), Child = carte, VerticalAlignment = VerticalAlignment.Top };
        AfficherEtat();
    }

    /// <summary>Associe la propriété d'un contrôle au texte en cours du dictionnaire.</summary>
    private static Binding Liaison(string cle)
    {
        // The path [key] binds one way to the indexer of Langue.Instance, so the text follows that
        // object's change notifications instead of being read once.
        return new Binding("[" + cle + "]") { Source = Langue.Instance, Mode = BindingMode.OneWay };
    }

    private static TextBlock Texte(string cle, double? taille = null, bool gras = false, Thickness? marge = null)
    {
        // Without a margin the block gets 6 units of space below it; the font size stays unset
        // when none is given.
        var texte = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = marge ?? new Thickness(0, 0, 0, 6) };
        if (taille != null)
            texte.FontSize = taille.Value;
        if (gras)
            texte.FontWeight = FontWeights.SemiBold;
        texte.SetBinding(TextBlock.TextProperty, Liaison(cle));
        return texte;
    }

    private void AfficherEtat()
    {
        var etat = Contexte.Licence.Etat();
        // Checks run in order: active, fraud, trial with days left, otherwise trial over; an
        // active licence therefore shows as active whatever the other flags say.
        _etat.Text = etat.Active ? Langue.Instance["Licence.Active"]
            : etat.Fraude ? Langue.Instance["Licence.Fraude"]
            : etat.EssaiEnCours ? Langue.Instance.Format("Licence.Essai", etat.JoursRestants)
            : Langue.Instance["Licence.EssaiTermine"];
        _etat.Foreground = (Brush)Application.Current.FindResource(
            etat.Active ? "Succes" : etat.EssaiEnCours ? "Primaire" : "Danger");
        // Once the licence is active, the key entry is hidden.
        _saisie.Visibility = etat.Active ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Activer(object sender, RoutedEventArgs e)
    {
        // A rejected key turns the message red and leaves the state as it was.
        if (!Contexte.Licence.Activer(_cle.Text))
        {
            _message.Text = Langue.Instance["Licence.CleInvalide"];
            _message.Foreground = (Brush)Application.Current.FindResource("Danger");
            return;
        }
        _message.Text = Langue.Instance["Licence.Reussie"];
        _message.Foreground = (Brush)Application.Current.FindResource("Succes");
        AfficherEtat();
        // Listeners learn of the activation only after the status line has been refreshed.
        Activee?.Invoke(this, EventArgs.Empty);
    }
}
