/*
 * Replaces a TabControl's own display with a rounded, bordered panel that holds a LumetraTabStrip
 * header, an optional row of header action controls at the strip's right end, and a host area
 * showing one page at a time. The constructor moves each TabPage's children into a panel of their
 * own, hides the TabControl, and from then on answers its selection events by swapping the
 * matching panel into pageHost. LayoutWorkspace sizes the header, places the visible actions and
 * passes their width to the strip's RightInset; it runs on resize, when actions are added or
 * removed, and during layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraTabWorkspace : Panel
    {
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        private readonly TabControl target;
        /// <summary>
        /// Maps each page present at construction to the panel holding its moved children; ShowPage
        /// and SelectPage ignore pages that have no entry.
        /// </summary>
        private readonly Dictionary<TabPage, Panel> pages = new Dictionary<TabPage, Panel>();
        private readonly Panel pageHost;
        /// <summary>
        /// Visibility of the actions added through AddHeaderAction; LayoutWorkspace treats any
        /// other child of HeaderActions as visible.
        /// </summary>
        private readonly Dictionary<Control, bool> headerActionVisibility = new Dictionary<Control, bool>();
        /// <summary>
        /// The last page shown, so SelectedPageChanged fires only when the shown page actually
        /// changes.
        /// </summary>
        private TabPage displayedPage;
        /// <summary>
        /// True while OnLayout runs, so nested layout passes caused by LayoutWorkspace's own bounds
        /// and padding changes don't run it again.
        /// </summary>
        private bool layingOutWorkspace;

        private int HeaderHeight { get { return LumetraDpiMetrics.Scale(this, 38); } }
        internal event Action<TabPage> SelectedPageChanged;
        internal LumetraTabStrip TabStrip { get; private set; }
        internal Panel HeaderActions { get; private set; }

        internal LumetraTabWorkspace(TabControl tabs)
        {
            target = tabs;
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.AppBackground;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            DoubleBuffered = true;
            pageHost = new Panel { Dock = DockStyle.Fill, BackColor = LumetraTheme.Panel, Padding = new Padding(6, 3, 6, 6), Margin = Padding.Empty };
            foreach (TabPage page in target.TabPages)
            {
                Panel host = new Panel { Dock = DockStyle.Fill, BackColor = LumetraTheme.Panel, Padding = Padding.Empty, Margin = Padding.Empty };
                // Always takes index 0, because each removal shifts the remaining children down.
                while (page.Controls.Count > 0)
                {
                    Control child = page.Controls[0];
                    page.Controls.Remove(child);
                    child.Dock = DockStyle.Fill;
                    host.Controls.Add(child);
                }
                pages[page] = host;
            }
            TabStrip = new LumetraTabStrip(target);
            HeaderActions = new Panel { AutoSize = false, Height = LumetraDpiMetrics.Scale(this, 32), BackColor = LumetraTheme.Panel, Padding = Padding.Empty, Margin = Padding.Empty, Visible = false };
            Controls.Add(pageHost);
            Controls.Add(TabStrip);
            // The actions panel is parented to the strip so it sits inside the header; RightInset
            // keeps tabs from running under it.
            TabStrip.Controls.Add(HeaderActions);
            target.SelectedIndexChanged += delegate { ShowSelectedPage(); };
            TabStrip.PageRequested += delegate(TabPage page) { ShowPage(page); };
            HeaderActions.ControlAdded += delegate { LayoutWorkspace(); };
            HeaderActions.ControlRemoved += delegate { LayoutWorkspace(); };
            Resize += delegate { LayoutWorkspace(); };
            target.Visible = false;
            // Selects the first page when none is selected, so a page is shown right away.
            if (target.SelectedIndex < 0 && target.TabPages.Count > 0) target.SelectedIndex = 0;
            ShowSelectedPage();
            LayoutWorkspace();
        }

        internal void AddHeaderAction(Control control)
        {
            if (control == null) return;
            // Recorded as visible before it is added; the ControlAdded handler also runs
            // LayoutWorkspace.
            headerActionVisibility[control] = true;
            HeaderActions.Controls.Add(control);
            HeaderActions.Visible = true;
            LayoutWorkspace();
        }

        internal void SetHeaderActionVisible(Control control, bool visible)
        {
            // Controls not added through AddHeaderAction are ignored.
            if (control == null || !headerActionVisibility.ContainsKey(control)) return;
            headerActionVisibility[control] = visible;
            LayoutWorkspace();
        }

        internal void RefreshHeaderActions()
        {
            LayoutWorkspace();
        }

        internal void SelectPage(TabPage page)
        {
            if (page == null || !pages.ContainsKey(page)) return;
            // Setting SelectedTab triggers ShowSelectedPage through the event; the explicit
            // ShowPage call covers a page that is already selected, and the displayedPage check
            // stops a duplicate SelectedPageChanged.
            if (target.SelectedTab != page) target.SelectedTab = page;
            ShowPage(page);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (layingOutWorkspace)
            {
                base.OnLayout(e);
                return;
            }
            layingOutWorkspace = true;
            try
            {
                base.OnLayout(e);
                // The null checks skip the extra pass until the constructor has created the header
                // parts.
                if (TabStrip != null && HeaderActions != null && pageHost != null) LayoutWorkspace();
            }
            finally
            {
                layingOutWorkspace = false;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = LumetraRoundedShapes.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), LumetraDpiMetrics.Scale(this, 7)))
            using (SolidBrush fill = new SolidBrush(LumetraTheme.Panel))
            using (Pen outline = new Pen(LumetraTheme.Border, 1.1f * DeviceDpi / LumetraDpiMetrics.LogicalDpi))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);
            }
        }

        private void ShowSelectedPage()
        {
            ShowPage(target.SelectedTab);
        }

        private void ShowPage(TabPage page)
        {
            if (page == null) return;
            Panel host;
            if (!pages.TryGetValue(page, out host)) return;
            // Only the chosen host stays in pageHost; the removed host remains in pages for later
            // reuse.
            pageHost.Controls.Clear();
            pageHost.Controls.Add(host);
            host.BringToFront();
            TabStrip.RefreshSelection();
            if (displayedPage != page)
            {
                displayedPage = page;
                SelectedPageChanged?.Invoke(page);
            }
        }

        private void LayoutWorkspace()
        {
            // Does nothing until the panel is taller than the header plus its border.
            if (Width <= 2 || Height <= HeaderHeight + 2) return;
            int borderWidth = LumetraDpiMetrics.Scale(this, 1);
            // The top padding equals the header height, so the docked pageHost starts below the
            // strip.
            Padding = new Padding(borderWidth, HeaderHeight, borderWidth, borderWidth);
            TabStrip.Bounds = new Rectangle(borderWidth, borderWidth, Width - borderWidth * 2, HeaderHeight - borderWidth);
            int actionWidth = 0;
            // The first pass sums width plus horizontal margins of the visible actions; two
            // 28-wide buttons with margins of 2 on each side give 2 * (28 + 4) = 64.
            foreach (Control child in HeaderActions.Controls)
            {
                bool visible;
                if (!headerActionVisibility.TryGetValue(child, out visible)) visible = true;
                if (visible) actionWidth += child.Width + child.Margin.Horizontal;
            }
            HeaderActions.Visible = actionWidth > 0;
            int childLeft = 0;
            foreach (Control child in HeaderActions.Controls)
            {
                bool visible;
                if (!headerActionVisibility.TryGetValue(child, out visible)) visible = true;
                child.Visible = visible;
                if (!visible) continue;
                childLeft += child.Margin.Left;
                child.Location = new Point(childLeft, Math.Max(0, (HeaderActions.Height - child.Height) / 2));
                childLeft += child.Width + child.Margin.Right;
            }
            HeaderActions.Width = actionWidth;
            // Right-aligns the actions 6 scaled pixels from the strip's end, but never left of 2.
            HeaderActions.Location = new Point(Math.Max(LumetraDpiMetrics.Scale(this, 2), TabStrip.Width - actionWidth - LumetraDpiMetrics.Scale(this, 6)), LumetraDpiMetrics.Scale(this, 3));
            HeaderActions.BringToFront();
            // The inset is the action width plus 14, so with the 6-pixel offset above, the tabs
            // stop 8 pixels short of the actions; 64 wide gives an inset of 78.
            TabStrip.RightInset = actionWidth + LumetraDpiMetrics.Scale(this, 14);
            Invalidate();
        }
    }
}
