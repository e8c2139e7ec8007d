/*
 * Builds the spreadsheet workspace's whole visual tree in code and keeps references to the
 * controls that other parts of the class read or update. InitializeComponent creates a five-row
 * root grid and calls one builder per row. Each builder creates its controls, places them in a
 * grid cell, wires events to the class's handlers, and registers the interactive ones in a shared
 * name scope through Named. The static helpers at the end give ribbon tabs, buttons, toggles and
 * brushes a uniform shape and style class. The scope is attached to the control and completed only
 * after every builder has run.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DaldeTix.Mac.UI.Controls;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class ExcelWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// Every field below is null until InitializeComponent runs the builders that assign it, so no
    /// handler or member may touch them before then.
    /// </summary>
    private ComboBox FontFamilyCombo = null!;
    private ComboBox FontSizeCombo = null!;
    private ColorPickerButton FillColorBtn = null!;
    private ColorPickerButton TextColorBtn = null!;
    private ComboBox NumFmtCombo = null!;
    private ToggleButton ViewNormalBtn = null!;
    private ToggleButton ViewPageLayoutBtn = null!;
    private ToggleButton ViewPageBreakBtn = null!;
    private ToggleButton GridLinesToggle = null!;
    private ToggleButton FormulaBarToggle = null!;
    private StackPanel AddinButtonsPanel = null!;
    private Border FormulaBarRow = null!;
    private TextBox NameBox = null!;
    private TextBox FormulaBarBox = null!;
    private Border SheetAreaContainer = null!;
    private Border PageLayoutHeaderBanner = null!;
    private SpreadsheetGridControl GridControl = null!;
    private OfficeAddinHostPane AddinHostPane = null!;
    private StackPanel SheetTabsPanel = null!;
    private BackstageView Backstage = null!;
    private TextBlock StatusText = null!;
    private TextBlock SelectionSummaryText = null!;
    private Slider ZoomSlider = null!;
    private TextBlock ZoomLabel = null!;

    /// <summary>
    /// Uses a single NameScope for the whole tree, so every name passed to Named must be distinct
    /// across all the builders.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Background = Solid(0xFFF3F3F3);
        Resources["RibbonAccentBrush"] = Solid(0xFF107C41);

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,30,26") };
        Content = root;

        root.Children.Add(BuildRibbon(scope));
        root.Children.Add(BuildFormulaBar(scope));
        root.Children.Add(BuildSheetArea(scope));
        root.Children.Add(BuildSheetTabBar(scope));
        root.Children.Add(BuildBackstage(scope));
        root.Children.Add(BuildStatusBar(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Produces row 0: a fixed file button in an Auto column and the tab strip filling the rest.
    /// </summary>
    private Control BuildRibbon(INameScope scope)
    {
        var ribbonRow = new Grid
        {
            Background = Solid(0xFFF3F3F3),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        Grid.SetRow(ribbonRow, 0);

        var fileButton = new Button
        {
            Content = "ファイル",
            Background = Solid(0xFF107C41),
            Foreground = Solid(0xFFFFFFFF),
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(16, 6),
            Margin = new Thickness(6, 3, 4, 0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(fileButton, 0);
        // The file button opens the backstage overlay built by BuildBackstage, not a ribbon tab.
        fileButton.Click += OnOpenBackstageClick;
        ribbonRow.Children.Add(fileButton);

        var tabs = new TabControl { Classes = { "ribbon-tabs" } };
        Grid.SetColumn(tabs, 1);

        // Only the home tab is wrapped in a horizontal ScrollViewer, because its groups are wide.
        // Vertical scrolling is disabled so the ribbon height stays fixed by its content.
        tabs.Items.Add(RibbonTab("ホーム", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = BuildHomeGroups(scope)
        }));

        tabs.Items.Add(RibbonTab("挿入", RibbonPanel(
            RibbonButton("縦棒グラフ", OnInsertColumnChart),
            RibbonButton("折れ線グラフ", OnInsertLineChart),
            RibbonButton("円グラフ", OnInsertPieChart),
            VerticalRule(),
            RibbonButton("ピボットテーブル作成", OnInsertPivotClick),
            RibbonButton("コメント追加...", OnAddCommentClick))));

        // Built separately so its margin can be set before it is passed into the panel.
        // RibbonButton itself sets no margin.
        var autoSumButton = RibbonButton("Σ オートSUM", OnAutoSumClick);
        autoSumButton.Margin = new Thickness(6, 0);
        // The fx button here and the fx button in the formula bar share the OnOpenInsertFunction
        // handler.
        tabs.Items.Add(RibbonTab("数式", RibbonPanel(
            RibbonButton("fx 関数の挿入...", OnOpenInsertFunction, "ribbon-accent"),
            autoSumButton,
            RibbonButton("シート再計算 (F9)", OnRecalcClick))));

        tabs.Items.Add(RibbonTab("データ", RibbonPanel(
            RibbonButton("昇順並び替え (A→Z)", OnSortAscClick),
            RibbonButton("降順並び替え (Z→A)", OnSortDescClick),
            VerticalRule(),
            RibbonButton("条件付き書式: データバー", OnAddDataBarClick),
            RibbonButton("入力規則...", OnAddValidationClick))));

        // The view toggles are stored in fields because their IsChecked state must be read or
        // changed later. Normal starts checked and the other two start unchecked.
        ViewNormalBtn = RibbonToggle(scope, "ViewNormalBtn", "標準", true, OnViewNormalClick);
        ViewPageLayoutBtn = RibbonToggle(scope, "ViewPageLayoutBtn", "ページ レイアウト", false, OnViewPageLayoutClick);
        ViewPageBreakBtn = RibbonToggle(scope, "ViewPageBreakBtn", "改ページ プレビュー", false, OnViewPageBreakClick);
        // Grid lines and the formula bar both start checked, which matches the initial state of
        // the grid and the visible formula bar row.
        GridLinesToggle = RibbonToggle(scope, "GridLinesToggle", "目盛線", true, OnToggleGridLines);
        FormulaBarToggle = RibbonToggle(scope, "FormulaBarToggle", "数式バー", true, OnToggleFormulaBar);
        tabs.Items.Add(RibbonTab("表示", RibbonPanel(
            ViewNormalBtn,
            ViewPageLayoutBtn,
            ViewPageBreakBtn,
            VerticalRule(),
            GridLinesToggle,
            FormulaBarToggle,
            VerticalRule(),
            RibbonButton("ウィンドウ枠の固定", OnFreezePanesClick),
            RibbonButton("固定解除", OnUnfreezePanesClick),
            VerticalRule(),
            RibbonButton("印刷 (プレビュー)...", OnPrintClick))));

        var runMacroButton = RibbonButton("マクロ実行", OnRunFirstMacroClick);
        runMacroButton.Margin = new Thickness(8, 0, 0, 0);
        tabs.Items.Add(RibbonTab("開発 (VBA)", RibbonPanel(
            RibbonButton("Visual Basic エディタ (⌥F11)", OnOpenVbaIdeClick, "ribbon-accent"),
            runMacroButton)));

        // Uses the "ribbon-accent" class instead of the default button class, and its right margin
        // separates it from the rule that follows.
        var addinManagerButton = RibbonButton("アドインの管理...", OnAddinManagerClick, "ribbon-accent");
        addinManagerButton.Margin = new Thickness(0, 0, 8, 0);
        // AddinButtonsPanel starts with no children. It is named and kept in a field so buttons
        // can be inserted into it after layout.
        AddinButtonsPanel = Named(scope, "AddinButtonsPanel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        });
        tabs.Items.Add(RibbonTab("アドイン", RibbonPanel(
            addinManagerButton,
            VerticalRule(),
            AddinButtonsPanel)));

        ribbonRow.Children.Add(tabs);
        return ribbonRow;
    }

    /// <summary>
    /// Returns the home tab's content: a horizontal strip of groups split by vertical rules, with
    /// file commands, font settings, alignment and number formats, and an add-in shortcut.
    /// </summary>
    private Control BuildHomeGroups(INameScope scope)
    {
        var homePanel = new StackPanel { Orientation = Orientation.Horizontal };

        homePanel.Children.Add(RibbonPanel(
            RibbonButton("新規", OnNewClick),
            RibbonButton("開く", OnOpenClick),
            RibbonButton("保存", OnSaveClick)));

        homePanel.Children.Add(VerticalRule());

        // SelectedIndex is set inside the initializer, before SelectionChanged is subscribed two
        // lines below, so the initial selection does not trigger OnFontFamilyChanged.
        FontFamilyCombo = Named(scope, "FontFamilyCombo", new ComboBox
        {
            Width = 125,
            Classes = { "ribbon-combo" },
            Margin = new Thickness(0, 0, 4, 0),
            Items =
            {
                new ComboBoxItem { Content = "Hiragino Sans" },
                new ComboBoxItem { Content = "Hiragino Mincho ProN" },
                new ComboBoxItem { Content = "Yu Gothic UI" },
                new ComboBoxItem { Content = "Helvetica Neue" },
                new ComboBoxItem { Content = "Arial" }
            },
            SelectedIndex = 0
        });
        FontFamilyCombo.SelectionChanged += OnFontFamilyChanged;

        // Index 2 selects the "11" item as the starting size. The same
        // initializer-before-subscription order keeps OnFontSizeChanged from firing during
        // construction.
        FontSizeCombo = Named(scope, "FontSizeCombo", new ComboBox
        {
            Width = 58,
            Classes = { "ribbon-combo" },
            Items =
            {
                new ComboBoxItem { Content = "9" },
                new ComboBoxItem { Content = "10" },
                new ComboBoxItem { Content = "11" },
                new ComboBoxItem { Content = "12" },
                new ComboBoxItem { Content = "14" },
                new ComboBoxItem { Content = "18" },
                new ComboBoxItem { Content = "22" }
            },
            SelectedIndex = 2
        });
        FontSizeCombo.SelectionChanged += OnFontSizeChanged;

        var boldButton = RibbonButton("B", OnToggleBold);
        boldButton.FontWeight = FontWeight.Bold;
        boldButton.Width = 28;

        var italicButton = RibbonButton("I", OnToggleItalic);
        italicButton.FontStyle = FontStyle.Italic;
        italicButton.Width = 28;

        var underlineButton = RibbonButton("U", OnToggleUnderline);
        underlineButton.Width = 28;

        var borderGridButton = RibbonButton("格子", OnBorderGridClick);
        ToolTip.SetTip(borderGridButton, "選択範囲に全罫線");

        // The starting hex values set what each picker shows first. Selections are reported
        // through ColorSelected rather than by reading the property.
        FillColorBtn = Named(scope, "FillColorBtn", new ColorPickerButton
        {
            LabelText = "背景",
            SelectedColorHex = "FFF2CC"
        });
        FillColorBtn.ColorSelected += OnFillColorSelected;

        TextColorBtn = Named(scope, "TextColorBtn", new ColorPickerButton
        {
            LabelText = "A",
            SelectedColorHex = "000000"
        });
        TextColorBtn.ColorSelected += OnTextColorSelected;

        // Stacks the font group in two rows: family and size combos on top, and the style, border
        // and colour buttons below.
        homePanel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 4),
                    Children = { FontFamilyCombo, FontSizeCombo }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        boldButton,
                        italicButton,
                        underlineButton,
                        borderGridButton,
                        RibbonButton("枠線なし", OnBorderClearClick),
                        FillColorBtn,
                        TextColorBtn
                    }
                }
            }
        });

        homePanel.Children.Add(VerticalRule());

        // Each item's Tag holds the number-format code, and Content is only the visible label, so
        // a handler can apply the selected format by reading Tag. The whole format code stays in
        // one string, including the embedded quoted literals in the era-date item.
        NumFmtCombo = Named(scope, "NumFmtCombo", new ComboBox
        {
            Width = 148,
            Classes = { "ribbon-combo" },
            Items =
            {
                new ComboBoxItem { Content = "標準", Tag = "" },
                new ComboBoxItem { Content = "数値 (#,##0)", Tag = "#,##0" },
                new ComboBoxItem { Content = "通貨 (¥#,##0)", Tag = "¥#,##0" },
                new ComboBoxItem { Content = "パーセント (0.0%)", Tag = "0.0%" },
                new ComboBoxItem { Content = "日付 (yyyy/mm/dd)", Tag = "yyyy/mm/dd" },
                new ComboBoxItem { Content = "和暦 (令和○年)", Tag = "ggge\"年\"m\"月\"d\"日\"" },
                new ComboBoxItem { Content = "時刻 ([h]:mm:ss)", Tag = "[h]:mm:ss" }
            },
            SelectedIndex = 0
        });
        // Subscribed after SelectedIndex is set to 0, so building the combo does not apply a
        // format.
        NumFmtCombo.SelectionChanged += OnNumFmtChanged;

        var findReplaceButton = RibbonButton("検索/置換", OnOpenFindReplace);
        findReplaceButton.Margin = new Thickness(4, 0, 0, 0);

        // Second two-row group: alignment, wrap and merge buttons on top, and the number-format
        // combo with find/replace below.
        homePanel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 4),
                    Children =
                    {
                        RibbonButton("左", OnAlignLeft),
                        RibbonButton("中央", OnAlignCenter),
                        RibbonButton("右", OnAlignRight),
                        RibbonButton("折り返す", OnToggleWrapText),
                        RibbonButton("セル結合", OnMergeCellsClick),
                        RibbonButton("解除", OnUnmergeCellsClick)
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { NumFmtCombo, findReplaceButton }
                }
            }
        });

        homePanel.Children.Add(VerticalRule());

        // Opens the same add-in manager as the button on the add-in tab.
        var addinButton = RibbonButton("アドイン", OnAddinManagerClick);
        addinButton.VerticalAlignment = VerticalAlignment.Center;
        addinButton.Padding = new Thickness(10, 6);
        ToolTip.SetTip(addinButton, "Officeアドインの管理・起動");
        homePanel.Children.Add(addinButton);

        return homePanel;
    }

    /// <summary>
    /// Builds row 1. The outer Border is both the returned element and the FormulaBarRow field, so
    /// hiding that field removes the whole bar, and the Auto row collapses to zero height.
    /// </summary>
    private Control BuildFormulaBar(INameScope scope)
    {
        FormulaBarRow = Named(scope, "FormulaBarRow", new Border
        {
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFE5E7EB),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 4)
        });
        Grid.SetRow(FormulaBarRow, 1);

        // The fixed 78-pixel column holds the name box, the Auto column holds the fx button, and
        // the star column lets the formula text box take all remaining width.
        var formulaGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("78,Auto,*") };
        FormulaBarRow.Child = formulaGrid;

        // Starts showing "A1" as the initial cell reference. Enter-key handling and navigation are
        // left to OnNameBoxKeyDown.
        NameBox = Named(scope, "NameBox", new TextBox
        {
            Text = "A1",
            Height = 26,
            Padding = new Thickness(6, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = Solid(0xFFD1D5DB)
        });
        Grid.SetColumn(NameBox, 0);
        NameBox.KeyDown += OnNameBoxKeyDown;
        formulaGrid.Children.Add(NameBox);

        var insertFunctionButton = new Button
        {
            Content = "fx",
            Width = 32,
            Height = 26,
            Margin = new Thickness(6, 0),
            FontStyle = FontStyle.Italic,
            FontWeight = FontWeight.Bold,
            Foreground = Solid(0xFF107C41),
            Background = Solid(0xFFF9FAFB),
            BorderBrush = Solid(0xFFD1D5DB),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(insertFunctionButton, 1);
        insertFunctionButton.Click += OnOpenInsertFunction;
        ToolTip.SetTip(insertFunctionButton, "関数の挿入");
        formulaGrid.Children.Add(insertFunctionButton);

        // A monospaced font keeps formula characters aligned. Edits are committed through
        // OnFormulaBarKeyDown, not by a text-changed event.
        FormulaBarBox = Named(scope, "FormulaBarBox", new TextBox
        {
            Height = 26,
            Padding = new Thickness(6, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Menlo"),
            BorderBrush = Solid(0xFFD1D5DB)
        });
        Grid.SetColumn(FormulaBarBox, 2);
        FormulaBarBox.KeyDown += OnFormulaBarKeyDown;
        formulaGrid.Children.Add(FormulaBarBox);

        return FormulaBarRow;
    }

    /// <summary>
    /// Builds row 2: the sheet on the left in a star column, and the add-in pane on the right in an
    /// Auto column that takes no width while the pane is hidden.
    /// </summary>
    private Control BuildSheetArea(INameScope scope)
    {
        var sheetRow = new Grid
        {
            Background = Solid(0xFFE9EAED),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetRow(sheetRow, 2);

        SheetAreaContainer = Named(scope, "SheetAreaContainer", new Border
        {
            Background = Solid(0xFFE9EAED)
        });
        Grid.SetColumn(SheetAreaContainer, 0);

        // The inner grid puts the page-layout banner in an Auto row above the grid control. While
        // the banner is hidden, that row has no height and the grid control fills the whole area.
        var sheetArea = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        SheetAreaContainer.Child = sheetArea;

        PageLayoutHeaderBanner = Named(scope, "PageLayoutHeaderBanner", new Border
        {
            IsVisible = false,
            Background = Solid(0xFFEFF6FF),
            BorderBrush = Solid(0xFFBFDBFE),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 6),
            Child = new TextBlock
            {
                Text = "ページ レイアウト表示 — ヘッダー領域 (A4 印刷プレビュー)",
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = Solid(0xFF1E40AF),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        });
        Grid.SetRow(PageLayoutHeaderBanner, 0);
        sheetArea.Children.Add(PageLayoutHeaderBanner);

        // Named like the other controls, but no SpreadsheetGridControl settings are set here. Its
        // configuration is left to the rest of the class.
        GridControl = Named(scope, "GridControl", new SpreadsheetGridControl());
        Grid.SetRow(GridControl, 1);
        sheetArea.Children.Add(GridControl);

        sheetRow.Children.Add(SheetAreaContainer);

        // Starts hidden. Its close request goes to OnCloseAddinPane, which is where it is hidden
        // again.
        AddinHostPane = Named(scope, "AddinHostPane", new OfficeAddinHostPane
        {
            IsVisible = false
        });
        Grid.SetColumn(AddinHostPane, 1);
        AddinHostPane.CloseRequested += OnCloseAddinPane;
        sheetRow.Children.Add(AddinHostPane);

        return sheetRow;
    }

    /// <summary>
    /// Builds row 3: an add-sheet button followed by a horizontally scrolling strip of sheet tabs.
    /// </summary>
    private Control BuildSheetTabBar(INameScope scope)
    {
        var tabBar = new Border
        {
            Background = Solid(0xFFEFEFEF),
            BorderBrush = Solid(0xFFE1E1E1),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(8, 2)
        };
        Grid.SetRow(tabBar, 3);

        var addSheetButton = new Button
        {
            Content = "+",
            Width = 24,
            Height = 22,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 0),
            FontWeight = FontWeight.Bold,
            Background = Solid(0xFFFFFFFF),
            BorderBrush = Solid(0xFFD1D5DB),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        addSheetButton.Click += OnAddSheetClick;
        ToolTip.SetTip(addSheetButton, "新しいシートを挿入");

        // Starts with no tabs. Sheet tab buttons are meant to be added to this panel.
        SheetTabsPanel = Named(scope, "SheetTabsPanel", new StackPanel
        {
            Orientation = Orientation.Horizontal
        });

        // DockPanel docks the button on the left by default, and the ScrollViewer, being the last
        // child, fills what is left. This lets many sheet tabs scroll without pushing the add
        // button out of view.
        tabBar.Child = new DockPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                addSheetButton,
                new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = SheetTabsPanel
                }
            }
        };

        return tabBar;
    }

    /// <summary>
    /// The backstage is a hidden full-window overlay. Spanning all five root rows from row 0 lets
    /// it cover the ribbon, formula bar, sheet area and tab bar when shown.
    /// </summary>
    private Control BuildBackstage(INameScope scope)
    {
        Backstage = Named(scope, "Backstage", new BackstageView
        {
            IsVisible = false
        });
        Grid.SetRow(Backstage, 0);
        Grid.SetRowSpan(Backstage, 5);
        // Each backstage action is raised as its own event and routed to a dedicated handler.
        // Closing has a separate event so the host can hide the overlay.
        Backstage.CloseBackstageRequested += OnBackstageClose;
        Backstage.NewRequested += OnBackstageNew;
        Backstage.OpenRequested += OnBackstageOpen;
        Backstage.OpenRecentRequested += OnBackstageOpenRecent;
        Backstage.SaveRequested += OnBackstageSave;
        Backstage.SaveAsRequested += OnBackstageSaveAs;
        Backstage.PrintRequested += OnBackstagePrint;
        Backstage.ExportRequested += OnBackstageExport;
        return Backstage;
    }

    /// <summary>
    /// Builds row 4. Status text takes the star column, and the selection summary and view/zoom
    /// controls size to content on the right.
    /// </summary>
    private Control BuildStatusBar(INameScope scope)
    {
        var statusBar = new Border
        {
            Background = Solid(0xFFF3F3F3),
            BorderBrush = Solid(0xFFE1E1E1),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 0)
        };
        Grid.SetRow(statusBar, 4);

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        statusBar.Child = statusGrid;

        StatusText = Named(scope, "StatusText", new TextBlock
        {
            Text = "準備完了",
            FontSize = 11.5,
            Foreground = Solid(0xFF4B5563),
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(StatusText, 0);
        statusGrid.Children.Add(StatusText);

        // Starts empty, so its Auto column has no width until a selection summary is written into
        // it.
        SelectionSummaryText = Named(scope, "SelectionSummaryText", new TextBlock
        {
            Text = "",
            FontSize = 11.5,
            Foreground = Solid(0xFF107C41),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        });
        Grid.SetColumn(SelectionSummaryText, 1);
        statusGrid.Children.Add(SelectionSummaryText);

        // Zoom is a scale factor from 0.5 to 2 with 1 as the start. Value is set before
        // ValueChanged is subscribed, so construction does not call OnZoomChanged.
        ZoomSlider = Named(scope, "ZoomSlider", new Slider
        {
            Minimum = 0.5,
            Maximum = 2,
            Value = 1,
            Width = 110,
            VerticalAlignment = VerticalAlignment.Center
        });
        ZoomSlider.ValueChanged += OnZoomChanged;

        // The label is not bound to the slider. Its "100%" text is the initial Value of 1 shown as
        // a percentage, and a fixed width of 38 with right alignment keeps it from shifting as the
        // digits change.
        ZoomLabel = Named(scope, "ZoomLabel", new TextBlock
        {
            Text = "100%",
            FontSize = 11,
            Foreground = Solid(0xFF374151),
            Width = 38,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        });

        var viewSwitches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                StatusViewButton("標準", OnViewNormalClick),
                StatusViewButton("ページ", OnViewPageLayoutClick),
                StatusViewButton("改ページ", OnViewPageBreakClick),
                new Border
                {
                    Width = 1,
                    Height = 14,
                    Background = Solid(0xFFD1D5DB),
                    Margin = new Thickness(8, 0)
                },
                new TextBlock
                {
                    Text = "ズーム",
                    FontSize = 11,
                    Foreground = Solid(0xFF6B7280),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                },
                ZoomSlider,
                ZoomLabel
            }
        };
        Grid.SetColumn(viewSwitches, 2);
        statusGrid.Children.Add(viewSwitches);

        return statusBar;
    }

    /// <summary>
    /// Wraps every tab's content in a Border with the "ribbon-card" class, so all tabs share the
    /// same card styling.
    /// </summary>
    private static TabItem RibbonTab(string header, Control content) =>
        new TabItem
        {
            Header = header,
            Classes = { "ribbon-tab" },
            Content = new Border
            {
                Classes = { "ribbon-card" },
                Child = content
            }
        };

    /// <summary>
    /// Lays out any number of controls in one horizontal, vertically centred row. The order of the
    /// arguments is the display order.
    /// </summary>
    private static StackPanel RibbonPanel(params Control[] children)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// The styleClass argument replaces the default "ribbon-btn" class instead of adding to it. For
    /// example, passing "ribbon-accent" gives a button that has only that class.
    /// </summary>
    private static Button RibbonButton(string content, EventHandler<RoutedEventArgs> onClick, string styleClass = "ribbon-btn")
    {
        var button = new Button
        {
            Content = content,
            Classes = { styleClass }
        };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Combines naming, registering in the scope and click wiring, so every ribbon toggle can be
    /// looked up by name and found in a field.
    /// </summary>
    private static ToggleButton RibbonToggle(INameScope scope, string name, string content, bool isChecked, EventHandler<RoutedEventArgs> onClick)
    {
        var toggle = Named(scope, name, new ToggleButton
        {
            Content = content,
            IsChecked = isChecked,
            Classes = { "ribbon-toggle" }
        });
        toggle.Click += onClick;
        return toggle;
    }

    /// <summary>
    /// Starts from a ribbon button and then sets a smaller font and padding. These local values
    /// take precedence over the "ribbon-btn" style setters.
    /// </summary>
    private static Button StatusViewButton(string content, EventHandler<RoutedEventArgs> onClick)
    {
        var button = RibbonButton(content, onClick);
        button.FontSize = 10.5;
        button.Padding = new Thickness(6, 2);
        return button;
    }

    /// <summary>
    /// Has no size or colour of its own, so its appearance comes entirely from the "ribbon-vrule"
    /// style class.
    /// </summary>
    private static Border VerticalRule() => new Border { Classes = { "ribbon-vrule" } };

    /// <summary>
    /// Sets the element's Name and registers it under the same string, so the name scope and the
    /// element agree. It returns the element so calls can sit inline in field assignments.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Creates a new immutable brush on each call from a packed 0xAARRGGBB value.
    /// </summary>
    private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);
}
