/*
 * Checks that a wavelength/reflectance CSV read by ReflectanceFile opens in
 * ReflectancePreviewDialog, and that accepting the dialog hands back the table's own spectrum.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class ReflectancePreviewTests
    {
        [Theory]
        [InlineData("wavelength (nm)")]
        // "um" inside a word is no micrometre unit.
        [InlineData("spectrum wavelength (nm)")]
        public void CsvTableOpensInThePreviewAndApplyHandsOnTheSpectrumInZeroToOne(string waveLabel)
        {
            using (var cube = new TestCube())
            {
                string path = Path.Combine(cube.Directory, "white.csv");
                // The four rows are in percent, and accepting turns them into 0.10, 0.35, 0.62 and
                // 0.74. The wavelengths stay at 400–700 rather than moving to the header's three
                // bands.
                File.WriteAllText(path, waveLabel + ",reflectance (%)\n400,10\n500,35\n600,62\n700,74\n");
                var header = new EnviHeader { Bands = 3, WavelengthUnit = "nm", Wavelength = { 380, 450, 650 } };
                using (var dialog = new ReflectancePreviewDialog(ReflectanceFile.Read(path), header))
                {
                    dialog.Show();
                    // The dialog is shown first because Button.PerformClick does nothing on a
                    // control that cannot be selected, such as a hidden one.
                    dialog.AcceptButton.PerformClick();

                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    Assert.Equal(new[] { 400.0, 500, 600, 700 }, dialog.SelectedSpectrum.Wavelengths);
                    Assert.Equal(new[] { 0.10, 0.35, 0.62, 0.74 }, dialog.SelectedSpectrum.Reflectances);
                }
            }
        }
    }
}
