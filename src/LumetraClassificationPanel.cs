/*
 * Holds a classification training set in a panel: the user adds named, coloured classes, the host
 * adds training ROIs with their spectra to the selected class, and running turns each class into a
 * pixel-weighted mean spectrum that is raised with the angle threshold in radians. The classes
 * list is the only store of classes. Both grids are rebuilt from it and map grid rows to list
 * entries by index. The refreshing flag mutes grid selection handlers while a rebuild runs. Most
 * edits follow one order: change the list, rebuild the grids, update the summary, publish the
 * training target and class spectra, then raise TrainingChanged. A new source document or version
 * discards every class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Class rows in classGrid and ROI rows in roiGrid line up with the classes list and the
    /// selected class's Rois by position. Any reordering of one side without the other makes
    /// SelectedClass and SelectedRoi return the wrong item.
    /// </summary>
    internal sealed class LumetraClassificationPanel : Panel
    {
        private readonly NumericUpDown angleInput;
        private readonly DataGridView classGrid;
        private readonly DataGridView roiGrid;
        private readonly Label status;
        private readonly LumetraFlatButton removeClassButton;
        private readonly LumetraFlatButton removeRoiButton;
        private readonly LumetraFlatButton clearRoisButton;
        private readonly LumetraFlatButton runButton;
        private readonly LumetraFlatButton inputDocumentButton;
        private readonly ToolTip toolTip;
        /// <summary>
        /// Only store of classes. Each item's PixelCount is kept equal to the sum of its ROIs'
        /// Pixels by every path that adds or removes ROIs.
        /// </summary>
        private readonly List<TrainingClass> classes = new List<TrainingClass>();
        private DocumentKind sourceDocument;
        /// <summary>
        /// Zero until SetSource accepts a document. The input-document button treats a value of
        /// zero or less as having no source.
        /// </summary>
        private long sourceVersion;
        private DocumentKind activeDocument;
        /// <summary>
        /// Set only by SetInteractionState. While it is false, UpdateState disables every action
        /// button and the angle input.
        /// </summary>
        private bool interactionEnabled;
        private bool contextActive;
        /// <summary>
        /// True while grids are rebuilt or the set is replaced, so that selection and cell-edit
        /// handlers ignore the grid changes the code makes itself.
        /// </summary>
        private bool refreshing;

        /// <summary>
        /// Raised by Run with one definition per class that has ROIs, and the threshold angle
        /// converted to radians.
        /// </summary>
        internal event Action<IList<LumetraSamClassDefinition>, double> ClassificationRequested;
        /// <summary>
        /// Arguments are: whether ROIs can be received, source document, source version, selected
        /// class id, name and colour. The last three are empty when no class is selected or the
        /// context is inactive.
        /// </summary>
        internal event Action<bool, DocumentKind, long, Guid, string, Color> TrainingTargetChanged;
        internal event Action<Guid> ClassRemoved;
        internal event Action<Guid, Guid> TrainingRoiRemoved;
        internal event Action<string> SelectedClassChanged;
        internal event Action<SpectrumResultSnapshot> ClassificationSpectrumChanged;
        internal event Action TrainingChanged;
        internal event Action<DocumentKind, long> InputDocumentRequested;

        internal LumetraClassificationPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.Panel;
            Padding = new Padding(7);
            Margin = Padding.Empty;
            AutoScroll = false;

            // Threshold angle in degrees, from 0.01 to 90 with a default of 5. Run converts it to
            // radians.
            angleInput = new NumericUpDown
            {
                Anchor = AnchorStyles.Left,
                Width = 76,
                Minimum = 0.01M,
                Maximum = 90M,
                DecimalPlaces = 2,
                Increment = 0.1M,
                Value = 5M,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.Body
            };
            angleInput.Margin = Padding.Empty;

            classGrid = CreateClassGrid();
            roiGrid = CreateRoiGrid();
            // These handlers are skipped during rebuilds because each caller of RefreshClassGrid
            // publishes the target itself afterwards.
            classGrid.SelectionChanged += delegate
            {
                if (!refreshing)
                {
                    // Auto-sync ROI grid to the selected class.
                    RefreshRoiGrid();
                    PublishTrainingTarget();
                    UpdateState();
                }
            };
            classGrid.CellValidating += ValidateClassName;
            classGrid.CellEndEdit += CommitClassName;
            roiGrid.SelectionChanged += delegate { UpdateState(); };
            status = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.MiddleLeft
            };
            LumetraFlatButton addClassButton = CreateButton("클래스 추가", true);
            addClassButton.Click += delegate { AddClass(); };
            removeClassButton = CreateButton("클래스 삭제", false);
            removeClassButton.Click += delegate { RemoveSelectedClass(); };
            removeRoiButton = CreateButton("선택 ROI 삭제", false);
            removeRoiButton.Click += delegate { RemoveSelectedRoi(); };
            clearRoisButton = CreateButton("전체 ROI 삭제", false);
            clearRoisButton.Click += delegate { ClearSelectedClassRois(); };
            inputDocumentButton = CreateButton("입력 영상 창 이동", false);
            inputDocumentButton.Click += delegate
            {
                // Because && binds tighter than ||, the source is rejected when no version has
                // been set or when the document is neither Original nor Reflectance.
                if (sourceVersion <= 0 || sourceDocument != DocumentKind.Original && sourceDocument != DocumentKind.Reflectance)
                {
                    status.Text = "먼저 원본 영상 또는 반사율 영상을 선택하세요.";
                    return;
                }

                // No request is raised when the source document is already the active one. Only
                // the status text changes.
                if (activeDocument == sourceDocument)
                {
                    status.Text = "이미 입력 영상이 표시되어 있습니다.";
                    return;
                }

                if (InputDocumentRequested != null)
                {
                    InputDocumentRequested(sourceDocument, sourceVersion);
                }
            };
            toolTip = new ToolTip { ShowAlways = true };
            toolTip.SetToolTip(inputDocumentButton, "분류에 사용한 원본 또는 반사율 보정 창으로 이동합니다.");
            runButton = CreateButton("분류 실행", true);
            runButton.Font = LumetraTypography.PrimaryAction;
            runButton.Click += delegate { Run(); };
            toolTip.SetToolTip(addClassButton, addClassButton.Text);
            toolTip.SetToolTip(removeClassButton, removeClassButton.Text);
            toolTip.SetToolTip(removeRoiButton, removeRoiButton.Text);
            toolTip.SetToolTip(clearRoisButton, clearRoisButton.Text);
            toolTip.SetToolTip(runButton, runButton.Text);
            // A threshold change marks the training state as changed without touching the classes.
            angleInput.ValueChanged += delegate { if (TrainingChanged != null) TrainingChanged(); };

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The 68-pixel footer row equals the footer's two rows of 38 and 30, so the settings
            // and status stay fixed while the upper area scrolls.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));

            Panel scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                AutoScroll = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // The fixed height of 376 is the sum of the five row heights below (54+38+136+38+110).
            // When the panel is shorter, the AutoScroll host scrolls instead of squeezing the
            // grids.
            TableLayoutPanel stack = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 376,
                MinimumSize = new Size(0, 376),
                ColumnCount = 1,
                RowCount = 5,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty
            };
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 136));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));

            TableLayoutPanel utilities = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = LumetraTheme.Titlebar,
                Margin = Padding.Empty,
                Padding = new Padding(8, 4, 8, 4)
            };
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            utilities.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            ComboBox algorithm = new LumetraComboBox
            {
                Anchor = AnchorStyles.Left,
                Width = 112,
                Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                FlatStyle = FlatStyle.Flat,
                Font = LumetraTypography.Body,
                Margin = Padding.Empty
            };
            // SAM is the only choice offered, and it is selected up front.
            algorithm.Items.Add("SAM");
            algorithm.SelectedIndex = 0;
            Label algorithmLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "분류 알고리즘 선택",
                ForeColor = LumetraTheme.AccentLight,
                Font = LumetraTypography.PanelHeading,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false,
                Margin = Padding.Empty
            };
            toolTip.SetToolTip(algorithmLabel, algorithmLabel.Text);
            toolTip.SetToolTip(algorithm, "SAM 분류 알고리즘");
            utilities.Controls.Add(algorithmLabel, 0, 0);
            utilities.Controls.Add(algorithm, 1, 0);
            stack.Controls.Add(utilities, 0, 0);

            // Class section header + buttons.
            TableLayoutPanel classSection = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty
            };
            classSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            classSection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            classSection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            classSection.Controls.Add(SectionLabel("클래스 지정"), 0, 0);
            classSection.Controls.Add(addClassButton, 1, 0);
            classSection.Controls.Add(removeClassButton, 2, 0);
            stack.Controls.Add(classSection, 0, 1);
            stack.Controls.Add(classGrid, 0, 2);

            // ROI section header + buttons.
            TableLayoutPanel roiSection = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty
            };
            roiSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            roiSection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            roiSection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            roiSection.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            roiSection.Controls.Add(SectionLabel("학습 ROI 지정"), 0, 0);
            roiSection.Controls.Add(inputDocumentButton, 1, 0);
            roiSection.Controls.Add(removeRoiButton, 2, 0);
            roiSection.Controls.Add(clearRoisButton, 3, 0);
            stack.Controls.Add(roiSection, 0, 3);
            stack.Controls.Add(roiGrid, 0, 4);

            TableLayoutPanel settings = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty
            };
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The third column takes the remaining width as a spacer, which pushes the run button
            // to the right edge.
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144));
            settings.Controls.Add(FieldLabel("임계각 설정"), 0, 0);
            settings.Controls.Add(angleInput, 1, 0);
            settings.Controls.Add(runButton, 3, 0);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            footer.Controls.Add(settings, 0, 0);
            footer.Controls.Add(status, 0, 1);

            scrollHost.Controls.Add(stack);
            layout.Controls.Add(scrollHost, 0, 0);
            layout.Controls.Add(footer, 0, 1);
            Controls.Add(layout);
            // Both calls run once at the end, after every control exists, so the summary shows
            // zeros and all buttons start disabled.
            UpdateSummary();
            UpdateState();
        }

        /// <summary>
        /// Repeating the current value does nothing. A real change republishes the target, which
        /// clears or rebuilds the spectrum view, and then updates the buttons.
        /// </summary>
        internal void SetContextActive(bool active)
        {
            if (contextActive == active)
            {
                return;
            }

            contextActive = active;
            PublishTrainingTarget();
            UpdateState();
        }

        internal void SetActiveDocument(DocumentKind document)
        {
            activeDocument = document;
            UpdateState();
        }

        /// <summary>
        /// Only Original and Reflectance documents are accepted. Other kinds are ignored and keep
        /// the current source and classes.
        /// </summary>
        internal void SetSource(
            DocumentKind document,
            long version)
        {
            if (document != DocumentKind.Original && document != DocumentKind.Reflectance)
            {
                return;
            }

            // The same document and version keep the training set and only republish the target,
            // so listeners can resync without losing ROIs.
            if (sourceDocument == document && sourceVersion == version)
            {
                PublishTrainingTarget();
                return;
            }

            // A different document, or the same document with a new version, drops every class.
            // ClassRemoved is raised for each one before the list is cleared, so listeners can
            // drop their copies.
            foreach (TrainingClass item in classes)
            {
                if (ClassRemoved != null)
                {
                    ClassRemoved(item.Id);
                }
            }

            classes.Clear();
            sourceDocument = document;
            sourceVersion = version;
            RefreshClassGrid();
            RefreshRoiGrid();
            UpdateSummary();
            PublishTrainingTarget();
        }

        /// <summary>
        /// Called by the host after an ROI is drawn for a class. The call is ignored when the class
        /// id is unknown, the spectrum or shape is null, or pixels is zero or less.
        /// </summary>
        internal void AddTrainingRoi(
            Guid classId,
            Guid roiId,
            SpectrumSeriesData spectrum,
            int pixels,
            RoiDisplayData shape)
        {
            TrainingClass item = classes.Find(value => value.Id == classId);
            if (item == null || spectrum == null || pixels <= 0 || shape == null)
            {
                return;
            }

            // The spectrum arrays are copied so that later changes to the caller's
            // SpectrumSeriesData do not change the stored ROI.
            double[] values = new double[spectrum.Values.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = spectrum.Values[i];
            }

            item.Rois.Add(new TrainingRoi
            {
                Id = roiId,
                Values = values,
                Wavelengths = Copy(spectrum.Wavelengths),
                MinimumValues = Copy(spectrum.MinimumValues),
                MaximumValues = Copy(spectrum.MaximumValues),
                Pixels = pixels,
                Shape = shape
            });
            item.PixelCount += pixels;
            // The new class and ROI ids are passed so both grids reselect them after the rebuild,
            // which highlights the newly added ROI.
            RefreshClassGrid(item.Id);
            RefreshRoiGrid(roiId);
            UpdateSummary();
            PublishTrainingTarget();
            if (TrainingChanged != null)
            {
                TrainingChanged();
            }
        }

        internal bool HasTrainingData
        {
            // True when at least one class has one or more ROIs. It controls whether the run
            // button is enabled.
            get { return classes.Exists(item => item.Rois.Count > 0); }
        }

        internal DocumentKind SourceDocument
        {
            get { return sourceDocument; }
        }

        internal long SourceVersion
        {
            get { return sourceVersion; }
        }

        /// <summary>
        /// Each class is written with its id in hyphenated "D" format, its name and its colour
        /// text. For each ROI only its id and shape go into the file, with no spectrum values.
        /// samples and lines are copied as given.
        /// </summary>
        internal LumetraClassificationTrainingFile CreateTrainingFile(int samples, int lines)
        {
            LumetraClassificationTrainingFile file = new LumetraClassificationTrainingFile
            {
                SchemaVersion = LumetraClassificationTrainingFile.CurrentSchemaVersion,
                Samples = samples,
                Lines = lines,
                Classes = new List<LumetraClassificationTrainingClassFile>()
            };
            foreach (TrainingClass item in classes)
            {
                LumetraClassificationTrainingClassFile classFile = new LumetraClassificationTrainingClassFile
                {
                    Id = item.Id.ToString("D"),
                    Name = item.Name,
                    Color = LumetraClassificationTrainingFile.ColorText(item.Color),
                    Rois = new List<LumetraClassificationTrainingRoiFile>()
                };
                foreach (TrainingRoi roi in item.Rois)
                {
                    classFile.Rois.Add(LumetraClassificationTrainingRoiFile.From(roi.Id, roi.Shape));
                }
                file.Classes.Add(classFile);
            }
            return file;
        }

        // Replaces the whole training set (preserving imported IDs) and
        // refreshes the grid, summary, target, and run state. No per-ROI
        // spectrum events are raised.
        internal void ReplaceTrainingSet(IList<LumetraClassificationTrainingImportClass> imported)
        {
            // The flag is raised while the list is rebuilt and lowered before the refresh calls,
            // which set it again on their own.
            refreshing = true;
            // The old classes are dropped without raising ClassRemoved, and TrainingChanged is not
            // raised at the end.
            classes.Clear();
            foreach (LumetraClassificationTrainingImportClass importedClass in imported)
            {
                TrainingClass item = new TrainingClass
                {
                    Id = importedClass.Id,
                    Name = importedClass.Name,
                    Color = importedClass.Color
                };
                foreach (LumetraClassificationTrainingImportRoi importedRoi in importedClass.Rois)
                {
                    double[] values = new double[importedRoi.Spectrum.Values.Count];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = importedRoi.Spectrum.Values[i];
                    }
                    item.Rois.Add(new TrainingRoi
                    {
                        Id = importedRoi.Id,
                        Values = values,
                        Wavelengths = Copy(importedRoi.Spectrum.Wavelengths),
                        MinimumValues = Copy(importedRoi.Spectrum.MinimumValues),
                        MaximumValues = Copy(importedRoi.Spectrum.MaximumValues),
                        Pixels = importedRoi.Pixels,
                        Shape = importedRoi.Roi
                    });
                    // PixelCount is built from the imported pixel counts, so it matches the ROI
                    // rows shown later.
                    item.PixelCount += importedRoi.Pixels;
                }

                classes.Add(item);
            }

            refreshing = false;
            RefreshClassGrid();
            RefreshRoiGrid();
            UpdateSummary();
            PublishTrainingTarget();
            UpdateState();
        }

        internal void SetInteractionState(LumetraInteractionState state)
        {
            // A null state disables the panel, the same as a state that forbids analysis commands.
            interactionEnabled = state != null && state.AllowAnalysisCommands;
            Enabled = interactionEnabled;
            UpdateState();
        }

        private void AddClass()
        {
            // The name numbered Count+1 and the palette colour come from the list size before the
            // add, so the first class gets palette entry 0.
            TrainingClass item = new TrainingClass
            {
                Name = "클래스 " + (classes.Count + 1),
                AutoNumberedName = true,
                Color = NextColor(classes.Count)
            };
            classes.Add(item);
            // Renumbering after the add leaves the new name as is, because it is already last. It
            // matters after removals, when automatic names may have gaps.
            RenumberAutoClasses();
            RefreshClassGrid(item.Id);
            RefreshRoiGrid();
            UpdateSummary();
            PublishTrainingTarget();
            if (TrainingChanged != null)
            {
                TrainingChanged();
            }
        }

        private void RemoveSelectedClass()
        {
            TrainingClass item = SelectedClass();
            if (item == null)
            {
                status.Text = "삭제할 클래스를 선택하세요.";
                return;
            }

            // Removing a class also drops its ROIs. Listeners are told only the class id, and no
            // per-ROI TrainingRoiRemoved events are raised.
            classes.Remove(item);
            if (ClassRemoved != null)
            {
                ClassRemoved(item.Id);
            }
            RenumberAutoClasses();
            RefreshClassGrid();
            RefreshRoiGrid();
            UpdateSummary();
            PublishTrainingTarget();
            if (TrainingChanged != null)
            {
                TrainingChanged();
            }
        }

        private void RemoveSelectedRoi()
        {
            TrainingClass item = SelectedClass();
            // Both lookups go through the grids' current rows, so the ROI must belong to the
            // selected class. SelectedRoi returns null when no class is selected.
            TrainingRoi roi = SelectedRoi(item);
            if (item == null || roi == null)
            {
                status.Text = "삭제할 ROI를 선택하세요.";
                return;
            }

            item.Rois.Remove(roi);
            // Subtracting the removed ROI's pixels keeps PixelCount equal to the sum over the
            // remaining ROIs.
            item.PixelCount -= roi.Pixels;
            if (TrainingRoiRemoved != null)
            {
                TrainingRoiRemoved(item.Id, roi.Id);
            }
            RefreshClassGrid(item.Id);
            // No ROI id is passed, so after the rebuild no ROI row is selected and the remove-ROI
            // button turns off.
            RefreshRoiGrid();
            UpdateSummary();
            PublishTrainingTarget();
            if (TrainingChanged != null)
            {
                TrainingChanged();
            }
        }

        private void ClearSelectedClassRois()
        {
            TrainingClass item = SelectedClass();
            if (item == null || item.Rois.Count == 0)
            {
                status.Text = "삭제할 학습 ROI가 없습니다.";
                return;
            }

            // A copy is enumerated so the loop stays valid even if a handler changes item.Rois
            // while the events are raised.
            foreach (TrainingRoi roi in new List<TrainingRoi>(item.Rois))
            {
                if (TrainingRoiRemoved != null)
                {
                    TrainingRoiRemoved(item.Id, roi.Id);
                }
            }
            item.Rois.Clear();
            item.PixelCount = 0;
            RefreshClassGrid(item.Id);
            RefreshRoiGrid();
            UpdateSummary();
            PublishTrainingTarget();
            if (TrainingChanged != null)
            {
                TrainingChanged();
            }
        }

        /// <summary>
        /// Each class mean is weighted by ROI pixel count. For example, ROIs [0.2, 0.4] with 100
        /// pixels and [0.5, 0.1] with 300 pixels give (0.2·100+0.5·300)/400 = 0.425 and
        /// (0.4·100+0.1·300)/400 = 0.175.
        /// </summary>
        private void Run()
        {
            List<LumetraSamClassDefinition> definitions = new List<LumetraSamClassDefinition>();
            foreach (TrainingClass item in classes)
            {
                // Classes with no ROIs or no pixels are left out rather than sent with an empty
                // spectrum.
                if (item.PixelCount <= 0 || item.Rois.Count == 0)
                {
                    continue;
                }

                // The band count is taken from the first ROI, and every ROI's Values is indexed up
                // to that count.
                int bandCount = item.Rois[0].Values.Length;
                double[] mean = new double[bandCount];
                foreach (TrainingRoi roi in item.Rois)
                {
                    for (int i = 0; i < bandCount; i++)
                    {
                        mean[i] += roi.Values[i] * roi.Pixels;
                    }
                }

                for (int i = 0; i < bandCount; i++)
                {
                    mean[i] /= item.PixelCount;
                }

                definitions.Add(new LumetraSamClassDefinition(item.Name, item.Color, mean));
            }

            // When no class qualifies, a message box is shown and ClassificationRequested is not
            // raised.
            if (definitions.Count == 0)
            {
                MessageBox.Show(
                    "학습 ROI가 등록된 클래스가 없습니다.",
                    "분류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (ClassificationRequested != null)
            {
                // Degrees are converted to radians, so the default of 5 is sent as about 0.0873.
                ClassificationRequested(definitions, (double)angleInput.Value * Math.PI / 180.0);
            }
        }

        private void PublishTrainingTarget()
        {
            // When the context is inactive, no class is reported and ROIs cannot be received, even
            // if a source and a selection exist.
            TrainingClass selected = contextActive ? SelectedClass() : null;
            bool canReceive = contextActive && (sourceDocument == DocumentKind.Original
                                                || sourceDocument == DocumentKind.Reflectance);
            if (SelectedClassChanged != null)
            {
                SelectedClassChanged(selected == null ? string.Empty : selected.Name);
            }
            if (TrainingTargetChanged != null)
            {
                TrainingTargetChanged(
                    canReceive,
                    sourceDocument,
                    sourceVersion,
                    selected == null ? Guid.Empty : selected.Id,
                    selected == null ? string.Empty : selected.Name,
                    selected == null ? Color.Empty : selected.Color);
            }

            // The spectrum view is rebuilt on every publish, so any change to the set or the
            // selection also refreshes the plotted class means.
            PublishClassificationSpectrum(selected);
        }

        // Publishes the mean training spectrum of every class; the selected
        // class also carries its min/max envelope.
        private void PublishClassificationSpectrum(TrainingClass selected)
        {
            // A null snapshot is sent while the context is inactive, which lets listeners clear
            // their spectrum display.
            if (!contextActive)
            {
                if (ClassificationSpectrumChanged != null)
                {
                    ClassificationSpectrumChanged(null);
                }
                return;
            }

            List<SpectrumSeriesData> series = new List<SpectrumSeriesData>();
            foreach (TrainingClass item in classes)
            {
                if (item.PixelCount <= 0 || item.Rois.Count == 0)
                {
                    continue;
                }

                int bandCount = item.Rois[0].Values.Length;
                double[] mean = new double[bandCount];
                // Only the selected class gets envelopes. They start at +∞ and −∞ so the first
                // ROI's bounds replace them. A band where no ROI carries bounds keeps those
                // infinite values.
                double[] min = item == selected ? CreateFilled(bandCount, double.PositiveInfinity) : null;
                double[] max = item == selected ? CreateFilled(bandCount, double.NegativeInfinity) : null;
                foreach (TrainingRoi roi in item.Rois)
                {
                    for (int i = 0; i < bandCount; i++)
                    {
                        mean[i] += roi.Values[i] * roi.Pixels;
                        if (min != null && roi.MinimumValues != null && roi.MaximumValues != null
                            && i < roi.MinimumValues.Length && i < roi.MaximumValues.Length)
                        {
                            min[i] = Math.Min(min[i], roi.MinimumValues[i]);
                            max[i] = Math.Max(max[i], roi.MaximumValues[i]);
                        }
                    }
                }

                for (int i = 0; i < bandCount; i++)
                {
                    mean[i] /= item.PixelCount;
                }

                // The first ROI's wavelengths are used for the whole class. When they are missing,
                // the bands are numbered 1..N instead, so the plot still has an axis.
                double[] wavelengths = item.Rois[0].Wavelengths ?? new double[bandCount];
                if (item.Rois[0].Wavelengths == null)
                {
                    for (int i = 0; i < bandCount; i++)
                    {
                        wavelengths[i] = i + 1;
                    }
                }

                series.Add(new SpectrumSeriesData(
                    item.Name,
                    item.Color,
                    wavelengths,
                    mean,
                    min,
                    max,
                    item == selected));
            }

            if (ClassificationSpectrumChanged != null)
            {
                ClassificationSpectrumChanged(
                    new SpectrumResultSnapshot(
                        Guid.Empty,
                        sourceDocument,
                        sourceVersion,
                        series));
            }
        }

        /// <summary>
        /// Returns null for null input and a new array otherwise. The caller's list is never
        /// stored.
        /// </summary>
        private static double[] Copy(IReadOnlyList<double> source)
        {
            if (source == null)
            {
                return null;
            }
            double[] result = new double[source.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = source[i];
            }
            return result;
        }

        private static double[] CreateFilled(int length, double value)
        {
            double[] result = new double[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = value;
            }
            return result;
        }

        private void ValidateClassName(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Only the name column, index 1, is checked. Rows outside the classes list are
            // rejected through the null item below.
            if (refreshing || e.ColumnIndex != 1) return;
            TrainingClass item = e.RowIndex >= 0 && e.RowIndex < classes.Count ? classes[e.RowIndex] : null;
            string name = Convert.ToString(e.FormattedValue).Trim();
            // Names are trimmed and then compared under the current culture, ignoring case,
            // against every other class. Empty, blank or duplicate names are rejected.
            if (item == null || string.IsNullOrWhiteSpace(name)
                || classes.Exists(value => !ReferenceEquals(value, item) && string.Equals(value.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            {
                // Cancel keeps the cell in edit mode, so the user has to fix the name before
                // leaving the cell.
                e.Cancel = true;
                MessageBox.Show("클래스 이름은 비어 있지 않은 고유한 이름이어야 합니다.", "분류 클래스", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void CommitClassName(object sender, DataGridViewCellEventArgs e)
        {
            if (refreshing || e.ColumnIndex != 1 || e.RowIndex < 0 || e.RowIndex >= classes.Count) return;
            TrainingClass item = classes[e.RowIndex];
            // The committed value is read back from the cell and trimmed, matching what the
            // validation checked.
            string name = Convert.ToString(classGrid.Rows[e.RowIndex].Cells[1].Value).Trim();
            // A hand-edited name is no longer renumbered when classes are added or removed; leaving
            // the editor without a change keeps the automatic name.
            if (name != item.Name) item.AutoNumberedName = false;
            item.Name = name;
            PublishTrainingTarget();
            if (TrainingChanged != null) TrainingChanged();
        }

        /// <summary>
        /// Returns null when the grid has no current row or its index falls outside the list, for
        /// example during a rebuild.
        /// </summary>
        private TrainingClass SelectedClass()
        {
            if (classGrid.CurrentRow != null && classGrid.CurrentRow.Index >= 0 && classGrid.CurrentRow.Index < classes.Count)
            {
                return classes[classGrid.CurrentRow.Index];
            }
            return null;
        }

        private TrainingRoi SelectedRoi(TrainingClass item)
        {
            if (item != null && roiGrid.CurrentRow != null
                && roiGrid.CurrentRow.Index >= 0
                && roiGrid.CurrentRow.Index < item.Rois.Count)
            {
                return item.Rois[roiGrid.CurrentRow.Index];
            }
            return null;
        }

        /// <summary>
        /// Without an id, the current selection is kept by id. When that id is gone, row 0 is
        /// selected. An empty list leaves nothing selected.
        /// </summary>
        private void RefreshClassGrid(Guid selectedId = default(Guid))
        {
            TrainingClass selected = SelectedClass();
            if (selectedId == Guid.Empty && selected != null)
            {
                selectedId = selected.Id;
            }

            refreshing = true;
            classGrid.Rows.Clear();
            int selectedRow = -1;
            for (int i = 0; i < classes.Count; i++)
            {
                TrainingClass item = classes[i];
                // Cell values follow the column order: swatch glyph, name, ROI count and pixel
                // count, both counts formatted with group separators.
                int row = classGrid.Rows.Add("■", item.Name, item.Rois.Count.ToString("N0"), item.PixelCount.ToString("N0"));
                classGrid.Rows[row].Cells[0].Style.ForeColor = item.Color;
                // The selection colour also uses the class colour, so the swatch stays visible on
                // a highlighted row.
                classGrid.Rows[row].Cells[0].Style.SelectionForeColor = item.Color;
                if (item.Id == selectedId)
                {
                    selectedRow = i;
                }
            }
            if (selectedRow < 0 && classGrid.Rows.Count > 0)
            {
                selectedRow = 0;
            }
            if (selectedRow >= 0)
            {
                // The current cell is put on the name column, so an edit started from the keyboard
                // opens the name.
                classGrid.CurrentCell = classGrid.Rows[selectedRow].Cells[1];
                classGrid.Rows[selectedRow].Selected = true;
            }
            refreshing = false;
            UpdateState();
        }

        private void RefreshRoiGrid(Guid selectedId = default(Guid))
        {
            TrainingClass item = SelectedClass();
            refreshing = true;
            roiGrid.Rows.Clear();
            int selected = -1;
            if (item != null)
            {
                for (int i = 0; i < item.Rois.Count; i++)
                {
                    TrainingRoi roi = item.Rois[i];
                    // ROI labels come from the position in the list, so after a removal the later
                    // ROIs are shown with lower numbers.
                    roiGrid.Rows.Add("ROI " + (i + 1), roi.Pixels.ToString("N0"));
                    if (roi.Id == selectedId)
                    {
                        selected = i;
                    }
                }
            }
            // An ROI row is highlighted only when its id was passed in. Otherwise none is marked.
            // Setting the current cell also moves CurrentRow, which is what SelectedRoi reads.
            if (selected >= 0)
            {
                roiGrid.CurrentCell = roiGrid.Rows[selected].Cells[0];
                roiGrid.Rows[selected].Selected = true;
            }
            refreshing = false;
            UpdateState();
        }

        /// <summary>
        /// Rule for each button: an ROI remove needs a selected ROI, clear needs a selected class
        /// with ROIs, and run needs ROIs in any class. All of them also need interactionEnabled.
        /// </summary>
        private void UpdateState()
        {
            TrainingClass item = SelectedClass();
            TrainingRoi roi = SelectedRoi(item);
            removeClassButton.Enabled = interactionEnabled && item != null;
            removeRoiButton.Enabled = interactionEnabled && roi != null;
            clearRoisButton.Enabled = interactionEnabled && item != null && item.Rois.Count > 0;
            runButton.Enabled = interactionEnabled && HasTrainingData;
            // The input-document button depends only on interactionEnabled. Its click handler
            // checks whether a usable source exists.
            inputDocumentButton.Enabled = interactionEnabled;
            angleInput.Enabled = interactionEnabled;
        }

        /// <summary>
        /// This overwrites whatever status message was shown before, so a prompt only lasts until
        /// the next change to the set.
        /// </summary>
        private void UpdateSummary()
        {
            int roisCount = 0;
            long pixelCount = 0;
            foreach (TrainingClass item in classes)
            {
                roisCount += item.Rois.Count;
                pixelCount += item.PixelCount;
            }
            // Total pixels are summed into a long, so large sets do not overflow an int.
            status.Text = string.Format("총 클래스 {0:N0}개  ·  총 학습 ROI {1:N0}개  ·  총 픽셀 {2:N0}px", classes.Count, roisCount, pixelCount);
        }

        /// <summary>
        /// Only classes still marked as auto-numbered are renamed to match their 1-based position.
        /// With three automatic classes, removing the second renames the third to number 2.
        /// Hand-edited names stay as they are.
        /// </summary>
        private void RenumberAutoClasses()
        {
            for (int i = 0; i < classes.Count; i++)
            {
                TrainingClass item = classes[i];
                if (item.AutoNumberedName)
                {
                    item.Name = "클래스 " + (i + 1);
                }
            }
        }

        private static DataGridView CreateClassGrid()
        {
            DataGridView grid = CreateGrid();
            // The grid allows editing, but the swatch and count columns are read-only, so only the
            // name column can be edited.
            grid.ReadOnly = false;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", Width = 28, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "분류 클래스", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ROI 수", Width = 62, ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "픽셀 수", Width = 72, ReadOnly = true });
            return grid;
        }

        private static DataGridView CreateRoiGrid()
        {
            DataGridView grid = CreateGrid();
            grid.ReadOnly = true;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "학습 ROI", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "픽셀 수", Width = 72 });
            return grid;
        }

        private static DataGridView CreateGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                BackgroundColor = LumetraTheme.Titlebar,
                GridColor = LumetraTheme.Border,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoGenerateColumns = false,
                RowTemplate = { Height = 26 },
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle =
                {
                    BackColor = LumetraTheme.Titlebar,
                    ForeColor = LumetraTheme.MutedText,
                    Font = LumetraTypography.TableHeader
                },
                DefaultCellStyle =
                {
                    BackColor = LumetraTheme.Panel,
                    ForeColor = LumetraTheme.Text,
                    Font = LumetraTypography.TableBody
                }
            };
            // This handler is attached before any columns are added, so every column is made
            // non-sortable. Sorting would reorder rows away from the list indexes that the
            // selection lookups depend on.
            grid.ColumnAdded += delegate(object sender, DataGridViewColumnEventArgs e)
            {
                e.Column.SortMode = DataGridViewColumnSortMode.NotSortable;
            };
            return grid;
        }

        private static LumetraFlatButton CreateButton(string text, bool primary)
        {
            return new LumetraFlatButton
            {
                Dock = DockStyle.Fill,
                Text = text,
                BackColor = primary ? LumetraTheme.Accent : LumetraTheme.ActionButtonFill,
                ForeColor = Color.White,
                Font = LumetraTypography.ActionButton,
                Margin = new Padding(3, 2, 0, 2),
                CornerRadius = 5,
                FlatAppearance = { BorderColor = LumetraTheme.AccentLight }
            };
        }

        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.FieldLabel,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static Label SectionLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.FieldLabel,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static Color NextColor(int index)
        {
            Color[] colors =
            {
                Color.FromArgb(72, 190, 125),
                Color.FromArgb(73, 148, 238),
                Color.FromArgb(238, 151, 72),
                Color.FromArgb(196, 104, 221),
                Color.FromArgb(233, 92, 103)
            };
            // The modulo cycles through the five colours, so index 6 gets colors[1] again.
            return colors[index % colors.Length];
        }

        /// <summary>
        /// Values, MinimumValues, MaximumValues and Wavelengths are arrays owned by this panel. The
        /// min and max arrays may be null or shorter than Values.
        /// </summary>
        private sealed class TrainingRoi
        {
            internal Guid Id;
            internal double[] Values;
            internal double[] Wavelengths;
            internal double[] MinimumValues;
            internal double[] MaximumValues;
            internal int Pixels;
            internal RoiDisplayData Shape;
        }

        private sealed class TrainingClass
        {
            /// <summary>
            /// A fresh id for each instance. ReplaceTrainingSet sets the imported id in its place.
            /// </summary>
            internal Guid Id = Guid.NewGuid();
            internal string Name;
            internal Color Color;
            internal long PixelCount;
            /// <summary>
            /// True only for names created by AddClass. Committing a changed name clears it, and
            /// imported classes start with it false.
            /// </summary>
            internal bool AutoNumberedName;
            internal readonly List<TrainingRoi> Rois = new List<TrainingRoi>();
        }
    }
}
