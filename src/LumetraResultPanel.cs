/*
 * Builds the right-hand analysis pane from five pages on a tab control whose own headers are
 * shrunk away, and relays the sub-panels' requests upward as this panel's events. Results pushed
 * in by the main form are stored per DocumentKind. SetActiveDocument, SetSpectrum, SetColorResults
 * and Clear all end in ShowSpectrum or ShowColorResults, which read the active kind's entry. A
 * single spectrum chart is moved between the spectrum page and the classification page by
 * ShowPage, and classificationPageShown decides whether it draws the stored spectrum or the class
 * spectra. The colour combos are rewritten under a guard flag so that loading stored settings
 * raises no settings events. The Lab plot surface at the end draws the same colour results on the
 * a*b* plane.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Lumetra;

namespace Lumetra_workspace
{
    /// <summary>
    /// Right-hand analysis pane: spectrum, colour coordinates, spectral index, index statistics and
    /// classification pages under one tab strip, each page with its export menu in the strip's
    /// header. Spectrum and colour results are kept per document kind and the active kind's are
    /// shown.
    /// </summary>
    internal sealed class LumetraResultPanel : Panel
    {
        /// <summary>
        /// Its tab headers are shrunk to one pixel by CreateHiddenTabs, and AddPage fills it with
        /// pages before tabWorkspace wraps it.
        /// </summary>
        private readonly TabControl tabs = CreateHiddenTabs();
        private readonly LumetraTabWorkspace tabWorkspace;
        private readonly TabPage classificationPage;
        /// <summary>
        /// Maps each page to its single export button. ShowPage shows only the selected page's
        /// button, while SetInteractionState enables or disables every button at once.
        /// </summary>
        private readonly Dictionary<TabPage, Control> exportActions = new Dictionary<TabPage, Control>();
        /// <summary>
        /// Holds the menu items that need training data (training ROI export and class spectrum
        /// CSV). UpdateTrainingExports enables them only while the classification panel has
        /// training data.
        /// </summary>
        private readonly List<ToolStripItem> trainingExportItems = new List<ToolStripItem>();
        /// <summary>
        /// Holds at most one snapshot per kind; a newer one replaces the older, and Clear drops it.
        /// Snapshots for inactive kinds are kept so they appear when that kind becomes active.
        /// </summary>
        private readonly Dictionary<DocumentKind, SpectrumResultSnapshot> spectra = new Dictionary<DocumentKind, SpectrumResultSnapshot>();
        private readonly Dictionary<DocumentKind, ColorResultSnapshot> colorResults = new Dictionary<DocumentKind, ColorResultSnapshot>();
        /// <summary>
        /// There is only one instance. Its parent is spectrumSlot or classificationSpectrumSlot,
        /// depending on the page shown.
        /// </summary>
        private readonly LumetraSpectrumChartHost spectrumChart;
        private readonly Panel spectrumSlot;
        private readonly Panel classificationSpectrumSlot;
        private readonly LumetraChromaticityPlotSurface chromaticitySurface;
        private readonly LumetraLabPlotSurface labChart;
        private readonly LumetraSpectralIndexPanel spectralIndexPanel;
        private readonly LumetraSpectralIndexStatisticsPanel statisticsPanel;
        private readonly LumetraClassificationPanel classificationPanel;
        private readonly LumetraComboBox observerCombo;
        private readonly LumetraComboBox illuminantCombo;
        private readonly LumetraComboBox scaleCombo;
        private readonly LumetraComboBox referenceCombo;
        private readonly LumetraComboBox differenceCombo;
        private readonly LumetraComboBox formatCombo;
        private readonly LumetraFlatButton colorCalculateButton;
        private readonly DataGridView colorGrid;
        private readonly DataGridView classificationResultGrid;
        private readonly Label classificationResultCaption;
        /// <summary>
        /// The snapshot the colour grid, charts and reference list currently show, or null when the
        /// active kind has none. FillColorGrid reads both its rows and its
        /// Settings.ReferenceRoiIndex.
        /// </summary>
        private ColorResultSnapshot shownColorResults;
        /// <summary>
        /// Last payload from ClassificationSpectrumChanged, which may be null. It is kept apart
        /// from the per-kind spectra and is shown only on the classification page.
        /// </summary>
        private SpectrumResultSnapshot classificationSpectrum;
        private DocumentKind activeDocument = DocumentKind.Original;
        /// <summary>
        /// Set by ShowPage and read by ShowSpectrum to pick the series source.
        /// </summary>
        private bool classificationPageShown;
        /// <summary>
        /// True only while ShowColorResults rewrites the combos. The reference, difference and
        /// format handlers return early while it is set.
        /// </summary>
        private bool synchronizingColorSettings;

        /// <summary>
        /// Carries every combo value read at click time, including the reference index (-1 for
        /// none).
        /// </summary>
        internal event Action<ColorCalculationSettingsSnapshot> ColorCalculationRequested;
        /// <summary>
        /// The int is the reference result index, -1 when the no-reference item is chosen.
        /// </summary>
        internal event Action<int, ColorDifferenceFormulaKind> ColorDifferenceSettingsChanged;
        internal event Action<string> SpectralIndexCalculationRequested;
        internal event Action<LumetraBandOperationRequest> BandOperationCalculationRequested;
        internal event Action<LumetraCustomFormulaRequest> CustomFormulaCalculationRequested;
        internal event Action<IList<LumetraSamClassDefinition>, double> ClassificationRequested;
        internal event Action<bool, DocumentKind, long, Guid, string, Color> ClassificationTrainingModeChanged;
        internal event Action<DocumentKind, long> ClassificationInputDocumentRequested;
        internal event Action<Guid> ClassificationClassRemoved;
        internal event Action<Guid, Guid> ClassificationTrainingRoiRemoved;
        internal event Action<string> ClassificationClassSelectionChanged;
        internal event Action<SpectralIndexStatisticsSettings> SpectralIndexStatisticsSettingsChanged;
        internal event Action<ExportKind> ExportRequested;

        /// <summary>
        /// Order matters here. Combos and grids must exist before ApplyColorSettings, FillColorGrid
        /// and SetClassificationResult touch them. All pages must be in tabs before tabWorkspace is
        /// built. AddExportAction needs tabWorkspace, and UpdateTrainingExports needs the items it
        /// collects.
        /// </summary>
        internal LumetraResultPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.Panel;
            Margin = Padding.Empty;
            Padding = Padding.Empty;

            spectrumChart = new LumetraSpectrumChartHost { Dock = DockStyle.Fill };
            spectrumSlot = new Panel { Dock = DockStyle.Fill, BackColor = LumetraTheme.Panel, Margin = Padding.Empty, Padding = Padding.Empty };
            spectrumSlot.Controls.Add(spectrumChart);
            classificationSpectrumSlot = new Panel { Dock = DockStyle.Fill, BackColor = LumetraTheme.Panel, Margin = new Padding(0, 4, 0, 0), Padding = Padding.Empty };
            chromaticitySurface = new LumetraChromaticityPlotSurface { Dock = DockStyle.Fill };
            labChart = new LumetraLabPlotSurface { Dock = DockStyle.Fill };

            // In every combo, item index i is read as enum value i by GetColorSettings and
            // ApplyColorSettings, so reordering items breaks that mapping.
            observerCombo = CreateCombo("CIE 1931 2°", "CIE 1964 10°");
            illuminantCombo = CreateCombo("D65", "D50", "A", "C", "E");
            scaleCombo = CreateCombo("0 – 1", "0 – 100", "0 – 10000");
            // Starts with only the no-reference item; ShowColorResults refills it with one item
            // per result.
            referenceCombo = CreateCombo("기준 없음");
            differenceCombo = CreateCombo("ΔE*ab (CIE 1976)", "ΔE00 (CIEDE2000)", "ΔE94 (그래픽·인쇄)", "ΔE94 (섬유)", "CMC 2:1", "CMC 1:1");
            formatCombo = CreateCombo("L*a*b*", "L*C*h°", "Yxy", "XYZ");
            // No handlers are attached yet, so this raises no events. With one reference item, any
            // default reference index resolves to item 0.
            ApplyColorSettings(ColorCalculationSettingsSnapshot.Default);
            // The reference and the difference formula only change the ΔE column, so the main
            // form recomputes it without a new colour calculation. The combo index is shifted by
            // one because item 0 means no reference (-1).
            EventHandler differenceChanged = delegate
            {
                if (synchronizingColorSettings) return;
                ColorDifferenceSettingsChanged?.Invoke(referenceCombo.SelectedIndex - 1, (ColorDifferenceFormulaKind)differenceCombo.SelectedIndex);
            };
            // Both combos share one handler, so a change to either sends the current values of
            // both.
            referenceCombo.SelectedIndexChanged += differenceChanged;
            differenceCombo.SelectedIndexChanged += differenceChanged;
            // The display format only changes how the grid is rendered, so no event leaves this
            // panel; headers and values are rebuilt locally.
            formatCombo.SelectedIndexChanged += delegate { if (!synchronizingColorSettings) FillColorGrid(); };
            colorCalculateButton = CreateActionButton("색좌표 계산");
            // The click sends the current combo state as-is; whether the button can be clicked is
            // governed by SetInteractionState.
            colorCalculateButton.Click += delegate { ColorCalculationRequested?.Invoke(GetColorSettings()); };
            colorGrid = CreateGrid();
            // Column order is fixed. Column 0 is the ROI label, 1 the sRGB swatch, 2 to 4 the
            // format-dependent values whose headers FillColorGrid sets by index i + 2, 5 ΔE and 6
            // the valid pixel count.
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ROI", FillWeight = 120f, MinimumWidth = 70, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft } });
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "sRGB", FillWeight = 50f, MinimumWidth = 40 });
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { FillWeight = 62f, MinimumWidth = 46 });
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { FillWeight = 62f, MinimumWidth = 46 });
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { FillWeight = 62f, MinimumWidth = 46 });
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ΔE", FillWeight = 56f, MinimumWidth = 44 });
            colorGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "유효 픽셀", FillWeight = 72f, MinimumWidth = 56 });
            // No results are shown yet, so this only sets the value headers for the default format
            // and leaves the grid empty.
            FillColorGrid();

            spectralIndexPanel = new LumetraSpectralIndexPanel();
            // These forwarders let the main form subscribe to this panel alone, not to the inner
            // panels.
            spectralIndexPanel.CalculationRequested += name => SpectralIndexCalculationRequested?.Invoke(name);
            spectralIndexPanel.BandOperationRequested += request => BandOperationCalculationRequested?.Invoke(request);
            spectralIndexPanel.CustomFormulaRequested += request => CustomFormulaCalculationRequested?.Invoke(request);
            statisticsPanel = new LumetraSpectralIndexStatisticsPanel();
            statisticsPanel.SettingsChanged += settings => SpectralIndexStatisticsSettingsChanged?.Invoke(settings);
            classificationPanel = new LumetraClassificationPanel();
            classificationPanel.ClassificationRequested += (classes, angle) => ClassificationRequested?.Invoke(classes, angle);
            classificationPanel.TrainingTargetChanged += (active, document, version, classId, name, color) =>
                ClassificationTrainingModeChanged?.Invoke(active, document, version, classId, name, color);
            classificationPanel.InputDocumentRequested += (document, version) => ClassificationInputDocumentRequested?.Invoke(document, version);
            classificationPanel.ClassRemoved += classId => ClassificationClassRemoved?.Invoke(classId);
            classificationPanel.TrainingRoiRemoved += (classId, roiId) => ClassificationTrainingRoiRemoved?.Invoke(classId, roiId);
            classificationPanel.SelectedClassChanged += name => ClassificationClassSelectionChanged?.Invoke(name);
            // The panel publishes the class spectra only while its context is active and null
            // otherwise; the last payload backs GetClassificationSpectrum.
            classificationPanel.ClassificationSpectrumChanged += snapshot =>
            {
                classificationSpectrum = snapshot;
                ShowSpectrum();
            };
            // The training data can change without a source change, so the dependent menu items
            // are re-evaluated on each change.
            classificationPanel.TrainingChanged += UpdateTrainingExports;
            classificationResultCaption = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.PanelHeading,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            // Columns hold class name, pixel count and share of the image.
            classificationResultGrid = CreateGrid();
            classificationResultGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "클래스", FillWeight = 130f, MinimumWidth = 80, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft } });
            classificationResultGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "픽셀 수", FillWeight = 80f, MinimumWidth = 60 });
            classificationResultGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "비율", FillWeight = 60f, MinimumWidth = 50 });
            // Puts the empty-result caption in place before any classification has run.
            SetClassificationResult(null);

            // The order of these calls is the tab order, and each returned page is later the key
            // of its export button.
            TabPage spectrumPage = AddPage("스펙트럼", spectrumSlot);
            TabPage colorPage = AddPage("색좌표", BuildColorPage());
            TabPage indexPage = AddPage("분광 지수", spectralIndexPanel);
            TabPage statisticsPage = AddPage("지수 통계", statisticsPanel);
            classificationPage = AddPage("분류", BuildClassificationPage());
            // Built only after all five pages exist, because it is given the finished tab control.
            tabWorkspace = new LumetraTabWorkspace(tabs) { Dock = DockStyle.Fill };
            // Kinds and labels are paired by position, so each labels array must be at least as
            // long as its kinds array.
            AddExportAction(spectrumPage,
                new[] { ExportKind.SpectrumCsv, ExportKind.SpectrumChart },
                new[] { "스펙트럼 CSV 저장", "스펙트럼 차트 이미지 저장" });
            AddExportAction(colorPage,
                new[] { ExportKind.ColorCsv, ExportKind.ColorExcel, ExportKind.LabChart, ExportKind.ChromaticityChart },
                new[] { "색좌표 CSV 저장", "색좌표 Excel 저장", "Lab 차트 이미지 저장", "CIE xy 색도도 이미지 저장" });
            AddExportAction(indexPage,
                new[] { ExportKind.SpectralIndexImage, ExportKind.SpectralIndexEnvi },
                new[] { "지수 영상 이미지 저장", "지수 결과 ENVI 저장" });
            AddExportAction(statisticsPage,
                new[] { ExportKind.SpectralIndexStatisticsChart, ExportKind.SpectralIndexStatisticsExcel },
                new[] { "히스토그램 이미지 저장", "지수 통계 Excel 저장" });
            AddExportAction(classificationPage,
                new[] { ExportKind.ClassificationStatisticsCsv, ExportKind.ClassificationSpectrumCsv, ExportKind.ClassificationTrainingExport, ExportKind.ClassificationTrainingImport, ExportKind.ClassificationImage, ExportKind.ClassificationEnvi },
                new[] { "분류 통계 CSV 저장", "클래스 스펙트럼 CSV 저장", "학습 ROI 내보내기", "학습 ROI 불러오기", "분류 영상 이미지 저장", "분류 결과 ENVI 저장" });
            // Runs once all export items are collected, so the training items start disabled
            // unless the panel already has training data.
            UpdateTrainingExports();
            tabWorkspace.SelectedPageChanged += ShowPage;
            // The workspace already showed the first page while it was built, before this
            // handler was attached.
            ShowPage(tabs.SelectedTab);
            // Only the workspace is a direct child; the tab control is reached through it.
            Controls.Add(tabWorkspace);
            LumetraDpiMetrics.Enable(this, 0);
        }

        /// <summary>
        /// Passes through the classification panel's source, which is set by SetDocument from an
        /// active original or reflectance document.
        /// </summary>
        internal DocumentKind ClassificationSourceDocument
        {
            get { return classificationPanel.SourceDocument; }
        }

        internal long ClassificationSourceVersion
        {
            get { return classificationPanel.SourceVersion; }
        }

        internal bool HasClassificationTrainingData
        {
            get { return classificationPanel.HasTrainingData; }
        }

        /// <summary>
        /// Switches the spectrum and colour views to the results kept for this kind; the main form
        /// only re-sends results that exist.
        /// </summary>
        internal void SetActiveDocument(DocumentKind documentKind)
        {
            // Stored first, because ShowSpectrum and ShowColorResults look up their data by
            // activeDocument.
            activeDocument = documentKind;
            classificationPanel.SetActiveDocument(documentKind);
            statisticsPanel.SetDocumentKind(documentKind);
            // A kind with no stored spectrum or colour results gets an empty chart and empty
            // colour views.
            ShowSpectrum();
            ShowColorResults();
        }

        /// <summary>
        /// Every published document arrives here; only the active one sets the band lists, and only
        /// an active original or reflectance document becomes the classification source, because
        /// another source discards the training data.
        /// </summary>
        internal void SetDocument(ImageDocumentSnapshot document)
        {
            // Snapshots of inactive kinds are dropped, not stored, so their band lists are never
            // kept here.
            if (document == null || document.DocumentKind != activeDocument) return;
            spectralIndexPanel.SetBandOperationBands(document.Bands, document.Wavelengths, document.WavelengthUnit);
            // Other kinds still update the band lists above but leave the classification source
            // alone.
            if (document.DocumentKind == DocumentKind.Original || document.DocumentKind == DocumentKind.Reflectance)
            {
                classificationPanel.SetSource(document.DocumentKind, document.Version);
                // A new source can change HasTrainingData, so the dependent export items are
                // refreshed.
                UpdateTrainingExports();
            }
        }

        /// <summary>
        /// Removes the stored results of the kind whether or not it is active. Analysis and
        /// Classification also clear their own extra views.
        /// </summary>
        internal void Clear(DocumentKind kind)
        {
            spectra.Remove(kind);
            colorResults.Remove(kind);
            if (kind == DocumentKind.Analysis) statisticsPanel.ClearContext();
            if (kind == DocumentKind.Classification) SetClassificationResult(null);
            // The shown views only need refreshing when the cleared kind is the one on screen.
            if (kind != activeDocument) return;
            ShowSpectrum();
            ShowColorResults();
        }

        internal void ClearBandOperationBands()
        {
            spectralIndexPanel.ClearBandOperationBands();
        }

        internal void SetSpectralIndexRois(IList<RoiDisplayData> rois)
        {
            statisticsPanel.SetRois(rois);
        }

        internal void SetSpectrum(SpectrumResultSnapshot spectrum)
        {
            // A null snapshot is ignored and the stored one for that kind stays.
            if (spectrum == null) return;
            // Keyed by the snapshot's own kind, so it replaces that kind's previous spectrum even
            // when another kind is active.
            spectra[spectrum.DocumentKind] = spectrum;
            if (spectrum.DocumentKind == activeDocument) ShowSpectrum();
        }

        internal SpectrumResultSnapshot GetClassificationSpectrum()
        {
            // Returns null when the panel has not published class spectra, or when its last
            // payload was null.
            return classificationSpectrum;
        }

        internal void AddClassificationTrainingRoi(Guid classId, Guid roiId, SpectrumSeriesData spectrum, int validPixels, RoiDisplayData roi)
        {
            classificationPanel.AddTrainingRoi(classId, roiId, spectrum, validPixels, roi);
        }

        internal LumetraClassificationTrainingFile CreateClassificationTrainingFile(int samples, int lines)
        {
            return classificationPanel.CreateTrainingFile(samples, lines);
        }

        internal void ReplaceClassificationTrainingSet(IList<LumetraClassificationTrainingImportClass> imported)
        {
            // The imported set replaces all training data, so the dependent export items are
            // refreshed afterwards.
            classificationPanel.ReplaceTrainingSet(imported);
            UpdateTrainingExports();
        }

        /// <summary>
        /// Lists the pixel count and share of every class, then the unclassified pixels (Counts[0]).
        /// A null result clears the list.
        /// </summary>
        internal void SetClassificationResult(LumetraSamClassificationResult result)
        {
            // Cleared first, so both a null and a new result start from an empty list.
            classificationResultGrid.Rows.Clear();
            if (result == null)
            {
                classificationResultCaption.Text = "분류 결과 없음";
                return;
            }
            // The angle is stored in radians and shown in degrees; for example, 0.1 rad gives
            // 5.73°.
            classificationResultCaption.Text = string.Format(
                "분류 결과 · 최대 각도 {0:0.00}° · {1:N0} × {2:N0} px",
                result.MaximumAngleRadians * 180.0 / Math.PI,
                result.Width,
                result.Height);
            // Multiplied as long so large images do not overflow int, and at least 1 so an empty
            // result does not divide by zero. For example, 1000 × 800 gives 800000, so a class
            // with 200000 pixels shows 25.00%.
            long total = Math.Max(1L, (long)result.Width * result.Height);
            // Runs Classes.Count + 1 times, so Counts must hold Classes.Count + 1 entries. With
            // three classes, the rows show Counts[1], Counts[2] and Counts[3], then Counts[0].
            for (int i = 0; i <= result.Classes.Count; i++)
            {
                // Class i sits at Counts[i + 1]; the unclassified count at Counts[0] goes last.
                int count = i < result.Classes.Count ? result.Counts[i + 1] : result.Counts[0];
                int row = classificationResultGrid.Rows.Add(
                    i < result.Classes.Count ? result.Classes[i].Name : "미분류",
                    count.ToString("N0"),
                    string.Format("{0:0.00}%", count * 100.0 / total));
                // Only class rows take their class colour; the unclassified row keeps the default
                // text colour.
                if (i < result.Classes.Count) classificationResultGrid.Rows[row].Cells[0].Style.ForeColor = result.Classes[i].Color;
            }
        }

        internal void SetColorResults(ColorResultSnapshot colorResults)
        {
            // A null snapshot is ignored and the stored results stay.
            if (colorResults == null) return;
            // Stored per kind like the spectra, and shown at once only when it belongs to the
            // active kind.
            this.colorResults[colorResults.DocumentKind] = colorResults;
            if (colorResults.DocumentKind == activeDocument) ShowColorResults();
        }

        /// <summary>
        /// Returns the control that draws the chart for image exports, or null for every non-chart
        /// kind. The spectrum chart is returned wherever it is currently parented, so on the
        /// classification page it holds the class spectra.
        /// </summary>
        internal Control GetChartExportControl(ExportKind kind)
        {
            switch (kind)
            {
                case ExportKind.SpectrumChart: return spectrumChart;
                case ExportKind.LabChart: return labChart;
                case ExportKind.ChromaticityChart: return chromaticitySurface;
                case ExportKind.SpectralIndexStatisticsChart: return statisticsPanel.HistogramExportControl;
                default: return null;
            }
        }

        /// <summary>
        /// AllowAnalysisCommands gates the calculate button and every export button, hidden ones
        /// included. The training items keep their own Enabled flag inside the menus.
        /// </summary>
        internal void SetInteractionState(LumetraInteractionState state)
        {
            spectralIndexPanel.SetInteractionState(state);
            statisticsPanel.SetInteractionState(state);
            classificationPanel.SetInteractionState(state);
            colorCalculateButton.Enabled = state.AllowAnalysisCommands;
            foreach (Control button in exportActions.Values) button.Enabled = state.AllowAnalysisCommands;
        }

        internal void SetSpectralIndexStatus(string indexName, string status)
        {
            spectralIndexPanel.SetCalculationStatus(indexName, status);
        }

        internal void SetBandOperationStatus(string resultName, string status)
        {
            spectralIndexPanel.SetBandOperationStatus(resultName, status);
        }

        internal void SetCustomFormulaStatus(string status)
        {
            spectralIndexPanel.SetCustomFormulaStatus(status);
        }

        internal void SetSpectralIndexStatisticsContext(string indexName, string sourceDescription)
        {
            statisticsPanel.SetResultContext(indexName, sourceDescription);
        }

        internal void SetSpectralIndexStatistics(LumetraSpectralIndexStatisticsResult result, IList<RoiDisplayData> rois)
        {
            statisticsPanel.SetStatistics(result, rois);
        }

        /// <summary>
        /// The null check covers layout passes that run before the constructor assigns
        /// tabWorkspace.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The DPI pass puts the header actions back where they stood when this panel was
            // built, before it had its real width, and lays out only this panel afterwards.
            if (tabWorkspace != null) tabWorkspace.RefreshHeaderActions();
        }

        /// <summary>
        /// Shows the page's own export menu only. The spectrum chart moves into the classification
        /// page while that page is shown, where it draws the class spectra; the classification
        /// panel is active (training target, class spectra) only during that time.
        /// </summary>
        private void ShowPage(TabPage page)
        {
            // Each page's button is made visible only for the selected page, so only one export
            // menu shows at a time.
            foreach (KeyValuePair<TabPage, Control> entry in exportActions)
                tabWorkspace.SetHeaderActionVisible(entry.Value, entry.Key == page);
            classificationPageShown = page == classificationPage;
            (classificationPageShown ? classificationSpectrumSlot : spectrumSlot).Controls.Add(spectrumChart);
            // Training targets and class spectra are active only while this page is shown.
            classificationPanel.SetContextActive(classificationPageShown);
            // Redraws the chart after the move so it shows the series of its new context.
            ShowSpectrum();
        }

        private void ShowSpectrum()
        {
            SpectrumResultSnapshot spectrum;
            // On the classification page only the class spectra are shown, even when they are
            // null; the stored per-kind spectrum is left untouched.
            if (classificationPageShown) spectrum = classificationSpectrum;
            else spectra.TryGetValue(activeDocument, out spectrum);
            // A missing snapshot clears the chart with an empty series list.
            spectrumChart.SetSeries(spectrum == null ? new SpectrumSeriesData[0] : spectrum.Series);
        }

        /// <summary>
        /// Shows the active kind's colour results and takes over their settings into the combos
        /// without raising the settings events. With no results the views are emptied and the
        /// settings stay as they are.
        /// </summary>
        private void ShowColorResults()
        {
            // Leaves shownColorResults null when the active kind has no colour results.
            colorResults.TryGetValue(activeDocument, out shownColorResults);
            IReadOnlyList<ColorResultData> results = shownColorResults == null ? new ColorResultData[0] : shownColorResults.Results;
            synchronizingColorSettings = true;
            try
            {
                // Rebuilt as item 0 followed by one item per result in list order, so combo index
                // k + 1 is result k, matching ReferenceRoiIndex + 1.
                referenceCombo.Items.Clear();
                referenceCombo.Items.Add("기준 없음");
                foreach (ColorResultData result in results) referenceCombo.Items.Add(result.DisplayLabel);
                // Falls back to no reference before any stored settings are applied; without
                // results it stays there.
                referenceCombo.SelectedIndex = 0;
                // Applied only after the list is filled, so the stored reference index can be
                // checked against the real item count.
                if (shownColorResults != null) ApplyColorSettings(shownColorResults.Settings);
            }
            finally
            {
                // The finally block resets the flag even if a combo assignment throws, for example
                // on an enum value beyond a combo's items.
                synchronizingColorSettings = false;
            }
            // Both charts get the same list as the grid, so marker numbers match the grid rows.
            chromaticitySurface.SetResults(results);
            labChart.SetResults(results);
            // Called outside the guard, because the format handler skipped its refill while the
            // combos were being set.
            FillColorGrid();
        }

        private void ApplyColorSettings(ColorCalculationSettingsSnapshot settings)
        {
            // Each enum value is used directly as a combo index; a value outside a combo's items
            // makes the SelectedIndex setter throw.
            observerCombo.SelectedIndex = (int)settings.Observer;
            illuminantCombo.SelectedIndex = (int)settings.Illuminant;
            scaleCombo.SelectedIndex = (int)settings.ReflectanceScale;
            differenceCombo.SelectedIndex = (int)settings.DifferenceFormula;
            formatCombo.SelectedIndex = (int)settings.DisplayFormat;
            // A reference outside the listed rows falls back to no reference.
            int reference = settings.ReferenceRoiIndex + 1;
            referenceCombo.SelectedIndex = reference > 0 && reference < referenceCombo.Items.Count ? reference : 0;
        }

        private ColorCalculationSettingsSnapshot GetColorSettings()
        {
            // This is the inverse of ApplyColorSettings: item 0 of the reference combo becomes -1,
            // and item k + 1 becomes index k.
            return new ColorCalculationSettingsSnapshot(
                (ColorObserverKind)observerCombo.SelectedIndex,
                (ColorIlluminantKind)illuminantCombo.SelectedIndex,
                (ReflectanceScaleKind)scaleCombo.SelectedIndex,
                referenceCombo.SelectedIndex - 1,
                (ColorDifferenceFormulaKind)differenceCombo.SelectedIndex,
                (ColorDisplayFormatKind)formatCombo.SelectedIndex);
        }

        /// <summary>
        /// One row per result in list order, so row i matches marker i + 1 on both charts. The
        /// three value columns follow the display format chosen in the combo.
        /// </summary>
        private void FillColorGrid()
        {
            // Math.Max turns a missing selection (-1) into index 0, the first combo item. Any
            // format not matched below gets the L*a*b* headers and values.
            ColorDisplayFormatKind format = (ColorDisplayFormatKind)Math.Max(0, formatCombo.SelectedIndex);
            string[] headers =
                format == ColorDisplayFormatKind.Lch ? new[] { "L*", "C*", "h°" }
                : format == ColorDisplayFormatKind.Yxy ? new[] { "Y", "x", "y" }
                : format == ColorDisplayFormatKind.Xyz ? new[] { "X", "Y", "Z" }
                : new[] { "L*", "a*", "b*" };
            // Only columns 2 to 4 are relabelled; the ROI, sRGB, ΔE and pixel headers stay fixed.
            for (int i = 0; i < 3; i++) colorGrid.Columns[i + 2].HeaderText = headers[i];
            colorGrid.Rows.Clear();
            // Without results, the headers are still switched but no rows are added.
            if (shownColorResults == null) return;
            for (int i = 0; i < shownColorResults.Results.Count; i++)
            {
                ColorResultData result = shownColorResults.Results[i];
                // Chromaticity x and y are shown with four decimals; all other values use two.
                string[] values =
                    format == ColorDisplayFormatKind.Lch ? new[] { result.Lightness.ToString("0.00"), result.Chroma.ToString("0.00"), result.Hue.ToString("0.00") }
                    : format == ColorDisplayFormatKind.Yxy ? new[] { result.Y.ToString("0.00"), result.ChromaticityX.ToString("0.0000"), result.ChromaticityY.ToString("0.0000") }
                    : format == ColorDisplayFormatKind.Xyz ? new[] { result.X.ToString("0.00"), result.Y.ToString("0.00"), result.Z.ToString("0.00") }
                    : new[] { result.Lightness.ToString("0.00"), result.A.ToString("0.00"), result.B.ToString("0.00") };
                // The reference row has no ΔE of its own; other rows without one have no
                // reference to compare with.
                string deltaE = result.DeltaE.HasValue
                    ? result.DeltaE.Value.ToString("0.00")
                    : i == shownColorResults.Settings.ReferenceRoiIndex ? "기준" : "—";
                // The sRGB cell gets empty text and shows the colour through its background only.
                int row = colorGrid.Rows.Add(result.DisplayLabel, string.Empty, values[0], values[1], values[2], deltaE, result.ValidPixelCount.ToString("N0"));
                colorGrid.Rows[row].Cells[0].Style.ForeColor = result.RoiColor;
                colorGrid.Rows[row].Cells[1].Style.BackColor = result.SrgbColor;
                // The selection background is set to the same colour, or the swatch would be
                // covered by the selection colour when its row is selected.
                colorGrid.Rows[row].Cells[1].Style.SelectionBackColor = result.SrgbColor;
            }
        }

        /// <summary>
        /// Sets the state of every collected training item from one flag, so it must run after any
        /// change to training data or its source.
        /// </summary>
        private void UpdateTrainingExports()
        {
            foreach (ToolStripItem item in trainingExportItems) item.Enabled = classificationPanel.HasTrainingData;
        }

        /// <summary>
        /// Three rows of the settings table hold label and combo pairs in 30 px rows, and the
        /// calculate button sits alone in the last row's fourth column. Below the 138 px settings
        /// block, the grid takes 38% and the charts 62% of the remaining height.
        /// </summary>
        private Control BuildColorPage()
        {
            TableLayoutPanel settings = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 4,
                RowCount = 4,
                Padding = new Padding(7, 5, 7, 5),
                Margin = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 70F),
                    new ColumnStyle(SizeType.Percent, 50F),
                    new ColumnStyle(SizeType.Absolute, 70F),
                    new ColumnStyle(SizeType.Percent, 50F)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 30F),
                    new RowStyle(SizeType.Absolute, 30F),
                    new RowStyle(SizeType.Absolute, 30F),
                    new RowStyle(SizeType.Percent, 100F)
                },
                Controls =
                {
                    { CreateFieldLabel("관찰자"), 0, 0 },
                    { observerCombo, 1, 0 },
                    { CreateFieldLabel("광원"), 2, 0 },
                    { illuminantCombo, 3, 0 },
                    { CreateFieldLabel("반사율"), 0, 1 },
                    { scaleCombo, 1, 1 },
                    { CreateFieldLabel("표시 형식"), 2, 1 },
                    { formatCombo, 3, 1 },
                    { CreateFieldLabel("기준 ROI"), 0, 2 },
                    { referenceCombo, 1, 2 },
                    { CreateFieldLabel("색차 공식"), 2, 2 },
                    { differenceCombo, 3, 2 },
                    { colorCalculateButton, 3, 3 }
                }
            };
            // A 22 px heading row sits above the two plots, with Lab on the left and CIE xy on the
            // right.
            TableLayoutPanel charts = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0, 4, 0, 0),
                Padding = Padding.Empty,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 50F), new ColumnStyle(SizeType.Percent, 50F) },
                RowStyles = { new RowStyle(SizeType.Absolute, 22F), new RowStyle(SizeType.Percent, 100F) },
                Controls =
                {
                    { CreateHeadingLabel("Lab 색공간"), 0, 0 },
                    { CreateHeadingLabel("CIE 1931 xy 색도도"), 1, 0 },
                    { labChart, 0, 1 },
                    { chromaticitySurface, 1, 1 }
                }
            };
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(1, 4, 1, 1),
                Margin = Padding.Empty,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 138F),
                    new RowStyle(SizeType.Percent, 38F),
                    new RowStyle(SizeType.Percent, 62F)
                },
                Controls = { { settings, 0, 0 }, { colorGrid, 0, 1 }, { charts, 0, 2 } }
            };
        }

        /// <summary>
        /// The classification controls take 64% of the height, the spectrum slot 36%, and a fixed
        /// 118 px block at the bottom holds the result caption and grid. The slot starts empty;
        /// ShowPage moves the chart into it.
        /// </summary>
        private Control BuildClassificationPage()
        {
            TableLayoutPanel result = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 4, 0, 0),
                Padding = Padding.Empty,
                RowStyles = { new RowStyle(SizeType.Absolute, 24F), new RowStyle(SizeType.Percent, 100F) },
                Controls = { { classificationResultCaption, 0, 0 }, { classificationResultGrid, 0, 1 } }
            };
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 64F),
                    new RowStyle(SizeType.Percent, 36F),
                    new RowStyle(SizeType.Absolute, 118F)
                },
                Controls = { { classificationPanel, 0, 0 }, { classificationSpectrumSlot, 0, 1 }, { result, 0, 2 } }
            };
        }

        /// <summary>
        /// Returns the page so the constructor can key export buttons and the classification page
        /// by it.
        /// </summary>
        private TabPage AddPage(string title, Control content)
        {
            TabPage page = new TabPage(title) { BackColor = LumetraTheme.Panel, ForeColor = LumetraTheme.Text, Padding = Padding.Empty };
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
            return page;
        }

        /// <summary>
        /// Puts one export button for the page into the tab strip header; it opens a menu with one
        /// item per export kind, labelled by the label at the same position.
        /// </summary>
        private void AddExportAction(TabPage page, ExportKind[] kinds, string[] labels)
        {
            // Each page gets its own menu instance, which is captured by its button's click
            // handler.
            ContextMenuStrip menu = new ContextMenuStrip
            {
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.Body,
                ShowImageMargin = false,
                Renderer = new DarkToolStripRenderer()
            };
            for (int i = 0; i < kinds.Length; i++)
            {
                // Copied to a local so each item's delegate keeps its own kind, not the shared
                // loop index.
                ExportKind kind = kinds[i];
                ToolStripItem item = menu.Items.Add(labels[i], null, delegate { ExportRequested?.Invoke(kind); });
                item.ForeColor = LumetraTheme.Text;
                // These two items need training data, so they are collected for
                // UpdateTrainingExports.
                if (kind == ExportKind.ClassificationTrainingExport || kind == ExportKind.ClassificationSpectrumCsv) trainingExportItems.Add(item);
            }
            LumetraFlatButton button = new LumetraFlatButton
            {
                Text = "내보내기",
                Width = 84,
                Height = 28,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.ActionButton,
                Margin = new Padding(2, 0, 2, 0),
                CornerRadius = 5,
                TabStop = false,
                FlatAppearance = { BorderColor = LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover }
            };
            // The menu opens leftwards under the button, which sits at the right edge of the pane.
            button.Click += delegate { menu.Show(button, new Point(button.Width, button.Height), ToolStripDropDownDirection.BelowLeft); };
            tabWorkspace.AddHeaderAction(button);
            // Registers the button under its page, so ShowPage and SetInteractionState can reach
            // it.
            exportActions[page] = button;
        }

        private static LumetraComboBox CreateCombo(params string[] items)
        {
            // DropDownList allows only the listed items, and the caller's item order is what the
            // enum casts rely on.
            LumetraComboBox combo = new LumetraComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = LumetraTheme.Panel,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.BodySmall,
                Margin = new Padding(0, 2, 6, 2)
            };
            combo.Items.AddRange(items);
            // Starts on the first item, so a combo is never left without a selection after
            // creation.
            combo.SelectedIndex = 0;
            return combo;
        }

        private static DataGridView CreateGrid()
        {
            // Grids are read-only displays with fill-sized columns and a fixed header height; rows
            // can't be added, deleted or resized by the user.
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = LumetraTheme.Panel,
                BorderStyle = BorderStyle.FixedSingle,
                GridColor = LumetraTheme.Border,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeight = 26,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                Margin = new Padding(0, 4, 0, 0),
                RowTemplate = { Height = 26 }
            };
            // Subscribed before any columns are added, so it fires for every column added later,
            // and each one becomes unsortable.
            grid.ColumnAdded += delegate(object sender, DataGridViewColumnEventArgs e)
            {
                // Rows stay in result order, so sorting is off.
                e.Column.SortMode = DataGridViewColumnSortMode.NotSortable;
            };
            // Cells default to right alignment for numbers; the ROI and class columns override
            // this with left alignment.
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = LumetraTheme.Panel,
                ForeColor = LumetraTheme.Text,
                SelectionBackColor = LumetraTheme.Hover,
                SelectionForeColor = Color.White,
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Font = LumetraTypography.TableBody,
                Padding = new Padding(3, 0, 3, 0)
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Font = LumetraTypography.TableHeader
            };
            return grid;
        }

        private static LumetraFlatButton CreateActionButton(string text)
        {
            return new LumetraFlatButton
            {
                Dock = DockStyle.Fill,
                Text = text,
                BackColor = LumetraTheme.Accent,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.ActionButton,
                CornerRadius = 5,
                Margin = new Padding(0, 4, 6, 2),
                TabStop = false,
                FlatAppearance = { BorderColor = LumetraTheme.AccentLight, MouseOverBackColor = LumetraTheme.Hover }
            };
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, ForeColor = LumetraTheme.MutedText, Font = LumetraTypography.FieldLabel, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        private static Label CreateHeadingLabel(string text)
        {
            return new Label { Dock = DockStyle.Fill, Text = text, ForeColor = LumetraTheme.Text, Font = LumetraTypography.PanelHeading, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        }

        private static TabControl CreateHiddenTabs()
        {
            // Flat buttons with a fixed item size of 0 × 1 shrink the tab headers to a one-pixel
            // strip; pages are switched through tabWorkspace instead.
            return new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.FlatButtons,
                ItemSize = new Size(0, 1),
                SizeMode = TabSizeMode.Fixed,
                Multiline = true
            };
        }
    }

    /// <summary>
    /// Draws measured colours on the a*b* plane with a L* scale beside it, numbered in list order
    /// like the chromaticity plot. The a*b* range grows in steps of 20 to fit every sample, from
    /// at least ±40.
    /// </summary>
    internal sealed class LumetraLabPlotSurface : Control
    {
        /// <summary>
        /// Never null; SetResults replaces a null list with an empty one.
        /// </summary>
        private IReadOnlyList<ColorResultData> results = new ColorResultData[0];

        internal LumetraLabPlotSurface()
        {
            BackColor = LumetraTheme.Panel;
            // Double buffering avoids flicker, and ResizeRedraw repaints the whole surface on each
            // resize, because every position depends on the size.
            DoubleBuffered = true;
            Font = LumetraTypography.ChartTick;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        internal void SetResults(IReadOnlyList<ColorResultData> value)
        {
            results = value ?? new ColorResultData[0];
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Below the minimum size nothing is drawn, not even the legend.
            if (Width < Metric(140) || Height < Metric(120)) return;
            // The device to logical DPI ratio scales the pen widths and the legend.
            float dpi = LumetraDpiMetrics.GetDeviceDpi(this) / (float)LumetraDpiMetrics.LogicalDpi;
            int legendWidth = LumetraLegendRenderer.GetReservedWidth(Width, dpi);
            // The a*b* plane is square; the L* scale takes a narrow column to its right.
            int side = Math.Max(Metric(80), Math.Min(Width - Metric(96) - legendWidth, Height - Metric(50)));
            // The 40 px left margin leaves room for the b* tick labels.
            Rectangle plot = new Rectangle(Metric(40), Metric(18), side, side);
            Rectangle lightness = new Rectangle(plot.Right + Metric(14), plot.Top, Metric(12), plot.Height);
            // For example, A = -57 and B = 12 give (57 + 5) / 20 = 3.1, rounded up to 4, so the
            // range is 80. Values stay within ±40 until their magnitude passes 35, and NaN samples
            // don't widen the range.
            double range = 40;
            foreach (ColorResultData result in results)
            {
                if (double.IsNaN(result.A) || double.IsNaN(result.B)) continue;
                range = Math.Max(range, 20 * Math.Ceiling((Math.Max(Math.Abs(result.A), Math.Abs(result.B)) + 5) / 20));
            }
            using (Pen grid = new Pen(Color.FromArgb(75, LumetraTheme.Border), dpi))
            using (Pen axis = new Pen(LumetraTheme.MutedText, dpi))
            using (Pen border = new Pen(LumetraTheme.AccentLight, dpi))
            using (SolidBrush muted = new SolidBrush(LumetraTheme.MutedText))
            using (Font tick = LumetraTypography.CreateChartTick())
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Seven interior lines in each direction split the square into 8 × 8 cells, each 2
                // × range / 8 wide.
                for (int i = 1; i < 8; i++)
                {
                    float offset = plot.Width * i / 8f;
                    e.Graphics.DrawLine(grid, plot.Left + offset, plot.Top, plot.Left + offset, plot.Bottom);
                    e.Graphics.DrawLine(grid, plot.Left, plot.Top + offset, plot.Right, plot.Top + offset);
                }
                // The range is symmetric, so the centre lines are the a* = 0 and b* = 0 axes.
                e.Graphics.DrawLine(axis, plot.Left + plot.Width / 2f, plot.Top, plot.Left + plot.Width / 2f, plot.Bottom);
                e.Graphics.DrawLine(axis, plot.Left, plot.Top + plot.Height / 2f, plot.Right, plot.Top + plot.Height / 2f);
                e.Graphics.DrawRectangle(border, plot);
                // Five labels run from -range to range in steps of range / 2; at range 40 they
                // read -40, -20, 0, 20, 40. The same text serves both axes because the plot is
                // square and symmetric.
                for (int i = 0; i <= 4; i++)
                {
                    string text = (-range + range * i / 2).ToString("0");
                    float x = plot.Left + plot.Width * i / 4f;
                    float y = plot.Bottom - plot.Height * i / 4f;
                    e.Graphics.DrawString(text, tick, muted, new RectangleF(x - Metric(20), plot.Bottom + Metric(3), Metric(40), Metric(15)), center);
                    e.Graphics.DrawString(text, tick, muted, new RectangleF(plot.Left - Metric(39), y - Metric(7), Metric(34), Metric(15)), center);
                }
                e.Graphics.DrawString("a*", Font, muted, plot.Right - Metric(14), plot.Bottom + Metric(18));
                e.Graphics.DrawString("b*", Font, muted, plot.Left - Metric(20), plot.Top - Metric(17));
                // The L* scale runs from black at 0 to white at 100.
                using (LinearGradientBrush scale = new LinearGradientBrush(lightness, Color.White, Color.Black, LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(scale, lightness);
                // The border is drawn over the gradient so the scale has the same outline as the
                // plot.
                e.Graphics.DrawRectangle(border, lightness);
                e.Graphics.DrawString("L*", Font, muted, lightness.Left - Metric(2), lightness.Top - Metric(17));
                e.Graphics.DrawString("100", tick, muted, lightness.Right + Metric(2), lightness.Top - Metric(6));
                e.Graphics.DrawString("0", tick, muted, lightness.Right + Metric(2), lightness.Bottom - Metric(8));
            }
            // The index i is the list position and becomes the marker number, so it must follow
            // result order.
            for (int i = 0; i < results.Count; i++)
            {
                ColorResultData result = results[i];
                // Samples without coordinates keep their position, so numbers stay aligned with
                // the legend order.
                if (double.IsNaN(result.A) || double.IsNaN(result.B)) continue;
                // x = left + (A + range) / (2 × range) × width. With range 40 and A = 20, that is
                // 60 / 80 = 0.75 of the width. y is measured up from the bottom so positive b*
                // points up, and Clamp keeps any value on the plot border.
                PointF point = new PointF(
                    plot.Left + (float)((Clamp(result.A, range) + range) / (2 * range) * plot.Width),
                    plot.Bottom - (float)((Clamp(result.B, range) + range) / (2 * range) * plot.Height));
                // The marker radius is 5 logical px, and the white ring lies one scaled pixel
                // outside it.
                float marker = LumetraDpiMetrics.Scale(this, 5);
                float outlineSize = LumetraDpiMetrics.Scale(this, 1);
                using (SolidBrush brush = new SolidBrush(result.RoiColor))
                using (Pen outline = new Pen(Color.White, 1.2f * dpi))
                {
                    e.Graphics.FillEllipse(brush, point.X - marker, point.Y - marker, marker * 2, marker * 2);
                    e.Graphics.DrawEllipse(outline, point.X - marker - outlineSize, point.Y - marker - outlineSize, marker * 2 + outlineSize * 2, marker * 2 + outlineSize * 2);
                    if (!double.IsNaN(result.Lightness))
                    {
                        // L* is clamped to 0–100 and mapped up from the bottom, so L* = 50 sits at
                        // mid-height. The tick is three outline widths tall and overhangs the
                        // scale by 3 px on each side.
                        float y = lightness.Bottom - (float)(Math.Max(0, Math.Min(100, result.Lightness)) / 100 * lightness.Height);
                        e.Graphics.FillRectangle(brush, lightness.Left - Metric(3), y - outlineSize, lightness.Width + Metric(6), outlineSize * 3);
                    }
                }
                // The label is drawn just right of and above the marker.
                TextRenderer.DrawText(e.Graphics, (i + 1).ToString(), Font, new Point((int)point.X + Metric(7), (int)point.Y - Metric(7)), LumetraTheme.Text);
            }
            // The legend is placed within the area spanning the plot and the L* scale, plus 24 px.
            Rectangle legendArea = Rectangle.FromLTRB(plot.Left, plot.Top, lightness.Right + Metric(24), plot.Bottom);
            // The legend items are built from all results, including samples skipped above for NaN
            // coordinates.
            LumetraLegendRenderer.Draw(e.Graphics, LumetraLegendRenderer.GetBounds(legendArea, Width, results.Count, dpi), Font, LumetraLegendRenderer.CreateColorItems(results), null, dpi);
        }

        private int Metric(int logicalPixels)
        {
            // Converts logical pixels to this control's device pixels, so every layout constant
            // follows the current DPI.
            return LumetraDpiMetrics.Scale(this, logicalPixels);
        }

        private static double Clamp(double value, double range)
        {
            // Limits a value to the symmetric interval from -range to range.
            return Math.Max(-range, Math.Min(range, value));
        }
    }
}
