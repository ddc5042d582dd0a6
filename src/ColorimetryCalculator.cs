using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Lumetra_workspace;

public static class ColorCoordinateCalculator
{
    /// <summary>
    /// Undoes the sRGB transfer curve on each 0–255 channel, then applies a fixed linear matrix and
    /// scales to 0–100. White (255,255,255) linearizes to 1,1,1 and gives X = 95.05, Y = 100, Z =
    /// 108.9, the row sums of the matrix.
    /// </summary>
    public static double[] RgbToXyz(Color color)
    {
        // Linear below 0.04045, a 2.4 power above it, so 128/255 ≈ 0.502 becomes about 0.216.
        static double Linearize(double value) => value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        var r = Linearize(color.R / 255.0); var g = Linearize(color.G / 255.0); var b = Linearize(color.B / 255.0);
        return new[] { (r * 0.4124 + g * 0.3576 + b * 0.1805) * 100, (r * 0.2126 + g * 0.7152 + b * 0.0722) * 100, (r * 0.0193 + g * 0.1192 + b * 0.9505) * 100 };
    }
}

public sealed class ColorimetryCalculator
{
    /// <summary>
    /// Folder for the observer and illuminant tables, defaulting to a ColorimetryData folder under
    /// the application base directory; it only matters when no embedded resource with the same file
    /// name exists, since ReadLines checks resources first.
    /// </summary>
    private readonly string dataDirectory;
    public ColorimetryCalculator(string? dataDirectory = null) { this.dataDirectory = dataDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ColorimetryData"); }

    /// <summary>
    /// Reflectance is divided by scale, so a value equal to scale counts as full reflection (scale
    /// 100 for percent data). tenDegree selects the 1964 10° observer instead of the 1931 2° one.
    /// Throws for null, mismatched or too-short lists, a non-positive scale, fewer than two usable
    /// points, or no overlap with the tables.
    /// </summary>
    public Result Calculate(IList<double> wavelengths, IList<double> reflectance, double scale, bool tenDegree, string illuminant)
    {
        if (wavelengths == null || reflectance == null || wavelengths.Count != reflectance.Count || wavelengths.Count < 2)
            throw new ArgumentException("파장과 반사율 데이터가 올바르지 않습니다.");
        if (scale <= 0) throw new ArgumentOutOfRangeException(nameof(scale));
        var validWavelengths = new List<double>();
        var validReflectance = new List<double>();
        // Drops a wavelength/reflectance pair together when either value is NaN or infinite or the
        // reflectance exceeds a fixed magnitude bound, so the two lists stay index-aligned.
        for (var i = 0; i < wavelengths.Count; i++)
        {
            if (double.IsNaN(wavelengths[i]) || double.IsInfinity(wavelengths[i]) || double.IsNaN(reflectance[i]) || double.IsInfinity(reflectance[i]) || Math.Abs(reflectance[i]) > 1.9807040628566084E+28)
                continue;
            validWavelengths.Add(wavelengths[i]);
            validReflectance.Add(reflectance[i]);
        }
        if (validWavelengths.Count < 2) throw new InvalidOperationException("유효한 파장·반사율 값이 2개 미만입니다. 무효 픽셀은 계산에서 제외했습니다.");
        var observerFile = Path.Combine(dataDirectory, tenDegree ? "CIE_xyz_1964_10deg.csv" : "CIE_xyz_1931_2deg.csv");
        // C and E are not combined with dataDirectory. E is a sentinel that ReadIlluminant creates itself,
        // and C is found through the resource lookup or the working directory. Unknown names fall
        // back to D65.
        var illumFile = illuminant == "C" ? "CIE_illum_C.csv" : illuminant == "E" ? "__EQUAL_ENERGY__" : Path.Combine(dataDirectory, illuminant == "A" ? "CIE_std_illum_A_1nm.csv" : illuminant == "D50" ? "CIE_std_illum_D50.csv" : "CIE_std_illum_D65.csv");
        var observer = ReadObserver(observerFile);
        var illumSamples = ReadIlluminant(illumFile);
        // The integration range is the overlap of input, observer and illuminant ranges; table
        // bounds come from the first and last rows, so tables must be in ascending wavelength
        // order, while the input bounds use a full Min/Max scan.
        var low = Math.Max(Min(validWavelengths), Math.Max(observer[0].W, illumSamples[0].W));
        var high = Math.Min(Max(validWavelengths), Math.Min(observer[observer.Count - 1].W, illumSamples[illumSamples.Count - 1].W));
        if (high <= low) throw new InvalidOperationException("등색함수와 입력 데이터의 공통 가시광 파장이 없습니다. NIR/SWIR 데이터는 색좌표를 계산할 수 없습니다.");
        double X = 0, Y = 0, Z = 0, normY = 0;
        // Grid step is the median input spacing clamped to 0.25–1 nm: 5 nm data integrates at 1
        // nm, 0.1 nm data at 0.25 nm.
        var step = Math.Max(0.25, Math.Min(1.0, MedianStep(validWavelengths)));
        // Adding step/2 to the bound keeps the sample at high despite floating-point drift from
        // the repeated additions.
        for (var w = low; w <= high + step / 2; w += step)
        {
            var refl = Interpolate(validWavelengths, validReflectance, w) / scale;
            var s = Interp(illumSamples, w); var obs = Interp(observer, w);
            // normY is the Y integral of the illuminant alone, which is what a perfect reflector
            // gives; dividing by it below makes that reflector Y = 100.
            X += refl * s.A * obs.A * step; Y += refl * s.A * obs.B * step; Z += refl * s.A * obs.C * step; normY += s.A * obs.B * step;
        }
        if (normY <= 0) throw new InvalidOperationException("선택한 광원과 관찰자 조건의 정규화 값을 계산할 수 없습니다.");
        // The white point uses the same range and step as the sample, so both integrals share the
        // same truncation.
        var white = IntegrateWhite(observer, illumSamples, low, high, step);
        X = 100 * X / normY; Y = 100 * Y / normY; Z = 100 * Z / normY;
        // Chromaticity is undefined when X+Y+Z is zero, as for an all-zero spectrum, so x and y
        // become NaN instead of dividing by zero.
        var sum = X + Y + Z; var x = sum == 0 ? double.NaN : X / sum; var y = sum == 0 ? double.NaN : Y / sum;
        // A sample equal to the white gives fx = fy = fz = 1, hence L = 100 and a = b = 0.
        var fx = LabF(X / white.A); var fy = LabF(Y / white.B); var fz = LabF(Z / white.C);
        // Limited is set when the evaluated range starts above the lower of 380 nm and the input
        // minimum, or ends below the higher of 780 nm and the input maximum; input spanning
        // 400–700 nm is therefore always Limited.
        var result = new Result { X = X, Y = Y, Z = Z, x = x, y = y, L = 116 * fy - 16, a = 500 * (fx - fy), b = 200 * (fy - fz), MinWavelength = low, MaxWavelength = high, Limited = low > Math.Min(Min(validWavelengths), 380) || high < Math.Max(Max(validWavelengths), 780) };
        result.C = Math.Sqrt(result.a * result.a + result.b * result.b);
        // Hue in degrees shifted into [0, 360): a = 0, b = -10 gives -90 + 360 = 270.
        result.h = (Math.Atan2(result.b, result.a) * 180 / Math.PI + 360) % 360;
        return result;
    }

    /// <summary>
    /// Any label not matched exactly, including null, falls back to CIE 1976.
    /// </summary>
    public static double DeltaE(Result first, Result second, string formula)
    {
        return formula switch
        {
            "ΔE00 (CIEDE2000)" => DeltaE(first, second, ColorDifferenceFormulaKind.Ciede2000),
            "ΔE94 · 섬유" => DeltaE(first, second, ColorDifferenceFormulaKind.Cie94Textiles),
            "CMC l:c · 2:1" => DeltaE(first, second, ColorDifferenceFormulaKind.CmcTwoToOne),
            "CMC l:c · 1:1" => DeltaE(first, second, ColorDifferenceFormulaKind.CmcOneToOne),
            "ΔE94 · 그래픽·인쇄" => DeltaE(first, second, ColorDifferenceFormulaKind.Cie94GraphicArts),
            _ => DeltaE(first, second, ColorDifferenceFormulaKind.Cie1976),
        };
    }

    /// <summary>
    /// Supplies each formula's weights: CIE94 graphic arts uses kL = 1 with 0.045/0.015, textiles
    /// kL = 2 with 0.048/0.014, and the CMC kinds pass l:c as 2:1 or 1:1.
    /// </summary>
    internal static double DeltaE(Result first, Result second, ColorDifferenceFormulaKind formula)
    {
        return formula switch
        {
            ColorDifferenceFormulaKind.Ciede2000 => Delta2000(first, second),
            ColorDifferenceFormulaKind.Cie94GraphicArts => Delta94(first, second, 1.0, 0.045, 0.015),
            ColorDifferenceFormulaKind.Cie94Textiles => Delta94(first, second, 2.0, 0.048, 0.014),
            ColorDifferenceFormulaKind.CmcTwoToOne => DeltaCmc(first, second, 2.0, 1.0),
            ColorDifferenceFormulaKind.CmcOneToOne => DeltaCmc(first, second, 1.0, 1.0),
            _ => Delta76(first, second),
        };
    }

    /// <summary>
    /// Reads the 2° observer by bare file name, so it resolves as an embedded resource or relative
    /// to the current working directory, not dataDirectory. Each row becomes x = X/(X+Y+Z), y =
    /// Y/(X+Y+Z); rows whose sum is not positive are skipped to avoid dividing by zero.
    /// </summary>
    internal static PointF[] GetCie1931SpectralLocus()
    {
        var observer = ReadObserver("CIE_xyz_1931_2deg.csv");
        var locus = new List<PointF>();
        foreach (var sample in observer)
        {
            var denominator = sample.A + sample.B + sample.C;
            if (denominator > 0)
                locus.Add(new PointF((float)(sample.A / denominator), (float)(sample.B / denominator)));
        }
        return locus.ToArray();
    }

    /// <summary>
    /// Euclidean distance in L*a*b*, symmetric in its arguments.
    /// </summary>
    private static double Delta76(Result p, Result q) { var dl = p.L - q.L; var da = p.a - q.a; var db = p.b - q.b; return Math.Sqrt(dl * dl + da * da + db * db); }

    /// <summary>
    /// p is the reference: the chroma and hue weights use only c1, so swapping arguments can change
    /// the result. dh is already the squared hue difference, clamped at zero because rounding can
    /// push a²+b²−ΔC² slightly negative, and is divided by the squared hue weight.
    /// </summary>
    private static double Delta94(Result p, Result q, double kl, double k1, double k2)
    {
        var c1 = Math.Sqrt(p.a * p.a + p.b * p.b); var c2 = Math.Sqrt(q.a * q.a + q.b * q.b);
        var dc = c1 - c2; var dl = p.L - q.L; var da = p.a - q.a; var db = p.b - q.b;
        var dh = Math.Max(0, da * da + db * db - dc * dc);
        return Math.Sqrt((dl / kl) * (dl / kl) + (dc / (1 + k1 * c1)) * (dc / (1 + k1 * c1)) + (dh / ((1 + k2 * c1) * (1 + k2 * c1))));
    }

    /// <summary>
    /// p is the reference here too: the lightness, chroma and hue weights all come from p. lFactor
    /// and cFactor divide the lightness and chroma terms, giving the l:c ratio.
    /// </summary>
    private static double DeltaCmc(Result p, Result q, double lFactor, double cFactor)
    {
        var c1 = Math.Sqrt(p.a * p.a + p.b * p.b); var c2 = Math.Sqrt(q.a * q.a + q.b * q.b);
        var dl = p.L - q.L; var dc = c1 - c2; var da = p.a - q.a; var db = p.b - q.b;
        var dh = Math.Sqrt(Math.Max(0, da * da + db * db - dc * dc));
        var hue = (Math.Atan2(p.b, p.a) * 180 / Math.PI + 360) % 360;
        var f = Math.Sqrt(Math.Pow(c1, 4) / (Math.Pow(c1, 4) + 1900));
        // The 164–345° hue band uses a different cosine term than the rest of the circle.
        var t = hue is >= 164 and <= 345 ? 0.56 + Math.Abs(0.2 * Math.Cos(Math.PI / 180 * (hue + 168))) : 0.36 + Math.Abs(0.4 * Math.Cos(Math.PI / 180 * (hue + 35)));
        // Below L = 16 the lightness weight is fixed at 0.511 instead of the rational form.
        var sl = p.L < 16 ? 0.511 : 0.040975 * p.L / (1 + 0.01765 * p.L);
        var sc = 0.0638 * c1 / (1 + 0.0131 * c1) + 0.638;
        var sh = sc * (f * t + 1 - f);
        return Math.Sqrt(Math.Pow(dl / (lFactor * sl), 2) + Math.Pow(dc / (cFactor * sc), 2) + Math.Pow(dh / sh, 2));
    }

    /// <summary>
    /// CIEDE2000 with unit parametric factors; differences are taken as second minus first, which
    /// cannot change the result because the rotation term multiplies dC and dH together.
    /// </summary>
    private static double Delta2000(Result p, Result q)
    {
        var c1 = Math.Sqrt(p.a * p.a + p.b * p.b); var c2 = Math.Sqrt(q.a * q.a + q.b * q.b);
        var meanC = (c1 + c2) / 2;
        // g stretches a* by up to 1.5× at zero mean chroma and falls towards no stretch as mean
        // chroma grows well past 25.
        var g = 0.5 * (1 - Math.Sqrt(Math.Pow(meanC, 7) / (Math.Pow(meanC, 7) + Math.Pow(25, 7))));
        var a1p = (1 + g) * p.a; var a2p = (1 + g) * q.a;
        var c1p = Math.Sqrt(a1p * a1p + p.b * p.b); var c2p = Math.Sqrt(a2p * a2p + q.b * q.b);
        var h1p = Hue(a1p, p.b); var h2p = Hue(a2p, q.b);
        var dL = q.L - p.L; var dC = c2p - c1p; var dh = HueDifference(h1p, h2p);
        // Hue difference in chroma units, 2·√(C1'C2')·sin(Δh'/2), which is zero whenever either
        // chroma is zero.
        var dH = 2 * Math.Sqrt(c1p * c2p) * Math.Sin(dh * Math.PI / 360);
        var lBar = (p.L + q.L) / 2; var cBar = (c1p + c2p) / 2; var hBar = MeanHue(h1p, h2p);
        var t = 1 - 0.17 * Math.Cos((hBar - 30) * Math.PI / 180) + 0.24 * Math.Cos(2 * hBar * Math.PI / 180) + 0.32 * Math.Cos((3 * hBar + 6) * Math.PI / 180) - 0.20 * Math.Cos((4 * hBar - 63) * Math.PI / 180);
        var sl = 1 + 0.015 * Math.Pow(lBar - 50, 2) / Math.Sqrt(20 + Math.Pow(lBar - 50, 2)); var sc = 1 + 0.045 * cBar; var sh = 1 + 0.015 * cBar * t;
        // Rotation term coupling chroma and hue differences, strongest where the mean hue is near
        // 275°.
        var rt = -2 * Math.Sqrt(Math.Pow(cBar, 7) / (Math.Pow(cBar, 7) + Math.Pow(25, 7))) * Math.Sin(60 * Math.Exp(-Math.Pow((hBar - 275) / 25, 2)) * Math.PI / 180);
        return Math.Sqrt(Math.Pow(dL / sl, 2) + Math.Pow(dC / sc, 2) + Math.Pow(dH / sh, 2) + rt * (dC / sc) * (dH / sh));
    }

    /// <summary>
    /// Hue in [0, 360) degrees, 0 for a neutral color.
    /// </summary>
    private static double Hue(double a, double b) { if (a == 0 && b == 0) return 0; var h = Math.Atan2(b, a) * 180 / Math.PI; return h < 0 ? h + 360 : h; }
    /// <summary>
    /// Signed shortest difference in [-180, 180]: h1 = 350, h2 = 10 gives -340, wrapped to 20.
    /// </summary>
    private static double HueDifference(double h1, double h2) { var d = h2 - h1; if (d > 180) d -= 360; if (d < -180) d += 360; return d; }
    /// <summary>
    /// Averages around the circle: 350 and 10 differ by more than 180, so (350+10+360)/2 % 360 = 0
    /// rather than 180.
    /// </summary>
    private static double MeanHue(double h1, double h2) { if (Math.Abs(h1 - h2) <= 180) return (h1 + h2) / 2; return (h1 + h2 + 360) / 2 % 360; }
    /// <summary>
    /// Cube root above (6/29)³ ≈ 0.008856, and a linear segment below it that meets the cube root
    /// at 6/29 at the threshold.
    /// </summary>
    private static double LabF(double t) => t > Math.Pow(6.0 / 29, 3) ? Math.Pow(t, 1.0 / 3) : t / (3 * Math.Pow(6.0 / 29, 2)) + 4.0 / 29;

    /// <summary>
    /// Returns the white point scaled so Y = 100, with X in A, Y in B and Z in C; W is unused.
    /// </summary>
    private static Sample IntegrateWhite(List<Sample> observer, List<Sample> illums, double lo, double hi, double step)
    {
        double xw = 0, yw = 0, zw = 0;
        for (var w = lo; w <= hi + step / 2; w += step)
        {
            var o = Interp(observer, w); var i = Interp(illums, w);
            xw += i.A * o.A * step; yw += i.A * o.B * step; zw += i.A * o.C * step;
        }
        return new Sample(0, xw / yw * 100, 100, zw / yw * 100);
    }

    /// <summary>
    /// Keeps rows with at least four comma-separated fields whose first four parse as
    /// invariant-culture numbers (wavelength and three matching functions); header or malformed
    /// lines are skipped. Throws InvalidDataException if no row survives.
    /// </summary>
    private static List<Sample> ReadObserver(string path)
    {
        var result = new List<Sample>();
        foreach (var line in ReadLines(path))
        {
            var p = line.Split(','); if (p.Length < 4) continue;
            if (double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var c)) result.Add(new Sample(w, a, b, c));
        }
        if (result.Count == 0) throw new InvalidDataException("CIE 데이터가 비어 있습니다.");
        return result;
    }

    private static List<Sample> ReadIlluminant(string path)
    {
        var result = new List<Sample>();
        // The equal-energy illuminant is built as a flat 100 from 300 to 830 nm in 1 nm steps
        // instead of being read.
        if (path == "__EQUAL_ENERGY__")
        {
            for (var w = 300; w <= 830; w++) result.Add(new Sample(w, 100, 0, 0));
            return result;
        }
        // Only the first two columns are read; B and C stay zero.
        foreach (var line in ReadLines(path))
        {
            var p = line.Split(','); if (p.Length < 2) continue;
            if (double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) result.Add(new Sample(w, a, 0, 0));
        }
        if (result.Count == 0) throw new InvalidDataException("광원 데이터가 비어 있습니다.");
        return result;
    }

    /// <summary>
    /// Yields the lines of the first embedded resource whose name ends with the file name
    /// (case-insensitive), otherwise the file at path. Being an iterator, it opens nothing and
    /// throws FileNotFoundException only once enumeration starts.
    /// </summary>
    private static IEnumerable<string> ReadLines(string path)
    {
        var fileName = Path.GetFileName(path);
        var assembly = typeof(ColorimetryCalculator).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            if (!resource.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) continue;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            while (reader.ReadLine() is { } line) yield return line;
            // Stops after the first matching resource so the disk file is not read as well.
            yield break;
        }

        if (File.Exists(path)) foreach (var line in File.ReadAllLines(path)) yield return line;
        else throw new FileNotFoundException("색좌표 표준 데이터 리소스를 찾을 수 없습니다.", fileName);
    }

    /// <summary>
    /// Linear interpolation over samples in ascending W, clamped to the end samples outside the
    /// table: rows at 400 (A = 1) and 410 (A = 3) give A = 2 at 405. Each call scans linearly.
    /// </summary>
    private static Sample Interp(List<Sample> values, double w)
    {
        if (w <= values[0].W) return values[0];
        for (var i = 1; i < values.Count; i++)
            if (w <= values[i].W) { var t = (w - values[i - 1].W) / (values[i].W - values[i - 1].W); return new Sample(w, values[i - 1].A + t * (values[i].A - values[i - 1].A), values[i - 1].B + t * (values[i].B - values[i - 1].B), values[i - 1].C + t * (values[i].C - values[i - 1].C)); }
        return values[values.Count - 1];
    }
    /// <summary>
    /// Same scan over the input lists; past the last wavelength it returns the last value.
    /// </summary>
    private static double Interpolate(IList<double> w, IList<double> v, double x) { for (var i = 1; i < w.Count; i++) if (x <= w[i]) { var t = (x - w[i - 1]) / (w[i] - w[i - 1]); return v[i - 1] + t * (v[i] - v[i - 1]); } return v[v.Count - 1]; }
    private static double Min(IList<double> v) { double m = double.MaxValue; foreach (var x in v) m = Math.Min(m, x); return m; }
    private static double Max(IList<double> v) { double m = double.MinValue; foreach (var x in v) m = Math.Max(m, x); return m; }
    /// <summary>
    /// Median of the positive successive differences, taking the upper middle for even counts
    /// ([1,2,3,4] gives 3); returns 1 when no positive step exists.
    /// </summary>
    private static double MedianStep(IList<double> v) { var steps = new List<double>(); for (var i = 1; i < v.Count; i++) if (v[i] > v[i - 1]) steps.Add(v[i] - v[i - 1]); steps.Sort(); return steps.Count == 0 ? 1 : steps[steps.Count / 2]; }

    /// <summary>
    /// X, Y, Z are tristimulus values, x and y chromaticity, L, a, b CIELAB, C and h chroma and hue
    /// angle; MinWavelength and MaxWavelength record the evaluated range.
    /// </summary>
    public sealed class Result { public double X, Y, Z, x, y, L, a, b, C, h; public bool Limited; public double MinWavelength, MaxWavelength; }
    /// <summary>
    /// Wavelength W plus three values: observer rows fill A, B and C, illuminant rows only A, and
    /// IntegrateWhite stores X, Y, Z in them.
    /// </summary>
    private struct Sample { public double W, A, B, C; public Sample(double w,double a,double b,double c){W=w;A=a;B=b;C=c;} }
}
