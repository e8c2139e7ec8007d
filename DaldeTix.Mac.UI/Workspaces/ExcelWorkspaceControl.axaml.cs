/*
 * Hosts one spreadsheet workbook in the document window. It owns the workbook model, the current
 * file path and the modified flag, while GridControl shows and edits the active sheet.
 * BindWorkbook pushes the active sheet into the grid, zoom, view mode and tab strip, and it runs
 * again after new, load, sheet switch, add, duplicate and delete. Edits from the grid, the toolbar
 * and the add-in bridge set the modified flag and raise StateChanged so the host can refresh.
 * Loading and saving go through WorkbookIO; New and Open first pass through ConfirmCloseAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DaldeTix.Core.Models;
using DaldeTix.Core.Common;
using DaldeTix.Core.Excel;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
namespace DaldeTix.Mac.UI.Workspaces
{
    public partial class ExcelWorkspaceControl : UserControl, IDocumentWorkspace
    {
        /// <summary>
        /// New and Load replace this outright; the add-in bridge reads it through a delegate, so it
        /// sees the replacement.
        /// </summary>
        private SpreadsheetWorkbookModel _workbook;
        /// <summary>
        /// Empty when the book has no file to save back to, including a freshly loaded .xltx
        /// template, and SaveAsync then falls through to Save As.
        /// </summary>
        private string _currentFilePath;
        private bool _isModified;
        /// <summary>
        /// While this is true, the font combo handlers ignore selection changes, so filling
        /// controls from the model does not restyle the selected cells.
        /// </summary>
        private bool _suppressUiSync;
        private FindReplaceDialog? _findDialog;
        public DocumentKind Kind => DocumentKind.Spreadsheet;
        public string DocumentTitle => !string.IsNullOrEmpty(_currentFilePath) ? Path.GetFileName(_currentFilePath) : "Book1.xlsx";
        public string CurrentFilePath => _currentFilePath;
        public bool IsModified => _isModified;
        public ExcelViewModeKind ViewMode => GridControl.ViewMode;
        public event EventHandler? StateChanged;
        public event EventHandler<string>? RequestOpenFile;

        public ExcelWorkspaceControl()
        {
            _workbook = new SpreadsheetWorkbookModel();
            _currentFilePath = string.Empty;
            // Raised before InitializeComponent so that combo events fired while the XAML loads
            // are ignored.
            _suppressUiSync = true;
            InitializeComponent();

            GridControl.SelectionChanged += (_, _) => UpdateSelectionUi();
            // Any committed cell edit marks the book as changed.
            GridControl.CellCommitted += (_, _) => { _isModified = true; NotifyStateChanged(); };

            // Tunnel routing lets these shortcuts see the key before the focused grid or text box
            // handles it.
            AddHandler(KeyDownEvent, OnWorkspaceKeyDown, RoutingStrategies.Tunnel);
            BindWorkbook();

            // The bridge gets delegates rather than values, so it reads the current workbook and
            // selection at the moment of each call.
            AddinHostPane.AttachBridge(new ExcelAddinBridge(
                () => _workbook,
                () => (GridControl.SelMinRow, GridControl.SelMinCol, GridControl.SelMaxRow, GridControl.SelMaxCol),
                () => Dispatcher.UIThread.Post(() =>
                {
                    // Posted to the UI thread so the bridge can call it from any thread. Only the
                    // active sheet is recalculated before the grid and the selection summary are
                    // refreshed.
                    FormulaEvaluator.RecalculateSheet(_workbook.ActiveSheet, _workbook);
                    _isModified = true;
                    GridControl.RefreshView();
                    UpdateSelectionUi();
                    NotifyStateChanged();
                })));
            RefreshAddinRibbon();
            // Cleared after setup so the control starts out unmodified.
            _isModified = false;
            _suppressUiSync = false;
        }

        private void BindWorkbook()
        {
            // The finally block resets the flag to false, so an exception while binding cannot
            // leave the combo handlers disabled.
            _suppressUiSync = true;
            try
            {
                var sheet = _workbook.ActiveSheet;
                GridLinesToggle.IsChecked = sheet.ShowGridLines;
                GridControl.Bind(_workbook, sheet);

                // Out-of-range zoom is ignored rather than clamped: a sheet stored at 300 keeps
                // whatever zoom the grid, slider and label already showed. Example: 125 sets
                // ZoomScale to 1.25 and the label to 125%.
                if (sheet.ZoomScalePercent >= 50 && sheet.ZoomScalePercent <= 200)
                {
                    var z = sheet.ZoomScalePercent / 100.0;
                    GridControl.ZoomScale = z;
                    ZoomSlider.Value = z;
                    ZoomLabel.Text = $"{sheet.ZoomScalePercent}%";
                }

                // Matched after lowercasing, and empty or unknown text falls back to Normal.
                var vm = sheet.SheetViewMode.ToLowerInvariant() switch
                {
                    "pagebreakpreview" => ExcelViewModeKind.PageBreakPreview,
                    "pagelayout" => ExcelViewModeKind.PageLayout,
                    _ => ExcelViewModeKind.Normal
                };
                SetViewMode(vm);

                // Tabs are rebuilt on every bind so that the active-tab styling follows
                // ActiveSheetIndex.
                RebuildSheetTabs();
                UpdateSelectionUi();
            }
            finally { _suppressUiSync = false; }
        }
        /// <summary>
        /// Does nothing when the save prompt is cancelled or the save fails. Otherwise the old
        /// workbook is dropped and a fresh one is bound as unmodified.
        /// </summary>
        public async Task NewDocumentAsync() { if (await ConfirmCloseAsync()) { _workbook = new SpreadsheetWorkbookModel(); _currentFilePath = string.Empty; _isModified = false; BindWorkbook(); NotifyStateChanged(); StatusText.Text = "新規ブックを作成しました。"; } }
        public bool LoadFile(string filePath)
        {
            // A missing file returns false without any message.
            if (!File.Exists(filePath)) return false;
            // The workbook is replaced only after WorkbookIO.Load returns, so a failed load keeps
            // the open book, and the error dialog is started without awaiting while false returns
            // at once. A .xltx template opens without a path, so the first save asks for a new
            // name instead of writing over the template, although the template path still goes
            // into the recent list.
            try { _workbook = WorkbookIO.Load(filePath); var ext = Path.GetExtension(filePath).ToLowerInvariant(); _currentFilePath = ext == ".xltx" ? string.Empty : filePath; _isModified = false; RecentFilesService.AddRecent(filePath, DocumentKind.Spreadsheet); BindWorkbook(); NotifyStateChanged(); StatusText.Text = "読み込み完了: " + Path.GetFileName(filePath); return true; }
            catch (Exception ex) { _ = MacDialogHelper.ShowMessageAsync(this, "JalraTia Excel", "ブック読み込みエラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error); return false; }
        }
        /// <summary>
        /// A book without a path goes to Save As, and so does a path ending in .wk3, .wk4, .123 or
        /// .wks. These extensions are not offered in the Save As filter list.
        /// </summary>
        public Task<bool> SaveAsync() => !string.IsNullOrEmpty(_currentFilePath) ? (Path.GetExtension(_currentFilePath).ToLowerInvariant() is ".wk3" or ".wk4" or ".123" or ".wks" ? SaveAsAsync() : SaveToPathAsync(_currentFilePath)) : SaveAsAsync();
        /// <summary>
        /// Proposes the current file name, or Book1.xlsx. An empty or null path from the dialog
        /// returns false without saving.
        /// </summary>
        public async Task<bool> SaveAsAsync() { var name = string.IsNullOrEmpty(_currentFilePath) ? "Book1.xlsx" : Path.GetFileName(_currentFilePath); var path = await MacDialogHelper.SaveFileAsync(this, "名前を付けて保存", name, "xlsx", new[] { ("Excel ブック", new[] { "xlsx" }), ("マクロ有効ブック", new[] { "xlsm" }), ("Excel 97-2003", new[] { "xls" }), ("Excel テンプレート", new[] { "xltx" }), ("Lotus 1-2-3", new[] { "wk1" }), ("CSV UTF-8", new[] { "csv" }), ("タブ区切り", new[] { "tsv" }) }); return !string.IsNullOrEmpty(path) && await SaveToPathAsync(path); }
        private async Task<bool> SaveToPathAsync(string path)
        {
            // The path, the modified flag and the recent list change only after WorkbookIO.Save
            // returns. On an exception the error dialog is awaited and the book stays marked as
            // modified.
            try { WorkbookIO.Save(_workbook, path); _currentFilePath = path; _isModified = false; RecentFilesService.AddRecent(path, DocumentKind.Spreadsheet); NotifyStateChanged(); StatusText.Text = $"保存しました: {Path.GetFileName(path)} ({DateTime.Now:HH:mm:ss})"; return true; }
            catch (Exception ex) { await MacDialogHelper.ShowMessageAsync(this, "JalraTia Excel", "保存エラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error); return false; }
        }
        /// <summary>
        /// Returns true at once when nothing changed. Yes returns the save result, so a failed or
        /// abandoned save blocks the close; No discards the changes; Cancel and any other result
        /// return false.
        /// </summary>
        public async Task<bool> ConfirmCloseAsync() { if (!_isModified) return true; var r = await MacDialogHelper.ShowMessageAsync(this, "JalraTia Excel", "'" + DocumentTitle + "' の変更を保存しますか？", DialogButtonsKind.YesNoCancel, DialogIconKind.Question); return r switch { DialogResultKind.Yes => await SaveAsync(), DialogResultKind.No => true, _ => false }; }

        private void NotifyStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

        private void UpdateSelectionUi()
        {
            _suppressUiSync = true;
            try
            {
                NameBox.Text = FormulaEvaluator.ToCellReference(GridControl.ActiveRow, GridControl.ActiveCol);
                var cell = _workbook.ActiveSheet.TryGetCell(GridControl.ActiveRow, GridControl.ActiveCol);
                // Shows the formula when the cell has one, and otherwise its stored value.
                FormulaBarBox.Text = cell == null ? string.Empty : !string.IsNullOrEmpty(cell.Formula) ? cell.Formula : cell.Value;

                // countNums counts every non-empty cell, numeric or not, while nums keeps only
                // values that parse with the invariant culture. Example: a selection holding 1, x
                // and 3 gives count 3, average 2 and sum 4.
                var nums = new List<double>(); int countNums = 0;
                // The scan stops after 201 rows and 41 columns from the selection's top-left
                // corner, so the summary of a larger selection covers only that block.
                for (int r = GridControl.SelMinRow; r <= Math.Min(GridControl.SelMaxRow, GridControl.SelMinRow + 200); r++)
                    for (int c = GridControl.SelMinCol; c <= Math.Min(GridControl.SelMaxCol, GridControl.SelMinCol + 40); c++)
                    {
                        var cl = _workbook.ActiveSheet.TryGetCell(r, c);
                        if (cl != null && !string.IsNullOrEmpty(cl.Value))
                        {
                            countNums++;
                            if (double.TryParse(cl.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) nums.Add(v);
                        }
                    }

                // Average and sum appear only when there are at least two numeric cells; otherwise
                // the active cell's comment is shown, if it has one.
                if (nums.Count >= 2)
                    SelectionSummaryText.Text = $"平均: {nums.Average():G6}   データの個数: {countNums}   合計: {nums.Sum():G12}";
                else if (!string.IsNullOrEmpty(cell?.Comment)) SelectionSummaryText.Text = "コメント: " + cell.Comment;
                else SelectionSummaryText.Text = string.Empty;
            }
            finally { _suppressUiSync = false; }
        }

        private void RebuildSheetTabs()
        {
            SheetTabsPanel.Children.Clear();
            for (int i = 0; i < _workbook.Worksheets.Count; i++)
            {
                // Copied on each pass because a for loop has one shared variable; without the
                // copy, every handler would see the final value of i.
                var idx = i;
                var ws = _workbook.Worksheets[i];
                var isActive = idx == _workbook.ActiveSheetIndex;
                var btn = new Button
                {
                    Content = ws.Name, Padding = new Avalonia.Thickness(12, 3), Margin = new Avalonia.Thickness(0, 0, 3, 0),
                    Background = isActive ? Brushes.White : new SolidColorBrush(Color.FromRgb(0xe5, 0xe7, 0xeb)),
                    Foreground = isActive ? new SolidColorBrush(Color.FromRgb(0x10, 0x7c, 0x41)) : new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51)),
                    FontWeight = isActive ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xd1, 0xd5, 0xdb)),
                    BorderThickness = new Avalonia.Thickness(1, 1, 1, isActive ? 2 : 1), Cursor = new Cursor(StandardCursorType.Hand)
                };
                // A tab color, with or without a leading #, replaces the border brush, and a value
                // that does not parse leaves the default brush.
                if (!string.IsNullOrEmpty(ws.TabColorHex) && Color.TryParse("#" + ws.TabColorHex.TrimStart('#'), out var tc)) btn.BorderBrush = new SolidColorBrush(tc);

                // 表示中のシートのタブはそのまま残す（作り直すとダブルクリックが届かない）
                btn.Click += (_, _) => { if (idx != _workbook.ActiveSheetIndex) SwitchSheet(idx); };
                btn.DoubleTapped += async (_, _) => await RenameSheetAsync(idx);
                
                var ctx = new ContextMenu();
                var rename = new MenuItem { Header = "シート名の変更" }; rename.Click += async (_, _) => await RenameSheetAsync(idx);
                var dup = new MenuItem { Header = "シートの複製" }; dup.Click += (_, _) => DuplicateSheet(idx);
                var del = new MenuItem { Header = "シートの削除" }; del.Click += (_, _) => DeleteSheet(idx);
                ctx.Items.Add(rename); ctx.Items.Add(dup); ctx.Items.Add(del);
                btn.ContextMenu = ctx; SheetTabsPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. BindWorkbook rebuilds the tabs and the selection
        /// display for the new sheet.
        /// </summary>
        private void SwitchSheet(int idx) { if (idx >= 0 && idx < _workbook.Worksheets.Count) { _workbook.ActiveSheetIndex = idx; BindWorkbook(); } }
        private async Task RenameSheetAsync(int idx)
        {
            var ws = _workbook.Worksheets[idx];
            var name = await MacDialogHelper.ShowPromptAsync(this, "シート名の変更", "新しいシート名:", ws.Name);
            // Blank or whitespace input leaves the name unchanged; any other input is trimmed
            // before it is stored.
            if (!string.IsNullOrWhiteSpace(name)) { ws.Name = name.Trim(); _isModified = true; RebuildSheetTabs(); NotifyStateChanged(); }
        }
        private void DuplicateSheet(int idx)
        {
            var src = _workbook.Worksheets[idx];
            // The copy goes to the end of the list and becomes the active sheet. Example:
            // duplicating Sheet1 gives Sheet1 (2).
            var dup = src.Clone(src.Name + " (2)");
            _workbook.Worksheets.Add(dup); _workbook.ActiveSheetIndex = _workbook.Worksheets.Count - 1; _isModified = true; BindWorkbook(); NotifyStateChanged();
        }
        /// <summary>
        /// The last remaining sheet cannot be deleted. Removing a sheet before the active one
        /// shifts the index down so the same sheet stays active. Removing the active sheet keeps
        /// the index, which then points at the next sheet or is clamped to the last one. Example:
        /// with three sheets and active index 2, deleting 2 gives 1, and deleting 0 also gives 1.
        /// </summary>
        private void DeleteSheet(int idx) { if (_workbook.Worksheets.Count > 1) { _workbook.Worksheets.RemoveAt(idx); _workbook.ActiveSheetIndex = Math.Clamp(_workbook.ActiveSheetIndex - (idx < _workbook.ActiveSheetIndex ? 1 : 0), 0, _workbook.Worksheets.Count - 1); _isModified = true; BindWorkbook(); NotifyStateChanged(); } }

        private void OnAddSheetClick(object sender, RoutedEventArgs e)
        {
            // Starts from the sheet count plus one and steps past names already in use, compared
            // without case. Example: with Sheet1 and Sheet3 it tries Sheet3 and then takes Sheet4.
            int i = _workbook.Worksheets.Count + 1; while (_workbook.Worksheets.Any(w => w.Name.Equals($"Sheet{i}", StringComparison.OrdinalIgnoreCase))) i++;
            _workbook.Worksheets.Add(new SpreadsheetWorksheetModel { Name = $"Sheet{i}" }); _workbook.ActiveSheetIndex = _workbook.Worksheets.Count - 1; _isModified = true; BindWorkbook(); NotifyStateChanged();
        }
        
        private void ApplyToSelection(Action<SpreadsheetCellModel> editAction)
        {
            var sheet = _workbook.ActiveSheet;
            // GetCell creates a cell at every selected position with no cap, so formatting a large
            // empty range adds entries and grows MaxRow and MaxColumn.
            for (int r = GridControl.SelMinRow; r <= GridControl.SelMaxRow; r++) for (int c = GridControl.SelMinCol; c <= GridControl.SelMaxCol; c++) editAction(sheet.GetCell(r, c));
            _isModified = true; GridControl.RefreshView(); NotifyStateChanged();
        }
        
        private void OnWorkspaceKeyDown(object sender, KeyEventArgs e)
        {
            // Either Control or Meta counts as the shortcut modifier.
            var ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
            // Marking a shortcut handled stops the key at the tunnel stage, so the grid never
            // receives it; all other keys pass through untouched.
            if (e.Key == Key.F11 && (e.KeyModifiers & KeyModifiers.Shift) != 0) { OnOpenVbaIdeClick(sender, e); e.Handled = true; return; }
            if (e.Key == Key.F9) { OnRecalcClick(sender, e); e.Handled = true; return; }
            if (e.Key == Key.F && ctrl) { OnOpenFindReplace(sender, e); e.Handled = true; return; }
        }
        
        private void OnNameBoxKeyDown(object sender, KeyEventArgs e)
        {
            // A null name box text is treated as A1.
            if (e.Key == Key.Enter) { var (r, c) = FormulaEvaluator.ParseCellReference(NameBox.Text ?? "A1"); GridControl.NavigateTo(r, c); GridControl.Focus(); e.Handled = true; }
        }

        private void OnFormulaBarKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the bar's text through the grid's own input path instead of writing
            // the model directly.
            if (e.Key == Key.Enter) { GridControl.ApplyCellInput(GridControl.ActiveRow, GridControl.ActiveCol, FormulaBarBox.Text ?? string.Empty); GridControl.Focus(); e.Handled = true; }
        }
        
        private async void OnNewClick(object sender, RoutedEventArgs e) => await NewDocumentAsync();
        private async void OnOpenClick(object sender, RoutedEventArgs e) => await ShowOpenDialogAsync();
        private async void OnSaveClick(object sender, RoutedEventArgs e) => await SaveAsync();
        public async Task ShowOpenDialogAsync()
        {
            if (!await ConfirmCloseAsync()) return;
            var paths = await MacDialogHelper.OpenFilesAsync(this, "スプレッドシートを開く", false, new[] { ("対応スプレッドシート", new[] { "xlsx", "xlsm", "xltx", "xls", "wk1", "wk3", "wk4", "123", "wks", "csv", "tsv" }), ("Excel", new[] { "xlsx", "xls" }), ("Lotus 1-2-3", new[] { "wk1", "wk3", "123" }) });
            // Only the first returned path is loaded. An empty result leaves the current book open
            // even though the close prompt has already been answered.
            if (paths.Count > 0) LoadFile(paths[0]);
        }

        /// <summary>
        /// Returns while the flag is raised, so programmatic combo updates do not restyle the
        /// cells.
        /// </summary>
        private void OnFontFamilyChanged(object sender, SelectionChangedEventArgs e) { if (_suppressUiSync) return; if (FontFamilyCombo.SelectedItem is ComboBoxItem item && item.Content is string font) ApplyToSelection(c => c.FontFamily = font); }
        /// <summary>
        /// The size text is parsed with the invariant culture, and text that does not parse changes
        /// nothing.
        /// </summary>
        private void OnFontSizeChanged(object sender, SelectionChangedEventArgs e) { if (_suppressUiSync) return; if (FontSizeCombo.SelectedItem is ComboBoxItem item && double.TryParse(item.Content?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sz)) ApplyToSelection(c => c.FontSizePt = sz); }
    }
}
