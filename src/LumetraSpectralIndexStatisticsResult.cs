/*
 * Carries the inputs and outputs of index statistics. The settings say whether to restrict to one
 * ROI, and how a value range limits the counted pixels or the statistics themselves. The result
 * records the pixel counts at each filtering stage, summary statistics, percentiles, a histogram
 * and a scope label.
 */
using System;

namespace Lumetra_workspace
{
    internal sealed class SpectralIndexStatisticsSettings
    {
        /// <summary>
        /// The default covers the whole image with no ROI and no threshold. The -1 to 1 range only
        /// matters once thresholding is turned on.
        /// </summary>
        internal static readonly SpectralIndexStatisticsSettings Default =
            new SpectralIndexStatisticsSettings(false, -1, false, -1.0, 1.0, false, false);
        internal SpectralIndexStatisticsSettings(bool useSelectedRoi, int roiIndex, bool thresholdEnabled,
            double thresholdMinimum, double thresholdMaximum, bool filterStatisticsByThreshold, bool hideOutsideThreshold)
        {
            UseSelectedRoi = useSelectedRoi;
            RoiIndex = roiIndex;
            ThresholdEnabled = thresholdEnabled;
            // The bounds are put in order, so arguments passed in reverse still form a valid
            // range. For example, (1.0, -1.0) becomes minimum -1 and maximum 1.
            ThresholdMinimum = Math.Min(thresholdMinimum, thresholdMaximum);
            ThresholdMaximum = Math.Max(thresholdMinimum, thresholdMaximum);
            FilterStatisticsByThreshold = filterStatisticsByThreshold;
            HideOutsideThreshold = hideOutsideThreshold;
        }
        internal bool UseSelectedRoi { get; private set; }
        internal int RoiIndex { get; private set; }
        internal bool ThresholdEnabled { get; private set; }
        internal double ThresholdMinimum { get; private set; }
        internal double ThresholdMaximum { get; private set; }
        internal bool FilterStatisticsByThreshold { get; private set; }
        internal bool HideOutsideThreshold { get; private set; }
    }

    internal sealed class LumetraSpectralIndexStatisticsResult
    {
        internal LumetraSpectralIndexStatisticsResult(string indexName, SpectralIndexStatisticsSettings settings,
            long selectedPixels, long validPixels, long statisticsPixels, long thresholdPixels,
            double mean, double standardDeviation, double minimum, double maximum,
            double percentile05, double median, double percentile95,
            double histogramMinimum, double histogramMaximum, int[] histogramBins, string scopeLabel)
        {
            IndexName = indexName;
            Settings = settings;
            // Each count is a subset of the one before. Selected pixels lie in scope, valid ones
            // are finite, threshold pixels are valid and in range, and statistics pixels are those
            // actually used. ThresholdPixels counts in-range pixels whether or not they were
            // filtered out.
            SelectedPixels = selectedPixels;
            ValidPixels = validPixels;
            StatisticsPixels = statisticsPixels;
            ThresholdPixels = thresholdPixels;
            Mean = mean;
            StandardDeviation = standardDeviation;
            Minimum = minimum;
            Maximum = maximum;
            Percentile05 = percentile05;
            Median = median;
            Percentile95 = percentile95;
            HistogramMinimum = histogramMinimum;
            HistogramMaximum = histogramMaximum;
            // A null histogram becomes an empty array and a null label becomes an empty string, so
            // readers need no null checks.
            HistogramBins = histogramBins ?? new int[0];
            ScopeLabel = scopeLabel ?? string.Empty;
        }
        internal string IndexName { get; private set; }
        internal SpectralIndexStatisticsSettings Settings { get; private set; }
        internal long SelectedPixels { get; private set; }
        internal long ValidPixels { get; private set; }
        internal long StatisticsPixels { get; private set; }
        internal long ThresholdPixels { get; private set; }
        internal double Mean { get; private set; }
        internal double StandardDeviation { get; private set; }
        internal double Minimum { get; private set; }
        internal double Maximum { get; private set; }
        internal double Percentile05 { get; private set; }
        internal double Median { get; private set; }
        internal double Percentile95 { get; private set; }
        internal double HistogramMinimum { get; private set; }
        internal double HistogramMaximum { get; private set; }
        internal int[] HistogramBins { get; private set; }
        internal string ScopeLabel { get; private set; }
    }
}
