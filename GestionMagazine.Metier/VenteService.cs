/*
 * Records, edits, lists and deletes sales. Each public method opens its own short-lived context
 * from the injected factory. Creation and modification share one path: lines are merged per
 * product, Controler validates them and computes the discount, RepartirRemise spreads it over the
 * lines, and an instalment sale may fold a rounding amount into the discount. Stock changes,
 * movements, instalments and any upfront payment are then written inside one transaction. Paid and
 * remaining amounts are never stored on the sale; they are read back from PaiementService.Allouer,
 * which allocates a client's payments across that client's sales.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Enregistrement des ventes : numérotation, remise, total, facilité (échéances arrondies),
/// sortie de stock avec mouvements tracés, et versement éventuel au moment de la vente.
/// </summary>
public class VenteService
{
    /// <summary>
    /// Factory rather than a shared context, so every call gets fresh tracking and disposes it at
    /// the end of the method.
    /// </summary>
    private readonly System.Func<GestionDbContext> _contexte;
    public VenteService(System.Func<GestionDbContext> contexte)
    {
        _contexte = contexte;
    }

    // « Versé » est global au client : une allocation par client distinct des ventes filtrées.
    /// <summary>Ventes de la période et filtres éventuels (liste + saisie du paiement anticipé).</summary>
    public List<ResumeVente> Lister(DateTime? debut = null, DateTime? fin = null, string? filtre = null, int? clientId = null, string? type = null)
    {
        using var db = _contexte();
        var q = db.Ventes.AsNoTracking().AsQueryable();
        // Date bounds compare against midnight, which matches how sales are saved, since creation
        // and modification both store DateVente.Date.
        if (debut is { } d) q = q.Where(v => v.DateVente >= d.Date);
        if (fin is { } f) q = q.Where(v => v.DateVente <= f.Date);
        if (clientId is { } cid) q = q.Where(v => v.ClientId == cid);
        if (type != null) q = q.Where(v => v.TypeVente == type);
        var s = Saisie.Texte(filtre);
        if (s != null)
        {
            // The free-text filter is searched as a substring across the sale number and the
            // client's three name fields; null name parts are compared as empty strings.
            var motif = $"%{s}%";
            q = q.Where(v => EF.Functions.Like(v.Numero, motif) || EF.Functions.Like(v.Client.Nom, motif)
                || EF.Functions.Like(v.Client.Prenom ?? "", motif) || EF.Functions.Like(v.Client.NomAr ?? "", motif));
        }
        // ThenByDescending(Id) : départage stable des ventes d'une même date.
        var ventes = q.OrderByDescending(v => v.DateVente).ThenByDescending(v => v.Id).Select(v => new { v.Id, v.Numero, v.DateVente, v.ClientId, Nom = v.Client.Nom, Prenom = v.Client.Prenom, v.MontantTotal, v.TypeVente }).ToList();
        // One allocation per distinct client. A client with five listed sales is allocated once,
        // not five times.
        var allocations = ventes.Select(v => v.ClientId).Distinct().ToDictionary(id => id, id => PaiementService.Allouer(db, id));
        // If the allocation has no entry for a sale, it shows as unpaid: paid 0 and remaining
        // equal to the full total.
        return ventes.Select(v => { var e = allocations[v.ClientId].Vente(v.Id); var client = string.IsNullOrWhiteSpace(v.Prenom) ? v.Nom : $"{v.Nom} {v.Prenom}"; return new ResumeVente(v.Id, v.Numero, v.DateVente, v.ClientId, client, v.MontantTotal, e?.MontantPaye ?? 0m, e?.MontantRestant ?? v.MontantTotal, v.TypeVente); }).ToList();
    }

    /// <summary>Une vente complète pour mise à jour des stocks et de l'écran de modification.</summary>
    public Vente? Obtenir(int id)
    {
        using var db = _contexte();
        // Read without tracking, so the returned graph is a detached snapshot; edits go back
        // through Enregistrer, not through this object.
        return db.Ventes.AsNoTracking().Include(v => v.Client).Include(v => v.Lignes).ThenInclude(l => l.Produit).Include(v => v.Echeances).FirstOrDefault(v => v.Id == id);
    }

    /// <summary>
    /// Remise en valeur ou pourcentage, bornés : négative ou > total interdites.
    /// Valide d'abord, calcule ensuite.
    /// </summary>
    public static (decimal valeur, ErreurChamp? erreur) CalculerRemise(decimal brut, decimal valeur, bool pourcent)
    {
        // Percentages are capped at 100 before computing. A fixed amount can only fail on the
        // later comparison against the gross total.
        if (valeur < 0) return (0, new ErreurChamp("Remise", "Erreur.RemiseNegative"));
        if (pourcent && valeur > 100) return (0, new ErreurChamp("Remise", "Erreur.RemiseMax100"));
        // Example: a gross of 250.00 with 10 percent gives 25.00; a fixed value of 300 on the same
        // gross fails on the next check with RemiseDepasse.
        var montant = Math.Round(pourcent ? brut * valeur / 100 : valeur, 2, MidpointRounding.AwayFromZero);
        if (montant > brut) return (0, new ErreurChamp("Remise", "Erreur.RemiseDepasse", montant, brut));
        return (montant, null);
    }

    /// <summary>Remise proportionnelle aux montants bruts des lignes (reste = affecté à la dernière).</summary>
    public static List<(SaisieLigneVente ligne, decimal brut, decimal remise)> RepartirRemise(List<SaisieLigneVente> lignes, decimal remise)
    {
        // Gross amounts are rounded here exactly as in Controler, so the validated discount and
        // the distributed one refer to the same total.
        var bruts = lignes.Select(l => Math.Round(l.Quantite * l.PrixUnitaire, 2)).ToList();
        var total = bruts.Sum();
        var restant = remise;
        var resultat = new List<(SaisieLigneVente, decimal, decimal)>();
        for (var i = 0; i < lignes.Count; i++)
        {
            // Example: gross amounts 100 and 50 with a discount of 10 give the first line
            // round(10×100/150) = 6.67. The last line takes the remainder, 3.33, so the parts
            // always add up to the discount unless a cap below cuts one.
            var part = remise <= 0 || total <= 0 ? 0m : i == lignes.Count - 1 ? restant : Math.Round(remise * bruts[i] / total, 2, MidpointRounding.AwayFromZero);
            // No line is discounted below zero net. A part cut by this cap is not carried forward
            // to later lines.
            part = Math.Min(part, bruts[i]);
            restant -= part;
            resultat.Add((lignes[i], bruts[i], part));
        }
        return resultat;
    }

    // Regroupe les lignes d'un même produit (quantités cumulées, prix de la première), dans
    // l'ordre de première apparition.
    private static List<SaisieLigneVente> Regrouper(IEnumerable<SaisieLigneVente> lignes) =>
        lignes.GroupBy(l => l.ProduitId)
            .Select(g => new SaisieLigneVente { ProduitId = g.Key, Quantite = g.Sum(l => l.Quantite), PrixUnitaire = g.First().PrixUnitaire })
            .ToList();

    /// <summary>Enregistre (création ou modification selon <c>Id</c>), avec trace utilisateur dans les mouvements.</summary>
    public ResultatVente Enregistrer(SaisieVente s, int? utilisateurId) => s.Id == 0 ? Creer(s, utilisateurId) : Modifier(s, utilisateurId);

    // === Validation commune création/modification ===
    // Valide client/date/lignes/facilité/stock et calcule la remise.
    // `existante` : la vente en cours de modification (null en création) ; `dejaPris` : quantités
    // qu'elle retient déjà, ajoutées au stock disponible. Retourne le client chargé (AsNoTracking).
    private ResultatVente Controler(GestionDbContext db, SaisieVente s, string type, Vente? existante,
        List<SaisieLigneVente> lignes, Dictionary<int, int> dejaPris, out Client? client, out decimal remise, out Facilite? facilite)
    {
        // Errors are collected rather than returned early, so the user sees every invalid field at
        // once. The discount is computed only after all of them pass.
        var r = new ResultatVente();
        remise = 0; facilite = null;
        client = db.Clients.AsNoTracking().FirstOrDefault(c => c.Id == s.ClientId);
        if (client == null) r.Ajouter("Client", "Erreur.ClientObligatoire");
        if (s.DateVente.Date > DateTime.Today) r.Ajouter("Date", "Erreur.DateFuture");
        if (lignes.Count == 0) r.Ajouter("Lignes", "Erreur.AucuneLigne");
        if (type == "facilite")
        {
            if (client is { Passage: true }) r.Ajouter("Client", "Erreur.FacilitePassage");
            // En modification, la majoration d'origine est conservée si le nombre de tranches est
            // inchangé ; sinon, elle vient du barème courant.
            var major = existante?.NbTranches == s.NbTranches
                ? existante.Majoration
                : db.Bareme.Where(b => b.NbTranches == s.NbTranches).Select(b => (decimal?)b.Majoration).FirstOrDefault();
            if (major == null) r.Ajouter("Tranches", "Erreur.TranchesInvalides");
            if (s.DatePremiereEcheance == null) r.Ajouter("DatePremiere", "Erreur.DatePremiereObligatoire");
            else if (s.DatePremiereEcheance.Value.Date < s.DateVente.Date) r.Ajouter("DatePremiere", "Erreur.DatePremiereAvant");
            // The facility is built only when both the surcharge and the first date exist. A first
            // date earlier than the sale still leaves an error in r, so callers stop on r.Ok.
            if (major != null && s.DatePremiereEcheance is { } dp) facilite = new Facilite(s.NbTranches, major.Value, dp.Date);
        }
        var ids = lignes.Select(l => l.ProduitId).ToList();
        var produits = db.Produits.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id);
        // When this setting is "1", the stock check below is skipped entirely and sales may drive
        // stock negative.
        var negatif = db.Parametres.Find("vente_stock_negatif")?.Valeur == "1";
        foreach (var l in lignes)
        {
            // The reported position is the index within the merged lines, not within the lines as
            // entered.
            if (!produits.TryGetValue(l.ProduitId, out var produit)) { r.Ajouter("Lignes", "Erreur.LigneProduit", ids.IndexOf(l.ProduitId) + 1); continue; }
            if (l.Quantite <= 0) r.Ajouter("Lignes", "Erreur.LigneQuantite", produit.Nom);
            if (l.PrixUnitaire <= 0) r.Ajouter("Lignes", "Erreur.LignePrixVente", produit.Nom);
            // In modification the sale's current quantity is added back. Example: stock 2 and 5
            // already held by this sale allow up to 7.
            var dispo = produit.QuantiteStock + dejaPris.GetValueOrDefault(produit.Id);
            if (l.Quantite > dispo && !negatif) r.Ajouter("Lignes", "Erreur.StockInsuffisant", produit.Nom, dispo, produit.Unite);
        }
        if (!r.Ok) return r;
        var (valeurRemise, err) = CalculerRemise(lignes.Sum(l => Math.Round(l.Quantite * l.PrixUnitaire, 2)), s.RemiseValeur, s.RemiseEnPourcent);
        if (err != null) { r.Erreurs.Add(err); return r; }
        remise = valeurRemise;
        return r;
    }

    private ResultatVente Creer(SaisieVente s, int? utilisateurId)
    {
        using var db = _contexte();
        // Any type other than "facilite" is treated as a cash sale.
        var type = s.TypeVente == "facilite" ? "facilite" : "comptant";
        var lignes = Regrouper(s.Lignes);
        var r = Controler(db, s, type, null, lignes, new Dictionary<int, int>(), out var client, out var remise, out var facilite);
        if (!r.Ok) return r;
        // A negative amount tendered becomes 0. The unclamped value is still used below to compute
        // change.
        var montantVerse = Math.Max(0m, Math.Round(s.MontantVerse, 2));
        var reparties = RepartirRemise(lignes, remise);
        var totalLivraison = reparties.Sum(x => x.brut - x.remise);
        decimal arrondi = 0;
        if (facilite != null)
        {
            // Only the balance left after the upfront payment is split into instalments, and the
            // rounding amount is computed on that balance.
            arrondi = CalculsFacilite.ArrondiTranches(totalLivraison - Math.Min(montantVerse, totalLivraison), facilite.NbTranches);
            if (arrondi > 0)
            {
                // A positive rounding amount becomes extra discount, redistributed across the
                // lines, so the new total and the line subtotals stay consistent.
                remise += arrondi;
                reparties = RepartirRemise(lignes, remise);
                totalLivraison = reparties.Sum(x => x.brut - x.remise);
            }
        }
        decimal verse = Math.Min(montantVerse, totalLivraison);
        // A walk-in client must pay in full on the spot. Such a client cannot reach this point
        // with an instalment sale, because Controler rejects that case.
        if (client is { Passage: true } && verse < totalLivraison) return (ResultatVente)r.Ajouter("Verse", "Erreur.PassageTotalite", totalLivraison);
        // The payment mode is checked only when money is actually paid and a mode is given.
        if (verse > 0 && s.ModePaiement != null && !ModesPaiement.Tous.Contains(s.ModePaiement)) return (ResultatVente)r.Ajouter("Mode", "Erreur.ModeInvalide");
        using var tx = db.Database.BeginTransaction();
        // Computed inside the transaction, just before insert, from the highest existing number
        // for the sale's year.
        var v = new Vente { Numero = ProchainNumero(db, s.DateVente), ClientId = s.ClientId, UtilisateurId = utilisateurId,
            DateVente = s.DateVente.Date, TypeVente = type, Remise = remise, MontantTotal = totalLivraison, CreeLe = DateTime.Now };
        if (facilite != null)
        {
            v.NbTranches = facilite.NbTranches;
            v.Majoration = facilite.Majoration;
            v.Apport = verse;
            v.DatePremiereEcheance = facilite.DatePremiere;
            v.Echeances.AddRange(CalculsFacilite.Generer(totalLivraison - verse, facilite.NbTranches, facilite.DatePremiere));
        }
        db.Ventes.Add(v);
        // These products are loaded with tracking, unlike those in Controler, because their stock
        // is changed below.
        var produits = db.Produits.Where(p => lignes.Select(l => l.ProduitId).Contains(p.Id)).ToDictionary(p => p.Id);
        foreach (var (l, brut, rem) in reparties)
        {
            var prod = produits[l.ProduitId];
            // The cash price is recorded only on instalment sales; cost and fees are snapshotted
            // from the product's current averages.
            v.Lignes.Add(NouvelleLigne(l, brut, rem, prod.PrixAchatMoyen, prod.FraisMoyen, facilite != null ? prod.PrixVente : null));
            prod.QuantiteStock -= l.Quantite;
            prod.ModifieLe = DateTime.Now;
            db.Mouvements.Add(new MouvementStock { ProduitId = prod.Id, Type = "vente", Quantite = -l.Quantite, StockApres = prod.QuantiteStock, Reference = v.Numero, UtilisateurId = utilisateurId, CreeLe = DateTime.Now });
        }
        // The first save assigns v.Id, which the movements' SourceId and the payment below both
        // need.
        db.SaveChanges();
        // The context is new to this call, so the tracked movements are exactly those added in the
        // loop above.
        foreach (var m in db.ChangeTracker.Entries<MouvementStock>().Select(e => e.Entity)) m.SourceId = v.Id;
        if (verse > 0) db.Paiements.Add(new Paiement { ClientId = s.ClientId, VenteId = v.Id, Montant = verse, DatePaiement = v.DateVente, Mode = s.ModePaiement, UtilisateurId = utilisateurId, CreeLe = DateTime.Now });
        db.SaveChanges();
        tx.Commit();
        // Change example: 200 tendered on a total of 185 records 185 as paid and returns 15.
        r.Id = v.Id; r.Numero = v.Numero; r.MontantTotal = totalLivraison; r.MontantPaye = verse; r.MonnaieARendre = Math.Max(0, montantVerse - totalLivraison); r.ArrondiTranches = arrondi; r.Echeances = v.Echeances;
        // Falls back to total minus paid when the allocation has no entry for the new sale.
        r.Reste = PaiementService.Allouer(db, s.ClientId).Vente(v.Id)?.MontantRestant ?? totalLivraison - verse;
        return r;
    }

    private ResultatVente Modifier(SaisieVente s, int? utilisateurId)
    {
        using var db = _contexte();
        // Loaded with tracking so lines and instalments can be replaced in place.
        var v = db.Ventes.Include(v => v.Lignes).Include(v => v.Echeances).FirstOrDefault(v => v.Id == s.Id);
        if (v == null) return (ResultatVente)new ResultatVente().Ajouter("", "Erreur.Introuvable");
        // Quantités et lignes actuelles : les quantités déjà retenues comptent comme disponibles.
        var actuel = v.Lignes.GroupBy(l => l.ProduitId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));
        // The first existing line per product is kept so that edited lines preserve their original
        // cost, fees and cash price.
        var garder = v.Lignes.GroupBy(l => l.ProduitId).ToDictionary(g => g.Key, g => g.First());
        var lignes = Regrouper(s.Lignes);
        // The sale's stored type is passed, not the submitted one, so modification never switches
        // between cash and instalments.
        var r = Controler(db, s, v.TypeVente, v, lignes, actuel, out var client, out var remise, out var facilite);
        if (!r.Ok) return r;
        var nouveau = lignes.ToDictionary(l => l.ProduitId, l => l.Quantite);
        var concernes = actuel.Keys.Union(nouveau.Keys).ToList();
        var produits = db.Produits.Where(p => concernes.Contains(p.Id)).ToDictionary(p => p.Id);
        var reparties = RepartirRemise(lignes, remise);
        var totalLivraison = reparties.Sum(x => x.brut - x.remise);
        var conservees = new List<Echeance>(); decimal arrondi = 0;
        if (facilite != null)
        {
            var etatVente = PaiementService.Allouer(db, v.ClientId).Vente(v.Id);
            // Counts only the leading run of paid instalments; the first unpaid one stops the
            // count even if later ones are paid.
            int nbPayees = CalculsFacilite.Etat(v.Apport, v.Echeances, etatVente?.MontantPaye ?? 0, 0, totalLivraison, DateTime.Today).Echeances.TakeWhile(e => e.Statut == "payee").Count();
            // Paid instalments are kept untouched. Only the remainder, after the original upfront
            // payment and their amounts, is re-split.
            conservees = v.Echeances.OrderBy(e => e.Numero).Take(nbPayees).ToList();
            // At least one instalment is regenerated, even when the requested count does not
            // exceed those already paid.
            int restant = Math.Max(1, facilite.NbTranches - conservees.Count);
            arrondi = CalculsFacilite.ArrondiTranches(totalLivraison - v.Apport - conservees.Sum(e => e.Montant), restant);
            if (arrondi > 0) { remise += arrondi; reparties = RepartirRemise(lignes, remise); totalLivraison = reparties.Sum(x => x.brut - x.remise); }
        }
        using var tx = db.Database.BeginTransaction();
        // All lines are rebuilt from the submitted data; stock is adjusted separately below, by
        // difference only.
        db.LignesVente.RemoveRange(v.Lignes); v.Lignes.Clear();
        v.ClientId = s.ClientId; v.DateVente = s.DateVente.Date; v.Remise = remise;
        v.MontantTotal = totalLivraison;
        foreach (var (l, brut, rem) in reparties)
        {
            var prod = produits[l.ProduitId];
            var ancienne = garder.GetValueOrDefault(l.ProduitId);
            v.Lignes.Add(NouvelleLigne(l, brut, rem, ancienne?.CoutUnitaire ?? prod.PrixAchatMoyen, ancienne?.FraisUnitaire ?? prod.FraisMoyen, facilite != null ? ancienne?.PrixComptant ?? prod.PrixVente : null));
        }
        if (facilite != null)
        {
            v.NbTranches = facilite.NbTranches;
            v.Majoration = facilite.Majoration;
            v.DatePremiereEcheance = facilite.DatePremiere;
            var aSupprimer = v.Echeances.Where(e => !conservees.Contains(e)).ToList();
            db.Echeances.RemoveRange(aSupprimer);
            foreach (var e in aSupprimer) v.Echeances.Remove(e);
            // The removal of the dropped instalments is saved before the new ones are added, still
            // inside the transaction.
            db.SaveChanges();
            int restant = Math.Max(1, facilite.NbTranches - conservees.Count);
            // The last argument offsets numbering, so new instalments continue after those kept.
            v.Echeances.AddRange(CalculsFacilite.Generer(totalLivraison - v.Apport - conservees.Sum(e => e.Montant), restant, facilite.DatePremiere, conservees.Count));
        }
        foreach (var pid in concernes)
        {
            // Example: 5 held and 3 requested gives diff −2. Stock rises by 2 and the movement
            // records +2 with comment "5 → 3". A product dropped from the sale counts as 0
            // requested.
            var diff = nouveau.GetValueOrDefault(pid) - actuel.GetValueOrDefault(pid);
            if (diff == 0) continue;
            var produit = produits[pid];
            produit.QuantiteStock -= diff;
            produit.ModifieLe = DateTime.Now;
            db.Mouvements.Add(new MouvementStock { ProduitId = pid, Type = "vente_modifiee", Quantite = -diff, StockApres = produit.QuantiteStock, SourceId = v.Id, Reference = v.Numero, Commentaire = $"{actuel.GetValueOrDefault(pid)} → {nouveau.GetValueOrDefault(pid)}", UtilisateurId = utilisateurId, CreeLe = DateTime.Now });
        }
        db.SaveChanges();
        tx.Commit();
        r.Id = v.Id; r.Numero = v.Numero; r.MontantTotal = v.MontantTotal; r.ArrondiTranches = arrondi; r.Echeances = v.Echeances.OrderBy(e => e.Numero).ToList();
        var etat = PaiementService.Allouer(db, v.ClientId).Vente(v.Id);
        r.MontantPaye = etat?.MontantPaye ?? 0; r.Reste = etat?.MontantRestant ?? v.MontantTotal;
        return r;
    }

    /// <summary>Suppression : stock restitué, paiements détachés, mouvements tracés.</summary>
    public Resultat Supprimer(int id, int? utilisateurId)
    {
        using var db = _contexte();
        // Lines are loaded so that every product's full quantity can be returned to stock.
        var v = db.Ventes.Include(v => v.Lignes).FirstOrDefault(v => v.Id == id);
        if (v == null) return Resultat.Echec("", "Erreur.Introuvable");
        using var tx = db.Database.BeginTransaction();
        var quantites = v.Lignes.GroupBy(l => l.ProduitId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantite));
        var produits = db.Produits.Where(p => quantites.Keys.Contains(p.Id)).ToDictionary(p => p.Id);
        foreach (var (pid, q) in quantites)
        {
            var produit = produits[pid];
            produit.QuantiteStock += q;
            produit.ModifieLe = DateTime.Now;
            db.Mouvements.Add(new MouvementStock { ProduitId = pid, Type = "vente_supprimee", Quantite = q, StockApres = produit.QuantiteStock, SourceId = v.Id, Reference = v.Numero, UtilisateurId = utilisateurId, CreeLe = DateTime.Now });
        }
        // Payments survive, unlinked from the sale, so they stay on the client's account for the
        // allocation to reuse.
        foreach (var p in db.Paiements.Where(p => p.VenteId == id)) p.VenteId = null;
        db.Ventes.Remove(v);
        db.SaveChanges();
        tx.Commit();
        return new Resultat { Id = id };
    }

    /// <summary>Total versé actuellement sur une vente (pour décider si le paiement anticipé est proposé à la suppression).</summary>
    public decimal VerseSur(int venteId)
    {
        using var db = _contexte();
        // Summed in memory after the amounts are fetched; a sale with no payments gives 0.
        return db.Paiements.Where(p => p.VenteId == venteId).Select(p => p.Montant).AsEnumerable().Sum();
    }

    /// <summary>
    /// The subtotal is the gross minus the line's discount share.
    /// </summary>
    private static LigneVente NouvelleLigne(SaisieLigneVente l, decimal brut, decimal remise, decimal cout, decimal frais, decimal? prixComptant)
    {
        var net = brut - remise;
        // Profit subtracts only cost times quantity; fees are stored but not deducted. Example:
        // net 90, quantity 2 and cost 30 give 30.
        return new LigneVente { ProduitId = l.ProduitId, Quantite = l.Quantite, PrixUnitaire = Math.Round(l.PrixUnitaire, 2), PrixComptant = prixComptant, Remise = remise,
            SousTotal = net, CoutUnitaire = cout, FraisUnitaire = frais, Benefice = Math.Round(net - l.Quantite * cout, 2) };
    }

    // « VEN-{année}-{0001+} » : plus grand numéro de l'année, plus un.
    private static string ProchainNumero(GestionMagazine.Donnees.GestionDbContext db, DateTime date)
    {
        // The year comes from the sale date, not from today, so backdated sales are numbered
        // within their own year.
        var prefixe = $"VEN-{date:yyyy}-";
        var dernier = db.Ventes.Where(v => v.Numero.StartsWith(prefixe)).Select(v => v.Numero).AsEnumerable()
            .Select(n => int.TryParse(n[prefixe.Length..], out var numeroVente) ? numeroVente : 0)
            .DefaultIfEmpty(0).Max();
        // Padding is at least four digits; after 9999 the number simply gets longer.
        return $"{prefixe}{dernier + 1:0000}";
    }

    /// <summary>
    /// Holds the validated instalment terms: the count, the surcharge and the first due date.
    /// </summary>
    private record Facilite(int NbTranches, decimal Majoration, DateTime DatePremiere);
}
