/*
 * Bundles one client's sales, payments, string-keyed decimal amounts and allocation into one
 * record.
 */
using System.Collections.Generic;
using GestionMagazine.Domaine;

namespace GestionMagazine.Metier;

/// <summary>
/// Record equality compares these lists and the dictionary by reference, not by their contents.
/// </summary>
public record ReleveClient(
    Client Client,
    List<VenteReleve> Ventes,
    List<VersementType> Versements,
    Dictionary<string, decimal> ParType,
    AllocationClient Allocation
);
