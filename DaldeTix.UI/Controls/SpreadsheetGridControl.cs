/*
 * A WPF spreadsheet grid that draws one worksheet model by hand and lets the user edit it in
 * place. The outer Grid hosts a custom-drawn viewport, two scroll bars that set the first scrolled
 * row and column, and a text box laid over the cell being edited. The fields hold the scroll
 * origin, active cell, selection anchor and end, zoom and drag state. The nested viewport reads
 * and writes those fields directly on mouse input and reads them on every render. Each path that
 * writes cells (typed input, paste, clear, autofill) then recalculates the sheet through
 * FormulaEvaluator, invalidates the viewport and raises the change events. Visible column and row
 * bands are computed first, and hit tests, editor placement and drawing all reuse them.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using Brushes = System.Windows.Media.Brushes;

namespace DaldeTix.UI.Controls;

/// <summary>
/// Rows and columns are 1-based throughout. Star-sized cell (0,0) holds both the viewport and the
/// editor overlay, the auto-sized cells hold the scroll bars, and a plain border fills the corner
/// at (1,1).
/// </summary>
public sealed class SpreadsheetGridControl : System.Windows.Controls.Grid
{
    /// <summary>
    /// Fixed header strip sizes in pixels; they are not zoomed, and mouse hit tests treat any point
    /// at or before them as a header click.
    /// </summary>
    private const double RowHeaderWidth = 48d;
    private const double ColHeaderHeight = 24d;
    private const double DefaultColWidthPx = 86d;
    /// <summary>
    /// Used only as the minimum height of the editor overlay.
    /// </summary>
    private const double DefaultRowHeightPx = 22d;

    private readonly GridViewport _viewport;
    private readonly ScrollBar _vScroll;
    private readonly ScrollBar _hScroll;
    private readonly System.Windows.Controls.TextBox _editorBox;
    /// <summary>
    /// Keyed by the hex digits without '#' and compared case-insensitively, so 'ff0000' and
    /// 'FF0000' share one parsed Color; only strings that converted successfully are stored.
    /// </summary>
    private readonly Dictionary<string, Color> _colorCache = new(StringComparer.OrdinalIgnoreCase);

    private SpreadsheetWorkbookModel _workbook = new();
    private SpreadsheetWorksheetModel _worksheet = new();
    private ExcelViewModeKind _viewMode;
    /// <summary>
    /// First non-frozen row and column drawn after the frozen panes; the scroll handlers and Bind
    /// keep them at or above FreezeRow+1 and FreezeColumn+1.
    /// </summary>
    private int _scrollRow = 1;
    private int _scrollCol = 1;
    /// <summary>
    /// The active cell is where editing and paste start. The selection is the rectangle between the
    /// anchor and the end in either direction; the SelMin/SelMax properties normalize it.
    /// </summary>
    private int _activeRow = 1;
    private int _activeCol = 1;
    private int _selAnchorRow = 1;
    private int _selAnchorCol = 1;
    private int _selEndRow = 1;
    private int _selEndCol = 1;
    private double _zoomScale = 1d;
    private bool _isEditing;
    /// <summary>
    /// The edit target is captured when editing starts, so scrolling while the editor is open still
    /// commits to the cell where editing began.
    /// </summary>
    private int _editRow;
    private int _editCol;
    private bool _isDragSelecting;
    private bool _isFillDragging;
    /// <summary>
    /// Bottom-right cell a fill-handle drag currently reaches; OnMouseMove keeps it at or beyond
    /// the selection's max row and column.
    /// </summary>
    private int _fillTargetEndRow;
    private int _fillTargetEndCol;
    /// <summary>
    /// Index of the column or row whose header edge is being dragged, or -1 when no resize is in
    /// progress; OnMouseMove tests for a value above 0.
    /// </summary>
    private int _resizingCol = -1;
    private int _resizingRow = -1;
    /// <summary>
    /// Pointer coordinate and band size captured on mouse down; the size is divided by zoom so the
    /// resize math works at zoom 1.
    /// </summary>
    private double _resizeStartCoord;
    private double _resizeStartSize;

    public event EventHandler? SelectionChanged;
    public event EventHandler? CellCommitted;

    public SpreadsheetWorkbookModel Workbook => _workbook;
    public SpreadsheetWorksheetModel Worksheet => _worksheet;
    public int ActiveRow => _activeRow;
    public int ActiveCol => _activeCol;
    /// <summary>
    /// Derived bounds, so the anchor may lie below or right of the end. Example: anchor (5,3) and
    /// end (2,7) give rows 2..5 and columns 3..7.
    /// </summary>
    public int SelMinRow => Math.Min(_selAnchorRow, _selEndRow);
    public int SelMaxRow => Math.Max(_selAnchorRow, _selEndRow);
    public int SelMinCol => Math.Min(_selAnchorCol, _selEndCol);
    public int SelMaxCol => Math.Max(_selAnchorCol, _selEndCol);

    public ExcelViewModeKind ViewMode
    {
        get => _viewMode;
        // Only a repaint follows; the page-break overlay reads the mode during render.
        set
        {
            _viewMode = value;
            _viewport.InvalidateVisual();
        }
    }

    public double ZoomScale
    {
        get => _zoomScale;
        set
        {
            // Clamped to 0.5–2.0. Column, row, font, shape and chart sizes all multiply by it at
            // draw time, so the next render applies the change.
            _zoomScale = Math.Clamp(value, 0.5, 2.0);
            _viewport.InvalidateVisual();
        }
    }

    public SpreadsheetGridControl()
    {
        Background = Brushes.White;
        Focusable = true;
        ClipToBounds = true;

        // Star row and column give the viewport the remaining space; the Auto row and column size
        // to the horizontal and vertical scroll bars.
        RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        _viewport = new GridViewport(this);
        SetRow(_viewport, 0);
        SetColumn(_viewport, 0);
        Children.Add(_viewport);

        // The initial range is temporary; SyncScrollBounds replaces Minimum, Maximum and Value on
        // each Bind and RefreshView.
        _vScroll = new ScrollBar
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Minimum = 1,
            Maximum = 500,
            SmallChange = 1,
            LargeChange = 12,
            Value = 1
        };
        _vScroll.ValueChanged += (_, _) =>
        {
            // The bar value becomes the first scrolled row, floored at FreezeRow+1 because earlier
            // rows are always drawn in the frozen band. Example: FreezeRow 3 and bar value 2 give
            // _scrollRow 4.
            int row = Math.Max(Math.Max(1, _worksheet.FreezeRow + 1), (int)Math.Round(_vScroll.Value));
            if (row != _scrollRow)
            {
                _scrollRow = row;
                // The editor follows its cell, or is parked off-canvas by PositionEditor if the
                // cell scrolled out of view.
                RepositionEditorIfActive();
                _viewport.InvalidateVisual();
            }
        };
        SetRow(_vScroll, 0);
        SetColumn(_vScroll, 1);
        Children.Add(_vScroll);

        _hScroll = new ScrollBar
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Minimum = 1,
            Maximum = 100,
            SmallChange = 1,
            LargeChange = 5,
            Value = 1
        };
        _hScroll.ValueChanged += (_, _) =>
        {
            // Same rule as the vertical bar: the column origin never drops into the frozen
            // columns.
            int col = Math.Max(Math.Max(1, _worksheet.FreezeColumn + 1), (int)Math.Round(_hScroll.Value));
            if (col != _scrollCol)
            {
                _scrollCol = col;
                RepositionEditorIfActive();
                _viewport.InvalidateVisual();
            }
        };
        SetRow(_hScroll, 1);
        SetColumn(_hScroll, 0);
        Children.Add(_hScroll);

        var corner = new System.Windows.Controls.Border { Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)) };
        SetRow(corner, 1);
        SetColumn(corner, 1);
        Children.Add(corner);

        // The editor starts collapsed and shares the viewport's grid cell; top-left alignment lets
        // PositionEditor place it purely through Margin.
        _editorBox = new System.Windows.Controls.TextBox
        {
            Visibility = Visibility.Collapsed,
            BorderBrush = new SolidColorBrush(Color.FromRgb(16, 124, 65)),
            BorderThickness = new Thickness(2),
            Padding = new Thickness(3, 1, 3, 1),
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 12,
            AcceptsReturn = false,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _editorBox.PreviewKeyDown += OnEditorPreviewKeyDown;
        // Losing focus commits the text. The _isEditing guard in CommitEdit turns the LostFocus
        // raised after Enter, Tab or Escape (which already cleared the flag and refocused the
        // grid) into a no-op.
        _editorBox.LostFocus += (_, _) => CommitEdit();
        SetRow(_editorBox, 0);
        SetColumn(_editorBox, 0);
        _editorBox.HorizontalAlignment = HorizontalAlignment.Left;
        _editorBox.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(_editorBox);
    }

    public void Bind(SpreadsheetWorkbookModel workbook, SpreadsheetWorksheetModel worksheet)
    {
        // Any open edit is cancelled before the models change so its text is never written into
        // the new sheet.
        if (_isEditing) CancelEdit();
        _workbook = workbook;
        _worksheet = worksheet;
        _activeRow = 1;
        _activeCol = 1;
        _selAnchorRow = 1;
        _selAnchorCol = 1;
        _selEndRow = 1;
        _selEndCol = 1;
        // Scrolling starts just past the frozen panes, and SelectionChanged at the end lets
        // listeners read the new sheet's selection at row 1, column 1.
        _scrollRow = Math.Max(1, worksheet.FreezeRow + 1);
        _scrollCol = Math.Max(1, worksheet.FreezeColumn + 1);
        SyncScrollBounds();
        _viewport.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Call after the model changes outside this control so the scroll ranges follow the new MaxRow
    /// and MaxColumn.
    /// </summary>
    public void RefreshView()
    {
        SyncScrollBounds();
        _viewport.InvalidateVisual();
    }

    /// <summary>
    /// Collapses the selection to one cell, clamped to row and column 1 or more with no upper
    /// bound, scrolls it into view and notifies listeners.
    /// </summary>
    public void NavigateTo(int row, int col)
    {
        row = Math.Max(1, row);
        col = Math.Max(1, col);
        _activeRow = row;
        _activeCol = col;
        _selAnchorRow = row;
        _selAnchorCol = col;
        _selEndRow = row;
        _selEndCol = col;
        EnsureCellVisible(row, col);
        _viewport.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens the overlay on the active cell. overrideText, such as the first character typed on the
    /// grid, replaces the cell's content; without it the formula is shown when there is one,
    /// otherwise the value.
    /// </summary>
    public void BeginEdit(string? overrideText = null)
    {
        if (_isEditing) return;
        _editRow = _activeRow;
        _editCol = _activeCol;
        var cell = _worksheet.GetCell(_editRow, _editCol);
        _editorBox.Text = overrideText ?? (!string.IsNullOrEmpty(cell.Formula) ? cell.Formula : cell.Value);
        _isEditing = true;
        PositionEditor(_editRow, _editCol);
        _editorBox.Visibility = Visibility.Visible;
        _editorBox.Focus();
        // Caret at the end so further typing appends to the shown text instead of overwriting it.
        _editorBox.CaretIndex = _editorBox.Text.Length;
    }

    public void CommitEdit()
    {
        if (!_isEditing) return;
        // Cleared before anything else so the LostFocus raised by Focus() below re-enters
        // CommitEdit and returns at once.
        _isEditing = false;
        _editorBox.Visibility = Visibility.Collapsed;
        string text = _editorBox.Text ?? string.Empty;
        // The stored edit coordinates are used, not the active cell, so the text lands in the cell
        // where editing began.
        ApplyCellInput(_editRow, _editCol, text);
        Focus();
    }

    public void CancelEdit()
    {
        // Cleared before Focus() so the editor's LostFocus handler finds no edit in progress and
        // discards the text; the cell model is not touched.
        _isEditing = false;
        _editorBox.Visibility = Visibility.Collapsed;
        Focus();
    }

    /// <summary>
    /// Text starting with '=' is stored in both Formula and Value; any other text clears the
    /// formula. Spill ownership is cleared because the cell now holds direct input. The whole sheet
    /// is recalculated afterwards and both events fire.
    /// </summary>
    public void ApplyCellInput(int row, int col, string text)
    {
        var cell = _worksheet.GetCell(row, col);
        cell.SpillOwnerKey = string.Empty;
        if (text.StartsWith('='))
        {
            cell.Formula = text;
            cell.Value = text;
        }
        else
        {
            cell.Formula = string.Empty;
            cell.Value = text;
        }
        // The used-range bounds only grow, so the next SyncScrollBounds gives scroll room past
        // this cell.
        _worksheet.MaxRow = Math.Max(_worksheet.MaxRow, row);
        _worksheet.MaxColumn = Math.Max(_worksheet.MaxColumn, col);
        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scroll ranges extend past the used data: the vertical maximum is the larger of 200 and
    /// MaxRow+40, the horizontal the larger of 50 and MaxColumn+15. Example: MaxRow 300 gives a
    /// vertical range up to 340.
    /// </summary>
    private void SyncScrollBounds()
    {
        _vScroll.Minimum = Math.Max(1, _worksheet.FreezeRow + 1);
        _vScroll.Maximum = Math.Max(200, _worksheet.MaxRow + 40);
        // Assigning Value raises ValueChanged, which updates _scrollRow only when the clamped
        // value differs from it.
        _vScroll.Value = Math.Clamp(_scrollRow, _vScroll.Minimum, _vScroll.Maximum);
        _hScroll.Minimum = Math.Max(1, _worksheet.FreezeColumn + 1);
        _hScroll.Maximum = Math.Max(50, _worksheet.MaxColumn + 15);
        _hScroll.Value = Math.Clamp(_scrollCol, _hScroll.Minimum, _hScroll.Maximum);
    }

    /// <summary>
    /// Works in fixed row and column counts, not measured sizes. A row more than 18 past the origin
    /// scrolls so it sits 10 rows down; a column more than 8 past sits 4 columns in. Example:
    /// origin row 1, target row 30 gives _scrollRow 20. Frozen rows and columns never scroll.
    /// </summary>
    private void EnsureCellVisible(int row, int col)
    {
        if (row > _worksheet.FreezeRow)
        {
            if (row < _scrollRow)
                _scrollRow = row;
            else if (row > _scrollRow + 18)
                _scrollRow = Math.Max(_worksheet.FreezeRow + 1, row - 10);
            // The bar is synced to the new origin; when it already matches _scrollRow the handler
            // changes nothing and the caller's InvalidateVisual repaints.
            _vScroll.Value = Math.Clamp(_scrollRow, _vScroll.Minimum, _vScroll.Maximum);
        }
        if (col > _worksheet.FreezeColumn)
        {
            if (col < _scrollCol)
                _scrollCol = col;
            else if (col > _scrollCol + 8)
                _scrollCol = Math.Max(_worksheet.FreezeColumn + 1, col - 4);
            _hScroll.Value = Math.Clamp(_scrollCol, _hScroll.Minimum, _hScroll.Maximum);
        }
    }

    /// <summary>
    /// Width is stored in character units: the column's own width, else the sheet default, else
    /// 8.43. Widths of 1.5 characters or more get 7.8 px each plus 4 px, then zoom, floored at 8
    /// px. Example: 8.43 characters at zoom 1 is about 69.75 px. Hidden columns return 0.
    /// </summary>
    private double GetColWidthPx(int col)
    {
        if (_worksheet.HiddenColumns.Contains(col)) return 0d;
        double chars = _worksheet.ColumnWidths.TryGetValue(col, out var width) && width > 0 ? width
            : _worksheet.DefaultColumnWidth > 0 ? _worksheet.DefaultColumnWidth : 8.43;
        double px = chars >= 1.5 ? chars * 7.8 + 4 : chars * 7.8;
        return Math.Max(8, px * _zoomScale);
    }

    /// <summary>
    /// Heights are in points, converted at 4/3 px per point, zoomed and floored at 14 px. Example:
    /// the 15 pt fallback at zoom 1 is 20 px; at zoom 0.5 it would be 10 px but the floor gives 14.
    /// </summary>
    private double GetRowHeightPx(int row)
    {
        if (_worksheet.HiddenRows.Contains(row)) return 0d;
        double pt = _worksheet.RowHeights.TryGetValue(row, out var height) && height > 0 ? height
            : _worksheet.DefaultRowHeightPt > 0 ? _worksheet.DefaultRowHeightPt : 15.0;
        return Math.Max(14, pt * (4.0 / 3.0) * _zoomScale);
    }

    /// <summary>
    /// Lays columns out left to right from just past the row header: frozen columns 1..FreezeColumn
    /// first, then from the scroll origin, stopping once the running x reaches viewW, so the last
    /// band may run past the edge. Hidden columns get no band. The result is ordered by x and is
    /// the single layout source for hit tests, editor placement and drawing.
    /// </summary>
    private List<AxisBand> ComputeVisibleColumns(double viewW)
    {
        var bands = new List<AxisBand>();
        double x = RowHeaderWidth;
        int frozen = Math.Max(0, _worksheet.FreezeColumn);
        for (int col = 1; col <= frozen && x < viewW; col++)
        {
            if (_worksheet.HiddenColumns.Contains(col)) continue;
            double size = GetColWidthPx(col);
            bands.Add(new AxisBand(col, x, size, true));
            x += size;
        }
        // The scrolled part starts at the later of the first unfrozen column and the scroll
        // origin; the loop is also bounded at column 16384.
        for (int col = Math.Max(frozen + 1, _scrollCol); col <= 16384 && x < viewW; col++)
        {
            if (_worksheet.HiddenColumns.Contains(col)) continue;
            double size = GetColWidthPx(col);
            bands.Add(new AxisBand(col, x, size, false));
            x += size;
        }
        return bands;
    }

    /// <summary>
    /// Same layout as the columns, measured down from under the column header, with frozen rows
    /// first and the loop bounded at row 1048576.
    /// </summary>
    private List<AxisBand> ComputeVisibleRows(double viewH)
    {
        var bands = new List<AxisBand>();
        double y = ColHeaderHeight;
        int frozen = Math.Max(0, _worksheet.FreezeRow);
        for (int row = 1; row <= frozen && y < viewH; row++)
        {
            if (_worksheet.HiddenRows.Contains(row)) continue;
            double size = GetRowHeightPx(row);
            bands.Add(new AxisBand(row, y, size, true));
            y += size;
        }
        for (int row = Math.Max(frozen + 1, _scrollRow); row <= 1048576 && y < viewH; row++)
        {
            if (_worksheet.HiddenRows.Contains(row)) continue;
            double size = GetRowHeightPx(row);
            bands.Add(new AxisBand(row, y, size, false));
            y += size;
        }
        return bands;
    }

    private void RepositionEditorIfActive()
    {
        if (_isEditing) PositionEditor(_editRow, _editCol);
    }

    /// <summary>
    /// A band whose Index is 0 means the lookup missed, since real indices start at 1. The editor
    /// is then moved far off-canvas rather than collapsed, so the edit stays open while its cell is
    /// scrolled away.
    /// </summary>
    private void PositionEditor(int row, int col)
    {
        var cols = ComputeVisibleColumns(_viewport.ActualWidth);
        var rows = ComputeVisibleRows(_viewport.ActualHeight);
        var colBand = cols.FirstOrDefault(x => x.Index == col);
        var rowBand = rows.FirstOrDefault(y => y.Index == row);
        if (colBand.Index != col || rowBand.Index != row)
        {
            _editorBox.Margin = new Thickness(-9999, -9999, 0, 0);
            return;
        }
        _editorBox.Margin = new Thickness(colBand.Start, rowBand.Start, 0, 0);
        // The editor is at least 90 px wide and DefaultRowHeightPx tall even over narrower or
        // shorter cells.
        _editorBox.Width = Math.Max(colBand.Size, 90);
        _editorBox.Height = Math.Max(rowBand.Size, DefaultRowHeightPx);
    }

    /// <summary>
    /// Enter commits and moves down, Tab commits and moves right, Escape discards. Marking them
    /// handled keeps the TextBox from acting on them.
    /// </summary>
    private void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitEdit();
            // Navigation runs after the commit, from the active cell, which mouse and keyboard
            // handling leave unchanged while the editor is open.
            NavigateTo(_activeRow + 1, _activeCol);
            return;
        }
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            CommitEdit();
            NavigateTo(_activeRow, _activeCol + 1);
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelEdit();
        }
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        // Only Ctrl alone zooms; each wheel event changes zoom by 0.1 in the wheel's direction and
        // ZoomScale clamps the result.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            ZoomScale = ZoomScale + (e.Delta > 0 ? 0.1 : -0.1);
            e.Handled = true;
            return;
        }
        // Otherwise each wheel event scrolls three rows whatever its delta size. The scroll bar
        // clamps the top end of the range and the bottom end is floored at the first unfrozen row
        // here.
        int step = e.Delta > 0 ? -3 : 3;
        int minRow = Math.Max(1, _worksheet.FreezeRow + 1);
        _vScroll.Value = Math.Max(minRow, _vScroll.Value + step);
        e.Handled = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // While editing, keys pass through untouched; the editor's own PreviewKeyDown, which
        // tunnels after this parent handler, deals with Enter, Tab and Escape.
        if (_isEditing)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        if (ctrl && e.Key == Key.C)
        {
            CopySelectionToClipboard(false);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.X)
        {
            CopySelectionToClipboard(true);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.V)
        {
            PasteFromClipboard();
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            // Backspace and Delete both clear the whole selection instead of opening the editor.
            case Key.Back:
            case Key.Delete:
                ClearSelectionContents();
                e.Handled = true;
                return;
            case Key.Up:
                MoveActive(-1, 0, shift);
                e.Handled = true;
                return;
            case Key.Down:
                MoveActive(1, 0, shift);
                e.Handled = true;
                return;
            case Key.Left:
                MoveActive(0, -1, shift);
                e.Handled = true;
                return;
            case Key.Right:
                MoveActive(0, 1, shift);
                e.Handled = true;
                return;
            // Enter and Tab move the active cell and collapse the selection; Shift reverses their
            // direction.
            case Key.Enter:
                MoveActive(shift ? -1 : 1, 0, false);
                e.Handled = true;
                return;
            case Key.Tab:
                MoveActive(0, shift ? -1 : 1, false);
                e.Handled = true;
                return;
            // Home moves to column 1 of the current row, and with Ctrl to row 1 as well, as deltas
            // back to 1. Example: active (7,5) with Ctrl gives deltas (-6,-4); Shift keeps the
            // anchor and extends.
            case Key.Home:
                MoveActive(ctrl ? -_activeRow + 1 : 0, -_activeCol + 1, shift);
                e.Handled = true;
                return;
            case Key.F2:
                BeginEdit();
                e.Handled = true;
                return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        // TextInput also carries control characters such as backspace, which are ignored; any
        // other character starts an edit that replaces the cell's content with it.
        if (_isEditing || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        BeginEdit(e.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Moves the active cell by a delta, clamped at 1 with no upper bound. Without extendSelection
    /// the anchor follows and the selection collapses; with it the anchor stays and only the end
    /// moves, so Shift+arrows grow or shrink the rectangle around the anchor.
    /// </summary>
    private void MoveActive(int dRow, int dCol, bool extendSelection)
    {
        int row = Math.Max(1, _activeRow + dRow);
        int col = Math.Max(1, _activeCol + dCol);
        _activeRow = row;
        _activeCol = col;
        if (!extendSelection)
        {
            _selAnchorRow = row;
            _selAnchorCol = col;
        }
        _selEndRow = row;
        _selEndCol = col;
        EnsureCellVisible(row, col);
        _viewport.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Empties the value and formula of each existing cell in the selection; formatting stays, and
    /// cells that do not exist are not created. Header clicks select at least 50 rows or 15
    /// columns, so the loop size follows the selection, not the data.
    /// </summary>
    private void ClearSelectionContents()
    {
        for (int r = SelMinRow; r <= SelMaxRow; r++)
        {
            for (int c = SelMinCol; c <= SelMaxCol; c++)
            {
                var cell = _worksheet.TryGetCell(r, c);
                if (cell is not null)
                {
                    cell.Value = string.Empty;
                    cell.Formula = string.Empty;
                }
            }
        }
        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds tab-separated text, one line per selected row, with no trailing newline. Only Values
    /// are written, so formula cells are copied as their current values.
    /// </summary>
    private void CopySelectionToClipboard(bool cut)
    {
        var sb = new StringBuilder();
        for (int r = SelMinRow; r <= SelMaxRow; r++)
        {
            for (int c = SelMinCol; c <= SelMaxCol; c++)
            {
                if (c > SelMinCol) sb.Append('\t');
                var cell = _worksheet.TryGetCell(r, c);
                sb.Append(cell?.Value ?? string.Empty);
            }
            // Lines are joined with Environment.NewLine; PasteFromClipboard turns CRLF back into
            // single breaks.
            if (r < SelMaxRow) sb.AppendLine();
        }
        try
        {
            Clipboard.SetText(sb.ToString());
        }
        catch
        {
            // A clipboard failure returns before the cut can clear anything, so cut text is never
            // lost without reaching the clipboard.
            return;
        }
        if (cut)
        {
            ClearSelectionContents();
        }
    }

    /// <summary>
    /// Pastes tab-separated text with its top-left at the active cell, one sheet row per line,
    /// whatever the current selection size; the block is not limited to the selection.
    /// </summary>
    private void PasteFromClipboard()
    {
        string text;
        try
        {
            text = Clipboard.GetText();
        }
        catch
        {
            return;
        }
        if (string.IsNullOrEmpty(text)) return;

        // CRLF is reduced to LF before splitting so lines do not keep a trailing carriage return.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Text ending in a line break yields an empty last line, which is skipped. Example:
            // "a\tb\n" pastes one row, not two.
            if (i == lines.Length - 1 && lines[i].Length == 0 && lines.Length > 1) break;
            var fields = lines[i].Split('\t');
            for (int j = 0; j < fields.Length; j++)
            {
                int row = _activeRow + i;
                int col = _activeCol + j;
                var cell = _worksheet.GetCell(row, col);
                // Fields beginning with '=' are stored as formulas; other fields clear any formula
                // and become the value.
                if (fields[j].StartsWith('='))
                {
                    cell.Formula = fields[j];
                }
                else
                {
                    cell.Formula = string.Empty;
                    cell.Value = fields[j];
                }
                // Bounds grow per field so the scroll range covers the whole pasted block.
                _worksheet.MaxRow = Math.Max(_worksheet.MaxRow, row);
                _worksheet.MaxColumn = Math.Max(_worksheet.MaxColumn, col);
            }
        }
        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fills downward when the target passes the selection's last row, otherwise rightward; each
    /// source column or row is filled on its own. The selection end then grows to the target with
    /// the anchor unchanged, and the used-range bounds grow with it.
    /// </summary>
    private void ExecuteAutofill(int targetEndRow, int targetEndCol)
    {
        int minRow = SelMinRow;
        int maxRow = SelMaxRow;
        int minCol = SelMinCol;
        int maxCol = SelMaxCol;
        if (targetEndRow > maxRow)
        {
            for (int col = minCol; col <= maxCol; col++)
                AutofillVertical(col, minRow, maxRow, targetEndRow);
        }
        else if (targetEndCol > maxCol)
        {
            for (int row = minRow; row <= maxRow; row++)
                AutofillHorizontal(row, minCol, maxCol, targetEndCol);
        }
        _selEndRow = Math.Max(maxRow, targetEndRow);
        _selEndCol = Math.Max(maxCol, targetEndCol);
        _worksheet.MaxRow = Math.Max(_worksheet.MaxRow, _selEndRow);
        _worksheet.MaxColumn = Math.Max(_worksheet.MaxColumn, _selEndCol);
        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Repeats the source rows r1..r2 of one column down to destMaxR. Formula cells are copied with
    /// shifted references. When every source cell is numeric the values continue as a series;
    /// otherwise source values are repeated cyclically.
    /// </summary>
    private void AutofillVertical(int col, int r1, int r2, int destMaxR)
    {
        int count = r2 - r1 + 1;
        var numbers = new List<double>();
        for (int r = r1; r <= r2; r++)
        {
            if (double.TryParse(_worksheet.TryGetCell(r, col)?.Value ?? string.Empty, NumberStyles.Any, CultureInfo.InvariantCulture, out double n))
                numbers.Add(n);
        }
        // A series needs at least two numeric cells and no non-numeric ones; its step is the
        // difference of the first two only. Example: 1,2,4 continues 5,6,7. A lone numeric cell
        // gets step 1, and mixed blocks step 0.
        bool isSeries = numbers.Count == count && count >= 2;
        double step = isSeries ? numbers[1] - numbers[0] : numbers.Count == 1 ? 1.0 : 0.0;

        for (int r = r2 + 1; r <= destMaxR; r++)
        {
            // The source row cycles through the block. Example: rows 2..4 (count 3) map row 5 to
            // 2+(3%3)=2, row 6 to 3 and row 7 to 4.
            int srcRow = r1 + (r - r1) % count;
            var src = _worksheet.GetCell(srcRow, col);
            var dest = _worksheet.GetCell(r, col);
            if (!string.IsNullOrEmpty(src.Formula))
            {
                // Relative references move by the distance from the source row, so =A2 filled from
                // row 2 into row 5 becomes =A5.
                dest.Formula = ShiftFormulaRefs(src.Formula, r - srcRow, 0);
            }
            else if (numbers.Count == count)
            {
                // Series values continue from the last source value. Example: 2 and 4 in rows 1..2
                // give 6 in row 3 and 8 in row 4; a single 5 in row 3 gives 6 in row 4 and 7 in
                // row 5.
                double value = isSeries ? numbers[count - 1] + step * (r - r2) : numbers[0] + (r - r1);
                dest.Formula = string.Empty;
                dest.Value = value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                dest.Formula = string.Empty;
                dest.Value = src.Value;
            }
        }
    }

    /// <summary>
    /// Copies the source columns c1..c2 of one row cyclically to the right up to destMaxC. Formulas
    /// shift by the column distance; values, numeric ones included, are repeated as they are with
    /// no series step.
    /// </summary>
    private void AutofillHorizontal(int row, int c1, int c2, int destMaxC)
    {
        int count = c2 - c1 + 1;
        for (int c = c2 + 1; c <= destMaxC; c++)
        {
            int srcCol = c1 + (c - c1) % count;
            var src = _worksheet.GetCell(row, srcCol);
            var dest = _worksheet.GetCell(row, c);
            if (!string.IsNullOrEmpty(src.Formula))
            {
                dest.Formula = ShiftFormulaRefs(src.Formula, 0, c - srcCol);
            }
            else
            {
                dest.Formula = string.Empty;
                dest.Value = src.Value;
            }
        }
    }

    /// <summary>
    /// Moves A1-style references by dRow and dCol. The first alternative matches whole
    /// double-quoted strings so references inside text literals come back unchanged. A reference is
    /// 1–3 uppercase letters and digits, each part optionally '$'-prefixed, not preceded by a
    /// letter, digit, underscore or '$' and not followed by one or by '(', so a name such as LOG10(
    /// is left alone.
    /// </summary>
    private static string ShiftFormulaRefs(string formula, int dRow, int dCol)
    {
        return Regex.Replace(formula, @"""[^""]*""|(?<![A-Za-z0-9_$])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])", m =>
        {
            if (m.Value.StartsWith('"')) return m.Value;
            bool colAbsolute = m.Groups[1].Value == "$";
            string letters = m.Groups[2].Value;
            bool rowAbsolute = m.Groups[3].Value == "$";
            int row = int.Parse(m.Groups[4].Value);
            // Column letters are converted to a number by parsing them with a row of 1 appended,
            // and back by trimming that '1' off the generated reference.
            var (_, col) = FormulaEvaluator.ParseCellReference(letters + "1");
            // '$' parts stay fixed; relative parts move and are clamped at 1. Example: =$A1+B$2
            // shifted by (3,1) becomes =$A4+C$2.
            int newCol = colAbsolute ? col : Math.Max(1, col + dCol);
            int newRow = rowAbsolute ? row : Math.Max(1, row + dRow);
            string colLetters = FormulaEvaluator.ToCellReference(1, newCol).TrimEnd('1');
            return $"{(colAbsolute ? "$" : "")}{colLetters}{(rowAbsolute ? "$" : "")}{newRow}";
        });
    }

    /// <summary>
    /// Accepts 6 or 8 hex digits, with or without '#'; anything else, including strings the
    /// converter rejects, returns the caller's fallback, which is never cached, so each caller can
    /// pass its own.
    /// </summary>
    private Color ParseHex(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        string clean = hex.Trim().TrimStart('#');
        if (clean.Length != 6 && clean.Length != 8) return fallback;
        // The cache is checked only after the length test, so malformed strings never reach it.
        if (_colorCache.TryGetValue(clean, out var cached)) return cached;
        try
        {
            var color = (Color)ColorConverter.ConvertFromString("#" + clean);
            _colorCache[clean] = color;
            return color;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// One laid-out row or column: its 1-based index, start pixel, size in pixels and whether it is
    /// frozen. The default value has Index 0, which callers use to mean not found.
    /// </summary>
    private readonly record struct AxisBand(int Index, double Start, double Size, bool IsFrozen);

    /// <summary>
    /// Draws the grid and handles mouse input by reading and writing the owner's private fields
    /// directly; its only own state is the owner reference.
    /// </summary>
    private sealed class GridViewport : FrameworkElement
    {
        private readonly SpreadsheetGridControl _owner;

        public GridViewport(SpreadsheetGridControl owner)
        {
            _owner = owner;
            ClipToBounds = true;
        }

        /// <summary>
        /// Checks in priority order: column header (edge resize, else whole-column select), row
        /// header (edge resize, else whole-row select), fill handle, then the cell area, where a
        /// double click edits, Shift+click extends and a plain click selects and starts a drag.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _owner.Focus();
            // Any open edit is committed first so the click acts on saved data and the editor
            // closes.
            if (_owner._isEditing) _owner.CommitEdit();

            var pt = e.GetPosition(this);
            var visibleCols = _owner.ComputeVisibleColumns(ActualWidth);
            var visibleRows = _owner.ComputeVisibleRows(ActualHeight);

            if (pt.Y <= ColHeaderHeight)
            {
                foreach (var c in visibleCols)
                {
                    // A point within 4.5 px of a column's right edge in the header grabs that
                    // column; the start size is stored divided by zoom.
                    if (Math.Abs(pt.X - (c.Start + c.Size)) <= 4.5)
                    {
                        _owner._resizingCol = c.Index;
                        _owner._resizeStartCoord = pt.X;
                        _owner._resizeStartSize = c.Size / _owner._zoomScale;
                        CaptureMouse();
                        return;
                    }
                }
                // A column header click selects rows 1 through the larger of 50 and MaxRow in that
                // column. Example: MaxRow 120 selects rows 1..120.
                var hit = visibleCols.FirstOrDefault(c => pt.X >= c.Start && pt.X <= c.Start + c.Size);
                if (hit.Index > 0)
                {
                    _owner._activeRow = 1;
                    _owner._activeCol = hit.Index;
                    _owner._selAnchorRow = 1;
                    _owner._selEndRow = Math.Max(50, _owner._worksheet.MaxRow);
                    _owner._selAnchorCol = hit.Index;
                    _owner._selEndCol = hit.Index;
                    InvalidateVisual();
                    _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
                }
                return;
            }
            if (pt.X <= RowHeaderWidth)
            {
                foreach (var r in visibleRows)
                {
                    // Row edges use a 4 px tolerance, slightly tighter than the 4.5 px for column
                    // edges.
                    if (Math.Abs(pt.Y - (r.Start + r.Size)) <= 4.0)
                    {
                        _owner._resizingRow = r.Index;
                        _owner._resizeStartCoord = pt.Y;
                        _owner._resizeStartSize = r.Size / _owner._zoomScale;
                        CaptureMouse();
                        return;
                    }
                }
                var hit = visibleRows.FirstOrDefault(r => pt.Y >= r.Start && pt.Y <= r.Start + r.Size);
                if (hit.Index > 0)
                {
                    _owner._activeRow = hit.Index;
                    _owner._activeCol = 1;
                    _owner._selAnchorRow = hit.Index;
                    _owner._selEndRow = hit.Index;
                    _owner._selAnchorCol = 1;
                    // A row header click selects columns 1 through the larger of 15 and MaxColumn.
                    _owner._selEndCol = Math.Max(15, _owner._worksheet.MaxColumn);
                    InvalidateVisual();
                    _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
                }
                return;
            }

            // Checked before the cell hit test because the handle overlaps the corner of the last
            // selected cell.
            if (IsOverFillHandle(pt, visibleCols, visibleRows))
            {
                _owner._isFillDragging = true;
                // The drag target starts at the selection's own corner, so releasing without
                // moving fills nothing.
                _owner._fillTargetEndRow = _owner.SelMaxRow;
                _owner._fillTargetEndCol = _owner.SelMaxCol;
                CaptureMouse();
                return;
            }

            var (row, col) = HitTestCell(pt, visibleCols, visibleRows);
            // A double click makes the clicked cell the only selection, then opens the editor on
            // it.
            if (e.ClickCount >= 2)
            {
                _owner.NavigateTo(row, col);
                _owner.BeginEdit();
                return;
            }

            // Shift+click keeps the anchor and active cell and moves only the selection end.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                _owner._selEndRow = row;
                _owner._selEndCol = col;
            }
            else
            {
                _owner._activeRow = row;
                _owner._activeCol = col;
                _owner._selAnchorRow = row;
                _owner._selAnchorCol = col;
                _owner._selEndRow = row;
                _owner._selEndCol = col;
            }
            // Mouse capture keeps move and up events arriving when the pointer leaves the
            // viewport; HitTestCell then falls back to the last visible band.
            _owner._isDragSelecting = true;
            CaptureMouse();
            InvalidateVisual();
            _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
        }

        /// <summary>
        /// Active states are checked in order: column resize, row resize, fill drag, drag select.
        /// Only when none is active does the cursor track what lies under the pointer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var pt = e.GetPosition(this);
            var visibleCols = _owner.ComputeVisibleColumns(ActualWidth);
            var visibleRows = _owner.ComputeVisibleRows(ActualHeight);

            if (_owner._resizingCol > 0)
            {
                // Column resize: the pointer delta is divided by zoom, added to the start width
                // and divided by 8.2 to store character units, floored at 3 characters. Example:
                // start 70 px dragged +16 px at zoom 1 gives 86/8.2 ≈ 10.49.
                double d = (pt.X - _owner._resizeStartCoord) / _owner._zoomScale;
                double newChars = Math.Max(3.0, (_owner._resizeStartSize + d) / 8.2);
                _owner._worksheet.ColumnWidths[_owner._resizingCol] = newChars;
                InvalidateVisual();
                return;
            }
            if (_owner._resizingRow > 0)
            {
                // Row resize converts pixels back to points at 72/96, floored at 12 pt. Example:
                // start 20 px dragged +10 px gives 30 × 0.75 = 22.5 pt.
                double d = (pt.Y - _owner._resizeStartCoord) / _owner._zoomScale;
                double newPt = Math.Max(12.0, (_owner._resizeStartSize + d) * 72.0 / 96.0);
                _owner._worksheet.RowHeights[_owner._resizingRow] = newPt;
                InvalidateVisual();
                return;
            }
            // The fill target never drops below the selection's corner, so dragging up or left of
            // the handle leaves nothing to fill.
            if (_owner._isFillDragging)
            {
                var (r, c) = HitTestCell(pt, visibleCols, visibleRows);
                _owner._fillTargetEndRow = Math.Max(_owner.SelMaxRow, r);
                _owner._fillTargetEndCol = Math.Max(_owner.SelMaxCol, c);
                InvalidateVisual();
                return;
            }
            if (_owner._isDragSelecting)
            {
                var (r, c) = HitTestCell(pt, visibleCols, visibleRows);
                // Events fire only when the end cell changes, not on every pixel of movement.
                if (r != _owner._selEndRow || c != _owner._selEndCol)
                {
                    _owner._selEndRow = r;
                    _owner._selEndCol = c;
                    InvalidateVisual();
                    _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
                }
                return;
            }

            // The cursor tests use the same tolerances as mouse down, so the shape shown matches
            // the action a press would start.
            if (pt.Y <= ColHeaderHeight && visibleCols.Any(c => Math.Abs(pt.X - (c.Start + c.Size)) <= 4.5))
                Cursor = System.Windows.Input.Cursors.SizeWE;
            else if (pt.X <= RowHeaderWidth && visibleRows.Any(r => Math.Abs(pt.Y - (r.Start + r.Size)) <= 4.0))
                Cursor = System.Windows.Input.Cursors.SizeNS;
            else if (IsOverFillHandle(pt, visibleCols, visibleRows))
                Cursor = System.Windows.Input.Cursors.Cross;
            else
                Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Ends whichever drag is active. Resizes already wrote the model during moves, so release
        /// only resets the indices to -1.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_owner._resizingCol > 0 || _owner._resizingRow > 0)
            {
                _owner._resizingCol = -1;
                _owner._resizingRow = -1;
                ReleaseMouseCapture();
                return;
            }
            if (_owner._isFillDragging)
            {
                _owner._isFillDragging = false;
                ReleaseMouseCapture();
                // Autofill runs once on release, after capture is released, using the last target
                // set during the drag.
                _owner.ExecuteAutofill(_owner._fillTargetEndRow, _owner._fillTargetEndCol);
                return;
            }
            if (_owner._isDragSelecting)
            {
                _owner._isDragSelecting = false;
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// The handle is the bottom-right corner of the selection's last cell; a point within 6 px
        /// on both axes counts. If that cell has no visible band the handle cannot be hit.
        /// </summary>
        private bool IsOverFillHandle(Point pt, IReadOnlyList<AxisBand> cols, IReadOnlyList<AxisBand> rows)
        {
            var endCol = cols.FirstOrDefault(c => c.Index == _owner.SelMaxCol);
            var endRow = rows.FirstOrDefault(r => r.Index == _owner.SelMaxRow);
            if (endCol.Index != _owner.SelMaxCol || endRow.Index != _owner.SelMaxRow) return false;
            double right = endCol.Start + endCol.Size;
            double bottom = endRow.Start + endRow.Size;
            return Math.Abs(pt.X - right) <= 6 && Math.Abs(pt.Y - bottom) <= 6;
        }

        /// <summary>
        /// Finds the band containing each coordinate. A point outside every band falls back to the
        /// last visible band, and an empty band list gives 1, so dragging below the grid selects
        /// the last visible row.
        /// </summary>
        private static (int Row, int Column) HitTestCell(Point pt, IReadOnlyList<AxisBand> cols, IReadOnlyList<AxisBand> rows)
        {
            int col = cols.FirstOrDefault(c => pt.X >= c.Start && pt.X <= c.Start + c.Size).Index;
            if (col <= 0) col = cols.LastOrDefault().Index;
            int row = rows.FirstOrDefault(r => pt.Y >= r.Start && pt.Y <= r.Start + r.Size).Index;
            if (row <= 0) row = rows.LastOrDefault().Index;
            return (Math.Max(1, row), Math.Max(1, col));
        }

        /// <summary>
        /// Paints in layers: background, four panes, spill outlines, selection, shapes, charts,
        /// page-break overlay, freeze dividers, and headers last so nothing drawn earlier bleeds
        /// into them.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn before layout gives the element a size.
            if (w <= 0 || h <= 0) return;
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));

            var visibleCols = _owner.ComputeVisibleColumns(w);
            var visibleRows = _owner.ComputeVisibleRows(h);
            // Index lookups let the later layers find a cell's band directly; a missing key means
            // that row or column is not on screen.
            var colLookup = visibleCols.ToDictionary(c => c.Index);
            var rowLookup = visibleRows.ToDictionary(r => r.Index);

            // Edges where the scrolled area begins; with no freeze they equal the header sizes.
            double frozenLeft = RowHeaderWidth + visibleCols.Where(c => c.IsFrozen).Sum(c => c.Size);
            double frozenTop = ColHeaderHeight + visibleRows.Where(r => r.IsFrozen).Sum(r => r.Size);

            // Scrolled body first, then frozen columns, frozen rows, and the frozen corner last;
            // each pane is clipped to its own rectangle between the frozen edges.
            DrawQuadrant(dc, visibleCols.Where(c => !c.IsFrozen).ToList(), visibleRows.Where(r => !r.IsFrozen).ToList(), new Rect(frozenLeft, frozenTop, Math.Max(0, w - frozenLeft), Math.Max(0, h - frozenTop)), colLookup, rowLookup);
            DrawQuadrant(dc, visibleCols.Where(c => c.IsFrozen).ToList(), visibleRows.Where(r => !r.IsFrozen).ToList(), new Rect(RowHeaderWidth, frozenTop, Math.Max(0, frozenLeft - RowHeaderWidth), Math.Max(0, h - frozenTop)), colLookup, rowLookup);
            DrawQuadrant(dc, visibleCols.Where(c => !c.IsFrozen).ToList(), visibleRows.Where(r => r.IsFrozen).ToList(), new Rect(frozenLeft, ColHeaderHeight, Math.Max(0, w - frozenLeft), Math.Max(0, frozenTop - ColHeaderHeight)), colLookup, rowLookup);
            DrawQuadrant(dc, visibleCols.Where(c => c.IsFrozen).ToList(), visibleRows.Where(r => r.IsFrozen).ToList(), new Rect(RowHeaderWidth, ColHeaderHeight, Math.Max(0, frozenLeft - RowHeaderWidth), Math.Max(0, frozenTop - ColHeaderHeight)), colLookup, rowLookup);

            DrawSpillOutlines(dc, colLookup, rowLookup);
            DrawSelectionBox(dc, colLookup, rowLookup);
            DrawShapes(dc, visibleCols, visibleRows, colLookup, rowLookup, w, h);
            DrawCharts(dc, visibleCols, visibleRows);
            DrawPageBreakOverlay(dc, visibleCols, visibleRows, w, h);

            if (_owner._worksheet.FreezeRow > 0 || _owner._worksheet.FreezeColumn > 0)
            {
                var divPen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(107, 114, 128)), 1.5);
                if (_owner._worksheet.FreezeRow > 0) dc.DrawLine(divPen, new Point(0, frozenTop), new Point(w, frozenTop));
                if (_owner._worksheet.FreezeColumn > 0) dc.DrawLine(divPen, new Point(frozenLeft, 0), new Point(frozenLeft, h));
            }

            DrawHeaders(dc, visibleCols, visibleRows, w, h);
        }
        
        /// <summary>
        /// Normal mode draws nothing. Otherwise the print area is converted to pixels and dashed
        /// page-break lines are drawn inside it. Page break preview also shades outside the area,
        /// numbers pages and outlines the area; any other mode draws a caption near the area's
        /// right edge when that edge is on screen.
        /// </summary>
        private void DrawPageBreakOverlay(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows, double w, double h)
        {
            if (_owner._viewMode == ExcelViewModeKind.Normal) return;

            bool isPreview = _owner._viewMode == ExcelViewModeKind.PageBreakPreview;

            var (paR1, paC1, paR2, paC2) = ResolvePrintBounds();
            var colLookup = cols.ToDictionary(c => c.Index);
            var rowLookup = rows.ToDictionary(r => r.Index);

            int frozenC = Math.Max(0, _owner._worksheet.FreezeColumn);
            int frozenR = Math.Max(0, _owner._worksheet.FreezeRow);

            // The area's top-left uses the frozen layout when its first column or row lies inside
            // the frozen pane.
            double paLeft = ResolveColStartX(paC1, colLookup, paC1 <= frozenC);
            double paTop = ResolveRowStartY(paR1, rowLookup, paR1 <= frozenR);

            // Right and bottom are found by summing sizes from the area's first to last column and
            // row, so the rectangle can reach beyond the view; the clip keeps drawing inside the
            // data area.
            double paRight = paLeft;
            for (int c = paC1; c <= paC2; c++) paRight += _owner.GetColWidthPx(c);

            double paBottom = paTop;
            for (int r = paR1; r <= paR2; r++) paBottom += _owner.GetRowHeightPx(r);

            var dataRect = new Rect(RowHeaderWidth, ColHeaderHeight, Math.Max(0, w - RowHeaderWidth), Math.Max(0, h - ColHeaderHeight));
            var paRect = new Rect(paLeft, paTop, Math.Max(1, paRight - paLeft), Math.Max(1, paBottom - paTop));

            // Two clips are pushed, data area then print area; each dc.Pop below removes one,
            // innermost first.
            dc.PushClip(new RectangleGeometry(dataRect));

            if (isPreview)
                ShadeOutsidePrintArea(dc, dataRect, paRect);

            // Break offsets are absolute x and y positions, so they can be drawn directly inside
            // the print-area clip.
            var (colBreaks, rowBreaks) = ComputeBreakOffsets(paR1, paC1, paR2, paC2, paLeft, paTop);

            var breakPen = new System.Windows.Media.Pen(new SolidColorBrush(isPreview ? Color.FromRgb(29, 78, 216) : Color.FromRgb(148, 163, 184)), isPreview ? 1.6 : 1.1)
            {
                DashStyle = DashStyles.Dash
            };

            dc.PushClip(new RectangleGeometry(paRect));

            foreach (var x in colBreaks)
                dc.DrawLine(breakPen, new Point(x, paTop), new Point(x, paBottom));

            foreach (var y in rowBreaks)
                dc.DrawLine(breakPen, new Point(paLeft, y), new Point(paRight, y));

            if (isPreview)
                DrawPageWatermarks(dc, paRect, colBreaks, rowBreaks);

            // Removes the print-area clip so the outline and caption are limited only by the data
            // area.
            dc.Pop();

            if (isPreview)
            {
                var paPen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(30, 58, 138)), 2.0);
                dc.DrawRectangle(null, paPen, paRect);
            }
            else
            {
                if (paRight < w)
                {
                    var tf = new Typeface(new FontFamily("Yu Gothic UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                    var ttBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                    var formatted = new FormattedText("A4 印刷範囲", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 10.5, ttBrush, 1.0);
                    // The caption sits left of the print area's right edge, never left of x 52,
                    // just under the column header.
                    dc.DrawText(formatted, new Point(Math.Max(52, paRight - formatted.Width - 6), 28));
                }
            }

            dc.Pop();
        }

        /// <summary>
        /// Uses the sheet's PrintArea when it parses. Otherwise the area starts at row and column 1
        /// and reaches the furthest cell with a value, formula, border or background and the
        /// furthest shape end, never less than 12 rows by 8 columns.
        /// </summary>
        private (int R1, int C1, int R2, int C2) ResolvePrintBounds()
        {
            if (TryParseArea(_owner._worksheet.PrintArea, out int pr1, out int pc1, out int pr2, out int pc2))
                return (pr1, pc1, pr2, pc2);

            int r2 = 1, c2 = 1;
            foreach (var cell in _owner._worksheet.Cells.Values)
            {
                if (!string.IsNullOrEmpty(cell.Value) || !string.IsNullOrEmpty(cell.Formula) || cell.Borders.HasAny || !string.IsNullOrEmpty(cell.BackgroundColorHex))
                {
                    if (cell.Row > r2) r2 = cell.Row;
                    if (cell.Column > c2) c2 = cell.Column;
                }
            }
            foreach (var shape in _owner._worksheet.Shapes)
            {
                if (shape.ToRow > r2) r2 = shape.ToRow;
                if (shape.ToCol > c2) c2 = shape.ToCol;
            }
            return (1, 1, Math.Max(12, r2), Math.Max(8, c2));
        }

        /// <summary>
        /// Parses range text such as Sheet!$A$1:$C$5: everything up to the last '!' is dropped, '$'
        /// signs are removed, and the corners are ordered so r1≤r2 and c1≤c2. Example: C5:A1 gives
        /// rows 1..5 and columns 1..3.
        /// </summary>
        private static bool TryParseArea(string? rangeText, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = 0;
            if (string.IsNullOrWhiteSpace(rangeText)) return false;

            int bang = rangeText.LastIndexOf('!');
            string body = bang >= 0 ? rangeText.Substring(bang + 1) : rangeText;
            body = body.Replace("$", "").Trim();

            var parts = body.Split(':');
            if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0])) return false;

            (int RowIndex, int ColIndex) resStart = FormulaEvaluator.ParseCellReference(parts[0]);
            int rowS = resStart.RowIndex;
            int colS = resStart.ColIndex;

            // The start reference must parse to a positive row and column or the whole text is
            // rejected.
            if (rowS <= 0 || colS <= 0) return false;

            int rowE = rowS, colE = colS;
            // A single reference makes a one-cell area, and an end whose parsed row or column is
            // not positive keeps the start as the end.
            if (parts.Length >= 2)
            {
                (int RowIndex, int ColIndex) resEnd = FormulaEvaluator.ParseCellReference(parts[1]);
                int rowEnd = resEnd.RowIndex;
                int colEnd = resEnd.ColIndex;
                if (rowEnd > 0 && colEnd > 0)
                {
                    rowE = rowEnd;
                    colE = colEnd;
                }
            }

            r1 = Math.Min(rowS, rowE);
            c1 = Math.Min(colS, colE);
            r2 = Math.Max(rowS, rowE);
            c2 = Math.Max(colS, colE);
            return true;
        }

        /// <summary>
        /// Shades up to four bands: full width above and below the print area, then left and right
        /// strips only over the vertical overlap, so no region is shaded twice and the translucent
        /// gray stays even.
        /// </summary>
        private static void ShadeOutsidePrintArea(DrawingContext dc, Rect dataRect, Rect paRect)
        {
            var shade = new SolidColorBrush(Color.FromArgb(148, 128, 128, 128));

            if (paRect.Top > dataRect.Top)
            {
                dc.DrawRectangle(shade, null, new Rect(dataRect.Left, dataRect.Top, dataRect.Width, Math.Min(dataRect.Bottom, paRect.Top) - dataRect.Top));
            }

            if (paRect.Bottom < dataRect.Bottom)
            {
                double top = Math.Max(dataRect.Top, paRect.Bottom);
                dc.DrawRectangle(shade, null, new Rect(dataRect.Left, top, dataRect.Width, dataRect.Bottom - top));
            }

            double overlapTop = Math.Max(dataRect.Top, paRect.Top);
            double overlapBottom = Math.Min(dataRect.Bottom, paRect.Bottom);

            // When the print area lies wholly above or below the view there is no side strip to
            // draw.
            if (overlapBottom <= overlapTop) return;

            if (paRect.Left > dataRect.Left)
            {
                dc.DrawRectangle(shade, null, new Rect(dataRect.Left, overlapTop, Math.Min(dataRect.Right, paRect.Left) - dataRect.Left, overlapBottom - overlapTop));
            }

            if (paRect.Right < dataRect.Right)
            {
                double left = Math.Max(dataRect.Left, paRect.Right);
                dc.DrawRectangle(shade, null, new Rect(left, overlapTop, dataRect.Right - left, overlapBottom - overlapTop));
            }
        }

        /// <summary>
        /// Page capacity in pixels depends on orientation, the sheet's scale percent (clamped to
        /// 10%–400%) and zoom, e.g. 810 px across a portrait page at 100%. Offsets are returned as
        /// absolute pixel positions along the print area.
        /// </summary>
        private (List<double> Cols, List<double> Rows) ComputeBreakOffsets(int paR1, int paC1, int paR2, int paC2, double paLeft, double paTop)
        {
            double percent = Math.Clamp(_owner._worksheet.PageScalePercent / 100.0, 0.1, 4.0);
            double capacityPxX = (_owner._worksheet.IsLandscape ? 1120.0 : 810.0) / percent * _owner._zoomScale;
            double capacityPxY = (_owner._worksheet.IsLandscape ? 790.0 : 1120.0) / percent * _owner._zoomScale;

            var manualColSet = new HashSet<int>(_owner._worksheet.ManualColBreaks);
            var manualRowSet = new HashSet<int>(_owner._worksheet.ManualRowBreaks);

            var colBreaks = new List<double>();
            double pageWidth = 0.0;
            double cursorX = paLeft;

            // A break goes after a column when it is manual, or when adding the next column would
            // pass capacity by more than 6% and the page is already over 80 px wide. Example:
            // portrait, 100%, zoom 1, 69.75 px columns: after 12 columns 837 + 69.75 > 858.6, so a
            // break follows column 12.
            for (int c = paC1; c < paC2; c++)
            {
                double w = _owner.GetColWidthPx(c);
                cursorX += w;
                pageWidth += w;

                bool isManual = manualColSet.Contains(c);
                bool autoWrap = !isManual && (pageWidth + _owner.GetColWidthPx(c + 1) > capacityPxX * 1.06 && pageWidth > 80.0);

                if (isManual || autoWrap)
                {
                    colBreaks.Add(cursorX);
                    pageWidth = 0.0;
                }
            }

            var rowBreaks = new List<double>();
            double pageHeight = 0.0;
            double cursorY = paTop;

            // Rows follow the same rule with a 2% margin and a 120 px minimum page height. The
            // loop stops before the last row or column, so no break is placed at the area's far
            // edge.
            for (int r = paR1; r < paR2; r++)
            {
                double h = _owner.GetRowHeightPx(r);
                cursorY += h;
                pageHeight += h;

                bool isManual = manualRowSet.Contains(r);
                bool autoWrap = !isManual && (pageHeight + _owner.GetRowHeightPx(r + 1) > capacityPxY * 1.02 && pageHeight > 120.0);

                if (isManual || autoWrap)
                {
                    rowBreaks.Add(cursorY);
                    pageHeight = 0.0;
                }
            }

            return (colBreaks, rowBreaks);
        }

        /// <summary>
        /// Splits the print area by the break offsets into a grid of pages and numbers them down
        /// each vertical strip before moving right. A label is drawn only on pages at least 140×120
        /// px, but every page advances the number.
        /// </summary>
        private static void DrawPageWatermarks(DrawingContext dc, Rect paRect, List<double> colBreaks, List<double> rowBreaks)
        {
            var allCols = new List<double> { paRect.Left };
            for (int i = 0; i < colBreaks.Count; i++) allCols.Add(colBreaks[i]);
            allCols.Add(paRect.Right);

            var allRows = new List<double> { paRect.Top };
            for (int i = 0; i < rowBreaks.Count; i++) allRows.Add(rowBreaks[i]);
            allRows.Add(paRect.Bottom);

            var tf = new Typeface(new FontFamily("Yu Gothic UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var brush = new SolidColorBrush(Color.FromArgb(26, 30, 58, 138));

            int pageNum = 1;
            for (int i = 0; i < allCols.Count - 1; i++)
            {
                for (int j = 0; j < allRows.Count - 1; j++)
                {
                    double w = allCols[i + 1] - allCols[i];
                    double h = allRows[j + 1] - allRows[j];
                    if (w >= 140 && h >= 120)
                    {
                        var ft = new FormattedText($"ページ {pageNum}", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 34, brush, 1.0);
                        dc.DrawText(ft, new Point(allCols[i] + (w - ft.Width) / 2, allRows[j] + (h - ft.Height) / 2));
                    }
                    pageNum++;
                }
            }
        }

        /// <summary>
        /// Maps every cell of each parsed merged range to that range's bounds so border drawing can
        /// tell inner edges from the perimeter. A later range overwrites an earlier one where they
        /// overlap; the cost grows with total merged area and the map is rebuilt for each pane.
        /// </summary>
        private Dictionary<(int Row, int Col), (int R1, int C1, int R2, int C2)> BuildMergeCellMap()
        {
            var map = new Dictionary<(int, int), (int, int, int, int)>();
            foreach (var range in _owner._worksheet.MergedRanges)
            {
                if (TryParseArea(range, out int tr1, out int tc1, out int tr2, out int tc2))
                {
                    for (int r = tr1; r <= tr2; r++)
                    {
                        for (int c = tc1; c <= tc2; c++)
                            map[(r, c)] = (tr1, tc1, tr2, tc2);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Borders are drawn in two passes so medium, thick and double lines land after thin ones
        /// and stay on top where neighbors share an edge.
        /// </summary>
        private enum BorderWeightPass { Regular, Accent }

        /// <summary>
        /// Draws one pane: gridlines, backgrounds of plain cells, merged blocks painted opaque over
        /// them, regular then accent borders, the merged-perimeter fallback, merged text and
        /// markers, then per-row comment markers and text.
        /// </summary>
        private void DrawQuadrant(DrawingContext dc, List<AxisBand> qCols, List<AxisBand> qRows, Rect clipRect, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup)
        {
            if (qCols.Count == 0 || qRows.Count == 0 || clipRect.Width <= 0 || clipRect.Height <= 0) return;

            dc.PushClip(new RectangleGeometry(clipRect));

            if (_owner._worksheet.ShowGridLines)
            {
                // Gridlines run the full height or width of the pane at each band's far edge.
                var gridPen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(226, 232, 240)), 0.75);
                foreach (var c in qCols)
                {
                    double xR = c.Start + c.Size;
                    dc.DrawLine(gridPen, new Point(xR, clipRect.Top), new Point(xR, clipRect.Bottom));
                }
                foreach (var r in qRows)
                {
                    double yB = r.Start + r.Size;
                    dc.DrawLine(gridPen, new Point(clipRect.Left, yB), new Point(clipRect.Right, yB));
                }
            }

            // Panes are built from either frozen or scrolled bands only, so the first band's flag
            // holds for the whole pane.
            int minR = qRows[0].Index, maxR = qRows[^1].Index, minC = qCols[0].Index, maxC = qCols[^1].Index;
            bool isFrozenCols = qCols[0].IsFrozen;
            bool isFrozenRows = qRows[0].IsFrozen;

            var visibleMerges = CollectVisibleMerges(minR, maxR, minC, maxC, colLookup, rowLookup, isFrozenCols, isFrozenRows);
            var mergeMap = BuildMergeCellMap();

            foreach (var r in qRows)
            {
                foreach (var c in qCols)
                {
                    var cell = _owner._worksheet.TryGetCell(r.Index, c.Index);
                    // Merged cells are skipped here because the merged blocks are painted whole
                    // below.
                    if (cell is not null && !cell.IsMergedOrigin && !cell.IsMergedChild)
                        DrawCellBackground(dc, cell, new Rect(c.Start, r.Start, c.Size, r.Size));
                }
            }
            foreach (var pair in visibleMerges)
            {
                // forceOpaque paints even white fills, so merged blocks cover the gridlines
                // crossing them.
                DrawCellBackground(dc, pair.Origin, pair.VisibleRect, forceOpaque: true);
            }

            foreach (var r in qRows)
            {
                foreach (var c in qCols)
                {
                    var cell = _owner._worksheet.TryGetCell(r.Index, c.Index);
                    if (cell is not null) DrawCellBorders(dc, cell, new Rect(c.Start, r.Start, c.Size, r.Size), mergeMap, BorderWeightPass.Regular);
                }
            }
            foreach (var r in qRows)
            {
                foreach (var c in qCols)
                {
                    var cell = _owner._worksheet.TryGetCell(r.Index, c.Index);
                    if (cell is not null) DrawCellBorders(dc, cell, new Rect(c.Start, r.Start, c.Size, r.Size), mergeMap, BorderWeightPass.Accent);
                }
            }
            // Runs after both border passes so the merged rectangle's right and bottom edges can
            // be supplied where no cell drew them.
            foreach (var pair in visibleMerges)
            {
                DrawMergedPerimeterFallback(dc, pair.Origin, pair.VisibleRect, mergeMap);
            }

            foreach (var pair in visibleMerges)
            {
                DrawCellText(dc, pair.Origin, pair.VisibleRect, pair.VisibleRect);
                DrawCommentMarker(dc, pair.Origin, pair.VisibleRect);
            }

            // Scrolled panes scan up to 32 columns beyond each side for text, so a long value in a
            // cell just off-screen can still overflow into view; frozen panes scan only their own
            // columns.
            int expandedMinC = isFrozenCols ? minC : Math.Max(_owner._worksheet.FreezeColumn + 1, minC - 32);
            int expandedMaxC = isFrozenCols ? maxC : maxC + 32;

            foreach (var r in qRows)
            {
                foreach (var c in qCols)
                {
                    var cell = _owner._worksheet.TryGetCell(r.Index, c.Index);
                    if (cell is not null && !cell.IsMergedOrigin && !cell.IsMergedChild)
                        DrawCommentMarker(dc, cell, new Rect(c.Start, r.Start, c.Size, r.Size));
                }

                for (int col = expandedMinC; col <= expandedMaxC; col++)
                {
                    if (_owner._worksheet.HiddenColumns.Contains(col)) continue;
                    var cell = _owner._worksheet.TryGetCell(r.Index, col);
                    if (cell is null || cell.IsMergedOrigin || cell.IsMergedChild) continue;
                    string txt = CellFormatter.FormatValue(cell.Value, cell.NumberFormat);
                    if (string.IsNullOrEmpty(txt)) continue;

                    // For a cell off the pane, the left edge is found by walking widths from the
                    // scroll origin and may be negative. When the lookup misses, cc is the default
                    // band with Index 0, so the size falls back to the computed width.
                    double left = colLookup.TryGetValue(col, out var cc) ? cc.Start : ResolveColStartX(col, colLookup, isFrozenCols);
                    double size = (cc.Index == col) ? cc.Size : _owner.GetColWidthPx(col);
                    var anchor = new Rect(left, r.Start, size, r.Size);
                    // The text is laid out against the cell's own rectangle but clipped to the
                    // overflow span, and skipped when that span misses the pane horizontally.
                    var clip = ComputeOverflowClipRect(r.Index, col, anchor, cell, clipRect, colLookup, expandedMaxC, isFrozenCols);

                    if (clip.Width > 0.5 && clip.Right >= clipRect.Left && clip.Left <= clipRect.Right)
                        DrawCellText(dc, cell, anchor, clip);
                }
            }

            dc.Pop();
        }

        /// <summary>
        /// Returns each merged range that overlaps the pane, with its origin cell and the full
        /// merged rectangle even where it extends past the pane; the pane clip crops the drawing.
        /// Only text with exactly one ':' is read, and an origin already seen is taken once.
        /// </summary>
        private List<(SpreadsheetCellModel Origin, Rect VisibleRect)> CollectVisibleMerges(
            int minR, int maxR, int minC, int maxC, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup, bool isFrozenCols, bool isFrozenRows)
        {
            var results = new List<(SpreadsheetCellModel Origin, Rect VisibleRect)>();
            var seenOrigins = new HashSet<(int, int)>();
            foreach (var range in _owner._worksheet.MergedRanges)
            {
                var parts = range.Split(':');
                if (parts.Length != 2) continue;
                (int RowIndex, int ColIndex) resP1 = FormulaEvaluator.ParseCellReference(parts[0]);
                int r1 = resP1.RowIndex;
                int c1 = resP1.ColIndex;
                (int RowIndex, int ColIndex) resP2 = FormulaEvaluator.ParseCellReference(parts[1]);
                int r2 = resP2.RowIndex;
                int c2 = resP2.ColIndex;
                if (r2 < minR || r1 > maxR || c2 < minC || c1 > maxC) continue;
                if (!seenOrigins.Add((r1, c1))) continue;

                double left = ResolveColStartX(c1, colLookup, isFrozenCols);
                double top = ResolveRowStartY(r1, rowLookup, isFrozenRows);
                double visW = 0;
                for (int c = c1; c <= c2; c++) visW += _owner.GetColWidthPx(c);
                double visH = 0;
                for (int r = r1; r <= r2; r++) visH += _owner.GetRowHeightPx(r);
                // A merge whose columns or rows are all hidden adds up to zero size and is left
                // out.
                if (visW <= 0 || visH <= 0) continue;

                results.Add((_owner._worksheet.GetCell(r1, c1), new Rect(left, top, visW, visH)));
            }
            return results;
        }

        /// <summary>
        /// Returns a column's left x even when it has no visible band. Frozen columns sum widths
        /// from column 1. Scrolled columns before the origin are placed left of the frozen edge by
        /// subtracting widths; later ones add widths from the origin. Example: no freeze, origin 5,
        /// 70 px columns: column 3 is at 48 − 70 − 70 = −92.
        /// </summary>
        private double ResolveColStartX(int targetCol, Dictionary<int, AxisBand> colLookup, bool isFrozen)
        {
            if (colLookup.TryGetValue(targetCol, out var c)) return c.Start;
            if (isFrozen)
            {
                double x = RowHeaderWidth;
                for (int col = 1; col < targetCol; col++) x += _owner.GetColWidthPx(col);
                return x;
            }

            int frozenC = Math.Max(0, _owner._worksheet.FreezeColumn);
            double frozenLeft = RowHeaderWidth;
            for (int col = 1; col <= frozenC; col++) frozenLeft += _owner.GetColWidthPx(col);
            int scrollColStart = Math.Max(frozenC + 1, _owner._scrollCol);

            if (targetCol < scrollColStart)
            {
                double left = frozenLeft;
                for (int col = scrollColStart - 1; col >= targetCol; col--) left -= _owner.GetColWidthPx(col);
                return left;
            }
            double pos = frozenLeft;
            for (int col = scrollColStart; col < targetCol; col++) pos += _owner.GetColWidthPx(col);
            return pos;
        }

        /// <summary>
        /// Row counterpart of ResolveColStartX, measured down from under the column header, with
        /// the same backward walk for rows above the scroll origin.
        /// </summary>
        private double ResolveRowStartY(int targetRow, Dictionary<int, AxisBand> rowLookup, bool isFrozen)
        {
            if (rowLookup.TryGetValue(targetRow, out var r)) return r.Start;
            if (isFrozen)
            {
                double y = ColHeaderHeight;
                for (int row = 1; row < targetRow; row++) y += _owner.GetRowHeightPx(row);
                return y;
            }

            int frozenR = Math.Max(0, _owner._worksheet.FreezeRow);
            double frozenTop = ColHeaderHeight;
            for (int row = 1; row <= frozenR; row++) frozenTop += _owner.GetRowHeightPx(row);
            int scrollRowStart = Math.Max(frozenR + 1, _owner._scrollRow);

            if (targetRow < scrollRowStart)
            {
                double top = frozenTop;
                for (int row = scrollRowStart - 1; row >= targetRow; row--) top -= _owner.GetRowHeightPx(row);
                return top;
            }
            double pos = frozenTop;
            for (int row = scrollRowStart; row < targetRow; row++) pos += _owner.GetRowHeightPx(row);
            return pos;
        }

        /// <summary>
        /// Wrapped text keeps to its own cell. Otherwise left-, center- and justify-aligned text
        /// may spill right, and center- and right-aligned text may spill left, one column at a time
        /// until a blocking neighbor or the pane edge; hidden columns are passed over.
        /// </summary>
        private Rect ComputeOverflowClipRect(int rowIdx, int colIdx, Rect cellRect, SpreadsheetCellModel cell, Rect quadrantClip, Dictionary<int, AxisBand> colLookup, int maxScanCol, bool isFrozenCols)
        {
            if (cell.WrapText) return cellRect;

            double clipLeft = cellRect.Left;
            double clipRight = cellRect.Right;

            bool scanLeft = cell.Alignment == TextAlignmentKind.Center || cell.Alignment == TextAlignmentKind.Right;
            if (cell.Alignment == TextAlignmentKind.Left || cell.Alignment == TextAlignmentKind.Center || cell.Alignment == TextAlignmentKind.Justify)
            {
                for (int col = colIdx + 1; col <= maxScanCol && clipRight < quadrantClip.Right; col++)
                {
                    if (_owner._worksheet.HiddenColumns.Contains(col)) continue;
                    if (IsOverflowBlocked(_owner._worksheet, rowIdx, col)) break;
                    clipRight += colLookup.TryGetValue(col, out var cx) ? cx.Size : _owner.GetColWidthPx(col);
                }
            }
            if (scanLeft)
            {
                // Leftward spill stops at column 1 in frozen panes and at the first unfrozen
                // column in scrolled panes, so scrolled text never runs into the frozen pane.
                int frozenLeftLimit = isFrozenCols ? 1 : Math.Max(_owner._worksheet.FreezeColumn + 1, 1);
                for (int col = colIdx - 1; col >= frozenLeftLimit && clipLeft > quadrantClip.Left; col--)
                {
                    if (_owner._worksheet.HiddenColumns.Contains(col)) continue;
                    if (IsOverflowBlocked(_owner._worksheet, rowIdx, col)) break;
                    clipLeft -= colLookup.TryGetValue(col, out var cx) ? cx.Size : _owner.GetColWidthPx(col);
                }
            }

            return new Rect(clipLeft, cellRect.Top, Math.Max(0, clipRight - clipLeft), cellRect.Height);
        }

        /// <summary>
        /// A neighbor stops overflow when it has a value or formula, is part of a merge, or has a
        /// non-white background; missing cells and empty white cells let text pass.
        /// </summary>
        private static bool IsOverflowBlocked(SpreadsheetWorksheetModel ws, int row, int col)
        {
            var c = ws.TryGetCell(row, col);
            if (c is null) return false;
            if (!string.IsNullOrEmpty(c.Value) || !string.IsNullOrEmpty(c.Formula)) return true;
            if (c.IsMergedOrigin || c.IsMergedChild) return true;
            if (!string.IsNullOrEmpty(c.BackgroundColorHex) && !c.BackgroundColorHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Starts from the cell's own colors; when no text color is set, cells with a hyperlink get
        /// a fixed link color and others a dark default. Conditional rules are read only for cells
        /// whose Value parses as a number.
        /// </summary>
        private (string BgHex, string TextHex, double? DataBarRatio, Color DataBarColor) ResolveCellThemeColors(SpreadsheetCellModel cell)
        {
            string bgHex = cell.BackgroundColorHex;
            string textHex = !string.IsNullOrEmpty(cell.TextColorHex) ? cell.TextColorHex :
                             !string.IsNullOrEmpty(cell.HyperlinkUrl) ? "0563C1" : "111827";

            double? ratio = double.TryParse(cell.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double vn) ? vn : null;
            double? dbRatio = null;
            var dbColor = Color.FromRgb(99, 142, 198);

            foreach (var rule in _owner._worksheet.ConditionalFormattingRules)
            {
                // A rule with ColumnIndex 0 or less applies to every column; otherwise only to
                // that column. Rules run in list order and a later match overrides earlier colors.
                if (rule.ColumnIndex > 0 && rule.ColumnIndex != cell.Column) continue;
                if (ratio is null) continue;

                bool match = rule.RuleKind switch
                {
                    ConditionalFormattingRuleKind.GreaterThan => ratio.Value > rule.Value1,
                    ConditionalFormattingRuleKind.LessThan => ratio.Value < rule.Value1,
                    ConditionalFormattingRuleKind.EqualTo => Math.Abs(ratio.Value - rule.Value1) < 1e-9,
                    ConditionalFormattingRuleKind.BetweenInclusive => ratio.Value >= rule.Value1 && ratio.Value <= rule.Value2,
                    _ => false
                };

                if (match)
                {
                    bgHex = rule.FillColorHex;
                    textHex = rule.TextColorHex;
                }
                else if (rule.RuleKind == ConditionalFormattingRuleKind.DataBarPositive)
                {
                    double max = Math.Max(1.0, rule.Value1 > 0 ? rule.Value1 : 100.0);
                    dbRatio = Math.Clamp(ratio.Value / max, 0, 1);
                    dbColor = _owner.ParseHex(rule.FillColorHex, dbColor);
                }
            }
            return (bgHex, textHex, dbRatio, dbColor);
        }

        private void DrawCellBackground(DrawingContext dc, SpreadsheetCellModel cell, Rect rect, bool forceOpaque = false)
        {
            var (bgHex, _, dbRatio, dbColor) = ResolveCellThemeColors(cell);

            // White or empty fills are skipped so gridlines stay visible, unless forceOpaque
            // paints white over them for merged blocks.
            if (forceOpaque || (!string.IsNullOrEmpty(bgHex) && !bgHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase)))
            {
                Color c = string.IsNullOrEmpty(bgHex) ? Colors.White : _owner.ParseHex(bgHex, Colors.White);
                dc.DrawRectangle(new SolidColorBrush(c), null, rect);
            }

            if (dbRatio is double dr && dr > 0)
            {
                // The data bar is inset 2 px on each side, its width scaled by the ratio and at
                // least 2 px, in the rule color at partial alpha so the text stays readable.
                var barRect = new Rect(rect.X + 2, rect.Y + 2, Math.Max(2, (rect.Width - 4) * dr), Math.Max(2, rect.Height - 4));
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(140, dbColor.R, dbColor.G, dbColor.B)), null, barRect);
            }
        }

        private static bool IsAccentBorder(CellBorderStyleKind style)
            => style == CellBorderStyleKind.Medium || style == CellBorderStyleKind.Thick || style == CellBorderStyleKind.Double;

        /// <summary>
        /// None never draws; each other style belongs to exactly one of the two passes.
        /// </summary>
        private static bool MatchesPass(CellBorderStyleKind style, BorderWeightPass pass)
        {
            if (style == CellBorderStyleKind.None) return false;
            return pass == BorderWeightPass.Accent ? IsAccentBorder(style) : !IsAccentBorder(style);
        }

        private void DrawCellBorders(DrawingContext dc, SpreadsheetCellModel cell, Rect rect, Dictionary<(int Row, int Col), (int R1, int C1, int R2, int C2)> mergeMap, BorderWeightPass pass)
        {
            // Inside a merge only sides on the merge perimeter are drawn. Example: a cell in the
            // middle column of a three-wide merge draws neither its left nor its right side.
            bool inMerge = mergeMap.TryGetValue((cell.Row, cell.Column), out var mi);
            bool drawLeft = !inMerge || cell.Column == mi.C1;
            bool drawRight = !inMerge || cell.Column == mi.C2;
            bool drawTop = !inMerge || cell.Row == mi.R1;
            bool drawBottom = !inMerge || cell.Row == mi.R2;

            var b = cell.Borders;
            // A cell with no structured borders but a non-empty BorderStyle string gets a thin
            // black box, drawn once in the Regular pass.
            if (!b.HasAny && !string.IsNullOrEmpty(cell.BorderStyle))
            {
                if (pass != BorderWeightPass.Regular) return;
                var legacySide = new CellBorderSideModel { Style = CellBorderStyleKind.Thin, ColorHex = "000000" };
                if (drawLeft) DrawCellSide(dc, legacySide, rect.TopLeft, rect.BottomLeft);
                if (drawRight) DrawCellSide(dc, legacySide, rect.TopRight, rect.BottomRight);
                if (drawTop) DrawCellSide(dc, legacySide, rect.TopLeft, rect.TopRight);
                if (drawBottom) DrawCellSide(dc, legacySide, rect.BottomLeft, rect.BottomRight);
                return;
            }

            if (!b.HasAny) return;

            if (drawLeft && MatchesPass(b.Left.Style, pass)) DrawCellSide(dc, b.Left, rect.TopLeft, rect.BottomLeft);
            if (drawRight && MatchesPass(b.Right.Style, pass)) DrawCellSide(dc, b.Right, rect.TopRight, rect.BottomRight);
            if (drawTop && MatchesPass(b.Top.Style, pass)) DrawCellSide(dc, b.Top, rect.TopLeft, rect.TopRight);
            if (drawBottom && MatchesPass(b.Bottom.Style, pass)) DrawCellSide(dc, b.Bottom, rect.BottomLeft, rect.BottomRight);
        }

        /// <summary>
        /// A red 6 px triangle in the top-right corner marks cells that have a comment.
        /// </summary>
        private void DrawCommentMarker(DrawingContext dc, SpreadsheetCellModel cell, Rect rect)
        {
            if (string.IsNullOrEmpty(cell.Comment)) return;
            var triangle = new StreamGeometry();
            using (var ctx = triangle.Open())
            {
                ctx.BeginFigure(new Point(rect.Right - 6, rect.Top), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(rect.Right, rect.Top), isStroked: true, isSmoothJoin: false);
                ctx.LineTo(new Point(rect.Right, rect.Top + 6), isStroked: true, isSmoothJoin: false);
            }
            triangle.Freeze();
            dc.DrawGeometry(Brushes.Red, null, triangle);
        }

        /// <summary>
        /// The per-cell pass draws right and bottom sides only on perimeter cells. When a merge's
        /// origin has borders but its bottom-right cell has none, the origin's right and bottom
        /// styles are drawn along the merged rectangle instead.
        /// </summary>
        private void DrawMergedPerimeterFallback(DrawingContext dc, SpreadsheetCellModel origin, Rect mRect, Dictionary<(int Row, int Col), (int R1, int C1, int R2, int C2)> mergeMap)
        {
            if (origin.IsMergedChild || !mergeMap.TryGetValue((origin.Row, origin.Column), out var mi)) return;
            if (!origin.Borders.HasAny && string.IsNullOrEmpty(origin.BorderStyle)) return;

            var endCell = _owner._worksheet.TryGetCell(mi.R2, mi.C2);
            if (endCell != null && (endCell.Borders.HasAny || !string.IsNullOrEmpty(endCell.BorderStyle))) return;

            if (origin.Borders.Right.Style != CellBorderStyleKind.None)
                DrawCellSide(dc, origin.Borders.Right, mRect.TopRight, mRect.BottomRight);
            if (origin.Borders.Bottom.Style != CellBorderStyleKind.None)
                DrawCellSide(dc, origin.Borders.Bottom, mRect.BottomLeft, mRect.BottomRight);
        }

        private void DrawCellText(DrawingContext dc, SpreadsheetCellModel cell, Rect anchorRect, Rect clipRect)
        {
            // The value is formatted with the cell's number format first; an empty result draws
            // nothing.
            string txt = CellFormatter.FormatValue(cell.Value, cell.NumberFormat);
            if (string.IsNullOrEmpty(txt)) return;

            var (_, textHex, _, _) = ResolveCellThemeColors(cell);
            var brush = new SolidColorBrush(_owner.ParseHex(textHex, Colors.Black));
            var tf = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(cell.FontFamily) ? "Yu Gothic UI" : cell.FontFamily), cell.IsItalic ? FontStyles.Italic : FontStyles.Normal, cell.IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

            // Font size converts points at 4/3 px per point with zoom, at least 7 px. Example: 11
            // pt at zoom 1 is about 14.7 px.
            double size = Math.Max(7, cell.FontSizePt * (4.0 / 3.0) * _owner._zoomScale);
            var ft = new FormattedText(txt, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, brush, 1.0);
            // Wrapping limits line width to the anchor width less 6 px, matching the 3 px inset on
            // each side.
            if (cell.WrapText) ft.MaxTextWidth = Math.Max(8, anchorRect.Width - 6);

            // Position is computed in anchorRect with 3 px horizontal and 1.5 px vertical insets;
            // vertical centering is used when no top or bottom alignment is set.
            double x = cell.Alignment switch
            {
                TextAlignmentKind.Center => anchorRect.X + (anchorRect.Width - ft.Width) / 2.0,
                TextAlignmentKind.Right => anchorRect.Right - ft.Width - 3,
                _ => anchorRect.X + 3
            };
            double y = cell.VerticalAlignment switch
            {
                VerticalAlignmentKind.Top => anchorRect.Y + 1.5,
                VerticalAlignmentKind.Bottom => anchorRect.Bottom - ft.Height - 1.5,
                _ => anchorRect.Y + (anchorRect.Height - ft.Height) / 2.0
            };

            // Drawing is clipped to clipRect, which ComputeOverflowClipRect may widen past the
            // cell so long text overflows into empty neighbors.
            dc.PushClip(new RectangleGeometry(clipRect));
            dc.DrawText(ft, new Point(x, y));
            // Hyperlink cells are underlined even without the underline flag; the line sits 1 px
            // above the text's bottom.
            if (cell.IsUnderline || !string.IsNullOrEmpty(cell.HyperlinkUrl))
                dc.DrawLine(new System.Windows.Media.Pen(brush, 0.9), new Point(x, y + ft.Height - 1), new Point(x + ft.Width, y + ft.Height - 1));
            if (cell.IsStrikeThrough)
                dc.DrawLine(new System.Windows.Media.Pen(brush, 0.9), new Point(x, y + ft.Height * 0.5), new Point(x + ft.Width, y + ft.Height * 0.5));
            dc.Pop();
        }

        /// <summary>
        /// Each shape's anchor box runs from its from-cell to its to-cell plus EMU offsets at 9525
        /// per pixel. RelX, RelY, RelW and RelH place the shape as fractions of that box, at least
        /// 4 px each way. Shapes wholly off the data area are skipped.
        /// </summary>
        private void DrawShapes(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup, double w, double h)
        {
            if (_owner._worksheet.Shapes.Count == 0 || cols.Count == 0 || rows.Count == 0) return;

            dc.PushClip(new RectangleGeometry(new Rect(RowHeaderWidth, ColHeaderHeight, Math.Max(0, w - RowHeaderWidth), Math.Max(0, h - ColHeaderHeight))));
            foreach (var sh in _owner._worksheet.Shapes)
            {
                // Anchor cells inside the frozen area use the frozen layout. Example: an offset of
                // 95250 EMU adds 10 px at zoom 1.
                double xFrom = ResolveColStartX(sh.FromCol, colLookup, sh.FromCol <= _owner._worksheet.FreezeColumn) + (sh.FromColOffsetEmu / 9525.0 * _owner._zoomScale);
                double yFrom = ResolveRowStartY(sh.FromRow, rowLookup, sh.FromRow <= _owner._worksheet.FreezeRow) + (sh.FromRowOffsetEmu / 9525.0 * _owner._zoomScale);
                double xTo = ResolveColStartX(sh.ToCol, colLookup, sh.ToCol <= _owner._worksheet.FreezeColumn) + (sh.ToColOffsetEmu / 9525.0 * _owner._zoomScale);
                double yTo = ResolveRowStartY(sh.ToRow, rowLookup, sh.ToRow <= _owner._worksheet.FreezeRow) + (sh.ToRowOffsetEmu / 9525.0 * _owner._zoomScale);

                double wPx = Math.Max(4, xTo - xFrom);
                double hPx = Math.Max(4, yTo - yFrom);
                var r = new Rect(xFrom + sh.RelX * wPx, yFrom + sh.RelY * hPx, Math.Max(4, sh.RelW * wPx), Math.Max(4, sh.RelH * hPx));

                if (r.Right < RowHeaderWidth || r.Bottom < ColHeaderHeight || r.Left > w || r.Top > h) continue;

                // Images are decoded from the stored bytes on every render; data that fails to
                // decode is skipped without drawing anything.
                if (sh.ImageData != null && sh.ImageData.Length > 0)
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = new MemoryStream(sh.ImageData);
                        // OnLoad reads the whole stream during EndInit, so the bitmap can be
                        // frozen and the MemoryStream need not stay open.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        dc.DrawImage(bi, r);
                    }
                    catch { }
                    continue;
                }

                // Fill and outline are each optional; a null brush or pen simply draws nothing for
                // that part.
                Brush? fill = sh.HasFill ? new SolidColorBrush(_owner.ParseHex(sh.FillColorHex, Colors.White)) : null;
                System.Windows.Media.Pen? pen = sh.HasOutline ? new System.Windows.Media.Pen(new SolidColorBrush(_owner.ParseHex(sh.OutlineColorHex, Colors.Black)), Math.Max(0.8, sh.OutlineWidthPt * _owner._zoomScale)) : null;

                // Only ellipse and roundRect are told apart by name, ignoring case; every other
                // preset is drawn as a rectangle.
                if (sh.PresetGeometry.Equals("ellipse", StringComparison.OrdinalIgnoreCase)) dc.DrawEllipse(fill, pen, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
                else if (sh.PresetGeometry.Equals("roundRect", StringComparison.OrdinalIgnoreCase)) dc.DrawRoundedRectangle(fill, pen, r, 6, 6);
                else dc.DrawRectangle(fill, pen, r);

                if (!string.IsNullOrEmpty(sh.Text))
                {
                    var tf = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(sh.FontFamily) ? "Yu Gothic UI" : sh.FontFamily), sh.IsItalic ? FontStyles.Italic : FontStyles.Normal, sh.IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                    var ft = new FormattedText(sh.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, Math.Max(8, sh.FontSizePt * (4.0 / 3.0) * _owner._zoomScale), new SolidColorBrush(_owner.ParseHex(sh.TextColorHex, Colors.Black)), 1.0);
                    // Text wraps inside the shape less 6 px and is centered vertically, with at
                    // least 2 px from the top.
                    ft.MaxTextWidth = Math.Max(10, r.Width - 6);
                    double tx = sh.TextAlignment switch
                    {
                        TextAlignmentKind.Left => r.X + 4,
                        TextAlignmentKind.Right => r.Right - ft.Width - 4,
                        _ => r.X + Math.Max(2, (r.Width - ft.Width) / 2)
                    };
                    dc.DrawText(ft, new Point(tx, r.Y + Math.Max(2, (r.Height - ft.Height) / 2)));
                }
            }
            dc.Pop();
        }

        private void DrawCellSide(DrawingContext dc, CellBorderSideModel side, Point p1, Point p2)
        {
            if (side.Style == CellBorderStyleKind.None) return;
            var brush = new SolidColorBrush(_owner.ParseHex(side.ColorHex, Colors.Black));

            if (side.Style == CellBorderStyleKind.Double)
            {
                var dpen = new System.Windows.Media.Pen(brush, 0.85);
                // A vertical edge is recognized by its two x values being within half a pixel.
                if (Math.Abs(p1.X - p2.X) < 0.5) { dc.DrawLine(dpen, new Point(p1.X - 1, p1.Y), new Point(p2.X - 1, p2.Y)); dc.DrawLine(dpen, new Point(p1.X + 1, p1.Y), new Point(p2.X + 1, p2.Y)); }
                else { dc.DrawLine(dpen, new Point(p1.X, p1.Y - 1), new Point(p2.X, p2.Y - 1)); dc.DrawLine(dpen, new Point(p1.X, p1.Y + 1), new Point(p2.X, p2.Y + 1)); }
                return;
            }

            double thickness = side.Style switch { CellBorderStyleKind.Medium => 2.0, CellBorderStyleKind.Thick => 3.0, _ => 1.0 };
            var pen = new System.Windows.Media.Pen(brush, thickness);
            if (side.Style == CellBorderStyleKind.Dashed) pen.DashStyle = DashStyles.Dash;
            else if (side.Style == CellBorderStyleKind.Dotted) pen.DashStyle = DashStyles.Dot;
            dc.DrawLine(pen, p1, p2);
        }

        /// <summary>
        /// SpillRanges keys are the origin's row and column as 'row:col', with the end cell as
        /// value. An outline is drawn only when the origin is visible, and shrinks to the origin
        /// cell's edge on any axis where the end cell is not visible.
        /// </summary>
        private void DrawSpillOutlines(DrawingContext dc, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup)
        {
            var dotPen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(59, 130, 246)), 1.4) { DashStyle = DashStyles.Dot };

            foreach (var kv in _owner._worksheet.SpillRanges)
            {
                var parts = kv.Key.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out int rowStart) && int.TryParse(parts[1], out int colStart))
                {
                    var (endRow, endCol) = kv.Value;
                    if (colLookup.TryGetValue(colStart, out var cs) && rowLookup.TryGetValue(rowStart, out var rs))
                    {
                        double right = colLookup.TryGetValue(endCol, out var ce) ? ce.Start + ce.Size : cs.Start + cs.Size;
                        double bottom = rowLookup.TryGetValue(endRow, out var re) ? re.Start + re.Size : rs.Start + rs.Size;
                        dc.DrawRectangle(null, dotPen, new Rect(cs.Start, rs.Start, right - cs.Start, bottom - rs.Start));
                    }
                }
            }
        }

        private void DrawSelectionBox(DrawingContext dc, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup)
        {
            // Nothing is drawn unless the selection's top-left cell is visible.
            if (!colLookup.TryGetValue(_owner.SelMinCol, out var sCs) || !rowLookup.TryGetValue(_owner.SelMinRow, out var sRs)) return;

            // When the selection's far cell is off-screen the box extends to the viewport edge.
            double right = colLookup.TryGetValue(_owner.SelMaxCol, out var tCe) ? tCe.Start + tCe.Size : ActualWidth;
            double bottom = rowLookup.TryGetValue(_owner.SelMaxRow, out var tRe) ? tRe.Start + tRe.Size : ActualHeight;

            var rect = new Rect(sCs.Start, sRs.Start, Math.Max(4, right - sCs.Start), Math.Max(4, bottom - sRs.Start));

            // Only multi-cell selections get the translucent fill; every selection gets the 2 px
            // border.
            if (_owner.SelMaxRow > _owner.SelMinRow || _owner.SelMaxCol > _owner.SelMinCol)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, 16, 124, 65)), null, rect);

            var mainGreen = new SolidColorBrush(Color.FromRgb(16, 124, 65));
            dc.DrawRectangle(null, new System.Windows.Media.Pen(mainGreen, 2.0), rect);
            // A 7 px square centered on the bottom-right corner marks the fill handle, inside
            // IsOverFillHandle's 6 px tolerance.
            dc.DrawRectangle(mainGreen, new System.Windows.Media.Pen(Brushes.White, 1.0), new Rect(rect.Right - 3.5, rect.Bottom - 3.5, 7, 7));

            // During a fill drag a dashed box runs from the selection's top-left to the target,
            // drawn only when the target cell is visible.
            if (_owner._isFillDragging && colLookup.TryGetValue(_owner._fillTargetEndCol, out var fCe) && rowLookup.TryGetValue(_owner._fillTargetEndRow, out var fRe))
            {
                var fillRect = new Rect(sCs.Start, sRs.Start, Math.Max(4, fCe.Start + fCe.Size - sCs.Start), Math.Max(4, fRe.Start + fRe.Size - sRs.Start));
                dc.DrawRectangle(null, new System.Windows.Media.Pen(Brushes.DimGray, 1.5) { DashStyle = DashStyles.Dash }, fillRect);
            }
        }

        /// <summary>
        /// Each chart sits at its anchor cell's band; when that cell is not visible it is drawn at
        /// the fixed point (368, 64). Size is the chart's width and height times zoom, inside a
        /// rounded white frame.
        /// </summary>
        private void DrawCharts(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows)
        {
            if (_owner._worksheet.Charts.Count == 0) return;
            var colLookup = cols.ToDictionary(c => c.Index);
            var rowLookup = rows.ToDictionary(r => r.Index);

            foreach (var chart in _owner._worksheet.Charts)
            {
                double x = colLookup.TryGetValue(chart.PositionColumn, out var cc) ? cc.Start : 368;
                double y = rowLookup.TryGetValue(chart.PositionRow, out var cr) ? cr.Start : 64;
                double ww = chart.Width * _owner._zoomScale;
                double hh = chart.Height * _owner._zoomScale;

                var rect = new Rect(x, y, ww, hh);
                dc.DrawRoundedRectangle(Brushes.White, new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(203, 213, 225)), 1.2), rect, 6, 6);

                DrawChartBody(dc, chart, rect);
            }
        }

        /// <summary>
        /// Reads one label and value per row from StartRow to EndRow; a missing label becomes 'R'
        /// plus the row number, and a missing or non-numeric value counts as 0. Pie kinds draw
        /// slices, Line and Area share a polyline with markers, and any other kind draws bars.
        /// </summary>
        private void DrawChartBody(DrawingContext dc, SpreadsheetChartModel chart, Rect rect)
        {
            var tfMain = new Typeface("Yu Gothic UI");
            var titleTf = new FormattedText(chart.Title, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Yu Gothic UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 12 * _owner._zoomScale, new SolidColorBrush(Color.FromRgb(30, 41, 59)), 1.0);
            dc.DrawText(titleTf, new Point(rect.X + (rect.Width - titleTf.Width) / 2, rect.Y + 8));

            var values = new List<(string Label, double Value)>();
            for (int r = chart.StartRow; r <= chart.EndRow; r++)
            {
                string lbl = _owner._worksheet.TryGetCell(r, chart.CategoryColumn)?.Value ?? $"R{r}";
                _ = double.TryParse(_owner._worksheet.TryGetCell(r, chart.ValueColumn)?.Value ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out double v);
                values.Add((lbl, v));
            }
            // EndRow before StartRow leaves no values, so only the frame and title are drawn.
            if (values.Count == 0) return;

            var chartBodyRect = new Rect(rect.X + 34, rect.Y + 34, Math.Max(20, rect.Width - 52), Math.Max(20, rect.Height - 60));
            // Values are scaled against the largest absolute value, at least 1, so all-zero data
            // does not divide by zero.
            double maxV = Math.Max(1.0, values.Max(d => Math.Abs(d.Value)));

            var palette = new[]
            {
                Color.FromRgb(16, 124, 65), Color.FromRgb(24, 90, 189), Color.FromRgb(237, 125, 49),
                Color.FromRgb(255, 192, 0), Color.FromRgb(91, 155, 213), Color.FromRgb(112, 173, 71)
            };

            if (chart.ChartKind == OfficeChartKind.Pie)
            {
                // Slices start at the top and run clockwise in proportion to positive values; zero
                // or negative values get no slice. Example: values 1, 1, 2 sweep 90°, 90° and
                // 180°.
                double totalSum = values.Sum(d => Math.Max(0, d.Value));
                if (totalSum <= 0) return;
                double radius = Math.Min(chartBodyRect.Width, chartBodyRect.Height) * 0.42;
                var center = new Point(chartBodyRect.X + chartBodyRect.Width / 2, chartBodyRect.Y + chartBodyRect.Height / 2);
                double startA = -Math.PI / 2;

                for (int i = 0; i < values.Count; i++)
                {
                    double sweep = (Math.Max(0, values[i].Value) / totalSum) * Math.PI * 2;
                    if (sweep <= 0.001) continue;
                    var pt1 = new Point(center.X + radius * Math.Cos(startA), center.Y + radius * Math.Sin(startA));
                    var pt2 = new Point(center.X + radius * Math.Cos(startA + sweep), center.Y + radius * Math.Sin(startA + sweep));

                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        ctx.BeginFigure(center, isFilled: true, isClosed: true);
                        ctx.LineTo(pt1, isStroked: true, isSmoothJoin: false);
                        // The large-arc flag is needed once a slice sweeps more than half the
                        // circle, or the arc would take the short way round.
                        ctx.ArcTo(pt2, new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
                    }
                    geo.Freeze();
                    dc.DrawGeometry(new SolidColorBrush(palette[i % palette.Length]), new System.Windows.Media.Pen(Brushes.White, 1.5), geo);
                    startA += sweep;
                }
                return;
            }

            dc.DrawLine(new System.Windows.Media.Pen(Brushes.Gray, 1.0), chartBodyRect.BottomLeft, chartBodyRect.BottomRight);
            dc.DrawLine(new System.Windows.Media.Pen(Brushes.Gray, 1.0), chartBodyRect.TopLeft, chartBodyRect.BottomLeft);

            if (chart.ChartKind == OfficeChartKind.Line || chart.ChartKind == OfficeChartKind.Area)
            {
                var pen = new System.Windows.Media.Pen(new SolidColorBrush(palette[0]), 2.2);
                Point? pPrev = null;
                for (int i = 0; i < values.Count; i++)
                {
                    // Points are spread evenly across the body width; a single point is centered.
                    double xx = chartBodyRect.X + ((values.Count == 1) ? chartBodyRect.Width / 2 : i * chartBodyRect.Width / (values.Count - 1));
                    // Negative values are drawn at the baseline because they are floored at 0
                    // before scaling.
                    double yy = chartBodyRect.Bottom - ((Math.Max(0, values[i].Value) / maxV) * chartBodyRect.Height);
                    var pt = new Point(xx, yy);
                    if (pPrev != null) dc.DrawLine(pen, pPrev.Value, pt);
                    dc.DrawEllipse(new SolidColorBrush(palette[0]), new System.Windows.Media.Pen(Brushes.White, 1.0), pt, 3.5, 3.5);
                    pPrev = pt;
                }
            }
            else
            {
                // Each value gets an equal slot and a bar 60% of it, at least 6 px, centered.
                // Example: body width 300 and 5 values give 60 px slots, 36 px bars and 12 px side
                // gaps.
                double bw = chartBodyRect.Width / values.Count;
                double barW = Math.Max(6, bw * 0.6);
                for (int i = 0; i < values.Count; i++)
                {
                    double hPx = (Math.Max(0, values[i].Value) / maxV) * chartBodyRect.Height;
                    double x = chartBodyRect.X + (i * bw) + (bw - barW) / 2;
                    double y = chartBodyRect.Bottom - hPx;
                    dc.DrawRectangle(new SolidColorBrush(palette[i % palette.Length]), null, new Rect(x, y, barW, hPx));
                    var labelTf = new FormattedText(values[i].Label, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tfMain, 9.5, Brushes.DimGray, 1.0);
                    dc.DrawText(labelTf, new Point(x, chartBodyRect.Bottom + 2));
                }
            }
        }

        /// <summary>
        /// Drawn last so headers stay on top of cells, shapes and charts. Selected columns and rows
        /// get a tinted strip and green labels, and the top-left box is redrawn last to cover both
        /// header lines.
        /// </summary>
        private void DrawHeaders(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows, double w, double h)
        {
            var headerFill = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var selFill = new SolidColorBrush(Color.FromRgb(211, 227, 218));
            var linePen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(209, 213, 219)), 1.0);
            var tf = new Typeface("Yu Gothic UI");

            dc.DrawRectangle(headerFill, null, new Rect(0, 0, w, ColHeaderHeight));
            dc.DrawRectangle(headerFill, null, new Rect(0, 0, RowHeaderWidth, h));

            foreach (var c in cols)
            {
                bool sel = c.Index >= _owner.SelMinCol && c.Index <= _owner.SelMaxCol;
                var hr = new Rect(c.Start, 0, c.Size, ColHeaderHeight);
                if (sel) dc.DrawRectangle(selFill, null, hr);
                dc.DrawLine(linePen, hr.TopRight, hr.BottomRight);
                // Column letters come from the evaluator's reference helper with the row '1'
                // trimmed off, e.g. column 28 gives AB.
                var t = new FormattedText(FormulaEvaluator.ToCellReference(1, c.Index).TrimEnd('1'), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 11.5, sel ? new SolidColorBrush(Color.FromRgb(16, 124, 65)) : new SolidColorBrush(Color.FromRgb(55, 65, 81)), 1.0);
                dc.DrawText(t, new Point(hr.X + (hr.Width - t.Width) / 2, (hr.Height - t.Height) / 2));
            }
            foreach (var r in rows)
            {
                bool sel = r.Index >= _owner.SelMinRow && r.Index <= _owner.SelMaxRow;
                var hr = new Rect(0, r.Start, RowHeaderWidth, r.Size);
                if (sel) dc.DrawRectangle(selFill, null, hr);
                dc.DrawLine(linePen, hr.BottomLeft, hr.BottomRight);
                var t = new FormattedText(r.Index.ToString(), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 11.0, sel ? new SolidColorBrush(Color.FromRgb(16, 124, 65)) : new SolidColorBrush(Color.FromRgb(55, 65, 81)), 1.0);
                dc.DrawText(t, new Point((RowHeaderWidth - t.Width) / 2, hr.Y + (hr.Height - t.Height) / 2));
            }
            dc.DrawLine(linePen, new Point(0, ColHeaderHeight), new Point(w, ColHeaderHeight));
            dc.DrawLine(linePen, new Point(RowHeaderWidth, 0), new Point(RowHeaderWidth, h));
            dc.DrawRectangle(headerFill, linePen, new Rect(0, 0, RowHeaderWidth, ColHeaderHeight));
        }
    }
}
