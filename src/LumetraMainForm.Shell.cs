/*
 * Connects the workspace shell's events to the form's open, save, calibration, analysis, export
 * and licence handlers, and pushes each document's stored view state back to the shell. The
 * session holds one view state per document kind, and each state carries a version number. Shell
 * requests carry a kind and a version, and the save and reset handlers drop a request whose
 * version no longer matches. The publish methods send snapshots of those states to the shell. The
 * clear methods release the bitmaps and memory maps of the Analysis and Classification documents
 * before anything new is stored there, and loaded results pass ownership of their loader and
 * preview into the session.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Globalization;

namespace Lumetra_workspace
{
    public partial class LumetraMainForm
    {
        /// <summary>
        /// Throws InvalidOperationException when a Dark or White reference cannot be used with the
        /// original under the chosen mode. It returns without any check when no original header is
        /// loaded or no mode is chosen. The spectral compatibility check runs first, for every
        /// mode.
        /// </summary>
        private void ValidateCalibrationSelection(EnviLoader candidate, bool isDark, CalibrationReferenceMode? calibrationMode)
        {
            if (documentSession.OriginalLoader?.Header == null || !calibrationMode.HasValue) return;

            CalibrationService.ValidateSpectralCompatibility(
                documentSession.OriginalLoader, candidate, isDark ? "Dark" : "White");

            // Line-scan modes compare only Samples, while per-pixel mode compares both Samples and
            // Lines. For example, with a 640x1000 original, a 640x50 Dark passes in line-scan mode
            // but throws in per-pixel mode.
            bool lineScan = calibrationMode.Value == CalibrationReferenceMode.WhiteFileLineScan ||
                            calibrationMode.Value == CalibrationReferenceMode.WhiteRoiLineScan;
            bool perPixel = calibrationMode.Value == CalibrationReferenceMode.WhiteFilePerPixel;

            if (isDark)
            {
                // For a Dark file, both line-scan modes (file and ROI) require matching Samples.
                if (lineScan && candidate.Header.Samples != documentSession.OriginalLoader.Header.Samples)
                    throw new InvalidOperationException("라인스캔 보정의 Dark 파일은 원본과 Samples 수가 같아야 합니다. Lines 수는 달라도 됩니다.");
                if (perPixel && (candidate.Header.Samples != documentSession.OriginalLoader.Header.Samples || candidate.Header.Lines != documentSession.OriginalLoader.Header.Lines))
                    throw new InvalidOperationException("픽셀별 White 파일 보정의 Dark 파일은 원본과 Samples 및 Lines 수가 동일해야 합니다.");
            }
            else
            {
                // For a White file, only the file line-scan mode checks Samples, so
                // WhiteRoiLineScan applies no size check here. Mode values not tested in either
                // branch get only the spectral check.
                if (calibrationMode.Value == CalibrationReferenceMode.WhiteFileLineScan && candidate.Header.Samples != documentSession.OriginalLoader.Header.Samples)
                    throw new InvalidOperationException("라인스캔 White 파일은 원본과 Samples 수가 같아야 합니다. Lines 수는 달라도 됩니다.");
                if (perPixel && (candidate.Header.Samples != documentSession.OriginalLoader.Header.Samples || candidate.Header.Lines != documentSession.OriginalLoader.Header.Lines))
                    throw new InvalidOperationException("픽셀별 White 파일은 원본과 Samples 및 Lines 수가 동일해야 합니다.");
            }
        }

        /// <summary>
        /// Returns without subscribing anything when there is no shell. A second call would add
        /// every handler again, so each event would then run its handler twice.
        /// </summary>
        private void InitializeLumetraFunctionalConnection()
        {
            if (lumetraShell == null) return;
            lumetraShell.OpenRequested += (s, e) => OpenLumetraDocumentFromShell();
            // A version of 0 matches any available document. Otherwise a save raised for a
            // document that has since been replaced or cleared is ignored.
            lumetraShell.SaveRequested += (s, e) => { if (IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) ShowLumetraSaveMenu(e.DocumentKind); };
            lumetraShell.ActiveDocumentChanged += (s, e) => SelectLumetraDocument(e.DocumentKind);
            lumetraShell.ViewportCommandRequested += (s, e) => ApplyLumetraViewportCommand(e.DocumentKind, e.DocumentVersion, e.Command);
            lumetraShell.ViewportStateChanged += (s, e) => RecordLumetraViewportState(e);
            lumetraShell.RoiToolChanged += (s, e) => SetLumetraRoiTool(e.DocumentKind, e.DocumentVersion, e.Tool);
            // These async lambdas run as event handlers, and the shell does not wait for them to
            // finish.
            lumetraShell.RoiGestureCompleted += async (s, e) => await HandleLumetraRoiGestureAsync(e);
            lumetraShell.SelectionModeChanged += (s, e) => SetLumetraSelectionMode(e.DocumentKind, e.DocumentVersion, e.SelectionMode);
            lumetraShell.ResetRequested += (s, e) => { if (e.Scope == ResetScope.DataAndCharts && IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) ResetLumetraDataAndCharts(e.DocumentKind); };
            // Display setting changes are only queued when they arrive. They are applied when the
            // debounce timer ticks.
            displaySettingsDebounceTimer.Tick += (s, e) => FlushDebouncedLumetraDisplaySettings();
            lumetraShell.DisplaySettingsChanged += (s, e) => QueueLumetraDisplaySettings(e, e.DisplayMode, e.SingleBand);
            lumetraShell.RgbPresetRequested += (kind, version, headerRgb) => ApplyLumetraRgbPreset(kind, version, headerRgb);
            lumetraShell.SingleBandRequested += (kind, version, enabled, band) => QueueLumetraSingleBand(kind, version, enabled, band);
            lumetraShell.CalibrationReferenceFileRequested += (s, e) =>
            {
                // Clearing Dark closes the current dark loader's memory map before dropping the
                // reference, then refreshes the calibration state. The status text says later
                // calibrations treat Dark as zero.
                if (e.FileKind == CalibrationReferenceFileKind.ClearDark)
                {
                    documentSession.DarkLoader?.CloseMemoryMap();
                    documentSession.DarkLoader = null;
                    UpdateCalibrationState();
                    lumetraShell.SetStatus("Dark 참조 파일을 해제했습니다. Dark 값은 0으로 처리됩니다.", Color.FromArgb(255, 190, 120));
                }
                else
                {
                    OpenLumetraCalibrationReferenceFromShell(e.FileKind == CalibrationReferenceFileKind.Dark);
                }
            };
            lumetraShell.CalibrationWhiteRoiSelectionRequested += () => ToggleCalibrationWhiteRoiSelection();
            lumetraShell.CalibrationModeChanged += OnCalibrationModeChanged;
            lumetraShell.CalibrationRequested += async (s, e) => await PerformLumetraReflectanceCalibrationAsync(e);
            lumetraShell.ColorCalculationRequested += async (s, e) => await CalculateLumetraColorCoordinatesAsync(e);
            lumetraShell.SpectralIndexCalculationRequested += async (s, e) => await CalculateLumetraSpectralIndexAsync(e);
            lumetraShell.BandOperationCalculationRequested += async (s, e) => await CalculateLumetraBandOperationAsync(e);
            lumetraShell.CustomFormulaCalculationRequested += async (s, e) => await CalculateLumetraCustomFormulaAsync(e);
            lumetraShell.ClassificationRequested += async (s, e) => await CalculateLumetraClassificationAsync(e);
            lumetraShell.ClassificationTrainingModeChanged += SetLumetraClassificationTrainingMode;
            lumetraShell.ClassificationInputDocumentRequested += MoveToLumetraClassificationInput;
            lumetraShell.ClassificationClassRemoved += RemoveLumetraClassificationClass;
            lumetraShell.ClassificationTrainingRoiRemoved += RemoveLumetraClassificationTrainingRoi;
            lumetraShell.SpectralIndexStatisticsSettingsChanged += async (s, e) => await CalculateLumetraSpectralIndexStatisticsAsync(e);
            lumetraShell.ColorDifferenceSettingsChanged += (s, e) => ApplyLumetraColorDifferenceSettings(e);
            lumetraShell.ExportRequested += (s, e) => ExportLumetraResult(e);
            lumetraShell.PerformanceSettingsRequested += (s, e) => ShowLumetraPerformanceSettings();
            lumetraShell.ProductLicenseRequested += (s, e) => ShowLumetraProductLicenseDialog();
            lumetraShell.AboutRequested += (s, e) => ShowLumetraAboutDialog();
            // Pointer positions are only queued when they arrive. This timer publishes the pending
            // value on each tick and runs from here on.
            lumetraShell.PointerImageChanged += QueueLumetraPointerValue;
            lumetraPointerValueTimer.Tick += (s, e) => PublishPendingLumetraPointerValue();
            lumetraPointerValueTimer.Start();
            lumetraShell.ActivateOwnedWorkspace();
            // Open is enabled only when the current licence allows it; it is set after the idle
            // state, which enables every file command. The derived documents start empty.
            lumetraShell.SetInteractionState(LumetraInteractionState.Idle);
            lumetraShell.SetCommandEnabled("open", LumetraLicenseService.Current.CanOpen);
            // The Original document starts with the rectangle ROI tool, with pan mode off.
            lumetraShell.SetRoiTool(DocumentKind.Original, RoiToolKind.Rectangle, false);
            lumetraShell.ClearDocument(DocumentKind.Reflectance);
            lumetraShell.ClearDocument(DocumentKind.Analysis);
            lumetraShell.ClearDocument(DocumentKind.Classification);
            PublishLumetraCalibrationReferenceState();
        }

        /// <summary>
        /// Uses the calibrated header when Reflectance is the current document and the original
        /// header otherwise. Either header may be null.
        /// </summary>
        private void ShowLumetraPerformanceSettings()
        {
            EnviHeader header = CurrentLumetraDocument == DocumentKind.Reflectance ? documentSession.CalibratedLoader?.Header : documentSession.OriginalLoader?.Header;
            // With no header loaded, the fixed values 1080 and 576000 are passed to the dialog.
            int lines = header == null ? 1080 : header.Lines;
            // For BSQ the extent is Samples. For any other interleave it is Samples times Bands,
            // cast to long first so a large product cannot overflow int. For example, 640 samples
            // by 224 bands in BIL gives 143360.
            long extent = header == null ? 576000 : string.Equals(header.Interleave, "BSQ", StringComparison.OrdinalIgnoreCase) ? header.Samples : (long)header.Samples * header.Bands;
            using (PerformanceSettingsForm form = new PerformanceSettingsForm(lines, extent)) form.ShowDialog(this);
        }

        private void ShowLumetraAboutDialog()
        {
            using (LumetraAboutDialog dialog = new LumetraAboutDialog()) dialog.ShowDialog(this);
        }

        /// <summary>
        /// The licence is read again after the dialog closes, so a change made in the dialog
        /// updates the Open command right away.
        /// </summary>
        private void ShowLumetraProductLicenseDialog()
        {
            using (LumetraProductLicenseDialog dialog = new LumetraProductLicenseDialog())
            {
                dialog.ShowDialog(this);
                LumetraLicenseService.Initialize();
                lumetraShell.SetCommandEnabled("open", LumetraLicenseService.Current.CanOpen);
            }
        }

        /// <summary>
        /// Returns true when the licence has full features. Otherwise it shows an information box
        /// and returns false, and the box states that saving reflectance results is still allowed.
        /// </summary>
        private bool EnsureLumetraExportAllowed()
        {
            if (LumetraLicenseService.Current.HasFullFeatures) return true;
            MessageBox.Show(this,
                "현재 라이선스 상태에서는 분석 결과와 이미지 내보내기를 사용할 수 없습니다.\n" +
                "반사율 보정 결과 저장은 계속 사용할 수 있습니다.",
                "라이선스 제한", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Returns on cancel. The load is awaited inside the using block, so the dialog is disposed
        /// only after loading ends.
        /// </summary>
        private async void OpenLumetraDocumentFromShell()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "ENVI Header Files (*.hdr)|*.hdr|All Files (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await LoadSelectedHdrAsync(dialog.FileName);
            }
        }

        /// <summary>
        /// A new menu is built on each request and shown at the mouse position. Both items capture
        /// the requested kind or act on the active viewport.
        /// </summary>
        private void ShowLumetraSaveMenu(DocumentKind kind)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("원본 해상도 렌더링 이미지 저장", null, (s, e) => SaveLumetraRenderedImage(kind));
            menu.Items.Add("현재 이미지 창 캡처 저장", null, (s, e) => SaveLumetraViewportCapture());
            // The menu is released after it closes; the release is posted, so it never runs inside
            // the menu's own close.
            menu.Closed += (s, e) => BeginInvoke(new MethodInvoker(menu.Dispose));
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Checks the licence before the image, so an unlicensed user sees the licence message even
        /// when there is nothing to save.
        /// </summary>
        private void SaveLumetraRenderedImage(DocumentKind kind)
        {
            if (!EnsureLumetraExportAllowed()) return;
            DocumentViewState state = GetLumetraState(kind);
            if (state.Image == null) { MessageBox.Show("저장할 영상 데이터가 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg)|*.jpg|Bitmap Image (*.bmp)|*.bmp", Title = "렌더링 이미지 저장", FileName = "Hyperspectral_View.png" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted("rendered_image", dialog.FileName, "document=" + kind.ToString());
                // The format follows the chosen file's extension, compared case-insensitively, and
                // PNG is the default. "a.JPG" saves as JPEG, while "a.jpeg" or any other extension
                // saves as PNG.
                System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Png;
                if (dialog.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) format = System.Drawing.Imaging.ImageFormat.Jpeg;
                else if (dialog.FileName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)) format = System.Drawing.Imaging.ImageFormat.Bmp;
                // Saves a new bitmap built from the state image, disposed right after, rather than
                // saving the state image itself.
                using (Bitmap copy = new Bitmap(state.Image)) copy.Save(dialog.FileName, format);
                LumetraLog.WriteFileSaved("rendered_image", dialog.FileName,
                    "document=" + kind.ToString() + "; width=" + state.Image.Width + "; height=" + state.Image.Height);
            }
        }

        private void SaveLumetraViewportCapture()
        {
            // The save menu does not go through ExportLumetraResult, so the licence is checked
            // here.
            if (!EnsureLumetraExportAllowed()) return;
            // The capture is null when there is no image window. The using block disposes it on
            // every exit path, including cancel.
            using (Bitmap capture = lumetraShell.CaptureActiveImageWithOverlays())
            {
                if (capture == null) { MessageBox.Show("캡처할 이미지 창이 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg)|*.jpg|Bitmap Image (*.bmp)|*.bmp", Title = "이미지 창 캡처 저장", FileName = "Hyperspectral_Capture.png" })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    LumetraLog.WriteFileSaveStarted("viewport_capture", dialog.FileName, "document=" + CurrentLumetraDocument.ToString());
                    System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Png;
                    if (dialog.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) format = System.Drawing.Imaging.ImageFormat.Jpeg;
                    else if (dialog.FileName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)) format = System.Drawing.Imaging.ImageFormat.Bmp;
                    capture.Save(dialog.FileName, format);
                    LumetraLog.WriteFileSaved("viewport_capture", dialog.FileName,
                        "document=" + CurrentLumetraDocument.ToString() + "; width=" + capture.Width + "; height=" + capture.Height);
                }
            }
        }

        /// <summary>
        /// Uses the stored spectrum of the given document with a default file name.
        /// </summary>
        private void SaveLumetraSpectrumCsv(DocumentKind kind)
        {
            SaveLumetraSpectrumCsv(GetLumetraState(kind).Spectrum, "document=" + kind.ToString(), "Spectrum_Data.csv");
        }

        /// <summary>
        /// Writes the series as CSV: Wavelength and one column per series. The classification
        /// page's class spectra use it too.
        /// </summary>
        private void SaveLumetraSpectrumCsv(SpectrumResultSnapshot snapshot, string context, string fileName)
        {
            // A null snapshot or one with no series shows a message and creates no file.
            if (snapshot == null || snapshot.Series.Count == 0)
            {
                MessageBox.Show("저장할 스펙트럼 데이터가 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "CSV File (*.csv)|*.csv",
                Title = "스펙트럼 데이터 CSV 저장",
                FileName = fileName
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;

                LumetraLog.WriteFileSaveStarted(
                    "spectrum_csv",
                    dialog.FileName,
                    context +
                    "; series=" + snapshot.Series.Count);

                // The row count is the longest series' value count. Shorter series leave empty
                // cells in the rows past their end.
                int maxRows = 0;
                foreach (SpectrumSeriesData series in snapshot.Series)
                {
                    maxRows = Math.Max(maxRows, series.Values.Count);
                }

                using (StreamWriter writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                {
                    writer.Write("Wavelength");
                    foreach (SpectrumSeriesData series in snapshot.Series)
                    {
                        // Each name is quoted, and embedded quotes are doubled as CSV requires. A
                        // null name becomes an empty quoted header.
                        writer.Write(",\"" + (series.Name ?? string.Empty).Replace("\"", "\"\"") + "\"");
                    }
                    writer.WriteLine();

                    for (int row = 0; row < maxRows; row++)
                    {
                        // A row's wavelength comes from the first series that has an entry at that
                        // row. If no series has one, NaN is written. For example, if series A has
                        // 3 wavelengths and series B has 5, rows 3 and 4 take B's wavelengths.
                        double wavelength = double.NaN;
                        foreach (SpectrumSeriesData series in snapshot.Series)
                        {
                            if (row < series.Wavelengths.Count)
                            {
                                wavelength = series.Wavelengths[row];
                                break;
                            }
                        }
                        // Invariant culture keeps the decimal point as '.', so a locale comma can
                        // never be read as a column separator.
                        writer.Write(wavelength.ToString(CultureInfo.InvariantCulture));

                        foreach (SpectrumSeriesData series in snapshot.Series)
                        {
                            writer.Write(",");
                            if (row < series.Values.Count)
                            {
                                writer.Write(series.Values[row].ToString(CultureInfo.InvariantCulture));
                            }
                        }
                        writer.WriteLine();
                    }
                }

                LumetraLog.WriteFileSaved(
                    "spectrum_csv",
                    dialog.FileName,
                    context +
                    "; series=" + snapshot.Series.Count +
                    "; rows=" + maxRows);
            }
        }

        /// <summary>
        /// Loads the file, logs it, validates it against the current mode, and only then replaces
        /// the stored reference. On any failure the previous Dark or White loader stays in place.
        /// </summary>
        private async void OpenLumetraCalibrationReferenceFromShell(bool isDark)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "ENVI Header Files (*.hdr)|*.hdr|All Files (*.*)|*.*", Title = isDark ? "Dark 헤더 파일 선택" : "White 헤더 파일 선택" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                EnviLoader candidate = null;
                try
                {
                    candidate = await lumetraDocumentWorkflow.LoadDataAsync(dialog.FileName, CancellationToken.None);
                    LumetraLog.WriteFileLoaded(
                        isDark ? "dark_reference" : "white_reference",
                        candidate.RawDataPath,
                        "headerFile=" + Path.GetFileName(candidate.HeaderPath) +
                        "; bands=" + candidate.Header.Bands +
                        "; interleave=" + candidate.Header.Interleave);
                    ValidateCalibrationSelection(candidate, isDark, lumetraCalibrationMode);
                    if (isDark)
                    {
                        // The old loader's memory map is closed before the session drops it.
                        documentSession.DarkLoader?.CloseMemoryMap();
                        documentSession.DarkLoader = candidate;
                    }
                    else
                    {
                        documentSession.WhiteLoader?.CloseMemoryMap();
                        documentSession.WhiteLoader = candidate;
                    }
                    // Clearing the local reference after handing it over keeps the catch block
                    // from closing a memory map the session now owns.
                    candidate = null;
                    UpdateCalibrationState();
                }
                catch (Exception ex)
                {
                    LumetraLog.WriteException("calibration.reference.failed", ex,
                        "file=" + Path.GetFileName(dialog.FileName) + "; referenceKind=" + (isDark ? "Dark" : "White"));
                    // The candidate is null when the load itself failed, so there is then nothing
                    // to close.
                    candidate?.CloseMemoryMap();
                    MessageBox.Show(ex.Message, "보정 파일 조건 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private DocumentViewState GetLumetraState(DocumentKind kind) { return documentSession.GetState(kind); }
        private DocumentKind CurrentLumetraDocument { get { return lumetraActiveDocument; } }

        /// <summary>
        /// Any kind other than Reflectance, Analysis or Classification maps to the original loader.
        /// </summary>
        private EnviLoader GetLumetraDocumentLoader(DocumentKind kind)
        {
            if (kind == DocumentKind.Reflectance) return documentSession.CalibratedLoader;
            if (kind == DocumentKind.Analysis) return documentSession.AnalysisResultLoader;
            if (kind == DocumentKind.Classification) return documentSession.ClassificationResultLoader;
            return documentSession.OriginalLoader;
        }

        /// <summary>
        /// An unavailable document always fails. A version of 0 accepts whatever version is
        /// current.
        /// </summary>
        private bool IsCurrentLumetraVersion(DocumentKind kind, long version)
        {
            DocumentViewState state = GetLumetraState(kind);
            return state.IsAvailable && (version == 0L || state.Version == version);
        }

        private void SelectLumetraDocument(DocumentKind kind)
        {
            // The flag is set while publishing, so a nested call made during
            // PublishLumetraActiveDocument returns at once instead of publishing again.
            if (synchronizingLumetraDocument) return;
            // Leaving Original ends an active white-ROI selection. This check runs before the
            // availability check, so it happens even when the target document is unavailable.
            if (calibrationWhiteRoiSelectionActive && kind != DocumentKind.Original) FinishCalibrationWhiteRoiSelection(false, false);
            if (!GetLumetraState(kind).IsAvailable) return;
            lumetraActiveDocument = kind;
            synchronizingLumetraDocument = true;
            try { PublishLumetraActiveDocument(kind); }
            finally { synchronizingLumetraDocument = false; }
        }

        /// <summary>
        /// Sends the whole stored state for the kind: viewport, ROIs, tool, selection mode and
        /// display. Spectrum and color results are sent only when present, so the shell keeps its
        /// existing panels otherwise.
        /// </summary>
        private void PublishLumetraActiveDocument(DocumentKind kind)
        {
            DocumentViewState state = GetLumetraState(kind);
            if (!state.IsAvailable || lumetraShell == null) return;
            lumetraShell.SetActiveDocument(kind);
            // ROI commands are disabled only on the Classification document.
            lumetraShell.SetRoiCommandsEnabled(kind != DocumentKind.Classification);
            lumetraShell.SetViewportState(new ViewportStateSnapshot(kind, state.Version, state.ZoomFactor, state.PanOffset, state.RotationQuarterTurns));
            lumetraShell.SetRois(kind, state.Rois);
            lumetraShell.SetRoiTool(kind, state.ActiveRoiTool, state.PanMode);
            lumetraShell.SetSelected("single", state.SelectionMode == RoiSelectionMode.Single);
            lumetraShell.SetSelected("multi", state.SelectionMode == RoiSelectionMode.Multiple);
            lumetraShell.SetDisplayState(kind, state.RedBand, state.GreenBand, state.BlueBand, state.Display, state.DisplayMode, state.SingleBand);
            if (state.Spectrum != null) lumetraShell.SetSpectrum(state.Spectrum);
            if (state.ColorResults != null) lumetraShell.SetColorResults(state.ColorResults);
            // Training ROIs are shown only while training is active for this exact document and
            // version.
            if (classificationTrainingActive && kind == classificationTrainingDocument && state.Version == classificationTrainingVersion) ShowLumetraClassificationTrainingRois(kind, state.Version);
        }

        /// <summary>
        /// Original and Reflectance are republished, with new versions when asked. Analysis and
        /// Classification are always cleared. The active document is republished only if it is
        /// still available.
        /// </summary>
        private void PublishLumetraDocuments(bool createNewVersions)
        {
            PublishLumetraDocument(DocumentKind.Original, documentSession.OriginalLoader, documentSession.OriginalImage, documentSession.OriginalRedBand, documentSession.OriginalGreenBand, documentSession.OriginalBlueBand, documentSession.OriginalDisplay, createNewVersions);
            PublishLumetraDocument(DocumentKind.Reflectance, documentSession.CalibratedLoader, documentSession.CalibratedImage, documentSession.CalibratedRedBand, documentSession.CalibratedGreenBand, documentSession.CalibratedBlueBand, documentSession.CalibratedDisplay, createNewVersions);
            ClearLumetraAnalysisDocument();
            ClearLumetraClassificationDocument();
            DocumentKind kind = CurrentLumetraDocument;
            if (GetLumetraState(kind).IsAvailable) PublishLumetraActiveDocument(kind);
            PublishLumetraCalibrationReferenceState();
        }

        /// <summary>
        /// Only Reflectance receives a new version here, and Original keeps its version.
        /// Reflectance is then made active in the shell.
        /// </summary>
        private void PublishLumetraCalibrationResult()
        {
            PublishLumetraDocument(DocumentKind.Original, documentSession.OriginalLoader, documentSession.OriginalImage, documentSession.OriginalRedBand, documentSession.OriginalGreenBand, documentSession.OriginalBlueBand, documentSession.OriginalDisplay, false);
            PublishLumetraDocument(DocumentKind.Reflectance, documentSession.CalibratedLoader, documentSession.CalibratedImage, documentSession.CalibratedRedBand, documentSession.CalibratedGreenBand, documentSession.CalibratedBlueBand, documentSession.CalibratedDisplay, true);
            ClearLumetraAnalysisDocument();
            ClearLumetraClassificationDocument();
            if (lumetraShell != null) { lumetraShell.SetActiveDocument(DocumentKind.Reflectance); PublishLumetraActiveDocument(DocumentKind.Reflectance); }
            PublishLumetraCalibrationReferenceState();
        }

        /// <summary>
        /// Marks Analysis unavailable and releases everything it holds. It disposes both bitmaps,
        /// closes the result loader's memory map, drops paths and index results, and resets the
        /// statistics and display settings to defaults.
        /// </summary>
        private void ClearLumetraAnalysisDocument()
        {
            DocumentViewState state = GetLumetraState(DocumentKind.Analysis);
            state.IsAvailable = false;
            state.Image = null; state.Spectrum = null; state.ColorResults = null;
            // Each resource is disposed or closed before its field is set to null, so nothing is
            // left held after the clear.
            if (documentSession.AnalysisSourceImage != null) { documentSession.AnalysisSourceImage.Dispose(); documentSession.AnalysisSourceImage = null; } if (documentSession.AnalysisImage != null) { documentSession.AnalysisImage.Dispose(); documentSession.AnalysisImage = null; } if (documentSession.AnalysisResultLoader != null) { documentSession.AnalysisResultLoader.CloseMemoryMap(); documentSession.AnalysisResultLoader = null; } documentSession.AnalysisResultHeaderPath = null; documentSession.AnalysisResultDataPath = null; documentSession.AnalysisIndexResult = null; documentSession.AnalysisIndexStatistics = null; documentSession.AnalysisIndexStatisticsSettings = SpectralIndexStatisticsSettings.Default; documentSession.AnalysisIndexSource = null; documentSession.SpectralIndexWavelengthUnitOverrideSource = null; documentSession.SpectralIndexWavelengthUnitOverride = null; documentSession.AnalysisIndexSourceDescription = null; CopyDisplaySettings(new DisplaySettings(), documentSession.AnalysisDisplay);
            if (lumetraShell != null) lumetraShell.ClearDocument(DocumentKind.Analysis);
        }

        /// <summary>
        /// Like the Analysis clear, but it also empties the ROI list and resets the classification
        /// source version to 0.
        /// </summary>
        private void ClearLumetraClassificationDocument()
        {
            DocumentViewState state = GetLumetraState(DocumentKind.Classification);
            state.IsAvailable = false; state.Image = null; state.Rois.Clear(); state.Spectrum = null; state.ColorResults = null;
            if (documentSession.ClassificationImage != null) { documentSession.ClassificationImage.Dispose(); documentSession.ClassificationImage = null; }
            if (documentSession.ClassificationResultLoader != null) { documentSession.ClassificationResultLoader.CloseMemoryMap(); documentSession.ClassificationResultLoader = null; }
            documentSession.ClassificationResultHeaderPath = null; documentSession.ClassificationResultDataPath = null; documentSession.ClassificationLoadedResultKind = LumetraLoadedResultKind.None;
            if (documentSession.ClassificationSourceImage != null) { documentSession.ClassificationSourceImage.Dispose(); documentSession.ClassificationSourceImage = null; }
            documentSession.ClassificationSourceVersion = 0L;
            documentSession.ClassificationResult = null;
            if (lumetraShell != null) lumetraShell.ClearDocument(DocumentKind.Classification);
        }

        /// <summary>
        /// Returns without any change if the result, its loader, header or preview is missing, or
        /// if there is no shell. A spectral index result goes to Analysis, and every other result
        /// kind goes to Classification.
        /// </summary>
        private void PublishLoadedLumetraResult(LumetraDocumentLoadResult loaded)
        {
            if (loaded == null || loaded.Loader == null || loaded.Loader.Header == null || loaded.Preview == null || lumetraShell == null) return;
            DocumentKind kind = loaded.ResultKind == LumetraLoadedResultKind.SpectralIndex ? DocumentKind.Analysis : DocumentKind.Classification;
            if (kind == DocumentKind.Analysis)
            {
                // Clearing first releases the previous result of that document before the new
                // loader and preview are stored.
                ClearLumetraAnalysisDocument();
                documentSession.AnalysisResultLoader = loaded.Loader;
                documentSession.AnalysisResultHeaderPath = loaded.HeaderPath;
                documentSession.AnalysisResultDataPath = loaded.DataPath;
                documentSession.AnalysisImage = loaded.Preview;
                // Analysis also keeps a separate bitmap copy of the preview as its source image.
                // Classification stores only the preview.
                documentSession.AnalysisSourceImage = new Bitmap(loaded.Preview);
            }
            else
            {
                ClearLumetraClassificationDocument();
                documentSession.ClassificationResultLoader = loaded.Loader;
                documentSession.ClassificationResultHeaderPath = loaded.HeaderPath;
                documentSession.ClassificationResultDataPath = loaded.DataPath;
                documentSession.ClassificationLoadedResultKind = loaded.ResultKind;
                documentSession.ClassificationImage = loaded.Preview;
            }
            // The load result drops its references, so the session now owns the loader and
            // preview, and the clear methods later close and dispose them.
            loaded.Loader = null;
            loaded.Preview = null;

            EnviLoader loader = kind == DocumentKind.Analysis ? documentSession.AnalysisResultLoader : documentSession.ClassificationResultLoader;
            Bitmap image = kind == DocumentKind.Analysis ? documentSession.AnalysisImage : documentSession.ClassificationImage;
            EnviHeader header = loader.Header;
            DocumentViewState state = GetLumetraState(kind);
            // The seed is shared by all documents, so each new version is unique. Events still
            // carrying the old version then fail IsCurrentLumetraVersion.
            state.Version = ++lumetraDocumentVersionSeed;
            state.IsAvailable = true;
            state.Image = image;
            state.ZoomFactor = 1f;
            state.PanOffset = PointF.Empty;
            state.RotationQuarterTurns = 0;
            state.Rois.Clear();
            state.Spectrum = null;
            state.ColorResults = null;
            // Loaded results open in single-band mode on band 0, with default display settings, an
            // identity viewport and no ROIs.
            state.RedBand = state.GreenBand = state.BlueBand = 0;
            state.DisplayMode = LumetraDisplayMode.SingleBand;
            state.SingleBand = 0;
            state.Display = DisplaySettingsSnapshot.Default;

            string headerPath = kind == DocumentKind.Analysis ? documentSession.AnalysisResultHeaderPath : documentSession.ClassificationResultHeaderPath;
            string dataPath = kind == DocumentKind.Analysis ? documentSession.AnalysisResultDataPath : documentSession.ClassificationResultDataPath;
            // The file size is reported only when the data file exists and is null otherwise. The
            // snapshot uses an empty Guid.
            ImageDocumentSnapshot snapshot = new ImageDocumentSnapshot(
                Guid.Empty, kind, state.Version, image, header.Samples, header.Lines, header.Bands, null, null,
                header.IsReflectanceCalibrated, Path.GetFileName(headerPath), Path.GetFileName(dataPath), File.Exists(dataPath) ? (long?)new FileInfo(dataPath).Length : null,
                header.Interleave, GetDataTypeName(header.DataType), header.Wavelength, header.WavelengthUnit, header.ReflectanceOrigin,
                BuildLoadedResultDescription(header, loaded.ResultKind), header.BandNames);
            lumetraShell.SetDocument(snapshot);
            // Empty results tagged with the new version replace whatever the shell showed for the
            // previous document. Classification gets an empty result and comparison, and Analysis
            // gets an empty spectrum and empty color results.
            if (kind == DocumentKind.Classification)
            {
                lumetraShell.SetClassificationResult(null);
                lumetraShell.SetClassificationComparison(null, null, null);
            }
            else
            {
                lumetraShell.SetSpectrum(new SpectrumResultSnapshot(Guid.Empty, kind, state.Version, new SpectrumSeriesData[0]));
                lumetraShell.SetColorResults(new ColorResultSnapshot(Guid.Empty, kind, state.Version, new ColorResultData[0], state.ColorSettings));
            }

            // The loaded document becomes the active one and is published at once.
            lumetraActiveDocument = kind;
            PublishLumetraActiveDocument(kind);
        }
    }
}
