/*
 * Builds a fixed-size modal form with an explanatory label, two check boxes that both start
 * checked, and Save and Cancel buttons. Only the Save click copies the box states into Options
 * before closing with OK. Cancel, Escape or the close box leave Options null, so callers should
 * read it only after an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Modal choice of the SAM images saved beside the class image. Options is set when the user
    /// confirms and stays readable after the dialog is disposed.
    /// </summary>
    internal sealed class LumetraEnviExportOptionsDialog : Form
    {
        internal LumetraEnviExportOptionsDialog()
        {
            Text = "분류 결과 ENVI 저장";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(390, 196);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LumetraTheme.AppBackground;
            ForeColor = LumetraTheme.Text;
            Font = new Font("Segoe UI", 9F);

            var message = new Label
            {
                AutoSize = false,
                Location = new Point(20, 18),
                Size = new Size(350, 40),
                Text = "클래스 영상(_class)은 항상 저장됩니다.\r\n함께 저장할 결과를 선택하세요.",
                ForeColor = LumetraTheme.Text,
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var rule = CreateOption("Rule 영상 (_rule, 클래스별 스펙트럼 각)", new Point(24, 68));
            var minimumAngle = CreateOption("최소 각도 영상 (_minangle)", new Point(24, 96));
            var ok = CreateButton("저장", new Point(180, 144), LumetraTheme.Accent);
            // Copies the check states into a plain options object at click time, so the result no
            // longer depends on the form's controls.
            ok.Click += (sender, args) =>
            {
                Options = new LumetraClassificationEnviOptions(rule.Checked, minimumAngle.Checked);
                // Setting DialogResult closes the modal form; it comes after Options, so a caller
                // that sees OK always finds Options filled.
                DialogResult = DialogResult.OK;
            };
            var cancel = CreateButton("취소", new Point(278, 144), LumetraTheme.Titlebar);
            // A button's DialogResult closes the form by itself, so Cancel needs no handler and
            // leaves Options null.
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(message);
            Controls.Add(rule);
            Controls.Add(minimumAngle);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter raises ok's Click, so Options is set the same way as with a mouse click;
            // Escape acts as cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            LumetraDpiMetrics.Enable(this, 0);
        }

        /// <summary>
        /// Null until Save is clicked; the private setter leaves the Save handler as the only
        /// writer.
        /// </summary>
        internal LumetraClassificationEnviOptions Options { get; private set; }

        private static CheckBox CreateOption(string text, Point location)
        {
            // Both options start checked, so pressing Enter at once saves the class, rule and
            // minimum-angle images.
            return new CheckBox
            {
                AutoSize = true,
                Location = location,
                Text = text,
                Checked = true,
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
