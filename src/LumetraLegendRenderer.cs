using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Lumetra_workspace
{
    /// <summary>
    /// One legend row: a colour swatch, an optional marker number (0 = none) and its text. An
    /// emphasised row is drawn with a thicker line swatch.
    /// </summary>
    internal sealed class LumetraLegendItem
    {
        internal LumetraLegendItem(string text, Color color, int number, bool emphasized)
        {
            Text = text ?? string.Empty;
            Color = color;
            Number = number;
            Emphasized = emphasized;
        }

        internal string Text { get; private set; }
        internal Color Color { get; private set; }
        internal int Number { get; private set; }
        internal bool Emphasized { get; private set; }
    }

    /// <summary>
    /// Draws the custom chart legends in a column to the right of the plot, for the screen and
    /// for bitmap export alike.
    /// </summary>
    internal static class LumetraLegendRenderer
    {
        /// <summary>
        /// Width to keep free on the right of a chart for its legend; 0 on narrow controls, where
        /// the plot needs the whole width.
        /// </summary>
        internal static int GetReservedWidth(int controlWidth, float dpiScale)
        {
            if (controlWidth < 360f * dpiScale) return 0;
            return (int)Math.Round(Math.Max(110f * dpiScale, Math.Min(190f * dpiScale, controlWidth * 0.24f)));
        }

        /// <summary>
        /// The legend rectangle right of the plot and top-aligned with it, one row per item and
        /// no taller than the plot. Empty when there are no items or no room.
        /// </summary>
        internal static Rectangle GetBounds(Rectangle plot, int controlWidth, int itemCount, float dpiScale)
        {
            if (itemCount <= 0) return Rectangle.Empty;
            int left = plot.Right + (int)Math.Round(12f * dpiScale);
            int width = controlWidth - (int)Math.Round(8f * dpiScale) - left;
            if (width < 60f * dpiScale) return Rectangle.Empty;
            int height = (int)Math.Round((8f + itemCount * RowHeight) * dpiScale);
            return new Rectangle(left, plot.Top, width, Math.Min(plot.Height, height));
        }

        /// <summary>
        /// One item per colour result in list order, so item i matches marker number i + 1.
        /// </summary>
        internal static IReadOnlyList<LumetraLegendItem> CreateColorItems(IReadOnlyList<ColorResultData> results)
        {
            List<LumetraLegendItem> items = new List<LumetraLegendItem>();
            if (results == null) return items;
            for (int i = 0; i < results.Count; i++)
            {
                ColorResultData result = results[i];
                string text = string.IsNullOrWhiteSpace(result.DisplayLabel) ? result.RoiLabel : result.DisplayLabel;
                items.Add(new LumetraLegendItem(text, result.RoiColor, i + 1, false));
            }
            return items;
        }

        /// <summary>
        /// Draws the rows that fit inside bounds, with an optional caption above them. The font is
        /// shared and is not disposed here.
        /// </summary>
        internal static void Draw(Graphics graphics, Rectangle bounds, Font font, IReadOnlyList<LumetraLegendItem> items, string title, float dpiScale)
        {
            if (graphics == null || font == null || bounds.Width <= 0 || bounds.Height <= 0 || items == null || items.Count == 0) return;
            GraphicsState state = graphics.Save();
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.SetClip(bounds);
                using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(
                    new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1), (int)Math.Round(5f * dpiScale)))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(220, LumetraTheme.Titlebar)))
                using (Pen outline = new Pen(LumetraTheme.Border, Math.Max(1f, dpiScale)))
                {
                    graphics.FillPath(fill, path);
                    graphics.DrawPath(outline, path);
                }
                float row = RowHeight * dpiScale;
                float top = bounds.Top + 4f * dpiScale;
                using (SolidBrush text = new SolidBrush(LumetraTheme.Text))
                using (SolidBrush muted = new SolidBrush(LumetraTheme.MutedText))
                using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                    if (!string.IsNullOrEmpty(title))
                    {
                        graphics.DrawString(title, font, muted, new RectangleF(bounds.Left + 6f * dpiScale, top, bounds.Width - 12f * dpiScale, row), format);
                        top += row;
                    }
                    for (int i = 0; i < items.Count && top + row <= bounds.Bottom; i++, top += row)
                    {
                        LumetraLegendItem item = items[i];
                        float left = bounds.Left + 7f * dpiScale;
                        float middle = top + row / 2f;
                        if (item.Number > 0)
                        {
                            float marker = 4.5f * dpiScale;
                            using (SolidBrush swatch = new SolidBrush(item.Color))
                                graphics.FillEllipse(swatch, left, middle - marker, marker * 2f, marker * 2f);
                            left += marker * 2f + 5f * dpiScale;
                            string number = item.Number.ToString();
                            float numberWidth = graphics.MeasureString(number, font).Width;
                            graphics.DrawString(number, font, muted, new RectangleF(left, top, numberWidth + 2f * dpiScale, row), format);
                            left += numberWidth + 3f * dpiScale;
                        }
                        else
                        {
                            using (Pen swatch = new Pen(item.Color, (item.Emphasized ? 3.2f : 2f) * dpiScale))
                                graphics.DrawLine(swatch, left, middle, left + 16f * dpiScale, middle);
                            left += 22f * dpiScale;
                        }
                        graphics.DrawString(item.Text, font, text,
                            new RectangleF(left, top, Math.Max(0f, bounds.Right - 6f * dpiScale - left), row), format);
                    }
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        private const float RowHeight = 18f;
    }
}
