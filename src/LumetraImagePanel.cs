/*
 * Hosts four image documents (Original, Reflectance, Analysis, Classification) as pages of a tab
 * control, each with its own viewport, above a footer showing metadata, the pointer readout and
 * zoom. Callers push state in through the Set and Clear methods, keyed by DocumentKind. User
 * actions leave through events stamped with the document's current version, and the panel does not
 * act on them itself: the footer zoom buttons only raise ViewportCommandRequested, and the change
 * is applied later through ApplyViewportCommand. The Classification page also gets a comparison
 * bar that switches between the class map, the source image and a blended overlay, building
 * derived bitmaps on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// The pages, viewports and versions dictionaries are filled together in AddDocument, so a kind
    /// found in one is found in all three.
    /// </summary>
    internal sealed class LumetraImagePanel : Panel
    {
        /// <summary>
        /// CreateHiddenTabs shrinks its headers to a single pixel. Pages are switched through
        /// tabWorkspace, which wraps this control.
        /// </summary>
        private readonly TabControl tabs = CreateHiddenTabs();
        private readonly LumetraTabWorkspace tabWorkspace;
        private readonly Dictionary<DocumentKind, TabPage> pages = new Dictionary<DocumentKind, TabPage>();
        private readonly Dictionary<DocumentKind, LumetraImageViewport> viewports = new Dictionary<DocumentKind, LumetraImageViewport>();
        /// <summary>
        /// Holds the version of the snapshot last given to SetDocument for each kind, or 0 before
        /// that and after ClearDocument. Outgoing events read it through CurrentVersion at the
        /// moment they fire.
        /// </summary>
        private readonly Dictionary<DocumentKind, long> versions = new Dictionary<DocumentKind, long>();
        private readonly Label metadataLabel;
        private readonly Label pointerLabel;
        private readonly Label zoomLabel;
        private readonly Button zoomOutButton;
        private readonly Button zoomInButton;
        private readonly Button fitButton;
        private readonly Button actualSizeButton;
        /// <summary>
        /// Raised while SetActiveDocument selects a page. Tabs_SelectedIndexChanged then returns
        /// early instead of echoing the change back as ActiveDocumentRequested.
        /// </summary>
        private bool synchronizingSelection;

        /// <summary>
        /// Selects the Classification page's content: the result's own class-map bitmap, the source
        /// image unchanged, or the source with class colours blended over it.
        /// </summary>
        enum ClassificationViewMode
        {
            ClassMap,
            Source,
            Overlay
        }

        private readonly Dictionary<ClassificationViewMode, LumetraFlatButton> classificationModeButtons = new Dictionary<ClassificationViewMode, LumetraFlatButton>();
        private TrackBar classificationOpacity;
        private Label classificationOpacityLabel;
        private CheckBox classificationRoiCheck;
        private CheckBox classificationHighlightCheck;
        /// <summary>
        /// The result, the source image and the training ROIs are references handed in by
        /// SetClassificationComparison. The panel drops them in ClearDocument but never disposes
        /// them.
        /// </summary>
        private LumetraSamClassificationResult classificationResult;
        private Bitmap classificationSourceImage;
        /// <summary>
        /// Holds the bitmap the panel built itself (a highlighted map or an overlay) that is
        /// currently shown. It is the only classification bitmap the panel disposes: either when
        /// RefreshClassificationDisplay replaces it, or in ClearDocument.
        /// </summary>
        private Bitmap classificationDerivedImage;
        private IReadOnlyList<RoiDisplayData> classificationTrainingRois = new RoiDisplayData[0];
        private ClassificationViewMode classificationViewMode = ClassificationViewMode.ClassMap;
        /// <summary>
        /// Holds a class name chosen elsewhere. It only affects drawing when the highlight box is
        /// checked; see FindSelectedClassificationIndex.
        /// </summary>
        private string classificationSelectedClass = string.Empty;

        /// <summary>
        /// Changes through SetActiveDocument or when the user picks a page. The footer and
        /// SetPointerReadout only reflect this kind.
        /// </summary>
        internal DocumentKind ActiveDocument { get; private set; } = DocumentKind.Original;

        /// <summary>
        /// Outgoing notifications. Every one except ActiveDocumentRequested carries the document
        /// kind plus its version as read when the event fires.
        /// </summary>
        internal event Action<DocumentKind> ActiveDocumentRequested;
        internal event Action<DocumentKind, long, ViewportCommand> ViewportCommandRequested;
        internal event Action<DocumentKind, long, Single, PointF, Int32> ViewportStateChanged;
        internal event Action<DocumentKind, long, Point?> PointerImageChanged;
        internal event Action<DocumentKind, long, RoiToolKind, Rectangle, IReadOnlyList<Point>> RoiGestureRequested;

        internal LumetraImagePanel()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.Panel;
            Margin = Padding.Empty;
            Padding = Padding.Empty;

            // Tab order follows the order of these calls. Only Original starts enabled; the other
            // pages stay disabled until SetDocument delivers a snapshot for them.
            AddDocument(DocumentKind.Original, "원본 영상", true);
            AddDocument(DocumentKind.Reflectance, "반사율 영상", false);
            AddDocument(DocumentKind.Analysis, "지수 영상", false);
            AddDocument(DocumentKind.Classification, "분류 영상", false);
            // Must run after the Classification page exists, because it looks up that page and
            // viewport and silently does nothing without them.
            BuildClassificationComparisonBar();

            tabWorkspace = new LumetraTabWorkspace(tabs)
            {
                Dock = DockStyle.Fill
            };
            // Selection made in the workspace is routed to the same handler. That handler ignores
            // its sender and arguments and reads tabs.SelectedTab.
            tabWorkspace.SelectedPageChanged += _ => Tabs_SelectedIndexChanged(tabs, EventArgs.Empty);

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                BackColor = LumetraTheme.Titlebar,
                Padding = new Padding(10, 1, 7, 1),
                Margin = Padding.Empty
            };
            metadataLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Text = "영상 정보 없음"
            };
            pointerLabel = new Label
            {
                Dock = DockStyle.Right,
                Width = 420,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.FieldLabel,
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true,
                Text = "X: —   Y: —"
            };

            FlowLayoutPanel viewportControls = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 214,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0),
                BackColor = LumetraTheme.Titlebar,
                Margin = Padding.Empty
            };
            zoomOutButton = CreateFooterButton("−", "축소");
            zoomLabel = new Label
            {
                Text = "100%",
                Width = 54,
                Height = 26,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.FieldLabel,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(1, 0, 1, 0)
            };
            zoomInButton = CreateFooterButton("+", "확대");
            actualSizeButton = CreateFooterButton("1:1", "실제 크기", 38);
            fitButton = CreateFooterButton("□", "화면 맞춤");
            zoomOutButton.Click += (_, __) => RequestViewportCommand(ViewportCommand.ZoomOut);
            zoomInButton.Click += (_, __) => RequestViewportCommand(ViewportCommand.ZoomIn);
            actualSizeButton.Click += (_, __) => RequestActualSize();
            fitButton.Click += (_, __) => RequestViewportCommand(ViewportCommand.Fit);
            viewportControls.Controls.Add(zoomOutButton);
            viewportControls.Controls.Add(zoomLabel);
            viewportControls.Controls.Add(zoomInButton);
            viewportControls.Controls.Add(actualSizeButton);
            viewportControls.Controls.Add(fitButton);

            // Docking is laid out from the last-added control backwards. viewportControls takes
            // the right edge first, pointerLabel docks to its left, and metadataLabel fills what
            // remains.
            footer.Controls.Add(metadataLabel);
            footer.Controls.Add(pointerLabel);
            footer.Controls.Add(viewportControls);
            footer.Resize += (_, __) =>
            {
                // Keeps 210 px for metadata beside the fixed zoom strip and clamps the pointer
                // readout to 150–420 px. For example, a 900 px footer gives 900−214−210 = 476,
                // clamped to 420. A 600 px footer gives 176. A 500 px footer gives 76, raised to
                // 150, so the metadata label shrinks instead.
                int available = footer.ClientSize.Width - viewportControls.Width - 210;
                pointerLabel.Width = Math.Max(150, Math.Min(420, available));
            };

            // The footer, added second, docks to the bottom first. tabWorkspace then fills the
            // space above it.
            Controls.Add(tabWorkspace);
            Controls.Add(footer);
            LumetraDpiMetrics.Enable(this, 0);
        }

        /// <summary>
        /// Readouts for any non-active kind are dropped, and the version argument plays no part in
        /// the text. A null point resets to the dash placeholder.
        /// </summary>
        internal void SetPointerReadout(DocumentKind kind, Int64 version, Point? point, String valueText)
        {
            if (kind != ActiveDocument) return;
            if (point == null)
            {
                pointerLabel.Text = "X: —   Y: —";
                return;
            }
            // Uses the current culture's grouping. For example, point (1234, 56) with value "0.42"
            // gives "X: 1,234   Y: 56  ·  0.42"; a blank value omits the separator and value.
            pointerLabel.Text = String.Format(
                "X: {0:N0}   Y: {1:N0}{2}",
                point.Value.X,
                point.Value.Y,
                String.IsNullOrWhiteSpace(valueText) ? String.Empty : "  ·  " + valueText);
        }

        internal Control GetActiveViewport()
        {
            LumetraImageViewport viewport;
            // Returns null when no viewport is registered for the active kind.
            return viewports.TryGetValue(ActiveDocument, out viewport) ? viewport : null;
        }

        internal Bitmap CaptureActiveViewportWithOverlays()
        {
            LumetraImageViewport viewport;
            return viewports.TryGetValue(ActiveDocument, out viewport)
                ? viewport.CaptureWithOverlays()
                : null;
        }

        /// <summary>
        /// This is the programmatic counterpart of the user picking a tab. It moves the selection
        /// without raising ActiveDocumentRequested.
        /// </summary>
        internal void SetActiveDocument(DocumentKind kind)
        {
            TabPage page;
            // Unknown kinds and pages disabled because no document is loaded are ignored, so
            // ActiveDocument never points at an empty page through this path.
            if (!pages.TryGetValue(kind, out page) || !page.Enabled) return;
            synchronizingSelection = true;
            try
            {
                ActiveDocument = kind;
                tabWorkspace.SelectPage(page);
                // Rebuilds the comparison view when switching to Classification, so it matches the
                // current mode, selected class and checkboxes.
                if (kind == DocumentKind.Classification && classificationResult != null)
                {
                    RefreshClassificationDisplay();
                }
                RefreshFooter();
            }
            finally
            {
                synchronizingSelection = false;
            }
        }

        /// <summary>
        /// Loads a snapshot into its page and enables that page. Null snapshots and unknown kinds
        /// are ignored.
        /// </summary>
        internal void SetDocument(ImageDocumentSnapshot document)
        {
            if (document == null) return;
            TabPage page; LumetraImageViewport viewport;
            if (!pages.TryGetValue(document.DocumentKind, out page) ||
                !viewports.TryGetValue(document.DocumentKind, out viewport)) return;
            // The version is stored before SetImage. Any pointer or view-state event the viewport
            // raises during the swap therefore already carries the new version.
            versions[document.DocumentKind] = document.Version;
            page.Enabled = true;
            viewport.SetImage(document.Image);
            viewport.DocumentVersion = document.Version;
            viewport.Metadata = document;
            // The tab strip is redrawn because the page's enabled state may have just changed.
            tabWorkspace.TabStrip.RefreshSelection();
            if (document.DocumentKind == ActiveDocument) RefreshFooter();
        }

        /// <summary>
        /// Swaps only the bitmap. Version, metadata and page enablement stay as they are.
        /// </summary>
        internal void SetImage(DocumentKind kind, Bitmap image)
        {
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(kind, out viewport)) return;
            viewport.SetImage(image);
        }

        /// <summary>
        /// Installs a new classification result, source and training ROIs, and resets the
        /// comparison bar to its defaults.
        /// </summary>
        internal void SetClassificationComparison(
            LumetraSamClassificationResult result,
            Bitmap sourceImage,
            IReadOnlyList<RoiDisplayData> trainingRois)
        {
            classificationResult = result;
            classificationSourceImage = sourceImage;
            classificationTrainingRois = trainingRois ?? new RoiDisplayData[0];
            // The mode is reset before the opacity value. The slider's ValueChanged handler then
            // sees ClassMap and does not build an overlay from the new inputs.
            classificationViewMode = ClassificationViewMode.ClassMap;
            if (classificationOpacity != null) classificationOpacity.Value = 55;
            // Unchecking a box that was checked raises CheckedChanged. That refreshes the ROIs or
            // the display with the new fields already assigned, and the final
            // RefreshClassificationDisplay below covers the case where nothing changed.
            if (classificationRoiCheck != null) classificationRoiCheck.Checked = false;
            if (classificationHighlightCheck != null) classificationHighlightCheck.Checked = false;
            // The bar stays disabled unless both the result and the source image are present, so
            // the Source and Overlay modes cannot be picked without a source.
            SetClassificationControlsEnabled(result != null && sourceImage != null);
            RefreshClassificationDisplay();
        }

        internal void SetClassificationSelectedClass(String className)
        {
            // Null is stored as empty, which means no class is highlighted. Redrawing is skipped
            // while no result is loaded.
            classificationSelectedClass = className ?? String.Empty;
            if (classificationResult != null) RefreshClassificationDisplay();
        }

        internal void SetDisplaySettings(DocumentKind kind, DisplaySettingsSnapshot settings)
        {
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(kind, out viewport)) return;
            viewport.SetDisplaySettings(settings);
        }

        /// <summary>
        /// Returns a page to its unloaded state: any gesture is cancelled, the image, metadata,
        /// ROIs and calibration ROI are cleared, the view is reset and the page is disabled.
        /// </summary>
        internal void ClearDocument(DocumentKind kind)
        {
            TabPage page; LumetraImageViewport viewport;
            if (!pages.TryGetValue(kind, out page) || !viewports.TryGetValue(kind, out viewport)) return;
            // Version 0 marks the page as having no document. Events raised afterwards carry 0.
            versions[kind] = 0L;
            viewport.CancelRoiGesture();
            viewport.SetImage(null);
            if (kind == DocumentKind.Classification)
            {
                classificationResult = null;
                classificationSourceImage = null;
                classificationTrainingRois = new RoiDisplayData[0];
                // Only the panel-built bitmap is disposed. The result and source references are
                // just dropped.
                DisposeClassificationDerivedImage();
                SetClassificationControlsEnabled(false);
            }
            viewport.Metadata = null;
            viewport.DocumentVersion = 0L;
            viewport.SetRois(null);
            viewport.SetCalibrationRoi(null);
            viewport.SetCalibrationRoiSelectionMode(false);
            // Resets to zoom 1, no pan and no rotation. If this kind is active, the footer then
            // shows the placeholders because the metadata is now null.
            viewport.SetViewState(1.0f, PointF.Empty, 0);
            page.Enabled = false;
            tabWorkspace.TabStrip.RefreshSelection();
            if (kind == ActiveDocument) RefreshFooter();
        }

        internal void SetRois(DocumentKind kind, IReadOnlyList<RoiDisplayData> rois)
        {
            LumetraImageViewport viewport;
            if (viewports.TryGetValue(kind, out viewport)) viewport.SetRois(rois);
        }

        internal void SetCalibrationRoi(DocumentKind kind, Rectangle? roi)
        {
            LumetraImageViewport viewport;
            if (viewports.TryGetValue(kind, out viewport))
                viewport.SetCalibrationRoi(roi);
        }

        internal void SetCalibrationRoiSelectionMode(DocumentKind kind, Boolean active)
        {
            LumetraImageViewport viewport;
            if (viewports.TryGetValue(kind, out viewport))
                viewport.SetCalibrationRoiSelectionMode(active);
        }

        /// <summary>
        /// Applies zoom, pan and rotation decided elsewhere. Null states and unknown kinds are
        /// ignored.
        /// </summary>
        internal void SetViewportState(ViewportStateSnapshot state)
        {
            if (state == null) return;
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(state.DocumentKind, out viewport)) return;
            viewport.SetViewState(state.ZoomFactor, state.PanOffset, state.RotationQuarterTurns);
            if (state.DocumentKind == ActiveDocument) RefreshFooter();
        }

        internal void SetInteractionState(LumetraInteractionState state)
        {
            if (state == null) return;
            // Switches every viewport and all four zoom buttons together, so a single state object
            // gates all pages at once.
            tabWorkspace.TabStrip.Enabled = state.AllowDocumentTabs;
            foreach (LumetraImageViewport viewport in viewports.Values)
            {
                viewport.AllowViewportInteraction = state.AllowViewportCommands;
                viewport.AllowRoiInteraction = state.AllowRoiCommands;
                // The cursor is refreshed because the allowed interactions decide what it should
                // look like.
                viewport.RefreshCursor();
            }
            zoomOutButton.Enabled = state.AllowViewportCommands;
            zoomInButton.Enabled = state.AllowViewportCommands;
            actualSizeButton.Enabled = state.AllowViewportCommands;
            fitButton.Enabled = state.AllowViewportCommands;
        }

        /// <summary>
        /// Changes the tool on one viewport only. Any half-finished ROI gesture is cancelled first,
        /// so it cannot complete under the new tool.
        /// </summary>
        internal void SetTool(DocumentKind kind, RoiToolKind tool, Boolean panMode)
        {
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(kind, out viewport)) return;
            viewport.CancelRoiGesture();
            viewport.ActiveRoiTool = tool;
            viewport.PanMode = panMode;
            viewport.RefreshCursor();
        }

        /// <summary>
        /// This is where a zoom or fit requested through ViewportCommandRequested is actually
        /// applied, once it comes back.
        /// </summary>
        internal void ApplyViewportCommand(DocumentKind kind, ViewportCommand command)
        {
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(kind, out viewport)) return;
            viewport.ApplyLocalCommand(command);
            if (kind == ActiveDocument) RefreshFooter();
        }

        /// <summary>
        /// Creates one page and its viewport and registers both under the kind, with version 0.
        /// Duplicate kinds would add a second page while the dictionaries point at the newer one.
        /// </summary>
        private void AddDocument(DocumentKind kind, String title, Boolean enabled)
        {
            TabPage page = new TabPage(title)
            {
                BackColor = Color.Black,
                ForeColor = LumetraTheme.Text,
                Padding = Padding.Empty,
                Tag = kind,
                Enabled = enabled
            };
            LumetraImageViewport viewport = new LumetraImageViewport
            {
                Dock = DockStyle.Fill,
                DocumentKind = kind,
                FillRoiInterior = kind != DocumentKind.Classification
            };
            // The handlers capture kind, and each looks the version up through CurrentVersion when
            // it fires, not when it is subscribed.
            viewport.PointerImageChanged += point =>
            {
                PointerImageChanged?.Invoke(kind, CurrentVersion(kind), point);
            };
            viewport.ViewStateChanged += (zoom, pan, rotation) =>
            {
                // The footer is refreshed before the event is raised, so the zoom label already
                // shows the new factor when listeners run.
                if (kind == ActiveDocument) RefreshFooter();
                ViewportStateChanged?.Invoke(kind, CurrentVersion(kind), zoom, pan, rotation);
            };
            viewport.RoiGestureCompleted += (tool, rect, vertices) =>
                RoiGestureRequested?.Invoke(kind, CurrentVersion(kind), tool, rect, vertices);
            page.Controls.Add(viewport);
            tabs.TabPages.Add(page);
            pages[kind] = page;
            viewports[kind] = viewport;
            versions[kind] = 0L;
        }

        /// <summary>
        /// Wraps the Classification viewport in a host panel with a top bar of mode buttons, an
        /// opacity slider and two checkboxes.
        /// </summary>
        private void BuildClassificationComparisonBar()
        {
            TabPage page;
            if (!pages.TryGetValue(DocumentKind.Classification, out page))
            {
                return;
            }

            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(DocumentKind.Classification, out viewport))
            {
                return;
            }

            Panel host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = LumetraTheme.Panel,
                Padding = new Padding(7, 5, 7, 4),
                Margin = Padding.Empty
            };
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = LumetraTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            AddClassificationModeButton(flow, "클래스맵", ClassificationViewMode.ClassMap, 78);
            AddClassificationModeButton(flow, "원본", ClassificationViewMode.Source, 60);
            AddClassificationModeButton(flow, "오버레이", ClassificationViewMode.Overlay, 72);

            classificationOpacityLabel = new Label
            {
                Text = "투명도",
                Width = 50,
                Height = 28,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(8, 0, 0, 0)
            };
            flow.Controls.Add(classificationOpacityLabel);

            // Opacity in percent. The 10–90 range becomes an overlay alpha of 0.10–0.90 in
            // CreateClassificationOverlay.
            classificationOpacity = new TrackBar
            {
                Width = 126,
                Height = 28,
                Minimum = 10,
                Maximum = 90,
                TickFrequency = 20,
                Value = 55,
                BackColor = LumetraTheme.Panel,
                Margin = new Padding(0)
            };
            classificationOpacity.ValueChanged += (_, __) =>
            {
                // Only Overlay output depends on opacity, so other modes skip the rebuild.
                if (classificationViewMode == ClassificationViewMode.Overlay)
                    RefreshClassificationDisplay();
            };

            classificationRoiCheck = new CheckBox
            {
                AutoSize = true,
                Height = 28,
                Text = "학습 ROI",
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.BodySmall,
                BackColor = LumetraTheme.Panel,
                Margin = new Padding(10, 4, 0, 0)
            };
            // The ROI box only swaps the viewport's ROI list and never rebuilds the image.
            classificationRoiCheck.CheckedChanged += (_, __) => RefreshClassificationRois();
            classificationHighlightCheck = new CheckBox
            {
                AutoSize = true,
                Height = 28,
                Text = "선택 클래스 강조",
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.BodySmall,
                BackColor = LumetraTheme.Panel,
                Margin = new Padding(10, 4, 0, 0)
            };
            // The highlight box does rebuild the image, because both the highlighted map and the
            // overlay depend on FindSelectedClassificationIndex.
            classificationHighlightCheck.CheckedChanged += (_,
                __) => RefreshClassificationDisplay();

            flow.Controls.Add(classificationOpacity);
            flow.Controls.Add(classificationRoiCheck);
            flow.Controls.Add(classificationHighlightCheck);
            bar.Controls.Add(flow);

            // The viewport is moved from the page into the host. The page then holds the host, and
            // the bar is put in front of the viewport in z-order.
            page.Controls.Remove(viewport);
            host.Controls.Add(viewport);
            host.Controls.Add(bar);
            bar.BringToFront();
            page.Controls.Add(host);
            // The bar starts disabled because no result is loaded yet.
            SetClassificationControlsEnabled(false);
            UpdateClassificationModeButtons();
        }

        /// <summary>
        /// Adds one mode button. Its click sets the mode and redraws, and the dictionary entry lets
        /// UpdateClassificationModeButtons restyle it.
        /// </summary>
        private void AddClassificationModeButton(
            FlowLayoutPanel host,
            String text,
            ClassificationViewMode mode,
            Int32 width)
        {
            LumetraFlatButton button = new LumetraFlatButton
            {
                Text = text,
                Width = width,
                Height = 28,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.ActionButton,
                Margin = new Padding(0, 0, 4, 0),
                CornerRadius = 5
            };
            button.Click += (_, __) =>
            {
                classificationViewMode = mode;
                RefreshClassificationDisplay();
            };
            classificationModeButtons[mode] = button;
            host.Controls.Add(button);
        }

        private void SetClassificationControlsEnabled(Boolean enabled)
        {
            // Null checks cover calls made before BuildClassificationComparisonBar has created the
            // controls.
            foreach (LumetraFlatButton button in classificationModeButtons.Values)
                button.Enabled = enabled;
            if (classificationOpacity != null)
                classificationOpacity.Enabled = enabled;
            if (classificationRoiCheck != null)
                classificationRoiCheck.Enabled = enabled;
            if (classificationHighlightCheck != null)
                classificationHighlightCheck.Enabled = enabled;
        }

        /// <summary>
        /// Chooses what the Classification viewport shows, tracks any bitmap built for it, and does
        /// nothing while no result is loaded.
        /// </summary>
        private void RefreshClassificationDisplay()
        {
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(DocumentKind.Classification, out viewport)
                || classificationResult == null)
            {
                return;
            }

            Bitmap display = null;
            // Source shows the source as is. Overlay always builds a new bitmap. ClassMap uses the
            // result's own image unless a class name is set, in which case
            // CreateHighlightedClassMap may still hand back the result image.
            if (classificationViewMode == ClassificationViewMode.Source)
            {
                display = classificationSourceImage;
            }
            else if (classificationViewMode == ClassificationViewMode.Overlay)
            {
                display = CreateClassificationOverlay();
            }
            else if (String.IsNullOrEmpty(classificationSelectedClass))
            {
                display = classificationResult.Image;
            }
            else
            {
                display = CreateHighlightedClassMap();
            }

            Bitmap previousDerived = classificationDerivedImage;
            // A bitmap counts as derived only when it is neither the result image nor the source.
            // Borrowed bitmaps are therefore never disposed here.
            classificationDerivedImage =
                !ReferenceEquals(display, classificationResult.Image)
                && !ReferenceEquals(display, classificationSourceImage)
                    ? display
                    : null;
            // A null display, such as Source mode with no source image, falls back to the class
            // map.
            viewport.SetImage(display ?? classificationResult.Image);
            // The old derived bitmap is disposed only after the viewport has been given the new
            // image, and not when the same object is being kept.
            if (previousDerived != null && !ReferenceEquals(previousDerived, classificationDerivedImage))
            {
                previousDerived.Dispose();
            }
            UpdateClassificationModeButtons();
            RefreshClassificationRois();
        }

        /// <summary>
        /// Builds a copy of the class map in which every class except the selected one is dimmed.
        /// When highlighting is off or the name matches no class, it returns the result's own
        /// image.
        /// </summary>
        private Bitmap CreateHighlightedClassMap()
        {
            Int32 selected = FindSelectedClassificationIndex();
            if (selected < 0)
            {
                return classificationResult.Image;
            }

            Bitmap highlighted = new Bitmap(
                classificationResult.Width,
                classificationResult.Height,
                PixelFormat.Format24bppRgb);
            // Locks the pixels for direct writes. Each row starts at Scan0 plus y times Stride,
            // because rows can be padded beyond Width times 3 bytes.
            BitmapData data = highlighted.LockBits(
                new Rectangle(0, 0, highlighted.Width, highlighted.Height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format24bppRgb);
            try
            {
                unsafe
                {
                    Byte* scan0 = (Byte*)data.Scan0;
                    for (Int32 y = 0; y < highlighted.Height; y++)
                    {
                        Byte* line = scan0 + y * data.Stride;
                        Int32 offset = y * highlighted.Width;
                        for (Int32 x = 0; x < highlighted.Width; x++)
                        {
                            // Labels are row-major, Width per row. Label 0 or below is
                            // unclassified and drawn black, and label n uses Classes[n−1].
                            Int32 label = classificationResult.Labels[offset + x];
                            Color color = Color.Black;
                            if (label > 0)
                            {
                                color = classificationResult.Classes[label - 1].Color;
                                if (label - 1 != selected)
                                {
                                    // Non-selected classes are cut to a quarter of their
                                    // brightness. For example, (200, 120, 40) becomes (50, 30,
                                    // 10).
                                    color = Color.FromArgb(
                                        color.R / 4,
                                        color.G / 4,
                                        color.B / 4);
                                }
                            }
                            // In 24bpp data each pixel takes three bytes in blue, green, red
                            // order.
                            Int32 index = x * 3;
                            line[index] = color.B;
                            line[index + 1] = color.G;
                            line[index + 2] = color.R;
                        }
                    }
                }
                // The bitmap is returned only after the finally block has unlocked it.
                return highlighted;
            }
            catch
            {
                highlighted.Dispose();
                throw;
            }
            finally
            {
                highlighted.UnlockBits(data);
            }
        }

        /// <summary>
        /// Draws the source scaled to the result's size, then blends each labelled pixel toward its
        /// class colour. Unlabelled pixels keep the source unchanged.
        /// </summary>
        private Bitmap CreateClassificationOverlay()
        {
            Int32 width = classificationResult.Width;
            Int32 height = classificationResult.Height;
            Bitmap overlay = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(overlay))
            {
                // Scaling to the result's width and height keeps source pixels aligned with the
                // label indices even when the source size differs.
                graphics.DrawImage(classificationSourceImage, 0, 0, width, height);
            }

            BitmapData data = overlay.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format24bppRgb);
            try
            {
                Int32 selected = FindSelectedClassificationIndex();
                // For example, opacity 55 gives alpha 0.55. When a class is highlighted, the other
                // classes get 0.55 × 0.25 = 0.1375, so they show far less colour.
                Double alpha = classificationOpacity.Value / 100.0;
                unsafe
                {
                    Byte* scan0 = (Byte*)data.Scan0;
                    for (Int32 y = 0; y < height; y++)
                    {
                        Byte* line = scan0 + y * data.Stride;
                        Int32 offset = y * width;
                        for (Int32 x = 0; x < width; x++)
                        {
                            Int32 label = classificationResult.Labels[offset + x];
                            if (label <= 0)
                            {
                                continue;
                            }
                            Color color = classificationResult.Classes[label - 1].Color;
                            Double strength = selected >= 0 && label - 1 != selected
                                ? alpha * 0.25
                                : alpha;
                            Int32 index = x * 3;
                            line[index] = Blend(line[index], color.B, strength);
                            line[index + 1] = Blend(line[index + 1], color.G, strength);
                            line[index + 2] = Blend(line[index + 2], color.R, strength);
                        }
                    }
                }
                return overlay;
            }
            catch
            {
                overlay.Dispose();
                throw;
            }
            finally
            {
                overlay.UnlockBits(data);
            }
        }

        /// <summary>
        /// Returns the index into Classes of the highlighted class, or −1 when there is no result,
        /// the box is unchecked, the name is empty or nothing matches. Names are compared
        /// case-insensitively with current-culture rules, and the first match wins.
        /// </summary>
        private Int32 FindSelectedClassificationIndex()
        {
            if (classificationResult == null || classificationHighlightCheck == null
                || !classificationHighlightCheck.Checked
                || String.IsNullOrEmpty(classificationSelectedClass))
            {
                return -1;
            }
            for (Int32 index = 0; index < classificationResult.Classes.Count; index++)
            {
                if (String.Equals(
                    classificationResult.Classes[index].Name,
                    classificationSelectedClass,
                    StringComparison.CurrentCultureIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        private void RefreshClassificationRois()
        {
            LumetraImageViewport viewport;
            if (viewports.TryGetValue(DocumentKind.Classification, out viewport))
            {
                // Passing null removes the ROIs from the viewport. The training ROIs are shown
                // only while the box is checked.
                viewport.SetRois(classificationRoiCheck != null && classificationRoiCheck.Checked
                    ? classificationTrainingRois
                    : null);
            }
        }

        /// <summary>
        /// Marks the active mode's button with the accent colours. The opacity slider and its label
        /// are shown only in Overlay mode, the only mode that uses them.
        /// </summary>
        private void UpdateClassificationModeButtons()
        {
            foreach (KeyValuePair<ClassificationViewMode, LumetraFlatButton> entry
                in classificationModeButtons)
            {
                Boolean selected = entry.Key == classificationViewMode;
                entry.Value.BackColor = selected
                    ? LumetraTheme.Accent
                    : LumetraTheme.Titlebar;
                entry.Value.FlatAppearance.BorderColor = selected
                    ? LumetraTheme.AccentLight
                    : LumetraTheme.Border;
            }
            if (classificationOpacity != null)
            {
                classificationOpacity.Visible =
                    classificationViewMode == ClassificationViewMode.Overlay;
            }
            if (classificationOpacityLabel != null)
            {
                classificationOpacityLabel.Visible =
                    classificationViewMode == ClassificationViewMode.Overlay;
            }
        }

        private void DisposeClassificationDerivedImage()
        {
            if (classificationDerivedImage == null)
            {
                return;
            }
            classificationDerivedImage.Dispose();
            classificationDerivedImage = null;
        }

        /// <summary>
        /// Linear mix clamped to 0–255 and truncated. For example, source 100, overlay 200 at alpha
        /// 0.55 gives 100×0.45 + 200×0.55 = 155.
        /// </summary>
        private static Byte Blend(Byte source, Byte overlay, Double alpha)
        {
            return (Byte)Math.Max(
                0,
                Math.Min(255, source * (1.0 - alpha) + overlay * alpha));
        }

        private void Tabs_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // Ignored during SetActiveDocument and while no tab is selected.
            if (synchronizingSelection || tabs.SelectedTab == null) return;
            // A page whose Tag is not a DocumentKind falls back to Original.
            ActiveDocument = tabs.SelectedTab.Tag as DocumentKind? ?? DocumentKind.Original;
            RefreshFooter();
            // ActiveDocument and the footer are updated before the event is raised, so listeners
            // already see the new active kind.
            ActiveDocumentRequested?.Invoke(ActiveDocument);
        }

        /// <summary>
        /// Only raises the request for the active document with its current version. Nothing
        /// changes until ApplyViewportCommand is called.
        /// </summary>
        private void RequestViewportCommand(ViewportCommand command)
        {
            ViewportCommandRequested?.Invoke(ActiveDocument, CurrentVersion(ActiveDocument), command);
        }

        private void RequestActualSize()
        {
            RequestViewportCommand(ViewportCommand.ActualSize);
        }

        /// <summary>
        /// Returns 0 for kinds that were never registered, the same value used for pages with no
        /// document.
        /// </summary>
        private Int64 CurrentVersion(DocumentKind kind)
        {
            Int64 version;
            return versions.TryGetValue(kind, out version) ? version : 0L;
        }

        /// <summary>
        /// Shows the active document's size, band count and wavelength range together with the
        /// viewport zoom. Without metadata it shows the placeholders and 100%.
        /// </summary>
        private void RefreshFooter()
        {
            LumetraImageViewport viewport;
            if (!viewports.TryGetValue(ActiveDocument, out viewport)) return;
            ImageDocumentSnapshot metadata = viewport.Metadata;
            if (metadata == null)
            {
                metadataLabel.Text = "영상 정보 없음";
                zoomLabel.Text = "100%";
                return;
            }
            // For example, 400 and 1000 give "400.0–1000.0 nm". If either bound is missing, the
            // range placeholder is shown instead.
            String range = metadata.MinimumWavelength.HasValue && metadata.MaximumWavelength.HasValue
                ? String.Format("{0:F1}–{1:F1} nm", metadata.MinimumWavelength.Value, metadata.MaximumWavelength.Value)
                : "파장 정보 없음";
            // For example, 1024 samples, 768 lines and 224 bands give "1,024 × 768 px   |   224
            // bands   |" followed by the range.
            metadataLabel.Text = String.Format(
                "{0:N0} × {1:N0} px   |   {2:N0} bands   |   {3}",
                metadata.Samples, metadata.Lines, metadata.Bands, range);
            // The zoom factor is shown as a rounded percentage, so 1.5 becomes "150%".
            zoomLabel.Text = String.Format("{0:F0}%", viewport.ZoomFactor * 100.0f);
        }

        /// <summary>
        /// A fixed item size of 0 × 1 reduces the native tab headers to a single pixel, leaving
        /// only the page area visible.
        /// </summary>
        private static TabControl CreateHiddenTabs()
        {
            return new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.FlatButtons,
                ItemSize = new Size(0, 1),
                SizeMode = TabSizeMode.Fixed,
                Multiline = true
            };
        }

        /// <summary>
        /// Builds a footer button that is left out of keyboard tab order. AccessibleName carries a
        /// text name, since the visible text is a symbol. Width defaults to 30.
        /// </summary>
        private static Button CreateFooterButton(String text, String accessibleName, Int32 width = 30)
        {
            return new LumetraFlatButton
            {
                Text = text,
                AccessibleName = accessibleName,
                Width = width,
                Height = 26,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.ActionButton,
                Margin = new Padding(1, 0, 1, 0),
                TabStop = false,
                CornerRadius = 5,
                FlatAppearance = { BorderColor = LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover }
            };
        }
    }
}
