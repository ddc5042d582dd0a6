/*
 * Supplies the application's fonts in two forms: shared static instances created once when the
 * class is first used, and factory methods that build a new Font on every call. The four factory
 * methods repeat the family, size and style of ChartTick, ChartLabel, PanelHeading and FieldLabel,
 * so each setting exists twice and both copies must be changed together.
 */
using System.Drawing;

namespace Lumetra_workspace
{
    // Centralizes the typography rules:
    // Segoe UI for UI text, Consolas only for formulas, stable readable sizes.
    internal static class LumetraTypography
    {
        /// <summary>
        /// These instances are shared by every caller for the life of the process, so disposing one
        /// would leave it unusable wherever else it is assigned.
        /// </summary>
        internal static readonly Font WorkspaceTab = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        internal static readonly Font SectionTitle = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        internal static readonly Font PanelHeading = new Font("Segoe UI", 9F, FontStyle.Bold);
        internal static readonly Font FieldLabel = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        internal static readonly Font Body = new Font("Segoe UI", 9F, FontStyle.Regular);
        internal static readonly Font BodySmall = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        internal static readonly Font TableBody = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        internal static readonly Font TableHeader = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        internal static readonly Font ChartTick = new Font("Segoe UI", 8F, FontStyle.Regular);
        internal static readonly Font ChartLabel = new Font("Segoe UI", 8.5F, FontStyle.Regular);
        internal static readonly Font ActionButton = new Font("Segoe UI", 9F, FontStyle.Bold);
        internal static readonly Font PrimaryAction = new Font("Segoe UI", 10F, FontStyle.Bold);
        internal static readonly Font FeatureTitle = new Font("Segoe UI", 12F, FontStyle.Bold);
        internal static readonly Font BrandTitle = new Font("Segoe UI", 15F, FontStyle.Bold);
        internal static readonly Font Formula = new Font("Consolas", 10F, FontStyle.Regular);
        internal static readonly Font EmptyMessage = new Font("Segoe UI", 9F, FontStyle.Regular);

        /// <summary>
        /// Only the factory methods below use this constant. The shared fields spell the family
        /// name out, so changing the constant alone leaves those fields on Segoe UI.
        /// </summary>
        private const string UiFamily = "Segoe UI";

        /// <summary>
        /// Each call allocates a new Font that the caller owns and should dispose, unlike the
        /// shared ChartTick field.
        /// </summary>
        internal static Font CreateChartTick()
        {
            return new Font(UiFamily, 8F, FontStyle.Regular);
        }

        internal static Font CreateChartLabel()
        {
            return new Font(UiFamily, 8.5F, FontStyle.Regular);
        }

        internal static Font CreatePanelHeading()
        {
            return new Font(UiFamily, 9F, FontStyle.Bold);
        }

        internal static Font CreateFieldLabel()
        {
            return new Font(UiFamily, 8.5F, FontStyle.Bold);
        }
    }
}
