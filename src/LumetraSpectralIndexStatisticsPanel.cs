/*
 * Builds a docked panel that shows summary statistics and a value histogram for a computed
 * spectral index, and collects scope, ROI and threshold settings for a recalculation. The host
 * feeds it state through SetDocumentKind, SetInteractionState, SetResultContext, SetStatistics,
 * SetRois and ClearContext. Each of these updates the shared flags activeDocument,
 * interactionEnabled and hasResultContext and then re-derives which inputs are enabled. Editing a
 * setting only changes the status text. The recalculate button packages the current inputs into a
 * SpectralIndexStatisticsSettings and raises SettingsChanged, and the host is expected to answer
 * with SetStatistics. The histogram surface draws bins on screen with DPI scaling, or into a
 * bitmap for export.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraSpectralIndexStatisticsPanel : Panel
    {
        private readonly ComboBox scopeCombo;
        private readonly ComboBox roiCombo;
        private readonly CheckBox thresholdCheck;
        private readonly CheckBox thresholdMaskCheck;
        private readonly NumericUpDown thresholdMinimum;
        private readonly NumericUpDown thresholdMaximum;
        private readonly LumetraFlatButton recalculateButton;
        private readonly Label indexValue;
        private readonly Label sourceValue;
        private readonly Label validPixelsValue;
        private readonly Label meanValue;
        private readonly Label medianValue;
        private readonly Label standardDeviationValue;
        private readonly Label minimumMaximumValue;
        private readonly Label percentilesValue;
        private readonly Label thresholdRatioValue;
        private readonly Label statusValue;
        private readonly LumetraIndexHistogramSurface histogram;
        /// <summary>
        /// Which document the host last reported; statistics inputs are enabled only while this is
        /// Analysis.
        /// </summary>
        private DocumentKind activeDocument;
        /// <summary>
        /// True only when the last interaction state was non-null and allowed analysis commands; it
        /// gates every input and the recalculate request.
        /// </summary>
        private bool interactionEnabled;
        /// <summary>
        /// Set while SetRois rebuilds the ROI list, so the combo's own index events do not mark the
        /// settings as changed.
        /// </summary>
        private bool suppressSettingsEvents;
        /// <summary>
        /// True once an index name or a statistics result has been supplied; it decides whether
        /// setting edits and recalculation requests are acted on.
        /// </summary>
        private bool hasResultContext;

        /// <summary>
        /// Raised only from RequestRecalculation, after the interaction, document and context
        /// checks have passed.
        /// </summary>
        internal event Action<SpectralIndexStatisticsSettings> SettingsChanged;

        /// <summary>
        /// Exposes the histogram surface as a plain Control, for callers that only need it as a
        /// Control.
        /// </summary>
        internal Control HistogramExportControl { get { return histogram; } }

        internal LumetraSpectralIndexStatisticsPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.Panel;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            activeDocument = DocumentKind.Original;
            // CreateCombo selects index 0 before the handlers below are attached, so these initial
            // selections raise no settings events; index 1 of this combo means ROI scope.
            scopeCombo = CreateCombo(new[] { "전체 영상", "선택 ROI" });
            roiCombo = CreateCombo(new[] { "ROI 선택" });
            thresholdCheck = new CheckBox { AutoSize = true, Text = "임계값 범위 사용", ForeColor = LumetraTheme.Text, Font = LumetraTypography.BodySmall, Margin = new Padding(0, 0, 6, 0), BackColor = LumetraTheme.Titlebar };
            thresholdMinimum = CreateThresholdInput(-1m);
            thresholdMaximum = CreateThresholdInput(1m);
            thresholdMaskCheck = CreateThresholdOption("범위 외 숨김");
            recalculateButton = CreateRecalculateButton();
            // The handlers are wired before the value labels exist, but they only run on later
            // user edits, by which time statusValue is assigned.
            thresholdCheck.CheckedChanged += delegate { UpdateThresholdState(); MarkSettingsChanged(); };
            thresholdMinimum.ValueChanged += delegate { MarkSettingsChanged(); };
            thresholdMaximum.ValueChanged += delegate { MarkSettingsChanged(); };
            thresholdMaskCheck.CheckedChanged += delegate { MarkSettingsChanged(); };
            scopeCombo.SelectedIndexChanged += delegate { UpdateScopeState(); MarkSettingsChanged(); };
            roiCombo.SelectedIndexChanged += delegate { MarkSettingsChanged(); };
            recalculateButton.Click += delegate { RequestRecalculation(); };
            indexValue = CreateValueLabel("—");
            sourceValue = CreateValueLabel("—");
            validPixelsValue = CreateValueLabel("— / —");
            meanValue = CreateValueLabel("—");
            medianValue = CreateValueLabel("—");
            standardDeviationValue = CreateValueLabel("—");
            minimumMaximumValue = CreateValueLabel("— / —");
            percentilesValue = CreateValueLabel("— / —");
            thresholdRatioValue = CreateValueLabel("미사용");
            statusValue = CreateStatusLabel();
            histogram = new LumetraIndexHistogramSurface { Dock = DockStyle.Fill };
            Controls.Add(BuildLayout());
            // Runs last, once every control exists, to set the initial idle status and histogram
            // messages and the enabled state.
            SetDocumentKind(DocumentKind.Original);
        }

        /// <summary>
        /// Records the document kind and refreshes the enabled state. The idle messages are written
        /// unless the document is Analysis and a result context already exists, so a shown result's
        /// status is kept when switching back to it.
        /// </summary>
        internal void SetDocumentKind(DocumentKind kind)
        {
            activeDocument = kind;
            bool analysis = activeDocument == DocumentKind.Analysis;
            if (!analysis || !hasResultContext)
            {
                statusValue.Text = analysis ? "분석 결과의 통계 데이터를 준비합니다." : "분석 결과 창에서 지수 통계를 확인할 수 있습니다.";
                histogram.Message = analysis ? "지수 계산 후 값 분포를 표시합니다." : "분석 결과를 선택하면 히스토그램을 표시합니다.";
            }
            UpdateControlState();
        }

        /// <summary>
        /// A null state counts as not allowed, so every input and the recalculate button are
        /// disabled.
        /// </summary>
        internal void SetInteractionState(LumetraInteractionState state)
        {
            interactionEnabled = state != null && state.AllowAnalysisCommands;
            UpdateControlState();
        }

        /// <summary>
        /// Shows the index and source names, with a dash for blank values. A context exists only
        /// when the index name is non-blank, but the status and histogram always switch to their
        /// in-progress messages.
        /// </summary>
        internal void SetResultContext(string indexName, string sourceDescription)
        {
            indexValue.Text = string.IsNullOrWhiteSpace(indexName) ? "—" : indexName;
            sourceValue.Text = string.IsNullOrWhiteSpace(sourceDescription) ? "—" : sourceDescription;
            hasResultContext = !string.IsNullOrWhiteSpace(indexName);
            statusValue.Text = "통계 계산 중...";
            histogram.Message = "지수 값 분포를 계산하고 있습니다.";
            UpdateControlState();
        }

        /// <summary>
        /// Resets every summary label to its placeholder and reduces the ROI list to the
        /// placeholder item. It then reapplies the current document kind, which writes the idle
        /// messages because hasResultContext is now false.
        /// </summary>
        internal void ClearContext()
        {
            hasResultContext = false;
            indexValue.Text = "—";
            sourceValue.Text = "—";
            validPixelsValue.Text = "— / —";
            meanValue.Text = medianValue.Text = standardDeviationValue.Text = "—";
            minimumMaximumValue.Text = percentilesValue.Text = "— / —";
            thresholdRatioValue.Text = "미사용";
            SetRois(new RoiDisplayData[0]);
            SetDocumentKind(activeDocument);
        }

        /// <summary>
        /// A null result is ignored and leaves the panel unchanged. Otherwise this marks the
        /// context present, fills every summary row, loads the histogram and replaces the ROI list.
        /// </summary>
        internal void SetStatistics(LumetraSpectralIndexStatisticsResult result, System.Collections.Generic.IList<RoiDisplayData> rois)
        {
            if (result == null) return;
            hasResultContext = true;
            indexValue.Text = result.IndexName;
            // With threshold filtering the row reads pixels used for statistics over valid pixels;
            // otherwise valid pixels over selected pixels.
            validPixelsValue.Text = result.Settings.FilterStatisticsByThreshold
                ? string.Format("{0:N0} / {1:N0}", result.StatisticsPixels, result.ValidPixels)
                : string.Format("{0:N0} / {1:N0}", result.ValidPixels, result.SelectedPixels);
            meanValue.Text = FormatValue(result.Mean);
            medianValue.Text = FormatValue(result.Median);
            standardDeviationValue.Text = FormatValue(result.StandardDeviation);
            minimumMaximumValue.Text = FormatValue(result.Minimum) + " / " + FormatValue(result.Maximum);
            percentilesValue.Text = FormatValue(result.Percentile05) + " / " + FormatValue(result.Percentile95);
            // The ratio is threshold pixels over valid pixels, e.g. 250 of 1000 gives "250
            // (25.0%)"; zero valid pixels shows 0.0% instead of dividing by zero.
            thresholdRatioValue.Text = result.Settings.ThresholdEnabled ? string.Format("{0:N0} ({1:0.0}%)", result.ThresholdPixels, result.ValidPixels == 0 ? 0d : result.ThresholdPixels * 100d / result.ValidPixels) : "미사용";
            statusValue.Text = result.ScopeLabel + (result.Settings.FilterStatisticsByThreshold ? " · 임계값 내 값으로 재계산" : " · 전체 유효값 기준 통계");
            histogram.SetData(result.HistogramBins, result.HistogramMinimum, result.HistogramMaximum);
            SetRois(rois);
            UpdateControlState();
        }

        /// <summary>
        /// Two rows: a fixed 42-pixel strip for scope and ROI selection above a content area that
        /// takes the remaining height.
        /// </summary>
        private Control BuildLayout()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(7, 7, 7, 6),
                Margin = Padding.Empty,
                RowStyles = { new RowStyle(SizeType.Absolute, 42F), new RowStyle(SizeType.Percent, 100F) },
                Controls = { { BuildScopePanel(), 0, 0 }, { BuildContentPanel(), 0, 1 } }
            };
        }

        private Control BuildScopePanel()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 4,
                RowCount = 1,
                Padding = new Padding(7, 5, 7, 5),
                Margin = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 42F),
                    new ColumnStyle(SizeType.Percent, 40F),
                    new ColumnStyle(SizeType.Absolute, 42F),
                    new ColumnStyle(SizeType.Percent, 55F)
                },
                Controls =
                {
                    { CreateFieldLabel("범위"), 0, 0 },
                    { scopeCombo, 1, 0 },
                    { CreateFieldLabel("ROI"), 2, 0 },
                    { roiCombo, 3, 0 }
                }
            };
        }

        /// <summary>
        /// Splits the content 53/47 between the histogram column and the summary column.
        /// </summary>
        private Control BuildContentPanel()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 6, 0, 0),
                Padding = Padding.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 53F), new ColumnStyle(SizeType.Percent, 47F) },
                Controls = { { BuildHistogramPanel(), 0, 0 }, { BuildSummaryPanel(), 1, 0 } }
            };
        }

        private Control BuildHistogramPanel()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(6),
                Margin = new Padding(0, 0, 4, 0),
                RowStyles = { new RowStyle(SizeType.Absolute, 24F), new RowStyle(SizeType.Percent, 100F), new RowStyle(SizeType.Absolute, 68F) },
                Controls = { { CreateHeadingLabel("히스토그램"), 0, 0 }, { histogram, 0, 1 }, { BuildThresholdPanel(), 0, 2 } }
            };
        }

        /// <summary>
        /// Five columns, where column 1 has zero width and column 3 holds the "~" between the two
        /// limits. The second row is filled separately because it needs column spans.
        /// </summary>
        private Control BuildThresholdPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 5,
                RowCount = 2,
                Padding = Padding.Empty,
                Margin = new Padding(0, 4, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 38F),
                    new ColumnStyle(SizeType.Absolute, 0F),
                    new ColumnStyle(SizeType.Percent, 34F),
                    new ColumnStyle(SizeType.Absolute, 18F),
                    new ColumnStyle(SizeType.Percent, 34F)
                },
                RowStyles = { new RowStyle(SizeType.Percent, 50F), new RowStyle(SizeType.Percent, 50F) },
                Controls =
                {
                    { thresholdCheck, 0, 0 },
                    { thresholdMinimum, 2, 0 },
                    { CreateFieldLabel("~"), 3, 0 },
                    { thresholdMaximum, 4, 0 },
                    { thresholdMaskCheck, 0, 1 }
                }
            };
            // The mask option spans columns 0 and 1, and the recalculate button spans columns 2 to
            // 4, beneath the two limits.
            panel.SetColumnSpan(thresholdMaskCheck, 2);
            panel.Controls.Add(recalculateButton, 2, 1);
            panel.SetColumnSpan(recalculateButton, 3);
            return panel;
        }

        private Control BuildSummaryPanel()
        {
            // The summary table has a fixed minimum height inside this auto-scrolling host, so a
            // short panel shows a scrollbar instead of squeezing the rows.
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = LumetraTheme.Titlebar, Padding = Padding.Empty, Margin = new Padding(4, 0, 0, 0) };
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 344,
                MinimumSize = new Size(0, 344),
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(8, 6, 8, 6),
                Margin = Padding.Empty
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            for (int index = 1; index < 10; index += 1)
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, index == 9 ? 38F : 32F));
            AddSummaryRow(panel, 0, "지수", indexValue);
            AddSummaryRow(panel, 1, "계산 기준", sourceValue);
            AddSummaryRow(panel, 2, "유효 픽셀", validPixelsValue);
            AddSummaryRow(panel, 3, "평균", meanValue);
            AddSummaryRow(panel, 4, "중앙값", medianValue);
            AddSummaryRow(panel, 5, "표준편차", standardDeviationValue);
            AddSummaryRow(panel, 6, "최소 / 최대", minimumMaximumValue);
            AddSummaryRow(panel, 7, "5% / 95%", percentilesValue);
            AddSummaryRow(panel, 8, "임계값 비율", thresholdRatioValue);
            statusValue.Margin = new Padding(0, 2, 0, 0);
            panel.Controls.Add(statusValue, 0, 9);
            panel.SetColumnSpan(statusValue, 2);
            scroll.Controls.Add(panel);
            return scroll;
        }

        private static void AddSummaryRow(TableLayoutPanel panel, int row, string label, Control value)
        {
            panel.Controls.Add(CreateFieldLabel(label), 0, row);
            panel.Controls.Add(value, 1, row);
        }

        /// <summary>
        /// Recomputes the enabled state of every input from the shared flags. The ROI combo also
        /// needs ROI scope, and the threshold inputs are handled by UpdateThresholdState.
        /// </summary>
        private void UpdateControlState()
        {
            bool analysis = interactionEnabled && activeDocument == DocumentKind.Analysis;
            scopeCombo.Enabled = analysis;
            roiCombo.Enabled = analysis && scopeCombo.SelectedIndex == 1;
            thresholdCheck.Enabled = analysis;
            // The button depends only on interaction, not on the document kind, so that
            // RequestRecalculation can explain why nothing happens when the wrong document is
            // active.
            recalculateButton.Enabled = interactionEnabled;
            UpdateThresholdState();
        }

        private void UpdateScopeState()
        {
            roiCombo.Enabled = interactionEnabled && activeDocument == DocumentKind.Analysis && scopeCombo.SelectedIndex == 1;
        }

        /// <summary>
        /// The limit inputs and the mask option are usable only while the threshold box is checked
        /// and analysis input is allowed.
        /// </summary>
        private void UpdateThresholdState()
        {
            bool enabled = interactionEnabled && activeDocument == DocumentKind.Analysis && thresholdCheck.Checked;
            thresholdMinimum.Enabled = enabled;
            thresholdMaximum.Enabled = enabled;
            thresholdMaskCheck.Enabled = enabled;
        }

        /// <summary>
        /// Rebuilds the ROI combo while keeping the previous selection where possible. The old
        /// index is clamped into the new range: a previous index of 3 with two new ROIs selects 1,
        /// and a previous -1 selects 0. An empty or null list leaves only the placeholder item.
        /// </summary>
        internal void SetRois(System.Collections.Generic.IList<RoiDisplayData> rois)
        {
            int selectedIndex = roiCombo.SelectedIndex;
            suppressSettingsEvents = true;
            roiCombo.Items.Clear();
            if (rois != null)
            {
                for (int index = 0; index < rois.Count; index += 1)
                    roiCombo.Items.Add(rois[index].Label);
            }
            if (roiCombo.Items.Count == 0) roiCombo.Items.Add("ROI 선택");
            roiCombo.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, roiCombo.Items.Count - 1));
            suppressSettingsEvents = false;
            UpdateScopeState();
        }

        /// <summary>
        /// Edits are ignored during an ROI list rebuild and before any result exists. Otherwise
        /// they only change the status text and never recalculate on their own.
        /// </summary>
        private void MarkSettingsChanged()
        {
            if (suppressSettingsEvents || !hasResultContext) { return; }
            statusValue.Text = "설정 변경됨 · 통계 재계산을 누르세요.";
        }

        /// <summary>
        /// Checks in order interaction, document kind and result context, writing a status message
        /// for the last two failures. Only then does it build the settings and raise
        /// SettingsChanged.
        /// </summary>
        private void RequestRecalculation()
        {
            if (!interactionEnabled) { return; }
            if (activeDocument != DocumentKind.Analysis)
            {
                statusValue.Text = "지수 영상을 선택한 뒤 통계를 재계산하세요.";
                return;
            }
            if (!hasResultContext)
            {
                statusValue.Text = "먼저 지수를 계산하세요.";
                return;
            }
            statusValue.Text = "통계 계산 중...";
            // ROI scope counts only when the ROI combo holds real entries, detected by its first
            // item not being the placeholder text that SetRois adds for an empty list.
            bool roiAvailable = scopeCombo.SelectedIndex == 1 && roiCombo.Items.Count > 0 && roiCombo.Items[0].ToString() != "ROI 선택";
            bool threshold = thresholdCheck.Checked;
            // The ROI index is -1 unless ROI scope applies, the sixth argument is always false,
            // and masking requires the threshold to be on as well.
            SettingsChanged?.Invoke(new SpectralIndexStatisticsSettings(
                roiAvailable,
                roiAvailable ? roiCombo.SelectedIndex : -1,
                threshold,
                (double)thresholdMinimum.Value,
                (double)thresholdMaximum.Value,
                false,
                threshold && thresholdMaskCheck.Checked));
        }

        /// <summary>
        /// Fixed four decimals in the current culture, e.g. 0.5 becomes "0.5000".
        /// </summary>
        private static string FormatValue(double value)
        {
            return value.ToString("0.0000");
        }

        private static ComboBox CreateCombo(string[] values)
        {
            LumetraComboBox combo = new LumetraComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = LumetraTheme.Panel,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.BodySmall,
                Margin = new Padding(0, 1, 0, 1)
            };
            combo.Items.AddRange(values);
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Values have three decimals and step by 0.05, and are limited to ±9999. A value outside
        /// that range raises an exception when it is assigned.
        /// </summary>
        private static NumericUpDown CreateThresholdInput(decimal value)
        {
            return new NumericUpDown
            {
                Dock = DockStyle.Fill,
                DecimalPlaces = 3,
                Increment = 0.05m,
                Minimum = -9999,
                Maximum = 9999,
                Value = value,
                BackColor = LumetraTheme.Panel,
                ForeColor = LumetraTheme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = LumetraTypography.Body,
                Margin = new Padding(1, 0, 1, 0)
            };
        }

        private static LumetraFlatButton CreateRecalculateButton()
        {
            return new LumetraFlatButton
            {
                Dock = DockStyle.Fill,
                Text = "통계 재계산",
                AccessibleName = "선택 조건으로 지수 통계 다시 계산",
                BackColor = LumetraTheme.Accent,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.ActionButton,
                CornerRadius = 5,
                Margin = new Padding(1, 0, 0, 0),
                TabStop = false,
                FlatAppearance = { BorderColor = LumetraTheme.AccentLight, MouseOverBackColor = LumetraTheme.Hover }
            };
        }

        private static CheckBox CreateThresholdOption(string text)
        {
            return new CheckBox
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = LumetraTheme.Titlebar,
                Margin = Padding.Empty
            };
        }

        private static Label CreateHeadingLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, ForeColor = LumetraTheme.Text, Font = LumetraTypography.PanelHeading, TextAlign = ContentAlignment.MiddleLeft };
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, ForeColor = LumetraTheme.MutedText, Font = LumetraTypography.FieldLabel, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(5, 5, 0, 0), AutoEllipsis = true };
        }

        private static Label CreateValueLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, ForeColor = LumetraTheme.Text, Font = LumetraTypography.BodySmall, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        private static Label CreateStatusLabel()
        {
            return new Label { Dock = DockStyle.Fill, ForeColor = LumetraTheme.MutedText, Font = LumetraTypography.BodySmall, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }
    }

    /// <summary>
    /// Draws a bar histogram with a light grid, or a centered message when there are no bins. It
    /// paints on screen and can also render into a bitmap for export.
    /// </summary>
    internal sealed class LumetraIndexHistogramSurface : Control
    {
        /// <summary>
        /// Hides the base DeviceDpi with the value from LumetraDpiMetrics, which OnPaint divides by
        /// the logical DPI to get the drawing scale.
        /// </summary>
        private new int DeviceDpi => LumetraDpiMetrics.GetDeviceDpi(this);

        /// <summary>
        /// Setting the message repaints the control, so both SetData and the panel's status updates
        /// refresh the display.
        /// </summary>
        internal string Message { get { return message; } set { message = value; Invalidate(); } }

        private string message;
        private int[] bins = new int[0];
        private double minimum;
        private double maximum;

        internal LumetraIndexHistogramSurface()
        {
            BackColor = LumetraTheme.Panel;
            ForeColor = LumetraTheme.MutedText;
            Message = "지수 계산 후 값 분포를 표시합니다.";
            DoubleBuffered = true;
        }

        /// <summary>
        /// A null bin array is treated as empty. The message is cleared only when there is data,
        /// because DrawHistogram shows the message only for an empty bin array.
        /// </summary>
        internal void SetData(int[] histogramBins, double low, double high)
        {
            bins = histogramBins ?? new int[0];
            minimum = low;
            maximum = high;
            Message = bins.Length == 0 ? "지수 계산 후 값 분포를 표시합니다." : string.Empty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawHistogram(e.Graphics, ClientRectangle, false, DeviceDpi / (float)LumetraDpiMetrics.LogicalDpi);
        }

        /// <summary>
        /// Renders at scale 1 into the whole bitmap and clears it to the background color first,
        /// since no paint pass has filled it. A null bitmap is ignored.
        /// </summary>
        internal void DrawToBitmap(Bitmap bitmap)
        {
            if (bitmap == null) { return; }
            using (Graphics graphics = Graphics.FromImage(bitmap))
                DrawHistogram(graphics, new Rectangle(Point.Empty, bitmap.Size), true, 1F);
        }

        private void DrawHistogram(Graphics graphics, Rectangle area, bool clearBackground, float scale)
        {
            if (graphics == null) { return; }
            if (clearBackground) { graphics.Clear(BackColor); }
            // Areas under 20 pixels in either direction draw nothing beyond the optional clear.
            if (area.Width < 20 || area.Height < 20) { return; }
            using (Pen gridPen = new Pen(Color.FromArgb(21, 100, 135), Math.Max(1F, scale)))
            using (Pen axis = new Pen(LumetraTheme.Border, Math.Max(1F, scale)))
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (Font font = LumetraTypography.CreateChartLabel())
            using (Font tick = LumetraTypography.CreateChartTick())
            using (Brush text = new SolidBrush(ForeColor))
            {
                // The plot margins of 24, 8, 10 and 22 pixels scale with DPI; at scale 2 the left
                // margin becomes 48 pixels. The bottom margin leaves room for the range label.
                int left = area.Left + (int)Math.Round(24F * scale);
                int right = area.Right - (int)Math.Round(8F * scale);
                int top = area.Top + (int)Math.Round(10F * scale);
                int bottom = area.Bottom - (int)Math.Round(22F * scale);
                // Four horizontal lines split the plot into five bands; with top 10 and bottom 110
                // they fall at y = 30, 50, 70 and 90.
                for (int row = 1; row < 5; row += 1)
                {
                    int y = top + (bottom - top) * row / 5;
                    graphics.DrawLine(gridPen, left, y, right, y);
                }
                // Five vertical lines split the width into six equal columns, using integer
                // arithmetic like the rows.
                for (int column = 1; column < 6; column += 1)
                {
                    int x = left + (right - left) * column / 6;
                    graphics.DrawLine(gridPen, x, top, x, bottom);
                }
                graphics.DrawLine(axis, left, top, left, bottom);
                graphics.DrawLine(axis, left, bottom, right, bottom);
                if (bins.Length == 0)
                    graphics.DrawString(Message ?? string.Empty, font, text, new Rectangle(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top)), centered);
                else
                    DrawBins(graphics, left, top, right, bottom, scale);
                // Under the axis, the label shows the data range with three decimals, or a generic
                // axis caption when there are no bins.
                graphics.DrawString(bins.Length == 0 ? "지수 값" : string.Format("{0:0.000}  ~  {1:0.000}", minimum, maximum), tick, text, new Rectangle(left, bottom + (int)Math.Round(2F * scale), Math.Max(0, right - left), (int)Math.Round(16F * scale)), centered);
            }
        }

        /// <summary>
        /// Bars are scaled against the tallest bin, starting at 1, so that all-zero bins draw at
        /// zero height instead of dividing by zero.
        /// </summary>
        private void DrawBins(Graphics graphics, int left, int top, int right, int bottom, float scale)
        {
            int peak = 1;
            for (int index = 0; index < bins.Length; index += 1) peak = Math.Max(peak, bins[index]);
            // The bin width is fractional so that the bars fill the full plot width; 200 pixels
            // over 50 bins gives 4 pixels per bin.
            float width = (float)(right - left) / bins.Length;
            using (Brush brush = new SolidBrush(LumetraTheme.Accent))
                for (int index = 0; index < bins.Length; index += 1)
                {
                    // The height is proportional to the peak: with a plot 100 pixels tall, a bin
                    // of 30 against a peak of 60 draws 50 pixels.
                    int height = (int)((float)(bottom - top) * bins[index] / peak);
                    float gap = scale;
                    // Each bar is inset by one scale unit on both sides and is never narrower than
                    // one scale unit. At scale 1 and width 4, bar i starts at left + 4i + 1 and is
                    // 2 pixels wide.
                    graphics.FillRectangle(brush, left + index * width + gap, bottom - height, Math.Max(scale, width - gap * 2F), height);
                }
        }
    }
}
