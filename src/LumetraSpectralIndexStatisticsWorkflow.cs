/*
 * Computes summary statistics for a finished index result over the whole image or one chosen ROI.
 * Execute walks the pixels inside the ROI's bounding box, keeping only in-scope finite values,
 * optionally filtered by the threshold. It accumulates the sum, the sum of squares and the
 * extremes, and keeps the values for sorting. The sorted list then feeds Percentile for the 5th,
 * 50th and 95th percentiles, and CreateHistogram for a 256-bin histogram.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lumetra_workspace
{
    internal sealed class LumetraSpectralIndexStatisticsWorkflow
    {
        private const int DefaultHistogramBinCount = 256;
        internal Task<LumetraSpectralIndexStatisticsResult> ExecuteAsync(
            LumetraSpectralIndexResult index,
            IList<RoiDisplayData> rois,
            SpectralIndexStatisticsSettings settings,
            CancellationToken cancellationToken)
        {
            return Task.Run(() => Execute(index, rois, settings, cancellationToken), cancellationToken);
        }

        private static LumetraSpectralIndexStatisticsResult Execute(
            LumetraSpectralIndexResult index,
            IList<RoiDisplayData> rois,
            SpectralIndexStatisticsSettings settings,
            CancellationToken cancellationToken)
        {
            if (index == null || index.Values == null || index.Width < 1 || index.Height < 1)
                throw new InvalidOperationException("지수 통계를 계산할 결과가 없습니다.");

            settings = settings ?? SpectralIndexStatisticsSettings.Default;
            RoiDisplayData roi = null;
            if (settings.UseSelectedRoi)
            {
                // An ROI index outside the supplied list is rejected only when ROI mode is on.
                // Otherwise the index is ignored.
                if (rois == null || settings.RoiIndex < 0 || settings.RoiIndex >= rois.Count)
                    throw new InvalidOperationException("통계를 계산할 ROI를 선택하세요.");
                roi = rois[settings.RoiIndex];
            }

            var fullBounds = new System.Drawing.Rectangle(0, 0, index.Width, index.Height);
            // The ROI's bounding box is clipped to the image. A box wholly outside the image gives
            // an empty rectangle, so the loops do nothing and the empty-selection error follows.
            var bounds = roi == null
                ? fullBounds
                : System.Drawing.Rectangle.Intersect(roi.ImageBounds, fullBounds);
            var retainedValues = new List<float>();
            long selectedPixels = 0;
            long validPixels = 0;
            long thresholdPixels = 0;
            double sum = 0.0;
            double sumSquares = 0.0;
            float minimum = float.PositiveInfinity;
            float maximum = float.NegativeInfinity;

            for (int y = bounds.Top; y < bounds.Bottom; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int x = bounds.Left; x < bounds.Right; x++)
                {
                    // A pixel inside the bounding box still has to lie inside the ROI shape.
                    // Counting then narrows step by step: selected, finite, within the threshold,
                    // then kept when threshold filtering is on.
                    if (roi != null && !RoiGeometry.ContainsPixel(roi, x, y)) continue;
                    selectedPixels++;
                    float value = index.Values[y * index.Width + x];
                    if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                    validPixels++;
                    // With thresholding off every finite value counts as within range, so
                    // thresholdPixels ends up equal to validPixels.
                    bool withinThreshold = !settings.ThresholdEnabled ||
                        (value >= settings.ThresholdMinimum && value <= settings.ThresholdMaximum);
                    if (withinThreshold) thresholdPixels++;
                    if (settings.FilterStatisticsByThreshold && !withinThreshold) continue;

                    retainedValues.Add(value);
                    sum += value;
                    sumSquares += (double)value * value;
                    if (value < minimum) minimum = value;
                    if (value > maximum) maximum = value;
                }
            }
            if (retainedValues.Count == 0)
                throw new InvalidOperationException("선택 범위에 유효한 지수값이 없습니다.");

            retainedValues.Sort();
            double mean = sum / retainedValues.Count;
            // The variance is E[x²] minus the square of the mean. Rounding can push it slightly
            // below zero for near-constant data, so it is clamped at zero before the square root.
            double variance = Math.Max(0.0, sumSquares / retainedValues.Count - mean * mean);
            double percentile05 = Percentile(retainedValues, 0.05);
            double median = Percentile(retainedValues, 0.50);
            double percentile95 = Percentile(retainedValues, 0.95);

            var histogram = CreateHistogram(retainedValues, minimum, maximum, DefaultHistogramBinCount);
            return new LumetraSpectralIndexStatisticsResult(
                index.IndexName, settings, selectedPixels, validPixels, retainedValues.Count, thresholdPixels,
                mean, Math.Sqrt(variance), minimum, maximum,
                percentile05, median, percentile95, histogram.Minimum, histogram.Maximum, histogram.Bins,
                roi == null ? "전체 영상" : roi.Label);
        }

        /// <summary>
        /// Requires values sorted ascending and non-empty. It interpolates linearly between
        /// neighbours. For example, with 5 values and fraction 0.95 the position is 3.8, giving
        /// values[3] + 0.8 × (values[4] - values[3]).
        /// </summary>
        private static float Percentile(List<float> values, double fraction)
        {
            if (values.Count == 1) return values[0];
            double position = Math.Max(0.0, Math.Min(values.Count - 1.0, fraction * (values.Count - 1.0)));
            int lower = (int)Math.Floor(position);
            int upper = (int)Math.Ceiling(position);
            if (lower == upper) return values[lower];
            return (float)(values[lower] + (values[upper] - values[lower]) * (position - lower));
        }

        private static HistogramData CreateHistogram(List<float> values, float low, float high, int count)
        {
            int[] bins = new int[count];
            // When all kept values are nearly equal, the range is widened by 0.5 each way so the
            // bin width is never zero.
            if (high - low < 1e-12f)
            {
                low -= 0.5f;
                high += 0.5f;
            }
            for (int i = 0; i < values.Count; i++)
            {
                // A value's bin is its fraction of the range times count. A value equal to high
                // lands at count, so it is clamped into the last bin. For example, with low 0,
                // high 1 and 256 bins, 0.5 goes to bin 128 and 1.0 to bin 255.
                int bin = (int)(((values[i] - low) / (high - low)) * count);
                bins[Math.Max(0, Math.Min(count - 1, bin))]++;
            }
            return new HistogramData(low, high, bins);
        }

        private sealed class HistogramData
        {
            internal HistogramData(float minimum, float maximum, int[] bins)
            { Minimum = minimum; Maximum = maximum; Bins = bins; }
            internal float Minimum { get; private set; }
            internal float Maximum { get; private set; }
            internal int[] Bins { get; private set; }
        }
    }
}
