namespace GestionMagazine.Domaine;

public class Client
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public string? Prenom { get; set; }
    public string? NomAr { get; set; }
    public string? PrenomAr { get; set; }
    public string? Nin { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Adresse { get; set; }
    public string? NumeroCcp { get; set; }
    public string? CleCcp { get; set; }
    public string? NumeroRib { get; set; }
    public bool Passage { get; set; }   // client de passage
    public DateTime CreeLe { get; set; } = DateTime.Now;

    // Nom + prénom séparés par un espace (nom seul s'il n'y a pas de prénom).
    public string NomComplet => string.IsNullOrWhiteSpace(Prenom)
        ? Nom : $"{Nom} {Prenom}";

    // Nom arabe + prénom arabe, si le nom arabe est renseigné.
    public string? NomCompletAr => string.IsNullOrWhiteSpace(NomAr)
        ? null
        : string.IsNullOrWhiteSpace(PrenomAr) ? NomAr : $"{NomAr} {PrenomAr}";

    // Format CCP affiché : « numéro / clé », null sans numéro.
    public string? CcpAffiche => string.IsNullOrWhiteSpace(NumeroCcp)
        ? null
        : string.IsNullOrWhiteSpace(CleCcp) ? NumeroCcp : $"{NumeroCcp} / {CleCcp}";
}
