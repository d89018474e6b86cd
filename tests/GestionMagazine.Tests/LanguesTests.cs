using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GestionMagazine.Tests;

/// <summary>Les textes de l'interface, lus dans le dépôt : le projet WPF n'est pas référençable ici.</summary>
public class LanguesTests
{
    private static Dictionary<string, string> Lire(string code, [CallerFilePath] string ici = "")
        => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(
            Path.Combine(Path.GetDirectoryName(ici)!, "..", "..", "GestionMagazine.App", "Langues", code + ".json")))!;

    private static string Marques(string texte)
        => string.Join(",", Regex.Matches(texte, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());

    [Fact]
    public void Fr_et_ar_ont_les_memes_cles_et_les_memes_arguments()
    {
        var fr = Lire("fr");
        var ar = Lire("ar");
        // Ce que Langue.ClesManquantes() vérifie au démarrage.
        Assert.Empty(fr.Keys.Except(ar.Keys).Concat(ar.Keys.Except(fr.Keys)));
        Assert.Empty(fr.Where(p => Marques(p.Value) != Marques(ar[p.Key])).Select(p => p.Key));
    }
}
