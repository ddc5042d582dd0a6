/*
 * Holds two WinForms pieces. The first is a ComboBox subclass that can hold its drop-down list to
 * the control's own width, and that repaints itself and a few ancestor controls after resize,
 * enable, close and reparent events. Those repaints are merged into one pending BeginInvoke. The
 * second is a small modal dialog that asks the user for a wavelength unit. Its static TrySelect
 * returns "nm" or "µm" only when the user confirms.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraComboBox : ComboBox
    {
        /// <summary>
        /// True while a refresh is queued, so bursts of events produce a single repaint.
        /// </summary>
        private bool visualRefreshPending;
        const int CbSetDroppedWidth = 0x0160;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

        internal event EventHandler VisualStateChanged;

        /// <summary>
        /// Off by default; while it is false, ApplyDropDownWidthConstraint does nothing.
        /// </summary>
        internal bool ConstrainDropDownWidth { get; set; }

        /// <summary>
        /// Sets the width both through the WinForms property and through a native message, using at
        /// least 1 pixel. If the native call is missing, that failure is swallowed, and the
        /// property assignment alone still applies.
        /// </summary>
        internal void ApplyDropDownWidthConstraint()
        {
            if (!ConstrainDropDownWidth || !IsHandleCreated || IsDisposed) return;
            int width = Math.Max(Width, 1);
            DropDownWidth = width;
            try { SendMessage(Handle, CbSetDroppedWidth, (IntPtr)width, IntPtr.Zero); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        protected override void OnDropDown(EventArgs e)
        {
            // Windows can size a listbox from its largest item when the dropdown is created. Constrain it
            // both before paint and again via message because some themes defer listbox creation briefly.
            ApplyDropDownWidthConstraint();
            base.OnDropDown(e);
            ApplyDropDownWidthConstraint();
            if (!IsHandleCreated || IsDisposed) return;
            // The third attempt is queued to run after the current message. It is skipped when the
            // handle is gone, and an invoke failure during teardown is ignored.
            try { BeginInvoke(new MethodInvoker(ApplyDropDownWidthConstraint)); }
            catch (InvalidOperationException) { }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ApplyDropDownWidthConstraint();
            ScheduleVisualRefresh();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // This event is raised only for Enabled changes and fires before the repaint is
            // queued.
            VisualStateChanged?.Invoke(this, EventArgs.Empty);
            ScheduleVisualRefresh();
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            base.OnDropDownClosed(e);
            ScheduleVisualRefresh();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Clears the flag before the repaint runs, so later events can queue a new one. It also
        /// clears the flag if BeginInvoke throws, so that one failure does not block refreshes from
        /// then on.
        /// </summary>
        private void ScheduleVisualRefresh()
        {
            if (!IsHandleCreated || IsDisposed || visualRefreshPending) return;
            visualRefreshPending = true;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    visualRefreshPending = false;
                    RefreshVisualTree();
                }));
            }
            catch (InvalidOperationException) { visualRefreshPending = false; }
        }

        /// <summary>
        /// Invalidates and repaints at once this control and up to five parent controls, six levels
        /// in all. It stops at the first disposed control.
        /// </summary>
        private void RefreshVisualTree()
        {
            if (IsDisposed) return;
            Control current = this;
            for (int depth = 0; depth < 6 && current != null; current = current.Parent, depth++)
            {
                if (current.IsDisposed) return;
                current.Invalidate(true);
                current.Update();
            }
        }
    }

    internal sealed class LumetraWavelengthUnitDialog : Form
    {
        /// <summary>
        /// Remains null unless the OK button is clicked.
        /// </summary>
        private string selectedUnit;

        private LumetraWavelengthUnitDialog()
        {
            Text = "파장 단위 확인";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(390, 184);
            // DPI auto-scaling from a 96-DPI design base, so the fixed pixel positions below scale
            // on high-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LumetraTheme.AppBackground;
            ForeColor = LumetraTheme.Text;
            Font = new Font("Segoe UI", 9F);

            var message = new Label
            {
                AutoSize = false,
                Location = new Point(20, 18),
                Size = new Size(350, 51),
                Text = "영상 헤더에 wavelength units 정보가 없습니다.\r\n기본지수의 목표 파장과 일치하도록 단위를 선택하세요.",
                ForeColor = LumetraTheme.Text,
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Nanometres start selected, so pressing OK straight away picks "nm".
            var nm = CreateOption("nm (나노미터)", new Point(24, 78), true);
            var um = CreateOption("µm (마이크로미터)", new Point(186, 78), false);
            var ok = CreateButton("적용", new Point(180, 132), LumetraTheme.Accent);
            // Reads the radio state only on OK. Setting DialogResult closes the modal dialog.
            ok.Click += (sender, args) =>
            {
                selectedUnit = nm.Checked ? "nm" : "µm";
                DialogResult = DialogResult.OK;
            };
            var cancel = CreateButton("취소", new Point(278, 132), LumetraTheme.Titlebar);
            // Cancel closes through DialogResult; CancelButton below makes Escape do the same.
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(message);
            Controls.Add(nm);
            Controls.Add(um);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            LumetraDpiMetrics.Enable(this, 0);
        }

        /// <summary>
        /// Returns true and "nm" or "µm" only when OK closes the dialog. Cancel, Escape or the
        /// close box give false and null. The using block disposes the dialog in both cases.
        /// </summary>
        internal static bool TrySelect(IWin32Window owner, out string unit)
        {
            using (var dialog = new LumetraWavelengthUnitDialog())
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                {
                    unit = dialog.selectedUnit;
                    return true;
                }
            unit = null;
            return false;
        }

        private static RadioButton CreateOption(string text, Point location, bool isChecked)
        {
            return new RadioButton
            {
                AutoSize = true,
                Location = location,
                Text = text,
                Checked = isChecked,
                ForeColor = LumetraTheme.Text,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9F)
            };
        }

        private static Button CreateButton(string text, Point location, Color backColor)
        {
            return new Button
            {
                Text = text,
                Size = new Size(88, 30),
                Location = location,
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = LumetraTheme.Text,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                FlatAppearance = { BorderColor = LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover }
            };
        }
    }
}
