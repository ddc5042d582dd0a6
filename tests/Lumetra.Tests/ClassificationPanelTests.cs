using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Lumetra_workspace.Tests
{
    public class ClassificationPanelTests
    {
        [Fact]
        public void DeletingTheSelectedRoiRemovesTheOneJustAddedToTheClass()
        {
            MainFormHarness.Run(() =>
            {
                using (var form = new Form())
                using (var panel = new LumetraClassificationPanel())
                {
                    form.Controls.Add(panel);
                    form.Show();
                    panel.SetInteractionState(LumetraInteractionState.Idle);
                    panel.SetContextActive(true);
                    Guid classId = Guid.Empty;
                    // The add-class click below creates a class and reports its id here. Both ROIs
                    // are then added to that class.
                    panel.TrainingTargetChanged += (canReceive, kind, version, id, name, color) => classId = id;
                    var removed = new List<Guid>();
                    panel.TrainingRoiRemoved += (owner, roi) => removed.Add(roi);
                    Button removeRoi = SidePanelTests.Find<Button>(panel, "선택 ROI 삭제");
                    SidePanelTests.Find<Button>(panel, "클래스 추가").PerformClick();

                    var spectrum = new SpectrumSeriesData("ROI", Color.Red, new[] { 500.0, 600.0 }, new[] { 0.1, 0.2 });
                    var shape = new RoiDisplayData(1, RoiToolKind.Rectangle, new Rectangle(0, 0, 2, 2), Color.Red, "");
                    Guid first = Guid.NewGuid(), second = Guid.NewGuid();
                    panel.AddTrainingRoi(classId, first, spectrum, 4, shape);
                    panel.AddTrainingRoi(classId, second, spectrum, 4, shape);
                    // The ROI added last is the selected one, so only the second id may be
                    // reported. Removing the first ROI, or both, fails the assertion.
                    removeRoi.PerformClick();

                    Assert.Equal(new[] { second }, removed);
                }
            });
        }
    }
}
