/*
 * Checks that results written by LumetraEnviResultWriter reopen through LumetraDocumentWorkflow as
 * the right kind of document, with their values and metadata intact. Each test writes a small cube
 * with TestCube and loads it. It then builds a result, either a spectral index made directly or a
 * SAM classification from its workflow, writes it beside the cube and reopens the written header
 * with Open. Each test disposes its reopened results and closes the source's memory map itself,
 * while Dispose releases the shared cube afterwards.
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
    public class EnviResultWriterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own cube and folder.
        /// </summary>
        private readonly TestCube cube = new TestCube();

        public void Dispose() { cube.Dispose(); }

        /// <summary>
        /// Uses the program's own load path, with no progress reporter and no cancellation; the
        /// caller must dispose the returned result.
        /// </summary>
        private static Task<LumetraDocumentLoadResult> Open(string headerPath)
        {
            return new LumetraDocumentWorkflow().LoadAsync(new LumetraDocumentLoadRequest { HeaderPath = headerPath }, null, CancellationToken.None);
        }

        [Fact]
        public async Task SpectralIndexReopensAsIndexWithTheSameValues()
        {
            // A 3x1 single-band source whose header carries a map info line, so the test can see
            // georeferencing copied into the index header.
            EnviLoader source = cube.Load(cube.Write("source", 3, 1, 1, (x, y, b) => 1, extraHeader: "map info = {UTM, 1, 1, 500000, 4000000, 1, 1, 52, North}\n"));
            // Three pixel values, one per source pixel: an ordinary value, a NaN and a negative
            // value.
            var index = new LumetraSpectralIndexResult("사용자 정의", null, "A: Band 1", 2, new[] { 0.25f, float.NaN, -1.5f }, 3, 1, false, true, "(A-B)/(A+B)");
            string dataPath = Path.Combine(cube.Directory, "index.dat");

            LumetraEnviResultWriter.WriteSpectralIndex(dataPath, index, "활성 데이터 기준", source);
            // The header is looked up beside the data file under the same name with the .hdr
            // extension.
            LumetraDocumentLoadResult reopened = await Open(Path.ChangeExtension(dataPath, ".hdr"));

            EnviHeader header = reopened.Loader.Header;
            Assert.Equal(LumetraLoadedResultKind.SpectralIndex, reopened.ResultKind);
            Assert.Equal("사용자 정의", header.LumetraResultMetadata["index name"]);
            Assert.Equal("(A-B)/(A+B)", header.LumetraResultMetadata["index formula"]);
            Assert.Equal(0.25, reopened.Loader.GetRawPixelValue(0, 0, 0));
            // The NaN pixel reads back as the header's data ignore value, not as NaN.
            Assert.Equal(header.DataIgnoreValue, reopened.Loader.GetRawPixelValue(1, 0, 0));
            Assert.Equal(-1.5, reopened.Loader.GetRawPixelValue(2, 0, 0));
            Assert.Contains("map info = {UTM", File.ReadAllText(reopened.HeaderPath));
            reopened.Dispose();
            source.CloseMemoryMap();
        }

        [Fact]
        public async Task ClassificationSetWritesClassRuleAndMinimumAngleImagesThatReopen()
        {
            // Four pixels of three bands in row-major order (index y * 2 + x). Pixel 0 lies near
            // class one, pixel 1 near class two, pixel 2 only on band three and pixel 3 is all
            // zeros.
            double[][] pixels = { new[] { 1, 0.1, 0 }, new[] { 0, 2, 0.2 }, new[] { 0, 0, 1.0 }, new[] { 0, 0, 0.0 } };
            EnviLoader source = cube.Load(cube.Write("scene", 2, 2, 3, (x, y, b) => pixels[y * 2 + x][b], "bil"));
            var classes = new List<LumetraSamClassDefinition>
            {
                new LumetraSamClassDefinition("잎, 건강", Color.Red, new[] { 1.0, 0, 0 }),
                new LumetraSamClassDefinition("토양", Color.Blue, new[] { 0, 1.0, 0 })
            };
            // The threshold of 0.5 radians is 0.5 * 180 / π ≈ 28.648 degrees, the value checked in
            // the class header.
            LumetraSamClassificationResult result = await new LumetraSamClassificationWorkflow().ExecuteAsync(source, classes, 0.5, null, CancellationToken.None);
            var percents = new List<int>();

            LumetraEnviResultWriter.WriteClassificationSet(Path.Combine(cube.Directory, "sam.dat"), result, source,
                new LumetraClassificationEnviOptions(true, true), new SynchronousProgress(percents), CancellationToken.None);

            // With both options on, three images are written (class, rule and minimum angle), each
            // as a data file and a header, which makes six sam_ files.
            Assert.Equal(6, Directory.GetFiles(cube.Directory, "sam_*").Length);
            Assert.Equal(100, percents[percents.Count - 1]);
            LumetraDocumentLoadResult classImage = await Open(Path.Combine(cube.Directory, "sam_class.hdr"));
            Assert.Equal(LumetraLoadedResultKind.Classification, classImage.ResultKind);
            Assert.True(classImage.Loader.Header.IsClassification);
            // Index 0 is Unclassified, so label 2 is the second definition. The comma in the first
            // name comes back as a space, since an ENVI class names list is comma separated.
            Assert.Equal(new[] { "Unclassified", "잎  건강", "토양" }, classImage.Loader.Header.ClassNames);
            Assert.Equal("28.648", classImage.Loader.Header.LumetraResultMetadata["maximum angle degrees"]);
            // Pixel (1,0) is [0, 2, 0.2], which is closest to the second class, so its label is 2.
            Assert.Equal(2.0, classImage.Loader.GetRawPixelValue(1, 0, 0));
            Assert.Equal(Color.Blue.ToArgb(), classImage.Preview.GetPixel(1, 0).ToArgb());
            // Pixel (0,1) is [0, 0, 1]: it lies at π/2 from both classes, above the 0.5 limit, so
            // it stays unclassified and previews black.
            Assert.Equal(Color.Black.ToArgb(), classImage.Preview.GetPixel(0, 1).ToArgb());
            LumetraDocumentLoadResult rule = await Open(Path.Combine(cube.Directory, "sam_rule.hdr"));
            Assert.Equal(LumetraLoadedResultKind.SamRuleImage, rule.ResultKind);
            Assert.Equal(2, rule.Loader.Header.Bands);
            // The rule image has one band per class. For pixel (1,0), band 1 holds its minimum
            // angle, and band 0 holds π/2 because its dot product with [1, 0, 0] is zero.
            Assert.Equal(result.MinimumAngles[1], rule.Loader.GetRawPixelValue(1, 0, 1), 6);
            Assert.Equal(Math.PI / 2, rule.Loader.GetRawPixelValue(1, 0, 0), 6);
            LumetraDocumentLoadResult minimum = await Open(Path.Combine(cube.Directory, "sam_minangle.hdr"));
            Assert.Equal(LumetraLoadedResultKind.SamMinimumAngle, minimum.ResultKind);
            Assert.Equal(result.MinimumAngles[0], minimum.Loader.GetRawPixelValue(0, 0, 0), 6);
            // Pixel (1,1) is all zeros, so it has no defined angle and is stored as NaN.
            Assert.True(double.IsNaN(minimum.Loader.GetRawPixelValue(1, 1, 0)));
            classImage.Dispose(); rule.Dispose(); minimum.Dispose();
            source.CloseMemoryMap();
        }

        /// <summary>
        /// Records each Report inline on the calling thread, so the list is complete as soon as the
        /// writer returns and its last entry is the final percentage.
        /// </summary>
        private sealed class SynchronousProgress : IProgress<int>
        {
            private readonly List<int> values;
            internal SynchronousProgress(List<int> values) { this.values = values; }
            public void Report(int value) { values.Add(value); }
        }
    }
}
