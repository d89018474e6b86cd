using GestionMagazine.Donnees;
using GestionMagazine.Domaine;
using Microsoft.EntityFrameworkCore;

using static GestionMagazine.Metier.Saisie;

namespace GestionMagazine.Metier;

// Une ligne de vente saisie.
public class SaisieLigneVente
{
    public int ProduitId { get; set; }
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }   // prix pratiqué
}

// Une vente en cours de saisie.
public class SaisieVente
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public DateTime DateVente { get; set; } = DateTime.Today;
    public decimal RemiseValeur { get; set; }
    /// <summary>
    /// When true, RemiseValeur is read as a percentage rather than an amount.
    /// </summary>
    public bool RemiseEnPourcent { get; set; }
    public decimal MontantVerse { get; set; }
    /// <summary>
    /// Defaults to cash payment, and TypeVente to a cash sale, when the form sends nothing.
    /// </summary>
    public string ModePaiement { get; set; } = "especes";
    public string TypeVente { get; set; } = "comptant";
    public List<SaisieLigneVente> Lignes { get; set; } = new();
    /// <summary>
    /// Instalment count and first due date concern only non-cash sales; the due date stays null
    /// otherwise.
    /// </summary>
    public int NbTranches { get; set; }
    public DateTime? DatePremiereEcheance { get; set; }
}

// Code de retour d'une validation de vente : succès (Id + montants) ou erreurs par champ.
public class ResultatVente : Resultat
{
    public string Numero { get; set; } = "";
    public decimal MontantTotal { get; set; }
    public decimal MontantPaye { get; set; }
    public decimal Reste { get; set; }
    public decimal MonnaieARendre { get; set; }
    /// <summary>
    /// Separate from the instalment amounts, so a total that does not split evenly across
    /// NbTranches can still be reported.
    /// </summary>
    public decimal ArrondiTranches { get; set; }
    public List<Echeance> Echeances { get; set; } = new();
}

// Vue d'une vente pour les listes.
public record ResumeVente(int Id, string Numero, DateTime DateVente, int ClientId,
    string Client, decimal MontantTotal, decimal MontantPaye, decimal MontantRestant, string TypeVente);
