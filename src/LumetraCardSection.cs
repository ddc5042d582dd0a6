/*
 * Builds a collapsible card: a header button stacked above a caller-supplied content control, both
 * docked to the top. Clicking the header flips the expanded state, which shows or hides the
 * content and sets the panel height to header height plus content height (only while expanded)
 * plus vertical padding. The title is kept in Tag and redrawn with a chevron prefix on every
 * toggle. Each resize reapplies a rounded clip region, and OnPaint strokes a rounded border whose
 * pen width follows the DPI ratio.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraCardSection : Panel
    {
        /// <summary>
        /// Hides the base DeviceDpi so the border pen width uses the value from LumetraDpiMetrics.
        /// </summary>
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        private readonly Control content;
        private readonly Button header;
        private bool expanded;
        private int HeaderHeight => LumetraDpiMetrics.Scale(this, 36);

        internal LumetraCardSection(string title, bool initiallyExpanded, Control contentControl)
        {
            this.Tag = title ?? string.Empty;
            this.BackColor = LumetraTheme.Panel;
            this.Margin = new Padding(0, 0, 0, 8);
            this.Padding = new Padding(1);
            content = contentControl ?? throw new ArgumentNullException("contentControl");
            content.Dock = DockStyle.Top;

            header = new Button
            {
                Dock = DockStyle.Top,
                Height = HeaderHeight,
                FlatStyle = FlatStyle.Flat,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.SectionTitle,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = LumetraDpiMetrics.Scale(this, new Padding(8, 0, 0, 0)),
                TabStop = false,
                Cursor = Cursors.Hand
            };
            header.FlatAppearance.BorderSize = 0;
            header.FlatAppearance.MouseOverBackColor = LumetraTheme.Hover;
            header.Click += (s, e) => SetExpanded(!expanded);

            this.Controls.Add(content);
            // The header is added after the content so that, with both docked Top, it lays out
            // above the content.
            this.Controls.Add(header);
            this.Resize += (s, e) => UpdateRegion();
            // Keeps the panel height in step when the content grows or shrinks. For example,
            // header 36, content 120 and padding 1 per side give 158 when expanded and 38 when
            // collapsed.
            content.SizeChanged += (s, e) =>
            {
                int target = HeaderHeight + (expanded ? content.Height : 0) + this.Padding.Vertical;
                if (this.Height != target) this.Height = target;
            };
            // Runs last because it needs the header, the content and both handlers already in
            // place.
            SetExpanded(initiallyExpanded);
        }

        private void SetExpanded(bool value)
        {
            expanded = value;
            content.Visible = value;
            header.Text = (value ? "⌄  " : "›  ") + (this.Tag as string ?? string.Empty);
            this.Height = HeaderHeight + (value ? content.Height : 0) + this.Padding.Vertical;
            UpdateRegion();
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the panel so the stroke stays inside the
            // clip region. Math.Max keeps both sides at least 1.
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(
                new Rectangle(0, 0, Math.Max(1, this.Width - 1), Math.Max(1, this.Height - 1)),
                LumetraDpiMetrics.Scale(this, 7)))
            using (Pen pen = new Pen(LumetraTheme.Border, this.DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }

        private void UpdateRegion()
        {
            // Skips zero-size states, for example before layout, so no region is built from an
            // empty rectangle.
            if (this.Width <= 0 || this.Height <= 0) return;
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(new Rectangle(0, 0, this.Width, this.Height),
                LumetraDpiMetrics.Scale(this, 7)))
            {
                this.Region = new Region(path);
            }
        }
    }
}
