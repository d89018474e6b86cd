namespace GestionMagazine.Metier;

/// <summary>
/// Bénéfice sur un produit — marge brute moins frais d'achat.
/// </summary>
public record BeneficeProduit(
    int ProduitId, string Nom,
    int Quantite,
    decimal ChiffreAffaires,    // Total vendu (CA brut)
    decimal Marge,              // CA - coûts d'achat
    decimal Frais)              // Frais d'achat
{
    public decimal Net => Marge - Frais;
}

/// <summary>
/// Bénéfice par vente — marge moins frais d'achat associés.
/// </summary>
public record BeneficeVente(
    int VenteId, string Numero, DateTime DateVente,
    string Client, string TypeVente, int NbTranches,
    decimal ChiffreAffaires,
    decimal Marge,
    decimal Frais)
{
    public decimal Net => Marge - Frais;
}

/// <summary>
/// Rapport de bénéfices sur une période — produits et ventes.
/// </summary>
public record RapportBenefices(
    decimal ChiffreAffaires,
    decimal Marge,
    decimal Frais,
    decimal PertesAjustement,
    decimal PertesEchec,
    List<BeneficeProduit> ParProduit,
    List<BeneficeVente> ParVente)
{
    /// <summary>
    /// Purchase cost is recovered as revenue minus margin, since the margin already excludes it.
    /// </summary>
    public decimal Cout => ChiffreAffaires - Marge;
    public decimal Net => Marge - Frais;
    /// <summary>
    /// Both loss kinds come off after the purchase costs, so this can go negative even when the
    /// margin is positive.
    /// </summary>
    public decimal NetApresPertes => Net - PertesAjustement - PertesEchec;
    /// <summary>
    /// Zero or negative revenue gives 0 rather than dividing by zero. Rounded to one decimal: a
    /// margin of 250 on revenue of 1200 gives 20.8.
    /// </summary>
    public decimal MargePourcent => ChiffreAffaires > 0 ? Math.Round(Marge / ChiffreAffaires * 100, 1) : 0;
}
