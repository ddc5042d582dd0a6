/*
 * Scales Windows Forms layout metrics from a logical 96 DPI to a control's current DPI. Small
 * helpers scale single values, paddings and TableLayoutPanel rows or columns on demand. Enable
 * records a baseline for each control in a tree, converted back to 96 DPI and kept in a weak table
 * keyed by the control, and hooks ControlAdded so later children get one too. On handle creation
 * or DPI change it queues Apply, which rescales the whole tree from those baselines in one pass
 * and skips the pass when the DPI equals the last one applied. Registration also gives buttons a
 * hand cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal static class LumetraDpiMetrics
    {
        /// <summary>
        /// This is the baseline unit. Every stored logical value is in pixels at this DPI, and
        /// scale ratios are the current DPI divided by it.
        /// </summary>
        internal const int LogicalDpi = 96;

        // Mono's Windows Forms has none of the per-monitor DPI members (DeviceDpi, DpiChanged,
        // DpiChangedAfterParent). They are touched only where the running framework has them, each
        // from a method of its own so that the JIT never meets the missing member; elsewhere every
        // control reports the logical 96 DPI.
        private static readonly bool HasDeviceDpi = typeof(Control).GetProperty("DeviceDpi") != null;

        internal static int GetDeviceDpi(Control control)
        {
            // A null control also yields the logical DPI, so callers get a ratio of 1 rather than
            // an exception.
            return control != null && HasDeviceDpi ? ReadDeviceDpi(control) : LogicalDpi;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control) => control.DeviceDpi;

        internal static void AddDpiChangedAfterParent(Control control, EventHandler handler)
        {
            if (HasDeviceDpi) SubscribeDpiChangedAfterParent(control, handler);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeDpiChangedAfterParent(Control control, EventHandler handler) => control.DpiChangedAfterParent += handler;

        internal static void AddDpiChanged(Form form, Action handler)
        {
            if (HasDeviceDpi) SubscribeDpiChanged(form, handler);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubscribeDpiChanged(Form form, Action handler) => form.DpiChanged += (s, e) => handler();

        internal static int Scale(Control control, int logicalPixels)
        {
            // Example: 20 logical pixels on a 120 DPI control gives 20*120/96 = 25, and at 144 DPI
            // it gives 30. The result is never below 1, so zero or negative input also returns 1.
            int dpi = control == null || GetDeviceDpi(control) <= 0 ? LogicalDpi : GetDeviceDpi(control);
            return Math.Max(1, (int)Math.Round(logicalPixels * dpi / (double)LogicalDpi));
        }

        internal static Padding Scale(Control control, Padding logicalPadding)
        {
            // Unlike the int overload, each side may scale to 0, so an empty padding stays empty.
            float ratio = (control == null || GetDeviceDpi(control) <= 0 ? LogicalDpi : GetDeviceDpi(control)) / (float)LogicalDpi;
            return new Padding(
                ScaleNonNegative(logicalPadding.Left, ratio),
                ScaleNonNegative(logicalPadding.Top, ratio),
                ScaleNonNegative(logicalPadding.Right, ratio),
                ScaleNonNegative(logicalPadding.Bottom, ratio));
        }

        internal static void SetAbsoluteRow(TableLayoutPanel table, int row, int logicalPixels)
        {
            // A null table or an out-of-range index is ignored without error.
            if (table == null || row < 0 || row >= table.RowStyles.Count)
            {
                return;
            }
            // The style is forced to Absolute so the height is read as pixels. A non-positive
            // logical height collapses the row to 0 instead of the minimum of 1 that Scale would
            // give.
            table.RowStyles[row].SizeType = SizeType.Absolute;
            table.RowStyles[row].Height = logicalPixels <= 0
                ? 0f
                : Scale(table, logicalPixels);
        }

        internal static void SetAbsoluteColumn(TableLayoutPanel table, int column, int logicalPixels)
        {
            if (table == null || column < 0 || column >= table.ColumnStyles.Count)
            {
                return;
            }
            // Same rule as SetAbsoluteRow, applied to a column width.
            table.ColumnStyles[column].SizeType = SizeType.Absolute;
            table.ColumnStyles[column].Width = logicalPixels <= 0
                ? 0f
                : Scale(table, logicalPixels);
        }

        /// <summary>
        /// Baselines are keyed weakly by control: an entry lasts only as long as its control is
        /// otherwise reachable, and the table does not keep a control alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, LayoutState> states =
            new ConditionalWeakTable<Control, LayoutState>();

        internal static void Enable(Control root, int authoredDpi = 0)
        {
            if (root == null || root.IsDisposed)
            {
                return; // cannot realize sizes on disposed/null control
            }

            // authoredDpi is the DPI the current pixel values were laid out at. Without it, the
            // control's current DPI is assumed, so sizes already at that DPI are divided back to
            // 96.
            int captureDpi = (authoredDpi > 0) ? authoredDpi
                           : (GetDeviceDpi(root) > 0 ? GetDeviceDpi(root) : LogicalDpi);
            // Baselines are captured here, before any Apply pass, so they reflect the sizes as
            // laid out at captureDpi.
            RegisterTree(root, captureDpi);

            // Apply is queued instead of run directly, so it runs after the handle and layout
            // settle; HandleCreated can fire again after handle recreation. A top-level form
            // raises DpiChanged instead of DpiChangedAfterParent.
            root.HandleCreated += (s, e) => QueueApply(root);
            AddDpiChangedAfterParent(root, (s, e) => QueueApply(root));
            if (root is Form form) AddDpiChanged(form, () => QueueApply(root));
        }

        private static void RegisterTree(Control control, int captureDpi)
        {
            if (control == null || control.IsDisposed)
                return;

            // Buttons in the tree, and buttons added later through the ControlAdded hook, get a
            // hand cursor as a side effect of registration.
            if (control is Button)
            {
                control.Cursor = Cursors.Hand;
            }

            LayoutState state;
            // A control that is already registered keeps its first baseline; registering it again
            // never recaptures it.
            if (!states.TryGetValue(control, out state))
            {
                state = new LayoutState(control, captureDpi);
                states.Add(control, state);
            }

            // The flag stops a second Enable on the same tree from adding a duplicate ControlAdded
            // handler.
            if (!state.ControlAddedHooked)
            {
                state.ControlAddedHooked = true;
                control.ControlAdded += (s, e) =>
                {
                    if (e.Control is Button addedButton)
                        addedButton.Cursor = Cursors.Hand;
                    // Inherit the nearest existing baseline when a control is added later.
                    int inheritedDpi = GetDeviceDpi(control) > 0 ? GetDeviceDpi(control) : captureDpi;
                    // This only records the new child's baseline. Nothing rescales the child until
                    // an Apply pass runs with a DPI different from the last one applied.
                    RegisterTree(e.Control, inheritedDpi);
                };
            }

            // Recursion covers the whole existing subtree with the same capture DPI.
            foreach (Control child in control.Controls)
                RegisterTree(child, captureDpi);
        }

        private static void QueueApply(Control root)
        {
            // This check comes before BeginInvoke because BeginInvoke needs a live handle; the
            // catch covers a handle that is lost in between.
            if (root.IsDisposed || !root.IsHandleCreated)
            {
                return;
            }
            try
            {
                root.BeginInvoke(new MethodInvoker(() => Apply(root)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static void Apply(Control root)
        {
            if (root.IsDisposed || !root.IsHandleCreated)
            {
                return;
            }
            int currentDpi = GetDeviceDpi(root) > 0 ? GetDeviceDpi(root) : LogicalDpi;
            LayoutState state;
            // A root never passed to Enable is registered here, taking its current pixel sizes at
            // the current DPI as its baseline.
            if (!states.TryGetValue(root, out state))
            {
                RegisterTree(root, currentDpi);
                states.TryGetValue(root, out state);
            }
            // Skipping when the DPI matches the last pass keeps repeated HandleCreated events from
            // reapplying the same scale. LastAppliedDpi starts at 96 but HasApplied starts false,
            // so the first pass always runs.
            if (state.HasApplied && state.LastAppliedDpi == currentDpi)
            {
                return;
            }

            // Example: 120 DPI gives a ratio of 1.25, so a logical 80x24 button becomes 100x30.
            float ratio = currentDpi / (float)LogicalDpi;
            // Layout of the root is suspended during the tree walk, so the root lays out when
            // ResumeLayout(true) runs rather than after each change to it.
            root.SuspendLayout();
            try
            {
                ApplyTree(root, ratio, true);
                // State is recorded only after ApplyTree returns; if it throws, the next queued
                // pass tries again.
                state.LastAppliedDpi = currentDpi;
                state.HasApplied = true;
            }
            finally
            {
                root.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Per-control baseline in 96-DPI pixels, captured once at registration, plus the last
        /// applied DPI and bookkeeping flags. The type-specific lists and fields stay empty or zero
        /// for controls of other types.
        /// </summary>
        private sealed class LayoutState
        {
            internal readonly Size Size;
            internal readonly Point Location;
            internal readonly Padding Padding;
            internal readonly Padding Margin;
            internal readonly Size MinimumSize;
            internal readonly Size MaximumSize;
            internal readonly List<RowStyle> Rows = new List<RowStyle>();
            internal readonly List<ColumnStyle> Columns = new List<ColumnStyle>();
            internal readonly SplitMetrics Split;
            internal readonly int GridHeaderHeight;
            internal readonly int GridRowHeight;
            internal readonly List<int> GridColumnWidths = new List<int>();
            internal readonly List<int> GridColumnMinimumWidths = new List<int>();
            internal readonly int DropDownWidth;
            internal int LastAppliedDpi = LogicalDpi;
            internal int LastGridHeaderHeight;
            internal int LastGridRowHeight;
            internal bool HasApplied;
            internal bool ControlAddedHooked;
            internal LayoutState(Control control, int captureDpi)
            {
                Size = ToLogical(control.Size, captureDpi);
                Location = ToLogical(control.Location, captureDpi);
                Padding = ToLogical(control.Padding, captureDpi);
                Margin = ToLogical(control.Margin, captureDpi);
                MinimumSize = ToLogical(control.MinimumSize, captureDpi);
                MaximumSize = ToLogical(control.MaximumSize, captureDpi);
                TableLayoutPanel table = control as TableLayoutPanel;
                if (table != null)
                {
                    foreach (RowStyle row in table.RowStyles)
                    {
                        // Only Absolute rows are converted. Percent and AutoSize values are kept
                        // as they are because they are not pixels.
                        Rows.Add(new RowStyle(row.SizeType,
                            row.SizeType == SizeType.Absolute
                                ? ToLogical((int)Math.Round(row.Height), captureDpi)
                                : row.Height));
                    }
                    foreach (ColumnStyle column in table.ColumnStyles)
                    {
                        Columns.Add(new ColumnStyle(column.SizeType,
                            column.SizeType == SizeType.Absolute
                                ? ToLogical((int)Math.Round(column.Width), captureDpi)
                                : column.Width));
                    }
                }

                SplitContainer split = control as SplitContainer;
                if (split != null)
                {
                    Split = new SplitMetrics(ToLogical(split.SplitterWidth, captureDpi),
                        ToLogical(split.Panel1MinSize, captureDpi),
                        ToLogical(split.Panel2MinSize, captureDpi),
                        ToLogical(split.SplitterDistance, captureDpi));
                }

                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    GridHeaderHeight = ToLogical(grid.ColumnHeadersHeight, captureDpi);
                    GridRowHeight = ToLogical(grid.RowTemplate.Height, captureDpi);
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        // -1 marks a column whose width is managed by auto-size; Apply then leaves
                        // that width to the grid.
                        GridColumnWidths.Add(column.AutoSizeMode == DataGridViewAutoSizeColumnMode.None ? ToLogical(column.Width, captureDpi) : -1);
                        GridColumnMinimumWidths.Add(ToLogical(column.MinimumWidth, captureDpi));
                    }
                }

                ComboBox combo = control as ComboBox;
                // 0 means no drop-down width was recorded, and Apply then leaves DropDownWidth
                // unchanged.
                DropDownWidth = combo == null || combo.DropDownWidth <= 0
                    ? 0
                    : ToLogical(combo.DropDownWidth, captureDpi);
            }
        }
        /// <summary>
        /// Logical splitter width, panel minimums and splitter distance for a SplitContainer.
        /// </summary>
        private sealed class SplitMetrics
        {
            internal readonly int Width;
            internal readonly int Panel1Min;
            internal readonly int Panel2Min;
            internal readonly int Distance;
            internal SplitMetrics(int width, int panel1Min, int panel2Min, int distance) { Width = width; Panel1Min = panel1Min; Panel2Min = panel2Min; Distance = distance; }
        }

        /// <summary>
        /// Rescales one control and then its descendants by ratio. With useBaseline, the source
        /// values are the stored logical baselines; otherwise the control's current values are
        /// multiplied by ratio.
        /// </summary>
        private static void ApplyTree(Control control, float ratio, bool useBaseline)
        {
            LayoutState state;
            // A control that was added without registration is captured at its current DPI before
            // being scaled.
            if (!states.TryGetValue(control, out state))
            {
                state = new LayoutState(control, GetDeviceDpi(control) > 0 ? GetDeviceDpi(control) : LogicalDpi);
                states.Add(control, state);
            }

            Padding sourcePadding = useBaseline ? state.Padding : control.Padding;
            Padding sourceMargin  = useBaseline ? state.Margin  : control.Margin;
            control.Padding = Scale(sourcePadding, ratio);
            control.Margin  = Scale(sourceMargin,  ratio);

            Size originalMinimum = useBaseline ? state.MinimumSize : control.MinimumSize;
            Size originalMaximum = useBaseline ? state.MaximumSize : control.MaximumSize;
            // Empty minimum or maximum sizes mean no limit and stay empty; a zero width or height
            // stays 0.
            control.MinimumSize = ScaleOptional(originalMinimum, ratio);
            control.MaximumSize = ScaleOptional(originalMaximum, ratio);

            // Auto-sized controls compute their own size, so only their padding, margin and size
            // limits are scaled.
            if (!control.AutoSize)
            {
                Size scaledSize = Scale(useBaseline ? state.Size : control.Size, ratio);
                switch (control.Dock)
                {
                    // A filled control takes its size from its parent, and a control docked to an
                    // edge sets only the dimension across the dock.
                    case DockStyle.Fill:
                        break;
                    case DockStyle.Top:
                    case DockStyle.Bottom:
                        control.Height = scaledSize.Height;
                        break;
                    case DockStyle.Left:
                    case DockStyle.Right:
                        control.Width = scaledSize.Width;
                        break;
                    default:
                        control.Size = scaledSize;
                        break;
                }
            }

            // Forms keep their screen position, and docked controls are positioned by their
            // parent.
            if (!(control is Form) && control.Dock == DockStyle.None)
            {
                control.Location = Scale(useBaseline ? state.Location : control.Location, ratio);
            }

            TableLayoutPanel table = control as TableLayoutPanel;
            if (table != null)
            {
                int rowCount = Math.Min(table.RowStyles.Count, state.Rows.Count);
                for (int i = 0; i < rowCount; i++)
                {
                    // With useBaseline every stored row is revisited, so a row switched away from
                    // Absolute at runtime is set back to Absolute from the baseline.
                    if (table.RowStyles[i].SizeType != SizeType.Absolute && !useBaseline) continue;
                    RowStyle original = state.Rows[i];
                    // Rows that were not Absolute when captured hold percentages or auto sizes and
                    // are left to the table.
                    if (original.SizeType != SizeType.Absolute)
                    {
                        continue;
                    }
                    table.RowStyles[i].SizeType = SizeType.Absolute;
                    table.RowStyles[i].Height = ScaleDimension(useBaseline ? original.Height : table.RowStyles[i].Height, ratio);
                }

                int columnCount = Math.Min(table.ColumnStyles.Count, state.Columns.Count);
                for (int i = 0; i < columnCount; i++)
                {
                    if (table.ColumnStyles[i].SizeType != SizeType.Absolute && !useBaseline) continue;
                    ColumnStyle original = state.Columns[i];
                    if (original.SizeType != SizeType.Absolute)
                    {
                        continue;
                    }
                    table.ColumnStyles[i].SizeType = SizeType.Absolute;
                    table.ColumnStyles[i].Width = ScaleDimension(useBaseline ? original.Width : table.ColumnStyles[i].Width, ratio);
                }
            }

            SplitContainer split = control as SplitContainer;
            if (split != null)
            {
                SplitMetrics stateMetrics = state.Split;
                // Example at ratio 1.5: a logical splitter 4 wide becomes 6. The minimums are then
                // capped so Panel1MinSize fits in the free length and Panel2MinSize fits in what
                // remains.
                split.SplitterWidth = Math.Max(1, (int)Math.Round((useBaseline ? stateMetrics.Width : split.SplitterWidth) * ratio));
                int available = (split.Orientation == Orientation.Vertical
                    ? split.ClientSize.Width
                    : split.ClientSize.Height) - split.SplitterWidth;
                int p1 = Math.Max(0, (int)Math.Round((useBaseline ? stateMetrics.Panel1Min : split.Panel1MinSize) * ratio));
                int p2 = Math.Max(0, (int)Math.Round((useBaseline ? stateMetrics.Panel2Min : split.Panel2MinSize) * ratio));
                // When the container has no room yet (available is 0 or less), the scaled minimums
                // are set without capping.
                if (available > 0)
                {
                    p1 = Math.Min(p1, available);
                    p2 = Math.Min(p2, available - p1);
                }

                // Panel1MinSize is assigned before the distance is computed, so the Math.Max below
                // reads the new minimum.
                split.Panel1MinSize = p1;
                split.Panel2MinSize = p2;
                int distance = Math.Max(split.Panel1MinSize, (int)Math.Round((useBaseline ? stateMetrics.Distance : split.SplitterDistance) * ratio));

                // Example: a client width of 500, a splitter of 6 and a Panel2MinSize of 100 give
                // a limit of 394, so a scaled distance of 450 is cut to 394. If the limit is below
                // Panel1MinSize, the distance is left as it is.
                int limit = (split.Orientation == Orientation.Vertical ? split.ClientSize.Width : split.ClientSize.Height)
                    - split.SplitterWidth - split.Panel2MinSize;
                if (limit >= split.Panel1MinSize)
                {
                    split.SplitterDistance = Math.Min(distance, limit);
                }
            }

            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                // Under useBaseline, a zero baseline header height leaves the grid's current
                // height in place.
                if (useBaseline && state.GridHeaderHeight > 0)
                {
                    grid.ColumnHeadersHeight = Math.Max(1, (int)Math.Round(state.GridHeaderHeight * ratio));
                }
                else if (!useBaseline)
                {
                    grid.ColumnHeadersHeight = Math.Max(1, (int)Math.Round(grid.ColumnHeadersHeight * ratio));
                }

                if (useBaseline && state.GridRowHeight > 0)
                {
                    grid.RowTemplate.Height = Math.Max(1, (int)Math.Round(state.GridRowHeight * ratio));
                }
                else if (!useBaseline)
                {
                    grid.RowTemplate.Height = Math.Max(1, (int)Math.Round(grid.RowTemplate.Height * ratio));
                }

                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    DataGridViewColumn column = grid.Columns[i];
                    // A column added after registration takes its first-seen width as its logical
                    // baseline, so later changes scale from it instead of compounding.
                    if (useBaseline && i >= state.GridColumnWidths.Count)
                        state.GridColumnWidths.Add(column.AutoSizeMode == DataGridViewAutoSizeColumnMode.None ? column.Width : -1);
                    // An index past the stored lists yields -1, meaning no baseline. A column
                    // added later has no minimum-width entry, so its MinimumWidth is not scaled.
                    int originalWidth = i < state.GridColumnWidths.Count ? state.GridColumnWidths[i] : -1;
                    int originalMinimumWidth = i < state.GridColumnMinimumWidths.Count ? state.GridColumnMinimumWidths[i] : -1;
                    if (originalMinimumWidth > 0)
                    {
                        column.MinimumWidth = Math.Max(1, (int)Math.Round(originalMinimumWidth * ratio));
                    }
                    // Width is set after MinimumWidth, so the Math.Max uses the scaled minimum.
                    if (useBaseline && originalWidth > 0)
                    {
                        column.Width = Math.Max(column.MinimumWidth, (int)Math.Round(originalWidth * ratio));
                    }
                    else if (!useBaseline || originalWidth <= 0)
                    {
                        // Without a baseline, fixed-width columns scale from their current width,
                        // and auto-sized columns are skipped.
                        if (column.AutoSizeMode == DataGridViewAutoSizeColumnMode.None)
                        {
                            column.Width = Math.Max(column.MinimumWidth, (int)Math.Round(column.Width * ratio));
                        }
                    }
                }
            }

            ComboBox combo = control as ComboBox;
            if (combo != null && state.DropDownWidth > 0)
            {
                // The drop-down list is never narrower than the combo box itself.
                combo.DropDownWidth = Math.Max(combo.Width, (int)Math.Round(state.DropDownWidth * ratio));
            }

            // These are recorded for every control; non-grid controls store 0.
            state.LastGridHeaderHeight = grid == null ? 0 : grid.ColumnHeadersHeight;
            state.LastGridRowHeight = grid == null ? 0 : grid.RowTemplate.Height;

            // Children are visited depth-first, after the parent's own values have been set.
            foreach (Control child in control.Controls)
            {
                ApplyTree(child, ratio, useBaseline);
            }
        }

        private static Padding Scale(Padding value, float ratio)
        {
            return new Padding(
                ScaleNonNegative(value.Left, ratio),
                ScaleNonNegative(value.Top, ratio),
                ScaleNonNegative(value.Right, ratio),
                ScaleNonNegative(value.Bottom, ratio));
        }

        private static int ScaleNonNegative(int value, float ratio)
        {
            // Example: 3 at ratio 1.25 is 3.75, which rounds to 4; negative results clamp to 0.
            return Math.Max(0, (int)Math.Round(value * ratio));
        }

        private static int ScaleDimension(float value, float ratio)
        {
            // Unlike Scale(Size), a non-positive dimension maps to 0, so a zero that means no
            // limit survives scaling.
            return value <= 0f ? 0 : Math.Max(1, (int)Math.Round(value * ratio));
        }

        private static Size ScaleOptional(Size value, float ratio)
        {
            return value.IsEmpty ? Size.Empty : new Size(ScaleDimension(value.Width, ratio), ScaleDimension(value.Height, ratio));
        }

        private static int ToLogical(int value, int dpi)
        {
            // The divisor is at least 96, so values captured below 96 DPI are kept unchanged
            // rather than enlarged. Example: 150 pixels at 144 DPI gives 150*96/144 = 100 logical
            // pixels.
            return (int)Math.Round(value * LogicalDpi / (double)Math.Max(LogicalDpi, dpi));
        }

        private static Size ToLogical(Size value, int dpi)
        {
            // Empty sizes stay empty, so an unset MinimumSize or MaximumSize never turns into a
            // limit.
            return value.IsEmpty ? Size.Empty : new Size(ToLogical(value.Width, dpi), ToLogical(value.Height, dpi));
        }

        private static Point ToLogical(Point value, int dpi)
        {
            return new Point(ToLogical(value.X, dpi), ToLogical(value.Y, dpi));
        }

        private static Padding ToLogical(Padding value, int dpi)
        {
            return new Padding(ToLogical(value.Left, dpi), ToLogical(value.Top, dpi), ToLogical(value.Right, dpi), ToLogical(value.Bottom, dpi));
        }

        private static Size Scale(Size value, float ratio)
        {
            // Each side is at least 1, so a size never collapses to zero at small ratios.
            return new Size(
                Math.Max(1, (int)Math.Round(value.Width * ratio)),
                Math.Max(1, (int)Math.Round(value.Height * ratio)));
        }

        private static Point Scale(Point value, float ratio)
        {
            // Coordinates can be negative and are not clamped.
            return new Point((int)Math.Round(value.X * ratio), (int)Math.Round(value.Y * ratio));
        }
    }
}
