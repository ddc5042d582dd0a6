/*
 * Custom-drawn header for a TabControl that paints one rounded tab per page of the target, selects
 * a page when its tab is clicked and raises PageRequested. Each OnPaint rebuilds tabBounds and the
 * visible range firstVisibleIndex..lastVisibleIndex, and HitTest and the mouse handlers read those
 * values, so they always reflect the last paint. When the tabs don't fit, arrow areas at both ends
 * scroll the range one tab at a time. The target's SelectedIndexChanged brings a hidden selected
 * tab back into view, and RightInset reserves space at the right edge for other controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraTabStrip : Control
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// The TabControl whose pages and selection this strip reads and sets; the constructor
        /// rejects null.
        /// </summary>
        private readonly TabControl target;
        /// <summary>
        /// One entry per page, in page order, rebuilt on every paint; pages that are scrolled out
        /// of view get Rectangle.Empty, which contains no point.
        /// </summary>
        private readonly List<Rectangle> tabBounds = new List<Rectangle>();
        private readonly ToolTip tabToolTip = new ToolTip { ShowAlways = true };
        /// <summary>
        /// -1 means no tab; hoveredIndex only drives the hover look, the cursor and the tooltip.
        /// </summary>
        private int hoveredIndex = -1;
        /// <summary>
        /// Holds the tab under the last left press, so a click needs the press and the release on
        /// the same tab.
        /// </summary>
        private int pressedIndex = -1;
        private int rightInset = 8;
        /// <summary>
        /// Start of the scrolled range; OnPaint clamps it to the last page and resets it to 0
        /// whenever all tabs fit.
        /// </summary>
        private int firstVisibleIndex;
        /// <summary>
        /// Stays -1 until the first paint; RefreshSelection treats a negative value as unknown and
        /// only checks the lower bound.
        /// </summary>
        private int lastVisibleIndex = -1;
        /// <summary>
        /// Both arrow rectangles are empty when there is no overflow, so their Contains checks
        /// fail.
        /// </summary>
        private Rectangle previousTabBounds;
        private Rectangle nextTabBounds;

        private int Metric(int value)
        {
            return LumetraDpiMetrics.Scale(this, value);
        }
        internal event Action<TabPage> PageRequested;
        internal int RightInset
        {
            get { return rightInset; }
            // The inset never drops below 8 scaled pixels, so tabs always keep a small margin on
            // the right.
            set { rightInset = Math.Max(Metric(8), value); Invalidate(); }
        }

        internal LumetraTabStrip(TabControl tabs)
        {
            target = tabs ?? throw new ArgumentNullException("tabs");
            Height = Metric(38);
            rightInset = Metric(8);
            Margin = Padding.Empty;
            BackColor = LumetraTheme.Panel;
            ForeColor = LumetraTheme.Text;
            Font = LumetraTypography.WorkspaceTab;
            Cursor = Cursors.Hand;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Keeps the strip in step with selection changes made elsewhere, including changes
            // made from code.
            target.SelectedIndexChanged += delegate { RefreshSelection(); };
        }

        internal void RefreshSelection()
        {
            int selected = target.SelectedIndex;
            // A selected tab outside the visible range becomes the first visible tab; with tabs
            // 2..4 showing, selecting tab 6 sets firstVisibleIndex to 6, and the next paint lays
            // out the tabs from there.
            if (selected >= 0 && (selected < firstVisibleIndex || (lastVisibleIndex >= 0 && selected > lastVisibleIndex))) firstVisibleIndex = selected;
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Over an arrow, the cursor is a hand only if scrolling is possible in that direction,
            // matching the arrow colors in OnPaint.
            if (previousTabBounds.Contains(e.Location) || nextTabBounds.Contains(e.Location))
            {
                bool canNavigate = previousTabBounds.Contains(e.Location) ? firstVisibleIndex > 0 : lastVisibleIndex < target.TabPages.Count - 1;
                Cursor = canNavigate ? Cursors.Hand : Cursors.Default;
                tabToolTip.SetToolTip(this, previousTabBounds.Contains(e.Location) ? "이전 탭" : "다음 탭");
                // Forgetting the hovered tab lets a move back onto it restore its tooltip and cursor.
                hoveredIndex = -1;
                return;
            }
            int next = HitTest(e.Location);
            // Returns early while the pointer stays on the same tab, so the tooltip and the
            // repaint update only when the hovered tab changes.
            if (hoveredIndex == next) return;
            hoveredIndex = next;
            // A disabled page, or a disabled strip, shows the default cursor.
            Cursor = next >= 0 && target.TabPages[next].Enabled && Enabled ? Cursors.Hand : Cursors.Default;
            tabToolTip.SetToolTip(this, next >= 0 ? target.TabPages[next].Text : string.Empty);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clearing pressedIndex here means a press that leaves the control can't complete a
            // click when the pointer comes back.
            hoveredIndex = -1;
            pressedIndex = -1;
            tabToolTip.SetToolTip(this, string.Empty);
            Cursor = Cursors.Default;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button records a pressed tab; any other button clears it.
            pressedIndex = e.Button == MouseButtons.Left ? HitTest(e.Location) : -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Scrolling moves one tab at a time, and the next arrow only while a later tab is hidden;
            // the bounds are clamped again in OnPaint.
            if (e.Button == MouseButtons.Left && previousTabBounds.Contains(e.Location)) { firstVisibleIndex = Math.Max(0, firstVisibleIndex - 1); pressedIndex = -1; Invalidate(); return; }
            if (e.Button == MouseButtons.Left && nextTabBounds.Contains(e.Location)) { if (lastVisibleIndex < target.TabPages.Count - 1) firstVisibleIndex = Math.Min(target.TabPages.Count - 1, firstVisibleIndex + 1); pressedIndex = -1; Invalidate(); return; }
            int index = HitTest(e.Location);
            // A click counts only when the release falls on the same tab as the press.
            bool clicked = e.Button == MouseButtons.Left && index >= 0 && index == pressedIndex;
            pressedIndex = -1;
            if (clicked)
            {
                TabPage page = target.TabPages[index];
                // Clicks on disabled pages are ignored; PageRequested is raised even when the page
                // was already selected.
                if (Enabled && page.Enabled)
                {
                    // Setting SelectedTab fires the target's SelectedIndexChanged, which runs
                    // RefreshSelection before PageRequested is raised.
                    target.SelectedTab = page;
                    PageRequested?.Invoke(page);
                }
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(LumetraTheme.Panel);
            tabBounds.Clear();
            int left = Metric(8);
            int right = Math.Max(left, Width - rightInset);
            int available = Math.Max(0, right - left);
            int gap = Metric(3);
            List<int> widths = new List<int>(target.TabPages.Count);
            // Sum of all tab widths plus one gap between each pair; tabs of 74, 90 and 100 with a
            // gap of 3 request 74 + 90 + 100 + 6 = 270.
            int requestedWidth = Math.Max(0, target.TabPages.Count - 1) * gap;
            for (int i = 0; i < target.TabPages.Count; i++)
            {
                // Each tab is its text width plus 30 of padding, with at least 74.
                int width = Math.Max(Metric(74), TextRenderer.MeasureText(target.TabPages[i].Text, Font).Width + Metric(30));
                widths.Add(width);
                requestedWidth += width;
            }
            bool overflow = requestedWidth > available && target.TabPages.Count > 0;
            // On overflow, 22 scaled pixels at each end hold the arrows, and the tabs use the
            // space between them.
            int reservedNavigation = overflow ? Metric(22) : 0;
            previousTabBounds = overflow ? new Rectangle(left, Metric(3), reservedNavigation, Metric(34)) : Rectangle.Empty;
            nextTabBounds = overflow ? new Rectangle(Math.Max(left, right - reservedNavigation), Metric(3), reservedNavigation, Metric(34)) : Rectangle.Empty;
            int viewportLeft = left + reservedNavigation;
            int viewportRight = Math.Max(viewportLeft, right - reservedNavigation);
            // Without overflow, the range restarts at 0, so tabs scrolled away earlier reappear
            // once the strip is wide enough.
            firstVisibleIndex = overflow ? Math.Min(firstVisibleIndex, target.TabPages.Count - 1) : 0;
            // Starts one before the first visible tab, so it stays there if no tab is placed.
            lastVisibleIndex = firstVisibleIndex - 1;
            left = viewportLeft;
            for (int i = 0; i < target.TabPages.Count; i++)
            {
                Rectangle bounds = Rectangle.Empty;
                if (i >= firstVisibleIndex && left < viewportRight)
                {
                    int width = widths[i];
                    // A tab is placed if it fits fully, or if it is the first visible tab, which
                    // Math.Min then cuts to the viewport; for a 200-wide viewport with tabs of 90
                    // and a gap of 3, tabs end at 90 and 183, and the third would end at 276, so
                    // left jumps to viewportRight and that tab and all later ones get empty
                    // bounds.
                    if (left + width <= viewportRight || i == firstVisibleIndex)
                    {
                        bounds = new Rectangle(left, Metric(3), Math.Min(width, viewportRight - left), Metric(34));
                        left += width + gap;
                        lastVisibleIndex = i;
                    }
                    else left = viewportRight;
                }
                tabBounds.Add(bounds);
            }
            using (Pen separator = new Pen(LumetraTheme.Border, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi)) e.Graphics.DrawLine(separator, 0, Height - 1, Width, Height - 1);
            for (int i = 0; i < target.TabPages.Count && i < tabBounds.Count; i++)
            {
                Rectangle bounds = tabBounds[i];
                // Skips empty bounds and slivers under 8 pixels wide, which could not hold a
                // readable tab.
                if (bounds.Width < 8) continue;
                DrawTab(e.Graphics, target.TabPages[i], bounds, i);
            }
            if (overflow)
            {
                // Each arrow is dimmed when no tab is hidden in its direction.
                TextRenderer.DrawText(e.Graphics, "‹", Font, previousTabBounds, firstVisibleIndex > 0 ? LumetraTheme.AccentLight : LumetraTheme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, "›", Font, nextTabBounds, lastVisibleIndex < target.TabPages.Count - 1 ? LumetraTheme.AccentLight : LumetraTheme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private void DrawTab(Graphics graphics, TabPage page, Rectangle bounds, int index)
        {
            bool selected = target.SelectedTab == page;
            bool enabled = Enabled && page.Enabled;
            bool hover = enabled && hoveredIndex == index;
            bool pressed = hover && pressedIndex == index;
            // Precedence is selected, then pressed, then hover, then plain; pressed requires
            // hover, so dragging off a tab drops the pressed look.
            Color background = selected ? LumetraTheme.Accent : (pressed ? LumetraTheme.Pressed : (hover ? LumetraTheme.Hover : LumetraTheme.Titlebar));
            Color border = selected ? LumetraTheme.AccentLight : LumetraTheme.Border;
            Color text = enabled ? LumetraTheme.Text : Color.FromArgb(105, LumetraTheme.MutedText);
            using (GraphicsPath path = CreateTopRoundedPath(bounds, Metric(6)))
            using (SolidBrush fill = new SolidBrush(background))
            using (Pen outline = new Pen(border, (selected ? 1.2f : 1f) * DeviceDpi / LumetraDpiMetrics.LogicalDpi))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(outline, path);
            }
            if (selected)
            {
                // Paints over the separator line under the selected tab in the tab's own fill, so
                // the tab looks joined to the content below it.
                using (Pen erase = new Pen(background, 2f * DeviceDpi / LumetraDpiMetrics.LogicalDpi)) graphics.DrawLine(erase, bounds.Left + 1, Height - 1, bounds.Right - 1, Height - 1);
            }
            TextRenderer.DrawText(graphics, page.Text, Font, bounds, text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private int HitTest(Point point)
        {
            // Returns the first tab whose bounds contain the point; empty bounds of hidden tabs
            // never match.
            for (int i = 0; i < tabBounds.Count; i++) if (tabBounds[i].Contains(point)) return i;
            return -1;
        }

        private static GraphicsPath CreateTopRoundedPath(Rectangle rect, int radius)
        {
            // The arc diameter is twice the radius but never more than the tab height and never
            // below 2; a radius of 6 gives 12.
            int diameter = Math.Max(2, Math.Min(rect.Height, radius * 2));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            // Only the top corners are rounded, and the bottom edge stays straight so it sits on
            // the separator.
            path.AddLine(rect.Right, rect.Bottom, rect.Left, rect.Bottom);
            path.CloseFigure();
            return path;
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip belongs to this control and is released with it.
            if (disposing) tabToolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
