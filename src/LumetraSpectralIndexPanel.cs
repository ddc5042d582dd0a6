/*
 * Builds a panel of three pages for asking the host to run spectral analyses: a grid of fixed
 * index definitions with a wrapping detail view, a preset band-operation form, and a free-form
 * formula form with four band slots. The panel performs no calculation itself. Each calculate
 * button checks the panel's own state, then raises CalculationRequested, BandOperationRequested or
 * CustomFormulaRequested, and the host reports progress back through the Set...Status methods. The
 * host calls SetBandOperationBands to fill the band pickers and SetInteractionState to allow
 * commands. Both refresh all three pages through the Update...State methods, which share the
 * stored band count and interaction flags. The detail view sizes its labels to the scroll host's
 * width in a layout pass that is coalesced and posted with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal sealed class LumetraSpectralIndexPanel : Panel
    {
        /// <summary>
        /// Filled once in the constructor from CreateDefinitions and never changed afterwards. The
        /// list order is the grid row order, and entry 0 is the definition selected first.
        /// </summary>
        private readonly List<BasicIndexDefinition> definitions = new List<BasicIndexDefinition>();
        private readonly DataGridView indexGrid;
        private readonly Label selectedName;
        private readonly Label definitionValue;
        private readonly Label useValue;
        private readonly Label formulaValue;
        private readonly Label targetWavelengthValue;
        private readonly Label statusValue;
        private readonly LumetraFlatButton calculateButton;
        private readonly ComboBox bandOperationCombo;
        private readonly Label bandOperationFormulaValue;
        private readonly LumetraFlatButton bandOperationCalculateButton;
        private readonly Label bandOperationStatusValue;
        private readonly TextBox customFormulaInput;
        private readonly Label customFormulaValue;
        private readonly LumetraFlatButton customCalculateButton;
        private readonly Label customStatusValue;
        /// <summary>
        /// Both four-slot arrays stay null until BuildBandInputs fills them while the pages are
        /// built. This is why SetAvailableBands and UpdateCustomIndexState skip null slots. Slot i
        /// is shown as band letter A plus i.
        /// </summary>
        private readonly ComboBox[] bandOperationBandCombos = new ComboBox[4];
        private readonly ComboBox[] customBandCombos = new ComboBox[4];
        /// <summary>
        /// Holds the labels whose MaximumSize width UpdateDetailWrapWidths keeps equal to the
        /// detail viewport. RegisterDetailWrapLabel adds each label only once.
        /// </summary>
        private readonly List<Label> detailWrapLabels = new List<Label>();
        private TableLayoutPanel detailPanel;
        private Panel detailScrollHost;
        /// <summary>
        /// True from the moment a detail layout is posted until its callback starts. While it is
        /// set, further size, visibility or text changes add no second BeginInvoke.
        /// </summary>
        private bool detailLayoutPending;
        /// <summary>
        /// Null until the constructor selects definitions[0]. After that it changes only to
        /// non-null definitions, because SelectDefinition ignores null.
        /// </summary>
        private BasicIndexDefinition selectedDefinition;
        /// <summary>
        /// Both flags are set together from the same state in SetInteractionState. They enable the
        /// calculate buttons directly, and they also gate the band pickers when a band count is
        /// known.
        /// </summary>
        private bool bandOperationInteractionEnabled;
        private bool basicIndexInteractionEnabled;
        /// <summary>
        /// Number of bands in the open image, clamped to 0 or more. Zero means no image, and each
        /// request path then stops with a status message instead of raising its event.
        /// </summary>
        private int bandOperationBandCount;
        /// <summary>
        /// Raised with only the selected definition's Name. Subscribers must match on that code,
        /// which is the same key SetCalculationStatus compares against.
        /// </summary>
        internal event Action<string> CalculationRequested;
        internal event Action<LumetraBandOperationRequest> BandOperationRequested;
        internal event Action<LumetraCustomFormulaRequest> CustomFormulaRequested;

        /// <summary>
        /// The labels are created before the grid because CreateIndexGrid fills rows, and that can
        /// raise SelectionChanged, which writes into those labels through SelectDefinition. The
        /// three Update calls at the end run only after BuildWorkspace has created the band combos
        /// they read.
        /// </summary>
        internal LumetraSpectralIndexPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = LumetraTheme.Panel;
            Margin = Padding.Empty;
            Padding = Padding.Empty;

            definitions.AddRange(CreateDefinitions());
            selectedName = CreateTitleLabel();
            definitionValue = CreateDetailValue();
            useValue = CreateDetailValue();
            formulaValue = CreateDetailValue(true);
            targetWavelengthValue = CreateTargetWavelengthLabel();
            statusValue = CreateDetailValue();
            calculateButton = CreateActionButton("계산");
            // Starts disabled. Only SetInteractionState can enable it, through
            // UpdateBasicIndexState.
            calculateButton.Enabled = false;
            calculateButton.Click += delegate
            {
                // Checks run in a fixed order: first a definition must be selected, then an image
                // must be loaded. Only after both pass is the preparing status shown and the name
                // raised.
                if (selectedDefinition == null)
                {
                    statusValue.Text = "분석할 지수를 선택하세요.";
                    return;
                }
                if (bandOperationBandCount <= 0)
                {
                    statusValue.Text = "영상을 열고 진행하세요.";
                    return;
                }
                statusValue.Text = "계산 준비 중...";
                CalculationRequested?.Invoke(selectedDefinition.Name);
            };
            bandOperationCombo = new LumetraComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.Body,
                Margin = new Padding(0, 6, 2, 1),
                DropDownWidth = 560,
                MaxDropDownItems = 8
            };
            // SelectedIndex is set before the SelectedIndexChanged handler is attached. If it were
            // attached first, UpdateBandOperationState would run while bandOperationFormulaValue
            // and the band combos are still null.
            bandOperationCombo.Items.AddRange(GetBandOperationLabels());
            bandOperationCombo.SelectedIndex = 0;
            // Changing the preset recomputes the shown formula and how many band pickers are
            // enabled.
            bandOperationCombo.SelectedIndexChanged += delegate { UpdateBandOperationState(); };
            bandOperationFormulaValue = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.Formula,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = Padding.Empty
            };
            bandOperationCalculateButton = CreateActionButton("계산");
            bandOperationCalculateButton.Width = 98;
            bandOperationCalculateButton.Dock = DockStyle.Fill;
            bandOperationCalculateButton.Enabled = false;
            bandOperationCalculateButton.Click += delegate { RequestBandOperation(); };
            bandOperationStatusValue = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.Body,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            customFormulaInput = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = "(A - B) / (A + B)",
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = LumetraTypography.Formula,
                Margin = new Padding(0, 8, 2, 3)
            };
            // Attached after the Text initializer has run, so the default formula does not call
            // UpdateCustomIndexState before the other custom controls exist.
            customFormulaInput.TextChanged += delegate { UpdateCustomIndexState(); };
            customFormulaValue = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.Formula,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = Padding.Empty
            };
            customCalculateButton = CreateActionButton("계산");
            customCalculateButton.Width = 98;
            customCalculateButton.Dock = DockStyle.Fill;
            customCalculateButton.Enabled = false;
            customCalculateButton.Click += delegate { RequestCustomFormula(); };
            customStatusValue = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.Body,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            // Must come after the detail labels exist and before BuildWorkspace, which places
            // indexGrid into the basic page layout.
            indexGrid = CreateIndexGrid();
            Controls.Add(BuildWorkspace());
            // Forces the first definition into the detail view even if grid population already
            // selected it. This throws if CreateDefinitions returns nothing.
            SelectDefinition(definitions[0]);
            UpdateBasicIndexState();
            UpdateBandOperationState();
            UpdateCustomIndexState();
        }

        /// <summary>
        /// A null state counts as not allowed. Both flags become false, and all three pages disable
        /// their calculate buttons and band pickers.
        /// </summary>
        internal void SetInteractionState(LumetraInteractionState state)
        {
            basicIndexInteractionEnabled = state != null && state.AllowAnalysisCommands;
            bandOperationInteractionEnabled = basicIndexInteractionEnabled;
            UpdateBasicIndexState();
            UpdateBandOperationState();
            UpdateCustomIndexState();
        }

        /// <summary>
        /// The count is stored, clamped, before the pickers are refilled, because SetAvailableBands
        /// and every Update method read the stored field. For example, a bandCount of -2 becomes 0,
        /// which empties both sets of pickers.
        /// </summary>
        internal void SetBandOperationBands(int bandCount, IReadOnlyList<double> wavelengths, string wavelengthUnit)
        {
            bandOperationBandCount = Math.Max(0, bandCount);
            SetAvailableBands(bandOperationBandCombos, bandCount, wavelengths, wavelengthUnit);
            SetAvailableBands(customBandCombos, bandCount, wavelengths, wavelengthUnit);
            UpdateBasicIndexState();
            UpdateBandOperationState();
            UpdateCustomIndexState();
        }

        /// <summary>
        /// Rebuilds each combo's items from the stored band count and tries to keep each combo's
        /// previous choice. Wavelengths and unit only decorate the item text and may be null.
        /// </summary>
        private void SetAvailableBands(ComboBox[] combos, int bandCount, IReadOnlyList<double> wavelengths, string wavelengthUnit)
        {
            for (int c = 0; c < combos.Length; c++)
            {
                ComboBox combo = combos[c];
                if (combo == null)
                    continue;
                // Read before Items.Clear, which resets the selection. This keeps the old choice
                // available for clamping below.
                int oldIndex = combo.SelectedIndex;
                combo.BeginUpdate();
                try
                {
                    combo.Items.Clear();
                    for (int band = 0; band < bandOperationBandCount; band++)
                    {
                        // Item text is the one-based band number. A finite wavelength is appended
                        // with one decimal using the current culture, plus the normalized unit.
                        // For example, band 0 at 672.46 with unit "nanometers" gives "Band 1 ·
                        // 672.5 nm". NaN, infinity or a missing entry leaves plain "Band 1".
                        string label = "Band " + (band + 1).ToString();
                        if (wavelengths != null && band < wavelengths.Count &&
                            !double.IsNaN(wavelengths[band]) && !double.IsInfinity(wavelengths[band]))
                        {
                            label += string.Format(
                                " · {0:0.0}{1}",
                                wavelengths[band],
                                string.IsNullOrWhiteSpace(wavelengthUnit) ? "" : " " + FormatWavelengthUnit(wavelengthUnit));
                        }
                        combo.Items.Add(label);
                    }
                    // With no bands, the combo is left empty and unselected. Otherwise a previous
                    // choice is clamped to the last band, and a new combo defaults to its own
                    // slot. For example, with 3 bands, slot D (c = 3) gets index 2. A previous
                    // index of 5 also becomes 2.
                    if (bandOperationBandCount > 0)
                    {
                        int defaultBand = Math.Min(c, bandOperationBandCount - 1);
                        combo.SelectedIndex = oldIndex >= 0
                            ? Math.Min(oldIndex, bandOperationBandCount - 1)
                            : defaultBand;
                    }
                }
                finally
                {
                    combo.EndUpdate();
                }
                // The drop-down width constraint is applied once right away. When a handle exists,
                // it is applied again through BeginInvoke, so it also runs after the messages
                // already queued from the item changes.
                LumetraComboBox lumetraCombo = combo as LumetraComboBox;
                if (lumetraCombo != null)
                {
                    lumetraCombo.ApplyDropDownWidthConstraint();
                    if (lumetraCombo.IsHandleCreated)
                    {
                        try
                        {
                            lumetraCombo.BeginInvoke(new MethodInvoker(
                                lumetraCombo.ApplyDropDownWidthConstraint));
                        }
                        catch (InvalidOperationException)
                        {
                            // The handle may be recreated during dock/layout transitions.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes unit spellings for the band labels. Any text containing "micro", "um" in any
        /// case, or either mu form of "µm" becomes the micro sign form. Any text containing "nano",
        /// or "nm" in any case, becomes "nm". Anything else is returned trimmed as given.
        /// </summary>
        private static string FormatWavelengthUnit(string unit)
        {
            string value = (unit ?? string.Empty).Trim();
            if (value.IndexOf("micro", StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(value, "um", StringComparison.OrdinalIgnoreCase) ||
                value == "µm" ||
                value == "μm")
            {
                return "µm";
            }
            if (value.IndexOf("nano", StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.Equals("nm", StringComparison.OrdinalIgnoreCase))
            {
                return "nm";
            }
            return value;
        }

        /// <summary>
        /// Empties both band picker sets and disables band-dependent controls through
        /// SetBandOperationBands. Only the band-operation status is cleared; the basic and custom
        /// status texts are left as they are.
        /// </summary>
        internal void ClearBandOperationBands()
        {
            SetBandOperationBands(0, null, null);
            bandOperationStatusValue.Text = string.Empty;
        }

        internal void SetBandOperationStatus(string resultName, string status)
        {
            bandOperationStatusValue.Text = status ?? string.Empty;
        }

        internal void SetCustomFormulaStatus(string status)
        {
            customStatusValue.Text = status ?? string.Empty;
        }

        /// <summary>
        /// Updates the status only when the reported name matches the current selection, ignoring
        /// case. A result that arrives after the user picked another index is dropped instead of
        /// shown under the wrong definition.
        /// </summary>
        internal void SetCalculationStatus(string indexName, string status)
        {
            if (selectedDefinition != null &&
                string.Equals(selectedDefinition.Name, indexName, StringComparison.OrdinalIgnoreCase))
                statusValue.Text = status ?? string.Empty;
        }

        /// <summary>
        /// The three pages are added in a fixed order: basic, band operation, custom. They go into
        /// a tab control whose tab strip CreateHiddenTabs shrinks to one pixel, and
        /// LumetraTabWorkspace then wraps that tab control.
        /// </summary>
        private Control BuildWorkspace()
        {
            TabControl tabs = CreateHiddenTabs();
            TabPage basicPage = CreatePage("기본 지수");
            TabPage bandPage = CreatePage("밴드 연산");
            TabPage customPage = CreatePage("사용자 정의");
            basicPage.Controls.Add(BuildBasicIndexPage());
            bandPage.Controls.Add(BuildBandOperationPage());
            customPage.Controls.Add(BuildCustomIndexPage());
            tabs.TabPages.Add(basicPage);
            tabs.TabPages.Add(bandPage);
            tabs.TabPages.Add(customPage);
            return new LumetraTabWorkspace(tabs) { Dock = DockStyle.Fill };
        }

        /// <summary>
        /// Splits the basic page into the index grid on the left (39 percent) and the scrolling
        /// detail view on the right (61 percent).
        /// </summary>
        private Control BuildBasicIndexPage()
        {
            TableLayoutPanel page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 1,
                Padding = new Padding(7, 6, 7, 6),
                Margin = Padding.Empty,
                RowStyles = { new RowStyle(SizeType.Percent, 100f) }
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 61f));
            layout.Controls.Add(indexGrid, 0, 0);
            layout.Controls.Add(BuildDetailPanel(), 1, 0);
            page.Controls.Add(layout, 0, 0);
            return page;
        }

        /// <summary>
        /// The detail view is an auto-sized table docked to the top inside an AutoScroll panel. Its
        /// height follows its content, and the host scrolls when the content is taller than the
        /// viewport.
        /// </summary>
        private Control BuildDetailPanel()
        {
            detailScrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                Margin = new Padding(6, 0, 0, 0),
                Padding = Padding.Empty,
                AutoScroll = true
            };
            // Five auto-sized rows: the title, definition, use, formula block and footer.
            detailPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(8, 7, 8, 7),
                Margin = Padding.Empty
            };
            detailPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 5; i++)
                detailPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            selectedName.Margin = Padding.Empty;
            RegisterDetailWrapLabel(selectedName);
            detailPanel.Controls.Add(selectedName, 0, 0);
            detailPanel.Controls.Add(CreateDetailField("정의", definitionValue), 0, 1);
            detailPanel.Controls.Add(CreateDetailField("주요 용도", useValue), 0, 2);
            detailPanel.Controls.Add(CreateDetailField("수식", CreateFormulaDetailValue()), 0, 3);
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footer.Controls.Add(CreateDetailField("상태", statusValue), 0, 0);
            // The button leaves the docking used by other action buttons and is anchored left at a
            // fixed 88 by 30 size. Its top gap is 8 passed through LumetraDpiMetrics.Scale.
            calculateButton.Dock = DockStyle.None;
            calculateButton.Anchor = AnchorStyles.Left;
            calculateButton.Margin = new Padding(0, LumetraDpiMetrics.Scale(this, 8), 0, 0);
            calculateButton.Size = new Size(88, 30);
            footer.Controls.Add(calculateButton, 0, 1);
            detailPanel.Controls.Add(footer, 0, 4);
            detailScrollHost.Controls.Add(detailPanel);
            // Width or visibility changes of the viewport change the wrap width, so they schedule
            // a full relayout. A size change of the content only needs the scroll extent
            // refreshed.
            detailScrollHost.SizeChanged += delegate { ScheduleDetailLayout(); };
            detailScrollHost.VisibleChanged += delegate { if (detailScrollHost.Visible) ScheduleDetailLayout(); };
            detailPanel.SizeChanged += delegate { UpdateDetailScrollExtent(); };
            // This call returns early while the host has no handle yet. The first real pass then
            // waits for a later size, visibility or text change.
            ScheduleDetailLayout();
            return detailScrollHost;
        }

        /// <summary>
        /// Its fixed rows need 40+38+46+116+38 = 278 pixels plus 13 of vertical padding, which is
        /// 291. The minimum of 300 passed to CreateScrollablePage keeps a few pixels for the status
        /// row.
        /// </summary>
        private Control BuildCustomIndexPage()
        {
            return CreateScrollablePage(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(7, 7, 7, 6),
                Margin = Padding.Empty,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 40f),
                    new RowStyle(SizeType.Absolute, 38f),
                    new RowStyle(SizeType.Absolute, 46f),
                    new RowStyle(SizeType.Absolute, 116f),
                    new RowStyle(SizeType.Absolute, 38f),
                    new RowStyle(SizeType.Percent, 100f)
                },
                Controls =
                {
                    { CreateDescription(string.Empty,
                        "수식과 사용 밴드를 지정해 사용자 정의 분석 결과 생성", true), 0, 0 },
                    { BuildCustomFormulaRow(), 0, 1 },
                    { CreateCustomFormulaGuide(), 0, 2 },
                    { BuildBandInputs(customBandCombos), 0, 3 },
                    { BuildCustomCommandRow(), 0, 4 },
                    { customStatusValue, 0, 5 }
                }
            }, 300);
        }

        /// <summary>
        /// Same layout as the custom page without the guide row. Its fixed rows are 40+38+116+38 =
        /// 232 plus 13 padding, which is 245, so the 280 minimum leaves 35 pixels for the status
        /// row.
        /// </summary>
        private Control BuildBandOperationPage()
        {
            return CreateScrollablePage(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(7, 7, 7, 6),
                Margin = Padding.Empty,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 40f),
                    new RowStyle(SizeType.Absolute, 38f),
                    new RowStyle(SizeType.Absolute, 116f),
                    new RowStyle(SizeType.Absolute, 38f),
                    new RowStyle(SizeType.Percent, 100f)
                },
                Controls =
                {
                    { CreateDescription(string.Empty,
                        "사전 정의 수식에 밴드 번호를 지정해 분석 결과 생성", true), 0, 0 },
                    { BuildBandOperationFormulaRow(), 0, 1 },
                    { BuildBandInputs(bandOperationBandCombos), 0, 2 },
                    { BuildBandOperationCommandRow(), 0, 3 },
                    { bandOperationStatusValue, 0, 4 }
                }
            }, 280);
        }

        /// <summary>
        /// Fills the given array with new combos and lays them out two per row. Slot i goes to row
        /// i / 2 and column (i % 2) * 2, so A, B, C and D land at (0,0), (2,0), (0,1) and (2,1).
        /// The narrow middle column is only a gap.
        /// </summary>
        private Control BuildBandInputs(ComboBox[] targetCombos)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 3,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 2f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            for (int i = 0; i < targetCombos.Length; i++)
            {
                ComboBox combo = new LumetraComboBox
                {
                    Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = LumetraTheme.Titlebar,
                    ForeColor = LumetraTheme.Text,
                    Font = LumetraTypography.Body,
                    Margin = new Padding(0, 1, 2, 1),
                    ConstrainDropDownWidth = true
                };
                targetCombos[i] = combo;
                int row = i / 2;
                int column = (i % 2) * 2;
                table.Controls.Add(
                    CreateComboField(((char)('A' + i)).ToString() + " 밴드", combo),
                    column,
                    row);
            }
            return table;
        }

        private Control BuildBandOperationFormulaRow()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 13f),
                    new ColumnStyle(SizeType.Percent, 87f)
                },
                Controls =
                {
                    { CreateBandOperationLabel("연산 수식"), 0, 0 },
                    { bandOperationCombo, 1, 0 }
                }
            };
        }

        private Control BuildCustomFormulaRow()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 13f),
                    new ColumnStyle(SizeType.Percent, 87f)
                },
                Controls =
                {
                    { CreateBandOperationLabel("수식"), 0, 0 },
                    { customFormulaInput, 1, 0 }
                }
            };
        }

        private static Control CreateCustomFormulaGuide()
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = "입력 예: (A - B) / (A + B) · "
                    + "A, B, C, D는 아래에서 선택한 밴드를 의미합니다. "
                    + "괄호와 +, -, *, /를 사용할 수 있습니다.",
                BackColor = LumetraTheme.Panel,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.Body,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = Padding.Empty,
                Padding = new Padding(0, 0, 2, 0)
            };
        }

        private Control BuildCustomCommandRow()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 80f),
                    new ColumnStyle(SizeType.Percent, 100f),
                    new ColumnStyle(SizeType.Absolute, 108f)
                },
                Controls =
                {
                    { CreateBandOperationLabel("적용수식"), 0, 0 },
                    { customFormulaValue, 1, 0 },
                    { customCalculateButton, 2, 0 }
                }
            };
        }

        private Control BuildBandOperationCommandRow()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 80f),
                    new ColumnStyle(SizeType.Percent, 100f),
                    new ColumnStyle(SizeType.Absolute, 108f)
                },
                Controls =
                {
                    { CreateBandOperationLabel("적용수식"), 0, 0 },
                    { bandOperationFormulaValue, 1, 0 },
                    { bandOperationCalculateButton, 2, 0 }
                }
            };
        }

        /// <summary>
        /// Wraps a combo under a caption. It adds a 21-pixel cover docked over the combo's right
        /// edge, which hides the drop-down button area while the combo is disabled.
        /// </summary>
        private static Control CreateComboField(string title, ComboBox combo)
        {
            TableLayoutPanel field = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(2, 0, 2, 0),
                Padding = Padding.Empty,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 22f),
                    new RowStyle(SizeType.Percent, 100f)
                },
                Controls = { { CreateBandOperationLabel(title), 0, 0 } }
            };
            Panel comboHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            combo.Dock = DockStyle.Fill;
            comboHost.Controls.Add(combo);
            // The initial visibility comes from the combo's Enabled value at creation. Later
            // changes reach it only through VisualStateChanged, so a plain ComboBox would keep
            // this first value.
            Panel disabledButtonCover = new Panel
            {
                Dock = DockStyle.Right,
                Width = 21,
                BackColor = LumetraTheme.Titlebar,
                Margin = Padding.Empty,
                Visible = !combo.Enabled
            };
            comboHost.Controls.Add(disabledButtonCover);
            LumetraComboBox lumetraCombo = combo as LumetraComboBox;
            if (lumetraCombo != null)
            {
                // The host and its children are invalidated and then updated at once, so the cover
                // change is painted immediately instead of on the next idle paint.
                lumetraCombo.VisualStateChanged += delegate
                {
                    disabledButtonCover.Visible = !lumetraCombo.Enabled;
                    comboHost.Invalidate(true);
                    comboHost.Update();
                };
            }
            field.Controls.Add(comboHost, 0, 1);
            return field;
        }

        /// <summary>
        /// The order must match the index mapping in GetSelectedBandOperationKind, where entry 0 is
        /// Difference and entry 5 is GroupNormalizedDifference.
        /// </summary>
        private static string[] GetBandOperationLabels()
        {
            return new string[]
            {
                "밴드 차이 · A − B",
                "밴드 비율 · A / B",
                "정규화 차이 · (A − B) / (A + B + ε)",
                "밴드 평균 · (A + B) / 2",
                "중앙 밴드 대비 · A − (B + C) / 2",
                "그룹 정규화 차이 · 2그룹 4밴드"
            };
        }

        /// <summary>
        /// Builds a throwaway request with an empty name and dummy indices, only to read the
        /// formula text and the required band count of the chosen kind.
        /// </summary>
        private void UpdateBandOperationState()
        {
            LumetraBandOperationRequest preview = new LumetraBandOperationRequest(
                GetSelectedBandOperationKind(),
                string.Empty,
                new int[4]);
            bandOperationFormulaValue.Text = preview.Formula;
            for (int i = 0; i < bandOperationBandCombos.Length; i++)
            {
                // A picker is enabled only when commands are allowed, an image is loaded, and its
                // slot is among the first RequiredBandCount slots. For example, a kind needing two
                // bands enables A and B and disables C and D. RequestBandOperation relies on this
                // Enabled value.
                bandOperationBandCombos[i].Enabled =
                    bandOperationInteractionEnabled &&
                    bandOperationBandCount > 0 &&
                    i < preview.RequiredBandCount;
            }
            // Unlike the pickers, the button does not depend on the band count. With no image, a
            // click reaches RequestBandOperation, which reports the missing image instead.
            bandOperationCalculateButton.Enabled = bandOperationInteractionEnabled;
        }

        private void UpdateBasicIndexState()
        {
            calculateButton.Enabled = basicIndexInteractionEnabled;
        }

        /// <summary>
        /// Returns early if any of the three custom controls is still unassigned, which happens if
        /// it runs before the constructor has created them.
        /// </summary>
        private void UpdateCustomIndexState()
        {
            if (customFormulaInput == null || customFormulaValue == null || customCalculateButton == null)
                return;
            // Echoes the trimmed input as the applied formula. Nothing is parsed here, so invalid
            // text shows up only when a calculation is requested.
            customFormulaValue.Text = customFormulaInput.Text.Trim();
            bool hasBands = bandOperationBandCount > 0;
            for (int i = 0; i < customBandCombos.Length; i++)
            {
                ComboBox combo = customBandCombos[i];
                if (combo != null)
                    combo.Enabled = bandOperationInteractionEnabled && hasBands;
            }
            customCalculateButton.Enabled = bandOperationInteractionEnabled;
        }

        /// <summary>
        /// Collects the trimmed formula and one band index per slot, and hands them to
        /// LumetraCustomFormulaRequest. All four slots are always sent, whatever the formula uses.
        /// </summary>
        private void RequestCustomFormula()
        {
            if (bandOperationBandCount <= 0)
            {
                customStatusValue.Text = "영상을 열고 진행하세요.";
                return;
            }
            string formula = customFormulaInput.Text.Trim();
            int[] bandIndices = new int[customBandCombos.Length];
            for (int i = 0; i < customBandCombos.Length; i++)
                bandIndices[i] = customBandCombos[i] == null ? -1 : customBandCombos[i].SelectedIndex;
            // The try covers both the request constructor and the event handlers. An exception
            // from either is shown in the status after the prefix, replacing the preparing text.
            try
            {
                LumetraCustomFormulaRequest request = new LumetraCustomFormulaRequest(formula, bandIndices);
                // Set before the event is raised, so a handler that calls SetCustomFormulaStatus
                // synchronously overwrites it with its own result.
                customStatusValue.Text = "계산 준비 중...";
                CustomFormulaRequested?.Invoke(request);
            }
            catch (Exception ex)
            {
                customStatusValue.Text = "수식 확인 필요 · " + ex.Message;
            }
        }

        /// <summary>
        /// Wraps a page table in an AutoScroll host. The table is docked to the top and kept at
        /// least minimumHeight tall. For example, a host 220 pixels tall with a minimum of 300
        /// gives a 300-pixel table and a scroll bar. A host 500 tall stretches the table to 500.
        /// </summary>
        private static Control CreateScrollablePage(TableLayoutPanel content, int minimumHeight)
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Panel,
                AutoScroll = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            content.Dock = DockStyle.Top;
            content.MinimumSize = new Size(0, minimumHeight);
            Action updateHeight = delegate
            {
                // The scrollable viewport can be shorter or taller than the page's
                // design height. Keep the page fill-only so the window edge maps to
                // the last actionable row in either direction.
                content.Height = Math.Max(minimumHeight, host.ClientSize.Height);
            };
            host.SizeChanged += delegate { updateHeight(); };
            host.Controls.Add(content);
            // Run once right away because SizeChanged fires only on later resizes.
            updateHeight();
            return host;
        }

        /// <summary>
        /// Maps the combo position to an operation kind. Index 0, and -1 when nothing is selected,
        /// both fall to Difference.
        /// </summary>
        private LumetraBandOperationKind GetSelectedBandOperationKind()
        {
            switch (bandOperationCombo.SelectedIndex)
            {
                case 1: return LumetraBandOperationKind.Ratio;
                case 2: return LumetraBandOperationKind.NormalizedDifference;
                case 3: return LumetraBandOperationKind.Average;
                case 4: return LumetraBandOperationKind.CenterContrast;
                case 5: return LumetraBandOperationKind.GroupNormalizedDifference;
                default: return LumetraBandOperationKind.Difference;
            }
        }

        /// <summary>
        /// The band indices come from the enabled pickers, in slot order, up to the kind's
        /// RequiredBandCount. The formula text comes from a throwaway request of the same kind.
        /// </summary>
        private void RequestBandOperation()
        {
            LumetraBandOperationKind kind = GetSelectedBandOperationKind();
            LumetraBandOperationRequest metadata = new LumetraBandOperationRequest(
                kind,
                string.Empty,
                new int[4]);
            int[] bandIndices = new int[metadata.RequiredBandCount];
            for (int i = 0; i < bandIndices.Length; i++)
            {
                // A disabled picker also stops the request. This covers a missing image, commands
                // not allowed, or a picker outside the kind's required count, and in every case
                // the same message is shown.
                if (bandOperationBandCombos[i] == null ||
                    !bandOperationBandCombos[i].Enabled ||
                    bandOperationBandCombos[i].SelectedIndex < 0)
                {
                    bandOperationStatusValue.Text = "영상을 열고 진행하세요.";
                    return;
                }
                bandIndices[i] = bandOperationBandCombos[i].SelectedIndex;
            }
            bandOperationStatusValue.Text = "계산 준비 중...";
            // A new request is built from the chosen kind, the formula from the throwaway request,
            // and only the collected indices. Its index array is therefore RequiredBandCount long,
            // not four.
            BandOperationRequested?.Invoke(
                new LumetraBandOperationRequest(kind, metadata.Formula, bandIndices));
        }

        /// <summary>
        /// Builds a read-only, single-row-selection grid with two columns (code and use). Each row
        /// carries its BasicIndexDefinition in Tag, which the selection handler reads back.
        /// </summary>
        private DataGridView CreateIndexGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = LumetraTheme.Panel,
                BorderStyle = BorderStyle.FixedSingle,
                GridColor = LumetraTheme.Border,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeight = 28,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ScrollBars = ScrollBars.Vertical,
                RowTemplate = { Height = 38 }
            };
            // Attached before any column is added, so both columns become not sortable and the row
            // order stays the definition order.
            grid.ColumnAdded += delegate(object sender, DataGridViewColumnEventArgs e)
            {
                e.Column.SortMode = DataGridViewColumnSortMode.NotSortable;
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = LumetraTheme.Panel,
                ForeColor = LumetraTheme.Text,
                SelectionBackColor = LumetraTheme.Hover,
                SelectionForeColor = Color.White,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Font = LumetraTypography.TableBody,
                Padding = new Padding(5, 0, 3, 0)
            };
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(7, 38, 58);
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Font = LumetraTypography.TableHeader
            };
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Index", HeaderText = "항목", FillWeight = 42f, MinimumWidth = 58 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Use", HeaderText = "용도", FillWeight = 94f, MinimumWidth = 88 });
            grid.Columns[0].DefaultCellStyle.Font = LumetraTypography.TableHeader;
            // Selecting a row sends its Tag to SelectDefinition. A row without a definition Tag
            // gives null, which SelectDefinition ignores.
            grid.SelectionChanged += delegate
            {
                if (grid.CurrentRow != null)
                    SelectDefinition(grid.CurrentRow.Tag as BasicIndexDefinition);
            };
            // The grid is passed in directly because the indexGrid field is not assigned until
            // this method returns.
            PopulateIndexGrid(grid);
            return grid;
        }

        private void PopulateIndexGrid()
        {
            PopulateIndexGrid(indexGrid);
        }

        /// <summary>
        /// Rebuilds every row from definitions in list order, so the row index and the list index
        /// of a definition are the same. The first row is then selected.
        /// </summary>
        private void PopulateIndexGrid(DataGridView grid)
        {
            if (grid == null)
                return;
            grid.Rows.Clear();
            foreach (BasicIndexDefinition definition in definitions)
            {
                int row = grid.Rows.Add(definition.Name, definition.Use);
                grid.Rows[row].Tag = definition;
            }
            if (grid.Rows.Count > 0)
                grid.Rows[0].Selected = true;
        }

        /// <summary>
        /// Copies the definition's texts into the detail labels. The wrap labels' TextChanged
        /// handlers then schedule a relayout for the new text lengths.
        /// </summary>
        private void SelectDefinition(BasicIndexDefinition definition)
        {
            if (definition == null)
                return;
            selectedDefinition = definition;
            selectedName.Text = definition.DisplayName;
            definitionValue.Text = definition.Definition;
            useValue.Text = definition.Use;
            formulaValue.Text = definition.Formula;
            targetWavelengthValue.Text = "목표 파장 · " + definition.Wavelengths;
            // The status is reset on every selection, so a status shown for the previous index
            // does not carry over.
            statusValue.Text = "계산 전 · 파장 확인 필요";
        }

        private static Control CreateDescription(string title, string text)
        {
            return CreateDescription(title, text, false);
        }

        /// <summary>
        /// Two-column strip of a title and a text. When emphasizeText is true, the title column is
        /// 0 pixels wide, the title is hidden, and the text uses the heading font and normal text
        /// color.
        /// </summary>
        private static Control CreateDescription(string title, string text, bool emphasizeText)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 2,
                Padding = new Padding(8, 2, 8, 2),
                Margin = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, emphasizeText ? 0f : 85f),
                    new ColumnStyle(SizeType.Percent, 100f)
                },
                Controls =
                {
                    { new Label
                        {
                            Dock = DockStyle.Fill,
                            Text = title,
                            ForeColor = LumetraTheme.Text,
                            Font = LumetraTypography.FieldLabel,
                            TextAlign = ContentAlignment.MiddleLeft
                        }, 0, 0 },
                    { new Label
                        {
                            Dock = DockStyle.Fill,
                            Text = text,
                            ForeColor = emphasizeText ? LumetraTheme.Text : LumetraTheme.MutedText,
                            Font = emphasizeText ? LumetraTypography.PanelHeading : LumetraTypography.BodySmall,
                            TextAlign = ContentAlignment.MiddleLeft,
                            AutoEllipsis = true
                        }, 1, 0 }
                }
            };
        }

        /// <summary>
        /// Stacks a caption above a value in an auto-sized table. A Label value is registered for
        /// width wrapping. Other controls, such as the formula block, must register their own
        /// labels.
        /// </summary>
        private Control CreateDetailField(string title, Control value)
        {
            TableLayoutPanel field = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = LumetraTheme.Titlebar,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 3),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
                RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) }
            };
            field.Controls.Add(new Label
            {
                AutoSize = true,
                Text = title,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.FieldLabel,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            }, 0, 0);
            field.Controls.Add(value, 0, 1);
            Label label = value as Label;
            if (label != null)
                RegisterDetailWrapLabel(label);
            return field;
        }

        /// <summary>
        /// Switches a label to grow-to-fit with no ellipsis, so a MaximumSize width makes it wrap.
        /// The Contains check keeps a label from getting a second TextChanged handler.
        /// </summary>
        private void RegisterDetailWrapLabel(Label label)
        {
            if (label == null || detailWrapLabels.Contains(label))
                return;
            label.AutoSize = true;
            label.AutoEllipsis = false;
            label.Margin = Padding.Empty;
            detailWrapLabels.Add(label);
            label.TextChanged += delegate { ScheduleDetailLayout(); };
        }

        /// <summary>
        /// Posts at most one layout pass at a time. It returns early when the host is missing,
        /// disposed or has no handle, because BeginInvoke needs a handle.
        /// </summary>
        private void ScheduleDetailLayout()
        {
            if (detailScrollHost == null || detailScrollHost.IsDisposed ||
                !detailScrollHost.IsHandleCreated || detailLayoutPending)
            {
                return;
            }
            detailLayoutPending = true;
            try
            {
                // Label.Text can be set while the control is still being designed
                // or created. Coalescing layout avoids blocking that creation and
                // lets every pending label finish its measurement in one pass.
                detailScrollHost.BeginInvoke(new MethodInvoker(delegate
                {
                    // The flag is cleared before the work starts, so a text or size change made
                    // during this pass can post a new one.
                    detailLayoutPending = false;
                    if (detailScrollHost == null || detailScrollHost.IsDisposed ||
                        detailPanel == null || detailPanel.IsDisposed)
                    {
                        return;
                    }
                    UpdateDetailWrapWidths();
                    detailPanel.PerformLayout();
                    UpdateDetailScrollExtent();
                }));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke failed, so no callback will ever clear the flag. It is cleared here
                // so later changes can schedule again.
                detailLayoutPending = false;
            }
        }

        /// <summary>
        /// Matches the content width to the viewport and caps each wrap label's width. A Height of
        /// 0 in MaximumSize leaves the height unbounded.
        /// </summary>
        private void UpdateDetailWrapWidths()
        {
            if (detailPanel == null || detailPanel.IsDisposed ||
                detailScrollHost == null || detailScrollHost.IsDisposed)
            {
                return;
            }
            int viewportWidth = Math.Max(1, detailScrollHost.ClientSize.Width);
            if (detailPanel.Width != viewportWidth)
                detailPanel.Width = viewportWidth;
            // Example: a 300-pixel viewport minus 16 of padding and 4 spare gives 284. A 50-pixel
            // viewport would give 30, so the floor of 80 applies.
            int contentWidth = Math.Max(
                80,
                viewportWidth - detailPanel.Padding.Horizontal - 4);
            foreach (Label label in detailWrapLabels)
            {
                if (label.MaximumSize.Width != contentWidth)
                    label.MaximumSize = new Size(contentWidth, 0);
            }
        }

        /// <summary>
        /// Grows the content to its preferred height at the current width and sets the host's
        /// vertical scroll extent. A width of 0 in AutoScrollMinSize means only vertical scrolling
        /// is requested.
        /// </summary>
        private void UpdateDetailScrollExtent()
        {
            if (detailScrollHost == null || detailScrollHost.IsDisposed ||
                detailPanel == null || detailPanel.IsDisposed)
            {
                return;
            }
            // AutoScrollMinSize can feed back into the scroll host's client width.
            // Size the content explicitly and only ask the host to scroll when the
            // needed height has actually changed.
            int desiredHeight = Math.Max(
                detailPanel.Height,
                detailPanel.GetPreferredSize(new Size(detailPanel.Width, 0)).Height);
            // The height only ever grows here. For example, content 400 tall whose preferred
            // height is now 320 keeps 400, while a preferred height of 520 raises it to 520 and
            // sets a 520-pixel scroll extent.
            if (detailPanel.Height != desiredHeight)
                detailPanel.Height = desiredHeight;
            Size desiredScrollSize = new Size(0, desiredHeight);
            if (detailScrollHost.AutoScrollMinSize != desiredScrollSize)
                detailScrollHost.AutoScrollMinSize = desiredScrollSize;
        }

        private static Label CreateDetailValue(bool formula = false)
        {
            return new Label
            {
                AutoSize = true,
                ForeColor = LumetraTheme.Text,
                Font = formula ? LumetraTypography.Formula : LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.TopLeft
            };
        }

        /// <summary>
        /// Puts the formula and its target wavelengths in one top-down stack inside the formula
        /// field. Both labels are registered here because CreateDetailField registers only Label
        /// values.
        /// </summary>
        private Control CreateFormulaDetailValue()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = LumetraTheme.Titlebar,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            RegisterDetailWrapLabel(formulaValue);
            RegisterDetailWrapLabel(targetWavelengthValue);
            panel.Controls.Add(formulaValue);
            panel.Controls.Add(targetWavelengthValue);
            return panel;
        }

        private static Label CreateTargetWavelengthLabel()
        {
            return new Label
            {
                AutoSize = true,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.BodySmall,
                TextAlign = ContentAlignment.TopLeft
            };
        }

        private static Label CreateTitleLabel()
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = LumetraTheme.AccentLight,
                Font = LumetraTypography.FeatureTitle,
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = false
            };
        }

        private static Label CreateBandOperationLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = LumetraTheme.MutedText,
                Font = LumetraTypography.PanelHeading,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 4, 0)
            };
        }

        private static LumetraFlatButton CreateActionButton(string text)
        {
            return new LumetraFlatButton
            {
                Text = text,
                Height = 30,
                BackColor = LumetraTheme.Accent,
                ForeColor = LumetraTheme.Text,
                Font = LumetraTypography.PrimaryAction,
                CornerRadius = 5,
                TabStop = false,
                FlatAppearance = { BorderColor = LumetraTheme.AccentLight, MouseOverBackColor = LumetraTheme.Hover }
            };
        }

        /// <summary>
        /// An ItemSize of 0 by 1 with fixed sizing shrinks the tab headers to a one-pixel strip, so
        /// the tab headers give no visible page switching.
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

        private static TabPage CreatePage(string title)
        {
            return new TabPage(title) { BackColor = LumetraTheme.Panel, ForeColor = LumetraTheme.Text, Padding = Padding.Empty };
        }

        /// <summary>
        /// The array order sets the grid rows and the first selection. Each Name must match one of
        /// the checks in FullName to get a long title.
        /// </summary>
        private static IEnumerable<BasicIndexDefinition> CreateDefinitions()
        {
            // Alphanumeric project codes stay immutable; longer common names identify the index to the user.
            return new[]
            {
                new BasicIndexDefinition("NDVI", "식생", "식생의 녹색도와 활력", "식생 활력", "(NIR − Red) / (NIR + Red)", "Red 670 nm / NIR 860 nm"),
                new BasicIndexDefinition("GNDVI", "식생", "녹색대역 기반 엽록소 반응", "엽록소·질소", "(NIR − Green) / (NIR + Green)", "Green 550 nm / NIR 860 nm"),
                new BasicIndexDefinition("NDRE", "식생", "적색 경계 기반 작물 생육 반응", "작물 질소·생육", "(NIR − Red-edge) / (NIR + Red-edge)", "Red-edge 720 nm / NIR 790 nm"),
                new BasicIndexDefinition("SAVI", "식생", "토양 배경 영향을 보정한 식생 지수", "토양 배경 보정", "1.5 × (NIR − Red) / (NIR + Red + 0.5)", "Red 670 nm / NIR 860 nm"),
                new BasicIndexDefinition("EVI2", "식생", "고밀도 식생의 포화와 배경 영향을 줄인 2밴드 식생 지수", "고밀도 식생 활력", "2.5 × (NIR − Red) / (NIR + 2.4 × Red + 1)", "Red 690 nm / NIR 860 nm"),
                new BasicIndexDefinition("PRI", "식생", "광화학 반사 반응 기반의 식생 스트레스 지수", "광합성 효율·스트레스", "(Green 531 − Green 570) / (Green 531 + Green 570)", "Green 531 nm / Green 570 nm"),
                new BasicIndexDefinition("MCARI", "식생", "엽록소 흡수 반응을 강조한 지수", "엽록소 반응", "[(Red-edge − Red) − 0.2 × (Red-edge − Green)] × (Red-edge / Red)", "Green 550 / Red 670 / Red-edge 700 nm"),
                new BasicIndexDefinition("WBI", "수분", "970 nm 수분 흡수대 기반의 비율 지수", "식생 수분", "NIR 900 / Water band 970", "NIR 900 nm / Water band 970 nm"),
                new BasicIndexDefinition("WAI1450", "수분", "1450 nm 수분 흡수대 기반의 반사율 비율", "수분 함량", "NIR reference 1300 / Water band 1450", "NIR 1300 nm / Water band 1450 nm"),
                new BasicIndexDefinition("NDNI", "식생", "1510/1680 nm 질소 흡수 반응 지수", "질소 반응", "[ln(1/SWIR 1510) − ln(1/SWIR 1680)] / [ln(1/SWIR 1510) + ln(1/SWIR 1680)]", "SWIR 1510 nm / SWIR 1680 nm"),
                new BasicIndexDefinition("CMI", "지질", "2.2 µm 점토 광물 흡수대 반응", "점토 광물", "(SWIR 2165 × SWIR 2260) / (SWIR 2205 × SWIR 2205)", "SWIR 2165 / 2205 / 2260 nm")
            };
        }

        /// <summary>
        /// Immutable description of one index. The text fields are only shown in the grid and
        /// detail view, and only Name leaves the panel.
        /// </summary>
        private sealed class BasicIndexDefinition
        {
            internal BasicIndexDefinition(string name, string category, string definition, string use, string formula, string wavelengths)
            {
                Name = name;
                Category = category;
                Definition = definition;
                Use = use;
                Formula = formula;
                Wavelengths = wavelengths;
            }

            internal string Name { get; private set; }
            /// <summary>
            /// Example: NDVI shows as "NDVI (Normalized Difference Vegetation Index)". An unknown
            /// code X would show as "X (X)".
            /// </summary>
            internal string DisplayName { get { return Name + " (" + FullName + ")"; } }
            internal string FullName
            {
                get
                {
                    // The comparisons are exact and case-sensitive, so a code in different case
                    // falls through to Name.
                    if (Name == "NDVI") return "Normalized Difference Vegetation Index";
                    if (Name == "GNDVI") return "Green Normalized Difference Vegetation Index";
                    if (Name == "NDRE") return "Normalized Difference Red Edge Index";
                    if (Name == "SAVI") return "Soil Adjusted Vegetation Index";
                    if (Name == "EVI2") return "Two-band Enhanced Vegetation Index";
                    if (Name == "PRI") return "Photochemical Reflectance Index";
                    if (Name == "MCARI") return "Modified Chlorophyll Absorption Ratio Index";
                    if (Name == "WBI") return "Water Band Index";
                    if (Name == "WAI1450") return "Water Absorption Ratio (1300/1450 nm)";
                    if (Name == "NDNI") return "Normalized Difference Nitrogen Index";
                    if (Name == "CMI") return "Clay Mineral Index";
                    return Name;
                }
            }
            internal string Category { get; private set; }
            internal string Definition { get; private set; }
            internal string Use { get; private set; }
            internal string Formula { get; private set; }
            internal string Wavelengths { get; private set; }
        }
    }
}
