/*
 * Checks that the viewport's polygon tool closes on a double click as Windows reports it. Mouse
 * down and up pairs go straight into the control's handlers, with no window messages involved.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class ImageViewportTests
    {
        [Fact]
        public void PolygonEndsOnADoubleClickThatMouseUpReportsAsOneClick()
        {
            // Runs on the harness's STA thread, because controls must be created and driven on one
            // UI thread.
            MainFormHarness.Run(() =>
            {
                using (var viewport = new LumetraImageViewport { ActiveRoiTool = RoiToolKind.Polygon, Size = new Size(100, 100) })
                using (var image = new Bitmap(10, 10))
                {
                    viewport.SetImage(image);
                    var completed = new List<IReadOnlyList<Point>>();
                    viewport.RoiGestureCompleted += (tool, bounds, vertices) => completed.Add(vertices);

                    // Windows reports the second press of a double click with two clicks, and every
                    // release with one.
                    Click(viewport, new Point(15, 15), 1);
                    Click(viewport, new Point(85, 15), 1);
                    Click(viewport, new Point(85, 85), 1);
                    Assert.Empty(completed);
                    Click(viewport, new Point(85, 85), 2);

                    // A 10x10 image in a 100x100 viewport maps points at one tenth of their size:
                    // (15,15) gives (1,1) and (85,85) gives (8,8). The double click closes the
                    // shape without adding a fourth vertex.
                    Assert.Equal(new[] { new Point(1, 1), new Point(8, 1), new Point(8, 8) }, Assert.Single(completed));
                }
            });
        }

        /// <summary>
        /// Calls Control's protected OnMouseDown and OnMouseUp through reflection. The press
        /// carries the given click count and the release always carries one.
        /// </summary>
        private static void Click(Control control, Point location, int pressClicks)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(Control).GetMethod("OnMouseDown", flags).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, pressClicks, location.X, location.Y, 0) });
            typeof(Control).GetMethod("OnMouseUp", flags).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, location.X, location.Y, 0) });
        }
    }
}
