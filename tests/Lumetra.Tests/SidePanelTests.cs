/*
 * Checks that the side panel raises DisplaySettingsChanged only on user edits. State pushed
 * through SetDocument and SetDisplayState stays silent, while ticking the grid checkbox raises one
 * event that echoes that state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class SidePanelTests
    {
        [Fact]
        public void DisplayEditRaisesTheShownValuesAndSettingStateRaisesNothing()
        {
            using (var shell = new LumetraShell())
            using (var image = new Bitmap(4, 3))
            {
                var raised = new List<DisplaySettingsChangedEventArgs>();
                shell.DisplaySettingsChanged += (s, e) => raised.Add(e);
                shell.SetDocument(new ImageDocumentSnapshot(Guid.Empty, DocumentKind.Original, 7, image, 4, 3, 4,
                    450, 750, false, wavelengths: new double[] { 450, 550, 650, 750 }, wavelengthUnit: "nm"));
                shell.SetDisplayState(DocumentKind.Original, 2, 1, 0,
                    new DisplaySettingsSnapshot(DisplayStretchMode.Percentile, 5, 95, 10, -20, 1.5, DisplayColorMapKind.Viridis),
                    LumetraDisplayMode.Rgb, -1);
                Assert.Empty(raised);

                // Ticking the checkbox is the only edit, so the event must carry the pushed state
                // plus the grid flag.
                Find<CheckBox>(shell, "격자 표시").Checked = true;

                DisplaySettingsChangedEventArgs e1 = Assert.Single(raised);
                // Boxed values also compare by type, so the version is written 7L and the
                // percentiles 5.0 and 95.0 to match what the event holds.
                Assert.Equal(new object[] { DocumentKind.Original, 7L, 2, 1, 0, LumetraDisplayMode.Rgb, -1 },
                    new object[] { e1.DocumentKind, e1.DocumentVersion, e1.RedBand, e1.GreenBand, e1.BlueBand, e1.DisplayMode, e1.SingleBand });
                DisplaySettingsSnapshot s1 = e1.Settings;
                Assert.Equal(new object[] { DisplayStretchMode.Percentile, 5.0, 95.0, 10, -20, 1.5, DisplayColorMapKind.Viridis, false, true },
                    new object[] { s1.StretchMode, s1.LowPercentile, s1.HighPercentile, s1.Brightness, s1.Contrast, s1.Gamma, s1.ColorMap, s1.InvertColorMap, s1.GridOverlay });
            }
        }

        internal static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // Matches on exact Text, depth-first with parents before children, and returns
                // null when nothing matches.
                if (child is T && child.Text == text) return (T)child;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }
    }
}
