/*
 * Keeps SMTP settings under fixed keys through ParametresService and sends HTML mail. Enregistrer
 * checks the input and writes it, and Lire reads it back with empty or zero defaults. Envoyer
 * rereads the settings on each call. It refuses to send when they are incomplete, and otherwise
 * passes them to an IEnvoiEmail, which EnvoiSmtp implements with MailKit. Failures come back as
 * strings, not exceptions: null means the mail was sent.
 */
using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

public record ParametresEmail(
    string Serveur, int Port, string Securite,
    string Utilisateur, string MotDePasse,
    string Expediteur, string NomExpediteur)
{
    public const string CleServeur = "smtp_host";
    public const string ClePort = "smtp_port";
    public const string CleSecurite = "smtp_crypto";
    public const string CleUtilisateur = "smtp_user";
    public const string CleMotDePasse = "smtp_pass";
    public const string CleExpediteur = "email_expediteur";
    public const string CleNomExpediteur = "email_nom_expediteur";

    /// <summary>
    /// Username and password may stay empty, but server, sender and a port above zero are all
    /// needed before Envoyer will try to send.
    /// </summary>
    public bool Configure => Serveur != "" && Port > 0 && Expediteur != "";
}

public class EnvoiSmtp : IEnvoiEmail
{
    public string? Envoyer(ParametresEmail p, string destinataire, string sujet, string html)
    {
        try
        {
            var message = new MimeKit.MimeMessage();
            message.From.Add(new MimeKit.MailboxAddress(
                p.NomExpediteur == "" ? p.Expediteur : p.NomExpediteur, p.Expediteur));
            message.To.Add(MimeKit.MailboxAddress.Parse(destinataire));
            message.Subject = sujet;
            message.Body = new MimeKit.BodyBuilder { HtmlBody = html }.ToMessageBody();

            using var client = new MailKit.Net.Smtp.SmtpClient();
            client.Timeout = 20000;
            // Any value other than 'ssl' or 'tls', including empty, connects without encryption.
            // Enregistrer only stores those two values or an empty string.
            var options = p.Securite switch
            {
                "ssl" => MailKit.Security.SecureSocketOptions.SslOnConnect,
                "tls" => MailKit.Security.SecureSocketOptions.StartTls,
                _ => MailKit.Security.SecureSocketOptions.None
            };
            client.Connect(p.Serveur, p.Port, options);
            // A blank username skips login, for relays that accept mail without authentication.
            if (p.Utilisateur != "")
            {
                client.Authenticate(p.Utilisateur, p.MotDePasse);
            }
            client.Send(message);
            client.Disconnect(true);
            return null;
        }
        catch (Exception e)
        {
            // Any failure, including a destinataire that MailboxAddress.Parse rejects, becomes a
            // text result for the caller instead of an exception.
            return e.Message;
        }
    }
}

public class EmailService
{
    private readonly ParametresService parametres;
    private readonly IEnvoiEmail envoi;

    public EmailService(ParametresService parametres, IEnvoiEmail envoi)
    {
        this.parametres = parametres;
        this.envoi = envoi;
    }

    /// <summary>
    /// A missing key reads as empty and a missing or unparsable port reads as 0, so Configure is
    /// false until valid settings have been saved.
    /// </summary>
    public ParametresEmail Lire() => new(
        parametres.Lire(ParametresEmail.CleServeur) ?? "",
        int.TryParse(parametres.Lire(ParametresEmail.ClePort), out var p) ? p : 0,
        parametres.Lire(ParametresEmail.CleSecurite) ?? "",
        parametres.Lire(ParametresEmail.CleUtilisateur) ?? "",
        parametres.Lire(ParametresEmail.CleMotDePasse) ?? "",
        parametres.Lire(ParametresEmail.CleExpediteur) ?? "",
        parametres.Lire(ParametresEmail.CleNomExpediteur) ?? "");

    public bool Configure => Lire().Configure;

    public Resultat Enregistrer(
        string? serveur, string? port, string? securite,
        string? utilisateur, string? motDePasse, bool effacerMotDePasse,
        string? expediteur, string? nomExpediteur)
    {
        var r = new Resultat();
        expediteur = (expediteur ?? "").Trim();
        if (expediteur != "" && !Saisie.EmailValide(expediteur))
        {
            r.Ajouter("Expediteur", "Comptes.email.expediteurInvalide");
        }
        int portValeur = 0;
        // An empty port is allowed and stored as empty. A port of '0' or '70000' fails here.
        if ((port ?? "").Trim() != "" && (!int.TryParse(port, out portValeur) || portValeur < 1 || portValeur > 65535))
        {
            r.Ajouter("Port", "Erreur.PortInvalide");
        }
        // If the sender or the port is invalid, nothing is written, so a bad form never leaves
        // settings half saved.
        if (!r.Ok)
        {
            return r;
        }

        parametres.Ecrire(ParametresEmail.CleServeur, (serveur ?? "").Trim());
        parametres.Ecrire(ParametresEmail.ClePort, portValeur > 0 ? portValeur.ToString() : "");
        parametres.Ecrire(ParametresEmail.CleSecurite, securite is "tls" or "ssl" ? securite : "");
        parametres.Ecrire(ParametresEmail.CleUtilisateur, (utilisateur ?? "").Trim());
        parametres.Ecrire(ParametresEmail.CleExpediteur, expediteur);
        parametres.Ecrire(ParametresEmail.CleNomExpediteur, (nomExpediteur ?? "").Trim());
        // A blank password field keeps the stored password. The only way to erase it is the
        // explicit clear flag.
        if (effacerMotDePasse)
        {
            parametres.Ecrire(ParametresEmail.CleMotDePasse, "");
        }
        else if (!string.IsNullOrEmpty(motDePasse))
        {
            parametres.Ecrire(ParametresEmail.CleMotDePasse, motDePasse);
        }
        return r;
    }

    /// Envoie un courriel. Retourne null en cas de succès, sinon la résolution de
    /// la cause (clé de texte, ou message d'erreur du serveur).
    public string? Envoyer(string destinataire, string sujet, string html)
    {
        // When settings are incomplete, this returns the 'nonConfigure' text key without
        // contacting any server.
        var p = Lire();
        return p.Configure ? envoi.Envoyer(p, destinataire, sujet, html) : "Comptes.email.nonConfigure";
    }
}
