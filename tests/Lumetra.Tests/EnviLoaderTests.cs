using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class EnviLoaderTests : IDisposable
    {
        private readonly TestCube cube = new TestCube();

        public void Dispose() { cube.Dispose(); }

        /// <summary>
        /// ENVI data types 4, 12, 2 and 5 are 32-bit float, unsigned 16-bit, signed 16-bit and
        /// 64-bit float. Byte order 1 is big-endian. The upper-case "BIP" case checks that
        /// interleave is matched without regard to case.
        /// </summary>
        [Theory]
        [InlineData("bsq", 4, 0)]
        [InlineData("bil", 12, 1)]
        [InlineData("bip", 2, 1)]
        [InlineData("BIP", 5, 0)]
        public void LoadsEachInterleaveDataTypeAndByteOrder(string interleave, int dataType, int byteOrder)
        {
            // Signed 16-bit values are negative and float values carry a .25 fraction, so a lost
            // sign or a truncation shows. For example, (2, 1, 2) gives 2012, -2012 for type 2, and
            // 2012.25 for types 4 and 5.
            Func<int, int, int, double> value = (x, y, b) =>
                (dataType == 2 ? -1 : 1) * (x + 10 * y + 1000 * b) + (dataType == 4 || dataType == 5 ? 0.25 : 0);
            // The header uses a brace list that spans lines, a doubled space and mixed case in
            // "Default  Bands", and one-based default bands that come back zero-based.
            string headerPath = cube.Write("cube", 3, 2, 3, value, interleave, dataType, byteOrder,
                "wavelength units = {Nanometers}\nwavelength = {\n 500.5, 600,\n 700 }\nDefault  Bands = {3, 2, 1}\n" +
                "calibration status = reflectance\nlumetra result type = {spectral index}\n");

            EnviLoader loader = cube.Load(headerPath);
            EnviHeader header = loader.Header;

            Assert.Equal(interleave.ToUpperInvariant(), header.Interleave);
            Assert.Equal(new[] { 500.5, 600, 700 }, header.Wavelength);
            Assert.Equal("Nanometers", header.WavelengthUnit);
            Assert.True(header.HasHeaderDefaultBands);
            Assert.Equal(new[] { 2, 1, 0 }, header.DefaultBands);
            Assert.True(header.IsReflectanceCalibrated);
            Assert.Equal(ReflectanceDataOrigin.External, header.ReflectanceOrigin);
            Assert.Equal("spectral index", header.LumetraResultType);
            using (var session = loader.OpenReadSession())
            {
                Assert.Equal(interleave.ToUpperInvariant() == "BIP", session.IsBip);
                var spectrum = new double[3];
                var row = new double[3];
                for (int y = 0; y < 2; y++)
                    for (int b = 0; b < 3; b++)
                    {
                        // Each value is checked three ways: by single pixel, by band row and by
                        // spectrum.
                        session.ReadBandRow(y, b, row);
                        for (int x = 0; x < 3; x++)
                        {
                            session.ReadSpectrum(x, y, spectrum);
                            Assert.Equal(value(x, y, b), loader.GetRawPixelValue(x, y, b));
                            Assert.Equal(value(x, y, b), row[x]);
                            Assert.Equal(value(x, y, b), spectrum[b]);
                        }
                    }
            }
            // A second close must not throw. After closing, no read session can be opened.
            loader.CloseMemoryMap();
            loader.CloseMemoryMap();
            Assert.Throws<InvalidOperationException>(() => loader.OpenReadSession());
        }

        /// <summary>
        /// Each header fails for one reason: no ENVI first line, data type 6, zero lines, or an
        /// unknown interleave.
        /// </summary>
        [Theory]
        [InlineData("samples = 2\nlines = 1\nbands = 1\ndata type = 4\n")]
        [InlineData("ENVI\nsamples = 2\nlines = 1\nbands = 1\ndata type = 6\n")]
        [InlineData("ENVI\nsamples = 2\nlines = 0\nbands = 1\ndata type = 4\n")]
        [InlineData("ENVI\nsamples = 2\nlines = 1\nbands = 1\ndata type = 4\ninterleave = bsx\n")]
        public void RejectsHeadersItCannotRead(string text)
        {
            string headerPath = Path.Combine(cube.Directory, "bad.hdr");
            File.WriteAllText(headerPath, text);

            Assert.Throws<InvalidDataException>(() => new EnviLoader().LoadHeader(headerPath));
        }

        [Fact]
        public void RejectsRawDataShorterThanTheHeaderStates()
        {
            string headerPath = cube.Write("short", 2, 2, 1, (x, y, b) => 1);
            // The raw file holds two lines, so claiming three leaves it short. The replace relies
            // on the writer emitting exactly "lines = 2".
            File.WriteAllText(headerPath, File.ReadAllText(headerPath).Replace("lines = 2", "lines = 3"));

            var loader = new EnviLoader();
            loader.LoadHeader(headerPath);
            Assert.Throws<InvalidDataException>(() => loader.LoadRawData(Path.ChangeExtension(headerPath, ".dat")));
        }

        [Fact]
        public void RenderStretchesValidValuesAndDrawsIgnoredPixelsBlack()
        {
            // Band 0 holds 0..4 with -1 as ignore value at (0, 0); bands 1 and 2 are constant.
            string headerPath = cube.Write("render", 3, 2, 3, (x, y, b) => b > 0 ? 7 : x + 3 * y - 1,
                extraHeader: "data ignore value = -1\n");
            EnviLoader loader = cube.Load(headerPath);
            var settings = new DisplaySettings { StretchMode = DisplayStretchMode.MinMax };

            using (Bitmap grey = loader.RenderRgbImage(0, 0, 0, null, settings, CancellationToken.None))
            using (Bitmap rgb = loader.RenderRgbImage(0, 1, 2, null, settings, CancellationToken.None))
            {
                // MinMax stretches over the valid values 0..4 only. Value 2 maps to 127.5 and
                // shows as 128. (1, 0) is black as the minimum, and (0, 0) is black as ignored.
                Assert.Equal(new Size(3, 2), grey.Size);
                Assert.Equal(Color.FromArgb(0, 0, 0), grey.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(0, 0, 0), grey.GetPixel(1, 0));
                Assert.Equal(Color.FromArgb(128, 128, 128), grey.GetPixel(0, 1));
                Assert.Equal(Color.FromArgb(255, 255, 255), grey.GetPixel(2, 1));
                // A constant band has no range and renders as 128. The ignored value in band 0
                // blacks out all three channels at (0, 0).
                Assert.Equal(Color.FromArgb(0, 0, 0), rgb.GetPixel(0, 0));
                Assert.Equal(Color.FromArgb(255, 128, 128), rgb.GetPixel(2, 1));
            }
            loader.CloseMemoryMap();
        }
    }
}
