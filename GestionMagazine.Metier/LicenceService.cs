/*
 * Derives a short machine code from a hashed identifier, issues and checks HMAC-based activation
 * keys for it, and tracks a signed trial period across every supplied storage. Etat accepts a
 * valid key from any storage; otherwise it keeps the earliest signed start and latest signed seen
 * date, flags tampering or a clock set back, rewrites both dates everywhere and counts remaining
 * days. NouvelleDemande and ReponseDeblocage form a separate day-bound request and response pair.
 * All codes are dash-grouped Base32 compared after Normaliser.
 */
using System;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using GestionMagazine.Metier;

namespace GestionMagazine.Metier;

public class LicenceService
{
    private static readonly byte[] Secret =
        Convert.FromBase64String("UkVQTEFDRV9NRQ==");

    /// <summary>
    /// Every storage is read and written for each key; a valid licence key in any one of them is
    /// enough.
    /// </summary>
    private IReadOnlyList<IStockageLicence> _stockages;

    private string _identifiantMachine;

    public const int JoursEssai = 5;
    public const string CleLicence = "licence_cle";
    
    /// <summary>Date du premier lancement, signée — empêche de la repousser.</summary>
    public const string CleDebut = "licence_essai_debut";
    
    /// <summary>Plus grand jour jamais observé — empêche de remonter l'horloge.</summary>
    public const string CleVu = "licence_essai_vu";
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private readonly Func<DateTime> _maintenant;

    public LicenceService(IReadOnlyList<IStockageLicence> stockages,
        string identifiantMachine, Func<DateTime>? horloge = null)
    {
        _stockages = stockages;
        _identifiantMachine = identifiantMachine;
        // Only the Date part of this clock is used in trial arithmetic.
        _maintenant = horloge ?? (() => DateTime.Now);
    }

    /// <summary>
    /// The first 5 hash bytes (40 bits) of the trimmed, upper-cased identifier give 8 Base32
    /// characters, shown as two blocks of four.
    /// </summary>
    public string CodeMachine =>
        Grouper(
            Base32(
                SHA256.HashData(Encoding.UTF8.GetBytes("GM|" + _identifiantMachine.Trim().ToUpperInvariant())
                    ).AsSpan()[..5]
                .ToArray()));

    /// <summary>
    /// 10 HMAC bytes are 80 bits, so 16 characters in four blocks; the machine code is normalised
    /// first, so its dashes or case do not change the key.
    /// </summary>
    public static string GenererCle(string codeMachine) =>
        Grouper(
            Base32(
                HMACSHA256.HashData(Secret,
                    Encoding.UTF8.GetBytes("CLE|" + Normaliser(codeMachine))
                ).AsSpan()[..10].ToArray()));

    /// <summary>Comparaison à temps constant, normalisée pour tolérer les tirets et la casse.</summary>
    public static bool CleValide(string codeMachine, string? cle) =>
        cle != null &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Normaliser(GenererCle(codeMachine))),
            Encoding.ASCII.GetBytes(Normaliser(cle)));

    public EtatLicence Etat()
    {
        string code = CodeMachine;

        // A valid key short-circuits: no trial dates are read or written and the remaining days
        // are reported as 0.
        if (_stockages.Any(s => CleValide(code, s.Lire(CleLicence))))
            return new EtatLicence(true, 0, code, false);

        DateTime maintenant = _maintenant().Date;
        bool fraude = false;

        // Le premier lancement fait foi : le PLUS ANCIEN trouvé, pour qu'effacer
        // la base ne permette pas de repartir. Chaque source est signée : une
        // valeur falsifiée est ignorée, pas crue.
        var debuts = new List<DateTime>();
        foreach (var s in _stockages)
        {
            string valeur = s.Lire(CleDebut);
            // An absent marker is not fraud; a fresh storage simply has no start date yet.
            if (valeur == null) continue;
            DateTime? d = LireDate(code, valeur);
            if (d != null) debuts.Add(d.Value);
            else fraude = true;                       // marqueur présent mais altéré
        }
        // With no signed start anywhere, today becomes the start, which yields the full trial.
        DateTime debut = debuts.Count > 0 ? debuts.Min() : maintenant;

        // La date du jour ne doit JAMAIS revenir en arrière : c'est ainsi
        // qu'on "rallonge" l'essai. Un signe en moins = horloge truquée.
        var vus = new List<DateTime>();
        foreach (var s in _stockages)
        {
            string valeur = s.Lire(CleVu);
            if (valeur == null) continue;
            DateTime? v = LireDate(code, valeur);
            if (v != null) vus.Add(v.Value); else fraude = true;
        }
        DateTime dernier = vus.Count > 0 ? vus.Max() : maintenant;

        // One day of slack: with last seen on the 10th, today the 9th passes but the 8th sets
        // fraud.
        if (maintenant < dernier.AddDays(-1) || maintenant < debut.AddDays(-1))
            fraude = true;

        // On mémorise le plus grand des deux : une remontée de l'horloge
        // système apprend au programme la vraie date, définitivement.
        foreach (var s in _stockages)
        {
            // Every storage gets the same values, so a wiped or new storage is refilled with the
            // earliest start and the highest seen date.
            s.Ecrire(CleDebut, Signer(code, debut));
            s.Ecrire(CleVu, Signer(code, maintenant > dernier ? maintenant : dernier));
        }

        // Example: start on the 1st and today the 4th give 5 - 3 = 2 days; from the 6th it is 0.
        int restants = fraude ? 0 : Math.Max(0, JoursEssai - (maintenant - debut).Days);
        return new EtatLicence(false, restants, code, fraude);
    }

    public bool Activer(string? cle)
    {
        if (!CleValide(CodeMachine, cle)) return false;
        // The canonical generated key is stored rather than the typed input, so case and dash
        // differences are dropped.
        string valeur = GenererCle(CodeMachine);
        foreach (var s in _stockages) s.Ecrire(CleLicence, valeur);
        return true;
    }

    /// <summary>
    /// Normalised machine code followed by 8 random Base32 characters; each call yields a different
    /// request.
    /// </summary>
    public static string NouvelleDemande(string codeMachine) =>
        Grouper(Normaliser(codeMachine) +
                Base32(RandomNumberGenerator.GetBytes(5)));

    /// <summary>
    /// The request is bound to one calendar day as yyyyMMdd, so ReponseValide only matches when
    /// given that same day.
    /// </summary>
    public static string ReponseDeblocage(string codeDemande, DateTime jour) =>
        Grouper(
            Base32(
                HMACSHA256.HashData(Secret,
                    Encoding.UTF8.GetBytes("DEBLOC|" + Normaliser(codeDemande) +
                                           "|" + jour.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    )).AsSpan()[..10].ToArray()));

    public static bool ReponseValide(string codeDemande, DateTime jour, string? reponse) =>
        reponse != null &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Normaliser(ReponseDeblocage(codeDemande, jour))),
            Encoding.ASCII.GetBytes(Normaliser(reponse)));

    /// <summary>
    /// Produces yyyyMMdd, a dot, then 8 Base32 characters from 5 HMAC bytes over the normalised
    /// machine code and that date.
    /// </summary>
    private static string Signer(string code, DateTime date)
    {
        string d = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string sign = Base32(
            HMACSHA256.HashData(Secret,
                Encoding.UTF8.GetBytes("DATE|" + Normaliser(code) + "|" + d)
            ).AsSpan()[..5].ToArray());
        return d + "." + sign;
    }

    /// <summary>
    /// Accepted only if the value has exactly two dot-separated parts, parses as a date, and
    /// re-signing that date reproduces the whole string; otherwise null, which Etat counts as
    /// tampering.
    /// </summary>
    private static DateTime? LireDate(string code, string valeur)
    {
        string[] morceaux = valeur.Split('.');
        if (morceaux.Length != 2 ||
            !DateTime.TryParseExact(morceaux[0], "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ||
            Signer(code, date) != valeur)
            return null;
        return date;
    }

    public static string Normaliser(string texte) =>
        new(texte.ToUpperInvariant()
                .Where(char.IsLetterOrDigit)
                .Select(c => c switch { 'I' or 'L' => '1', 'O' => '0', _ => c })
                .ToArray());

    /// <summary>
    /// Shifts each byte into a bit buffer and emits the top 5 pending bits while at least 5 remain;
    /// no padding characters are added.
    /// </summary>
    private static string Base32(byte[] octets)
    {
        var sb = new StringBuilder();
        int bits = 0, valBits = 0;
        foreach (byte o in octets)
        {
            bits = (bits << 8) | o;
            valBits += 8;
            while (valBits >= 5)
            {
                sb.Append(Alphabet[(bits >> (valBits - 5)) & 31]);
                valBits -= 5;
            }
        }
        // Leftover bits are left-aligned and zero-filled: one byte emits 5 bits, and its last 3
        // shift left by 2 into a second character.
        if (valBits > 0) sb.Append(Alphabet[(bits << (5 - valBits)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Blocks of four joined by dashes, the last possibly shorter: 10 characters give XXXX-XXXX-XX,
    /// and an empty string gives an empty result.
    /// </summary>
    private static string Grouper(string s) =>
        string.Join("-", Enumerable.Range(0, (s.Length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
}
