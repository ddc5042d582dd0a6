/*
 * Exports colorimetry results to a single-sheet xlsx workbook, renders chart controls to a fixed
 * 1600×900 PNG, picks random ROI colours and runs reflectance calibration as a cancellable async
 * operation. Each export asks for a path with a SaveFileDialog, writes "save started" and "saved"
 * log entries around the write, and returns quietly when the dialog is cancelled. Calibration
 * reads documentSession, the white-ROI fields and operationController, then moves the workflow's
 * loader and preview into documentSession and switches the active document to Reflectance. The
 * nested entry type ties an ROI to the document kind and version it belongs to.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Lumetra;
using System.Drawing.Imaging;

namespace Lumetra_workspace
{
    public partial class LumetraMainForm : Form
    {
        /// <summary>
        /// Builds one worksheet: a row naming the ΔE formula, a 17-column header row, then one row
        /// per ROI result. An empty or missing snapshot stops here with a message, before any
        /// dialog or file exists.
        /// </summary>
        private void SaveLumetraColorExcel(DocumentKind kind)
        {
            ColorResultSnapshot snapshot = this.GetLumetraState(kind).ColorResults;
            if (snapshot == null || snapshot.Results.Count == 0)
            {
                MessageBox.Show("먼저 색좌표를 계산하세요.", "색좌표", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            using (SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel 파일 (*.xlsx)|*.xlsx",
                Title = "색좌표 Excel 저장",
                FileName = "colorimetry.xlsx"
            })
            {
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK) return;

                LumetraLog.WriteFileSaveStarted("colorimetry_excel", saveFileDialog.FileName, "document=" + kind + "; roiCount=" + snapshot.Results.Count);
                // Nothing here catches exceptions, so a failed write propagates and the "saved"
                // log entry is written only after the package is disposed without error.
                using (SpreadsheetDocument spreadsheet = SpreadsheetDocument.Create(saveFileDialog.FileName, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookPart = spreadsheet.AddWorkbookPart();
                    workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                    // The styles part is created before any rows because AddColorStyle adds
                    // per-colour entries to this same stylesheet while the ROI rows are built.
                    WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                    stylesPart.Stylesheet = CreateColorimetryStyles();
                    stylesPart.Stylesheet.Save();
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
                    worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);

                    // The first row names the formula so that the Delta E column can be read
                    // correctly; its label comes from GetLumetraDeltaFormulaLabel.
                    DocumentFormat.OpenXml.Spreadsheet.Row formulaRow = new DocumentFormat.OpenXml.Spreadsheet.Row();
                    formulaRow.Append(CreateTextCell("색차 공식", 1));
                    formulaRow.Append(CreateTextCell(GetLumetraDeltaFormulaLabel(snapshot.Settings.DifferenceFormula), 0));
                    sheetData.Append(formulaRow);

                    // "L*" and "Y" each appear twice. Lightness belongs to both the Lab and the
                    // LCh groups, and Y belongs to both the Yxy and the XYZ groups. The values
                    // array below repeats row.Lightness and row.Y to match, so 3 + 12 + 1 + 1 = 17
                    // cells per row line up with the 17 headers.
                    string[] headers = new[] { "No.", "ROI", "sRGB", "L*", "a*", "b*", "L*", "C*", "h°", "Y", "x", "y", "X", "Y", "Z", "Delta E", "유효 픽셀" };
                    DocumentFormat.OpenXml.Spreadsheet.Row headerRow = new DocumentFormat.OpenXml.Spreadsheet.Row();
                    foreach (string header in headers) headerRow.Append(CreateTextCell(header, 1));
                    sheetData.Append(headerRow);

                    foreach (ColorResultData row in snapshot.Results)
                    {
                        DocumentFormat.OpenXml.Spreadsheet.Row item = new DocumentFormat.OpenXml.Spreadsheet.Row();
                        System.Drawing.Color roiColor = row.RoiColor;
                        System.Drawing.Color srgb = row.SrgbColor;
                        item.Append(CreateNumberCell(row.RoiIndex));
                        // The hex text uses only R, G and B, so alpha is dropped; for example
                        // R=255, G=128, B=0 gives "#FF8000". Each cell takes whatever style index
                        // AddColorStyle returns for that colour.
                        item.Append(CreateTextCell(string.Format("#{0:X2}{1:X2}{2:X2}", roiColor.R, roiColor.G, roiColor.B), AddColorStyle(stylesPart.Stylesheet, roiColor)));
                        item.Append(CreateTextCell(string.Format("#{0:X2}{1:X2}{2:X2}", srgb.R, srgb.G, srgb.B), AddColorStyle(stylesPart.Stylesheet, srgb)));
                        double[] values = { row.Lightness, row.A, row.B, row.Lightness, row.Chroma, row.Hue, row.Y, row.ChromaticityX, row.ChromaticityY, row.X, row.Y, row.Z };
                        foreach (double value in values) item.Append(CreateNumberCell(value));
                        // A row with no DeltaE gets a text cell marking it as the reference. This
                        // keeps the row at 17 cells, so the ValidPixelCount cell stays under its
                        // header.
                        if (row.DeltaE.HasValue) item.Append(CreateNumberCell(row.DeltaE.Value));
                        else item.Append(CreateTextCell("기준", 0));
                        item.Append(CreateNumberCell(row.ValidPixelCount));
                        sheetData.Append(item);
                    }
                    worksheetPart.Worksheet.Save();
                    // The Sheets element is added after the worksheet is saved. It links to the
                    // worksheet through its relationship id, and SheetId 1 is used because the
                    // workbook holds just this one sheet.
                    Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "색좌표" });
                    workbookPart.Workbook.Save();
                }
                LumetraLog.WriteFileSaved("colorimetry_excel", saveFileDialog.FileName, "document=" + kind + "; roiCount=" + snapshot.Results.Count + "; formula=" + snapshot.Settings.DifferenceFormula);
            }
        }

        /// <summary>
        /// Any value not matched by the five cases, including future enum members, gets the CIE
        /// 1976 ΔE*ab label.
        /// </summary>
        private static string GetLumetraDeltaFormulaLabel(ColorDifferenceFormulaKind formula)
        {
            switch (formula)
            {
                case ColorDifferenceFormulaKind.Ciede2000: return "ΔE00";
                case ColorDifferenceFormulaKind.Cie94GraphicArts: return "ΔE94(그래픽·인쇄)";
                case ColorDifferenceFormulaKind.Cie94Textiles: return "ΔE94(섬유)";
                case ColorDifferenceFormulaKind.CmcTwoToOne: return "CMC 2:1";
                case ColorDifferenceFormulaKind.CmcOneToOne: return "CMC 1:1";
                default: return "ΔE*ab (CIE 1976)";
            }
        }

        /// <summary>
        /// Draws the chart for the export kind into a 1600×900 ARGB bitmap and saves it as PNG. If
        /// the shell is null or has no control for that kind, it shows a message instead.
        /// </summary>
        private void SaveLumetraChartImage(ExportKind kind)
        {
            System.Windows.Forms.Control chart = this.lumetraShell == null ? null : this.lumetraShell.GetChartExportControl(kind);
            if (chart == null)
            {
                MessageBox.Show("저장할 차트가 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            LumetraSpectralIndexResult indexResult = documentSession.AnalysisIndexResult;
            // For the histogram, the band-operation name is checked before the custom-formula
            // name, so it wins if both flags are set. Any kind not named here falls through to the
            // spectrum file name.
            string fileName = kind == ExportKind.SpectralIndexStatisticsChart
                ? (indexResult != null && indexResult.IsBandOperation ? "밴드 연산_히스토그램.png" : indexResult != null && indexResult.IsCustomFormula ? "사용자 정의_히스토그램.png" : "Spectral_Index_Histogram.png")
                : kind == ExportKind.ChromaticityChart ? "CIE1931_Chromaticity.png" : kind == ExportKind.LabChart ? "Lab_Color_Space.png" : "Spectrum_Chart.png";
            using (SaveFileDialog saveDialog = new SaveFileDialog
            {
                Filter = "PNG Image (*.png)|*.png",
                Title = "차트 이미지 저장",
                FileName = fileName
            })
            {
                // Unlike the Excel export, this dialog is shown without an owner window.
                if (saveDialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted("chart_image", saveDialog.FileName, "chartKind=" + kind);
                using (var image = new Bitmap(1600, 900, PixelFormat.Format32bppArgb))
                {
                    // The histogram surface draws itself at the bitmap's size with no resizing.
                    // Returning from inside the using block still disposes the bitmap.
                    if (chart is LumetraIndexHistogramSurface histogramSurface)
                    {
                        histogramSurface.DrawToBitmap(image);
                        image.Save(saveDialog.FileName, ImageFormat.Png);
                        LumetraLog.WriteFileSaved("chart_image", saveDialog.FileName,
                            "chartKind=" + kind + "; width=" + image.Width + "; height=" + image.Height);
                        return;
                    }
                    // Other controls are laid out at export resolution first: undocked, resized to
                    // the bitmap size, then laid out again. Their size and dock are restored in
                    // finally even if drawing throws. Dock is restored last, so docking can
                    // re-impose the on-screen layout size.
                    System.Drawing.Size originalSize = chart.Size;
                    DockStyle originalDock = chart.Dock;
                    try
                    {
                        chart.Dock = DockStyle.None;
                        chart.Size = image.Size;
                        chart.PerformLayout();
                        // The spectrum host uses its own method, which draws both the chart and
                        // its legend; every other control uses Control.DrawToBitmap over the full
                        // bitmap rectangle.
                        if (chart is LumetraSpectrumChartHost exportSpectrumHost)
                            exportSpectrumHost.DrawChartAndLegendToBitmap(image);
                        else
                            chart.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                    }
                    finally
                    {
                        chart.Size = originalSize;
                        chart.Dock = originalDock;
                    }
                    // This is reached only if drawing succeeded; an exception from drawing
                    // propagates after the control's size and dock are restored.
                    image.Save(saveDialog.FileName, ImageFormat.Png);
                    LumetraLog.WriteFileSaved("chart_image", saveDialog.FileName,
                        "chartKind=" + kind + "; width=" + image.Width + "; height=" + image.Height);
                }
            }
        }

        /// <summary>
        /// One shared instance, so repeated calls continue a single sequence instead of creating
        /// and re-seeding a new Random each time.
        /// </summary>
        private static readonly Random roiColorRandom = new Random();

        /// <summary>
        /// Picks a random light colour that no drawn ROI uses yet, so it stands out on the dark
        /// canvas and from the other ROIs.
        /// </summary>
        private static System.Drawing.Color GetNextRoiColor(System.Collections.Generic.List<RoiItem> existing)
        {
            // Next(80, 256) excludes 256, so each channel falls in 80..255 and there are 176³ ≈
            // 5.45 million candidates. The loop repeats until a colour differs from every existing
            // DisplayColor, compared as full ARGB values.
            while (true)
            {
                // Each channel is at least 80, so no choice sinks into the dark background.
                System.Drawing.Color color = System.Drawing.Color.FromArgb(roiColorRandom.Next(80, 256), roiColorRandom.Next(80, 256), roiColorRandom.Next(80, 256));
                if (!existing.Exists(roi => roi.DisplayColor.ToArgb() == color.ToArgb())) return color;
            }
        }

        /// <summary>
        /// Returns without a message when the request is for a stale document version, another
        /// operation is already running, or no original header is loaded. The calibration mode is
        /// stored before the ROI and white-file checks, so it stays set even when those checks or
        /// the dialog end the method.
        /// </summary>
        private async Task PerformLumetraReflectanceCalibrationAsync(CalibrationExecutionRequestedEventArgs e)
        {
            if (!this.IsCurrentLumetraVersion(e.DocumentKind, e.DocumentVersion)
                || this.operationController.Active != null || this.documentSession.OriginalLoader?.Header == null)
                return;
            this.lumetraCalibrationMode = e.Mode;
            // The two white-ROI modes take their reference from the scene itself; every other mode
            // needs a loaded white file.
            bool useRoi = e.Mode == CalibrationReferenceMode.WhiteRoi || e.Mode == CalibrationReferenceMode.WhiteRoiLineScan;
            System.Drawing.Rectangle? sceneWhiteRoi = null;
            if (useRoi)
            {
                DocumentViewState documentState = this.GetLumetraState(DocumentKind.Original);
                // The white ROI must exist and must have been set against the original document's
                // current version. An ROI drawn before the document changed is rejected, and
                // ordinary analysis ROIs never count.
                if (!this.calibrationWhiteRoi.HasValue ||
                    this.calibrationWhiteRoiVersion != documentState.Version)
                {
                    MessageBox.Show("보정 패널의 ‘White ROI 지정’ 버튼으로 기준 영역을 먼저 지정하세요.\n일반 분석 ROI는 보정 기준으로 사용되지 않습니다.",
                        "보정", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                sceneWhiteRoi = this.calibrationWhiteRoi.Value;
            }
            else if (this.documentSession.WhiteLoader == null)
            {
                MessageBox.Show("선택한 보정 방식에는 White 파일이 필요합니다.", "보정", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Cancelling this dialog returns before BeginOperation, so no operation state or
            // cancellation source is created.
            using (var dialog = new SaveFileDialog
            {
                Filter = "ENVI Data (*.dat)|*.dat",
                FileName = this.GetCalibrationOutputFileName(e.OutputFileName),
                InitialDirectory = this.GetCalibrationOutputDirectory(),
                Title = "보정 결과 ENVI 파일 저장"
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                LumetraLog.WriteFileSaveStarted("reflectance_calibration", dialog.FileName, "mode=" + e.Mode + "; whiteRoi=" + useRoi);

                // The reference reflectance is logged with the "R" round-trip format and invariant
                // culture, so the value and its decimal separator do not depend on the user's
                // locale. The white file is logged as "none" in ROI modes.
                CancellationTokenSource cancellationTokenSource = this.BeginOperation(
                    "반사율 보정 준비 중... 0%",
                    "outputFile=" + Path.GetFileName(dialog.FileName)
                        + "; mode=" + e.Mode
                        + "; referenceReflectance=" + e.ReferenceReflectance.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                        + "; whiteRoi=" + useRoi
                        + "; whiteFile=" + (useRoi || this.documentSession.WhiteLoader == null ? "none" : Path.GetFileName(this.documentSession.WhiteLoader.RawDataPath))
                        + "; darkFile=" + (this.documentSession.DarkLoader == null ? "none" : Path.GetFileName(this.documentSession.DarkLoader.RawDataPath)));
                CancellationToken cancellationToken = cancellationTokenSource.Token;
                LumetraCalibrationResult result = null;
                bool failed = false;
                try
                {
                    DocumentViewState originalState = this.GetLumetraState(DocumentKind.Original);
                    // In ROI modes White is null and InSceneReference carries the rectangle, so
                    // exactly one reference source reaches the workflow. Display settings come
                    // from CloneDisplaySettings rather than the live OriginalDisplay object.
                    var request = new LumetraCalibrationRequest
                    {
                        Sample = this.documentSession.OriginalLoader,
                        Dark = this.documentSession.DarkLoader,
                        White = useRoi ? null : this.documentSession.WhiteLoader,
                        InSceneReference = sceneWhiteRoi,
                        Mode = e.Mode,
                        ReferenceReflectance = e.ReferenceReflectance,
                        ReferenceSpectrum = e.ReferenceSpectrum,
                        OutputDataPath = dialog.FileName,
                        RedBand = originalState.RedBand,
                        GreenBand = originalState.GreenBand,
                        BlueBand = originalState.BlueBand,
                        DisplaySettings = CloneDisplaySettings(this.documentSession.OriginalDisplay)
                    };
                    // When started from the UI thread, the await resumes on the WinForms context,
                    // so the documentSession updates below run on the UI thread.
                    result = await this.lumetraCalibrationWorkflow.ExecuteAsync(request, this.CreateProgress("반사율 보정 진행 중"), cancellationToken);
                    LumetraLog.WriteFileSaved("reflectance_calibration_data", result.DataPath,
                        "headerFile=" + Path.GetFileName(result.HeaderPath) + "; mode=" + e.Mode);
                    LumetraLog.WriteFileSaved("reflectance_calibration_header", result.HeaderPath,
                        "dataFile=" + Path.GetFileName(result.DataPath));
                    // Before the new result is installed, the previous calibrated memory map is
                    // closed and its preview disposed.
                    this.documentSession.CalibratedLoader?.CloseMemoryMap();
                    this.documentSession.CalibratedImage?.Dispose();
                    this.documentSession.CalibratedLoader = result.Loader;
                    this.documentSession.CalibratedImage = result.Preview;
                    // Nulling these hands ownership of the loader and preview to documentSession,
                    // so disposing result later cannot release objects the session now uses.
                    result.Loader = null;
                    result.Preview = null;
                    this.documentSession.CalibratedHeaderPath = result.HeaderPath;
                    this.documentSession.CalibratedDataPath = result.DataPath;
                    // Both colour states are cleared because their cached results came from the
                    // previous calibrated data.
                    this.documentSession.CalibratedColorState.Clear();
                    this.documentSession.AnalysisColorState.Clear();
                    this.documentSession.CalibratedRedBand = result.RedBand;
                    this.documentSession.CalibratedGreenBand = result.GreenBand;
                    this.documentSession.CalibratedBlueBand = result.BlueBand;
                    // The reflectance view starts with the same display settings as the original,
                    // then becomes active before the result is published.
                    CopyDisplaySettings(this.documentSession.OriginalDisplay, this.documentSession.CalibratedDisplay);
                    this.lumetraActiveDocument = DocumentKind.Reflectance;
                    this.PublishLumetraCalibrationResult();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // result is non-null only if ExecuteAsync returned, and by then its loader and
                    // preview may already be nulled, so Dispose releases only what the session did
                    // not take over.
                    LumetraLog.WriteException("calibration.failed", ex, "outputFile=" + Path.GetFileName(dialog.FileName) + "; mode=" + e.Mode);
                    failed = true;
                    MessageBox.Show("반사율 보정 중 오류가 발생했습니다.\n" + ex.Message,
                        "보정 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    result?.Dispose();
                }
                finally
                {
                    // Cancellation is checked before the failed flag, so a cancelled token reports
                    // the cancel message even when an exception also set failed.
                    this.EndOperation(cancellationTokenSource,
                        cancellationToken.IsCancellationRequested ? "반사율 보정 작업을 취소했습니다." : (failed ? "반사율 보정 작업에 실패했습니다." : "반사율 보정 작업이 완료되었습니다."),
                        failed, true);
                }
            }
        }

        /// <summary>
        /// Holds a classification-training ROI together with the document kind and version it was
        /// drawn on, plus a Guid that identifies the entry.
        /// </summary>
        private sealed class ClassificationTrainingRoiEntry
        {
            internal Guid Id;
            internal DocumentKind DocumentKind;
            internal long DocumentVersion;
            internal RoiDisplayData Roi;
        }
    }
}
