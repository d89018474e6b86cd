namespace GestionMagazine.Metier;

/// <summary>Relevé postal lu : les opérations lisibles et les lignes écartées.</summary>
public record RelevePostal(List<LignePostale> Lignes, List<LigneIllisible> Illisibles);

/// <summary>
/// Une opération du relevé. <c>Index</c> : son rang parmi les opérations (clé des décisions) ;
/// <c>Ligne</c> : son numéro de ligne dans le fichier ; <c>Creancier</c> : le CCP créancier (9 chiffres)
/// de la dernière ligne CREANCIER lue avant elle, vide s'il n'y en a pas.
/// </summary>
public record LignePostale(int Index, int Ligne, string Creancier, DateTime Date, string Code, string Dossier,
    decimal Montant, string CcpBrut, string Nom, string Reference)
{
    /// <summary>Clé de l'opération (<c>ImportPostalLigne.CleUnique</c>) : elle ne s'importe qu'une fois.</summary>
    public string Cle => FormattableString.Invariant($"{Date:yyyyMMdd}|{ValeursCcp.Ccp9(CcpBrut)}|{Dossier}|{Reference}");
}

/// <summary>Ligne du fichier qui n'a pu être lue : son numéro et ce qui n'allait pas.</summary>
public record LigneIllisible(int Index, string Raison);

/// <summary>Un contrat ouvert du client, proposé pour y affecter une ligne payée ; <c>Dossier</c> : son dossier CCP.</summary>
public record OptionImport(int VenteId, decimal Reste, string Libelle, string? Dossier);

/// <summary>
/// Une opération analysée. <c>Statut</c> : "" | doublon (déjà importée) | inconnu (client non
/// identifié) | anomalie (dossier inconnu du client) | verifier (nom à vérifier).
/// </summary>
public record LigneAnalysee(LignePostale L, string Section, string Statut, List<ErreurChamp> Motifs,
    bool Importable, bool SansClient, bool BloqueDossier, bool CcpConnu, int? NomScore, int? ClientId,
    List<OptionImport> Options);

/// <summary>Aperçu d'un relevé : les lignes et ce qui bloque la validation.</summary>
/// <remarks><c>CreanciersDifferents</c> : CCP créancier du fichier autre que celui du magasin → nombre d'opérations.</remarks>
public record AnalyseImport(List<LigneAnalysee> Lignes, bool CreancierAbsent,
    Dictionary<string, int> CreanciersDifferents, string CreancierMagasin,
    List<LigneAnalysee> SansClient, List<LigneAnalysee> DossierInconnu, List<LigneIllisible> Illisibles);

/// <summary>Issue d'un import : lignes enregistrées, leur montant, et les lignes écartées (déjà importées).</summary>
public class ResultatImport : Resultat
{
    public int NbImportees { get; set; }
    public decimal Total { get; set; }
    public List<ErreurChamp> Ignorees { get; } = new();
}

/// <summary>Un import de l'historique.</summary>
public record ResumeImport(int Id, string NomFichier, DateTime CreeLe, int NbLignes, int NbImportees, string? Utilisateur);
