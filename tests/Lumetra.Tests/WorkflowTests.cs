/*
 * Runs each analysis workflow end to end on small ENVI cubes written into a TestCube folder:
 * spectra, dark/white calibration, indices, band operations, custom formulas, SAM classification
 * and index statistics. xUnit creates a new instance per test, so each test gets a fresh folder
 * that Dispose removes. Expected values are worked out by hand from the generating lambdas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class WorkflowTests : IDisposable
    {
        private readonly TestCube cube = new TestCube();

        public void Dispose() { cube.Dispose(); }

        [Fact]
        public async Task PixelAndRoiSpectraSkipIgnoredValues()
        {
            // 3 x 3 pixels, band b of pixel (x, y) = 10 * b + x + 3 * y; (1, 1) is ignored in band 0.
            EnviLoader loader = cube.Load(cube.Write("spectra", 3, 3, 2, (x, y, b) => x == 1 && y == 1 && b == 0 ? -5 : 10 * b + x + 3 * y,
                "bil", 2, 0, "data ignore value = -5\nwavelength = {500, 600}\n"));
            // The vertices reach past the 3 x 3 image, and only pixels whose centres lie inside
            // the triangle are averaged.
            var polygon = new RoiDisplayData(1, RoiToolKind.Polygon, new Rectangle(0, 0, 3, 3), Color.Red, "",
                vertices: new[] { new Point(0, 0), new Point(4, 0), new Point(0, 4) });

            // Arguments are x then y, so pixel (2, 1) gives 2 + 3 = 5 and 15.
            double[] pixel = new SpectrumAnalyzer().GetPixelSpectrum(loader, 2, 1);
            SpectrumSeriesData series = await new LumetraSpectrumWorkflow().ExecuteAsync(
                new LumetraSpectrumRequest { Document = loader, Roi = polygon }, CancellationToken.None);

            Assert.Equal(new[] { 5.0, 15.0 }, pixel);
            // The triangle holds the centres of (0,0), (1,0), (2,0), (0,1), (1,1) and (0,2).
            Assert.Equal(new[] { (0 + 1 + 2 + 3 + 6) / 5.0, 10 + (0 + 1 + 2 + 3 + 4 + 6) / 6.0 }, series.Values);
            Assert.Equal(new[] { 0.0, 10.0 }, series.MinimumValues);
            Assert.Equal(new[] { 6.0, 16.0 }, series.MaximumValues);
            Assert.Equal(new[] { 500.0, 600.0 }, series.Wavelengths);
            Assert.Equal("ROI 1", series.Name);
        }

        [Fact]
        public async Task CalibrationWithDarkAndWhiteFilesWritesReflectanceThatLoadsBack()
        {
            const string bands = "wavelength units = nm\nwavelength = {500, 600}\n";
            // Pixel (1, 0) has white equal to dark, which has no valid reflectance.
            EnviLoader sample = cube.Load(cube.Write("sample", 2, 2, 2, (x, y, b) => 600 + 100 * b, "bil", 12, 1, bands));
            EnviLoader dark = cube.Load(cube.Write("dark", 2, 2, 2, (x, y, b) => 100, "bil", 12, 0, bands));
            EnviLoader white = cube.Load(cube.Write("white", 2, 2, 2, (x, y, b) => x == 1 && y == 0 ? 100 : 1100, "bil", 12, 0, bands));
            string output = Path.Combine(cube.Directory, "sample_reflectance.dat");

            // Reflectance is (sample − dark) / (white − dark) × 0.99, so band 0 is 500 / 1000 ×
            // 0.99 = 0.495 and band 1 is 0.594.
            LumetraCalibrationResult result = await new LumetraCalibrationWorkflow().ExecuteAsync(new LumetraCalibrationRequest
            {
                Sample = sample, Dark = dark, White = white, Mode = CalibrationReferenceMode.WhiteFilePerPixel,
                ReferenceReflectance = 0.99, OutputDataPath = output, RedBand = 1, GreenBand = 0, BlueBand = 0
            }, null, CancellationToken.None);

            EnviHeader header = result.Loader.Header;
            Assert.True(header.IsReflectanceCalibrated);
            Assert.Equal(ReflectanceDataOrigin.Lumetra, header.ReflectanceOrigin);
            Assert.Equal("BIL", header.Interleave);
            Assert.Equal("nm", header.WavelengthUnit);
            // The default bands follow the requested red, green and blue bands 1, 0, 0.
            Assert.Equal(new[] { 1, 0, 0 }, header.DefaultBands);
            Assert.Equal(-9999.0, header.DataIgnoreValue);
            // GetRawPixelValue takes x, y, band. The zero-denominator pixel (1, 0) is written as
            // the header's ignore value.
            Assert.Equal((600 - 100) / 1000.0 * 0.99, result.Loader.GetRawPixelValue(0, 1, 0), 6);
            Assert.Equal((700 - 100) / 1000.0 * 0.99, result.Loader.GetRawPixelValue(1, 1, 1), 6);
            Assert.Equal(-9999.0, result.Loader.GetRawPixelValue(1, 0, 0));
            Assert.Equal(new Size(2, 2), result.Preview.Size);
            result.Dispose();
        }

        [Fact]
        public async Task SpectralIndexUsesNearestBandsAndLeavesUndefinedPixelsNaN()
        {
            // Pixel 0 holds 0.1 and 0.5 in the two float bands, and pixel 1 is zero in both, so
            // its index is 0 / 0.
            EnviLoader loader = cube.Load(cube.Write("ndvi", 2, 1, 2, (x, y, b) => x == 1 ? 0 : b == 0 ? 0.1 : 0.5,
                extraHeader: "wavelength units = Micrometers\nwavelength = {0.672, 0.85}\n"));

            LumetraSpectralIndexResult result = await new LumetraSpectralIndexWorkflow().ExecuteAsync(loader, "ndvi", null, CancellationToken.None);

            Assert.Equal("NDVI", result.IndexName);
            // (0.5 − 0.1) / (0.5 + 0.1) = 0.667, compared to five decimals because the inputs were
            // stored as float.
            Assert.Equal(0.4 / 0.6, result.Values[0], 5);
            Assert.True(float.IsNaN(result.Values[1]));
            Assert.Equal(1, result.ValidPixels);

            // On a large image the preview samples every second value; the only valid one lies between.
            var values = new float[400000];
            for (int i = 0; i < values.Length; i++) values[i] = i == 1 ? 0.5f : float.NaN;
            // Index 1 is pixel (1, 0) of the 800 x 500 grid, which the assertion reads back.
            using (Bitmap preview = LumetraSpectralIndexWorkflow.Render(values, 800, 500, null, CancellationToken.None))
                Assert.Equal(128, preview.GetPixel(1, 0).R);
        }

        [Fact]
        public async Task BandOperationAndCustomFormulaReadTheChosenBands()
        {
            // BIP Int32 with ignore value −1: band 0 is 1, 2, 3, and band 1 is 2, 4 and the
            // ignored −1.
            EnviLoader loader = cube.Load(cube.Write("ops", 3, 1, 2, (x, y, b) => x == 2 && b == 1 ? -1 : (b + 1) * (x + 1),
                "bip", 3, 0, "data ignore value = -1\n"));

            // The bands are listed as 1 then 0, so the ratio is band 1 over band 0: 2 / 1 and 4 /
            // 2.
            LumetraSpectralIndexResult ratio = await new LumetraBandOperationWorkflow().ExecuteAsync(loader,
                new LumetraBandOperationRequest(LumetraBandOperationKind.Ratio, " ", new[] { 1, 0 }), null, CancellationToken.None);
            // Letters follow the band list, a = band 1 and b = band 0, giving (1 − 2) × 10 / 2 =
            // −5 and (2 − 4) × 10 / 4 = −5.
            LumetraSpectralIndexResult formula = await new LumetraCustomFormulaWorkflow().ExecuteAsync(loader,
                new LumetraCustomFormulaRequest("(b - a) * 10 / a", new[] { 1, 0 }), null, CancellationToken.None);

            Assert.Equal("밴드 연산", ratio.IndexName);
            Assert.Equal(new[] { 2f, 2f, float.NaN }, ratio.Values);
            Assert.Equal(new[] { -5f, -5f, float.NaN }, formula.Values);
            Assert.Equal("(b - a) * 10 / a", formula.Formula);
            Assert.Equal(2, formula.ValidPixels);
            // The formula is checked in the request's constructor, before any workflow runs.
            Assert.Throws<InvalidOperationException>(() => new LumetraCustomFormulaRequest("A + E", new[] { 0 }));
        }

        [Theory]
        [InlineData("bsq")]
        [InlineData("bip")]
        public async Task SamLabelsPixelsWithinTheMaximumAngle(string interleave)
        {
            double[][] pixels = { new[] { 1, 0.1, 0 }, new[] { 0, 2, 0.2 }, new[] { 0, 0, 1.0 }, new[] { 0, 0, 0.0 } };
            EnviLoader loader = cube.Load(cube.Write("sam", 2, 2, 3, (x, y, b) => pixels[y * 2 + x][b], interleave));
            var classes = new List<LumetraSamClassDefinition>
            {
                new LumetraSamClassDefinition("A", Color.Red, new[] { 1.0, 0, 0 }),
                new LumetraSamClassDefinition("B", Color.Lime, new[] { 0, 1.0, 0 })
            };

            LumetraSamClassificationResult result = await new LumetraSamClassificationWorkflow().ExecuteAsync(loader, classes, 0.5, null, CancellationToken.None);

            // Within 0.5 rad, pixel 0 goes to A (label 1) and pixel 1 to B (label 2), each at
            // atan(0.1). Pixel 2 lies π/2 from both and the zero pixel gets +∞, so both stay 0.
            Assert.Equal(new[] { 1, 2, 0, 0 }, result.Labels);
            // Counts are indexed by label: two unlabelled, one A and one B.
            Assert.Equal(new[] { 2, 1, 1 }, result.Counts);
            Assert.Equal(Math.Atan(0.1), result.MinimumAngles[0], 6);
            Assert.Equal(Math.PI / 2, result.MinimumAngles[2], 6);
            Assert.True(double.IsPositiveInfinity(result.MinimumAngles[3]));
            Assert.Equal(Color.Lime.ToArgb(), result.Image.GetPixel(1, 0).ToArgb());
        }

        [Fact]
        public async Task IndexStatisticsCountThresholdAndFilterWithinTheRoi()
        {
            // The values form a 3 x 2 grid with rows 1, 2, 3 and 4, NaN, 9, so the 2 x 2 ROI
            // selects 1, 2, 4 and NaN.
            var index = new LumetraSpectralIndexResult("NDVI", null, "", 5, new[] { 1f, 2f, 3f, 4f, float.NaN, 9f }, 3, 2);
            var roi = new RoiDisplayData(0, RoiToolKind.Rectangle, new Rectangle(0, 0, 2, 2), Color.Red, "잎");
            // With bounds 1.5 and 4.0, only 2 and 4 pass the threshold, with 4 included.
            var settings = new SpectralIndexStatisticsSettings(true, 0, true, 1.5, 4.0, true, false);

            LumetraSpectralIndexStatisticsResult result = await new LumetraSpectralIndexStatisticsWorkflow()
                .ExecuteAsync(index, new[] { roi }, settings, CancellationToken.None);

            Assert.Equal(4, result.SelectedPixels);
            Assert.Equal(3, result.ValidPixels);
            Assert.Equal(2, result.ThresholdPixels);
            Assert.Equal(2, result.StatisticsPixels);
            Assert.Equal(3.0, result.Mean, 6);
            // Mean 3 and standard deviation 1 of 2 and 4 show the deviation divides by n, not n −
            // 1.
            Assert.Equal(1.0, result.StandardDeviation, 6);
            Assert.Equal(3.0, result.Median, 6);
            Assert.Equal("잎", result.ScopeLabel);
        }
    }
}
