/*
 * Runs the workspace's analysis steps as async workflows: reflectance calibration with a preview,
 * per-ROI colorimetry, RGB and color-map display rendering, ROI spectrum extraction and spectral
 * index maps. Each workflow checks its request on the calling side, then moves the heavy work to
 * the thread pool with Task.Run and passes the caller's IProgress and CancellationToken down.
 * Calibration writes an ENVI output, reloads it through a new EnviLoader and renders the preview
 * from that reloaded data. The spectral index workflow matches target wavelengths to bands,
 * computes one float per pixel, then renders a percentile-stretched grayscale bitmap. Bitmaps
 * created in these workflows go to the caller on success and are disposed here on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lumetra_workspace
{
    /// <summary>
    /// Writes a calibrated reflectance cube to disk, then reopens that file to build the preview,
    /// so the result reflects what was actually written rather than an in-memory copy.
    /// </summary>
    internal sealed class LumetraCalibrationWorkflow
    {
        private readonly CalibrationService calibrationService;

        internal LumetraCalibrationWorkflow(CalibrationService calibrationService = null)
        {
            // A null argument falls back to a new CalibrationService, so callers can inject a
            // service or use the default.
            this.calibrationService = calibrationService ?? new CalibrationService();
        }

        internal async Task<LumetraCalibrationResult> ExecuteAsync(
            LumetraCalibrationRequest request,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // Validation runs before any file is written, so a bad request fails without leaving a
            // partial output file behind.
            ValidateRequest(request);

            // The requested RGB bands, still in source-image numbering, are passed to the service
            // as DefaultRgbBands.
            var defaultBands = new List<int> { request.RedBand, request.GreenBand, request.BlueBand };
            var calculation = new CalibrationRequest
            {
                Sample = request.Sample,
                Dark = request.Dark,
                White = request.White,
                InSceneReference = request.InSceneReference,
                ReferenceReflectance = request.ReferenceReflectance,
                ReferenceSpectrum = request.ReferenceSpectrum,
                Mode = request.Mode,
                DefaultRgbBands = defaultBands
            };

            // Writing the cube is blocking I/O, so it runs on the thread pool; the same token goes
            // to both Task.Run and the service so cancellation is observed before and during the
            // write.
            await Task.Run(() =>
            {
                calibrationService.WriteReflectanceEnvi(
                    calculation,
                    request.OutputDataPath,
                    progress,
                    cancellationToken);
            }, cancellationToken);

            // Cancellation is rechecked after the write so a cancel that arrives late does not go
            // on to load and render the output.
            cancellationToken.ThrowIfCancellationRequested();

            // The band plan is rebuilt from the same header and reference inputs as in
            // ValidateRequest; MapBand then turns each source band index into the index that band
            // has in the written output.
            var bandPlan = CalibrationBandPlan.Create(
                request.Sample.Header,
                request.ReferenceSpectrum,
                request.ReferenceReflectance);
            int redBand = bandPlan.MapBand(request.RedBand, request.Sample.Header);
            int greenBand = bandPlan.MapBand(request.GreenBand, request.Sample.Header);
            int blueBand = bandPlan.MapBand(request.BlueBand, request.Sample.Header);
            // A fresh loader is used for the output file; on success it goes into the result, and
            // the caller becomes responsible for closing it.
            var resultLoader = new EnviLoader();
            Bitmap preview = null;
            try
            {
                // The header path is the data path with its extension replaced by .hdr. For
                // example, out/cal.dat gives out/cal.hdr. The header is loaded before the raw
                // data.
                string headerPath = Path.ChangeExtension(request.OutputDataPath, ".hdr");
                resultLoader.LoadHeader(headerPath);
                resultLoader.LoadRawData(request.OutputDataPath);

                // The preview is rendered with the mapped band indices, because the reloaded file
                // uses output numbering rather than source numbering.
                preview = await Task.Run(() => resultLoader.RenderRgbImage(
                    redBand,
                    greenBand,
                    blueBand,
                    progress,
                    request.DisplaySettings,
                    cancellationToken), cancellationToken);
                // A cancel that lands right after rendering still goes to the catch, which
                // disposes the new preview.
                cancellationToken.ThrowIfCancellationRequested();

                return new LumetraCalibrationResult
                {
                    Loader = resultLoader,
                    Preview = preview,
                    HeaderPath = headerPath,
                    DataPath = request.OutputDataPath,
                    RedBand = redBand,
                    GreenBand = greenBand,
                    BlueBand = blueBand
                };
            }
            catch
            {
                // On any failure, including cancellation, the preview and the memory map opened by
                // LoadRawData are released before rethrowing, so nothing is left open.
                preview?.Dispose();
                resultLoader.CloseMemoryMap();
                throw;
            }
        }

        /// <summary>
        /// Checks run in this order: request present, sample header loaded, output path not blank,
        /// band plan constructible, then each RGB band within 0..Bands-1 of the sample.
        /// </summary>
        private static void ValidateRequest(LumetraCalibrationRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.Sample?.Header == null)
                throw new InvalidOperationException("시료 영상을 먼저 로드해야 합니다.");
            if (string.IsNullOrWhiteSpace(request.OutputDataPath))
                throw new ArgumentException("보정 결과 파일 경로가 필요합니다.", "request");
            // The plan built here is discarded. The call is made so that anything Create throws
            // for this header and reference combination surfaces before the write starts.
            CalibrationBandPlan.Create(
                request.Sample.Header,
                request.ReferenceSpectrum,
                request.ReferenceReflectance);
            // RGB bands are checked against the sample's band count. For example, with 224 bands,
            // 0..223 are accepted and 224 throws ArgumentOutOfRangeException.
            int sourceBands = request.Sample.Header.Bands;
            if (request.RedBand < 0 || request.RedBand >= sourceBands ||
                request.GreenBand < 0 || request.GreenBand >= sourceBands ||
                request.BlueBand < 0 || request.BlueBand >= sourceBands)
                throw new ArgumentOutOfRangeException("RGB 밴드가 시료 영상의 범위를 벗어났습니다.");
        }
    }

    /// <summary>
    /// Input for LumetraColorimetryWorkflow: the loaded document, the ROIs to average and the color
    /// settings to use.
    /// </summary>
    internal sealed class LumetraColorimetryRequest
    {
        internal EnviLoader Document { get; set; }
        internal IReadOnlyList<RoiDisplayData> Rois { get; set; }
        internal ColorCalculationSettingsSnapshot Settings { get; set; }
    }

    internal sealed class LumetraColorimetryResult
    {
        internal IReadOnlyList<ColorimetryCalculator.Result> Results { get; set; }
        internal IReadOnlyList<RoiDisplayData> Rois { get; set; }
        /// <summary>
        /// Copied unchanged from the settings' ReferenceRoiIndex. It is not checked against the
        /// number of results.
        /// </summary>
        internal int ReferenceIndex { get; set; }
        /// <summary>
        /// True when at least one ROI result has Limited set, so the caller can flag every result
        /// in one check.
        /// </summary>
        internal bool HasLimitedWavelengthResult { get; set; }
    }

    /// <summary>
    /// Averages the spectrum of each ROI and converts it to a colorimetry result, one result per
    /// ROI in ROI order.
    /// </summary>
    internal sealed class LumetraColorimetryWorkflow
    {
        private readonly SpectrumAnalyzer spectrumAnalyzer;
        private readonly ColorimetryCalculator calculator;

        internal LumetraColorimetryWorkflow(
            SpectrumAnalyzer spectrumAnalyzer = null,
            ColorimetryCalculator calculator = null)
        {
            this.spectrumAnalyzer = spectrumAnalyzer ?? new SpectrumAnalyzer();
            // The default calculator is constructed with a null argument.
            this.calculator = calculator ?? new ColorimetryCalculator(null);
        }

        /// <summary>
        /// Progress runs from 0 to 100 across all ROIs. Each ROI gets an equal share, and the
        /// averaging step's own progress fills in that share.
        /// </summary>
        internal async Task<LumetraColorimetryResult> ExecuteAsync(
            LumetraColorimetryRequest request,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // The document, ROI list and settings are each checked before any background work
            // starts. An empty ROI list is rejected just like a null one.
            if (request?.Document?.Header == null)
                throw new InvalidOperationException("색좌표를 계산할 문서가 없습니다.");
            if (request.Rois == null || request.Rois.Count == 0)
                throw new InvalidOperationException("먼저 영상에서 ROI를 선택하세요.");
            if (request.Settings == null) throw new ArgumentNullException(nameof(request.Settings));

            // Every setting other than ZeroToOne and ZeroToOneHundred falls through to a 0..10000
            // scale.
            double scale = request.Settings.ReflectanceScale == ReflectanceScaleKind.ZeroToOne
                ? 1.0
                : request.Settings.ReflectanceScale == ReflectanceScaleKind.ZeroToOneHundred
                    ? 100.0
                    : 10000.0;
            // Any observer other than Cie1964TenDegree is treated as the two-degree case.
            bool tenDegree = request.Settings.Observer == ColorObserverKind.Cie1964TenDegree;
            string illuminant = ToIlluminantName(request.Settings.Illuminant);
            // All ROIs are processed sequentially inside a single thread-pool task, and the
            // results list keeps the same order as request.Rois.
            var results = await Task.Run(() =>
            {
                var list = new List<ColorimetryCalculator.Result>();
                int total = Math.Max(1, request.Rois.Count);
                for (int r = 0; r < request.Rois.Count; r++)
                {
                    // The loop variable is copied because Progress<T> may run its handler after
                    // the loop has moved on; capturing r directly would report against a later
                    // ROI.
                    int roiIndex = r;
                    cancellationToken.ThrowIfCancellationRequested();
                    // Sub-progress for one ROI is mapped into that ROI's slice. For example, with
                    // 4 ROIs, ROI index 1 at 50% gives (1 + 0.5) * 100 / 4 = 37.5, which rounds to
                    // 38. Out-of-range values are clamped to 0..100 first.
                    IProgress<int> roiProgress = progress == null ? null : new Progress<int>(value =>
                    {
                        int bounded = Math.Max(0, Math.Min(100, value));
                        progress.Report((int)Math.Round((roiIndex + bounded / 100.0) * 100.0 / total));
                    });
                    double[] spectrum = spectrumAnalyzer.GetAverageSpectrum(
                        request.Document,
                        request.Rois[r],
                        roiProgress,
                        cancellationToken);
                    // Every ROI uses the document's wavelength list together with the same scale,
                    // observer and illuminant.
                    list.Add(calculator.Calculate(
                        request.Document.Header.Wavelength,
                        spectrum,
                        scale,
                        tenDegree,
                        illuminant));
                    // After each ROI the overall progress jumps to that ROI's upper edge. For
                    // example, 2 of 4 done gives 50.
                    progress?.Report((r + 1) * 100 / total);
                }
                return list;
            }, cancellationToken);

            return new LumetraColorimetryResult
            {
                Results = results,
                Rois = request.Rois,
                ReferenceIndex = request.Settings.ReferenceRoiIndex,
                HasLimitedWavelengthResult = ContainsLimitedResult(results)
            };
        }

        /// <summary>
        /// Maps the illuminant enum to the name string the calculator takes. Any value not listed,
        /// including D65 itself, becomes "D65".
        /// </summary>
        private static string ToIlluminantName(ColorIlluminantKind illuminant)
        {
            switch (illuminant)
            {
                case ColorIlluminantKind.A: return "A";
                case ColorIlluminantKind.C: return "C";
                case ColorIlluminantKind.E: return "E";
                case ColorIlluminantKind.D50: return "D50";
                default: return "D65";
            }
        }

        /// <summary>
        /// Stops at the first result whose Limited flag is set. An empty list returns false.
        /// </summary>
        private static bool ContainsLimitedResult(IList<ColorimetryCalculator.Result> results)
        {
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i].Limited) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Input for LumetraDisplayWorkflow.RenderAsync. Band indices are zero-based and must be below
    /// the document's band count.
    /// </summary>
    internal sealed class LumetraDisplayRequest
    {
        internal EnviLoader Document { get; set; }
        internal int RedBand { get; set; }
        internal int GreenBand { get; set; }
        internal int BlueBand { get; set; }
        internal DisplaySettingsSnapshot Settings { get; set; }
    }

    /// <summary>
    /// Produces display bitmaps, either from three bands of a document or by recoloring an existing
    /// bitmap through a color-map palette.
    /// </summary>
    internal sealed class LumetraDisplayWorkflow
    {
        internal async Task<Bitmap> RenderAsync(
            LumetraDisplayRequest request,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            if (request?.Document?.Header == null)
                throw new InvalidOperationException("표시할 문서가 없습니다.");
            if (request.Settings == null) throw new ArgumentNullException(nameof(request.Settings));
            // The snapshot is copied field by field into a new DisplaySettings, so the render uses
            // its own settings object and not the caller's snapshot.
            var settings = new DisplaySettings
            {
                StretchMode = request.Settings.StretchMode,
                LowPercentile = request.Settings.LowPercentile,
                HighPercentile = request.Settings.HighPercentile,
                Brightness = request.Settings.Brightness,
                Contrast = request.Settings.Contrast,
                Gamma = request.Settings.Gamma,
                ColorMap = request.Settings.ColorMap,
                InvertColorMap = request.Settings.InvertColorMap,
                GridOverlay = request.Settings.GridOverlay
            };
            // Each band is checked against the header's band count before the render is scheduled;
            // a bad index faults the returned task with ArgumentOutOfRangeException.
            ValidateBand(request.RedBand, request.Document.Header.Bands);
            ValidateBand(request.GreenBand, request.Document.Header.Bands);
            ValidateBand(request.BlueBand, request.Document.Header.Bands);
            return await Task.Run(() => request.Document.RenderRgbImage(
                request.RedBand,
                request.GreenBand,
                request.BlueBand,
                progress,
                settings,
                cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Applies the selected color map to a copy of an existing bitmap and
        /// returns a new bitmap.
        /// </summary>
        internal async Task<Bitmap> RenderBitmapAsync(
            Bitmap source,
            DisplaySettingsSnapshot settings,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            if (source == null) throw new InvalidOperationException("표시할 분석 결과 영상이 없습니다.");
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // The source is first drawn into a new 24bpp bitmap on the calling thread. The
            // background task then works only on bitmaps created here and always sees a
            // 3-byte-per-pixel layout.
            var copy = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(copy)) graphics.DrawImageUnscaled(source, 0, 0);
            return await Task.Run(() =>
            {
                var destination = new Bitmap(copy.Width, copy.Height, PixelFormat.Format24bppRgb);
                BitmapData sourceLock = null;
                BitmapData destinationLock = null;
                // Set only after the last row and the final progress report, and read in the
                // finally block to decide whether the destination belongs to the caller.
                bool complete = false;
                try
                {
                    var bounds = new Rectangle(0, 0, copy.Width, copy.Height);
                    sourceLock = copy.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    destinationLock = destination.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    // The palette is read as RGB triples at indices up to 255 * 3 + 2 = 767, so it
                    // needs 256 entries of three bytes each.
                    var palette = DisplayColorMapPalette.Get(settings.ColorMap, settings.InvertColorMap);
                    // Progress is reported about every 2% of rows. For example, 1000 rows gives a
                    // step of 20, and fewer than 50 rows gives a step of 1, so every row reports.
                    int progressStep = Math.Max(1, copy.Height / 50);
                    unsafe
                    {
                        for (int line = 0; line < copy.Height; line++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Each row starts at Scan0 plus line times Stride. Stride can include
                            // padding beyond Width * 3, so rows are not assumed to be packed.
                            byte* input = (byte*)IntPtr.Add(sourceLock.Scan0, line * sourceLock.Stride);
                            byte* output = (byte*)IntPtr.Add(destinationLock.Scan0, line * destinationLock.Stride);
                            for (int sample = 0; sample < copy.Width; sample++)
                            {
                                int offset = sample * 3;
                                // In 24bpp memory each pixel is stored as blue, green, red, so
                                // offset+2 is red. The weights add up to 1000, which keeps the
                                // result in 0..255. For example, pure red 255 gives 255 * 299 /
                                // 1000 = 76.
                                int grayscale = (input[offset + 2] * 299 + input[offset + 1] * 587 +
                                                 input[offset] * 114) / 1000;
                                int paletteOffset = grayscale * 3;
                                // The palette entry is RGB but the bitmap stores BGR, so the three
                                // bytes are written in reverse order.
                                output[offset] = palette[paletteOffset + 2];
                                output[offset + 1] = palette[paletteOffset + 1];
                                output[offset + 2] = palette[paletteOffset];
                            }
                            // Progress is computed from the row index, so it stays below 100 until
                            // the explicit report after the loop.
                            if (progress != null && line % progressStep == 0)
                                progress.Report((int)((double)line / Math.Max(1, copy.Height) * 100.0));
                        }
                    }
                    progress?.Report(100);
                    complete = true;
                    return destination;
                }
                finally
                {
                    if (sourceLock != null) copy.UnlockBits(sourceLock);
                    if (destinationLock != null) destination.UnlockBits(destinationLock);
                    // The destination is disposed only when the loop did not finish, for example
                    // on cancellation. On success ownership passes to the caller. The copy is
                    // always disposed here because it never leaves this method; the token is
                    // checked in the loop, not passed to Task.Run, so this block always runs.
                    if (!complete) destination.Dispose();
                    copy.Dispose();
                }
            });
        }

        /// <summary>
        /// Accepts 0 through bandCount - 1. Any other value throws, including every index when
        /// bandCount is 0.
        /// </summary>
        private static void ValidateBand(int band, int bandCount)
        {
            if (band < 0 || band >= bandCount) throw new ArgumentOutOfRangeException(nameof(band));
        }
    }

    internal sealed class LumetraSpectrumRequest
    {
        internal EnviLoader Document { get; set; }
        internal DocumentKind DocumentKind { get; set; }
        internal long DocumentVersion { get; set; }
        internal RoiDisplayData Roi { get; set; }
    }

    /// <summary>
    /// Computes one ROI's average spectrum along with its per-band minimum and maximum, and
    /// packages them as a chart series.
    /// </summary>
    internal sealed class LumetraSpectrumWorkflow
    {
        private readonly SpectrumAnalyzer analyzer;

        internal LumetraSpectrumWorkflow(SpectrumAnalyzer analyzer = null)
        {
            this.analyzer = analyzer ?? new SpectrumAnalyzer();
        }

        /// <summary>
        /// A null document, header or ROI is rejected before any background work. This workflow
        /// reports no progress.
        /// </summary>
        internal async Task<SpectrumSeriesData> ExecuteAsync(
            LumetraSpectrumRequest request,
            CancellationToken cancellationToken)
        {
            if (request?.Document?.Header == null)
                throw new InvalidOperationException("스펙트럼을 계산할 문서가 없습니다.");
            if (request.Roi == null) throw new ArgumentNullException(nameof(request.Roi));
            // The token is checked once before the analyzer starts and is also passed into it, so
            // a cancel raised before the task runs does not reach the analyzer.
            var statistics = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return analyzer.GetSpectrumStatistics(
                    request.Document,
                    request.Roi,
                    cancellationToken);
            }, cancellationToken);
            double[] data = statistics.Average;
            var wavelengths = new List<double>(request.Document.Header.Wavelength);
            // When the header's wavelength count does not match the spectrum length, the x axis
            // becomes band numbers starting at 1. For example, 3 values give 1, 2, 3.
            if (wavelengths.Count != data.Length)
            {
                wavelengths.Clear();
                for (int i = 0; i < data.Length; i++) wavelengths.Add(i + 1);
            }
            // A blank label falls back to "ROI " followed by the ROI's Index. For example, index 2
            // gives "ROI 2".
            string label = request.Roi.Label;
            if (string.IsNullOrWhiteSpace(label)) label = "ROI " + request.Roi.Index;
            return new SpectrumSeriesData(
                label, request.Roi.Color, wavelengths, data,
                statistics.Minimum, statistics.Maximum, true);
        }
    }

    /// <summary>
    /// Builds a spectral index map. Each target wavelength is matched to its nearest band, the
    /// index formula runs on every pixel, and the float map is stretched into a grayscale preview.
    /// </summary>
    internal sealed class LumetraSpectralIndexWorkflow
    {
        /// <summary>
        /// The whole computation runs on the thread pool, so exceptions from validation and band
        /// resolution fault the returned task instead of being thrown synchronously.
        /// </summary>
        internal Task<LumetraSpectralIndexResult> ExecuteAsync(
            EnviLoader document,
            string indexName,
            IProgress<int> progress,
            CancellationToken cancellationToken,
            string wavelengthUnitOverride = null)
        {
            return Task.Run(() => Execute(
                document, indexName, progress, cancellationToken, wavelengthUnitOverride), cancellationToken);
        }

        /// <summary>
        /// Progress runs from 0 to 70 while pixels are computed and from 70 to 100 while the
        /// preview is rendered.
        /// </summary>
        private static LumetraSpectralIndexResult Execute(
            EnviLoader document,
            string indexName,
            IProgress<int> progress,
            CancellationToken cancellationToken,
            string wavelengthUnitOverride)
        {
            if (document == null || document.Header == null)
                throw new InvalidOperationException("계산할 영상을 먼저 불러오세요.");
            // An unknown or null index name throws here, before any pixel is read.
            IndexPlan plan = IndexPlan.Create(indexName);
            // All bands are resolved up front. If any target wavelength has no band within its
            // tolerance, the whole run stops.
            ResolvedBand[] bands = ResolveBands(document.Header, plan, wavelengthUnitOverride);
            int width = document.Header.Samples;
            int height = document.Header.Lines;
            if (width < 1 || height < 1) throw new InvalidOperationException("영상 크기 정보가 올바르지 않습니다.");
            // The size is computed with checked, so width times height above int.MaxValue throws
            // OverflowException instead of wrapping to a wrong length.
            var values = new float[checked(width * height)];
            int valid = 0;

            // A single read session is used for every GetValue call in the loop and is disposed
            // when the loop ends or throws.
            using (var session = document.OpenReadSession())
            {
                for (int line = 0; line < height; line++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int sample = 0; sample < width; sample++)
                    {
                        // The sample array follows the plan's target order, which is the order its
                        // formula indexes.
                        var samples = new double[bands.Length];
                        bool pixelValid = true;
                        for (int i = 0; i < bands.Length; i++)
                        {
                            samples[i] = session.GetValue(sample, line, bands[i].BandIndex);
                            // A pixel is skipped as soon as one band value is NaN, infinite or
                            // equal to the header's data-ignore value. The remaining bands are not
                            // read.
                            if (!Finite(samples[i]) ||
                                (document.Header.DataIgnoreValue.HasValue &&
                                 samples[i] == document.Header.DataIgnoreValue.Value))
                            {
                                pixelValid = false;
                                break;
                            }
                        }
                        // Skipped pixels and non-finite formula results are both stored as NaN and
                        // are left out of the valid count.
                        double indexed = pixelValid ? plan.Calculate(samples) : double.NaN;
                        if (Finite(indexed))
                        {
                            values[line * width + sample] = (float)indexed;
                            valid++;
                        }
                        else values[line * width + sample] = float.NaN;
                    }
                    if (progress != null)
                        progress.Report((int)((line + 1L) * 70L / height));
                }
            }
            // A map with no valid pixel is rejected here, which Render relies on for its
            // percentile lookup.
            if (valid == 0) throw new InvalidOperationException("계산 가능한 유효 픽셀이 없습니다.");
            Bitmap preview = Render(values, width, height, progress, cancellationToken);
            return new LumetraSpectralIndexResult(
                plan.Name, preview, DescribeBands(bands), valid,
                values, width, height, false, false, null);
        }

        /// <summary>
        /// Chooses, for each target, the band whose wavelength after unit scaling is closest. Ties
        /// keep the lower band index because the comparison is strict.
        /// </summary>
        private static ResolvedBand[] ResolveBands(
            EnviHeader header,
            IndexPlan plan,
            string wavelengthUnitOverride)
        {
            // Every band must have a wavelength. A missing list or a count different from Bands
            // throws before any matching is done.
            if (header.Wavelength == null || header.Wavelength.Count != header.Bands)
                throw new InvalidOperationException("기본지수 계산에는 모든 밴드의 파장 정보가 필요합니다.");
            double wavelengthMultiplier = GetWavelengthMultiplier(header, wavelengthUnitOverride);
            var bands = new ResolvedBand[plan.TargetWavelengths.Length];
            for (int t = 0; t < plan.TargetWavelengths.Length; t++)
            {
                int nearest = -1;
                double nearestDelta = double.MaxValue;
                // Bands whose scaled wavelength is NaN or infinite are skipped, so they never
                // count as nearest.
                for (int band = 0; band < header.Bands; band++)
                {
                    double wavelength = header.Wavelength[band] * wavelengthMultiplier;
                    if (!Finite(wavelength)) continue;
                    double delta = Math.Abs(wavelength - plan.TargetWavelengths[t]);
                    if (delta < nearestDelta)
                    {
                        nearestDelta = delta;
                        nearest = band;
                    }
                }
                // A target fails if no band was usable or if the nearest is outside its tolerance.
                // For example, NDVI's 860 target with the closest band at 900 nm is 40 away, over
                // the 35 allowed, so it throws.
                if (nearest < 0 || nearestDelta > plan.Tolerances[t])
                    throw new InvalidOperationException(string.Format(
                        "필수 파장 {0:0} nm을 찾지 못했습니다. 가장 가까운 실제 밴드는 {1:0.0} nm이며 허용 오차는 ±{2:0} nm입니다.",
                        plan.TargetWavelengths[t],
                        nearest < 0 ? 0.0 : header.Wavelength[nearest] * wavelengthMultiplier,
                        plan.Tolerances[t]));
                // Stores the role, the target, the chosen band index and that band's wavelength in
                // nm. For example, 0.855 µm scaled by 1000 becomes 855.
                bands[t] = new ResolvedBand(
                    plan.Roles[t], plan.TargetWavelengths[t], nearest,
                    header.Wavelength[nearest] * wavelengthMultiplier);
            }
            return bands;
        }

        /// <summary>
        /// Returns the factor that converts header wavelengths to nanometres. A non-blank override
        /// replaces the header's unit.
        /// </summary>
        private static double GetWavelengthMultiplier(EnviHeader header, string wavelengthUnitOverride)
        {
            string effective = string.IsNullOrWhiteSpace(wavelengthUnitOverride)
                ? header.WavelengthUnit ?? string.Empty
                : wavelengthUnitOverride ?? string.Empty;
            string unit = effective.Trim().ToLowerInvariant();
            // Micrometre units are tested first, so a unit string such as "micrometers" gives
            // 1000. "nm" or any string containing "nano" gives 1. Anything else, including an
            // empty unit, throws.
            if (unit.Contains("micro") || unit == "um" || unit == "µm" || unit == "μm") return 1000.0;
            if (unit.Contains("nm") || unit.Contains("nano")) return 1.0;
            throw new InvalidOperationException("파장 단위를 nm 또는 µm로 확인할 수 없습니다.");
        }

        /// <summary>
        /// One line per resolved band, with the band number shown 1-based. For example, index 54 is
        /// shown as Band 55.
        /// </summary>
        private static string DescribeBands(ResolvedBand[] bands)
        {
            var parts = new List<string>();
            for (int i = 0; i < bands.Length; i++)
                parts.Add(string.Format("{0}: {1:0.0} nm (Band {2})",
                    bands[i].Role, bands[i].Actual, bands[i].BandIndex + 1));
            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Maps float values to an 8-bit grayscale bitmap by a 2–98 percentile stretch. NaN and
        /// infinite values become black pixels.
        /// </summary>
        internal static unsafe Bitmap Render(float[] values, int width, int height,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            var finite = new List<float>();
            // Sampling is capped at about 200,000 values for the percentile estimate. For example,
            // 1,000,000 values give a stride of 5.
            int stride = Math.Max(1, values.Length / 200000);
            for (int i = 0; i < values.Length; i += stride)
                if (!float.IsNaN(values[i]) && !float.IsInfinity(values[i])) finite.Add(values[i]);
            // Sampling with a stride larger than 1 can skip every finite value; all values are
            // read then.
            if (finite.Count == 0)
                foreach (float value in values) if (!float.IsNaN(value) && !float.IsInfinity(value)) finite.Add(value);
            // Sorting the sample lets the percentiles be read directly by index. For example, 1000
            // finite values give indices 999 * 2 / 100 = 19 and 999 * 98 / 100 = 979.
            finite.Sort();
            // The 2nd and 98th percentiles of the sampled finite values set the stretch, so
            // outliers saturate instead of compressing the range. This assumes at least one finite
            // value. Execute guarantees that by rejecting results with no valid pixel.
            float low = finite[(finite.Count - 1) * 2 / 100];
            float high = finite[(finite.Count - 1) * 98 / 100];
            // A near-flat range is widened by 0.5 on each side so the division below is never by
            // zero. A constant image then maps to ratio 0.5, which is gray level 128.
            if (high - low < 0.00000001f) { low -= 0.5f; high += 0.5f; }
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var lockInfo = bitmap.LockBits(
                new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // The inner finally always unlocks the bits. The outer catch then disposes the
                // bitmap on any failure, cancellation included, so only a completed bitmap is
                // returned.
                try
                {
                    byte* scan0 = (byte*)lockInfo.Scan0;
                    for (int y = 0; y < height; y++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        byte* row = scan0 + y * lockInfo.Stride;
                        for (int x = 0; x < width; x++)
                        {
                            float value = values[y * width + x];
                            byte* pixel = row + x * 3;
                            // The same byte is written to blue, green and red, so byte order does
                            // not matter here.
                            if (float.IsNaN(value) || float.IsInfinity(value)) *pixel = *(pixel + 1) = *(pixel + 2) = 0;
                            else
                            {
                                // Values outside the low–high range are clamped to 0..1 and
                                // saturate to black or white.
                                float ratio = Math.Max(0f, Math.Min(1f, (value - low) / (high - low)));
                                byte output = (byte)Math.Round(ratio * 255f);
                                *pixel = *(pixel + 1) = *(pixel + 2) = output;
                            }
                        }
                        // Fills the 70..100 range left by Execute. For example, the last row gives
                        // 70 + 30 = 100.
                        if (progress != null) progress.Report(70 + (int)((y + 1L) * 30L / height));
                    }
                }
                finally { bitmap.UnlockBits(lockInfo); }
            }
            catch { bitmap.Dispose(); throw; }
            return bitmap;
        }

        /// <summary>
        /// Returns true only for values that are neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// One target wavelength matched to a band: Target is the requested nm value, Actual is the
        /// band's scaled wavelength, and BandIndex is zero-based.
        /// </summary>
        private sealed class ResolvedBand
        {
            internal readonly string Role;
            internal readonly double Target;
            internal readonly double Actual;
            internal readonly int BandIndex;
            internal ResolvedBand(string role, double target, int band, double actual)
            {
                Role = role; Target = target; BandIndex = band; Actual = actual;
            }
        }

        /// <summary>
        /// An index definition. Name, TargetWavelengths, Roles and Tolerances are parallel arrays
        /// in the same order, and the formula indexes its input by that order.
        /// </summary>
        private sealed class IndexPlan
        {
            internal readonly string Name;
            internal readonly double[] TargetWavelengths;
            internal readonly string[] Roles;
            internal readonly double[] Tolerances;
            private readonly Func<double[], double> formula;

            private IndexPlan(
                string name,
                double[] targets,
                string[] roles,
                double[] tolerances,
                Func<double[], double> calculate)
            {
                Name = name;
                TargetWavelengths = targets;
                Roles = roles;
                Tolerances = tolerances;
                formula = calculate;
            }

            /// <summary>
            /// Any non-finite formula result becomes NaN, so the caller has one value to test for.
            /// </summary>
            internal double Calculate(double[] source)
            {
                double value = formula(source);
                return Finite(value) ? value : double.NaN;
            }

            /// <summary>
            /// Matching ignores case through ToUpperInvariant; a null name becomes empty and ends
            /// at the default, which throws.
            /// </summary>
            internal static IndexPlan Create(string name)
            {
                switch ((name ?? string.Empty).ToUpperInvariant())
                {
                    // The normalized-difference formulas share Difference. For example, NIR 0.5
                    // and Red 0.1 give 0.4 / 0.6 ≈ 0.667.
                    case "NDVI": return new IndexPlan(
                        "NDVI", new[] { 860.0, 670.0 }, new[] { "NIR", "Red" }, new[] { 35.0, 35.0 },
                        v => Difference(v[0], v[1]));
                    case "GNDVI": return new IndexPlan(
                        "GNDVI", new[] { 860.0, 550.0 }, new[] { "NIR", "Green" }, new[] { 35.0, 25.0 },
                        v => Difference(v[0], v[1]));
                    case "NDRE": return new IndexPlan(
                        "NDRE", new[] { 790.0, 720.0 }, new[] { "NIR", "Red-edge" }, new[] { 25.0, 20.0 },
                        v => Difference(v[0], v[1]));
                    // With NIR 0.5 and Red 0.1 this gives 1.5 * 0.4 / 1.1 ≈ 0.545.
                    case "SAVI": return new IndexPlan(
                        "SAVI", new[] { 860.0, 670.0 }, new[] { "NIR", "Red" }, new[] { 35.0, 35.0 },
                        v => 1.5 * (v[0] - v[1]) / (v[0] + v[1] + 0.5));
                    case "EVI2": return new IndexPlan(
                        "EVI2", new[] { 860.0, 690.0 }, new[] { "NIR", "Red" }, new[] { 35.0, 35.0 },
                        v => 2.5 * (v[0] - v[1]) / (v[0] + 2.4 * v[1] + 1.0));
                    case "PRI": return new IndexPlan(
                        "PRI", new[] { 531.0, 570.0 }, new[] { "Green 531", "Green 570" }, new[] { 12.0, 12.0 },
                        v => Difference(v[0], v[1]));
                    case "MCARI": return new IndexPlan(
                        "MCARI", new[] { 700.0, 670.0, 550.0 }, new[] { "Red-edge", "Red", "Green" },
                        new[] { 15.0, 15.0, 15.0 },
                        v => (v[0] - v[1] - 0.2 * (v[0] - v[2])) * Ratio(v[0], v[1]));
                    case "WBI": return new IndexPlan(
                        "WBI", new[] { 900.0, 970.0 }, new[] { "NIR", "Water band" }, new[] { 25.0, 20.0 },
                        v => Ratio(v[0], v[1]));
                    case "WAI1450": return new IndexPlan(
                        "WAI1450", new[] { 1300.0, 1450.0 }, new[] { "NIR reference", "Water band" },
                        new[] { 30.0, 30.0 }, v => Ratio(v[0], v[1]));
                    // Non-positive reflectance makes the logarithms NaN or infinite, and Calculate
                    // then turns the result into NaN.
                    case "NDNI": return new IndexPlan(
                        "NDNI", new[] { 1510.0, 1680.0 }, new[] { "SWIR 1510", "SWIR 1680" },
                        new[] { 25.0, 25.0 }, v => Difference(Math.Log(1.0 / v[0]), Math.Log(1.0 / v[1])));
                    // Uses the first times the third value over the square of the middle value,
                    // and gives NaN when that square is near zero.
                    case "CMI": return new IndexPlan(
                        "CMI", new[] { 2165.0, 2205.0, 2260.0 },
                        new[] { "SWIR 2165", "SWIR 2205", "SWIR 2260" }, new[] { 20.0, 20.0, 20.0 },
                        v => Ratio(v[0] * v[2], v[1] * v[1]));
                    default: throw new InvalidOperationException("지원하지 않는 기본지수입니다: " + name);
                }
            }

            /// <summary>
            /// Returns (a - b) / (a + b). If the sum's magnitude is below 1e-12, the result is NaN
            /// instead of a huge or infinite value.
            /// </summary>
            private static double Difference(double a, double b)
            {
                double denominator = a + b;
                return Math.Abs(denominator) < 1e-12 ? double.NaN : (a - b) / denominator;
            }

            /// <summary>
            /// Returns a / b, or NaN when |b| is below 1e-12.
            /// </summary>
            private static double Ratio(double a, double b)
            {
                return Math.Abs(b) < 1e-12 ? double.NaN : a / b;
            }
        }
    }
}
