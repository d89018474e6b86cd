using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Facilités de payement à la wilaya.
///
/// Calculs purs dans <see cref="CalculsFacilite"/>.
/// </summary>
public class FaciliteService
{
    private readonly Func<GestionDbContext> _contexte;
    private readonly Func<DateTime> _aujourdhui;

    public FaciliteService(Func<GestionDbContext> contexte, Func<DateTime>? horloge = null)
    {
        _contexte = contexte;
        // Without an injected clock the service uses the local date at midnight; tests pass a
        // fixed day to get stable overdue states.
        _aujourdhui = horloge ?? (() => DateTime.Today);
    }

    // ------------------------------------------------------------------
    // Barème
    // ------------------------------------------------------------------

    public List<BaremeFacilite> Bareme()
    {
        using var c = _contexte();
        return c.Bareme.AsNoTracking().OrderBy(b => b.NbTranches).ToList();
    }

    /// <summary>
    /// Ajoute ou modifie une option.
    /// </summary>
    public Resultat EnregistrerOption(int id, int nbTranches, decimal majoration)
    {
        using var c = _contexte();
        // The instalment count must stay between 1 and 60 inclusive.
        if (nbTranches < 1 || nbTranches > 60)
        {
            return Resultat.Echec(nameof(BaremeFacilite.NbTranches), "Erreur.TranchesBornes");
        }
        if (majoration < 0 || majoration > 500m)
        {
            return Resultat.Echec(nameof(BaremeFacilite.Majoration), "Erreur.MajorationBornes");
        }
        // Two options may not share the same number of instalments; the row being edited is
        // excluded, so resaving it unchanged passes.
        if (c.Bareme.Any(b => b.Id != id && b.NbTranches == nbTranches))
        {
            return Resultat.Echec(nameof(BaremeFacilite.NbTranches), "Erreur.TranchesExiste", nbTranches);
        }
        var e = id == 0
            ? c.Bareme.Add(new BaremeFacilite()).Entity
            : c.Bareme.Find(id) ?? throw new InvalidOperationException("Erreur.Introuvable");
        e.NbTranches = nbTranches;
        // The surcharge is rounded to two decimals after the range check, so 499.999 passes and is
        // stored as 500.00.
        e.Majoration = decimal.Round(majoration, 2);
        c.SaveChanges();
        return new Resultat { Id = e.Id };
    }

    /// <summary>
    /// Supprime une option du barème.
    /// </summary>
    public Resultat SupprimerOption(int id)
    {
        using var c = _contexte();
        var o = c.Bareme.Find(id);
        if (o is null)
        {
            return Resultat.Echec("", "Erreur.Introuvable");
        }
        c.Bareme.Remove(o);
        c.SaveChanges();
        return new Resultat { Id = id };
    }

    // ------------------------------------------------------------------
    // Contrats
    // ------------------------------------------------------------------

    /// <summary>
    /// Liste des contrats. <paramref name="statut"/> : <c>""</c> ou <c>null</c> = tous,
    /// <c>"tous"</c>, <c>"actifs"</c>, sinon le statut recherché
    /// (<c>"en_cours"</c>, <c>"retard"</c>, <c>"echec"</c>, <c>"solde"</c>).
    /// </summary>
    /// <remarks>
    /// Les répartitions d’acomptes passent par <see cref="PaiementService.Allouer"/>
    /// pour chaque client distinct — une seule lecture de <c>Paiements</c> par
    /// client, quel que soit le nombre de contrats présentés.
    /// </remarks>
    public List<Contrat> Contrats(string? statut = null, string? filtre = null, int? clientId = null)
    {
        using var c = _contexte();
        var q = c.Ventes.AsNoTracking()
            .Include(v => v.Client).Include(v => v.Echeances)
            .Where(v => v.TypeVente == "facilite");
        if (clientId is { } cid)
        {
            q = q.Where(v => v.ClientId == cid);
        }
        // La recherche porte aussi sur le téléphone et le CCP, plus utiles au guichet.
        if (Saisie.Texte(filtre) is { } f)
        {
            // The search term goes into a LIKE pattern as is, so % or _ typed by the user act as
            // wildcards.
            var p = "%" + f + "%";
            q = q.Where(v =>
                EF.Functions.Like(v.Numero, p) ||
                EF.Functions.Like(v.Client.Nom, p) ||
                EF.Functions.Like(v.Client.Prenom ?? "", p) ||
                EF.Functions.Like(v.Client.NomAr ?? "", p) ||
                EF.Functions.Like(v.Client.Telephone ?? "", p) ||
                EF.Functions.Like(v.Client.NumeroCcp ?? "", p) ||
                EF.Functions.Like(v.DossierCcp ?? "", p));
        }
        var ventes = q.OrderByDescending(v => v.DateVente).ThenByDescending(v => v.Id).ToList();

        // Allouer is called once per distinct client, so a client with five contracts costs one
        // read instead of five.
        var allocations = ventes.Select(v => v.ClientId).Distinct()
            .ToDictionary(id => id, id => PaiementService.Allouer(c, id));
        var tous = ventes.Select(v => Construire(v, allocations[v.ClientId])).ToList();

        // An unknown status value yields an empty list instead of an error.
        return statut switch
        {
            "" or null => tous,
            "actifs" => tous.Where(c => c.Actif).ToList(),
            "tous" => tous,
            _ => tous.Where(c => c.Statut == statut).ToList(),
        };
    }

    /// <summary>Fiche complète d’un contrat, états calculés à la date du jour.</summary>
    public Contrat? Contrat(int venteId)
    {
        using var c = _contexte();
        var v = c.Ventes.AsNoTracking()
            .Include(x => x.Client).Include(x => x.Echeances)
            .FirstOrDefault(x => x.Id == venteId && x.TypeVente == "facilite");
        // The caller gets null both for an unknown id and for a sale of another type.
        return v is null ? null : Construire(v, PaiementService.Allouer(c, v.ClientId));
    }

    /// <remarks>
    /// L’allocation du client est fournie par l’appelant : on y lit le montant
    /// payé et l’arrondi de la vente.
    /// </remarks>
    private Contrat Construire(Vente v, AllocationClient a)
    {
        var etat = a.Vente(v.Id);
        var ech = CalculsFacilite.Etat(v.Apport, v.Echeances,
            etat?.MontantPaye ?? 0, etat?.Arrondi ?? 0, v.MontantTotal, _aujourdhui());
        // Statut : le solde prime, puis la marque d’échec, puis le retard.
        var statut = ech.Reste <= 0.001m ? "solde"
            : v.EchecDate is not null ? "echec"
            : ech.NbRetard > 0 ? "retard"
            : "en_cours";
        // Vente.Client est chargée ci-dessus par Include : le « ! » lève l’avertissement de nullabilité.
        var client = v.Client!;
        var ccp = string.IsNullOrEmpty(client.NumeroCcp) ? null : client.CcpAffiche;
        return new Contrat(v.Id, v.Numero, v.DateVente, v.ClientId,
            client.NomComplet, client.Telephone, ccp, v.NbTranches ?? 0,
            v.Majoration ?? 0, v.MontantTotal, v.Apport, v.DossierCcp,
            v.EchecDate, ech, statut);
    }

    // ------------------------------------------------------------------
    // Échéances — page « à encaisser »
    // ------------------------------------------------------------------

    /// <summary>
    /// Échéances du mois, plus les échéances en retard hors du mois.
    /// </summary>
    public EcheancesMois Echeances(int annee, int mois)
    {
        var debut = new DateTime(annee, mois, 1);
        var fin = debut.AddMonths(1).AddDays(-1);

        var l = new List<LigneEcheanceMois>();
        decimal du = 0, paye = 0, reste = 0, retard = 0;

        // Les contrats en échec ne s’encaissent plus : ni lignes ni totaux.
        foreach (var c in Contrats(null))
        {
            if (c.Statut == "echec")
            {
                continue;
            }
            foreach (var e in c.Etat.Echeances)
            {
                // Both bounds are midnight, so a due date carrying a time on the last day of the
                // month falls outside the month; e.g. March gives 1 March to 31 March.
                var duMois = e.DateEcheance >= debut && e.DateEcheance <= fin;
                var enRetard = e.Statut == "retard";
                if (!duMois && !enRetard)
                {
                    continue;
                }
                // A line can be both due this month and overdue; it then adds to the month totals
                // and to the overdue total.
                if (duMois) { du += e.Montant; paye += e.Paye; reste += e.Reste; }
                if (enRetard) { retard += e.Reste; }
                l.Add(new LigneEcheanceMois(c.Id, c.Numero, c.ClientId, c.Client,
                    c.Telephone, c.Ccp, e.Numero, c.NbTranches, e.DateEcheance,
                    e.Montant, e.Paye, e.Reste, e.Statut, !duMois));
            }
        }
        // Lines outside the month come first, then by due date, then by client name.
        return new EcheancesMois(
            l.OrderByDescending(x => x.HorsMois).ThenBy(x => x.DateEcheance).ThenBy(x => x.Client).ToList(),
            du, paye, reste, retard);
    }

    // ------------------------------------------------------------------
    // Échec
    // ------------------------------------------------------------------

    /// <summary>
    /// Marque l’échec : <c>EchecDate</c> + motif normalisé.
    /// </summary>
    public Resultat MarquerEchec(int venteId, DateTime date, string motif, string? commentaire, int? utilisateurId)
    {
        using var c = _contexte();
        var v = c.Ventes.FirstOrDefault(x => x.Id == venteId && x.TypeVente == "facilite");
        if (v is null)
        {
            return Resultat.Echec("", "Erreur.Introuvable");
        }
        if (v.EchecDate is not null)
        {
            return Resultat.Echec("", "Erreur.DejaEchec");
        }
        // A contract with nothing left to pay cannot fail; a sale absent from the allocation
        // counts as zero remaining and is refused too.
        if ((PaiementService.Allouer(c, v.ClientId).Vente(v.Id)?.MontantRestant ?? 0) <= 0)
        {
            return Resultat.Echec("", "Erreur.EchecSoldee");
        }
        // The date must fall between the sale day and today inclusive; only the date part of each
        // side is compared.
        if (date.Date < v.DateVente.Date || date.Date > _aujourdhui())
        {
            return Resultat.Echec("Date", "Erreur.EchecDate");
        }
        if (!MotifsEchec.Tous.Contains(motif))
        {
            return Resultat.Echec("Motif", "Erreur.MotifObligatoire");
        }
        v.EchecDate = date.Date;
        v.EchecMotif = motif;
        // The comment is cut to its first 255 characters; blank input is stored as null.
        v.EchecCommentaire = Saisie.Texte(commentaire) is { } t ? t[..Math.Min(255, t.Length)] : null;
        v.EchecUtilisateurId = utilisateurId;
        c.SaveChanges();
        return new Resultat { Id = v.Id };
    }

    /// <summary>
    /// Défait un échec (correction d’erreur de saisie).
    /// </summary>
    public Resultat Reactiver(int venteId)
    {
        using var c = _contexte();
        var v = c.Ventes.FirstOrDefault(x => x.Id == venteId);
        // Also rejects a sale that exists but was never marked failed, with the same not-found
        // key.
        if (v?.EchecDate is null)
        {
            return Resultat.Echec("", "Erreur.Introuvable");
        }
        // À la réactivation, on vérifie qu’aucun autre contrat actif du client
        // n’a pris le dossier entre-temps.
        if (v.DossierCcp is { } dossier)
        {
            // Contrats opens its own context, so this check reads saved data and not the change
            // pending on v.
            var pris = Contrats(clientId: v.ClientId)
                .Where(c => c.Id != v.Id && c.Actif && c.DossierCcp == dossier)
                .ToList();
            if (pris.Count > 0)
            {
                return Resultat.Echec("Dossier", "Erreur.ConflitDossier", dossier, pris[0].Numero);
            }
        }
        // Les quatre colonnes de l’échec s’annulent ensemble.
        v.EchecDate = null;
        v.EchecMotif = null;
        v.EchecCommentaire = null;
        v.EchecUtilisateurId = null;

        c.SaveChanges();
        return new Resultat { Id = v.Id };
    }

    /// <summary>
    /// Corrige le N° de dossier CCP du contrat. <c>null</c> le vide si la
    /// saisie était fausse.
    /// </summary>
    public Resultat ChangerDossier(int venteId, string? dossier)
    {
        // Spaces are dropped before validation, so "12 34" is stored as "1234"; blank input
        // becomes null and clears the dossier.
        dossier = Saisie.Texte(dossier)?.Replace(" ", "");
        using var c = _contexte();
        var v = c.Ventes.FirstOrDefault(x => x.Id == venteId && x.TypeVente == "facilite");
        if (v is null)
        {
            return Resultat.Echec("", "Erreur.Introuvable");
        }
        if (dossier is not null && (dossier.Length > 10 || !Saisie.EstChiffres(dossier)))
        {
            return Resultat.Echec("Dossier", "Erreur.Dossier");
        }
        // Un dossier ne se partage pas entre deux contrats actifs du client.
        if (dossier is not null)
        {
            var contrats = Contrats(clientId: v.ClientId);
            // First cannot fail: the list is filtered to this client's instalment sales and
            // venteId was just found as one of them.
            var soi = contrats.First(c => c.Id == v.Id);
            var pris = contrats.FirstOrDefault(c => c.Id != v.Id && c.DossierCcp == dossier && c.Actif);
            // A clash counts only while this contract is itself active; a failed or settled
            // contract may take any dossier value, even one an active contract holds.
            if (pris is not null && soi.Actif)
            {
                return Resultat.Echec("Dossier", "Erreur.DossierPris", dossier, pris.Numero);
            }
        }
        v.DossierCcp = dossier;
        c.SaveChanges();
        return new Resultat { Id = v.Id };
    }
}
