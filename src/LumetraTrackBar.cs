/*
 * Drag state runs from a left-button press to a left-button release. The press and each move map
 * the pointer x through SetValueFromPointer. The control holds mouse capture during the drag and
 * takes it back if it is lost while the button is still down.
 */
using System;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    // A TrackBar that takes focus on pointer-down so the keyboard reaches the control,
    // and moves the thumb directly to the pointer while the left button is dragged.
    internal sealed class LumetraTrackBar : TrackBar
    {
        private bool dragActive;

        internal LumetraTrackBar()
        {
            // Lets the Focus calls below take effect and puts the control in the tab order.
            this.SetStyle(ControlStyles.Selectable, true);
            this.TabStop = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && this.CanFocus)
            {
                dragActive = true;
                this.Focus();
                // Captures the mouse so moves outside the bounds still reach OnMouseMove.
                this.Capture = true;
                SetValueFromPointer(e.X);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragActive || (e.Button & MouseButtons.Left) == 0 || this.Width <= 1 || this.Maximum <= this.Minimum)
            {
                return;
            }
            // Capture may have been lost since the press, so it is reacquired before tracking
            // continues.
            if (!this.Capture)
            {
                this.Focus();
                this.Capture = true;
            }
            SetValueFromPointer(e.X);
        }

        private void SetValueFromPointer(int pointerX)
        {
            if (this.Width <= 1 || this.Maximum <= this.Minimum)
            {
                return;
            }
            // The usable track runs from thumbRadius to Width minus six scaled pixels, and the
            // pointer is clamped to it. With scale 1, Width 106, range 0–100 and x 52, the ratio
            // is 47/95, which rounds to 49. Math.Max keeps the divisor at least 1.
            int thumbRadius = LumetraDpiMetrics.Scale(this, 5);
            int travelLeft = thumbRadius;
            int travelRight = Math.Max(thumbRadius + 1, this.Width - LumetraDpiMetrics.Scale(this, 6));
            double ratio = (double)(Math.Max(travelLeft, Math.Min(travelRight, pointerX)) - travelLeft)
                / (travelRight - travelLeft);
            int newValue = this.Minimum + (int)Math.Round((this.Maximum - this.Minimum) * ratio);
            if (newValue != this.Value)
            {
                this.Value = Math.Max(this.Minimum, Math.Min(this.Maximum, newValue));
            }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!dragActive || this.IsDisposed || !this.Enabled || Control.MouseButtons != MouseButtons.Left)
            {
                return;
            }
            // The capture was lost while the left button is still held: restore it,
            // re-checked later in case the button was released in the meantime.
            try
            {
                // Deferred through the message queue. BeginInvoke throws InvalidOperationException
                // when no handle exists, and that case is ignored.
                this.BeginInvoke((MethodInvoker)delegate
                {
                    if (dragActive && !this.IsDisposed && this.Enabled
                        && Control.MouseButtons == MouseButtons.Left)
                    {
                        this.Focus();
                        this.Capture = true;
                    }
                });
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left)
            {
                // Ends the drag so later capture losses are no longer restored.
                dragActive = false;
                this.Capture = false;
            }
        }
    }
}
