namespace GestionMagazine.Metier;

/// <summary>Envoi d'un courriel : null en cas de succès, sinon la cause.</summary>
public interface IEnvoiEmail
{
    string? Envoyer(ParametresEmail p, string destinataire, string sujet, string html);
}
