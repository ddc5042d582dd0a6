/*
 * Reads a reference reflectance table from a spreadsheet or delimited text file and turns it into
 * a spectrum in nanometres and 0–1 fractions. It then maps image bands onto interpolated values
 * from that spectrum. ReflectanceFile.Read loads and hashes the file once, keeping every non-empty
 * sheet as a rectangular grid of cells. Parse then takes one of those grids, together with
 * orientation and unit choices, and builds a ReferenceSpectrum. CalibrationBandPlan.Create
 * converts the header's band wavelengths to nm and interpolates a reference value for each band in
 * range, or uses one constant when no spectrum is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using System.Data;

namespace Lumetra_workspace
{
    /// <summary>Immutable reflectance source whose unit is fractional reflectance 0–1.</summary>
    public sealed class ReferenceSpectrum
    {
        public string FileName { get; }
        public string Sha256 { get; }
        public string Sheet { get; }
        public string Layout { get; }
        public string SourceRange { get; }
        public string InputWavelengthUnit { get; }
        public string InputReflectanceUnit { get; }
        public IReadOnlyList<double> Wavelengths { get; }
        public IReadOnlyList<double> Reflectances { get; }
        public IReadOnlyList<string> OriginalValues { get; }
        public string Notes { get; }
        internal ReflectanceFile SourceFile { get; }
        internal int SheetIndex { get; }
        internal int Orientation { get; }
        internal int WaveUnitChoice { get; }
        internal int ReflectanceUnitChoice { get; }

        /// <summary>
        /// The arrays are cloned, so later edits to the caller's arrays do not reach this object.
        /// Interpolate relies on wavelengths that are strictly ascending, at least two long and the
        /// same length as the values, which Parse guarantees. Layout is "vertical" only for
        /// orientation 1.
        /// </summary>
        internal ReferenceSpectrum(ReflectanceFile file, int sheet, int orientation, int waveChoice,
            int reflectanceChoice, string range, string waveUnit, string reflectanceUnit,
            double[] wavelengths, double[] values, string[] original, string notes)
        {
            SourceFile = file; FileName = file.FileName; Sha256 = file.Sha256; SheetIndex = sheet; Sheet = file.Tables[sheet].Name;
            Orientation = orientation; WaveUnitChoice = waveChoice; ReflectanceUnitChoice = reflectanceChoice;
            Layout = orientation == 1 ? "vertical" : "horizontal"; SourceRange = range;
            InputWavelengthUnit = waveUnit; InputReflectanceUnit = reflectanceUnit;
            Wavelengths = Array.AsReadOnly((double[])wavelengths.Clone()); Reflectances = Array.AsReadOnly((double[])values.Clone());
            OriginalValues = Array.AsReadOnly((string[])original.Clone()); Notes = notes;
        }

        /// <summary>
        /// Binary search keeps Wavelengths[low] &lt;= x, then blends linearly. With 400, 500, 600
        /// nm and 0.2, 0.4, 0.5, x = 550 ends at low = 1, high = 2, t = 0.5, giving 0.45. At x =
        /// 600, t = 1 returns the last value exactly. Values outside the range throw instead of
        /// extrapolating.
        /// </summary>
        public double Interpolate(double wavelengthNm)
        {
            if (!Finite(wavelengthNm) || wavelengthNm < Wavelengths[0] || wavelengthNm > Wavelengths[Wavelengths.Count - 1])
                throw new ArgumentOutOfRangeException("wavelengthNm", "기준 반사율 범위 밖은 외삽하지 않습니다.");
            int low = 0, high = Wavelengths.Count - 1;
            while (high - low > 1) { int mid = (low + high) / 2; if (Wavelengths[mid] <= wavelengthNm) low = mid; else high = mid; }
            double t = (wavelengthNm - Wavelengths[low]) / (Wavelengths[high] - Wavelengths[low]);
            return Reflectances[low] + t * (Reflectances[high] - Reflectances[low]);
        }

        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>Validated calibration plan mapping image bands to reference reflectances.</summary>
    public sealed class CalibrationBandPlan
    {
        public int[] SourceBands { get; private set; }
        public double[] Reflectances { get; private set; }
        /// <summary>
        /// Returns the factor that turns header wavelengths into nm. Surrounding parentheses and
        /// case are ignored, so "(Micrometers)" gives 1000. Both the micro sign and the Greek mu
        /// are accepted. Null, empty or any other unit throws.
        /// </summary>
        public static double WavelengthMultiplier(string unit)
        {
            string value = (unit ?? "").Trim().Trim('(', ')').ToLowerInvariant();
            if (value == "nm" || value == "nanometers" || value == "nanometres" || value == "nanometer") return 1.0;
            if (value == "um" || value == "µm" || value == "μm" || value == "micrometers" || value == "micrometres" || value == "micrometer") return 1000.0;
            throw new InvalidOperationException("영상 헤더의 wavelength units를 nm 또는 micrometers로 명확히 지정해야 합니다.");
        }
        /// <summary>
        /// With no spectrum, every band gets the constant, which must lie in (0, 1]. With a
        /// spectrum, each band's wavelength must be finite, positive and unique in nm, checked even
        /// for bands that will be skipped. Bands outside the reference range are left out rather
        /// than extrapolated. For bands at 0.35 and 0.45 µm and a 400–1000 nm reference, 350 nm is
        /// skipped and SourceBands becomes [1].
        /// </summary>
        public static CalibrationBandPlan Create(EnviHeader header, ReferenceSpectrum spectrum, double constant)
        {
            if (header == null || header.Bands <= 0) throw new InvalidOperationException("시료 영상을 먼저 로드하세요.");
            if (spectrum == null)
            {
                if (!ReferenceSpectrum.Finite(constant) || constant <= 0 || constant > 1) throw new InvalidOperationException("고정 기준 반사율은 0보다 크고 1 이하인 숫자여야 합니다.");
                return new CalibrationBandPlan { SourceBands = Enumerable.Range(0, header.Bands).ToArray(), Reflectances = Enumerable.Repeat(constant, header.Bands).ToArray() };
            }
            if (header.Wavelength.Count != header.Bands) throw new InvalidOperationException("파일 방식 보정에는 모든 영상 밴드의 파장 정보가 필요합니다.");
            double multiplier = WavelengthMultiplier(header.WavelengthUnit);
            var bands = new List<int>(); var reflectance = new List<double>();
            var seen = new HashSet<double>();
            for (int i = 0; i < header.Bands; i++)
            {
                double nm = header.Wavelength[i] * multiplier;
                if (!ReferenceSpectrum.Finite(nm) || nm <= 0 || !seen.Add(nm)) throw new InvalidOperationException("영상 파장에 비정상 값 또는 중복 값이 있습니다.");
                if (nm < spectrum.Wavelengths[0] || nm > spectrum.Wavelengths[spectrum.Wavelengths.Count - 1]) continue;
                bands.Add(i); reflectance.Add(spectrum.Interpolate(nm));
            }
            if (bands.Count == 0) throw new InvalidOperationException("기준 반사율 범위와 겹치는 영상 밴드가 없습니다.");
            return new CalibrationBandPlan { SourceBands = bands.ToArray(), Reflectances = reflectance.ToArray() };
        }
        /// <summary>
        /// Returns a position in SourceBands and Reflectances, not a band number. An exact match
        /// wins. Otherwise the band is clamped into the image and the entry with the nearest header
        /// wavelength is chosen, or the nearest band index when wavelengths are missing. OrderBy is
        /// stable, so ties go to the earlier entry. For SourceBands [3, 4, 5] and a request for
        /// band 9 in an 8-band image with no wavelengths, the clamp gives 7 and the result is 2.
        /// </summary>
        public int MapBand(int sourceBand, EnviHeader header)
        {
            int exact = Array.IndexOf(SourceBands, sourceBand); if (exact >= 0) return exact;
            sourceBand = Math.Max(0, Math.Min(header.Bands - 1, sourceBand));
            return Enumerable.Range(0, SourceBands.Length).OrderBy(i => header.Wavelength.Count == header.Bands
                ? Math.Abs(header.Wavelength[SourceBands[i]] - header.Wavelength[sourceBand])
                : Math.Abs(SourceBands[i] - sourceBand)).First();
        }
    }

    /// <summary>
    /// Value is the raw reader value. ExcelPercent marks a percent number format. Address holds the
    /// row and column as read, so it still names the source position after trimming and space
    /// filtering.
    /// </summary>
    internal sealed class ReflectanceCell
    {
        internal object Value; internal bool ExcelPercent; internal string Address;
        /// <summary>
        /// Null values become an empty string, so Empty also covers missing cells.
        /// </summary>
        internal string Text { get { return Convert.ToString(Value, CultureInfo.InvariantCulture)?.Trim() ?? ""; } }
        internal bool Empty { get { return Text.Length == 0; } }
    }
    internal sealed class ReflectanceTable
    {
        internal string Name;
        internal List<List<ReflectanceCell>> Rows = new List<List<ReflectanceCell>>();
        /// <summary>
        /// Rows may differ in length until Read pads them; Width is the longest row.
        /// </summary>
        internal int Width { get { return Rows.Count == 0 ? 0 : Rows.Max(r => r.Count); } }
        /// <summary>
        /// Positions past the stored data yield a fresh empty cell with a computed address instead
        /// of throwing.
        /// </summary>
        internal ReflectanceCell Cell(int row, int column)
        {
            return row < Rows.Count && column < Rows[row].Count ? Rows[row][column] : new ReflectanceCell { Address = "R" + (row + 1) + "C" + (column + 1) };
        }
    }
    internal sealed class ReflectanceFile
    {
        internal string FileName; internal string Sha256; internal List<ReflectanceTable> Tables = new List<ReflectanceTable>();
        /// <summary>
        /// Only four extensions are accepted. The 32 MB limit is checked on the stream length
        /// before anything is copied. FileShare.ReadWrite lets the file be read while another
        /// program holds it open. The hash covers the raw bytes, and parsing runs on the in-memory
        /// copy.
        /// </summary>
        internal static ReflectanceFile Read(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (!new[] { ".xls", ".xlsx", ".csv", ".txt" }.Contains(extension))
                throw new InvalidDataException("xlsx, xls, csv, txt 파일을 선택하세요.");
            byte[] data;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.Length > 32 * 1024 * 1024)
                    throw new InvalidDataException("기준 데이터 파일은 32 MB 이하로 준비하세요.");
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    data = memory.ToArray();
                }
            }
            var file = new ReflectanceFile { FileName = Path.GetFileName(path) };
            using (var hash = SHA256.Create()) file.Sha256 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            bool text = extension == ".csv" || extension == ".txt";
            // Text without comma, tab, semicolon or pipe is space separated; repeated spaces yield empty cells.
            bool spaceSeparated = text && !data.Any(b => b == (byte)',' || b == (byte)'\t' || b == (byte)';' || b == (byte)'|');
            using (var memory = new MemoryStream(data, false))
            using (IExcelDataReader reader = text
                ? ExcelReaderFactory.CreateCsvReader(memory, new ExcelReaderConfiguration
                {
                    AutodetectSeparators = new[] { ',', '\t', ';', '|', ' ' },
                    FallbackEncoding = Encoding.Default
                })
                : ExcelReaderFactory.CreateReader(memory, null))
            {
                // The cell count runs across all sheets and counts each row's FieldCount, capping
                // the whole workbook at one million cells.
                int cells = 0;
                do
                {
                    // Text files produce a single table with a fixed name; workbook tables keep
                    // their sheet names.
                    var table = new ReflectanceTable { Name = text ? "텍스트" : reader.Name };
                    int rowNumber = 0;
                    while (reader.Read())
                    {
                        if ((cells += reader.FieldCount) > 1000000)
                            throw new InvalidDataException("기준 데이터 표가 너무 큽니다. 파장·반사율 표만 포함한 파일을 사용하세요.");
                        var row = new List<ReflectanceCell>();
                        for (int column = 0; column < reader.FieldCount; column++)
                        {
                            string format = text ? "" : reader.GetNumberFormatString(column) ?? "";
                            // Quoted literals and backslash-escaped characters are removed first,
                            // so a format that only displays a literal % sign is not treated as a
                            // percent format.
                            format = Regex.Replace(format, "\"[^\"]*\"|\\\\.", "");
                            row.Add(new ReflectanceCell { Value = reader.GetValue(column), ExcelPercent = format.Contains("%"), Address = "R" + (rowNumber + 1) + "C" + (column + 1) });
                        }
                        // Dropping empty cells shifts later values left, so runs of spaces do not
                        // create gaps.
                        if (spaceSeparated) row = row.Where(c => !c.Empty).ToList();
                        table.Rows.Add(row); rowNumber++;
                    }
                    while (table.Rows.Count > 0 && table.Rows[table.Rows.Count - 1].All(c => c.Empty)) table.Rows.RemoveAt(table.Rows.Count - 1);
                    while (table.Rows.Count > 0 && table.Rows[0].All(c => c.Empty)) table.Rows.RemoveAt(0);
                    // Only blank rows at the top and bottom have been removed; blank rows inside
                    // the table remain.
                    if (table.Rows.Count > 0)
                    {
                        // Trim only empty outer columns.
                        int first = 0, last = table.Width - 1;
                        while (first <= last && table.Rows.All(r => first >= r.Count || r[first].Empty)) first++;
                        while (last >= first && table.Rows.All(r => last >= r.Count || r[last].Empty)) last--;
                        // Rebuilding through Cell pads short rows with empty cells, so every row
                        // has the same width. Tables left empty are not added, so the sheet
                        // indices Parse receives count only non-empty tables.
                        for (int r = 0; r < table.Rows.Count; r++) table.Rows[r] = Enumerable.Range(first, last - first + 1).Select(c => table.Cell(r, c)).ToList();
                        file.Tables.Add(table);
                    }
                } while (reader.NextResult());
            }
            // An empty file, or one made only of blank sheets, is rejected here.
            if (file.Tables.Count == 0) throw new InvalidDataException("읽을 수 있는 데이터가 없습니다.");
            return file;
        }

        /// <summary>
        /// Orientation 0 is automatic, 1 means two columns and 2 means two rows. waveChoice 1 means
        /// nm and 2 means µm; reflectanceChoice 1 means fraction and 2 means percent. Any other
        /// choice falls back to the header labels.
        /// </summary>
        internal ReferenceSpectrum Parse(int sheet, int orientation, int waveChoice, int reflectanceChoice)
        {
            ReflectanceTable table = Tables[sheet];
            if (orientation == 0)
            {
                // A 2×2 table fits both shapes, so automatic detection refuses it.
                if (table.Width == 2 && table.Rows.Count != 2) orientation = 1;
                else if (table.Rows.Count == 2 && table.Width != 2) orientation = 2;
                else throw new InvalidDataException("배열 방향을 세로 2열 또는 가로 2행으로 지정하세요.");
            }
            if ((orientation == 1 && table.Width != 2) || (orientation == 2 && table.Rows.Count != 2))
                throw new InvalidDataException("선택한 시트는 세로 2열 또는 가로 2행이어야 합니다. 추가 설명은 별도 시트에 두세요.");
            int records = orientation == 1 ? table.Rows.Count : table.Width;
            // get(index, axis) reads record index on axis 0 or 1 whatever the layout, so the code
            // below is written once.
            Func<int, int, ReflectanceCell> get = (index, axis) => orientation == 1 ? table.Cell(index, axis) : table.Cell(axis, index);
            int waveAxis = 0, reflectanceAxis = 1, start = 0;
            string waveLabel = "", reflectanceLabel = "";
            // A header record is assumed only when neither of the first two cells is numeric. The
            // axes swap only when the first label looks like reflectance and the second like
            // wavelength. "Reflectance (%)" followed by "Wavelength (nm)" gives waveAxis 1.
            if (!TryNumber(get(0, 0), out _) && !TryNumber(get(0, 1), out _))
            {
                string first = get(0, 0).Text.ToLowerInvariant(), second = get(0, 1).Text.ToLowerInvariant();
                if (IsReflectanceLabel(first) && IsWaveLabel(second)) { waveAxis = 1; reflectanceAxis = 0; }
                waveLabel = get(0, waveAxis).Text; reflectanceLabel = get(0, reflectanceAxis).Text; start = 1;
            }
            string waveUnit = waveChoice == 1 ? "nm" : waveChoice == 2 ? "um" : DetectWaveUnit(waveLabel);
            if (waveUnit == null) throw new InvalidDataException("파장 단위가 명확하지 않습니다. nm 또는 µm를 선택하세요.");
            // A null result here means the reflectance unit could not be chosen from the label.
            bool? textPercent = reflectanceChoice == 1 ? false : reflectanceChoice == 2 ? true : DetectReflectanceUnit(reflectanceLabel);
            if (textPercent == null)
            {
                // Excel percentage cells expose a percentage number format, while their numeric values remain fractions
                // such as 0.70 (not 70). Use that explicit cell-format evidence before refusing ambiguous 0–1 ranges.
                bool allExcelPercent = Enumerable.Range(start, records - start).All(i => get(i, reflectanceAxis).ExcelPercent || HasPercent(get(i, reflectanceAxis).Text));
                if (allExcelPercent) textPercent = true;
                else throw new InvalidDataException("반사율 단위를 0–1 또는 %로 지정하세요. 값의 크기로 추정하지 않습니다.");
            }
            var rows = new List<Tuple<double, double, string>>();
            // A wavelength marked as a percent is rejected. Excel percent cells already store
            // fractions such as 0.7, so they are not divided; only their displayed text is rebuilt
            // as "70%". Text such as "70%" is divided by 100 under any choice, and plain numbers
            // are divided only when the unit is percent.
            for (int i = start; i < records; i++)
            {
                ReflectanceCell waveCell = get(i, waveAxis), reflectanceCell = get(i, reflectanceAxis);
                double wave;
                if (!TryNumber(waveCell, out wave) || wave <= 0 || HasPercent(waveCell.Text) || waveCell.ExcelPercent) throw new InvalidDataException(waveCell.Address + ": 파장은 양의 숫자여야 합니다.");
                double reflectance;
                if (!TryNumber(reflectanceCell, out reflectance)) throw new InvalidDataException(reflectanceCell.Address + ": 반사율이 비어 있거나 숫자가 아닙니다.");
                string original = reflectanceCell.Text;
                if (reflectanceCell.ExcelPercent && !(reflectanceCell.Value is string))
                    original = (reflectance * 100).ToString("G15", CultureInfo.InvariantCulture) + "%";
                else if (HasPercent(reflectanceCell.Text)) reflectance /= 100;
                else if (textPercent.Value) reflectance /= 100;
                if (!ReferenceSpectrum.Finite(reflectance) || reflectance < 0 || reflectance > 1) throw new InvalidDataException(reflectanceCell.Address + ": 적용 반사율이 0–1 범위를 벗어납니다. 단위를 확인하세요.");
                // Micrometre wavelengths are scaled by 1000, so the stored spectrum is always in
                // nm.
                rows.Add(Tuple.Create(wave * (waveUnit == "um" ? 1000 : 1), reflectance, original));
            }
            if (rows.Count < 2) throw new InvalidDataException("선형 보간에는 최소 두 개의 파장·반사율 쌍이 필요합니다.");
            // Whether the input was already ascending is recorded before sorting, only to produce
            // the note.
            bool sorted = rows.Select(r => r.Item1).SequenceEqual(rows.Select(r => r.Item1).OrderBy(x => x));
            rows = rows.OrderBy(r => r.Item1).ToList();
            // After sorting, equal wavelengths sit next to each other, so one pass over neighbours
            // finds duplicates.
            for (int i = 1; i < rows.Count; i++) if (rows[i].Item1 == rows[i - 1].Item1) throw new InvalidDataException("중복 파장 " + rows[i].Item1 + " nm가 있습니다.");
            // The note flags the largest gap when it exceeds three times the middle sorted gap.
            // For 400, 410, 420 and 480 nm the gaps are 10, 10 and 60, and 60 > 30.
            double[] gaps = rows.Skip(1).Select((r, i) => r.Item1 - rows[i].Item1).OrderBy(x => x).ToArray();
            string notes = (sorted ? "" : "파장 오름차순으로 정렬했습니다. ") + (gaps.Last() > gaps[gaps.Length / 2] * 3 ? "큰 파장 간격이 있습니다. 원본 표를 확인하세요." : "");
            // SourceRange runs from the first data record's axis-0 cell to the last record's
            // axis-1 cell, for example "R2C1:R101C2" for a vertical table with a header.
            return new ReferenceSpectrum(this, sheet, orientation, waveChoice, reflectanceChoice,
                get(start, 0).Address + ":" + get(records - 1, 1).Address, waveUnit,
                textPercent.Value ? "% (Excel percentage cells use stored fraction)" : "0-1",
                rows.Select(r => r.Item1).ToArray(), rows.Select(r => r.Item2).ToArray(), rows.Select(r => r.Item3).ToArray(), notes);
        }
        /// <summary>
        /// A bare "nm" counts as a wavelength label and a bare "%" as a reflectance label.
        /// </summary>
        private static bool IsWaveLabel(string text) { return text.Contains("파장") || text.Contains("波长") || text.Contains("wavelength") || text.Contains("nm"); }
        private static bool IsReflectanceLabel(string text) { return text.Contains("반사율") || text.Contains("反射率") || text.Contains("reflectance") || text.Contains("%"); }
        private static string DetectWaveUnit(string text)
        {
            text = text.ToLowerInvariant();
            // Micrometre checks come first because "um" would otherwise be missed. "um" counts
            // only as a word of its own, so labels such as "spectrum" or "number" stay nm.
            if (text.Contains("µm") || text.Contains("μm") || Regex.IsMatch(text, "(?<![a-z])um(?![a-z])") || text.Contains("micrometer")) return "um";
            return text.Contains("nm") || text.Contains("nanometer") ? "nm" : null;
        }
        /// <summary>
        /// The percent check runs first, so a label holding both "0-1" and "%" counts as percent. A
        /// "0–1" style range or "fraction" means fraction, and anything else returns null.
        /// </summary>
        private static bool? DetectReflectanceUnit(string text)
        {
            if (HasPercent(text) || text.ToLowerInvariant().Contains("percent")) return true;
            return Regex.IsMatch(text, "0\\s*[-–~]\\s*1") || text.ToLowerInvariant().Contains("fraction") ? false : (bool?)null;
        }
        private static bool HasPercent(string text) { return text.Contains("%") || text.Contains("％"); }
        /// <summary>
        /// Boolean and date cells never count as numbers. Percent signs, half-width or full-width,
        /// are stripped, so "70%" parses as 70 and the caller does the division. Invariant culture
        /// means a comma decimal such as "0,7" fails to parse.
        /// </summary>
        private static bool TryNumber(ReflectanceCell cell, out double value)
        {
            if (cell.Value is bool || cell.Value is DateTime) { value = 0; return false; }
            return double.TryParse(cell.Text.Replace("%", "").Replace("％", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && ReferenceSpectrum.Finite(value);
        }
    }
}
