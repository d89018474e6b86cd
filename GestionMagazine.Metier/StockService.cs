/*
 * StockService reads active products into a stock report, lists stock movements newest first, and
 * records manual stock withdrawals together with a movement row. Each method gets a context from
 * the injected factory and disposes it before returning. The file also holds the result records
 * for daily sales, installment and debt summaries and dashboard alerts.
 */
using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Situation du stock et mouvements.</summary>
public class StockService
{
    /// <summary>
    /// Factory invoked once per method call.
    /// </summary>
    private readonly Func<GestionDbContext> _contexte;

    public StockService(Func<GestionDbContext> contexte)
    {
        _contexte = contexte;
    }

    /// <summary>Etat du stock. <paramref name="alertesSeulement"/> ne garde que les produits a seuil.</summary>
    public EtatStock Etat(string? filtre = null, bool alertesSeulement = false)
    {
        using var db = _contexte();
        var requete = db.Produits.AsNoTracking().Where(p => p.Actif);
        var terme = Saisie.Texte(filtre);
        if (terme != null)
        {
            // The term matches anywhere in the name or the reference: a term "vis" becomes the
            // pattern %vis%.
            var like = $"%{terme}%";
            requete = requete.Where(p => EF.Functions.Like(p.Nom, like) || EF.Functions.Like(p.Reference, like));
        }
        if (alertesSeulement)
            requete = requete.Where(p => p.QuantiteStock <= p.SeuilAlerte);

        var lignes = requete.OrderBy(p => p.Nom)
            .Select(p => new LigneEtatStock(
                p.Id, p.Reference, p.Nom, p.QuantiteStock, p.Unite, p.SeuilAlerte,
                p.PrixAchatMoyen, p.PrixVente))
            .ToList();
        return new EtatStock(lignes);
    }

    /// <summary>Mouvements, plus recents d'abord.</summary>
    public List<LigneMouvement> Mouvements(
        int? produitId = null, DateTime? debut = null, DateTime? fin = null,
        string? type = null, int max = 2000)
    {
        using var db = _contexte();
        var requete = db.Mouvements.AsNoTracking().AsQueryable();
        if (produitId.HasValue)
        {
            var pid = produitId.Value;
            requete = requete.Where(m => m.ProduitId == pid);
        }
        if (debut.HasValue)
            requete = requete.Where(m => m.CreeLe >= debut.Value.Date);
        if (fin.HasValue)
            requete = requete.Where(m => m.CreeLe < fin.Value.Date.AddDays(1));
        if (!string.IsNullOrEmpty(type))
            requete = requete.Where(m => m.Type == type);

        // Id breaks ties between movements with the same timestamp so the order stays stable, and
        // Take caps the list at max rows, 2000 by default.
        return requete.OrderByDescending(m => m.CreeLe).ThenByDescending(m => m.Id).Take(max)
            .Select(m => new LigneMouvement(
                m.CreeLe, m.Produit.Nom, m.Produit.Reference, m.Type, m.Quantite,
                m.StockApres, m.Reference, m.Commentaire))
            .ToList();
    }

    /// <summary>Ajustement manuel du stock (sortie). <paramref name="quantite"/> est un nombre positif.</summary>
    public Resultat Ajuster(int produitId, int quantite, string motif, string? commentaire, int? utilisateurId)
    {
        using var db = _contexte();
        // Find returns a tracked entity, so the stock change below is saved.
        var produit = db.Produits.Find(produitId);
        if (produit is null)
            return Resultat.Echec("Produit", "Erreur.ProduitObligatoire");
        if (quantite <= 0)
            return Resultat.Echec("Quantite", "Erreur.QuantitePositive");
        if (!MotifsAjustement.Tous.Contains(motif))
            return Resultat.Echec("Motif", "Erreur.MotifObligatoire");
        // This prevents a withdrawal from making stock negative: stock 10 with quantite 12 fails,
        // and the stock and unit are passed for the message.
        if (quantite > produit.QuantiteStock)
            return Resultat.Echec("Quantite", "Erreur.QuantiteSuperieureStock",
                produit.QuantiteStock, produit.Unite);
        commentaire = Saisie.Texte(commentaire);
        // The length limit applies to the comment after Saisie.Texte has processed it.
        if (commentaire?.Length > 255)
            return Resultat.Echec("Commentaire", "Erreur.TropLong", 255);

        // With stock 10 and quantite 3, stock becomes 7 and the movement stores -3 and StockApres
        // 7.
        produit.QuantiteStock -= quantite;
        produit.ModifieLe = DateTime.Now;
        db.Mouvements.Add(new MouvementStock
        {
            ProduitId = produit.Id,
            Type = "ajustement",
            Quantite = -quantite,
            StockApres = produit.QuantiteStock,
            Reference = motif,
            Commentaire = commentaire,
            UtilisateurId = utilisateurId,
            CreeLe = DateTime.Now,
        });
        // A single save writes the product change and the movement together.
        db.SaveChanges();
        return new Resultat { Id = produit.Id };
    }
}

/// <summary>Resume de ventes d'une journee.</summary>
public record ResumeJour(
    DateTime Date,
    int NbVentes,
    decimal MontantVentes,
    int NbComptant,
    int NbFacilite,
    Dictionary<string, decimal> EncaisseParMode)
{
    /// <summary>
    /// Sums every payment mode, and an empty dictionary gives 0.
    /// </summary>
    public decimal TotalEncaisse => EncaisseParMode.Values.Sum();
}

/// <summary>Resume du mois de gestion des facilites.</summary>
public record ResumeFacilite(
    decimal DuMois,
    decimal PayeMois,
    decimal ResteMois,
    int ClientsEnRetard,
    decimal MontantRetard,
    int ContratsActifs);

/// <summary>Resume des dettes clients.</summary>
public record ResumeDettes(int NbClients, decimal Total);

/// <summary>Produit a surveiller au tableau de bord.</summary>
public record ProduitAlerte(int Id, string Nom, int Stock, int Seuil, string Unite)
{
    /// <summary>
    /// Zero or negative stock counts as out of stock.
    /// </summary>
    public bool Rupture => Stock <= 0;
}
