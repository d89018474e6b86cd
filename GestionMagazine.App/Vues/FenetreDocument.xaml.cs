using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GestionMagazine.App.Outils;
using GestionMagazine.App.Services;
using GestionMagazine.App.Vues.Documents;

namespace GestionMagazine.App.Vues;

/// <summary>
/// Affiche un document imprimable — bilingue <b>fr/ar</b> (langue de départ prise dans
/// <see cref="Langue"/>) ou en une seule langue (<c>bilingue = false</c>) — avec un aperçu
/// écran pour relire avant d'imprimer. Le choix de la langue reconstruit la visuelle ;
/// <c>Imprimer</c> imprime la visuelle à la taille du papier choisi (en paysage si
/// <c>paysage = true</c>) directement sur l'imprimante choisie dans la liste ; le bouton
/// « Options… » ouvre la fenêtre d'impression de Windows (PrintDialog). La fabrique
/// construit la page d'une langue donnée.
/// </summary>
public partial class FenetreDocument : Window
{
    private readonly Func<string, FrameworkElement> _fabrique;
    private readonly bool _paysage;
    private string _code;

    // Mémorisation de l'imprimante d'impression de documents.
    private const string CleImprimante = "imprimante_documents";

    public FenetreDocument(string titre, Func<string, FrameworkElement> fabrique,
        bool bilingue = true, bool paysage = false, string? aide = null)
    {
        InitializeComponent();
        _fabrique = fabrique;
        _paysage = paysage;
        Title = titre;
        Aide.Text = (aide is null ? "" : aide + " ") + Langue.Instance["Doc.AidePdf"];
        if (paysage)
            // Élargit l'aperçu pour une page paysage ;
            // l'impression recalcule de toute façon l'échelle à partir des dimensions imprimables de la page choisie.
            Width = 1240;
        // Single-language documents always start in French, whatever the application language;
        // only bilingual ones take the current language.
        _code = bilingue ? Langue.Instance.Code : "fr";
        ChoixLangue.Visibility = bilingue ? Visibility.Visible : Visibility.Collapsed;
        // Checking a radio button raises LangueChoisie, which already builds the preview; the
        // check below avoids building it twice.
        if (_code == "ar") LangueAr.IsChecked = true; else LangueFr.IsChecked = true;
        // When the preselected button was already checked, no Checked event fires, so the preview
        // is built here instead.
        if (Page.Child is null) Afficher();       // aperçu initial, s'il n'a pas déjà été construit par le choix de langue
        ChargerImprimantes();
    }

    // Change la langue d'affichage et reconstruit l'aperçu.
    private void LangueChoisie(object sender, RoutedEventArgs e)
    {
        _code = LangueAr.IsChecked == true ? "ar" : "fr";
        Afficher();
    }

    // Construit la visuelle de la langue courante et l'affiche dans le cadre d'aperçu
    // (reconstruite à chaque commutation de langue).
    private void Afficher()
    {
        try
        {
            // The factory may throw, for example when the document's data cannot be loaded; the
            // error is reported and printing is disabled rather than closing the window.
            Page.Child = _fabrique(_code);
        }
        catch (Exception ex)
        {
            Messages.Erreur(Langue.Instance.Format("Erreur.Inattendue", Contexte.Journaliser(ex)));
            // Printing stays disabled even if a later language switch succeeds, since nothing here
            // enables the button again.
            BoutonImprimer.IsEnabled = false;
        }
    }

    /// <summary>
    /// Remplit <see cref="ChoixImprimante"/> — imprimantes locales et files réseau
    /// connectées, noms complets (<c>PrintQueue.FullName</c>, qui, contrairement à
    /// <c>Name</c>, désigne une file réseau sans ambiguïté) — et sélectionne celle
    /// mémorisée, à défaut l'imprimante par défaut de Windows.
    /// </summary>
    private void ChargerImprimantes()
    {
        try
        {
            using var serveur = new System.Printing.LocalPrintServer();
            var noms = serveur
                .GetPrintQueues(new[]
                {
                    System.Printing.EnumeratedPrintQueueTypes.Local,
                    System.Printing.EnumeratedPrintQueueTypes.Connections,
                })
                .Select(q => q.FullName)
                .OrderBy(n => n)
                .ToList();
            ChoixImprimante.ItemsSource = noms;
            string? memorisee = Contexte.Parametres.Lire(CleImprimante);
            string? parDefaut = null;
            // Any exception from reading the default queue is swallowed so that the remembered or
            // first printer can still be chosen.
            try { parDefaut = serveur.DefaultPrintQueue?.FullName; }   // lève si aucune imprimante par défaut — sans importance
            catch (Exception) { }
            // Selection order is the remembered printer, then the Windows default, then the first
            // in the sorted list; with no queues nothing is selected and printing falls back to
            // the options dialog.
            ChoixImprimante.SelectedItem = noms.FirstOrDefault(n => n == memorisee)
                ?? noms.FirstOrDefault(n => n == parDefaut)
                ?? noms.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Contexte.Journaliser(ex);       // liste vide ou inaccessible : le bouton Imprimer retombe sur la fenêtre d'options
        }
    }

    /// <summary>
    /// Imprime <b>directement</b> sur l'imprimante choisie dans la liste, sans passer
    /// par la fenêtre d'options de Windows : la visuelle est recalculée pour le format
    /// imprimable de l'imprimante, le ticket pris dans son <c>UserPrintTicket</c>
    /// (à défaut son ticket par défaut). La sélection est mémorisée (clé
    /// <c>imprimante_documents</c>). Sans sélection, retombe sur la
    /// fenêtre Windows <see cref="ImprimerAvecOptions"/>.
    /// </summary>
    private void Imprimer(object sender, RoutedEventArgs e)
    {
        string? nom = ChoixImprimante.SelectedItem as string;
        if (nom is null)
        {
            ImprimerAvecOptions(sender, e);
            return;
        }
        Cursor? avant = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            using var serveur = new System.Printing.LocalPrintServer();
            using var file = OuvrirFile(serveur, nom);
            // The user ticket keeps the printer's own settings (paper, tray); the default ticket
            // is used only when the queue has none.
            var ticket = file.UserPrintTicket ?? file.DefaultPrintTicket;
            if (_paysage)
                ticket.PageOrientation = System.Printing.PageOrientation.Landscape;
            // Capabilities are asked for with the landscape ticket so that the imprimable area
            // comes back already in the requested orientation.
            var capacites = file.GetPrintCapabilities(ticket);
            var zone = capacites.PageImageableArea;
            double largeur, hauteur;
            if (zone is not null)
            {
                largeur = zone.ExtentWidth; hauteur = zone.ExtentHeight;
            }
            else
            {
                // Zone imprimable absente : le format du ticket,
                // A4 par défaut si lui aussi est muet.
                largeur = ticket.PageMediaSize?.Width ?? 794;     // A4 = 210 mm à 96 dip/pouce
                hauteur = ticket.PageMediaSize?.Height ?? 1123;   // 297 mm
            }
            // Some drivers ignore the orientation request; if the area is still taller than wide,
            // swapping makes the scale use landscape dimensions. For example 794 × 1123 becomes
            // 1123 × 794.
            if (_paysage && largeur < hauteur)             // orientation du ticket non honorée : inverser à la main
                (largeur, hauteur) = (hauteur, largeur);
            var visuelle = Preparer(largeur, hauteur);
            // The wait cursor is restored before the write because the XPS write can block on the
            // spooler; the finally block restores it again on error.
            Mouse.OverrideCursor = avant;                  // c'est l'imprimante qui prépare maintenant
            System.Printing.PrintQueue.CreateXpsDocumentWriter(file).Write(visuelle, ticket);
            // The printer is remembered only after a successful write, so a failing queue is not
            // reselected next time.
            Contexte.Parametres.Ecrire(CleImprimante, nom);
        }
        catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException)
        {
            if (ex is not System.Printing.PrintingCanceledException)
                Messages.Erreur(Langue.Instance.Format("Doc.ErreurImpression", nom, ex.Message));
        }
        finally
        {
            Mouse.OverrideCursor = avant;
        }
    }

    /// <summary>
    /// Ouvre la file portant ce nom : une file sur serveur distant (format
    /// ``\\serveur\partage``) s'ouvre via un <c>PrintServer</c> sur le serveur, les
    /// autres via le serveur local.
    /// </summary>
    private static System.Printing.PrintQueue OuvrirFile(System.Printing.LocalPrintServer serveur, string nom)
    {
        // A name like \\serveur\partage gives sep as the index of the second backslash; sep > 2
        // rejects an empty server name such as \\\x. Without a separator, IndexOf returns -1 and
        // the local server is used.
        if (nom.StartsWith(@"\\") && nom.IndexOf('\\', 2) is int sep && sep > 2)
        {
            // The server name keeps its leading backslashes (\\serveur), as PrintServer expects;
            // the queue name is what follows the separator.
            var distant = new System.Printing.PrintServer(nom[..sep]);
            return distant.GetPrintQueue(nom[(sep + 1)..]);
        }
        return serveur.GetPrintQueue(nom);
    }

    /// <summary>
    /// Repli : fenêtre d'impression de Windows (imprimante, copies, papier au choix) ;
    /// la visuelle y est préparée pour la zone imprimable choisie.
    /// </summary>
    private void ImprimerAvecOptions(object sender, RoutedEventArgs e)
    {
        var boite = new PrintDialog();
        if (_paysage)
            boite.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
        if (boite.ShowDialog() != true) return;
        // The printable area reflects the paper and orientation chosen in the dialog, which may
        // differ from the landscape request.
        var visuelle = Preparer(boite.PrintableAreaWidth, boite.PrintableAreaHeight);
        boite.PrintVisual(visuelle, Title);
    }

    /// <summary>
    /// Prépare la visuelle pour la page imprimable choisie — impression directe ou
    /// fenêtre d'options, une seule logique : mesure à hauteur libre, échelle plafonnée
    /// à 1 (une visuelle plus petite que la page reste à sa taille), mise en
    /// page ramenée à la page.
    /// </summary>
    private FrameworkElement Preparer(double largeurPage, double hauteurPage)
    {
        // A new element is built because the previewed one is already the child of Page and an
        // element cannot have two parents; it also keeps the preview's layout untouched.
        var visuelle = _fabrique(_code);                   // une occurrence propre à la préparation
        // Height is unconstrained so DesiredSize gives the full natural height of the document;
        // the width stays fixed when the element sets one, and is free when it sets none.
        visuelle.Measure(new Size(double.IsNaN(visuelle.Width) ? double.PositiveInfinity : visuelle.Width, double.PositiveInfinity));
        // Without an explicit Width, the measured width is used; with one, the fixed width is kept
        // even if the content asks for less.
        double largeur = double.IsNaN(visuelle.Width) ? visuelle.DesiredSize.Width : visuelle.Width;
        double hauteur = visuelle.DesiredSize.Height;
        // Scale is the tighter of the two ratios, never above 1. For example, a 900 × 1400
        // document on a 794 × 1123 area gives min(0.882, 0.802) = 0.802.
        double echelle = Math.Min(1, Math.Min(largeurPage / largeur, hauteurPage / hauteur));
        visuelle.LayoutTransform = new System.Windows.Media.ScaleTransform(echelle, echelle);
        var page = new Size(largeurPage, hauteurPage);
        // A second measure and arrange at page size are needed after setting the transform; an
        // element printed without a layout pass comes out empty or unscaled.
        visuelle.Measure(page);
        visuelle.Arrange(new Rect(new Point(0, 0), page));
        visuelle.UpdateLayout();
        return visuelle;
    }

    private void Fermer(object sender, RoutedEventArgs e) => Close();

    /// <summary>Ouvre le contrat de vente à terme d'une vente.</summary>
    public static void Contrat(Window proprietaire, int venteId, string numero) =>
        new FenetreDocument(Langue.Instance["Doc.contrat"] + " — " + numero, code => DocumentsFacilite.Contrat(venteId, code)) { Owner = proprietaire }.ShowDialog();

    /// <summary>Ouvre l'échéancier d'une vente à terme.</summary>
    public static void Echeancier(Window proprietaire, int venteId, string numero) =>
        new FenetreDocument(Langue.Instance["Doc.echeancier"] + " — " + numero, code => DocumentsFacilite.Echeancier(venteId, code)) { Owner = proprietaire }.ShowDialog();

    /// <summary>Ouvre l'autorisation de retrait CCP d'une vente à terme, en une seule langue et en paysage.</summary>
    public static void AutorisationCcp(Window proprietaire, int venteId, string numero) =>
        new FenetreDocument(Langue.Instance["Doc.autorisationCcp"] + " — " + numero, _ => Documents.AutorisationCcp.Creer(venteId), bilingue: false, paysage: true, aide: Langue.Instance["Doc.AideCcpAuto"]) { Owner = proprietaire }.ShowDialog();

    /// <summary>Ouvre l'attestation de solde d'une vente à terme soldée, ou sinon la lettre de relance (<see cref="DocumentsFacilite.Attestation"/>, <see cref="DocumentsFacilite.Relance"/>) ; l'appelant indique lequel par <paramref name="soldee"/>.</summary>
    public static void SoldeOuRelance(Window proprietaire, int venteId, string numero, bool soldee) =>
        new FenetreDocument(Langue.Instance[soldee ? "Doc.attestationSolde" : "Doc.lettreRelance"] + " — " + numero, code => soldee ? DocumentsFacilite.Attestation(venteId, code) : DocumentsFacilite.Relance(venteId, code)) { Owner = proprietaire }.ShowDialog();

    /// <summary>Ouvre le bon de réception d'un achat, dans les deux langues.</summary>
    public static void BonAchat(Window proprietaire, int achatId, string numero) =>
        new FenetreDocument(Langue.Instance.Format("Achats.Detail", numero), code => DocumentsAchat.Bon(achatId, code)) { Owner = proprietaire }.ShowDialog();

    /// <summary>Ouvre le reçu d'un paiement échelonné.</summary>
    public static void Recu(Window proprietaire, int paiementId) =>
        new FenetreDocument(Langue.Instance["Doc.recu"] + " — " + DocumentsFacilite.NumeroRecu(paiementId), code => DocumentsFacilite.Recu(paiementId, code)) { Owner = proprietaire }.ShowDialog();
}
