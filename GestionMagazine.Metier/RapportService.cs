/*
 * Builds read-only reports over a period from the EF Core context: profit per product and per
 * sale, sales with their paid and remaining amounts, purchases by supplier and product, a year of
 * client payments by month, and a client's account statement. Each public report opens its own
 * context from the injected factory and disposes of it on return, passing that open context to the
 * private helpers. Periods are whole days: the start is cut to midnight and the end becomes
 * midnight of the following day, used as an exclusive bound. Paid and remaining amounts come from
 * PaiementService.Allouer, run once per client. Payment types come from VersementsTypes, which
 * both the yearly report and the statement use.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

public class RapportService
{
    /// <summary>
    /// Each report calls this factory for a fresh context and disposes of it through its using
    /// declaration, so no context outlives a call.
    /// </summary>
    private readonly Func<GestionDbContext> contexte;

    public RapportService(Func<GestionDbContext> contexte) => this.contexte = contexte;

    public RapportBenefices Benefices(DateTime debut, DateTime fin, string? typeVente = null)
    {
        using var db = contexte();
        // Exclusive end bound that covers the whole last day: with fin at 31 March 15:00, finJour
        // is 1 April 00:00, so a sale at 31 March 18:00 is still counted, which comparing against
        // fin itself would miss.
        var finJour = fin.Date.AddDays(1);

        // Joins each sale line to its sale and keeps the sale fields needed for the per-sale rows;
        // the optional type filter is added before ToList, so it runs inside the database query.
        var lignes = (from l in db.Set<LigneVente>().AsNoTracking()
                      join v in db.Ventes on l.VenteId equals v.Id
                      where v.DateVente >= debut.Date && v.DateVente < finJour
                      select new { l, v.Numero, v.DateVente, v.TypeVente, v.NbTranches, v.ClientId, v.Id }).AsQueryable();
        // Only the two known values filter; null, empty or any other string keeps every sale type.
        if (typeVente is "comptant" or "facilite") lignes = lignes.Where(x => x.TypeVente == typeVente);
        var donnees = lignes.ToList();

        var produits = db.Produits.AsNoTracking().Select(p => new { p.Id, p.Nom }).ToDictionary(p => p.Id, p => p.Nom);
        // The list is materialised before building the name, so the concatenation and Trim run in
        // memory; a null first name leaves just the trimmed last name.
        var clients = db.Clients.AsNoTracking().Select(c => new { c.Id, c.Nom, c.Prenom })
            .ToList().ToDictionary(c => c.Id, c => (c.Nom + " " + c.Prenom).Trim());

        // Every product is seeded with zero totals, so products without sales in the period still
        // appear in the report.
        var parProduit = produits.ToDictionary(p => p.Key, p => new BeneficeProduit(p.Key, p.Value, 0, 0m, 0m, 0m));
        var parVente = new Dictionary<int, BeneficeVente>();
        foreach (var x in donnees)
        {
            // Cost of the line, for example 3 units at 150 give 450.
            var frais = x.l.Quantite * x.l.FraisUnitaire;
            // A line whose product is not in the catalogue map gets its own row named "?".
            var bp = parProduit.GetValueOrDefault(x.l.ProduitId) ?? new BeneficeProduit(x.l.ProduitId, "?", 0, 0m, 0m, 0m);
            // The records are immutable, so each line builds a copy with the sums increased and
            // stores it back under the same key.
            parProduit[x.l.ProduitId] = bp with
            {
                Quantite = bp.Quantite + x.l.Quantite,
                ChiffreAffaires = bp.ChiffreAffaires + x.l.SousTotal,
                Marge = bp.Marge + x.l.Benefice,
                Frais = bp.Frais + frais,
            };
            // The first line of a sale creates its row, with "?" for an unknown client and 0
            // installments when NbTranches is null; later lines of the same sale add to that row.
            var bv = parVente.GetValueOrDefault(x.Id) ?? new BeneficeVente(x.Id, x.Numero, x.DateVente, clients.GetValueOrDefault(x.ClientId) ?? "?", x.TypeVente, x.NbTranches ?? 0, 0m, 0m, 0m);
            parVente[x.Id] = bv with
            {
                ChiffreAffaires = bv.ChiffreAffaires + x.l.SousTotal,
                Marge = bv.Marge + x.l.Benefice,
                Frais = bv.Frais + frais,
            };
        }

        // Totals are summed again over the lines, so they equal the sums of the per-sale rows;
        // products are sorted by margin descending then name, and sales newest first with ties
        // broken by descending id.
        return new RapportBenefices(
            donnees.Sum(x => x.l.SousTotal),
            donnees.Sum(x => x.l.Benefice),
            donnees.Sum(x => x.l.Quantite * x.l.FraisUnitaire),
            PertesAjustement(db, debut, fin),
            PertesEchec(db, debut, fin),
            parProduit.Values.OrderByDescending(p => p.Marge).ThenBy(p => p.Nom).ToList(),
            parVente.Values.OrderByDescending(v => v.DateVente).ThenByDescending(v => v.VenteId).ToList());
    }

    /// <summary>Perte des mouvements « ajustement » sur la période : chaque quantité (en valeur
    /// absolue) est valorisée au coût d’achat moyen pondéré (CUMP) à la date du mouvement.</summary>
    private static decimal PertesAjustement(GestionDbContext db, DateTime debut, DateTime fin)
    {
        var finJour = fin.Date.AddDays(1);
        var mouvements = db.Mouvements.AsNoTracking()
            .Where(m => m.Type == "ajustement" && m.CreeLe >= debut.Date && m.CreeLe < finJour).ToList();
        var perte = 0m;
        // Each adjustment counts by its absolute quantity, so both additions and removals are
        // losses: -4 units at a CUMP of 12.50 add 50.00.
        foreach (var m in mouvements)
            perte += Math.Abs(m.Quantite) * CumpALaDate(db, m.ProduitId, m.CreeLe.Date);
        // Rounding happens once on the total, not per movement.
        return Math.Round(perte, 2);
    }

    /// <summary>CUMP (prix unitaire moyen pondéré) observé sur les lignes d’achat jusqu’à
    /// <paramref name="date"/> inclus.</summary>
    public static decimal CumpALaDate(GestionDbContext db, int produitId, DateTime date)
    {
        // Exclusive bound at the next midnight, so purchases made at any time on the given day are
        // included.
        var limite = date.Date.AddDays(1);
        // Purchases are read in date, purchase id, then line id order, because the running average
        // below depends on the order of receptions.
        var receptions = (from l in db.Set<LigneAchat>().AsNoTracking()
                          join a in db.Achats on l.AchatId equals a.Id
                          where l.ProduitId == produitId && a.DateAchat < limite
                          orderby a.DateAchat, a.Id, l.Id
                          select new { l.Quantite, l.PrixUnitaire }).ToList();
        var qte = 0;
        var cump = 0m;
        foreach (var r in receptions)
        {
            // Running weighted average: 10 units at 5.00 give 5.00; then 30 at 7.00 give (10 × 5 +
            // 30 × 7) / 40 = 6.50.
            var q = qte + r.Quantite;
            // When the running quantity is not positive, the average restarts at 0 rather than
            // dividing by zero or a negative count.
            cump = q > 0 ? (qte * cump + r.Quantite * r.PrixUnitaire) / q : 0m;
            qte = q;
        }
        // A product with no purchase up to the date gets 0, so its adjustments add no loss.
        return Math.Round(cump, 2);
    }

    /// <summary>Perte des ventes « échec » sur la période : somme du restant à recouvrer des
    /// ventes dont la date d’échec tombe dans la période, selon l’allocation des paiements du client.</summary>
    private static decimal PertesEchec(GestionDbContext db, DateTime debut, DateTime fin)
    {
        var finJour = fin.Date.AddDays(1);
        // A sale with no failure date fails both comparisons and is left out.
        var echecs = db.Ventes.AsNoTracking().Where(v => v.EchecDate >= debut.Date && v.EchecDate < finJour)
            .Select(v => new { v.Id, v.ClientId }).ToList();
        // The allocation returns all of a client's sales, so this set keeps only the failed sales
        // in the period.
        var ids = echecs.Select(v => v.Id).ToHashSet();
        var perte = 0m;
        // Distinct runs the allocation once per client, even when that client has several failed
        // sales.
        foreach (var cid in echecs.Select(v => v.ClientId).Distinct())
            perte += PaiementService.Allouer(db, cid).Ventes.Where(v => ids.Contains(v.Id))
                .Sum(v => v.MontantRestant);
        return Math.Round(perte, 2);
    }

    public RapportVentes Ventes(DateTime debut, DateTime fin, string? typeVente = null)
    {
        using var db = contexte();
        var finJour = fin.Date.AddDays(1);
        var ventes = db.Ventes.AsNoTracking().Include(v => v.Client)
            .Include(v => v.Lignes).ThenInclude(l => l.Produit)
            .Where(v => v.DateVente >= debut.Date && v.DateVente < finJour);
        // Same rule as in Benefices: only "comptant" or "facilite" narrow the list.
        if (typeVente is "comptant" or "facilite") ventes = ventes.Where(v => v.TypeVente == typeVente);
        var liste = ventes.ToList();

        // One allocation per distinct client, reused for all of that client's sales in the list.
        var allocations = liste.Select(v => v.ClientId).Distinct()
                              .ToDictionary(id => id, id => PaiementService.Allouer(db, id));
        var ventesNet = liste.Select(v =>
        {
            var alloc = allocations[v.ClientId].Ventes.FirstOrDefault(x => x.Id == v.Id);
            // If the allocation does not list the sale, nothing counts as paid and its full amount
            // is still due.
            var paye = alloc?.MontantPaye ?? 0m;
            var restant = alloc?.MontantRestant ?? v.MontantTotal;
            return new SyntheseVente(v.Id, v.Numero, v.DateVente, v.ClientId, v.Client?.Nom ?? "?", v.TypeVente,
                v.NbTranches ?? 0, v.Lignes.Sum(l => l.Quantite), v.Remise, v.MontantTotal, paye, restant, v.EnEchec);
        }).OrderByDescending(v => v.DateVente).ThenByDescending(v => v.VenteId).ToList();

        // Lines are paired with their sale id so each product can count the distinct sales it
        // appears in; the name and reference are taken from the first line of the group.
        var parProduit = liste.SelectMany(v => v.Lignes.Select(l => (VenteId: v.Id, l)))
            .GroupBy(x => x.l.ProduitId).Select(g => new SyntheseVenteProduit(
                g.Key, g.First().l.Produit?.Nom ?? "?", g.First().l.Produit?.Reference ?? "",
                g.Sum(x => x.l.Quantite), g.Sum(x => x.l.SousTotal), g.Select(x => x.VenteId).Distinct().Count()))
            .OrderByDescending(p => p.ChiffreAffaires).ThenBy(p => p.Nom).ToList();

        return new RapportVentes(ventesNet, parProduit);
    }

    public RapportAchats Achats(DateTime debut, DateTime fin, int? fournisseurId = null)
    {
        using var db = contexte();
        var finJour = fin.Date.AddDays(1);
        var q = db.Achats.AsNoTracking().Include(a => a.Fournisseur).Include(a => a.Lignes).ThenInclude(l => l.Produit)
            .Where(a => a.DateAchat >= debut.Date && a.DateAchat < finJour);
        // The supplier filter applies only when an id is given.
        if (fournisseurId is { } fid) q = q.Where(a => a.FournisseurId == fid);
        var liste = q.ToList();

        // Montant sums quantity × unit price and Frais sums quantity × per-unit fee: lines of 2 ×
        // 100 with a fee of 5 give 200 and 10.
        var achats = liste.Select(a => new SyntheseAchat(
            a.Id, a.Numero, a.DateAchat, a.Fournisseur?.Nom ?? "?",
            a.Lignes.Sum(l => l.Quantite * l.PrixUnitaire), a.Lignes.Sum(l => l.Quantite * l.Frais), a.FournisseurId))
            .OrderByDescending(a => a.DateAchat).ThenByDescending(a => a.AchatId).ToList();

        var parProduit = liste.SelectMany(a => a.Lignes).GroupBy(l => l.ProduitId)
            .Select(g => new SyntheseAchatProduit(
                g.Key, g.First().Produit?.Nom ?? "?", g.First().Produit?.Reference ?? "",
                g.Sum(l => l.Quantite), g.Sum(l => l.Quantite * l.PrixUnitaire), g.Sum(l => l.Quantite * l.Frais)))
            .OrderByDescending(p => p.Total).ThenBy(p => p.Nom).ToList();

        // Report totals are the sums of the per-purchase rows above.
        return new RapportAchats(achats.Sum(a => a.Montant), achats.Sum(a => a.Frais), achats, parProduit);
    }

    /// <summary>Statuts des ventes : ceux des contrats à facilité, complétés pour les clients
    /// ayant des ventes au comptant par le moteur d'allocation des paiements.</summary>
    private Dictionary<int, string> StatutsVentes(GestionDbContext db, int? clientId = null)
    {
        // Statuses of installment contracts are taken first and win over any status computed
        // below.
        var statuts = new FaciliteService(contexte, null).Contrats("tous", null, clientId)
            .ToDictionary(c => c.Id, c => c.Statut);
        // Only clients with at least one cash sale go through the allocation, limited to one
        // client when clientId is given.
        var clientsComptant = db.Ventes.AsNoTracking().Where(v => v.TypeVente == "comptant" && (clientId == null || v.ClientId == clientId))
            .Select(v => v.ClientId).Distinct().ToList();
        // Sales without a contract status get "solde" when at most 0.001 remains, otherwise
        // "echec" when flagged as failed, otherwise "en_cours".
        foreach (var cid in clientsComptant)
            foreach (var v in PaiementService.Allouer(db, cid).Ventes.Where(v => !statuts.ContainsKey(v.Id)))
                statuts[v.Id] = v.MontantRestant <= 0.001m ? "solde"
                    : v.EnEchec ? "echec" : "en_cours";
        return statuts;
    }

    /// <summary>Versements d'une année, regroupés par client et par vente de rattachement, ventilés
    /// par mois et par type. <paramref name="type"/> : type de versement (<see cref="TypesVersement"/>)
    /// ou null pour tout ; <paramref name="faciliteSeulement"/> ne retient que les versements rattachés
    /// à une vente à facilité.</summary>
    public RapportVersementsAnnee VersementsAnnee(int annee, string? type = null, bool faciliteSeulement = false)
    {
        using var db = contexte();
        // The year runs from 1 January to 31 December inclusive. The end bound takes the whole of
        // its last day.
        var versements = VersementsTypes(db, null, new DateTime(annee, 1, 1), new DateTime(annee, 12, 31));
        // Keeps only payments attached to an installment sale, so payments with no sale are
        // dropped.
        if (faciliteSeulement)
        {
            var facilites = db.Ventes.AsNoTracking().Where(v => v.TypeVente == "facilite")
                .Select(v => v.Id).ToHashSet();
            versements = versements.Where(p => p.VenteId is int v && facilites.Contains(v)).ToList();
        }
        var statuts = StatutsVentes(db);
        // Clients are loaded by id for the displayed CCP of each row.
        var clients = db.Clients.AsNoTracking().ToDictionary(c => c.Id);
        var dossiers = db.Ventes.AsNoTracking().Where(v => v.DossierCcp != null)
            .ToDictionary(v => v.Id, v => v.DossierCcp);

        // Rows are keyed by client and sale id, with 0 for payments without a sale, so each client
        // gets one row for all unattached payments.
        var lignes = new Dictionary<(int, int), LigneVersementsAnnee>();
        var totalParMois = new decimal[12];
        var typesParMois = TypesVersement.Tous.ToDictionary(t => t, _ => new decimal[12]);
        // A null or empty type keeps every payment.
        foreach (var x in versements.Where(p => string.IsNullOrEmpty(type) || p.Type == type))
        {
            var l = lignes.TryGetValue((x.ClientId, x.VenteId ?? 0), out var existante) ? existante
                : lignes[(x.ClientId, x.VenteId ?? 0)] = new LigneVersementsAnnee
                {
                    ClientId = x.ClientId, Client = x.Client, Ccp = clients[x.ClientId].CcpAffiche,
                    Vente = x.VenteNumero, Dossier = x.VenteId is int vid ? dossiers.GetValueOrDefault(vid) : null,
                    Statut = x.VenteId is int sid ? statuts.GetValueOrDefault(sid) ?? "" : "",
                };
            // Month index from 0 to 11: a payment in March goes to index 2.
            var mois = x.Date.Month - 1;
            l.Mois[mois] += x.Montant;
            // The payment's type is recorded in that month's cell of the row.
            l.Types[mois].Add(x.Type);
            totalParMois[mois] += x.Montant;
            typesParMois[x.Type][mois] += x.Montant;
        }

        // Rows are sorted by client name, ignoring case under the current culture, then by sale
        // number ordinally, with rows without a sale sorting as "".
        return new RapportVersementsAnnee(annee,
            lignes.Values.OrderBy(l => l.Client, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(l => l.Vente ?? "", StringComparer.Ordinal).ToList(),
            totalParMois, typesParMois);
    }

    /// <summary>Relevé d'un compte client : ventes avec leur état d'allocation, leur type et leur
    /// statut, versements typés et total versé par type.</summary>
    public ReleveClient? Releve(int clientId)
    {
        using var db = contexte();
        var c = db.Clients.AsNoTracking().FirstOrDefault(c => c.Id == clientId);
        // An unknown client gives null rather than an empty statement.
        if (c is null) return null;
        var alloc = PaiementService.Allouer(db, clientId);
        var statuts = StatutsVentes(db, clientId);
        var types = db.Ventes.AsNoTracking().Where(v => v.ClientId == clientId)
            .ToDictionary(v => v.Id, v => v.TypeVente);
        // A sale missing from the type map is shown as "comptant", and one without a status gets
        // "".
        var ventes = alloc.Ventes.Select(v => new VenteReleve(v, types.GetValueOrDefault(v.Id) ?? "comptant",
            statuts.GetValueOrDefault(v.Id) ?? "")).ToList();
        // All of the client's payments, with no date limit.
        var versements = VersementsTypes(db, clientId);
        // Every known type gets an entry, 0 when the client has no payment of that type.
        var verseParType = TypesVersement.Tous.ToDictionary(t => t, t => versements.Where(p => p.Type == t).Sum(p => p.Montant));
        return new ReleveClient(c, ventes, versements, verseParType, alloc);
    }

    public List<(int Id, string Nom, string? Tel, string? Ccp, int Nb)> ClientsAvecVentes(string? filtre = null)
    {
        using var db = contexte();
        // Only clients with at least one sale are listed.
        var q = db.Clients.AsNoTracking().Where(c => db.Ventes.Any(v => v.ClientId == c.Id));
        // When Saisie.Texte returns a value, it is matched as a substring of the name, first name,
        // Arabic name, phone or CCP number.
        if (Saisie.Texte(filtre) is { } t)
        {
            var like = $"%{t}%";
            // Null columns are compared as "", so they match only when the pattern itself matches
            // an empty string.
            q = q.Where(c => EF.Functions.Like(c.Nom, like) || EF.Functions.Like(c.Prenom ?? "", like)
                || EF.Functions.Like(c.NomAr ?? "", like) || EF.Functions.Like(c.Telephone ?? "", like)
                || EF.Functions.Like(c.NumeroCcp ?? "", like));
        }
        // The sale count is computed in the query; the CCP is shown as the number followed by " /
        // " and the key when a key exists, or null when there is no number.
        return q.OrderBy(c => c.Nom).Select(c => new { c.Id, c.Nom, c.Prenom, c.Telephone, c.NumeroCcp, c.CleCcp, Nb = db.Ventes.Count(v => v.ClientId == c.Id) })
            .ToList().Select(c => (c.Id, (c.Nom + " " + c.Prenom).Trim(), c.Telephone,
                string.IsNullOrEmpty(c.NumeroCcp) ? (string?)null : c.NumeroCcp + (string.IsNullOrEmpty(c.CleCcp) ? "" : " / " + c.CleCcp), c.Nb)).ToList();
    }

    /// <summary>Versements des clients, typés (import, apport ou manuel), avec la vente de
    /// rattachement quand il y en a une ; filtrés par client et par période.</summary>
    private List<VersementType> VersementsTypes(GestionDbContext db, int? clientId, DateTime? d = null, DateTime? f = null)
    {
        var q = from p in db.Paiements.AsNoTracking()
                join c in db.Clients.AsNoTracking() on p.ClientId equals c.Id
                join v in db.Ventes.AsNoTracking() on p.VenteId equals (int?)v.Id into vv
                from v in vv.DefaultIfEmpty()
                select new
                {
                    p.Id, p.DatePaiement, p.Montant, p.Mode, p.Commentaire,
                    ClientId = c.Id, c.Nom, c.Prenom, p.VenteId, VenteNumero = v.Numero, v.TypeVente,
                    DateVente = (DateTime?)v.DateVente, Apport = (decimal?)v.Apport,
                    // A payment is imported when a line of a postal import points at it: Fichier is
                    // that import's file name, null for any other payment.
                    Fichier = (from l in db.ImportsPostauxLignes
                               join i in db.ImportsPostaux on l.ImportId equals i.Id
                               where l.PaiementId == p.Id
                               select i.NomFichier).FirstOrDefault(),
                    Utilisateur = db.Utilisateurs.Where(u => u.Id == p.UtilisateurId).Select(u => u.Nom).FirstOrDefault(),
                };
        if (clientId is int cid) q = q.Where(x => x.ClientId == cid);
        if (d is { } a) q = q.Where(x => x.DatePaiement >= a.Date);
        // The end bound takes the whole of its last day, as in the other reports.
        if (f is { } b) q = q.Where(x => x.DatePaiement < b.Date.AddDays(1));
        return q.ToList().Select(p =>
        {
            // Versement du même jour qu'une vente à facilité et égal à son apport (à 0,005 près) : c'est l'apport.
            var apportVente = p.TypeVente == "facilite" && p.DateVente?.Date == p.DatePaiement.Date
                && Math.Abs(p.Montant - (p.Apport ?? -1m)) < 0.005m;
            // Import takes priority over apport: an imported payment equal to the apport on the
            // sale day is typed "import".
            var type = p.Fichier != null ? "import" : apportVente ? "apport" : "manuel";
            return new VersementType(p.Id, p.DatePaiement, p.Montant, p.Mode, p.Commentaire, type,
                p.ClientId, (p.Nom + " " + p.Prenom).Trim(), p.VenteId, p.VenteNumero, p.Fichier, p.Utilisateur);
        }).ToList();
    }
}
