using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using GestionMagazine.App.Outils;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Vues;

/// <summary>Un contrat ouvert proposé au choix pour une ligne importée.</summary>
public record OptionImportVM(int VenteId, string Libelle);

/// <summary>Une ligne du courrier dans l'écran d'import.</summary>
public partial class LigneImportVM : ObservableObject
{
    /// <summary>Fonds figés, partagés par toutes les lignes.</summary>
    static readonly Brush FondVerifier = Gel(new SolidColorBrush(Color.FromRgb(255, 243, 205)));
    /// <summary>
    /// Shared by the unknown and anomaly statuses, and by a missing client or a blocked file.
    /// </summary>
    static readonly Brush FondDanger = Gel(new SolidColorBrush(Color.FromRgb(248, 215, 218)));

    public LigneAnalysee A { get; }
    public LignePostale L => A.L;

    /// <summary>Les contrats ouverts proposés au choix pour cette ligne.</summary>
    public List<OptionImportVM> Options { get; }

    /// <summary>Vrai si cette ligne peut être cochée.</summary>
    public bool Activable { get; }

    public LigneImportVM(LigneAnalysee a)
    {
        A = a;
        Options = a.Options.Select(o => new OptionImportVM(o.VenteId, o.Libelle)).ToList();
        // Seules les lignes payées et pas encore importées se cochent.
        Activable = a.Importable;
        // Le contrat que nomme le dossier du relevé, choisi sans cocher la ligne.
        _venteChoisie = a.Options.FirstOrDefault(o => o.Dossier == a.L.Dossier)?.VenteId;
    }

    /// <summary>
    /// Frozen brushes can be shared across all rows and read from any thread.
    /// </summary>
    private static Brush Gel(Brush b) { b.Freeze(); return b; }

    /// <summary>Vrai si l'opérateur retient cette ligne.</summary>
    [ObservableProperty]
    private bool _coche;

    /// <summary>Le contrat choisi parmi les options.</summary>
    [ObservableProperty]
    private int? _venteChoisie;

    partial void OnVenteChoisieChanged(int? value)
    {
        // A choice on a line that cannot be ticked leaves Coche unchanged.
        if (value != null && Activable)
            Coche = true; // choisir un contrat coche la ligne
    }

    [ObservableProperty]
    private string? _anomalie;

    /// <summary>
    /// Month and year only, e.g. a date in March 2024 shows as 03/2024.
    /// </summary>
    public string Mois => L.Date.ToString("MM/yyyy");
    public string CodeDossier => L.Code + " / " + L.Dossier;

    /// <summary>
    /// An empty status gives empty text rather than looking up a bare key.
    /// </summary>
    public string StatutTexte => A.Statut == "" ? "" : Langue.Instance["Import.statuts." + A.Statut];

    /// <summary>Les motifs traduits, un par ligne.</summary>
    public string Motifs => string.Join("\n", A.Motifs.Select(Langue.Instance.Traduire));

    /// <summary>Le fond suit le statut des lignes importables ; les autres restent transparentes.</summary>
    public Brush Fond => A.Importable ? A.Statut switch
    {
        "verifier" => FondVerifier,
        "inconnu" or "anomalie" => FondDanger,
        _ when A.SansClient || A.BloqueDossier => FondDanger,
        _ => Brushes.Transparent,
    } : Brushes.Transparent;
}
