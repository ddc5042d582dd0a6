/*
 * Builds 256-entry RGB lookup tables for display colour maps, each a 768-byte array of consecutive
 * red, green and blue bytes. Get looks in one of two caches chosen by the inverted flag, and on a
 * miss calls Build. Build samples the piecewise-linear gradient from GetStops at 256 evenly spaced
 * positions and blends neighbouring stops through Interpolate. Both caches share one lock, so each
 * kind and flag pair is built once and later calls return that same array.
 */
using System;
using System.Collections.Generic;

namespace Lumetra_workspace
{
    internal static class DisplayColorMapPalette
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<DisplayColorMapKind, byte[]> Palettes = new Dictionary<DisplayColorMapKind, byte[]>();
        private static readonly Dictionary<DisplayColorMapKind, byte[]> InvertedPalettes = new Dictionary<DisplayColorMapKind, byte[]>();

        /// <summary>
        /// A point on the 0 to 1 gradient and its colour; Build's segment search needs stops listed
        /// in ascending Position order.
        /// </summary>
        private struct ColorStop
        {
            internal double Position;
            internal byte Red;
            internal byte Green;
            internal byte Blue;

            internal ColorStop(double position, byte red, byte green, byte blue)
            {
                Position = position;
                Red = red;
                Green = green;
                Blue = blue;
            }
        }

        /// <summary>
        /// Every caller gets the same cached array, so writing into it changes the palette for all
        /// later callers of that kind and flag.
        /// </summary>
        internal static byte[] Get(DisplayColorMapKind kind, bool inverted)
        {
            Dictionary<DisplayColorMapKind, byte[]> map = inverted ? InvertedPalettes : Palettes;

            lock (SyncRoot)
            {
                byte[] palette;
                if (!map.TryGetValue(kind, out palette))
                {
                    palette = Build(kind, inverted);
                    map[kind] = palette;
                }

                return palette;
            }
        }

        private static byte[] Build(DisplayColorMapKind kind, bool inverted)
        {
            byte[] palette = new byte[768];
            ColorStop[] stops = GetStops(kind);

            for (int index = 0; index < 256; index++)
            {
                // When inverted, index 0 samples position 1.0 and index 255 samples 0.0, so the
                // gradient runs backwards.
                double position = inverted ? 1.0 - index / 255.0 : index / 255.0;
                int stopIndex = 0;
                // The search stops at the second-to-last stop so a following stop exists; for
                // Viridis index 128, position is about 0.502, which passes 0.25 and 0.50 but not
                // 0.75, leaving stopIndex 2.
                while (stopIndex < stops.Length - 2 && position > stops[stopIndex + 1].Position)
                    stopIndex++;

                ColorStop first = stops[stopIndex];
                ColorStop second = stops[Math.Min(stopIndex + 1, stops.Length - 1)];
                // The floor avoids dividing by zero when two stops share a position.
                double span = Math.Max(0.000001, second.Position - first.Position);
                // Continuing the example, ratio is about 0.0078 between the 0.50 and 0.75 stops,
                // so red is 33 + 61 × 0.0078 ≈ 33.48, which rounds to 33.
                double ratio = Math.Max(0.0, Math.Min(1.0, (position - first.Position) / span));
                int offset = index * 3;
                palette[offset] = Interpolate(first.Red, second.Red, ratio);
                palette[offset + 1] = Interpolate(first.Green, second.Green, ratio);
                palette[offset + 2] = Interpolate(first.Blue, second.Blue, ratio);
            }

            return palette;
        }

        private static ColorStop[] GetStops(DisplayColorMapKind kind)
        {
            switch (kind)
            {
                case DisplayColorMapKind.Viridis:
                    return new[]
                    {
                        new ColorStop(0.00, 68, 1, 84),
                        new ColorStop(0.25, 59, 82, 139),
                        new ColorStop(0.50, 33, 145, 140),
                        new ColorStop(0.75, 94, 201, 98),
                        new ColorStop(1.00, 253, 231, 37)
                    };
                case DisplayColorMapKind.Turbo:
                    return new[]
                    {
                        new ColorStop(0.00, 48, 18, 59),
                        new ColorStop(0.25, 70, 117, 237),
                        new ColorStop(0.50, 25, 230, 160),
                        new ColorStop(0.75, 254, 232, 56),
                        new ColorStop(1.00, 122, 4, 3)
                    };
                case DisplayColorMapKind.Grayscale:
                    return new[]
                    {
                        new ColorStop(0.00, 0, 0, 0),
                        new ColorStop(1.00, 255, 255, 255)
                    };
                // Any kind other than the three named ones gets this five-stop gradient.
                default:
                    return new[]
                    {
                        new ColorStop(0.00, 0, 0, 128),
                        new ColorStop(0.25, 0, 220, 255),
                        new ColorStop(0.50, 0, 220, 0),
                        new ColorStop(0.75, 255, 235, 0),
                        new ColorStop(1.00, 220, 0, 0)
                    };
            }
        }

        /// <summary>
        /// With ratio between 0 and 1 the result lies between the two inputs, so the byte cast
        /// cannot overflow.
        /// </summary>
        private static byte Interpolate(byte first, byte second, double ratio)
        {
            return (byte)Math.Round(first + (second - first) * ratio);
        }
    }
}
