using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Versements des clients : répartition sur leurs ventes (allocation), dettes, historique,
/// encaissement et suppression d'un versement.
/// </summary>
public class PaiementService
{
    private readonly Func<GestionDbContext> _contexte;

    public PaiementService(Func<GestionDbContext> contexte)
    {
        _contexte = contexte;
    }

    public AllocationClient Allouer(int clientId)
    {
        using var db = _contexte();
        return Allouer(db, clientId);
    }

    /// <summary>
    /// Répartit les versements d'un client sur ses ventes, dans l'ordre où elles ont été faites :
    /// chaque vente prend d'abord ses propres versements ; les versements libres et les surplus
    /// forment un crédit qui règle les ventes les plus anciennes d'abord (hors ventes en échec).
    /// </summary>
    public static AllocationClient Allouer(GestionDbContext db, int clientId)
    {
        var ventes = db.Ventes.AsNoTracking().Where(v => v.ClientId == clientId)
            .OrderBy(v => v.DateVente).ThenBy(v => v.Id)
            .Select(v => new { v.Id, v.Numero, v.DateVente, v.MontantTotal, v.EchecDate }).ToList();
        var paiements = db.Paiements.AsNoTracking().Where(p => p.ClientId == clientId)
            .Select(p => new { p.VenteId, p.Montant }).ToList();
        // A payment whose sale is not among the client's sales (deleted, or moved to another
        // client) counts as a free payment.
        var cibles = paiements.Where(p => p.VenteId is int id && ventes.Any(v => v.Id == id))
            .GroupBy(p => p.VenteId!.Value).ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));
        var totalPaye = paiements.Sum(p => p.Montant);
        // The credit starts with the free payments plus what each sale's own payments exceed its
        // total by: 120 paid on a sale of 100 leaves a surplus of 20.
        var credit = totalPaye - cibles.Values.Sum()
            + ventes.Sum(v => Math.Max(0, cibles.GetValueOrDefault(v.Id) - v.MontantTotal));

        var etats = new List<EtatVente>();
        foreach (var v in ventes)
        {
            var propre = cibles.GetValueOrDefault(v.Id);
            var paye = Math.Min(propre, v.MontantTotal);
            // A failed sale is no longer collected: the credit passes it by, only payments made
            // on it reduce its loss.
            var creditAvant = v.EchecDate is null ? Math.Min(credit, v.MontantTotal - paye) : 0;
            credit -= creditAvant;
            paye += creditAvant;
            var reste = v.MontantTotal - paye;
            // As for an instalment (CalculsFacilite.Etat), once something is paid a remainder of at
            // most 5 is dropped as rounding and the sale counts as settled.
            var arrondi = paye > 0 && reste > 0 && reste <= 5 ? reste : 0;
            etats.Add(new EtatVente(v.Id, v.Numero, v.DateVente, v.MontantTotal, paye, reste - arrondi,
                creditAvant, arrondi, Math.Max(0, propre - v.MontantTotal), v.EchecDate is not null));
        }
        // The balance due leaves out failed sales and is negative when the client holds credit.
        return new AllocationClient(etats, ventes.Sum(v => v.MontantTotal), totalPaye,
            etats.Where(e => !e.EnEchec).Sum(e => e.MontantRestant) - credit, credit,
            etats.Where(e => e.EnEchec).Sum(e => e.MontantRestant));
    }

    /// <summary>Récapitulatif par client : ceux qui doivent encore, et ceux en crédit si demandé.</summary>
    public List<LigneDette> Dettes(string? filtre, bool avecCredits)
    {
        using var db = _contexte();
        var q = db.Clients.AsNoTracking()
            .Where(c => db.Ventes.Any(v => v.ClientId == c.Id) || db.Paiements.Any(p => p.ClientId == c.Id));
        if (Saisie.Texte(filtre) is { } f)
        {
            var motif = $"%{f}%";
            q = q.Where(c => EF.Functions.Like(c.Nom, motif) || EF.Functions.Like(c.Prenom ?? "", motif)
                || EF.Functions.Like(c.NomAr ?? "", motif) || EF.Functions.Like(c.Telephone ?? "", motif)
                || EF.Functions.Like(c.NumeroCcp ?? "", motif));
        }
        var lignes = new List<LigneDette>();
        foreach (var c in q.ToList())
        {
            var a = Allouer(db, c.Id);
            if (a.SoldeDu <= 0 && !(avecCredits && a.CreditRestant > 0)) continue;
            // Open invoices are the sales still owing, failed ones aside.
            var ouvertes = a.Ventes.Where(v => !v.EnEchec && v.MontantRestant > 0).ToList();
            lignes.Add(new LigneDette(c.Id, c.NomComplet, c.Telephone, ouvertes.Sum(v => v.MontantTotal),
                ouvertes.Sum(v => v.MontantPaye), a.SoldeDu, a.CreditRestant, ouvertes.Count));
        }
        return lignes.OrderByDescending(l => l.SoldeDu).ThenBy(l => l.Client).ToList();
    }

    /// <summary>Versements du client déjà enregistrés dans le mois de <paramref name="date"/>,
    /// sur la vente donnée ou sur toutes.</summary>
    public List<VersementMois> VersementsDuMois(int clientId, int? venteId, DateTime date)
    {
        using var db = _contexte();
        var debut = new DateTime(date.Year, date.Month, 1);
        var fin = debut.AddMonths(1);
        var q = db.Paiements.AsNoTracking()
            .Where(p => p.ClientId == clientId && p.DatePaiement >= debut && p.DatePaiement < fin);
        if (venteId is { } vid) q = q.Where(p => p.VenteId == vid);
        // A payment created by a postal import has a line of that import pointing to it.
        return q.OrderBy(p => p.DatePaiement).ThenBy(p => p.Id)
            .Select(p => new VersementMois(p.DatePaiement, p.Montant, p.Mode ?? "especes",
                db.ImportsPostauxLignes.Any(l => l.PaiementId == p.Id),
                db.Ventes.Where(v => v.Id == p.VenteId).Select(v => v.Numero).FirstOrDefault()))
            .ToList();
    }

    /// <summary>Versements du client, du plus récent au plus ancien.</summary>
    public List<LignePaiement> Historique(int clientId)
    {
        using var db = _contexte();
        // A payment without a sale gets an empty sale number.
        return db.Paiements.AsNoTracking().Where(p => p.ClientId == clientId)
            .OrderByDescending(p => p.DatePaiement).ThenByDescending(p => p.Id)
            .Select(p => new LignePaiement(p.Id, p.DatePaiement, p.Montant, p.Mode ?? "especes", p.Commentaire ?? "",
                db.Ventes.Where(v => v.Id == p.VenteId).Select(v => v.Numero).FirstOrDefault() ?? ""))
            .ToList();
    }

    /// <summary>Enregistre un versement, sur une vente ou libre (<paramref name="venteId"/> null).</summary>
    public Resultat Encaisser(int clientId, int? venteId, decimal montant, DateTime date, string? mode,
        string commentaire, int? utilisateurId)
    {
        var r = new Resultat();
        montant = Math.Round(montant, 2);
        if (montant <= 0) r.Ajouter("Montant", "Erreur.MontantPositif");
        if (date.Date > DateTime.Today) r.Ajouter("Date", "Erreur.DateFuture");
        // As at the sale, no mode is accepted; a given one must be among the modes offered.
        if (mode != null && !ModesPaiement.Tous.Contains(mode)) r.Ajouter("Mode", "Erreur.ModeInvalide");
        if (!r.Ok) return r;
        using var db = _contexte();
        var p = new Paiement { ClientId = clientId, VenteId = venteId, Montant = montant, DatePaiement = date.Date,
            Mode = mode, Commentaire = Saisie.Texte(commentaire), UtilisateurId = utilisateurId, CreeLe = DateTime.Now };
        db.Paiements.Add(p);
        db.SaveChanges();
        r.Id = p.Id;
        return r;
    }

    /// <summary>Supprime un versement (les lignes d'import qui l'ont créé partent avec lui).</summary>
    public Resultat SupprimerPaiement(int paiementId)
    {
        using var db = _contexte();
        var p = db.Paiements.Find(paiementId);
        if (p is null) return Resultat.Echec("", "Erreur.Introuvable");
        db.Paiements.Remove(p);
        db.SaveChanges();
        return new Resultat { Id = paiementId };
    }

    /// <summary>Un versement avec son client (reçu).</summary>
    public Paiement? Obtenir(int paiementId)
    {
        using var db = _contexte();
        return db.Paiements.AsNoTracking().Include(p => p.Client).FirstOrDefault(p => p.Id == paiementId);
    }
}
