/*
 * Fits a dialog onto the monitor it is on. After the form is shown, and again whenever a
 * per-monitor DPI change is reported, it scales a logical client size to the dialog's DPI and caps
 * it to the work area less the border and a margin. It then moves the window so its whole frame
 * lies inside the work area. The fit is posted with BeginInvoke so it runs after the current
 * message finishes, and it can also reset the vertical scroll extent of a given scroll host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal static class LumetraDialogScreenFit
    {
        /// <summary>
        /// Keeps the full dialog chrome and command bar visible by fitting the client area to the
        /// current monitor's work area, then constraining the entire border-plus-client window back
        /// inside the same work area. Content is scaled for high DPI instead of relying on screen size.
        /// </summary>
        internal static void Enable(Form dialog, Size logicalClientSize, ScrollableControl scrollHost, Size logicalScrollSize)
        {
            // Example at 144 DPI with a 600x500 logical client, a 16-pixel border width, a
            // 39-pixel border height and a 1920x1040 work area: desired is 900x750, caps are
            // 1880x977, so the client becomes 900x750.
            Action fit = () =>
            {
                if (dialog.IsDisposed || !dialog.IsHandleCreated) return;
                Rectangle work = Screen.FromControl(dialog).WorkingArea;
                int decorationWidth = Math.Max(0, dialog.Width - dialog.ClientSize.Width);
                int decorationHeight = Math.Max(0, dialog.Height - dialog.ClientSize.Height);
                int desiredClientWidth = LumetraDpiMetrics.Scale(dialog, logicalClientSize.Width);
                int desiredClientHeight = LumetraDpiMetrics.Scale(dialog, logicalClientSize.Height);
                // The extra 24 pixels leave a margin between the window and the work-area edge;
                // Math.Max keeps the cap at least 1 on a tiny screen.
                int maxClientWidth = Math.Max(1, work.Width - decorationWidth - 24);
                int maxClientHeight = Math.Max(1, work.Height - decorationHeight - 24);
                Size boundedClient = new Size(
                    Math.Min(desiredClientWidth, maxClientWidth),
                    Math.Min(desiredClientHeight, maxClientHeight));
                if (scrollHost != null)
                {
                    // Only the height is set. A width of 0 means no horizontal scroll extent, and
                    // a non-positive logical height clears the vertical extent.
                    scrollHost.AutoScrollMinSize = new Size(0,
                        logicalScrollSize.Height > 0 ? LumetraDpiMetrics.Scale(dialog, logicalScrollSize.Height) : 0);
                }
                if (dialog.ClientSize != boundedClient)
                {
                    dialog.ClientSize = boundedClient;
                }
                // The clamp uses the size after the resize. If the window is wider than the work
                // area, Math.Max wins and the left edge is pinned to work.Left.
                int left = Math.Max(work.Left, Math.Min(dialog.Left, work.Right - dialog.Width));
                int top = Math.Max(work.Top, Math.Min(dialog.Top, work.Bottom - dialog.Height));
                if (dialog.Left != left || dialog.Top != top) dialog.Location = new Point(left, top);
            };
            Action queueFit = () =>
            {
                if (!dialog.IsHandleCreated || dialog.IsDisposed) return;
                // BeginInvoke throws InvalidOperationException when the handle is gone; it is
                // ignored, so a closing dialog simply skips the fit.
                try { dialog.BeginInvoke(new Action(() => fit())); }
                catch (InvalidOperationException) { }
            };
            dialog.Shown += (s, e) => queueFit();
            LumetraDpiMetrics.AddDpiChanged(dialog, queueFit);
        }
    }
}
