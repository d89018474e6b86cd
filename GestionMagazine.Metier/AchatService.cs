using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Cœur de métier : enregistre un achat (fournisseur + lignes + frais), met à jour le stock
/// et recalcule les coûts moyens des produits concernés.
/// Toutes les opérations sont transactionnelles : en cas d'erreur, rien n'est enregistré.
/// </summary>
public class AchatService
{
    private readonly Func<GestionDbContext> contexte;

    public AchatService(Func<GestionDbContext> contexte)
    {
        this.contexte = contexte;
    }

    /// <summary>
    /// Répartit des frais globaux entre les lignes, au prorata de la valeur de chaque ligne,
    /// et renvoie les frais unitaires (arrondis à 2 décimales). Pure fonction, testable sans base de données.
    /// </summary>
    public static decimal[] RepartirFrais(IReadOnlyList<(int Quantite, decimal PrixUnitaire)> lignes, decimal totalFrais)
    {
        var frais = new decimal[lignes.Count];
        // Zero or negative fees yield all-zero shares.
        if (totalFrais <= 0) return frais;

        // Weight is line value (quantity × price). Negative prices count as zero and non-positive
        // quantities weigh nothing.
        var poids = lignes.Select(l => l.Quantite > 0 ? (decimal)l.Quantite * Math.Max(l.PrixUnitaire, 0) : 0m).ToList();
        var somme = poids.Sum();
        if (somme == 0)
        {
            // Aucun prix renseigné : répartition à l'unité.
            poids = lignes.Select(l => (decimal)Math.Max(l.Quantite, 0)).ToList();
            somme = poids.Sum();
            // All quantities are non-positive, so there is nothing to spread and every fee stays
            // zero.
            if (somme == 0) return frais;
        }
        for (var i = 0; i < lignes.Count; i++)
        {
            if (lignes[i].Quantite > 0)
                frais[i] = Math.Round(totalFrais * poids[i] / somme / lignes[i].Quantite, 2, MidpointRounding.AwayFromZero);
        }
        return frais;
    }

    public List<ResumeAchat> Lister(
        DateTime? debut = null,
        DateTime? fin = null,
        int? fournisseurId = null,
        string? filtre = null)
    {
        using var db = contexte();
        var requete = db.Achats.AsNoTracking().AsQueryable();
        // Both bounds are inclusive and compared on whole days. Purchase dates are stored without
        // a time part.
        if (debut != null) requete = requete.Where(a => a.DateAchat >= debut.Value.Date);
        if (fin != null) requete = requete.Where(a => a.DateAchat <= fin.Value.Date);
        if (fournisseurId != null) requete = requete.Where(a => a.FournisseurId == fournisseurId.Value);
        var texte = Saisie.Texte(filtre);
        if (texte != null)
        {
            // The text is matched anywhere in the purchase number or the supplier name.
            var motif = $"%{texte}%";
            requete = requete.Where(a => EF.Functions.Like(a.Numero, motif) || EF.Functions.Like(a.Fournisseur.Nom, motif));
        }
        return requete
            .OrderByDescending(a => a.DateAchat)
            .ThenByDescending(a => a.Id)
            .Select(a => new ResumeAchat(a.Id, a.Numero, a.DateAchat, a.Fournisseur.Nom,
                                         a.Lignes.Count, a.Lignes.Sum(l => l.Quantite), a.MontantTotal))
            .ToList();
    }

    public Achat? Obtenir(int id)
    {
        using var db = contexte();
        return db.Achats
                 .AsNoTracking()
                 .Include(a => a.Fournisseur)
                 .Include(a => a.Lignes).ThenInclude(l => l.Produit)
                 .FirstOrDefault(a => a.Id == id);
    }

    /// <summary>
    /// Renvoie un prix d'achat "pré-rempli" pour un produit : le dernier prix saisi à un achat.
    /// Le champ reste libre, l'utilisateur peut le modifier.
    /// </summary>
    public SaisieLigneAchat? DernierPrix(int produitId)
    {
        using var db = contexte();
        // Takes the latest purchase by date, then by Id, so several purchases on the same day
        // resolve to the most recently created one. Returns null when the product was never
        // bought.
        return db.LignesAchat.AsNoTracking()
            .Where(l => l.ProduitId == produitId)
            .Join(db.Achats, l => l.AchatId, a => a.Id, (l, a) => new { l, a })
            .OrderByDescending(x => x.a.DateAchat).ThenByDescending(x => x.a.Id)
            .ThenByDescending(x => x.l.Id)
            .Select(x => new SaisieLigneAchat
            {
                ProduitId = produitId,
                PrixUnitaire = x.l.PrixUnitaire,
                Frais = x.l.Frais,
                PrixVente = x.l.PrixVente
            })
            .FirstOrDefault();
    }

    public Resultat Enregistrer(SaisieAchat s, int? utilisateurId)
        => s.Id == 0 ? Creer(s, utilisateurId) : Modifier(s, utilisateurId);

    /// <summary>Contrôles communs à la création et à la modification (avant toute écriture).</summary>
    private Resultat Controler(GestionDbContext db, SaisieAchat s)
    {
        var r = new Resultat();
        if (!db.Fournisseurs.Any(f => f.Id == s.FournisseurId))
            r.Ajouter("Fournisseur", "Erreur.FournisseurObligatoire");
        if (s.DateAchat.Date > DateTime.Today)
            r.Ajouter("Date", "Erreur.DateFuture");
        if (s.Lignes.Count == 0)
            r.Ajouter(nameof(s.Lignes), "Erreur.AucuneLigne");

        // Products are looked up once. A missing product reports the 1-based line position, since
        // there is no name to show.
        var ids = s.Lignes.Select(l => l.ProduitId).Distinct().ToList();
        var produits = db.Produits.Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id, p => p.Nom);
        for (var i = 0; i < s.Lignes.Count; i++)
        {
            var l = s.Lignes[i];
            if (!produits.TryGetValue(l.ProduitId, out var nom)) { r.Ajouter(nameof(s.Lignes), "Erreur.LigneProduit", i + 1); continue; }
            if (l.Quantite <= 0) r.Ajouter(nameof(s.Lignes), "Erreur.LigneQuantite", nom);
            if (l.PrixUnitaire <= 0) r.Ajouter(nameof(s.Lignes), "Erreur.LignePrixAchat", nom);
            if (l.PrixVente <= 0) r.Ajouter(nameof(s.Lignes), "Erreur.LignePrixVente", nom);
            if (l.Frais < 0) r.Ajouter(nameof(s.Lignes), "Erreur.LigneMontant", nom);
        }
        return r;
    }

    private Resultat Creer(SaisieAchat s, int? utilisateurId)
    {
        using var db = contexte();
        // Validation runs before the transaction begins, so rejected input opens none.
        var controle = Controler(db, s);
        if (!controle.Ok) return controle;

        using var tx = db.Database.BeginTransaction();

        var achat = new Achat
        {
            Numero = ProchainNumero(db, s.DateAchat),
            FournisseurId = s.FournisseurId,
            UtilisateurId = utilisateurId,
            DateAchat = s.DateAchat.Date,
            MontantTotal = s.Lignes.Sum(l => l.SousTotal),
            CreeLe = DateTime.Now
        };
        db.Achats.Add(achat);

        var produits = ChargerProduits(db, s.Lignes.Select(l => l.ProduitId));
        foreach (var l in s.Lignes)
        {
            // Lines are added through the navigation, so EF sets their AchatId when the purchase
            // is inserted.
            achat.Lignes.Add(NouvelleLigne(l));

            var produit = produits[l.ProduitId];
            var stockAvant = produit.QuantiteStock;
            var stockApres = stockAvant + l.Quantite;

            // Prix d'achat moyen pondéré : racheter à un prix différent modifie le coût moyen.
            if (stockApres > 0)
            {
                produit.PrixAchatMoyen = Math.Round(
                    (Math.Max(stockAvant, 0) * produit.PrixAchatMoyen + l.Quantite * l.PrixUnitaire) / (Math.Max(stockAvant, 0) + l.Quantite), 2);
                produit.FraisMoyen = Math.Round(
                    (Math.Max(stockAvant, 0) * produit.FraisMoyen + l.Quantite * l.Frais) / (Math.Max(stockAvant, 0) + l.Quantite), 2);
            }
            // Stock is assigned after the average, which still needs the old quantity.
            produit.QuantiteStock = stockApres;
            produit.PrixAchat = l.PrixUnitaire;
            // A zero sale price leaves the current one unchanged.
            if (l.PrixVente > 0) produit.PrixVente = l.PrixVente;
            produit.ModifieLe = DateTime.Now;

            db.Mouvements.Add(new MouvementStock
            {
                Produit = produit,
                ProduitId = produit.Id,
                Type = "achat",
                Quantite = l.Quantite,
                StockApres = stockApres,
                Reference = achat.Numero,
                UtilisateurId = utilisateurId,
                CreeLe = DateTime.Now
            });
        }

        // The purchase Id is only known after this save. Movements are then stamped with it and
        // saved again inside the same transaction, so a failure leaves nothing behind.
        db.SaveChanges();

        // Les mouvements ont été insérés sans SourceId : on les complète ici.
        foreach (var m in db.ChangeTracker.Entries<MouvementStock>().Select(e => e.Entity))
            m.SourceId = achat.Id;

        db.SaveChanges();
        tx.Commit();

        controle.Id = achat.Id;
        return controle;
    }

    /// <summary>
    /// Modifie un achat. On ne se contente pas de recalculer ses coûts : on "rejoue" le stock
    /// en retirant les lignes d'origine, puis en appliquant les nouvelles. Les produits dont la
    /// quantité n'a pas changé n'ont donc aucun mouvement de stock.
    /// </summary>
    private Resultat Modifier(SaisieAchat s, int? utilisateurId)
    {
        using var db = contexte();
        var achat = db.Achats.Include(a => a.Lignes).FirstOrDefault(a => a.Id == s.Id);
        if (achat == null) return Resultat.Echec("", "Erreur.Introuvable");

        var controle = Controler(db, s);
        if (!controle.Ok) return controle;

        // Quantities are summed per product because one purchase may list the same product on
        // several lines. Comparing totals rather than lines means rearranging lines with the same
        // total moves no stock.
        var quantitesAvant = achat.Lignes.GroupBy(l => l.ProduitId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));
        var quantitesApres = s.Lignes.GroupBy(l => l.ProduitId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));

        var concernes = quantitesAvant.Keys.Union(quantitesApres.Keys).ToList();
        var produits = ChargerProduits(db, concernes);

        // Vérifier que l'écart de quantité ne fait pas passer le stock sous zéro (stock déjà vendu).
        foreach (var id in concernes)
        {
            // Only the net change matters. For example, 5 units bought and edited down to 3
            // removes 2. With 2 in stock the result is 0 and is accepted; with 1 it would be -1
            // and is refused.
            var delta = quantitesApres.GetValueOrDefault(id) - quantitesAvant.GetValueOrDefault(id);
            if (produits[id].QuantiteStock + delta < 0)
                controle.Ajouter(nameof(s.Lignes), "Erreur.StockDejaVendu", produits[id].Nom, produits[id].QuantiteStock);
        }
        if (!controle.Ok) return controle;

        using var tx = db.Database.BeginTransaction();

        // Old lines are deleted and new ones inserted rather than updated in place. Stock is
        // adjusted separately below from the per-product totals, not from these rows.
        db.LignesAchat.RemoveRange(achat.Lignes);
        achat.Lignes.Clear();
        achat.FournisseurId = s.FournisseurId;
        achat.DateAchat = s.DateAchat.Date;
        achat.MontantTotal = s.Lignes.Sum(l => l.SousTotal);
        foreach (var l in s.Lignes)
        {
            achat.Lignes.Add(NouvelleLigne(l));
            if (l.PrixVente > 0) produits[l.ProduitId].PrixVente = l.PrixVente;
        }

        foreach (var id in concernes)
        {
            var avant = quantitesAvant.GetValueOrDefault(id);
            var apres = quantitesApres.GetValueOrDefault(id);
            if (avant == apres) continue; // stock inchangé : pas de mouvement

            var produit = produits[id];
            produit.QuantiteStock += apres - avant;
            produit.ModifieLe = DateTime.Now;
            db.Mouvements.Add(new MouvementStock
            {
                ProduitId = id,
                Type = "achat_modifie",
                Quantite = apres - avant,
                StockApres = produit.QuantiteStock,
                SourceId = achat.Id,
                Reference = achat.Numero,
                Commentaire = $"{avant} → {apres}",
                UtilisateurId = utilisateurId,
                CreeLe = DateTime.Now
            });
        }

        // The first save persists the new lines. RecalculerCouts reads lines from the database, so
        // it must run after this save to see the final state.
        db.SaveChanges();
        // Les coûts moyens se recalculent à partir de l'état final des achats.
        foreach (var id in concernes)
            RecalculerCouts(db, produits[id]);
        db.SaveChanges();
        tx.Commit();

        controle.Id = achat.Id;
        return controle;
    }

    /// <summary>
    /// Supprime un achat et retire ses quantités du stock.
    /// Impossible si une partie (ou la totalité) du stock acheté a déjà été vendu.
    /// </summary>
    public Resultat Supprimer(int id, int? utilisateurId)
    {
        using var db = contexte();
        var achat = db.Achats.Include(a => a.Lignes).FirstOrDefault(a => a.Id == id);
        if (achat == null) return Resultat.Echec("", "Erreur.Introuvable");

        var parProduit = achat.Lignes.GroupBy(l => l.ProduitId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));
        var produits = ChargerProduits(db, parProduit.Keys);

        var r = new Resultat();
        foreach (var (produitId, quantite) in parProduit)
        {
            // Refused when current stock is lower than what this purchase added, since removing it
            // would go negative. For example, 10 bought and 7 sold leaves 3, which is below 10.
            if (produits[produitId].QuantiteStock < quantite)
                r.Ajouter("", "Erreur.StockDejaVendu", produits[produitId].Nom, produits[produitId].QuantiteStock);
        }
        if (!r.Ok) return r;

        using var tx = db.Database.BeginTransaction();
        foreach (var (produitId, quantite) in parProduit)
        {
            var produit = produits[produitId];
            produit.QuantiteStock -= quantite;
            produit.ModifieLe = DateTime.Now;
            db.Mouvements.Add(new MouvementStock
            {
                ProduitId = produitId,
                Type = "achat_supprime",
                Quantite = -quantite,
                StockApres = produit.QuantiteStock,
                SourceId = achat.Id,
                Reference = achat.Numero,
                UtilisateurId = utilisateurId,
                CreeLe = DateTime.Now
            });
        }
        db.Achats.Remove(achat);
        // The purchase row must be gone before recomputing, otherwise its lines would still count
        // in the averages.
        db.SaveChanges();

        foreach (var produit in produits.Values)
            RecalculerCouts(db, produit);

        db.SaveChanges();
        tx.Commit();
        return new Resultat { Id = id };
    }

    /// <summary>
    /// Recalcule le prix d'achat moyen pondéré et les frais moyens d'un produit à partir de tous ses
    /// achats. C'est ce calcul qui sert ensuite de base au calcul du bénéfice des ventes.
    /// </summary>
    public static void RecalculerCouts(GestionDbContext db, Produit p)
    {
        var lignes = db.LignesAchat.AsNoTracking()
            .Where(l => l.ProduitId == p.Id)
            .Join(db.Achats, l => l.AchatId, a => a.Id, (l, a) => new { l.Quantite, l.PrixUnitaire, l.Frais, a.DateAchat, AchatId = a.Id, LigneId = l.Id })
            .OrderBy(x => x.DateAchat).ThenBy(x => x.AchatId).ThenBy(x => x.LigneId)
            .ToList();

        if (lignes.Count == 0)
        {
            // With no purchase lines left, the average cost falls back to the last purchase price
            // and fees reset to zero, so a product whose only purchase was deleted keeps a usable
            // cost.
            p.PrixAchatMoyen = p.PrixAchat;
            p.FraisMoyen = 0;
            return;
        }

        var quantite = 0;
        decimal coutMoyen = 0, fraisMoyen = 0;
        // Replays every remaining line in date, purchase and line order, so the result does not
        // depend on the order edits happened. For example, 10 units at 5.00 then 10 at 7.00 give
        // 6.00. Only the final value is rounded, so intermediate averages keep full precision.
        foreach (var l in lignes)
        {
            var nouveau = quantite + l.Quantite;
            coutMoyen = (quantite * coutMoyen + l.Quantite * l.PrixUnitaire) / nouveau;
            fraisMoyen = (quantite * fraisMoyen + l.Quantite * l.Frais) / nouveau;
            quantite = nouveau;
        }
        p.PrixAchatMoyen = Math.Round(coutMoyen, 2);
        p.FraisMoyen = Math.Round(fraisMoyen, 2);
        // The last line in that order sets the reference purchase price, not the most recently
        // edited one.
        p.PrixAchat = lignes[^1].PrixUnitaire;
    }

    private static LigneAchat NouvelleLigne(SaisieLigneAchat l) => new()
    {
        ProduitId = l.ProduitId,
        Quantite = l.Quantite,
        PrixUnitaire = Math.Round(l.PrixUnitaire, 2),
        Frais = Math.Round(l.Frais, 2),
        PrixVente = Math.Round(l.PrixVente, 2),
        SousTotal = l.SousTotal
    };

    private static Dictionary<int, Produit> ChargerProduits(GestionDbContext db, IEnumerable<int> ids)
    {
        var liste = ids.Distinct().ToList();
        return db.Produits.Where(p => liste.Contains(p.Id)).ToDictionary(p => p.Id);
    }

    /// <summary>Prochain identifiant lisible d'achat, du type ACH-2026-0001 (remis à zéro chaque année).</summary>
    private static string ProchainNumero(GestionDbContext db, DateTime date)
    {
        var prefixe = $"ACH-{date:yyyy}-";
        // Suffixes are parsed in memory, and a suffix that is not a number counts as 0. Numbering
        // restarts for each year of the purchase date, not the current year. For example, a
        // highest suffix of 0007 gives 0008.
        var dernier = db.Achats.Where(a => a.Numero.StartsWith(prefixe)).Select(a => a.Numero).AsEnumerable()
            .Select(n => int.TryParse(n[prefixe.Length..], out var x) ? x : 0)
            .DefaultIfEmpty(0).Max();
        // The format pads to four digits; past 9999 the number simply grows longer.
        return $"{prefixe}{dernier + 1:0000}";
    }
}
