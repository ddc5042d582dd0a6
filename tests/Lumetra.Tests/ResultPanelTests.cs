/*
 * Exercises the colour page of the result panel inside LumetraShell. Results pushed with
 * SetColorResults must fill the ROI grid and the chromaticity plot and be kept per document, and
 * the page's controls must turn user choices into settings events. Controls are found by walking
 * the tree with a predicate, and private fields are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class ResultPanelTests
    {
        [Fact]
        public void ColourResultsFillTableAndPlotAndCalculateCarriesTheChosenSettings()
        {
            using (var shell = new LumetraShell())
            {
                var requested = new List<ColorCalculationSettingsSnapshot>();
                var differences = new List<ColorDifferenceSettingsChangedEventArgs>();
                shell.ColorCalculationRequested += (s, e) => requested.Add(e.Settings);
                shell.ColorDifferenceSettingsChanged += (s, e) => differences.Add(e);
                // The Lch display shows L, C and h: 14.42 is √(12² + 8²), and 326.3 is the hue
                // angle of a = 12, b = −8 in degrees. For the second row, √(30² + 45²) gives
                // 54.08.
                var first = new ColorResultData(1, "사각형 1", Color.Red, 20, 21, 23, 0.31, 0.33, 52, 12, -8, 14.42, 326.3, 400) { SrgbColor = Color.FromArgb(150, 110, 130) };
                var second = new ColorResultData(2, "원형 2", Color.Lime, 40, 42, 30, 0.36, 0.4, 70, -30, 45, 54.08, 123.7, 1200) { DeltaE = 45.6 };
                shell.SetColorResults(new ColorResultSnapshot(Guid.Empty, DocumentKind.Original, 1, new[] { first, second },
                    new ColorCalculationSettingsSnapshot(ColorObserverKind.Cie1964TenDegree, ColorIlluminantKind.D50,
                        ReflectanceScaleKind.ZeroToOneHundred, 0, ColorDifferenceFormulaKind.Ciede2000, ColorDisplayFormatKind.Lch)));
                Control panel = ShowColourPage(shell);

                DataGridView grid = Find<DataGridView>(panel, g => g.Columns[0].HeaderText == "ROI");
                // The second cell is empty text with the sRGB colour as its back colour, and the
                // last cell holds the pixel count.
                Assert.Equal(new[] { "사각형 1", "", "52.00", "14.42", "326.30", "기준", "400" }, Cells(grid, 0));
                // N0 uses the current culture's group separator, so the expected text is built the
                // same way.
                Assert.Equal(new[] { "원형 2", "", "70.00", "54.08", "123.70", "45.60", 1200.ToString("N0") }, Cells(grid, 1));
                Assert.Equal(Color.FromArgb(150, 110, 130), grid.Rows[0].Cells[1].Style.BackColor);
                Control plot = shell.GetChartExportControl(ExportKind.ChromaticityChart);
                // The chromaticity plot keeps the rows it was given, in order, in its private
                // results field.
                Assert.Equal(new[] { first, second }, (IEnumerable<ColorResultData>)plot.GetType()
                    .GetField("results", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plot));
                // Pushing results must not raise the difference-settings event.
                Assert.Empty(differences);

                // Combos are found by their first item. Index 2 in each maps to illuminant A, the
                // 0–10000 scale and reference ROI 1, as the asserted settings show.
                Find<ComboBox>(panel, c => (string)c.Items[0] == "D65").SelectedIndex = 2;
                Find<ComboBox>(panel, c => (string)c.Items[0] == "0 – 1").SelectedIndex = 2;
                Find<ComboBox>(panel, c => (string)c.Items[0] == "기준 없음").SelectedIndex = 2;
                Find<Button>(panel, b => b.Text == "색좌표 계산").PerformClick();

                // Over the three changes and the click, exactly one difference event is raised,
                // carrying the new reference and the unchanged formula.
                ColorDifferenceSettingsChangedEventArgs difference = Assert.Single(differences);
                Assert.Equal(new object[] { 1, ColorDifferenceFormulaKind.Ciede2000 }, new object[] { difference.ReferenceRoiIndex, difference.Formula });
                ColorCalculationSettingsSnapshot settings = Assert.Single(requested);
                // Observer, formula and display format come from the pushed snapshot, and the rest
                // from the changed combos.
                Assert.Equal(new object[] { ColorObserverKind.Cie1964TenDegree, ColorIlluminantKind.A, ReflectanceScaleKind.ZeroToTenThousand, 1, ColorDifferenceFormulaKind.Ciede2000, ColorDisplayFormatKind.Lch },
                    new object[] { settings.Observer, settings.Illuminant, settings.ReflectanceScale, settings.ReferenceRoiIndex, settings.DifferenceFormula, settings.DisplayFormat });
            }
        }

        [Fact]
        public void ColourResultsAreKeptPerDocumentAndShownForTheActiveOne()
        {
            using (var shell = new LumetraShell())
            {
                DataGridView grid = Find<DataGridView>(ShowColourPage(shell), g => g.Columns[0].HeaderText == "ROI");
                foreach (DocumentKind kind in new[] { DocumentKind.Original, DocumentKind.Reflectance })
                    shell.SetColorResults(new ColorResultSnapshot(Guid.Empty, kind, 1,
                        new[] { new ColorResultData(1, kind.ToString(), Color.Red, 20, 21, 23, 0.31, 0.33, 52, 12, -8, 14, 326, 400) }, null));
                // Original is active at start, so its rows are shown even though Reflectance was
                // pushed last.
                Assert.Equal("Original", grid.Rows[0].Cells[0].Value);

                shell.SetActiveDocument(DocumentKind.Reflectance);
                Assert.Equal("Reflectance", grid.Rows[0].Cells[0].Value);
                // Clearing the active document empties the grid, while the other document's
                // results survive and return on switching back.
                shell.ClearDocument(DocumentKind.Reflectance);
                Assert.Equal(0, grid.Rows.Count);
                shell.SetActiveDocument(DocumentKind.Original);
                Assert.Equal("Original", grid.Rows[0].Cells[0].Value);
            }
        }

        private static Control ShowColourPage(LumetraShell shell)
        {
            // Selects the second tab through the workspace and returns the result panel for later
            // searches.
            Control panel = Find<LumetraResultPanel>(shell, p => true);
            var tabs = (TabControl)typeof(LumetraResultPanel).GetField("tabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
            Find<LumetraTabWorkspace>(panel, w => true).SelectPage(tabs.TabPages[1]);
            return panel;
        }

        private static string[] Cells(DataGridView grid, int row)
        {
            // The cast fails on any non-string cell value, so comparisons check the formatted text
            // the grid holds.
            return grid.Rows[row].Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray();
        }

        private static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            // Searches depth-first in Controls order: a child is tested before its descendants,
            // and the root itself never is. Returns null when nothing matches.
            foreach (Control child in root.Controls)
            {
                if (child is T && match((T)child)) return (T)child;
                T found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }
    }
}
