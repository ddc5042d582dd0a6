/*
 * Main window of the Lumetra workspace for ENVI image documents. It hosts a self-drawn shell, owns
 * the document session and the workflow objects, and runs one tracked long operation at a time.
 * BeginOperation registers an operation with the controller, logs its start with document context,
 * switches the shell to its busy state and returns the token. Progress reaches the shell through
 * CreateProgress. EndOperation accepts only the current token, logs the terminal status and
 * elapsed time, and restores the idle state. The form also handles window dragging and maximising,
 * samples CPU and memory once a second, asks before closing with open work, and builds OpenXML
 * cells and styles for colorimetry spreadsheets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ExcelDataReader;
using System.Windows.Forms.DataVisualization.Charting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Color = System.Drawing.Color;

namespace Lumetra_workspace
{
    public partial class LumetraMainForm : Form
    {
        /// <summary>
        /// Holds the loaders, paths, images and per-document view states for the original,
        /// reflectance, analysis and classification documents. HasOpenLumetraWork inspects it, and
        /// OnFormClosed disposes it.
        /// </summary>
        private readonly LumetraDocumentSession documentSession = new LumetraDocumentSession();
        /// <summary>
        /// Tracks the current operation: its token, Id, Kind, owning document and version.
        /// IsCurrent lets EndOperation ignore tokens of operations that are no longer current.
        /// </summary>
        private readonly LumetraOperationController operationController = new LumetraOperationController();
        /// <summary>
        /// Assigned in the constructor rather than by an initializer, which is why it is readonly
        /// without a value here. Most calls still reach it through ?.
        /// </summary>
        private readonly LumetraShell lumetraShell;
        private readonly LumetraDocumentWorkflow lumetraDocumentWorkflow = new LumetraDocumentWorkflow();
        private readonly LumetraDisplayWorkflow lumetraDisplayWorkflow = new LumetraDisplayWorkflow();
        private readonly LumetraSpectrumWorkflow lumetraSpectrumWorkflow = new LumetraSpectrumWorkflow();
        private readonly LumetraCalibrationWorkflow lumetraCalibrationWorkflow = new LumetraCalibrationWorkflow();
        private readonly LumetraColorimetryWorkflow lumetraColorimetryWorkflow = new LumetraColorimetryWorkflow();
        private readonly LumetraSpectralIndexWorkflow lumetraSpectralIndexWorkflow = new LumetraSpectralIndexWorkflow();
        private readonly LumetraSpectralIndexStatisticsWorkflow lumetraSpectralIndexStatisticsWorkflow = new LumetraSpectralIndexStatisticsWorkflow();
        private readonly LumetraBandOperationWorkflow lumetraBandOperationWorkflow = new LumetraBandOperationWorkflow();
        private readonly LumetraCustomFormulaWorkflow lumetraCustomFormulaWorkflow = new LumetraCustomFormulaWorkflow();
        private readonly LumetraSamClassificationWorkflow lumetraSamClassificationWorkflow = new LumetraSamClassificationWorkflow();
        // UI-thread timers: their handlers touch controls.
        private readonly System.Windows.Forms.Timer displaySettingsDebounceTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer lumetraPointerValueTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Ticks every 1000 ms on the UI thread and calls UpdateResourceUsage. The constructor
        /// starts it after a baseline sample is taken.
        /// </summary>
        private readonly System.Windows.Forms.Timer resourceUsageTimer = new System.Windows.Forms.Timer { Interval = 1000 };

        /// <summary>
        /// Set by BeginOperation and cleared by EndOperation. If it is null at the end, the elapsed
        /// time is logged as null.
        /// </summary>
        private DateTime? operationStartedAtUtc;
        /// <summary>
        /// Built once when an operation starts and reused for its terminal log entry, so the start
        /// and end entries carry the same context even if the active document changes in between.
        /// </summary>
        private string operationLogContext;
        /// <summary>
        /// Together with lastProcessCpuTime, this is the previous sample that UpdateResourceUsage
        /// subtracts from the current one.
        /// </summary>
        private DateTime lastResourceSampleTime;
        private TimeSpan lastProcessCpuTime;
        /// <summary>
        /// Set once the user confirms closing despite open work. Any later OnFormClosing call then
        /// closes without asking again.
        /// </summary>
        private bool closeConfirmedAfterWorkWarning;

        /// <summary>
        /// Read by SetLoadingState, which enables the preview toggles only while an operation is
        /// loading and a display render is in progress.
        /// </summary>
        private bool isDisplayRendering;
        private CancellationTokenSource activeDisplayRenderCancellation;
        private bool pendingLumetraDisplayRequest;
        private DisplaySettingsChangedEventArgs pendingLumetraDisplayArgs;
        private LumetraDisplayMode pendingLumetraDisplayMode = LumetraDisplayMode.Rgb;
        private int pendingLumetraSingleBand = -1;
        private DisplaySettingsChangedEventArgs debouncedDisplayArgs;
        private LumetraDisplayMode debouncedDisplayMode = LumetraDisplayMode.Rgb;
        private int debouncedDisplaySingleBand = -1;

        private long lumetraDocumentVersionSeed;
        private long lumetraSpectralIndexStatisticsRevision;
        private DocumentKind lumetraActiveDocument = DocumentKind.Original;
        private bool synchronizingLumetraDocument;

        private CalibrationReferenceMode? lumetraCalibrationMode;
        private Rectangle? calibrationWhiteRoi;
        private long calibrationWhiteRoiVersion;
        private bool calibrationWhiteRoiSelectionActive;
        private Rectangle? calibrationWhiteRoiBeforeSelection;
        private long calibrationWhiteRoiVersionBeforeSelection;
        private RoiToolKind calibrationRoiPreviousTool;
        private bool calibrationRoiPreviousPanMode;

        private bool classificationTrainingActive;
        private DocumentKind classificationTrainingDocument;
        private long classificationTrainingVersion;
        private Guid classificationTrainingClassId;
        private string classificationTrainingClassName;
        private Color classificationTrainingClassColor;
        /// <summary>
        /// Maps a classification class id to that class's training ROI entries, so each class keeps
        /// its own list.
        /// </summary>
        private readonly Dictionary<Guid, List<ClassificationTrainingRoiEntry>> classificationTrainingRois = new Dictionary<Guid, List<ClassificationTrainingRoiEntry>>();

        private DocumentKind pendingPointerDocument;
        private long pendingPointerVersion;
        private Point? pendingPointerPoint;
        private bool pendingPointerValueDirty;

        // 제목 표시줄을 끌 때 시작한 화면 좌표와 창 위치입니다.
        private Point? titleBarDragCursor;
        /// <summary>
        /// The window location at drag start. It is meaningful only while titleBarDragCursor has a
        /// value, and a null cursor means no drag is active.
        /// </summary>
        private Point titleBarDragLocation;

        /// <summary>
        /// Raised once the form is shown, so the startup splash can close.
        /// </summary>
        internal event EventHandler StartupReady;

        public LumetraMainForm()
        {
            Text = "Lumetra";
            // The shell draws its own title bar with minimise, maximise and close buttons, so the
            // form has no system border.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The borderless window opens at 1440 by 900, centred on the screen.
            Size = new Size(1440, 900);
            BackColor = LumetraTheme.AppBackground;
            // The shell fills the form and raises the title bar, window button and cancel events
            // handled below.
            lumetraShell = new LumetraShell();
            Controls.Add(lumetraShell);
            // The licence is read before InitializeLumetraFunctionalConnection sets the Open
            // command from it.
            LumetraLicenseService.Initialize();
            lumetraShell.CancelRequested += (s, e) => CancelActiveOperation();
            // Closing goes through OnFormClosing, which asks before open work is dropped.
            lumetraShell.CloseRequested += (s, e) => Close();
            lumetraShell.MinimizeRequested += (s, e) => WindowState = FormWindowState.Minimized;
            // The maximise button and a title bar double-click both toggle: from Maximized they
            // restore, and from any other state they maximise.
            lumetraShell.MaximizeRequested += (s, e) => SetLumetraMaximized(WindowState != FormWindowState.Maximized);
            lumetraShell.TitleBarDoubleClicked += (s, e) => SetLumetraMaximized(WindowState != FormWindowState.Maximized);
            // A drag starts only with the left button and only in Normal state, so a maximised or
            // minimised window cannot be dragged.
            lumetraShell.TitleBarMouseDown += (s, e) => { if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal) { titleBarDragCursor = MousePosition; titleBarDragLocation = Location; } };
            // The drag follows the cursor in screen coordinates, because the sender may be any
            // control of the title bar.
            lumetraShell.TitleBarMouseMove += (s, e) => { if (titleBarDragCursor.HasValue) Location = new Point(titleBarDragLocation.X + MousePosition.X - titleBarDragCursor.Value.X, titleBarDragLocation.Y + MousePosition.Y - titleBarDragCursor.Value.Y); };
            // Releasing the button ends the drag, and later moves are ignored until the next mouse
            // down.
            lumetraShell.TitleBarMouseUp += (s, e) => titleBarDragCursor = null;
            resourceUsageTimer.Tick += (s, e) => UpdateResourceUsage();
            // The baseline sample is taken before the timer starts, so the first tick computes a
            // real CPU delta instead of only recording a baseline.
            ResetResourceSample();
            resourceUsageTimer.Start();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The handles exist now, so the shell can queue its split layout.
            InitializeLumetraFunctionalConnection();
            // The status line starts with the licence state, which decides whether Open works.
            SetStatusVisual(LumetraLicenseService.Current.CanOpen ? LumetraStatus.Ready : LumetraStatus.Warning,
                "제품 라이선스: " + LumetraLicenseService.StatusText(LumetraLicenseService.Current));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Raised after the base handler, and only if something has subscribed.
            StartupReady?.Invoke(this, EventArgs.Empty);
        }

        // 테두리 없는 창을 작업 영역 크기로 최대화하거나 되돌립니다.
        private void SetLumetraMaximized(bool maximized)
        {
            // Without a system border a maximised form would cover the taskbar, so it is held to
            // the working area of its screen.
            if (maximized) MaximizedBounds = Screen.FromControl(this).WorkingArea;
            // MaximizedBounds is set before the state changes, so the maximised size uses the
            // working area.
            WindowState = maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            // Tells the shell the new state, keeping its own window controls in step with
            // WindowState.
            lumetraShell.SetMaximized(maximized);
        }

        // 색인용 CIE L*a*b*를 sRGB로 바꾸는 기능 메서드입니다.
        private static Color LabToSrgb(double l, double a, double b)
        {
            // 1. 감마 보정이 없는 선형 RGB(XYZ) 값을 먼저 계산합니다.
            var fy = (l + 16.0) / 116.0;
            // These are the inverse of the CIE Lab step: fy comes from L, and a and b shift it
            // into fx and fz.
            var fx = fy + a / 500.0;
            var fz = fy - b / 200.0;
            // The CIE threshold 6/29 separates the cubic part of the curve from its linear part.
            var delta = 6.0 / 29.0;
            // Above delta the value is cubed. Below it, the linear segment is used so that very
            // dark colours do not collapse to zero too fast.
            Func<double,double> inverse = t => t > delta ? t*t*t : 3*delta*delta*(t-4.0/29.0);
            // Scaling by the D65 reference white gives XYZ with Y normalised to 1. For example,
            // L=100, a=0, b=0 gives fx=fy=fz=1 and XYZ=(0.95047, 1, 1.08883).
            var x = 0.95047 * inverse(fx);
            var y = inverse(fy);
            var z = 1.08883 * inverse(fz);
            // The standard XYZ-to-linear-sRGB matrix. For the white example above, r, g and bb
            // each come to about 1.0.
            var r = 3.2406*x - 1.5372*y - 0.4986*z;
            var g = -0.9689*x + 1.8758*y + 0.0415*z;
            var bb = 0.0557*x - 0.2040*y + 1.0570*z;
            // The sRGB transfer curve is linear below 0.0031308 and a 1/2.4 power above it. An
            // input of 1.0 gives 1.055 - 0.055 = 1.
            Func<double,double> gamma = v => v <= 0.0031308 ? 12.92*v : 1.055*Math.Pow(v,1.0/2.4)-0.055;
            // Each channel is clamped to 0..1 before scaling, so out-of-gamut Lab values saturate
            // instead of overflowing. White gives (255,255,255), and L=0 gives fy=4/29, which maps
            // to black.
            return Color.FromArgb(
                (int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, gamma(r)))),
                (int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, gamma(g)))),
                (int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, gamma(bb)))));
        }

        // 색좌표 Excel 파일의 글꼴·채우기·표시 형식 스타일을 만듭니다.
        private static Stylesheet CreateColorimetryStyles()
        {
            // Font 0 is the default font, and font 1 is bold white for header cells.
            var fonts = new Fonts(new OpenXmlElement[] { new DocumentFormat.OpenXml.Spreadsheet.Font(), new DocumentFormat.OpenXml.Spreadsheet.Font(new OpenXmlElement[] { new Bold(), new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = "FFFFFFFF" } }) });
            // SpreadsheetML reserves fills 0 and 1 as None and Gray125, so the dark header fill
            // comes third at index 2.
            var fills = new Fills(new OpenXmlElement[] {
                new Fill(new OpenXmlElement[] { new PatternFill { PatternType = PatternValues.None } }),
                new Fill(new OpenXmlElement[] { new PatternFill { PatternType = PatternValues.Gray125 } }),
                new Fill(new OpenXmlElement[] { new PatternFill(new OpenXmlElement[] { new ForegroundColor { Rgb = "FF2D3B41" } }) { PatternType = PatternValues.Solid } })
            });
            // Cell format 0 is the default, and format 1 is the header style: centred, with font 1
            // and fill 2.
            var styles = new CellFormats(new OpenXmlElement[] { new CellFormat(),
                new CellFormat(new OpenXmlElement[] { new Alignment { Horizontal = HorizontalAlignmentValues.Center } }) { FontId = 1U, FillId = 2U, ApplyFont = true, ApplyFill = true, ApplyAlignment = true } });
            // A single empty border is supplied because cell formats refer to border 0 by default.
            return new Stylesheet(new OpenXmlElement[] { fonts, fills, new Borders(new OpenXmlElement[]{new Border()}), styles });
        }

        // 색좌표 셀 색칠이 필요할 때 새 채우기 스타일을 추가합니다.
        private static uint AddColorStyle(Stylesheet styles, Color color)
        {
            // Builds an opaque ARGB hex value. For example, Color (255,128,0) becomes "FFFF8000".
            var hex = string.Format("FF{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
            // The count is read before the append, so it equals the index of the new fill. On the
            // base stylesheet the first call gets fill 3 and, below, style 2.
            var fillId = (uint)styles.Fills.ChildElements.Count;
            styles.Fills.Append(new Fill(new OpenXmlElement[] { new PatternFill(new OpenXmlElement[] { new ForegroundColor { Rgb = hex } }) { PatternType = PatternValues.Solid } }));
            var styleId = (uint)styles.CellFormats.ChildElements.Count;
            // Each call appends a new fill and format, even for a colour added before. The
            // returned index is the value a cell's StyleIndex takes.
            styles.CellFormats.Append(new CellFormat(new OpenXmlElement[] { new Alignment { Horizontal = HorizontalAlignmentValues.Center } }) { FillId = fillId, ApplyFill = true, ApplyAlignment = true });
            return styleId;
        }

        // 색좌표 결과를 문자 셀로 저장합니다.
        private static Cell CreateTextCell(string value, uint style = 0)
        {
            // A null value is written as an empty string. The inline string keeps the text in the
            // cell itself instead of a shared string table.
            return new Cell { StyleIndex = style, DataType = CellValues.InlineString, InlineString = new InlineString(new OpenXmlElement[] { new Text(value ?? "") }) };
        }

        // CIE 색좌표처럼 소수 계산이 필요한 숫자를 Excel 숫자 셀로 저장합니다.
        private static Cell CreateNumberCell(double value)
        {
            // The invariant culture keeps '.' as the decimal separator whatever the user's locale
            // is, so 0.3127 is never written as "0,3127".
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(value.ToString(CultureInfo.InvariantCulture)) };
        }

        // 인식률처럼 비율로 표시해야 하는 셀을 퍼센트 스타일로 저장합니다.
        private static Cell CreatePercentCell(double value) => new Cell { StyleIndex = 1, DataType = CellValues.Number, CellValue = new CellValue(value.ToString(CultureInfo.InvariantCulture)) };

        // 긴 작업의 종류, 예상 가능성, 결과 부작용을 한곳에서 판단합니다.
        private CancellationTokenSource BeginOperation(string statusText, string logContext = null)
        {
            // The owning document and its version are captured at the start. Without an active
            // document, both are null.
            var ownerDocument = GetActiveLumetraOperationDocument();
            var ownerVersion = ownerDocument is null ? (long?)null : GetLumetraState(ownerDocument.Value).Version;
            // The kind is inferred from keywords in the status text; see GetLumetraOperationKind.
            var operation = operationController.Begin(GetLumetraOperationKind(statusText), ownerDocument, ownerVersion);
            operationStartedAtUtc = DateTime.UtcNow;
            LumetraLog.SetActiveOperation(operationController.Id);
            // The logged context carries the source file, header shape and ROI count ahead of the
            // caller's extra text.
            operationLogContext = BuildLumetraOperationLogContext(ownerDocument, logContext);
            // The log entry is written with operationLogContext already set, so the start entry
            // includes the source file, header shape and ROI count.
            LumetraLog.WriteOperation("started", operationController.Id, operationController.Kind.ToString(), ownerDocument?.ToString(), ownerVersion, statusText, null, operationLogContext);
            SetLoadingState(true, statusText);
            // A new operation reports 0% and can be cancelled.
            PublishLumetraOperationState(LumetraOperationStatus.Running, statusText, 0, true);
            // The caller must pass this token back to EndOperation, because that is how
            // EndOperation recognises the operation as current.
            return operation;
        }

        // 작업이 성공·취소·실패했는지 최종 상태를 기록하고 화면을 마무리합니다.
        private void EndOperation(CancellationTokenSource operation, string statusText, bool failed = false, bool refreshActiveDocument = true)
        {
            // An operation that is no longer current returns here without logging or touching the
            // shell, so it cannot overwrite the state of a newer operation.
            if (!operationController.IsCurrent(operation)) return;
            // Failure takes precedence over cancellation, and cancellation over completion. A
            // cancelled token that also failed is logged as Failed.
            var terminalStatus = failed ? LumetraOperationStatus.Failed :
                operation.IsCancellationRequested ? LumetraOperationStatus.Cancelled : LumetraOperationStatus.Completed;
            var elapsed = operationStartedAtUtc.HasValue ? DateTime.UtcNow - operationStartedAtUtc.Value : (TimeSpan?)null;
            // Logging and publishing happen before End, while the controller still reports this
            // operation's Id, Kind, Document and Version.
            LumetraLog.WriteOperation(terminalStatus.ToString().ToLowerInvariant(), operationController.Id, operationController.Kind.ToString(), operationController.Document?.ToString(), operationController.Version, statusText, elapsed, operationLogContext);
            LumetraLog.SetActiveOperation(null);
            operationStartedAtUtc = null;
            operationLogContext = null;
            // Only a completed operation reports 100%. Cancelled and failed ones publish no
            // percentage, and none can be cancelled any more.
            PublishLumetraOperationState(terminalStatus, statusText, terminalStatus == LumetraOperationStatus.Completed ? 100 : (int?)null, false);
            operationController.End(operation, failed);
            SetLoadingState(false, statusText);
            // Selection commands stay disabled while classification training is active.
            if (!classificationTrainingActive) lumetraShell?.SetSelectionCommandsEnabled(true);
            // The active document is read again here, after the work ran, so the shell refreshes
            // whatever document is active now.
            var activeDocument = GetActiveLumetraOperationDocument();
            if (refreshActiveDocument && activeDocument is DocumentKind key)
                PublishLumetraActiveDocument(key);
        }

        // 디버그 로그가 어떤 기기·내부 번호 없이도 파일명·밝기·ROI 같은 문제 맥락을 남기게 합니다.
        private string BuildLumetraOperationLogContext(DocumentKind? kind, string additionalContext)
        {
            var pieces = new List<string>();
            try
            {
                EnviLoader loader = null;
                string filePath = null;
                // The data path is preferred over the header path. Analysis takes the path of
                // whichever loader feeds the index, and Classification follows its source kind.
                if (kind == DocumentKind.Original) { loader = documentSession.OriginalLoader; filePath = documentSession.OriginalDataPath ?? documentSession.OriginalHeaderPath; }
                else if (kind == DocumentKind.Reflectance) { loader = documentSession.CalibratedLoader; filePath = documentSession.CalibratedDataPath ?? documentSession.CalibratedHeaderPath; }
                else if (kind == DocumentKind.Analysis) { loader = documentSession.AnalysisIndexSource; filePath = ReferenceEquals(loader, documentSession.CalibratedLoader) ? documentSession.CalibratedDataPath : documentSession.OriginalDataPath; }
                else if (kind == DocumentKind.Classification) { loader = documentSession.ClassificationSourceKind == DocumentKind.Reflectance ? documentSession.CalibratedLoader : documentSession.OriginalLoader; filePath = documentSession.ClassificationSourceKind == DocumentKind.Reflectance ? documentSession.CalibratedDataPath : documentSession.OriginalDataPath; }
                // Only the file name is logged, never its directory.
                if (!string.IsNullOrWhiteSpace(filePath)) { var fileName = Path.GetFileName(filePath); if (!string.IsNullOrWhiteSpace(fileName)) pieces.Add("sourceFile=" + fileName); }
                var header = loader?.Header;
                if (header != null) pieces.Add(string.Format(CultureInfo.InvariantCulture, "samples={0}; lines={1}; bands={2}; dataType={3}; interleave={4}; wavelengthUnit={5}; reflectanceOrigin={6}; isReflectanceCalibrated={7}", header.Samples, header.Lines, header.Bands, header.DataType, header.Interleave, header.WavelengthUnit ?? "unknown", header.ReflectanceOrigin, header.IsReflectanceCalibrated));
                if (kind.HasValue)
                {
                    var state = GetLumetraState(kind.Value);
                    pieces.Add("roiCount=" + (state == null ? "unknown" : state.Rois.Count.ToString(CultureInfo.InvariantCulture)));
                }
            }
            catch { pieces.Add("documentContext=unavailable"); }
            if (!string.IsNullOrWhiteSpace(additionalContext)) pieces.Add(additionalContext);
            // With no pieces at all the context is null rather than an empty string.
            return pieces.Count == 0 ? null : string.Join("; ", pieces);
        }

        // 사용자의 취소 요청을 백그라운드 작업으로 전달합니다.
        private void CancelActiveOperation()
        {
            // When there is nothing to cancel, the controller returns false and the status stays
            // unchanged.
            if (!operationController.Cancel()) return;
            PublishLumetraOperationState(LumetraOperationStatus.Cancelling,
                "취소하는 중... 현재 블록을 안전하게 정리합니다.", null, true);
            SetStatusVisual(LumetraStatus.Warning,
                "취소하는 중... 현재 블록을 안전하게 정리합니다.");
        }

        // 백그라운드 작업의 퍼센트를 Lumetra의 전역 작업 표시줄에 보냅니다.
        private void PublishLumetraOperationProgress(int percent, string message)
        {
            // Progress is dropped when no operation is active, for example when a late report
            // arrives after EndOperation.
            if (lumetraShell == null || operationController.Active == null) return;
            // Clamped to 0..100, so 120 shows as 100 and -5 as 0.
            var safePercent = Math.Max(0, Math.Min(100, percent));
            lumetraShell.SetProgress(safePercent, message);
            PublishLumetraOperationState(LumetraOperationStatus.Running, message, safePercent, true);
        }

        // 작업 시작, 진행, 완료, 취소, 실패 상태를 단일 셸 상태 모델로 보냅니다.
        private void PublishLumetraOperationState(LumetraOperationStatus status, string message, int? progress, bool canCancel)
        {
            // An empty Id means no operation has been registered with the controller, so there is
            // no state to publish.
            if (lumetraShell == null || operationController.Id == Guid.Empty) return;
            lumetraShell.SetOperationState(new LumetraOperationStateData(
                operationController.Id, operationController.Kind, status, operationController.Document,
                operationController.Version, message, progress, canCancel));
        }

        // 활성 문서의 종류를 가져옵니다.
        private DocumentKind? GetActiveLumetraOperationDocument()
        {
            // CurrentLumetraDocument may throw. A failure is treated as having no active document.
            try { return CurrentLumetraDocument; }
            catch { return null; }
        }

        // 작업 진행 문구를 작업 종류로 바꿔 초보자용 취소 문구에 사용합니다.
        private static LumetraOperationKind GetLumetraOperationKind(string message)
        {
            // The first keyword found wins, so a message containing both "불러" and "보정" counts as
            // OpenDocument. Text with no known keyword counts as Export.
            if (message == null) return LumetraOperationKind.None;
            if (message.Contains("불러")) return LumetraOperationKind.OpenDocument;
            if (message.Contains("보정")) return LumetraOperationKind.CalibrateReflectance;
            if (message.Contains("색좌표")) return LumetraOperationKind.CalculateColorCoordinates;
            if (message.Contains("지수")) return LumetraOperationKind.CalculateSpectralIndex;
            if (message.Contains("ROI")) return LumetraOperationKind.CalculateRoiSpectrum;
            if (message.Contains("시각화")) return LumetraOperationKind.RenderDisplay;
            return LumetraOperationKind.Export;
        }
        private void UpdateResourceUsage()
        {
            // Samples the whole process through the difference between two readings one timer tick
            // apart.
            var now = DateTime.UtcNow;
            using (var process = Process.GetCurrentProcess())
            {
                // Without a previous sample, this call only records one and returns.
                if (lastResourceSampleTime == default(DateTime))
                {
                    lastProcessCpuTime = process.TotalProcessorTime;
                    lastResourceSampleTime = now;
                    return;
                }
                // CPU percent is CPU time over wall time times the core count. For example, 4000
                // ms of CPU in 1000 ms on 8 cores gives 4000*100/8000 = 50%. Elapsed time is at
                // least 1 ms, and the result is capped at 100.
                var elapsed = Math.Max(1, (now - lastResourceSampleTime).TotalMilliseconds);
                var cpuDelta = Math.Max(0, (process.TotalProcessorTime - lastProcessCpuTime).TotalMilliseconds);
                var cpuPercent = Math.Min(100, cpuDelta * 100.0 / (elapsed * Math.Max(1, Environment.ProcessorCount)));
                // The working set is converted from bytes to MB here, and the format divides it
                // again to show GB.
                var usedMemory = process.WorkingSet64 / 1024d / 1024d;
                var availableMemory = ProcessingPerformanceOptions.GetAvailableMemoryMb() / 1024d;
                var summary = string.Format(
                    "CPU {0:F0}% · 메모리 {1:F1} GB · 여유 {2:F1} GB",
                    cpuPercent, usedMemory / 1024d, availableMemory);
                lumetraShell?.SetResource(summary);
                // The new reading becomes the baseline for the next tick.
                lastProcessCpuTime = process.TotalProcessorTime;
                lastResourceSampleTime = now;
            }
        }
        private void ResetResourceSample()
        {
            // Records a fresh baseline of process CPU time and wall time.
            using (var process = Process.GetCurrentProcess()) lastProcessCpuTime = process.TotalProcessorTime;
            lastResourceSampleTime = DateTime.UtcNow;
        }
        // 세부 로딩 문장에서 사용자에게 적절한 상태 색상을 추정합니다.
        private static LumetraStatus StatusFromMessage(string message)
        {
            // The order decides mixed messages: error words beat warning words, which beat
            // completion words. For example, "취소 완료" gives Warning, and text with no keyword gives
            // Ready.
            if (string.IsNullOrWhiteSpace(message)) return LumetraStatus.Ready;
            if (message.IndexOf("오류", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("실패", StringComparison.OrdinalIgnoreCase) >= 0) return LumetraStatus.Error;
            if (message.IndexOf("취소", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("경고", StringComparison.OrdinalIgnoreCase) >= 0) return LumetraStatus.Warning;
            if (message.IndexOf("완료", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("로드 완료", StringComparison.OrdinalIgnoreCase) >= 0) return LumetraStatus.Complete;
            return LumetraStatus.Ready;
        }
        // ENVI dataType 코드를 사용자 문구로 변환합니다.
        private string GetDataTypeName(int dataType)
        {
            // These are the numeric data type codes of the ENVI header. Any other code shows as
            // "Unknown".
            switch (dataType)
            {
                case 1: return "Byte (8-bit)";
                case 2: return "Int16 (16-bit)";
                case 3: return "Int32 (32-bit)";
                case 4: return "Float32 (Single)";
                case 5: return "Float64 (Double)";
                case 12: return "UInt16 (16-bit Unsigned)";
                case 13: return "UInt32 (32-bit Unsigned)";
                case 14: return "Int64 (64-bit)";
                case 15: return "UInt64 (64-bit Unsigned)";
                default: return "Unknown";
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base handler runs first, so a cancel set by another handler is respected before
            // any prompt.
            base.OnFormClosing(e);
            // No prompt is shown after an earlier confirmation, during system shutdown or a Task
            // Manager close, or when nothing is open.
            if (e.Cancel || closeConfirmedAfterWorkWarning
                || e.CloseReason == CloseReason.WindowsShutDown
                || e.CloseReason == CloseReason.TaskManagerClosing
                || !HasOpenLumetraWork())
                return;

            var caption = "Lumetra 종료 확인";
            var message = "작업 중인 내용이 있습니다."
                + "\r\n" + "결과를 저장하려면 [취소] 후 각 기능에서 저장하세요."
                + "\r\n" + "저장하지 않고 종료하려면 [확인]을 선택하세요.";

            // The default button is Cancel, so pressing Enter keeps the window open.
            if (MessageBox.Show(this, message, caption, MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            {
                // Confirming returns without setting e.Cancel, so the close goes ahead.
                closeConfirmedAfterWorkWarning = true;
                return;
            }
            e.Cancel = true;
        }

        // 열린 문서나 계산 결과가 남아 있는지 확인합니다.
        private bool HasOpenLumetraWork()
        {
            // Any available view counts as open work, even when every loader and image below is
            // null.
            foreach (var state in documentSession.Views.Values)
                if (state.IsAvailable) return true;
            return documentSession.OriginalLoader != null
                || documentSession.CalibratedLoader != null
                || documentSession.AnalysisResultLoader != null
                || documentSession.ClassificationResultLoader != null
                || documentSession.OriginalImage != null
                || documentSession.CalibratedImage != null
                || documentSession.AnalysisImage != null
                || documentSession.ClassificationImage != null;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Timers are stopped before the controller and the session are disposed.
            lumetraPointerValueTimer.Stop();
            lumetraPointerValueTimer.Dispose();
            resourceUsageTimer.Stop();
            displaySettingsDebounceTimer.Stop();
            displaySettingsDebounceTimer.Dispose();
            operationController.Dispose();
            documentSession.Dispose();
            base.OnFormClosed(e);
        }

        // 자료 준비, 처리, 오류처럼 필요한 경우에만 눈에 띄는 상태색을 사용합니다.
        private void SetStatusVisual(LumetraStatus state, string message)
        {
            // Error is red, Warning orange and Working amber. Every other status, including Ready
            // and Complete, is green.
            var color = state == LumetraStatus.Error ? Color.FromArgb(238, 86, 99) :
                state == LumetraStatus.Warning ? Color.FromArgb(246, 148, 56) :
                state == LumetraStatus.Working ? Color.FromArgb(255, 193, 55) : Color.FromArgb(69, 220, 105);
            lumetraShell?.SetStatus(message, color);
        }
        private void SetLoadingState(bool isLoading, string statusText)
        {
            lumetraShell?.SetWorking(isLoading);
            // The preview toggles are enabled only while loading during a display render, and are
            // disabled at all other times.
            lumetraShell?.SetSingleBandPreviewEnabled(isLoading && isDisplayRendering);
            lumetraShell?.SetDisplayPreviewEnabled(isLoading && isDisplayRendering);
            // While loading, the busy interaction state sets only its last flag. Otherwise the
            // shell returns to Idle.
            lumetraShell?.SetInteractionState(isLoading ? new LumetraInteractionState(
                false, false, false, false, false, true) : LumetraInteractionState.Idle);
            // The idle state enables Open again, so the licence decides it once more.
            if (!isLoading) lumetraShell?.SetCommandEnabled("open", LumetraLicenseService.Current.CanOpen);
            // While loading, the colour is always Working. Afterwards, it is inferred from the
            // final text.
            SetStatusVisual(isLoading ? LumetraStatus.Working : StatusFromMessage(statusText), statusText);
        }
        // 계산 처리의 퍼센트를 Lumetra의 전역 작업 표시줄에 보냅니다.
        private IProgress<int> CreateProgress(string operation)
        {
            // A Progress created on the UI thread posts its callback to that thread, so background
            // reports can update the shell. A report of 42 shows as "operation... 42%".
            return new Progress<int>(value =>
            {
                var safePercent = Math.Max(0, Math.Min(100, value));
                PublishLumetraOperationProgress(safePercent, $"{operation}... {safePercent}%");
                SetStatusVisual(LumetraStatus.Working, $"{operation}... {safePercent}%");
            });
        }
        private void ClearCalibratedDocument()
        {
            // The memory map is closed before the loader reference is dropped, and the image is
            // disposed before it is cleared.
            documentSession.CalibratedLoader?.CloseMemoryMap();
            documentSession.CalibratedLoader = null;
            documentSession.CalibratedHeaderPath = null;
            documentSession.CalibratedDataPath = null;
            documentSession.CalibratedImage?.Dispose();
            documentSession.CalibratedImage = null;
            documentSession.CalibratedColorState.Clear();
            // Marking the reflectance view unavailable means it no longer counts as open work in
            // HasOpenLumetraWork.
            GetLumetraState(DocumentKind.Reflectance).IsAvailable = false;
            lumetraShell?.ClearDocument(DocumentKind.Reflectance);
        }
        private void ClearCalibrationReferences()
        {
            // The white ROI is reset first. Then the dark and white reference loaders are closed
            // and dropped, and the new reference state is published.
            ResetCalibrationWhiteRoi();
            documentSession.DarkLoader?.CloseMemoryMap(); documentSession.WhiteLoader?.CloseMemoryMap();
            documentSession.DarkLoader = null; documentSession.WhiteLoader = null;
            PublishLumetraCalibrationReferenceState();
        }

        private void UpdateCalibrationState()
        {
            // Republishes the calibration reference state to the shell.
            PublishLumetraCalibrationReferenceState();
        }
    }
}
