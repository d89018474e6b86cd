/*
 * Defines the menu screens and the report tabs, and decides from a user's permission keys which of
 * them the user may open. A null or inactive user gets nothing, an admin gets every screen, and
 * anyone else gets the assignable screens whose key, or one of whose tabs, is in their
 * permissions. A tab names its parent screen in Section. The parent key alone grants every tab,
 * but once a tab is listed only the listed tabs count. Normaliser rewrites a chosen set of keys
 * into that explicit-tab form.
 */
using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

public static class Droits
{
    /// <summary>
    /// Holds, in menu order, each screen's key, text key, icon glyph and section text key. The last
    /// three are admin-only, so Attribuables leaves them out and a non-admin can never be granted
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<Ecran> Ecrans = new[]
    {
        new Ecran("tableau", "Menu.Tableau", "\uE80F", ""),
        new Ecran("produits", "Menu.Produits", "\uE7BF", ""),
        new Ecran("clients", "Menu.Clients", "\uE716", ""),
        new Ecran("fournisseurs", "Menu.Fournisseurs", "\uE821", ""),
        new Ecran("achats", "Menu.Achats", "\uE7BF", ""),
        new Ecran("ventes", "Menu.Ventes", "\uE8C7", ""),
        new Ecran("dettes", "Menu.Dettes", "\uE8EF", ""),
        new Ecran("contrats", "Menu.Contrats", "\uE787", "Section.Facilite"),
        new Ecran("echeances", "Menu.Echeances", "\uE823", "Section.Facilite"),
        new Ecran("import", "Menu.Import", "\uE8B5", "Section.Facilite"),
        new Ecran("rapports", "Menu.Rapports", "\uE9F9", "Section.Rapports"),
        new Ecran("stock", "Menu.Stock", "\uE7B8", "Section.Stock"),
        new Ecran("bareme", "Menu.Bareme", "\uE8EF", "Section.Parametres"),
        new Ecran("magasin", "Menu.Parametres", "\uE713", "Section.Parametres"),
        new Ecran("comptes", "Menu.Comptes", "\uE77B", "Section.Parametres", AdminSeulement: true),
        new Ecran("connexions", "Menu.Connexions", "\uE72E", "Section.Parametres", AdminSeulement: true),
        new Ecran("sauvegarde", "Menu.Sauvegarde", "\uE74E", "Section.Parametres", AdminSeulement: true)
    };

    /// <summary>
    /// Here Section holds the parent screen key ('rapports') rather than a menu section, and
    /// SousDroitsDe and Accorde use it to link each tab to that screen.
    /// </summary>
    public static readonly IReadOnlyList<Ecran> SousDroits = new[]
    {
        new Ecran("rapports.versements", "Rapports.OngletVersements", "", "rapports"),
        new Ecran("rapports.client", "Rapports.OngletClient", "", "rapports"),
        new Ecran("rapports.ventes", "Rapports.OngletVentes", "", "rapports"),
        new Ecran("rapports.achats", "Rapports.OngletAchats", "", "rapports"),
        new Ecran("rapports.benefices", "Rapports.OngletBenefices", "", "rapports")
    };

    public static IEnumerable<Ecran> SousDroitsDe(string cleEcran)
        => SousDroits.Where(s => s.Section == cleEcran);

    public static IEnumerable<Ecran> Attribuables => Ecrans.Where(e => !e.AdminSeulement);

    public static IEnumerable<Ecran> EcransDe(Utilisateur? u)
    {
        if (u is null || !u.Actif)
        {
            return Array.Empty<Ecran>();
        }
        if (u.EstAdmin)
        {
            return Ecrans;
        }

        // A screen is shown if its own key or any of its tabs is permitted, so permissions holding
        // only 'rapports.client' still show 'rapports'.
        var permis = u.ListePermissions.ToHashSet();
        return Attribuables.Where(e =>
            permis.Contains(e.Cle)
            || SousDroitsDe(e.Cle).Any(s => permis.Contains(s.Cle)));
    }

    public static bool PeutVoir(Utilisateur? u, string cle)
    {
        if (u is null || !u.Actif)
        {
            return false;
        }
        if (u.EstAdmin)
        {
            return true;
        }

        var sousDroit = SousDroits.FirstOrDefault(s => s.Cle == cle);
        if (sousDroit is not null)
        {
            return Accorde(u.ListePermissions.ToHashSet(), sousDroit);
        }
        return EcransDe(u).Any(e => e.Cle == cle);
    }

    /// <summary>
    /// With {'rapports'}, every report tab is granted. With {'rapports', 'rapports.client'}, only
    /// the client tab is, because a listed tab limits the parent key to the listed tabs.
    /// </summary>
    public static bool Accorde(IReadOnlySet<string> permis, Ecran sousDroit)
        => permis.Contains(sousDroit.Cle)
           || (permis.Contains(sousDroit.Section) && !SousDroitsDe(sousDroit.Section).Any(s => permis.Contains(s.Cle)));

    public static string Normaliser(IEnumerable<string> cles)
    {
        var connus = Attribuables.Select(e => e.Cle).Concat(SousDroits.Select(s => s.Cle)).ToHashSet();
        var retenus = cles.Where(connus.Contains).Distinct().ToList();
        // Unknown and admin-only keys are already gone. ToList takes the parents before the loop
        // changes retenus. For 'ventes;rapports' the result is 'ventes' followed by all five
        // report tabs. For 'rapports;rapports.client' the result keeps only 'rapports.client'.
        foreach (var section in SousDroits.Select(s => s.Section).Distinct().Where(retenus.Contains).ToList())
        {
            var filles = SousDroitsDe(section).Select(s => s.Cle).ToList();
            retenus.Remove(section);
            if (!filles.Any(retenus.Contains))
            {
                retenus.AddRange(filles);
            }
        }
        return string.Join(';', retenus);
    }
}
