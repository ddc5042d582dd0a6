/*
 * Classifies every pixel of a loaded ENVI cube by spectral angle against a set of reference
 * spectra, and renders the labels as a colour image. It also reads and writes the JSON file that
 * stores training ROIs. ExecuteAsync runs the classification off the calling thread. Each class
 * spectrum is first checked and its norm computed. Rows are then processed in parallel by
 * per-thread workers, each holding its own read session and count buffer, which are merged when
 * each worker finishes. The training-file types validate on both load and save by rebuilding every
 * ROI against the stored image size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraSamClassificationWorkflow
    {
        internal Task<LumetraSamClassificationResult> ExecuteAsync(EnviLoader document, IList<LumetraSamClassDefinition> classes, double maximumAngleRadians, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run as well means a cancellation raised before the task
            // starts gives a cancelled task without calling Execute.
            return Task.Run(() => Execute(document, classes, maximumAngleRadians, progress, cancellationToken), cancellationToken);
        }

        private static LumetraSamClassificationResult Execute(EnviLoader document, IList<LumetraSamClassDefinition> classes, double maximumAngleRadians, IProgress<int> progress, CancellationToken cancellationToken)
        {
            if (document == null || document.Header == null) throw new InvalidOperationException("분류할 ENVI 데이터가 없습니다.");
            if (classes == null || classes.Count == 0) throw new InvalidOperationException("분류 기준 ROI를 하나 이상 추가하세요.");
            // The angle must lie in (0, π], the range where cosine strictly decreases. This lets
            // the per-pixel test compare cosines instead of calling Acos for each class.
            if (double.IsNaN(maximumAngleRadians) || maximumAngleRadians <= 0 || maximumAngleRadians > Math.PI) throw new ArgumentOutOfRangeException("maximumAngleRadians");

            EnviHeader header = document.Header; int bands = header.Bands, width = header.Samples, height = header.Lines;
            PreparedClass[] prepared = new PreparedClass[classes.Count];
            for (int i = 0; i < classes.Count; i++)
            {
                LumetraSamClassDefinition cls = classes[i];
                // Every reference spectrum must have exactly one value per band, because the dot
                // products below index it by band without bounds checks of their own.
                if (cls == null || cls.Spectrum == null || cls.Spectrum.Count != bands) throw new InvalidOperationException("각 분류 기준 ROI의 밴드 수는 원본 데이터와 같아야 합니다.");
                double sum = 0; for (int b = 0; b < bands; b++) sum += cls.Spectrum[b] * cls.Spectrum[b];
                // A zero, infinite or NaN squared norm would make every cosine for this class NaN
                // or infinite, so such spectra are rejected here rather than silently skipped per
                // pixel.
                if (sum <= 0 || double.IsInfinity(sum) || double.IsNaN(sum)) throw new InvalidOperationException("0으로만 구성된 기준 스펙트럼은 분류에 사용할 수 없습니다.");
                prepared[i] = new PreparedClass(cls, Math.Sqrt(sum));
            }

            // Label 0 means unclassified and label c+1 means prepared[c]. counts therefore has one
            // extra slot, and counts[0] holds the number of unclassified pixels.
            int[] labels = new int[width * height]; double[] minimumAngles = new double[labels.Length];
            // A pixel is labelled when its best cosine is at least cos(maximumAngle). For example,
            // a limit of 0.1 rad gives a threshold of about 0.995.
            int[] counts = new int[classes.Count + 1]; double thresholdCosine = Math.Cos(maximumAngleRadians);
            int completedRows = 0, lastProgress = -1; object countLock = new object();
            ParallelOptions parallelOptions = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) };

            // Each worker thread gets its own SamWorker with its own read session and scratch
            // buffers. Each y writes only its own row range of labels and minimumAngles, so those
            // arrays need no locking.
            Parallel.For(0, height, parallelOptions, () => new SamWorker(document.OpenReadSession(), bands, width, prepared.Length, counts.Length), (y, loop, worker) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                int row = y * width;
                // BIP data is read one pixel spectrum at a time. Other layouts are read one band
                // row at a time, and dot products for the whole row are accumulated across bands.
                if (worker.Source.IsBip)
                {
                    for (int x = 0; x < width; x++)
                    {
                        worker.Source.ReadSpectrum(x, y, worker.Values);
                        double pixelNormSquared = 0; for (int b = 0; b < bands; b++) { double v = worker.Values[b]; pixelNormSquared += v * v; }
                        int label; double angle;
                        ClassifyPixel(worker.Values, pixelNormSquared, prepared, thresholdCosine, out label, out angle);
                        StorePixel(row + x, label, angle, labels, minimumAngles, worker.Counts);
                    }
                }
                else
                {
                    // The row accumulators are reused across rows by the same worker, so they must
                    // be zeroed before summing the bands of the next row.
                    Array.Clear(worker.Norms, 0, width); for (int c = 0; c < worker.Dots.Length; c++) Array.Clear(worker.Dots[c], 0, width);
                    for (int b = 0; b < bands; b++)
                    {
                        worker.Source.ReadBandRow(y, b, worker.BandValues);
                        // After the last band, Norms[x] is the pixel's squared length and
                        // Dots[c][x] is its dot product with class c. This is the same math
                        // ClassifyPixel does, reordered to match band-row reads.
                        for (int x = 0; x < width; x++) { double v = worker.BandValues[x]; worker.Norms[x] += v * v; for (int c = 0; c < prepared.Length; c++) worker.Dots[c][x] += v * prepared[c].Spectrum[b]; }
                    }
                    for (int x = 0; x < width; x++)
                    {
                        // bestAngle stays positive infinity when the pixel norm is invalid (for
                        // example an all-zero pixel) or when every cosine is NaN or infinite.
                        int label = 0; double bestAngle = double.PositiveInfinity; double pixelNormSquared = worker.Norms[x];
                        if (IsValidNorm(pixelNormSquared))
                        {
                            double pixelLength = Math.Sqrt(pixelNormSquared), bestCosine = double.NegativeInfinity; int bestClass = 0;
                            for (int c = 0; c < prepared.Length; c++)
                            {
                                double cosine = worker.Dots[c][x] / (pixelLength * prepared[c].Norm);
                                if (double.IsNaN(cosine) || double.IsInfinity(cosine)) continue;
                                // Rounding can push a cosine slightly past ±1, for example
                                // 1.0000000000000002, and Acos would then return NaN. Clamping
                                // keeps the angle finite.
                                cosine = Math.Max(-1, Math.Min(1, cosine));
                                // The strict comparison keeps the first class on ties.
                                if (cosine > bestCosine) { bestCosine = cosine; bestClass = c + 1; }
                            }
                            // The best angle is recorded even when it exceeds the limit. Such a
                            // pixel keeps label 0 but still gets a meaningful minimum angle.
                            if (bestClass > 0) { bestAngle = Math.Acos(bestCosine); if (bestCosine >= thresholdCosine) label = bestClass; }
                        }
                        StorePixel(row + x, label, bestAngle, labels, minimumAngles, worker.Counts);
                    }
                }
                // Rows finish out of order, so progress is based on how many rows have completed,
                // not on y.
                int completed = Interlocked.Increment(ref completedRows);
                ReportProgress(progress, height, completed, ref lastProgress);
                return worker;
            }, worker =>
            {
                // This runs once per worker when it finishes. The lock serialises the merge of its
                // private counts into the shared totals, and the worker's read session is then
                // released.
                lock (countLock) { for (int i = 0; i < counts.Length; i++) counts[i] += worker.Counts[i]; }
                worker.Dispose();
            });

            // The bitmap is built only after Parallel.For returns, when every label has been
            // written.
            Bitmap image = RenderClassificationImage(width, height, labels, prepared);
            return new LumetraSamClassificationResult(image, width, height, labels, minimumAngles, counts, maximumAngleRadians, classes);
        }

        /// <summary>
        /// Computes, for a single pixel spectrum, the class with the largest cosine. It outputs
        /// label 0 with angle +∞ for an invalid norm, and label 0 with a finite angle when the best
        /// match is outside the threshold.
        /// </summary>
        private static void ClassifyPixel(double[] values, double pixelNormSquared, PreparedClass[] prepared, double thresholdCosine, out int label, out double bestAngle)
        {
            label = 0; bestAngle = double.PositiveInfinity;
            if (!IsValidNorm(pixelNormSquared)) return;
            double pixelLength = Math.Sqrt(pixelNormSquared), bestCosine = double.NegativeInfinity; int bestClass = 0;
            for (int c = 0; c < prepared.Length; c++)
            {
                // Each class costs one full dot product over all bands. With many classes, this is
                // the cost per pixel on the BIP path.
                double dot = 0; double[] spectrum = prepared[c].Spectrum; for (int b = 0; b < values.Length; b++) dot += values[b] * spectrum[b];
                double cosine = dot / (pixelLength * prepared[c].Norm);
                if (double.IsNaN(cosine) || double.IsInfinity(cosine)) continue;
                cosine = Math.Max(-1, Math.Min(1, cosine));
                if (cosine > bestCosine) { bestCosine = cosine; bestClass = c + 1; }
            }
            if (bestClass > 0) { bestAngle = Math.Acos(bestCosine); if (bestCosine >= thresholdCosine) label = bestClass; }
        }

        private static bool IsValidNorm(double value) { return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value); }
        private static void StorePixel(int index, int label, double bestAngle, int[] labels, double[] minimumAngles, int[] counts)
        {
            // counts here is the worker's private array, never the shared totals.
            labels[index] = label; minimumAngles[index] = bestAngle; counts[label]++;
        }

        private static void ReportProgress(IProgress<int> progress, int height, int completedRows, ref int lastProgress)
        {
            if (progress == null) return;
            // The long cast avoids overflow of completedRows * 100 on very tall images. For
            // example, 3 of 200 rows gives 300 / 200 = 1.
            int value = (int)((long)completedRows * 100L / height), previous;
            // The compare-and-swap loop raises lastProgress only upward. Each percentage is
            // therefore reported at most once and never goes backward, even when threads race.
            do { previous = Volatile.Read(ref lastProgress); if (value <= previous) return; }
            while (Interlocked.CompareExchange(ref lastProgress, value, previous) != previous);
            progress.Report(value);
        }

        private static unsafe Bitmap RenderClassificationImage(int width, int height, int[] labels, PreparedClass[] prepared)
        {
            // Format24bppRgb stores each pixel as blue, green, red bytes, and each row starts at a
            // Stride offset that may include padding. Rows are therefore addressed through Stride
            // rather than width * 3.
            Bitmap image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte* scan0 = (byte*)data.Scan0;
                for (int y = 0; y < height; y++)
                {
                    byte* row = scan0 + y * data.Stride; int start = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        // Label 0 is drawn black. Any other label is drawn in the colour of its
                        // ROI class definition.
                        int label = labels[start + x]; Color color = label == 0 ? Color.Black : prepared[label - 1].Definition.Color;
                        int offset = x * 3; row[offset] = color.B; row[offset + 1] = color.G; row[offset + 2] = color.R;
                    }
                }
                return image;
            }
            catch { image.Dispose(); throw; }
            finally { image.UnlockBits(data); }
        }

        /// <summary>
        /// Holds one thread's read session and scratch arrays. Values is used by the BIP path;
        /// BandValues, Norms and Dots are used by the band-row path. Counts has the same length as
        /// the shared totals so it can be added element by element.
        /// </summary>
        private sealed class SamWorker : IDisposable
        {
            internal SamWorker(EnviLoader.ReadSession source, int bands, int width, int classCount, int countLength)
            {
                Source = source; Values = new double[bands]; BandValues = new double[width]; Norms = new double[width]; Dots = new double[classCount][];
                for (int c = 0; c < classCount; c++) Dots[c] = new double[width]; Counts = new int[countLength];
            }
            internal EnviLoader.ReadSession Source { get; private set; }
            internal double[] Values { get; private set; }
            internal double[] BandValues { get; private set; }
            internal double[] Norms { get; private set; }
            internal double[][] Dots { get; private set; }
            internal int[] Counts { get; private set; }
            public void Dispose() { Source.Dispose(); }
        }

        /// <summary>
        /// Holds a class definition with its precomputed Euclidean norm and a plain array copy of
        /// its spectrum for fast indexed access in the inner loops.
        /// </summary>
        private sealed class PreparedClass
        {
            internal PreparedClass(LumetraSamClassDefinition definition, double norm)
            {
                Definition = definition; Norm = norm; Spectrum = new double[definition.Spectrum.Count];
                for (int i = 0; i < Spectrum.Length; i++) Spectrum[i] = definition.Spectrum[i];
            }
            internal LumetraSamClassDefinition Definition { get; private set; }
            internal double Norm { get; private set; }
            internal double[] Spectrum { get; private set; }
        }
    }

    internal sealed class LumetraSamClassDefinition
    {
        /// <summary>
        /// A blank name falls back to a default label. A null spectrum becomes an empty list, which
        /// Execute rejects unless the data has zero bands. The spectrum is copied into a read-only
        /// list.
        /// </summary>
        internal LumetraSamClassDefinition(string name, Color color, IList<double> spectrum)
        { Name = string.IsNullOrWhiteSpace(name) ? "클래스" : name; Color = color; Spectrum = new List<double>(spectrum ?? new double[0]).AsReadOnly(); }
        internal string Name { get; private set; }
        internal Color Color { get; private set; }
        internal IList<double> Spectrum { get; private set; }
    }

    internal sealed class LumetraSamClassificationResult
    {
        /// <summary>
        /// The class list is copied into a new read-only list, but the image and arrays are stored
        /// as given. Labels index Classes as label - 1.
        /// </summary>
        internal LumetraSamClassificationResult(Bitmap image, int width, int height, int[] labels, double[] minimumAngles, int[] counts, double maximumAngleRadians, IList<LumetraSamClassDefinition> classes)
        { Image = image; Width = width; Height = height; Labels = labels; MinimumAngles = minimumAngles; Counts = counts; MaximumAngleRadians = maximumAngleRadians; Classes = new List<LumetraSamClassDefinition>(classes).AsReadOnly(); }
        internal Bitmap Image { get; private set; }
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal int[] Labels { get; private set; }
        internal double[] MinimumAngles { get; private set; }
        internal int[] Counts { get; private set; }
        internal double MaximumAngleRadians { get; private set; }
        internal IList<LumetraSamClassDefinition> Classes { get; private set; }
    }

    /// <summary>
    /// Describes the JSON training-ROI file, written and read with DataContractJsonSerializer.
    /// Samples and Lines record the image size that every ROI must fit inside.
    /// </summary>
    [DataContract]
    internal sealed class LumetraClassificationTrainingFile
    {
        internal const int CurrentSchemaVersion = 1;

        [DataMember(Name = "schemaVersion", Order = 0) ] public int SchemaVersion { get; set; }
        [DataMember(Name = "samples", Order = 1) ] public int Samples { get; set; }
        [DataMember(Name = "lines", Order = 2) ] public int Lines { get; set; }
        [DataMember(Name = "classes", Order = 3) ] public List<LumetraClassificationTrainingClassFile> Classes { get; set; }

        internal static LumetraClassificationTrainingFile Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("불러올 파일 경로가 없습니다.");
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LumetraClassificationTrainingFile));
            using (FileStream stream = File.OpenRead(path))
            {
                LumetraClassificationTrainingFile value = serializer.ReadObject(stream) as LumetraClassificationTrainingFile;
                if (value == null) throw new InvalidDataException("Lumetra 학습 ROI 파일이 아닙니다.");
                // Validation runs on every load, so a loaded object has already passed every check
                // in Validate.
                value.Validate(); return value;
            }
        }

        internal void Save(string path)
        {
            // Validating before the FileStream is opened matters because FileMode.Create truncates
            // any existing file, and invalid data would otherwise leave it empty or partial.
            Validate();
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LumetraClassificationTrainingFile));
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) serializer.WriteObject(stream, this);
        }

        internal void Validate()
        {
            if (SchemaVersion != CurrentSchemaVersion) throw new InvalidDataException("지원하지 않는 학습 ROI 파일 버전입니다: " + SchemaVersion);
            if (Samples <= 0 || Lines <= 0) throw new InvalidDataException("영상 크기 정보가 올바르지 않습니다.");
            if (Classes == null) throw new InvalidDataException("클래스 정보가 없습니다.");
            // The caps on classes here, on total ROIs and on vertex counts in CreateRoi bound the
            // work done for a single file.
            if (Classes.Count > 1000) throw new InvalidDataException("클래스 수가 허용 범위를 초과합니다.");
            HashSet<Guid> classIds = new HashSet<Guid>(); HashSet<string> names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase); HashSet<Guid> roiIds = new HashSet<Guid>();
            int totalRois = 0;
            foreach (LumetraClassificationTrainingClassFile cls in Classes)
            {
                Guid classId;
                if (cls == null || !Guid.TryParse(cls.Id, out classId) || classId == Guid.Empty) throw new InvalidDataException("클래스 ID가 올바르지 않습니다.");
                if (!classIds.Add(classId)) throw new InvalidDataException("중복된 클래스 ID가 있습니다.");
                // Names must be unique after trimming, compared case-insensitively under the
                // current culture. So "Water" and " water " are duplicates.
                if (string.IsNullOrWhiteSpace(cls.Name) || !names.Add(cls.Name.Trim())) throw new InvalidDataException("클래스 이름은 비어 있지 않은 고유한 값이어야 합니다.");
                ParseColor(cls.Color);
                if (cls.Rois == null) throw new InvalidDataException("학습 ROI 목록이 없습니다.");
                // The ROI limit of 100000 applies to the running total across all classes, not per
                // class.
                totalRois += cls.Rois.Count; if (totalRois > 100000) throw new InvalidDataException("학습 ROI 수가 허용 범위를 초과합니다.");
                foreach (LumetraClassificationTrainingRoiFile roi in cls.Rois)
                {
                    Guid roiId;
                    if (roi == null || !Guid.TryParse(roi.Id, out roiId) || roiId == Guid.Empty) throw new InvalidDataException("학습 ROI ID가 올바르지 않습니다.");
                    // ROI ids must be unique across the whole file, not just within their class.
                    if (!roiIds.Add(roiId)) throw new InvalidDataException("중복된 학습 ROI ID가 있습니다.");
                    // The ROI built here is discarded. Building it runs every shape, bounds and
                    // vertex check without keeping the result.
                    roi.CreateRoi(0, ParseColor(cls.Color), string.Empty, Samples, Lines);
                }
            }
        }

        /// <summary>
        /// Writes colours as #RRGGBB and drops alpha, which is the format ParseColor accepts.
        /// </summary>
        internal static string ColorText(Color color) { return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B); }
        internal static Color ParseColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 7 || value[0] != '#') throw new InvalidDataException("클래스 색상은 #RRGGBB 형식이어야 합니다.");
            int argb; if (!int.TryParse(value.Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out argb)) throw new InvalidDataException("클래스 색상이 올바르지 않습니다.");
            // For example, "#FF8000" parses to 0xFF8000 and gives R 255, G 128, B 0. The alpha is
            // opaque, because FromArgb with three arguments sets it to 255.
            return Color.FromArgb((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF);
        }
    }

    [DataContract]
    internal sealed class LumetraClassificationTrainingClassFile
    {
        [DataMember(Name = "id", Order = 0) ] public string Id { get; set; }
        [DataMember(Name = "name", Order = 1) ] public string Name { get; set; }
        [DataMember(Name = "color", Order = 2) ] public string Color { get; set; }
        [DataMember(Name = "rois", Order = 3) ] public List<LumetraClassificationTrainingRoiFile> Rois { get; set; }
    }

    [DataContract]
    internal sealed class LumetraClassificationTrainingRoiFile
    {
        [DataMember(Name = "id", Order = 0) ] public string Id { get; set; }
        [DataMember(Name = "shape", Order = 1) ] public string Shape { get; set; }
        [DataMember(Name = "x", Order = 2) ] public int X { get; set; }
        [DataMember(Name = "y", Order = 3) ] public int Y { get; set; }
        [DataMember(Name = "width", Order = 4) ] public int Width { get; set; }
        [DataMember(Name = "height", Order = 5) ] public int Height { get; set; }
        [DataMember(Name = "vertices", Order = 6) ] public List<LumetraClassificationPointFile> Vertices { get; set; }

        internal static LumetraClassificationTrainingRoiFile From(Guid id, RoiDisplayData roi)
        {
            // The id is written in the hyphenated "D" form. The shape is written as the enum
            // member's name so CreateRoi can parse it back.
            LumetraClassificationTrainingRoiFile file = new LumetraClassificationTrainingRoiFile { Id = id.ToString("D"), Shape = roi.Tool.ToString(), X = roi.ImageBounds.X, Y = roi.ImageBounds.Y, Width = roi.ImageBounds.Width, Height = roi.ImageBounds.Height, Vertices = new List<LumetraClassificationPointFile>() };
            foreach (Point p in roi.Vertices) file.Vertices.Add(new LumetraClassificationPointFile { X = p.X, Y = p.Y });
            return file;
        }

        internal RoiDisplayData CreateRoi(int index, Color color, string label, int samples, int lines)
        {
            // The shape name is matched to a RoiToolKind member ignoring case.
            RoiToolKind tool; if (!Enum.TryParse(Shape, true, out tool)) throw new InvalidDataException("지원하지 않는 ROI 도형입니다: " + Shape);
            Rectangle bounds = new Rectangle(X, Y, Width, Height), image = new Rectangle(0, 0, samples, lines);
            // Rectangle.Contains requires X + Width <= samples and Y + Height <= lines. A 10 x 10
            // box at (95, 0) in a 100-sample image therefore fails.
            if (Width <= 0 || Height <= 0 || !image.Contains(bounds)) throw new InvalidDataException("영상 범위를 벗어난 학습 ROI가 있습니다.");
            List<Point> vertices = new List<Point>();
            if (Vertices != null)
            {
                // A null vertex list is accepted and treated as empty. The later shape checks
                // decide whether empty is allowed.
                if (Vertices.Count > 1000000) throw new InvalidDataException("ROI 꼭짓점 수가 허용 범위를 초과합니다.");
                foreach (LumetraClassificationPointFile p in Vertices)
                {
                    // Each vertex must be a valid pixel index, so coordinates equal to samples or
                    // lines are out of range.
                    if (p == null || p.X < 0 || p.X >= samples || p.Y < 0 || p.Y >= lines) throw new InvalidDataException("영상 범위를 벗어난 ROI 꼭짓점이 있습니다.");
                    vertices.Add(new Point(p.X, p.Y));
                }
            }
            // Only polygons, lines and curves have minimum vertex counts. Other shapes are defined
            // by their bounds alone.
            if (tool == RoiToolKind.Polygon && vertices.Count < 3) throw new InvalidDataException("다각형 ROI에는 세 개 이상의 꼭짓점이 필요합니다.");
            if ((tool == RoiToolKind.Line || tool == RoiToolKind.Curve) && vertices.Count < 2) throw new InvalidDataException("선형 ROI에는 두 개 이상의 좌표가 필요합니다.");
            return new RoiDisplayData(index, tool, bounds, color, label, null, vertices);
        }
    }

    [DataContract]
    internal sealed class LumetraClassificationPointFile
    {
        [DataMember(Name = "x", Order = 0) ] public int X { get; set; }
        [DataMember(Name = "y", Order = 1) ] public int Y { get; set; }
    }

    /// <summary>
    /// An in-memory class built during training import. The readonly modifier fixes only the list
    /// reference; ROIs are still added to it.
    /// </summary>
    internal sealed class LumetraClassificationTrainingImportClass
    {
        internal Guid Id; internal string Name; internal Color Color;
        internal readonly List<LumetraClassificationTrainingImportRoi> Rois = new List<LumetraClassificationTrainingImportRoi>();
    }

    internal sealed class LumetraClassificationTrainingImportRoi
    {
        /// <summary>
        /// Pairs an imported ROI with its spectrum and pixel count.
        /// </summary>
        internal Guid Id; internal RoiDisplayData Roi; internal SpectrumSeriesData Spectrum; internal int Pixels;
    }
}
