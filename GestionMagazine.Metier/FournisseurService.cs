/*
 * Lists, reads, saves and deletes suppliers, each method opening and disposing its own context
 * from the factory. Saving validates name, email, phone and address into a Resultat and writes
 * only when no check failed; deletion is refused while any purchase refers to the supplier.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Gestion des fournisseurs.</summary>
public class FournisseurService
{
    private readonly Func<GestionDbContext> contexte;
    public FournisseurService(Func<GestionDbContext> contexte) => this.contexte = contexte;

    public List<Fournisseur> Lister(string? filtre = null)
    {
        using var db = contexte();
        var q = db.Fournisseurs.AsNoTracking().AsQueryable();
        var f = Saisie.Texte(filtre);
        if (f is not null)
        {
            // Matches the text anywhere in name, phone or email; null columns are compared as ""
            // and so fail the match.
            string motif = "%" + f + "%";
            q = q.Where(x => EF.Functions.Like(x.Nom, motif)
                || EF.Functions.Like(x.Telephone ?? "", motif)
                || EF.Functions.Like(x.Email ?? "", motif));
        }
        return q.OrderBy(x => x.Nom).ToList();
    }

    public Fournisseur? Obtenir(int id)
    {
        using var db = contexte();
        return db.Fournisseurs.AsNoTracking().FirstOrDefault(x => x.Id == id);
    }

    public Resultat Enregistrer(Fournisseur s)
    {
        var r = new Resultat();
        string? nom = Saisie.Texte(s.Nom);
        string? email = Saisie.Texte(s.Email)?.ToLowerInvariant();

        if (nom is null || nom.Length < 2 || nom.Length > 150)
            r.Ajouter("Nom", "Erreur.NomLongueur", 2, 150);
        if (email is not null && !Saisie.EmailValide(email)) r.Ajouter("Email", "Erreur.Email");
        if ((Saisie.Texte(s.Telephone)?.Length ?? 0) > 30) r.Ajouter("Telephone", "Erreur.TropLong", 30);
        if ((Saisie.Texte(s.Adresse)?.Length ?? 0) > 255) r.Ajouter("Adresse", "Erreur.TropLong", 255);
        if (!r.Ok) return r;

        using var db = contexte();
        // Id 0 creates a supplier stamped with the current time; otherwise the tracked row is
        // loaded, and an unknown Id throws instead of returning an error.
        var f = s.Id == 0 ? new Fournisseur { CreeLe = DateTime.Now } : (db.Fournisseurs.Find(s.Id) ?? throw new InvalidOperationException("Erreur.Introuvable"));
        f.Nom = nom!;
        f.Telephone = Saisie.Texte(s.Telephone);
        f.Email = email;
        f.Adresse = Saisie.Texte(s.Adresse);
        if (s.Id == 0) db.Fournisseurs.Add(f);
        db.SaveChanges();
        // Set after SaveChanges so a new supplier reports its generated key.
        r.Id = f.Id;
        return r;
    }

    public Resultat Supprimer(int id)
    {
        using var db = contexte();
        var f = db.Fournisseurs.Find(id);
        if (f is null) return Resultat.Echec("", "Erreur.Introuvable");
        // Any purchase referencing this Id blocks deletion; the supplier's name is passed into the
        // message.
        if (db.Achats.Any(a => a.FournisseurId == id)) return Resultat.Echec("", "Erreur.FournisseurUtilise", f.Nom);
        db.Fournisseurs.Remove(f);
        db.SaveChanges();
        return new Resultat { Id = id };
    }
}
