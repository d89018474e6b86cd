/*
 * Lists, reads, saves and deletes client records, each call opening its own database context from
 * the supplied factory and disposing it before returning. Saving first validates and normalizes
 * the fields into a Resultat and touches the database only when no error was recorded. A walk-in
 * client flagged Passage is created on demand, pinned first in listings and refused deletion.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Gestion des clients.</summary>
public class ClientService
{
    /// <summary>
    /// Called once per method, so every operation works in a fresh, short-lived context and no
    /// tracked state is shared between calls.
    /// </summary>
    private readonly Func<GestionDbContext> contexte;
    public ClientService(Func<GestionDbContext> contexte) => this.contexte = contexte;

    public const string NomPassage = "Client de passage";
    public const string NomPassageAr = "زبون عابر";

    /// <summary>Crée le client de passage s'il n'existe pas encore : il ne peut pas être supprimé.</summary>
    public void AssurerClientPassage()
    {
        using var db = contexte();
        // Any row with Passage set counts, whatever its name, so once such a row exists further
        // calls add nothing.
        if (db.Clients.Any(c => c.Passage)) return;
        db.Clients.Add(new Client { Nom = NomPassage, NomAr = NomPassageAr, Passage = true });
        db.SaveChanges();
    }

    public List<Client> Lister(string? filtre = null)
    {
        using var db = contexte();
        var q = db.Clients.AsNoTracking().AsQueryable();
        var f = Saisie.Texte(filtre);
        if (f is not null)
        {
            // Wrapping the text in % lets LIKE match it anywhere, e.g. filter "0550" matches phone
            // "0550123456". Nullable columns are compared as "" so a missing value simply fails
            // the match.
            string motif = "%" + f + "%";
            q = q.Where(c => EF.Functions.Like(c.Nom, motif)
                || EF.Functions.Like(c.Prenom ?? "", motif)
                || EF.Functions.Like(c.NomAr ?? "", motif)
                || EF.Functions.Like(c.PrenomAr ?? "", motif)
                || EF.Functions.Like(c.Telephone ?? "", motif)
                || EF.Functions.Like(c.NumeroCcp ?? "", motif)
                || EF.Functions.Like(c.Nin ?? "", motif));
        }
        // Le client de passage reste épinglé en tête de liste.
        return q.OrderByDescending(c => c.Passage).ThenBy(c => c.Nom).ThenBy(c => c.Prenom).ToList();
    }

    public Client? Obtenir(int id)
    {
        using var db = contexte();
        return db.Clients.AsNoTracking().FirstOrDefault(c => c.Id == id);
    }

    public Resultat Enregistrer(Client s)
    {
        // Every check below runs even after an earlier failure, so the caller gets all field
        // errors at once.
        var r = new Resultat();
        string? nom = Saisie.Texte(s.Nom);
        string? nin = Saisie.Chiffres(s.Nin);
        string? ccp = Saisie.Chiffres(s.NumeroCcp);
        string? cleCcp = Saisie.Chiffres(s.CleCcp);
        // Spaces are removed and letters upper-cased before checking, e.g. "ab12 cd34" becomes
        // "AB12CD34"; it must then be 20 ASCII letters or digits.
        string? rib = Saisie.Texte(s.NumeroRib)?.Replace(" ", "").ToUpperInvariant();
        string? email = Saisie.Texte(s.Email)?.ToLowerInvariant();

        if (nom is null || nom.Length < 2 || nom.Length > 150)
            r.Ajouter("Nom", "Erreur.NomLongueur", 2, 150);
        if ((Saisie.Texte(s.Prenom)?.Length ?? 0) > 100) r.Ajouter("Prenom", "Erreur.TropLong", 100);
        if ((Saisie.Texte(s.NomAr)?.Length ?? 0) > 150) r.Ajouter("NomAr", "Erreur.TropLong", 150);
        if ((Saisie.Texte(s.PrenomAr)?.Length ?? 0) > 100) r.Ajouter("PrenomAr", "Erreur.TropLong", 100);
        if (nin is not null && (nin.Length != 18 || !Saisie.EstChiffres(nin))) r.Ajouter("Nin", "Erreur.Nin");
        if (email is not null && !Saisie.EmailValide(email)) r.Ajouter("Email", "Erreur.Email");
        if ((Saisie.Texte(s.Telephone)?.Length ?? 0) > 30) r.Ajouter("Telephone", "Erreur.TropLong", 30);
        if ((Saisie.Texte(s.Adresse)?.Length ?? 0) > 255) r.Ajouter("Adresse", "Erreur.TropLong", 255);
        if (ccp is not null && (ccp.Length > 12 || !Saisie.EstChiffres(ccp))) r.Ajouter("NumeroCcp", "Erreur.Ccp");
        if (cleCcp is not null && (cleCcp.Length != 2 || !Saisie.EstChiffres(cleCcp))) r.Ajouter("CleCcp", "Erreur.CleCcp");
        // A CCP key is rejected when no account number was given.
        if (cleCcp is not null && ccp is null) r.Ajouter("CleCcp", "Erreur.CleSansCcp");
        if (rib is not null && (rib.Length != 20 || !rib.All(char.IsAsciiLetterOrDigit))) r.Ajouter("NumeroRib", "Erreur.Rib");
        if (!r.Ok) return r;

        using var db = contexte();
        // Id 0 means a new client stamped with the current time; otherwise Find loads a tracked
        // entity, and an unknown Id throws rather than returning a Resultat.
        var c = s.Id == 0 ? new Client { CreeLe = DateTime.Now } : (db.Clients.Find(s.Id) ?? throw new InvalidOperationException("Erreur.Introuvable"));

        c.Nom = nom!;
        c.Prenom = Saisie.Texte(s.Prenom);
        c.NomAr = Saisie.Texte(s.NomAr);
        c.PrenomAr = Saisie.Texte(s.PrenomAr);
        c.Nin = nin;
        c.Telephone = Saisie.Texte(s.Telephone);
        c.Email = email;
        c.Adresse = Saisie.Texte(s.Adresse);
        c.NumeroCcp = ccp;
        c.CleCcp = cleCcp;
        c.NumeroRib = rib;

        // Only new clients are added; an existing one is already tracked, so SaveChanges writes
        // the assigned fields.
        if (s.Id == 0) db.Clients.Add(c);
        db.SaveChanges();
        // Read after SaveChanges so a new client reports its generated key.
        r.Id = c.Id;
        return r;
    }

    /// <summary>Supprime un client. Le client de passage est protégé, un client ayant des opérations aussi.</summary>
    public Resultat Supprimer(int id)
    {
        using var db = contexte();
        var c = db.Clients.Find(id);
        if (c is null) return Resultat.Echec("", "Erreur.Introuvable");
        if (c.Passage) return Resultat.Echec("", "Erreur.PassageProtege");
        // Any sale or payment referencing the client blocks removal; the full name goes into the
        // message.
        if (db.Ventes.Any(v => v.ClientId == id) || db.Paiements.Any(p => p.ClientId == id))
            return Resultat.Echec("", "Erreur.ClientUtilise", c.NomComplet);
        db.Clients.Remove(c);
        db.SaveChanges();
        return new Resultat { Id = id };
    }
}
