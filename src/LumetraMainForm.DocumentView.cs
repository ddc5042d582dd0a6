/*
 * Connects loaded ENVI documents to the Lumetra shell, keeping one DocumentViewState per
 * DocumentKind for viewport, ROIs, spectrum, band choice and display settings.
 * PublishLumetraDocument stamps each newly loaded image with a version taken from a shared
 * counter. Every later shell event carries that version, and IsCurrentLumetraVersion decides
 * whether the event still applies, so an event from a replaced image is dropped. ROI gestures
 * either set a calibration white ROI, add classification training ROIs, or add ordinary ROIs whose
 * mean spectrum is computed asynchronously. Display changes re-render one at a time: a request
 * that arrives mid-render cancels the running render and is replayed from the finally block, while
 * single-band toggles pass through a debounce timer first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    public partial class LumetraMainForm
    {
        /// <summary>
        /// Builds the result label from the header's Lumetra metadata, using "SAM" when the
        /// algorithm entry is blank. For example, a classification with "maximum angle degrees" set
        /// to 0.1 yields "SAM Class Image · 0.1°". Any kind not tested below yields "—".
        /// </summary>
        private static string BuildLoadedResultDescription(EnviHeader header, LumetraLoadedResultKind kind)
        {
            var algorithm = ResultMetadata(header, "algorithm");
            if (string.IsNullOrWhiteSpace(algorithm)) algorithm = "SAM";
            if (kind == LumetraLoadedResultKind.SpectralIndex)
            {
                var name = ResultMetadata(header, "index name");
                var formula = ResultMetadata(header, "index formula");
                // The formula is appended only when present; a missing "index name" entry leaves
                // the name as an empty string.
                return string.IsNullOrWhiteSpace(formula) ? name : name + " · " + formula;
            }
            if (kind == LumetraLoadedResultKind.Classification)
            {
                var threshold = ResultMetadata(header, "maximum angle degrees");
                return string.IsNullOrWhiteSpace(threshold) ? algorithm + " Class Image" : algorithm + " Class Image · " + threshold + "°";
            }
            // The band count doubles as the class count, so a 5-band rule image reads "SAM Rule
            // Image · 5 classes · radians".
            if (kind == LumetraLoadedResultKind.SamRuleImage) return algorithm + " Rule Image · " + header.Bands.ToString(CultureInfo.InvariantCulture) + " classes · radians";
            if (kind == LumetraLoadedResultKind.SamMinimumAngle) return algorithm + " Minimum Angle · radians";
            return "—";
        }
        /// <summary>
        /// Returns an empty string for a null header or an absent key, so callers only need an
        /// IsNullOrWhiteSpace test.
        /// </summary>
        private static string ResultMetadata(EnviHeader header, string key) { string value; return header != null && header.LumetraResultMetadata.TryGetValue(key, out value) ? value : string.Empty; }

        /// <summary>
        /// Copies a loaded document into its per-kind state and pushes document, viewport, ROIs and
        /// display state to the shell, in that order. A missing loader, header or bitmap clears the
        /// state and the shell document instead.
        /// </summary>
        private void PublishLumetraDocument(DocumentKind kind, EnviLoader documentLoader, Bitmap bitmap, int redBand, int greenBand, int blueBand, DisplaySettings settings, bool createNewVersion)
        {
            // Without a shell nothing is recorded, and the per-kind state is left exactly as it
            // was.
            if (lumetraShell == null) return;
            var state = GetLumetraState(kind);
            if (documentLoader == null || documentLoader.Header == null || bitmap == null)
            {
                state.IsAvailable = false;
                state.Image = null;
                state.Rois.Clear();
                state.Spectrum = null;
                state.ColorResults = null; state.DisplayMode = LumetraDisplayMode.Rgb; state.SingleBand = -1;
                lumetraShell.ClearDocument(kind);
                return;
            }
            // A fresh version comes from the counter shared by all kinds, so it is higher than
            // every version handed out earlier. Zoom, pan, rotation, ROIs and spectrum are reset
            // because they belonged to the previous image. A republish with createNewVersion false
            // keeps all of them.
            if (createNewVersion || !state.IsAvailable)
            { state.Version = ++lumetraDocumentVersionSeed; state.ZoomFactor = 1.0f; state.PanOffset = PointF.Empty; state.RotationQuarterTurns = 0; state.Rois.Clear(); state.Spectrum = null; state.ColorResults = null; state.DisplayMode = LumetraDisplayMode.Rgb; state.SingleBand = -1; }
            state.IsAvailable = true;
            state.Image = bitmap;
            state.RedBand = redBand; state.GreenBand = greenBand; state.BlueBand = blueBand;
            // In single-band mode the incoming triple is the repeated single band, so the saved
            // RGB triple is left alone and remains available for restoring RGB later.
            if (state.DisplayMode != LumetraDisplayMode.SingleBand) { state.RgbRedBand = redBand; state.RgbGreenBand = greenBand; state.RgbBlueBand = blueBand; }
            state.Display = ToDisplaySnapshot(settings);
            var header = documentLoader.Header;
            double? minWl = null, maxWl = null;
            // Non-finite wavelengths are skipped, so [400, NaN, 900] gives a range of 400 to 900.
            // If no finite value exists, both ends stay null.
            if (header.Wavelength != null && header.Wavelength.Count > 0)
                foreach (var value in header.Wavelength) if (!double.IsNaN(value) && !double.IsInfinity(value)) { minWl = !minWl.HasValue ? value : Math.Min(minWl.Value, value); maxWl = !maxWl.HasValue ? value : Math.Max(maxWl.Value, value); }
            // File names come from the calibrated paths for Reflectance and from the original
            // paths for every other kind, Analysis and Classification included.
            var snapshot = new ImageDocumentSnapshot(Guid.Empty, kind, state.Version, bitmap, header.Samples, header.Lines, header.Bands, minWl, maxWl, header.IsReflectanceCalibrated, Path.GetFileName(kind == DocumentKind.Reflectance ? documentSession.CalibratedHeaderPath : documentSession.OriginalHeaderPath), Path.GetFileName(kind == DocumentKind.Reflectance ? documentSession.CalibratedDataPath : documentSession.OriginalDataPath), GetLumetraDataSize(kind), header.Interleave, GetDataTypeName(header.DataType), header.Wavelength, header.WavelengthUnit, header.ReflectanceOrigin);
            lumetraShell.SetDocument(snapshot);
            lumetraShell.SetViewportState(new ViewportStateSnapshot(kind, state.Version, state.ZoomFactor, state.PanOffset, state.RotationQuarterTurns));
            lumetraShell.SetRois(kind, state.Rois);
            lumetraShell.SetDisplayState(kind, redBand, greenBand, blueBand, state.Display, state.DisplayMode, state.SingleBand);
        }
        /// <summary>
        /// Uses the same path choice as the snapshot and returns null when the path is blank or the
        /// file does not exist.
        /// </summary>
        private long? GetLumetraDataSize(DocumentKind kind)
        {
            var path = kind == DocumentKind.Reflectance ? documentSession.CalibratedDataPath : documentSession.OriginalDataPath;
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? (long?)new FileInfo(path).Length : null;
        }

        private static DisplaySettingsSnapshot ToDisplaySnapshot(DisplaySettings settings)
        {
            // A null settings object maps to DisplaySettingsSnapshot.Default rather than to a
            // snapshot of nulls.
            return settings == null ? DisplaySettingsSnapshot.Default : new DisplaySettingsSnapshot(
                settings.StretchMode, settings.LowPercentile, settings.HighPercentile,
                settings.Brightness, settings.Contrast, settings.Gamma,
                settings.ColorMap, settings.InvertColorMap, settings.GridOverlay);
        }

        private static RoiType ToRoiType(RoiToolKind tool)
        {
            switch (tool)
            {
                case RoiToolKind.Point: return RoiType.Point;
                case RoiToolKind.Circle: return RoiType.Circle;
                case RoiToolKind.Polygon: return RoiType.Polygon;
                case RoiToolKind.Line: return RoiType.Line;
                case RoiToolKind.Curve: return RoiType.Curve;
                // Any tool not listed above, including Rectangle, falls through to
                // RoiType.Rectangle.
                default: return RoiType.Rectangle;
            }
        }

        private void ApplyLumetraViewportCommand(DocumentKind kind, long version, ViewportCommand command)
        {
            // A command aimed at a replaced document is ignored.
            if (!IsCurrentLumetraVersion(kind, version)) return;
            // Pan is not forwarded as a viewport command. It toggles pan mode locally so that the
            // stored ROI tool and the pan flag stay in step.
            if (command == ViewportCommand.Pan) { ToggleLumetraPan(kind); return; }
            lumetraShell.ApplyViewportCommand(kind, command);
        }

        /// <summary>
        /// Stores the viewport that the shell reports, so a later republish without a new version
        /// hands the same zoom, pan and rotation back to the shell.
        /// </summary>
        private void RecordLumetraViewportState(ViewportStateChangedEventArgs e)
        {
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            var state = GetLumetraState(e.DocumentKind);
            state.ZoomFactor = e.ZoomFactor;
            state.PanOffset = e.PanOffset;
            state.RotationQuarterTurns = e.RotationQuarterTurns;
        }

        private void SetLumetraRoiTool(DocumentKind kind, long version, RoiToolKind tool)
        {
            // An unfinished white-ROI selection is ended before the version check, so even a stale
            // tool request cancels it.
            if (calibrationWhiteRoiSelectionActive)
                FinishCalibrationWhiteRoiSelection(false, false);
            if (!IsCurrentLumetraVersion(kind, version)) return;
            // Classification images never accept ROIs; the user gets a warning status and the tool
            // stays unchanged.
            if (kind == DocumentKind.Classification)
            {
                lumetraShell.SetStatus("분류 영상에서는 ROI를 지정할 수 없습니다. 입력 영상 창으로 이동하세요.", Color.FromArgb(246, 148, 56));
                return;
            }
            var state = GetLumetraState(kind);
            state.ActiveRoiTool = tool;
            // Picking a drawing tool always leaves pan mode.
            state.PanMode = false;
            lumetraShell.SetRoiTool(kind, tool, false);
        }

        /// <summary>
        /// Has no version check of its own; ApplyLumetraViewportCommand performs it before calling
        /// here.
        /// </summary>
        private void ToggleLumetraPan(DocumentKind kind)
        {
            var state = GetLumetraState(kind);
            state.PanMode = !state.PanMode;
            lumetraShell.SetRoiTool(kind, state.ActiveRoiTool, state.PanMode);
        }

        private void ApplyLumetraRgbPreset(DocumentKind kind, long version, bool headerRgb)
        {
            if (!IsCurrentLumetraVersion(kind, version)) return;
            var documentLoader = GetLumetraDocumentLoader(kind);
            if (documentLoader == null || documentLoader.Header == null) return;
            // Header default bands are used only when asked for and when HasHeaderBands accepts
            // the header; otherwise the automatic band choice is used.
            int[] choices = headerRgb && LumetraRgbBandSelector.HasHeaderBands(documentLoader.Header)
                ? new[] { documentLoader.Header.DefaultBands[0], documentLoader.Header.DefaultBands[1], documentLoader.Header.DefaultBands[2] }
                : LumetraRgbBandSelector.GetAutoBands(documentLoader.Header);
            var state = GetLumetraState(kind);
            state.RedBand = choices[0]; state.GreenBand = choices[1]; state.BlueBand = choices[2];
            // Both the current triple and the saved RGB triple are set, so a later return from
            // single band goes back to this preset.
            state.RgbRedBand = choices[0]; state.RgbGreenBand = choices[1]; state.RgbBlueBand = choices[2];
            state.DisplayMode = LumetraDisplayMode.Rgb; state.SingleBand = -1;
            // The preset renders immediately instead of going through the debounce timer used by
            // single-band changes.
            ApplyLumetraDisplaySettings(new DisplaySettingsChangedEventArgs(kind, version, state.Display, choices[0], choices[1], choices[2], LumetraDisplayMode.Rgb, -1), LumetraDisplayMode.Rgb, -1);
        }

        private void QueueLumetraSingleBand(DocumentKind kind, long version, bool enabled, int band)
        {
            if (!IsCurrentLumetraVersion(kind, version)) return;
            var documentLoader = GetLumetraDocumentLoader(kind);
            if (documentLoader == null || documentLoader.Header == null || documentLoader.Header.Bands <= 0) return;
            var state = GetLumetraState(kind);
            if (enabled)
            {
                // The RGB triple is saved only on entering single-band mode. Moving from one
                // single band to another therefore does not overwrite it with the repeated single
                // band.
                if (state.DisplayMode != LumetraDisplayMode.SingleBand) { state.RgbRedBand = state.RedBand; state.RgbGreenBand = state.GreenBand; state.RgbBlueBand = state.BlueBand; }
                // Clamps into the valid band range: with 200 bands, 250 becomes 199 and -3 becomes
                // 0.
                var singleBand = Math.Max(0, Math.Min(band, documentLoader.Header.Bands - 1));
                QueueLumetraDisplaySettings(new DisplaySettingsChangedEventArgs(kind, version, state.Display, singleBand, singleBand, singleBand, LumetraDisplayMode.SingleBand, singleBand), LumetraDisplayMode.SingleBand, singleBand);
            }
            else
            {
                // Restored bands are clamped as well, in case the saved triple exceeds the band
                // count of the current header.
                var restoreRed = Math.Max(0, Math.Min(state.RgbRedBand, documentLoader.Header.Bands - 1));
                var restoreGreen = Math.Max(0, Math.Min(state.RgbGreenBand, documentLoader.Header.Bands - 1));
                var restoreBlue = Math.Max(0, Math.Min(state.RgbBlueBand, documentLoader.Header.Bands - 1));
                QueueLumetraDisplaySettings(new DisplaySettingsChangedEventArgs(kind, version, state.Display, restoreRed, restoreGreen, restoreBlue, LumetraDisplayMode.Rgb, -1), LumetraDisplayMode.Rgb, -1);
            }
        }

        private void SetLumetraSelectionMode(DocumentKind kind, long version, RoiSelectionMode mode)
        {
            if (!IsCurrentLumetraVersion(kind, version)) return;
            // The mode is stored per document and read by the next gesture; the shell's "single"
            // and "multi" toggles mirror it.
            GetLumetraState(kind).SelectionMode = mode;
            lumetraShell.SetSelected("single", mode == RoiSelectionMode.Single);
            lumetraShell.SetSelected("multi", mode == RoiSelectionMode.Multiple);
        }

        /// <summary>
        /// Routes a drawn ROI in priority order: white-reference calibration first, then the
        /// classification-image refusal, then training mode, then an ordinary ROI with its
        /// spectrum.
        /// </summary>
        private async Task HandleLumetraRoiGestureAsync(RoiGestureEventArgs e)
        {
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            if (calibrationWhiteRoiSelectionActive)
            {
                // While white selection is active, gestures on any other document or version are
                // swallowed without a message.
                if (e.DocumentKind != DocumentKind.Original || e.DocumentVersion != calibrationWhiteRoiVersion) return;
                var imageBounds = e.ImageBounds;
                // A zero-width or zero-height box is rejected and the selection stays open for
                // another try.
                if (imageBounds.Width < 1 || imageBounds.Height < 1)
                {
                    lumetraShell.SetStatus("White ROI는 최소 1×1 픽셀 이상으로 지정하세요.", Color.FromArgb(246, 148, 56));
                    return;
                }
                calibrationWhiteRoi = imageBounds;
                FinishCalibrationWhiteRoiSelection(true, false);
                PublishLumetraCalibrationReferenceState();
                lumetraShell.SetStatus("White 기준 ROI가 지정되었습니다.", Color.FromArgb(255, 190, 120));
                return;
            }
            if (e.DocumentKind == DocumentKind.Classification)
            {
                lumetraShell.SetStatus("분류 영상에서는 ROI를 지정할 수 없습니다. 입력 영상 창으로 이동하세요.", Color.FromArgb(246, 148, 56));
                return;
            }
            var state = GetLumetraState(e.DocumentKind);
            // Only the exact document and version that training was started on route to the class
            // training list. Gestures on other documents fall through to ordinary ROI handling.
            if (classificationTrainingActive && e.DocumentKind == classificationTrainingDocument && e.DocumentVersion == classificationTrainingVersion)
            {
                await HandleLumetraClassificationTrainingRoiAsync(e, state);
                return;
            }
            // Single mode keeps one ROI at a time, so the previous ROI and its spectrum are
            // dropped first.
            if (state.SelectionMode == RoiSelectionMode.Single)
            { state.Rois.Clear(); state.Spectrum = null; }
            var existing = new List<RoiItem>();
            // Existing ROIs are converted to RoiItem only so that GetNextRoiColor can pick the new
            // colour from them.
            foreach (var item in state.Rois) existing.Add(new RoiItem { Type = ToRoiType(item.Tool), ImageRect = item.ImageBounds, DisplayColor = item.Color, ValidPixelCount = item.ValidPixelCount, Vertices = new List<Point>(item.Vertices) });
            var roiColor = GetNextRoiColor(existing);
            var imageRect = e.ImageBounds;
            var type = ToRoiType(e.Tool);
            // Analysis documents count pixels against the index result size and never get a
            // spectrum. The source is the calibrated loader for Reflectance and the original
            // loader for every other kind.
            var analysisIndex = e.DocumentKind == DocumentKind.Analysis ? documentSession.AnalysisIndexResult : null;
            var sourceDocument = e.DocumentKind == DocumentKind.Reflectance
                ? documentSession.CalibratedLoader
                : (e.DocumentKind == DocumentKind.Analysis ? null : documentSession.OriginalLoader);
            // With no header, the limits fall back to the ROI's own far edge; a box at x=10 with
            // width 20 gives 30 samples.
            var maxSamples = analysisIndex != null ? analysisIndex.Width : (sourceDocument?.Header?.Samples ?? Math.Max(1, imageRect.Right));
            var maxLines = analysisIndex != null ? analysisIndex.Height : (sourceDocument?.Header?.Lines ?? Math.Max(1, imageRect.Bottom));
            var validPixelCount = RoiGeometry.CountPixels(new RoiDisplayData(0, e.Tool, imageRect, roiColor, string.Empty, null, e.Vertices), maxSamples, maxLines);
            // Labels are numbered count+1. Points show the pixel count, and other shapes show a
            // size of at least 1×1 plus the pixel count.
            var descriptor = e.Tool == RoiToolKind.Point
                ? string.Format("포인트 {0} · 픽셀 {1}", state.Rois.Count + 1, validPixelCount)
                : string.Format("{0} {1} · 영역 {2}×{3} ({4:N0} px)", GetLumetraRoiTypeLabel(type), state.Rois.Count + 1, Math.Max(1, imageRect.Width), Math.Max(1, imageRect.Height), validPixelCount);
            // The id is also count+1, so in single mode it is always 1 after the clear above.
            var roi = new RoiDisplayData(state.Rois.Count + 1, e.Tool, imageRect, roiColor, descriptor, validPixelCount, e.Vertices);
            state.Rois.Add(roi);
            // The ROI appears in the shell before its spectrum exists; analysis documents and
            // documents without a header stop here.
            lumetraShell.SetRois(e.DocumentKind, state.Rois);
            if (analysisIndex != null) return;
            if (sourceDocument == null || sourceDocument.Header == null) return;
            // The computation cannot be cancelled; the version check below is what discards a
            // result for a replaced image.
            var series = await lumetraSpectrumWorkflow.ExecuteAsync(new LumetraSpectrumRequest { Document = sourceDocument, DocumentKind = e.DocumentKind, DocumentVersion = state.Version, Roi = roi }, CancellationToken.None);
            // A document replaced while the spectrum was computed does not get it.
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            var combined = new List<SpectrumSeriesData>();
            // Earlier series are copied into new lists, and a new snapshot replaces the old one
            // instead of mutating it.
            if (state.Spectrum != null) foreach (var existingSeries in state.Spectrum.Series) combined.Add(new SpectrumSeriesData(existingSeries.Name, existingSeries.Color, new List<double>(existingSeries.Wavelengths), new List<double>(existingSeries.Values)));
            combined.Add(series);
            state.Spectrum = new SpectrumResultSnapshot(Guid.Empty, e.DocumentKind, state.Version, combined);
            lumetraShell.SetSpectrum(state.Spectrum);
        }

        /// <summary>
        /// Enters training only for an Original or Reflectance document whose version is current.
        /// Every other call, including activation on an unsuitable document, leaves training.
        /// </summary>
        private void SetLumetraClassificationTrainingMode(bool active, DocumentKind kind, long version, Guid classId, string className, Color classColor)
        {
            if (active && (kind == DocumentKind.Original || kind == DocumentKind.Reflectance) && IsCurrentLumetraVersion(kind, version))
            {
                classificationTrainingActive = true;
                classificationTrainingDocument = kind;
                classificationTrainingVersion = version;
                classificationTrainingClassId = classId;
                classificationTrainingClassName = className;
                classificationTrainingClassColor = classColor;
                // Ordinary selection commands are disabled while ROIs are being collected for a
                // class.
                lumetraShell.SetSelectionCommandsEnabled(false);
                ShowLumetraClassificationTrainingRois(kind, version);
            }
            else
            {
                // Document and version fields are not cleared on exit; they are read here to
                // restore the ordinary ROI list of that document.
                var previousKind = classificationTrainingDocument;
                var previousVersion = classificationTrainingVersion;
                classificationTrainingActive = false; classificationTrainingClassId = Guid.Empty; classificationTrainingClassName = null; classificationTrainingClassColor = Color.Empty;
                // Selection commands come back only when no other operation is running.
                lumetraShell.SetSelectionCommandsEnabled(operationController.Active == null);
                if ((previousKind == DocumentKind.Original || previousKind == DocumentKind.Reflectance) && IsCurrentLumetraVersion(previousKind, previousVersion)) lumetraShell.SetRois(previousKind, GetLumetraState(previousKind).Rois);
            }
        }

        private void MoveToLumetraClassificationInput(DocumentKind kind, long version)
        {
            // Only Original or Reflectance documents whose version is still current can be
            // classification inputs; otherwise the user is told the input is gone.
            if ((kind != DocumentKind.Original && kind != DocumentKind.Reflectance) || !IsCurrentLumetraVersion(kind, version))
            {
                MessageBox.Show("분류에 사용한 입력 영상이 현재 작업공간에 없습니다.", "입력 영상 창 이동", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            lumetraActiveDocument = kind;
            PublishLumetraActiveDocument(kind);
            // On arrival, the training overlay replaces ordinary ROIs when training targets this
            // document and version.
            if (classificationTrainingActive && classificationTrainingDocument == kind && classificationTrainingVersion == version) ShowLumetraClassificationTrainingRois(kind, version);
            lumetraShell.SetStatus("분류 입력 영상 창으로 이동했습니다.", LumetraTheme.AccentLight);
        }

        /// <summary>
        /// Gathers training ROIs of every class that belong to this kind and version. Entries from
        /// other versions stay stored but are not shown.
        /// </summary>
        private void ShowLumetraClassificationTrainingRois(DocumentKind kind, long version)
        {
            var rois = new List<RoiDisplayData>();
            foreach (var list in classificationTrainingRois.Values)
                foreach (var entry in list)
                    if (entry.DocumentKind == kind && entry.DocumentVersion == version) rois.Add(entry.Roi);
            lumetraShell.SetRois(kind, rois);
        }

        private void RemoveLumetraClassificationClass(Guid classId)
        {
            List<ClassificationTrainingRoiEntry> entries;
            if (!classificationTrainingRois.TryGetValue(classId, out entries)) return;
            classificationTrainingRois.Remove(classId);
            // The overlay is refreshed only while training, using the document that training was
            // started on.
            if (classificationTrainingActive) ShowLumetraClassificationTrainingRois(classificationTrainingDocument, classificationTrainingVersion);
        }

        private void RemoveLumetraClassificationTrainingRoi(Guid classId, Guid roiId)
        {
            List<ClassificationTrainingRoiEntry> entries;
            if (!classificationTrainingRois.TryGetValue(classId, out entries)) return;
            entries.RemoveAll(entry => entry.Id == roiId);
            // Empty lists are removed so that ContainsKey in the training handler means "has ROIs"
            // and numbering restarts at 1.
            if (entries.Count == 0) classificationTrainingRois.Remove(classId);
            if (classificationTrainingActive) ShowLumetraClassificationTrainingRois(classificationTrainingDocument, classificationTrainingVersion);
        }

        private async Task HandleLumetraClassificationTrainingRoiAsync(RoiGestureEventArgs e, DocumentViewState state)
        {
            // The class is read once, before the await, so switching classes mid-computation does
            // not reassign this ROI.
            var classId = classificationTrainingClassId;
            var document = e.DocumentKind == DocumentKind.Reflectance ? documentSession.CalibratedLoader : documentSession.OriginalLoader;
            // Without an active class (Guid.Empty) the gesture is ignored.
            if (document == null || document.Header == null || classId == Guid.Empty) return;
            var imageRect = e.ImageBounds;
            var validPixels = RoiGeometry.CountPixels(new RoiDisplayData(0, e.Tool, imageRect, classificationTrainingClassColor, string.Empty, null, e.Vertices), document.Header.Samples, document.Header.Lines);
            // Example: a class that already has two ROIs labels the new one "3" with its pixel
            // count.
            var descriptor = string.Format("{0} · 학습 ROI {1} ({2:N0}px)", classificationTrainingClassName, classificationTrainingRois.ContainsKey(classId) ? classificationTrainingRois[classId].Count + 1 : 1, validPixels);
            var roiId = Guid.NewGuid();
            var roi = new RoiDisplayData(0, e.Tool, imageRect, classificationTrainingClassColor, descriptor, validPixels, e.Vertices);
            List<ClassificationTrainingRoiEntry> entries;
            // The class list is created on first use.
            if (!classificationTrainingRois.TryGetValue(classId, out entries)) { entries = new List<ClassificationTrainingRoiEntry>(); classificationTrainingRois[classId] = entries; }
            entries.Add(new ClassificationTrainingRoiEntry { Id = roiId, DocumentKind = e.DocumentKind, DocumentVersion = e.DocumentVersion, Roi = roi });
            // The ROI is stored and drawn at once; its spectrum is sent to the shell later, tagged
            // with roiId, only if the document is still current.
            ShowLumetraClassificationTrainingRois(e.DocumentKind, e.DocumentVersion);
            var series = await lumetraSpectrumWorkflow.ExecuteAsync(new LumetraSpectrumRequest { Document = document, DocumentKind = e.DocumentKind, DocumentVersion = state.Version, Roi = roi }, CancellationToken.None);
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            lumetraShell.AddClassificationTrainingRoi(classId, roiId, series, validPixels, roi);
        }

        /// <summary>
        /// Renders with the requested bands and settings, swaps the bitmap into the session, then
        /// republishes. Only one render runs at a time: a request arriving mid-render replaces any
        /// earlier pending one and cancels the running render. Three rapid requests during a render
        /// therefore lead to just one further render, for the last.
        /// </summary>
        private async void ApplyLumetraDisplaySettings(DisplaySettingsChangedEventArgs e, LumetraDisplayMode requestedMode = LumetraDisplayMode.Rgb, int requestedSingleBand = -1)
        {
            if (e == null) return;
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            // This check comes before the operation check so that a request arriving during
            // rendering is queued, not dropped.
            if (isDisplayRendering)
            {
                pendingLumetraDisplayRequest = true;
                pendingLumetraDisplayArgs = e;
                pendingLumetraDisplayMode = requestedMode;
                pendingLumetraSingleBand = requestedSingleBand;
                var cancellation = activeDisplayRenderCancellation;
                if (cancellation != null && !cancellation.IsCancellationRequested)
                    cancellation.Cancel();
                return;
            }
            // While another operation runs, the request is dropped rather than queued.
            if (operationController.Active != null) return;
            var state = GetLumetraState(e.DocumentKind);
            var documentLoader = GetLumetraDocumentLoader(e.DocumentKind);
            // Analysis documents may have no loader; they then render from AnalysisSourceImage, or
            // from the currently shown image when that is null.
            var analysisSourceImage = e.DocumentKind == DocumentKind.Analysis ? (documentSession.AnalysisSourceImage ?? state.Image) : null;
            if ((documentLoader == null || documentLoader.Header == null) && analysisSourceImage == null) return;
            // A negative band in the event means "keep the band currently in state".
            var redBand = e.RedBand >= 0 ? e.RedBand : state.RedBand;
            var greenBand = e.GreenBand >= 0 ? e.GreenBand : state.GreenBand;
            var blueBand = e.BlueBand >= 0 ? e.BlueBand : state.BlueBand;
            var analysisDocument = e.DocumentKind == DocumentKind.Analysis;
            var classificationDocument = e.DocumentKind == DocumentKind.Classification && documentLoader != null;
            // Analysis documents and classification documents with a loader always take the
            // single-band path, whatever mode was requested.
            var singleBand = analysisDocument || classificationDocument || requestedMode == LumetraDisplayMode.SingleBand;
            // An analysis image without a loader always shows band 0.
            if (analysisDocument && documentLoader == null) { state.DisplayMode = LumetraDisplayMode.SingleBand; state.SingleBand = 0; redBand = 0; greenBand = 0; blueBand = 0; }
            else if (singleBand) { int selectedBand = documentLoader != null && documentLoader.Header != null ? Math.Max(0, Math.Min(requestedSingleBand, documentLoader.Header.Bands - 1)) : Math.Max(0, requestedSingleBand); redBand = selectedBand; greenBand = selectedBand; blueBand = selectedBand; state.DisplayMode = LumetraDisplayMode.SingleBand; state.SingleBand = selectedBand; }
            else { state.DisplayMode = LumetraDisplayMode.Rgb; state.SingleBand = -1; state.RgbRedBand = redBand; state.RgbGreenBand = greenBand; state.RgbBlueBand = blueBand; }
            // State takes the new bands before rendering, so it holds them even if the render is
            // later cancelled or fails.
            state.RedBand = redBand; state.GreenBand = greenBand; state.BlueBand = blueBand; state.Display = e.Settings;
            // Set before the first await so that any call arriving during the render queues
            // itself.
            isDisplayRendering = true;
            var operation = BeginOperation("시각화 설정 적용 중...", "document=" + e.DocumentKind.ToString() + "; redBand=" + redBand.ToString() + "; greenBand=" + greenBand.ToString() + "; blueBand=" + blueBand.ToString() + "; singleBand=" + singleBand.ToString() + "; colorMap=" + e.Settings.ColorMap.ToString() + "; stretch=" + e.Settings.StretchMode.ToString());
            activeDisplayRenderCancellation = operation;
            var cancellationToken = operation.Token;
            var operationFailed = false;
            try
            {
                Bitmap rendered;
                // Classification headers are recoloured on the thread pool and ignore the band and
                // display settings; every other loader goes through the display workflow.
                if (documentLoader != null)
                    rendered = documentLoader.Header.IsClassification
                        ? await Task.Run(() => documentLoader.RenderClassificationImage(CreateProgress("분류 색상 적용 중"), cancellationToken), cancellationToken)
                        : await lumetraDisplayWorkflow.RenderAsync(new LumetraDisplayRequest { Document = documentLoader, RedBand = redBand, GreenBand = greenBand, BlueBand = blueBand, Settings = e.Settings }, CreateProgress("시각화 설정 적용 중"), cancellationToken);
                else if (singleBand)
                    rendered = await lumetraDisplayWorkflow.RenderBitmapAsync(analysisSourceImage, e.Settings, CreateProgress("분석 결과 색상맵 적용 중"), cancellationToken);
                else
                    rendered = new Bitmap(analysisSourceImage);
                // A null bitmap is turned into an exception so that the general handler below
                // reports it.
                if (rendered == null) throw new InvalidOperationException("렌더링 이미지를 만들지 못했습니다.");
                // The spectral-index threshold mask is drawn onto the analysis bitmap after
                // rendering.
                if (analysisDocument) ApplyLumetraSpectralIndexThresholdMask(rendered, documentSession.AnalysisIndexResult, documentSession.AnalysisIndexStatisticsSettings);
                Bitmap replaced;
                // Each kind owns one session bitmap slot; any kind not listed uses the Original
                // slot.
                if (e.DocumentKind == DocumentKind.Reflectance) { replaced = documentSession.CalibratedImage; documentSession.CalibratedImage = rendered; }
                else if (e.DocumentKind == DocumentKind.Analysis) { replaced = documentSession.AnalysisImage; documentSession.AnalysisImage = rendered; }
                else if (e.DocumentKind == DocumentKind.Classification) { replaced = documentSession.ClassificationImage; documentSession.ClassificationImage = rendered; }
                else { replaced = documentSession.OriginalImage; documentSession.OriginalImage = rendered; }
                state.Image = rendered;
                lumetraShell.SetImage(e.DocumentKind, rendered);
                // The old bitmap is disposed only after the shell holds the new one, and never
                // when both are the same object.
                if (replaced != null && !ReferenceEquals(replaced, rendered)) replaced.Dispose();
                // The session tracks band numbers only for Reflectance and Original.
                if (e.DocumentKind == DocumentKind.Reflectance)
                { documentSession.CalibratedRedBand = redBand; documentSession.CalibratedGreenBand = greenBand; documentSession.CalibratedBlueBand = blueBand; }
                else if (e.DocumentKind == DocumentKind.Original)
                { documentSession.OriginalRedBand = redBand; documentSession.OriginalGreenBand = greenBand; documentSession.OriginalBlueBand = blueBand; }
                var targetSettings = e.DocumentKind == DocumentKind.Reflectance ? documentSession.CalibratedDisplay : (e.DocumentKind == DocumentKind.Analysis ? documentSession.AnalysisDisplay : (e.DocumentKind == DocumentKind.Classification ? documentSession.ClassificationDisplay : documentSession.OriginalDisplay));
                // The event settings are copied field by field into a new DisplaySettings, which
                // CopyDisplaySettings then applies to the session's per-kind settings.
                CopyDisplaySettings(new DisplaySettings
                {
                    StretchMode = e.Settings.StretchMode,
                    LowPercentile = e.Settings.LowPercentile,
                    HighPercentile = e.Settings.HighPercentile,
                    Brightness = e.Settings.Brightness,
                    Contrast = e.Settings.Contrast,
                    Gamma = e.Settings.Gamma,
                    ColorMap = e.Settings.ColorMap,
                    InvertColorMap = e.Settings.InvertColorMap,
                    GridOverlay = e.Settings.GridOverlay
                }, targetSettings);
                // Republishing is skipped while another render or a debounced request is waiting,
                // so intermediate results are not published.
                if (!HasQueuedLumetraDisplaySettings())
                {
                    // Analysis and Classification publish only the active document; other kinds
                    // call PublishLumetraDocuments(false).
                    if (e.DocumentKind == DocumentKind.Analysis || e.DocumentKind == DocumentKind.Classification)
                        PublishLumetraActiveDocument(e.DocumentKind);
                    else
                        PublishLumetraDocuments(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation ends silently; any other error is logged, marks the operation
                // failed and is shown to the user.
                LumetraLog.WriteException("visualization.apply.failed", ex);
                operationFailed = true;
                MessageBox.Show("시각화 설정 적용 중 오류가 발생했습니다.\n" + ex.Message, "시각화 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                isDisplayRendering = false;
                // The field is cleared only if it still points to this operation.
                if (ReferenceEquals(activeDisplayRenderCancellation, operation))
                    activeDisplayRenderCancellation = null;
                // The status text reports cancelled, failed or done, and the final argument is
                // true only when nothing is queued.
                EndOperation(operation, cancellationToken.IsCancellationRequested ? "시각화 설정 적용을 취소했습니다." : (operationFailed ? "시각화 설정 적용에 실패했습니다." : "시각화 설정 적용이 완료되었습니다."), operationFailed, !HasQueuedLumetraDisplaySettings());
                if (pendingLumetraDisplayRequest)
                {
                    // The pending fields are copied and reset before the replay, so the replayed
                    // call starts clean and can queue again if needed.
                    var nextArgs = pendingLumetraDisplayArgs;
                    var nextMode = pendingLumetraDisplayMode;
                    var nextSingleBand = pendingLumetraSingleBand;
                    pendingLumetraDisplayRequest = false;
                    pendingLumetraDisplayArgs = null;
                    pendingLumetraDisplayMode = LumetraDisplayMode.Rgb;
                    pendingLumetraSingleBand = -1;
                    if (nextArgs != null)
                        ApplyLumetraDisplaySettings(nextArgs, nextMode, nextSingleBand);
                }
            }
        }

        /// <summary>
        /// Keeps only the newest request and restarts the timer, so the interval is measured from
        /// the last call and earlier requests within it are discarded.
        /// </summary>
        private void QueueLumetraDisplaySettings(DisplaySettingsChangedEventArgs args, LumetraDisplayMode mode, int singleBand)
        {
            if (args == null) return;
            debouncedDisplayArgs = args;
            debouncedDisplayMode = mode;
            debouncedDisplaySingleBand = singleBand;
            displaySettingsDebounceTimer.Stop();
            displaySettingsDebounceTimer.Start();
        }
        /// <summary>
        /// True while a render request is pending or debounced arguments have not yet been
        /// consumed.
        /// </summary>
        private bool HasQueuedLumetraDisplaySettings() { return pendingLumetraDisplayRequest || debouncedDisplayArgs != null; }
    }
}
