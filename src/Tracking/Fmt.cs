using System;
using System.Globalization;

namespace DpsMeter.Tracking;

/// <summary>
/// Number formatting for the damage meter. Damage reaches trillions in long runs,
/// so large values are compacted with a k/M/B/T suffix. Precision drops as
/// magnitude grows — showing ".987654321B" would be worse than useless, so three
/// significant digits is the cap for compacted numbers.
/// </summary>
public static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Suffixes = ["", "k", "M", "B", "T", "Q"];

    /// <summary>Compact form without the suffix tier.</summary>
    public static string Compact(double v) => Compact(v, out _);

    /// <summary>
    /// Compact form for table cells: "1,234", "56.7k", "8.90M", "1.23T".
    /// Under 1,000 the raw number is shown with separators. <paramref name="tier"/>
    /// reports the suffix used (0 = none, 1 = k, …) so a column can show one.
    /// </summary>
    public static string Compact(double v, out int tier)
    {
        tier = 0;
        if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
        // The tier comes from the magnitude, so -56700 reports tier 1 like 56700.
        if (v < 0) return "-" + Compact(-v, out tier);       // preserve tier across the minus
        // Rounds to a whole number: 999.6 prints "1,000" with tier 0.
        if (v < 1000) return v.ToString("#,0", Inv);

        double m = v;
        // The loop stops at the last suffix, so anything still at 1000 or above falls to
        // scientific notation.
        while (m >= 1000 && tier < Suffixes.Length - 1) { m /= 1000; tier++; }
        // Past the last suffix: scientific notation.
        if (m >= 1000) { tier = Suffixes.Length; return v.ToString("0.###e+0", Inv); }
        // Three significant digits: 56.7 keeps 1 decimal, 8.9 keeps 2, 123 keeps none.
        int dec = DecimalsFor(m);
        double rounded = Math.Round(m, dec, MidpointRounding.AwayFromZero);
        // Rounding crossed a boundary: 999.995k -> 1000k reads better as 1.00M
        if (rounded >= 1000 && tier < Suffixes.Length - 1) { tier++; m = rounded / 1000; dec = 2; }
        else { m = rounded; int d2 = DecimalsFor(m); if (d2 != dec) { dec = d2; m = Math.Round(m, dec, MidpointRounding.AwayFromZero); } }
        return m.ToString("0." + new string('0', dec), Inv) + Suffixes[tier];
    }

    /// <summary>
    /// 100 and up gets 0 decimals, 10 and up gets 1, below that 2.
    /// </summary>
    private static int DecimalsFor(double mantissa) => mantissa >= 100 ? 0 : mantissa >= 10 ? 1 : 2;

    /// <summary>Plain number with grouping, for hit counts.</summary>
    public static string Num(double v, int decimals = 0)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
        return v.ToString("N" + decimals.ToString(Inv), Inv);
    }

    /// <summary>Percentage with the given decimals: "43.2%".</summary>
    public static string Percent(double v, int decimals = 1)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
        return Num(v, decimals) + "%";
    }
}
