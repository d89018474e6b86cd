using CommunityToolkit.Mvvm.ComponentModel;
using GestionMagazine.App.Outils;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>Une ligne de produit dans l'écran de vente.</summary>
public partial class LigneVenteVM : ObservableObject
{
    public int ProduitId { get; init; }
    public string Produit { get; init; } = "";
    public string Reference { get; init; } = "";
    public string Unite { get; init; } = "";
    /// <summary>Stock actuel du produit.</summary>
    public int Disponible { get; init; }

    /// <summary>Le prix au comptant, base de la majoration.</summary>
    public decimal PrixComptant { get; init; }

    /// <summary>Vrai si l'utilisateur a lui-même saisi le prix : la majoration ne doit plus le toucher.</summary>
    public bool PrixManuel { get; private set; }

    // Vrai pendant que l'application pose elle-même le prix.
    private bool _miseAJourAuto;

    /// <summary>Applique la majoration au prix comptant ; ne touche pas un prix saisi à la main.</summary>
    public void AppliquerMajoration(decimal majoration)
    {
        // Once the user has typed a price, later markup changes leave it as it is.
        if (PrixManuel) return;
        // The flag stays raised only while the price is set, so OnPrixUnitaireChanged does not
        // take this write for manual entry.
        _miseAJourAuto = true;
        PrixUnitaire = CalculsFacilite.PrixMajore(PrixComptant, majoration).ToString(Nombres.Culture);
        _miseAJourAuto = false;
    }

    /// <summary>Le prix comptant formaté, vide s'il n'est pas positif.</summary>
    public string InfoComptant => PrixComptant > 0 ? Nombres.Montant(PrixComptant) : "";

    /// <summary>
    /// DepasseStock also reads the quantity, so it is notified along with the subtotal.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SousTotalTexte), nameof(DepasseStock))]
    private string _quantite = "1";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SousTotalTexte))]
    private string _prixUnitaire = "0";

    /// <summary>
    /// Any write outside AppliquerMajoration counts as manual, including the first value put there
    /// by code other than the markup.
    /// </summary>
    partial void OnPrixUnitaireChanged(string value)
    {
        // Un prix tapé à la main est une décision : la majoration ne le touchera plus.
        if (!_miseAJourAuto) PrixManuel = true;
    }

    /// <summary>Vrai si les deux champs sont valides ; renseigne la saisie utilisable par le métier.</summary>
    public bool Valide(out SaisieLigneVente ligne)
    {
        // & rather than && so both out values are always assigned.
        bool ok = Nombres.LireEntier(Quantite, out int q) & Nombres.LireMontant(PrixUnitaire, out decimal p);
        ligne = new SaisieLigneVente { ProduitId = ProduitId, Quantite = q, PrixUnitaire = p };
        return ok;
    }

    /// <summary>
    /// Rounded to 2 decimals, e.g. 3 × 1.335 = 4.005 gives 4.00 under the default banker's
    /// rounding.
    /// </summary>
    public decimal SousTotal => Valide(out SaisieLigneVente l) ? System.Math.Round(l.Quantite * l.PrixUnitaire, 2) : 0;
    public string SousTotalTexte => Nombres.Montant(SousTotal);
    /// <summary>Le stock actuel avec son unité.</summary>
    public string DisponibleTexte => $"{Disponible} {Unite}";
    /// <summary>Le seuil d'alerte du produit.</summary>
    public int Seuil { get; init; }
    /// <summary>Le stock atteint ou franchi le seuil : ligne à faire, annoncée avant la rupture.</summary>
    public bool StockBas => Disponible <= Seuil;
    /// <summary>Le seuil, rappelé en clair.</summary>
    public string InfoSeuil => Langue.Instance.Format("Achats.InfoSeuil", Seuil);
    /// <summary>Quantité demandée au-delà du stock : on le signale avant l'enregistrement.</summary>
    public bool DepasseStock => Nombres.LireEntier(Quantite, out int q) && q > Disponible;
}
