using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Lumetra_workspace.Workflows;

namespace Lumetra_workspace
{
    /// <summary>
    /// Modal "성능 설정" window. It shows what ProcessingPerformanceOptions resolves for the current
    /// cube (block lines, workers, available memory) and sets the worker limit that Resolve uses
    /// for the rest of the run.
    /// </summary>
    internal sealed class PerformanceSettingsForm : Form
    {
        private readonly int lines;
        private readonly long extent;
        private readonly Label resolvedLabel;
        private readonly NumericUpDown workerLimit;

        internal PerformanceSettingsForm(int lines, long extent)
        {
            this.lines = lines;
            this.extent = extent;
            Text = "성능 설정";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 236);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LumetraTheme.AppBackground;
            ForeColor = LumetraTheme.Text;
            Font = LumetraTypography.Body;

            Controls.Add(new Label { Text = "현재 영상 기준 처리 설정", Location = new Point(20, 16), AutoSize = true, Font = LumetraTypography.SectionTitle, ForeColor = LumetraTheme.AccentLight });
            resolvedLabel = new Label { Location = new Point(20, 44), Size = new Size(380, 66), Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.Text };
            Controls.Add(resolvedLabel);
            Controls.Add(new Label { Text = "최대 작업 스레드 (0 = 자동)", Location = new Point(20, 126), AutoSize = true, Font = LumetraTypography.FieldLabel, ForeColor = LumetraTheme.Text });
            workerLimit = new NumericUpDown
            {
                Location = new Point(250, 122), Size = new Size(150, 24),
                Minimum = 0, Maximum = Environment.ProcessorCount,
                Value = Math.Max(0, Math.Min(Environment.ProcessorCount, ProcessingPerformanceOptions.WorkerLimit)),
                BackColor = LumetraTheme.Titlebar, ForeColor = LumetraTheme.Text, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(workerLimit);
            Controls.Add(new Label { Text = "변경한 값은 프로그램을 종료할 때까지 보정 처리에 적용됩니다.", Location = new Point(20, 156), Size = new Size(380, 20), AutoEllipsis = true, Font = LumetraTypography.ChartTick, ForeColor = LumetraTheme.MutedText });

            var apply = CreateButton("적용", new Point(192, 192), true);
            apply.Click += (s, e) =>
            {
                ProcessingPerformanceOptions.WorkerLimit = (int)workerLimit.Value;
                LumetraLog.WriteInfo("performance.settings.changed", "workerLimit=" + ProcessingPerformanceOptions.WorkerLimit.ToString(CultureInfo.InvariantCulture));
                DialogResult = DialogResult.OK;
            };
            Controls.Add(apply);
            var close = CreateButton("닫기", new Point(300, 192), false);
            close.DialogResult = DialogResult.Cancel;
            Controls.Add(close);
            AcceptButton = apply;
            CancelButton = close;
            ShowResolvedOptions();
            LumetraDpiMetrics.Enable(this, LumetraDpiMetrics.LogicalDpi);
        }

        private void ShowResolvedOptions()
        {
            ProcessingOptionsSnapshot options = ProcessingPerformanceOptions.Resolve(lines, extent);
            resolvedLabel.Text = string.Format(
                CultureInfo.CurrentCulture,
                "블록 크기: {0:N0}줄 (영상 {1:N0}줄)\r\n작업 스레드: {2}개 (논리 프로세서 {3}개)\r\n사용 가능 메모리: {4:F1} GB",
                options.BlockLines, lines, options.WorkerCount, Environment.ProcessorCount,
                ProcessingPerformanceOptions.GetAvailableMemoryMb() / 1024d);
        }

        private static Button CreateButton(string text, Point location, bool primary)
        {
            return new LumetraFlatButton
            {
                Text = text, Location = location, Size = new Size(100, 31),
                BackColor = primary ? LumetraTheme.Accent : LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = primary ? LumetraTypography.PrimaryAction : LumetraTypography.ActionButton,
                FlatStyle = FlatStyle.Flat,
                CornerRadius = 5,
                FlatAppearance = { BorderColor = primary ? LumetraTheme.AccentLight : LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover }
            };
        }
    }
}
