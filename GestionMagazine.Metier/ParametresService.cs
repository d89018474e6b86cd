using GestionMagazine.Donnees;
using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

/// <summary>Lecture / écriture de la table <see cref="Parametre"/> (clé-valeur).</summary>
public class ParametresService
{
    /// <summary>
    /// A factory instead of a single context, so each call opens its own short-lived context and
    /// disposes of it.
    /// </summary>
    private readonly Func<GestionDbContext> _contexte;

    public ParametresService(Func<GestionDbContext> contexte)
    {
        _contexte = contexte;
    }

    /// <summary>Valeur du paramètre, ou null s'il n'existe pas.</summary>
    public string? Lire(string cle)
    {
        using var ctx = _contexte();
        // Find looks up by primary key, so the key column is assumed to be the table's key.
        return ctx.Parametres.Find(cle)?.Valeur;
    }

    /// <summary>Vrai si la clé est définie (même à valeur vide) — distingue
    /// l'absence d'un vide délibéré.</summary>
    public bool Existe(string cle)
    {
        using var ctx = _contexte();
        // Any is used instead of Find so the check does not load or track the entity.
        return ctx.Parametres.Any(p => p.Cle == cle);
    }

    /// <summary>Création ou mise à jour du paramètre.</summary>
    public void Ecrire(string cle, string valeur)
    {
        using var ctx = _contexte();
        var existant = ctx.Parametres.Find(cle);
        // Upsert by key keeps one row per key; two concurrent first writes of the same key can
        // still both try to insert.
        if (existant is null)
        {
            ctx.Parametres.Add(new Parametre { Cle = cle, Valeur = valeur });
        }
        else
        {
            existant.Valeur = valeur;
        }
        ctx.SaveChanges();
    }
}
