/*
 * Drives every export the main form offers, end to end, on one scene built by Prepare. Each theory
 * case sends ExportLumetraResult a single export kind while the harness answers the save dialog
 * with a path. The test then waits for the file, and Check compares its contents with numbers
 * derived from the synthetic cube. Two more tests cover the viewport capture and a training set
 * exported and imported again. All work runs on the harness's own UI thread through
 * MainFormHarness.Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace Lumetra_workspace.Tests
{
    /// <summary>
    /// Each export through ExportLumetraResult (the result panel's export menus) or the save menu,
    /// on a licensed form with a cube, an ROI, colour results, NDVI, a SAM result and an imported
    /// training set. The save dialogs are answered with a path by the harness.
    /// </summary>
    public class MainFormExportTests
    {
        /// <summary>
        /// Colours of training classes A and B. The classification image and the statistics CSV
        /// must show them exactly.
        /// </summary>
        private static readonly Color ClassA = Color.FromArgb(255, 0, 0), ClassB = Color.FromArgb(0, 0, 255);

        [Theory]
        [InlineData("Image", "Original", "view.png")]
        [InlineData("SpectrumCsv", "Original", "spectrum.csv")]
        [InlineData("SpectrumChart", "Original", "spectrum.png")]
        [InlineData("LabChart", "Original", "lab.png")]
        [InlineData("ChromaticityChart", "Original", "xy.png")]
        [InlineData("ColorCsv", "Original", "color.csv")]
        [InlineData("ColorExcel", "Original", "color.xlsx")]
        [InlineData("SpectralIndexImage", "Analysis", "ndvi.png")]
        [InlineData("SpectralIndexEnvi", "Analysis", "ndvi.dat")]
        [InlineData("SpectralIndexStatisticsChart", "Analysis", "histogram.png")]
        [InlineData("SpectralIndexStatisticsExcel", "Analysis", "statistics.xlsx")]
        [InlineData("ClassificationStatisticsCsv", "Classification", "classes.csv")]
        [InlineData("ClassificationSpectrumCsv", "Classification", "class-spectra.csv")]
        [InlineData("ClassificationImage", "Classification", "classes.png")]
        [InlineData("ClassificationEnvi", "Classification", "sam.dat")]
        public void ExportWritesTheComputedResult(string exportKind, string documentKind, string fileName)
        {
            // InlineData passes enum names as text, so both names are parsed back to their enums
            // here.
            var kind = (ExportKind)Enum.Parse(typeof(ExportKind), exportKind);
            var document = (DocumentKind)Enum.Parse(typeof(DocumentKind), documentKind);
            MainFormHarness.Run(() =>
            {
                using (var harness = Prepare())
                {
                    string path = Path.Combine(harness.Folder, fileName);
                    // The ENVI classification set writes files named from the chosen path with
                    // suffixes, so the wait is on sam_class.dat rather than on sam.dat itself.
                    string written = kind == ExportKind.ClassificationEnvi ? Path.Combine(harness.Folder, "sam_class.dat") : path;
                    harness.Answering(path, () => harness.Call("ExportLumetraResult", new ExportRequestedEventArgs(document, 0, kind)), written);
                    // Only the ENVI set asks a question (its options), which the harness accepts.
                    Assert.Equal(kind == ExportKind.ClassificationEnvi ? new[] { "분류 결과 ENVI 저장" } : new string[0], harness.Dialogs);
                    Check(harness, kind, written);
                }
            });
        }

        [Fact]
        public void ViewportCaptureFromTheSaveMenuWritesTheImageWindow()
        {
            MainFormHarness.Run(() =>
            {
                using (var harness = Prepare())
                {
                    string path = Path.Combine(harness.Folder, "capture.png");
                    harness.Answering(path, () => harness.Call("SaveLumetraViewportCapture"));
                    // The capture must be larger than the 8x6 cube, which shows it is the viewport
                    // window rather than the cube at its own size.
                    using (var image = new Bitmap(path)) Assert.True(image.Width > 8 && image.Height > 6);
                }
            });
        }

        [Fact]
        public void TrainingSetExportedAndImportedBackKeepsClassesAndRois()
        {
            MainFormHarness.Run(() =>
            {
                using (var harness = Prepare())
                {
                    string exported = Path.Combine(harness.Folder, "exported.json");
                    // Exports to a file and then imports that same file, so the form's state now
                    // comes from the round-tripped copy.
                    harness.Answering(exported, () => harness.Call("ExportLumetraResult", new ExportRequestedEventArgs(DocumentKind.Original, 0, ExportKind.ClassificationTrainingExport)));
                    harness.Answering(exported, () => harness.Call("ExportLumetraResult", new ExportRequestedEventArgs(DocumentKind.Original, 0, ExportKind.ClassificationTrainingImport)));
                    Assert.Empty(harness.Dialogs);

                    LumetraClassificationTrainingFile original = LumetraClassificationTrainingFile.Load(Path.Combine(harness.Folder, "training.json"));
                    LumetraClassificationTrainingFile again = LumetraClassificationTrainingFile.Load(exported);
                    // Describe covers ids, names, colours and ROI geometry in order, so any change
                    // made by export or import fails here.
                    Assert.Equal(Describe(original), Describe(again));
                    // The form keeps the imported ids, so removing a class in the panel finds its ROIs.
                    var rois = harness.Get<System.Collections.IDictionary>("classificationTrainingRois");
                    // Both sides are sorted because the dictionary's key order is not relied on.
                    Assert.Equal(original.Classes.Select(c => Guid.Parse(c.Id)).OrderBy(id => id), rois.Keys.Cast<Guid>().OrderBy(id => id));
                }
            });
        }

        /// <summary>
        /// A licensed form with the cube open, an ROI over the left material, its colour, a SAM
        /// result and NDVI computed, a training set imported and the classification page shown.
        /// </summary>
        private static MainFormHarness Prepare()
        {
            var harness = new MainFormHarness(licensed: true);
            harness.Open(harness.WriteCube());
            // The ROI spans x 0 to 3 and y 0 to 2, entirely inside the left material (x < 4), so
            // colour and spectrum results reflect that material alone.
            harness.DrawRoi(new Rectangle(0, 0, 4, 3));
            long version = harness.State(DocumentKind.Original).Version;
            harness.Call("CalculateLumetraColorCoordinatesAsync", new ColorCalculationRequestedEventArgs(DocumentKind.Original, version, ColorCalculationSettingsSnapshot.Default));

            // Samples and lines match the 8x6 cube. Class A's ROI lies in the left half and class
            // B's at x 5 to 6 in the right half.
            var file = new LumetraClassificationTrainingFile { SchemaVersion = 1, Samples = 8, Lines = 6, Classes = new List<LumetraClassificationTrainingClassFile>() };
            file.Classes.Add(TrainingClass("A", ClassA, new Rectangle(0, 0, 2, 2)));
            file.Classes.Add(TrainingClass("B", ClassB, new Rectangle(5, 1, 2, 3)));
            file.Save(Path.Combine(harness.Folder, "training.json"));
            harness.Answering(Path.Combine(harness.Folder, "training.json"), () => harness.Call("ImportLumetraClassificationTrainingSetAsync"));

            // The references are the exact spectra of columns 0 and 5. Every pixel therefore
            // matches its material at angle 0, within the 0.1 threshold, and each class gets 24 of
            // the 48 pixels.
            var classes = new List<LumetraSamClassDefinition>
            {
                new LumetraSamClassDefinition("A", ClassA, Enumerable.Range(0, 8).Select(b => MainFormHarness.Value(0, b)).ToList()),
                new LumetraSamClassDefinition("B", ClassB, Enumerable.Range(0, 8).Select(b => MainFormHarness.Value(5, b)).ToList())
            };
            harness.Call("CalculateLumetraClassificationAsync", new ClassificationCalculationRequestedEventArgs(DocumentKind.Original, version, classes, 0.1));
            harness.Call("CalculateLumetraSpectralIndexAsync", new SpectralIndexCalculationRequestedEventArgs(DocumentKind.Original, version, "NDVI"));
            var session = harness.Get<LumetraDocumentSession>("documentSession");
            // The index statistics arrive after the call returns, so the harness pumps until they
            // exist.
            MainFormHarness.Pump(() => session.AnalysisIndexStatistics != null);

            // The class spectra exist while the result panel's classification page is shown.
            object results = Field(Field(harness.Get<LumetraShell>("lumetraShell"), "ownedWorkspace"), "resultPanel");
            var page = Field(results, "classificationPage");
            // Selects the page through the tab workspace's own SelectPage by reflection, then
            // pumps once so the selection takes effect.
            Field(results, "tabWorkspace").GetType().GetMethod("SelectPage", BindingFlags).Invoke(Field(results, "tabWorkspace"), new[] { page });
            MainFormHarness.Pump(() => true);
            return harness;
        }

        private static void Check(MainFormHarness harness, ExportKind kind, string path)
        {
            var session = harness.Get<LumetraDocumentSession>("documentSession");
            switch (kind)
            {
                case ExportKind.Image:
                case ExportKind.ClassificationImage:
                    // Both images are written at cube size. Pixel (6,2) lies in the right half, so
                    // it takes class B's colour.
                    using (var image = new Bitmap(path)) Assert.Equal(new Size(8, 6), image.Size);
                    if (kind == ExportKind.ClassificationImage)
                        using (var image = new Bitmap(path)) Assert.Equal(ClassB.ToArgb(), image.GetPixel(6, 2).ToArgb());
                    break;
                case ExportKind.SpectrumChart:
                case ExportKind.LabChart:
                case ExportKind.ChromaticityChart:
                case ExportKind.SpectralIndexStatisticsChart:
                    // Every chart export is rendered at 1600x900, whatever the on-screen size.
                    using (var image = new Bitmap(path)) Assert.Equal(new Size(1600, 900), image.Size);
                    break;
                case ExportKind.SpectrumCsv:
                    // Row 3 is 500 nm, where the left material reflects 0.3.
                    string[] row = File.ReadAllLines(path)[3].Split(',');
                    Assert.Equal(500.0, Number(row[0]));
                    Assert.Equal(0.3, Number(row[1]), 5);
                    break;
                case ExportKind.ColorCsv:
                    ColorResultData color = harness.State(DocumentKind.Original).ColorResults.Results[0];
                    Assert.Equal(color.Lightness.ToString("F2", CultureInfo.InvariantCulture), File.ReadAllLines(path)[2].Split(',')[3]);
                    break;
                case ExportKind.ColorExcel:
                case ExportKind.SpectralIndexStatisticsExcel:
                    using (var document = SpreadsheetDocument.Open(path, false))
                    {
                        // Joins the text of every cell on every sheet and searches it. The
                        // workbook holds the lightness at full invariant precision, not rounded as
                        // in the CSV.
                        string text = string.Join("|", document.WorkbookPart.WorksheetParts.SelectMany(part => part.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>()).Select(cell => cell.InnerText));
                        string expected = kind == ExportKind.ColorExcel
                            ? harness.State(DocumentKind.Original).ColorResults.Results[0].Lightness.ToString(CultureInfo.InvariantCulture)
                            : "NDVI";
                        Assert.Contains(expected, text);
                    }
                    break;
                case ExportKind.SpectralIndexImage:
                    using (var image = new Bitmap(path))
                    {
                        // The image sits above its legend strip.
                        Assert.True(image.Height > 6);
                        // Pixel (1,1) must match the session's analysis image, so the image part
                        // is written unscaled.
                        Assert.Equal(session.AnalysisImage.GetPixel(1, 1).ToArgb(), image.GetPixel(1, 1).ToArgb());
                    }
                    break;
                case ExportKind.SpectralIndexEnvi:
                    // NDVI of the left material: (0.8 - 0.6) / (0.8 + 0.6) from 860 and 650 nm.
                    byte[] raw = File.ReadAllBytes(path);
                    // 48 pixels as float32 at four bytes each, with nothing else in the data file.
                    Assert.Equal(48 * 4, raw.Length);
                    // The first float is pixel (0,0): 0.2 / 1.4 ≈ 0.142857.
                    Assert.Equal(0.2 / 1.4, BitConverter.ToSingle(raw, 0), 5);
                    break;
                case ExportKind.ClassificationStatisticsCsv:
                    string[] lines = File.ReadAllLines(path);
                    // Each class holds 24 of 48 pixels, which is 50 percent. The unclassified row
                    // has no colour and a count of zero.
                    Assert.Equal("\"A\",#FF0000,24,50.0000", lines[2]);
                    Assert.Equal("\"B\",#0000FF,24,50.0000", lines[3]);
                    Assert.Equal("\"미분류\",,0,0.0000", lines[4]);
                    break;
                case ExportKind.ClassificationSpectrumCsv:
                    string[] spectrum = File.ReadAllLines(path);
                    Assert.Equal("Wavelength,\"A\",\"B\"", spectrum[0]);
                    Assert.Equal(MainFormHarness.Value(0, 1), Number(spectrum[2].Split(',')[1]), 5);
                    Assert.Equal(MainFormHarness.Value(5, 1), Number(spectrum[2].Split(',')[2]), 5);
                    break;
                case ExportKind.ClassificationEnvi:
                    byte[] labels = File.ReadAllBytes(path);
                    // One byte per pixel. Byte 0 is pixel (0,0) with label 1 (A), and byte 7 is
                    // pixel (7,0) with label 2 (B).
                    Assert.Equal(48, labels.Length);
                    Assert.Equal(1, labels[0]);
                    Assert.Equal(2, labels[7]);
                    break;
            }
        }

        /// <summary>
        /// Matches public and private instance members, for the reflective field reads and the
        /// SelectPage call.
        /// </summary>
        private const System.Reflection.BindingFlags BindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// GetField returns null for an unknown name, so a wrong name fails here with a
        /// NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags).GetValue(owner);

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Makes fresh Guid ids for the class and its ROI on every call, so the round-trip test can
        /// show that ids survive.
        /// </summary>
        private static LumetraClassificationTrainingClassFile TrainingClass(string name, Color color, Rectangle roi) => new LumetraClassificationTrainingClassFile
        {
            Id = Guid.NewGuid().ToString("D"),
            Name = name,
            Color = LumetraClassificationTrainingFile.ColorText(color),
            Rois = new List<LumetraClassificationTrainingRoiFile> { new LumetraClassificationTrainingRoiFile { Id = Guid.NewGuid().ToString("D"), Shape = "Rectangle", X = roi.X, Y = roi.Y, Width = roi.Width, Height = roi.Height } }
        };

        /// <summary>
        /// Flattens a training file to one string in class and ROI order. Two files compare equal
        /// only when every id, name, colour and rectangle matches in sequence.
        /// </summary>
        private static string Describe(LumetraClassificationTrainingFile file) => string.Join(";", file.Classes.Select(c =>
            c.Id + "," + c.Name + "," + c.Color + ":" + string.Join("/", c.Rois.Select(r => r.Id + "," + r.Shape + "," + r.X + "," + r.Y + "," + r.Width + "," + r.Height))));
    }
}
