/*
 * Provides four owner-drawn WinForms controls: a title-bar window button, a toolbar icon button, a
 * status dot and a progress bar. Each one turns on user painting with double buffering and redraw
 * on resize. Each setter or mouse handler stores a field and calls Invalidate, and OnPaint then
 * redraws the whole control from those fields. Sizes and pen widths are written in logical pixels
 * and multiplied by a scale factor, which is the device DPI divided by
 * LumetraDpiMetrics.LogicalDpi, so the glyphs grow with the display's DPI.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Title-bar window button drawing "—", "□" or "×" as vector glyphs. For "□" a true Tag means
    /// the window is maximised, so the restore glyph (two overlapping squares) is drawn.
    /// </summary>
    internal sealed class WindowButtonControl : Control
    {
        /// <summary>
        /// Hides Control.DeviceDpi with the value from LumetraDpiMetrics.GetDeviceDpi, and every
        /// scale factor in OnPaint is computed from it.
        /// </summary>
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// Set once by the constructor. OnPaint compares it exactly with "—", "×" and "□", and any
        /// other string paints only the background.
        /// </summary>
        private readonly string glyph;
        private bool hovered;
        private bool pressed;

        internal WindowButtonControl(string glyph)
        {
            // A null glyph becomes the empty string, so the comparisons in OnPaint never see null
            // and the button paints as an empty fill.
            this.glyph = glyph ?? string.Empty;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // With Selectable turned off, the button cannot take keyboard focus away from the
            // window.
            SetStyle(ControlStyles.Selectable, false);
            Text = this.glyph;
        }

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
            // Leaving the control also clears pressed, so a press that is dragged off the button
            // does not stay dark.
            pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button gives the pressed look, but OnMouseUp clears it for any button.
            if (e.Button != MouseButtons.Left) return;
            pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            pressed = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            bool close = glyph == "×";
            Color fill = BackColor;
            // Pressed is checked before hovered. The close button uses fixed red shades, the
            // others use theme colours, and with neither state the fill is BackColor.
            if (pressed) fill = close ? Color.FromArgb(160, 30, 40) : LumetraTheme.Pressed;
            else if (hovered) fill = close ? Color.FromArgb(196, 43, 28) : LumetraTheme.Hover;
            e.Graphics.Clear(fill);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // For example, if LogicalDpi is 96 and the device is 144 DPI, scale is 1.5 and the
            // glyph box becomes 15 px.
            float scale = DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi;
            float size = 10f * scale;
            // Centres the glyph box in the client area. With Width 46 and size 15, left is 15.5.
            float left = (Width - size) / 2f;
            float top = (Height - size) / 2f;
            // The pen is at least 1 px wide. It turns white only for the close button while it is
            // hovered or pressed, so the cross stands out on the red fill.
            using (Pen pen = new Pen(close && (hovered || pressed) ? Color.White : ForeColor, Math.Max(1f, 1.2f * scale)))
            {
                if (glyph == "—")
                {
                    e.Graphics.DrawLine(pen, left, top + size / 2f, left + size, top + size / 2f);
                }
                else if (close)
                {
                    e.Graphics.DrawLine(pen, left, top, left + size, top + size);
                    e.Graphics.DrawLine(pen, left + size, top, left, top + size);
                }
                else if (glyph == "□")
                {
                    // A Tag that is null or not a bool gives null here, which draws the plain
                    // maximise square.
                    bool? maximized = Tag as bool?;
                    if (maximized == true)
                    {
                        // Restore glyph: the front square is moved down by offset and shrunk by
                        // offset. The polyline draws only the visible top and right edges of the
                        // back square. It starts on the front square's top edge, goes up, across,
                        // down, and ends on the front square's right edge.
                        float offset = 2.5f * scale;
                        e.Graphics.DrawRectangle(pen, left, top + offset, size - offset, size - offset);
                        e.Graphics.DrawLines(pen, new[]
                        {
                            new PointF(left + offset, top + offset),
                            new PointF(left + offset, top),
                            new PointF(left + size, top),
                            new PointF(left + size, top + size - offset),
                            new PointF(left + size - offset, top + size - offset)
                        });
                    }
                    else
                    {
                        e.Graphics.DrawRectangle(pen, left, top, size, size);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Toolbar command: a vector icon selected by Glyph above its text. Selected gives the
    /// checked-command look (light accent fill and border, white text).
    /// </summary>
    internal sealed class LumetraIconButton : LumetraPressableButton
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// The key passed to DrawGlyph. A null or unknown key draws no icon, and only the text
        /// shows.
        /// </summary>
        private string glyph;
        private bool selected;

        internal LumetraIconButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            AutoSize = false;
            TabStop = false;
            BackColor = LumetraTheme.Toolbar;
            ForeColor = LumetraTheme.Text;
            // Set here because the shell measures the text with this font before anything else
            // assigns one.
            Font = LumetraTypography.ActionButton;
            // A fixed pixel height, which this constructor does not scale by DPI.
            Height = 60;
        }

        internal string Glyph
        {
            get { return glyph; }
            // The setter invalidates on every assignment, even when the value has not changed.
            set { glyph = value; Invalidate(); }
        }

        internal bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        /// <summary>
        /// The unscaled width, from which DPI rescaling always starts.
        /// </summary>
        internal int LogicalWidth { get; set; }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics graphics = pevent.Graphics;
            graphics.Clear(BackColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float scale = DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi;
            // Insets the face by 1 logical px on the sides and 3 at the top and bottom. At scale
            // 1.5 that is 1.5 and 4.5, which Math.Round (rounding half to even) turns into 2 and
            // 4.
            Rectangle face = Rectangle.Inflate(ClientRectangle, -(int)Math.Round(1f * scale), -(int)Math.Round(3f * scale));
            // A disabled button draws its text and icon in translucent muted colours.
            Color text = Enabled ? ForeColor : Color.FromArgb(120, LumetraTheme.MutedText);
            Color icon = Enabled ? LumetraTheme.AccentLight : Color.FromArgb(110, LumetraTheme.MutedText);
            Color fill = Color.Empty;
            // Selected takes priority over pressed and hover, and it applies even when disabled.
            // In that case the fill drops to alpha 110 but the text and icon stay white.
            if (selected)
            {
                fill = LumetraTheme.AccentLight;
                text = Color.White;
                icon = Color.White;
            }
            else if (Enabled && pressed) fill = LumetraTheme.Pressed;
            else if (Enabled && hovered) fill = LumetraTheme.Hover;
            // Color.Empty means no fill. That leaves the toolbar background for an unselected
            // button that is disabled, or that is neither pressed nor hovered.
            if (!fill.IsEmpty)
            {
                // The corner radius is 5 logical px, scaled through LumetraDpiMetrics.Scale.
                using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(face, LumetraDpiMetrics.Scale(this, 5)))
                using (SolidBrush brush = new SolidBrush(Enabled ? fill : Color.FromArgb(110, fill)))
                {
                    graphics.FillPath(brush, path);
                    // Only the selected look gets the light border, drawn over the fill along the
                    // same rounded path.
                    if (selected)
                    {
                        using (Pen border = new Pen(Color.FromArgb(150, 224, 244), Math.Max(1f, scale)))
                            graphics.DrawPath(border, path);
                    }
                }
            }
            float iconSize = 22f * scale;
            // The icon is a square 22 logical px wide, centred on the full width and placed 5
            // logical px below the top of the face.
            RectangleF iconBounds = new RectangleF((Width - iconSize) / 2f, face.Top + 5f * scale, iconSize, iconSize);
            using (Pen pen = new Pen(icon, 1.7f * scale) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush brush = new SolidBrush(icon))
            {
                DrawGlyph(graphics, glyph, iconBounds, pen, brush);
            }
            // The text takes the rest of the face, starting 2 logical px below the icon, with its
            // height kept to at least 1. At Height 60 and scale 1, the face runs from 3 to 57 and
            // the icon from 8 to 30, so the text box starts at 32 and is 25 tall.
            Rectangle textBounds = new Rectangle(face.Left, (int)(iconBounds.Bottom + 2f * scale), face.Width, Math.Max(1, face.Bottom - (int)(iconBounds.Bottom + 2f * scale)));
            // One line only, cut with an ellipsis when the label is wider than the face.
            TextRenderer.DrawText(graphics, Text, Font, textBounds, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Draws the icon for a glyph key in a square; an unknown key draws nothing.
        /// </summary>
        private static void DrawGlyph(Graphics graphics, string key, RectangleF box, Pen pen, Brush brush)
        {
            // p and r map fractions of a unit square onto box. For example, with box.Left 10 and
            // Width 22, x 0.5 maps to 21. Every shape below is written in these fractions, so it
            // follows the icon size.
            Func<float, float, PointF> p = (x, y) => new PointF(box.Left + x * box.Width, box.Top + y * box.Height);
            Func<float, float, float, float, RectangleF> r = (x, y, w, h) => new RectangleF(box.Left + x * box.Width, box.Top + y * box.Height, w * box.Width, h * box.Height);
            switch (key)
            {
                case "open":
                    graphics.DrawPolygon(pen, new[] { p(0.05f, 0.2f), p(0.4f, 0.2f), p(0.5f, 0.32f), p(0.95f, 0.32f), p(0.95f, 0.85f), p(0.05f, 0.85f) });
                    graphics.DrawLine(pen, p(0.05f, 0.45f), p(0.95f, 0.45f));
                    break;
                case "save":
                    graphics.DrawPolygon(pen, new[] { p(0.1f, 0.1f), p(0.75f, 0.1f), p(0.9f, 0.25f), p(0.9f, 0.9f), p(0.1f, 0.9f) });
                    // Rect rounds to a Rectangle because DrawRectangle takes a Rectangle, not a
                    // RectangleF, for a single rectangle argument.
                    graphics.DrawRectangle(pen, Rect(r(0.3f, 0.1f, 0.38f, 0.22f)));
                    graphics.DrawRectangle(pen, Rect(r(0.25f, 0.55f, 0.5f, 0.35f)));
                    break;
                case "rotate":
                    // A 300° arc from -60° (GDI+ measures angles clockwise) leaves a 60° gap at
                    // the top. The arrowhead sits near that gap. "reset" mirrors this arc by
                    // starting at 240°.
                    graphics.DrawArc(pen, r(0.12f, 0.12f, 0.76f, 0.76f), -60, 300);
                    graphics.DrawLines(pen, new[] { p(0.62f, 0.08f), p(0.7f, 0.2f), p(0.56f, 0.28f) });
                    break;
                case "reset":
                    graphics.DrawArc(pen, r(0.12f, 0.12f, 0.76f, 0.76f), 240, 300);
                    graphics.DrawLines(pen, new[] { p(0.38f, 0.08f), p(0.3f, 0.2f), p(0.44f, 0.28f) });
                    break;
                case "zoom-in":
                // The two zoom keys share the lens, handle and minus bar.
                case "zoom-out":
                    graphics.DrawEllipse(pen, r(0.08f, 0.08f, 0.6f, 0.6f));
                    graphics.DrawLine(pen, p(0.6f, 0.6f), p(0.92f, 0.92f));
                    graphics.DrawLine(pen, p(0.24f, 0.38f), p(0.52f, 0.38f));
                    // Only "zoom-in" adds the vertical bar that turns the minus into a plus.
                    if (key == "zoom-in") graphics.DrawLine(pen, p(0.38f, 0.24f), p(0.38f, 0.52f));
                    break;
                case "fit":
                    graphics.DrawLines(pen, new[] { p(0.08f, 0.35f), p(0.08f, 0.08f), p(0.35f, 0.08f) });
                    graphics.DrawLines(pen, new[] { p(0.65f, 0.08f), p(0.92f, 0.08f), p(0.92f, 0.35f) });
                    graphics.DrawLines(pen, new[] { p(0.92f, 0.65f), p(0.92f, 0.92f), p(0.65f, 0.92f) });
                    graphics.DrawLines(pen, new[] { p(0.35f, 0.92f), p(0.08f, 0.92f), p(0.08f, 0.65f) });
                    break;
                case "pan":
                    graphics.DrawLine(pen, p(0.5f, 0.05f), p(0.5f, 0.95f));
                    graphics.DrawLine(pen, p(0.05f, 0.5f), p(0.95f, 0.5f));
                    graphics.DrawLines(pen, new[] { p(0.38f, 0.17f), p(0.5f, 0.05f), p(0.62f, 0.17f) });
                    graphics.DrawLines(pen, new[] { p(0.38f, 0.83f), p(0.5f, 0.95f), p(0.62f, 0.83f) });
                    graphics.DrawLines(pen, new[] { p(0.17f, 0.38f), p(0.05f, 0.5f), p(0.17f, 0.62f) });
                    graphics.DrawLines(pen, new[] { p(0.83f, 0.38f), p(0.95f, 0.5f), p(0.83f, 0.62f) });
                    break;
                case "rectangle":
                    graphics.DrawRectangle(pen, Rect(r(0.1f, 0.2f, 0.8f, 0.6f)));
                    break;
                case "circle":
                    graphics.DrawEllipse(pen, r(0.12f, 0.12f, 0.76f, 0.76f));
                    break;
                case "polygon":
                    graphics.DrawPolygon(pen, new[] { p(0.5f, 0.08f), p(0.92f, 0.4f), p(0.75f, 0.9f), p(0.25f, 0.9f), p(0.08f, 0.4f) });
                    break;
                case "line":
                    graphics.DrawLine(pen, p(0.15f, 0.85f), p(0.85f, 0.15f));
                    graphics.FillEllipse(brush, r(0.07f, 0.77f, 0.16f, 0.16f));
                    graphics.FillEllipse(brush, r(0.77f, 0.07f, 0.16f, 0.16f));
                    break;
                case "curve":
                    // A cubic Bézier whose control points sit at the top and bottom edges of the
                    // box, giving an S-shaped wave between its end points.
                    graphics.DrawBezier(pen, p(0.08f, 0.8f), p(0.3f, 0.0f), p(0.6f, 1.0f), p(0.92f, 0.2f));
                    break;
                case "point":
                    graphics.FillEllipse(brush, r(0.38f, 0.38f, 0.24f, 0.24f));
                    graphics.DrawLine(pen, p(0.5f, 0.05f), p(0.5f, 0.25f));
                    graphics.DrawLine(pen, p(0.5f, 0.75f), p(0.5f, 0.95f));
                    graphics.DrawLine(pen, p(0.05f, 0.5f), p(0.25f, 0.5f));
                    graphics.DrawLine(pen, p(0.75f, 0.5f), p(0.95f, 0.5f));
                    break;
                case "single":
                    // An arrow-pointer outline with seven points: the tip at the top left, down
                    // the left side, then the tail notch and the right edge.
                    graphics.DrawPolygon(pen, new[] { p(0.25f, 0.08f), p(0.25f, 0.85f), p(0.45f, 0.66f), p(0.6f, 0.95f), p(0.7f, 0.9f), p(0.56f, 0.62f), p(0.82f, 0.6f) });
                    break;
                case "multi":
                    graphics.DrawRectangle(pen, Rect(r(0.08f, 0.08f, 0.52f, 0.52f)));
                    graphics.DrawRectangle(pen, Rect(r(0.4f, 0.4f, 0.52f, 0.52f)));
                    break;
                case "performance":
                    graphics.DrawArc(pen, r(0.08f, 0.2f, 0.84f, 0.84f), 180, 180);
                    graphics.DrawLine(pen, p(0.08f, 0.62f), p(0.92f, 0.62f));
                    graphics.DrawLine(pen, p(0.5f, 0.62f), p(0.74f, 0.36f));
                    break;
                case "license":
                    graphics.DrawEllipse(pen, r(0.06f, 0.3f, 0.38f, 0.38f));
                    graphics.DrawLine(pen, p(0.44f, 0.49f), p(0.94f, 0.49f));
                    graphics.DrawLine(pen, p(0.8f, 0.49f), p(0.8f, 0.68f));
                    graphics.DrawLine(pen, p(0.66f, 0.49f), p(0.66f, 0.64f));
                    break;
                case "info":
                    graphics.DrawEllipse(pen, r(0.08f, 0.08f, 0.84f, 0.84f));
                    graphics.FillEllipse(brush, r(0.44f, 0.24f, 0.12f, 0.12f));
                    graphics.DrawLine(pen, p(0.5f, 0.45f), p(0.5f, 0.74f));
                    break;
            }
        }

        /// <summary>
        /// Rounds each coordinate of the RectangleF to the nearest integer.
        /// </summary>
        private static Rectangle Rect(RectangleF value)
        {
            return Rectangle.Round(value);
        }
    }

    /// <summary>
    /// Status indicator: an anti-aliased dot in Color with a soft glow, centred in its cell.
    /// </summary>
    internal sealed class StatusLed : Control
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// The default colour is green until Color is assigned.
        /// </summary>
        private Color color = Color.FromArgb(69, 220, 105);

        internal StatusLed()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = LumetraTheme.Toolbar;
        }

        internal Color Color
        {
            get { return color; }
            set { color = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float scale = DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi;
            float centerX = Width / 2f;
            float centerY = Height / 2f;
            // The LED is drawn in three layers: a halo of radius 9 logical px at alpha 55, a solid
            // dot of radius 5.5, then a white highlight. Each layer is painted over the one
            // before, so the order gives the look.
            float glow = 9f * scale;
            float dot = 5.5f * scale;
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(55, color)))
                e.Graphics.FillEllipse(halo, centerX - glow, centerY - glow, glow * 2f, glow * 2f);
            using (SolidBrush fill = new SolidBrush(color))
                e.Graphics.FillEllipse(fill, centerX - dot, centerY - dot, dot * 2f, dot * 2f);
            // The highlight spans from 0.55 to -0.15 dot-radii left of the centre and lies in the
            // upper half, so it sits toward the upper left of the dot.
            using (SolidBrush shine = new SolidBrush(Color.FromArgb(120, Color.White)))
                e.Graphics.FillEllipse(shine, centerX - dot * 0.55f, centerY - dot * 0.6f, dot * 0.7f, dot * 0.6f);
        }
    }

    /// <summary>
    /// Flat progress bar: a rounded track with an accent fill proportional to Value (0-100).
    /// </summary>
    internal sealed class LumetraProgressBar : Control
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        private int value;

        internal LumetraProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = LumetraTheme.Toolbar;
        }

        internal int Value
        {
            get { return value; }
            // Clamps the value to 0–100, so 150 is stored as 100 and -5 as 0.
            set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // Below 4 px in either direction, only the background is painted.
            if (Width < 4 || Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The track is 10 logical px high, capped at Height - 2 so the outline still fits.
            int trackHeight = Math.Min(Height - 2, LumetraDpiMetrics.Scale(this, 10));
            // Width - 1 keeps the right edge of the outline inside the client area.
            Rectangle track = new Rectangle(0, (Height - trackHeight) / 2, Width - 1, trackHeight);
            // A radius of half the track height gives a pill shape.
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(track, trackHeight / 2))
            using (SolidBrush fill = new SolidBrush(LumetraTheme.Titlebar))
            using (Pen outline = new Pen(LumetraTheme.Border, Math.Max(1f, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi)))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);
            }
            // Multiplying before dividing keeps integer precision. With a track 199 wide and Value
            // 50, filled is 99.
            int filled = track.Width * value / 100;
            // A fill under 2 px wide is skipped, so 0 and very small values show only the track.
            if (filled < 2) return;
            Rectangle bar = new Rectangle(track.Left, track.Top, filled, track.Height);
            // The fill uses the same radius and is drawn after the outline, so it covers the left
            // part of the outline.
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(bar, trackHeight / 2))
            using (SolidBrush fill = new SolidBrush(LumetraTheme.Accent))
            {
                e.Graphics.FillPath(fill, path);
            }
        }
    }
}
