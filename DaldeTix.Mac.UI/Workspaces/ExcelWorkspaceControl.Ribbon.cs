/*
 * Ribbon and backstage command handlers for the spreadsheet workspace. Most of them read the
 * grid's active cell or its selection bounds, change the active sheet of _workbook, and then
 * finish the same way: set _isModified, call GridControl.RefreshView, then NotifyStateChanged.
 * Per-cell formatting goes through ApplyToSelection. Merging, charts, sorting, find/replace and
 * freeze panes write cells or sheet-level collections directly. Handlers that change cell values
 * (sort, replace, macros) call FormulaEvaluator.RecalculateSheet before refreshing, and handlers
 * guarded by _suppressUiSync ignore events raised while the UI is being synced from the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class ExcelWorkspaceControl : UserControl, IDocumentWorkspace
{
    // --- Formatting ---
    private void OnToggleBold(object? sender, RoutedEventArgs e)
    {
        // The new state comes from the active cell alone, not the whole selection. If the active
        // cell is bold, every selected cell becomes non-bold. A cell that TryGetCell returns as
        // null counts as not bold, so the toggle turns bold on. Computing one target up front
        // makes a mixed selection uniform instead of flipping each cell.
        var current = _workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol);
        var target = !(current?.IsBold ?? false);
        ApplyToSelection(c => c.IsBold = target);
    }

    private void OnToggleItalic(object? sender, RoutedEventArgs e)
    {
        // Same active-cell rule as bold: one target taken from the active cell is applied to the
        // whole selection.
        var current = _workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol);
        var target = !(current?.IsItalic ?? false);
        ApplyToSelection(c => c.IsItalic = target);
    }

    private void OnToggleUnderline(object? sender, RoutedEventArgs e)
    {
        // Same active-cell rule as bold: one target taken from the active cell is applied to the
        // whole selection.
        var current = _workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol);
        var target = !(current?.IsUnderline ?? false);
        ApplyToSelection(c => c.IsUnderline = target);
    }

    private void OnBorderGridClick(object? sender, RoutedEventArgs e)
    {
        ApplyToSelection(c =>
        {
            // Left keeps b itself while Right, Top and Bottom are set from b.Clone(), so the four
            // sides are not one shared object.
            var b = new CellBorderSideModel { Style = CellBorderStyleKind.Thin, ColorHex = "000000" };
            c.Borders = new CellBordersModel
            {
                Left = b,
                Right = b.Clone(),
                Top = b.Clone(),
                Bottom = b.Clone()
            };
        });
    }

    private void OnBorderClearClick(object? sender, RoutedEventArgs e)
    {
        ApplyToSelection(c =>
        {
            // Both border representations are cleared, the per-side Borders model and the
            // BorderStyle string, so neither one keeps a border.
            c.Borders = new CellBordersModel();
            c.BorderStyle = string.Empty;
        });
    }

    private void OnFillColorSelected(object? s, string hex) => ApplyToSelection(c => c.BackgroundColorHex = hex);

    private void OnTextColorSelected(object? s, string hex) => ApplyToSelection(c => c.TextColorHex = hex);

    private void OnAlignLeft(object? sender, RoutedEventArgs e) => ApplyToSelection(c => c.Alignment = TextAlignmentKind.Left);

    private void OnAlignCenter(object? sender, RoutedEventArgs e) => ApplyToSelection(c => c.Alignment = TextAlignmentKind.Center);

    private void OnAlignRight(object? sender, RoutedEventArgs e) => ApplyToSelection(c => c.Alignment = TextAlignmentKind.Right);

    private void OnToggleWrapText(object? sender, RoutedEventArgs e)
    {
        var current = _workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol);
        var target = !(current?.WrapText ?? false);
        ApplyToSelection(c => c.WrapText = target);
    }

    private void OnMergeCellsClick(object? sender, RoutedEventArgs e)
    {
        var r1 = GridControl.SelMinRow;
        var r2 = GridControl.SelMaxRow;
        var c1 = GridControl.SelMinCol;
        var c2 = GridControl.SelMaxCol;
        
        // A selection whose two corners are the same cell has nothing to merge, so the sheet is
        // left unchanged.
        if (r1 == r2 && c1 == c2) return; // Need multi-cell selection

        var sheet = _workbook.ActiveSheet;
        // The range key is the two corner references joined by ':'. The Contains check keeps a
        // block that is merged twice from being listed twice.
        var rangeRef = FormulaEvaluator.ToCellReference(r1, c1) + ":" + FormulaEvaluator.ToCellReference(r2, c2);
        if (!sheet.MergedRanges.Contains(rangeRef)) sheet.MergedRanges.Add(rangeRef);

        // The top-left cell becomes the origin and stores the span as extra columns and rows
        // beyond itself. A 2-row by 3-column selection gives MergeAcross = 2 and MergeDown = 1.
        var origin = sheet.GetCell(r1, c1);
        origin.IsMergedOrigin = true;
        origin.MergeAcross = c2 - c1;
        origin.MergeDown = r2 - r1;

        for (var r = r1; r <= r2; r++)
        {
            for (var c = c1; c <= c2; c++)
            {
                // Every other cell in the block is flagged as a child. Skipping the origin keeps
                // it from being both origin and child.
                if (r == r1 && c == c1) continue;
                var child = sheet.GetCell(r, c);
                child.IsMergedChild = true;
            }
        }

        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnUnmergeCellsClick(object? sender, RoutedEventArgs e)
    {
        // Drop the merged ranges the selection touches too (the grid and the save read MergedRanges)
        _workbook.ActiveSheet.MergedRanges.RemoveAll(m => m.Split(':') is [var a, var b] && FormulaEvaluator.ParseCellReference(a) is var (r1, c1) && FormulaEvaluator.ParseCellReference(b) is var (r2, c2)
            && r1 <= GridControl.SelMaxRow && r2 >= GridControl.SelMinRow && c1 <= GridControl.SelMaxCol && c2 >= GridControl.SelMinCol);
        // A merged range is removed unless it lies fully outside the selection on one axis. For
        // example, B2:C3 against a selection of column D is kept, because its last column 3 is
        // below SelMinCol 4. Once the ranges are gone, the per-cell flags and spans of the
        // selected cells are reset.
        ApplyToSelection(c =>
        {
            c.IsMergedOrigin = false;
            c.IsMergedChild = false;
            c.MergeAcross = 0;
            c.MergeDown = 0;
        });
    }

    private void OnNumFmtChanged(object? sender, SelectionChangedEventArgs e)
    {
        // When the combo is set programmatically to mirror the active cell, _suppressUiSync stops
        // that change from being written back to the selection. The null checks cover events
        // raised before the named controls are assigned.
        if (_suppressUiSync || GridControl == null || NumFmtCombo == null) return;
        // Only items whose Tag is a string carry a format code; any other item is ignored.
        if (NumFmtCombo.SelectedItem is ComboBoxItem item && item.Tag is string fmt)
        {
            ApplyToSelection(c => c.NumberFormat = fmt);
        }
    }

    // --- Charts & Data ---
    private void OnInsertColumnChart(object? sender, RoutedEventArgs e) => AddChart(OfficeChartKind.Column);
    private void OnInsertLineChart(object? sender, RoutedEventArgs e) => AddChart(OfficeChartKind.Line);
    private void OnInsertPieChart(object? sender, RoutedEventArgs e) => AddChart(OfficeChartKind.Pie);

    private void AddChart(OfficeChartKind kind)
    {
        var sheet = _workbook.ActiveSheet;
        var r1 = GridControl.SelMinRow;
        // With a multi-row selection the chart uses its bottom row. Otherwise a default end row is
        // used: from row 2 on a sheet with MaxRow 10, Math.Min(10, 6) = 6 and Math.Max(3, 6) = 6,
        // so rows 2–6; from row 8, Math.Max(9, 6) gives rows 8–9.
        var r2 = GridControl.SelMaxRow > r1 ? GridControl.SelMaxRow : Math.Max(r1 + 1, Math.Min(sheet.MaxRow, 6));
        var c1 = GridControl.SelMinCol;
        // Both branches give the column right after the category column as the value column.
        var c2 = GridControl.SelMaxCol > c1 ? GridControl.SelMinCol + 1 : c1 + 1;

        // The chart is anchored at the top data row, two columns to the right of the value column.
        sheet.Charts.Add(new SpreadsheetChartModel
        {
            Title = sheet.Name + " グラフ",
            ChartKind = kind,
            CategoryColumn = c1,
            ValueColumn = c2,
            StartRow = r1,
            EndRow = r2,
            PositionColumn = c2 + 2,
            PositionRow = r1
        });

        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnInsertPivotClick(object? sender, RoutedEventArgs e)
    {
        // The first selected column supplies the row labels and the next column supplies the
        // values. The target sheet name is derived from the source sheet's name.
        var pivot = new SpreadsheetPivotModel
        {
            Name = "Pivot_" + _workbook.ActiveSheet.Name,
            SourceSheet = _workbook.ActiveSheet.Name,
            RowFieldColumn = GridControl.SelMinCol,
            ValueFieldColumn = GridControl.SelMinCol + 1,
            TargetSheet = "集計_" + _workbook.ActiveSheet.Name
        };

        // The generated sheet is appended and made active by pointing ActiveSheetIndex at the last
        // index. BindWorkbook, not RefreshView, follows because the sheet list itself changed.
        var resultSheet = PivotEngine.CreatePivotSheet(_workbook.ActiveSheet, pivot);
        _workbook.Worksheets.Add(resultSheet);
        _workbook.ActiveSheetIndex = _workbook.Worksheets.Count - 1;

        _isModified = true;
        BindWorkbook();
        NotifyStateChanged();
    }

    private async void OnAddCommentClick(object? sender, RoutedEventArgs e)
    {
        // The prompt is prefilled with the existing comment. A null result means the dialog was
        // cancelled and nothing changes, while an empty string is stored as the new comment.
        var cell = _workbook.ActiveSheet.GetCell(GridControl.ActiveRow, GridControl.ActiveCol);
        var comment = await MacDialogHelper.ShowPromptAsync(this, "コメント挿入", "セルコメント:", cell.Comment);
        if (comment == null) return;
        cell.Comment = comment;
        _isModified = true;
        GridControl.RefreshView();
        UpdateSelectionUi();
        NotifyStateChanged();
    }

    // 関数の挿入ダイアログ (InsertFunctionDialog) は数式バーに "=関数名()" を入れて引数の入力を待つ
    private void OnOpenInsertFunction(object? sender, RoutedEventArgs e) => OnInsertFunctionClick(sender, e);

    private void OnAutoSumClick(object? sender, RoutedEventArgs e)
    {
        var row = GridControl.ActiveRow;
        var col = GridControl.ActiveCol;

        // The sum covers row 1 down to the row above the active cell in the same column; on row 5
        // it spans rows 1–4. On row 1 there is nothing above, so the handler returns.
        if (row <= 1) return;

        var startRef = FormulaEvaluator.ToCellReference(1, col);
        var endRef = FormulaEvaluator.ToCellReference(row - 1, col);
        var formula = $"=SUM({startRef}:{endRef})";
        GridControl.ApplyCellInput(row, col, formula);
    }

    private void OnRecalcClick(object? sender, RoutedEventArgs e)
    {
        // Only the active sheet is recalculated; the workbook is passed along with it.
        FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
        GridControl.RefreshView();
        UpdateSelectionUi();
        StatusText.Text = "ワークシートを再計算しました。";
    }

    private void OnSortAscClick(object? sender, RoutedEventArgs e) => SortColumn(descending: false);

    private void OnSortDescClick(object? sender, RoutedEventArgs e) => SortColumn(descending: true);

    private void SortColumn(bool descending)
    {
        var sheet = _workbook.ActiveSheet;
        var col = GridControl.ActiveCol;
        // A multi-row selection defines the rows to sort. Otherwise rows 2 through sheet.MaxRow
        // are sorted and row 1 stays in place as a header. The sort key is always the active
        // column.
        var startRow = GridControl.SelMaxRow > GridControl.SelMinRow ? GridControl.SelMinRow : 2; // Skip headers if not selected
        var endRow = GridControl.SelMaxRow > GridControl.SelMinRow ? GridControl.SelMaxRow : sheet.MaxRow;

        // A range of one row or less has nothing to reorder.
        if (endRow <= startRow) return;

        // Every column from 1 to MaxColumn is copied, so whole rows move together. The copies are
        // taken into new model objects before any write, because the destination rows are the same
        // rows being read and writing in place would overwrite rows not yet read.
        var rowsData = new List<List<SpreadsheetCellModel>>();
        for (var r = startRow; r <= endRow; r++)
        {
            var rowCells = new List<SpreadsheetCellModel>();
            for (var c = 1; c <= sheet.MaxColumn; c++)
            {
                var cell = sheet.GetCell(r, c);
                rowCells.Add(new SpreadsheetCellModel
                {
                    Column = c,
                    Value = cell.Value,
                    Formula = cell.Formula,
                    NumberFormat = cell.NumberFormat,
                    IsBold = cell.IsBold,
                    IsItalic = cell.IsItalic,
                    IsUnderline = cell.IsUnderline,
                    IsStrikeThrough = cell.IsStrikeThrough,
                    FontFamily = cell.FontFamily,
                    FontSizePt = cell.FontSizePt,
                    Alignment = cell.Alignment,
                    VerticalAlignment = cell.VerticalAlignment,
                    WrapText = cell.WrapText,
                    Borders = cell.Borders,
                    BorderStyle = cell.BorderStyle,
                    Comment = cell.Comment,
                    HyperlinkUrl = cell.HyperlinkUrl,
                    BackgroundColorHex = cell.BackgroundColorHex,
                    TextColorHex = cell.TextColorHex
                });
            }
            rowsData.Add(rowCells);
        }

        // Keys compare as (type, number, text) tuples. Ascending puts numbers first by value, then
        // text, then empties. Descending first pushes empties to the end, then orders the rest by
        // key descending, so text comes before numbers. Values 5, "b", "", 3 become 3, 5, "b", ""
        // ascending and "b", 5, 3, "" descending.
        var sorted = descending
            ? rowsData.OrderBy(row => ParseSortKey(row.FirstOrDefault(x => x.Column == col)?.Value).SortType == 2).ThenByDescending(row => ParseSortKey(row.FirstOrDefault(x => x.Column == col)?.Value)).ToList() // Empty at bottom in both orders
            : rowsData.OrderBy(row => ParseSortKey(row.FirstOrDefault(x => x.Column == col)?.Value)).ToList();

        // Sorted rows are written back starting at startRow, one destination row per snapshot row,
        // restoring each stored column.
        var dest = startRow;
        foreach (var row in sorted)
        {
            foreach (var cellData in row)
            {
                var target = sheet.GetCell(dest, cellData.Column);
                target.Value = cellData.Value;
                target.Formula = cellData.Formula;
                target.NumberFormat = cellData.NumberFormat;
                target.IsBold = cellData.IsBold;
                target.IsItalic = cellData.IsItalic;
                target.IsUnderline = cellData.IsUnderline;
                target.IsStrikeThrough = cellData.IsStrikeThrough;
                target.FontFamily = cellData.FontFamily;
                target.FontSizePt = cellData.FontSizePt;
                target.Alignment = cellData.Alignment;
                target.VerticalAlignment = cellData.VerticalAlignment;
                target.WrapText = cellData.WrapText;
                target.Borders = cellData.Borders;
                target.BorderStyle = cellData.BorderStyle;
                target.Comment = cellData.Comment;
                target.HyperlinkUrl = cellData.HyperlinkUrl;
                target.BackgroundColorHex = cellData.BackgroundColorHex;
                target.TextColorHex = cellData.TextColorHex;
            }
            dest++;
        }

        // Formulas are moved as text, not adjusted, so the sheet is recalculated to give results
        // for the new row order.
        FormulaEvaluator.RecalculateSheet(sheet, _workbook);
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    /// <summary>
    /// Returns type 0 for numbers, 1 for text and 2 for null or empty. Parsing uses
    /// NumberStyles.Any with the invariant culture, so "1,000" becomes (0, 1000, ""). A
    /// whitespace-only string fails to parse and sorts as text.
    /// </summary>
    private static (int SortType, double NumberVal, string StringVal) ParseSortKey(string? val)
    {
        if (string.IsNullOrEmpty(val)) return (2, 0, string.Empty); // Empty at bottom
        if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n))
            return (0, n, string.Empty); // Pure numbers first
        return (1, 0, val); // Strings second, empty last
    }

    private void OnAddDataBarClick(object? sender, RoutedEventArgs e)
    {
        // The data bar rule covers the whole active column, not the selection, with a fixed Value1
        // and a fixed fill colour.
        _workbook.ActiveSheet.ConditionalFormattingRules.Add(new ConditionalFormattingRuleModel
        {
            RuleKind = ConditionalFormattingRuleKind.DataBar,
            ColumnIndex = GridControl.ActiveCol,
            Value1 = 100000,
            FillColorHex = "107C41" // Green
        });
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private async void OnAddValidationClick(object? sender, RoutedEventArgs e)
    {
        // The prompt is prefilled with a sample list. Null or blank input ends the handler.
        // Entries are split on commas and trimmed, and empty entries are kept, so "a,,b" gives
        // "a", "", "b".
        var input = await MacDialogHelper.ShowPromptAsync(this, "データの入力規則", "許可リスト (カンマ区切り):", "承認,未承認,保留");
        if (string.IsNullOrWhiteSpace(input)) return;
        _workbook.ActiveSheet.DataValidations.Add(new DataValidationModel
        {
            ColumnIndex = GridControl.ActiveCol,
            AllowedValues = input.Split(',').Select(s => s.Trim()).ToList()
        });
        _isModified = true;
        NotifyStateChanged();
    }

    public void SetViewMode(ExcelViewModeKind mode)
    {
        // Returns when the grid is not available yet. Each view button's IsChecked is set from the
        // mode, so only the matching one stays checked.
        if (GridControl == null) return;
        GridControl.ViewMode = mode;
        if (ViewNormalBtn != null) ViewNormalBtn.IsChecked = mode == ExcelViewModeKind.Normal;
        if (ViewPageLayoutBtn != null) ViewPageLayoutBtn.IsChecked = mode == ExcelViewModeKind.PageLayout;
        if (ViewPageBreakBtn != null) ViewPageBreakBtn.IsChecked = mode == ExcelViewModeKind.PageBreakPreview;
        
        if (PageLayoutHeaderBanner != null)
        {
            PageLayoutHeaderBanner.IsVisible = mode == ExcelViewModeKind.PageLayout;
        }

        // Page layout shows the header banner and a margin around the grid; the other modes remove
        // the margin.
        GridControl.Margin = mode == ExcelViewModeKind.PageLayout
            ? new Thickness(16, 8, 16, 12)
            : new Thickness(0);
        
        // The default arm covers Normal and any other mode value.
        if (StatusText != null) StatusText.Text = mode switch
        {
            ExcelViewModeKind.PageLayout => "ページ レイアウト表示",
            ExcelViewModeKind.PageBreakPreview => "改ページ プレビュー表示",
            _ => "標準表示"
        };
    }

    private void OnViewNormalClick(object? sender, RoutedEventArgs e) => SetViewMode(ExcelViewModeKind.Normal);
    
    private void OnViewPageLayoutClick(object? sender, RoutedEventArgs e) => SetViewMode(ExcelViewModeKind.PageLayout);
    
    private void OnViewPageBreakClick(object? sender, RoutedEventArgs e) => SetViewMode(ExcelViewModeKind.PageBreakPreview);

    private void OnToggleGridLines(object? sender, RoutedEventArgs e)
    {
        if (_suppressUiSync || GridControl == null || GridLinesToggle == null) return;
        // Grid line visibility is stored on the sheet model, while the formula bar toggle below
        // only changes UI state and does not set _isModified.
        _workbook.ActiveSheet.ShowGridLines = GridLinesToggle.IsChecked == true;
        GridControl.RefreshView();
    }

    private void OnToggleFormulaBar(object? sender, RoutedEventArgs e)
    {
        if (_suppressUiSync || FormulaBarRow == null || FormulaBarToggle == null) return;
        FormulaBarRow.IsVisible = FormulaBarToggle.IsChecked == true;
    }

    private void OnFreezePanesClick(object? sender, RoutedEventArgs e)
    {
        // Panes freeze above and to the left of the active cell. Active row 4, column 3 freezes 3
        // rows and 2 columns, and the top-left cell gives 0 and 0, meaning nothing frozen.
        // Math.Max keeps the values from going below zero.
        _workbook.ActiveSheet.FreezeRow = Math.Max(0, GridControl.ActiveRow - 1);
        _workbook.ActiveSheet.FreezeColumn = Math.Max(0, GridControl.ActiveCol - 1);
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnUnfreezePanesClick(object? sender, RoutedEventArgs e)
    {
        _workbook.ActiveSheet.FreezeRow = 0;
        _workbook.ActiveSheet.FreezeColumn = 0;
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnZoomChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_suppressUiSync || GridControl == null || ZoomLabel == null) return;
        // The slider value is a scale factor; the label shows it as a percentage, so 1.25 becomes
        // "125%".
        GridControl.ZoomScale = e.NewValue;
        ZoomLabel.Text = $"{Math.Round(e.NewValue * 100)}%";
    }

    private void OnOpenFindReplace(object? sender, RoutedEventArgs e)
    {
        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        if (parentWindow == null) return;

        // At most one live find dialog exists. A new one, with its own event handlers, is created
        // when none exists or the previous one is hidden. Otherwise the existing dialog is brought
        // to the front.
        if (_findDialog == null || !_findDialog.IsVisible)
        {
            _findDialog = new FindReplaceDialog();
            _findDialog.FindNextRequested += (_, req) => FindInSheet(req);
            _findDialog.ReplaceRequested += (_, req) => ReplaceInSheet(req, single: true);
            _findDialog.ReplaceAllRequested += (_, req) => ReplaceInSheet(req, single: false);
            _findDialog.Show(parentWindow);
        }
        else
        {
            _findDialog.Activate();
        }
    }

    private void FindInSheet(FindReplaceRequest req)
    {
        var comp = req.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Only stored cells are searched, and only their Value text, ordered by row and then by
        // column.
        var cells = _workbook.ActiveSheet.Cells.Values.OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();
        
        foreach (var cell in cells)
        {
            // Only cells strictly after the active cell match. NavigateTo moves the active cell
            // onto the match, so the next Find Next continues past it. There is no wrap-around;
            // reaching the end sets the not-found status.
            if (cell.Row > GridControl.ActiveRow || (cell.Row == GridControl.ActiveRow && cell.Column > GridControl.ActiveCol))
            {
                if (cell.Value.Contains(req.FindText, comp))
                {
                    GridControl.NavigateTo(cell.Row, cell.Column);
                    _findDialog?.SetStatus($"{FormulaEvaluator.ToCellReference(cell.Row, cell.Column)} に移動しました。");
                    return;
                }
            }
        }
        _findDialog?.SetStatus("これ以降に見つかりませんでした。");
    }

    private void ReplaceInSheet(FindReplaceRequest req, bool single)
    {
        var comp = req.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var count = 0;
        // 検索で移動したアクティブセルから行順に探す (1 件の置換は見つけたセルを置き換える)
        foreach (var cell in _workbook.ActiveSheet.Cells.Values.OrderBy(c => c.Row < GridControl.ActiveRow || (c.Row == GridControl.ActiveRow && c.Column < GridControl.ActiveCol)).ThenBy(c => c.Row).ThenBy(c => c.Column))
        {
            if (cell.Value.Contains(req.FindText, comp))
            {
                // This Replace overload changes every occurrence inside the cell using the same
                // case rule.
                cell.Value = cell.Value.Replace(req.FindText, req.ReplaceText, comp);
                count++;
                if (single) break;
            }
        }

        // The sheet is recalculated and marked modified only when something was replaced. The
        // status message reports the count even when it is zero.
        if (count > 0)
        {
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        }
        _findDialog?.SetStatus($"{count} セル置換しました。");
    }

    // --- Platform integrations ---
    private void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        // The grid is the only control handed to the print helper, and the helper's returned text
        // is shown in the status bar.
        StatusText.Text = MacPrintHelper.PrintViaMacPreview(new Control[] { GridControl }, DocumentTitle);
    }

    private async void OnOpenVbaIdeClick(object? sender, RoutedEventArgs e)
    {
        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        if (parentWindow == null) return;

        // The IDE gets the workbook and its modules, with null Word and presentation models. The
        // callback passed in recalculates the active sheet and runs the usual modified and refresh
        // steps.
        var ide = new VbaIdeWindow(_workbook.VbaModules, _workbook, (DaldeTix.Core.Word.WordDocumentModel?)null, (DaldeTix.Core.PowerPoint.PresentationModel?)null, () =>
        {
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        });
        await ide.ShowDialog(parentWindow);
    }

    private async void OnRunFirstMacroClick(object? sender, RoutedEventArgs e)
    {
        // With no modules there is nothing to run, so the IDE is opened instead.
        if (_workbook.VbaModules.Count == 0)
        {
            OnOpenVbaIdeClick(sender, e);
            return;
        }
        try
        {
            // A new runtime bound to the workbook executes the modules. Any exception from running
            // or recalculating is caught and shown as an error dialog, skipping the modified flag
            // and refresh.
            var runtime = new DaldeTix.Core.VBA.VbaRuntime { Workbook = _workbook };
            DaldeTix.Core.VBA.VbaEditorService.ExecuteModules(_workbook.VbaModules, null, runtime);
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        }
        catch (Exception ex)
        {
            await MacDialogHelper.ShowMessageAsync(this, "JalraTia VBA", "マクロエラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error);
        }
    }

    // --- Backstage ---
    private void OnOpenBackstageClick(object? sender, RoutedEventArgs e)
    {
        // The recent list is refreshed with a summary of the sheet count and the number of stored
        // cells on the active sheet before the backstage is shown.
        Backstage.RefreshRecentList(_currentFilePath, $"シート数: {_workbook.Worksheets.Count} / アクティブシートセル数: {_workbook.ActiveSheet.Cells.Count}");
        Backstage.IsVisible = true;
    }

    private void OnBackstageClose(object? s, EventArgs e) => Backstage.IsVisible = false;

    private async void OnBackstageNew(object? s, EventArgs e) => await NewDocumentAsync();

    private async void OnBackstageOpen(object? s, EventArgs e) => await ShowOpenDialogAsync();

    private async void OnBackstageOpenRecent(object? s, string path)
    {
        // Spreadsheet files load here, but only after ConfirmCloseAsync returns true. Other kinds
        // are raised through RequestOpenFile for another handler, and nothing happens if it has no
        // subscriber.
        var kind = Core.Common.RecentFilesService.DetectDocumentKind(path);
        if (kind == DocumentKind.Excel)
        {
            if (await ConfirmCloseAsync()) LoadFile(path);
        }
        else
        {
            RequestOpenFile?.Invoke(this, path);
        }
    }

    private async void OnBackstageSave(object? s, EventArgs e) => await SaveAsync();

    private async void OnBackstageSaveAs(object? s, EventArgs e) => await SaveAsAsync();
}
