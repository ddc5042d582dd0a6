/*
 * Holds the app's fixed dark color palette and a ToolStrip renderer that applies it.
 * DarkToolStripRenderer passes a DarkColorTable to the base professional renderer for toolbar,
 * menu, button and separator colors. It paints checked buttons itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal static class LumetraTheme
    {
        /// <summary>
        /// Created once when the class is first used and shared by every caller; FromArgb with
        /// three components gives fully opaque colors.
        /// </summary>
        internal static readonly Color AppBackground = Color.FromArgb(3, 24, 39);
        internal static readonly Color Canvas = Color.FromArgb(2, 10, 17);
        internal static readonly Color Panel = Color.FromArgb(5, 32, 51);
        internal static readonly Color Titlebar = Color.FromArgb(11, 49, 73);
        internal static readonly Color Toolbar = Color.FromArgb(4, 34, 54);
        internal static readonly Color ActionButtonFill = Color.FromArgb(14, 56, 83);
        internal static readonly Color Border = Color.FromArgb(18, 112, 150);
        internal static readonly Color Grid = Color.FromArgb(40, 79, 101);
        internal static readonly Color Text = Color.FromArgb(238, 248, 255);
        internal static readonly Color MutedText = Color.FromArgb(174, 202, 220);
        internal static readonly Color Accent = Color.FromArgb(0, 169, 224);
        internal static readonly Color AccentLight = Color.FromArgb(43, 214, 255);
        internal static readonly Color Hover = Color.FromArgb(12, 67, 96);
        internal static readonly Color Pressed = Color.FromArgb(6, 119, 160);
    }

    internal sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
    {
        internal DarkToolStripRenderer()
            : base(new DarkColorTable())
        {
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            // A checked ToolStripButton gets a solid AccentLight fill and a lighter one-pixel
            // border, and base rendering is skipped; every other item falls through to the base
            // renderer.
            ToolStripButton button = e.Item as ToolStripButton;
            if (button != null && button.Checked)
            {
                Rectangle bounds = new Rectangle(Point.Empty, e.Item.Size);
                using (SolidBrush brush = new SolidBrush(LumetraTheme.AccentLight))
                {
                    e.Graphics.FillRectangle(brush, bounds);
                }
                using (Pen pen = new Pen(Color.FromArgb(150, 224, 244)))
                {
                    // Width and Height are reduced by 1 because DrawRectangle covers one extra
                    // pixel on the right and bottom, which would fall outside the item.
                    e.Graphics.DrawRectangle(pen, 0, 0, bounds.Width - 1, bounds.Height - 1);
                }
                // Set inside the paint call, so this changes the button's own ForeColor property,
                // not just the current paint.
                button.ForeColor = Color.White;
                return;
            }
            base.OnRenderButtonBackground(e);
        }

        private sealed class DarkColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// Begin, middle and end share the Toolbar color, so the toolbar background is flat
            /// rather than a gradient.
            /// </summary>
            public override Color ToolStripGradientBegin { get { return LumetraTheme.Toolbar; } }
            public override Color ToolStripGradientMiddle { get { return LumetraTheme.Toolbar; } }
            public override Color ToolStripGradientEnd { get { return LumetraTheme.Toolbar; } }
            public override Color MenuItemSelected { get { return LumetraTheme.Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return LumetraTheme.Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return LumetraTheme.Hover; } }
            public override Color ButtonSelectedHighlight { get { return LumetraTheme.Hover; } }
            public override Color ButtonSelectedHighlightBorder { get { return LumetraTheme.AccentLight; } }
            public override Color ButtonPressedHighlight { get { return LumetraTheme.Pressed; } }
            public override Color ButtonPressedHighlightBorder { get { return LumetraTheme.Accent; } }
            public override Color SeparatorDark { get { return LumetraTheme.Border; } }
            public override Color SeparatorLight { get { return LumetraTheme.Toolbar; } }
        }
    }
}
