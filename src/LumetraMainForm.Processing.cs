/*
 * Runs the image-processing actions of the main form: radiometric-calibration bookkeeping (output
 * naming and the white ROI pick on the original image), custom-formula, band-operation and
 * spectral-index calculations, and SAM classification. Each calculation follows the same path. It
 * checks that the request's document version is still current and that no other operation is
 * running, picks the source loader by document kind, and awaits a workflow under BeginOperation's
 * cancellation token. It then checks the version again before the result replaces the Analysis or
 * Classification document. Shared state lives in documentSession, the per-document view states and
 * lumetraDocumentVersionSeed. Every new result document takes a fresh version from that seed, so
 * later requests tagged with an older version are ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>Lumetra 원본/반사율/분석/분류 화면 전체를 조립한 최상위 작업공간입니다.</summary>
    public partial class LumetraMainForm : Form
    {
        /// <summary>
        /// Applies the display change that was held back by the debounce timer. The pending values
        /// are copied into locals and reset (mode to Rgb, band to -1, args to null) before
        /// applying. A second flush with nothing pending therefore does nothing.
        /// </summary>
        void FlushDebouncedLumetraDisplaySettings()
        {
            // Stopping the timer first keeps it from firing again for values this call is already
            // applying.
            displaySettingsDebounceTimer.Stop();
            DisplaySettingsChangedEventArgs e = debouncedDisplayArgs;
            var mode = debouncedDisplayMode;
            int singleBand = debouncedDisplaySingleBand;
            debouncedDisplayArgs = null;
            debouncedDisplayMode = LumetraDisplayMode.Rgb;
            debouncedDisplaySingleBand = -1;
            if (e != null) ApplyLumetraDisplaySettings(e, mode, singleBand);
        }

        /// <summary>
        /// Chooses the default folder for a calibrated output: the folder of the original data
        /// file, or of the header when no data path is set. It returns an empty string when neither
        /// path is set or the folder no longer exists on disk.
        /// </summary>
        string GetCalibrationOutputDirectory()
        {
            string sourcePath = documentSession.OriginalDataPath;
            if (string.IsNullOrWhiteSpace(sourcePath))
                sourcePath = documentSession.OriginalHeaderPath;
            string directory = string.IsNullOrWhiteSpace(sourcePath)
                ? string.Empty
                : Path.GetDirectoryName(sourcePath);
            // Directory.Exists is false for an empty string, so the no-path case also ends here
            // with an empty result.
            return Directory.Exists(directory) ? directory : string.Empty;
        }

        /// <summary>
        /// Builds the default calibrated output file name from a template in which "*" stands for
        /// the source file's stem. Example: source "scan01.raw" with template "*_reflectance.hdr"
        /// gives "scan01_reflectance.hdr", which becomes "scan01_reflectance.dat". A blank template
        /// falls back to "*_reflectance.dat", and a missing source path uses the stem
        /// "reflectance".
        /// </summary>
        string GetCalibrationOutputFileName(string template)
        {
            string sourcePath = documentSession.OriginalDataPath;
            if (string.IsNullOrWhiteSpace(sourcePath))
                sourcePath = documentSession.OriginalHeaderPath;
            string stem = string.IsNullOrWhiteSpace(sourcePath)
                ? "reflectance"
                : Path.GetFileNameWithoutExtension(sourcePath);

            string normalized = string.IsNullOrWhiteSpace(template)
                ? "*_reflectance.dat"
                : template.Trim();
            // Path.GetFileName drops any folder part the template carries, so only a bare name is
            // returned and the folder comes from GetCalibrationOutputDirectory.
            normalized = Path.GetFileName(normalized)
                .Replace("*", stem);
            string extension = Path.GetExtension(normalized);
            // A name without an extension gets ".dat", and a ".hdr" name is switched to ".dat" in
            // any letter case. The result therefore names the data file rather than its header.
            if (string.IsNullOrWhiteSpace(extension))
                normalized += ".dat";
            else if (extension.Equals(".hdr", StringComparison.OrdinalIgnoreCase))
                normalized = Path.ChangeExtension(normalized, ".dat");

            return normalized;
        }

        /// <summary>
        /// Returns an independent copy, so changes to the result do not reach the source object.
        /// </summary>
        static DisplaySettings CloneDisplaySettings(DisplaySettings source)
        {
            var target = new DisplaySettings();
            CopyDisplaySettings(source, target);
            return target;
        }

        /// <summary>
        /// Copies every display setting into the existing target, so the session's own settings
        /// objects stay in place. A new DisplaySettings as source resets the target to defaults.
        /// </summary>
        internal static void CopyDisplaySettings(DisplaySettings source, DisplaySettings target)
        {
            target.StretchMode = source.StretchMode;
            target.LowPercentile = source.LowPercentile;
            target.HighPercentile = source.HighPercentile;
            target.Brightness = source.Brightness;
            target.Contrast = source.Contrast;
            target.Gamma = source.Gamma;
            target.ColorMap = source.ColorMap;
            target.InvertColorMap = source.InvertColorMap;
            target.GridOverlay = source.GridOverlay;
        }

        /// <summary>
        /// Pushes the whole calibration state to the shell in one call: whether dark and white
        /// references are loaded, the white ROI and whether it is being picked, the ROI overlay on
        /// the original image, and the original header. Every method that changes calibration
        /// fields ends by calling this, so the shell never shows a partial update.
        /// </summary>
        void PublishLumetraCalibrationReferenceState()
        {
            lumetraShell?.SetCalibrationReferenceState(
                documentSession.DarkLoader != null,
                documentSession.WhiteLoader != null);
            lumetraShell?.SetCalibrationWhiteRoiState(
                calibrationWhiteRoi.HasValue,
                calibrationWhiteRoi ?? Rectangle.Empty,
                calibrationWhiteRoiSelectionActive);
            // The ROI is only drawn when it was taken on the original image version now loaded.
            // After a new original is opened, the versions differ and null is sent, so a rectangle
            // from an earlier image is not shown.
            lumetraShell?.SetCalibrationRoi(
                DocumentKind.Original,
                calibrationWhiteRoiVersion == GetLumetraState(DocumentKind.Original).Version
                    ? calibrationWhiteRoi
                    : (Rectangle?)null);
            lumetraShell?.SetReflectanceImageHeader(documentSession.OriginalLoader?.Header);
        }

        /// <summary>
        /// Records the chosen reference mode. Any mode other than the two white-ROI modes cancels
        /// an ongoing pick, which restores the ROI held before the pick, and then discards the
        /// stored ROI and its version.
        /// </summary>
        void OnCalibrationModeChanged(CalibrationReferenceMode mode)
        {
            lumetraCalibrationMode = mode;
            if (calibrationWhiteRoiSelectionActive
                && mode != CalibrationReferenceMode.WhiteRoi
                && mode != CalibrationReferenceMode.WhiteRoiLineScan)
            {
                FinishCalibrationWhiteRoiSelection(false);
            }
            switch (mode)
            {
                case CalibrationReferenceMode.WhiteRoi:
                case CalibrationReferenceMode.WhiteRoiLineScan:
                    break;
                default:
                    calibrationWhiteRoi = null;
                    calibrationWhiteRoiVersion = 0;
                    break;
            }
            PublishLumetraCalibrationReferenceState();
        }

        /// <summary>
        /// The one button acts three ways. During a pick it cancels and clears the ROI. When an ROI
        /// exists it resets it. Otherwise it starts a new pick on the original image, which needs a
        /// loaded header and an available original view.
        /// </summary>
        void ToggleCalibrationWhiteRoiSelection()
        {
            if (calibrationWhiteRoiSelectionActive)
            {
                FinishCalibrationWhiteRoiSelection(false, true);
                lumetraShell?.SetStatus("White ROI 지정이 취소되고 영상의 ROI가 초기화되었습니다.", Color.FromArgb(255, 190, 120));
                return;
            }
            if (calibrationWhiteRoi.HasValue)
            {
                ResetCalibrationWhiteRoi();
                lumetraShell?.SetStatus("White ROI가 취소되고 영상의 ROI가 초기화되었습니다.", Color.FromArgb(255, 190, 120));
                return;
            }

            EnviHeader header = documentSession.OriginalLoader?.Header;
            DocumentViewState originalState = GetLumetraState(DocumentKind.Original);
            if (header == null || !originalState.IsAvailable)
            {
                MessageBox.Show(
                    "White ROI를 지정할 원본 영상을 먼저 여세요.",
                    "보정",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The current ROI tool, pan mode and ROI are saved here so that
            // FinishCalibrationWhiteRoiSelection can restore them when the pick ends or is
            // cancelled.
            calibrationRoiPreviousTool = originalState.ActiveRoiTool;
            calibrationRoiPreviousPanMode = originalState.PanMode;
            calibrationWhiteRoiBeforeSelection = calibrationWhiteRoi;
            calibrationWhiteRoiVersionBeforeSelection = calibrationWhiteRoiVersion;
            calibrationWhiteRoiSelectionActive = true;
            // Tagging the ROI with the current original version ties it to this image.
            // PublishLumetraCalibrationReferenceState hides it once a different original is
            // loaded.
            calibrationWhiteRoiVersion = originalState.Version;
            lumetraActiveDocument = DocumentKind.Original;
            PublishLumetraActiveDocument(DocumentKind.Original);
            // Forces the rectangle tool with panning off so that a drag on the original image
            // draws the ROI instead of moving the view.
            originalState.ActiveRoiTool = RoiToolKind.Rectangle;
            originalState.PanMode = false;
            lumetraShell.SetRoiTool(DocumentKind.Original, RoiToolKind.Rectangle, false);
            lumetraShell.SetCalibrationRoiSelectionMode(DocumentKind.Original, true);
            PublishLumetraCalibrationReferenceState();
            lumetraShell.SetStatus(
                "White ROI 지정 중 — 원본 영상에서 드래그하세요. 버튼을 다시 누르면 취소됩니다.",
                Color.FromArgb(255, 190, 120));
        }

        /// <summary>
        /// Ends a white ROI pick, and does nothing when no pick is active. The outcome is chosen in
        /// order. clearSelection drops the ROI entirely. keepSelection false restores the ROI and
        /// version saved when the pick began. Otherwise the new ROI is kept and stamped with the
        /// original's current version. In every case the saved tool and pan mode go back to the
        /// original view.
        /// </summary>
        void FinishCalibrationWhiteRoiSelection(bool keepSelection, bool clearSelection = false)
        {
            if (!calibrationWhiteRoiSelectionActive)
                return;

            calibrationWhiteRoiSelectionActive = false;
            DocumentViewState state = GetLumetraState(DocumentKind.Original);
            if (clearSelection)
            {
                calibrationWhiteRoi = null;
                calibrationWhiteRoiVersion = 0;
            }
            else if (!keepSelection)
            {
                calibrationWhiteRoi = calibrationWhiteRoiBeforeSelection;
                calibrationWhiteRoiVersion = calibrationWhiteRoiVersionBeforeSelection;
            }
            else
            {
                calibrationWhiteRoiVersion = state.Version;
            }
            // The saved values are cleared after use so that a later cancel cannot restore an ROI
            // from an earlier pick.
            calibrationWhiteRoiBeforeSelection = null;
            calibrationWhiteRoiVersionBeforeSelection = 0;
            state.ActiveRoiTool = calibrationRoiPreviousTool;
            state.PanMode = calibrationRoiPreviousPanMode;
            lumetraShell?.SetCalibrationRoiSelectionMode(DocumentKind.Original, false);
            lumetraShell?.SetRoiTool(DocumentKind.Original, state.ActiveRoiTool, state.PanMode);
            PublishLumetraCalibrationReferenceState();
        }

        /// <summary>
        /// Cancels any pick and then removes the ROI. The cancel step restores the earlier ROI,
        /// which the following lines clear again, so the end state is always no ROI and version 0.
        /// </summary>
        void ResetCalibrationWhiteRoi()
        {
            if (calibrationWhiteRoiSelectionActive)
                FinishCalibrationWhiteRoiSelection(false);
            calibrationWhiteRoiSelectionActive = false;
            calibrationWhiteRoiVersion = 0;
            calibrationWhiteRoi = null;
            lumetraShell?.SetCalibrationRoiSelectionMode(DocumentKind.Original, false);
            lumetraShell?.SetCalibrationRoi(DocumentKind.Original, null);
            PublishLumetraCalibrationReferenceState();
        }

        /// <summary>
        /// Runs a user formula over the image behind the requesting view. Analysis uses the loader
        /// the last analysis result was computed from, Reflectance uses the calibrated loader, and
        /// any other kind uses the original. A stale version or a running operation makes the
        /// request return silently. A missing header shows a message instead.
        /// </summary>
        async Task CalculateLumetraCustomFormulaAsync(
            CustomFormulaCalculationRequestedEventArgs e)
        {
            if (e?.Request == null || !IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                return;
            if (operationController.Active != null)
                return;
            EnviLoader source = e.DocumentKind == DocumentKind.Analysis
                ? documentSession.AnalysisIndexSource
                : e.DocumentKind == DocumentKind.Reflectance
                    ? documentSession.CalibratedLoader
                    : documentSession.OriginalLoader;
            if (source?.Header == null)
            {
                MessageBox.Show(
                    e.DocumentKind == DocumentKind.Analysis
                        ? "이전 분석 결과의 원본 데이터 연결 정보를 찾을 수 없습니다."
                        : "계산할 영상을 먼저 불러오세요.",
                    "사용자 정의 수식",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The log detail records only the selected bands and the formula's length, not the
            // formula text.
            CancellationTokenSource operation = BeginOperation(
                "사용자 정의 수식 계산 중...",
                "selectedBands=" + string.Join(",", e.Request.Bands) +
                "; formulaLength=" + e.Request.Formula.Length);
            bool failed = false;
            LumetraSpectralIndexResult result = null;
            try
            {
                string sourceDescription = "사용자 정의 수식 · " +
                    GetLumetraSpectralIndexSourceDescription(source);
                lumetraShell.SetCustomFormulaStatus("계산 중 · " + sourceDescription);
                // The awaited call can end after the user has loaded another image, so the version
                // check below must run before anything is published.
                result = await lumetraCustomFormulaWorkflow.ExecuteAsync(
                    source,
                    e.Request,
                    CreateProgress("사용자 정의 수식 계산 중"),
                    operation.Token);
                // A result for a superseded document is discarded and its image disposed.
                // operation is still set, so the finally block ends the operation with the
                // completion message.
                if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                {
                    result.Image.Dispose();
                    return;
                }
                // Publishing gives the Analysis document a new version. The statistics refresh
                // below reads that new version, so it must come after this call.
                PublishLumetraSpectralIndexResult(e.DocumentKind, source, result, source.Header.WavelengthUnit);
                documentSession.AnalysisIndexSourceDescription = sourceDescription;
                lumetraShell.SetSpectralIndexStatisticsContext(result.IndexName, sourceDescription);
                lumetraShell.SetCustomFormulaStatus(
                    "계산 완료 · " + sourceDescription + Environment.NewLine + result.Bands);
                await RefreshLumetraSpectralIndexStatisticsAsync(
                    GetLumetraState(DocumentKind.Analysis).Version,
                    SpectralIndexStatisticsSettings.Default);
                EndOperation(operation, "사용자 정의 수식 계산이 완료되었습니다.", false, true);
                // Clearing the reference after EndOperation keeps the finally block from ending
                // the same operation a second time.
                operation = null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the operation as not failed. The status line reports the
                // cancel, and no message box is shown.
                result?.Image?.Dispose();
                lumetraShell.SetCustomFormulaStatus("계산을 취소했습니다.");
                EndOperation(operation, "사용자 정의 수식 계산을 취소했습니다.", false, true);
                operation = null;
            }
            catch (Exception ex)
            {
                // On failure operation stays set, so the finally block ends it flagged as failed
                // with the failure message.
                LumetraLog.WriteException("custom_formula.failed", ex);
                failed = true;
                result?.Image?.Dispose();
                lumetraShell.SetCustomFormulaStatus("계산 실패 · " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "사용자 정의 수식 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                if (operation != null)
                    EndOperation(operation, failed
                        ? "사용자 정의 수식 계산에 실패했습니다."
                        : "사용자 정의 수식 계산이 완료되었습니다.", failed, true);
            }
        }

        /// <summary>
        /// Same flow as the custom formula, driven by a band-operation request. Its ResultName
        /// labels the status line, the progress text and the operation messages, and its
        /// DisplayName is joined with the source description to describe the result.
        /// </summary>
        async Task CalculateLumetraBandOperationAsync(
            BandOperationCalculationRequestedEventArgs e)
        {
            if (e?.Request == null || !IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                return;
            if (operationController.Active != null)
                return;
            EnviLoader source = e.DocumentKind == DocumentKind.Analysis
                ? documentSession.AnalysisIndexSource
                : e.DocumentKind == DocumentKind.Reflectance
                    ? documentSession.CalibratedLoader
                    : documentSession.OriginalLoader;
            if (source?.Header == null)
            {
                MessageBox.Show(
                    e.DocumentKind == DocumentKind.Analysis
                        ? "이전 분석 결과의 원본 데이터 연결 정보를 찾을 수 없습니다."
                        : "계산할 영상을 먼저 불러오세요.",
                    "밴드 연산",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            CancellationTokenSource operation = BeginOperation(
                e.Request.ResultName + " 계산 중...",
                "operation=" + e.Request.Kind +
                "; bands=" + string.Join(",", e.Request.Bands));
            bool failed = false;
            LumetraSpectralIndexResult result = null;
            try
            {
                string sourceDescription = GetLumetraSpectralIndexSourceDescription(source);
                string resultDescription = e.Request.DisplayName + " · " + sourceDescription;
                lumetraShell.SetBandOperationStatus(e.Request.ResultName, "계산 중 · " + resultDescription);
                // The version check after this await follows the same rule as in
                // CalculateLumetraCustomFormulaAsync: a stale result is disposed and never
                // published.
                result = await lumetraBandOperationWorkflow.ExecuteAsync(
                    source,
                    e.Request,
                    CreateProgress(e.Request.ResultName + " 계산 중"),
                    operation.Token);
                if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                {
                    result.Image.Dispose();
                    return;
                }
                PublishLumetraSpectralIndexResult(
                    e.DocumentKind,
                    source,
                    result,
                    source.Header.WavelengthUnit);
                // The combined description is stored on the session and also given to the
                // statistics panel, so both show which operation and data produced the current
                // analysis image.
                documentSession.AnalysisIndexSourceDescription = resultDescription;
                lumetraShell.SetSpectralIndexStatisticsContext(
                    result.IndexName,
                    resultDescription);
                lumetraShell.SetBandOperationStatus(
                    e.Request.ResultName,
                    "계산 완료 · " + resultDescription + Environment.NewLine + result.Bands);
                await RefreshLumetraSpectralIndexStatisticsAsync(
                    GetLumetraState(DocumentKind.Analysis).Version,
                    SpectralIndexStatisticsSettings.Default);
                EndOperation(
                    operation,
                    e.Request.ResultName + " 계산이 완료되었습니다.",
                    false,
                    true);
                operation = null;
            }
            catch (OperationCanceledException)
            {
                result?.Image?.Dispose();
                lumetraShell.SetBandOperationStatus(e.Request.ResultName, "계산을 취소했습니다.");
                EndOperation(operation, e.Request.ResultName + " 계산을 취소했습니다.", false, true);
                operation = null;
            }
            catch (Exception ex)
            {
                LumetraLog.WriteException("band_operation.failed", ex);
                failed = true;
                result?.Image?.Dispose();
                lumetraShell.SetBandOperationStatus(e.Request.ResultName, "계산 실패 · " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "밴드 연산 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                if (operation != null)
                {
                    EndOperation(operation, failed
                        ? e.Request.ResultName + " 계산에 실패했습니다."
                        : e.Request.ResultName + " 계산이 완료되었습니다.", failed, true);
                }
            }
        }

        /// <summary>
        /// Computes a named spectral index. Unlike the other calculations, it may first ask for a
        /// wavelength unit, and it passes that unit on to the workflow and to the published
        /// document.
        /// </summary>
        async Task CalculateLumetraSpectralIndexAsync(SpectralIndexCalculationRequestedEventArgs e)
        {
            if (e == null || !IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                return;
            if (operationController.Active != null)
                return;
            EnviLoader source = e.DocumentKind == DocumentKind.Analysis
                ? documentSession.AnalysisIndexSource
                : e.DocumentKind == DocumentKind.Reflectance
                    ? documentSession.CalibratedLoader
                    : documentSession.OriginalLoader;
            if (source?.Header == null)
            {
                MessageBox.Show(
                    e.DocumentKind == DocumentKind.Analysis
                        ? "이전 지수 계산의 원본 데이터 연결 정보를 찾을 수 없습니다."
                        : "계산할 영상을 먼저 불러오세요.",
                    "분광지수",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // A unit is asked for only when the header lists one wavelength per band but gives no
            // unit. Example: 224 bands with 224 wavelengths and a blank unit prompts once. A later
            // index on the same loader reuses the stored answer, while a different loader, matched
            // by reference, prompts again.
            bool wavelengthUnitUserSelected = false;
            string specifiedWavelengthUnit = source.Header.WavelengthUnit;
            if (source.Header.Wavelength != null &&
                source.Header.Wavelength.Count == source.Header.Bands &&
                string.IsNullOrWhiteSpace(source.Header.WavelengthUnit))
            {
                if (ReferenceEquals(
                        documentSession.SpectralIndexWavelengthUnitOverrideSource,
                        source) &&
                    !string.IsNullOrWhiteSpace(
                        documentSession.SpectralIndexWavelengthUnitOverride))
                {
                    specifiedWavelengthUnit =
                        documentSession.SpectralIndexWavelengthUnitOverride;
                }
                else
                {
                    if (!LumetraWavelengthUnitDialog.TrySelect(
                            this,
                            out specifiedWavelengthUnit))
                    {
                        // Dismissing the unit dialog stops here, before BeginOperation, so no
                        // operation is started or left open.
                        return;
                    }
                    documentSession.SpectralIndexWavelengthUnitOverrideSource = source;
                    documentSession.SpectralIndexWavelengthUnitOverride =
                        specifiedWavelengthUnit;
                }
                wavelengthUnitUserSelected = true;
            }

            CancellationTokenSource operation = BeginOperation(
                e.IndexName + " 지수 계산 중...",
                "index=" + e.IndexName +
                "; wavelengthUnit=" + (specifiedWavelengthUnit ?? "header/default") +
                "; wavelengthUnitUserSelected=" + wavelengthUnitUserSelected);
            bool failed = false;
            LumetraSpectralIndexResult result = null;
            try
            {
                string resultDescription = GetLumetraSpectralIndexSourceDescription(source);
                // When the user chose the unit, that is noted in the result description so the
                // unit's origin stays visible in the status and statistics panels.
                if (wavelengthUnitUserSelected)
                    resultDescription = resultDescription +
                        " · 파장 단위 사용자 지정 (" + specifiedWavelengthUnit + ")";
                lumetraShell.SetSpectralIndexStatus(e.IndexName, "계산 중 · " + resultDescription);
                result = await lumetraSpectralIndexWorkflow.ExecuteAsync(
                    source,
                    e.IndexName,
                    CreateProgress(e.IndexName + " 지수 계산 중"),
                    operation.Token,
                    specifiedWavelengthUnit);
                if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                {
                    result.Image.Dispose();
                    return;
                }
                PublishLumetraSpectralIndexResult(
                    e.DocumentKind,
                    source,
                    result,
                    specifiedWavelengthUnit);
                documentSession.AnalysisIndexSourceDescription = resultDescription;
                lumetraShell.SetSpectralIndexStatisticsContext(
                    result.IndexName,
                    resultDescription);
                lumetraShell.SetSpectralIndexStatus(e.IndexName,
                    "계산 완료 · " + resultDescription + Environment.NewLine + result.Bands);
                await RefreshLumetraSpectralIndexStatisticsAsync(
                    GetLumetraState(DocumentKind.Analysis).Version,
                    SpectralIndexStatisticsSettings.Default);
                EndOperation(operation, e.IndexName + " 지수 계산이 완료되었습니다.", false, true);
                operation = null;
            }
            catch (OperationCanceledException)
            {
                result?.Image?.Dispose();
                lumetraShell.SetSpectralIndexStatus(e.IndexName, "계산을 취소했습니다.");
                EndOperation(operation, e.IndexName + " 지수 계산을 취소했습니다.", false, true);
                operation = null;
            }
            catch (Exception ex)
            {
                LumetraLog.WriteException("spectral_index.failed", ex);
                failed = true;
                result?.Image?.Dispose();
                lumetraShell.SetSpectralIndexStatus(e.IndexName, "계산 실패 · " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "분광지수 계산 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                if (operation != null)
                {
                    EndOperation(
                        operation,
                        failed ? e.IndexName + " 지수 계산에 실패했습니다." : e.IndexName + " 지수 계산이 완료되었습니다.",
                        failed,
                        true);
                }
            }
        }

        /// <summary>
        /// Runs SAM classification against the class spectra in the request. Only Original and
        /// Reflectance views can be the source; an Analysis request gets a null source and the same
        /// message as an empty class list.
        /// </summary>
        async Task CalculateLumetraClassificationAsync(ClassificationCalculationRequestedEventArgs e)
        {
            if (e == null || !IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)
                || operationController.Active != null)
                return;
            EnviLoader source = e.DocumentKind == DocumentKind.Reflectance
                ? documentSession.CalibratedLoader
                : (e.DocumentKind == DocumentKind.Original ? documentSession.OriginalLoader : null);
            if (source?.Header == null || e.Classes.Count == 0)
            {
                MessageBox.Show("원본 또는 반사율 영상에서 ROI를 만든 뒤 분류 기준으로 등록하세요.", "SAM 분류", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The log stores the threshold in degrees with round-trip invariant formatting.
            // Example: 0.1 rad is about 5.7296 degrees.
            CancellationTokenSource operation = BeginOperation("SAM 분류 계산 중...", "classCount=" + e.Classes.Count + "; maximumAngleDegrees=" + (e.MaximumAngleRadians * 180.0 / Math.PI).ToString("R", CultureInfo.InvariantCulture));
            LumetraSamClassificationResult result = null;
            bool failed = false;
            try
            {
                // The class list is copied so the workflow works on a fixed snapshot even if the
                // request's collection changes while awaiting.
                result = await lumetraSamClassificationWorkflow.ExecuteAsync(source, new List<LumetraSamClassDefinition>(e.Classes), e.MaximumAngleRadians, CreateProgress("SAM 분류 계산 중"), operation.Token);
                if (!IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
                {
                    result.Image.Dispose();
                    return;
                }
                // The previous classification document is cleared before the new result is
                // attached, so the session holds only one classification result.
                ClearLumetraClassificationDocument();
                DocumentViewState classificationState = GetLumetraState(DocumentKind.Classification);
                documentSession.ClassificationResult = result;
                documentSession.ClassificationImage = result.Image;
                lumetraShell.SetClassificationResult(result);

                DocumentViewState sourceState = GetLumetraState(e.DocumentKind);
                // The source view's bitmap is copied for the side-by-side comparison. The copy
                // does not depend on the live view image, which can be replaced or disposed later.
                documentSession.ClassificationSourceImage = sourceState.Image == null ? null : new Bitmap(sourceState.Image);
                documentSession.ClassificationSourceKind = e.DocumentKind;
                documentSession.ClassificationSourceVersion = e.DocumentVersion;
                // A fresh version from the shared seed makes requests tagged with the previous
                // classification version stale.
                classificationState.Version = ++lumetraDocumentVersionSeed;
                classificationState.IsAvailable = true;
                classificationState.Image = result.Image;
                classificationState.ZoomFactor = 1f;
                classificationState.PanOffset = PointF.Empty;
                classificationState.RotationQuarterTurns = 0;
                classificationState.DisplayMode = LumetraDisplayMode.SingleBand;
                classificationState.SingleBand = 0;
                classificationState.Display = DisplaySettingsSnapshot.Default;
                EnviHeader header = source.Header;
                // The first and last header wavelengths are taken in list order, without sorting
                // or unit scaling; they are null when the header has no wavelengths.
                double? firstWavelength = header.Wavelength != null && header.Wavelength.Count > 0 ? header.Wavelength[0] : (double?)null;
                double? lastWavelength = header.Wavelength != null && header.Wavelength.Count > 0 ? header.Wavelength[header.Wavelength.Count - 1] : (double?)null;
                var snapshot = new ImageDocumentSnapshot(
                    Guid.Empty,
                    DocumentKind.Classification,
                    classificationState.Version,
                    classificationState.Image,
                    header.Samples,
                    header.Lines,
                    header.Bands,
                    firstWavelength,
                    lastWavelength,
                    header.IsReflectanceCalibrated,
                    "SAM",
                    string.Format("{0}개 클래스 · 임계각 {1:F1}°", e.Classes.Count, e.MaximumAngleRadians * 180.0 / Math.PI),
                    interleave: header.Interleave,
                    classificationSource: "분류",
                    wavelengths: header.Wavelength,
                    wavelengthUnit: header.WavelengthUnit,
                    reflectanceOrigin: header.ReflectanceOrigin,
                    spectralIndexName: "SAM");
                lumetraShell.SetDocument(snapshot);
                var comparisonRois = new List<RoiDisplayData>();
                // Only training ROIs drawn on the same document kind and version as the classified
                // image are shown in the comparison. ROIs from other images or from older versions
                // of this one are left out.
                foreach (List<ClassificationTrainingRoiEntry> classRois in classificationTrainingRois.Values)
                    foreach (ClassificationTrainingRoiEntry entry in classRois)
                        if (entry.DocumentKind == e.DocumentKind && entry.DocumentVersion == e.DocumentVersion)
                            comparisonRois.Add(entry.Roi);
                lumetraActiveDocument = DocumentKind.Classification;
                PublishLumetraActiveDocument(DocumentKind.Classification);
                lumetraShell.SetClassificationComparison(
                    result,
                    documentSession.ClassificationSourceImage,
                    comparisonRois);
                EndOperation(operation, "SAM 분류가 완료되었습니다.", false, true);
                operation = null;
            }
            catch (OperationCanceledException)
            {
                result?.Image?.Dispose();
                EndOperation(operation, "SAM 분류를 취소했습니다.", false, true);
                operation = null;
            }
            catch (Exception ex)
            {
                LumetraLog.WriteException("sam_classification.failed", ex);
                failed = true;
                // An image already stored in the session stays with it.
                if (!ReferenceEquals(documentSession.ClassificationImage, result?.Image)) result?.Image?.Dispose();
                MessageBox.Show(ex.Message, "SAM 분류 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (operation != null)
                    EndOperation(operation, failed ? "SAM 분류에 실패했습니다." : "SAM 분류가 완료되었습니다.", failed, true);
            }
        }

        /// <summary>
        /// Turns an index result into the Analysis document. The session keeps result.Image as the
        /// source image and a separate copy as the displayed image. The view state is reset to a
        /// fresh single-band view with no ROIs, spectrum or colour results, and its display
        /// settings go back to defaults. Each call assigns a new Analysis version.
        /// </summary>
        void PublishLumetraSpectralIndexResult(DocumentKind sourceKind, EnviLoader source, LumetraSpectralIndexResult result, string wavelengthUnit)
        {
            DocumentViewState analysisState = GetLumetraState(DocumentKind.Analysis);
            // The previous images are held here and disposed only at the end, after the new
            // document has been published.
            Bitmap previousSource = documentSession.AnalysisSourceImage;
            Bitmap previousComposited = documentSession.AnalysisImage;
            documentSession.AnalysisIndexResult = result;
            documentSession.AnalysisIndexSource = source;
            documentSession.AnalysisSourceImage = result.Image;
            documentSession.AnalysisImage = new Bitmap(result.Image);

            analysisState.Version = ++lumetraDocumentVersionSeed;
            analysisState.IsAvailable = true;
            analysisState.Image = documentSession.AnalysisImage;
            analysisState.ZoomFactor = 1f;
            analysisState.PanOffset = PointF.Empty;
            analysisState.RotationQuarterTurns = 0;
            analysisState.Rois.Clear();
            analysisState.Spectrum = null;
            analysisState.ColorResults = null;
            analysisState.DisplayMode = LumetraDisplayMode.SingleBand;
            analysisState.SingleBand = 0;
            analysisState.Display = DisplaySettingsSnapshot.Default;
            // A new DisplaySettings carries the default values, so this resets the session's
            // analysis display object in place rather than replacing it.
            CopyDisplaySettings(new DisplaySettings(), documentSession.AnalysisDisplay);

            EnviHeader header = source.Header;
            // A unit passed in, such as one the user picked, takes priority over the header's
            // unit.
            string resultWavelengthUnit = string.IsNullOrWhiteSpace(wavelengthUnit)
                ? header.WavelengthUnit
                : wavelengthUnit;
            // Micrometre wavelengths are multiplied by 1000 so the reported range is in
            // nanometres. Example: 0.40–2.50 µm gives 400–2500. Other units are left unscaled.
            double resultWavelengthFactor = IsLumetraMicrometerUnit(resultWavelengthUnit)
                ? 1000.0
                : 1.0;
            double? minWavelength = null;
            double? maxWavelength = null;
            if (header.Wavelength != null)
                foreach (double rawWavelength in header.Wavelength)
                {
                    double wavelength = rawWavelength * resultWavelengthFactor;
                    // Non-finite entries are skipped. When the list is empty or holds only NaN or
                    // infinity, both bounds stay null.
                    if (double.IsNaN(wavelength) || double.IsInfinity(wavelength))
                        continue;
                    minWavelength = minWavelength.HasValue
                        ? Math.Min(minWavelength.Value, wavelength)
                        : wavelength;
                    maxWavelength = maxWavelength.HasValue
                        ? Math.Max(maxWavelength.Value, wavelength)
                        : wavelength;
                }
            var snapshot = new ImageDocumentSnapshot(Guid.Empty, DocumentKind.Analysis, analysisState.Version,
                analysisState.Image, header.Samples, header.Lines, header.Bands,
                minWavelength, maxWavelength, header.IsReflectanceCalibrated,
                result.IndexName, result.Bands,
                interleave: header.Interleave,
                classificationSource: "분광지수",
                wavelengths: header.Wavelength,
                wavelengthUnit: resultWavelengthUnit,
                reflectanceOrigin: header.ReflectanceOrigin,
                spectralIndexName: result.IndexName);
            lumetraShell.SetDocument(snapshot);
            // Empty spectrum and colour snapshots tagged with the new version clear what the shell
            // showed for the previous analysis image.
            lumetraShell.SetSpectrum(new SpectrumResultSnapshot(Guid.Empty, DocumentKind.Analysis, analysisState.Version, new SpectrumSeriesData[0]));
            lumetraShell.SetColorResults(new ColorResultSnapshot(Guid.Empty, DocumentKind.Analysis, analysisState.Version, new ColorResultData[0], analysisState.ColorSettings));
            lumetraActiveDocument = DocumentKind.Analysis;
            PublishLumetraActiveDocument(DocumentKind.Analysis);
            // The old displayed image is disposed only when it is a different object from the old
            // source image. When both fields refer to one bitmap, it is disposed once through
            // previousSource.
            if (previousComposited != null && !ReferenceEquals(previousComposited, previousSource)) previousComposited.Dispose();
            previousSource?.Dispose();
        }

        /// <summary>
        /// Describes the data an index was computed on. A missing header gives the bare label, and
        /// otherwise the label notes whether the header marks the data as reflectance-calibrated.
        /// </summary>
        static string GetLumetraSpectralIndexSourceDescription(EnviLoader source)
        {
            if (source?.Header == null)
                return "활성 데이터 기준";
            return source.Header.IsReflectanceCalibrated
                ? "활성 데이터 기준 · 헤더상 반사율 데이터"
                : "활성 데이터 기준 · 보정 상태 미확인";
        }

        /// <summary>
        /// Treats a unit as micrometres when it contains "micro" in any case, or equals "um", "µm"
        /// (micro sign) or "μm" (Greek mu) after trimming. Blank input is false, so a missing unit
        /// is never scaled.
        /// </summary>
        static bool IsLumetraMicrometerUnit(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit))
                return false;
            string normalized = unit.Trim();
            return normalized.IndexOf("micro", StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(normalized, "um", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "µm", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "μm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recomputes index statistics when the user changes statistics settings. Only requests for
        /// the Analysis view whose version is still current are handled. The threshold display is
        /// refreshed after the statistics, for the same version.
        /// </summary>
        async Task CalculateLumetraSpectralIndexStatisticsAsync(
            SpectralIndexStatisticsSettingsChangedEventArgs e)
        {
            if (e == null
                || e.DocumentKind != DocumentKind.Analysis
                || !IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion))
            {
                return;
            }

            await RefreshLumetraSpectralIndexStatisticsAsync(
                e.DocumentVersion,
                e.Settings);
            RefreshLumetraSpectralIndexThresholdDisplay(e.DocumentVersion);
        }
    }
}
