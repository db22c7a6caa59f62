using System;
using System.Globalization;

namespace DpsMeter.Tracking
{
    public static class Fmt
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Suffixes = ["", "k", "M", "B", "T", "Q"];

        public static string Compact(double v) => Compact(v, out _);

        /// <summary>
        /// Also reports the magnitude tier: the index of the suffix used, or <c>Suffixes.Length</c>
        /// when the value falls back to scientific notation.
        /// </summary>
        public static string Compact(double v, out int tier)
        {
            tier = 0;
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            // Negative values recurse on the magnitude and report that tier.
            if (v < 0) return "-" + Compact(-v, out tier);
            // Below 1000 the value is rounded to a whole number with separators: 999.6 shows as
            // "1,000".
            if (v < 1000) return v.ToString("#,0", Inv);

            // Tier first; values past the last suffix fall back to scientific notation.
            var m = v;
            while (m >= 1000 && tier < Suffixes.Length - 1) { m /= 1000; tier++; }
            // Past the "Q" suffix: 1e18 shows as "1e+18" and the tier is Suffixes.Length.
            if (m >= 1000) { tier = Suffixes.Length; return v.ToString("0.###e+0", Inv); }

            var decimals = DecimalsFor(m);
            var rounded = Math.Round(m, decimals, MidpointRounding.AwayFromZero);

            // Rounding up a tier must not carry into a meaningless 1000: 999.5k is 1M, not 1000k,
            // and 999,999,999 is 1B, not 1000M. The new tier takes two decimals.
            if (rounded >= 1000 && tier < Suffixes.Length - 1)
            {
                tier++;
                m = rounded / 1000;
                decimals = 2;
            }
            else
            {
                m = rounded;
                // Rounding can cross a precision boundary: 9.996 rounds to 10.00 and is re-rounded
                // to one decimal, giving "10.0k".
                var after = DecimalsFor(m);
                if (after != decimals)
                {
                    decimals = after;
                    m = Math.Round(m, decimals, MidpointRounding.AwayFromZero);
                }
            }

            return m.ToString("0." + new string('0', decimals), Inv) + Suffixes[tier];
        }

        /// <summary>Three significant figures is all a damage readout can justify.</summary>
        static int DecimalsFor(double mantissa) => mantissa >= 100 ? 0 : mantissa >= 10 ? 1 : 2;

        public static string Num(double v, int decimals = 0)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            // Grouped with separators; decimals must be non-negative for a valid format string.
            return v.ToString("N" + decimals.ToString(Inv), Inv);
        }

        public static string Percent(double v, int decimals = 1)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            return Num(v, decimals) + "%";
        }
    }

}
