/*
 * Holds the options for displaying an image view: stretch mode and percentile limits, brightness,
 * contrast, gamma, colour map, inversion and grid overlay, each with its starting value.
 */
using System.Drawing.Drawing2D;
using Lumetra_workspace.Workflows;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Lumetra_workspace
{
    public sealed class DisplaySettings
    {
        public DisplayStretchMode StretchMode { get; set; } = DisplayStretchMode.Percentile;
        public double LowPercentile { get; set; } = 2.0;
        public double HighPercentile { get; set; } = 98.0;
        /// <summary>
        /// Brightness and Contrast start at 0, the int default, while Gamma starts at 1.0.
        /// </summary>
        public int Brightness { get; set; }
        public int Contrast { get; set; }
        public double Gamma { get; set; } = 1.0;
        public DisplayColorMapKind ColorMap { get; set; } = DisplayColorMapKind.Grayscale;
        public bool InvertColorMap { get; set; }
        public bool GridOverlay { get; set; }
    }
}
