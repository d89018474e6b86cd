/*
 * Settings tab that loads identity fields, account details, contract clauses, the negative-stock
 * option and two logos from Contexte.Parametres, and writes them back on save. Logos are held as
 * base64 strings in _logo and _logoPoste. Choosing, removing or resetting a logo only changes
 * those fields and refreshes the previews through AfficherImages. Nothing reaches the settings
 * store until Enregistrer runs, and it writes every key only after the two account-number fields
 * pass validation.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.App.Vues.Documents;
using Microsoft.Win32;

namespace GestionMagazine.App.Vues.Pages;

/// <summary>Onglet « Magasin » des paramètres : identité, logo, CCP.</summary>
public partial class PageMagasin : UserControl
{
    // Taille maximale d'un logo embarqué en base de données.
    private const int TailleMaxImage = 1024 * 1024;

    /// <summary>
    /// Base64 text of the main logo, or null when there is none, kept in memory until Enregistrer
    /// writes it.
    /// </summary>
    private string? _logo;
    private string? _logoPoste;

    public PageMagasin()
    {
        InitializeComponent();

        var p = Contexte.Parametres;
        ChampNom.Text = p.Lire("magasin_nom") ?? "";
        ChampAdresse.Text = p.Lire("magasin_adresse") ?? "";
        ChampTelephone.Text = p.Lire("magasin_telephone") ?? "";
        ChampRc.Text = p.Lire("magasin_rc") ?? "";
        ChampNif.Text = p.Lire("magasin_nif") ?? "";
        ChampCreancier.Text = p.Lire("ccp_creancier") ?? "";
        ChampCle.Text = p.Lire("ccp_creancier_cle") ?? "";
        ChampAnnexe.Text = p.Lire("ccp_annexe") ?? "";
        ChampTexteCcp.Text = p.Lire("ccp_texte_autorisation") ?? "";
        ChampClausesFr.Text = p.Lire("contrat_clauses_fr") ?? "";
        ChampClausesAr.Text = p.Lire("contrat_clauses_ar") ?? "";
        // Only the exact value "1" checks the box; a missing key or any other value leaves it
        // unchecked.
        ChampStockNegatif.IsChecked = p.Lire("vente_stock_negatif") == "1";

        _logo = p.Lire("magasin_logo");
        _logoPoste = ConstructeurDocument.LogoPoste(p);
        AfficherImages();
    }

    private void AfficherImages()
    {
        ApercuLogo.Source = ConstructeurDocument.Image(_logo);
        // Image returns null for a missing or undecodable value, which shows the placeholder
        // instead of an empty preview.
        SansLogo.Visibility = ApercuLogo.Source is null ? Visibility.Visible : Visibility.Collapsed;
        ApercuLogoPoste.Source = ConstructeurDocument.Image(_logoPoste);
        SansLogoPoste.Visibility = ApercuLogoPoste.Source is null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChoisirImage(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenFileDialog d = new()
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif"
        };
        if (d.ShowDialog() != true)
        {
            return;
        }

        // The limit applies to the raw file bytes, not the base64 text: a file of exactly
        // 1,048,576 bytes passes and becomes 1,398,104 base64 characters. Decoding the result also
        // rejects files whose content is not a usable image, whatever their extension.
        byte[] octets = File.ReadAllBytes(d.FileName);
        string base64 = Convert.ToBase64String(octets);
        if (octets.Length > TailleMaxImage || ConstructeurDocument.Image(base64) is null)
        {
            Messages.Erreur(Langue.Instance["Doc.msg.imageInvalide"]);
            return;
        }

        // A button tagged "poste" targets the second logo and any other tag targets the main logo,
        // the same rule as in SupprimerImage.
        if ((string?)((Button)sender).Tag == "poste")
        {
            _logoPoste = base64;
        }
        else
        {
            _logo = base64;
        }
        AfficherImages();
    }

    private void SupprimerImage(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((string?)((Button)sender).Tag == "poste")
        {
            _logoPoste = null;
        }
        else
        {
            _logo = null;
        }
        AfficherImages();
    }

    private void LogoPosteParDefaut(object sender, System.Windows.RoutedEventArgs e)
    {
        _logoPoste = ConstructeurDocument.LogoPosteParDefaut();
        AfficherImages();
    }

    private void Enregistrer(object sender, System.Windows.RoutedEventArgs e)
    {
        ZoneErreurs.Visibility = System.Windows.Visibility.Collapsed;
        Message.Visibility = System.Windows.Visibility.Collapsed;

        // Le numéro de compte et sa clé ne contiennent que des chiffres.
        string creancier = ChampCreancier.Text.Trim();
        string cle = ChampCle.Text.Trim();
        // An empty field passes, since All is true when there are no characters, and is then saved
        // as null, while "12 34" fails because of the space. Returning here writes nothing, so the
        // settings are not half saved.
        if (!creancier.All(char.IsAsciiDigit) || !cle.All(char.IsAsciiDigit))
        {
            ZoneErreurs.Text = Langue.Instance["Doc.ErreurCcp"];
            ZoneErreurs.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        var p = Contexte.Parametres;
        p.Ecrire("magasin_nom", Vide(ChampNom.Text));
        p.Ecrire("magasin_adresse", Vide(ChampAdresse.Text));
        p.Ecrire("magasin_telephone", Vide(ChampTelephone.Text));
        p.Ecrire("magasin_rc", Vide(ChampRc.Text));
        p.Ecrire("magasin_nif", Vide(ChampNif.Text));
        p.Ecrire("ccp_creancier", Vide(creancier));
        p.Ecrire("ccp_creancier_cle", Vide(cle));
        p.Ecrire("ccp_annexe", Vide(ChampAnnexe.Text));
        // Carriage returns are stripped so multiline texts are stored with "\n" line breaks only.
        p.Ecrire("ccp_texte_autorisation", Vide(ChampTexteCcp.Text.Replace("\r", "")));
        p.Ecrire("contrat_clauses_fr", Vide(ChampClausesFr.Text.Replace("\r", "")));
        p.Ecrire("contrat_clauses_ar", Vide(ChampClausesAr.Text.Replace("\r", "")));
        // Logos are written as held, so a removed logo is written as null, like a blank field.
        p.Ecrire("magasin_logo", _logo);
        p.Ecrire("logo_poste", _logoPoste);
        p.Ecrire("vente_stock_negatif", ChampStockNegatif.IsChecked == true ? "1" : "0");

        Message.Text = Langue.Instance["Doc.msg.enregistre"];
        Message.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>Valeur écrite en base, ou <c>null</c> si le champ a été laissé vide.</summary>
    internal static string? Vide(string t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();
}
