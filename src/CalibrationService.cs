/*
 * Turns a raw ENVI hyperspectral cube into a reflectance cube. For each pixel and band it computes
 * (sample − dark) / (white − dark) × reference reflectance and stores the result as a 32-bit
 * float. WriteReflectanceEnvi validates the request and builds a band plan. It then derives white
 * and dark references for the chosen mode: a ROI mean spectrum, per-column line-scan profiles from
 * GetSampleProfile, or per-pixel reads. WriteCorrectedCube streams corrected blocks into
 * ".partial" data and header files, which replace the destination paths only after both are fully
 * written. A ProgressReporter shared by the parallel workers throttles progress updates.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lumetra_workspace.Workflows;

namespace Lumetra_workspace
{
    public sealed class CalibrationService
    {
        /// <summary>
        /// Entry point for one calibration run. The order of steps matters: validation and the
        /// output-path check run before any file is created, references are computed before the
        /// sessions open, and the header is written only after every data block has been written.
        /// </summary>
        public void WriteReflectanceEnvi(CalibrationRequest request, string dataPath,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The sample must be loaded. The request also needs either a White file or an in-scene
            // ROI, because some white source must exist for every mode.
            if (request?.Sample?.Header == null) throw new InvalidOperationException("시료 영상을 먼저 로드해야 합니다.");
            if (request.White == null && !request.InSceneReference.HasValue)
                throw new InvalidOperationException("White 파일 또는 현재 영상의 기준 ROI가 필요합니다.");
            // Throws mode-specific messages, for example mismatched Samples or Lines counts or
            // missing wavelengths, before any file is touched.
            ValidateRequest(request);
            var header = request.Sample.Header;
            // The plan lists which source bands appear in the output (SourceBands) and the
            // reflectance applied to each output band (Reflectances). Its length sets the output
            // band count.
            var bandPlan = CalibrationBandPlan.Create(header, request.ReferenceSpectrum, request.ReferenceReflectance);
            // Kept for the "started at" metadata in the header.
            DateTimeOffset startedAt = DateTimeOffset.Now;
            // Must run before the stale partial files are deleted, so a request whose output path
            // points at an input file fails without side effects.
            EnsureOutputIsNotInput(request, dataPath);
            var bounds = new Rectangle(0, 0, header.Samples, header.Lines);
            // The ROI is clipped to the image. For example, (−5, 0, 20, 10) on a 100×50 image
            // becomes (0, 0, 15, 10). Without an in-scene reference the ROI is the whole image.
            var roi = request.InSceneReference.HasValue ? Rectangle.Intersect(request.InSceneReference.Value, bounds) : bounds;
            // A ROI lying fully outside the image, or an empty image, leaves a zero-sized
            // rectangle, and the run is rejected here.
            if (roi.Width <= 0 || roi.Height <= 0) throw new InvalidOperationException("기준 ROI가 영상 범위를 벗어났습니다.");
            var spectrumAnalyzer = new SpectrumAnalyzer();
            bool usesLineScanWhite = request.Mode == CalibrationReferenceMode.WhiteFileLineScan ||
                request.Mode == CalibrationReferenceMode.WhiteRoiLineScan;
            // A single mean spectrum is needed only in WhiteRoi mode. In the other modes white
            // stays null and WriteCorrectedCube takes white from whiteBySample or from per-pixel
            // reads instead.
            double[] white = request.Mode == CalibrationReferenceMode.WhiteRoi && request.InSceneReference.HasValue ?
                spectrumAnalyzer.GetAverageSpectrum(request.Sample, roi, null, cancellationToken) : null;
            // With no Dark file, dark is an all-zero spectrum, so the formula reduces to sample /
            // white × reflectance. Line-scan modes also get zeros here because they use
            // darkBySample instead.
            double[] dark = request.Dark == null || usesLineScanWhite ? new double[header.Bands] :
                spectrumAnalyzer.GetAverageSpectrum(
                    request.Dark, new Rectangle(0, 0, request.Dark.Header.Samples, request.Dark.Header.Lines), null, cancellationToken);
            // Per-pixel dark reads happen only in WhiteFilePerPixel mode with a Dark file.
            // ValidateRequest has already checked that the Dark file matches the sample in both
            // Samples and Lines.
            bool usePerPixelDark = request.Mode == CalibrationReferenceMode.WhiteFilePerPixel && request.Dark != null;
            double[,] whiteBySample = null;
            double[,] darkBySample = null;
            if (request.Mode == CalibrationReferenceMode.WhiteFileLineScan)
            {
                // Averages the White file over all of its lines, giving one value per sample
                // column and band. ValidateRequest guarantees the same Samples count, so only the
                // line counts may differ.
                whiteBySample = GetSampleProfile(
                    request.White, new Rectangle(0, 0, header.Samples, request.White.Header.Lines),
                    header.Samples, cancellationToken);
            }
            else if (request.Mode == CalibrationReferenceMode.WhiteRoiLineScan)
            {
                if (!request.InSceneReference.HasValue)
                    throw new InvalidOperationException("라인스캔 White ROI 보정은 현재 영상에서 White ROI 선택이 필요합니다.");
                // The profile comes from the sample's own ROI. Columns outside the ROI stay 0,
                // which is why the output is later cropped to the ROI columns.
                whiteBySample = GetSampleProfile(request.Sample, roi, header.Samples, cancellationToken);
            }
            else if (request.Mode == CalibrationReferenceMode.WhiteRoi)
            {
                // Guards the indexing white[sourceBand] done later for every band.
                if (white == null || white.Length != header.Bands)
                    throw new InvalidOperationException("White ROI 평균 스펙트럼을 계산할 수 없습니다.");
            }
            if (usesLineScanWhite && request.Dark != null)
            {
                // The line-scan dark profile follows the same column layout as the white profile,
                // so both are indexed by source column.
                darkBySample = GetSampleProfile(
                    request.Dark, new Rectangle(0, 0, header.Samples, request.Dark.Header.Lines),
                    header.Samples, cancellationToken);
            }
            // In WhiteRoiLineScan mode only the ROI columns are written. For example, a ROI with
            // Left 40 and Width 100 gives outputXStart 40 and 100 output samples, and the header
            // records "x start = 40".
            int outputXStart = request.Mode == CalibrationReferenceMode.WhiteRoiLineScan ? roi.Left : 0;
            int outputSamples = request.Mode == CalibrationReferenceMode.WhiteRoiLineScan ? roi.Width : header.Samples;
            // Results go to side files first. Leftovers from an earlier run are deleted so that
            // FileMode.Create and the header writer start clean.
            string partialPath = dataPath + ".partial";
            string hdrPath = Path.ChangeExtension(dataPath, ".hdr");
            string partialHdr = hdrPath + ".partial";
            TryDelete(partialPath); TryDelete(partialHdr);
            try
            {
                // Sessions for absent Dark or White files are null; the using statement accepts
                // null. The output stream uses a 4 MiB buffer (4 << 20 = 4,194,304 bytes) for
                // sequential writes.
                using (var sampleSession = request.Sample.OpenReadSession())
                using (var darkSession = request.Dark == null ? null : request.Dark.OpenReadSession())
                using (var whiteSession = request.White == null ? null : request.White.OpenReadSession())
                using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 4 << 20, FileOptions.SequentialScan))
                    WriteCorrectedCube(output, header, request, sampleSession, darkSession, whiteSession, white, dark,
                        whiteBySample, darkBySample, usePerPixelDark, outputXStart, outputSamples, bandPlan, progress, cancellationToken);
                // Catches a cancellation that arrives after the last block, so no header is
                // written for a cancelled run.
                cancellationToken.ThrowIfCancellationRequested();
                WriteHeader(partialHdr, header, request, outputSamples, outputXStart,
                    NormalizeInterleave(header.Interleave), bandPlan, startedAt);
                // The data file is replaced first, then the header. ReplaceFile deletes an
                // existing destination before moving.
                ReplaceFile(partialPath, dataPath); ReplaceFile(partialHdr, hdrPath);
            }
            catch { TryDelete(partialPath); TryDelete(partialHdr); throw; }
        }

        /// <summary>
        /// Averages each column of sourceRegion over its lines, per band, skipping data-ignore
        /// values. The result is targetSamples wide and indexed by absolute source column. For
        /// example, a region with Left 2 and Width 3 fills profile columns 2 to 4 and leaves all
        /// others at 0.
        /// </summary>
        private static double[,] GetSampleProfile(EnviLoader dataset, Rectangle sourceRegion,
            int targetSamples, CancellationToken cancellationToken)
        {
            var profile = new double[targetSamples, dataset.Header.Bands];
            var sums = new double[sourceRegion.Width, dataset.Header.Bands];
            var counts = new int[sourceRegion.Width, dataset.Header.Bands];
            using (var session = dataset.OpenReadSession())
            {
                // The loop order follows the file's interleave so reads move through the file in
                // storage order. Anything other than exactly "BIL" or "BIP" is treated as BSQ.
                string interleave = NormalizeInterleave(dataset.Header.Interleave);
                if (interleave == "BIL")
                {
                    for (int y = sourceRegion.Top; y < sourceRegion.Bottom; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        for (int band = 0; band < dataset.Header.Bands; band++)
                            for (int x = sourceRegion.Left; x < sourceRegion.Right; x++)
                                AddProfileValue(session, dataset.Header, sums, counts, x, y, band, sourceRegion.Left);
                    }
                }
                else if (interleave == "BIP")
                {
                    for (int y = sourceRegion.Top; y < sourceRegion.Bottom; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        for (int x = sourceRegion.Left; x < sourceRegion.Right; x++)
                            for (int band = 0; band < dataset.Header.Bands; band++)
                                AddProfileValue(session, dataset.Header, sums, counts, x, y, band, sourceRegion.Left);
                    }
                }
                else
                {
                    // For BSQ, band is the outermost loop, and cancellation is checked once per
                    // line of each band.
                    for (int band = 0; band < dataset.Header.Bands; band++)
                        for (int y = sourceRegion.Top; y < sourceRegion.Bottom; y++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            for (int x = sourceRegion.Left; x < sourceRegion.Right; x++)
                                AddProfileValue(session, dataset.Header, sums, counts, x, y, band, sourceRegion.Left);
                        }
                }
            }
            // A column whose values were all ignored gets 0. In CorrectValue that gives −9999 only
            // when the dark value there is also within 1e-12 of 0.
            for (int x = 0; x < sourceRegion.Width; x++)
                for (int band = 0; band < dataset.Header.Bands; band++)
                    profile[x + sourceRegion.Left, band] = counts[x, band] == 0 ? 0.0 : sums[x, band] / counts[x, band];
            return profile;
        }

        /// <summary>
        /// Adds one value to the running sum for its column and band. xStart converts the absolute
        /// column into an index into sums and counts.
        /// </summary>
        private static void AddProfileValue(EnviLoader.ReadSession session, EnviHeader header,
            double[,] sums, int[,] counts, int x, int y, int band, int xStart)
        {
            double value = session.GetValue(x, y, band);
            // Values equal to the header's data ignore value are left out of both the sum and the
            // count, so they do not pull the mean down.
            if (header.DataIgnoreValue.HasValue && value == header.DataIgnoreValue.Value) return;
            int outputX = x - xStart;
            sums[outputX, band] += value; counts[outputX, band]++;
        }

        /// <summary>
        /// Public so callers can check a request before starting a run. Every failure is an
        /// InvalidOperationException carrying a user-facing message.
        /// </summary>
        public static void ValidateRequest(CalibrationRequest request)
        {
            if (request?.Sample?.Header == null) throw new InvalidOperationException("시료 영상을 먼저 로드하세요.");
            // Rejects integers cast to CalibrationReferenceMode that are not named members.
            if (!Enum.IsDefined(typeof(CalibrationReferenceMode), request.Mode))
                throw new InvalidOperationException("지원하지 않는 보정 방식입니다.");
            // The plan returned here is discarded; the call serves only as a check.
            // WriteReflectanceEnvi builds the plan again.
            CalibrationBandPlan.Create(request.Sample.Header, request.ReferenceSpectrum, request.ReferenceReflectance);
            var sample = request.Sample.Header;
            // Optional references must match the sample in band count and wavelengths. A null Dark
            // or White passes.
            ValidateSpectralCompatibility(request.Sample, request.Dark, "Dark");
            ValidateSpectralCompatibility(request.Sample, request.White, "White");
            // Line-scan profiles are indexed by sample column, so the Dark file must be exactly as
            // wide as the sample. Its line count may differ because it is averaged away.
            if ((request.Mode == CalibrationReferenceMode.WhiteFileLineScan ||
                request.Mode == CalibrationReferenceMode.WhiteRoiLineScan) && request.Dark != null &&
                request.Dark.Header.Samples != sample.Samples)
            {
                throw new InvalidOperationException(
                    "라인스캔 보정의 Dark 파일은 시료와 같은 Samples 수를 가져야 합니다.\n" +
                    $"원본: {sample.Samples} Samples × {sample.Lines} Lines\n" +
                    $"Dark: {request.Dark.Header.Samples} Samples × {request.Dark.Header.Lines} Lines\n" +
                    "Lines 수는 달라도 됩니다.");
            }
            // Line-scan White file mode needs a White file of the same width as the sample. Its
            // lines are averaged.
            if (request.Mode == CalibrationReferenceMode.WhiteFileLineScan)
            {
                if (request.White == null)
                    throw new InvalidOperationException("라인스캔 White 파일 보정에는 White 파일이 필요합니다.");
                if (request.White.Header.Samples != sample.Samples)
                {
                    throw new InvalidOperationException(
                        "라인스캔 White 파일 보정의 White 파일은 시료와 같은 Samples 수를 가져야 합니다.\n" +
                        $"원본: {sample.Samples} Samples × {sample.Lines} Lines\n" +
                        $"White: {request.White.Header.Samples} Samples × {request.White.Header.Lines} Lines\n" +
                        "Lines 수는 달라도 됩니다.");
                }
            }
            else if (request.Mode == CalibrationReferenceMode.WhiteRoiLineScan)
            {
                // WhiteRoiLineScan takes its white from the sample itself, so a ROI is mandatory.
                if (!request.InSceneReference.HasValue)
                    throw new InvalidOperationException("라인스캔 White ROI 보정에는 현재 영상의 White ROI 선택이 필요합니다.");
            }
            else if (request.Mode == CalibrationReferenceMode.WhiteFilePerPixel)
            {
                // Per-pixel mode reads White, and Dark if present, at the same (x, y) as the
                // sample, so both need identical Samples and Lines.
                if (request.White == null)
                    throw new InvalidOperationException("픽셀별 White 파일 보정에는 White 파일이 필요합니다.");
                if (request.White.Header.Samples != sample.Samples ||
                    request.White.Header.Lines != sample.Lines)
                    throw new InvalidOperationException(
                        "픽셀별 White 파일 보정의 White 파일은 시료와 Samples 및 Lines 수가 동일해야 합니다.");
                if (request.Dark != null &&
                    (request.Dark.Header.Samples != sample.Samples ||
                     request.Dark.Header.Lines != sample.Lines))
                    throw new InvalidOperationException(
                        "픽셀별 White 파일 보정의 Dark 파일은 시료와 Samples 및 Lines 수가 동일해야 합니다.");
            }
        }

        /// <summary>
        /// Compares one optional reference file with the sample: band count first, then whether
        /// wavelengths are present, then each band's wavelength.
        /// </summary>
        public static void ValidateSpectralCompatibility(EnviLoader sample, EnviLoader other, string label)
        {
            if (other == null) return;
            if (other.Header == null || sample.Header.Bands != other.Header.Bands)
                throw new InvalidOperationException(label + " 파일은 시료 영상과 밴드 수가 같아야 합니다.");

            // Wavelengths count as present only when there is exactly one per band.
            bool sampleHasWavelengths = sample.Header.Wavelength.Count == sample.Header.Bands;
            bool otherHasWavelengths = other.Header.Wavelength.Count == other.Header.Bands;
            if (sampleHasWavelengths != otherHasWavelengths)
                throw new InvalidOperationException(label + " 파일의 파장 정보 유무가 시료 영상과 다릅니다. 안전한 보정을 위해 같은 파장 정의의 파일을 사용하세요.");
            if (!sampleHasWavelengths) return;

            // When neither header names a unit, the raw numbers are compared directly. Otherwise
            // each side is scaled by its unit multiplier before comparing.
            bool bothUnitsUnknown = string.IsNullOrWhiteSpace(sample.Header.WavelengthUnit) &&
                string.IsNullOrWhiteSpace(other.Header.WavelengthUnit);
            double sampleMultiplier = bothUnitsUnknown ? 1.0 :
                CalibrationBandPlan.WavelengthMultiplier(sample.Header.WavelengthUnit);
            double otherMultiplier = bothUnitsUnknown ? 1.0 :
                CalibrationBandPlan.WavelengthMultiplier(other.Header.WavelengthUnit);
            // Every band must have finite wavelengths that differ by at most 0.1 after scaling.
            // With multipliers of 1, 550.00 against 550.08 passes and 550.00 against 550.20 fails.
            for (int band = 0; band < sample.Header.Bands; band++)
            {
                if (!ReferenceSpectrum.Finite(sample.Header.Wavelength[band]) ||
                    !ReferenceSpectrum.Finite(other.Header.Wavelength[band]) ||
                    Math.Abs(sample.Header.Wavelength[band] * sampleMultiplier -
                             other.Header.Wavelength[band] * otherMultiplier) > 0.1)
                    throw new InvalidOperationException(label + " 파일의 파장 배열이 시료 영상과 다릅니다. (Band " + (band + 1) + ")");
            }
        }

        /// <summary>
        /// Writes corrected float values in the input's interleave, restricted to the plan's bands
        /// and to columns outputXStart through outputXStart + outputSamples − 1. Lines in a block
        /// are computed in parallel into one shared buffer, and blocks are written in order.
        /// </summary>
        private static void WriteCorrectedCube(Stream outputStream, EnviHeader header, CalibrationRequest request,
            EnviLoader.ReadSession sampleSession, EnviLoader.ReadSession darkSession, EnviLoader.ReadSession whiteSession,
            double[] white, double[] darkMean, double[,] whiteBySample, double[,] darkBySample, bool usePerPixelDark,
            int outputXStart, int outputSamples, CalibrationBandPlan plan, IProgress<int> progress, CancellationToken cancellationToken)
        {
            string interleave = NormalizeInterleave(header.Interleave);
            // One work unit is a single line. In BSQ that is one band (outputSamples values); in
            // BIL or BIP it covers all output bands. For example, 1000 samples × 200 bands gives
            // 200,000 values per line.
            long largestUnitValueCount = interleave == "BSQ" ? outputSamples : (long)outputSamples * plan.SourceBands.Length;
            // Resolve supplies the lines per block and the worker count, based on the line count
            // and the unit size.
            ProcessingOptionsSnapshot options = ProcessingPerformanceOptions.Resolve(header.Lines, largestUnitValueCount);
            // checked throws OverflowException when a block would not fit in an int. For example,
            // 200,000 values × 64 lines = 12,800,000 floats, or 51,200,000 bytes.
            int blockValueCount = checked((int)(largestUnitValueCount * options.BlockLines));
            // Both buffers are reused for every block. Each parallel line writes only its own
            // slice, found from its cursor.
            var floatValues = new float[blockValueCount];
            var bytes = new byte[checked(blockValueCount * sizeof(float))];
            // When the token is cancelled, Parallel.For stops and throws
            // OperationCanceledException, which WriteReflectanceEnvi's catch handles.
            var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = options.WorkerCount };
            if (interleave == "BIL")
            {
                // BIL and BIP count progress in lines; BSQ counts band × line units.
                var progressReporter = new ProgressReporter(header.Lines, progress);
                for (int blockStart = 0; blockStart < header.Lines; blockStart += options.BlockLines)
                {
                    // The last block may be shorter. For example, 1000 lines in blocks of 64 end
                    // with a block of 1000 − 960 = 40 lines.
                    int lineCount = Math.Min(options.BlockLines, header.Lines - blockStart);
                    Parallel.For(blockStart, blockStart + lineCount, parallelOptions, y =>
                    {
                        // Each line's slice starts at its position in the block × samples × bands.
                        // With 100 samples and 50 bands, the second line starts at 5000. Inside a
                        // BIL line, values run band by band, then column by column.
                        int cursor = (y - blockStart) * outputSamples * plan.SourceBands.Length;
                        for (int outputBand = 0; outputBand < plan.SourceBands.Length; outputBand++)
                            for (int outputX = 0; outputX < outputSamples; outputX++)
                            {
                                int sourceBand = plan.SourceBands[outputBand];
                                int sourceX = outputXStart + outputX;
                                // Dark is chosen in this order: 0 when there is no Dark session,
                                // then the per-pixel value, then the line-scan profile, then the
                                // whole-image mean.
                                double dv = darkSession == null ? 0.0 : usePerPixelDark ? darkSession.GetValue(sourceX, y, sourceBand) :
                                    darkBySample != null ? darkBySample[sourceX, sourceBand] : darkMean[sourceBand];
                                // White comes from the per-pixel read in WhiteFilePerPixel mode,
                                // then from the line-scan profile, then from the ROI mean
                                // spectrum.
                                double wv = request.Mode == CalibrationReferenceMode.WhiteFilePerPixel ? whiteSession.GetValue(sourceX, y, sourceBand) :
                                    whiteBySample != null ? whiteBySample[sourceX, sourceBand] : white[sourceBand];
                                // The sample is read at source coordinates. The reflectance
                                // belongs to the output band, because the plan may drop source
                                // bands.
                                floatValues[cursor++] = CorrectValue(sampleSession.GetValue(sourceX, y, sourceBand), wv, dv,
                                    plan.Reflectances[outputBand], header, request.White?.Header, request.Dark?.Header);
                            }
                        progressReporter.ReportUnit();
                    });
                    // Runs only after every line in the block is done, so the file gets lineCount
                    // × outputSamples × bands values in line order.
                    WriteFloatBlock(outputStream, floatValues, bytes, lineCount * outputSamples * plan.SourceBands.Length);
                }
            }
            else if (interleave == "BIP")
            {
                var progressReporter = new ProgressReporter(header.Lines, progress);
                for (int blockStart = 0; blockStart < header.Lines; blockStart += options.BlockLines)
                {
                    int lineCount = Math.Min(options.BlockLines, header.Lines - blockStart);
                    Parallel.For(blockStart, blockStart + lineCount, parallelOptions, y =>
                    {
                        // Same slice offset as BIL, but inside a BIP line the values run column by
                        // column, with all bands of a pixel adjacent.
                        int cursor = (y - blockStart) * outputSamples * plan.SourceBands.Length;
                        for (int outputX = 0; outputX < outputSamples; outputX++)
                            for (int outputBand = 0; outputBand < plan.SourceBands.Length; outputBand++)
                            {
                                int sourceBand = plan.SourceBands[outputBand];
                                int sourceX = outputXStart + outputX;
                                double dv = darkSession == null ? 0.0 : usePerPixelDark ? darkSession.GetValue(sourceX, y, sourceBand) :
                                    darkBySample != null ? darkBySample[sourceX, sourceBand] : darkMean[sourceBand];
                                double wv = request.Mode == CalibrationReferenceMode.WhiteFilePerPixel ? whiteSession.GetValue(sourceX, y, sourceBand) :
                                    whiteBySample != null ? whiteBySample[sourceX, sourceBand] : white[sourceBand];
                                floatValues[cursor++] = CorrectValue(sampleSession.GetValue(sourceX, y, sourceBand), wv, dv,
                                    plan.Reflectances[outputBand], header, request.White?.Header, request.Dark?.Header);
                            }
                        progressReporter.ReportUnit();
                    });
                    WriteFloatBlock(outputStream, floatValues, bytes, lineCount * outputSamples * plan.SourceBands.Length);
                }
            }
            else
            {
                var progressReporter = new ProgressReporter(plan.SourceBands.Length * header.Lines, progress);
                // BSQ writes each output band's lines in full before moving to the next band, so
                // the outer loop is over bands.
                for (int outputBand = 0; outputBand < plan.SourceBands.Length; outputBand++)
                    for (int blockStart = 0; blockStart < header.Lines; blockStart += options.BlockLines)
                    {
                        int lineCount = Math.Min(options.BlockLines, header.Lines - blockStart);
                        Parallel.For(blockStart, blockStart + lineCount, parallelOptions, y =>
                        {
                            // A BSQ line holds one band, so its slice starts at its position in
                            // the block × outputSamples.
                            int cursor = (y - blockStart) * outputSamples;
                            for (int outputX = 0; outputX < outputSamples; outputX++)
                            {
                                int sourceBand = plan.SourceBands[outputBand];
                                int sourceX = outputXStart + outputX;
                                double dv = darkSession == null ? 0.0 : usePerPixelDark ? darkSession.GetValue(sourceX, y, sourceBand) :
                                    darkBySample != null ? darkBySample[sourceX, sourceBand] : darkMean[sourceBand];
                                double wv = request.Mode == CalibrationReferenceMode.WhiteFilePerPixel ? whiteSession.GetValue(sourceX, y, sourceBand) :
                                    whiteBySample != null ? whiteBySample[sourceX, sourceBand] : white[sourceBand];
                                floatValues[cursor++] = CorrectValue(sampleSession.GetValue(sourceX, y, sourceBand), wv, dv,
                                    plan.Reflectances[outputBand], header, request.White?.Header, request.Dark?.Header);
                            }
                            progressReporter.ReportUnit();
                        });
                        WriteFloatBlock(outputStream, floatValues, bytes, lineCount * outputSamples);
                    }
            }
        }

        /// <summary>
        /// Buffer.BlockCopy copies the floats' in-memory bytes unchanged. The header declares "byte
        /// order = 0" (little-endian), which matches these bytes on little-endian hosts.
        /// </summary>
        private static void WriteFloatBlock(Stream outputStream, float[] values, byte[] bytes, int valueCount)
        {
            int byteCount = checked(valueCount * sizeof(float));
            Buffer.BlockCopy(values, 0, bytes, 0, byteCount);
            outputStream.Write(bytes, 0, byteCount);
        }

        /// <summary>
        /// The match is exact and case-sensitive. Null, lowercase or unknown values fall back to
        /// "BSQ". The same result drives both the write layout and the interleave declared in the
        /// header, so the two agree.
        /// </summary>
        private static string NormalizeInterleave(string interleave)
        {
            return interleave == "BIL" || interleave == "BIP" || interleave == "BSQ" ? interleave : "BSQ";
        }

        /// <summary>
        /// Counts finished units across worker threads and reports a 0–100 percentage at most about
        /// every 100 ms, plus when the final unit completes.
        /// </summary>
        private sealed class ProgressReporter
        {
            private readonly int total;
            private readonly IProgress<int> progress;
            private int completed;
            private long lastReportTicks;
            internal ProgressReporter(int total, IProgress<int> progress)
            {
                // Clamped to at least 1 so the percentage division never divides by zero.
                this.total = Math.Max(1, total);
                this.progress = progress;
                this.lastReportTicks = DateTime.UtcNow.Ticks;
            }
            internal void ReportUnit()
            {
                // The count is incremented even when there is no progress sink.
                int value = Interlocked.Increment(ref completed);
                if (progress == null) return;
                long now = DateTime.UtcNow.Ticks;
                long lastTicks = Interlocked.Read(ref lastReportTicks);
                // Reports are skipped unless this is the final unit or at least TicksPerSecond /
                // 10 ticks (100 ms) have passed since the last report.
                if (value < total && now - lastTicks < TimeSpan.TicksPerSecond / 10) return;
                // Only the thread that advances lastReportTicks reports. Threads that lose the
                // race return, so concurrent reports are not duplicated.
                if (Interlocked.CompareExchange(ref lastReportTicks, now, lastTicks) != lastTicks) return;
                // For example, 37 units done out of 200 reports 18.
                progress.Report(Math.Max(0, Math.Min(100, (int)(value * 100.0 / total))));
            }
        }

        /// <summary>
        /// An existing destination is deleted first because File.Move does not overwrite an
        /// existing file.
        /// </summary>
        private static void ReplaceFile(string sourcePath, string destinationPath)
        {
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            File.Move(sourcePath, destinationPath);
        }

        private static void TryDelete(string path)
        { if (File.Exists(path)) File.Delete(path); }

        /// <summary>
        /// Returns −9999, the value the header declares as data ignore value, for any non-finite
        /// input, any input equal to its file's ignore value, or when |white − dark| &lt; 1e-12.
        /// </summary>
        private static float CorrectValue(double sample, double white, double dark, double reflectance,
            EnviHeader sampleHeader, EnviHeader whiteHeader, EnviHeader darkHeader)
        {
            if (!ReferenceSpectrum.Finite(sample) || !ReferenceSpectrum.Finite(white) || !ReferenceSpectrum.Finite(dark) ||
                (sampleHeader.DataIgnoreValue.HasValue && sample == sampleHeader.DataIgnoreValue.Value) ||
                (whiteHeader != null && whiteHeader.DataIgnoreValue.HasValue && white == whiteHeader.DataIgnoreValue.Value) ||
                (darkHeader != null && darkHeader.DataIgnoreValue.HasValue && dark == darkHeader.DataIgnoreValue.Value) ||
                Math.Abs(white - dark) < 1e-12)
                return -9999f;
            // Example: sample 1200, dark 200, white 2200, reflectance 0.99 gives 1000 / 2000 ×
            // 0.99 = 0.495. Results are not clamped to 0–1.
            double value = (sample - dark) / (white - dark) * reflectance;
            // Values that are non-finite or outside the float range also become −9999 instead of
            // infinity.
            return ReferenceSpectrum.Finite(value) && Math.Abs(value) <= float.MaxValue
                ? (float)value : -9999f;
        }

        /// <summary>
        /// Compares full paths without regard to case, so relative paths or differently cased paths
        /// to the same file are still caught.
        /// </summary>
        private static void EnsureOutputIsNotInput(CalibrationRequest request, string dataPath)
        {
            string outputData = Path.GetFullPath(dataPath);
            string outputHeader = Path.GetFullPath(Path.ChangeExtension(dataPath, ".hdr"));
            // A dataPath that already ends in ".hdr", such as "out.hdr", would make the data and
            // header paths the same file, so it is rejected.
            if (outputData.Equals(outputHeader, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("영상 데이터와 헤더 경로는 달라야 합니다.");
            // Both the raw data path and the header path of every loaded input are checked against
            // both output paths.
            foreach (var loader in new[] { request.Sample, request.White, request.Dark }.Where(x => x != null))
                foreach (string inputPath in new[] { loader.RawDataPath, loader.HeaderPath }.Where(x => !string.IsNullOrEmpty(x)))
                    if (outputData.Equals(Path.GetFullPath(inputPath), StringComparison.OrdinalIgnoreCase) ||
                        outputHeader.Equals(Path.GetFullPath(inputPath), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("입력 영상 또는 기준 파일을 출력으로 덮어쓸 수 없습니다.");
        }

        /// <summary>
        /// "G17" with the invariant culture round-trips a double exactly and always uses '.' as the
        /// decimal separator.
        /// </summary>
        private static string Number(double value)
        { return value.ToString("G17", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes one "calibration &lt;key&gt; = {value}" line. Line breaks become spaces and
        /// braces become parentheses, so the value cannot end the brace-delimited field early or
        /// span lines.
        /// </summary>
        private static void Metadata(StreamWriter writer, string key, string value)
        {
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("{", "(").Replace("}", ")");
            writer.WriteLine("calibration " + key + " = {" + value + "}");
        }

        /// <summary>
        /// Records only the file name: "none" when there is no loader, "in-memory" when it has
        /// neither path.
        /// </summary>
        private static string InputName(EnviLoader loader)
        {
            return loader == null ? "none" : Path.GetFileName(loader.HeaderPath ?? loader.RawDataPath ?? "in-memory");
        }

        /// <summary>
        /// Writes the ENVI header for the data written by WriteCorrectedCube. It declares data type
        /// 4 (32-bit float), byte order 0 and header offset 0 to match the raw stream, then appends
        /// the calibration metadata.
        /// </summary>
        private static void WriteHeader(string hdrPath, EnviHeader source, CalibrationRequest request,
            int outputSamples, int outputXStart, string interleave, CalibrationBandPlan plan, DateTimeOffset startedAt)
        {
            using (var writer = new StreamWriter(hdrPath, false))
            {
                writer.WriteLine("ENVI");
                writer.WriteLine("description = {Reflectance-calibrated by VeldaFen}");
                writer.WriteLine("calibration provenance = {VeldaFen}");
                writer.WriteLine("calibration status = reflectance");
                // Samples and bands describe the output, which may be cropped and band-reduced.
                // Lines are never cropped.
                writer.WriteLine($"samples = {outputSamples}");
                writer.WriteLine($"lines = {source.Lines}");
                writer.WriteLine($"bands = {plan.SourceBands.Length}");
                // Written only when the output is cropped, such as WhiteRoiLineScan with a ROI
                // that does not start at column 0.
                if (outputXStart != 0) writer.WriteLine($"x start = {outputXStart}");
                writer.WriteLine("header offset = 0");
                writer.WriteLine("file type = ENVI Standard");
                writer.WriteLine("data type = 4");
                writer.WriteLine("interleave = " + interleave.ToLowerInvariant());
                writer.WriteLine("byte order = 0");
                // Must match the sentinel returned by CorrectValue.
                writer.WriteLine("data ignore value = -9999");
                // The request's RGB choice wins only when it has at least 3 entries; otherwise the
                // source header's choice is used.
                var defaults = request.DefaultRgbBands != null && request.DefaultRgbBands.Count >= 3
                    ? request.DefaultRgbBands : source.DefaultBands;
                if (defaults != null && defaults.Count >= 3)
                    writer.WriteLine("default bands = {" + string.Join(", ", defaults.Take(3)
                        .Select(b => plan.MapBand(b, source) + 1)) + "}");
                if (request.ReferenceSpectrum == null)
                    writer.WriteLine("reflectance scale = " + Number(request.ReferenceReflectance));
                // Wavelengths are written only when the source has one per band. Only the kept
                // bands are listed, in output order.
                if (source.Wavelength.Count == source.Bands)
                {
                    string units = source.WavelengthUnit ?? "";
                    if (!string.IsNullOrWhiteSpace(units))
                        writer.WriteLine("wavelength units = {" + units.Replace("{", "").Replace("}", "").Replace("\n", " ").Replace("\r", " ") + "}");
                    writer.WriteLine("wavelength = {" + string.Join(", ",
                        plan.SourceBands.Select(b => Number(source.Wavelength[b]))) + "}");
                }
                Metadata(writer, "schema version", "1");
                Metadata(writer, "method", request.Mode.ToString());
                // The "o" format keeps the offset and full precision for both timestamps.
                Metadata(writer, "started at", startedAt.ToString("o", CultureInfo.InvariantCulture));
                Metadata(writer, "completed at", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
                var assembly = typeof(CalibrationService).Assembly;
                // Product and version come from assembly attributes, with fallbacks when an
                // attribute is absent.
                Metadata(writer, "program product", assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product ?? "VeldaFen");
                Metadata(writer, "program version", assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? assembly.GetName().Version.ToString());
                Metadata(writer, "sample file", InputName(request.Sample));
                bool usesWhiteRoi = request.Mode == CalibrationReferenceMode.WhiteRoi || request.Mode == CalibrationReferenceMode.WhiteRoiLineScan;
                bool usesLineScanWhite = request.Mode == CalibrationReferenceMode.WhiteFileLineScan || request.Mode == CalibrationReferenceMode.WhiteRoiLineScan;
                // ROI modes record "none" for the white file even if a White file was supplied,
                // because their white comes from the sample.
                Metadata(writer, "white file", usesWhiteRoi ? "none" : InputName(request.White));
                Metadata(writer, "white calculation",
                    usesLineScanWhite ? "mean along lines per sample and band" :
                    usesWhiteRoi ? "ROI mean per band" : "corresponding pixel per band");
                Metadata(writer, "dark file", InputName(request.Dark));
                Metadata(writer, "dark calculation",
                    request.Dark == null ? "zero (not used)" :
                    usesLineScanWhite ? "mean along lines per sample and band" :
                    request.Mode == CalibrationReferenceMode.WhiteFilePerPixel ? "corresponding pixel per band" : "whole image mean per band");
                if (usesWhiteRoi && request.InSceneReference.HasValue)
                {
                    // Clipped exactly as in WriteReflectanceEnvi, so the recorded ROI is the one
                    // that was actually averaged.
                    var displayRoi = Rectangle.Intersect(request.InSceneReference.Value, new Rectangle(0, 0, source.Samples, source.Lines));
                    Metadata(writer, "white roi xywh zero based",
                        $"{displayRoi.X}, {displayRoi.Y}, {displayRoi.Width}, {displayRoi.Height}");
                }
                Metadata(writer, "output xywh zero based", $"{outputXStart}, 0, {outputSamples}, {source.Lines}");
                Metadata(writer, "source band count", source.Bands.ToString(CultureInfo.InvariantCulture));
                Metadata(writer, "output band count", plan.SourceBands.Length.ToString(CultureInfo.InvariantCulture));
                Metadata(writer, "source band indices one based",
                    string.Join(", ", plan.SourceBands.Select(b => b + 1)));
                // The number of source bands dropped by the band plan.
                Metadata(writer, "excluded band count", (source.Bands - plan.SourceBands.Length).ToString(CultureInfo.InvariantCulture));
                Metadata(writer, "clipping", "none (finite reflectance values are not clamped)");
                Metadata(writer, "invalid data", "-9999 for missing or nonfinite inputs or absolute white-dark below 1e-12");
                Metadata(writer, "reference mode", request.ReferenceSpectrum == null ? "constant" : "spectral file");
                Metadata(writer, "reference applied values",
                    string.Join(", ", plan.Reflectances.Select(Number)));
                if (source.Wavelength.Count == source.Bands)
                {
                    Metadata(writer, "source wavelength range",
                        Number(source.Wavelength.Min()) + ", " + Number(source.Wavelength.Max()) + "; " + source.WavelengthUnit);
                    Metadata(writer, "output wavelength range",
                        Number(plan.SourceBands.Min(b => source.Wavelength[b])) + ", " +
                        Number(plan.SourceBands.Max(b => source.Wavelength[b])) + "; " + source.WavelengthUnit);
                }
                var reference = request.ReferenceSpectrum;
                if (reference == null)
                {
                    Metadata(writer, "reference reflectance", Number(request.ReferenceReflectance));
                }
                else
                {
                    Metadata(writer, "reference file", reference.FileName);
                    Metadata(writer, "reference sha256", reference.Sha256);
                    Metadata(writer, "reference sheet", reference.Sheet);
                    Metadata(writer, "reference layout", reference.Layout);
                    Metadata(writer, "reference cells", reference.SourceRange);
                    Metadata(writer, "reference wavelength input unit", reference.InputWavelengthUnit);
                    Metadata(writer, "reference reflectance input unit", reference.InputReflectanceUnit);
                    Metadata(writer, "reference normalized unit", "0-1");
                    // The first and last wavelengths are recorded as stored in the reference
                    // spectrum.
                    Metadata(writer, "reference range nm",
                        Number(reference.Wavelengths.First()) + ", " + Number(reference.Wavelengths.Last()));
                    Metadata(writer, "reference point count", reference.Wavelengths.Count.ToString(CultureInfo.InvariantCulture));
                    Metadata(writer, "interpolation", "linear at source band centers");
                    Metadata(writer, "out of range policy", "exclude source bands; no extrapolation");
                    Metadata(writer, "fwhm applied", "false");
                }
            }
        }
    }
}
