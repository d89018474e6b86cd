/*
 * Entity Framework Core stores decimal amounts as whole hundredths in a long column and reads them
 * back by dividing by 100.
 */
using System;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GestionMagazine.Donnees;

public class ConvertisseurCentimes
        : ValueConverter<decimal, long>
{
    /// <summary>
    /// Math.Round defaults to round-half-to-even, so 1.005 becomes 100.5 and then 100, which drops
    /// any third decimal.
    /// </summary>
    public ConvertisseurCentimes()
            : base(
                v => (long)Math.Round(v * 100),   // decimal → centimes
                v => v / 100.0m)                  // centimes → decimal
            { }
}
