/*
 * Parses an ENVI text header into an EnviHeader, maps the matching raw data file read-only, and
 * reads or renders its samples. LoadHeader must succeed before LoadRawData, which checks the file
 * size against that header. OpenReadSession then hands out ReadSession objects that turn a pixel
 * and band into a byte offset for the header's interleave and decode it for the data type and byte
 * order. The two renderers read band rows through such a session and then build a 24-bit bitmap,
 * while GetRawPixelValue reuses one shared session. syncRoot guards the map and that shared
 * session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lumetra_workspace
{
    /// <summary>
    /// Reads an ENVI header and maps its raw data file read-only. Every reader works through its
    /// own view, so a session stays valid while another one is opened or the map is closed.
    /// </summary>
    public class EnviLoader
    {
        /// <summary>
        /// Taken by LoadRawData, CloseMemoryMap, OpenReadSession and GetRawPixelValue, so the map
        /// is never replaced while a session is being created from it.
        /// </summary>
        private readonly object syncRoot = new object();
        private MemoryMappedFile memoryMap;
        /// <summary>
        /// Created on first use by GetRawPixelValue and kept until CloseMemoryMap disposes it.
        /// </summary>
        private ReadSession pixelSession;

        public EnviHeader Header { get; private set; }
        public string HeaderPath { get; private set; }
        public string RawDataPath { get; private set; }

        /// <summary>
        /// Keys are matched without regard to case or repeated blanks. Braced values may span
        /// several lines, and the braces are removed from scalar values too, so "{Nanometers}"
        /// reads as "Nanometers".
        /// </summary>
        public void LoadHeader(string headerPath)
        {
            string[] lines = File.ReadAllLines(headerPath);
            // Blank lines before the first text are skipped; the first line with text must start
            // with "ENVI", compared without case, or the file is rejected before any key is read.
            int first = 0;
            while (first < lines.Length && lines[first].Trim().Length == 0) first++;
            if (first >= lines.Length || !lines[first].Trim().StartsWith("ENVI", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ENVI 헤더 파일이 아닙니다: " + Path.GetFileName(headerPath));
            var header = new EnviHeader();
            for (int i = first + 1; i < lines.Length; i++)
            {
                int equals = lines[i].IndexOf('=');
                // Lines with no '=' or with '=' as the first character are skipped.
                if (equals <= 0) continue;
                // For example "Data   Type " becomes "data type", the form ApplyEntry switches on.
                string key = Regex.Replace(lines[i].Substring(0, equals).Trim(), @"\s+", " ").ToLowerInvariant();
                string value = lines[i].Substring(equals + 1).Trim();
                // A value opening with "{" absorbs the following lines until one contains "}", or
                // the rest of the file if none does; i moves past the absorbed lines so they are
                // not parsed again as keys.
                if (value.StartsWith("{", StringComparison.Ordinal))
                    while (value.IndexOf('}') < 0 && i + 1 < lines.Length) value += "\n" + lines[++i];
                // A key that appears twice keeps its last value.
                ApplyEntry(header, key, StripBraces(value));
            }
            // The checks run only after every line is read, so the order of keys in the file does
            // not matter.
            if (header.Samples <= 0 || header.Lines <= 0 || header.Bands <= 0)
                throw new InvalidDataException("헤더의 samples, lines, bands 값이 올바르지 않습니다.");
            // A result of 0 means the code is not one BytesPerSample knows.
            if (BytesPerSample(header.DataType) == 0)
                throw new InvalidDataException("지원하지 않는 ENVI data type입니다: " + header.DataType);
            // ApplyEntry upper-cases the interleave, so "bsq" in the file passes here.
            if (header.Interleave != "BSQ" && header.Interleave != "BIL" && header.Interleave != "BIP")
                throw new InvalidDataException("지원하지 않는 interleave입니다: " + header.Interleave);
            if (header.ByteOrder != 0 && header.ByteOrder != 1)
                throw new InvalidDataException("byte order는 0 또는 1이어야 합니다.");
            string status, provenance;
            // The flag is true when "calibration status = reflectance" is present, or when a
            // "reflectance scale factor" key already set it in ApplyEntry.
            bool calibrated = header.CalibrationMetadata.TryGetValue("status", out status) &&
                string.Equals(status, "reflectance", StringComparison.OrdinalIgnoreCase);
            header.IsReflectanceCalibrated = calibrated || header.IsReflectanceCalibrated;
            // Only CalibrationService writes this provenance; reflectance marked any other way
            // comes from another program.
            header.ReflectanceOrigin = calibrated && header.CalibrationMetadata.TryGetValue("provenance", out provenance) && provenance == "VeldaFen"
                ? ReflectanceDataOrigin.Lumetra
                : header.IsReflectanceCalibrated ? ReflectanceDataOrigin.External : ReflectanceDataOrigin.Unknown;
            // Header and HeaderPath are replaced only after every check has passed, so a load that
            // throws leaves the previous header in place.
            Header = header;
            HeaderPath = headerPath;
        }

        /// <summary>
        /// Stores one normalised key and its brace-stripped value into header. The number parsers
        /// throw InvalidDataException naming the key, and keys that match no case and no prefix are
        /// dropped.
        /// </summary>
        private static void ApplyEntry(EnviHeader header, string key, string value)
        {
            switch (key)
            {
                case "samples": header.Samples = ParseInt(key, value); break;
                case "lines": header.Lines = ParseInt(key, value); break;
                case "bands": header.Bands = ParseInt(key, value); break;
                case "data type": header.DataType = ParseInt(key, value); break;
                case "interleave": header.Interleave = value.ToUpperInvariant(); break;
                case "byte order": header.ByteOrder = ParseInt(key, value); break;
                // Parsed as a number and truncated, so "512.0" gives 512.
                case "header offset": header.HeaderOffset = (long)ParseDouble(key, value); break;
                case "file type": header.FileType = value; break;
                case "data file":
                case "data_file": header.DataFile = value; break;
                case "data ignore value": header.DataIgnoreValue = ParseDouble(key, value); break;
                case "wavelength":
                    header.Wavelength = new List<double>();
                    // An unreadable entry becomes NaN so the list keeps one entry per band.
                    foreach (string item in SplitList(value))
                    {
                        double wavelength;
                        header.Wavelength.Add(double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out wavelength) ? wavelength : double.NaN);
                    }
                    break;
                case "wavelength units":
                    // "Unknown" is kept out so that the unit is asked for, as for a missing key.
                    header.WavelengthUnit = value.Length == 0 || value.Equals("unknown", StringComparison.OrdinalIgnoreCase) ? null : value;
                    break;
                case "default bands":
                    // The file counts bands from 1; EnviHeader counts from 0.
                    header.DefaultBands = new List<int>();
                    // "{1, 3, 5}" gives 0, 2, 4; an empty item such as the middle of "1,,3"
                    // throws.
                    foreach (string item in SplitList(value)) header.DefaultBands.Add(ParseInt(key, item) - 1);
                    // Set whenever the key is present, even if the list came out empty.
                    header.HasHeaderDefaultBands = true;
                    break;
                case "band names": header.BandNames = SplitList(value); break;
                case "classes": header.Classes = ParseInt(key, value); break;
                case "class names": header.ClassNames = SplitList(value); break;
                case "class lookup":
                    header.ClassLookup = new List<Color>();
                    List<string> components = SplitList(value);
                    // Components are taken three at a time as red, green and blue, and one or two
                    // left over at the end are ignored. Each is clamped by ParseByte, so "0, 300,
                    // -5" gives (0, 255, 0).
                    for (int i = 0; i + 2 < components.Count; i += 3)
                        header.ClassLookup.Add(Color.FromArgb(ParseByte(key, components[i]), ParseByte(key, components[i + 1]), ParseByte(key, components[i + 2])));
                    break;
                // Only the key's presence counts; its value is never read.
                case "reflectance scale factor": header.IsReflectanceCalibrated = true; break;
                default:
                    // Keys are already lower-case here, so "Calibration Status" arrives as
                    // "calibration status" and is stored under "status", which LoadHeader then
                    // reads.
                    if (key.StartsWith(CalibrationPrefix, StringComparison.Ordinal))
                        header.CalibrationMetadata[key.Substring(CalibrationPrefix.Length)] = value;
                    else if (key.StartsWith(ResultPrefix, StringComparison.Ordinal))
                        header.LumetraResultMetadata[key.Substring(ResultPrefix.Length)] = value;
                    break;
            }
        }

        /// <summary>
        /// Keys starting with this prefix are stored in CalibrationMetadata with the prefix
        /// removed.
        /// </summary>
        internal const string CalibrationPrefix = "calibration ";
        /// <summary>
        /// Result keys are written as "lumetra result type = {...}" and read into
        /// LumetraResultMetadata without the prefix.
        /// </summary>
        internal const string ResultPrefix = "lumetra ";

        /// <summary>
        /// Drops one leading "{" and everything from the last "}" on, then trims: "{ a, b }" gives
        /// "a, b", and a value without braces is only trimmed.
        /// </summary>
        private static string StripBraces(string value)
        {
            value = value.Trim();
            if (value.StartsWith("{", StringComparison.Ordinal)) value = value.Substring(1);
            int close = value.LastIndexOf('}');
            if (close >= 0) value = value.Substring(0, close);
            return value.Trim();
        }

        /// <summary>
        /// Blank input gives an empty list; otherwise every comma splits and each item is trimmed,
        /// so "a,,b" keeps an empty middle item.
        /// </summary>
        private static List<string> SplitList(string value)
        {
            var items = new List<string>();
            if (value.Trim().Length == 0) return items;
            foreach (string item in value.Split(',')) items.Add(item.Trim());
            return items;
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding blanks and a leading sign but no decimal point,
        /// so "3.0" throws.
        /// </summary>
        private static int ParseInt(string key, string value)
        {
            int result;
            if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new InvalidDataException("헤더 값을 읽을 수 없습니다: " + key + " = " + value);
            return result;
        }

        /// <summary>
        /// Invariant culture means "1.5" is read with a decimal point whatever the machine's
        /// locale.
        /// </summary>
        private static double ParseDouble(string key, string value)
        {
            double result;
            if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                throw new InvalidDataException("헤더 값을 읽을 수 없습니다: " + key + " = " + value);
            return result;
        }

        /// <summary>
        /// Out-of-range colour components are clamped rather than rejected: 300 gives 255 and -5
        /// gives 0.
        /// </summary>
        private static int ParseByte(string key, string value)
        {
            return Math.Max(0, Math.Min(255, ParseInt(key, value)));
        }

        /// <summary>
        /// Maps an ENVI data type code to its sample width: 1 byte for 1, 2 bytes for 2 and 12, 4
        /// bytes for 3, 4 and 13, and 8 bytes for 5, 14 and 15. Any other code returns 0, which
        /// LoadHeader rejects.
        /// </summary>
        internal static int BytesPerSample(int dataType)
        {
            switch (dataType)
            {
                case 1: return 1;
                case 2: case 12: return 2;
                case 3: case 4: case 13: return 4;
                case 5: case 14: case 15: return 8;
                default: return 0;
            }
        }

        /// <summary>
        /// Maps the file read-only without reading it; the file must hold at least header offset
        /// plus samples × lines × bands samples.
        /// </summary>
        public void LoadRawData(string rawDataPath)
        {
            if (Header == null) throw new InvalidOperationException("ENVI 헤더를 먼저 읽어야 합니다.");
            // Computed in long: 1000 samples × 1000 lines × 200 bands × 4 bytes plus a 512-byte
            // offset is 800000512, and the int product alone would overflow.
            long expected = Header.HeaderOffset + (long)Header.Samples * Header.Lines * Header.Bands * BytesPerSample(Header.DataType);
            lock (syncRoot)
            {
                // Closing first drops the shared pixel session and the old map, so if this load
                // then fails no raw data stays loaded.
                CloseMemoryMap();
                var stream = new FileStream(rawDataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    // A larger file is accepted; bytes past the expected size are never read.
                    if (stream.Length < expected)
                        throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                            "원시 데이터 파일 크기가 헤더와 맞지 않습니다. 필요: {0:N0} bytes, 실제: {1:N0} bytes", expected, stream.Length));
                    // Capacity 0 maps the whole file, and leaveOpen false hands the stream to the
                    // map, which disposes it along with itself.
                    memoryMap = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, null, HandleInheritability.None, false);
                }
                catch
                {
                    // The map did not take ownership, so the stream is closed here before the
                    // exception goes on.
                    stream.Dispose();
                    throw;
                }
                // Updated only when mapping succeeded.
                RawDataPath = rawDataPath;
            }
        }

        /// <summary>
        /// Safe to call at any time and more than once. Sessions already open keep their own view
        /// until they are disposed.
        /// </summary>
        public void CloseMemoryMap()
        {
            lock (syncRoot)
            {
                if (pixelSession != null) pixelSession.Dispose();
                pixelSession = null;
                if (memoryMap != null) memoryMap.Dispose();
                memoryMap = null;
            }
        }

        public ReadSession OpenReadSession()
        {
            lock (syncRoot)
            {
                if (memoryMap == null) throw new InvalidOperationException("원시 데이터가 로드되지 않았습니다.");
                // Offset 0 and size 0 give a view of the whole file, so ReadSession adds the
                // header offset itself. The caller owns the session and must dispose it; the
                // session copies the header's fields now, so a later LoadHeader does not change
                // it.
                return new ReadSession(Header, memoryMap.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read));
            }
        }

        /// <summary>
        /// The stored value, byte order corrected, with no scaling and no ignore-value filtering.
        /// </summary>
        public double GetRawPixelValue(int x, int y, int band)
        {
            lock (syncRoot)
            {
                // One session is shared by all calls and serialised by the lock; it throws
                // InvalidOperationException if no raw data is mapped.
                if (pixelSession == null) pixelSession = OpenReadSession();
                return pixelSession.GetValue(x, y, band);
            }
        }

        /// <summary>
        /// Equal bands mean a single band drawn through the colour map. Each channel is stretched
        /// over its valid values only; NaN, infinite and ignore-value pixels are drawn black.
        /// </summary>
        public Bitmap RenderRgbImage(int redBand, int greenBand, int blueBand, IProgress<int> progress,
            DisplaySettings settings, CancellationToken cancellationToken)
        {
            // A null settings object means default display settings.
            settings = settings ?? new DisplaySettings();
            int width = Header.Samples, height = Header.Lines;
            bool singleBand = redBand == greenBand && greenBand == blueBand;
            // One channel is read for a single-band image, three for colour.
            int[] bands = singleBand ? new[] { redBand } : new[] { redBand, greenBand, blueBand };
            var values = new float[bands.Length][];
            var low = new double[bands.Length];
            var high = new double[bands.Length];
            using (var session = OpenReadSession())
            {
                var row = new double[width];
                for (int channel = 0; channel < bands.Length; channel++)
                {
                    // checked throws OverflowException when width × height does not fit in an int.
                    values[channel] = new float[checked(width * height)];
                    for (int y = 0; y < height; y++)
                    {
                        // Cancellation is checked once per row in both passes.
                        cancellationToken.ThrowIfCancellationRequested();
                        session.ReadBandRow(y, bands[channel], row);
                        for (int x = 0; x < width; x++)
                            values[channel][y * width + x] = IsValid(row[x]) ? (float)row[x] : float.NaN;
                        // Reading fills 0..70 percent: with 3 channels and 100 lines, channel 1
                        // row 49 reports (100 + 50) × 70 / 300 = 35.
                        progress?.Report((int)((channel * (long)height + y + 1) * 70L / (bands.Length * (long)height)));
                    }
                    // Each channel's stretch is computed once its whole band has been read.
                    GetStretch(values[channel], settings, out low[channel], out high[channel]);
                }
            }
            // The palette is only used in the single-band branch.
            byte[] palette = DisplayColorMapPalette.Get(settings.ColorMap, settings.InvertColorMap);
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            try
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var output = new byte[width * 3];
                    for (int y = 0; y < height; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        for (int x = 0; x < width; x++)
                        {
                            int index = y * width + x;
                            int offset = x * 3;
                            if (singleBand)
                            {
                                float value = values[0][index];
                                if (float.IsNaN(value)) { output[offset] = output[offset + 1] = output[offset + 2] = 0; continue; }
                                // ToLevel gives 0..255, and each palette entry takes three bytes,
                                // so level 10 reads bytes 30, 31 and 32.
                                int level = ToLevel(value, low[0], high[0], settings) * 3;
                                // The palette is stored R, G, B and the bitmap B, G, R.
                                output[offset] = palette[level + 2];
                                output[offset + 1] = palette[level + 1];
                                output[offset + 2] = palette[level];
                            }
                            else if (float.IsNaN(values[0][index]) || float.IsNaN(values[1][index]) || float.IsNaN(values[2][index]))
                            {
                                // A pixel that is invalid in any of the three bands is drawn
                                // black.
                                output[offset] = output[offset + 1] = output[offset + 2] = 0;
                            }
                            else
                            {
                                // Format24bppRgb stores blue first, so red goes to offset + 2.
                                output[offset + 2] = (byte)ToLevel(values[0][index], low[0], high[0], settings);
                                output[offset + 1] = (byte)ToLevel(values[1][index], low[1], high[1], settings);
                                output[offset] = (byte)ToLevel(values[2][index], low[2], high[2], settings);
                            }
                        }
                        // Rows are copied one at a time to Scan0 + y × Stride because Stride may
                        // be larger than width × 3.
                        System.Runtime.InteropServices.Marshal.Copy(output, 0, IntPtr.Add(data.Scan0, y * data.Stride), output.Length);
                        // Drawing fills 70..100 percent: with 100 lines, row 49 reports 70 + 50 ×
                        // 30 / 100 = 85.
                        progress?.Report(70 + (int)((y + 1L) * 30L / height));
                    }
                }
                finally { bitmap.UnlockBits(data); }
            }
            catch { bitmap.Dispose(); throw; }
            // Reached only after every row was written; the caller owns and must dispose the
            // bitmap, while any exception, cancellation included, disposes it first.
            return bitmap;

            // The ignore value is compared exactly, so 0.0001 does not match an ignore value of 0.
            bool IsValid(double value)
            {
                return !double.IsNaN(value) && !double.IsInfinity(value) &&
                    !(Header.DataIgnoreValue.HasValue && value == Header.DataIgnoreValue.Value);
            }
        }

        /// <summary>
        /// Percentile stretch over a sample of at most about 200000 valid values, or the full range
        /// for MinMax. A flat or empty band is widened by 0.5 each way.
        /// </summary>
        private static void GetStretch(float[] values, DisplaySettings settings, out double low, out double high)
        {
            var valid = new List<float>();
            // For 1000000 pixels the stride is 5 and 200000 positions are visited; for 300000 the
            // stride is 1 and all of them are visited.
            int stride = Math.Max(1, values.Length / 200000);
            for (int i = 0; i < values.Length; i += stride)
                if (!float.IsNaN(values[i])) valid.Add(values[i]);
            // A band with no valid value gets 0..1 so ToLevel never divides by zero.
            if (valid.Count == 0) { low = 0; high = 1; return; }
            valid.Sort();
            bool percentile = settings.StretchMode == DisplayStretchMode.Percentile;
            // Percentiles are clamped to 0..100; MinMax uses fractions 0 and 1, that is the
            // smallest and largest sampled value.
            double lowFraction = percentile ? Math.Max(0, Math.Min(100, settings.LowPercentile)) / 100.0 : 0.0;
            double highFraction = percentile ? Math.Max(0, Math.Min(100, settings.HighPercentile)) / 100.0 : 1.0;
            // With 1001 valid values and percentiles 2 and 98, the indices are round(1000 × 0.02)
            // = 20 and round(1000 × 0.98) = 980.
            low = valid[(int)Math.Round((valid.Count - 1) * lowFraction)];
            high = valid[(int)Math.Round((valid.Count - 1) * highFraction)];
            // A band where every value is 7 gets 6.5..7.5, so it draws at mid level instead of
            // dividing by zero.
            if (high - low < 1e-12) { low -= 0.5; high += 0.5; }
        }

        /// <summary>
        /// Stretches to 0..1, then applies contrast (percent around mid-grey), brightness (percent
        /// shift) and gamma (1 = unchanged), giving a level 0..255.
        /// </summary>
        private static int ToLevel(double value, double low, double high, DisplaySettings settings)
        {
            // GetStretch keeps high above low, so the division is finite; values outside low..high
            // clip to 0 or 1.
            double t = Math.Max(0.0, Math.Min(1.0, (value - low) / (high - low)));
            // With low 0, high 100, value 75, contrast 20 and brightness 10: t = 0.75, then 0.25 ×
            // 1.2 + 0.5 + 0.1 = 0.9.
            t = (t - 0.5) * (1.0 + settings.Contrast / 100.0) + 0.5 + settings.Brightness / 100.0;
            t = Math.Max(0.0, Math.Min(1.0, t));
            // Gamma 0, negative or exactly 1 leaves t unchanged; gamma 2 turns 0.25 into 0.5.
            if (settings.Gamma > 0 && settings.Gamma != 1.0) t = Math.Pow(t, 1.0 / settings.Gamma);
            // Math.Round rounds halves to even, so 0.9 × 255 = 229.5 gives 230.
            return (int)Math.Round(t * 255.0);
        }

        /// <summary>
        /// Colours band 0 by the header's class lookup; values outside the lookup are drawn black
        /// for 0 and from the spectral colour map otherwise.
        /// </summary>
        public Bitmap RenderClassificationImage(IProgress<int> progress, CancellationToken cancellationToken)
        {
            int width = Header.Samples, height = Header.Lines;
            // This fixed palette colours the values that have no lookup entry.
            byte[] palette = DisplayColorMapPalette.Get(DisplayColorMapKind.Spectral, false);
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            try
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    using (var session = OpenReadSession())
                    {
                        var row = new double[width];
                        var output = new byte[width * 3];
                        for (int y = 0; y < height; y++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Only band 0 is read; it holds the class values.
                            session.ReadBandRow(y, 0, row);
                            for (int x = 0; x < width; x++)
                            {
                                int offset = x * 3;
                                double raw = row[x];
                                // Values are rounded to the nearest integer (2.6 gives 3, 2.5
                                // gives 2 by round-half-to-even), clamped to the int range, and
                                // NaN or infinity becomes 0.
                                int value = double.IsNaN(raw) || double.IsInfinity(raw) ? 0 : (int)Math.Round(Math.Max(int.MinValue, Math.Min(int.MaxValue, raw)));
                                // A lookup entry wins even for 0. Values past the lookup pick
                                // palette entry (value × 47) & 255: value 3 gives entry 141, bytes
                                // 423..425, and -1 gives entry 209, so nearby classes get
                                // far-apart colours.
                                Color color = value >= 0 && value < Header.ClassLookup.Count ? Header.ClassLookup[value]
                                    : value == 0 ? Color.Black
                                    : Color.FromArgb(palette[(value * 47 & 255) * 3], palette[(value * 47 & 255) * 3 + 1], palette[(value * 47 & 255) * 3 + 2]);
                                // Bytes go in blue, green, red order for Format24bppRgb.
                                output[offset] = color.B;
                                output[offset + 1] = color.G;
                                output[offset + 2] = color.R;
                            }
                            System.Runtime.InteropServices.Marshal.Copy(output, 0, IntPtr.Add(data.Scan0, y * data.Stride), output.Length);
                            // Progress runs 0..100 over the rows.
                            progress?.Report((int)((y + 1L) * 100L / height));
                        }
                    }
                }
                finally { bitmap.UnlockBits(data); }
            }
            catch { bitmap.Dispose(); throw; }
            return bitmap;
        }

        /// <summary>
        /// A reader over its own read-only view. GetValue keeps no state, so one session may be
        /// shared by several threads; ReadSpectrum and ReadBandRow fill the caller's buffer.
        /// </summary>
        public sealed unsafe class ReadSession : IDisposable
        {
            /// <summary>
            /// Disposed by this session only; the loader's map may be closed while it is still
            /// open.
            /// </summary>
            private readonly MemoryMappedViewAccessor accessor;
            /// <summary>
            /// Start of the view; header offset and sample positions are added to it in GetValue.
            /// </summary>
            private readonly byte* pointer;
            /// <summary>
            /// Copied from the header at construction so the session does not depend on later
            /// header changes.
            /// </summary>
            private readonly int samples, lines, bands, dataType, bytesPerSample;
            private readonly long headerOffset;
            /// <summary>
            /// BSQ is the case where neither IsBip nor bil is set.
            /// </summary>
            private readonly bool swap, bil;
            /// <summary>
            /// 0 while open, 1 once Dispose has run.
            /// </summary>
            private int disposed;

            internal ReadSession(EnviHeader header, MemoryMappedViewAccessor accessor)
            {
                this.accessor = accessor;
                byte* start = null;
                // Pins the view for raw pointer access; Dispose releases it before disposing the
                // accessor.
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref start);
                pointer = start;
                samples = header.Samples; lines = header.Lines; bands = header.Bands;
                dataType = header.DataType; bytesPerSample = BytesPerSample(header.DataType);
                headerOffset = header.HeaderOffset;
                // On a little-endian machine byte order 1 swaps and 0 does not; on a big-endian
                // machine it is the reverse.
                swap = (header.ByteOrder == 1) == BitConverter.IsLittleEndian;
                IsBip = header.Interleave == "BIP";
                bil = header.Interleave == "BIL";
            }

            public bool IsBip { get; private set; }

            public double GetValue(int x, int y, int band)
            {
                // Casting to uint turns negatives into large values, so one comparison rejects
                // both -1 and values past the end.
                if ((uint)x >= (uint)samples || (uint)y >= (uint)lines || (uint)band >= (uint)bands)
                    throw new ArgumentOutOfRangeException(null, "좌표 또는 밴드가 영상 범위를 벗어났습니다.");
                // With 4 samples, 3 lines and 2 bands, pixel (2, 1) in band 0 is element 12 in
                // BIP, 10 in BIL and 6 in BSQ.
                long index = IsBip ? ((long)y * samples + x) * bands + band
                    : bil ? ((long)y * bands + band) * samples + x
                    : ((long)band * lines + y) * samples + x;
                // Byte address is start + header offset + element × width: element 10 of 4-byte
                // data after a 128-byte header is byte 168.
                return Read(pointer + headerOffset + index * bytesPerSample);
            }

            public void ReadSpectrum(int x, int y, double[] destination)
            {
                // destination must hold at least bands values; each goes through GetValue's bounds
                // check.
                for (int band = 0; band < bands; band++) destination[band] = GetValue(x, y, band);
            }

            public void ReadBandRow(int y, int band, double[] destination)
            {
                // destination must hold at least samples values.
                for (int x = 0; x < samples; x++) destination[x] = GetValue(x, y, band);
            }

            /// <summary>
            /// Decodes one sample: 1 unsigned byte, 2 and 12 signed and unsigned 16-bit, 3 and 13
            /// signed and unsigned 32-bit, 4 float, 14 and 15 signed and unsigned 64-bit.
            /// </summary>
            private double Read(byte* p)
            {
                switch (dataType)
                {
                    case 1: return *p;
                    case 2: return (short)Load16(p);
                    case 12: return Load16(p);
                    case 3: return (int)Load32(p);
                    case 13: return Load32(p);
                    // The corrected bits are reinterpreted as a float, not converted from an
                    // integer.
                    case 4: { uint bits = Load32(p); return *(float*)&bits; }
                    case 14: return (long)Load64(p);
                    case 15: return Load64(p);
                    // Since LoadHeader rejects codes BytesPerSample does not know, only type 5, a
                    // double, reaches this branch.
                    default: { ulong bits = Load64(p); return *(double*)&bits; }
                }
            }

            private ushort Load16(byte* p)
            {
                ushort value = *(ushort*)p;
                // Swapping turns 0x1234 into 0x3412.
                return swap ? (ushort)((value >> 8) | (value << 8)) : value;
            }

            private uint Load32(byte* p)
            {
                uint value = *(uint*)p;
                return swap ? Swap32(value) : value;
            }

            private ulong Load64(byte* p)
            {
                ulong value = *(ulong*)p;
                // Swaps each half and exchanges the halves, reversing all eight bytes:
                // 0x1122334455667788 becomes 0x8877665544332211.
                return swap ? ((ulong)Swap32((uint)value) << 32) | Swap32((uint)(value >> 32)) : value;
            }

            private static uint Swap32(uint value)
            {
                // Reverses the four bytes: 0x11223344 becomes 0x44332211.
                return (value >> 24) | ((value >> 8) & 0xFF00u) | ((value << 8) & 0xFF0000u) | (value << 24);
            }

            public void Dispose()
            {
                // Interlocked makes a second or concurrent Dispose return without releasing the
                // pointer twice.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                accessor.Dispose();
            }
        }
    }
}
