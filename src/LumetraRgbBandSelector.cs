/*
 * Chooses the three band indices used for an RGB preview of a cube. Header default bands are used
 * when they are in range and all different. Otherwise, when the valid wavelengths reach the red
 * region, the bands nearest to 650, 550 and 450 nm are used. Failing both, fixed fractions of the
 * band range are used. Wavelengths count as micrometres only when the unit text says so, and as
 * nanometres in every other case.
 */
using System;

namespace Lumetra_workspace
{
    internal static class LumetraRgbBandSelector
    {
        /// <summary>
        /// Fractions of the last band index, used only when wavelengths cannot place the bands.
        /// </summary>
        internal const double RedRatio = 0.83;
        internal const double GreenRatio = 0.50;
        internal const double BlueRatio = 0.17;

        internal static int[] GetPreferredBands(EnviHeader header)
        {
            // Header bands are returned only when all three are in range and all different; a
            // header that repeats a band falls through to automatic selection.
            if (HasUsableHeaderBands(header)) return new int[] { header.DefaultBands[0], header.DefaultBands[1], header.DefaultBands[2] };
            return GetAutoBands(header);
        }

        internal static bool HasHeaderBands(EnviHeader header)
        {
            if (header == null || !header.HasHeaderDefaultBands || header.DefaultBands == null || header.DefaultBands.Count < 3) return false;
            int red = header.DefaultBands[0], green = header.DefaultBands[1], blue = header.DefaultBands[2];
            // Range check only; HasUsableHeaderBands adds the distinctness check.
            return red >= 0 && green >= 0 && blue >= 0 && red < header.Bands && green < header.Bands && blue < header.Bands;
        }

        internal static bool HasUsableHeaderBands(EnviHeader header)
        {
            if (!HasHeaderBands(header)) return false;
            int red = header.DefaultBands[0], green = header.DefaultBands[1], blue = header.DefaultBands[2];
            return red != green && red != blue && green != blue;
        }

        internal static int[] GetAutoBands(EnviHeader header)
        {
            // With no header or no bands, all three channels point at band 0.
            if (header == null || header.Bands <= 0) return new int[] { 0, 0, 0 };
            // A wavelength list whose length differs from the band count is ignored completely.
            bool hasWavelength = header.Wavelength != null && header.Wavelength.Count == header.Bands;
            double minimumNm = double.MaxValue;
            double maximumNm = double.MinValue;
            double multiplier = GetWavelengthMultiplier(header);
            if (hasWavelength)
            {
                for (int index = 0; index < header.Bands; index++)
                {
                    double nm = header.Wavelength[index] * multiplier;
                    // Non-finite and non-positive values are skipped so that they cannot set the
                    // range.
                    if (double.IsNaN(nm) || double.IsInfinity(nm) || nm <= 0) continue;
                    minimumNm = Math.Min(minimumNm, nm);
                    maximumNm = Math.Max(maximumNm, nm);
                }
                // When every wavelength was skipped, the minimum is untouched and the wavelength
                // path is given up.
                hasWavelength = minimumNm != double.MaxValue;
            }
            // Requires that the data reach at least 600 nm and begin no later than 700 nm. For
            // 400–1000 nm data the targets stay 650/550/450. For 900–1700 nm data this fails and
            // the ratio fallback is used. Targets outside the range are clamped to its edges.
            if (hasWavelength && maximumNm >= 600 && minimumNm <= 700)
            {
                return new int[]
                {
                    FindNearestBand(header, Clamp(650, minimumNm, maximumNm)),
                    FindNearestBand(header, Clamp(550, minimumNm, maximumNm)),
                    FindNearestBand(header, Clamp(450, minimumNm, maximumNm))
                };
            }
            int lastBand = header.Bands - 1;
            // For 224 bands, lastBand is 223: red is Math.Round(185.09)=185, green is
            // Math.Round(111.5)=112 (ties go to the even number), and blue is
            // Math.Round(37.91)=38.
            return new int[] { RatioToBand(lastBand, RedRatio), RatioToBand(lastBand, GreenRatio), RatioToBand(lastBand, BlueRatio) };
        }

        private static int RatioToBand(int lastBand, double ratio)
        {
            return Math.Max(0, Math.Min(lastBand, (int)Math.Round(lastBand * ratio)));
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Returns 1000 only when the unit contains "micrometer" or equals "um", ignoring case. Any
        /// other unit text, including an empty one, returns 1.
        /// </summary>
        private static double GetWavelengthMultiplier(EnviHeader header)
        {
            if (string.IsNullOrWhiteSpace(header.WavelengthUnit) ||
                (header.WavelengthUnit.IndexOf("micrometer", StringComparison.OrdinalIgnoreCase) < 0 &&
                 !header.WavelengthUnit.Equals("um", StringComparison.OrdinalIgnoreCase))) return 1.0;
            return 1000.0;
        }

        /// <summary>
        /// Skips the same invalid wavelengths as GetAutoBands. Because the comparison is strict,
        /// the first band wins a tie. The result is 0 when no wavelength is valid.
        /// </summary>
        private static int FindNearestBand(EnviHeader header, double targetNm)
        {
            double multiplier = GetWavelengthMultiplier(header);
            int closest = 0;
            double smallest = double.MaxValue;
            for (int index = 0; index < header.Bands; index++)
            {
                double wavelength = header.Wavelength[index];
                if (double.IsNaN(wavelength) || double.IsInfinity(wavelength) || wavelength <= 0) continue;
                double distance = Math.Abs(wavelength * multiplier - targetNm);
                if (distance < smallest)
                {
                    smallest = distance;
                    closest = index;
                }
            }
            return closest;
        }
    }
}
