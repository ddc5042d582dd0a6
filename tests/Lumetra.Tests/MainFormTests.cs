using System.Drawing;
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
    }
}
