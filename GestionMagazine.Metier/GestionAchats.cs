namespace GestionMagazine.Metier;

// Une ligne d'achat saisie.
public class SaisieLigneAchat
{
    public int ProduitId { get; set; }
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }   // prix d'achat unitaire
    public decimal Frais { get; set; }          // frais unitaires
    public decimal PrixVente { get; set; }
    // Quantité × (prix d'achat + frais) : les frais s'ajoutent au montant.
    public decimal SousTotal => Math.Round(Quantite * (PrixUnitaire + Frais), 2);
}

// Un achat en cours de saisie.
public class SaisieAchat
{
    public int Id { get; set; }
    public int FournisseurId { get; set; }
    public DateTime DateAchat { get; set; } = DateTime.Today;
    public List<SaisieLigneAchat> Lignes { get; set; } = new();
}

// Vue d'un achat pour les listes.
public record ResumeAchat(int Id, string Numero, DateTime DateAchat, string Fournisseur,
    int NbLignes, int Quantite, decimal MontantTotal);
