using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

public record ResultatConnexion(bool Succes, Utilisateur? Utilisateur, string? CleMessage, object[] Arguments)
{
    public static ResultatConnexion Ok(Utilisateur u) => new(true, u, null, []);
    public static ResultatConnexion Echec(string cle, params object[] args) => new(false, null, cle, args);
}

public partial class AuthService
{
    public const int MaxEchecs = 10;
    public const int DureeMinutes = 10;
    public const int SeuilAvertissement = 5;

    // Réinitialisation envoyée par Internet.
    public const int ValiditeCodeMinutes = 30;
    public const int EssaisCode = 5;
    public const int MaxDemandes = 5;

    private readonly Func<GestionDbContext> _contexte;
    private readonly Func<DateTime> _maintenant;

    public AuthService(Func<GestionDbContext> contexte, Func<DateTime>? horloge = null)
    {
        _contexte = contexte;
        // A clock can be passed in so lock and expiry times can be set; otherwise local time is
        // used, the same clock that logs CreeLe.
        _maintenant = horloge ?? (() => DateTime.Now);
    }

    public static string NormaliserEmail(string? email) =>
        (email ?? "").Trim().ToLowerInvariant();

    public bool ExisteUnCompte()
    {
        using var db = _contexte();
        return db.Utilisateurs.Any();
    }

    /// <summary>Création du compte administrateur à la première installation.</summary>
    public (Utilisateur? U, string? Erreur) CreerAdministrateurInitial(
        string nom, string email, string motDePasse, string confirmation, string langue)
    {
        using var db = _contexte();
        // Setup is refused once any user exists, so this method can create only the first account.
        if (db.Utilisateurs.Any())
            return (null, "Erreur.DejaInstalle");

        nom = (nom ?? "").Trim();
        email = NormaliserEmail(email);
        if (nom.Length == 0 || !EmailValide(email))
            return (null, "Erreur.ChampsInvalides");

        var err = MotDePasse.Controler(motDePasse, confirmation);
        if (err != null)
            return (null, err);

        var u = new Utilisateur
        {
            Nom = nom,
            Email = email,
            MotDePasse = MotDePasse.Hacher(motDePasse),
            Role = "admin",
            Langue = langue == "fr" ? "fr" : "ar",
            CreeLe = _maintenant(),
        };
        db.Utilisateurs.Add(u);
        db.SaveChanges();
        return (u, null);
    }

    public ResultatConnexion Connecter(string email, string motDePasse)
    {
        email = NormaliserEmail(email);
        using var db = _contexte();

        // Verrou 10 + 10.
        var fin = FinBlocage(db, email);
        if (fin.HasValue)
        {
            // Un essai pendant le verrou est tout de même journalisé, sans repousser le verrou.
            Journaliser(db, null, email, false, "bloque", compteBlocage: false);
            return ResultatConnexion.Echec("Erreur.CompteBloque", fin.Value.ToString("HH:mm"));
        }

        var u = db.Utilisateurs.FirstOrDefault(x => x.Email == email);

        // Le motif journalisé est plus précis que le message renvoyé à l'écran.
        string? motifEchec = null;
        // The password is checked before Actif, so an inactive account with a wrong password is
        // logged as "mot_de_passe" and still counts toward the lock.
        if (u == null) motifEchec = "inconnu";
        else if (!MotDePasse.Verifier(motDePasse ?? "", u.MotDePasse)) motifEchec = "mot_de_passe";
        else if (!u.Actif) motifEchec = "inactif";

        if (motifEchec != null)
        {
            Journaliser(db, u?.Id, email, false, motifEchec);
            // Cet échec peut atteindre le seuil du verrou.
            fin = FinBlocage(db, email);
            if (fin.HasValue)
                return ResultatConnexion.Echec("Erreur.CompteBloque", fin.Value.ToString("HH:mm"));
            if (motifEchec == "inactif")
                return ResultatConnexion.Echec("Erreur.CompteInactif"); // mot de passe correct, message neutre
            // Example: after seven failures in the window, restants is 3, which is at or under
            // SeuilAvertissement, so the remaining tries are shown; with two failures, restants is
            // 8 and the plain message is used.
            var restants = MaxEchecs - EchecsRecents(db, email);
            return restants <= SeuilAvertissement
                ? ResultatConnexion.Echec("Erreur.IdentifiantsEssais", restants)
                : ResultatConnexion.Echec("Erreur.Identifiants");
        }

        // The "ok" row is logged after this save; EchecsDepuis reads that row to restart the
        // failure count.
        u!.DerniereConnexion = _maintenant();
        db.SaveChanges();
        Journaliser(db, u.Id, email, true, "ok");
        return ResultatConnexion.Ok(u);
    }

    public void Deconnecter(Utilisateur u)
    {
        using var db = _contexte();
        Journaliser(db, u.Id, u.Email, true, "deconnexion", compteBlocage: false);
    }

    public string? ChangerMotDePasse(int utilisateurId, string actuel, string nouveau, string confirmation)
    {
        using var db = _contexte();
        var u = db.Utilisateurs.Find(utilisateurId);
        if (u == null || !MotDePasse.Verifier(actuel ?? "", u.MotDePasse))
            return "Erreur.MdpActuelFaux";

        var err = MotDePasse.Controler(nouveau, confirmation);
        if (err != null)
            return err;

        u.MotDePasse = MotDePasse.Hacher(nouveau);
        u.ModifieLe = _maintenant();
        db.SaveChanges();
        return null;
    }

    /// <summary>Changement de la langue de l'utilisateur (interface bilingue).
    /// Mémorisée sur le compte, propre à chaque utilisateur.</summary>
    public void ChangerLangue(int utilisateurId, string langue)
    {
        using var db = _contexte();
        var u = db.Utilisateurs.Find(utilisateurId);
        if (u == null) return;
        u.Langue = langue == "fr" ? "fr" : "ar";
        db.SaveChanges();
    }

    /// <summary>Heure de sortie du verrou, ou null si la connexion est permise.</summary>
    public DateTime? FinBlocage(string email)
    {
        using var db = _contexte();
        return FinBlocage(db, NormaliserEmail(email));
    }

    // ----- Réinitialisation du mot de passe depuis Internet ------------------

    /// <summary>Envoie un code de 6 chiffres à l'adresse indiquée s'il correspond à
    /// un compte actif. Retourne null en cas de demande acceptée — y compris si
    /// aucun compte ne correspond, pour ne pas révéler les adresses enregistrées —
    /// ou le message d'erreur à afficher sinon.</summary>
    public string? DemanderCode(string email, EmailService emails,
        Func<string, string, int, (string Objet, string Corps)> modele)
    {
        email = NormaliserEmail(email);
        using var db = _contexte();

        // Compté dans la base plutôt qu'en mémoire : un poste redémarré ne doit
        // pas réarmer le compteur.
        var depuis = _maintenant().AddMinutes(-DureeMinutes);
        // The limit covers every address together, counting reset requests from all users within
        // the last DureeMinutes.
        if (db.Connexions.Count(c => c.Motif == "demande_reinit" && c.CreeLe > depuis) >= MaxDemandes)
            return "Auth.tropDemandes";

        if (!emails.Configure)
            return "Auth.emailNonConfigure";

        var u = EmailValide(email)
            ? db.Utilisateurs.FirstOrDefault(x => x.Email == email && x.Actif)
            : null;
        // The request is logged before the lookup result is used, so unknown addresses still count
        // toward MaxDemandes.
        Journaliser(db, u?.Id, email, false, "demande_reinit", compteBlocage: false);
        if (u == null)
            return null; // réponse neutre, le journal reste le relevé des essais

        // GetInt32 has an exclusive upper bound, so the result runs from 0 to 999999, and the
        // "000000" format keeps leading zeros: 42 becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
        // Only the hash is stored; the plain code exists solely in the e-mail.
        u.CodeReinit = MotDePasse.Hacher(code);
        u.CodeReinitExpire = _maintenant().AddMinutes(ValiditeCodeMinutes);
        u.CodeReinitEssais = EssaisCode;
        db.SaveChanges();

        var (objet, corps) = modele(u.Nom, code, ValiditeCodeMinutes);
        var erreurEnvoi = emails.Envoyer(u.Email, objet, corps);
        if (erreurEnvoi != null)
        {
            // Sans courrier, le code ne sert à rien : on l'efface plutôt que de
            // laisser un code invisible en attente.
            u.CodeReinit = null;
            u.CodeReinitExpire = null;
            db.SaveChanges();
            // Messages already keyed under "Comptes." are passed on as they are; anything else is
            // replaced by a generic key.
            return erreurEnvoi.StartsWith("Comptes.") ? erreurEnvoi : "Auth.emailEchec";
        }
        return null;
    }

    /// <summary>Vérifie le code reçu par courrier puis enregistre le mot de passe
    /// provisoire. Retourne null en cas de succès, le message d'erreur sinon.</summary>
    public string? ReinitialiserAvecCode(string email, string code, string motDePasse, string confirmation)
    {
        email = NormaliserEmail(email);
        using var db = _contexte();
        var u = db.Utilisateurs.FirstOrDefault(x => x.Email == email && x.Actif);

        // Every condition gives the same message, so the caller cannot tell an expired code from a
        // missing or wrong one.
        if (u?.CodeReinit == null || u.CodeReinitExpire == null || u.CodeReinitExpire < _maintenant()
            || u.CodeReinitEssais <= 0)
            return "Auth.codeInvalide";

        if (!MotDePasse.Verifier((code ?? "").Trim(), u.CodeReinit))
        {
            // À 0 essai le code est détruit.
            if (--u.CodeReinitEssais <= 0)
            {
                u.CodeReinit = null;
                u.CodeReinitExpire = null;
            }
            db.SaveChanges();
            return "Auth.codeInvalide";
        }

        // This check runs only after the code matches, so a weak new password does not use up a
        // try.
        var err = MotDePasse.Controler(motDePasse, confirmation);
        if (err != null)
            return err;

        u.MotDePasse = MotDePasse.Hacher(motDePasse);
        u.CodeReinit = null;
        u.CodeReinitExpire = null;
        u.CodeReinitEssais = 0;
        u.ModifieLe = _maintenant();
        db.SaveChanges();
        Journaliser(db, u.Id, email, true, "reinitialisation", compteBlocage: false);
        // Debloquer runs after the "reinitialisation" row has been logged.
        Debloquer(email);
        return null;
    }

    // ----- Déblocage par le prestataire technique, sans Internet -------------
    //
    // Un seul jeton en attente : une nouvelle demande rend les précédentes
    // caduques. Le jeton n'est valable que le jour de la demande, et chaque
    // saisie erronée consomme un essai.

    public const string CleDemandeDeblocage = "deblocage_demande";
    public const int EssaisDeblocage = 5;

    /// <summary>Produit une nouvelle demande de déblocage et invalide les précédentes.</summary>
    public string DemanderDeblocage(string codeMachine)
    {
        var demande = LicenceService.NouvelleDemande(codeMachine);
        using var db = _contexte();
        // A single settings row holds the pending request; overwriting it invalidates any earlier
        // one.
        var p = db.Parametres.Find(CleDemandeDeblocage) ?? db.Parametres.Add(new Parametre { Cle = CleDemandeDeblocage }).Entity;
        // The format is request|yyyyMMdd|tries; DebloquerParIngenieur expects exactly three parts.
        p.Valeur = $"{demande}|{_maintenant():yyyyMMdd}|{EssaisDeblocage}";
        db.SaveChanges();
        return demande;
    }

    public string? DebloquerParIngenieur(string email, string reponse, string motDePasse, string confirmation)
    {
        email = NormaliserEmail(email);
        using var db = _contexte();
        var p = db.Parametres.Find(CleDemandeDeblocage);
        var recu = p?.Valeur?.Split('|');
        // The stored date must equal today's date, so a request expires at midnight, not 24 hours
        // after it was made.
        if (p == null || recu == null || recu.Length != 3 || recu[1] != _maintenant().ToString("yyyyMMdd")
            || !int.TryParse(recu[2], out var essais) || essais <= 0)
            return "Auth.deblocage.expire";

        var demande = recu[0];
        if (!LicenceService.ReponseValide(demande, _maintenant().Date, reponse))
        {
            // When the last try is used, the value is cleared; otherwise it is rewritten with one
            // fewer try. Example: 5 becomes 4, and at 1 the value becomes null.
            p.Valeur = essais <= 1 ? null : $"{recu[0]}|{recu[1]}|{--essais}";
            db.SaveChanges();
            return "Auth.deblocage.codeFaux";
        }

        // The account is checked only after the response is accepted, so an unknown address does
        // not use up a try.
        var u = db.Utilisateurs.FirstOrDefault(x => x.Email == email && x.Actif);
        if (u == null) return "Auth.deblocage.compteInconnu";
        var err = MotDePasse.Controler(motDePasse, confirmation);
        if (err != null) return err;

        u.MotDePasse = MotDePasse.Hacher(motDePasse);
        u.CodeReinit = null;
        u.CodeReinitExpire = null;
        u.ModifieLe = _maintenant();
        p.Valeur = null;
        db.SaveChanges();
        Journaliser(db, u.Id, email, true, "reinitialisation", compteBlocage: false);
        Debloquer(email);
        return null;
    }

    /// <summary>Lève le verrou d'une adresse : ses échecs ne comptent plus pour le blocage.</summary>
    public void Debloquer(string email)
    {
        email = NormaliserEmail(email);
        using var db = _contexte();
        foreach (var c in db.Connexions.Where(c => c.Email == email && c.CompteBlocage
                     && MotifsConnexion.Echecs.Contains(c.Motif)))
            c.CompteBlocage = false;
        db.SaveChanges();
    }

    // ----- Internes -----------------------------------------------------------

    private DateTime? FinBlocage(GestionDbContext db, string email)
    {
        var echecs = EchecsDepuis(db, email);
        if (echecs.Count < MaxEchecs)
            return null;
        // echecs is sorted newest first, so index MaxEchecs - 1 is the tenth most recent failure;
        // the lock ends DureeMinutes after it. Example: with ten failures, the oldest of them at
        // 14:02, the lock lasts until 14:12, and an eleventh failure at 14:05 moves the end to the
        // time of the new tenth.
        var fin = echecs[MaxEchecs - 1].AddMinutes(DureeMinutes);
        return fin > _maintenant() ? fin : null;
    }

    private int EchecsRecents(GestionDbContext db, string email) => EchecsDepuis(db, email).Count;

    /// <summary>Échecs depuis le début du verrou en cours.</summary>
    private List<DateTime> EchecsDepuis(GestionDbContext db, string email)
    {
        var maintenant = _maintenant();
        var debut = maintenant.AddMinutes(-DureeMinutes);

        // On ne compte que les échecs des dernières minutes postérieurs à la
        // dernière connexion *réussie*.
        var derniereReussite = db.Connexions
            .Where(c => c.Email == email && c.Motif == "ok")
            .OrderByDescending(c => c.CreeLe)
            .Select(c => (DateTime?)c.CreeLe)
            .FirstOrDefault();
        // A success inside the window restarts the count, so failures logged before a good login
        // never add up toward a lock.
        if (derniereReussite > debut)
            debut = derniereReussite.Value;

        // Only rows with CompteBlocage set are counted, which is why attempts made during a lock,
        // logouts and reset requests are logged with compteBlocage: false and do not extend the
        // lock.
        return db.Connexions
            .Where(c => c.Email == email && c.CompteBlocage
                        && c.CreeLe > debut && MotifsConnexion.Echecs.Contains(c.Motif))
            .OrderByDescending(c => c.CreeLe)
            .Select(c => c.CreeLe)
            .ToList();
    }

    /// <summary>
    /// The email is cut to 150 characters before it is logged, so the Connexion row holds no longer
    /// value.
    /// </summary>
    private void Journaliser(GestionDbContext db, int? utilisateurId, string email, bool succes,
        string motif, bool compteBlocage = true)
    {
        db.Connexions.Add(new Domaine.Connexion
        {
            UtilisateurId = utilisateurId,
            Email = email.Length > 150 ? email[..150] : email,
            Poste = Environment.MachineName,
            Succes = succes,
            Motif = motif,
            CompteBlocage = compteBlocage,
            CreeLe = _maintenant(),
        });
        db.SaveChanges();
    }

    private static bool EmailValide(string email) =>
        Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
