/*
 * Manages the product catalogue through Entity Framework: it lists and looks up products with
 * their barcodes, validates and saves one input, and deletes products that have never been used.
 * Each public method opens its own context from the stored factory and disposes it before
 * returning, so the factory is the only state shared between calls. Enregistrer gathers every
 * validation and uniqueness error first and returns them before writing anything. Only after that
 * does it create or update the product and bring its barcode list in line with the input. Products
 * returned by the read methods are untracked.
 */
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Produits, catégories et codes-barres.
/// Quantité et prix d'achat moyen ne se modifient jamais ici : seuls les achats et ventes le font.
/// </summary>
public class ProduitService
{
    /// <summary>
    /// Called once per operation, so each operation works on a fresh context.
    /// </summary>
    private readonly Func<Donnees.GestionDbContext> fabrique;

    public ProduitService(Func<Donnees.GestionDbContext> contexte) => fabrique = contexte;

    // ---------------------------------------------------------- Consultation

    public List<Produit> Lister(string? filtre = null, bool inclureInactifs = false)
    {
        using var db = fabrique();
        IQueryable<Produit> q = db.Produits.AsNoTracking().Include(p => p.CodesBarres);

        if (!inclureInactifs) q = q.Where(p => p.Actif);

        // Only a non-null result from Saisie.Texte narrows the query. The value is wrapped in %,
        // so a filter of "lait" matches any name, reference or barcode containing it.
        if (Saisie.Texte(filtre) is { } f)
        {
            string motif = $"%{f}%";
            q = q.Where(p => EF.Functions.Like(p.Nom, motif)
                          || EF.Functions.Like(p.Reference, motif)
                          || p.CodesBarres.Any(c => EF.Functions.Like(c.Code, motif)));
        }
        return q.OrderBy(p => p.Nom).ToList();
    }

    public Produit? Obtenir(int id)
    {
        using var db = fabrique();
        return db.Produits.AsNoTracking().Include(p => p.CodesBarres).FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Recherche POS : réponse au scan d'un code exact (référence ou code-barres).</summary>
    public Produit? TrouverParCode(string? code)
    {
        // Returns null at once, without opening a context, when the code gives no text.
        if (Saisie.Texte(code) is not { } c) return null;

        using var db = fabrique();
        // Matches only active products, by exact equality on the reference or any barcode. It
        // takes the first hit with no ordering, and barcodes are not loaded.
        return db.Produits.AsNoTracking()
            .Where(p => p.Actif && (p.Reference == c || p.CodesBarres.Any(x => x.Code == c)))
            .FirstOrDefault();
    }

    // ---------------------------------------------------------- Enregistrement

    public Resultat Enregistrer(SaisieProduit s)
    {
        var r = new Resultat();

        string? nom = Saisie.Texte(s.Nom);
        string? reference = Saisie.Texte(s.Reference);
        string unite = Saisie.Texte(s.Unite) ?? "pièce";

        // Entries that give no text are dropped, and duplicates are removed ignoring case: "ab"
        // and "AB" keep only "ab".
        var codes = s.CodesBarres.Select(Saisie.Texte).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // ---- Validation métier -------------------------------------------
        if (nom is null || nom.Length < 2 || nom.Length > 150) r.Ajouter(nameof(s.Nom), "Erreur.NomLongueur", 2, 150);
        if (reference is null || reference.Length > 50) r.Ajouter(nameof(s.Reference), "Erreur.ReferenceObligatoire");
        if (s.PrixAchat < 0) r.Ajouter(nameof(s.PrixAchat), "Erreur.MontantNegatif");
        if (s.PrixVente < 0) r.Ajouter(nameof(s.PrixVente), "Erreur.MontantNegatif");
        if (s.SeuilAlerte < 0) r.Ajouter(nameof(s.SeuilAlerte), "Erreur.NombreNegatif");
        if (unite.Length > 20) r.Ajouter(nameof(s.Unite), "Erreur.TropLong", 20);
        foreach (string c in codes.Where(c => c.Length > 64)) r.Ajouter(nameof(s.CodesBarres), "Erreur.CodeTropLong", c);

        using var db = fabrique();

        // ---- Doublons : référence / code-barres unicité globale ---------
        if (reference is not null)
        {
            // Excluding s.Id lets a saved product keep its own reference. A new product (Id 0) is
            // compared against every product.
            if (db.Produits.Any(p => p.Id != s.Id && p.Reference == reference))
                r.Ajouter(nameof(s.Reference), "Erreur.ReferenceExiste", reference);
            else if (db.CodesBarres.Any(c => c.ProduitId != s.Id && c.Code == reference))
                r.Ajouter(nameof(s.Reference), "Erreur.ReferenceEstCode", reference);
        }
        foreach (string code in codes)
        {
            // A result of 0 means no other product carries this barcode. A code equal to another
            // product's reference is also rejected, but a barcode match is reported first.
            var autre = db.CodesBarres.Where(c => c.ProduitId != s.Id && c.Code == code).Select(c => c.ProduitId).FirstOrDefault();
            string? nomProduit = db.Produits.Where(p => p.Id != s.Id && p.Reference == code).Select(p => p.Nom).FirstOrDefault();
            if (autre != 0)
            {
                string nomAutre = db.Produits.Where(p => p.Id == autre).Select(p => p.Nom).First();
                r.Ajouter(nameof(s.CodesBarres), "Erreur.CodeExiste", code, nomAutre);
            }
            else if (nomProduit is not null)
            {
                r.Ajouter(nameof(s.CodesBarres), "Erreur.CodeExiste", code, nomProduit);
            }
        }
        // Every error is collected before this return, and the database is untouched.
        if (!r.Ok) return r;

        // ---- Création ou mise à jour ------------------------------------
        Produit p;
        if (s.Id == 0)
        {
            // Création : le prix d'achat moyen part du coût saisi, la quantité vaut zéro
            p = new Produit { PrixAchatMoyen = s.PrixAchat, QuantiteStock = 0, CreeLe = DateTime.Now };
            db.Produits.Add(p);
        }
        else
        {
            // Throws if the product was removed since the input was loaded.
            p = db.Produits.Include(x => x.CodesBarres).FirstOrDefault(x => x.Id == s.Id) ?? throw new InvalidOperationException("Erreur.Introuvable");
            p.ModifieLe = DateTime.Now;
        }

        p.Nom = nom!;
        p.Reference = reference!;
        // Prices are stored rounded to two decimals: 3.456 becomes 3.46.
        p.PrixAchat = Math.Round(s.PrixAchat, 2);
        p.PrixVente = Math.Round(s.PrixVente, 2);
        p.SeuilAlerte = s.SeuilAlerte;
        p.Unite = unite;
        p.Actif = s.Actif;

        // Codes-barres : retrait des codes absents de la saisie, ajout des nouveaux
        p.CodesBarres.RemoveAll(c => !codes.Contains(c.Code, StringComparer.OrdinalIgnoreCase));
        foreach (string code in codes.Where(code => !p.CodesBarres.Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase))))
            p.CodesBarres.Add(new CodeBarre { Code = code });

        // One save writes the product and its barcode changes together. It also fills p.Id for a
        // new product.
        db.SaveChanges();
        r.Id = p.Id;
        return r;
    }

    /// <summary>
    /// Suppression physique seulement si le produit n'a aucun stock ni aucun mouvement :
    /// sinon la suppression est refusée, pour préserver l'historique.
    /// </summary>
    public Resultat Supprimer(int id)
    {
        using var db = fabrique();
        Produit? p = db.Produits.Find(id);
        if (p is null) return Resultat.Echec("", "Erreur.Introuvable");

        // Any non-zero stock, negative included, blocks deletion, as does any purchase line, sale
        // line or movement.
        if (p.QuantiteStock != 0
            || db.LignesAchat.Any(l => l.ProduitId == id)
            || db.LignesVente.Any(l => l.ProduitId == id)
            || db.Mouvements.Any(m => m.ProduitId == id))
            return Resultat.Echec("", "Erreur.ProduitUtilise", p.Nom);

        db.Produits.Remove(p);
        db.SaveChanges();
        return new Resultat { Id = id };
    }
}
