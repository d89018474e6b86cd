using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using GestionMagazine.Metier;

namespace GestionMagazine.App.Outils;

/// <summary>
/// Textes de l’interface dans les deux langues. arabe par défaut, changement immédiat sans redémarrage.
/// </summary>
/// <remarks>
/// L’index clé : un libellé absent s’affiche tel quel plutôt que planter.
/// Pas de WPF ResourceDictionary : l’index se raccorde directement à Binding.Indexer, et la clé manquante
/// est visible à l’écran.
/// </remarks>
public sealed class Langue : INotifyPropertyChanged
{
    /// <summary>
    /// Single shared instance; TExtension and the bindings all point to it.
    /// </summary>
    public static Langue Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _textes = [];
    private Dictionary<string, string> _courant = [];

    public string Code { get; private set; } = "ar";
    public bool EstArabe => Code == "ar";
    public FlowDirection Direction => EstArabe ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public event PropertyChangedEventHandler? PropertyChanged;

    private Langue()
    {
        // Both files are embedded resources; a missing one stops startup with an exception.
        foreach (string code in new[] { "fr", "ar" })
        {
            using Stream flux = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"GestionMagazine.App.Langues.{code}.json")
                ?? throw new InvalidOperationException($"Langues/{code}.json introuvable");
            // A null deserialization result (JSON content "null") is not checked.
            _textes[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(flux)!;
        }
        // Starts in Arabic, as Code is initialized to "ar".
        _courant = _textes[Code];
    }

    /// <summary>Binding pour les fenêtres créées en code et les libellés de listes.</summary>
    public string this[string cle] => _courant.TryGetValue(cle, out string? v) ? v : _textes["fr"].TryGetValue(cle, out string? fr) ? fr : cle;

    /// <summary>Message paramétré : les montants passent par <see cref="Nombres.Montant"/>.</summary>
    public string Format(string cle, params object[] args)
        => string.Format(this[cle], args.Select(a => a is decimal d ? Nombres.Montant(d) : a).ToArray());

    /// <summary>Le service renvoie une clé plus ses arguments. Un argument est un montant ou une liste de clés.</summary>
    public string Traduire(ErreurChamp e)
        => Format(e.Cle, [.. e.Arguments.Select(a => a is string[] cles ? string.Join(", ", cles.Select(c => this[c])) : a)]);

    /// <summary>Traduction dans une langue fixée, pour l’impression du ticket en deux langues.</summary>
    public string Texte(string code, string cle)
        => _textes.TryGetValue(code, out Dictionary<string, string>? t) && t.TryGetValue(cle, out string? v) ? v : this[cle];

    /// <inheritdoc cref="Format"/>
    public string FormatEn(string code, string cle, params object[] args)
        => string.Format(Texte(code, cle), args.Select(a => a is decimal d ? Nombres.Montant(d) : a).ToArray());

    /// <summary>
    /// Any code other than "fr" becomes Arabic, so an unknown code never throws.
    /// </summary>
    public void Changer(string code)
    {
        Code = code == "fr" ? "fr" : "ar";
        _courant = _textes[Code];
        // "Item[]" tells WPF that every indexer value has changed: all bindings of the form [key]
        // refresh at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EstArabe)));
        // Direction and EstArabe are computed from Code, so they must be notified explicitly.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Direction)));
    }

    /// <summary>Clés présentes dans une langue et absentes de l’autre.</summary>
    public IEnumerable<string> ClesManquantes()
        => _textes["fr"].Keys.Except(_textes["ar"].Keys)
            .Concat(_textes["ar"].Keys.Except(_textes["fr"].Keys));
}

/// <summary>Clé de traduction liée à la langue courante, à utiliser dans les fenêtres.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension(string cle) : MarkupExtension
{
    /// <summary>
    /// Read once in ProvideValue; changing it afterward does not affect the binding already
    /// created.
    /// </summary>
    public string Cle { get; set; } = cle;

    /// <summary>
    /// Binds to the indexer rather than copying the text: a language change updates the window
    /// through the "Item[]" notification.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Cle}]") { Source = Langue.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}
