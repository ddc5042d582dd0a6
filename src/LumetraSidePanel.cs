/*
 * Builds a scrolling side pane of four collapsible cards. The cards show details of the active
 * image document and let the user edit band choice, display stretch and colour, and reflectance
 * calibration inputs. The host pushes state in through the Set methods, which raise suppressEvents
 * around their control updates so that programmatic changes are not sent back as requests. User
 * edits flow from the control handlers through RaiseDisplaySettings, RaiseSingleBand or the click
 * delegates to the request events. UpdateControlState alone decides which controls are enabled,
 * from the document, the interaction permissions, the preview flags, the calibration mode, the
 * dark reference and the chosen spectrum.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Left pane: file information, RGB and single-band choice, display settings and reflectance
    /// calibration for the active document, in collapsible cards. User edits raise the request
    /// events; the Set methods only show state and never raise them.
    /// </summary>
    internal sealed class LumetraSidePanel : Panel
    {
        /// <summary>
        /// Outer auto-scrolling host; stack is its only child and holds the cards and their
        /// spacers.
        /// </summary>
        private readonly Panel scroll;
        private readonly Panel stack;
        private readonly Label headerValue;
        private readonly Label dataValue;
        private readonly Label sizeValue;
        private readonly Label dimensionsValue;
        private readonly Label formatValue;
        private readonly Label wavelengthValue;
        private readonly Label reflectanceValue;
        private readonly Label processingValue;
        private readonly LumetraComboBox redCombo;
        private readonly LumetraComboBox greenCombo;
        private readonly LumetraComboBox blueCombo;
        private readonly LumetraFlatButton headerRgbButton;
        private readonly LumetraFlatButton autoRgbButton;
        private readonly CheckBox singleBandCheck;
        private readonly LumetraComboBox singleBandCombo;
        private readonly LumetraTrackBar singleBandSlider;
        private readonly Label singleBandValue;
        private readonly LumetraComboBox stretchCombo;
        private readonly LumetraTrackBar lowPercentileSlider;
        private readonly LumetraTrackBar highPercentileSlider;
        private readonly LumetraTrackBar brightnessSlider;
        private readonly LumetraTrackBar contrastSlider;
        private readonly LumetraTrackBar gammaSlider;
        private readonly Label lowPercentileValue;
        private readonly Label highPercentileValue;
        private readonly Label brightnessValue;
        private readonly Label contrastValue;
        private readonly Label gammaValue;
        private readonly LumetraComboBox colorMapCombo;
        private readonly CheckBox invertCheck;
        private readonly CheckBox gridCheck;
        private readonly LumetraComboBox calibrationModeCombo;
        private readonly LumetraFlatButton darkButton;
        private readonly LumetraFlatButton clearDarkButton;
        private readonly Label darkValue;
        private readonly LumetraFlatButton whiteButton;
        private readonly Label whiteValue;
        private readonly LumetraFlatButton whiteRoiButton;
        private readonly Label whiteRoiValue;
        private readonly NumericUpDown reflectanceInput;
        private readonly LumetraFlatButton referenceFileButton;
        private readonly Label referenceFileValue;
        private readonly TextBox outputNameInput;
        private readonly LumetraFlatButton calibrateButton;
        /// <summary>
        /// Null when no document is active; UpdateControlState then disables the band and display
        /// controls.
        /// </summary>
        private ImageDocumentSnapshot document;
        /// <summary>
        /// Never null, because SetInteractionState replaces null with Idle; its
        /// AllowAnalysisCommands and AllowFileCommands flags gate most controls.
        /// </summary>
        private LumetraInteractionState interaction = LumetraInteractionState.Idle;
        /// <summary>
        /// The preview flags keep the single-band or display controls enabled for a document even
        /// when analysis commands are not allowed.
        /// </summary>
        private bool singleBandPreview;
        private bool displayPreview;
        /// <summary>
        /// hasDark enables the clear-dark button; both flags change only through
        /// SetCalibrationReferenceState.
        /// </summary>
        private bool hasDark;
        private bool hasWhite;
        /// <summary>
        /// Null disables the reference file button and, through SetReflectanceImageHeader, drops
        /// any chosen spectrum.
        /// </summary>
        private EnviHeader reflectanceImageHeader;
        /// <summary>
        /// Null means the fixed value in reflectanceInput is used; once set, that input is disabled
        /// and the spectrum goes out with CalibrationRequested.
        /// </summary>
        private ReferenceSpectrum referenceSpectrum;
        /// <summary>
        /// While true, RaiseDisplaySettings, RaiseSingleBand and the calibration mode handler send
        /// nothing. Each setter saves and restores the old value, so a nested call cannot turn
        /// events back on before its caller is done.
        /// </summary>
        private bool suppressEvents;

        /// <summary>
        /// Arguments are the red, green and blue band indices, the full settings, the mode, and the
        /// single band index, or -1 in RGB mode.
        /// </summary>
        internal event Action<int, int, int, DisplaySettingsSnapshot, LumetraDisplayMode, int> DisplaySettingsRequested;
        internal event Action<bool> RgbPresetRequested;
        /// <summary>
        /// Sends the check state and the single band index, with no selection clamped to 0.
        /// </summary>
        internal event Action<bool, int> SingleBandRequested;
        internal event Action<CalibrationReferenceFileKind> CalibrationReferenceFileRequested;
        internal event Action CalibrationWhiteRoiSelectionRequested;
        internal event Action<CalibrationReferenceMode> CalibrationModeChanged;
        /// <summary>
        /// Sends the mode, the fixed reflectance value, the output name text as typed, and the
        /// chosen spectrum or null.
        /// </summary>
        internal event Action<CalibrationReferenceMode, double, string, ReferenceSpectrum> CalibrationRequested;

        internal LumetraSidePanel()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.Panel;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            // Events stay off while controls are built and given starting values, so the selection
            // changes below raise no requests; they are turned back on near the end.
            suppressEvents = true;

            headerValue = CreateValueLabel();
            dataValue = CreateValueLabel();
            sizeValue = CreateValueLabel();
            dimensionsValue = CreateValueLabel();
            formatValue = CreateValueLabel();
            wavelengthValue = CreateValueLabel();
            reflectanceValue = CreateValueLabel();
            processingValue = CreateValueLabel();

            redCombo = CreateCombo();
            greenCombo = CreateCombo();
            blueCombo = CreateCombo();
            headerRgbButton = CreateButton("헤더 RGB", false);
            autoRgbButton = CreateButton("자동 RGB", false);
            singleBandCheck = CreateCheck("단일 밴드");
            singleBandCombo = CreateCombo();
            // The range starts at 0..0; SetDocument widens the maximum to the band count minus
            // one.
            singleBandSlider = CreateSlider(0, 0, 0);
            singleBandValue = CreateValueLabel();

            stretchCombo = CreateCombo("최소–최대", "백분위");
            // Low runs 0..49 and high 51..100, so the low percentile can never reach the high one;
            // the defaults are 2 and 98.
            lowPercentileSlider = CreateSlider(0, 49, 2);
            highPercentileSlider = CreateSlider(51, 100, 98);
            brightnessSlider = CreateSlider(-100, 100, 0);
            contrastSlider = CreateSlider(-100, 100, 0);
            // Gamma is held times 100: 10..300 stands for 0.10..3.00, and the default of 100 is a
            // gamma of 1.0.
            gammaSlider = CreateSlider(10, 300, 100);
            lowPercentileValue = CreateValueLabel();
            highPercentileValue = CreateValueLabel();
            brightnessValue = CreateValueLabel();
            contrastValue = CreateValueLabel();
            gammaValue = CreateValueLabel();
            // The item order must match DisplayColorMapKind, since the index is cast to and from
            // that enum.
            colorMapCombo = CreateCombo("Spectral", "Viridis", "Turbo", "Grayscale");
            invertCheck = CreateCheck("컬러맵 반전");
            gridCheck = CreateCheck("격자 표시");

            // The item order must match CalibrationReferenceMode, since SelectedCalibrationMode
            // casts the index directly.
            calibrationModeCombo = CreateCombo("White ROI (영상 내)", "White 파일 · 라인스캔", "White ROI · 라인스캔", "White 파일 · 픽셀별");
            darkButton = CreateButton("Dark 파일", false);
            clearDarkButton = CreateButton("Dark 해제", false);
            darkValue = CreateValueLabel();
            whiteButton = CreateButton("White 파일", false);
            whiteValue = CreateValueLabel();
            whiteRoiButton = CreateButton("White ROI 지정", false);
            whiteRoiValue = CreateValueLabel();
            // The fixed reference reflectance runs from 0.001 to 1 with three decimals, default
            // 0.99, and is used only while no reference spectrum is chosen.
            reflectanceInput = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                DecimalPlaces = 3,
                Increment = 0.01m,
                Minimum = 0.001m,
                Maximum = 1m,
                Value = 0.99m,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = LumetraTypography.Body,
                Margin = new Padding(0, 3, 4, 3)
            };
            referenceFileButton = CreateButton("반사율 파일", false);
            referenceFileValue = CreateValueLabel();
            // The default name is passed on unchanged; this panel does not interpret the asterisk.
            outputNameInput = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = "*_reflectance.dat",
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = LumetraTypography.Body,
                Margin = new Padding(0, 3, 0, 3)
            };
            calibrateButton = CreateButton("보정 실행", true);

            // Every band or display change sends the whole snapshot from all controls, not just
            // the value that changed.
            redCombo.SelectedIndexChanged += delegate { RaiseDisplaySettings(); };
            greenCombo.SelectedIndexChanged += delegate { RaiseDisplaySettings(); };
            blueCombo.SelectedIndexChanged += delegate { RaiseDisplaySettings(); };
            headerRgbButton.Click += delegate { RgbPresetRequested?.Invoke(true); };
            autoRgbButton.Click += delegate { RgbPresetRequested?.Invoke(false); };
            singleBandCheck.CheckedChanged += delegate { RaiseSingleBand(); };
            // The combo and slider mirror each other. ShowSingleBand moves the other one under
            // suppression, so the pair does not loop. A request goes out only while single-band
            // mode is checked.
            singleBandCombo.SelectedIndexChanged += delegate
            {
                ShowSingleBand(singleBandCombo.SelectedIndex);
                if (singleBandCheck.Checked) RaiseSingleBand();
            };
            singleBandSlider.ValueChanged += delegate
            {
                ShowSingleBand(singleBandSlider.Value);
                if (singleBandCheck.Checked) RaiseSingleBand();
            };
            // Enabling is updated first, because the percentile sliders are usable only in
            // percentile mode; then the settings are reported.
            stretchCombo.SelectedIndexChanged += delegate { UpdateControlState(); RaiseDisplaySettings(); };
            // All five sliders share one handler, which refreshes every readout and then sends the
            // full settings.
            foreach (TrackBar slider in new TrackBar[] { lowPercentileSlider, highPercentileSlider, brightnessSlider, contrastSlider, gammaSlider })
                slider.ValueChanged += delegate { ShowSliderValues(); RaiseDisplaySettings(); };
            colorMapCombo.SelectedIndexChanged += delegate { RaiseDisplaySettings(); };
            invertCheck.CheckedChanged += delegate { RaiseDisplaySettings(); };
            gridCheck.CheckedChanged += delegate { RaiseDisplaySettings(); };
            // Enabling follows the mode even during suppressed updates, so the White file and ROI
            // buttons switch correctly; the event goes out only for user changes.
            calibrationModeCombo.SelectedIndexChanged += delegate
            {
                UpdateControlState();
                if (!suppressEvents) CalibrationModeChanged?.Invoke(SelectedCalibrationMode);
            };
            // The panel loads no dark or white file itself: it names the kind, and the host
            // reports the result back through SetCalibrationReferenceState.
            darkButton.Click += delegate { CalibrationReferenceFileRequested?.Invoke(CalibrationReferenceFileKind.Dark); };
            clearDarkButton.Click += delegate { CalibrationReferenceFileRequested?.Invoke(CalibrationReferenceFileKind.ClearDark); };
            whiteButton.Click += delegate { CalibrationReferenceFileRequested?.Invoke(CalibrationReferenceFileKind.White); };
            // The button's meaning (start, cancel or reset) comes from
            // SetCalibrationWhiteRoiState, but it always raises this one event, and the host
            // decides what it means.
            whiteRoiButton.Click += delegate { CalibrationWhiteRoiSelectionRequested?.Invoke(); };
            // Choosing a reference spectrum is done here in the panel, not by the host.
            referenceFileButton.Click += delegate { ChooseReferenceSpectrum(); };
            calibrateButton.Click += delegate
            {
                CalibrationRequested?.Invoke(SelectedCalibrationMode, (double)reflectanceInput.Value,
                    outputNameInput.Text, referenceSpectrum);
            };

            scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = LumetraTheme.Panel, Margin = Padding.Empty, Padding = Padding.Empty };
            // The stack docks to the top of the scrolling panel and takes the height of its cards,
            // which dock to its own top.
            stack = new Panel { Dock = DockStyle.Top, BackColor = LumetraTheme.Panel, Margin = Padding.Empty, Padding = new Padding(6, 6, 6, 6) };
            // The stack has to be inside the scroll host before the cards are added, so that
            // LayoutStack can size it.
            scroll.Controls.Add(stack);
            Controls.Add(scroll);
            // Docked controls added later sit above the earlier ones, so the cards go in reverse.
            AddCard(new LumetraCardSection("반사율 보정", true, BuildCalibrationContent()));
            AddCard(new LumetraCardSection("표시 설정", true, BuildDisplayContent()));
            AddCard(new LumetraCardSection("RGB · 단일 밴드", true, BuildBandContent()));
            AddCard(new LumetraCardSection("파일 정보", true, BuildInformationContent()));

            // Starting values are set while still suppressed: percentile stretch, grayscale colour
            // map and White ROI mode.
            stretchCombo.SelectedIndex = 1;
            colorMapCombo.SelectedIndex = (int)DisplayColorMapKind.Grayscale;
            calibrationModeCombo.SelectedIndex = (int)CalibrationReferenceMode.WhiteRoi;
            ShowSliderValues();
            // A null document empties the band lists, shows dashes and disables the document
            // controls.
            SetDocument(null);
            SetCalibrationReferenceState(false, false);
            SetCalibrationWhiteRoiState(false, Rectangle.Empty, false);
            ShowReferenceSpectrum();
            suppressEvents = false;
            // The stack is sized once all four cards and spacers exist.
            LayoutStack();
            LumetraDpiMetrics.Enable(this, 0);
        }

        private CalibrationReferenceMode SelectedCalibrationMode
        {
            // No selection (-1) is read as the first mode, index 0.
            get { return (CalibrationReferenceMode)Math.Max(0, calibrationModeCombo.SelectedIndex); }
        }

        /// <summary>
        /// Shows the active document's bands and file information; null clears and disables.
        /// </summary>
        internal void SetDocument(ImageDocumentSnapshot value)
        {
            // The old suppression state is restored in finally, so an exception or a nested call
            // cannot leave events in the wrong state.
            bool wasSuppressed = suppressEvents;
            suppressEvents = true;
            try
            {
                document = value;
                // A null document gives an empty label array, which clears all four band lists.
                string[] labels = value == null ? new string[0] : CreateBandLabels(value);
                foreach (ComboBox combo in new ComboBox[] { redCombo, greenCombo, blueCombo, singleBandCombo })
                    FillBands(combo, labels);
                // For example, 224 bands give a slider range of 0..223; no bands give 0..0.
                singleBandSlider.Maximum = Math.Max(0, labels.Length - 1);
                // After the lists are refilled, the slider and the readout are brought back in
                // line with the combo.
                ShowSingleBand(singleBandCombo.SelectedIndex);
                // Single-band mode is turned off only when the document goes away; a new document
                // keeps the check.
                if (value == null) singleBandCheck.Checked = false;
                headerValue.Text = OrDash(value == null ? null : value.HeaderFileName);
                dataValue.Text = OrDash(value == null ? null : value.DataFileName);
                // Sizes of 1 GiB or more are shown in GB, smaller ones in MB.
                sizeValue.Text = value == null || !value.DataSizeBytes.HasValue ? "—" : FormatBytes(value.DataSizeBytes.Value);
                dimensionsValue.Text = value == null ? "—" : string.Format("{0} × {1} · {2} 밴드", value.Samples, value.Lines, value.Bands);
                // Join drops blank parts, so a missing data type leaves only the interleave.
                formatValue.Text = value == null ? "—" : Join(value.Interleave.ToUpperInvariant(), value.DataType);
                // Both wavelength limits are needed. Trim removes the trailing space when the unit
                // is empty.
                wavelengthValue.Text = value == null || !value.MinimumWavelength.HasValue || !value.MaximumWavelength.HasValue
                    ? "—"
                    : string.Format("{0:0.##} – {1:0.##} {2}", value.MinimumWavelength.Value, value.MaximumWavelength.Value, value.WavelengthUnit).Trim();
                // An uncalibrated document is tested first; a calibrated one of unknown origin
                // gets the plain calibrated text.
                reflectanceValue.Text = value == null ? "—" : !value.IsReflectanceCalibrated ? "미보정"
                    : value.ReflectanceOrigin == ReflectanceDataOrigin.Lumetra ? "보정됨 · Lumetra"
                    : value.ReflectanceOrigin == ReflectanceDataOrigin.External ? "보정됨 · 외부" : "보정됨";
                // When all three processing parts are blank, Join returns an empty string, which
                // OrDash turns into a dash.
                processingValue.Text = value == null ? "—" : OrDash(Join(value.ClassificationSource, value.SpectralIndexName, value.ProcessingDescription));
                UpdateControlState();
            }
            finally
            {
                suppressEvents = wasSuppressed;
            }
        }

        internal void SetInteractionState(LumetraInteractionState state)
        {
            // Null stands for Idle.
            interaction = state ?? LumetraInteractionState.Idle;
            UpdateControlState();
        }

        internal void SetSingleBandPreviewEnabled(bool enabled)
        {
            singleBandPreview = enabled;
            UpdateControlState();
        }

        internal void SetDisplayPreviewEnabled(bool enabled)
        {
            displayPreview = enabled;
            UpdateControlState();
        }

        /// <summary>
        /// Shows the bands and display settings of the active document without raising events.
        /// </summary>
        internal void SetDisplayState(int redBand, int greenBand, int blueBand, DisplaySettingsSnapshot settings, LumetraDisplayMode mode, int singleBand)
        {
            // Null settings show the defaults.
            DisplaySettingsSnapshot shown = settings ?? DisplaySettingsSnapshot.Default;
            bool wasSuppressed = suppressEvents;
            suppressEvents = true;
            try
            {
                SelectBand(redCombo, redBand);
                SelectBand(greenCombo, greenBand);
                SelectBand(blueCombo, blueBand);
                // Because events are suppressed, setting the check here raises no
                // SingleBandRequested.
                singleBandCheck.Checked = mode == LumetraDisplayMode.SingleBand;
                // A negative single band keeps the current selection; SelectBand also ignores
                // indices outside the list.
                if (singleBand >= 0) SelectBand(singleBandCombo, singleBand);
                ShowSingleBand(singleBandCombo.SelectedIndex);
                // Any stretch mode other than MinMax is shown as percentile.
                stretchCombo.SelectedIndex = shown.StretchMode == DisplayStretchMode.MinMax ? 0 : 1;
                // Percentiles are rounded and then clamped by SetSlider. For example, a high of
                // 99.6 becomes 100, and a low of 60 is clamped to 49.
                SetSlider(lowPercentileSlider, (int)Math.Round(shown.LowPercentile));
                SetSlider(highPercentileSlider, (int)Math.Round(shown.HighPercentile));
                SetSlider(brightnessSlider, shown.Brightness);
                SetSlider(contrastSlider, shown.Contrast);
                // Gamma is scaled by 100 and rounded: 1.234 becomes 123, shown as 1.23; the result
                // is clamped to 10..300.
                SetSlider(gammaSlider, (int)Math.Round(shown.Gamma * 100));
                // The colour map enum value is used directly as the combo index.
                colorMapCombo.SelectedIndex = (int)shown.ColorMap;
                invertCheck.Checked = shown.InvertColorMap;
                gridCheck.Checked = shown.GridOverlay;
                ShowSliderValues();
                UpdateControlState();
            }
            finally
            {
                suppressEvents = wasSuppressed;
            }
        }

        /// <summary>
        /// The original image header that a reference reflectance file is matched against; null
        /// disables the file option and drops a chosen file.
        /// </summary>
        internal void SetReflectanceImageHeader(EnviHeader header)
        {
            reflectanceImageHeader = header;
            if (header == null) referenceSpectrum = null;
            // The reference readout and the enabling both depend on the header and the spectrum,
            // so both are refreshed.
            ShowReferenceSpectrum();
            UpdateControlState();
        }

        internal void SetCalibrationReferenceState(bool hasDarkReference, bool hasWhiteReference)
        {
            hasDark = hasDarkReference;
            hasWhite = hasWhiteReference;
            darkValue.Text = hasDark ? "불러옴" : "없음 (0)";
            whiteValue.Text = hasWhite ? "불러옴" : "없음";
            // Refreshed because the clear-dark button depends on hasDark.
            UpdateControlState();
        }

        /// <summary>
        /// The ROI button cancels while selecting, resets an existing ROI, and otherwise starts a
        /// selection; its text says which.
        /// </summary>
        internal void SetCalibrationWhiteRoiState(bool hasRoi, Rectangle roi, bool selecting)
        {
            // Selecting takes priority over an existing ROI. The rectangle is shown only when an
            // ROI exists and no selection is in progress. Button enabling is left unchanged here.
            whiteRoiButton.Text = selecting ? "지정 취소" : hasRoi ? "ROI 초기화" : "White ROI 지정";
            whiteRoiValue.Text = selecting ? "지정 중…" : hasRoi
                ? string.Format("{0}, {1} · {2}×{3}", roi.X, roi.Y, roi.Width, roi.Height)
                : "없음";
        }

        private void RaiseDisplaySettings()
        {
            // The snapshot is built from the current controls. Gamma is divided by 100, and no
            // colour map selection is read as index 0. The band indices can be -1 when no document
            // is loaded.
            if (suppressEvents) return;
            bool single = singleBandCheck.Checked;
            DisplaySettingsRequested?.Invoke(redCombo.SelectedIndex, greenCombo.SelectedIndex, blueCombo.SelectedIndex,
                new DisplaySettingsSnapshot(
                    stretchCombo.SelectedIndex == 0 ? DisplayStretchMode.MinMax : DisplayStretchMode.Percentile,
                    lowPercentileSlider.Value, highPercentileSlider.Value,
                    brightnessSlider.Value, contrastSlider.Value, gammaSlider.Value / 100.0,
                    (DisplayColorMapKind)Math.Max(0, colorMapCombo.SelectedIndex),
                    invertCheck.Checked, gridCheck.Checked),
                single ? LumetraDisplayMode.SingleBand : LumetraDisplayMode.Rgb,
                single ? singleBandCombo.SelectedIndex : -1);
        }

        private void RaiseSingleBand()
        {
            // Suppressed while the panel is updating itself, for example when the combo and slider
            // are being synchronised.
            if (suppressEvents) return;
            SingleBandRequested?.Invoke(singleBandCheck.Checked, Math.Max(0, singleBandCombo.SelectedIndex));
        }

        /// <summary>
        /// Reads a reference reflectance table and lets the user confirm the sheet, layout and
        /// units; the previous choice is offered again.
        /// </summary>
        private void ChooseReferenceSpectrum()
        {
            // Without an image header there is nothing to match a reference file against.
            if (reflectanceImageHeader == null) return;
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "기준 반사율 파일 선택",
                Filter = "반사율 데이터 (*.xlsx;*.xls;*.csv;*.txt)|*.xlsx;*.xls;*.csv;*.txt"
            })
            {
                // If the dialog is cancelled, the method returns before any refresh and nothing
                // changes.
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    ReflectanceFile file = ReflectanceFile.Read(dialog.FileName);
                    // The current spectrum is passed in so the preview can offer the earlier
                    // choice again.
                    using (ReflectancePreviewDialog preview = new ReflectancePreviewDialog(file, reflectanceImageHeader, referenceSpectrum))
                    {
                        // Only OK with a selected spectrum replaces the current one; cancelling
                        // keeps the previous spectrum.
                        if (preview.ShowDialog(FindForm()) == DialogResult.OK && preview.SelectedSpectrum != null)
                            referenceSpectrum = preview.SelectedSpectrum;
                    }
                }
                catch (Exception ex)
                {
                    // A read or preview failure is shown as a warning, and the previous spectrum
                    // stays in use.
                    MessageBox.Show("기준 반사율 파일을 읽지 못했습니다.\n" + ex.Message, "기준 반사율", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // The display is refreshed after both success and failure; the reflectance input is
            // disabled once a spectrum is set.
            ShowReferenceSpectrum();
            UpdateControlState();
        }

        private void ShowReferenceSpectrum()
        {
            referenceFileValue.Text = referenceSpectrum == null ? "고정값 사용" : referenceSpectrum.FileName;
            referenceFileButton.Text = referenceSpectrum == null ? "반사율 파일" : "다른 파일";
        }

        private void UpdateControlState()
        {
            // The display controls need a document, plus either analysis permission or display
            // preview. For example, with a document, no analysis permission and display preview
            // on, the display controls are enabled while calibration stays off.
            bool hasDocument = document != null;
            bool analysis = interaction.AllowAnalysisCommands;
            bool display = hasDocument && (analysis || displayPreview);
            bool single = hasDocument && (analysis || singleBandPreview);
            foreach (Control control in new Control[] { redCombo, greenCombo, blueCombo, headerRgbButton, autoRgbButton, stretchCombo, brightnessSlider, contrastSlider, gammaSlider, colorMapCombo, invertCheck, gridCheck })
                control.Enabled = display;
            // The percentile sliders also need percentile stretch, index 1.
            lowPercentileSlider.Enabled = highPercentileSlider.Enabled = display && stretchCombo.SelectedIndex == 1;
            singleBandCheck.Enabled = singleBandCombo.Enabled = singleBandSlider.Enabled = single;
            CalibrationReferenceMode mode = SelectedCalibrationMode;
            // Only the two White-file modes use a white file; both ROI modes use the ROI button
            // instead.
            bool fileMode = mode == CalibrationReferenceMode.WhiteFileLineScan || mode == CalibrationReferenceMode.WhiteFilePerPixel;
            calibrationModeCombo.Enabled = analysis;
            // The dark and white file buttons follow the file-command permission rather than
            // analysis permission, and do not need a document.
            darkButton.Enabled = interaction.AllowFileCommands;
            clearDarkButton.Enabled = interaction.AllowFileCommands && hasDark;
            whiteButton.Enabled = interaction.AllowFileCommands && fileMode;
            whiteRoiButton.Enabled = analysis && !fileMode;
            referenceFileButton.Enabled = analysis && reflectanceImageHeader != null;
            // A chosen reference spectrum replaces the fixed value, so the numeric input is
            // disabled while one is set.
            reflectanceInput.Enabled = analysis && referenceSpectrum == null;
            outputNameInput.Enabled = analysis;
            calibrateButton.Enabled = analysis;
        }

        private void ShowSingleBand(int band)
        {
            bool wasSuppressed = suppressEvents;
            suppressEvents = true;
            try
            {
                // An index outside the list, such as -1, leaves the selection as it is, but the
                // readout is still refreshed.
                if (band >= 0 && band < singleBandCombo.Items.Count)
                {
                    singleBandCombo.SelectedIndex = band;
                    SetSlider(singleBandSlider, band);
                }
                // The readout is 1-based; for example, index 4 of 224 bands shows "5/224".
                singleBandValue.Text = singleBandCombo.Items.Count == 0 ? "—" : string.Format("{0}/{1}", singleBandCombo.SelectedIndex + 1, singleBandCombo.Items.Count);
            }
            finally
            {
                suppressEvents = wasSuppressed;
            }
        }

        /// <summary>
        /// Percentiles and brightness are shown as integers, gamma with two decimals; for example,
        /// 150 shows as "1.50".
        /// </summary>
        private void ShowSliderValues()
        {
            lowPercentileValue.Text = lowPercentileSlider.Value + "%";
            highPercentileValue.Text = highPercentileSlider.Value + "%";
            brightnessValue.Text = brightnessSlider.Value.ToString(CultureInfo.InvariantCulture);
            contrastValue.Text = contrastSlider.Value.ToString(CultureInfo.InvariantCulture);
            gammaValue.Text = (gammaSlider.Value / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private void AddCard(LumetraCardSection card)
        {
            // A spacer is added after each card; since later docked controls sit above earlier
            // ones, each spacer sits above its card.
            card.Dock = DockStyle.Top;
            stack.Controls.Add(card);
            stack.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = LumetraTheme.Panel });
            // Collapsing or expanding a card changes its height, which re-sizes the stack and so
            // the scroll range.
            card.SizeChanged += delegate { LayoutStack(); };
        }

        /// <summary>
        /// Sizes the stack to the height of its cards, so collapsing a card shortens the scroll
        /// range.
        /// </summary>
        private void LayoutStack()
        {
            if (stack == null || scroll == null) return;
            // The height starts from the stack padding, 6 + 6 = 12, and adds each visible child.
            // For example, the four 8-pixel spacers add 32.
            int height = stack.Padding.Vertical;
            foreach (Control child in stack.Controls)
                if (child.Visible) height += child.Height;
            stack.Height = height;
        }

        private Control BuildInformationContent()
        {
            // Eight rows of 24 give a table height of 192 + 12 = 204. The value column is zero
            // wide, so each value spans the middle column.
            TableLayoutPanel table = CreateCardTable(8, 24, 62F, 0F);
            AddRow(table, 0, "파일", headerValue);
            AddRow(table, 1, "데이터", dataValue);
            AddRow(table, 2, "크기", sizeValue);
            AddRow(table, 3, "영상", dimensionsValue);
            AddRow(table, 4, "형식", formatValue);
            AddRow(table, 5, "파장", wavelengthValue);
            AddRow(table, 6, "반사율", reflectanceValue);
            AddRow(table, 7, "처리", processingValue);
            return table;
        }

        private Control BuildBandContent()
        {
            // Row 4 puts the check in the label column with the combo spanning to the end. Row 5
            // has the slider across the first two columns and the readout in the third.
            TableLayoutPanel table = CreateCardTable(6, 30, 76F, 50F);
            AddRow(table, 0, "R", redCombo);
            AddRow(table, 1, "G", greenCombo);
            AddRow(table, 2, "B", blueCombo);
            AddRow(table, 3, "프리셋", CreatePair(headerRgbButton, autoRgbButton));
            table.Controls.Add(singleBandCheck, 0, 4);
            table.Controls.Add(singleBandCombo, 1, 4);
            table.SetColumnSpan(singleBandCombo, 2);
            table.Controls.Add(singleBandSlider, 0, 5);
            table.SetColumnSpan(singleBandSlider, 2);
            table.Controls.Add(singleBandValue, 2, 5);
            return table;
        }

        private Control BuildDisplayContent()
        {
            TableLayoutPanel table = CreateCardTable(8, 30, 62F, 50F);
            AddRow(table, 0, "스트레치", stretchCombo);
            AddRow(table, 1, "하위", lowPercentileSlider, lowPercentileValue);
            AddRow(table, 2, "상위", highPercentileSlider, highPercentileValue);
            AddRow(table, 3, "밝기", brightnessSlider, brightnessValue);
            AddRow(table, 4, "대비", contrastSlider, contrastValue);
            AddRow(table, 5, "감마", gammaSlider, gammaValue);
            AddRow(table, 6, "컬러맵", colorMapCombo);
            AddRow(table, 7, "옵션", CreatePair(invertCheck, gridCheck));
            return table;
        }

        private Control BuildCalibrationContent()
        {
            TableLayoutPanel table = CreateCardTable(8, 32, 56F, 54F);
            AddRow(table, 0, "방식", calibrationModeCombo);
            AddRow(table, 1, "Dark", CreatePair(darkButton, clearDarkButton), darkValue);
            AddRow(table, 2, "White", whiteButton, whiteValue);
            AddRow(table, 3, "ROI", whiteRoiButton, whiteRoiValue);
            AddRow(table, 4, "기준값", reflectanceInput);
            AddRow(table, 5, "기준 파일", referenceFileButton, referenceFileValue);
            AddRow(table, 6, "출력", outputNameInput);
            table.Controls.Add(calibrateButton, 0, 7);
            // The calibrate button spans all three columns.
            table.SetColumnSpan(calibrateButton, 3);
            return table;
        }

        private static TableLayoutPanel CreateCardTable(int rows, float rowHeight, float labelWidth, float valueWidth)
        {
            // The extra 12 in the height matches the 6 + 6 vertical padding. The middle column
            // takes whatever width the two fixed columns leave.
            TableLayoutPanel table = new TableLayoutPanel
            {
                BackColor = LumetraTheme.Panel,
                ColumnCount = 3,
                RowCount = rows,
                Padding = new Padding(8, 6, 8, 6),
                Margin = Padding.Empty,
                Height = (int)(rows * rowHeight) + 12,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, labelWidth),
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.Absolute, valueWidth)
                }
            };
            for (int row = 0; row < rows; row++)
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            return table;
        }

        /// <summary>
        /// Without a value label the control spans the value column as well.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, int row, string label, Control control, Control value = null)
        {
            table.Controls.Add(CreateFieldLabel(label), 0, row);
            table.Controls.Add(control, 1, row);
            if (value == null) table.SetColumnSpan(control, 2);
            else table.Controls.Add(value, 2, row);
        }

        private static Control CreatePair(Control first, Control second)
        {
            TableLayoutPanel pair = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50F), new ColumnStyle(SizeType.Percent, 50F) }
            };
            pair.Controls.Add(first, 0, 0);
            pair.Controls.Add(second, 1, 0);
            return pair;
        }

        private static string[] CreateBandLabels(ImageDocumentSnapshot value)
        {
            // Math.Max keeps a negative band count from creating an invalid array.
            string[] labels = new string[Math.Max(0, value.Bands)];
            for (int band = 0; band < labels.Length; band++)
            {
                // Wavelengths are used when their count matches the band count, then band names,
                // otherwise a generic 1-based label. For example, band 0 at 400.5 nm becomes "1 ·
                // 400.5 nm".
                if (value.Wavelengths.Count == value.Bands)
                    labels[band] = string.Format("{0} · {1:0.##} {2}", band + 1, value.Wavelengths[band], value.WavelengthUnit).Trim();
                else if (value.BandNames.Count == value.Bands)
                    labels[band] = string.Format("{0} · {1}", band + 1, value.BandNames[band]);
                else
                    labels[band] = "밴드 " + (band + 1);
            }
            return labels;
        }

        /// <summary>
        /// Refills a band list only when its labels change, keeping the selection where it still
        /// fits.
        /// </summary>
        private static void FillBands(ComboBox combo, string[] labels)
        {
            // If the labels are identical item by item, the method returns without touching the
            // list, so the selection stays and no SelectedIndexChanged fires.
            bool same = combo.Items.Count == labels.Length;
            for (int index = 0; same && index < labels.Length; index++)
                same = (string)combo.Items[index] == labels[index];
            if (same) return;
            int selected = combo.SelectedIndex;
            combo.Items.Clear();
            combo.Items.AddRange(labels);
            // The old index is kept but clamped. For example, 150 in a new 100-band list becomes
            // 99, -1 becomes 0, and an empty list gives -1.
            combo.SelectedIndex = labels.Length == 0 ? -1 : Math.Max(0, Math.Min(selected, labels.Length - 1));
        }

        private static void SelectBand(ComboBox combo, int band)
        {
            if (band >= 0 && band < combo.Items.Count) combo.SelectedIndex = band;
        }

        private static void SetSlider(TrackBar slider, int value)
        {
            // Clamping is needed because TrackBar.Value throws ArgumentOutOfRangeException for a
            // value outside Minimum..Maximum.
            slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        }

        private static string Join(params string[] parts)
        {
            List<string> present = new List<string>();
            foreach (string part in parts)
                if (!string.IsNullOrWhiteSpace(part)) present.Add(part.Trim());
            return string.Join(" · ", present);
        }

        private static string OrDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }

        private static string FormatBytes(long bytes)
        {
            // Binary units are used. For example, 1,610,612,736 bytes gives "1.50 GB" and 524,288
            // gives "0.5 MB".
            return bytes >= 1024L * 1024L * 1024L
                ? string.Format("{0:0.00} GB", bytes / 1024d / 1024d / 1024d)
                : string.Format("{0:0.0} MB", bytes / 1024d / 1024d);
        }

        private static LumetraComboBox CreateCombo(params string[] values)
        {
            // DropDownList allows only listed items, so the indices cast to enums stay within the
            // item range.
            LumetraComboBox combo = new LumetraComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.BodySmall,
                Margin = new Padding(0, 3, 0, 3),
                ConstrainDropDownWidth = true
            };
            combo.Items.AddRange(values);
            return combo;
        }

        private static LumetraTrackBar CreateSlider(int minimum, int maximum, int value)
        {
            // AutoSize is off so the slider takes its height from its table row.
            return new LumetraTrackBar
            {
                Dock = DockStyle.Fill,
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                TickStyle = TickStyle.None,
                AutoSize = false,
                BackColor = LumetraTheme.Panel,
                Margin = new Padding(0, 2, 0, 2)
            };
        }

        private static LumetraFlatButton CreateButton(string text, bool primary)
        {
            return new LumetraFlatButton
            {
                Dock = DockStyle.Fill,
                Text = text,
                BackColor = primary ? LumetraTheme.Accent : LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = primary ? LumetraTypography.PrimaryAction : LumetraTypography.ActionButton,
                Margin = new Padding(0, 2, 4, 2),
                CornerRadius = 5,
                TabStop = false,
                FlatAppearance = { BorderColor = primary ? LumetraTheme.AccentLight : LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover }
            };
        }

        private static CheckBox CreateCheck(string text)
        {
            return new CheckBox
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = LumetraTheme.Text,
                BackColor = LumetraTheme.Panel,
                Font = LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, ForeColor = LumetraTheme.MutedText, Font = LumetraTypography.FieldLabel, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = Padding.Empty };
        }

        private static Label CreateValueLabel()
        {
            // UseMnemonic is off so an ampersand in a file name is shown as written rather than as
            // an access key.
            return new Label { Dock = DockStyle.Fill, Text = "—", ForeColor = LumetraTheme.Text, Font = LumetraTypography.BodySmall, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, Margin = Padding.Empty };
        }
    }
}
