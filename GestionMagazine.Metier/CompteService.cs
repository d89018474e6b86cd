using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>Une ligne de la gestion des comptes — sans le mot de passe.</summary>
public record ResumeCompte(int Id, string Nom, string Email, string Role, bool Actif, string Langue,
    int NbEcrans, DateTime? DerniereConnexion, DateTime? BloqueJusqua);

/// <summary>Une ligne de la surveillance des connexions, l'échec comme le succès.</summary>
public record LigneConnexion(DateTime CreeLe, string Email, string Utilisateur, string Poste,
    bool Succes, string Motif, bool CompteBlocage);

/// <summary>
/// Les comptes : l’écran Gestion des comptes, et les actions de secours de la page de connexion.
/// Toutes les règles y sont, pour que l’application de bureau et le portail web se comportent de
/// la même façon.
/// </summary>
public class CompteService
{
    private readonly Func<GestionDbContext> _contexte;
    private readonly AuthService _auth;

    public CompteService(Func<GestionDbContext> contexte, AuthService auth)
    {
        _contexte = contexte;
        _auth = auth;
    }

    /// <summary>Tous les comptes — sans le mot de passe, qu’on ne renvoie jamais.</summary>
    public List<ResumeCompte> Lister()
    {
        using var db = _contexte();
        return db.Utilisateurs.AsNoTracking().OrderBy(u => u.Nom).ToList()
            .Select(u => new ResumeCompte(u.Id, u.Nom, u.Email, u.Role, u.Actif, u.Langue,
                Droits.EcransDe(u).Count(), u.DerniereConnexion, _auth.FinBlocage(u.Email))).ToList();
    }

    /// <summary>
    /// L’autocomplétion du champ « Nom ou e-mail » : à partir de trois lettres tapées, les comptes
    /// actifs dont le nom ou l’e-mail les contient, ceux dont l’e-mail commence par elles d’abord.
    /// </summary>
    public List<(string Nom, string Email)> SuggestionsConnexion(string texte, int max = 8)
    {
        var t = (texte ?? "").Trim().ToLowerInvariant();
        if (t.Length < 3) return new();
        using var db = _contexte();
        return db.Utilisateurs.AsNoTracking().Where(u => u.Actif)
            .Select(u => new { u.Nom, u.Email }).ToList()
            .Where(u => u.Email.ToLowerInvariant().Contains(t) || u.Nom.ToLowerInvariant().Contains(t))
            .OrderBy(u => u.Email.ToLowerInvariant().StartsWith(t) ? 0 : 1).ThenBy(u => u.Email)
            .Take(max).Select(u => (u.Nom, u.Email)).ToList();
    }

    public Utilisateur? Obtenir(int id)
    {
        using var db = _contexte();
        return db.Utilisateurs.AsNoTracking().FirstOrDefault(u => u.Id == id);
    }

    /// <summary>
    /// Créer ou modifier. Seul un compte administrateur peut le faire, et il n'y a pas de
    /// « masquage » d'écran côté poste : c'est ici que les droits sont acceptés ou refusés,
    /// pour que ce soit identique sur l'application de bureau et sur le portail web.
    /// </summary>
    public Resultat Enregistrer(SaisieCompte s, int moiId)
    {
        using var db = _contexte();
        var moi = db.Utilisateurs.Find(moiId);
        if (moi == null || moi.Role != "admin" || !moi.Actif)
            return Resultat.Echec("", "Comptes.msg.reserveAdmin");
        Utilisateur? compte = s.Id > 0 ? db.Utilisateurs.Find(s.Id) : null;
        if (s.Id > 0 && compte == null) return Resultat.Echec("", "Comptes.msg.introuvable");

        var r = new Resultat();
        var nom = Saisie.Texte(s.Nom) ?? "";
        var email = AuthService.NormaliserEmail(s.Email);
        var role = s.Role == "admin" ? "admin" : "utilisateur";

        if (nom.Length < 2 || nom.Length > 150) r.Ajouter("Nom", "Erreur.NomLongueur", 2, 150);
        if (!Saisie.EmailValide(email)) r.Ajouter("Email", "Erreur.Email");
        else if (db.Utilisateurs.Any(u => u.Email == email && u.Id != s.Id)) r.Ajouter("Email", "Erreur.EmailPris");

        // On ne se diminue pas soi-même, et on ne retire pas à la dernière personne
        // qui pouvait encore gérer les comptes — sinon il ne resterait que l'administration base.
        if (compte != null && compte.Id == moiId && (role != "admin" || !s.Actif))
            r.Ajouter("", "Comptes.msg.pasSoiMeme");
        else if (compte != null && compte.Role == "admin" && compte.Actif && (role != "admin" || !s.Actif))
        {
            var autres = db.Utilisateurs.Any(u => u.Role == "admin" && u.Actif && u.Id != compte.Id);
            if (!autres) r.Ajouter("", "Comptes.msg.dernierAdmin");
        }

        var ecrans = Droits.Normaliser(s.Ecrans);
        if (role != "admin" && ecrans == "") r.Ajouter("Ecrans", "Comptes.msg.aucunEcran");

        if (compte == null || s.MotDePasse != "")
        {
            var probleme = MotDePasse.Controler(s.MotDePasse, s.Confirmation);
            if (probleme != null) r.Ajouter("MotDePasse", probleme);
        }
        if (!r.Ok) return r;

        compte ??= db.Utilisateurs.Add(new Utilisateur()).Entity;
        compte.Nom = nom;
        compte.Email = email;
        compte.Role = role;
        compte.Actif = s.Actif;
        compte.Langue = s.Langue == "fr" ? "fr" : "ar";
        compte.Permissions = role == "admin" ? null : ecrans;   // un administrateur voit tout
        if (s.MotDePasse != "") compte.MotDePasse = MotDePasse.Hacher(s.MotDePasse);
        if (s.Id > 0) compte.ModifieLe = DateTime.Now;

        db.SaveChanges();
        r.Id = compte.Id;
        return r;
    }

    /// <summary>
    /// Les adresses qui ont dépassé leur nombre d’essais ces dix dernières minutes et qui sont
    /// encore bloquées — simple vérification, sans toucher aux compteurs.
    /// </summary>
    public List<(string Email, DateTime BloqueJusqua)> BloquesActuels()
    {
        using var db = _contexte();
        var depuis = DateTime.Now.AddMinutes(-AuthService.DureeMinutes);
        return db.Connexions.AsNoTracking()
            .Where(c => c.CreeLe > depuis && MotifsConnexion.Echecs.Contains(c.Motif) && c.CompteBlocage)
            .Select(c => c.Email).Distinct().ToList()
            .Select(e => (e, Fin: _auth.FinBlocage(e))).Where(x => x.Fin != null).Select(x => (x.e, x.Fin!.Value)).ToList();
    }

    /// <summary>
    /// Le journal des connexions de la période, la plus récente d'abord. Le filtre vaut « tous »,
    /// « reussies » ou « echecs » ; l'e-mail, s'il est saisi, garde les adresses qui le contiennent.
    /// </summary>
    public List<LigneConnexion> Journal(DateTime debut, DateTime fin, string filtre, string email)
    {
        using var db = _contexte();
        // The period covers the end date in full, up to midnight of the next day.
        var finJour = fin.Date.AddDays(1);
        var q = db.Connexions.AsNoTracking().Where(c => c.CreeLe >= debut.Date && c.CreeLe < finJour);
        if (filtre == "reussies") q = q.Where(c => c.Succes);
        else if (filtre == "echecs") q = q.Where(c => !c.Succes);
        var e = AuthService.NormaliserEmail(email);
        if (e != "") q = q.Where(c => c.Email.Contains(e));
        // An attempt on an unknown address has no account, so its user name stays empty.
        return (from c in q
                join u in db.Utilisateurs on c.UtilisateurId equals u.Id into comptes
                from u in comptes.DefaultIfEmpty()
                orderby c.CreeLe descending, c.Id descending
                select new LigneConnexion(c.CreeLe, c.Email, u == null ? "" : u.Nom, c.Poste,
                    c.Succes, c.Motif, c.CompteBlocage)).ToList();
    }
}
