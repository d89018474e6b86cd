using GestionMagazine.Donnees;

namespace GestionMagazine.Metier;

/// <summary>Clés standard des paramètres magasin (en-têtes factures, reçus).</summary>
public static class ParametresMagasin
{
    /// <summary>
    /// These string values are the stored keys in the settings table; renaming one orphans values
    /// already saved under the old key.
    /// </summary>
    public const string Nom = "magasin_nom";
    public const string Adresse = "magasin_adresse";
    public const string Telephone = "magasin_telephone";
    public const string Rc = "magasin_rc";
    public const string Nif = "magasin_nif";

    /// <summary>Logo du magasin.</summary>
    public const string Logo = "magasin_logo";

    // ----- mandat CCP « PRELEV AVIS ÉCHÉANCES » -----

    /// <summary>Numéro de CCP du CRÉANCIER (le magasin qui émet l'avis).</summary>
    public const string CcpCreancier = "ccp_creancier";

    /// <summary>Clé de contrôle du CCP créancier.</summary>
    public const string CcpCreancierCle = "ccp_creancier_cle";

    /// <summary>Annexe du mandat — constante « ANNEXE 4 » sur le modèle actuel.</summary>
    public const string CcpAnnexe = "ccp_annexe";

    /// <summary>Phrase d'autorisation figée de l'ANNEXE 4.</summary>
    public const string CcpTexteAutorisation = "ccp_texte_autorisation";

    /// <summary>Logo d'Algérie Poste sur le mandat.</summary>
    public const string LogoPoste = "logo_poste";

    /// <summary>Clauses du contrat de vente à tempérament — français.</summary>
    public const string ClausesFr = "contrat_clauses_fr";

    /// <summary>Clauses du même contrat — arabe.</summary>
    public const string ClausesAr = "contrat_clauses_ar";

    /// <summary>
    /// Écrit la valeur par défaut de chaque paramètre de <see cref="Defauts"/>
    /// qui n'existe pas encore ; les valeurs déjà présentes sont conservées.
    /// </summary>
    public static void AssurerDefauts(ParametresService parametres)
    {
        // Only keys listed in Defauts are seeded here; the shop identity keys above get no default
        // and stay absent until written.
        foreach (KeyValuePair<string, string> d in Defauts)
        {
            // Existe rather than a null check from Lire, so a value the user deliberately cleared
            // to empty is not overwritten with the default on the next start.
            if (!parametres.Existe(d.Key)) parametres.Ecrire(d.Key, d.Value);
        }
    }

    /// <summary>Valeurs par défaut du mandat CCP et des clauses du contrat de vente à tempérament.</summary>
    public static readonly IReadOnlyDictionary<string, string> Defauts =
        new Dictionary<string, string>
        {
            [CcpAnnexe] = "ANNEXE 4",
            [CcpTexteAutorisation] =
                "Je soussigné(e), autorise ALGERIE POSTE à débiter mon compte des ordres "
                + "de prélèvement établis à mon nom par {RAISON} majorés par les taxes y "
                + "afférentes. Je déclare en outre que les réclamations éventuelles "
                + "concernant les ordres de prélèvement présentés seront adressées par mes "
                + "soins {RAISON}.\n"
                + "Je m'engage à maintenir sur mon compte ou à y constituer **10 jours** "
                + "avant la date d'échéance une provision suffisante permettant la "
                + "réalisation de ces opérations.",
            [ClausesFr] =
                "L'acheteur s'engage à régler chaque tranche à la date d'échéance prévue, par prélèvement sur son compte CCP.\n"
                + "L'acheteur s'engage à maintenir une provision suffisante sur son compte CCP au moins 10 jours avant chaque échéance.\n"
                + "Tout retard de paiement fera l'objet d'une relance ; en cas de non-paiement persistant, le vendeur se réserve le droit d'engager toute procédure de recouvrement.\n"
                + "Le produit reste la propriété du vendeur jusqu'au paiement intégral du prix.\n"
                + "Le prix par facilité est fixé à la signature du présent contrat et ne peut être modifié.\n"
                + "L'acheteur peut solder le reste dû par anticipation à tout moment.",
            [ClausesAr] =
                "يلتزم المشتري بتسديد كل قسط في تاريخ استحقاقه عن طريق الاقتطاع من حسابه البريدي الجاري CCP.\n"
                + "يلتزم المشتري بالحفاظ على رصيد كافٍ في حسابه البريدي قبل 10 أيام على الأقل من كل استحقاق.\n"
                + "كل تأخر في الدفع يكون محل تذكير؛ وفي حالة استمرار عدم الدفع، يحتفظ البائع بحقه في اتخاذ كل إجراءات التحصيل.\n"
                + "يبقى المنتوج ملكًا للبائع إلى غاية التسديد الكامل للثمن.\n"
                + "يُحدَّد سعر البيع بالتقسيط عند توقيع هذا العقد ولا يمكن تعديله.\n"
                + "يمكن للمشتري تسديد المبلغ المتبقي مسبقًا في أي وقت.",
        };
}
