/*
 * Reads spectra from an ENVI dataset: all bands at one pixel, the per-band mean over a rectangle
 * or shaped ROI, or the per-band mean, minimum and maximum over a shaped ROI. Each call opens one
 * read session, disposes it before returning, and checks the cancellation token per band or per
 * row. Shaped ROIs are clipped to the image and filtered with RoiGeometry.ContainsPixel. In the
 * averaging and statistics paths, NaN, infinite and data-ignore values are excluded, and a band
 * left with no values reports NaN.
 */
using System;
using System.Drawing;
using System.Threading;

namespace Lumetra_workspace;

public sealed class SpectrumAnalyzer
{
    /// <summary>
    /// Throws when the dataset is null or (x, y) lies outside samples × lines; values are returned
    /// raw, without ignore-value filtering.
    /// </summary>
    public double[] GetPixelSpectrum(EnviLoader dataset, int x, int y, CancellationToken cancellationToken = default)
    {
        if (dataset == null) throw new ArgumentNullException(nameof(dataset));
        ValidatePoint(dataset.Header, x, y);
        var spectrum = new double[dataset.Header.Bands];
        using var session = dataset.OpenReadSession();
        for (var band = 0; band < spectrum.Length; band++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            spectrum[band] = session.GetValue(x, y, band);
        }

        return spectrum;
    }

    /// <summary>
    /// Averages every pixel of the rectangle, with no shape mask.
    /// </summary>
    public double[] GetAverageSpectrum(EnviLoader dataset, Rectangle roi, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => GetAverageSpectrum(dataset, roi, shape: null, progress, cancellationToken);

    /// <summary>
    /// Uses the ROI's bounding rectangle for the scan and the ROI itself as the per-pixel mask.
    /// </summary>
    internal double[] GetAverageSpectrum(EnviLoader dataset, RoiDisplayData roi, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        if (roi == null) throw new ArgumentNullException(nameof(roi));
        return GetAverageSpectrum(dataset, roi.ImageBounds, roi, progress, cancellationToken);
    }

    /// <summary>
    /// Unlike GetAverageSpectrum, an ROI outside the image does not yield an empty array: the loops
    /// never run and every band comes back NaN. No progress is reported.
    /// </summary>
    internal SpectrumStatistics GetSpectrumStatistics(EnviLoader dataset, RoiDisplayData roi, CancellationToken cancellationToken = default)
    {
        if (dataset == null) throw new ArgumentNullException(nameof(dataset));
        if (roi == null) throw new ArgumentNullException(nameof(roi));
        var bounds = Rectangle.Intersect(roi.ImageBounds, new Rectangle(0, 0, dataset.Header.Samples, dataset.Header.Lines));
        var bandCount = dataset.Header.Bands;
        var sums = new double[bandCount];
        var minima = new double[bandCount];
        var maxima = new double[bandCount];
        var validCounts = new int[bandCount];
        // Seeded with ±infinity so the first valid value replaces both bounds.
        for (var band = 0; band < bandCount; band++)
        {
            minima[band] = double.PositiveInfinity;
            maxima[band] = double.NegativeInfinity;
        }

        using var session = dataset.OpenReadSession();
        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = bounds.Left; x < bounds.Right; x++)
            {
                if (!RoiGeometry.ContainsPixel(roi, x, y)) continue;
                for (var band = 0; band < bandCount; band++)
                {
                    var value = session.GetValue(x, y, band);
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                    if (dataset.Header.DataIgnoreValue.HasValue && value == dataset.Header.DataIgnoreValue.Value) continue;
                    sums[band] += value;
                    validCounts[band]++;
                    if (value < minima[band]) minima[band] = value;
                    if (value > maxima[band]) maxima[band] = value;
                }
            }
        }

        var average = new double[bandCount];
        for (var band = 0; band < bandCount; band++)
        {
            // Bands without any valid value report NaN for mean, minimum and maximum instead of
            // the infinity seeds.
            if (validCounts[band] == 0)
            {
                average[band] = minima[band] = maxima[band] = double.NaN;
            }
            else
            {
                average[band] = sums[band] / validCounts[band];
            }
        }

        return new SpectrumStatistics(average, minima, maxima);
    }

    /// <summary>
    /// Returns an empty array when the clipped rectangle is empty. Loop nesting follows the ENVI
    /// interleave: BSQ goes band by band, BIL row then band then column, and any other value row
    /// then column then band. The sums array is turned into means in place and returned.
    /// </summary>
    private double[] GetAverageSpectrum(EnviLoader dataset, Rectangle roi, RoiDisplayData? shape, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (dataset == null) throw new ArgumentNullException(nameof(dataset));
        var imageBounds = new Rectangle(0, 0, dataset.Header.Samples, dataset.Header.Lines);
        roi = Rectangle.Intersect(roi, imageBounds);
        if (roi.Width <= 0 || roi.Height <= 0) return Array.Empty<double>();

        var sums = new double[dataset.Header.Bands];
        var validCounts = new int[dataset.Header.Bands];
        var bandCount = dataset.Header.Bands;
        // About 50 progress reports: with 200 rows the stride is 4, so rows at offsets 0, 4, 8 …
        // report (offset+1)·100/200 percent.
        var progressStride = Math.Max(1, roi.Height / 50);
        using var session = dataset.OpenReadSession();
        if (string.Equals(dataset.Header.Interleave, "BSQ", StringComparison.OrdinalIgnoreCase))
        {
            for (var band = 0; band < bandCount; band++)
            {
                for (var y = roi.Top; y < roi.Bottom; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (var x = roi.Left; x < roi.Right; x++)
                    {
                        if (shape == null || RoiGeometry.ContainsPixel(shape, x, y))
                            AddValue(session.GetValue(x, y, band), band, dataset.Header, sums, validCounts);
                    }
                    // BSQ reports once per band after its last row, as the share of bands done;
                    // band index 2 of 4 gives 75.
                    if (y == roi.Bottom - 1 && progress != null) progress.Report((int)((band + 1d) * 100 / bandCount));
                }
            }
        }
        else if (string.Equals(dataset.Header.Interleave, "BIL", StringComparison.OrdinalIgnoreCase))
        {
            for (var y = roi.Top; y < roi.Bottom; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var band = 0; band < bandCount; band++)
                    for (var x = roi.Left; x < roi.Right; x++)
                        if (shape == null || RoiGeometry.ContainsPixel(shape, x, y))
                            AddValue(session.GetValue(x, y, band), band, dataset.Header, sums, validCounts);
                if ((y - roi.Top) % progressStride == 0 && progress != null) progress.Report((int)((y - roi.Top + 1d) * 100 / roi.Height));
            }
        }
        else
        {
            for (var y = roi.Top; y < roi.Bottom; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var x = roi.Left; x < roi.Right; x++)
                {
                    if (shape == null || RoiGeometry.ContainsPixel(shape, x, y))
                        for (var band = 0; band < bandCount; band++)
                            AddValue(session.GetValue(x, y, band), band, dataset.Header, sums, validCounts);
                }
                if ((y - roi.Top) % progressStride == 0 && progress != null) progress.Report((int)((y - roi.Top + 1d) * 100 / roi.Height));
            }
        }

        for (var band = 0; band < sums.Length; band++) sums[band] = validCounts[band] == 0 ? double.NaN : sums[band] / validCounts[band];
        return sums;
    }

    /// <summary>
    /// NaN, infinite and data-ignore values count toward neither the sum nor the count.
    /// </summary>
    private static void AddValue(double value, int band, EnviHeader header, double[] sums, int[] validCounts)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        if (header.DataIgnoreValue.HasValue && value == header.DataIgnoreValue.Value) return;
        sums[band] += value;
        validCounts[band]++;
    }

    private static void ValidatePoint(EnviHeader? header, int x, int y)
    {
        // A null header is treated as out of range.
        if (header == null || x < 0 || x >= header.Samples || y < 0 || y >= header.Lines)
            throw new ArgumentOutOfRangeException("좌표가 원본 영상 범위를 벗어났습니다.");
    }

    internal sealed class SpectrumStatistics
    {
        internal SpectrumStatistics(double[] average, double[] minimum, double[] maximum)
        {
            Average = average;
            Minimum = minimum;
            Maximum = maximum;
        }

        internal double[] Average { get; }
        internal double[] Minimum { get; }
        internal double[] Maximum { get; }
    }
}
