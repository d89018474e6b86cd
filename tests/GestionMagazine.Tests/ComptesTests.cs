/*
 * Exercises the account features: installing the first administrator, login with a lock after
 * repeated failures, password reset by an emailed code, accounts with per-screen permissions
 * managed by an administrator, and the five-day trial licence. Every AuthService gets a clock that
 * advances one second per call. Email sending and licence storage are replaced by in-memory
 * doubles that the tests then read back.
 */
using GestionMagazine.Domaine;
using GestionMagazine.Metier;

namespace GestionMagazine.Tests;

public class ComptesTests : Base
{
    private DateTime _t = new(2026, 3, 2, 9, 0, 0);
    /// <summary>
    /// Each read of the clock moves _t forward one second, so successive attempts get distinct,
    /// increasing times from a fixed start.
    /// </summary>
    private AuthService Auth() => new(Ctx, () => _t = _t.AddSeconds(1));

    /// <summary>
    /// Keeps the HTML body instead of sending it and reports no error, so the reset test can read
    /// the code back out of the message.
    /// </summary>
    private sealed class BoiteEnvoi : IEnvoiEmail
    {
        public string? Corps;
        public string? Envoyer(ParametresEmail p, string destinataire, string sujet, string html) { Corps = html; return null; }
    }

    [Fact]
    public void Installation_puis_connexion()
    {
        var auth = Auth();
        Assert.False(auth.ExisteUnCompte());
        // The email is trimmed and lower-cased when the account is created, and login later
        // accepts a differently cased address.
        var (admin, erreur) = auth.CreerAdministrateurInitial("Amine", " Admin@Mag.dz ", "secret1", "secret1", "fr");
        Assert.Null(erreur);
        Assert.Equal("admin@mag.dz", admin!.Email);
        Assert.Equal("Erreur.DejaInstalle", auth.CreerAdministrateurInitial("B", "b@mag.dz", "secret1", "secret1", "ar").Erreur);

        Assert.Equal("Erreur.Identifiants", auth.Connecter("admin@mag.dz", "faux").CleMessage);
        Assert.True(auth.Connecter("ADMIN@mag.dz", "secret1").Succes);
    }

    [Fact]
    public void Verrou_apres_dix_echecs_leve_par_une_reussite_ou_Debloquer()
    {
        var auth = Auth();
        auth.CreerAdministrateurInitial("Amine", "a@mag.dz", "secret1", "secret1", "ar");
        // Nine failures stay under the threshold, and the success that follows resets the count,
        // so the next ten failures start again from zero.
        for (int i = 0; i < 9; i++) auth.Connecter("a@mag.dz", "faux");
        Assert.True(auth.Connecter("a@mag.dz", "secret1").Succes);   // le compte repart de zéro

        ResultatConnexion r = null!;
        for (int i = 0; i < 10; i++) r = auth.Connecter("a@mag.dz", "faux");
        Assert.Equal("Erreur.CompteBloque", r.CleMessage);
        // While the account is locked, even the right password is refused with the lock message.
        Assert.Equal("Erreur.CompteBloque", auth.Connecter("a@mag.dz", "secret1").CleMessage);
        Assert.NotNull(auth.FinBlocage("a@mag.dz"));

        auth.Debloquer("A@mag.dz");
        Assert.Null(auth.FinBlocage("a@mag.dz"));
        Assert.True(auth.Connecter("a@mag.dz", "secret1").Succes);
    }

    [Fact]
    public void Reinitialisation_par_code_recu_par_courriel()
    {
        var auth = Auth();
        auth.CreerAdministrateurInitial("Amine", "a@mag.dz", "secret1", "secret1", "ar");
        var parametres = new ParametresService(Ctx);
        var boite = new BoiteEnvoi();
        var emails = new EmailService(parametres, boite);
        (string, string) Modele(string nom, string code, int minutes) => ("Code", $"<p>{code}</p>");

        Assert.Equal("Auth.emailNonConfigure", auth.DemanderCode("a@mag.dz", emails, Modele));
        // Port 70000 and the malformed sender are both rejected, sender error first, and nothing
        // is saved, so the service stays unconfigured.
        var reglage = emails.Enregistrer("smtp.local", "70000", "tls", "", "", false, "pas-une-adresse", "");
        Assert.Equal(new[] { "Comptes.email.expediteurInvalide", "Erreur.PortInvalide" }, reglage.Erreurs.Select(e => e.Cle));
        Assert.False(emails.Configure);
        Assert.True(emails.Enregistrer("smtp.local", "587", "tls", "", "", false, "magasin@mag.dz", "Magasin").Ok);

        // The account is locked before the code is requested, showing that a reset works on a
        // locked account.
        for (int i = 0; i < 10; i++) auth.Connecter("a@mag.dz", "faux");
        Assert.Null(auth.DemanderCode("a@mag.dz", emails, Modele));
        Assert.Null(auth.DemanderCode("inconnu@mag.dz", emails, Modele));   // réponse neutre
        Assert.Equal("Auth.codeInvalide", auth.ReinitialiserAvecCode("a@mag.dz", "code faux", "nouveau1", "nouveau1"));
        string code = boite.Corps![3..9];
        Assert.Equal("Erreur.MdpDifferents", auth.ReinitialiserAvecCode("a@mag.dz", code, "nouveau1", "autre11"));
        Assert.Null(auth.ReinitialiserAvecCode("a@mag.dz", code, "nouveau1", "nouveau1"));

        // Le nouveau mot de passe ouvre la session : la réinitialisation a levé le verrou.
        Assert.True(auth.Connecter("a@mag.dz", "nouveau1").Succes);
        // The code works only once: after a successful reset it no longer validates.
        Assert.Equal("Auth.codeInvalide", auth.ReinitialiserAvecCode("a@mag.dz", code, "nouveau2", "nouveau2"));
    }

    [Fact]
    public void Comptes_geres_par_un_administrateur_avec_droits()
    {
        var auth = Auth();
        var comptes = new CompteService(Ctx, auth);
        int admin = auth.CreerAdministrateurInitial("Amine", "a@mag.dz", "secret1", "secret1", "ar").U!.Id;

        // The unknown screen "inconnu" is dropped when the account is stored, leaving only
        // "rapports.ventes" in Permissions.
        var vendeur = new SaisieCompte { Nom = "Karim", Email = "k@mag.dz", Ecrans = { "rapports.ventes", "inconnu" }, MotDePasse = "secret1", Confirmation = "secret1" };
        var r = comptes.Enregistrer(vendeur, admin);
        Assert.True(r.Ok);
        // Saved by the new non-administrator account, the edit is refused before any other check.
        Assert.Equal("Comptes.msg.reserveAdmin", comptes.Enregistrer(new SaisieCompte { Nom = "X" }, r.Id).Erreurs.Single().Cle);
        Assert.Equal("Erreur.EmailPris", comptes.Enregistrer(new SaisieCompte { Nom = "Autre", Email = "K@mag.dz", Ecrans = { "stock" }, MotDePasse = "secret1", Confirmation = "secret1" }, admin).Erreurs.Single().Cle);
        Assert.Contains(comptes.Enregistrer(new SaisieCompte { Nom = "Sans", Email = "s@mag.dz" }, admin).Erreurs, e => e.Cle == "Comptes.msg.aucunEcran");

        var moi = new SaisieCompte { Id = admin, Nom = "Amine", Email = "a@mag.dz", Role = "utilisateur", Ecrans = { "stock" } };
        // An administrator cannot demote their own account.
        Assert.Equal("Comptes.msg.pasSoiMeme", comptes.Enregistrer(moi, admin).Erreurs.Single().Cle);

        Utilisateur k = comptes.Obtenir(r.Id)!;
        Assert.Equal("rapports.ventes", k.Permissions);
        // A sub-right grants sight of its parent screen but not of its sibling or of account
        // management.
        Assert.True(Droits.PeutVoir(k, "rapports"));
        Assert.True(Droits.PeutVoir(k, "rapports.ventes"));
        Assert.False(Droits.PeutVoir(k, "rapports.benefices"));
        Assert.False(Droits.PeutVoir(k, "comptes"));
        Assert.True(Droits.PeutVoir(comptes.Obtenir(admin), "comptes"));
        // Normalising a parent screen expands it into all of its sub-rights, joined with ';'.
        Assert.Equal(Droits.SousDroitsDe("rapports").Select(e => e.Cle), Droits.Normaliser(new[] { "rapports" }).Split(';'));
    }

    private sealed class Memoire : IStockageLicence
    {
        public readonly Dictionary<string, string> Valeurs = new();
        public string? Lire(string cle) => Valeurs.GetValueOrDefault(cle);
        public void Ecrire(string cle, string valeur) => Valeurs[cle] = valeur;
    }

    [Fact]
    public void Licence_essai_de_cinq_jours_et_cle_fausse_refusee()
    {
        var jour = new DateTime(2026, 5, 10);
        var stock = new Memoire();
        var licence = new LicenceService(new[] { stock }, "MACHINE-1", () => jour);

        var e = licence.Etat();
        Assert.True(e.EssaiEnCours);
        Assert.Equal(5, e.JoursRestants);
        jour = jour.AddDays(3);
        // Three days after the start, 5 - 3 = 2 days remain; after five days the trial no longer
        // authorises.
        Assert.Equal(2, licence.Etat().JoursRestants);
        jour = jour.AddDays(2);
        Assert.False(licence.Etat().Autorise);

        Assert.False(licence.Activer("ABCD-EFGH-JKMN-PQRS"));
        Assert.False(licence.Activer(null));
        Assert.False(licence.Etat().Autorise);

        // Reculer l'horloge ne rallonge pas l'essai, effacer le marqueur de début non plus.
        jour = jour.AddDays(-4);
        // Moving the clock back four days is flagged as fraud instead of giving days back.
        Assert.True(licence.Etat().Fraude);
        stock.Valeurs[LicenceService.CleDebut] = "20990101.AAAAAAAA";
        // Overwriting the stored start value does not restart the trial: a new service on a later
        // day still shows zero days left.
        Assert.Equal(0, new LicenceService(new[] { stock }, "MACHINE-1", () => new DateTime(2026, 5, 16)).Etat().JoursRestants);
    }
}
