/*
 * Hosts one spreadsheet workbook as an editable workspace, linking ribbon buttons, the formula
 * bar, the name box, sheet tabs and the find dialog to a grid control that draws the active sheet.
 * The workbook model is the single shared state: every edit goes through it, then the grid is
 * refreshed, the modified flag is set and StateChanged tells the host. BindWorkbook must run
 * whenever the workbook or its active sheet is replaced, because it rebinds the grid, restores
 * per-sheet zoom, view mode and grid lines, and rebuilds the tabs. A suppression flag stops UI
 * change events raised during that sync from being applied back to cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaldeTix.Core.Addins;
using DaldeTix.Core.Common;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using DaldeTix.UI.Controls;
using Microsoft.Win32;

namespace DaldeTix.UI.Workspaces;

public partial class ExcelWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// The workbook currently shown; NewDocument, LoadFile and the constructor replace it, and
    /// every edit handler reads ActiveSheet from it.
    /// </summary>
    private SpreadsheetWorkbookModel _workbook = new();
    /// <summary>
    /// Empty means the workbook has no save target, so Save falls through to SaveAs and the title
    /// shows the default name.
    /// </summary>
    private string _currentFilePath = string.Empty;
    private bool _isModified;
    /// <summary>
    /// Starts true so selection events raised while the constructor sets up the combo boxes are
    /// ignored; handlers that write formatting from UI controls return early while it is set.
    /// </summary>
    private bool _suppressUiSync = true;
    private FindReplaceDialog? _findDialog;

    public DocumentKind Kind => DocumentKind.Spreadsheet;
    /// <summary>
    /// Shows only the file name of the current path, or a default book name when there is no path
    /// (new workbook or an opened template).
    /// </summary>
    public string DocumentTitle => !string.IsNullOrEmpty(_currentFilePath) ? System.IO.Path.GetFileName(_currentFilePath) : "Book1.xlsx";
    public string CurrentFilePath => _currentFilePath;
    public bool IsModified => _isModified;
    public ExcelViewModeKind ViewMode => GridControl.ViewMode;

    public event EventHandler? StateChanged;
    public event EventHandler<string>? RequestOpenFile;

    public ExcelWorkspaceControl()
    {
        InitializeComponent();
        FontFamilyCombo.SelectedIndex = 0;
        FontSizeCombo.SelectedIndex = 2;
        GridControl.SelectionChanged += (_, _) => UpdateSelectionUi();
        // Any cell edit committed in the grid counts as a change, so the host can show the unsaved
        // state.
        GridControl.CellCommitted += (_, _) => { _isModified = true; NotifyStateChanged(); };

        BindWorkbook();

        // The bridge receives three delegates: one returning the current workbook, one returning
        // the selection bounds as (min row, min col, max row, max col), and one the add-in side
        // calls after changing data.
        AddinHostPane.AttachBridge(new ExcelAddinBridge(
            () => _workbook,
            () => (GridControl.SelMinRow, GridControl.SelMinCol, GridControl.SelMaxRow, GridControl.SelMaxCol),
            () =>
            {
                // Dispatcher.Invoke runs the refresh synchronously on this control's UI thread, so
                // the change callback can be raised from another thread without touching WPF
                // elements off-thread.
                Dispatcher.Invoke(() =>
                {
                    FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
                    _isModified = true;
                    GridControl.RefreshView();
                    UpdateSelectionUi();
                    NotifyStateChanged();
                });
            }));
        RefreshAddinRibbon();

        // Setup ends with a clean, unmodified state regardless of what the steps above raised.
        _isModified = false;
        _suppressUiSync = false;
    }

    private void BindWorkbook()
    {
        // Set before touching any control so the toggle, slider and combo events fired while
        // syncing do not write back into the sheet.
        _suppressUiSync = true;
        try
        {
            var sheet = _workbook.ActiveSheet;
            GridLinesToggle.IsChecked = sheet.ShowGridLines;
            GridControl.Bind(_workbook, sheet);

            // Stored zoom is only applied inside 50–200 percent; outside that range the grid and
            // slider keep their previous zoom. For 150 the grid gets 1.5 and the label shows
            // "150%".
            if (sheet.ZoomScalePercent >= 50 && sheet.ZoomScalePercent <= 200)
            {
                double zoomVal = sheet.ZoomScalePercent / 100.0;
                GridControl.ZoomScale = zoomVal;
                ZoomSlider.Value = zoomVal;
                ZoomLabel.Text = $"{sheet.ZoomScalePercent}%";
            }
            // The stored view name is matched case-insensitively, and any unrecognised value falls
            // back to the normal view.
            var viewKind = sheet.SheetViewMode.ToLowerInvariant() switch
            {
                "pagebreakpreview" => ExcelViewModeKind.PageBreakPreview,
                "pagelayout" => ExcelViewModeKind.PageLayout,
                _ => ExcelViewModeKind.Normal
            };
            SetViewMode(viewKind);

            // Tabs are rebuilt on every bind so the active tab's highlight follows
            // ActiveSheetIndex.
            RebuildSheetTabs();
            UpdateSelectionUi();
        }
        finally
        {
            _suppressUiSync = false;
        }
    }

    /// <summary>
    /// Asks about unsaved changes first; a cancel leaves the current workbook untouched.
    /// </summary>
    public void NewDocument()
    {
        if (!ConfirmClose()) return;
        _workbook = new SpreadsheetWorkbookModel();
        _currentFilePath = string.Empty;
        _isModified = false;
        BindWorkbook();
        NotifyStateChanged();
        StatusText.Text = "新規ブックを作成しました。";
    }

    public bool LoadFile(string filePath)
    {
        // A missing file returns false silently, with no message box; only load failures show an
        // error.
        if (!System.IO.File.Exists(filePath)) return false;
        try
        {
            _workbook = WorkbookIO.Load(filePath);
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            // A template (.xltx) loads with no current path, so the first Save goes through SaveAs
            // and the template file is not overwritten; the recent list still records the template
            // path.
            _currentFilePath = ext == ".xltx" ? string.Empty : filePath;
            _isModified = false;
            RecentFilesService.AddRecent(filePath, DocumentKind.Spreadsheet);
            BindWorkbook();
            NotifyStateChanged();
            StatusText.Text = "読み込み完了: " + System.IO.Path.GetFileName(filePath);
            return true;
        }
        catch (Exception ex)
        {
            // Load errors are caught and reported, and the previous workbook stays bound because
            // _workbook is only assigned after a successful load.
            MessageBox.Show("ブック読み込みエラー:\n" + ex.Message, "JalraTia Excel", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    public bool Save()
    {
        // Both the no-path case and the listed extensions are routed to SaveAs, so a workbook
        // opened from one of those formats is never written back in place; SaveAs's filter offers
        // none of them.
        if (string.IsNullOrEmpty(_currentFilePath)) return SaveAs();
        var ext = System.IO.Path.GetExtension(_currentFilePath).ToLowerInvariant();
        if (ext is ".wk3" or ".wk4" or ".123" or ".wks") return SaveAs();
        return SaveToPath(_currentFilePath);
    }

    public bool SaveAs()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel ブック (*.xlsx)|*.xlsx|マクロ有効ブック (*.xlsm)|*.xlsm|Excel 97-2003 (*.xls)|*.xls|Excel テンプレート (*.xltx)|*.xltx|Lotus 1-2-3 (*.wk1)|*.wk1|CSV UTF-8 (*.csv)|*.csv|タブ区切り (*.tsv)|*.tsv",
            DefaultExt = ".xlsx",
            FileName = string.IsNullOrEmpty(_currentFilePath) ? "Book1.xlsx" : System.IO.Path.GetFileName(_currentFilePath),
        };
        // The && short-circuit means a cancelled dialog returns false without saving.
        return dialog.ShowDialog() == true && SaveToPath(dialog.FileName);
    }

    /// <summary>
    /// On success the path, modified flag and recent list are all updated together; on any
    /// exception none of them change and false is returned.
    /// </summary>
    private bool SaveToPath(string path)
    {
        try
        {
            WorkbookIO.Save(_workbook, path);
            _currentFilePath = path;
            _isModified = false;
            RecentFilesService.AddRecent(path, DocumentKind.Spreadsheet);
            NotifyStateChanged();
            StatusText.Text = $"保存しました: {System.IO.Path.GetFileName(path)} ({DateTime.Now:HH:mm:ss})";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存エラー:\n" + ex.Message, "JalraTia Excel", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    public bool ConfirmClose()
    {
        if (!_isModified) return true;
        // Yes saves (and returns false if the save fails or SaveAs is cancelled), No discards by
        // returning true, and Cancel or closing the box returns false so the caller aborts.
        var result = MessageBox.Show("'" + DocumentTitle + "' の変更を保存しますか？", "JalraTia Excel", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes) return Save();
        return result == MessageBoxResult.No;
    }

    private void NotifyStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Refreshes the name box, formula bar and status summary from the active cell and selection;
    /// the suppression flag keeps the text changes from being treated as user edits.
    /// </summary>
    private void UpdateSelectionUi()
    {
        _suppressUiSync = true;
        try
        {
            NameBox.Text = FormulaEvaluator.ToCellReference(GridControl.ActiveRow, GridControl.ActiveCol);

            var cell = _workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol);
            // A formula takes precedence over its computed value, so the bar shows what the user
            // typed.
            FormulaBarBox.Text = cell == null ? string.Empty : !string.IsNullOrEmpty(cell.Formula) ? cell.Formula : cell.Value;

            var list = new List<double>();
            int count = 0;
            // The scan is capped at 201 rows by 41 columns from the selection's top-left corner to
            // keep large selections cheap; cells beyond that are left out of the summary.
            for (int r = GridControl.SelMinRow; r <= Math.Min(GridControl.SelMaxRow, GridControl.SelMinRow + 200); r++)
            {
                for (int c = GridControl.SelMinCol; c <= Math.Min(GridControl.SelMaxCol, GridControl.SelMinCol + 40); c++)
                {
                    var target = _workbook.ActiveSheet.TryGetCell(r, c);
                    // Count includes every non-empty cell, but only values that parse as numbers
                    // in the invariant culture feed the average and sum.
                    if (target != null && !string.IsNullOrEmpty(target.Value))
                    {
                        count++;
                        if (double.TryParse(target.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) list.Add(parsed);
                    }
                }
            }

            // The numeric summary needs at least two numbers. For cells "3", "5" and "x" it shows
            // average 4, count 3 and sum 8; with fewer numbers the active cell's comment is shown
            // instead, if any.
            if (list.Count >= 2)
            {
                SelectionSummaryText.Text = $"平均: {list.Average():G6}   データの個数: {count}   合計: {list.Sum():G12}";
            }
            else if (!string.IsNullOrEmpty(cell?.Comment))
            {
                SelectionSummaryText.Text = "コメント: " + cell.Comment;
            }
            else
            {
                SelectionSummaryText.Text = string.Empty;
            }
        }
        finally
        {
            _suppressUiSync = false;
        }
    }

    /// <summary>
    /// Recreates one button per worksheet in order; the active sheet gets a white background, bold
    /// green text and a thicker bottom border.
    /// </summary>
    private void RebuildSheetTabs()
    {
        SheetTabsPanel.Children.Clear();
        for (int i = 0; i < _workbook.Worksheets.Count; i++)
        {
            // A per-iteration copy of the index is captured so each tab's handlers refer to their
            // own sheet rather than the final loop value.
            int idx = i;
            var w = _workbook.Worksheets[i];
            bool active = idx == _workbook.ActiveSheetIndex;
            var tab = new Button
            {
                Content = w.Name,
                Padding = new Thickness(12, 3, 12, 3),
                Margin = new Thickness(0, 0, 3, 0),
                Background = active ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235)),
                Foreground = active ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 124, 65)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
                FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219)),
                BorderThickness = new Thickness(1, 1, 1, active ? 2 : 1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            // A tab colour is stored without or with a leading '#'; it is normalised to one '#'
            // before parsing, and an unparseable value leaves the default grey border.
            if (!string.IsNullOrEmpty(w.TabColorHex))
            {
                try
                {
                    tab.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + w.TabColorHex.TrimStart('#')));
                }
                catch { }
            }

            // 表示中のシートのタブはそのまま残す（作り直すとダブルクリックが届かない）
            tab.Click += (_, _) => { if (idx != _workbook.ActiveSheetIndex) SwitchSheet(idx); };
            // Double-click renames; the click handler above skips switching for the active tab so
            // this tab is not replaced before the double-click arrives.
            tab.MouseDoubleClick += (_, _) => RenameSheet(idx);

            // Each tab has its own context menu whose items close over that tab's index.
            var ctxMenu = new ContextMenu();
            var renameItem = new MenuItem { Header = "シート名の変更" };
            renameItem.Click += (_, _) => RenameSheet(idx);
            var copyItem = new MenuItem { Header = "シートの複製" };
            copyItem.Click += (_, _) => DuplicateSheet(idx);
            var deleteItem = new MenuItem { Header = "シートの削除" };
            deleteItem.Click += (_, _) => DeleteSheet(idx);
            ctxMenu.Items.Add(renameItem);
            ctxMenu.Items.Add(copyItem);
            ctxMenu.Items.Add(deleteItem);
            tab.ContextMenu = ctxMenu;

            SheetTabsPanel.Children.Add(tab);
        }
    }

    private void SwitchSheet(int idx)
    {
        // Out-of-range indexes are ignored; a valid switch rebinds everything so zoom, view mode
        // and tabs match the new sheet.
        if (idx < 0 || idx >= _workbook.Worksheets.Count) return;
        _workbook.ActiveSheetIndex = idx;
        BindWorkbook();
    }

    private void RenameSheet(int idx)
    {
        var w = _workbook.Worksheets[idx];
        // PromptSimple returns null when the window is closed without OK; null, empty and
        // whitespace-only answers leave the name unchanged, otherwise the trimmed text is used.
        var val = PromptSimple("シート名の変更", "新しいシート名:", w.Name);
        if (!string.IsNullOrWhiteSpace(val))
        {
            w.Name = val.Trim();
            _isModified = true;
            RebuildSheetTabs();
            NotifyStateChanged();
        }
    }

    private void DuplicateSheet(int idx)
    {
        var src = _workbook.Worksheets[idx];
        // The copy is named after the source with " (2)" appended, appended at the end of the list
        // and made active.
        var copy = src.Clone(src.Name + " (2)");
        _workbook.Worksheets.Add(copy);
        _workbook.ActiveSheetIndex = _workbook.Worksheets.Count - 1;
        _isModified = true;
        BindWorkbook();
        NotifyStateChanged();
    }

    private void DeleteSheet(int idx)
    {
        // The last remaining sheet is never deleted, so the workbook always keeps at least one
        // worksheet.
        if (_workbook.Worksheets.Count <= 1) return;
        _workbook.Worksheets.RemoveAt(idx);
        // Keeps the same sheet active when an earlier one is removed. With three sheets and sheet
        // 2 active, deleting sheet 0 gives 2 − 1 = 1; deleting sheet 2 itself gives 2, clamped to
        // 1, the new last sheet.
        _workbook.ActiveSheetIndex = Math.Clamp(_workbook.ActiveSheetIndex - (idx < _workbook.ActiveSheetIndex ? 1 : 0), 0, _workbook.Worksheets.Count - 1);
        _isModified = true;
        BindWorkbook();
        NotifyStateChanged();
    }

    private void OnAddSheetClick(object sender, RoutedEventArgs e)
    {
        // The name search starts at count + 1 and skips names already taken, compared without
        // case. With sheets "Sheet1" and "Sheet3" it tries 3, finds it taken and picks "Sheet4".
        int n = _workbook.Worksheets.Count + 1;
        while (_workbook.Worksheets.Any(w => w.Name.Equals($"Sheet{n}", StringComparison.OrdinalIgnoreCase))) n++;
        _workbook.Worksheets.Add(new SpreadsheetWorksheetModel { Name = $"Sheet{n}" });
        _workbook.ActiveSheetIndex = _workbook.Worksheets.Count - 1;
        _isModified = true;
        BindWorkbook();
        NotifyStateChanged();
    }

    /// <summary>
    /// Runs the edit on every cell of the inclusive selection rectangle, obtained through GetCell
    /// rather than TryGetCell, then refreshes and marks the workbook changed once for the whole
    /// batch.
    /// </summary>
    private void ApplyToSelection(Action<SpreadsheetCellModel> editAction)
    {
        var sheet = _workbook.ActiveSheet;
        for (int r = GridControl.SelMinRow; r <= GridControl.SelMaxRow; r++)
        {
            for (int c = GridControl.SelMinCol; c <= GridControl.SelMaxCol; c++)
            {
                editAction(sheet.GetCell(r, c));
            }
        }
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnWorkspacePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held WPF reports the key as Key.System with the real key in SystemKey, so
        // both are checked to catch Alt+F11.
        if ((e.Key == Key.F11 || e.SystemKey == Key.F11) && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
        {
            OnOpenVbaIdeClick(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.F9)
        {
            OnRecalcClick(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            OnOpenFindReplace(sender, e);
            e.Handled = true;
        }
    }

    private void OnNameBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The typed reference is parsed into a row and column, and the grid moves its active
            // cell there.
            var (r, c) = FormulaEvaluator.ParseCellReference(NameBox.Text);
            GridControl.NavigateTo(r, c);
            GridControl.Focus();
            e.Handled = true;
        }
    }

    private void OnFormulaBarKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter commits the formula bar text to the active cell through the grid, the same
            // path as typing into the grid, so its commit event marks the workbook changed.
            GridControl.ApplyCellInput(GridControl.ActiveRow, GridControl.ActiveCol, FormulaBarBox.Text);
            GridControl.Focus();
            e.Handled = true;
        }
    }

    private void OnNewClick(object sender, RoutedEventArgs e) => NewDocument();
    private void OnOpenClick(object sender, RoutedEventArgs e) => ShowOpenDialog();
    private void OnSaveClick(object sender, RoutedEventArgs e) => Save();

    public void ShowOpenDialog()
    {
        // Confirms unsaved changes before the dialog opens, so a cancel leaves the current
        // workbook loaded.
        if (!ConfirmClose()) return;
        var dialog = new OpenFileDialog
        {
            Filter = "対応スプレッドシート (*.xlsx;*.xlsm;*.xltx;*.xls;*.wk1;*.wk3;*.wk4;*.123;*.wks;*.csv;*.tsv)|*.xlsx;*.xlsm;*.xltx;*.xls;*.wk1;*.wk3;*.wk4;*.123;*.wks;*.csv;*.tsv|Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Lotus 1-2-3 (*.wk1;*.wk3;*.123)|*.wk1;*.wk3;*.123|すべて (*.*)|*.*",
        };
        if (dialog.ShowDialog() == true) LoadFile(dialog.FileName);
    }

    private void OnFontFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUiSync) return;
        // Only applies when the selected item is a ComboBoxItem whose content is a string; the
        // font name is taken from that content.
        if (FontFamilyCombo.SelectedItem is ComboBoxItem item && item.Content is string font)
            ApplyToSelection(c => c.FontFamily = font);
    }

    private void OnFontSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressUiSync) return;
        // The size is parsed from the item's text in the invariant culture; an unparseable item
        // changes nothing.
        if (FontSizeCombo.SelectedItem is ComboBoxItem item && double.TryParse(item.Content?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var sz))
            ApplyToSelection(c => c.FontSizePt = sz);
    }

    private void OnToggleBold(object sender, RoutedEventArgs e)
    {
        // The new state is the inverse of the active cell's state, with a missing cell counted as
        // not bold, and that one value is applied to the whole selection so mixed selections
        // become uniform.
        bool target = !(_workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol)?.IsBold ?? false);
        ApplyToSelection(c => c.IsBold = target);
    }

    private void OnToggleItalic(object sender, RoutedEventArgs e)
    {
        bool target = !(_workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol)?.IsItalic ?? false);
        ApplyToSelection(c => c.IsItalic = target);
    }

    private void OnToggleUnderline(object sender, RoutedEventArgs e)
    {
        bool target = !(_workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol)?.IsUnderline ?? false);
        ApplyToSelection(c => c.IsUnderline = target);
    }

    private void OnBorderGridClick(object sender, RoutedEventArgs e)
    {
        ApplyToSelection(c =>
        {
            var v = new CellBorderSideModel { Style = CellBorderStyleKind.Thin, ColorHex = "000000" };
            // The left side uses the new object and the other three get clones, so later edits to
            // one side do not affect the others.
            c.Borders = new CellBordersModel { Left = v, Right = v.Clone(), Top = v.Clone(), Bottom = v.Clone() };
        });
    }

    private void OnBorderClearClick(object sender, RoutedEventArgs e)
    {
        // Both the structured borders and the string border style are reset so neither leaves a
        // border behind.
        ApplyToSelection(c => { c.Borders = new CellBordersModel(); c.BorderStyle = string.Empty; });
    }

    private void OnFillColorSelected(object s, string hex) => ApplyToSelection(c => c.BackgroundColorHex = hex);
    private void OnTextColorSelected(object s, string hex) => ApplyToSelection(c => c.TextColorHex = hex);

    private void OnAlignLeft(object sender, RoutedEventArgs e) => ApplyToSelection(c => c.Alignment = TextAlignmentKind.Left);
    private void OnAlignCenter(object sender, RoutedEventArgs e) => ApplyToSelection(c => c.Alignment = TextAlignmentKind.Center);
    private void OnAlignRight(object sender, RoutedEventArgs e) => ApplyToSelection(c => c.Alignment = TextAlignmentKind.Right);
    private void OnToggleWrapText(object sender, RoutedEventArgs e)
    {
        // Same toggle rule as bold: the active cell decides, and the result is applied to the
        // whole selection.
        bool target = !(_workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol)?.WrapText ?? false);
        ApplyToSelection(c => c.WrapText = target);
    }

    private void OnMergeCellsClick(object sender, RoutedEventArgs e)
    {
        int r1 = GridControl.SelMinRow, r2 = GridControl.SelMaxRow;
        int c1 = GridControl.SelMinCol, c2 = GridControl.SelMaxCol;
        // A single-cell selection is not a merge and is ignored.
        if (r1 == r2 && c1 == c2) return;
        var sheet = _workbook.ActiveSheet;
        var rangeKey = FormulaEvaluator.ToCellReference(r1, c1) + ":" + FormulaEvaluator.ToCellReference(r2, c2);
        // The range is stored as two cell references joined by ':', added only if that exact text
        // is not already present.
        if (!sheet.MergedRanges.Contains(rangeKey)) sheet.MergedRanges.Add(rangeKey);

        var origCell = sheet.GetCell(r1, c1);
        origCell.IsMergedOrigin = true;
        // The origin cell holds the span as offsets: a 2-row by 3-column selection gives
        // MergeAcross 2 and MergeDown 1.
        origCell.MergeAcross = c2 - c1;
        origCell.MergeDown = r2 - r1;

        for (int r = r1; r <= r2; r++)
        {
            for (int c = c1; c <= c2; c++)
            {
                // Every cell in the rectangle except the top-left origin is flagged as covered by
                // the merge.
                if (r != r1 || c != c1)
                {
                    var child = sheet.GetCell(r, c);
                    child.IsMergedChild = true;
                }
            }
        }
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnUnmergeCellsClick(object sender, RoutedEventArgs e)
    {
        // Drop the merged ranges the selection touches too (the grid and the save read MergedRanges)
        _workbook.ActiveSheet.MergedRanges.RemoveAll(m => m.Split(':') is [var a, var b] && FormulaEvaluator.ParseCellReference(a) is var (r1, c1) && FormulaEvaluator.ParseCellReference(b) is var (r2, c2)
            && r1 <= GridControl.SelMaxRow && r2 >= GridControl.SelMinRow && c1 <= GridControl.SelMaxCol && c2 >= GridControl.SelMinCol);
        // Merge flags and spans are cleared only on cells inside the selection.
        ApplyToSelection(c => { c.IsMergedOrigin = false; c.IsMergedChild = false; c.MergeAcross = 0; c.MergeDown = 0; });
    }

    private void OnNumFmtChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null checks cover the handler firing while the XAML is still loading, before the
        // grid or combo fields are assigned.
        if (_suppressUiSync || GridControl == null || NumFmtCombo == null) return;
        // The number format code comes from the item's Tag, not its displayed text.
        if (NumFmtCombo.SelectedItem is ComboBoxItem item && item.Tag is string fmt)
            ApplyToSelection(c => c.NumberFormat = fmt);
    }

    private void OnInsertColumnChart(object sender, RoutedEventArgs e) => AddChart(OfficeChartKind.Column);
    private void OnInsertLineChart(object sender, RoutedEventArgs e) => AddChart(OfficeChartKind.Line);
    private void OnInsertPieChart(object sender, RoutedEventArgs e) => AddChart(OfficeChartKind.Pie);

    private void AddChart(OfficeChartKind kind)
    {
        var sheet = _workbook.ActiveSheet;
        int startRow = GridControl.SelMinRow;
        // With a multi-row selection the chart spans it; otherwise it covers at least one row
        // below the start and up to row 6 when the sheet is that long. Start row 2 on a 10-row
        // sheet gives Max(3, Min(10, 6)) = 6.
        int endRow = GridControl.SelMaxRow > startRow ? GridControl.SelMaxRow : Math.Max(startRow + 1, Math.Min(sheet.MaxRow, 6));
        int startCol = GridControl.SelMinCol;
        int valCol = GridControl.SelMaxCol > startCol ? startCol + 1 : startCol + 1;

        // Categories come from the first selected column, values from the next column, and the
        // chart is placed two columns right of the value column, level with the start row.
        sheet.Charts.Add(new SpreadsheetChartModel
        {
            Title = sheet.Name + " グラフ",
            ChartKind = kind,
            CategoryColumn = startCol,
            ValueColumn = valCol,
            StartRow = startRow,
            EndRow = endRow,
            PositionColumn = valCol + 2,
            PositionRow = startRow
        });
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnInsertPivotClick(object sender, RoutedEventArgs e)
    {
        var sheet = _workbook.ActiveSheet;
        // The row field is the first selected column and the value field the column after it; the
        // pivot's target sheet name is derived from the source sheet name.
        var config = new SpreadsheetPivotModel
        {
            Name = "Pivot_" + sheet.Name,
            SourceSheet = sheet.Name,
            RowFieldColumn = GridControl.SelMinCol,
            ValueFieldColumn = GridControl.SelMaxCol > GridControl.SelMinCol ? GridControl.SelMinCol + 1 : GridControl.SelMinCol + 1,
            TargetSheet = "集計_" + sheet.Name
        };
        // The generated sheet is appended and made active, then rebound so the tabs show it.
        var pivotSheet = PivotEngine.CreatePivotSheet(sheet, config);
        _workbook.Worksheets.Add(pivotSheet);
        _workbook.ActiveSheetIndex = _workbook.Worksheets.Count - 1;
        _isModified = true;
        BindWorkbook();
        NotifyStateChanged();
    }

    private void OnAddCommentClick(object sender, RoutedEventArgs e)
    {
        var cell = _workbook.ActiveSheet.GetCell(GridControl.ActiveRow, GridControl.ActiveCol);
        var val = PromptSimple("コメント挿入", "セルコメント:", cell.Comment);
        // Only a closed prompt (null) cancels; an empty answer is stored and clears the comment.
        if (val == null) return;
        cell.Comment = val;
        _isModified = true;
        GridControl.RefreshView();
        UpdateSelectionUi();
        NotifyStateChanged();
    }

    private void OnOpenInsertFunction(object sender, RoutedEventArgs e)
    {
        var dialog = new InsertFunctionDialog { Owner = Window.GetWindow(this) };
        // Only a confirmed dialog with a non-empty stub changes the formula bar, which also keeps
        // Length − 1 from going negative.
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedFormulaStub))
        {
            FormulaBarBox.Text = dialog.SelectedFormulaStub;
            FormulaBarBox.Focus();
            // The caret lands one character before the end of the inserted stub; nothing is
            // committed until Enter in the formula bar.
            FormulaBarBox.CaretIndex = FormulaBarBox.Text.Length - 1;
        }
    }

    private void OnAutoSumClick(object sender, RoutedEventArgs e)
    {
        int r = GridControl.ActiveRow, c = GridControl.ActiveCol;
        // Row 1 has nothing above it, so AutoSum does nothing there. At row 5 the formula sums
        // rows 1 to 4 of the active column.
        if (r > 1)
        {
            var colA = FormulaEvaluator.ToCellReference(1, c);
            var colEnd = FormulaEvaluator.ToCellReference(r - 1, c);
            GridControl.ApplyCellInput(r, c, $"=SUM({colA}:{colEnd})");
        }
    }

    private void OnRecalcClick(object sender, RoutedEventArgs e)
    {
        // Recalculation alone does not set the modified flag.
        FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
        GridControl.RefreshView();
        UpdateSelectionUi();
        StatusText.Text = "ワークシートを再計算しました。";
    }

    private void OnSortAscClick(object sender, RoutedEventArgs e) => SortColumn(descending: false);
    private void OnSortDescClick(object sender, RoutedEventArgs e) => SortColumn(descending: true);

    private void SortColumn(bool descending)
    {
        var sheet = _workbook.ActiveSheet;
        int col = GridControl.ActiveCol;
        // A multi-row selection sorts just those rows; otherwise rows 2 to the sheet's last row
        // are sorted and row 1 stays in place.
        int startRow = GridControl.SelMaxRow > GridControl.SelMinRow ? GridControl.SelMinRow : 2;
        int endRow = GridControl.SelMaxRow > GridControl.SelMinRow ? GridControl.SelMaxRow : sheet.MaxRow;
        if (endRow <= startRow) return;

        // Every row is snapshotted across all columns before any write, because writing back in
        // place would otherwise overwrite rows not yet read; Borders is copied by reference, the
        // rest by value.
        var rows = new List<List<SpreadsheetCellModel>>();
        for (int r = startRow; r <= endRow; r++)
        {
            var rowCells = new List<SpreadsheetCellModel>();
            for (int c = 1; c <= sheet.MaxColumn; c++)
            {
                var orig = sheet.GetCell(r, c);
                rowCells.Add(new SpreadsheetCellModel
                {
                    Column = c,
                    Value = orig.Value,
                    Formula = orig.Formula,
                    NumberFormat = orig.NumberFormat,
                    IsBold = orig.IsBold,
                    IsItalic = orig.IsItalic,
                    IsUnderline = orig.IsUnderline,
                    IsStrikeThrough = orig.IsStrikeThrough,
                    FontFamily = orig.FontFamily,
                    FontSizePt = orig.FontSizePt,
                    Alignment = orig.Alignment,
                    VerticalAlignment = orig.VerticalAlignment,
                    WrapText = orig.WrapText,
                    Borders = orig.Borders,
                    BorderStyle = orig.BorderStyle,
                    Comment = orig.Comment,
                    HyperlinkUrl = orig.HyperlinkUrl,
                    BackgroundColorHex = orig.BackgroundColorHex,
                    TextColorHex = orig.TextColorHex
                });
            }
            rows.Add(rowCells);
        }

        // The key tuples sort by Type, then Number, then Text: numbers before text before empty.
        // Ascending "10", "2", "b", "" becomes 2, 10, b, empty. Descending first puts non-empty
        // rows ahead, then reverses the tuple order so text comes before numbers.
        var ordered = descending
            ? rows.OrderBy(row => ParseSortKey(row.FirstOrDefault(x => x.Column == col)?.Value).Type == 2).ThenByDescending(row => ParseSortKey(row.FirstOrDefault(x => x.Column == col)?.Value)) // Empty at bottom in both orders
            : rows.OrderBy(row => ParseSortKey(row.FirstOrDefault(x => x.Column == col)?.Value));

        // Sorted rows are written back starting at the range's first row, so the range keeps its
        // position and size.
        int writeR = startRow;
        foreach (var rowCells in ordered)
        {
            foreach (var rc in rowCells)
            {
                var target = sheet.GetCell(writeR, rc.Column);
                target.Value = rc.Value;
                target.Formula = rc.Formula;
                target.NumberFormat = rc.NumberFormat;
                target.IsBold = rc.IsBold;
                target.IsItalic = rc.IsItalic;
                target.IsUnderline = rc.IsUnderline;
                target.IsStrikeThrough = rc.IsStrikeThrough;
                target.FontFamily = rc.FontFamily;
                target.FontSizePt = rc.FontSizePt;
                target.Alignment = rc.Alignment;
                target.VerticalAlignment = rc.VerticalAlignment;
                target.WrapText = rc.WrapText;
                target.Borders = rc.Borders;
                target.BorderStyle = rc.BorderStyle;
                target.Comment = rc.Comment;
                target.HyperlinkUrl = rc.HyperlinkUrl;
                target.BackgroundColorHex = rc.BackgroundColorHex;
                target.TextColorHex = rc.TextColorHex;
            }
            writeR++;
        }
        // Values and formulas have moved, so the sheet is recalculated before refresh.
        FormulaEvaluator.RecalculateSheet(sheet, _workbook);
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    /// <summary>
    /// Type 0 marks a number parsed in the invariant culture, 1 other text and 2 a null or empty
    /// value; unused fields are zero or empty so they do not affect the order within a type.
    /// </summary>
    private static (int Type, double Number, string Text) ParseSortKey(string? val)
    {
        if (string.IsNullOrEmpty(val)) return (2, 0, string.Empty);
        if (double.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n)) return (0, n, string.Empty);
        return (1, 0, val);
    }

    private void OnAddDataBarClick(object sender, RoutedEventArgs e)
    {
        // The data bar rule applies to the whole active column with a fixed Value1 of 100000 and a
        // fixed fill colour.
        _workbook.ActiveSheet.ConditionalFormattingRules.Add(new ConditionalFormattingRuleModel
        {
            RuleKind = ConditionalFormattingRuleKind.DataBar,
            ColumnIndex = GridControl.ActiveCol,
            Value1 = 100000,
            FillColorHex = "107C41"
        });
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnAddValidationClick(object sender, RoutedEventArgs e)
    {
        var val = PromptSimple("データの入力規則", "許可リスト (カンマ区切り):", "承認,未承認,保留");
        // A cancelled or blank answer adds no rule. The list is split on commas and trimmed, so
        // "a, b" gives "a" and "b", and "a,,b" yields an empty entry between them.
        if (string.IsNullOrWhiteSpace(val)) return;
        _workbook.ActiveSheet.DataValidations.Add(new DataValidationModel
        {
            ColumnIndex = GridControl.ActiveCol,
            AllowedValues = val.Split(',').Select(s => s.Trim()).ToList()
        });
        _isModified = true;
        NotifyStateChanged();
    }

    private void OnViewNormalClick(object sender, RoutedEventArgs e) => SetViewMode(ExcelViewModeKind.Normal);
    private void OnViewPageLayoutClick(object sender, RoutedEventArgs e) => SetViewMode(ExcelViewModeKind.PageLayout);
    private void OnViewPageBreakClick(object sender, RoutedEventArgs e) => SetViewMode(ExcelViewModeKind.PageBreakPreview);

    public void SetViewMode(ExcelViewModeKind mode)
    {
        // The null checks cover calls made before the XAML elements exist.
        if (GridControl == null) return;
        GridControl.ViewMode = mode;
        if (ViewNormalBtn != null) ViewNormalBtn.IsChecked = mode == ExcelViewModeKind.Normal;
        if (ViewPageLayoutBtn != null) ViewPageLayoutBtn.IsChecked = mode == ExcelViewModeKind.PageLayout;
        if (ViewPageBreakBtn != null) ViewPageBreakBtn.IsChecked = mode == ExcelViewModeKind.PageBreakPreview;
        // Page layout shows the header banner and insets the grid with a margin; the other modes
        // hide it and remove the margin.
        if (PageLayoutHeaderBanner != null) PageLayoutHeaderBanner.Visibility = mode == ExcelViewModeKind.PageLayout ? Visibility.Visible : Visibility.Collapsed;
        GridControl.Margin = mode == ExcelViewModeKind.PageLayout ? new Thickness(16, 8, 16, 12) : new Thickness(0);
        if (StatusText != null)
        {
            StatusText.Text = mode switch
            {
                ExcelViewModeKind.PageLayout => "ページ レイアウト表示",
                ExcelViewModeKind.PageBreakPreview => "改ページ プレビュー表示",
                _ => "標準表示"
            };
        }
    }

    private void OnToggleGridLines(object sender, RoutedEventArgs e)
    {
        if (_suppressUiSync || GridControl == null || GridLinesToggle == null) return;
        // The setting is stored on the sheet, which is what BindWorkbook reads back when switching
        // sheets; it does not set the modified flag.
        _workbook.ActiveSheet.ShowGridLines = GridLinesToggle.IsChecked == true;
        GridControl.RefreshView();
    }

    private void OnToggleFormulaBar(object sender, RoutedEventArgs e)
    {
        if (_suppressUiSync || FormulaBarRow == null || FormulaBarToggle == null) return;
        // Formula bar visibility is UI-only and is not stored in the workbook.
        FormulaBarRow.Visibility = FormulaBarToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnFreezePanesClick(object sender, RoutedEventArgs e)
    {
        // Freezes every row above and column left of the active cell: active row 3, column 2
        // freezes 2 rows and 1 column; the clamp keeps row or column 1 at zero.
        _workbook.ActiveSheet.FreezeRow = Math.Max(0, GridControl.ActiveRow - 1);
        _workbook.ActiveSheet.FreezeColumn = Math.Max(0, GridControl.ActiveCol - 1);
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnUnfreezePanesClick(object sender, RoutedEventArgs e)
    {
        _workbook.ActiveSheet.FreezeRow = 0;
        _workbook.ActiveSheet.FreezeColumn = 0;
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }

    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressUiSync || GridControl == null || ZoomLabel == null) return;
        // The slider value is the scale factor itself, so 1.25 shows "125%"; the sheet's stored
        // zoom percent is not updated here.
        GridControl.ZoomScale = e.NewValue;
        ZoomLabel.Text = $"{Math.Round(e.NewValue * 100)}%";
    }

    private void OnOpenFindReplace(object sender, RoutedEventArgs e)
    {
        // One modeless dialog is reused; once it has been closed it is no longer loaded, so a
        // fresh one is created and wired.
        if (_findDialog == null || !_findDialog.IsLoaded)
        {
            _findDialog = new FindReplaceDialog { Owner = Window.GetWindow(this) };
            // Handlers are attached only when a new dialog is created, so each request is handled
            // once.
            _findDialog.FindNextRequested += (_, req) => FindInSheet(req);
            _findDialog.ReplaceRequested += (_, req) => ReplaceInSheet(req, single: true);
            _findDialog.ReplaceAllRequested += (_, req) => ReplaceInSheet(req, single: false);
            _findDialog.Show();
        }
        else _findDialog.Activate();
    }

    private void FindInSheet(FindReplaceRequest req)
    {
        var comparison = req.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Only stored cells are visited, in row-then-column order, and only their Value text is
        // searched, not formulas.
        foreach (var c in _workbook.ActiveSheet.Cells.Values.OrderBy(x => x.Row).ThenBy(x => x.Column))
        {
            // The search starts strictly after the active cell and does not wrap; after FindNext
            // moves the active cell, the next call continues from the match.
            if (c.Row > GridControl.ActiveRow || (c.Row == GridControl.ActiveRow && c.Column > GridControl.ActiveCol))
            {
                if (c.Value.Contains(req.FindText, comparison))
                {
                    GridControl.NavigateTo(c.Row, c.Column);
                    _findDialog?.SetStatus(FormulaEvaluator.ToCellReference(c.Row, c.Column) + " に移動しました。");
                    return;
                }
            }
        }
        _findDialog?.SetStatus("これ以降に見つかりませんでした。");
    }

    private void ReplaceInSheet(FindReplaceRequest req, bool single)
    {
        var comparison = req.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int count = 0;
        // 検索で移動したアクティブセルから行順に探す (1 件の置換は見つけたセルを置き換える)
        foreach (var c in _workbook.ActiveSheet.Cells.Values.OrderBy(x => x.Row < GridControl.ActiveRow || (x.Row == GridControl.ActiveRow && x.Column < GridControl.ActiveCol)).ThenBy(x => x.Row).ThenBy(x => x.Column))
        {
            if (c.Value.Contains(req.FindText, comparison))
            {
                // Every occurrence inside the matched cell is replaced with the same case rule
                // used for matching.
                c.Value = c.Value.Replace(req.FindText, req.ReplaceText, comparison);
                count++;
                if (single) break;
            }
        }
        // Recalculation, refresh and change notification only happen when at least one cell
        // changed; the count is always reported.
        if (count > 0)
        {
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        }
        _findDialog?.SetStatus($"{count} セル置換しました。");
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // The grid's visual is sent to the printer, so output is whatever the grid is currently
        // rendering.
        if (dialog.ShowDialog() == true) dialog.PrintVisual(GridControl, DocumentTitle);
    }

    private void OnOpenVbaIdeClick(object sender, RoutedEventArgs e)
    {
        // The last delegate runs when the editor reports changes: it recalculates the active
        // sheet, marks the workbook changed and refreshes the grid.
        var dialog = new VbaIdeWindow(_workbook.VbaModules, _workbook, null, null, () =>
        {
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        })
        { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void OnRunFirstMacroClick(object sender, RoutedEventArgs e)
    {
        // With no VBA modules there is nothing to run, so the editor opens instead.
        if (_workbook.VbaModules.Count == 0)
        {
            OnOpenVbaIdeClick(sender, e);
            return;
        }
        try
        {
            var runtime = new VbaRuntime { Workbook = _workbook };
            // The whole module list is passed to ExecuteModules with a runtime bound to this
            // workbook; any exception from it is shown as a macro error.
            VbaEditorService.ExecuteModules(_workbook.VbaModules, null, runtime);
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            // A successful run always marks the workbook changed, whether or not the macro wrote
            // anything.
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show("マクロエラー:\n" + ex.Message, "JalraTia VBA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnOpenBackstageClick(object sender, RoutedEventArgs e)
    {
        // The backstage receives the current path and a summary with the sheet count and the
        // number of stored cells on the active sheet.
        Backstage.RefreshRecentList(_currentFilePath, $"シート数: {_workbook.Worksheets.Count} / アクティブシートセル数: {_workbook.ActiveSheet.Cells.Count}");
        Backstage.Visibility = Visibility.Visible;
    }

    private void OnBackstageClose(object? s, EventArgs e) => Backstage.Visibility = Visibility.Collapsed;
    private void OnBackstageNew(object? s, EventArgs e) => NewDocument();
    private void OnBackstageOpen(object? s, EventArgs e) => ShowOpenDialog();
    private void OnBackstageOpenRecent(object? s, string path)
    {
        // Spreadsheet files load here after the unsaved-changes check; other document kinds are
        // handed to the host through RequestOpenFile.
        var kind = RecentFilesService.DetectDocumentKind(path);
        if (kind == DocumentKind.Spreadsheet)
        {
            if (ConfirmClose()) LoadFile(path);
        }
        else RequestOpenFile?.Invoke(this, path);
    }
    private void OnBackstageSave(object? s, EventArgs e) => Save();
    private void OnBackstageSaveAs(object? s, EventArgs e) => SaveAs();
    private void OnBackstagePrint(object? s, EventArgs e) => OnPrintClick(this, new RoutedEventArgs());
    private void OnBackstageExport(object? s, EventArgs e)
    {
        // Export writes the workbook to the chosen file but leaves the current path, modified flag
        // and recent list unchanged.
        var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv|Lotus 1-2-3 (*.wk1)|*.wk1", FileName = "export.csv" };
        if (dialog.ShowDialog() != true) return;
        try { WorkbookIO.Save(_workbook, dialog.FileName); }
        catch (Exception ex) { MessageBox.Show("保存エラー:\n" + ex.Message, "JalraTia Excel", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private string? PromptSimple(string title, string label, string defaultVal)
    {
        // Builds a small modal window with a label, a text box pre-filled with the default and an
        // OK button owned by this control's window.
        var win = new Window { Title = title, Width = 360, Height = 150, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ResizeMode = ResizeMode.NoResize };
        var stack = new StackPanel { Margin = new Thickness(14) };
        stack.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 8) });
        var tb = new TextBox { Text = defaultVal, Height = 26, Margin = new Thickness(0, 0, 0, 10) };
        stack.Children.Add(tb);
        // IsDefault lets Enter press OK; setting DialogResult closes the window and makes
        // ShowDialog return true.
        var btn = new Button { Content = "OK", Width = 80, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        btn.Click += (_, _) => { win.DialogResult = true; };
        stack.Children.Add(btn);
        win.Content = stack;
        // Closing the window any other way returns null, which callers treat as cancel.
        return win.ShowDialog() == true ? tb.Text : null;
    }

    private void OnCloseAddinPane(object sender, EventArgs e)
    {
        AddinHostPane.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The manager gets callbacks to rebuild the add-in buttons and to launch an add-in; after it
    /// closes the sheet is recalculated and redrawn without setting the modified flag.
    /// </summary>
    private async void OnAddinManagerClick(object sender, RoutedEventArgs e)
    {
        await AddinRibbonHelper.OpenManagerAsync(this, OfficeHostKind.Excel,
            RefreshAddinRibbon,
            entry => LaunchExcelAddin(entry, null));
        FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
        GridControl.RefreshView();
    }

    private void RefreshAddinRibbon()
    {
        // TryFindResource yields null when the style is missing, and that null is passed through
        // to the helper as the button style.
        AddinRibbonHelper.PopulateButtons(AddinButtonsPanel, OfficeHostKind.Excel,
            TryFindResource("RibbonButtonStyle") as Style,
            (entry, cmd) => LaunchExcelAddin(entry, cmd));
    }

    private async System.Threading.Tasks.Task LaunchExcelAddin(OfficeAddinEntry entry, OfficeAddinCommandModel? cmd)
    {
        // Web add-ins open in the side pane; any other kind is offered to the VBA path, which runs
        // its modules against this workbook.
        if (entry.Kind == OfficeAddinKind.OfficeJs)
        {
            AddinHostPane.Visibility = Visibility.Visible;
            await AddinHostPane.LoadAddinAsync(entry, cmd);
        }
        else if (AddinRibbonHelper.TryRunVbaAddin(entry, mods =>
        {
            var runtime = new VbaRuntime { Workbook = _workbook };
            VbaEditorService.ExecuteModules(mods, null, runtime);
        }))
        {
            // The sheet is recalculated and marked changed only when the VBA add-in helper reports
            // that it ran.
            FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
            _isModified = true;
            GridControl.RefreshView();
            NotifyStateChanged();
        }
    }
}
