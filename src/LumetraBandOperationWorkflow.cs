/*
 * Runs one of six fixed band formulas over every pixel of a loaded image and packages the
 * per-pixel results. The request chooses the formula kind, the result name and the band indices.
 * ExecuteAsync moves the work off the calling thread. Execute validates the request against the
 * image header, then reads the selected bands pixel by pixel through one read session. Calculate
 * produces each value, DescribeBands builds the band list, and the float grid goes to the shared
 * renderer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lumetra_workspace
{
    internal sealed class LumetraBandOperationRequest
    {
        internal LumetraBandOperationRequest(LumetraBandOperationKind kind, string resultName, int[] bands)
        {
            Kind = kind;
            // A blank or whitespace-only name falls back to the fixed default label. Any other
            // name is kept with its surrounding spaces trimmed.
            ResultName = string.IsNullOrWhiteSpace(resultName) ? "밴드 연산" : resultName.Trim();
            // A null band list becomes empty, so Execute rejects it with its "select all bands"
            // error instead of failing on a null reference.
            Bands = bands ?? new int[0];
        }
        internal LumetraBandOperationKind Kind { get; private set; }
        internal string ResultName { get; private set; }
        internal int[] Bands { get; private set; }
        /// <summary>
        /// CenterContrast needs three bands and the group form needs four; every other kind needs
        /// two. Entries in Bands beyond this count are never read.
        /// </summary>
        internal int RequiredBandCount
        {
            get
            {
                switch (Kind)
                {
                    case LumetraBandOperationKind.CenterContrast: return 3;
                    case LumetraBandOperationKind.GroupNormalizedDifference: return 4;
                    default: return 2;
                }
            }
        }
        internal string DisplayName
        {
            get
            {
                switch (Kind)
                {
                    case LumetraBandOperationKind.Difference: return "밴드 차이";
                    case LumetraBandOperationKind.Ratio: return "밴드 비율";
                    case LumetraBandOperationKind.NormalizedDifference: return "정규화 차이";
                    case LumetraBandOperationKind.Average: return "밴드 평균";
                    case LumetraBandOperationKind.CenterContrast: return "중앙 밴드 대비";
                    default: return "그룹 정규화 차이";
                }
            }
        }
        /// <summary>
        /// This is display text only and Calculate does the arithmetic. The ε shown here
        /// corresponds to the 1e-12 added there.
        /// </summary>
        internal string Formula
        {
            get
            {
                switch (Kind)
                {
                    case LumetraBandOperationKind.Difference: return "A − B";
                    case LumetraBandOperationKind.Ratio: return "A / B";
                    case LumetraBandOperationKind.NormalizedDifference: return "(A − B) / (A + B + ε)";
                    case LumetraBandOperationKind.Average: return "(A + B) / 2";
                    case LumetraBandOperationKind.CenterContrast: return "A − (B + C) / 2";
                    default: return "((A + B) / 2 − (C + D) / 2) / ((A + B) / 2 + (C + D) / 2 + ε)";
                }
            }
        }
    }

    internal sealed class LumetraBandOperationWorkflow
    {
        internal Task<LumetraSpectralIndexResult> ExecuteAsync(EnviLoader document, LumetraBandOperationRequest request,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only prevents a start that has not yet happened.
            // Cancellation during the work is handled by the per-row check in Execute.
            return Task.Run(() => Execute(document, request, progress, cancellationToken), cancellationToken);
        }

        private static LumetraSpectralIndexResult Execute(EnviLoader document, LumetraBandOperationRequest request,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            if (document == null || document.Header == null) throw new InvalidOperationException("계산할 영상을 먼저 불러오세요.");
            if (request == null || request.Bands.Length < request.RequiredBandCount)
                throw new InvalidOperationException("연산에 필요한 밴드를 모두 선택하세요.");
            EnviHeader header = document.Header;
            int width = header.Samples;
            int height = header.Lines;
            if (width < 1 || height < 1) throw new InvalidOperationException("영상 크기 정보가 올바르지 않습니다.");
            // Band indices are zero-based and must be below the header's band count. Only the
            // first RequiredBandCount entries are checked, because only those are read.
            for (int i = 0; i < request.RequiredBandCount; i++)
                if (request.Bands[i] < 0 || request.Bands[i] >= header.Bands)
                    throw new InvalidOperationException("선택한 밴드 번호가 영상 범위를 벗어났습니다.");

            // checked makes an oversized image throw OverflowException rather than allocate a
            // wrapped, too-small array.
            float[] values = new float[checked(width * height)];
            int validPixels = 0;
            using (var session = document.OpenReadSession())
            {
                for (int y = 0; y < height; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int x = 0; x < width; x++)
                    {
                        double[] bandValues = new double[request.RequiredBandCount];
                        bool ignored = false;
                        for (int i = 0; i < bandValues.Length; i++)
                        {
                            bandValues[i] = session.GetValue(x, y, request.Bands[i]);
                            // A pixel is skipped if any selected band is NaN or infinite, or
                            // exactly equals the header's ignore value. Reading stops at the first
                            // such band and the pixel is stored as NaN.
                            if (!Finite(bandValues[i]) || (header.DataIgnoreValue.HasValue && bandValues[i] == header.DataIgnoreValue.Value))
                                { ignored = true; break; }
                        }
                        double value = ignored ? double.NaN : Calculate(request.Kind, bandValues);
                        // Only finite results count as valid. Near-zero denominators in Calculate
                        // come back as NaN and land in the NaN branch here.
                        if (Finite(value)) { values[y * width + x] = (float)value; validPixels++; }
                        else values[y * width + x] = float.NaN;
                    }
                    // This pass reports progress from 0 to 70 across the rows. For example, with
                    // height 200, finishing row index 99 reports 100*70/200 = 35. The long cast
                    // keeps the product from overflowing.
                    if (progress != null) progress.Report(checked((int)(((long)(y + 1) * 70L) / height)));
                }
            }
            if (validPixels == 0) throw new InvalidOperationException("계산 가능한 유효 픽셀이 없습니다.");
            string bands = DescribeBands(header, request);
            return new LumetraSpectralIndexResult(request.ResultName, LumetraSpectralIndexWorkflow.Render(values, width, height, progress, cancellationToken),
                bands, validPixels, values, width, height, true);
        }

        /// <summary>
        /// v holds band values in request order, so A is v[0] and B is v[1]. Ratio and both
        /// normalized forms return NaN when the denominator's magnitude is below 1e-12, which marks
        /// the pixel invalid. For example, NormalizedDifference with a=0.6 and b=0.2 gives 0.4/0.8
        /// = 0.5.
        /// </summary>
        private static double Calculate(LumetraBandOperationKind kind, double[] v)
        {
            double a = v[0], b = v[1];
            switch (kind)
            {
                case LumetraBandOperationKind.Difference: return a - b;
                case LumetraBandOperationKind.Ratio: return Math.Abs(b) < 1e-12 ? double.NaN : a / b;
                case LumetraBandOperationKind.NormalizedDifference: return Math.Abs(a + b) < 1e-12 ? double.NaN : (a - b) / (a + b + 1e-12);
                case LumetraBandOperationKind.Average: return (a + b) / 2.0;
                case LumetraBandOperationKind.CenterContrast: return a - ((b + v[2]) / 2.0);
                default:
                    double left = (a + b) / 2.0;
                    double right = (v[2] + v[3]) / 2.0;
                    return Math.Abs(left + right) < 1e-12 ? double.NaN : (left - right) / (left + right + 1e-12);
            }
        }

        /// <summary>
        /// Builds one line per used band, for example "A: Band 5 (650.0 nm)". Band numbers are
        /// shown one-based, and the wavelength uses one decimal place.
        /// </summary>
        private static string DescribeBands(EnviHeader header, LumetraBandOperationRequest request)
        {
            var names = new System.Collections.Generic.List<string>();
            // Wavelengths are shown only when the header lists exactly one per band, so an index
            // can never point past the list.
            bool hasWavelength = header.Wavelength != null && header.Wavelength.Count == header.Bands;
            for (int i = 0; i < request.RequiredBandCount; i++)
            {
                int band = request.Bands[i];
                string item = string.Format("{0}: Band {1}", (char)('A' + i), band + 1);
                if (hasWavelength && Finite(header.Wavelength[band]))
                    item += string.Format(" ({0:0.0}{1})", header.Wavelength[band],
                        string.IsNullOrWhiteSpace(header.WavelengthUnit) ? "" : " " + header.WavelengthUnit);
                names.Add(item);
            }
            return string.Join(Environment.NewLine, names);
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
