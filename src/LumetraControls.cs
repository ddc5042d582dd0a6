using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Rounded outlines shared by the cards, the tab workspace, the rounded hosts and the flat
    /// buttons.
    /// </summary>
    internal static class LumetraRoundedShapes
    {
        internal static GraphicsPath CreateRoundedPath(Rectangle rect, int radius)
        {
            // The diameter is twice the radius, capped at the shorter side so opposite corners
            // cannot overlap, and at least 2.
            int diameter = Math.Max(2, Math.Min(Math.Min(rect.Width, rect.Height), radius * 2));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// A custom-painted Button that follows the pointer, so that its painting can show the hover
    /// and pressed states; disabling it clears both.
    /// </summary>
    internal abstract class LumetraPressableButton : Button
    {
        protected bool hovered;
        protected bool pressed;

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            if (mevent.Button != MouseButtons.Left) return;
            pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            base.OnMouseUp(mevent);
            pressed = false;
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (!Enabled) hovered = pressed = false;
            Invalidate();
        }
    }

    /// <summary>
    /// A flat Button painted as a rounded rectangle: BackColor fill (the hover or pressed colour
    /// of FlatAppearance while the pointer is over it), FlatAppearance.BorderColor outline and
    /// centred text. Disabled buttons are drawn dimmed.
    /// </summary>
    internal sealed class LumetraFlatButton : LumetraPressableButton
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        private int cornerRadius;

        internal LumetraFlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // FlatAppearance colours apply only to flat buttons, so every creator gets Flat.
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Corner radius in logical pixels, scaled with the control's DPI when painted.
        /// </summary>
        internal int CornerRadius
        {
            get { return cornerRadius; }
            set { cornerRadius = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics graphics = pevent.Graphics;
            // The corners outside the rounded shape show the parent's background.
            graphics.Clear(Parent != null ? Parent.BackColor : LumetraTheme.Panel);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill = BackColor;
            if (pressed && !FlatAppearance.MouseDownBackColor.IsEmpty) fill = FlatAppearance.MouseDownBackColor;
            else if (hovered && !FlatAppearance.MouseOverBackColor.IsEmpty) fill = FlatAppearance.MouseOverBackColor;
            Color border = FlatAppearance.BorderColor.IsEmpty ? fill : FlatAppearance.BorderColor;
            Color text = ForeColor;
            if (!Enabled)
            {
                fill = Color.FromArgb(110, fill);
                border = Color.FromArgb(90, border);
                text = Color.FromArgb(140, LumetraTheme.MutedText);
            }
            float penWidth = Math.Max(1f, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi);
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(
                new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)),
                LumetraDpiMetrics.Scale(this, cornerRadius)))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border, penWidth))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }
            Rectangle textBounds = Rectangle.Inflate(ClientRectangle, -LumetraDpiMetrics.Scale(this, 4), 0);
            TextRenderer.DrawText(graphics, Text, Font, textBounds, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }

    /// <summary>
    /// A rounded host panel that fills its parent: Panel fill, Border outline, and a region that
    /// clips its children to the rounded corners.
    /// </summary>
    internal sealed class RoundedPanel : Panel
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        internal RoundedPanel()
        {
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            Padding = new Padding(1);
            BackColor = LumetraTheme.Panel;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            if (Width <= 0 || Height <= 0) return;
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(
                new Rectangle(0, 0, Width, Height), LumetraDpiMetrics.Scale(this, 7)))
            {
                Region = new Region(path);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(
                new Rectangle(0, 0, Width - 1, Height - 1), LumetraDpiMetrics.Scale(this, 7)))
            using (Pen outline = new Pen(LumetraTheme.Border, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi))
            {
                e.Graphics.DrawPath(outline, path);
            }
        }
    }

    /// <summary>
    /// A SplitContainer whose splitter is painted flat in BackColor with a small grip, whose
    /// panels use the application background and which never takes focus.
    /// </summary>
    internal sealed class LumetraSplitContainer : SplitContainer
    {
        internal LumetraSplitContainer()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.ResizeRedraw, true);
            TabStop = false;
            Panel1.BackColor = LumetraTheme.AppBackground;
            Panel2.BackColor = LumetraTheme.AppBackground;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base paint is skipped so no focus rectangle is drawn over the splitter.
            Rectangle bar = SplitterRectangle;
            using (SolidBrush fill = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(fill, bar);
            int dot = Math.Max(2, LumetraDpiMetrics.Scale(this, 2));
            int gap = LumetraDpiMetrics.Scale(this, 5);
            using (SolidBrush grip = new SolidBrush(Color.FromArgb(150, LumetraTheme.AccentLight)))
            {
                for (int i = -1; i <= 1; i++)
                {
                    if (Orientation == Orientation.Vertical)
                        e.Graphics.FillRectangle(grip, bar.Left + (bar.Width - dot) / 2, bar.Top + bar.Height / 2 + i * gap - dot / 2, dot, dot);
                    else
                        e.Graphics.FillRectangle(grip, bar.Left + bar.Width / 2 + i * gap - dot / 2, bar.Top + (bar.Height - dot) / 2, dot, dot);
                }
            }
        }
    }
}
