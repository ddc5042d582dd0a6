/*
 * Drives the main form through MainFormHarness to check that the Open command follows the licence,
 * that opening a cube shows it as the Original document, and that a ROI spectrum computed against
 * a superseded document version is not shown. Each test runs its body inside MainFormHarness.Run
 * and disposes the harness when done. Private form members are reached by name through Call and
 * Get, or by reflection.
 */
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void FormStartsAndWithoutLicenceOpenStaysDisabled()
        {
            MainFormHarness.Run(() =>
            {
                using (var harness = new MainFormHarness(licensed: false))
                {
                    Assert.True(harness.StartupReady);
                    Assert.False(harness.IsCommandEnabled("open"));
                    // The end of any job returns the shell to its idle state, which enables the
                    // file commands; Open must still follow the licence.
                    harness.Call("SetLoadingState", false, "완료");
                    Assert.False(harness.IsCommandEnabled("open"));
                    // Save is enabled by the same idle transition, which shows the call did
                    // restore the file commands while Open stayed off.
                    Assert.True(harness.IsCommandEnabled("save"));
                }
            });
        }

        [Fact]
        public void LicensedOpenShowsCubeAsOriginalDocument()
        {
            MainFormHarness.Run(() =>
            {
                using (var harness = new MainFormHarness(licensed: true))
                {
                    Assert.True(harness.IsCommandEnabled("open"));
                    harness.Open(harness.WriteCube());

                    DocumentViewState original = harness.State(DocumentKind.Original);
                    Assert.True(original.IsAvailable);
                    Assert.Equal(new Size(8, 6), original.Image.Size);
                    Assert.Equal(DocumentKind.Original, harness.Get<DocumentKind>("lumetraActiveDocument"));
                    Assert.False(harness.State(DocumentKind.Reflectance).IsAvailable);
                    Assert.Empty(harness.Dialogs);
                }
            });
        }

        [Fact]
        public void RoiSpectrumIsShownUnlessANewDocumentVersionArrivesFirst()
        {
            MainFormHarness.Run(() =>
            {
                using (var harness = new MainFormHarness(licensed: true))
                {
                    harness.Open(harness.WriteCube());
                    harness.DrawRoi(new Rectangle(0, 0, 4, 3));
                    // The ROI covers the top-left 4 x 3 pixels, and band 7 of its spectrum is
                    // compared, to five decimals, with the harness's Value for pixel 0 and band 7.
                    Assert.Equal(MainFormHarness.Value(0, 7), harness.State(DocumentKind.Original).Spectrum.Series[0].Values[7], 5);

                    // The document is published anew while the next ROI's spectrum is computed.
                    var gesture = new RoiGestureEventArgs(DocumentKind.Original, harness.State(DocumentKind.Original).Version, RoiToolKind.Rectangle, new Rectangle(4, 0, 4, 3), null);
                    // The handler is invoked by reflection and not awaited, so the gesture keeps
                    // the version read before the republish below.
                    var pending = (Task)typeof(LumetraMainForm).GetMethod("HandleLumetraRoiGestureAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(harness.Form, new object[] { gesture });
                    harness.Call("PublishLumetraDocuments", true);
                    // Pump is given the task's completion as its stop condition.
                    MainFormHarness.Pump(() => pending.IsCompleted);

                    // Neither the first ROI's spectrum nor the one computed for the old version
                    // may remain on the republished state.
                    Assert.Null(harness.State(DocumentKind.Original).Spectrum);
                }
            });
        }
    }
}
