namespace GestionMagazine.Metier;

/// <summary>
/// Synthèse d'un achat : montant, frais et total.
/// </summary>
public record SyntheseAchat(
    int AchatId,
    string Numero,
    DateTime DateAchat,
    string Fournisseur,
    decimal Montant,
    decimal Frais,
    int FournisseurId = 0)
{
    /// <summary>
    /// Purchase costs add to the amount rather than being taken from it: 500 plus 20 gives 520.
    /// </summary>
    public decimal Total => Montant + Frais;
}
