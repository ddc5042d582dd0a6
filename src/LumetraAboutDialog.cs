/*
 * Builds a fixed-size information window entirely in its constructor. It shows a toolbar-coloured
 * header band with the product title, then labels for the assembly's file version, the current
 * licence status and a one-line feature summary, and a single close button. Nothing is updated
 * after construction, so the licence text is the status current when the dialog is created.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Modal "프로그램 정보" window: product name, file version and the licence status.
    /// </summary>
    internal sealed class LumetraAboutDialog : Form
    {
        internal LumetraAboutDialog()
        {
            Text = "프로그램 정보";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 228);
            // Dpi scaling from 96 means the sizes and positions below are given as 96-DPI pixels.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LumetraTheme.AppBackground;
            ForeColor = LumetraTheme.Text;
            Font = LumetraTypography.Body;

            // The version shown is the file version, the one the licence check compares.
            string version = typeof(LumetraAboutDialog).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "unknown";
            // The header band takes its width from ClientSize, which must therefore be set before
            // this line.
            var header = new Panel { Location = Point.Empty, Size = new Size(ClientSize.Width, 76), BackColor = LumetraTheme.Toolbar };
            header.Controls.Add(new Label { Text = "Lumetra", Font = LumetraTypography.BrandTitle, ForeColor = LumetraTheme.Text, Location = new Point(22, 13), AutoSize = true });
            header.Controls.Add(new Label { Text = "Hyperspectral Workspace", Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.MutedText, Location = new Point(23, 46), AutoSize = true });
            Controls.Add(header);
            Controls.Add(new Label { Text = "버전 " + version, Location = new Point(24, 92), AutoSize = true, Font = LumetraTypography.FieldLabel, ForeColor = LumetraTheme.Text });
            // Licence status is read once, here, from LumetraLicenseService.Current.
            Controls.Add(new Label
            {
                Text = "라이선스: " + LumetraLicenseService.StatusText(LumetraLicenseService.Current),
                Location = new Point(24, 118), Size = new Size(372, 20), AutoEllipsis = true,
                Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.AccentLight
            });
            Controls.Add(new Label
            {
                Text = "ENVI 초분광 영상의 표시, ROI 스펙트럼, 반사율 보정, 색좌표, 분광지수와 SAM 분류",
                Location = new Point(24, 142), Size = new Size(372, 36),
                Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.MutedText
            });
            // DialogResult.Cancel closes the dialog when clicked and ends ShowDialog with Cancel.
            var closeButton = new LumetraFlatButton
            {
                Text = "닫기", Location = new Point(296, 186), Size = new Size(100, 31),
                BackColor = LumetraTheme.Titlebar, ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.ActionButton, FlatStyle = FlatStyle.Flat, CornerRadius = 5,
                FlatAppearance = { BorderColor = LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover },
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(closeButton);
            // Both Enter and Escape act as the close button.
            AcceptButton = closeButton;
            CancelButton = closeButton;
            LumetraDpiMetrics.Enable(this, LumetraDpiMetrics.LogicalDpi);
        }
    }
}
