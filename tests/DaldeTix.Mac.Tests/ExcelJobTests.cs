/*
 * Drives the Excel workspace of the Mac app in a headless Avalonia window with the same mouse
 * clicks and key presses a user would make, then checks the workbook model behind the grid. Each
 * test first calls Book, which opens a window (new or from a file) and stores the window,
 * workspace and grid in fields that every other helper reads, so Book must run before them. Cells
 * are reached by pixel position through CellPoint, which assumes the default column width and row
 * height. Show, Press, Click, Pick, Find, Active and Pump come from SuiteTests through the using
 * static import. Workbooks written by Write live in a per-instance temp directory that Dispose
 * deletes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using DaldeTix.Mac.App;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Workspaces;
using static DaldeTix.Mac.Tests.SuiteTests;

namespace DaldeTix.Mac.Tests;

// Excel のリボン・シート見出し・ダイアログを利用者と同じクリックとキー入力で動かし、ブックのモデルで結果を見る
public class ExcelJobTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory, and Dispose removes it and everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("daldetix-excel").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [AvaloniaFact]
    public void SheetTabs_AddSwitchRenameDuplicateDelete()
    {
        Book();
        TypeCell(1, 1, "1");
        // A new book starts with Sheet1, so pressing "+" adds Sheet2 and makes it the active
        // sheet.
        Press(_excel, "+");
        Assert.Equal("Sheet2", _grid.Worksheet.Name);

        Click(_window, Tab("Sheet1"));
        Assert.Equal("1", _grid.Worksheet.GetCell(1, 1).Value);

        TabMenu("Sheet1", "シート名の変更");
        Prompt("売上");
        var sales = _grid.Worksheet;
        sales.GetCell(1, 1).IsBold = true;
        sales.GetCell(1, 1).Comment = "メモ";
        sales.FreezeRow = 1;
        sales.MergedRanges.Add("B2:C2");
        sales.Charts.Add(new SpreadsheetChartModel { Title = "推移" });
        // The duplicate is placed right after the source and named with " (2)"; the checks below
        // compare it with the formatting added to 売上 just before.
        TabMenu("売上", "シートの複製");
        Assert.Equal("売上 (2)", _grid.Worksheet.Name);
        Assert.Equal("1", _grid.Worksheet.GetCell(1, 1).Value);
        // 書式・コメント・結合・ウィンドウ枠の固定・グラフも写る (グラフは元とは別のもの)
        Assert.True(_grid.Worksheet.GetCell(1, 1).IsBold);
        Assert.Equal("メモ", _grid.Worksheet.GetCell(1, 1).Comment);
        Assert.Equal(1, _grid.Worksheet.FreezeRow);
        Assert.Equal(["B2:C2"], _grid.Worksheet.MergedRanges);
        Assert.NotSame(sales.Charts[0], Assert.Single(_grid.Worksheet.Charts));
        // 前にあるシートを消しても作業中のシートのまま
        Click(_window, Tab("Sheet2"));
        // Sheet2 is made active first, so deleting 売上, which sits before it, must not move the
        // grid to another sheet.
        TabMenu("売上", "シートの削除");
        Assert.Equal(["Sheet2", "売上 (2)"], _excel.FindControl<StackPanel>("SheetTabsPanel")!.Children.Select(t => ((Button)t).Content as string));
        Assert.Equal("Sheet2", _grid.Worksheet.Name);
        Assert.True(_excel.IsModified);

        // 表示中のシートの見出しをダブルクリックすると名前の変更
        var point = Tab("Sheet2").TranslatePoint(new Point(10, 10), _window)!.Value;
        // Two click pairs with a pump after each reach the window as a double-click on the active
        // tab.
        for (int i = 0; i < 2; i++) { _window.MouseDown(point, MouseButton.Left); _window.MouseUp(point, MouseButton.Left); Pump(); }
        Prompt("集計");
        Assert.Equal("集計", _grid.Worksheet.Name);
    }

    [AvaloniaFact]
    public void HomeFormatting_BoldFillNumberFormatBordersMerge_AndFreezePanes()
    {
        Book();
        // Selects A1:B2; the checks below look at the opposite corners A1 and B2.
        SelectCells(1, 1, 2, 2);
        Press(_excel, "B");
        Pick(_window, _excel.FindControl<ColorPickerButton>("FillColorBtn")!, "#FFFF00");
        Pick(_window, _excel.FindControl<ComboBox>("NumFmtCombo")!, "数値 (#,##0)");
        Press(_excel, "格子");
        Press(_excel, "セル結合");

        var sheet = _grid.Worksheet;
        foreach (var c in new[] { sheet.GetCell(1, 1), sheet.GetCell(2, 2) })
            Assert.Equal((true, "FFFF00", "#,##0", CellBorderStyleKind.Thin), (c.IsBold, c.BackgroundColorHex, c.NumberFormat, c.Borders.Bottom.Style));
        Assert.Equal(["A1:B2"], sheet.MergedRanges);

        // 解除は結合範囲も消す (残ると格子の描画と保存が結合のままになる)
        Press(_excel, "解除");
        Assert.Empty(sheet.MergedRanges);

        Ribbon("表示");
        // Freezing at C3 fixes the two rows above and the two columns to its left, so the expected
        // values are (2, 2).
        SelectCells(3, 3);
        Press(_excel, "ウィンドウ枠の固定");
        Assert.Equal((2, 2), (sheet.FreezeRow, sheet.FreezeColumn));
        Press(_excel, "固定解除");
        Assert.Equal((0, 0), (sheet.FreezeRow, sheet.FreezeColumn));
    }

    [AvaloniaFact]
    public void SortDescending_AutoSumBelow_AndFindMovesToTheMatch()
    {
        Book();
        TypeTable();
        TypeCell(6, 1, "メモ");
        SelectCells(2, 2);
        Ribbon("データ");
        // With the selection in B2, the sort key is the 売上 column; row 1 stays as the header.
        Press(_excel, "降順並び替え (Z→A)");
        var sheet = _grid.Worksheet;
        // 見出しの下から最終行までを並べ、空のセルの行は降順でも下に残る
        Assert.Equal(["地域", "東", "西", "東", "", "メモ"], Enumerable.Range(1, 6).Select(r => sheet.GetCell(r, 1).Value));
        Assert.Equal(["売上", "30", "20", "10", "", ""], Enumerable.Range(1, 6).Select(r => sheet.GetCell(r, 2).Value));

        SelectCells(5, 2);
        Ribbon("数式");
        Press(_excel, "Σ オートSUM");
        // AutoSUM in B5 sums the column above it, B1:B4, and gives 30 + 20 + 10 = 60.
        Assert.Equal(("=SUM(B1:B4)", "60"), (sheet.GetCell(5, 2).Formula, sheet.GetCell(5, 2).Value));

        SelectCells(1, 1);
        _window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        Pump();
        var find = Assert.IsType<FindReplaceDialog>(Assert.Single(_window.OwnedWindows));
        find.KeyTextInput("西");
        Press(find, "次を検索");
        // After the sort, 西 is in A3, so find-next moves the active cell to (3, 1).
        Assert.Equal((3, 1), (_grid.ActiveRow, _grid.ActiveCol));
        find.Close();
    }

    [AvaloniaFact]
    public void InsertFunctionDialog_PutsTheFunctionInTheFormulaBar_ArgumentsTypedThenEnter()
    {
        Book();
        SelectCells(3, 3);
        Press(_excel, "fx");
        var dialog = Assert.IsType<InsertFunctionDialog>(Assert.Single(_window.OwnedWindows));
        dialog.KeyTextInput("ABS");
        Press(dialog, "挿入 (OK)");
        Assert.Empty(_window.OwnedWindows);
        // The dialog must have closed, and the function goes to the formula bar, not into the
        // cell.
        Assert.Equal("=ABS()", _excel.FindControl<TextBox>("FormulaBarBox")!.Text);

        // キャレットは括弧の中にあり、引数を打って Enter で作業中のセルに入る
        _window.KeyTextInput("-7");
        _window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Pump();
        // ABS of -7 gives 7, in C3, the cell selected before the dialog opened.
        Assert.Equal(("=ABS(-7)", "7"), (_grid.Worksheet.GetCell(3, 3).Formula, _grid.Worksheet.GetCell(3, 3).Value));
    }

    [AvaloniaFact]
    public void CommentValidationAndDataBar_AreAddedToTheActiveCellsColumn()
    {
        Book();
        SelectCells(2, 3);
        Ribbon("挿入");
        Press(_excel, "コメント追加...");
        Prompt("要確認");
        Assert.Equal("要確認", _grid.Worksheet.GetCell(2, 3).Comment);
        Assert.Equal("コメント: 要確認", _excel.FindControl<TextBlock>("SelectionSummaryText")!.Text);

        Ribbon("データ");
        Press(_excel, "入力規則...");
        // An empty text presses OK on the prompt's default value; the three allowed values are
        // expected from that default.
        Prompt("");
        var rule = Assert.Single(_grid.Worksheet.DataValidations);
        // C2 is active, so both the validation rule and the data bar are expected on column 3.
        Assert.Equal(3, rule.ColumnIndex);
        Assert.Equal(["承認", "未承認", "保留"], rule.AllowedValues);
        Press(_excel, "条件付き書式: データバー");
        var bar = Assert.Single(_grid.Worksheet.ConditionalFormattingRules);
        Assert.Equal((ConditionalFormattingRuleKind.DataBar, 3), (bar.RuleKind, bar.ColumnIndex));
    }

    [AvaloniaFact]
    public void ColumnChartOfTheSelection_ThenPivotSumsOnANewSheet()
    {
        Book();
        TypeTable();
        SelectCells(1, 1, 4, 2);
        Ribbon("挿入");
        Press(_excel, "縦棒グラフ");
        var chart = Assert.Single(_grid.Worksheet.Charts);
        // The A1:B4 selection gives category column A, value column B and rows 1 to 4, header row
        // included.
        Assert.Equal((OfficeChartKind.Column, 1, 2, 1, 4), (chart.ChartKind, chart.CategoryColumn, chart.ValueColumn, chart.StartRow, chart.EndRow));

        SelectCells(1, 1);
        Press(_excel, "ピボットテーブル作成");
        var pivot = _grid.Worksheet;
        Assert.Equal("集計_Sheet1", pivot.Name);
        // The pivot rows 4 to 6 are read into a map from label to total: 東 = 10 + 30, 西 = 20, and
        // 総計 = 60.
        var rows = Enumerable.Range(4, 3).ToDictionary(r => pivot.GetCell(r, 1).Value, r => pivot.GetCell(r, 2).Value);
        Assert.Equal(new Dictionary<string, string> { ["東"] = "40.00", ["西"] = "20.00", ["総計"] = "60.00" }, rows);
    }

    [AvaloniaFact]
    public void SaveOnAnOpenedXlsx_WritesTheEditsBackToTheFile()
    {
        // The file starts with only A1 = 売上; the test adds A2 and A3, bolds A2, and saves to the
        // same path.
        string path = Write("book.xlsx", book => book.Worksheets[0].SetCellValue(1, 1, "売上"));
        Book(path);
        TypeCell(2, 1, "120");
        TypeCell(3, 1, "=A2*2");
        SelectCells(2, 1);
        Press(_excel, "B");
        Press(_excel, "保存");
        Assert.False(_excel.IsModified);

        var saved = WorkbookIO.Load(path).Worksheets[0];
        // A3's formula =A2*2 must be saved with its computed value, 120 × 2 = 240.
        Assert.Equal(["売上", "120", "240"], Enumerable.Range(1, 3).Select(r => saved.GetCell(r, 1).Value));
        Assert.Equal("=A2*2", saved.GetCell(3, 1).Formula);
        Assert.True(saved.GetCell(2, 1).IsBold);
    }

    [AvaloniaFact]
    public void RunMacroButton_RunsTheWorkbooksFirstMacroOnItsCells()
    {
        // The macro's only statement puts 6 * 7 into B2, so the expected value is "42" and the
        // book is marked modified.
        Book(Write("macro.xlsm", book => book.VbaModules.Add(new VbaModuleModel { Code = "Sub Fill()\nRange(\"B2\").Value = 6 * 7\nEnd Sub\n" })));
        Ribbon("開発 (VBA)");
        Press(_excel, "マクロ実行");
        // No owned window may remain, so the macro runs without a picker dialog.
        Assert.Empty(_window.OwnedWindows);
        Assert.Equal("42", _grid.Worksheet.GetCell(2, 2).Value);
        Assert.True(_excel.IsModified);
    }

    [AvaloniaFact]
    public void SortDescending_MovesItalicAndCommentsWithTheirRows()
    {
        Book();
        TypeTable();
        // A2 holds 東 from the row whose sales are 10; italic and a comment are added to it before
        // sorting.
        SelectCells(2, 1);
        Press(_excel, "I");
        Ribbon("挿入");
        Press(_excel, "コメント追加...");
        Prompt("最初の行");
        SelectCells(2, 2);
        Ribbon("データ");
        Press(_excel, "降順並び替え (Z→A)");
        // 売上 10 の行 (斜体・コメント付き) は 4 行目に移り、書式とコメントも一緒に動く
        var sheet = _grid.Worksheet;
        // The 10 row moves from row 2 to row 4, and A4 must carry its italic and comment.
        Assert.Equal(("10", true, "最初の行"), (sheet.GetCell(4, 2).Value, sheet.GetCell(4, 1).IsItalic, sheet.GetCell(4, 1).Comment));
        Assert.Equal((false, ""), (sheet.GetCell(2, 1).IsItalic, sheet.GetCell(2, 1).Comment));
    }

    [AvaloniaTheory]
    [InlineData("=LOG10(B1)", "=LOG10(B3)")]
    [InlineData("=B1&\"A1\"", "=B3&\"A1\"")]
    public void FillHandleDrag_ShiftsCellReferencesOnly(string formula, string third)
    {
        Book();
        TypeCell(1, 1, formula);
        _window.KeyPressQwerty(PhysicalKey.ArrowUp, RawInputModifiers.None); // 同じセルを続けて押すとダブルクリックの編集になる
        // 選択セルの右下のつまみを 3 行目まで引く
        var handle = _grid.TranslatePoint(new Point(48 + 69.754 - 1, 24 + 20 - 1), _window)!.Value;
        _window.MouseDown(handle, MouseButton.Left);
        _window.MouseMove(CellPoint(3, 1));
        _window.MouseUp(CellPoint(3, 1), MouseButton.Left);
        Pump();
        // Dragging from row 1 to row 3 shifts B1 by two rows to B3, while "A1" inside a string
        // literal and the LOG10 function name stay as they are.
        Assert.Equal(third, _grid.Worksheet.GetCell(3, 1).Formula);
    }

    [AvaloniaFact]
    public void ManySheets_TheTabBarScrollsToTheLastTab()
    {
        Book();
        // Thirty presses on a book that starts with Sheet1 add Sheet2 to Sheet31.
        for (int i = 0; i < 30; i++) Press(_excel, "+");
        var scroller = _excel.FindControl<StackPanel>("SheetTabsPanel")!.GetVisualAncestors().OfType<ScrollViewer>().First();
        // The tabs must be wider than the visible area, so the bar scrolls, and the bar's right
        // edge must stay inside the workspace.
        Assert.True(scroller.Viewport.Width < scroller.Extent.Width);
        Assert.True(scroller.Bounds.Right <= _excel.Bounds.Width);
        Click(_window, Tab("Sheet31"));
        Assert.Equal("Sheet31", _grid.Worksheet.Name);
    }

    // ---- 操作の補助 ----

    private MainWindow _window = null!;
    /// <summary>
    /// These are set by Book and read by every helper below, so each test calls Book first.
    /// </summary>
    private ExcelWorkspaceControl _excel = null!;
    private SpreadsheetGridControl _grid = null!;

    // ファイルを渡せばコマンドラインで開き、無ければホームから新しいブックを作る
    private void Book(params string[] files)
    {
        // Without files, the window opens on the home screen and the new-book button opens the
        // Excel workspace.
        _window = Show(files);
        if (files.Length == 0) Press(_window, "新しいブックを作成");
        _excel = Active<ExcelWorkspaceControl>(_window);
        // Single requires the workspace to contain exactly one grid.
        _grid = _excel.GetVisualDescendants().OfType<SpreadsheetGridControl>().Single();
    }

    private string Write(string name, Action<SpreadsheetWorkbookModel> fill)
    {
        var book = new SpreadsheetWorkbookModel();
        fill(book);
        string path = Path.Combine(_dir, name);
        WorkbookIO.Save(book, path);
        return path;
    }

    // MacDialogHelper の入力ダイアログ (既定値は全選択されている) に打って OK を押す
    private void Prompt(string text)
    {
        // Exactly one owned window must be open, and it must have closed after OK.
        var prompt = Assert.Single(_window.OwnedWindows);
        // An empty text leaves the prefilled value as it is.
        if (text.Length > 0) prompt.KeyTextInput(text);
        Press(prompt, "OK");
        Assert.Empty(_window.OwnedWindows);
    }

    // 既定の列幅 8.43 文字 (69.754px)・行高 15pt (20px)、行見出し 48px・列見出し 24px の格子でセルの中央
    private Point CellPoint(int row, int col) => _grid.TranslatePoint(new Point(48 + (col - 0.5) * 69.754, 24 + (row - 0.5) * 20), _window)!.Value;

    private void SelectCells(int r1, int c1, int r2 = 0, int c2 = 0)
    {
        // A zero r2 means a single cell, so the press and release happen at the same point.
        var end = r2 == 0 ? CellPoint(r1, c1) : CellPoint(r2, c2);
        _window.MouseDown(CellPoint(r1, c1), MouseButton.Left);
        _window.MouseMove(end);
        _window.MouseUp(end, MouseButton.Left);
        Pump();
    }

    private void TypeCell(int row, int col, string text)
    {
        SelectCells(row, col);
        _window.KeyTextInput(text);
        _window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Pump();
    }

    private void TypeTable()
    {
        string[] table = ["地域", "売上", "東", "10", "西", "20", "東", "30"];
        // Fills A1:B4 row by row; for example i = 3 gives row 3 / 2 + 1 = 2 and column 3 % 2 + 1 =
        // 2, so B2 = "10".
        for (int i = 0; i < 8; i++) TypeCell(i / 2 + 1, i % 2 + 1, table[i]);
    }

    private void Ribbon(string tab) => Click(_window, Find<TabItem>(_excel, t => t.Header as string == tab));

    /// <summary>
    /// Tabs are found by their text, so a renamed sheet must be looked up by its new name.
    /// </summary>
    private Button Tab(string name) => Find<Button>(_excel.FindControl<StackPanel>("SheetTabsPanel")!, b => b.Content as string == name);

    // シート見出しを右クリックし、開いたコンテキストメニューの項目を押す
    private void TabMenu(string sheet, string header)
    {
        var tab = Tab(sheet);
        // The right-click goes to the centre of the tab, converted to window coordinates.
        var point = tab.TranslatePoint(new Point(tab.Bounds.Width / 2, tab.Bounds.Height / 2), _window)!.Value;
        _window.MouseDown(point, MouseButton.Right);
        _window.MouseUp(point, MouseButton.Right);
        Pump();
        var item = Find<MenuItem>(tab.ContextMenu!, i => i.Header as string == header);
        // The menu item is clicked through its own top level, since the context menu is not part
        // of the main window's tree.
        Click(TopLevel.GetTopLevel(item)!, item);
    }
}
