using System.Globalization;
using System.Text;
using GestionMagazine.Domaine;
using GestionMagazine.Donnees;
using Microsoft.EntityFrameworkCore;

namespace GestionMagazine.Metier;

/// <summary>
/// Import des relevés de prélèvements postaux (CCP) : lecture, aperçu par section, puis un
/// versement par ligne payée retenue. Disposition du fichier : README, « Import postal ».
/// </summary>
public class ImportPostalService
{
    private readonly Func<GestionDbContext> _contexte;

    public ImportPostalService(Func<GestionDbContext> contexte) => _contexte = contexte;

    /// <summary>Sections de l'aperçu ; un code hors de cette liste range l'opération dans « autre ».</summary>
    private static readonly string[] Sections = { "paye", "impaye", "rejet", "ccpErrone" };

    /// <summary>UTF-8 qui lève une exception sur un octet invalide : le fichier est alors d'un autre encodage.</summary>
    private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);

    /// <summary>
    /// Octets du fichier → texte. Une marque d'ordre (UTF-8, UTF-16) désigne l'encodage ; sans
    /// marque, UTF-8 s'il est valide, sinon Windows-1252 (fichiers « ANSI » de Windows).
    /// </summary>
    public static string Decoder(byte[] octets)
    {
        try
        {
            using var lecteur = new StreamReader(new MemoryStream(octets), Utf8Strict, true);
            return lecteur.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(octets);
        }
    }

    /// <summary>
    /// Lit le relevé : les lignes vides sont sautées, une ligne <c>CREANCIER;ccp</c> donne le
    /// créancier des opérations qui la suivent, toute autre ligne est une opération de 7 champs
    /// séparés par « ; » (date;code;dossier;montant;ccp;nom;référence), ou une ligne illisible.
    /// </summary>
    public static RelevePostal Lire(string contenu)
    {
        var releve = new RelevePostal(new(), new());
        var creancier = "";
        var lignes = contenu.Split('\n');
        for (int i = 0; i < lignes.Length; i++)
        {
            var c = lignes[i].Split(';').Select(x => x.Trim()).ToArray();
            if (c is [""])
                continue;
            if (c is [var titre, var ccp] && titre.Equals("CREANCIER", StringComparison.OrdinalIgnoreCase))
                creancier = ValeursCcp.Ccp9(ccp);
            else if (c.Length != 7)
                releve.Illisibles.Add(new(i + 1, "7 champs attendus"));
            else if (!DateTime.TryParseExact(c[0], "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                releve.Illisibles.Add(new(i + 1, "date : " + c[0]));
            // Montant positif, virgule ou point décimal.
            else if (!decimal.TryParse(c[3].Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var montant) || montant <= 0)
                releve.Illisibles.Add(new(i + 1, "montant : " + c[3]));
            else
                releve.Lignes.Add(new LignePostale(releve.Lignes.Count, i + 1, creancier, date, c[1], c[2], montant, c[4], c[5], c[6]));
        }
        return releve;
    }

    /// <summary>
    /// Aperçu du relevé : la section de chaque opération, et pour les lignes payées le doublon, le
    /// client (par son CCP puis son nom), le dossier parmi ses contrats et ses contrats ouverts.
    /// </summary>
    public AnalyseImport Analyser(string contenu)
    {
        var releve = Lire(contenu);
        using var db = _contexte();
        var magasin = ValeursCcp.Ccp9(db.Parametres.Find(ParametresMagasin.CcpCreancier)?.Valeur ?? "");
        var cles = releve.Lignes.Select(l => l.Cle).ToList();
        // Clés déjà importées ; chaque ligne payée y ajoute la sienne, si bien qu'une opération
        // répétée dans le fichier est aussi un doublon.
        var vues = db.ImportsPostauxLignes.Where(l => cles.Contains(l.CleUnique)).Select(l => l.CleUnique).ToHashSet();
        var clients = db.Clients.AsNoTracking().Where(c => c.NumeroCcp != null).AsEnumerable()
            .ToLookup(c => ValeursCcp.Ccp9(c.NumeroCcp!));
        var contrats = new FaciliteService(_contexte).Contrats().ToLookup(c => c.ClientId);

        var lignes = releve.Lignes.Select(l => AnalyserLigne(l, vues, clients, contrats)).ToList();
        return new AnalyseImport(lignes,
            releve.Lignes.Any(l => l.Creancier == ""),
            releve.Lignes.Where(l => l.Creancier != "" && l.Creancier != magasin)
                .GroupBy(l => l.Creancier).ToDictionary(g => g.Key, g => g.Count()),
            magasin,
            lignes.Where(a => a.SansClient).ToList(),
            lignes.Where(a => a.BloqueDossier).ToList(),
            releve.Illisibles);
    }

    private static LigneAnalysee AnalyserLigne(LignePostale l, HashSet<string> vues, ILookup<string, Client> clients, ILookup<int, Contrat> contrats)
    {
        var section = Sections.FirstOrDefault(s => s.Equals(l.Code, StringComparison.OrdinalIgnoreCase)) ?? "autre";
        // Seules les lignes payées deviennent des versements ; les autres sont montrées telles quelles.
        if (section != "paye")
            return new LigneAnalysee(l, section, "", [], false, false, false, false, null, null, []);
        if (!vues.Add(l.Cle))
            return new LigneAnalysee(l, section, "doublon", [new ErreurChamp("", "Erreur.ImportDejaImportee", l.Ligne)], false, false, false, false, null, null, []);

        // Parmi les clients de ce CCP, celui dont le nom ressemble le plus à celui du relevé ; moins
        // de la moitié du nom retrouvé : le compte est celui d'un autre, le client n'est pas identifié.
        var client = clients[ValeursCcp.Ccp9(l.CcpBrut)].MaxBy(c => Score(l.Nom, c));
        int? score = client is null ? null : Score(l.Nom, client);
        var sansClient = score is null or < 50;
        List<Contrat> siens = sansClient ? [] : contrats[client!.Id].ToList();
        var bloqueDossier = !sansClient && !siens.Any(c => c.DossierCcp == l.Dossier);

        var motifs = new List<ErreurChamp>();
        if (client is null)
            motifs.Add(new ErreurChamp("Ccp", "Erreur.ImportCcpInconnu", l.CcpBrut));
        else if (score < 100)
            motifs.Add(new ErreurChamp("Nom", "Erreur.ImportNom", client.NomComplet, score));
        if (bloqueDossier)
            motifs.Add(new ErreurChamp("Dossier", "Erreur.ImportDossier", l.Dossier));
        var statut = sansClient ? "inconnu" : bloqueDossier ? "anomalie" : score < 100 ? "verifier" : "";
        return new LigneAnalysee(l, section, statut, motifs, true, sansClient, bloqueDossier, client is not null, score,
            sansClient ? null : client!.Id,
            siens.Where(c => c.Actif).Select(c => new OptionImport(c.Id, c.Reste,
                c.Numero + (c.DossierCcp is null ? "" : " / " + c.DossierCcp) + " — " + c.Reste.ToString("N2"), c.DossierCcp)).ToList());
    }

    /// <summary>Part, en %, des mots du nom du client (latin ou arabe) retrouvés dans le nom du relevé.</summary>
    private static int Score(string nom, Client c)
    {
        var releve = Mots(nom);
        return new[] { c.NomComplet, c.NomCompletAr }.Max(n => Mots(n) is { Count: > 0 } m ? 100 * m.Count(releve.Contains) / m.Count : 0);
    }

    /// <summary>Mots d'un nom, en majuscules et sans accents : « Aïcha » et « AICHA » se valent.</summary>
    private static HashSet<string> Mots(string? nom) =>
        new string((nom ?? "").Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .Select(ch => char.IsLetter(ch) ? char.ToUpperInvariant(ch) : ' ').ToArray())
        .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>
    /// Enregistre les lignes payées cochées (<paramref name="decisions"/> : Index → contrat choisi,
    /// ou null pour un versement au client). Le fichier est relu : rien n'est enregistré tant qu'un
    /// créancier, un client ou un dossier bloque ; une ligne déjà importée est écartée et signalée.
    /// </summary>
    public ResultatImport Valider(string nomFichier, string contenu, Dictionary<int, int?> decisions, int? utilisateurId, string commentaire)
    {
        var a = Analyser(contenu);
        var r = new ResultatImport();
        if (a.CreancierAbsent) r.Ajouter("", "Erreur.ImportCreancierAbsent");
        if (a.CreanciersDifferents.Count > 0) r.Ajouter("", "Erreur.ImportCreancier", string.Join(", ", a.CreanciersDifferents.Keys), a.CreancierMagasin);
        if (a.SansClient.Count > 0) r.Ajouter("", "Erreur.ImportSansClient", a.SansClient.Count);
        if (a.DossierInconnu.Count > 0) r.Ajouter("", "Erreur.ImportDossierInconnu", a.DossierInconnu.Count);
        if (!r.Ok) return r;

        using var db = _contexte();
        using var tx = db.Database.BeginTransaction();
        var import = new ImportPostal { NomFichier = nomFichier, NbLignes = a.Lignes.Count, UtilisateurId = utilisateurId, CreeLe = DateTime.Now };
        foreach (var l in a.Lignes.Where(l => decisions.ContainsKey(l.L.Index)))
        {
            // Doublon : son motif dit « déjà importée » ; une ligne non payée n'a pas de motif.
            if (!l.Importable) { r.Ignorees.AddRange(l.Motifs); continue; }
            // Le versement est enregistré d'abord : la ligne d'import le désigne par son Id.
            var p = new Paiement { ClientId = l.ClientId!.Value, VenteId = decisions[l.L.Index], DatePaiement = l.L.Date, Montant = l.L.Montant,
                Mode = "ccp", Commentaire = commentaire, UtilisateurId = utilisateurId, CreeLe = DateTime.Now };
            db.Paiements.Add(p);
            db.SaveChanges();
            import.Lignes.Add(new ImportPostalLigne { PaiementId = p.Id, CleUnique = l.L.Cle, Ccp = l.L.CcpBrut, Nom = l.L.Nom,
                Montant = l.L.Montant, DateOperation = l.L.Date, Reference = l.L.Reference });
        }
        import.NbImportees = import.Lignes.Count;
        import.MontantTotal = import.Lignes.Sum(x => x.Montant);
        db.ImportsPostaux.Add(import);
        db.SaveChanges();
        tx.Commit();
        r.Id = import.Id;
        r.NbImportees = import.NbImportees;
        r.Total = import.MontantTotal;
        return r;
    }

    /// <summary>Clé du mois d'un contrat (et du dossier s'il est donné) : deux versements d'un contrat dans un même mois ont la même clé.</summary>
    public static string CleMois(int venteId, string? dossier, DateTime date) => $"{venteId}/{dossier}/{date:yyyy-MM}";

    /// <summary>Imports passés, du plus récent au plus ancien, avec le nom de qui les a faits.</summary>
    public List<ResumeImport> Historique()
    {
        using var db = _contexte();
        return (from i in db.ImportsPostaux.AsNoTracking()
                join u in db.Utilisateurs on i.UtilisateurId equals (int?)u.Id into uu
                from u in uu.DefaultIfEmpty()
                orderby i.Id descending
                select new ResumeImport(i.Id, i.NomFichier, i.CreeLe, i.NbLignes, i.NbImportees, u.Nom)).ToList();
    }

    /// <summary>Lignes encore présentes d'un import (supprimer un versement supprime sa ligne).</summary>
    public List<ImportPostalLigne> Detail(int importId)
    {
        using var db = _contexte();
        return db.ImportsPostauxLignes.AsNoTracking().Where(l => l.ImportId == importId).OrderBy(l => l.Id).ToList();
    }
}
