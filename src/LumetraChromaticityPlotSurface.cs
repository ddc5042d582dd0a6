/*
 * Draws a chromaticity diagram with a labelled grid from 0 to 0.8 in x and 0 to 0.9 in y, the
 * spectral locus filled with a color plane and outlined, and one numbered marker per result next
 * to a legend. OnPaint first works out the plot rectangle, then sends locus points and result
 * coordinates through MapChromaticity, so the grid, plane and markers share one coordinate system.
 * EnsureColorPlane caches the color plane bitmap for the current plot size, and Dispose releases
 * it. SetResults replaces the data and asks for a repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraChromaticityPlotSurface : Control
    {
        /// <summary>
        /// Hides Control.DeviceDpi with the value from LumetraDpiMetrics; every pen width and DPI
        /// ratio below uses this value.
        /// </summary>
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// Computed once and shared by all instances; OnPaint maps it into a separate array and
        /// only reads it.
        /// </summary>
        private static readonly PointF[] SpectralLocus = ColorimetryCalculator.GetCie1931SpectralLocus();
        /// <summary>
        /// Cached plane bitmap, owned by this control; it is rebuilt only when the plot size
        /// differs from colorPlaneSize.
        /// </summary>
        private Bitmap colorPlane;
        private Size colorPlaneSize;
        /// <summary>
        /// Never null, because SetResults replaces null with an empty array; OnPaint can therefore
        /// read Count without a check.
        /// </summary>
        private IReadOnlyList<ColorResultData> results = new ColorResultData[0];

        internal LumetraChromaticityPlotSurface()
        {
            BackColor = LumetraTheme.Panel;
            DoubleBuffered = true;
            Font = LumetraTypography.ChartTick;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        internal void SetResults(IReadOnlyList<ColorResultData> value)
        {
            results = value ?? new ColorResultData[0];
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && colorPlane != null) colorPlane.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Below 140 by 120 scaled pixels the fixed margins would leave too little room, so
            // only the background is painted.
            if (Width < Metric(140) || Height < Metric(120)) return;
            float dpi = DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi;
            int legendWidth = LumetraLegendRenderer.GetReservedWidth(Width, dpi);
            // Margins are 48 on the left, 22 on top, 24 plus the legend on the right and 36 at the
            // bottom; at a DPI where Metric returns its input, a width of 500 and a legend of 120
            // give a plot width of max(80, 500 - 72 - 120) = 308.
            Rectangle plot = new Rectangle(Metric(48), Metric(22), Math.Max(Metric(80), Width - Metric(72) - legendWidth), Math.Max(Metric(70), Height - Metric(58)));
            using (Pen grid = new Pen(Color.FromArgb(75, LumetraTheme.Border), DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi))
            using (Pen border = new Pen(LumetraTheme.AccentLight, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi))
            using (SolidBrush muted = new SolidBrush(LumetraTheme.MutedText))
            using (Font tick = LumetraTypography.CreateChartTick())
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Eight columns and nine rows of 0.1 each match the 0.8 and 0.9 ranges used by
                // MapChromaticity and EnsureColorPlane; only interior lines are drawn, and
                // DrawRectangle supplies the edges.
                for (int i = 1; i < 8; i++)
                {
                    int x = plot.Left + plot.Width * i / 8;
                    e.Graphics.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                }
                for (int i = 1; i < 9; i++)
                {
                    int y = plot.Bottom - plot.Height * i / 9;
                    e.Graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
                }
                e.Graphics.DrawRectangle(border, plot);
                for (int i = 0; i <= 8; i++)
                {
                    float x = plot.Left + plot.Width * i / 8f;
                    e.Graphics.DrawString((i * 0.1).ToString("0.0"), tick, muted, new RectangleF(x - Metric(20), plot.Bottom + Metric(3), Metric(40), Metric(15)), center);
                }
                for (int i = 0; i <= 9; i++)
                {
                    float y = plot.Bottom - plot.Height * i / 9f;
                    e.Graphics.DrawString((i * 0.1).ToString("0.0"), tick, muted, new RectangleF(plot.Left - Metric(39), y - Metric(7), Metric(34), Metric(15)), center);
                }
                e.Graphics.DrawString("x", Font, muted, plot.Right - Metric(7), plot.Bottom + Metric(23));
                e.Graphics.DrawString("y", Font, muted, plot.Left - Metric(18), plot.Top - Metric(18));
            }
            PointF[] locus = new PointF[SpectralLocus.Length];
            // Maps into a separate array so the shared static locus is never changed.
            for (int i = 0; i < SpectralLocus.Length; i++) locus[i] = MapChromaticity(plot, SpectralLocus[i].X, SpectralLocus[i].Y);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddLines(locus);
                // Closes the outline from the last locus point back to the first, giving a closed
                // region that can serve as a clip.
                path.CloseFigure();
                EnsureColorPlane(plot.Size);
                // Saving and restoring the state limits the clip to the plane image, so the
                // outline, markers and legend are not cut off.
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(path);
                // The bitmap has the plot's size, so it is drawn 1:1, and only the part inside the
                // locus shows.
                e.Graphics.DrawImage(colorPlane, plot);
                e.Graphics.Restore(state);
                using (Pen border = new Pen(Color.FromArgb(205, LumetraTheme.Text), 1.2f * DeviceDpi / LumetraDpiMetrics.LogicalDpi)) e.Graphics.DrawPath(border, path);
            }
            for (int i = 0; i < results.Count; i++)
            {
                ColorResultData result = results[i];
                // Results with NaN coordinates get no marker, but the labels use i + 1, so the
                // remaining numbers still match their position in the list.
                if (double.IsNaN(result.ChromaticityX) || double.IsNaN(result.ChromaticityY)) continue;
                PointF point = MapChromaticity(plot, result.ChromaticityX, result.ChromaticityY);
                using (SolidBrush brush = new SolidBrush(result.RoiColor))
                using (Pen outline = new Pen(Color.White, 1.2f * DeviceDpi / LumetraDpiMetrics.LogicalDpi))
                {
                    float marker = LumetraDpiMetrics.Scale(this, 5);
                    float outlineSize = LumetraDpiMetrics.Scale(this, 1);
                    e.Graphics.FillEllipse(brush, point.X - marker, point.Y - marker, marker * 2, marker * 2);
                    // The white ring sits one scaled pixel outside the filled dot so that it stays
                    // visible on any plane color.
                    e.Graphics.DrawEllipse(outline, point.X - marker - outlineSize, point.Y - marker - outlineSize, marker * 2 + outlineSize * 2, marker * 2 + outlineSize * 2);
                }
                TextRenderer.DrawText(e.Graphics, (i + 1).ToString(), Font, new Point((int)point.X + Metric(7), (int)point.Y - Metric(7)), LumetraTheme.Text);
            }
            DrawChromaticityLegend(e.Graphics, LumetraLegendRenderer.GetBounds(plot, Width, results.Count, dpi));
        }

        private int Metric(int logicalPixels)
        {
            return LumetraDpiMetrics.Scale(this, logicalPixels);
        }

        /// <summary>
        /// Pixel columns 0..W-1 map linearly to x 0..0.8, and rows are flipped so that row 0 is y =
        /// 0.9 and the last row is y = 0; with a width of 309, column 154 gives x = 0.8 * 154 / 308
        /// = 0.4.
        /// </summary>
        private void EnsureColorPlane(Size size)
        {
            if (colorPlane != null && colorPlaneSize == size) return;
            if (colorPlane != null) colorPlane.Dispose();
            // Math.Max keeps the bitmap at least 1 by 1 when the plot collapses, because Bitmap
            // rejects zero dimensions.
            colorPlane = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            colorPlaneSize = size;
            for (int row = 0; row < colorPlane.Height; row++)
            {
                for (int column = 0; column < colorPlane.Width; column++)
                {
                    double x = 0.8 * column / Math.Max(1, colorPlane.Width - 1);
                    double y = 0.9 * (colorPlane.Height - 1 - row) / Math.Max(1, colorPlane.Height - 1);
                    colorPlane.SetPixel(column, row, XyToSrgb(x, y));
                }
            }
        }

        /// <summary>
        /// Builds XYZ with Y = 1 from x and y, applies the standard XYZ-to-linear-sRGB matrix,
        /// clamps negatives to 0, scales down so the largest channel is 1, then applies the sRGB
        /// transfer curve; for x = y = 1/3, XYZ is (1, 1, 1), linear RGB is about (1.205, 0.948,
        /// 0.909), scaling gives (1, 0.787, 0.754), and the bytes come out near (255, 229, 225).
        /// </summary>
        private static Color XyToSrgb(double x, double y)
        {
            // A y near zero would divide by zero in X and Z, so such pixels take the panel
            // background color instead.
            if (y < 0.0001) return LumetraTheme.Panel;
            double xx = x / y;
            double yy = 1.0;
            // Z is clamped at 0 where x + y exceeds 1.
            double zz = Math.Max(0, (1.0 - x - y) / y);
            double r = 3.2406 * xx - 1.5372 * yy - 0.4986 * zz;
            double g = -0.9689 * xx + 1.8758 * yy + 0.0415 * zz;
            double b = 0.0557 * xx - 0.2040 * yy + 1.0570 * zz;
            r = Math.Max(0, r);
            g = Math.Max(0, g);
            b = Math.Max(0, b);
            double max = Math.Max(r, Math.Max(g, b));
            // Only scales down; colors whose largest channel is already at most 1 keep their
            // level.
            if (max > 1) { r /= max; g /= max; b /= max; }
            Func<double, double> gamma = v => v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
            Func<double, int> toByte = v => (int)Math.Round(255.0 * Math.Max(0, Math.Min(1, gamma(v))));
            return Color.FromArgb(toByte(r), toByte(g), toByte(b));
        }

        private void DrawChromaticityLegend(Graphics graphics, Rectangle bounds)
        {
            LumetraLegendRenderer.Draw(graphics, bounds, Font, LumetraLegendRenderer.CreateColorItems(results), null, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi);
        }

        /// <summary>
        /// Clamps to the plotted range, so out-of-range coordinates are pinned to the plot edge;
        /// for example, (0.4, 0.45) lands in the centre of the plot.
        /// </summary>
        private static PointF MapChromaticity(Rectangle plot, double x, double y)
        {
            double cx = Math.Max(0, Math.Min(0.8, x));
            double cy = Math.Max(0, Math.Min(0.9, y));
            return new PointF(plot.Left + (float)(cx / 0.8 * plot.Width), plot.Bottom - (float)(cy / 0.9 * plot.Height));
        }
    }
}
