/*
 * Builds the client area of a borderless window and wires all of it in the constructor. The area
 * is a four-row table holding a custom title bar, a command toolbar that scrolls sideways, a
 * three-pane resizable workspace and a status strip. The shell owns one LumetraWorkspace and docks
 * its side, image and result panels into the panes. It re-raises that workspace's delegate events
 * as the view's EventArgs events, and it stamps each toolbar request with the active document kind
 * and that document's current version. Inbound Set calls either pass straight to the workspace or
 * update toolbar enablement, selection highlights and the status strip. Sizes are written in
 * logical pixels and rescaled after the handle exists and on DPI changes, while guard flags stop
 * the toolbar and split handlers from re-entering themselves.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    /// <summary>
    /// Title-bar events are internal and leave moving, minimizing and maximizing the window to
    /// whoever subscribes. The public events make up the ILumetraShellView contract.
    /// </summary>
    internal sealed class LumetraShell : UserControl, ILumetraShellView
    {
        /// <summary>
        /// Logical heights, given before DPI scaling. ApplyDpiLayoutMetrics rescales them through
        /// Metric once the handle exists.
        /// </summary>
        private const int TitleLogicalHeight = 48;
        /// <summary>
        /// Each toolbar command button is also sized to this height, both at creation and after DPI
        /// rescaling.
        /// </summary>
        private const int ToolbarLogicalHeight = 60;
        /// <summary>
        /// Matches the status grid inside: rows of 30 and 18 plus a bottom padding of 10 give 30 +
        /// 18 + 10 = 58.
        /// </summary>
        private const int StatusLogicalHeight = 58;
        /// <summary>
        /// Not docked: it is sized to the full width of its content and slid left inside
        /// toolbarViewport to show hidden commands.
        /// </summary>
        private readonly FlowLayoutPanel toolbar;
        /// <summary>
        /// Kept so ApplyDpiLayoutMetrics can rewrite the absolute heights of rows 0, 1 and 3. Row 2
        /// is a percent row and never changes.
        /// </summary>
        private readonly TableLayoutPanel rootLayout;
        internal Panel TitleBar { get; }
        /// <summary>
        /// Raised by the three title-bar window buttons, with this shell as the sender.
        /// </summary>
        internal event EventHandler CloseRequested;
        internal event EventHandler MinimizeRequested;
        internal event EventHandler MaximizeRequested;
        internal event EventHandler TitleBarDoubleClicked;
        /// <summary>
        /// These three forward raw mouse arguments with the control under the pointer (bar, title,
        /// subtitle or logo) as sender, not the shell.
        /// </summary>
        internal event MouseEventHandler TitleBarMouseDown;
        internal event MouseEventHandler TitleBarMouseMove;
        internal event MouseEventHandler TitleBarMouseUp;
        /// <summary>
        /// The public events below are raised either by toolbar clicks through the Request methods
        /// or by the constructor's wrappers around the workspace's events.
        /// </summary>
        public event EventHandler OpenRequested;
        public event EventHandler<DocumentCommandEventArgs> SaveRequested;
        public event EventHandler<DocumentChangedEventArgs> ActiveDocumentChanged;
        public event EventHandler<ViewportCommandEventArgs> ViewportCommandRequested;
        public event EventHandler<ViewportStateChangedEventArgs> ViewportStateChanged;
        public event EventHandler<RoiToolChangedEventArgs> RoiToolChanged;
        public event EventHandler<RoiGestureEventArgs> RoiGestureCompleted;
        public event EventHandler<SelectionModeChangedEventArgs> SelectionModeChanged;
        public event EventHandler<ResetRequestedEventArgs> ResetRequested;
        public event EventHandler<DisplaySettingsChangedEventArgs> DisplaySettingsChanged;
        /// <summary>
        /// These two use plain delegates, so subscribers get the document kind, version and flags
        /// directly, with no sender.
        /// </summary>
        public event Action<DocumentKind, long, bool> RgbPresetRequested;
        public event Action<DocumentKind, long, bool, int> SingleBandRequested;
        public event EventHandler<CalibrationReferenceFileRequestedEventArgs> CalibrationReferenceFileRequested;
        internal event Action CalibrationWhiteRoiSelectionRequested;
        internal event Action<CalibrationReferenceMode> CalibrationModeChanged;
        public event EventHandler<CalibrationExecutionRequestedEventArgs> CalibrationRequested;
        public event EventHandler<ColorCalculationRequestedEventArgs> ColorCalculationRequested;
        public event EventHandler<SpectralIndexCalculationRequestedEventArgs> SpectralIndexCalculationRequested;
        public event EventHandler<BandOperationCalculationRequestedEventArgs> BandOperationCalculationRequested;
        public event EventHandler<CustomFormulaCalculationRequestedEventArgs> CustomFormulaCalculationRequested;
        public event EventHandler<ClassificationCalculationRequestedEventArgs> ClassificationRequested;
        internal event Action<bool, DocumentKind, long, Guid, string, Color> ClassificationTrainingModeChanged;
        internal event Action<DocumentKind, long> ClassificationInputDocumentRequested;
        internal event Action<Guid> ClassificationClassRemoved;
        internal event Action<Guid, Guid> ClassificationTrainingRoiRemoved;
        public event EventHandler<SpectralIndexStatisticsSettingsChangedEventArgs> SpectralIndexStatisticsSettingsChanged;
        public event EventHandler<ColorDifferenceSettingsChangedEventArgs> ColorDifferenceSettingsChanged;
        public event EventHandler<ExportRequestedEventArgs> ExportRequested;
        public event EventHandler PerformanceSettingsRequested;
        public event EventHandler AboutRequested;
        public event EventHandler ProductLicenseRequested;
        public event EventHandler CancelRequested;
        internal event Action<DocumentKind, long, Point?> PointerImageChanged;
        /// <summary>
        /// toolbarFrame holds the clipping viewport and the chevron button side by side. Their
        /// bounds are set by hand in LayoutToolbarChrome.
        /// </summary>
        private readonly Panel toolbarFrame;
        private readonly Panel toolbarViewport;
        private readonly Button toolbarMoreButton;
        /// <summary>
        /// mainWorkspaceSplit separates the sidebar from the nested centerRightSplit, which in turn
        /// separates the image pane from the result pane.
        /// </summary>
        private readonly SplitContainer mainWorkspaceSplit;
        private readonly SplitContainer centerRightSplit;
        private readonly Panel workspaceHost;
        private readonly RoundedPanel leftHost;
        private readonly RoundedPanel centerHost;
        private readonly RoundedPanel rightHost;
        /// <summary>
        /// Created once in the constructor. It supplies the three pane contents, and every
        /// document, analysis and classification Set call passes through to it.
        /// </summary>
        private readonly LumetraWorkspace ownedWorkspace;
        private readonly TableLayoutPanel statusHost;
        private readonly StatusLed statusLed;
        private readonly Label statusMessage;
        private readonly LumetraProgressBar progress;
        private readonly Label statusResource;
        private readonly Button cancelButton;
        /// <summary>
        /// The title-bar fields are filled by BuildTitleBar during construction.
        /// ApplyDpiLayoutMetrics still checks each one for null before using it.
        /// </summary>
        private Panel titleWindowButtons;
        private Label titleText;
        private Label titleSubtitle;
        /// <summary>
        /// How many pixels the toolbar is shifted left. The overflow methods keep it between zero
        /// and content width minus viewport width.
        /// </summary>
        private int toolbarOffset;
        private PictureBox brandMark;
        /// <summary>
        /// Its Tag holds a bool for the maximized state: false at creation, then whatever
        /// SetMaximized last stored.
        /// </summary>
        private WindowButtonControl maximizeButton;
        /// <summary>
        /// Set while ClampWorkspaceSplitDistances assigns splitter distances, so resize handlers
        /// fired by those assignments return at once instead of re-entering.
        /// </summary>
        private bool adjustingWorkspaceLayout;
        /// <summary>
        /// Set for the duration of LayoutToolbarChrome. The Resize and Layout events raised by its
        /// bound changes then skip UpdateToolbarOverflow and do not re-run the chrome layout
        /// midway.
        /// </summary>
        private bool layingOutToolbar;
        /// <summary>
        /// The three flags below combine: drawing tools need interactionAllowsRoiCommands and no
        /// ROI lock, while single/multi also need no selection lock.
        /// </summary>
        private bool selectionCommandsLocked;
        private bool interactionAllowsRoiCommands = true;
        private bool roiCommandsLocked;
        /// <summary>
        /// Identifies the operation whose progress the status strip is showing. Guid.Empty means
        /// none is tracked, and SetOperationState drops updates for other ids.
        /// </summary>
        private Guid operationStateId = Guid.Empty;
        /// <summary>
        /// Keyed by the command key given to AddCommand. A repeated key replaces the entry, so only
        /// the latest button is reached by SetCommandEnabled, SetSelected and DPI resizing.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, LumetraIconButton> commands =
            new System.Collections.Generic.Dictionary<string, LumetraIconButton>();

        /// <summary>
        /// Builds the rows top to bottom, then wires events. Every size given here is logical; real
        /// DPI scaling waits for HandleCreated.
        /// </summary>
        internal LumetraShell()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.AppBackground;
            // The one-pixel padding keeps children off the one-pixel border drawn in OnPaint.
            Padding = new Padding(1);
            DoubleBuffered = true;

            // Rows from top to bottom: title bar, toolbar, workspace (takes all remaining height)
            // and status strip.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                AutoSize = false,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                BackColor = LumetraTheme.AppBackground,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            rootLayout = root;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // These start at logical heights; ApplyDpiLayoutMetrics replaces them by index, so the
            // row order must not change.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TitleLogicalHeight));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ToolbarLogicalHeight));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, StatusLogicalHeight));
            Controls.Add(root);

            TitleBar = BuildTitleBar();
            root.Controls.Add(TitleBar, 0, 0);

            toolbarFrame = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Toolbar,
                Margin = Padding.Empty
            };
            // A width of 1 is a placeholder; the overflow methods set it to the summed content
            // width. WrapContents false keeps every command on one row.
            toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.None,
                AutoSize = false,
                Width = 1,
                Height = ToolbarLogicalHeight,
                Location = Point.Empty,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(14, 1, 14, 1),
                BackColor = LumetraTheme.Toolbar,
                Margin = Padding.Empty
            };
            // Has no dock because LayoutToolbarChrome sizes it to the frame minus the chevron
            // width whenever the chevron is showing.
            toolbarViewport = new Panel
            {
                Dock = DockStyle.None,
                BackColor = LumetraTheme.Toolbar,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoScroll = false
            };
            toolbarViewport.Controls.Add(toolbar);
            toolbarFrame.Controls.Add(toolbarViewport);
            // Hidden until the content overflows. Its Text flips between the forward and back
            // arrows, and ScrollToolbarForward reads that Text to decide which end to jump to.
            toolbarMoreButton = new Button
            {
                Text = "›",
                Dock = DockStyle.None,
                Width = 34,
                Height = 46,
                FlatStyle = FlatStyle.Flat,
                BackColor = LumetraTheme.Toolbar,
                ForeColor = LumetraTheme.AccentLight,
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                Visible = false,
                TabStop = false,
                Margin = Padding.Empty
            };
            toolbarMoreButton.FlatAppearance.BorderSize = 0;
            toolbarMoreButton.FlatAppearance.MouseOverBackColor = LumetraTheme.Hover;
            toolbarMoreButton.FlatAppearance.MouseDownBackColor = LumetraTheme.Pressed;
            toolbarMoreButton.Click += (s, e) => ScrollToolbarForward();
            toolbarFrame.Controls.Add(toolbarMoreButton);
            // The frame's resize recomputes viewport and chevron bounds. A viewport resize or
            // toolbar layout, such as after a button is added, recomputes overflow. The shell's
            // own resize re-clamps the splitters.
            toolbarFrame.Resize += (s, e) => LayoutToolbarChrome();
            toolbarViewport.Resize += (s, e) => UpdateToolbarOverflow();
            toolbar.Layout += (s, e) => UpdateToolbarOverflow();
            Resize += (s, e) => ClampWorkspaceSplitDistances();
            root.Controls.Add(toolbarFrame, 0, 1);

            // Vertical orientation puts the two panels side by side. Panel minimum sizes stay at
            // their defaults until InitializeWorkspaceSplits sets them.
            mainWorkspaceSplit = new LumetraSplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 7,
                BackColor = LumetraTheme.Border,
                IsSplitterFixed = false,
                Margin = Padding.Empty
            };
            centerRightSplit = new LumetraSplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 7,
                BackColor = LumetraTheme.Border,
                IsSplitterFixed = false,
                Margin = Padding.Empty
            };
            workspaceHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.AppBackground,
                Margin = Padding.Empty,
                Padding = new Padding(5, 4, 5, 4)
            };
            leftHost = new RoundedPanel();
            centerHost = new RoundedPanel();
            rightHost = new RoundedPanel();
            // The nesting gives three columns: sidebar | (image | results).
            mainWorkspaceSplit.Panel1.Controls.Add(leftHost);
            mainWorkspaceSplit.Panel2.Controls.Add(centerRightSplit);
            centerRightSplit.Panel1.Controls.Add(centerHost);
            centerRightSplit.Panel2.Controls.Add(rightHost);
            ownedWorkspace = new LumetraWorkspace();
            // Attach moves each workspace panel out of any earlier parent and fills its host with
            // it; ActivateOwnedWorkspace repeats the same three calls.
            Attach(leftHost, ownedWorkspace.SidePanel);
            Attach(centerHost, ownedWorkspace.ImagePanel);
            Attach(rightHost, ownedWorkspace.ResultPanel);
            // Each handler below re-raises a workspace delegate event. Most wrap the arguments in
            // the matching EventArgs with this shell as sender; the rest pass the values on
            // unchanged.
            ownedWorkspace.ActiveDocumentRequested += kind =>
                ActiveDocumentChanged?.Invoke(this, new DocumentChangedEventArgs(kind));
            ownedWorkspace.ViewportCommandRequested += (kind, version, command) =>
                ViewportCommandRequested?.Invoke(
                    this,
                    new ViewportCommandEventArgs(kind, version, command));
            ownedWorkspace.ViewportStateChanged += (kind, version, zoom, pan, rotation) =>
                ViewportStateChanged?.Invoke(
                    this,
                    new ViewportStateChangedEventArgs(kind, version, zoom, pan, rotation));
            ownedWorkspace.PointerImageChanged += (kind, version, point) =>
                PointerImageChanged?.Invoke(kind, version, point);
            ownedWorkspace.RoiGestureRequested += (kind, version, tool, bounds, vertices) =>
                RoiGestureCompleted?.Invoke(
                    this,
                    new RoiGestureEventArgs(kind, version, tool, bounds, vertices));
            // The workspace passes the band indices before the settings, but the EventArgs
            // constructor takes settings first, so the arguments are reordered here.
            ownedWorkspace.DisplaySettingsRequested += (kind, version, red, green, blue, settings, mode, singleBand) =>
                DisplaySettingsChanged?.Invoke(
                    this,
                    new DisplaySettingsChangedEventArgs(kind, version, settings, red, green,
                        blue, mode, singleBand));
            ownedWorkspace.RgbPresetRequested += (kind, version, headerRgb) =>
                RgbPresetRequested?.Invoke(kind, version, headerRgb);
            ownedWorkspace.SingleBandRequested += (kind, version, enabled, band) =>
                SingleBandRequested?.Invoke(kind, version, enabled, band);
            ownedWorkspace.CalibrationReferenceFileRequested += fileKind =>
                CalibrationReferenceFileRequested?.Invoke(
                    this,
                    new CalibrationReferenceFileRequestedEventArgs(fileKind));
            ownedWorkspace.CalibrationWhiteRoiSelectionRequested += () =>
                CalibrationWhiteRoiSelectionRequested?.Invoke();
            ownedWorkspace.CalibrationModeChanged += mode =>
                CalibrationModeChanged?.Invoke(mode);
            ownedWorkspace.CalibrationRequested += (kind, version, mode, reflectance, name, spectrum) =>
                CalibrationRequested?.Invoke(
                    this,
                    new CalibrationExecutionRequestedEventArgs(
                        kind, version, mode, reflectance, name, spectrum));
            ownedWorkspace.ColorCalculationRequested += (kind, version, settings) =>
                ColorCalculationRequested?.Invoke(
                    this,
                    new ColorCalculationRequestedEventArgs(kind, version, settings));
            ownedWorkspace.SpectralIndexCalculationRequested += (kind, version, index) =>
                SpectralIndexCalculationRequested?.Invoke(
                    this,
                    new SpectralIndexCalculationRequestedEventArgs(kind, version, index));
            ownedWorkspace.BandOperationCalculationRequested += (kind, version, request) =>
                BandOperationCalculationRequested?.Invoke(
                    this,
                    new BandOperationCalculationRequestedEventArgs(kind, version, request));
            ownedWorkspace.CustomFormulaCalculationRequested += (kind, version, request) =>
                CustomFormulaCalculationRequested?.Invoke(
                    this,
                    new CustomFormulaCalculationRequestedEventArgs(kind, version, request));
            ownedWorkspace.ClassificationRequested += (kind, version, classes, angle) =>
                ClassificationRequested?.Invoke(
                    this,
                    new ClassificationCalculationRequestedEventArgs(
                        kind, version, classes, angle));
            ownedWorkspace.ClassificationTrainingModeChanged +=
                (active, kind, version, id, name, color) =>
                    ClassificationTrainingModeChanged?.Invoke(active, kind, version, id, name, color);
            ownedWorkspace.ClassificationInputDocumentRequested +=
                (kind, version) => ClassificationInputDocumentRequested?.Invoke(kind, version);
            ownedWorkspace.ClassificationClassRemoved +=
                id => ClassificationClassRemoved?.Invoke(id);
            ownedWorkspace.ClassificationTrainingRoiRemoved +=
                (classId, roiId) => ClassificationTrainingRoiRemoved?.Invoke(classId, roiId);
            ownedWorkspace.SpectralIndexStatisticsSettingsChanged += (kind, version, settings) =>
                SpectralIndexStatisticsSettingsChanged?.Invoke(
                    this,
                    new SpectralIndexStatisticsSettingsChangedEventArgs(
                        kind, version, settings));
            ownedWorkspace.ColorDifferenceSettingsChanged += (kind, version, index, formula) =>
                ColorDifferenceSettingsChanged?.Invoke(
                    this,
                    new ColorDifferenceSettingsChangedEventArgs(
                        kind, version, index, formula));
            ownedWorkspace.ExportRequested += (kind, version, exportKind) =>
                ExportRequested?.Invoke(this, new ExportRequestedEventArgs(kind, version, exportKind));
            workspaceHost.Controls.Add(mainWorkspaceSplit);
            root.Controls.Add(workspaceHost, 0, 2);
            // Both splits re-clamp on their own resize as well as the shell's, because their
            // widths can change without the shell resizing.
            mainWorkspaceSplit.Resize += (s, e) => ClampWorkspaceSplitDistances();
            centerRightSplit.Resize += (s, e) => ClampWorkspaceSplitDistances();

            // Five columns: LED 30, message 480, a flexible filler, progress 480 and cancel 110.
            // The resource label spans message and filler in the second row, and the progress and
            // cancel hosts span both rows.
            statusHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Toolbar,
                Padding = new Padding(20, 0, 20, 10),
                ColumnCount = 5,
                RowCount = 2
            };
            statusHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            statusHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            statusHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
            statusHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 480));
            statusHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 480));
            statusHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            // This starting LED color is the same one SetOperationState uses for Completed and for
            // unlisted statuses.
            statusLed = new StatusLed { Dock = DockStyle.Fill, Color = Color.FromArgb(69, 220, 105) };
            statusMessage = new Label
            {
                Dock = DockStyle.Fill, Text = "프로그램 준비 중...",
                ForeColor = LumetraTheme.Text, Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false,
                Margin = Padding.Empty
            };
            // Hidden until SetWorking(true) or a Running or Cancelling operation state shows it.
            progress = new LumetraProgressBar { Dock = DockStyle.Fill, Margin = new Padding(10, 0, 10, 0), Visible = false };
            statusResource = new Label
            {
                Dock = DockStyle.Fill, Text = "CPU — · 메모리 —",
                ForeColor = LumetraTheme.MutedText, Font = new Font("Segoe UI", 8F),
                TextAlign = ContentAlignment.MiddleLeft, Visible = true,
                Margin = Padding.Empty
            };
            // Visibility follows SetWorking and SetOperationState, while Enabled follows
            // SetInteractionState, so the button can be shown yet disabled.
            cancelButton = new Button
            {
                Text = "■  취소", Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(146, 38, 62),
                ForeColor = Color.White, Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Visible = false, Margin = Padding.Empty
            };
            cancelButton.FlatAppearance.BorderColor = Color.FromArgb(245, 89, 111);
            cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(181, 45, 71);
            cancelButton.Click += (s, e) => CancelRequested?.Invoke(this, EventArgs.Empty);
            // The logical content heights 22 and 38 go into each host's Tag, which is where
            // ApplyDpiLayoutMetrics reads them back to rescale the middle row.
            var progressHost = CreateCenteredStatusHost(22);
            var cancelHost = CreateCenteredStatusHost(38);
            progressHost.Controls.Add(progress, 0, 1);
            cancelHost.Controls.Add(cancelButton, 0, 1);
            statusHost.Controls.Add(statusLed, 0, 0);
            statusHost.Controls.Add(statusMessage, 1, 0);
            statusHost.Controls.Add(progressHost, 3, 0);
            statusHost.Controls.Add(cancelHost, 4, 0);
            statusHost.SetRowSpan(progressHost, 2);
            statusHost.SetRowSpan(cancelHost, 2);
            statusHost.Controls.Add(statusResource, 1, 1);
            statusHost.SetColumnSpan(statusResource, 2);
            root.Controls.Add(statusHost, 0, 3);

            // Runs after the toolbar exists because each command is added straight to it.
            ConfigureDefaultCommands();
            // Metrics are scaled only after the handle exists, because Metric needs the control's DPI.
            HandleCreated += (s, e) => ApplyDpiLayoutMetrics();
            // A DPI change only queues a refresh; the rescale itself runs later on the UI thread.
            LumetraDpiMetrics.AddDpiChangedAfterParent(this, (s, e) => QueueDpiLayoutRefresh());
        }

        /// <summary>
        /// Posts ApplyDpiLayoutMetrics with BeginInvoke so it runs once the current DPI-change
        /// handling has returned. Without a live handle there is nothing to post to, so it returns.
        /// </summary>
        private void QueueDpiLayoutRefresh()
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(ApplyDpiLayoutMetrics));
            }
            catch (InvalidOperationException)
            {
                // The window handle was destroyed between the check and queue.
            }
        }

        /// <summary>
        /// Rewrites every hard-coded logical size through Metric. Both table layouts are suspended
        /// so the row and column changes apply in one pass when layout resumes. Toolbar overflow
        /// and splitter clamping are then redone, because the widths they depend on have just
        /// changed.
        /// </summary>
        private void ApplyDpiLayoutMetrics()
        {
            if (IsDisposed || !IsHandleCreated || rootLayout == null) return;
            rootLayout.SuspendLayout();
            statusHost.SuspendLayout();
            try
            {
                rootLayout.RowStyles[0].Height = Metric(TitleLogicalHeight);
                rootLayout.RowStyles[1].Height = Metric(ToolbarLogicalHeight);
                rootLayout.RowStyles[3].Height = Metric(StatusLogicalHeight);
                toolbar.Height = Metric(ToolbarLogicalHeight);
                toolbar.Padding = new Padding(Metric(14), Metric(1), Metric(14), Metric(1));
                toolbarMoreButton.Size = new Size(Metric(34), Metric(46));
                // Sizes come from LogicalWidth, not the current Width, so repeated DPI changes
                // start from the logical value instead of compounding an already scaled width.
                foreach (LumetraIconButton command in commands.Values)
                    command.Size = new Size(Metric(command.LogicalWidth), Metric(ToolbarLogicalHeight));
                if (titleWindowButtons != null)
                {
                    titleWindowButtons.Size = new Size(Metric(132), Metric(36));
                    // Places the buttons at logical x = 42·i, i.e. 0, 42 and 84, which repeats
                    // BuildTitleBar's positions, and keeps the one-pixel upward offset.
                    for (var i = 0; i < titleWindowButtons.Controls.Count; i++)
                    {
                        var button = titleWindowButtons.Controls[i];
                        button.Size = new Size(Metric(42), Metric(36));
                        button.Location = new Point(Metric(42 * i), -Metric(1));
                    }
                    // Re-anchors the strip to the right edge, since its width has just changed.
                    LayoutTitleBarButtons(TitleBar);
                }
                if (titleText != null)
                {
                    titleText.Location = new Point(Metric(30), Metric(6));
                    // The title is sized to its measured text plus 4, so the subtitle below can
                    // start 8 past the title's real right edge rather than at a fixed x.
                    Size titleSize = TextRenderer.MeasureText(
                        titleText.Text, titleText.Font, Size.Empty, TextFormatFlags.NoPadding);
                    titleText.Size = new Size(titleSize.Width + Metric(4), Metric(30));
                }
                if (titleSubtitle != null)
                {
                    // 154 is the subtitle's starting x from BuildTitleBar, used only if the title
                    // label is missing.
                    int subtitleX = titleText == null ? Metric(154) : titleText.Right + Metric(8);
                    titleSubtitle.Location = new Point(subtitleX, Metric(6));
                    titleSubtitle.Size = new Size(Metric(240), Metric(30));
                }
                if (brandMark != null)
                {
                    brandMark.Location = new Point(Metric(4), Metric(10));
                    brandMark.Size = new Size(Metric(20), Metric(26));
                }
                mainWorkspaceSplit.SplitterWidth = Metric(7);
                centerRightSplit.SplitterWidth = Metric(7);
                workspaceHost.Padding = new Padding(Metric(5), Metric(4), Metric(5), Metric(4));
                statusHost.RowStyles[0].Height = Metric(30);
                statusHost.RowStyles[1].Height = Metric(18);
                statusHost.ColumnStyles[0].Width = Metric(30);
                statusHost.ColumnStyles[1].Width = Metric(480);
                statusHost.ColumnStyles[3].Width = Metric(480);
                statusHost.ColumnStyles[4].Width = Metric(110);
                progress.MinimumSize = new Size(Metric(120), Metric(12));
                // Only the centered status hosts carry an int Tag; the LED and labels fail the
                // check and are skipped.
                foreach (Control control in statusHost.Controls)
                {
                    var host = control as TableLayoutPanel;
                    if (host != null && host.Tag is int logicalContentHeight)
                        host.RowStyles[1].Height = Metric(logicalContentHeight);
                }
            }
            finally
            {
                statusHost.ResumeLayout(true);
                rootLayout.ResumeLayout(true);
            }
            LayoutToolbarChrome();
            UpdateToolbarOverflow();
            ClampWorkspaceSplitDistances();
        }

        /// <summary>
        /// Three rows of 50%, fixed content height and 50% center the content vertically. The hosts
        /// span the 30 + 18 = 48 px status rows, so a 22 px progress bar gets (48 − 22) / 2 = 13 px
        /// above and below, and the 38 px cancel button gets 5.
        /// </summary>
        private static TableLayoutPanel CreateCenteredStatusHost(int contentHeight)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = LumetraTheme.Toolbar,
                Tag = contentHeight,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) },
                RowStyles =
                {
                    new RowStyle(SizeType.Percent, 50),
                    new RowStyle(SizeType.Absolute, contentHeight),
                    new RowStyle(SizeType.Percent, 50)
                }
            };
        }

        /// <summary>
        /// The keys given here are the ones SetCommandEnabled, SetSelected and SetInteractionState
        /// look up, and the call order is the left-to-right toolbar order, with separators between
        /// groups.
        /// </summary>
        private void ConfigureDefaultCommands()
        {
            AddCommand("open", "열기", "open", RequestOpen);
            AddCommand("save", "저장", "save", RequestSave);
            AddSeparator();
            AddCommand("rotate", "회전", "rotate", () => RequestViewportCommand(ViewportCommand.RotateClockwise));
            AddCommand("zoom-in", "확대", "zoom-in", () => RequestViewportCommand(ViewportCommand.ZoomIn));
            AddCommand("zoom-out", "축소", "zoom-out", () => RequestViewportCommand(ViewportCommand.ZoomOut));
            AddCommand("fit", "화면맞춤", "fit", () => RequestViewportCommand(ViewportCommand.Fit));
            AddCommand("pan", "이동", "pan", () => RequestViewportCommand(ViewportCommand.Pan));
            AddSeparator();
            AddCommand("rectangle", "ROI 사각형", "rectangle", () => RequestRoiTool(RoiToolKind.Rectangle));
            AddCommand("circle", "ROI 원형", "circle", () => RequestRoiTool(RoiToolKind.Circle));
            AddCommand("polygon", "ROI 다각형", "polygon", () => RequestRoiTool(RoiToolKind.Polygon));
            AddCommand("line", "ROI 선형", "line", () => RequestRoiTool(RoiToolKind.Line));
            AddCommand("curve", "ROI 자유형", "curve", () => RequestRoiTool(RoiToolKind.Curve));
            AddCommand("point", "ROI 포인트", "point", () => RequestRoiTool(RoiToolKind.Point));
            AddSeparator();
            AddCommand("single", "단일", "single", () => RequestSelectionMode(RoiSelectionMode.Single));
            AddCommand("multi", "다중", "multi", () => RequestSelectionMode(RoiSelectionMode.Multiple));
            AddSeparator();
            AddCommand("reset", "데이터/차트 초기화", "reset", RequestReset);
            AddCommand("performance", "성능 설정", "performance", RequestPerformanceSettings);
            AddCommand("license", "제품 라이선스", "license", RequestProductLicense);
            AddCommand("info", "프로그램 정보", "info", RequestAbout);
        }

        /// <summary>
        /// Draws a one-pixel accent border. Width − 1 and Height − 1 keep the right and bottom
        /// edges inside the client area, where the one-pixel padding keeps them clear of children.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(LumetraTheme.AccentLight, 1))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Lays out the logo, title, subtitle and window-button strip at fixed logical positions;
        /// ApplyDpiLayoutMetrics rescales them once the handle exists.
        /// </summary>
        private Panel BuildTitleBar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Fill, BackColor = LumetraTheme.Titlebar, Padding = Padding.Empty
            };
            brandMark = new PictureBox
            {
                Dock = DockStyle.None, Location = new Point(4, 10), Size = new Size(20, 26),
                SizeMode = PictureBoxSizeMode.Zoom, Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            titleText = new Label
            {
                Text = "VeldaFen", Dock = DockStyle.None,
                Location = new Point(30, 6), Width = 138, Height = 30,
                ForeColor = LumetraTheme.Text, Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            titleSubtitle = new Label
            {
                Text = "-  Hyperspectral Workspace", Dock = DockStyle.None,
                Location = new Point(154, 6), Width = 240, Height = 30,
                ForeColor = LumetraTheme.MutedText, Font = new Font("Segoe UI", 9.5F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            titleWindowButtons = new Panel
            {
                Dock = DockStyle.None, Width = 132, Height = 36,
                BackColor = LumetraTheme.Titlebar, Margin = Padding.Empty,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The three buttons differ only in glyph and handler. CreateWindowButton gives each
            // its accessible name and marks only the maximize button with a Tag.
            var minimizeButton = CreateWindowButton("—", (s, e) => MinimizeRequested?.Invoke(this, EventArgs.Empty));
            maximizeButton = CreateWindowButton("□",
                (s, e) => MaximizeRequested?.Invoke(this, EventArgs.Empty));
            var closeButton = CreateWindowButton("×", (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty));
            minimizeButton.Location = new Point(0, -1);
            maximizeButton.Location = new Point(42, -1);
            closeButton.Location = new Point(84, -1);
            titleWindowButtons.Controls.Add(minimizeButton);
            titleWindowButtons.Controls.Add(maximizeButton);
            titleWindowButtons.Controls.Add(closeButton);
            // Keeps the window buttons pinned to the right edge whenever the bar resizes.
            bar.Resize += (s, e) => LayoutTitleBarButtons(bar);
            bar.Controls.Add(titleWindowButtons);
            bar.Controls.Add(titleSubtitle);
            bar.Controls.Add(titleText);
            bar.Controls.Add(brandMark);
            var accent = new Panel
            {
                Dock = DockStyle.Bottom, Height = 1,
                BackColor = LumetraTheme.AccentLight, Margin = Padding.Empty
            };
            bar.Controls.Add(accent);
            // Brought to the front so the docked accent line at the bottom is drawn over the other
            // children.
            accent.BringToFront();
            // The bar and its passive children all forward mouse input, so a drag that starts on
            // the title text or logo still reaches the title-bar events. The window buttons are
            // left out so their clicks stay clicks.
            WireTitleBarMouse(bar);
            WireTitleBarMouse(titleText);
            WireTitleBarMouse(titleSubtitle);
            WireTitleBarMouse(brandMark);
            LayoutTitleBarButtons(bar);
            return bar;
        }

        /// <summary>
        /// A left press with Clicks of 2 or more raises TitleBarDoubleClicked instead of
        /// TitleBarMouseDown. The second press of a double-click therefore never starts a drag.
        /// </summary>
        private void WireTitleBarMouse(Control control)
        {
            control.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && e.Clicks >= 2)
                    TitleBarDoubleClicked?.Invoke(this, EventArgs.Empty);
                else
                    TitleBarMouseDown?.Invoke(control, e);
            };
            control.MouseMove += (s, e) => TitleBarMouseMove?.Invoke(control, e);
            control.MouseUp += (s, e) => TitleBarMouseUp?.Invoke(control, e);
        }

        /// <summary>
        /// Right-aligns the button strip and centers it vertically, clamping at zero for tiny bars.
        /// For a 1000 × 48 bar and a 132 × 36 strip, the strip goes to (868, 6).
        /// </summary>
        private void LayoutTitleBarButtons(Control bar)
        {
            if (titleWindowButtons == null || bar == null) return;
            titleWindowButtons.Location = new Point(
                System.Math.Max(0, bar.ClientSize.Width - titleWindowButtons.Width),
                System.Math.Max(0, (bar.ClientSize.Height - titleWindowButtons.Height) / 2));
            titleWindowButtons.BringToFront();
        }

        /// <summary>
        /// Swaps in the new image before disposing the old one, so the PictureBox never holds a
        /// disposed image. Each image passed here is disposed by the shell once it is replaced.
        /// </summary>
        internal void SetBrandImage(Image image)
        {
            var old = brandMark.Image;
            brandMark.Image = image;
            old?.Dispose();
        }

        /// <summary>
        /// Only the maximize glyph gets a Tag, set to false for not maximized; SetMaximized updates
        /// it later.
        /// </summary>
        private static WindowButtonControl CreateWindowButton(string text, EventHandler click)
        {
            var button = new WindowButtonControl(text)
            {
                Size = new Size(42, 36), BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = new Font("Segoe UI", 12F),
                Margin = Padding.Empty, TabStop = false,
                AccessibleName = text == "—" ? "최소화" : text == "□" ? "최대화" : "닫기"
            };
            if (text == "□") button.Tag = false;
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Width is max(76, text width + 14): a label measuring 40 px gets 76, one measuring 100 px
        /// gets 114. The reset and info glyphs get at least 140 and 112. That result is stored as
        /// LogicalWidth before any DPI scaling.
        /// </summary>
        internal LumetraIconButton AddCommand(string key, string text, string glyph,
            Action action, bool enabled = true)
        {
            var button = new LumetraIconButton
            {
                Text = text, Glyph = glyph, Enabled = enabled,
                Margin = new Padding(0, 0, 4, 0),
                AccessibleName = text
            };
            int textWidth = TextRenderer.MeasureText(text, button.Font).Width;
            button.Width = Math.Max(76, textWidth + 14);
            if (glyph == "reset") button.Width = Math.Max(button.Width, 140);
            if (glyph == "info") button.Width = Math.Max(button.Width, 112);
            button.LogicalWidth = button.Width;
            // A null action is allowed: the button then clicks but does nothing.
            button.Click += (s, e) => action?.Invoke();
            toolbar.Controls.Add(button);
            commands[key] = button;
            return button;
        }

        /// <summary>
        /// Adds a one-pixel vertical rule; its margins put small gaps on either side. The separator
        /// is not added to the commands map.
        /// </summary>
        internal void AddSeparator()
        {
            var separator = new Panel
            {
                Width = 1, Height = 34, BackColor = LumetraTheme.Border,
                Margin = new Padding(4, 8, 7, 8)
            };
            toolbar.Controls.Add(separator);
        }

        /// <summary>
        /// Jumps to one end instead of stepping. If the chevron shows the back arrow, the toolbar
        /// is at its far end and the offset returns to 0; otherwise it goes to the maximum, content
        /// width minus viewport width. UpdateToolbarOverflow then clamps the offset and flips the
        /// arrow.
        /// </summary>
        private void ScrollToolbarForward()
        {
            int contentWidth = toolbar.Padding.Horizontal;
            foreach (Control child in toolbar.Controls)
                contentWidth += child.Width + child.Margin.Horizontal;
            int maximum = Math.Max(0, contentWidth - toolbarViewport.ClientSize.Width);
            toolbarOffset = string.Equals(toolbarMoreButton.Text, "‹", StringComparison.Ordinal)
                ? 0
                : maximum;
            UpdateToolbarOverflow();
        }

        /// <summary>
        /// Sums the padding plus each child's width and horizontal margin, then sets the toolbar to
        /// that width. Example: 1500 px of content in a 1200 px viewport gives a maximum of 300, so
        /// the chevron shows and the offset is clamped to 0–300; at 300 the back arrow appears.
        /// </summary>
        private void UpdateToolbarOverflow()
        {
            if (layingOutToolbar || toolbar == null || toolbarMoreButton == null ||
                toolbarViewport.ClientSize.Width <= 0)
                return;
            int contentWidth = toolbar.Padding.Horizontal;
            foreach (Control child in toolbar.Controls)
                contentWidth += child.Width + child.Margin.Horizontal;
            toolbar.Width = Math.Max(1, contentWidth);
            int maximum = Math.Max(0, contentWidth - toolbarViewport.ClientSize.Width);
            // Up to 2 px of overhang is tolerated without showing the chevron; LayoutToolbarChrome
            // uses the same margin.
            bool overflow = maximum > 2;
            toolbarMoreButton.Visible = overflow;
            if (!overflow)
                toolbarOffset = 0;
            else
                toolbarOffset = Math.Min(Math.Max(toolbarOffset, 0), maximum);
            toolbar.Location = new Point(-toolbarOffset, 0);
            toolbarMoreButton.Text = toolbarOffset >= maximum && maximum > 0 ? "‹" : "›";
            if (overflow)
                toolbarMoreButton.BringToFront();
        }

        /// <summary>
        /// Sizes the viewport to leave room for the chevron if it is visible, measures the content,
        /// and decides overflow against that width. If the chevron's visibility flips, both bounds
        /// are computed again, since the viewport width depends on it. The offset and arrow are
        /// then settled as in UpdateToolbarOverflow.
        /// </summary>
        private void LayoutToolbarChrome()
        {
            if (layingOutToolbar || toolbarFrame == null || toolbarViewport == null ||
                toolbarMoreButton == null) return;
            layingOutToolbar = true;
            try
            {
                int chevronWidth = toolbarMoreButton.Visible ? toolbarMoreButton.Width : 0;
                toolbarViewport.Bounds = new Rectangle(
                    0, 0, Math.Max(0, toolbarFrame.ClientSize.Width - chevronWidth), toolbarFrame.ClientSize.Height);
                toolbarMoreButton.Bounds = new Rectangle(
                    Math.Max(0, toolbarFrame.ClientSize.Width - toolbarMoreButton.Width), 0,
                    toolbarMoreButton.Width, toolbarFrame.ClientSize.Height);
                int contentWidth = toolbar.Padding.Horizontal;
                foreach (Control child in toolbar.Controls)
                    contentWidth += child.Width + child.Margin.Horizontal;
                bool overflow = contentWidth > toolbarViewport.ClientSize.Width + 2;
                if (toolbarMoreButton.Visible != overflow)
                {
                    toolbarMoreButton.Visible = overflow;
                    chevronWidth = overflow ? toolbarMoreButton.Width : 0;
                    toolbarViewport.Bounds = new Rectangle(
                        0, 0, Math.Max(0, toolbarFrame.ClientSize.Width - chevronWidth), toolbarFrame.ClientSize.Height);
                    toolbarMoreButton.Bounds = new Rectangle(
                        Math.Max(0, toolbarFrame.ClientSize.Width - toolbarMoreButton.Width), 0,
                        toolbarMoreButton.Width, toolbarFrame.ClientSize.Height);
                }
                toolbar.Width = Math.Max(1, contentWidth);
                int maximum = Math.Max(0, contentWidth - toolbarViewport.ClientSize.Width);
                if (!overflow)
                    toolbarOffset = 0;
                else
                    toolbarOffset = Math.Min(Math.Max(toolbarOffset, 0), maximum);
                toolbar.Location = new Point(-toolbarOffset, 0);
                toolbarMoreButton.Text = toolbarOffset >= maximum && maximum > 0 ? "‹" : "›";
                if (overflow)
                    toolbarMoreButton.BringToFront();
            }
            finally
            {
                layingOutToolbar = false;
            }
        }

        /// <summary>
        /// Unknown keys are ignored silently, as in SetCommandEnabled.
        /// </summary>
        internal void SetSelected(string key, bool selected)
        {
            LumetraIconButton button;
            if (commands.TryGetValue(key, out button)) button.Selected = selected;
        }

        internal void RequestOpen() { OpenRequested?.Invoke(this, EventArgs.Empty); }

        /// <summary>
        /// Like the Request methods after it, it reads the active document and that document's
        /// version at click time and sends both with the request.
        /// </summary>
        internal void RequestSave()
        {
            DocumentKind kind = ownedWorkspace.ActiveDocument;
            SaveRequested?.Invoke(this,
                new DocumentCommandEventArgs(kind, ownedWorkspace.CurrentVersion(kind)));
        }

        internal void RequestViewportCommand(ViewportCommand command)
        {
            DocumentKind kind = ownedWorkspace.ActiveDocument;
            ViewportCommandRequested?.Invoke(this,
                new ViewportCommandEventArgs(kind, ownedWorkspace.CurrentVersion(kind), command));
        }

        internal void RequestRoiTool(RoiToolKind tool)
        {
            DocumentKind kind = ownedWorkspace.ActiveDocument;
            RoiToolChanged?.Invoke(this,
                new RoiToolChangedEventArgs(kind, ownedWorkspace.CurrentVersion(kind), tool));
        }

        internal void RequestSelectionMode(RoiSelectionMode mode)
        {
            DocumentKind kind = ownedWorkspace.ActiveDocument;
            SelectionModeChanged?.Invoke(this,
                new SelectionModeChangedEventArgs(kind, ownedWorkspace.CurrentVersion(kind), mode));
        }

        internal void RequestReset()
        {
            // The toolbar reset always asks for the DataAndCharts scope.
            DocumentKind kind = ownedWorkspace.ActiveDocument;
            ResetRequested?.Invoke(this,
                new ResetRequestedEventArgs(kind, ownedWorkspace.CurrentVersion(kind),
                    ResetScope.DataAndCharts));
        }

        internal void RequestPerformanceSettings()
        {
            PerformanceSettingsRequested?.Invoke(this, EventArgs.Empty);
        }

        internal void RequestAbout()
        {
            AboutRequested?.Invoke(this, EventArgs.Empty);
        }

        internal void RequestProductLicense()
        {
            ProductLicenseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the state in the button's Tag, switches its accessible name between the restore
        /// and maximize labels, and repaints it. Before BuildTitleBar has run it does nothing.
        /// </summary>
        internal void SetMaximized(bool maximized)
        {
            if (maximizeButton == null) return;
            maximizeButton.Tag = maximized;
            maximizeButton.AccessibleName = maximized ? "복원" : "최대화";
            maximizeButton.Invalidate();
        }

        /// <summary>
        /// Forces layout from the shell inward through both splits, then clamps the splitters,
        /// which can move them. The second PerformLayout and the repeated title-bar and toolbar
        /// passes pick up those moves.
        /// </summary>
        internal void ReflowWorkspaceLayout()
        {
            PerformLayout();
            workspaceHost.PerformLayout();
            mainWorkspaceSplit.PerformLayout();
            centerRightSplit.PerformLayout();
            LayoutTitleBarButtons(TitleBar);
            LayoutToolbarChrome();
            ClampWorkspaceSplitDistances();
            PerformLayout();
            LayoutTitleBarButtons(TitleBar);
            LayoutToolbarChrome();
        }

        /// <summary>
        /// Clears the three hosts and re-docks the workspace panels. Split sizing is posted with
        /// BeginInvoke so it runs after pending layout has given the splits real widths; without a
        /// handle it is not scheduled.
        /// </summary>
        internal void ActivateOwnedWorkspace()
        {
            leftHost.Controls.Clear();
            centerHost.Controls.Clear();
            rightHost.Controls.Clear();
            Attach(leftHost, ownedWorkspace.SidePanel);
            Attach(centerHost, ownedWorkspace.ImagePanel);
            Attach(rightHost, ownedWorkspace.ResultPanel);
            ownedWorkspace.SetVisible(true);
            if (IsHandleCreated) BeginInvoke(new Action(InitializeWorkspaceSplits));
        }

        /// <summary>
        /// Works out panel minimums from logical requests (sidebar 220, image 480, results 420),
        /// then places both splitters and applies the minimums. Unscaled example: main 1600 wide
        /// and inner 1300 wide give minimums 480/420 and 220/907, a sidebar of min(1600 − 7 − 907,
        /// 300) = 300, and an inner splitter at 860.
        /// </summary>
        internal void InitializeWorkspaceSplits()
        {
            int mainAvailable = mainWorkspaceSplit.Width - mainWorkspaceSplit.SplitterWidth;
            int rightAvailable = centerRightSplit.Width - centerRightSplit.SplitterWidth;
            // Returns while either split is too narrow for a usable panel, for instance before the
            // first layout.
            if (mainAvailable < 2 || rightAvailable < 2) return;

            int mainLeftRequested = LumetraDpiMetrics.Scale(mainWorkspaceSplit, 220);
            int centerRequested = LumetraDpiMetrics.Scale(centerRightSplit, 480);
            int resultRequested = LumetraDpiMetrics.Scale(centerRightSplit, 420);

            int centerMinimum;
            int resultMinimum;
            FitPanelMinimums(rightAvailable, centerRequested, resultRequested, true,
                out centerMinimum, out resultMinimum);

            int rightPaneRequested = centerMinimum +
                centerRightSplit.SplitterWidth + resultMinimum;
            int sidebarMinimum;
            int rightPaneMinimum;
            FitPanelMinimums(mainAvailable, mainLeftRequested, rightPaneRequested, false,
                out sidebarMinimum, out rightPaneMinimum);

            // Minimums are zeroed first so the old values cannot conflict with the distances
            // assigned next; the new minimums are applied only afterwards.
            mainWorkspaceSplit.Panel1MinSize = 0;
            mainWorkspaceSplit.Panel2MinSize = 0;
            centerRightSplit.Panel1MinSize = 0;
            centerRightSplit.Panel2MinSize = 0;

            int desiredSidebar = LumetraDpiMetrics.Scale(mainWorkspaceSplit, 300);
            int maximumSidebar = mainWorkspaceSplit.Width -
                mainWorkspaceSplit.SplitterWidth - rightPaneMinimum;
            mainWorkspaceSplit.SplitterDistance = Math.Min(maximumSidebar, desiredSidebar);

            // The result pane gets one third of the inner width. It is at least its minimum and at
            // most 590 logical px. The image pane takes the rest, but no less than its own
            // minimum.
            int resultWidth = Math.Min(
                LumetraDpiMetrics.Scale(centerRightSplit, 590),
                Math.Max(resultMinimum, centerRightSplit.Width / 3));
            // With the inner width at 1300: resultWidth = min(590, max(420, 433)) = 433,
            // maximumCenter = 1300 − 7 − 420 = 873, and the distance is min(873, max(480, 860)) =
            // 860.
            int maximumCenter = centerRightSplit.Width -
                centerRightSplit.SplitterWidth - resultMinimum;
            centerRightSplit.SplitterDistance = Math.Min(maximumCenter,
                Math.Max(centerMinimum,
                    centerRightSplit.Width - centerRightSplit.SplitterWidth - resultWidth));

            mainWorkspaceSplit.Panel1MinSize = sidebarMinimum;
            mainWorkspaceSplit.Panel2MinSize = rightPaneMinimum;
            centerRightSplit.Panel1MinSize = centerMinimum;
            centerRightSplit.Panel2MinSize = resultMinimum;
            ClampWorkspaceSplitDistances();
        }

        /// <summary>
        /// If both requests fit, they are kept as they are (at least 1 each). Otherwise the side
        /// not preserved keeps a reserve of a third (preserveFirst) or a fifth of the space, and
        /// the two minimums then add up to the available width. Example with preserveFirst: 600 px
        /// for 480 + 420 leaves a reserve of 200, giving 400 and 200.
        /// </summary>
        private static void FitPanelMinimums(int availableWidth, int firstRequested,
            int secondRequested, bool preserveFirst, out int firstMinimum,
            out int secondMinimum)
        {
            int available = Math.Max(2, availableWidth);
            if (Math.Max(2, firstRequested + secondRequested) <= available)
            {
                firstMinimum = Math.Max(1, firstRequested);
                secondMinimum = Math.Max(1, secondRequested);
                return;
            }

            // Without preserveFirst, 1000 px for 220 + 907 gives a reserve of 200, so the second
            // side gets min(907, 800) = 800 and the first gets 200.
            int reserve = Math.Max(1, available / (preserveFirst ? 3 : 5));
            if (preserveFirst)
            {
                firstMinimum = Math.Min(firstRequested, Math.Max(1, available - reserve));
                secondMinimum = Math.Max(1, available - firstMinimum);
            }
            else
            {
                secondMinimum = Math.Min(secondRequested, Math.Max(1, available - reserve));
                firstMinimum = Math.Max(1, available - secondMinimum);
            }
        }

        /// <summary>
        /// Clamps each splitter into [Panel1MinSize, width − splitter − Panel2MinSize]. Example: a
        /// 1200 px split with a 7 px splitter and minimums of 200 and 907 allows at most 286, so a
        /// distance of 300 becomes 286.
        /// </summary>
        private void ClampWorkspaceSplitDistances()
        {
            if (adjustingWorkspaceLayout || mainWorkspaceSplit == null ||
                centerRightSplit == null) return;
            if (mainWorkspaceSplit.Width <= 0 || centerRightSplit.Width <= 0) return;
            int mainMinimum = mainWorkspaceSplit.Panel1MinSize +
                mainWorkspaceSplit.SplitterWidth + mainWorkspaceSplit.Panel2MinSize;
            int rightMinimum = centerRightSplit.Panel1MinSize +
                centerRightSplit.SplitterWidth + centerRightSplit.Panel2MinSize;
            // When a split is narrower than its two minimums plus the splitter, the range above
            // would be empty, so nothing is changed.
            if (mainWorkspaceSplit.Width < mainMinimum ||
                centerRightSplit.Width < rightMinimum) return;

            adjustingWorkspaceLayout = true;
            try
            {
                int maximumMain = mainWorkspaceSplit.Width -
                    mainWorkspaceSplit.SplitterWidth -
                    mainWorkspaceSplit.Panel2MinSize;
                mainWorkspaceSplit.SplitterDistance = Math.Max(
                    mainWorkspaceSplit.Panel1MinSize,
                    Math.Min(mainWorkspaceSplit.SplitterDistance, maximumMain));
                int maximumRight = centerRightSplit.Width -
                    centerRightSplit.SplitterWidth -
                    centerRightSplit.Panel2MinSize;
                centerRightSplit.SplitterDistance = Math.Max(
                    centerRightSplit.Panel1MinSize,
                    Math.Min(centerRightSplit.SplitterDistance, maximumRight));
            }
            finally
            {
                adjustingWorkspaceLayout = false;
            }
        }

        internal void AttachStatus(Control status)
        {
            if (status == null) return;
            status.Parent?.Controls.Remove(status);
            status.Visible = false;
        }

        /// <summary>
        /// Overwrites the message and LED color directly, without checking which operation is being
        /// tracked.
        /// </summary>
        internal void SetStatus(string message, Color color)
        {
            statusMessage.Text = message;
            statusLed.Color = color;
        }

        /// <summary>
        /// Starting work resets the bar to 0; stopping only hides the bar and the cancel button and
        /// leaves the value as it is.
        /// </summary>
        internal void SetWorking(bool working)
        {
            progress.Visible = working;
            cancelButton.Visible = working;
            if (working) progress.Value = 0;
        }

        internal void SetProgress(int value, string stage) { progress.Value = value; }
        internal void SetResource(string text) { statusResource.Text = text; }

        /// <summary>
        /// This and the similar expression-bodied members below pass their arguments unchanged to
        /// the owned workspace.
        /// </summary>
        public void SetActiveDocument(DocumentKind documentKind)
            => ownedWorkspace.SetActiveDocument(documentKind);

        public void SetDocument(ImageDocumentSnapshot document)
            => ownedWorkspace.SetDocument(document);

        internal void SetImage(DocumentKind documentKind, Bitmap image)
            => ownedWorkspace.SetImage(documentKind, image);

        internal void ClearDocument(DocumentKind documentKind)
            => ownedWorkspace.ClearDocument(documentKind);

        public void SetViewportState(ViewportStateSnapshot viewportState)
            => ownedWorkspace.SetViewportState(viewportState);

        public void SetRois(DocumentKind documentKind, System.Collections.Generic.IReadOnlyList<RoiDisplayData> rois)
            => ownedWorkspace.SetRois(documentKind, rois);

        public void SetSpectrum(SpectrumResultSnapshot spectrum)
            => ownedWorkspace.SetSpectrum(spectrum);

        internal SpectrumResultSnapshot GetClassificationSpectrum()
            => ownedWorkspace.GetClassificationSpectrum();

        internal void AddClassificationTrainingRoi(Guid classId, Guid roiId,
            SpectrumSeriesData spectrum, int validPixels, RoiDisplayData roi)
            => ownedWorkspace.AddClassificationTrainingRoi(
                classId, roiId, spectrum, validPixels, roi);

        internal bool HasClassificationTrainingData
            => ownedWorkspace.HasClassificationTrainingData;

        internal LumetraClassificationTrainingFile CreateClassificationTrainingFile(
            int samples, int lines)
            => ownedWorkspace.CreateClassificationTrainingFile(samples, lines);

        internal void ReplaceClassificationTrainingSet(
            System.Collections.Generic.IList<LumetraClassificationTrainingImportClass> imported)
            => ownedWorkspace.ReplaceClassificationTrainingSet(imported);

        internal void SetClassificationResult(LumetraSamClassificationResult result)
            => ownedWorkspace.SetClassificationResult(result);

        internal void SetClassificationComparison(
            LumetraSamClassificationResult result, Bitmap sourceImage,
            System.Collections.Generic.IReadOnlyList<RoiDisplayData> trainingRois)
            => ownedWorkspace.SetClassificationComparison(result, sourceImage, trainingRois);

        /// <summary>
        /// Records the selection lock, then recomputes single/multi from all three flags; the
        /// drawing tools are untouched.
        /// </summary>
        internal void SetSelectionCommandsEnabled(bool enabled)
        {
            selectionCommandsLocked = !enabled;
            SetCommandEnabled("single", enabled && interactionAllowsRoiCommands && !roiCommandsLocked);
            SetCommandEnabled("multi", enabled && interactionAllowsRoiCommands && !roiCommandsLocked);
        }

        /// <summary>
        /// Drawing tools depend on the ROI lock and the interaction flag; single/multi also respect
        /// the selection lock recorded earlier.
        /// </summary>
        internal void SetRoiCommandsEnabled(bool enabled)
        {
            roiCommandsLocked = !enabled;
            string[] drawing = { "rectangle", "circle", "polygon", "line", "curve", "point" };
            foreach (string key in drawing)
                SetCommandEnabled(key, enabled && interactionAllowsRoiCommands);
            string[] selection = { "single", "multi" };
            foreach (string key in selection)
                SetCommandEnabled(key, enabled && interactionAllowsRoiCommands && !selectionCommandsLocked);
        }

        public void SetColorResults(ColorResultSnapshot colorResults)
            => ownedWorkspace.SetColorResults(colorResults);

        internal void SetSpectralIndexStatus(string indexName, string status)
            => ownedWorkspace.SetSpectralIndexStatus(indexName, status);

        internal void SetBandOperationStatus(string resultName, string status)
            => ownedWorkspace.SetBandOperationStatus(resultName, status);
        internal void SetCustomFormulaStatus(string status)
            => ownedWorkspace.SetCustomFormulaStatus(status);

        internal void SetSpectralIndexStatisticsContext(
            string indexName, string sourceDescription)
            => ownedWorkspace.SetSpectralIndexStatisticsContext(
                indexName, sourceDescription);

        internal void SetSpectralIndexStatistics(
            LumetraSpectralIndexStatisticsResult result,
            System.Collections.Generic.IList<RoiDisplayData> rois)
            => ownedWorkspace.SetSpectralIndexStatistics(result, rois);

        /// <summary>
        /// Tracks one operation at a time. A Running update is adopted when nothing is tracked and
        /// dropped if a different id is tracked. Any other status is shown only for the tracked id.
        /// Example: with A running, B's Running updates are ignored; A's Completed is shown and
        /// clears the tracking, and B's next Running update is then adopted.
        /// </summary>
        public void SetOperationState(LumetraOperationStateData operationState)
        {
            if (operationState == null) return;
            if (operationState.Status == LumetraOperationStatus.Running)
            {
                if (operationStateId != Guid.Empty &&
                    operationStateId != operationState.OperationId) return;
                operationStateId = operationState.OperationId;
            }
            else if (operationStateId != operationState.OperationId)
            {
                return;
            }
            statusMessage.Text = operationState.Message;
            progress.Visible =
                operationState.Status == LumetraOperationStatus.Running ||
                operationState.Status == LumetraOperationStatus.Cancelling;
            // Cancel visibility comes straight from CanCancel; the progress value changes only
            // when a percentage is supplied.
            cancelButton.Visible = operationState.CanCancel;
            if (operationState.ProgressPercent.HasValue)
                progress.Value = operationState.ProgressPercent.Value;
            // Failed has its own color, Cancelling and Cancelled share one, Running has its own,
            // and Completed and any other status use the starting green.
            if (operationState.Status == LumetraOperationStatus.Failed)
                statusLed.Color = Color.FromArgb(239, 83, 80);
            else if (operationState.Status == LumetraOperationStatus.Cancelling)
                statusLed.Color = Color.FromArgb(255, 179, 0);
            else if (operationState.Status == LumetraOperationStatus.Running)
                statusLed.Color = Color.FromArgb(0, 214, 255);
            else if (operationState.Status == LumetraOperationStatus.Completed)
                statusLed.Color = Color.FromArgb(69, 220, 105);
            else if (operationState.Status == LumetraOperationStatus.Cancelled)
                statusLed.Color = Color.FromArgb(255, 179, 0);
            else
                statusLed.Color = Color.FromArgb(69, 220, 105);
            // Completed, Cancelled and Failed end the tracking, so the next Running update from
            // any operation is accepted.
            if (operationState.Status == LumetraOperationStatus.Completed ||
                operationState.Status == LumetraOperationStatus.Cancelled ||
                operationState.Status == LumetraOperationStatus.Failed)
                operationStateId = Guid.Empty;
        }

        /// <summary>
        /// Stores AllowRoiCommands for later lock recomputation, then sets each toolbar group from
        /// its own flag. Performance, license and info are never disabled here. The cancel button's
        /// Enabled follows AllowCancel independently of its visibility.
        /// </summary>
        public void SetInteractionState(LumetraInteractionState interactionState)
        {
            if (interactionState == null) return;
            interactionAllowsRoiCommands = interactionState.AllowRoiCommands;
            ownedWorkspace.SetInteractionState(interactionState);
            SetCommandEnabled("open", interactionState.AllowFileCommands);
            SetCommandEnabled("save", interactionState.AllowFileCommands);
            string[] viewport = { "rotate", "zoom-in", "zoom-out", "fit", "pan" };
            foreach (string key in viewport)
                SetCommandEnabled(key, interactionState.AllowViewportCommands);
            string[] roi = { "rectangle", "circle", "polygon", "line", "curve", "point" };
            foreach (string key in roi)
                SetCommandEnabled(key, interactionState.AllowRoiCommands && !roiCommandsLocked);
            string[] selection = { "single", "multi" };
            foreach (string key in selection)
                SetCommandEnabled(key,
                    interactionState.AllowRoiCommands && !selectionCommandsLocked &&
                    !roiCommandsLocked);
            SetCommandEnabled("reset", interactionState.AllowAnalysisCommands);
            cancelButton.Enabled = interactionState.AllowCancel;
        }

        internal void SetSingleBandPreviewEnabled(bool enabled)
            => ownedWorkspace.SetSingleBandPreviewEnabled(enabled);

        internal void SetDisplayPreviewEnabled(bool enabled)
            => ownedWorkspace.SetDisplayPreviewEnabled(enabled);

        /// <summary>
        /// Passes the tool to the workspace, then highlights at most one drawing tool. In pan mode
        /// only the pan command is selected; the zoom, rotate and fit commands are never
        /// highlighted.
        /// </summary>
        internal void SetRoiTool(DocumentKind documentKind, RoiToolKind tool, bool panMode)
        {
            ownedWorkspace.SetTool(documentKind, tool, panMode);
            SetSelected("rectangle", tool == RoiToolKind.Rectangle && !panMode);
            SetSelected("circle", tool == RoiToolKind.Circle && !panMode);
            SetSelected("polygon", tool == RoiToolKind.Polygon && !panMode);
            SetSelected("line", tool == RoiToolKind.Line && !panMode);
            SetSelected("curve", tool == RoiToolKind.Curve && !panMode);
            SetSelected("point", tool == RoiToolKind.Point && !panMode);
            SetSelected("pan", panMode);
        }

        internal void ApplyViewportCommand(DocumentKind documentKind, ViewportCommand command)
            => ownedWorkspace.ApplyViewportCommand(documentKind, command);

        internal void SetDisplayState(DocumentKind documentKind, int redBand, int greenBand,
            int blueBand, DisplaySettingsSnapshot settings, LumetraDisplayMode mode, int singleBand)
            => ownedWorkspace.SetDisplayState(
                documentKind, redBand, greenBand, blueBand, settings, mode, singleBand);

        internal void SetReflectanceImageHeader(EnviHeader header)
            => ownedWorkspace.SetReflectanceImageHeader(header);

        internal void SetCalibrationReferenceState(bool hasDark, bool hasWhite)
            => ownedWorkspace.SetCalibrationReferenceState(hasDark, hasWhite);

        internal void SetCalibrationWhiteRoiState(
            bool hasRoi, Rectangle roi, bool selecting)
            => ownedWorkspace.SetCalibrationWhiteRoiState(hasRoi, roi, selecting);

        internal void SetCalibrationRoi(DocumentKind kind, Rectangle? roi)
            => ownedWorkspace.SetCalibrationRoi(kind, roi);

        internal void SetCalibrationRoiSelectionMode(DocumentKind kind, bool active)
            => ownedWorkspace.SetCalibrationRoiSelectionMode(kind, active);

        internal Control GetChartExportControl(ExportKind kind)
            => ownedWorkspace.GetChartExportControl(kind);

        internal Control GetActiveImageExportControl()
            => ownedWorkspace.GetActiveImageExportControl();

        internal Bitmap CaptureActiveImageWithOverlays()
            => ownedWorkspace.CaptureActiveImageWithOverlays();

        internal void SetPointerReadout(
            DocumentKind kind, long version, Point? point, string valueText)
            => ownedWorkspace.SetPointerReadout(kind, version, point, valueText);

        /// <summary>
        /// Bytes are divided by 1024³, so a working set of 1,610,612,736 bytes shows as 1.5 GB. The
        /// available-memory part is appended only when that value is known. Numbers are formatted
        /// with the current culture.
        /// </summary>
        public void SetResourceUsage(ResourceUsageSnapshot resourceUsage)
        {
            if (resourceUsage == null) return;
            string available = resourceUsage.AvailableMemoryBytes.HasValue
                ? string.Format(" · 여유 {0:F1} GB",
                    resourceUsage.AvailableMemoryBytes.Value / 1024d / 1024d / 1024d)
                : string.Empty;
            statusResource.Text = string.Format(
                "CPU {0:F0}% · 메모리 {1:F1} GB{2}", resourceUsage.CpuPercent,
                resourceUsage.WorkingSetBytes / 1024d / 1024d / 1024d, available);
        }

        /// <summary>
        /// Unknown keys are ignored, so enabling a command that was never added does nothing.
        /// </summary>
        internal void SetCommandEnabled(string key, bool enabled)
        {
            LumetraIconButton button;
            if (commands.TryGetValue(key, out button)) button.Enabled = enabled;
        }

        /// <summary>
        /// Removes the content from any previous parent before docking it to fill the host; null
        /// content leaves the host unchanged.
        /// </summary>
        private static void Attach(Control host, Control content)
        {
            if (content == null) return;
            content.Parent?.Controls.Remove(content);
            content.Dock = DockStyle.Fill;
            content.Margin = Padding.Empty;
            content.Visible = true;
            host.Controls.Add(content);
        }

        /// <summary>
        /// Scales a logical pixel value with this control's DPI, which is why sizing waits until
        /// the handle exists.
        /// </summary>
        private int Metric(int logical)
        {
            return LumetraDpiMetrics.Scale(this, logical);
        }
    }
}
