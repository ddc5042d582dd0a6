/*
 * Opens an image chosen by its header path and installs it in the form's document session.
 * LoadSelectedHdrAsync checks the license and refuses to start while another operation is active.
 * It then runs the workflow load under a cancellable operation and logs the header facts. A saved
 * result goes to PublishLoadedLumetraResult; otherwise the new image replaces the session's
 * original or calibrated slot, chosen by the header's reflectance flag. Every path after
 * BeginOperation ends in EndOperation with a status text for cancel, failure or success.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelDataReader;

using Lumetra_workspace.Diagnostics;
namespace Lumetra_workspace
{
    public partial class LumetraMainForm : Form
    {
        
        
        private enum LumetraStatus
        {
            Ready,
            Working,
            Complete,
            Warning,
            Error
        }

        
        
        
        private async Task LoadSelectedHdrAsync(string headerPath)
        {
            // The license gate runs before any operation is begun, so a refused open leaves
            // nothing to end. CanOpen is true for Valid, GracePeriod and Expired.
            if (!LumetraLicenseService.Current.CanOpen)
            {
                MessageBox.Show(this, "영상을 열려면 먼저 제품 라이선스를 활성화해 주세요.", "제품 라이선스", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A second open while an operation is active returns silently rather than waiting or
            // showing a message.
            if (this.operationController.Active != null)
            {
                return;
            }

            // The token source from BeginOperation must reach EndOperation in the finally block.
            // The token is read there to tell a cancel from a failure.
            CancellationTokenSource operationTokenSource = this.BeginOperation("이미지 불러오는 중... 0%", "headerFile=" + Path.GetFileName(headerPath));
            CancellationToken operationToken = operationTokenSource.Token;
            // Declared outside the try so the general catch can dispose a result that was loaded
            // but not yet handed to the session.
            LumetraDocumentLoadResult result = null;
            bool failed = false;

            try
            {
                // The workflow gets the header path, a display-settings value built by
                // CloneDisplaySettings from OriginalDisplay, a progress reporter under the loading
                // label, and the operation's token. An OperationCanceledException it raises is
                // caught below.
                result = await this.lumetraDocumentWorkflow.LoadAsync(
                    new LumetraDocumentLoadRequest
                    {
                        HeaderPath = headerPath,
                        DisplaySettings = LumetraMainForm.CloneDisplaySettings(this.documentSession.OriginalDisplay)
                    },
                    this.CreateProgress("이미지 불러오는 중"),
                    operationToken);
                // Only file names are logged, not full paths, together with the header dimensions
                // and reflectance facts.
                LumetraLog.WriteInfo("document.open.ready",
                    "header=" + Path.GetFileName(result.HeaderPath)
                    + "; raw=" + Path.GetFileName(result.DataPath)
                    + "; samples=" + result.Loader.Header.Samples
                    + "; lines=" + result.Loader.Header.Lines
                    + "; bands=" + result.Loader.Header.Bands
                    + "; resultKind=" + result.ResultKind
                    + "; reflectanceOrigin=" + result.Loader.Header.ReflectanceOrigin
                    + "; isReflectanceCalibrated=" + result.Loader.Header.IsReflectanceCalibrated);
                LumetraLog.WriteFileLoaded("envi_data", result.DataPath,
                    "samples=" + result.Loader.Header.Samples
                    + "; lines=" + result.Loader.Header.Lines
                    + "; bands=" + result.Loader.Header.Bands
                    + "; dataType=" + result.Loader.Header.DataType
                    + "; interleave=" + result.Loader.Header.Interleave);
                // A saved result (any kind but None) goes to PublishLoadedLumetraResult instead.
                // Setting result to null stops the catch block from disposing it after
                // ownership has passed on.
                if (result.ResultKind != LumetraLoadedResultKind.None)
                {
                    this.PublishLoadedLumetraResult(result);
                    result = null;
                    return;
                }
                // The header's calibration flag decides which session slot receives the image and
                // which document kind becomes active.
                bool isCalibrated = result.Loader.Header.IsReflectanceCalibrated;
                this.lumetraActiveDocument = isCalibrated
                    ? DocumentKind.Reflectance
                    : DocumentKind.Original;

                // The previous calibrated document, the calibration references and all three color
                // states are cleared first, so no state from the prior image survives the
                // replacement.
                this.ClearCalibratedDocument();
                this.ClearCalibrationReferences();
                this.documentSession.AnalysisColorState.Clear();
                this.documentSession.OriginalColorState.Clear();
                this.documentSession.CalibratedColorState.Clear();
                // The old original loader's memory map is closed and its image disposed before the
                // fields are overwritten; otherwise they would stay open with nothing referring to
                // them.
                if (this.documentSession.OriginalLoader != null)
                {
                    this.documentSession.OriginalLoader.CloseMemoryMap();
                }
                if (this.documentSession.OriginalImage != null)
                {
                    this.documentSession.OriginalImage.Dispose();
                }
                this.documentSession.OriginalLoader = null;
                this.documentSession.OriginalImage = null;
                if (isCalibrated)
                {
                    // Ownership of loader and preview moves into the session, and the result's
                    // fields are nulled. If a later step throws, the catch then disposes the
                    // result without touching objects the session now owns.
                    this.documentSession.CalibratedLoader = result.Loader;
                    this.documentSession.CalibratedImage = result.Preview;
                    result.Loader = null;
                    result.Preview = null;
                    this.documentSession.CalibratedHeaderPath = result.HeaderPath;
                    this.documentSession.CalibratedDataPath = result.DataPath;
                    this.documentSession.CalibratedRedBand = result.RedBand;
                    this.documentSession.CalibratedGreenBand = result.GreenBand;
                    this.documentSession.CalibratedBlueBand = result.BlueBand;
                    LumetraMainForm.CopyDisplaySettings(this.documentSession.OriginalDisplay, this.documentSession.CalibratedDisplay);
                    // On this path the original paths are cleared too, so the session is left with
                    // no original document, only the calibrated one.
                    this.documentSession.OriginalHeaderPath = null;
                    this.documentSession.OriginalDataPath = null;
                }
                else
                {
                    this.documentSession.OriginalLoader = result.Loader;
                    this.documentSession.OriginalImage = result.Preview;
                    result.Loader = null;
                    result.Preview = null;
                    this.documentSession.OriginalHeaderPath = result.HeaderPath;
                    this.documentSession.OriginalDataPath = result.DataPath;
                    this.documentSession.OriginalRedBand = result.RedBand;
                    this.documentSession.OriginalGreenBand = result.GreenBand;
                    this.documentSession.OriginalBlueBand = result.BlueBand;
                }
                // Publishing runs only after the session slots are filled, so listeners see the
                // new document and not a half-updated one.
                this.PublishLumetraDocuments(true);
                this.PublishLumetraActiveDocument(this.CurrentLumetraDocument);
            }
            catch (OperationCanceledException)
            {
                // User cancel is handled in the finally block.
            }
            catch (Exception ex)
            {
                LumetraLog.WriteException("document.open.failed", ex, "headerFile=" + Path.GetFileName(headerPath));
                failed = true;
                MessageBox.Show("파일 로드 중 오류가 발생했습니다.\n" + ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (result != null)
                {
                    result.Dispose();
                }
            }
            finally
            {
                // Cancellation is checked before the failed flag. A cancel that surfaces as some
                // other exception still shows the cancel text, while failed is still passed as
                // true.
                this.EndOperation(
                    operationTokenSource,
                    operationToken.IsCancellationRequested ? "이미지 불러오기를 취소했습니다." : (failed ? "이미지 불러오기에 실패했습니다." : "로드 완료 - 이미지를 클릭하여 스펙트럼을 확인할 수 있습니다."),
                    failed,
                    true);
            }
        }

        
        
    }
}
