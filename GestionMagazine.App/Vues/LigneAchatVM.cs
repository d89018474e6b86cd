using CommunityToolkit.Mvvm.ComponentModel;
using GestionMagazine.App.Outils;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>Une ligne de produit dans l'écran d'achat.</summary>
public partial class LigneAchatVM : ObservableObject
{
    public int ProduitId { get; init; }
    public string Produit { get; init; } = "";
    public string Reference { get; init; } = "";
    public string Unite { get; init; } = "";
    /// <summary>Stock actuel du produit.</summary>
    public int Stock { get; init; }
    /// <summary>Seuil en dessous duquel un produit est signalé comme à faire.</summary>
    public int Seuil { get; init; }

    /// <summary>Le stock actuel (chiffre)</summary>
    public string DisponibleTexte => $"{Stock} {Unite}";
    /// <summary>Vrai dès le seuil atteint, donc avant la rupture</summary>
    public bool StockBas => Stock <= Seuil;
    /// <summary>Rappelle le seuil configuré</summary>
    public string InfoSeuil => Langue.Instance.Format("Achats.InfoSeuil", Seuil);

    /// <summary>
    /// Quantity, unit price and fees feed the subtotal, so each change must refresh SousTotalTexte.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SousTotalTexte))]
    private string _quantite = "1";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SousTotalTexte))]
    private string _prixUnitaire = "0";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SousTotalTexte))]
    private string _frais = "0";

    /// <summary>
    /// The sale price is absent from the subtotal, but an unreadable one shows the subtotal as 0,
    /// so each change refreshes SousTotalTexte too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SousTotalTexte))]
    private string _prixVente = "0";

    /// <summary>Vrai si les quatre champs sont valides ; renseigne la saisie utilisable par le métier.</summary>
    public bool Valide(out SaisieLigneAchat ligne)
    {
        // Non-short-circuit & so every parse runs and each out variable is assigned, even after an
        // earlier field fails.
        bool ok = Nombres.LireEntier(Quantite, out int q)
               & Nombres.LireMontant(PrixUnitaire, out decimal p)
               & Nombres.LireMontant(Frais, out decimal f)
               & Nombres.LireMontant(PrixVente, out decimal v);
        // The line is filled even when ok is false; callers must check the return value before
        // using it.
        ligne = new SaisieLigneAchat { ProduitId = ProduitId, Quantite = q, PrixUnitaire = p, Frais = f, PrixVente = v };
        return ok;
    }

    /// <summary>
    /// Shows 0 as soon as any of the four fields is unreadable, including the sale price, which the
    /// subtotal itself does not use.
    /// </summary>
    public decimal SousTotal => Valide(out SaisieLigneAchat l) ? l.SousTotal : 0;
    public string SousTotalTexte => Nombres.Montant(SousTotal);
}
