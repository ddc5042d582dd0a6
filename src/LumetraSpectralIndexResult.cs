/*
 * Holds the output of one index or band calculation: the rendered bitmap, a band description, the
 * valid-pixel count and the raw per-pixel float grid in row-major order. Two flags and the formula
 * text tell which workflow produced it.
 */
using System;
using System.Drawing;

namespace Lumetra_workspace
{
    internal sealed class LumetraSpectralIndexResult
    {
        internal LumetraSpectralIndexResult(string indexName, Bitmap image, string bands, int validPixels,
            float[] values, int width, int height, bool isBandOperation = false, bool isCustomFormula = false,
            string formula = null)
        {
            IndexName = indexName;
            Image = image;
            Bands = bands;
            ValidPixels = validPixels;
            // The raw grid is the only required argument. A null formula is stored as an empty
            // string instead.
            Values = values ?? throw new ArgumentNullException(nameof(values));
            Width = width;
            Height = height;
            IsBandOperation = isBandOperation;
            IsCustomFormula = isCustomFormula;
            Formula = formula ?? string.Empty;
        }
        internal string IndexName { get; private set; }
        internal Bitmap Image { get; private set; }
        internal string Bands { get; private set; }
        internal int ValidPixels { get; private set; }
        internal float[] Values { get; private set; }
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal bool IsBandOperation { get; private set; }
        internal bool IsCustomFormula { get; private set; }
        internal string Formula { get; private set; }
    }
}
