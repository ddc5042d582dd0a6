/*
 * Writes analysis results as ENVI raw data and header pairs. WriteSpectralIndex writes one float
 * band; WriteClassificationSet writes a class image plus optional rule and minimum-angle images,
 * reading the source cube again for the rule image. Every path is registered through Partial and
 * written under a ".partial" name. Commit renames them all only after each file has been closed,
 * while any exception runs Discard, which deletes the partial files, and then rethrows.
 * BeginHeader writes the shared header keys and copies georeferencing from the source header, and
 * each caller then appends its own keys and result entries through Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lumetra_workspace
{
    /// <summary>
    /// Which extra SAM images are written beside the class image.
    /// </summary>
    internal sealed class LumetraClassificationEnviOptions
    {
        internal LumetraClassificationEnviOptions(bool includeRuleImage, bool includeMinimumAngle)
        {
            IncludeRuleImage = includeRuleImage;
            IncludeMinimumAngle = includeMinimumAngle;
        }
        internal bool IncludeRuleImage { get; private set; }
        internal bool IncludeMinimumAngle { get; private set; }
    }

    /// <summary>
    /// Saves analysis results as ENVI files whose "lumetra …" header keys EnviLoader reads back
    /// into LumetraResultMetadata, so LumetraDocumentWorkflow reopens them as the same result kind.
    /// Every file is first written as ".partial" and renamed only when all files are complete.
    /// </summary>
    internal static class LumetraEnviResultWriter
    {
        /// <summary>
        /// Written in place of NaN and infinite index values; the header declares the same number
        /// as its data ignore value.
        /// </summary>
        private const float IgnoreValue = -9999f;

        /// <summary>
        /// One float band, BSQ; invalid (NaN) pixels are stored as the data ignore value -9999.
        /// </summary>
        internal static void WriteSpectralIndex(string dataPath, LumetraSpectralIndexResult index, string sourceDescription, EnviLoader source)
        {
            // Works on a copy, so the index result's own array is left unchanged.
            var values = new float[index.Values.Length];
            // Example: index values {0.5, NaN, +Infinity} are written as {0.5, -9999, -9999}.
            for (int i = 0; i < values.Length; i++)
                values[i] = float.IsNaN(index.Values[i]) || float.IsInfinity(index.Values[i]) ? IgnoreValue : index.Values[i];
            var files = new List<string[]>();
            try
            {
                using (var output = OpenData(files, dataPath))
                    WriteFloats(output, values, values.Length);
                // Data type 4 is ENVI's 32-bit float code. Join drops blank parts, so a null
                // sourceDescription leaves just the index name in the description.
                using (StreamWriter writer = BeginHeader(Partial(files, Path.ChangeExtension(dataPath, ".hdr")), index.Width, index.Height, 1, 4, "bsq",
                    "ENVI Standard", Join(" · ", index.IndexName, sourceDescription), source))
                {
                    // Must stay equal to IgnoreValue so that readers mask exactly the replaced
                    // pixels.
                    writer.WriteLine("data ignore value = -9999");
                    writer.WriteLine("band names = {" + Clean(index.IndexName, true) + "}");
                    Result(writer, "result type", "spectral index");
                    Result(writer, "index name", index.IndexName);
                    Result(writer, "index formula", index.Formula);
                    Result(writer, "index bands", index.Bands);
                    // Only the file name is stored, not the full source path.
                    if (source?.HeaderPath != null) Result(writer, "source file", Path.GetFileName(source.HeaderPath));
                }
                // Runs only after both using blocks have closed their files, so no rename touches
                // an open stream.
                Commit(files);
            }
            catch { Discard(files); throw; }
        }

        /// <summary>
        /// Writes base_class (byte labels, or 16-bit beyond 255 classes) and, as asked, base_rule
        /// (one float band per class: the spectral angle in radians, recomputed from source, BIP)
        /// and base_minangle (float radians). Undefined angles are stored as NaN.
        /// </summary>
        internal static void WriteClassificationSet(string fileName, LumetraSamClassificationResult result, EnviLoader source,
            LumetraClassificationEnviOptions options, IProgress<int> progress, CancellationToken token)
        {
            int width = result.Width, height = result.Height, classCount = result.Classes.Count;
            // The rule image needs a source cube whose band count matches the class spectra and
            // whose size matches the result. The check runs before any file is created, so a
            // mismatch leaves nothing to discard.
            if (options.IncludeRuleImage && (source?.Header == null || source.Header.Bands != result.Classes[0].Spectrum.Count ||
                source.Header.Samples != width || source.Header.Lines != height))
                throw new InvalidOperationException("분류 원본 영상이 없거나 분류 결과와 맞지 않아 Rule 영상을 계산할 수 없습니다.");
            // GetDirectoryName yields null for a root path or null input; the current directory is
            // used then.
            string directory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory;
            // Drops the extension so each output gets its own suffix, e.g. C:\out\scene.dat gives
            // C:\out\scene_class.dat and C:\out\scene_rule.dat.
            string baseName = Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName));
            // Example: 0.1 radians becomes 5.7296 degrees and is written as "5.73" with invariant
            // digits.
            string maximumDegrees = (result.MaximumAngleRadians * 180.0 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture);
            // Progress counts rows across all requested images. With height 100 and both options
            // there are 300 rows, so the class image finishes at 33%.
            int totalRows = height * (1 + (options.IncludeRuleImage ? 1 : 0) + (options.IncludeMinimumAngle ? 1 : 0));
            int doneRows = 0;
            var files = new List<string[]>();
            try
            {
                // Labels above 255 do not fit in a byte. The image then stores two bytes per
                // pixel, low byte first, to match byte order 0 and ENVI data type 12.
                bool wide = classCount > 255;
                using (var output = OpenData(files, baseName + "_class.dat"))
                {
                    // One buffer is reused for every row.
                    var bytes = new byte[width * (wide ? 2 : 1)];
                    for (int y = 0; y < height; y++)
                    {
                        // Cancellation is checked once per row; the resulting exception reaches
                        // the catch, which discards every partial file.
                        token.ThrowIfCancellationRequested();
                        for (int x = 0; x < width; x++)
                        {
                            int label = result.Labels[y * width + x];
                            // Example: label 300 is stored as bytes 44 and 1.
                            if (wide) { bytes[x * 2] = (byte)label; bytes[x * 2 + 1] = (byte)(label >> 8); }
                            else bytes[x] = (byte)label;
                        }
                        output.Write(bytes, 0, bytes.Length);
                        Report(progress, ++doneRows, totalRows);
                    }
                }
                using (StreamWriter writer = BeginHeader(Partial(files, baseName + "_class.hdr"), width, height, 1, wide ? 12 : 1, "bsq",
                    "ENVI Classification", "SAM Class Image", source))
                {
                    // The count includes the extra Unclassified entry, so 3 classes give "classes
                    // = 4".
                    writer.WriteLine("classes = " + (classCount + 1).ToString(CultureInfo.InvariantCulture));
                    // Black comes first for Unclassified, then one RGB triple per class in list
                    // order. The header thus ties label 0 to Unclassified and label n to
                    // Classes[n-1].
                    writer.WriteLine("class lookup = {0, 0, 0" + string.Concat(result.Classes.Select(c =>
                        string.Format(CultureInfo.InvariantCulture, ", {0}, {1}, {2}", c.Color.R, c.Color.G, c.Color.B))) + "}");
                    // List items are cleaned so that a comma in a class name cannot split the
                    // list.
                    writer.WriteLine("class names = {Unclassified" + string.Concat(result.Classes.Select(c => ", " + Clean(c.Name, true))) + "}");
                    writer.WriteLine("band names = {SAM Class Image}");
                    Result(writer, "result type", "classification");
                    Result(writer, "algorithm", "SAM");
                    Result(writer, "maximum angle degrees", maximumDegrees);
                }
                if (options.IncludeRuleImage)
                {
                    // doneRows is passed by ref so the rule rows advance the same progress count
                    // as the other images.
                    using (var output = OpenData(files, baseName + "_rule.dat"))
                        WriteRuleImage(output, result, source, progress, token, ref doneRows, totalRows);
                    // BIP with one band per class matches the pixel-major rows that WriteRuleImage
                    // writes.
                    using (StreamWriter writer = BeginHeader(Partial(files, baseName + "_rule.hdr"), width, height, classCount, 4, "bip",
                        "ENVI Standard", "SAM Rule Image", source))
                    {
                        writer.WriteLine("band names = {" + string.Join(", ", result.Classes.Select(c => Clean(c.Name, true))) + "}");
                        Result(writer, "result type", "SAM rule image");
                        Result(writer, "algorithm", "SAM");
                        Result(writer, "maximum angle degrees", maximumDegrees);
                    }
                }
                if (options.IncludeMinimumAngle)
                {
                    using (var output = OpenData(files, baseName + "_minangle.dat"))
                    {
                        var row = new float[width];
                        for (int y = 0; y < height; y++)
                        {
                            token.ThrowIfCancellationRequested();
                            for (int x = 0; x < width; x++)
                            {
                                double angle = result.MinimumAngles[y * width + x];
                                // Infinite minimum angles are stored as NaN, the same undefined
                                // marker used in the rule image.
                                row[x] = double.IsInfinity(angle) ? float.NaN : (float)angle;
                            }
                            WriteFloats(output, row, width);
                            Report(progress, ++doneRows, totalRows);
                        }
                    }
                    using (StreamWriter writer = BeginHeader(Partial(files, baseName + "_minangle.hdr"), width, height, 1, 4, "bsq",
                        "ENVI Standard", "SAM Minimum Angle", source))
                    {
                        writer.WriteLine("band names = {SAM Minimum Angle}");
                        Result(writer, "result type", "SAM minimum angle");
                        Result(writer, "algorithm", "SAM");
                        Result(writer, "maximum angle degrees", maximumDegrees);
                    }
                }
                // A final check catches a cancellation requested after the last row, so all files
                // are discarded instead of committed.
                token.ThrowIfCancellationRequested();
                Commit(files);
            }
            catch { Discard(files); throw; }
        }

        /// <summary>
        /// The angle to each class uses the same cosine rule as the SAM workflow, so the smallest
        /// band value of a pixel equals its minimum angle.
        /// </summary>
        private static void WriteRuleImage(Stream output, LumetraSamClassificationResult result, EnviLoader source,
            IProgress<int> progress, CancellationToken token, ref int doneRows, int totalRows)
        {
            // The band count comes from the source header, which WriteClassificationSet already
            // checked against the class spectra.
            int width = result.Width, classCount = result.Classes.Count, bands = source.Header.Bands;
            // Class norms are computed once instead of once per pixel.
            var norms = new double[classCount];
            for (int c = 0; c < classCount; c++)
                norms[c] = Math.Sqrt(result.Classes[c].Spectrum.Sum(v => v * v));
            var spectrum = new double[bands];
            // Holds classCount floats per pixel, pixel after pixel, which is the BIP layout
            // declared in the header.
            var row = new float[width * classCount];
            using (var session = source.OpenReadSession())
                for (int y = 0; y < result.Height; y++)
                {
                    token.ThrowIfCancellationRequested();
                    for (int x = 0; x < width; x++)
                    {
                        // The session fills the reused spectrum buffer for each pixel.
                        session.ReadSpectrum(x, y, spectrum);
                        double pixelNorm = Math.Sqrt(spectrum.Sum(v => v * v));
                        for (int c = 0; c < classCount; c++)
                        {
                            double dot = 0;
                            for (int b = 0; b < bands; b++) dot += spectrum[b] * result.Classes[c].Spectrum[b];
                            // Example: pixel (1, 0) against class (1, 1) gives dot 1 and norms 1
                            // and 1.414, so the cosine is 0.707 and the angle is 0.785 rad.
                            double cosine = dot / (pixelNorm * norms[c]);
                            // Clamping to [-1, 1] absorbs rounding slightly outside that range,
                            // which would otherwise make Acos return NaN. A zero pixel or class
                            // norm gives a NaN or infinite cosine, and that angle is stored as
                            // NaN.
                            row[x * classCount + c] = pixelNorm > 0 && !double.IsNaN(cosine) && !double.IsInfinity(cosine)
                                ? (float)Math.Acos(Math.Max(-1, Math.Min(1, cosine))) : float.NaN;
                        }
                    }
                    WriteFloats(output, row, row.Length);
                    Report(progress, ++doneRows, totalRows);
                }
        }

        /// <summary>
        /// Returns the open writer so callers can append their own keys; disposing it closes the
        /// header file.
        /// </summary>
        private static StreamWriter BeginHeader(string path, int samples, int lines, int bands, int dataType, string interleave,
            string fileType, string description, EnviLoader source)
        {
            // false overwrites any leftover partial header from an earlier attempt.
            var writer = new StreamWriter(path, false);
            writer.WriteLine("ENVI");
            writer.WriteLine("description = {" + Clean(description, false) + "}");
            writer.WriteLine("samples = " + samples.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("lines = " + lines.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("bands = " + bands.ToString(CultureInfo.InvariantCulture));
            // The data files hold pixels only, with no leading header bytes.
            writer.WriteLine("header offset = 0");
            writer.WriteLine("file type = " + fileType);
            writer.WriteLine("data type = " + dataType.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("interleave = " + interleave);
            // Declares little-endian order, matching WriteFloats and the low-byte-first 16-bit
            // labels.
            writer.WriteLine("byte order = 0");
            foreach (string line in ReadGeoreference(source)) writer.WriteLine(line);
            return writer;
        }

        /// <summary>
        /// The source header's "map info" and "coordinate system string" entries, copied as
        /// written, since results keep the source's pixel grid.
        /// </summary>
        private static IEnumerable<string> ReadGeoreference(EnviLoader source)
        {
            var entries = new List<string>();
            // With no source or no header file on disk, no georeferencing is copied.
            if (source?.HeaderPath == null || !File.Exists(source.HeaderPath)) return entries;
            string[] lines = File.ReadAllLines(source.HeaderPath);
            for (int i = 0; i < lines.Length; i++)
            {
                int equals = lines[i].IndexOf('=');
                if (equals <= 0) continue;
                // Keys are normalised by collapsing whitespace and lowercasing, so "Map   Info ="
                // matches "map info".
                string key = string.Join(" ", lines[i].Substring(0, equals).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
                string entry = lines[i];
                // A braced value may span several lines. Following lines are appended until one
                // contains "}" or the file ends, and advancing i keeps them from being parsed as
                // keys.
                if (lines[i].Substring(equals + 1).Trim().StartsWith("{", StringComparison.Ordinal))
                    while (entry.IndexOf('}') < 0 && i + 1 < lines.Length) entry += Environment.NewLine + lines[++i];
                // The entry is kept verbatim, including the key as the source wrote it.
                if (key == "map info" || key == "coordinate system string") entries.Add(entry);
            }
            return entries;
        }

        private static void Result(StreamWriter writer, string key, string value)
        {
            // The shared prefix marks the keys that EnviLoader reads back as result metadata.
            writer.WriteLine(EnviLoader.ResultPrefix + key + " = {" + Clean(value, false) + "}");
        }

        /// <summary>
        /// Braces and line breaks would end or split a braced value; in list items a comma would
        /// also split it.
        /// </summary>
        private static string Clean(string value, bool listItem)
        {
            // Example: "a{b}" followed by a line break and "c" becomes "a(b) c"; as a list item,
            // "Oak, dry" becomes "Oak  dry".
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("{", "(").Replace("}", ")");
            return listItem ? value.Replace(",", " ") : value;
        }

        private static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Registers path for the final rename and returns the ".partial" name to write.
        /// </summary>
        private static string Partial(List<string[]> files, string path)
        {
            // Each pair is {partial, final}. It is registered before the file is created, so
            // Discard also covers a file whose write failed partway.
            files.Add(new[] { path + ".partial", path });
            return path + ".partial";
        }

        private static FileStream OpenData(List<string[]> files, string path)
        {
            // FileMode.Create replaces a stale partial file; FileShare.None keeps other openers
            // out while it is written.
            return new FileStream(Partial(files, path), FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Copies the floats in machine order, which on Windows is little-endian, as "byte order
        /// = 0" states.
        /// </summary>
        private static void WriteFloats(Stream output, float[] values, int count)
        {
            // checked makes an overflowing size throw instead of allocating a wrong length; e.g.
            // 1000 floats need 4000 bytes.
            var bytes = new byte[checked(count * sizeof(float))];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            output.Write(bytes, 0, bytes.Length);
        }

        private static void Report(IProgress<int> progress, int done, int total)
        {
            // Example: 50 of 300 rows reports 16. The long product avoids overflow, and Max avoids
            // division by zero when there are no rows.
            progress?.Report((int)(done * 100L / Math.Max(1, total)));
        }

        private static void Commit(List<string[]> files)
        {
            foreach (string[] file in files)
            {
                // File.Move throws when the target exists, so an earlier result with the same name
                // is deleted first.
                if (File.Exists(file[1])) File.Delete(file[1]);
                File.Move(file[0], file[1]);
            }
        }

        private static void Discard(List<string[]> files)
        {
            // Only the ".partial" names are deleted, so final files from an earlier save stay
            // untouched.
            foreach (string[] file in files)
                if (File.Exists(file[0])) File.Delete(file[0]);
        }
    }
}
