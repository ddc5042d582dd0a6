/*
 * Exports analysis results from the main form to files the user picks in a save dialog. Spectral
 * index statistics go to an .xlsx workbook built with the Open XML SDK, which has a summary sheet
 * and a per-bin histogram sheet and shares a small stylesheet that defines a percent format.
 * Colour coordinates for one document kind go to a UTF-8 CSV file with one row per ROI. Each
 * export returns early with an information box when there are no results, returns silently when
 * the dialog is cancelled, and logs once before and once after writing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;
using Color = System.Drawing.Color;

namespace Lumetra_workspace
{
    public partial class LumetraMainForm : Form
    {
        /// <summary>
        /// Needs both the statistics and the index result from the session, because the summary
        /// mixes values from the two. For example, the index label comes from the result and the
        /// pixel counts come from the statistics.
        /// </summary>
        private void SaveLumetraSpectralIndexStatisticsExcel()
        {
            LumetraSpectralIndexStatisticsResult statistics = documentSession.AnalysisIndexStatistics;
            LumetraSpectralIndexResult indexResult = documentSession.AnalysisIndexResult;
            if (statistics == null || indexResult == null)
            {
                MessageBox.Show("먼저 분광지수를 계산하세요.", "지수 통계", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Excel 파일 (*.xlsx)|*.xlsx";
                dialog.Title = "지수 통계 Excel 저장";
                // A band operation or custom formula gets a fixed default file name. Otherwise the
                // index name is used with a _Statistics.xlsx suffix.
                dialog.FileName = indexResult.IsBandOperation
                    ? "밴드 연산.xlsx"
                    : indexResult.IsCustomFormula
                    ? "사용자 정의.xlsx"
                    : indexResult.IndexName + "_Statistics.xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                LumetraLog.WriteFileSaveStarted("spectral_index_statistics_excel", dialog.FileName, "index=" + indexResult.IndexName);
                // Disposing the document at the end of the using block writes the package to disk.
                // The saved-file log therefore runs only after that block has closed the file.
                using (SpreadsheetDocument document = SpreadsheetDocument.Create(dialog.FileName, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookPart = document.AddWorkbookPart();
                    workbookPart.Workbook = new Workbook();
                    // The styles part must exist before any cell is written. CellFormats index 1
                    // is the only entry that carries the percent format.
                    AddIndexStatisticsWorkbookStyles(workbookPart);

                    WorksheetPart summaryPart = workbookPart.AddNewPart<WorksheetPart>();
                    SheetData summaryData = new SheetData();
                    summaryPart.Worksheet = new Worksheet(summaryData);
                    AppendIndexStatisticsRow(summaryData, "지수", indexResult.IsCustomFormula ? indexResult.Formula : indexResult.IndexName);
                    AppendIndexStatisticsRow(summaryData, "계산 기준", documentSession.AnalysisIndexSourceDescription ?? string.Empty);
                    AppendIndexStatisticsRow(summaryData, "실제 사용 밴드", indexResult.Bands);
                    AppendIndexStatisticsRow(summaryData, "분석 범위", statistics.ScopeLabel);
                    AppendIndexStatisticsRow(summaryData, "임계값 사용", statistics.Settings.ThresholdEnabled ? "사용" : "미사용");
                    // The object cast gives both ternary branches one type. The threshold value
                    // arrives boxed, and its runtime type then decides whether it becomes a number
                    // cell or a text cell.
                    AppendIndexStatisticsRow(summaryData, "임계값 최소", statistics.Settings.ThresholdEnabled ? statistics.Settings.ThresholdMinimum : (object)"미사용");
                    AppendIndexStatisticsRow(summaryData, "임계값 최대", statistics.Settings.ThresholdEnabled ? statistics.Settings.ThresholdMaximum : (object)"미사용");
                    AppendIndexStatisticsRow(summaryData, "선택 픽셀", statistics.SelectedPixels);
                    AppendIndexStatisticsRow(summaryData, "유효 픽셀", statistics.ValidPixels);
                    AppendIndexStatisticsRow(summaryData, "통계 사용 픽셀", statistics.StatisticsPixels);
                    AppendIndexStatisticsRow(summaryData, "임계값 통계 재계산", statistics.Settings.FilterStatisticsByThreshold ? "사용" : "미사용");
                    AppendIndexStatisticsRow(summaryData, "범위 외 영역 숨김", statistics.Settings.HideOutsideThreshold ? "사용" : "미사용");
                    AppendIndexStatisticsRow(summaryData, "평균", statistics.Mean);
                    AppendIndexStatisticsRow(summaryData, "중앙값", statistics.Median);
                    AppendIndexStatisticsRow(summaryData, "표준편차", statistics.StandardDeviation);
                    AppendIndexStatisticsRow(summaryData, "최소값", statistics.Minimum);
                    AppendIndexStatisticsRow(summaryData, "최대값", statistics.Maximum);
                    AppendIndexStatisticsRow(summaryData, "5% 분위수", statistics.Percentile05);
                    AppendIndexStatisticsRow(summaryData, "95% 분위수", statistics.Percentile95);
                    // The cast to long matters because AppendIndexStatisticsRow tests only for
                    // double and long. An int length would be written as a text cell.
                    AppendIndexStatisticsRow(summaryData, "히스토그램 구간 수", (long)statistics.HistogramBins.Length);
                    // Bin width is (max - min) / bin count. For example, min -1, max 1 and 200
                    // bins give 0.01. With no bins the literal 0 is converted to double, so the
                    // row still gets a numeric cell.
                    AppendIndexStatisticsRow(summaryData, "히스토그램 bin 폭", statistics.HistogramBins.Length > 0 ? (statistics.HistogramMaximum - statistics.HistogramMinimum) / statistics.HistogramBins.Length : 0);
                    AppendIndexStatisticsRow(summaryData, "임계값 픽셀", statistics.Settings.ThresholdEnabled ? statistics.ThresholdPixels : (object)"미사용");
                    // The ratio is threshold pixels over valid pixels, so 250 of 1000 gives 0.25.
                    // Division is skipped when there are no valid pixels, and the row shows
                    // placeholder text unless the threshold is enabled and the count is above
                    // zero.
                    AppendIndexStatisticsPercentRow(summaryData, "임계값 비율", statistics.Settings.ThresholdEnabled && statistics.ValidPixels > 0, statistics.ValidPixels != 0 ? (double)statistics.ThresholdPixels / statistics.ValidPixels : 0);
                    summaryPart.Worksheet.Save();

                    WorksheetPart histogramPart = workbookPart.AddNewPart<WorksheetPart>();
                    SheetData histogramData = new SheetData();
                    histogramPart.Worksheet = new Worksheet(histogramData);
                    Row header = new Row();
                    header.Append(CreateTextCell("구간 시작", 0), CreateTextCell("구간 종료", 0), CreateTextCell("구간 중앙값 (그래프 X)", 0), CreateTextCell("bin 폭", 0), CreateTextCell("픽셀 수", 0), CreateTextCell("히스토그램 기준 비율", 0));
                    histogramData.Append(header);
                    int binCount = statistics.HistogramBins.Length;
                    // Uses the same width formula as the summary row, so both sheets report the
                    // same bin width.
                    double binWidth = binCount > 0 ? (statistics.HistogramMaximum - statistics.HistogramMinimum) / binCount : 0;
                    for (int index = 0; index < binCount; index++)
                    {
                        // Each edge is computed from the minimum rather than accumulated, so
                        // rounding does not drift across bins. With min -1 and width 0.01, index 3
                        // spans -0.97 to -0.96, with a centre of -0.965.
                        double start = statistics.HistogramMinimum + binWidth * index;
                        double end = statistics.HistogramMinimum + binWidth * (index + 1);
                        Row row = new Row();
                        // The share is taken against StatisticsPixels rather than ValidPixels, so
                        // it is relative to the pixels that fed the histogram. When that count is
                        // zero the share is written as 0.
                        row.Append(CreateNumberCell(start), CreateNumberCell(end), CreateNumberCell((start + end) / 2), CreateNumberCell(binWidth), CreateNumberCell(statistics.HistogramBins[index]), CreatePercentCell(statistics.StatisticsPixels != 0 ? (double)statistics.HistogramBins[index] / statistics.StatisticsPixels : 0));
                        histogramData.Append(row);
                    }
                    histogramPart.Worksheet.Save();

                    // The sheet list is added after both worksheet parts exist, because each Sheet
                    // needs its part's relationship id. Append order sets the tab order, with the
                    // summary first.
                    Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(summaryPart), SheetId = 1, Name = "통계 요약" });
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(histogramPart), SheetId = 2, Name = "히스토그램" });
                    workbookPart.Workbook.Save();
                }
                LumetraLog.WriteFileSaved("spectral_index_statistics_excel", dialog.FileName, "index=" + indexResult.IndexName + "; bins=" + statistics.HistogramBins.Length);
            }
        }

        /// <summary>
        /// Writes a label cell followed by one value cell. A double or long becomes a numeric cell,
        /// null becomes empty text, and any other type is written as its ToString text.
        /// </summary>
        private static void AppendIndexStatisticsRow(SheetData data, string label, object value)
        {
            Row row = new Row();
            row.Append(CreateTextCell(label, 0));
            if (value is double)
            {
                row.Append(CreateNumberCell((double)value));
            }
            else if (value is long)
            {
                row.Append(CreateNumberCell((long)value));
            }
            else
            {
                row.Append(CreateTextCell(value == null ? string.Empty : value.ToString(), 0));
            }
            data.Append(row);
        }

        /// <summary>
        /// When available is false, the row holds placeholder text instead of a percent cell. A
        /// ratio that has no meaning therefore never shows up as 0%.
        /// </summary>
        private static void AppendIndexStatisticsPercentRow(SheetData data, string label, bool available, double ratio)
        {
            Row row = new Row();
            row.Append(CreateTextCell(label, 0));
            row.Append(available ? CreatePercentCell(ratio) : CreateTextCell("미사용", 0));
            data.Append(row);
        }

        /// <summary>
        /// Custom number format ids start at 164, below which the ids are built-in formats. The two
        /// leading fills, none and gray125, are the reserved entries Excel expects. CellFormats
        /// index 0 is the default and index 1 applies the 0.0000% format.
        /// </summary>
        private static void AddIndexStatisticsWorkbookStyles(WorkbookPart workbookPart)
        {
            WorkbookStylesPart part = workbookPart.AddNewPart<WorkbookStylesPart>();
            part.Stylesheet = new Stylesheet(
                new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "0.0000%" }),
                new Fonts(new DocumentFormat.OpenXml.Spreadsheet.Font()),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                new CellStyleFormats(new CellFormat()),
                new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 164, ApplyNumberFormat = true }));
            part.Stylesheet.Save();
        }

        /// <summary>
        /// Reads the colour results kept in the state for the given document kind. A null snapshot
        /// or an empty result list stops the export before the dialog opens.
        /// </summary>
        private void SaveLumetraColorCsv(DocumentKind kind)
        {
            ColorResultSnapshot resultSnapshot = GetLumetraState(kind).ColorResults;
            if (resultSnapshot == null || resultSnapshot.Results.Count == 0)
            {
                MessageBox.Show("먼저 색좌표를 계산하세요.", "색좌표", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV 파일 (*.csv)|*.csv";
                dialog.Title = "색좌표 CSV 저장";
                dialog.FileName = "colorimetry.csv";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                LumetraLog.WriteFileSaveStarted("colorimetry_csv", dialog.FileName, "document=" + kind + "; roiCount=" + resultSnapshot.Results.Count);
                // Opens the file with overwrite (append false). Encoding.UTF8 writes a byte-order
                // mark at the start of the file.
                using (StreamWriter writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                {
                    // The colour difference formula goes on its own line above the column header,
                    // so the data table starts on the second line.
                    writer.WriteLine("색차 공식," + GetLumetraDeltaFormulaLabel(resultSnapshot.Settings.DifferenceFormula));
                    // The 17 header names line up with the format string. L* and Y each appear
                    // twice because Lightness and Y are written in two columns.
                    writer.WriteLine("No.,ROI,sRGB,L*,a*,b*,L*,C*,h°,Y,x,y,X,Y,Z,Delta E,유효 픽셀");
                    foreach (ColorResultData result in resultSnapshot.Results)
                    {
                        // A result without a Delta E is marked with reference text instead of a
                        // number. Other values use two decimals with invariant formatting.
                        string deltaEText = result.DeltaE.HasValue ? result.DeltaE.Value.ToString("F2", CultureInfo.InvariantCulture) : "기준";
                        Color roi = result.RoiColor;
                        Color srgb = result.SrgbColor;
                        // Invariant culture keeps a dot as the decimal separator, so a comma from
                        // a local culture cannot split a field. X2 turns each channel into two hex
                        // digits, so R 255, G 128, B 0 becomes #FF8000. Chromaticity x and y get
                        // four decimals and the other numbers get two.
                        writer.WriteLine(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0},#{1:X2}{2:X2}{3:X2},#{4:X2}{5:X2}{6:X2},{7:F2},{8:F2},{9:F2},{10:F2},{11:F2},{12:F2},{13:F2},{14:F4},{15:F4},{16:F2},{17:F2},{18:F2},{19},{20}",
                            result.RoiIndex,
                            roi.R,
                            roi.G,
                            roi.B,
                            srgb.R,
                            srgb.G,
                            srgb.B,
                            result.Lightness,
                            result.A,
                            result.B,
                            result.Lightness,
                            result.Chroma,
                            result.Hue,
                            result.Y,
                            result.ChromaticityX,
                            result.ChromaticityY,
                            result.X,
                            result.Y,
                            result.Z,
                            deltaEText,
                            result.ValidPixelCount));
                    }
                }
                // The closing log entry also records the difference formula that was written on
                // the first line of the file.
                LumetraLog.WriteFileSaved("colorimetry_csv", dialog.FileName, "document=" + kind + "; roiCount=" + resultSnapshot.Results.Count + "; formula=" + resultSnapshot.Settings.DifferenceFormula);
            }
        }
    }
}
