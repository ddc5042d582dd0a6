/*
 * Shows a modal dialog that previews a reference reflectance file before it is applied to an
 * image. Four drop-down selectors choose the sheet, the data layout, the wavelength unit and the
 * reflectance unit. Any change calls RefreshPreview, which parses the file again, fills the table
 * and chart, and builds a CalibrationBandPlan against the image header to find which image bands
 * the reference covers. SelectedSpectrum is set and Apply enabled only after that whole sequence
 * succeeds. On failure the error text and the raw cells are shown instead, and once shown the
 * dialog is shrunk and moved to fit the screen's working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Lumetra;

namespace Lumetra_workspace
{
    internal sealed class ReflectancePreviewDialog : Form
    {
        private readonly ReflectanceFile file;
        /// <summary>
        /// Stays null whenever the current selector choices fail to parse or plan, so a caller
        /// should read it only after an OK result.
        /// </summary>
        internal ReferenceSpectrum SelectedSpectrum { get; private set; }
        /// <summary>
        /// The selectors are drop-down lists, so only their item indices reach the parser; index 0
        /// of the last three means automatic detection.
        /// </summary>
        private readonly ComboBox sheet = Selector(), orientation = Selector(), waveUnit = Selector(), reflectanceUnit = Selector();
        private readonly DataGridView table;
        private readonly LumetraSpectrumChartHost graph;
        private readonly Label summary;
        private readonly Button apply;
        private readonly EnviHeader imageHeader;
        /// <summary>
        /// RefreshPreview returns at once while this is true; the constructor holds it during
        /// selector setup and then runs one refresh itself.
        /// </summary>
        private bool updating;

        /// <summary>
        /// A non-null previous restores its four selector indices, which must lie within each
        /// list's item range; null selects the first sheet and automatic detection for the rest.
        /// </summary>
        internal ReflectancePreviewDialog(ReflectanceFile file, EnviHeader imageHeader, ReferenceSpectrum previous = null)
        {
            this.file = file;
            this.imageHeader = imageHeader;
            Text = "기준 반사율 파일 확인"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; ClientSize = new Size(1040, 650);
            MinimumSize = new Size(820, 520); AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi; BackColor = LumetraTheme.Panel; ForeColor = LumetraTheme.Text;
            Font = new Font("Segoe UI", 9F); ShowInTaskbar = false; MinimizeBox = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 5, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout); layout.Controls.Add(new Label { Text = "파일: " + file.FileName, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            var options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2 };
            for (int c = 0; c < 4; c++) options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // Labels and selectors pair by position, so label i sits above selector i in column i.
            string[] names = { "시트", "배열 방향", "파장 단위", "반사율 단위" }; ComboBox[] combos = { sheet, orientation, waveUnit, reflectanceUnit };
            for (int i = 0; i < 4; i++)
            {
                options.Controls.Add(new Label { Text = names[i], AutoSize = true }, i, 0);
                options.Controls.Add(combos[i], i, 1);
            }
            layout.Controls.Add(options, 0, 1);
            // The explicit size lets the splitter distance and both minimum panel sizes fit (280 +
            // 6 + 350 is within 990) before docking resizes the container.
            var split = new SplitContainer { Dock = DockStyle.Fill, BackColor = LumetraTheme.Border, SplitterWidth = 6, Size = new Size(990, 350 ), SplitterDistance = 420, Panel1MinSize = 280, Panel2MinSize = 350 };
            layout.Controls.Add(split, 0, 2);
            table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, BackgroundColor = LumetraTheme.Panel, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            table.DefaultCellStyle.BackColor = LumetraTheme.Panel; table.DefaultCellStyle.ForeColor = LumetraTheme.Text; table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 95, 125);
            table.ColumnHeadersDefaultCellStyle.BackColor = LumetraTheme.Titlebar; table.ColumnHeadersDefaultCellStyle.ForeColor = LumetraTheme.Text;
            table.Columns.Add("wave", "파장 (nm)"); table.Columns.Add("original", "원본 반사율"); table.Columns.Add("value", "적용값 (0–1)");
            // Sorting is disabled so rows stay in file order, matching the chart.
            foreach (DataGridViewColumn c in table.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            split.Panel1.Controls.Add(table);
            graph = new LumetraSpectrumChartHost { Dock = DockStyle.Fill };
            split.Panel2.Controls.Add(graph);
            summary = new Label { Dock = DockStyle.Fill, Padding = new Padding(3, 8, 3, 2), ForeColor = LumetraTheme.MutedText }; layout.Controls.Add(summary, 0, 3);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            apply = new Button { Text = "적용", Width = 100, Height = 34, BackColor = Color.FromArgb(0, 169, 213), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = "취소", Width = 100, Height = 34, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
            // Enter also reaches this through AcceptButton, so the check keeps an unparsed
            // spectrum from closing the dialog with OK.
            apply.Click += delegate { if (SelectedSpectrum != null && apply.Enabled) { DialogResult = DialogResult.OK; Close(); } };
            buttons.Controls.Add(apply); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 4); AcceptButton = apply; CancelButton = cancel;
            updating = true; sheet.Items.AddRange(file.Tables.Select(t => t.Name).ToArray()); orientation.Items.AddRange(new object[] { "자동 인식", "세로 2열", "가로 2행" });
            waveUnit.Items.AddRange(new object[] { "자동 인식", "nm", "µm → nm" }); reflectanceUnit.Items.AddRange(new object[] { "자동 인식", "0–1", "% → 0–1" });
            sheet.SelectedIndex = previous?.SheetIndex ?? 0; orientation.SelectedIndex = previous?.Orientation ?? 0;
            waveUnit.SelectedIndex = previous?.WaveUnitChoice ?? 0; reflectanceUnit.SelectedIndex = previous?.ReflectanceUnitChoice ?? 0;
            // Handlers are attached after the initial indices are set, so setup does not trigger
            // four separate refreshes.
            foreach (ComboBox c in combos) c.SelectedIndexChanged += delegate { RefreshPreview(); };
            updating = false; RefreshPreview();
            LumetraDpiMetrics.Enable(this, 0);
            // Keep the preferred size on normal displays, and move/shrink
            // only the floating dialog when it does not fit the working area.
            Shown += delegate { FitToWorkingArea(); };
        }

        /// <summary>
        /// Uses the owner's screen when there is an owner, otherwise the dialog's own; a dialog
        /// that already fits is only moved, never resized.
        /// </summary>
        private void FitToWorkingArea()
        {
            Rectangle work = Screen.FromControl(Owner ?? this).WorkingArea;
            int width = Math.Min(Width, work.Width);
            int height = Math.Min(Height, work.Height);
            if (width != Width || height != Height)
            {
                // Clearing the minimum size is needed because a working area smaller than 820 by
                // 520 could not otherwise shrink the dialog.
                MinimumSize = Size.Empty;
                Size = new Size(width, height);
            }
            // Clamps the position into the working area; when the dialog is as wide as the area,
            // Max falls back to work.Left.
            int x = Math.Max(work.Left, Math.Min(Left, work.Right - Width));
            int y = Math.Max(work.Top, Math.Min(Top, work.Bottom - Height));
            Location = new Point(x, y);
        }

        private static ComboBox Selector() { return new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = LumetraTheme.Titlebar, ForeColor = LumetraTheme.Text, Margin = new Padding(0, 0, 12, 8) }; }

        private void RefreshPreview()
        {
            if (updating) return;
            // Everything is reset first, so an exception below leaves Apply disabled and no stale
            // rows, series or highlight.
            SelectedSpectrum = null; apply.Enabled = false; table.Rows.Clear(); graph.SetSeries(null); graph.SetHighlight(double.NaN, double.NaN);
            try
            {
                // Parse receives the raw selector indices and resolves the automatic choices
                // itself.
                var spectrum = file.Parse(sheet.SelectedIndex, orientation.SelectedIndex, waveUnit.SelectedIndex, reflectanceUnit.SelectedIndex);
                // The header follows the unit Parse detected or was told, not the selector text.
                table.Columns[1].HeaderText = spectrum.InputReflectanceUnit.StartsWith("%") ? "원본 반사율 (%)" : "원본 반사율 (0–1)";
                // Wavelengths and applied values use invariant culture and up to ten significant
                // digits, so the decimal separator does not depend on the system locale.
                for (int i = 0; i < spectrum.Wavelengths.Count; i++) { table.Rows.Add(spectrum.Wavelengths[i].ToString("G10", CultureInfo.InvariantCulture), spectrum.OriginalValues[i], spectrum.Reflectances[i].ToString("G10", CultureInfo.InvariantCulture)); }
                graph.SetSeries(new[] { new SpectrumSeriesData("기준 반사율 · 선형 보간", Color.FromArgb(0, 187, 226), spectrum.Wavelengths.ToArray(), spectrum.Reflectances.ToArray()) });
                // The plan picks the image bands the reference spectrum covers; the multiplier
                // scales header wavelengths to the nanometre values shown, and Min or Max on an
                // empty band list throws, which sends control to the catch block.
                CalibrationBandPlan plan = CalibrationBandPlan.Create(imageHeader, spectrum, 1.0);
                double multiplier = CalibrationBandPlan.WavelengthMultiplier(imageHeader.WavelengthUnit);
                double outMin = plan.SourceBands.Min(b => imageHeader.Wavelength[b] * multiplier), outMax = plan.SourceBands.Max(b => imageHeader.Wavelength[b] * multiplier);
                graph.SetHighlight(outMin, outMax);
                summary.ForeColor = LumetraTheme.Text;
                // The excluded count is image bands minus planned bands, for example 224 bands
                // with 200 planned reports 24 excluded.
                summary.Text = string.Format(CultureInfo.InvariantCulture, "기준: {0:G8}–{1:G8} nm / {2}개 · {3}\n영상: {4:G8}–{5:G8} nm / {6}밴드 → 출력: {7:G8}–{8:G8} nm / {9}밴드 ({10}개 제외)\n선형 보간 · 원본 밴드 간격 유지 · 음영: 출력 파장 영역\n{11}",
                    spectrum.Wavelengths.First(), spectrum.Wavelengths.Last(), spectrum.Wavelengths.Count, (spectrum.Layout == "vertical" ? "세로 2열" : "가로 2행") + " · " + (spectrum.InputReflectanceUnit.StartsWith("%") ? "% → 0–1" : "0–1"),
                    imageHeader.Wavelength.Min() * multiplier, imageHeader.Wavelength.Max() * multiplier, imageHeader.Bands,
                    outMin, outMax, plan.SourceBands.Length, imageHeader.Bands - plan.SourceBands.Length, spectrum.Notes);
                // Reached only after parsing, charting and planning all succeed.
                SelectedSpectrum = spectrum; apply.Enabled = true;
            }
            catch (Exception ex)
            {
                // The error message replaces the summary in a warning colour, while Apply stays
                // disabled from the reset above.
                summary.ForeColor = Color.FromArgb(255, 190, 110); summary.Text = ex.Message;
                // Raw cells are listed only if parsing failed before any row was added; the layout
                // is horizontal when chosen explicitly, or in automatic mode when the sheet has
                // exactly two rows and more than two columns, so a 2 by 300 sheet gives 300 rows,
                // capped at 10000.
                if (table.Rows.Count == 0 && sheet.SelectedIndex >= 0) { var raw = file.Tables[sheet.SelectedIndex]; bool horizontal = orientation.SelectedIndex == 2 || (orientation.SelectedIndex == 0 && raw.Rows.Count == 2 && raw.Width > 2); int length = horizontal ? raw.Width : raw.Rows.Count; for (int i = 0; i < Math.Min(length, 10000); i++) table.Rows.Add(horizontal ? raw.Cell(0, i).Text : raw.Cell(i, 0).Text, horizontal ? raw.Cell(1, i).Text : raw.Cell(i, 1).Text, "단위 확인 필요"); }
            }
        }
    }
}
