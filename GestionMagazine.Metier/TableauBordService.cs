using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Vue consolidée des données utiles au tableau de bord d'accueil.</summary>
public class TableauBordService
{
    /// <summary>
    /// A factory is kept instead of a context, so each method opens and disposes its own
    /// short-lived context.
    /// </summary>
    private readonly Func<GestionDbContext> _contexte;

    public TableauBordService(Func<GestionDbContext> contexte)
    {
        _contexte = contexte;
    }

    /// <summary>Synthèse des ventes et encaissements d'un jour donné.</summary>
    public ResumeJour Jour(DateTime date)
    {
        using var ctx = _contexte();

        // The day is the half-open range from midnight up to, but not including, the next
        // midnight, so the time of day in the date passed in is ignored.
        var jour = date.Date;
        var lendemain = jour.AddDays(1);

        var ventes = ctx.Ventes.AsNoTracking()
            .Where(v => v.DateVente >= jour && v.DateVente < lendemain)
            .Select(v => new { v.TypeVente, v.MontantTotal })
            .ToList();

        var paiements = ctx.Paiements.AsNoTracking()
            .Where(p => p.DatePaiement >= jour && p.DatePaiement < lendemain)
            .Select(p => new { p.Mode, p.Montant })
            .ToList();

        // Payments with a null or empty mode are counted under "especes", so they still appear in
        // the breakdown by mode.
        var encaisseParMode = paiements
            .GroupBy(p => string.IsNullOrEmpty(p.Mode) ? "especes" : p.Mode)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));

        var totalVentes = ventes.Sum(v => v.MontantTotal);
        return new ResumeJour(
            jour,
            ventes.Count,
            totalVentes,
            ventes.Count(v => v.TypeVente == "comptant"),
            ventes.Count(v => v.TypeVente == "facilite"),
            encaisseParMode);
    }

    /// <summary>Synthèse de la situation des ventes à crédit au mois courant.</summary>
    public ResumeFacilite Facilite(DateTime aujourdhui)
    {
        // The service is given a clock fixed on the date passed in, so late and due statuses are
        // judged against that date.
        var service = new FaciliteService(_contexte, () => aujourdhui);

        var echeances = service.Echeances(aujourdhui.Year, aujourdhui.Month);

        // A client with several late lines is counted once.
        var clientsEnRetard = echeances.Lignes
            .Where(l => l.Statut == "retard")
            .Select(l => l.ClientId)
            .Distinct()
            .Count();

        var contratsActifs = service.Contrats(null, null, null).Count(c => c.Actif);

        return new ResumeFacilite(
            echeances.DuMois,
            echeances.PayeMois,
            echeances.ResteMois,
            clientsEnRetard,
            echeances.Retards,
            contratsActifs);
    }

    /// <summary>Total encore dû par les clients et nombre de comptes concernés.</summary>
    public ResumeDettes Dettes()
    {
        var liste = new PaiementService(_contexte).Dettes(null, false);
        return new ResumeDettes(
            liste.Count,
            liste.Sum(d => d.SoldeDu));
    }

    /// <summary>Articles sous leur seuil, dont les combien les plus en alerte.</summary>
    public ResumeStock Stock(int combien = 5)
    {
        var etat = new StockService(_contexte).Etat(null, true);
        var enAlerte = etat.Lignes
            .Select(l => new ProduitAlerte(l.Id, l.Nom, l.Stock, l.Seuil, l.Unite))
            .ToList();

        // False sorts before true, so items with zero or negative stock come first. Then come the
        // items furthest below their threshold, for example stock 2 with threshold 10 gives -8.
        var top = enAlerte
            .OrderBy(p => p.Stock > 0)            // ruptures d'abord
            .ThenBy(p => p.Stock - p.Seuil)       // puis les plus en-dessous de leur seuil
            .ThenBy(p => p.Nom)
            .Take(combien)
            .ToList();

        return new ResumeStock(
            enAlerte.Count,
            enAlerte.Count(p => p.Rupture),
            top);
    }

    /// <summary>
    /// Total des ventes au comptant et des ventes à crédit pour chacun des derniers mois,
    /// du plus ancien au plus récent, mois courant inclus.
    /// </summary>
    public List<VentesMois> VentesParMois(DateTime aujourdhui, int nbMois = 12)
    {
        // With nbMois at 12 and today in month 3, this gives the first day of month 4 of the
        // previous year. That makes 12 months, the current one included.
        var debutPremierMois = new DateTime(aujourdhui.Year, aujourdhui.Month, 1).AddMonths(1 - nbMois);

        using var ctx = _contexte();
        var ventes = ctx.Ventes.AsNoTracking()
            .Where(v => v.DateVente >= debutPremierMois)
            .Select(v => new { v.DateVente, v.TypeVente, v.MontantTotal })
            .ToList();

        return Enumerable.Range(0, nbMois).Select(i =>
        {
            var mois = debutPremierMois.AddMonths(i);
            // The grouping is done in memory, and a month with no sales returns zeros.
            var ventesDuMois = ventes.Where(v => v.DateVente.Year == mois.Year && v.DateVente.Month == mois.Month).ToList();

            return new VentesMois(
                mois.Year,
                mois.Month,
                ventesDuMois.Where(v => v.TypeVente != "facilite").Sum(v => v.MontantTotal),
                ventesDuMois.Where(v => v.TypeVente == "facilite").Sum(v => v.MontantTotal));
        }).ToList();
    }

    /// <summary>
    /// Articles les plus vendus, en quantité, sur un mois donné.
    /// Les articles les plus demandés sont en haut de liste.
    /// </summary>
    public List<TopProduit> TopProduits(DateTime aujourdhui, int combien = 5)
    {
        var debut = new DateTime(aujourdhui.Year, aujourdhui.Month, 1);
        var fin = debut.AddMonths(1);

        using var ctx = _contexte();

        var lignes = (from l in ctx.Set<LigneVente>().AsNoTracking()
                      join v in ctx.Ventes on l.VenteId equals v.Id
                      where v.DateVente >= debut && v.DateVente < fin
                      select new { l.ProduitId, l.Quantite, l.SousTotal }).ToList();

        // All product names are loaded. A product with no row gets "?".
        var noms = ctx.Produits.AsNoTracking()
            .Select(p => new { p.Id, p.Nom })
            .ToDictionary(p => p.Id, p => p.Nom);

        return lignes
            .GroupBy(l => l.ProduitId)
            .Select(g => new TopProduit(
                g.Key,
                noms.GetValueOrDefault(g.Key) ?? "?",
                g.Sum(l => l.Quantite),
                g.Sum(l => l.SousTotal)))
            .OrderByDescending(p => p.Quantite)
            .ThenByDescending(p => p.ChiffreAffaires)
            .Take(combien)
            .ToList();
    }

    /// <summary>Indique si au moins un relevé de la Poste a déjà été importé ce mois-ci.</summary>
    public bool ImportPostalFaitCeMois(DateTime aujourdhui)
    {
        var debut = new DateTime(aujourdhui.Year, aujourdhui.Month, 1);
        using var ctx = _contexte();
        // There is no upper bound, so an import with a later creation date also counts.
        return ctx.ImportsPostaux.AsNoTracking().Any(i => i.CreeLe >= debut);
    }
}
