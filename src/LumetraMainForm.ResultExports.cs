/*
 * Handles what the main form does with analysis and classification results. It refreshes
 * spectral-index statistics and the threshold mask. It computes colour coordinates for ROIs and
 * keeps them per document. It builds the pointer readout and sends every export or import request
 * to its save or load routine. All routines share documentSession and the per-document
 * DocumentViewState, and they check the document version with IsCurrentLumetraVersion so that
 * results for a replaced document are dropped. Long work runs between BeginOperation and
 * EndOperation, which supply the cancellation token and the final status text.
 */
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Lumetra_workspace
{
    /// <summary>
    /// Owns the complete shell and routes all user interaction through the common operation layer.
    /// </summary>
    public partial class LumetraMainForm : Form
    {
        /// <summary>
        /// Recomputes statistics of the analysis index result over the analysis ROIs. Each call
        /// increments a shared revision counter. After the await, the result is published only if
        /// no later call has started and the analysis version is unchanged. Example: call A takes
        /// revision 1 and call B takes revision 2. If A finishes after B has started, A sees 1 != 2
        /// and discards its result, so only B's statistics reach the session and the shell.
        /// </summary>
        private async Task RefreshLumetraSpectralIndexStatisticsAsync(
            long analysisVersion,
            SpectralIndexStatisticsSettings settings)
        {
            // A stale version or a missing index result returns before the settings are stored and
            // before the revision changes.
            if (!IsCurrentLumetraVersion(DocumentKind.Analysis, analysisVersion)) return;
            var index = documentSession.AnalysisIndexResult;
            if (index == null) return;
            // The requested settings are stored before the computation, with null replaced by the
            // default. The session therefore holds them even if this result is later discarded as
            // stale.
            documentSession.AnalysisIndexStatisticsSettings =
                settings ?? SpectralIndexStatisticsSettings.Default;
            long revision = Interlocked.Increment(
                ref lumetraSpectralIndexStatisticsRevision);
            // The ROI list is copied so that the workflow and the shell both see the ROIs as they
            // were at the call, even if the document's list changes during the await.
            var rois = new List<RoiDisplayData>(
                GetLumetraState(DocumentKind.Analysis).Rois);
            // An InvalidOperationException from the workflow is swallowed and leaves the previous
            // statistics and display as they were; other exception types reach the awaiting
            // caller.
            try
            {
                // The token can never cancel; stale runs are filtered afterwards by the revision
                // and version checks instead.
                var result = await lumetraSpectralIndexStatisticsWorkflow.ExecuteAsync(
                    index,
                    rois,
                    settings ?? SpectralIndexStatisticsSettings.Default,
                    CancellationToken.None);
                if (revision != Interlocked.Read(
                        ref lumetraSpectralIndexStatisticsRevision) ||
                    !IsCurrentLumetraVersion(DocumentKind.Analysis, analysisVersion))
                    return;
                documentSession.AnalysisIndexStatistics = result;
                lumetraShell.SetSpectralIndexStatistics(result, rois);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Rebuilds the analysis display through ApplyLumetraDisplaySettings with the document's
        /// current display settings, single-band mode and zero band arguments. Nothing happens for
        /// a stale version or when no image is loaded.
        /// </summary>
        private void RefreshLumetraSpectralIndexThresholdDisplay(
            long analysisVersion)
        {
            DocumentViewState state = GetLumetraState(
                DocumentKind.Analysis);
            if (!IsCurrentLumetraVersion(DocumentKind.Analysis, analysisVersion) ||
                state.Image == null) return;
            ApplyLumetraDisplaySettings(
                new DisplaySettingsChangedEventArgs(
                    DocumentKind.Analysis,
                    analysisVersion,
                    state.Display,
                    0, 0, 0,
                    LumetraDisplayMode.SingleBand,
                    0),
                LumetraDisplayMode.SingleBand,
                0);
        }

        /// <summary>
        /// Blacks out every pixel whose index value is NaN, infinite or outside
        /// ThresholdMinimum..ThresholdMaximum, both ends inclusive. Example: with 0.2..0.8, a value
        /// of 0.5 keeps its colour and 0.9 becomes black. The method does nothing unless
        /// HideOutsideThreshold is set and the bitmap matches the index in width and height. That
        /// match keeps y * Width + x inside Values.
        /// </summary>
        private static unsafe void ApplyLumetraSpectralIndexThresholdMask(
            Bitmap bitmap,
            LumetraSpectralIndexResult index,
            SpectralIndexStatisticsSettings settings)
        {
            if (bitmap == null || index == null || settings == null ||
                !settings.HideOutsideThreshold ||
                bitmap.Width != index.Width ||
                bitmap.Height != index.Height) return;
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // The bits are locked as 24-bit RGB whatever the bitmap's own format is, so each pixel
            // is always three bytes in the loop below.
            BitmapData data = bitmap.LockBits(
                rect,
                ImageLockMode.ReadWrite,
                PixelFormat.Format24bppRgb);
            try
            {
                byte* basePointer = (byte*)data.Scan0;
                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Rows start at multiples of Stride, not at Width * 3, because GDI+ pads each
                    // row to a 4-byte boundary. Example: width 5 gives 15 pixel bytes and a stride
                    // of 16.
                    byte* row = basePointer + y * data.Stride;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        // Values are row-major with index.Width per row. Example: x 3, y 2 and
                        // width 10 give element 23.
                        float value = index.Values[y * index.Width + x];
                        if (!float.IsNaN(value) &&
                            !float.IsInfinity(value) &&
                            value >= settings.ThresholdMinimum &&
                            value <= settings.ThresholdMaximum) continue;
                        // Setting all three bytes to zero gives black whatever the channel order
                        // is.
                        byte* pixel = row + x * 3;
                        pixel[0] = 0;
                        pixel[1] = 0;
                        pixel[2] = 0;
                    }
                }
            }
            finally
            {
                // Unlocking in finally releases the bitmap even if the loop throws. With ReadWrite
                // access it also writes the changed bytes back.
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Computes colour coordinates for the ROIs of the requested document. The Reflectance kind
        /// reads the calibrated loader; every other kind reads the original loader. The results are
        /// copied into the session lists, the reference index is clamped, and a snapshot is built
        /// and sent to the shell. All of it is then stored in the document's colour state, which
        /// ApplyLumetraColorDifferenceSettings later restores.
        /// </summary>
        private async Task CalculateLumetraColorCoordinatesAsync(
            ColorCalculationRequestedEventArgs e)
        {
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            // Only one operation may run at a time; while another is active the request is ignored
            // without a message.
            if (operationController.Active != null) return;
            DocumentViewState state = GetLumetraState(e.DocumentKind);
            EnviLoader source = e.DocumentKind == DocumentKind.Reflectance
                ? documentSession.CalibratedLoader
                : documentSession.OriginalLoader;
            // A missing header or an empty ROI list shows an information message and returns
            // before any operation starts.
            if (source?.Header == null || state.Rois.Count == 0)
            {
                MessageBox.Show(
                    "먼저 영상에서 ROI를 선택하세요.",
                    "색좌표",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // The operation variable is set to null after each EndOperation call, so the finally
            // block ends the operation only when no other path has ended it.
            CancellationTokenSource operation = BeginOperation(
                "색좌표 계산 중...",
                "roiCount=" + state.Rois.Count +
                "; observer=" + e.Settings.Observer +
                "; illuminant=" + e.Settings.Illuminant +
                "; reflectanceScale=" + e.Settings.ReflectanceScale +
                "; differenceFormula=" + e.Settings.DifferenceFormula +
                "; referenceRoiIndex=" +
                e.Settings.ReferenceRoiIndex);
            // Set only by the general catch, so that the finally block reports failure rather than
            // completion.
            bool operationFailed = false;
            try
            {
                var request = new LumetraColorimetryRequest
                {
                    Document = source,
                    Rois = new List<RoiDisplayData>(state.Rois),
                    Settings = e.Settings
                };
                // Progress and the token come from this operation, so cancelling it stops the
                // workflow with OperationCanceledException.
                var result = await lumetraColorimetryWorkflow.ExecuteAsync(
                    request,
                    CreateProgress("색좌표 계산 중"),
                    operation.Token);

                // The session lists are replaced, not appended to, and entry i of each comes from
                // entry i of the result. BuildLumetraColorSnapshot pairs them by that index.
                documentSession.ColorResults.Clear();
                documentSession.ColorResults.AddRange(result.Results);
                documentSession.ColorResultRois.Clear();
                for (int i = 0; i < result.Rois.Count; i++)
                {
                    RoiDisplayData roi = result.Rois[i];
                    documentSession.ColorResultRois.Add(new RoiItem
                    {
                        Type = ToRoiType(roi.Tool),
                        ImageRect = roi.ImageBounds,
                        DisplayColor = roi.Color,
                        ValidPixelCount = roi.ValidPixelCount,
                        Vertices = new List<Point>(roi.Vertices)
                    });
                }
                // Clamps the reference to -1..Count-1, where -1 means no reference. Example: with
                // 3 results, 5 becomes 2 and -7 becomes -1. With no results every input becomes
                // -1.
                documentSession.ColorReferenceIndex = Math.Max(
                    -1,
                    Math.Min(
                        result.ReferenceIndex,
                        documentSession.ColorResults.Count - 1));
                state.ColorSettings = e.Settings;
                // The snapshot is built from the session lists filled just above, so it must come
                // after them; a null snapshot is not sent to the shell.
                state.ColorResults = BuildLumetraColorSnapshot(
                    e.DocumentKind,
                    state.Version,
                    e.Settings);
                if (state.ColorResults != null)
                    lumetraShell.SetColorResults(state.ColorResults);
                // Saved only after the session lists and reference index are final, so the stored
                // state matches what is shown.
                SaveLumetraColorCoordinateState(e.DocumentKind);
                // The completion text is different when the result was limited to a common visible
                // wavelength range.
                EndOperation(
                    operation,
                    result.HasLimitedWavelengthResult
                        ? "색좌표 계산 완료 · 공통 가시광 파장 구간을 사용했습니다."
                        : "색좌표 계산이 완료되었습니다.",
                    false,
                    true);
                operation = null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the operation with a normal, non-failure status.
                EndOperation(operation, "색좌표 계산을 취소했습니다.", false, true);
                operation = null;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown. The operation is left open for the
                // finally block to end with the failure flag set.
                LumetraLog.WriteException("colorimetry.failed", ex);
                operationFailed = true;
                MessageBox.Show(
                    ex.Message,
                    "색좌표 계산 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                // The operation is still open here only on the general failure path, so it is
                // ended with a failure status.
                if (operation != null)
                {
                    EndOperation(
                        operation,
                        operationFailed ? "색좌표 계산에 실패했습니다." : "색좌표 계산이 완료되었습니다.",
                        operationFailed,
                        true);
                }
            }
        }

        /// <summary>
        /// Recomputes colour differences for a new formula or reference without recalculating
        /// colorimetry. It restores this document's stored results into the session lists and
        /// clamps the new reference. It builds settings that keep observer, illuminant, reflectance
        /// scale and display format but take the new reference and formula. Then it rebuilds the
        /// snapshot, saves it and shows it. The method needs results already shown and stored lists
        /// of equal, non-zero length.
        /// </summary>
        private void ApplyLumetraColorDifferenceSettings(
            ColorDifferenceSettingsChangedEventArgs e)
        {
            if (e == null || !IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                return;
            DocumentViewState state = GetLumetraState(e.DocumentKind);
            if (state.ColorResults == null) return;
            // Reflectance maps to the calibrated state, Analysis to the analysis state, and any
            // other kind to the original state. SaveLumetraColorCoordinateState uses the same
            // mapping, and both must agree.
            ColorCoordinateState stored =
                e.DocumentKind == DocumentKind.Reflectance
                    ? documentSession.CalibratedColorState
                    : e.DocumentKind == DocumentKind.Analysis
                        ? documentSession.AnalysisColorState
                        : documentSession.OriginalColorState;
            // Empty or unequal stored lists leave everything unchanged, because the snapshot pairs
            // results and ROIs by index.
            if (stored.Results.Count == 0 ||
                stored.Rois.Count != stored.Results.Count) return;

            // The session holds one set of colour results for whichever document was last
            // computed. This document's stored set is loaded first so that the differences are
            // taken against its own results.
            documentSession.ColorResults.Clear();
            documentSession.ColorResults.AddRange(stored.Results);
            documentSession.ColorResultRois.Clear();
            foreach (RoiItem roi in stored.Rois)
            {
                // The ROIs are cloned so that the session and the stored state never share RoiItem
                // objects or vertex lists.
                RoiItem clone = CloneRoi(roi);
                if (clone != null) documentSession.ColorResultRois.Add(clone);
            }
            // The same clamp as after a calculation: out-of-range references fall to the nearest
            // end, and an empty list gives -1.
            documentSession.ColorReferenceIndex = Math.Max(
                -1,
                Math.Min(
                    e.ReferenceRoiIndex,
                    documentSession.ColorResults.Count - 1));

            // Documents without stored settings start from the default snapshot.
            ColorCalculationSettingsSnapshot current =
                state.ColorSettings ?? ColorCalculationSettingsSnapshot.Default;
            ColorCalculationSettingsSnapshot updated =
                new ColorCalculationSettingsSnapshot(
                    current.Observer,
                    current.Illuminant,
                    current.ReflectanceScale,
                    documentSession.ColorReferenceIndex,
                    e.Formula,
                    current.DisplayFormat);
            state.ColorSettings = updated;
            state.ColorResults = BuildLumetraColorSnapshot(
                e.DocumentKind,
                state.Version,
                updated);
            SaveLumetraColorCoordinateState(e.DocumentKind);
            lumetraShell.SetColorResults(state.ColorResults);
        }

        /// <summary>
        /// Copies the session's colour results, cloned ROIs and reference index into the colour
        /// state of the given document. The same kind-to-state mapping as
        /// ApplyLumetraColorDifferenceSettings is used. Results are added as they are; ROIs are
        /// cloned, and a null ROI is skipped. In that case the stored lists differ in length, and
        /// ApplyLumetraColorDifferenceSettings then makes no change.
        /// </summary>
        private void SaveLumetraColorCoordinateState(DocumentKind kind)
        {
            ColorCoordinateState target =
                kind == DocumentKind.Reflectance
                    ? documentSession.CalibratedColorState
                    : kind == DocumentKind.Analysis
                        ? documentSession.AnalysisColorState
                        : documentSession.OriginalColorState;
            target.Results.Clear();
            target.Results.AddRange(documentSession.ColorResults);
            target.Rois.Clear();
            foreach (RoiItem roi in documentSession.ColorResultRois)
            {
                RoiItem clone = CloneRoi(roi);
                if (clone != null) target.Rois.Add(clone);
            }
            target.ReferenceIndex = documentSession.ColorReferenceIndex;
        }

        /// <summary>
        /// Copies a ROI record with its own vertex list. A null ROI gives null.
        /// </summary>
        private static RoiItem CloneRoi(RoiItem roi)
        {
            if (roi == null) return null;
            return new RoiItem
            {
                Type = roi.Type,
                ImageRect = roi.ImageRect,
                DisplayColor = roi.DisplayColor,
                ValidPixelCount = roi.ValidPixelCount,
                Vertices = new List<Point>(roi.Vertices)
            };
        }

        /// <summary>
        /// Builds one display row per session colour result, numbered from 1, with the ROI at the
        /// same index giving its colour, type label and pixel count. The row carries XYZ, xy, Lab,
        /// chroma and hue from the result, an sRGB swatch, and a colour difference against the
        /// reference row. The snapshot id is Guid.Empty.
        /// </summary>
        private ColorResultSnapshot BuildLumetraColorSnapshot(
            DocumentKind kind,
            long version,
            ColorCalculationSettingsSnapshot settings)
        {
            var rows = new List<ColorResultData>();
            for (int i = 0; i < documentSession.ColorResults.Count; i++)
            {
                ColorimetryCalculator.Result result = documentSession.ColorResults[i];
                // Without a matching ROI the row is white, labelled as a rectangle and counts 0
                // pixels.
                RoiItem roi = i < documentSession.ColorResultRois.Count
                    ? documentSession.ColorResultRois[i]
                    : null;
                Color color = roi != null ? roi.DisplayColor : Color.White;
                string type = GetLumetraRoiTypeLabel(
                    roi == null ? RoiType.Rectangle : roi.Type);
                string label = type + " " + (i + 1);
                Color srgb = LabToSrgb(result.L, result.a, result.b);
                // The pixel count is ValidPixelCount when set, else the width times the height of
                // the bounds, each at least 1. Example: bounds of 10 × 0 give 10 × 1 = 10, and a
                // ValidPixelCount of 0 gives 1.
                int pixels = roi != null
                    ? Math.Max(1, roi.ValidPixelCount ??
                      Math.Max(1, roi.ImageRect.Width) *
                      Math.Max(1, roi.ImageRect.Height))
                    : 0;
                double? deltaE = null;
                // A difference is computed only when the reference is in range and is not this
                // row, so the reference row and every row with no reference keep null.
                if (documentSession.ColorReferenceIndex >= 0 &&
                    documentSession.ColorReferenceIndex <
                        documentSession.ColorResults.Count &&
                    documentSession.ColorReferenceIndex != i)
                {
                    // Missing settings fall back to the CIE 1976 formula.
                    ColorDifferenceFormulaKind formula =
                        settings == null
                            ? ColorDifferenceFormulaKind.Cie1976
                            : settings.DifferenceFormula;
                    deltaE = ColorimetryCalculator.DeltaE(
                        documentSession.ColorResults[documentSession.ColorReferenceIndex],
                        result,
                        formula);
                }
                rows.Add(new ColorResultData(
                    i + 1,
                    label,
                    color,
                    result.X,
                    result.Y,
                    result.Z,
                    result.x,
                    result.y,
                    result.L,
                    result.a,
                    result.b,
                    result.C,
                    result.h,
                    pixels)
                {
                    TypeLabel = type,
                    DisplayLabel = label,
                    SrgbColor = srgb,
                    DeltaE = deltaE
                });
            }
            return new ColorResultSnapshot(
                Guid.Empty,
                kind,
                version,
                rows,
                settings);
        }

        /// <summary>
        /// Maps the known ROI types to display labels; any other value shows its enum name.
        /// </summary>
        private static string GetLumetraRoiTypeLabel(RoiType type)
        {
            switch (type)
            {
                case RoiType.Point: return "포인트";
                case RoiType.Rectangle: return "사각형";
                case RoiType.Circle: return "원형";
                case RoiType.Polygon: return "다각형";
                case RoiType.Line: return "선형";
                case RoiType.Curve: return "자유형";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Clears the ROIs, spectrum and colour results of one document and sends empty snapshots
        /// to the shell so that its views show nothing. The colour settings are kept and passed
        /// with the empty colour snapshot. The session's colour lists and stored colour states are
        /// not touched.
        /// </summary>
        private void ResetLumetraDataAndCharts(DocumentKind kind)
        {
            DocumentViewState state = GetLumetraState(kind);
            state.Rois.Clear();
            state.Spectrum = null;
            state.ColorResults = null;
            lumetraShell.SetRois(kind, state.Rois);
            lumetraShell.SetSpectrum(new SpectrumResultSnapshot(
                Guid.Empty,
                kind,
                state.Version,
                Array.Empty<SpectrumSeriesData>()));
            lumetraShell.SetColorResults(new ColorResultSnapshot(
                Guid.Empty,
                kind,
                state.Version,
                Array.Empty<ColorResultData>(),
                state.ColorSettings));
        }

        /// <summary>
        /// Records the latest pointer position; the value itself is read later by
        /// PublishPendingLumetraPointerValue. Many moves between two publishes therefore cost a
        /// single read, at the last position. A null point clears the readout at once and clears
        /// the pending flag.
        /// </summary>
        private void QueueLumetraPointerValue(DocumentKind kind, long version, Point? point)
        {
            pendingPointerDocument = kind;
            pendingPointerVersion = version;
            pendingPointerPoint = point;
            pendingPointerValueDirty = point.HasValue;
            if (!point.HasValue)
                lumetraShell.SetPointerReadout(kind, version, null, string.Empty);
        }

        /// <summary>
        /// The pending flag is cleared first, so a point that is stale or has no shell is dropped
        /// rather than tried again.
        /// </summary>
        private void PublishPendingLumetraPointerValue()
        {
            if (!pendingPointerValueDirty) return;
            pendingPointerValueDirty = false;
            Point? point = pendingPointerPoint;
            if (!point.HasValue || lumetraShell == null ||
                !IsCurrentLumetraVersion(pendingPointerDocument, pendingPointerVersion))
                return;
            string value = GetLumetraPointerValue(pendingPointerDocument, point.Value);
            lumetraShell.SetPointerReadout(
                pendingPointerDocument,
                pendingPointerVersion,
                point.Value,
                value);
        }

        /// <summary>
        /// Builds the readout text for a pixel. An analysis document with an index result shows the
        /// index value. A classification document with a result shows the class name. Every other
        /// case, including those two kinds without results, reads raw values from the document's
        /// loader. Out-of-range points give a placeholder text.
        /// </summary>
        private string GetLumetraPointerValue(DocumentKind kind, Point point)
        {
            if (kind == DocumentKind.Analysis)
            {
                LumetraSpectralIndexResult index = documentSession.AnalysisIndexResult;
                if (index != null)
                {
                    // Out-of-range points return early, which keeps Y * Width + X inside Values.
                    if (point.X < 0 || point.Y < 0 ||
                        point.X >= index.Width || point.Y >= index.Height) return "값: —";
                    float value = index.Values[point.Y * index.Width + point.X];
                    string name = string.IsNullOrWhiteSpace(index.IndexName)
                        ? "값"
                        : index.IndexName;
                    // NaN or infinite values show a dash; others use up to four decimals, so
                    // 0.123456 shows as 0.1235.
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}: {1}",
                        name,
                        float.IsNaN(value) || float.IsInfinity(value)
                            ? "—"
                            : value.ToString(
                                "0.####",
                                CultureInfo.InvariantCulture));
                }
            }
            if (kind == DocumentKind.Classification)
            {
                LumetraSamClassificationResult classification =
                    documentSession.ClassificationResult;
                if (classification != null)
                {
                    if (point.X < 0 || point.Y < 0 ||
                        point.X >= classification.Width ||
                        point.Y >= classification.Height)
                        return "유효 데이터 없음";
                    // Label 0 is unclassified and label k names class k - 1. Labels outside
                    // 1..Count also count as unclassified: with 2 classes, label 3 does.
                    int label = classification.Labels[
                        point.Y * classification.Width + point.X];
                    return label > 0 && label <= classification.Classes.Count
                        ? classification.Classes[label - 1].Name
                        : "미분류";
                }
            }

            // The loader path checks the point against Samples and Lines from the header.
            EnviLoader loader = GetLumetraDocumentLoader(kind);
            DocumentViewState state = GetLumetraState(kind);
            if (loader?.Header == null || point.X < 0 || point.Y < 0 ||
                point.X >= loader.Header.Samples || point.Y >= loader.Header.Lines)
                return "값: —";

            bool reflectance = kind == DocumentKind.Reflectance;
            if (state.DisplayMode == LumetraDisplayMode.SingleBand)
            {
                // The band is clamped to 0..Bands-1. Example: with 150 bands, band 200 reads band
                // 149 and band -1 reads band 0.
                double raw = loader.GetRawPixelValue(
                    point.X,
                    point.Y,
                    Math.Max(0, Math.Min(loader.Header.Bands - 1, state.SingleBand)));
                // Classification files hold class numbers, so the raw value is rounded and looked
                // up in the header's class names. A number with no name is shown with the number
                // itself.
                if (loader.Header.IsClassification)
                {
                    int classIndex = (int)Math.Round(raw);
                    return classIndex >= 0 && classIndex < loader.Header.ClassNames.Count
                        ? loader.Header.ClassNames[classIndex]
                        : "클래스 " + classIndex.ToString(CultureInfo.InvariantCulture);
                }
                // SAM rule and minimum-angle images hold angles in radians, shown in radians and
                // in degrees: 0.5236 rad shows as 30.000°.
                if (kind == DocumentKind.Classification &&
                    (documentSession.ClassificationLoadedResultKind ==
                        LumetraLoadedResultKind.SamRuleImage ||
                     documentSession.ClassificationLoadedResultKind ==
                        LumetraLoadedResultKind.SamMinimumAngle))
                {
                    return string.Format(
                        CultureInfo.InvariantCulture,
                        "{0:0.######} rad · {1:0.###}°",
                        raw,
                        raw * 180.0 / Math.PI);
                }
                // Analysis files take the value label from the header metadata "index name"; a
                // blank entry falls back to the generic label.
                string propertyName = kind == DocumentKind.Analysis
                    ? ResultMetadata(loader.Header, "index name")
                    : "값";
                string name = string.IsNullOrWhiteSpace(propertyName) ? "값" : propertyName;
                return name + ": " + FormatLumetraPixelValue(raw, reflectance, loader.Header.DataType);
            }

            // In colour modes the three display bands are read, each clamped like the single band,
            // and formatted the same way.
            double red = loader.GetRawPixelValue(
                point.X,
                point.Y,
                Math.Max(0, Math.Min(loader.Header.Bands - 1, state.RedBand)));
            double green = loader.GetRawPixelValue(
                point.X,
                point.Y,
                Math.Max(0, Math.Min(loader.Header.Bands - 1, state.GreenBand)));
            double blue = loader.GetRawPixelValue(
                point.X,
                point.Y,
                Math.Max(0, Math.Min(loader.Header.Bands - 1, state.BlueBand)));
            return string.Format(
                CultureInfo.InvariantCulture,
                "R: {0}  G: {1}  B: {2}",
                FormatLumetraPixelValue(red, reflectance, loader.Header.DataType),
                FormatLumetraPixelValue(green, reflectance, loader.Header.DataType),
                FormatLumetraPixelValue(blue, reflectance, loader.Header.DataType));
        }

        /// <summary>
        /// NaN or infinity gives a dash. Reflectance values, and ENVI data type codes 4, 5, 6 and 9
        /// (float, double, complex and double complex), get up to four decimals in the invariant
        /// culture. Every other value is rounded to an integer with the current culture's group
        /// separators. Example: 12345.6 shows as 12,346 under an English culture.
        /// </summary>
        private static string FormatLumetraPixelValue(
            double value,
            bool reflectance,
            int dataType)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "—";
            if (reflectance || dataType == 4 || dataType == 5 || dataType == 6 || dataType == 9)
                return value.ToString("0.####", CultureInfo.InvariantCulture);
            return Math.Round(value).ToString("N0", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Sends an export or import request to its routine; the first matching kind wins and a
        /// kind with no branch does nothing. Stale requests are ignored. The four chart kinds share
        /// SaveLumetraChartImage. The async void routines are started without awaiting, so this
        /// method returns before they finish.
        /// </summary>
        private void ExportLumetraResult(ExportRequestedEventArgs e)
        {
            if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)) return;
            // Every kind except training import must pass EnsureLumetraExportAllowed first.
            if (e.ExportKind != ExportKind.ClassificationTrainingImport &&
                !EnsureLumetraExportAllowed()) return;
            if (e.ExportKind == ExportKind.SpectrumCsv)
            {
                SaveLumetraSpectrumCsv(e.DocumentKind);
                return;
            }
            if (e.ExportKind == ExportKind.SpectrumChart ||
                e.ExportKind == ExportKind.LabChart ||
                e.ExportKind == ExportKind.ChromaticityChart ||
                e.ExportKind == ExportKind.SpectralIndexStatisticsChart)
            {
                SaveLumetraChartImage(e.ExportKind);
                return;
            }
            if (e.ExportKind == ExportKind.ColorCsv)
            {
                SaveLumetraColorCsv(e.DocumentKind);
                return;
            }
            if (e.ExportKind == ExportKind.ColorExcel)
            {
                SaveLumetraColorExcel(e.DocumentKind);
                return;
            }
            if (e.ExportKind == ExportKind.SpectralIndexImage)
            {
                SaveLumetraSpectralIndexImage();
                return;
            }
            if (e.ExportKind == ExportKind.SpectralIndexStatisticsExcel)
            {
                SaveLumetraSpectralIndexStatisticsExcel();
                return;
            }
            if (e.ExportKind == ExportKind.ClassificationStatisticsCsv)
            {
                SaveLumetraClassificationStatisticsCsv();
                return;
            }
            if (e.ExportKind == ExportKind.ClassificationSpectrumCsv)
            {
                SaveLumetraClassificationSpectrumCsv();
                return;
            }
            if (e.ExportKind == ExportKind.ClassificationTrainingExport)
            {
                ExportLumetraClassificationTrainingSet();
                return;
            }
            if (e.ExportKind == ExportKind.ClassificationTrainingImport)
            {
                ImportLumetraClassificationTrainingSetAsync();
                return;
            }
            if (e.ExportKind == ExportKind.ClassificationImage)
            {
                SaveLumetraClassificationImage();
                return;
            }
            if (e.ExportKind == ExportKind.SpectralIndexEnvi)
            {
                SaveLumetraSpectralIndexEnvi();
                return;
            }
            if (e.ExportKind == ExportKind.ClassificationEnvi)
            {
                SaveLumetraClassificationEnviAsync();
                return;
            }
            if (e.ExportKind == ExportKind.Image)
                SaveLumetraRenderedImage(e.DocumentKind);
        }

        /// <summary>
        /// Writes the analysis index result as ENVI data next to a header file of the same base
        /// name. The default name is the index name with invalid characters replaced. Write errors
        /// are logged and shown, and the status is set only on success.
        /// </summary>
        private void SaveLumetraSpectralIndexEnvi()
        {
            LumetraSpectralIndexResult index = documentSession.AnalysisIndexResult;
            if (index == null)
            {
                MessageBox.Show(
                    "저장할 지수 결과가 없습니다.",
                    "ENVI 저장",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "ENVI Data (*.dat)|*.dat|All Files (*.*)|*.*";
                dialog.DefaultExt = "dat";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.Title = "지수 결과 ENVI 저장";
                dialog.FileName = SafeLumetraFileName(index.IndexName) + ".dat";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted(
                    "spectral_index_envi",
                    dialog.FileName,
                    "index=" + index.IndexName);
                // The dialog's overwrite prompt only checks the chosen .dat file. A .hdr of the
                // same base name without a .dat is therefore asked about separately, and declining
                // stops the save.
                if (File.Exists(Path.ChangeExtension(dialog.FileName, ".hdr")) &&
                    !File.Exists(dialog.FileName) &&
                    MessageBox.Show(
                        "같은 이름의 HDR 파일이 있습니다. 덮어쓸까요?",
                        "ENVI 저장",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                try
                {
                    LumetraEnviResultWriter.WriteSpectralIndex(
                        dialog.FileName,
                        index,
                        documentSession.AnalysisIndexSourceDescription ?? string.Empty,
                        documentSession.AnalysisIndexSource);
                    LumetraLog.WriteFileSaved(
                        "spectral_index_envi",
                        dialog.FileName,
                        "index=" + index.IndexName);
                    lumetraShell.SetStatus(
                        "지수 ENVI 저장이 완료되었습니다.",
                        LumetraTheme.AccentLight);
                }
                catch (Exception ex)
                {
                    LumetraLog.WriteException(
                        "spectral_index.export.failed",
                        ex,
                        "outputFile=" + Path.GetFileName(dialog.FileName) +
                        "; index=" + index.IndexName);
                    MessageBox.Show(
                        ex.Message,
                        "ENVI 저장 오류",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Writes the classification result as a set of ENVI files after two dialogs: export
        /// options, then the output name. The chosen name is only a base. Example: choosing SAM.dat
        /// writes SAM_class.dat and SAM_class.hdr, plus SAM_rule and SAM_minangle pairs when those
        /// options are set. The source loader is the calibrated one when the classification came
        /// from reflectance, else the original one.
        /// </summary>
        private async void SaveLumetraClassificationEnviAsync()
        {
            LumetraSamClassificationResult result =
                documentSession.ClassificationResult;
            if (result == null)
            {
                MessageBox.Show(
                    "저장할 분류 결과가 없습니다.",
                    "ENVI 저장",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            LumetraClassificationEnviOptions options;
            using (var optionsDialog = new LumetraEnviExportOptionsDialog())
            {
                if (optionsDialog.ShowDialog(this) != DialogResult.OK) return;
                options = optionsDialog.Options;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "ENVI Data (*.dat)|*.dat|All Files (*.*)|*.*";
                dialog.DefaultExt = "dat";
                dialog.AddExtension = true;
                // The dialog's own prompt is off because the chosen file itself is not one of the
                // outputs; the derived names are checked below instead.
                dialog.OverwritePrompt = false;
                dialog.Title = "분류 결과 ENVI 세트 저장";
                dialog.FileName = "SAM_Classification.dat";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // GetDirectoryName returns null for a root path, which falls back to the current
                // directory.
                string directory = Path.GetDirectoryName(dialog.FileName) ??
                    Environment.CurrentDirectory;
                string baseName =
                    Path.GetFileNameWithoutExtension(dialog.FileName);
                var paths = new List<string>();
                paths.Add(Path.Combine(directory, baseName + "_class.dat"));
                paths.Add(Path.Combine(directory, baseName + "_class.hdr"));
                if (options.IncludeRuleImage)
                {
                    paths.Add(Path.Combine(directory, baseName + "_rule.dat"));
                    paths.Add(Path.Combine(directory, baseName + "_rule.hdr"));
                }
                if (options.IncludeMinimumAngle)
                {
                    paths.Add(Path.Combine(directory, baseName + "_minangle.dat"));
                    paths.Add(Path.Combine(directory, baseName + "_minangle.hdr"));
                }
                // A single prompt covers every derived file that already exists; declining stops
                // before any operation starts.
                if (paths.Exists(File.Exists) &&
                    MessageBox.Show(
                        "같은 이름의 ENVI 결과가 있습니다. 해당 파일을 덮어쓸까요?",
                        "ENVI 저장",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes) return;
                LumetraLog.WriteFileSaveStarted(
                    "classification_envi",
                    dialog.FileName,
                    "outputFiles=" + string.Join(",", paths.ConvertAll(Path.GetFileName)));
                EnviLoader source = documentSession.ClassificationSourceKind ==
                    DocumentKind.Reflectance
                        ? documentSession.CalibratedLoader
                        : documentSession.OriginalLoader;
                CancellationTokenSource operation = BeginOperation(
                    "분류 ENVI 저장 중...",
                    "outputFiles=" + string.Join(",", paths.ConvertAll(Path.GetFileName)) +
                    "; includeRule=" + options.IncludeRuleImage +
                    "; includeMinimumAngle=" + options.IncludeMinimumAngle);
                // The progress reporter is created here, on the UI thread, before the writing
                // moves to the thread pool.
                IProgress<int> progress = CreateProgress("분류 ENVI 저장 중");
                try
                {
                    // The writer runs on a pool thread with this operation's token. Cancellation
                    // surfaces as OperationCanceledException and ends the operation without a
                    // failure status.
                    await Task.Run(
                        delegate
                        {
                            LumetraEnviResultWriter.WriteClassificationSet(
                                dialog.FileName,
                                result,
                                source,
                                options,
                                progress,
                                operation.Token);
                        },
                        operation.Token);
                    // Each output path is logged only after the whole set has been written.
                    foreach (string path in paths)
                        LumetraLog.WriteFileSaved("classification_envi", path);
                    EndOperation(operation, "분류 ENVI 저장이 완료되었습니다.", false, true);
                }
                catch (OperationCanceledException)
                {
                    EndOperation(operation, "분류 ENVI 저장을 취소했습니다.", false, true);
                }
                catch (Exception ex)
                {
                    LumetraLog.WriteException(
                        "classification.export.failed",
                        ex,
                        "outputFiles=" + string.Join(",", paths.ConvertAll(Path.GetFileName)));
                    MessageBox.Show(
                        ex.Message,
                        "ENVI 저장 오류",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    // A failure is shown first, and then the operation ends with the failure flag
                    // set.
                    EndOperation(operation, "분류 ENVI 저장에 실패했습니다.", true, true);
                }
            }
        }

        /// <summary>
        /// Needs both the index result and the rendered analysis bitmap; the saved PNG is the
        /// rendered bitmap with a legend strip below it.
        /// </summary>
        private void SaveLumetraSpectralIndexImage()
        {
            LumetraSpectralIndexResult index = documentSession.AnalysisIndexResult;
            Bitmap image = documentSession.AnalysisImage;
            if (index == null || image == null)
            {
                MessageBox.Show(
                    "저장할 지수 결과가 없습니다.",
                    "지수 이미지 저장",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "PNG Image (*.png)|*.png";
                dialog.Title = "지수 이미지 저장";
                dialog.FileName = SafeLumetraFileName(index.IndexName) + ".png";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted(
                    "spectral_index_image",
                    dialog.FileName,
                    "index=" + index.IndexName);
                // The displayed image is saved, with its colour map and threshold mask, and the
                // legend strip below it.
                using (Bitmap export = CreateLumetraSpectralIndexLegendImage(image, index))
                    export.Save(dialog.FileName, ImageFormat.Png);
                LumetraLog.WriteFileSaved(
                    "spectral_index_image",
                    dialog.FileName,
                    "index=" + index.IndexName + "; width=" + image.Width + "; height=" + image.Height);
            }
        }

        /// <summary>
        /// Puts a legend strip under the index image: the index name and the colour map of the
        /// analysis display from the lowest to the highest valid value.
        /// </summary>
        private Bitmap CreateLumetraSpectralIndexLegendImage(Bitmap image, LumetraSpectralIndexResult index)
        {
            // Minimum and maximum are taken over finite values only. If every value is NaN or
            // infinite, both stay NaN and the legend prints NaN – NaN.
            float minimum = float.NaN, maximum = float.NaN;
            foreach (float value in index.Values)
            {
                if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                if (float.IsNaN(minimum) || value < minimum) minimum = value;
                if (float.IsNaN(maximum) || value > maximum) maximum = value;
            }
            int legendHeight = 56;
            // The export is at least 320 pixels wide. A narrower index image leaves a background
            // strip at its right.
            int width = Math.Max(image.Width, 320);
            // The 56-pixel strip holds the name and range text at 6 pixels below the image and the
            // colour bar from 26 to 38.
            var export = new Bitmap(width, image.Height + legendHeight, PixelFormat.Format24bppRgb);
            Font font = LumetraTypography.ChartLabel;
            using (Graphics graphics = Graphics.FromImage(export))
            using (var textBrush = new SolidBrush(LumetraTheme.Text))
            {
                graphics.Clear(LumetraTheme.AppBackground);
                graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                // The bar uses the colour map and inversion currently set for the analysis
                // display.
                byte[] palette = DisplayColorMapPalette.Get(documentSession.AnalysisDisplay.ColorMap, documentSession.AnalysisDisplay.InvertColorMap);
                int barLeft = 8, barWidth = width - 16, barTop = image.Height + 26;
                // The palette holds 256 RGB entries, spread over the width of the bar.
                for (int x = 0; x < barWidth; x++)
                {
                    // Maps column x of 0..barWidth-1 onto palette entry 0..255 and multiplies by 3
                    // for the byte offset. Example with barWidth 304: x 0 gives byte 0, x 152
                    // gives entry 127 and byte 381, and x 303 gives entry 255 and byte 765.
                    int entry = (int)((long)x * 255 / Math.Max(1, barWidth - 1)) * 3;
                    // A pen is made and disposed for each one-pixel column.
                    using (var pen = new Pen(Color.FromArgb(palette[entry], palette[entry + 1], palette[entry + 2])))
                        graphics.DrawLine(pen, barLeft + x, barTop, barLeft + x, barTop + 12);
                }
                graphics.DrawString(index.IndexName, font, textBrush, barLeft, image.Height + 6);
                string range = minimum.ToString("0.####", CultureInfo.InvariantCulture) + " – " + maximum.ToString("0.####", CultureInfo.InvariantCulture);
                SizeF rangeSize = graphics.MeasureString(range, font);
                // The range text is right-aligned by measuring it and placing it 8 pixels from the
                // right edge.
                graphics.DrawString(range, font, textBrush, width - 8 - rangeSize.Width, image.Height + 6);
            }
            // The caller owns the returned bitmap and must dispose it.
            return export;
        }

        /// <summary>
        /// Saves a copy of the classification bitmap as PNG and disposes the copy; the session
        /// bitmap itself is not saved or changed.
        /// </summary>
        private void SaveLumetraClassificationImage()
        {
            Bitmap image = documentSession.ClassificationImage;
            if (image == null)
            {
                MessageBox.Show(
                    "저장할 분류 결과가 없습니다.",
                    "분류 이미지 저장",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "PNG Image (*.png)|*.png";
                dialog.Title = "분류 이미지 저장";
                dialog.FileName = "SAM_Classification.png";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted("classification_image", dialog.FileName);
                using (Bitmap copy = new Bitmap(image)) copy.Save(dialog.FileName, ImageFormat.Png);
                LumetraLog.WriteFileSaved(
                    "classification_image",
                    dialog.FileName,
                    "width=" + image.Width + "; height=" + image.Height);
            }
        }

        /// <summary>
        /// Writes classification statistics as CSV. The first line gives the threshold angle in
        /// degrees to two decimals; 0.1 rad gives 5.73. A header line follows, then one row per
        /// class, and the unclassified row last. Class names are quoted with inner quotes doubled.
        /// </summary>
        private void SaveLumetraClassificationStatisticsCsv()
        {
            LumetraSamClassificationResult result = documentSession.ClassificationResult;
            if (result == null)
            {
                MessageBox.Show(
                    "저장할 분류 결과가 없습니다.",
                    "분류 통계 저장",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV 파일 (*.csv)|*.csv";
                dialog.Title = "분류 통계 CSV 저장";
                dialog.FileName = "SAM_Classification_Statistics.csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted(
                    "classification_statistics_csv",
                    dialog.FileName,
                    "classCount=" + result.Classes.Count);
                // Shares are of every pixel of the image, so the class rows and the unclassified
                // row add up to 100 %.
                double total = Math.Max(1L, (long)result.Width * result.Height);
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                using (var writer = new StreamWriter(dialog.FileName, false, System.Text.Encoding.UTF8))
                {
                    writer.WriteLine("임계각(°)," + (result.MaximumAngleRadians * 180.0 / Math.PI).ToString("F2", CultureInfo.InvariantCulture));
                    writer.WriteLine("클래스,색상,픽셀 수,비율(%)");
                    // Counts[0] holds the unclassified pixels and Counts[i + 1] those of class i.
                    for (int i = 0; i < result.Classes.Count; i++)
                        writer.WriteLine(string.Format(
                            CultureInfo.InvariantCulture,
                            "\"{0}\",{1},{2},{3:F4}",
                            result.Classes[i].Name.Replace("\"", "\"\""),
                            LumetraClassificationTrainingFile.ColorText(result.Classes[i].Color),
                            result.Counts[i + 1],
                            result.Counts[i + 1] * 100.0 / total));
                    writer.WriteLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "\"미분류\",,{0},{1:F4}",
                        result.Counts[0],
                        result.Counts[0] * 100.0 / total));
                }
                LumetraLog.WriteFileSaved(
                    "classification_statistics_csv",
                    dialog.FileName,
                    "classCount=" + result.Classes.Count);
            }
        }

        /// <summary>
        /// Uses the shared spectrum CSV routine with the shell's classification spectrum, a log
        /// detail and a default file name.
        /// </summary>
        private void SaveLumetraClassificationSpectrumCsv()
        {
            SaveLumetraSpectrumCsv(lumetraShell.GetClassificationSpectrum(), "source=classification", "SAM_Class_Spectrum.csv");
        }

        /// <summary>
        /// The file holds class ids, names, colours and ROI shapes with the size of the image they
        /// were drawn on; spectra are computed again when it is imported.
        /// </summary>
        private void ExportLumetraClassificationTrainingSet()
        {
            DocumentKind kind;
            long version;
            EnviLoader source;
            // Needs training data in the shell and a source document found by
            // TryGetLumetraClassificationSource.
            if (!lumetraShell.HasClassificationTrainingData ||
                !TryGetLumetraClassificationSource(out kind, out version, out source))
            {
                MessageBox.Show(
                    "내보낼 학습 ROI가 없습니다.",
                    "학습 ROI 내보내기",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // The source's Samples and Lines are stored in the file; import rejects a file whose
            // size differs from the image it is loaded onto.
            LumetraClassificationTrainingFile file =
                lumetraShell.CreateClassificationTrainingFile(source.Header.Samples, source.Header.Lines);
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "학습 ROI 파일 (*.json)|*.json";
                dialog.Title = "학습 ROI 내보내기";
                dialog.FileName = "SAM_Training.json";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted(
                    "classification_training",
                    dialog.FileName,
                    "document=" + kind + "; classCount=" + file.Classes.Count);
                try
                {
                    // Save errors are logged and shown, and the status is set only on success.
                    file.Save(dialog.FileName);
                    LumetraLog.WriteFileSaved(
                        "classification_training",
                        dialog.FileName,
                        "document=" + kind + "; classCount=" + file.Classes.Count);
                    lumetraShell.SetStatus("학습 ROI 내보내기가 완료되었습니다.", LumetraTheme.AccentLight);
                }
                catch (Exception ex)
                {
                    LumetraLog.WriteException(
                        "classification_training.export.failed",
                        ex,
                        "outputFile=" + Path.GetFileName(dialog.FileName));
                    MessageBox.Show(
                        ex.Message,
                        "학습 ROI 내보내기 오류",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// This is async void because it is started as a fire-and-forget handler; every exception
        /// is caught inside. Each ROI's spectrum is computed again on the current source, and the
        /// class and ROI ids of the file are kept, so later removals from the class list find
        /// the ROIs shown on the image.
        /// </summary>
        private async void ImportLumetraClassificationTrainingSetAsync()
        {
            // Returns without a message while another operation runs.
            if (operationController.Active != null) return;
            DocumentKind kind;
            long version;
            EnviLoader source;
            if (!TryGetLumetraClassificationSource(out kind, out version, out source))
            {
                MessageBox.Show(
                    "학습 ROI를 불러올 원본 또는 반사율 영상을 먼저 여세요.",
                    "학습 ROI 불러오기",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Version 0 passes as "any version"; the ROIs are tied to the version open now, so
            // they show on it and are dropped with it.
            version = GetLumetraState(kind).Version;
            string path;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "학습 ROI 파일 (*.json)|*.json|All Files (*.*)|*.*";
                dialog.Title = "학습 ROI 불러오기";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }
            CancellationTokenSource operation = BeginOperation(
                "학습 ROI 불러오는 중...",
                "file=" + Path.GetFileName(path));
            bool failed = false;
            try
            {
                // A size mismatch throws InvalidDataException, which the general catch reports
                // like any other load error.
                LumetraClassificationTrainingFile file = LumetraClassificationTrainingFile.Load(path);
                if (file.Samples != source.Header.Samples || file.Lines != source.Header.Lines)
                    throw new InvalidDataException(string.Format(
                        "학습 ROI 파일의 영상 크기({0}×{1})가 현재 영상({2}×{3})과 다릅니다.",
                        file.Samples, file.Lines, source.Header.Samples, source.Header.Lines));
                // Everything is built into local collections first. The session and the shell
                // change only after every ROI is processed, so a failure part way through leaves
                // the previous training set in place.
                var imported = new List<LumetraClassificationTrainingImportClass>();
                var entries = new Dictionary<Guid, List<ClassificationTrainingRoiEntry>>();
                foreach (LumetraClassificationTrainingClassFile classFile in file.Classes)
                {
                    var importedClass = new LumetraClassificationTrainingImportClass
                    {
                        Id = Guid.Parse(classFile.Id),
                        Name = classFile.Name,
                        Color = LumetraClassificationTrainingFile.ParseColor(classFile.Color)
                    };
                    var classEntries = new List<ClassificationTrainingRoiEntry>();
                    foreach (LumetraClassificationTrainingRoiFile roiFile in classFile.Rois)
                    {
                        // The shape is rebuilt on the file's image size, and its pixel count is
                        // computed again rather than read from the file.
                        RoiDisplayData shape = roiFile.CreateRoi(0, importedClass.Color, string.Empty, file.Samples, file.Lines);
                        int pixels = RoiGeometry.CountPixels(shape, file.Samples, file.Lines);
                        // The label is the one a drawn training ROI gets.
                        string descriptor = string.Format("{0} · 학습 ROI {1} ({2:N0}px)", importedClass.Name, classEntries.Count + 1, pixels);
                        var roi = new RoiDisplayData(0, shape.Tool, shape.ImageBounds, importedClass.Color, descriptor, pixels, shape.Vertices);
                        // Spectra are computed one ROI at a time on the current source. Cancelling
                        // the operation throws OperationCanceledException, which is swallowed, and
                        // the finally block reports cancellation.
                        SpectrumSeriesData spectrum = await lumetraSpectrumWorkflow.ExecuteAsync(
                            new LumetraSpectrumRequest { Document = source, DocumentKind = kind, DocumentVersion = version, Roi = roi },
                            operation.Token);
                        Guid roiId = Guid.Parse(roiFile.Id);
                        importedClass.Rois.Add(new LumetraClassificationTrainingImportRoi { Id = roiId, Roi = roi, Spectrum = spectrum, Pixels = pixels });
                        classEntries.Add(new ClassificationTrainingRoiEntry { Id = roiId, DocumentKind = kind, DocumentVersion = version, Roi = roi });
                    }
                    imported.Add(importedClass);
                    // A class with no ROIs is still passed to the shell but gets no entry in the
                    // ROI map.
                    if (classEntries.Count > 0) entries[importedClass.Id] = classEntries;
                }
                // A document replaced while the spectra were computed does not get the set.
                if (!IsCurrentLumetraVersion(kind, version)) return;
                // The existing training ROIs are replaced as a whole, not merged with the imported
                // ones.
                classificationTrainingRois.Clear();
                foreach (KeyValuePair<Guid, List<ClassificationTrainingRoiEntry>> pair in entries)
                    classificationTrainingRois[pair.Key] = pair.Value;
                lumetraShell.ReplaceClassificationTrainingSet(imported);
                // The ROIs are drawn at once only when training mode is active on this same
                // document and version.
                if (classificationTrainingActive && classificationTrainingDocument == kind && classificationTrainingVersion == version)
                    ShowLumetraClassificationTrainingRois(kind, version);
                LumetraLog.WriteFileLoaded(
                    "classification_training",
                    path,
                    "document=" + kind + "; classCount=" + imported.Count);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LumetraLog.WriteException(
                    "classification_training.import.failed",
                    ex,
                    "file=" + Path.GetFileName(path));
                failed = true;
                MessageBox.Show(
                    ex.Message,
                    "학습 ROI 불러오기 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                // Cancellation is checked before the failure flag, so a cancelled import never
                // reports failure. The early return for a replaced document also passes through
                // here and reports completion.
                EndOperation(
                    operation,
                    operation.IsCancellationRequested ? "학습 ROI 불러오기를 취소했습니다." : (failed ? "학습 ROI 불러오기에 실패했습니다." : "학습 ROI 불러오기가 완료되었습니다."),
                    failed,
                    true);
            }
        }

        /// <summary>
        /// Blank input gives a default name, and each character invalid in a file name becomes an
        /// underscore, so NDVI/2 becomes NDVI_2.
        /// </summary>
        private static string SafeLumetraFileName(string value)
        {
            string result = string.IsNullOrWhiteSpace(value)
                ? "Spectral_Index"
                : value;
            foreach (char invalid in Path.GetInvalidFileNameChars())
                result = result.Replace(invalid, '_');
            return result;
        }

        /// <summary>
        /// Finds the image for training ROIs by trying three candidates in order: the training
        /// document and version, the active document at its current version, and the document and
        /// version the classification came from. Only Reflectance and Original kinds have a loader;
        /// any other kind fails its step. The first candidate with a header and a current version
        /// wins. On false, the out values hold the last candidate.
        /// </summary>
        private bool TryGetLumetraClassificationSource(
            out DocumentKind kind,
            out long version,
            out EnviLoader source)
        {
            kind = classificationTrainingDocument;
            version = classificationTrainingVersion;
            source = kind == DocumentKind.Reflectance
                ? documentSession.CalibratedLoader
                : kind == DocumentKind.Original
                    ? documentSession.OriginalLoader
                    : null;
            if (source?.Header != null && IsCurrentLumetraVersion(kind, version))
                return true;
            kind = lumetraActiveDocument;
            version = GetLumetraState(kind).Version;
            source = kind == DocumentKind.Reflectance
                ? documentSession.CalibratedLoader
                : kind == DocumentKind.Original
                    ? documentSession.OriginalLoader
                    : null;
            if (source?.Header != null && IsCurrentLumetraVersion(kind, version))
                return true;
            kind = documentSession.ClassificationSourceKind;
            version = documentSession.ClassificationSourceVersion;
            source = kind == DocumentKind.Reflectance
                ? documentSession.CalibratedLoader
                : kind == DocumentKind.Original
                    ? documentSession.OriginalLoader
                    : null;
            return source?.Header != null && IsCurrentLumetraVersion(kind, version);
        }
    }
}
