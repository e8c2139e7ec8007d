/*
 * Displays a worksheet model as a scrollable, zoomable cell grid with frozen rows and columns, and
 * turns keyboard, text, wheel and pointer input into cursor moves, selection, in-place editing,
 * clipboard transfer, row and column resizing and fill-drag. The outer control holds all view
 * state: scroll origin, active cell, selection anchor and end, zoom, and edit and drag flags. It
 * lays out a drawing surface, two scroll bars and one overlay text box. The nested viewport reads
 * and writes that state directly for painting and hit testing. Both rebuild the visible row and
 * column bands from the current scroll origin on every paint or pointer event, so a change of
 * scroll, size or zoom only needs an invalidate. Each cell-content change (typed input, clear,
 * paste, fill) is written into the model, followed by FormulaEvaluator.RecalculateSheet, a repaint
 * and CellCommitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

/// <summary>Pure Avalonia virtualized spreadsheet grid supporting freeze panes, cell edit, selection, and rendering.</summary>
public sealed class SpreadsheetGridControl : Grid
{
    /// <summary>Visible grid coordinate descriptor mapping logical sheet indexes onto physical pixel offsets.</summary>
    private readonly record struct AxisBand(int Index, double Start, double Size, bool IsFrozen);

    /// <summary>
    /// Fixed pixel sizes of the row-number strip on the left and the column-letter strip on top.
    /// They are not scaled by zoom, and every band's Start is measured from past them.
    /// </summary>
    private const double RowHeaderWidth = 48;
    private const double ColHeaderHeight = 24;

    /// <summary>
    /// _viewport paints the cells and takes all pointer input. _editorBox is a single text box
    /// reused for every in-place edit and placed over the edited cell through its Margin.
    /// </summary>
    private readonly GridViewport _viewport;
    private readonly ScrollBar _vScroll;
    private readonly ScrollBar _hScroll;
    private readonly TextBox _editorBox;

    /// <summary>
    /// The shown sheet and its workbook are passed together to recalculation. They start as empty
    /// models so painting works before the first Bind, which is the only method that replaces them.
    /// </summary>
    private SpreadsheetWorkbookModel _workbook;
    private SpreadsheetWorksheetModel _worksheet;

    /// <summary>
    /// First non-frozen row and column shown at the top-left of the scrolling pane, 1-based. Bind
    /// and the scroll handlers keep them at or above FreezeRow+1 and FreezeColumn+1.
    /// </summary>
    private int _scrollRow = 1;
    private int _scrollCol = 1;
    /// <summary>
    /// Active (cursor) cell, 1-based. It can differ from the selection end, because Shift+click
    /// moves only the end.
    /// </summary>
    private int _activeRow = 1;
    private int _activeCol = 1;
    
    private int _selAnchorRow = 1;
    private int _selAnchorCol = 1;
    private int _selEndRow = 1;
    private int _selEndCol = 1;

    /// <summary>
    /// Scale applied to cell sizes, fonts, shapes and charts. It is written through ZoomScale,
    /// which keeps it within 0.5–2.0.
    /// </summary>
    private double _zoomScale = 1.0;
    private ExcelViewModeKind _viewMode = ExcelViewModeKind.Normal;
    /// <summary>
    /// _editRow/_editCol record the cell at BeginEdit, so the committed text always goes to the
    /// cell the edit was opened on.
    /// </summary>
    private bool _isEditing;
    private int _editRow;
    private int _editCol;

    /// <summary>
    /// Pointer gesture state shared with the viewport: drag-select, fill-handle drag with its live
    /// target corner, and row or column resize. For resize, -1 means inactive, and the start
    /// coordinate and zoom-1 size are captured on press.
    /// </summary>
    private bool _isDragSelecting;
    private bool _isFillDragging;
    private int _fillTargetEndRow;
    private int _fillTargetEndCol;
    private int _resizingCol = -1;
    private int _resizingRow = -1;
    private double _resizeStartCoord;
    private double _resizeStartSize;

    /// <summary>
    /// Parsed colors keyed by normalized hex text, case-insensitive, so 'ff0000' and 'FF0000' share
    /// an entry. Entries are never removed.
    /// </summary>
    private readonly Dictionary<string, Color> _colorCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decoded shape bitmaps keyed by byte-array instance. ConditionalWeakTable compares keys by
    /// reference and does not keep them alive, so each array is decoded once and its bitmap can go
    /// when the model drops the array. The table is static and shared by all grids.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Avalonia.Media.Imaging.Bitmap> ShapeImageCache = new();

    public SpreadsheetWorkbookModel Workbook => _workbook;
    public SpreadsheetWorksheetModel Worksheet => _worksheet;
    public int ActiveRow => _activeRow;
    public int ActiveCol => _activeCol;

    /// <summary>
    /// Normalized selection bounds. For example, anchor (5,3) and end (2,7) give rows 2–5 and
    /// columns 3–7.
    /// </summary>
    public int SelMinRow => Math.Min(_selAnchorRow, _selEndRow);
    public int SelMaxRow => Math.Max(_selAnchorRow, _selEndRow);
    public int SelMinCol => Math.Min(_selAnchorCol, _selEndCol);
    public int SelMaxCol => Math.Max(_selAnchorCol, _selEndCol);

    /// <summary>
    /// Only a repaint is needed, because DrawPageBreakOverlay reads the mode on every Render and
    /// does nothing in Normal.
    /// </summary>
    public ExcelViewModeKind ViewMode
    {
        get => _viewMode;
        set
        {
            _viewMode = value;
            _viewport.InvalidateVisual();
        }
    }

    /// <summary>
    /// Values are clamped rather than rejected, so repeated Ctrl+wheel steps of 0.1 stop at 0.5 and
    /// 2.0.
    /// </summary>
    public double ZoomScale
    {
        get => _zoomScale;
        set
        {
            _zoomScale = Math.Clamp(value, 0.5, 2.0);
            _viewport.InvalidateVisual();
        }
    }

    /// <summary>
    /// CellCommitted follows every content change (edit commit, clear, paste, autofill).
    /// SelectionChanged follows cursor and selection moves and most content changes.
    /// </summary>
    public event EventHandler? SelectionChanged;
    public event EventHandler? CellCommitted;

    public SpreadsheetGridControl()
    {
        _workbook = new SpreadsheetWorkbookModel();
        _worksheet = new SpreadsheetWorksheetModel();

        // Focusable so the grid itself receives key and text input while the editor is hidden.
        Background = Brushes.White;
        Focusable = true;
        ClipToBounds = true;

        // Two-by-two layout: a star cell for the drawing surface, an auto-sized right column and
        // bottom row for the scroll bars, and a filler in the bottom-right corner.
        RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        _viewport = new GridViewport(this);
        Grid.SetRow(_viewport, 0);
        Grid.SetColumn(_viewport, 0);
        Children.Add(_viewport);

        // The scroll bar works in whole rows, not pixels. Its initial range is replaced by
        // SyncScrollBounds on Bind or RefreshView.
        _vScroll = new ScrollBar
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Minimum = 1,
            Maximum = 500,
            SmallChange = 1,
            LargeChange = 12,
            Value = 1
        };
        _vScroll.ValueChanged += (_, _) =>
        {
            // Rounds the bar value to a row and keeps it below the frozen rows. With FreezeRow 3,
            // a value of 1 still scrolls to row 4. The editor move and repaint happen only when
            // the row actually changes.
            int next = Math.Max(Math.Max(1, _worksheet.FreezeRow + 1), (int)Math.Round(_vScroll.Value));
            if (next != _scrollRow)
            {
                _scrollRow = next;
                RepositionEditorIfActive();
                _viewport.InvalidateVisual();
            }
        };
        Grid.SetRow(_vScroll, 0);
        Grid.SetColumn(_vScroll, 1);
        Children.Add(_vScroll);

        // Horizontal counterpart in column units, with the same clamp against FreezeColumn in its
        // handler.
        _hScroll = new ScrollBar
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Minimum = 1,
            Maximum = 100,
            SmallChange = 1,
            LargeChange = 5,
            Value = 1
        };
        _hScroll.ValueChanged += (_, _) =>
        {
            int next = Math.Max(Math.Max(1, _worksheet.FreezeColumn + 1), (int)Math.Round(_hScroll.Value));
            if (next != _scrollCol)
            {
                _scrollCol = next;
                RepositionEditorIfActive();
                _viewport.InvalidateVisual();
            }
        };
        Grid.SetRow(_hScroll, 1);
        Grid.SetColumn(_hScroll, 0);
        Children.Add(_hScroll);

        Border corner = new()
        {
            Background = new SolidColorBrush(Color.FromRgb(243, 244, 246))
        };
        Grid.SetRow(corner, 1);
        Grid.SetColumn(corner, 1);
        Children.Add(corner);

        // One overlay editor shares the viewport's grid cell and is aligned top-left. Its Margin
        // therefore equals the edited cell's pixel origin within the viewport.
        _editorBox = new TextBox
        {
            IsVisible = false,
            BorderBrush = new SolidColorBrush(Color.FromRgb(16, 124, 65)),
            BorderThickness = new Thickness(2),
            Padding = new Thickness(3, 1),
            FontFamily = MacFontResolver.ResolveFontFamily("Hiragino Sans"),
            FontSize = 12.0,
            AcceptsReturn = false,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        _editorBox.KeyDown += OnEditorKeyDown;
        // Clicking or tabbing away commits the edit rather than discarding it.
        _editorBox.LostFocus += (_, _) => CommitEdit();
        Grid.SetRow(_editorBox, 0);
        Grid.SetColumn(_editorBox, 0);
        _editorBox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        _editorBox.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        Children.Add(_editorBox);

        // Registered as bubbling handlers without handledEventsToo. Keys the editor marks handled
        // (Enter, Tab, Escape) therefore do not reach OnGridKeyDown as well.
        AddHandler(KeyDownEvent, OnGridKeyDown, Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(TextInputEvent, OnGridTextInput, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Switches the displayed sheet. A pending edit is cancelled, not committed, so its text is not
    /// written into the newly bound sheet. Cursor and selection reset to row 1, column 1, and
    /// scrolling restarts just below the frozen panes.
    /// </summary>
    public void Bind(SpreadsheetWorkbookModel workbook, SpreadsheetWorksheetModel worksheet)
    {
        if (_isEditing) CancelEdit();
        _workbook = workbook;
        _worksheet = worksheet;
        _activeRow = 1;
        _activeCol = 1;
        _selAnchorRow = 1;
        _selAnchorCol = 1;
        _selEndRow = 1;
        _selEndCol = 1;
        _scrollRow = Math.Max(1, worksheet.FreezeRow + 1);
        _scrollCol = Math.Max(1, worksheet.FreezeColumn + 1);
        // Scroll ranges must match the new sheet's freeze panes and extent before painting, or the
        // bars would keep limits from the previous sheet.
        SyncScrollBounds();
        _viewport.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For callers that changed the model themselves, such as extent, freeze panes or content. It
    /// recomputes scroll ranges and repaints.
    /// </summary>
    public void RefreshView()
    {
        SyncScrollBounds();
        _viewport.InvalidateVisual();
    }

    /// <summary>
    /// Collapses the selection to one cell, clamped to at least row 1 and column 1 with no upper
    /// bound, then scrolls that cell into view.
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
    /// Opens an in-place edit of the active cell. With no override, the box shows the formula if
    /// the cell has one, else the stored value. Typed input passes overrideText so the first key
    /// replaces the content. A call while already editing is ignored.
    /// </summary>
    public void BeginEdit(string? overrideText = null)
    {
        if (_isEditing) return;
        _editRow = _activeRow;
        _editCol = _activeCol;

        var cell = _worksheet.GetCell(_editRow, _editCol);
        _editorBox.Text = overrideText ?? (!string.IsNullOrEmpty(cell.Formula) ? cell.Formula : cell.Value);
        _isEditing = true;
        // The box is positioned before it is shown, so it does not appear at its previous spot.
        // The caret goes to the end so typing appends.
        PositionEditor(_editRow, _editCol);
        _editorBox.IsVisible = true;
        _editorBox.Focus();
        _editorBox.CaretIndex = _editorBox.Text?.Length ?? 0;
    }

    public void CommitEdit()
    {
        if (!_isEditing) return;
        // The flag is cleared first because hiding the focused editor and calling Focus can raise
        // LostFocus. LostFocus calls CommitEdit again, and that call must hit the early return
        // instead of applying the text twice.
        _isEditing = false;
        _editorBox.IsVisible = false;

        string text = _editorBox.Text ?? string.Empty;
        // ApplyCellInput recalculates and raises the events. Focus then returns to the grid so
        // arrow keys move the cursor again.
        ApplyCellInput(_editRow, _editCol, text);
        this.Focus();
    }

    /// <summary>
    /// Discards the editor text without touching the cell, and gives focus back to the grid.
    /// </summary>
    public void CancelEdit()
    {
        _isEditing = false;
        _editorBox.IsVisible = false;
        this.Focus();
    }

    /// <summary>
    /// Writes one cell's text. A leading '=' marks a formula, and the text goes into both Formula
    /// and Value; otherwise Formula is cleared. SpillOwnerKey is cleared first. MaxRow/MaxColumn
    /// only grow, never shrink. The whole sheet is recalculated before the repaint and events;
    /// scroll ranges change on the next RefreshView or Bind.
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
        _worksheet.MaxRow = Math.Max(_worksheet.MaxRow, row);
        _worksheet.MaxColumn = Math.Max(_worksheet.MaxColumn, col);

        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The range runs from the first non-frozen row or column to a margin past the used extent.
    /// MaxRow 500 gives a vertical maximum of 540, and small sheets still get 200 rows and 50
    /// columns. Minimum and Maximum are set before Value so the clamp uses the new range. Setting
    /// Value can raise ValueChanged, which updates _scrollRow/_scrollCol.
    /// </summary>
    private void SyncScrollBounds()
    {
        _vScroll.Minimum = Math.Max(1, _worksheet.FreezeRow + 1);
        _vScroll.Maximum = Math.Max(200, _worksheet.MaxRow + 40);
        _vScroll.Value = Math.Clamp(_scrollRow, _vScroll.Minimum, _vScroll.Maximum);

        _hScroll.Minimum = Math.Max(1, _worksheet.FreezeColumn + 1);
        _hScroll.Maximum = Math.Max(50, _worksheet.MaxColumn + 15);
        _hScroll.Value = Math.Clamp(_scrollCol, _hScroll.Minimum, _hScroll.Maximum);
    }

    /// <summary>
    /// Uses fixed thresholds instead of measuring the viewport. A row more than 18 below the top
    /// scrolls so it lands 10 rows down: top 1 and row 25 give top 15. Columns use 8 and 4. Frozen
    /// rows and columns are always shown and are skipped. _scrollRow is set before the bar, so its
    /// handler sees no change unless the bar clamps the value.
    /// </summary>
    private void EnsureCellVisible(int row, int col)
    {
        if (row > _worksheet.FreezeRow)
        {
            if (row < _scrollRow) _scrollRow = row;
            else if (row > _scrollRow + 18) _scrollRow = Math.Max(_worksheet.FreezeRow + 1, row - 10);
            _vScroll.Value = Math.Clamp(_scrollRow, _vScroll.Minimum, _vScroll.Maximum);
        }
        if (col > _worksheet.FreezeColumn)
        {
            if (col < _scrollCol) _scrollCol = col;
            else if (col > _scrollCol + 8) _scrollCol = Math.Max(_worksheet.FreezeColumn + 1, col - 4);
            _hScroll.Value = Math.Clamp(_scrollCol, _hScroll.Minimum, _hScroll.Maximum);
        }
    }

    /// <summary>
    /// Converts a width in character units to pixels. It uses the stored width, else the sheet
    /// default, else 8.43. At 1.5 characters or more, 4 px of padding is added: 8.43 gives
    /// 8.43*7.8+4 ≈ 69.75 px at zoom 1. The result is zoomed and floored at 8 px. Hidden columns
    /// return 0.
    /// </summary>
    private double GetColWidthPx(int col)
    {
        if (_worksheet.HiddenColumns.Contains(col)) return 0.0;
        double excelChars = _worksheet.ColumnWidths.TryGetValue(col, out double w) && w > 0 ? w : (_worksheet.DefaultColumnWidth > 0 ? _worksheet.DefaultColumnWidth : 8.43);
        double rawPx = excelChars >= 1.5 ? (excelChars * 7.8) + 4 : excelChars * 7.8;
        return Math.Max(8, rawPx * _zoomScale);
    }

    /// <summary>
    /// Converts points to pixels (×96/72), then zooms. 15 pt gives 20 px at zoom 1; at zoom 0.5 the
    /// 10 px result rises to the 14 px floor. Hidden rows return 0.
    /// </summary>
    private double GetRowHeightPx(int row)
    {
        if (_worksheet.HiddenRows.Contains(row)) return 0.0;
        double rawPt = _worksheet.RowHeights.TryGetValue(row, out double h) && h > 0 ? h : (_worksheet.DefaultRowHeightPt > 0 ? _worksheet.DefaultRowHeightPt : 15.0);
        return Math.Max(14, (rawPt * 96.0 / 72.0) * _zoomScale);
    }

    /// <summary>
    /// Lays out columns left to right after the row header. Frozen columns come first (IsFrozen),
    /// then scrolling columns from _scrollCol, until the running x reaches the width, so the last
    /// band may be cut off. Hidden columns get no band. Indexes are unique because the scrolling
    /// loop starts past the frozen range, which lets callers key dictionaries by Index. 16384
    /// bounds the loop.
    /// </summary>
    private List<AxisBand> ComputeVisibleColumns(double viewW)
    {
        List<AxisBand> bands = new();
        double x = RowHeaderWidth;
        int freezeCols = Math.Max(0, _worksheet.FreezeColumn);

        for (int c = 1; c <= freezeCols && x < viewW; c++)
        {
            if (_worksheet.HiddenColumns.Contains(c)) continue;
            double width = GetColWidthPx(c);
            bands.Add(new AxisBand(c, x, width, true));
            x += width;
        }

        for (int c = Math.Max(freezeCols + 1, _scrollCol); c <= 16384 && x < viewW; c++)
        {
            if (_worksheet.HiddenColumns.Contains(c)) continue;
            double width = GetColWidthPx(c);
            bands.Add(new AxisBand(c, x, width, false));
            x += width;
        }

        return bands;
    }

    /// <summary>
    /// Row layout below the column header, with the same frozen-then-scrolling order and a bound of
    /// 1048576 rows.
    /// </summary>
    private List<AxisBand> ComputeVisibleRows(double viewH)
    {
        List<AxisBand> bands = new();
        double y = ColHeaderHeight;
        int freezeRows = Math.Max(0, _worksheet.FreezeRow);

        for (int r = 1; r <= freezeRows && y < viewH; r++)
        {
            if (_worksheet.HiddenRows.Contains(r)) continue;
            double height = GetRowHeightPx(r);
            bands.Add(new AxisBand(r, y, height, true));
            y += height;
        }

        for (int r = Math.Max(freezeRows + 1, _scrollRow); r <= 1048576 && y < viewH; r++)
        {
            if (_worksheet.HiddenRows.Contains(r)) continue;
            double height = GetRowHeightPx(r);
            bands.Add(new AxisBand(r, y, height, false));
            y += height;
        }

        return bands;
    }

    private void RepositionEditorIfActive()
    {
        if (_isEditing) PositionEditor(_editRow, _editCol);
    }

    /// <summary>
    /// Finds the cell's band in a fresh layout; while Bounds is still zero, a 900×600 area is laid
    /// out. A missing band comes back as default(AxisBand) with Index 0, which never equals a
    /// 1-based index. The editor is then moved far off-screen through Margin rather than hidden, so
    /// it keeps focus and text while its cell is scrolled away.
    /// </summary>
    private void PositionEditor(int row, int col)
    {
        double viewW = _viewport.Bounds.Width > 0 ? _viewport.Bounds.Width : 900;
        double viewH = _viewport.Bounds.Height > 0 ? _viewport.Bounds.Height : 600;
        var cols = ComputeVisibleColumns(viewW);
        var rows = ComputeVisibleRows(viewH);

        var colBand = cols.FirstOrDefault(x => x.Index == col);
        var rowBand = rows.FirstOrDefault(x => x.Index == row);

        if (colBand.Index != col || rowBand.Index != row)
        {
            _editorBox.Margin = new Thickness(-9999, -9999, 0, 0);
            return;
        }

        _editorBox.Margin = new Thickness(colBand.Start, rowBand.Start, 0, 0);
        // Minimum 90×22 px, so narrow or short cells still get a usable box that may overlap
        // neighbours.
        _editorBox.Width = Math.Max(colBand.Size, 90);
        _editorBox.Height = Math.Max(rowBand.Size, 22);
    }

    /// <summary>
    /// Enter commits and moves down, Tab commits and moves right, Escape discards. They are marked
    /// handled because CommitEdit clears _isEditing, and the grid key handler would otherwise act
    /// on the same key.
    /// </summary>
    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitEdit();
            // NavigateTo runs after the commit, so the move starts from the cell just written.
            NavigateTo(_activeRow + 1, _activeCol);
        }
        else if (e.Key == Key.Tab)
        {
            e.Handled = true;
            CommitEdit();
            NavigateTo(_activeRow, _activeCol + 1);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelEdit();
        }
    }

    /// <summary>
    /// Ctrl or Cmd (Meta) with the wheel zooms by 0.1 per event. Otherwise the wheel scrolls 3 rows
    /// or 1 column per event through the scroll bars, whose ValueChanged handlers update the view.
    /// The event is marked handled on both paths.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            ZoomScale += (e.Delta.Y > 0 ? 0.1 : -0.1);
            e.Handled = true;
            return;
        }

        if (Math.Abs(e.Delta.Y) > 0.01)
        {
            // A positive Y delta (wheel up) scrolls toward row 1; the lower bound keeps frozen
            // rows out of the scroll position.
            int step = e.Delta.Y > 0 ? -3 : 3;
            int minRow = Math.Max(1, _worksheet.FreezeRow + 1);
            _vScroll.Value = Math.Max(minRow, _vScroll.Value + step);
        }
        if (Math.Abs(e.Delta.X) > 0.01)
        {
            int step = e.Delta.X > 0 ? -1 : 1;
            int minCol = Math.Max(1, _worksheet.FreezeColumn + 1);
            _hScroll.Value = Math.Max(minCol, _hScroll.Value + step);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Grid shortcuts while not editing; Ctrl and Meta are treated alike. Clipboard tasks are
    /// started without awaiting, so the handler returns at once. Shift extends the selection for
    /// arrows and Home. Enter and Tab collapse it, and Shift reverses their direction. From (7,5),
    /// Home gives deltas (0,-4) and lands on (7,1); Ctrl+Home lands on (1,1).
    /// </summary>
    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (_isEditing) return;
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        bool shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;

        if (ctrl && e.Key == Key.C) { _ = CopySelectionAsync(false); e.Handled = true; }
        else if (ctrl && e.Key == Key.X) { _ = CopySelectionAsync(true); e.Handled = true; }
        else if (ctrl && e.Key == Key.V) { _ = PasteFromClipboardAsync(); e.Handled = true; }
        else if (e.Key == Key.Delete || e.Key == Key.Back) { ClearSelectionContents(); e.Handled = true; }
        else if (e.Key == Key.Up) { MoveActive(-1, 0, shift); e.Handled = true; }
        else if (e.Key == Key.Down) { MoveActive(1, 0, shift); e.Handled = true; }
        else if (e.Key == Key.Left) { MoveActive(0, -1, shift); e.Handled = true; }
        else if (e.Key == Key.Right) { MoveActive(0, 1, shift); e.Handled = true; }
        else if (e.Key == Key.Enter) { MoveActive(shift ? -1 : 1, 0, false); e.Handled = true; }
        else if (e.Key == Key.Tab) { MoveActive(0, shift ? -1 : 1, false); e.Handled = true; }
        else if (e.Key == Key.Home) { MoveActive(ctrl ? -_activeRow + 1 : 0, -_activeCol + 1, shift); e.Handled = true; }
        else if (e.Key == Key.F2) { BeginEdit(); e.Handled = true; }
    }

    /// <summary>
    /// Typing a printable character opens an edit whose text is that character, replacing the
    /// cell's content. Control characters, and input while the editor is open, are ignored.
    /// </summary>
    private void OnGridTextInput(object? sender, TextInputEventArgs e)
    {
        if (_isEditing || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        BeginEdit(e.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Moves the cursor by a delta, clamped at row and column 1 with no upper limit. Without
    /// extension the anchor follows, collapsing the selection; with extension only the end moves.
    /// Shift+Down twice from (3,2) selects rows 3–5.
    /// </summary>
    private void MoveActive(int dRow, int dCol, bool extendSelection)
    {
        int nextRow = Math.Max(1, _activeRow + dRow);
        int nextCol = Math.Max(1, _activeCol + dCol);

        _activeRow = nextRow;
        _activeCol = nextCol;

        if (!extendSelection)
        {
            _selAnchorRow = nextRow;
            _selAnchorCol = nextCol;
        }
        _selEndRow = nextRow;
        _selEndCol = nextCol;

        EnsureCellVisible(nextRow, nextCol);
        _viewport.InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Empties value and formula of cells that already exist in the selection. Absent cells are not
    /// created, and formatting is kept. Recalculation follows so dependent formulas update.
    /// </summary>
    private void ClearSelectionContents()
    {
        for (int r = SelMinRow; r <= SelMaxRow; r++)
        {
            for (int c = SelMinCol; c <= SelMaxCol; c++)
            {
                var cell = _worksheet.TryGetCell(r, c);
                if (cell != null)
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
    /// Builds tab-separated text from stored values, not formulas. Rows are joined with AppendLine
    /// and there is no trailing newline, so a 2×2 selection gives 'a\tb', a newline, then 'c\td'. A
    /// cut clears the cells only after the clipboard write has returned.
    /// </summary>
    private async Task CopySelectionAsync(bool cut)
    {
        StringBuilder sb = new();
        for (int r = SelMinRow; r <= SelMaxRow; r++)
        {
            for (int c = SelMinCol; c <= SelMaxCol; c++)
            {
                if (c > SelMinCol) sb.Append('\t');
                var cell = _worksheet.TryGetCell(r, c);
                sb.Append(cell?.Value ?? string.Empty);
            }
            if (r < SelMaxRow) sb.AppendLine();
        }
        try { await MacClipboardHelper.SetPlainTextAsync(this, sb.ToString()); }
        catch { return; } // クリップボードに書けなければ切り取らない
        if (cut) ClearSelectionContents();
    }

    /// <summary>
    /// Pastes with the top-left at the active cell, whatever the selection size. CRLF is normalized
    /// to LF, and '1\t2\n3\t4\n' fills a 2×2 block. Fields starting with '=' set Formula and leave
    /// Value as it was. Other fields set Value and clear Formula.
    /// </summary>
    private async Task PasteFromClipboardAsync()
    {
        string? text = await MacClipboardHelper.GetPlainTextAsync(this);
        if (string.IsNullOrEmpty(text)) return;

        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Only the final empty line is dropped, and only when there is more than one line. An
            // empty line in the middle still writes one empty cell.
            if (i == lines.Length - 1 && lines[i].Length == 0 && lines.Length > 1) break;
            string[] fields = lines[i].Split('\t');
            for (int j = 0; j < fields.Length; j++)
            {
                int targetR = _activeRow + i;
                int targetC = _activeCol + j;
                var cell = _worksheet.GetCell(targetR, targetC);
                if (fields[j].StartsWith('='))
                {
                    cell.Formula = fields[j];
                }
                else
                {
                    cell.Formula = string.Empty;
                    cell.Value = fields[j];
                }
                _worksheet.MaxRow = Math.Max(_worksheet.MaxRow, targetR);
                _worksheet.MaxColumn = Math.Max(_worksheet.MaxColumn, targetC);
            }
        }
        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fills down if the target row passes the selection, otherwise right if the target column
    /// does. A target beyond both fills only down, and a target inside the selection fills nothing.
    /// The selection end then becomes the larger of the old and target corner on each axis, while
    /// the anchor stays. The extent is widened before recalculation.
    /// </summary>
    private void ExecuteAutofill(int targetEndRow, int targetEndCol)
    {
        int r1 = SelMinRow;
        int r2 = SelMaxRow;
        int c1 = SelMinCol;
        int c2 = SelMaxCol;

        if (targetEndRow > r2)
        {
            for (int c = c1; c <= c2; c++)
            {
                AutofillVertical(c, r1, r2, targetEndRow);
            }
        }
        else if (targetEndCol > c2)
        {
            for (int r = r1; r <= r2; r++)
            {
                AutofillHorizontal(r, c1, c2, targetEndCol);
            }
        }
        _selEndRow = Math.Max(r2, targetEndRow);
        _selEndCol = Math.Max(c2, targetEndCol);
        _worksheet.MaxRow = Math.Max(_worksheet.MaxRow, _selEndRow);
        _worksheet.MaxColumn = Math.Max(_worksheet.MaxColumn, _selEndCol);
        FormulaEvaluator.RecalculateSheet(_worksheet, _workbook);
        _viewport.InvalidateVisual();
        CellCommitted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fills one column below rows r1..r2 by cycling through the source rows. A source formula is
    /// copied with relative rows shifted by the distance to its copy. When every source cell parses
    /// as a number, the column continues a series instead. Mixed or text sources are copied as
    /// plain values.
    /// </summary>
    private void AutofillVertical(int col, int r1, int r2, int destMaxR)
    {
        int len = r2 - r1 + 1;
        List<double> numbers = new();
        for (int r = r1; r <= r2; r++)
        {
            if (double.TryParse(_worksheet.TryGetCell(r, col)?.Value ?? string.Empty, NumberStyles.Any, CultureInfo.InvariantCulture, out double n))
                numbers.Add(n);
        }
        bool isArithmetic = numbers.Count == len && len >= 2;
        double step = isArithmetic ? (numbers[1] - numbers[0]) : (numbers.Count == 1 ? 1 : 0);

        for (int r = r2 + 1; r <= destMaxR; r++)
        {
            // Source rows repeat in order: with r1=1 and r2=3, rows 4, 5, 6, 7 copy rows 1, 2, 3,
            // 1, and a formula from row 1 copied to row 4 shifts by 3.
            int srcR = r1 + ((r - r1) % len);
            var srcCell = _worksheet.GetCell(srcR, col);
            var destCell = _worksheet.GetCell(r, col);

            if (!string.IsNullOrEmpty(srcCell.Formula))
            {
                destCell.Formula = ShiftFormulaRefs(srcCell.Formula, r - srcR, 0);
            }
            else if (numbers.Count == len)
            {
                // A series of two or more numbers continues from the last value using only the
                // difference of the first two: 2, 4 give 6, 8, 10. A single number counts up by 1
                // from itself, so 3 gives 4, 5, 6. Results are written as invariant-culture text.
                double val = isArithmetic ? numbers[len - 1] + (step * (r - r2)) : numbers[0] + (r - r1);
                destCell.Formula = string.Empty;
                destCell.Value = val.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                destCell.Formula = string.Empty;
                destCell.Value = srcCell.Value;
            }
        }
    }

    /// <summary>
    /// Row counterpart of AutofillVertical. It cycles source columns and shifts formula columns the
    /// same way, but never builds a numeric series; non-formula cells are copied by value.
    /// </summary>
    private void AutofillHorizontal(int row, int c1, int c2, int destMaxC)
    {
        int len = c2 - c1 + 1;
        for (int c = c2 + 1; c <= destMaxC; c++)
        {
            int srcC = c1 + ((c - c1) % len);
            var srcCell = _worksheet.GetCell(row, srcC);
            var destCell = _worksheet.GetCell(row, c);

            if (!string.IsNullOrEmpty(srcCell.Formula))
            {
                destCell.Formula = ShiftFormulaRefs(srcCell.Formula, 0, c - srcC);
            }
            else
            {
                destCell.Formula = string.Empty;
                destCell.Value = srcCell.Value;
            }
        }
    }

    /// <summary>
    /// Shifts relative A1-style references by whole rows and columns. The second alternative
    /// matches double-quoted strings, which are returned unchanged, so references inside text stay
    /// put. The lookarounds skip tokens joined to names or dots, or followed by '(', so LOG10( is
    /// not treated as a cell. '$' parts stay fixed, and shifted parts are clamped at 1: '=B2+$C$3'
    /// moved down 2 becomes '=B4+$C$3'. Only uppercase column letters are recognized.
    /// </summary>
    private static string ShiftFormulaRefs(string formula, int dRow, int dCol)
    {
        return Regex.Replace(formula, @"(?<![A-Za-z0-9_.])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])|(""[^""]*"")", m =>
        {
            if (m.Groups[5].Success) return m.Value;
            bool absCol = m.Groups[1].Value == "$";
            string colStr = m.Groups[2].Value;
            bool absRow = m.Groups[3].Value == "$";
            int rowVal = int.Parse(m.Groups[4].Value);

            // Letters become a column number by appending row 1 and parsing. The letters are
            // rebuilt from ToCellReference at row 1 with the trailing '1' trimmed.
            int colIdx = FormulaEvaluator.ParseCellReference(colStr + "1").Col;
            int newCol = absCol ? colIdx : Math.Max(1, colIdx + dCol);
            int newRow = absRow ? rowVal : Math.Max(1, rowVal + dRow);

            string cRef = FormulaEvaluator.ToCellReference(1, newCol).TrimEnd('1');
            return $"{(absCol ? "$" : "")}{cRef}{(absRow ? "$" : "")}{newRow}";
        });
    }

    /// <summary>
    /// Accepts 6 or 8 hex digits, with an optional '#' and surrounding whitespace; anything else
    /// returns the fallback. Eight digits are read in Avalonia's '#AARRGGBB' form. Only successful
    /// parses are cached, so a bad value is re-checked on each call.
    /// </summary>
    private Color ParseHex(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        string normalized = hex.Trim().TrimStart('#');
        if (normalized.Length != 6 && normalized.Length != 8) return fallback;
        if (_colorCache.TryGetValue(normalized, out Color cached)) return cached;
        if (Color.TryParse("#" + normalized, out Color parsed))
        {
            _colorCache[normalized] = parsed;
            return parsed;
        }
        return fallback;
    }

    /// <summary>Private inner class responsible solely for 2D canvas rasterization and hardware event absorption.</summary>
    private sealed class GridViewport : Control
    {
        /// <summary>
        /// Borders are painted in two passes per pane. Medium, thick and double lines (Accent) go
        /// after all lighter ones, so a neighbour's thin edge cannot overdraw them.
        /// </summary>
        private enum BorderWeightPass
        {
            Regular = 0,
            Accent = 1
        }

        /// <summary>
        /// The viewport keeps no view state of its own; every value it reads or changes lives on
        /// the owner.
        /// </summary>
        private readonly SpreadsheetGridControl _owner;

        public GridViewport(SpreadsheetGridControl owner)
        {
            _owner = owner;
            ClipToBounds = true;
        }

        /// <summary>
        /// On a left-button press, the cases are checked in this order. A header edge starts a
        /// resize. A header click selects a whole column or row. The fill handle starts a fill
        /// drag. A double click edits the hit cell. A plain click selects it and begins drag
        /// selection. An open edit is committed first, so its text lands in its own cell before the
        /// selection moves.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            var point = e.GetCurrentPoint(this);
            // Other buttons leave all state unchanged.
            if (!point.Properties.IsLeftButtonPressed) return;

            _owner.Focus();
            if (_owner._isEditing) _owner.CommitEdit();

            var pt = e.GetPosition(this);
            double vw = Bounds.Width;
            double vh = Bounds.Height;
            var cols = _owner.ComputeVisibleColumns(vw);
            var rows = _owner.ComputeVisibleRows(vh);

            // Within 4.5 px of a column's right edge in the header, a press starts resizing that
            // column. The start size is stored divided by zoom, so moves work in zoom-1 pixels.
            // Pointer capture keeps move and release events arriving after the pointer leaves the
            // control.
            if (pt.Y <= ColHeaderHeight)
            {
                foreach (var c in cols)
                {
                    if (Math.Abs(pt.X - (c.Start + c.Size)) <= 4.5)
                    {
                        _owner._resizingCol = c.Index;
                        _owner._resizeStartCoord = pt.X;
                        _owner._resizeStartSize = c.Size / _owner._zoomScale;
                        e.Pointer.Capture(this);
                        return;
                    }
                }
                var target = cols.FirstOrDefault(c => pt.X >= c.Start && pt.X <= c.Start + c.Size);
                // A header click selects the column from row 1 down to the larger of 50 and
                // MaxRow, so MaxRow 20 selects rows 1–50. The cursor goes to row 1. Index 0 means
                // no column band is under the pointer, as over the top-left corner.
                if (target.Index > 0)
                {
                    _owner._activeRow = 1;
                    _owner._activeCol = target.Index;
                    _owner._selAnchorRow = 1;
                    _owner._selEndRow = Math.Max(50, _owner._worksheet.MaxRow);
                    _owner._selAnchorCol = target.Index;
                    _owner._selEndCol = target.Index;
                    InvalidateVisual();
                    _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
                }
                return;
            }

            // The row header works the same way with a 4 px edge tolerance. A row click selects
            // columns 1 to the larger of 15 and MaxColumn.
            if (pt.X <= RowHeaderWidth)
            {
                foreach (var r in rows)
                {
                    if (Math.Abs(pt.Y - (r.Start + r.Size)) <= 4.0)
                    {
                        _owner._resizingRow = r.Index;
                        _owner._resizeStartCoord = pt.Y;
                        _owner._resizeStartSize = r.Size / _owner._zoomScale;
                        e.Pointer.Capture(this);
                        return;
                    }
                }
                var target = rows.FirstOrDefault(r => pt.Y >= r.Start && pt.Y <= r.Start + r.Size);
                if (target.Index > 0)
                {
                    _owner._activeRow = target.Index;
                    _owner._activeCol = 1;
                    _owner._selAnchorRow = target.Index;
                    _owner._selEndRow = target.Index;
                    _owner._selAnchorCol = 1;
                    _owner._selEndCol = Math.Max(15, _owner._worksheet.MaxColumn);
                    InvalidateVisual();
                    _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
                }
                return;
            }

            // The fill target starts at the selection's own corner, so releasing without moving
            // fills no cells.
            if (IsOverFillHandle(pt, cols, rows))
            {
                _owner._isFillDragging = true;
                _owner._fillTargetEndRow = _owner.SelMaxRow;
                _owner._fillTargetEndCol = _owner.SelMaxCol;
                e.Pointer.Capture(this);
                return;
            }

            var (hitRow, hitCol) = HitTestCell(pt, cols, rows);
            // A double click collapses the selection onto the hit cell and opens the editor there.
            if (e.ClickCount >= 2)
            {
                _owner.NavigateTo(hitRow, hitCol);
                _owner.BeginEdit();
            }
            else
            {
                // Shift+click moves only the selection end. The active cell and anchor stay, so
                // the range grows from the earlier anchor.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0)
                {
                    _owner._selEndRow = hitRow;
                    _owner._selEndCol = hitCol;
                }
                else
                {
                    _owner._activeRow = hitRow;
                    _owner._activeCol = hitCol;
                    _owner._selAnchorRow = hitRow;
                    _owner._selAnchorCol = hitCol;
                    _owner._selEndRow = hitRow;
                    _owner._selEndCol = hitCol;
                }
                _owner._isDragSelecting = true;
                e.Pointer.Capture(this);
                InvalidateVisual();
                _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Applies the gesture begun on press, checked in the order resize, fill, drag-select. With
        /// none active, a move only sets the cursor shape, using the same edge tolerances as the
        /// press handler.
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var pt = e.GetPosition(this);
            var cols = _owner.ComputeVisibleColumns(Bounds.Width);
            var rows = _owner.ComputeVisibleRows(Bounds.Height);

            if (_owner._resizingCol > 0)
            {
                // Converts pointer travel back to zoom-1 pixels, adds it to the start width and
                // divides by 8.2 to store a width in character units, floored at 3. A 69.75 px
                // column dragged 16 px right at zoom 1 stores about 10.46. The value goes straight
                // into ColumnWidths, with no recalculation or event.
                double travelPx = (pt.X - _owner._resizeStartCoord) / _owner._zoomScale;
                double newWidth = Math.Max(3, (_owner._resizeStartSize + travelPx) / 8.2);
                _owner._worksheet.ColumnWidths[_owner._resizingCol] = newWidth;
                InvalidateVisual();
                return;
            }
            if (_owner._resizingRow > 0)
            {
                // Converts zoom-1 pixels to points (×72/96), floored at 12 pt. A 20 px row dragged
                // 10 px down stores 22.5 pt.
                double travelPx = (pt.Y - _owner._resizeStartCoord) / _owner._zoomScale;
                double newHeight = Math.Max(12, (_owner._resizeStartSize + travelPx) * 72.0 / 96.0);
                _owner._worksheet.RowHeights[_owner._resizingRow] = newHeight;
                InvalidateVisual();
                return;
            }
            if (_owner._isFillDragging)
            {
                var (hitRow, hitCol) = HitTestCell(pt, cols, rows);
                // The fill target can only grow down or right from the selection's corner.
                // Dragging up or left leaves it at the corner.
                _owner._fillTargetEndRow = Math.Max(_owner.SelMaxRow, hitRow);
                _owner._fillTargetEndCol = Math.Max(_owner.SelMaxCol, hitCol);
                InvalidateVisual();
                return;
            }
            if (_owner._isDragSelecting)
            {
                var (hitRow, hitCol) = HitTestCell(pt, cols, rows);
                // SelectionChanged is raised only when the cell under the pointer changes, not on
                // every move; the active cell stays where the press put it.
                if (hitRow != _owner._selEndRow || hitCol != _owner._selEndCol)
                {
                    _owner._selEndRow = hitRow;
                    _owner._selEndCol = hitCol;
                    InvalidateVisual();
                    _owner.SelectionChanged?.Invoke(_owner, EventArgs.Empty);
                }
                return;
            }

            if (pt.Y <= ColHeaderHeight && cols.Any(c => Math.Abs(pt.X - (c.Start + c.Size)) <= 4.5))
                Cursor = new Cursor(StandardCursorType.SizeWestEast);
            else if (pt.X <= RowHeaderWidth && rows.Any(r => Math.Abs(pt.Y - (r.Start + r.Size)) <= 4.0))
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            else if (IsOverFillHandle(pt, cols, rows))
                Cursor = new Cursor(StandardCursorType.Cross);
            else
                Cursor = new Cursor(StandardCursorType.Arrow);
        }

        /// <summary>
        /// Ends whichever gesture is active. A fill drag clears its flag and capture before
        /// ExecuteAutofill runs, so the dashed preview is gone on the repaint that call triggers.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_owner._resizingCol > 0 || _owner._resizingRow > 0)
            {
                _owner._resizingCol = -1;
                _owner._resizingRow = -1;
                e.Pointer.Capture(null);
            }
            else if (_owner._isFillDragging)
            {
                _owner._isFillDragging = false;
                e.Pointer.Capture(null);
                _owner.ExecuteAutofill(_owner._fillTargetEndRow, _owner._fillTargetEndCol);
            }
            else if (_owner._isDragSelecting)
            {
                _owner._isDragSelecting = false;
                e.Pointer.Capture(null);
            }
        }

        /// <summary>
        /// True within 6 px of the selection's bottom-right corner, where DrawSelectionBox paints
        /// the handle. If the last selected column or row has no visible band, there is no handle
        /// to hit.
        /// </summary>
        private bool IsOverFillHandle(Avalonia.Point pt, List<AxisBand> cols, List<AxisBand> rows)
        {
            var maxCol = cols.FirstOrDefault(c => c.Index == _owner.SelMaxCol);
            var maxRow = rows.FirstOrDefault(r => r.Index == _owner.SelMaxRow);
            if (maxCol.Index != _owner.SelMaxCol || maxRow.Index != _owner.SelMaxRow) return false;

            double handleX = maxCol.Start + maxCol.Size;
            double handleY = maxRow.Start + maxRow.Size;
            return Math.Abs(pt.X - handleX) <= 6.0 && Math.Abs(pt.Y - handleY) <= 6.0;
        }

        /// <summary>
        /// Maps a point to a cell. A point in no band, past the last band or over a header strip,
        /// snaps to the last visible row or column, and an empty layout gives 1. Band edges are
        /// inclusive on both sides, so a point exactly on a shared edge picks the earlier band.
        /// </summary>
        private static (int, int) HitTestCell(Avalonia.Point pt, List<AxisBand> cols, List<AxisBand> rows)
        {
            int hitCol = cols.FirstOrDefault(c => pt.X >= c.Start && pt.X <= c.Start + c.Size).Index;
            if (hitCol <= 0) hitCol = cols.LastOrDefault().Index;

            int hitRow = rows.FirstOrDefault(r => pt.Y >= r.Start && pt.Y <= r.Start + r.Size).Index;
            if (hitRow <= 0) hitRow = rows.LastOrDefault().Index;

            return (Math.Max(1, hitRow), Math.Max(1, hitCol));
        }

        /// <summary>
        /// Paints in layers: white background, the four panes, then spill outlines, selection,
        /// shapes, charts and the page-break overlay across panes. The freeze divider lines follow,
        /// and the headers go last so nothing drawn earlier covers them. Bands are rebuilt from the
        /// owner's state on every paint.
        /// </summary>
        public override void Render(DrawingContext dc)
        {
            base.Render(dc);
            double viewW = Bounds.Width;
            double viewH = Bounds.Height;
            if (viewW <= 0 || viewH <= 0) return;

            dc.DrawRectangle(Brushes.White, null, new Avalonia.Rect(0, 0, viewW, viewH));

            var colBands = _owner.ComputeVisibleColumns(viewW);
            var rowBands = _owner.ComputeVisibleRows(viewH);

            // ToDictionary needs unique indexes, which ComputeVisibleColumns/Rows guarantee
            // because the frozen and scrolling ranges do not overlap.
            var colLookup = colBands.ToDictionary(c => c.Index);
            var rowLookup = rowBands.ToDictionary(r => r.Index);

            double freezeLeftX = RowHeaderWidth + colBands.Where(c => c.IsFrozen).Sum(c => c.Size);
            double freezeTopY = ColHeaderHeight + rowBands.Where(r => r.IsFrozen).Sum(r => r.Size);

            // The scrolling body is drawn first and the frozen top-left corner last. Each pane is
            // clipped to its own rectangle, so overflowing text or merges from scrolling cells
            // cannot paint into frozen panes. Two frozen 69.75 px columns put freezeLeftX at
            // 48+139.5=187.5.
            DrawQuadrant(dc, colBands.Where(c => !c.IsFrozen).ToList(), rowBands.Where(r => !r.IsFrozen).ToList(),
                new Avalonia.Rect(freezeLeftX, freezeTopY, Math.Max(0, viewW - freezeLeftX), Math.Max(0, viewH - freezeTopY)), colLookup, rowLookup);

            DrawQuadrant(dc, colBands.Where(c => c.IsFrozen).ToList(), rowBands.Where(r => !r.IsFrozen).ToList(),
                new Avalonia.Rect(RowHeaderWidth, freezeTopY, Math.Max(0, freezeLeftX - RowHeaderWidth), Math.Max(0, viewH - freezeTopY)), colLookup, rowLookup);

            DrawQuadrant(dc, colBands.Where(c => !c.IsFrozen).ToList(), rowBands.Where(r => r.IsFrozen).ToList(),
                new Avalonia.Rect(freezeLeftX, ColHeaderHeight, Math.Max(0, viewW - freezeLeftX), Math.Max(0, freezeTopY - ColHeaderHeight)), colLookup, rowLookup);

            DrawQuadrant(dc, colBands.Where(c => c.IsFrozen).ToList(), rowBands.Where(r => r.IsFrozen).ToList(),
                new Avalonia.Rect(RowHeaderWidth, ColHeaderHeight, Math.Max(0, freezeLeftX - RowHeaderWidth), Math.Max(0, freezeTopY - ColHeaderHeight)), colLookup, rowLookup);

            DrawSpillOutlines(dc, colLookup, rowLookup);
            DrawSelectionBox(dc, colLookup, rowLookup, viewW, viewH);
            DrawShapes(dc, colBands, rowBands, colLookup, rowLookup, viewW, viewH);
            DrawCharts(dc, colBands, rowBands);
            DrawPageBreakOverlay(dc, colBands, rowBands, viewW, viewH);

            // A divider line is drawn only on an axis that actually has frozen rows or columns.
            if (_owner._worksheet.FreezeRow > 0 || _owner._worksheet.FreezeColumn > 0)
            {
                Pen freezePen = new(new SolidColorBrush(Color.FromRgb(107, 114, 128), 1), 1.5);
                if (_owner._worksheet.FreezeRow > 0) dc.DrawLine(freezePen, new Avalonia.Point(0, freezeTopY), new Avalonia.Point(viewW, freezeTopY));
                if (_owner._worksheet.FreezeColumn > 0) dc.DrawLine(freezePen, new Avalonia.Point(freezeLeftX, 0), new Avalonia.Point(freezeLeftX, viewH));
            }

            DrawHeaders(dc, colBands, rowBands, viewW, viewH);
        }

        /// <summary>
        /// Acts only in non-Normal modes. The print area's pixel box is the first cell's position
        /// plus the summed widths and heights of its columns and rows, and may extend off-screen.
        /// PageBreakPreview shades outside the area, draws bold dashed breaks, page labels and a
        /// frame. Other modes draw thin dashed breaks, plus a small label when the area's right
        /// edge is on screen. Everything is clipped to the cell area.
        /// </summary>
        private void DrawPageBreakOverlay(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows, double w, double h)
        {
            if (_owner._viewMode == ExcelViewModeKind.Normal) return;

            bool isPreview = _owner._viewMode == ExcelViewModeKind.PageBreakPreview;
            var (r1, c1, r2, c2) = ResolvePrintBounds();
            var colLookup = cols.ToDictionary(c => c.Index);
            var rowLookup = rows.ToDictionary(r => r.Index);

            int freezeCols = Math.Max(0, _owner._worksheet.FreezeColumn);
            int freezeRows = Math.Max(0, _owner._worksheet.FreezeRow);
            // The frozen flag tells ResolveColStartX/ResolveRowStartY which origin to measure from
            // when the first print column or row is not visible.
            double paLeft = ResolveColStartX(c1, colLookup, c1 <= freezeCols);
            double paTop = ResolveRowStartY(r1, rowLookup, r1 <= freezeRows);
            double paRight = paLeft;
            for (int c = c1; c <= c2; c++) paRight += _owner.GetColWidthPx(c);
            double paBottom = paTop;
            for (int r = r1; r <= r2; r++) paBottom += _owner.GetRowHeightPx(r);

            Avalonia.Rect dataRect = new(RowHeaderWidth, ColHeaderHeight, Math.Max(0, w - RowHeaderWidth), Math.Max(0, h - ColHeaderHeight));
            Avalonia.Rect paRect = new(paLeft, paTop, Math.Max(1, paRight - paLeft), Math.Max(1, paBottom - paTop));

            using var clip = dc.PushClip(dataRect);
            if (isPreview) ShadeOutsidePrintArea(dc, dataRect, paRect);

            var (colBreaks, rowBreaks) = ComputeBreakOffsets(r1, c1, r2, c2, paLeft, paTop);
            Pen breakPen = new(
                isPreview ? new SolidColorBrush(Color.FromRgb(29, 78, 216), 1) : new SolidColorBrush(Color.FromRgb(148, 163, 184), 1),
                isPreview ? 1.6 : 1.1,
                DashStyle.Dash);

            using (dc.PushClip(paRect))
            {
                foreach (double x in colBreaks) dc.DrawLine(breakPen, new Avalonia.Point(x, paTop), new Avalonia.Point(x, paBottom));
                foreach (double y in rowBreaks) dc.DrawLine(breakPen, new Avalonia.Point(paLeft, y), new Avalonia.Point(paRight, y));
                if (isPreview) DrawPageWatermarks(dc, paRect, colBreaks, rowBreaks);
            }

            if (isPreview)
            {
                Pen areaPen = new(new SolidColorBrush(Color.FromRgb(30, 58, 138), 1), 2);
                dc.DrawRectangle(null, areaPen, paRect);
            }
            else if (paRight < w)
            {
                // The label sits at y=28, just under the 24 px column header, and at x of at least
                // 52, right of the 48 px row header.
                Typeface badgeFace = MacFontResolver.CreateTypeface("Hiragino Sans", FontStyle.Normal, FontWeight.Bold);
                SolidColorBrush textBrush = new(Color.FromRgb(100, 116, 139), 1);
                var lab = new FormattedText("A4 印刷範囲", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, badgeFace, 10.5, textBrush);
                dc.DrawText(lab, new Avalonia.Point(Math.Max(52, paRight - lab.Width - 6), 28));
            }
        }

        /// <summary>印刷範囲 → 全データ範囲のフォールバックで (r1, c1, r2, c2) を返す。</summary>
        private (int r1, int c1, int r2, int c2) ResolvePrintBounds()
        {
            // A valid PrintArea wins. Otherwise the bounds start at row 1, column 1 and cover
            // cells with a value, formula, border or fill, plus shape anchors. They are never
            // smaller than 12 rows by 8 columns, so content only up to row 5, column 3 gives
            // (1,1,12,8).
            if (TryParseArea(_owner._worksheet.PrintArea, out int r1, out int c1, out int r2, out int c2))
                return (r1, c1, r2, c2);

            int maxR = 1, maxC = 1;
            foreach (var cell in _owner._worksheet.Cells.Values)
            {
                if (!string.IsNullOrEmpty(cell.Value) || !string.IsNullOrEmpty(cell.Formula)
                    || cell.Borders.HasAny || !string.IsNullOrEmpty(cell.BackgroundColorHex))
                {
                    if (cell.Row > maxR) maxR = cell.Row;
                    if (cell.Column > maxC) maxC = cell.Column;
                }
            }
            foreach (var s in _owner._worksheet.Shapes)
            {
                if (s.ToRow > maxR) maxR = s.ToRow;
                if (s.ToCol > maxC) maxC = s.ToCol;
            }
            return (1, 1, Math.Max(12, maxR), Math.Max(8, maxC));
        }

        /// <summary>"A1:B2" / "Sheet1!$A$1:$B$2" を正規化した矩形境界 (r1, c1, r2, c2) に変換する。</summary>
        private static bool TryParseArea(string? rangeText, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = 0;
            if (string.IsNullOrWhiteSpace(rangeText)) return false;
            // Everything up to the last '!' is dropped, and '$' signs are removed. One reference
            // becomes a one-cell area, an unparsable second corner is ignored, and reversed
            // corners are swapped so r1<=r2 and c1<=c2. An empty text or invalid first corner
            // returns false with all outputs 0.
            int bang = rangeText.LastIndexOf('!');
            string area = (bang >= 0 ? rangeText.Substring(bang + 1) : rangeText).Replace("$", "").Trim();
            string[] parts = area.Split(':');
            if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0])) return false;
            var s = FormulaEvaluator.ParseCellReference(parts[0]);
            if (s.Row <= 0 || s.Col <= 0) return false;
            int er = s.Row, ec = s.Col;
            if (parts.Length >= 2)
            {
                var e = FormulaEvaluator.ParseCellReference(parts[1]);
                if (e.Row > 0 && e.Col > 0) { er = e.Row; ec = e.Col; }
            }
            r1 = Math.Min(s.Row, er); c1 = Math.Min(s.Col, ec);
            r2 = Math.Max(s.Row, er); c2 = Math.Max(s.Col, ec);
            return true;
        }

        /// <summary>印刷範囲外を Excel 同様にグレー遮蔽する。</summary>
        private static void ShadeOutsidePrintArea(DrawingContext dc, Avalonia.Rect dataRect, Avalonia.Rect paRect)
        {
            SolidColorBrush shade = new(Color.FromArgb(148, 128, 128, 128), 1);
            // The top and bottom bands span the full width above and below the area, cut to the
            // data rectangle.
            if (paRect.Top > dataRect.Top)
                dc.DrawRectangle(shade, null, new Avalonia.Rect(dataRect.Left, dataRect.Top, dataRect.Width, Math.Min(dataRect.Bottom, paRect.Top) - dataRect.Top));
            if (paRect.Bottom < dataRect.Bottom)
            {
                double st = Math.Max(dataRect.Top, paRect.Bottom);
                dc.DrawRectangle(shade, null, new Avalonia.Rect(dataRect.Left, st, dataRect.Width, dataRect.Bottom - st));
            }
            // The left and right bands cover only the rows between those bands. The translucent
            // shade is therefore not painted twice over the corners, which would darken them.
            double top = Math.Max(dataRect.Top, paRect.Top);
            double bottom = Math.Min(dataRect.Bottom, paRect.Bottom);
            if (bottom <= top) return;
            if (paRect.Left > dataRect.Left)
                dc.DrawRectangle(shade, null, new Avalonia.Rect(dataRect.Left, top, Math.Min(dataRect.Right, paRect.Left) - dataRect.Left, bottom - top));
            if (paRect.Right < dataRect.Right)
            {
                double sl = Math.Max(dataRect.Left, paRect.Right);
                dc.DrawRectangle(shade, null, new Avalonia.Rect(sl, top, dataRect.Right - sl, bottom - top));
            }
        }

        /// <summary>
        /// 印刷範囲内の改ページ位置 (論理→現在のズーム後 X/Y) を算出。
        /// Excel ビュー標準の推定: 手動改ページ + スケール後の紙サイズごとの自動改ページ。
        /// </summary>
        private (List<double> colBreaks, List<double> rowBreaks) ComputeBreakOffsets(int paR1, int paC1, int paR2, int paC2, double paLeft, double paTop)
        {
            // The page size comes from the orientation, is divided by the print scale (clamped to
            // 10%–400%), multiplied by zoom, and compared directly with pixel widths. Portrait at
            // 100% and zoom 1 gives 810 by 1120.
            double scale = Math.Clamp(_owner._worksheet.PageScalePercent / 100.0, 0.1, 4.0);
            double pageWpt = (_owner._worksheet.IsLandscape ? 1120.0 : 810.0) / scale;
            double pageHpt = (_owner._worksheet.IsLandscape ? 790.0 : 1120.0) / scale;
            double pageWpx = pageWpt * _owner._zoomScale;
            double pageHpx = pageHpt * _owner._zoomScale;

            HashSet<int> manualCols = new(_owner._worksheet.ManualColBreaks);
            HashSet<int> manualRows = new(_owner._worksheet.ManualRowBreaks);

            List<double> colBreaks = new();
            double accW = 0;
            double cx = paLeft;
            // A column break goes after column c when it is manual, or when adding the next column
            // would pass 106% of the page width with at least 80 px already gathered. A page width
            // of 810 breaks once accW plus the next width exceeds 858.6. Each break resets the
            // sum, and none is placed after the last column.
            for (int c = paC1; c < paC2; c++)
            {
                double w = _owner.GetColWidthPx(c);
                cx += w; accW += w;
                bool isManual = manualCols.Contains(c);
                bool isAuto = !isManual && (accW + _owner.GetColWidthPx(c + 1) > pageWpx * 1.06 && accW > 80);
                if (isManual || isAuto)
                {
                    colBreaks.Add(cx);
                    accW = 0;
                }
            }

            List<double> rowBreaks = new();
            double accH = 0;
            double cy = paTop;
            // Rows use the same rule with 102% of the page height and a 120 px minimum.
            for (int r = paR1; r < paR2; r++)
            {
                double hpx = _owner.GetRowHeightPx(r);
                cy += hpx; accH += hpx;
                bool isManual = manualRows.Contains(r);
                bool isAuto = !isManual && (accH + _owner.GetRowHeightPx(r + 1) > pageHpx * 1.02 && accH > 120);
                if (isManual || isAuto)
                {
                    rowBreaks.Add(cy);
                    accH = 0;
                }
            }
            return (colBreaks, rowBreaks);
        }

        /// <summary>改ページ区画ごとに「ページ N」を背景描画する。</summary>
        private static void DrawPageWatermarks(DrawingContext dc, Avalonia.Rect paRect, List<double> colBreaks, List<double> rowBreaks)
        {
            // Section edges are the area's left edge, each break and the right edge; the same
            // applies vertically.
            List<double> xs = new() { paRect.Left };
            xs.AddRange(colBreaks); 
            xs.Add(paRect.Right);
            List<double> ys = new() { paRect.Top };
            ys.AddRange(rowBreaks); 
            ys.Add(paRect.Bottom);

            Typeface wmFace = MacFontResolver.CreateTypeface("Hiragino Sans", FontStyle.Normal, FontWeight.Bold);
            SolidColorBrush wmBrush = new(Color.FromArgb(26, 30, 58, 138), 1);
            int page = 1;
            // Numbers run down each vertical strip before moving right, so with two strips of two
            // sections the left strip holds pages 1 and 2. Sections under 140×120 px get no label
            // but still use up a number.
            for (int xi = 0; xi < xs.Count - 1; xi++)
            {
                for (int yi = 0; yi < ys.Count - 1; yi++)
                {
                    double cellW = xs[xi + 1] - xs[xi];
                    double cellH = ys[yi + 1] - ys[yi];
                    if (cellW >= 140 && cellH >= 120)
                    {
                        var wm = new FormattedText($"ページ {page}", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, wmFace, 34, wmBrush);
                        dc.DrawText(wm, new Avalonia.Point(xs[xi] + (cellW - wm.Width) / 2, ys[yi] + (cellH - wm.Height) / 2));
                    }
                    page++;
                }
            }
        }

        /// <summary>
        /// Maps every cell of each parsable merged range to that range's bounds, so a border pass
        /// can tell whether a side lies on the merge's outer edge. A later overlapping range
        /// overwrites earlier entries. Each DrawQuadrant call rebuilds it.
        /// </summary>
        private Dictionary<(int, int), (int r1, int c1, int r2, int c2)> BuildMergeCellMap()
        {
            Dictionary<(int, int), (int r1, int c1, int r2, int c2)> map = new();
            foreach (string rangeStr in _owner._worksheet.MergedRanges)
            {
                if (TryParseArea(rangeStr, out int r1, out int c1, out int r2, out int c2))
                {
                    for (int r = r1; r <= r2; r++) for (int c = c1; c <= c2; c++)
                        map[(r, c)] = (r1, c1, r2, c2);
                }
            }
            return map;
        }

        /// <summary>
        /// Draws one pane, in an order where later layers sit on top. The order is grid lines,
        /// plain fills, merged fills, regular then accent borders, merged fallback edges, merged
        /// text and markers, then markers and text of ordinary cells. Merged fills are opaque and
        /// hide the grid lines inside. Panes with no rows, no columns or no area are skipped.
        /// </summary>
        private void DrawQuadrant(DrawingContext dc, List<AxisBand> qCols, List<AxisBand> qRows, Avalonia.Rect clipRect, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup)
        {
            if (qCols.Count == 0 || qRows.Count == 0 || clipRect.Width <= 0 || clipRect.Height <= 0) return;

            using (dc.PushClip(clipRect))
            {
                if (_owner._worksheet.ShowGridLines)
                {
                    Pen gridPen = new(new SolidColorBrush(Color.FromRgb(226, 232, 240), 1), 0.75);
                    foreach (var c in qCols)
                    {
                        double x = c.Start + c.Size;
                        dc.DrawLine(gridPen, new Avalonia.Point(x, clipRect.Top), new Avalonia.Point(x, clipRect.Bottom));
                    }
                    foreach (var r in qRows)
                    {
                        double y = r.Start + r.Size;
                        dc.DrawLine(gridPen, new Avalonia.Point(clipRect.Left, y), new Avalonia.Point(clipRect.Right, y));
                    }
                }

                // Bands are ordered, so the first and last entries give the pane's index range,
                // and all bands in a pane share one frozen flag.
                int minR = qRows[0].Index, maxR = qRows[^1].Index;
                int minC = qCols[0].Index, maxC = qCols[^1].Index;
                bool isFrozenCols = qCols[0].IsFrozen;
                bool isFrozenRows = qRows[0].IsFrozen;

                List<(SpreadsheetCellModel cell, Avalonia.Rect rect)> mergedCells = CollectVisibleMerges(minR, maxR, minC, maxC, colLookup, rowLookup, isFrozenCols, isFrozenRows);
                var mergeMap = BuildMergeCellMap();

                foreach (var rowBand in qRows)
                {
                    foreach (var colBand in qCols)
                    {
                        var cell = _owner._worksheet.TryGetCell(rowBand.Index, colBand.Index);
                        // Merged origins and children are skipped here; their fill comes from the
                        // merged rectangle below, drawn once across the whole area.
                        if (cell != null && !cell.IsMergedOrigin && !cell.IsMergedChild)
                        {
                            DrawCellBackground(dc, cell, new Avalonia.Rect(colBand.Start, rowBand.Start, colBand.Size, rowBand.Size));
                        }
                    }
                }

                // forceOpaque paints even an unfilled merge white, covering grid lines and member
                // cells beneath it.
                foreach (var (cell, rect) in mergedCells)
                {
                    DrawCellBackground(dc, cell, rect, true);
                }

                foreach (var rowBand in qRows)
                {
                    foreach (var colBand in qCols)
                    {
                        var cell = _owner._worksheet.TryGetCell(rowBand.Index, colBand.Index);
                        if (cell != null)
                        {
                            DrawCellBorders(dc, cell, new Avalonia.Rect(colBand.Start, rowBand.Start, colBand.Size, rowBand.Size), mergeMap, BorderWeightPass.Regular);
                        }
                    }
                }

                foreach (var rowBand in qRows)
                {
                    foreach (var colBand in qCols)
                    {
                        var cell = _owner._worksheet.TryGetCell(rowBand.Index, colBand.Index);
                        if (cell != null)
                        {
                            DrawCellBorders(dc, cell, new Avalonia.Rect(colBand.Start, rowBand.Start, colBand.Size, rowBand.Size), mergeMap, BorderWeightPass.Accent);
                        }
                    }
                }

                foreach (var (cell, rect) in mergedCells)
                {
                    DrawMergedPerimeterFallback(dc, cell, rect, mergeMap);
                }

                foreach (var (cell, rect) in mergedCells)
                {
                    DrawCellText(dc, cell, rect, rect);
                    DrawCommentMarker(dc, cell, rect);
                }

                // The text scan reaches 32 columns past each side of a scrolling pane, so a long
                // value just off-screen can still overflow into view. With columns 40–55 visible
                // and no frozen columns, cells 8–87 are checked. Frozen panes scan only their own
                // columns.
                int padStart = isFrozenCols ? minC : Math.Max(_owner._worksheet.FreezeColumn + 1, minC - 32);
                int padEnd = isFrozenCols ? maxC : maxC + 32;

                foreach (var rowBand in qRows)
                {
                    foreach (var colBand in qCols)
                    {
                        var cell = _owner._worksheet.TryGetCell(rowBand.Index, colBand.Index);
                        if (cell != null && !cell.IsMergedOrigin && !cell.IsMergedChild)
                        {
                            DrawCommentMarker(dc, cell, new Avalonia.Rect(colBand.Start, rowBand.Start, colBand.Size, rowBand.Size));
                        }
                    }

                    // Text is drawn per row across the padded range, not only the visible bands,
                    // and hidden columns are skipped.
                    for (int c = padStart; c <= padEnd; c++)
                    {
                        if (_owner._worksheet.HiddenColumns.Contains(c)) continue;
                        var cell = _owner._worksheet.TryGetCell(rowBand.Index, c);
                        if (cell == null || cell.IsMergedOrigin || cell.IsMergedChild) continue;

                        string txt = CellFormatter.FormatValue(cell.Value, cell.NumberFormat);
                        if (string.IsNullOrEmpty(txt)) continue;

                        // For an off-screen column, TryGetValue leaves inScr as default with Index
                        // 0, which never equals c. The width then comes from GetColWidthPx, and
                        // the origin from ResolveColStartX.
                        double anchorLeft = colLookup.TryGetValue(c, out var inScr) ? inScr.Start : ResolveColStartX(c, colLookup, isFrozenCols);
                        double cellWidth = inScr.Index == c ? inScr.Size : _owner.GetColWidthPx(c);

                        Avalonia.Rect anchorRect = new(anchorLeft, rowBand.Start, cellWidth, rowBand.Size);
                        Avalonia.Rect clipToStep = ComputeOverflowClipRect(rowBand.Index, c, anchorRect, cell, clipRect, colLookup, padEnd, isFrozenCols);
                        // Cells whose overflow box is empty or wholly outside the pane draw
                        // nothing.
                        if (clipToStep.Width <= 0.5 || clipToStep.Right < clipRect.Left || clipToStep.Left > clipRect.Right) continue;

                        DrawCellText(dc, cell, anchorRect, clipToStep);
                    }
                }
            }
        }

        /// <summary>
        /// Collects each merge overlapping the pane's index range once. Its pixel rectangle spans
        /// all its columns and rows from the origin's position, even when the origin is off-screen.
        /// A range must be exactly 'start:end'. A merge whose columns or rows are all hidden has
        /// zero size and is left out.
        /// </summary>
        private List<(SpreadsheetCellModel cell, Avalonia.Rect rect)> CollectVisibleMerges(int minR, int maxR, int minC, int maxC, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup, bool isFrozenCols, bool isFrozenRows)
        {
            List<(SpreadsheetCellModel cell, Avalonia.Rect rect)> list = new();
            HashSet<(int r, int c)> emittedOrigins = new();

            foreach (string rangeStr in _owner._worksheet.MergedRanges)
            {
                string[] corners = rangeStr.Split(':');
                if (corners.Length != 2) continue;
                var s = FormulaEvaluator.ParseCellReference(corners[0]);
                int r1 = s.Row, c1 = s.Col;
                var e = FormulaEvaluator.ParseCellReference(corners[1]);
                int r2 = e.Row, c2 = e.Col;

                // This is an index overlap test: a merge over rows 3–6 is kept for a pane showing
                // rows 5–30.
                if (r2 < minR || r1 > maxR || c2 < minC || c1 > maxC) continue;
                if (!emittedOrigins.Add((r1, c1))) continue;

                double left = ResolveColStartX(c1, colLookup, isFrozenCols);
                double top = ResolveRowStartY(r1, rowLookup, isFrozenRows);
                double totalW = 0;
                for (int vc = c1; vc <= c2; vc++) totalW += _owner.GetColWidthPx(vc);
                double totalH = 0;
                for (int vr = r1; vr <= r2; vr++) totalH += _owner.GetRowHeightPx(vr);

                if (totalW > 0 && totalH > 0)
                {
                    list.Add((_owner._worksheet.GetCell(r1, c1), new Avalonia.Rect(left, top, totalW, totalH)));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns where a column would start even when it has no band. Frozen columns are summed
        /// from column 1 after the row header. Scrolling columns are measured from the scroll
        /// origin, backward for columns scrolled off to the left and forward otherwise. With no
        /// frozen columns, scroll origin 5 and target 3, x is 48 minus the widths of columns 4 and
        /// 3.
        /// </summary>
        private double ResolveColStartX(int targetCol, Dictionary<int, AxisBand> colLookup, bool isFrozen)
        {
            if (colLookup.TryGetValue(targetCol, out var band)) return band.Start;
            if (isFrozen)
            {
                double px = RowHeaderWidth;
                for (int c = 1; c < targetCol; c++) px += _owner.GetColWidthPx(c);
                return px;
            }
            else
            {
                int freezeCols = Math.Max(0, _owner._worksheet.FreezeColumn);
                double p = RowHeaderWidth;
                for (int c = 1; c <= freezeCols; c++) p += _owner.GetColWidthPx(c);
                int gridS = Math.Max(freezeCols + 1, _owner._scrollCol);
                if (targetCol < gridS)
                {
                    double up = p;
                    for (int c = gridS - 1; c >= targetCol; c--) up -= _owner.GetColWidthPx(c);
                    return up;
                }
                double adv = p;
                for (int c = gridS; c < targetCol; c++) adv += _owner.GetColWidthPx(c);
                return adv;
            }
        }

        /// <summary>
        /// Row version of ResolveColStartX, measured down from the column header and backward for
        /// rows scrolled off above.
        /// </summary>
        private double ResolveRowStartY(int targetRow, Dictionary<int, AxisBand> rowLookup, bool isFrozen)
        {
            if (rowLookup.TryGetValue(targetRow, out var band)) return band.Start;
            if (isFrozen)
            {
                double py = ColHeaderHeight;
                for (int r = 1; r < targetRow; r++) py += _owner.GetRowHeightPx(r);
                return py;
            }
            else
            {
                int freezeRows = Math.Max(0, _owner._worksheet.FreezeRow);
                double py = ColHeaderHeight;
                for (int r = 1; r <= freezeRows; r++) py += _owner.GetRowHeightPx(r);
                int gridS = Math.Max(freezeRows + 1, _owner._scrollRow);
                if (targetRow < gridS)
                {
                    double up = py;
                    for (int r = gridS - 1; r >= targetRow; r--) up -= _owner.GetRowHeightPx(r);
                    return up;
                }
                double adv = py;
                for (int r = gridS; r < targetRow; r++) adv += _owner.GetRowHeightPx(r);
                return adv;
            }
        }

        /// <summary>
        /// Returns how far a non-wrapped cell's text may spread. Left, Center and Justify extend
        /// right; Center and Right extend left; other alignments keep the cell width. Each walk
        /// adds neighbour widths, skipping hidden columns, until a blocking cell, the pane edge or
        /// the scan limit. In the scrolling pane the leftward walk stops at the first scrolling
        /// column.
        /// </summary>
        private Avalonia.Rect ComputeOverflowClipRect(int rowIdx, int colIdx, Avalonia.Rect cellRect, SpreadsheetCellModel cell, Avalonia.Rect quadrantClip, Dictionary<int, AxisBand> colLookup, int maxScanCol, bool isFrozenCols)
        {
            if (cell.WrapText) return cellRect;

            double left = cellRect.Left;
            double right = cellRect.Right;

            bool goRight = (cell.Alignment == TextAlignmentKind.Left || cell.Alignment == TextAlignmentKind.Center || cell.Alignment == TextAlignmentKind.Justify);
            bool goLeft = (cell.Alignment == TextAlignmentKind.Center || cell.Alignment == TextAlignmentKind.Right);

            if (goRight)
            {
                for (int c = colIdx + 1; c <= maxScanCol && right < quadrantClip.Right; c++)
                {
                    if (_owner._worksheet.HiddenColumns.Contains(c)) continue;
                    if (IsOverflowBlocked(_owner._worksheet, rowIdx, c)) break;
                    right += colLookup.TryGetValue(c, out var sc) ? sc.Size : _owner.GetColWidthPx(c);
                }
            }

            if (goLeft)
            {
                int minS = isFrozenCols ? 1 : Math.Max(_owner._worksheet.FreezeColumn + 1, 1);
                for (int c = colIdx - 1; c >= minS && left > quadrantClip.Left; c--)
                {
                    if (_owner._worksheet.HiddenColumns.Contains(c)) continue;
                    if (IsOverflowBlocked(_owner._worksheet, rowIdx, c)) break;
                    left -= colLookup.TryGetValue(c, out var sc) ? sc.Size : _owner.GetColWidthPx(c);
                }
            }
            return new Avalonia.Rect(left, cellRect.Top, Math.Max(0, right - left), cellRect.Height);
        }

        /// <summary>
        /// A neighbour stops overflow when it has a value or formula, belongs to a merge, or has a
        /// fill that is neither empty nor FFFFFF. An absent cell never blocks.
        /// </summary>
        private static bool IsOverflowBlocked(SpreadsheetWorksheetModel ws, int row, int col)
        {
            var nb = ws.TryGetCell(row, col);
            if (nb == null) return false;
            if (!string.IsNullOrEmpty(nb.Value) || !string.IsNullOrEmpty(nb.Formula)) return true;
            if (nb.IsMergedOrigin || nb.IsMergedChild) return true;
            return !string.IsNullOrEmpty(nb.BackgroundColorHex) && !nb.BackgroundColorHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Computes theme colors, evaluates conditional rule triggers, and resolves databars.</summary>
        private (string fillHex, string textHex, double? databarFraction, Color databarColor) ResolveCellThemeColors(SpreadsheetCellModel cell)
        {
            string bg = cell.BackgroundColorHex;
            // The text color is the cell's own; otherwise one fixed value is used for hyperlink
            // cells and another for the rest.
            string tx = !string.IsNullOrEmpty(cell.TextColorHex) ? cell.TextColorHex : (!string.IsNullOrEmpty(cell.HyperlinkUrl) ? "0563C1" : "111827");

            double? numVal = double.TryParse(cell.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dVal) ? dVal : null;
            double? databarFrac = null;
            Color databarColor = Color.FromRgb(99, 142, 198);

            // Rules apply only to values that parse as numbers (invariant culture). They apply to
            // their own column, or to every column when ColumnIndex is 0 or less. They run in list
            // order, and a later matching rule overrides an earlier one's colors. A DataBar rule
            // falls to the default arm, so it never matches and reaches the else branch.
            foreach (var rule in _owner._worksheet.ConditionalFormattingRules)
            {
                if (rule.ColumnIndex > 0 && rule.ColumnIndex != cell.Column) continue;

                if (numVal.HasValue)
                {
                    bool matches = rule.RuleKind switch
                    {
                        ConditionalFormattingRuleKind.GreaterThan => numVal.Value > rule.Value1,
                        ConditionalFormattingRuleKind.LessThan => numVal.Value < rule.Value1,
                        ConditionalFormattingRuleKind.EqualTo => Math.Abs(numVal.Value - rule.Value1) < 1e-9,
                        ConditionalFormattingRuleKind.Between => numVal.Value >= rule.Value1 && numVal.Value <= rule.Value2,
                        _ => false
                    };

                    if (matches)
                    {
                        bg = rule.FillColorHex;
                        tx = rule.TextColorHex;
                    }
                    else if (rule.RuleKind == ConditionalFormattingRuleKind.DataBar)
                    {
                        // The bar fraction is the value over Value1, or over 100 when Value1 is
                        // not positive, clamped to 0–1. A value of 25 with no Value1 gives 0.25,
                        // and a negative value gives 0. An unparsable FillColorHex keeps the
                        // previous bar color.
                        double maxScale = Math.Max(1.0, rule.Value1 > 0 ? rule.Value1 : 100.0);
                        databarFrac = Math.Clamp(numVal.Value / maxScale, 0.0, 1.0);
                        databarColor = _owner.ParseHex(rule.FillColorHex, databarColor);
                    }
                }
            }

            return (bg, tx, databarFrac, databarColor);
        }

        private void DrawCellBackground(DrawingContext dc, SpreadsheetCellModel cell, Avalonia.Rect rect, bool forceOpaque = false)
        {
            var (fillHex, _, databarFrac, databarColor) = ResolveCellThemeColors(cell);

            // The cell is filled only when its fill is non-empty and not FFFFFF, unless
            // forceOpaque is set.
            if (forceOpaque || (!string.IsNullOrEmpty(fillHex) && !fillHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase)))
            {
                var color = string.IsNullOrEmpty(fillHex) ? Colors.White : _owner.ParseHex(fillHex, Colors.White);
                dc.DrawRectangle(new SolidColorBrush(color), null, rect);
            }

            // The data bar is a translucent strip inset 2 px and drawn over the fill. A 69.75 px
            // cell at fraction 0.25 gets a bar about 16.4 px wide.
            if (databarFrac.HasValue && databarFrac.Value > 0)
            {
                Avalonia.Rect barRect = new(rect.X + 2, rect.Y + 2, Math.Max(2, (rect.Width - 4) * databarFrac.Value), Math.Max(2, rect.Height - 4));
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(140, databarColor.R, databarColor.G, databarColor.B)), null, barRect);
            }
        }

        /// <summary>
        /// Medium, thick and double borders belong to the Accent pass; every other style except
        /// None belongs to the Regular pass.
        /// </summary>
        private static bool IsAccentBorder(CellBorderStyleKind style) => style is CellBorderStyleKind.Medium or CellBorderStyleKind.Thick or CellBorderStyleKind.Double;

        private static bool MatchesPass(CellBorderStyleKind style, BorderWeightPass pass)
        {
            if (style == CellBorderStyleKind.None) return false;
            return pass == BorderWeightPass.Accent ? IsAccentBorder(style) : !IsAccentBorder(style);
        }

        /// <summary>
        /// Draws a cell's sides for one pass. Inside a merge, a side is drawn only where it lies on
        /// the merge's outer edge, so inner member borders disappear; outside a merge all four
        /// sides qualify. A legacy BorderStyle string with no per-side borders draws thin black on
        /// the qualifying sides, in the Regular pass only.
        /// </summary>
        private void DrawCellBorders(DrawingContext dc, SpreadsheetCellModel cell, Avalonia.Rect rect, Dictionary<(int r, int c), (int r1, int c1, int r2, int c2)> mergeMap, BorderWeightPass pass)
        {
            var borders = cell.Borders;
            bool hasModern = borders.HasAny;

            // Each line repeats the lookup into mr. When the cell is not merged, the negation
            // makes every side count as an edge.
            bool isMergeLeft = !mergeMap.TryGetValue((cell.Row, cell.Column), out var mr) || cell.Column == mr.c1;
            bool isMergeRight = !mergeMap.TryGetValue((cell.Row, cell.Column), out mr) || cell.Column == mr.c2;
            bool isMergeTop = !mergeMap.TryGetValue((cell.Row, cell.Column), out mr) || cell.Row == mr.r1;
            bool isMergeBot = !mergeMap.TryGetValue((cell.Row, cell.Column), out mr) || cell.Row == mr.r2;

            if (!hasModern && !string.IsNullOrEmpty(cell.BorderStyle))
            {
                if (pass != BorderWeightPass.Regular) return;
                var fallback = new CellBorderSideModel { Style = CellBorderStyleKind.Thin, ColorHex = "000000" };
                if (isMergeLeft) DrawCellSide(dc, fallback, rect.TopLeft, rect.BottomLeft);
                if (isMergeRight) DrawCellSide(dc, fallback, rect.TopRight, rect.BottomRight);
                if (isMergeTop) DrawCellSide(dc, fallback, rect.TopLeft, rect.TopRight);
                if (isMergeBot) DrawCellSide(dc, fallback, rect.BottomLeft, rect.BottomRight);
                return;
            }

            if (!hasModern) return;

            if (isMergeLeft && MatchesPass(borders.Left.Style, pass)) DrawCellSide(dc, borders.Left, rect.TopLeft, rect.BottomLeft);
            if (isMergeRight && MatchesPass(borders.Right.Style, pass)) DrawCellSide(dc, borders.Right, rect.TopRight, rect.BottomRight);
            if (isMergeTop && MatchesPass(borders.Top.Style, pass)) DrawCellSide(dc, borders.Top, rect.TopLeft, rect.TopRight);
            if (isMergeBot && MatchesPass(borders.Bottom.Style, pass)) DrawCellSide(dc, borders.Bottom, rect.BottomLeft, rect.BottomRight);
        }

        /// <summary>
        /// Draws a red 6 px triangle in the top-right corner when the cell has a comment; it is not
        /// scaled by zoom.
        /// </summary>
        private void DrawCommentMarker(DrawingContext dc, SpreadsheetCellModel cell, Avalonia.Rect rect)
        {
            if (string.IsNullOrEmpty(cell.Comment)) return;
            var markerGeom = new StreamGeometry();
            using (var ctx = markerGeom.Open())
            {
                ctx.BeginFigure(new Avalonia.Point(rect.Right - 6, rect.Top), true);
                ctx.LineTo(new Avalonia.Point(rect.Right, rect.Top));
                ctx.LineTo(new Avalonia.Point(rect.Right, rect.Top + 6));
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(Brushes.Red, null, markerGeom);
        }

        /// <summary>
        /// Draws the right and bottom edges of a merged area from the origin's borders
        /// when the bottom-right cell of the merge carries no borders of its own.
        /// </summary>
        private void DrawMergedPerimeterFallback(DrawingContext dc, SpreadsheetCellModel origin, Avalonia.Rect mRect, Dictionary<(int r, int c), (int r1, int c1, int r2, int c2)> mergeMap)
        {
            // Only an origin that appears in mergeMap qualifies. Right and bottom are drawn
            // because the origin's own left and top already lie on the merge edge and come from
            // DrawCellBorders.
            if (origin.IsMergedChild || !mergeMap.TryGetValue((origin.Row, origin.Column), out var mr)) return;
            
            bool hasOwn = origin.Borders.HasAny || !string.IsNullOrEmpty(origin.BorderStyle);
            if (!hasOwn) return;

            var bottomRightTail = _owner._worksheet.TryGetCell(mr.r2, mr.c2);
            if (bottomRightTail != null && (bottomRightTail.Borders.HasAny || !string.IsNullOrEmpty(bottomRightTail.BorderStyle))) return;

            if (origin.Borders.Right.Style != CellBorderStyleKind.None) DrawCellSide(dc, origin.Borders.Right, mRect.TopRight, mRect.BottomRight);
            if (origin.Borders.Bottom.Style != CellBorderStyleKind.None) DrawCellSide(dc, origin.Borders.Bottom, mRect.BottomLeft, mRect.BottomRight);
        }

        /// <summary>
        /// Draws text laid out in anchorRect but clipped to clipRect, which is wider than the cell
        /// when text overflows. Points convert to pixels and zoom, floored at 7, so 11 pt at zoom 1
        /// is about 14.67 px. Wrapped text is limited to the cell width minus 6. Hyperlinks get an
        /// underline like IsUnderline.
        /// </summary>
        private void DrawCellText(DrawingContext dc, SpreadsheetCellModel cell, Avalonia.Rect anchorRect, Avalonia.Rect clipRect)
        {
            string txt = CellFormatter.FormatValue(cell.Value, cell.NumberFormat);
            if (string.IsNullOrEmpty(txt)) return;

            var (_, textHex, _, _) = ResolveCellThemeColors(cell);
            var tb = new SolidColorBrush(_owner.ParseHex(textHex, Colors.Black));
            var face = MacFontResolver.CreateTypeface(cell.FontFamily, cell.IsItalic ? FontStyle.Italic : FontStyle.Normal, cell.IsBold ? FontWeight.Bold : FontWeight.Normal);
            double px = Math.Max(7.0, cell.FontSizePt * (96.0 / 72.0) * _owner._zoomScale);

            var ft = new FormattedText(txt, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, px, tb);
            if (cell.WrapText) ft.MaxTextWidth = Math.Max(8, anchorRect.Width - 6);

            // Left and Right use 3 px padding. Center centres on the anchor cell, so overflowing
            // centred text spreads both ways; vertical placement defaults to centred.
            double tx = cell.Alignment switch
            {
                TextAlignmentKind.Center => anchorRect.X + (anchorRect.Width - ft.Width) / 2.0,
                TextAlignmentKind.Right => anchorRect.Right - ft.Width - 3.0,
                _ => anchorRect.X + 3.0
            };

            double ty = cell.VerticalAlignment switch
            {
                VerticalAlignmentKind.Top => anchorRect.Y + 1.5,
                VerticalAlignmentKind.Bottom => anchorRect.Bottom - ft.Height - 1.5,
                _ => anchorRect.Y + (anchorRect.Height - ft.Height) / 2.0
            };

            using (dc.PushClip(clipRect))
            {
                dc.DrawText(ft, new Avalonia.Point(tx, ty));
                if (cell.IsUnderline || !string.IsNullOrEmpty(cell.HyperlinkUrl))
                    dc.DrawLine(new Pen(tb, 0.9), new Avalonia.Point(tx, ty + ft.Height - 1), new Avalonia.Point(tx + ft.Width, ty + ft.Height - 1));
                if (cell.IsStrikeThrough)
                    dc.DrawLine(new Pen(tb, 0.9), new Avalonia.Point(tx, ty + ft.Height * 0.5), new Avalonia.Point(tx + ft.Width, ty + ft.Height * 0.5));
            }
        }

        /// <summary>
        /// Places each shape from its from/to anchor cells plus offsets, converting EMU at 9525 per
        /// pixel and applying zoom. Rel* values then position the shape as fractions of that anchor
        /// box. Shapes wholly outside the view are skipped, and drawing is clipped to the cell
        /// area.
        /// </summary>
        private void DrawShapes(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup, double w, double h)
        {
            if (_owner._worksheet.Shapes.Count == 0 || cols.Count == 0 || rows.Count == 0) return;

            using (dc.PushClip(new Avalonia.Rect(RowHeaderWidth, ColHeaderHeight, Math.Max(0, w - RowHeaderWidth), Math.Max(0, h - ColHeaderHeight))))
            {
                foreach (var s in _owner._worksheet.Shapes)
                {
                    double left = ResolveColStartX(s.FromCol, colLookup, s.FromCol <= _owner._worksheet.FreezeColumn) + (s.FromColOffsetEmu / 9525.0 * _owner._zoomScale);
                    double top = ResolveRowStartY(s.FromRow, rowLookup, s.FromRow <= _owner._worksheet.FreezeRow) + (s.FromRowOffsetEmu / 9525.0 * _owner._zoomScale);
                    double right = ResolveColStartX(s.ToCol, colLookup, s.ToCol <= _owner._worksheet.FreezeColumn) + (s.ToColOffsetEmu / 9525.0 * _owner._zoomScale);
                    double bottom = ResolveRowStartY(s.ToRow, rowLookup, s.ToRow <= _owner._worksheet.FreezeRow) + (s.ToRowOffsetEmu / 9525.0 * _owner._zoomScale);

                    double rectW = Math.Max(4, right - left);
                    double rectH = Math.Max(4, bottom - top);
                    // With a 200×100 anchor box, RelX 0.25 and RelW 0.5, the shape starts 50 px in
                    // and is 100 px wide. Both sizes are floored at 4 px.
                    Avalonia.Rect shapeRect = new(left + s.RelX * rectW, top + s.RelY * rectH, Math.Max(4, s.RelW * rectW), Math.Max(4, s.RelH * rectH));

                    if (shapeRect.Right < RowHeaderWidth || shapeRect.Bottom < ColHeaderHeight || shapeRect.Left > w || shapeRect.Top > h) continue;

                    // Image shapes are drawn stretched to the box and get no fill, outline or
                    // text. A decode or draw failure skips the shape silently.
                    if (s.ImageData != null && s.ImageData.Length > 0)
                    {
                        try
                        {
                            // The factory runs only for an array not yet in the table, so later
                            // paints reuse the decoded bitmap.
                            var bmp = ShapeImageCache.GetValue(s.ImageData, bytes =>
                            {
                                using var ms = new System.IO.MemoryStream(bytes);
                                return new Avalonia.Media.Imaging.Bitmap(ms);
                            });
                            dc.DrawImage(bmp, shapeRect);
                        }
                        catch { }
                        continue;
                    }

                    // Fill and outline are optional, and the outline width in points is zoomed
                    // with a 0.8 px floor. 'ellipse' and 'roundRect' get their own geometry; any
                    // other preset draws a plain rectangle.
                    IBrush? fillBrush = s.HasFill ? new SolidColorBrush(_owner.ParseHex(s.FillColorHex, Colors.White)) : null;
                    Pen? outlinePen = s.HasOutline ? new Pen(new SolidColorBrush(_owner.ParseHex(s.OutlineColorHex, Colors.Black)), Math.Max(0.8, s.OutlineWidthPt * _owner._zoomScale)) : null;

                    if (s.PresetGeometry.Equals("ellipse", StringComparison.OrdinalIgnoreCase))
                    {
                        dc.DrawEllipse(fillBrush, outlinePen, new Avalonia.Point(shapeRect.X + shapeRect.Width / 2, shapeRect.Y + shapeRect.Height / 2), shapeRect.Width / 2, shapeRect.Height / 2);
                    }
                    else if (s.PresetGeometry.Equals("roundRect", StringComparison.OrdinalIgnoreCase))
                    {
                        dc.DrawRectangle(fillBrush, outlinePen, new RoundedRect(shapeRect, 6, 6));
                    }
                    else
                    {
                        dc.DrawRectangle(fillBrush, outlinePen, shapeRect);
                    }

                    // Shape text wraps to the box width minus 6 and is centred vertically, at
                    // least 2 px from the top.
                    if (!string.IsNullOrEmpty(s.Text))
                    {
                        var sf = MacFontResolver.CreateTypeface(s.FontFamily, s.IsItalic ? FontStyle.Italic : FontStyle.Normal, s.IsBold ? FontWeight.Bold : FontWeight.Normal);
                        var ft = new FormattedText(s.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, sf, Math.Max(8.0, s.FontSizePt * (96.0 / 72.0) * _owner._zoomScale), new SolidColorBrush(_owner.ParseHex(s.TextColorHex, Colors.Black))) { MaxTextWidth = Math.Max(10, shapeRect.Width - 6) };
                        double tx = s.TextAlignment switch
                        {
                            TextAlignmentKind.Left => shapeRect.X + 4.0,
                            TextAlignmentKind.Right => shapeRect.Right - ft.Width - 4.0,
                            _ => shapeRect.X + Math.Max(2, (shapeRect.Width - ft.Width) / 2.0)
                        };
                        dc.DrawText(ft, new Avalonia.Point(tx, shapeRect.Y + Math.Max(2, (shapeRect.Height - ft.Height) / 2.0)));
                    }
                }
            }
        }

        /// <summary>
        /// A double border is two 0.85 px lines, 1 px either side of the edge; a side counts as
        /// vertical when its end points' x differ by under 0.5. Otherwise Medium is 2 px, Thick 3
        /// px and the rest 1 px, dashed or dotted where the style says so.
        /// </summary>
        private void DrawCellSide(DrawingContext dc, CellBorderSideModel side, Avalonia.Point p1, Avalonia.Point p2)
        {
            if (side.Style == CellBorderStyleKind.None) return;
            var brush = new SolidColorBrush(_owner.ParseHex(side.ColorHex, Colors.Black));

            if (side.Style == CellBorderStyleKind.Double)
            {
                var penD = new Pen(brush, 0.85);
                if (Math.Abs(p1.X - p2.X) < 0.5)
                {
                    dc.DrawLine(penD, new Avalonia.Point(p1.X - 1, p1.Y), new Avalonia.Point(p2.X - 1, p2.Y));
                    dc.DrawLine(penD, new Avalonia.Point(p1.X + 1, p1.Y), new Avalonia.Point(p2.X + 1, p2.Y));
                }
                else
                {
                    dc.DrawLine(penD, new Avalonia.Point(p1.X, p1.Y - 1), new Avalonia.Point(p2.X, p2.Y - 1));
                    dc.DrawLine(penD, new Avalonia.Point(p1.X, p1.Y + 1), new Avalonia.Point(p2.X, p2.Y + 1));
                }
                return;
            }

            double thickness = side.Style switch { CellBorderStyleKind.Medium => 2.0, CellBorderStyleKind.Thick => 3.0, _ => 1.0 };
            var dash = side.Style switch { CellBorderStyleKind.Dashed => DashStyle.Dash, CellBorderStyleKind.Dotted => DashStyle.Dot, _ => null };
            dc.DrawLine(new Pen(brush, thickness, dash), p1, p2);
        }

        /// <summary>
        /// SpillRanges keys are 'row:col' of a spill's first cell, and values give its last row and
        /// column. A key that does not parse is skipped. An outline is drawn only when the first
        /// cell is visible. If the end is off-screen on an axis, the box stops at the first cell's
        /// own edge there.
        /// </summary>
        private void DrawSpillOutlines(DrawingContext dc, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup)
        {
            Pen spillPen = new(new SolidColorBrush(Color.FromRgb(59, 130, 246), 1), 1.4, DashStyle.Dot);
            foreach (var kv in _owner._worksheet.SpillRanges)
            {
                string[] parts = kv.Key.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out int rs) && int.TryParse(parts[1], out int cs))
                {
                    var (re, ce) = kv.Value;
                    if (colLookup.TryGetValue(cs, out var cb) && rowLookup.TryGetValue(rs, out var rb))
                    {
                        double w = colLookup.TryGetValue(ce, out var ec) ? (ec.Start + ec.Size) : (cb.Start + cb.Size);
                        double h = rowLookup.TryGetValue(re, out var er) ? (er.Start + er.Size) : (rb.Start + rb.Size);
                        dc.DrawRectangle(null, spillPen, new Avalonia.Rect(cb.Start, rb.Start, w - cb.Start, h - rb.Start));
                    }
                }
            }
        }

        /// <summary>
        /// Drawn only when the selection's top-left cell is visible, and an off-screen far corner
        /// stretches the box to the viewport edge. Multi-cell selections get a translucent fill.
        /// </summary>
        private void DrawSelectionBox(DrawingContext dc, Dictionary<int, AxisBand> colLookup, Dictionary<int, AxisBand> rowLookup, double w, double h)
        {
            if (!colLookup.TryGetValue(_owner.SelMinCol, out var cb) || !rowLookup.TryGetValue(_owner.SelMinRow, out var rb)) return;

            double right = colLookup.TryGetValue(_owner.SelMaxCol, out var ec) ? (ec.Start + ec.Size) : w;
            double bottom = rowLookup.TryGetValue(_owner.SelMaxRow, out var er) ? (er.Start + er.Size) : h;

            Avalonia.Rect selRect = new(cb.Start, rb.Start, Math.Max(4, right - cb.Start), Math.Max(4, bottom - rb.Start));
            if (_owner.SelMaxRow > _owner.SelMinRow || _owner.SelMaxCol > _owner.SelMinCol)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, 16, 124, 65), 1), null, selRect);

            var mainGreen = new SolidColorBrush(Color.FromRgb(16, 124, 65));
            dc.DrawRectangle(null, new Pen(mainGreen, 2), selRect);
            // Every selection gets a 2 px outline and a 7×7 handle centred on its bottom-right
            // corner, the spot IsOverFillHandle hit-tests. During a fill drag a dashed box shows
            // the target when its corner is visible.
            dc.DrawRectangle(mainGreen, new Pen(Brushes.White, 1), new Avalonia.Rect(selRect.Right - 3.5, selRect.Bottom - 3.5, 7.0, 7.0));

            if (_owner._isFillDragging && colLookup.TryGetValue(_owner._fillTargetEndCol, out var fc) && rowLookup.TryGetValue(_owner._fillTargetEndRow, out var fr))
            {
                var fillRect = new Avalonia.Rect(cb.Start, rb.Start, Math.Max(4, fc.Start + fc.Size - cb.Start), Math.Max(4, fr.Start + fr.Size - rb.Start));
                dc.DrawRectangle(null, new Pen(Brushes.DimGray, 1.5, DashStyle.Dash), fillRect);
            }
        }

        /// <summary>
        /// A chart anchors at its row and column bands; when an anchor is not visible, a fixed
        /// offset is used on that axis. Its size is Width/Height times zoom, and the headers
        /// painted later cover any part under them.
        /// </summary>
        private void DrawCharts(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows)
        {
            if (_owner._worksheet.Charts.Count == 0) return;
            var colLookup = cols.ToDictionary(c => c.Index);
            var rowLookup = rows.ToDictionary(r => r.Index);

            foreach (var chart in _owner._worksheet.Charts)
            {
                double left = colLookup.TryGetValue(chart.PositionColumn, out var col) ? col.Start : 368;
                double top = rowLookup.TryGetValue(chart.PositionRow, out var rowB) ? rowB.Start : 64;
                double childW = chart.Width * _owner._zoomScale;
                double childH = chart.Height * _owner._zoomScale;
                Avalonia.Rect chartRect = new(left, top, childW, childH);

                dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(203, 213, 225), 1), 1.2), new RoundedRect(chartRect, 6, 6));
                DrawChartBody(dc, chart, chartRect);
            }
        }

        private void DrawChartBody(DrawingContext dc, SpreadsheetChartModel chart, Avalonia.Rect rect)
        {
            var typeface = MacFontResolver.CreateTypeface("Hiragino Sans", FontStyle.Normal, FontWeight.Normal);
            var titleText = new FormattedText(chart.Title, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, MacFontResolver.CreateTypeface("Hiragino Sans", FontStyle.Normal, FontWeight.Bold), 12.0 * _owner._zoomScale, new SolidColorBrush(Color.FromRgb(30, 41, 59), 1));
            dc.DrawText(titleText, new Avalonia.Point(rect.X + (rect.Width - titleText.Width) / 2.0, rect.Y + 8));

            // Adds one point per row from StartRow to EndRow. The label is the category cell, or
            // 'R' plus the row number when that cell is absent. The value is the value cell parsed
            // with invariant culture, or 0 when it does not parse. With no rows, only the title is
            // drawn.
            List<(string label, double value)> points = new();
            for (int r = chart.StartRow; r <= chart.EndRow; r++)
            {
                string label = _owner._worksheet.TryGetCell(r, chart.CategoryColumn)?.Value ?? $"R{r}";
                double.TryParse(_owner._worksheet.TryGetCell(r, chart.ValueColumn)?.Value ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out double val);
                points.Add((label, val));
            }
            if (points.Count == 0) return;

            var plotRect = new Avalonia.Rect(rect.X + 34.0, rect.Y + 34.0, Math.Max(20, rect.Width - 52.0), Math.Max(20, rect.Height - 60.0));
            // The scale top is the largest absolute value, at least 1. Negative values draw as 0
            // in bars and lines.
            double maxVal = Math.Max(1.0, points.Max(p => Math.Abs(p.value)));
            Color[] pal = { Color.FromRgb(16, 124, 65), Color.FromRgb(24, 90, 189), Color.FromRgb(237, 125, 49), Color.FromRgb(255, 192, 0), Color.FromRgb(91, 155, 213), Color.FromRgb(112, 173, 71) };

            // Pie slices start at the top and go clockwise, each sweeping its share of the sum of
            // positive values: 1, 1, 2 give a quarter, a quarter and a half. Slices under 0.001
            // rad are skipped, the large-arc flag is set beyond half a circle, and colors cycle
            // through the six-entry palette. A non-positive sum draws nothing.
            if (chart.ChartKind == OfficeChartKind.Pie)
            {
                double sum = points.Sum(p => Math.Max(0, p.value));
                if (sum <= 0) return;
                double rad = Math.Min(plotRect.Width, plotRect.Height) * 0.42;
                Avalonia.Point c = new(plotRect.X + plotRect.Width / 2, plotRect.Y + plotRect.Height / 2);
                double ang = -Math.PI / 2;
                for (int i = 0; i < points.Count; i++)
                {
                    double sweep = (Math.Max(0, points[i].value) / sum) * Math.PI * 2;
                    if (sweep <= 0.001) continue;

                    Avalonia.Point p1 = new(c.X + rad * Math.Cos(ang), c.Y + rad * Math.Sin(ang));
                    Avalonia.Point p2 = new(c.X + rad * Math.Cos(ang + sweep), c.Y + rad * Math.Sin(ang + sweep));

                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        ctx.BeginFigure(c, true);
                        ctx.LineTo(p1);
                        ctx.ArcTo(p2, new Avalonia.Size(rad, rad), 0, sweep > Math.PI, SweepDirection.Clockwise);
                        ctx.EndFigure(true);
                    }
                    dc.DrawGeometry(new SolidColorBrush(pal[i % pal.Length], 1), new Pen(Brushes.White, 1.5), geo);
                    ang += sweep;
                }
                return;
            }

            dc.DrawLine(new Pen(Brushes.Gray), plotRect.BottomLeft, plotRect.BottomRight);
            dc.DrawLine(new Pen(Brushes.Gray), plotRect.TopLeft, plotRect.BottomLeft);

            // Line and scatter both draw a polyline through points in row order, with y as a
            // fraction of the plot height.
            if (chart.ChartKind == OfficeChartKind.Line || chart.ChartKind == OfficeChartKind.XYScatter)
            {
                Pen linePen = new(new SolidColorBrush(pal[0], 1), 2.2);
                Avalonia.Point? prev = null;
                for (int i = 0; i < points.Count; i++)
                {
                    // X positions are evenly spaced across the plot, so 3 points on a 200 px plot
                    // sit at offsets 0, 100 and 200. A single point is centred.
                    double x = plotRect.X + (points.Count == 1 ? plotRect.Width / 2 : i * plotRect.Width / (points.Count - 1));
                    double y = plotRect.Bottom - (Math.Max(0, points[i].value) / maxVal) * plotRect.Height;
                    Avalonia.Point cur = new(x, y);
                    if (prev != null) dc.DrawLine(linePen, prev.Value, cur);
                    dc.DrawEllipse(new SolidColorBrush(pal[0], 1), new Pen(Brushes.White, 1), cur, 3.5, 3.5);
                    prev = cur;
                }
            }
            else
            {
                // Every other chart kind draws bars in equal slots, each taking 60% of a slot and
                // at least 6 px, centred. A 200 px plot with 4 points gives 50 px slots and 30 px
                // bars starting 10 px in. Labels go under each bar's left edge at a fixed 9.5
                // size.
                double slot = plotRect.Width / points.Count;
                double barW = Math.Max(6, slot * 0.6);
                for (int i = 0; i < points.Count; i++)
                {
                    double barH = (Math.Max(0, points[i].value) / maxVal) * plotRect.Height;
                    double bx = plotRect.X + i * slot + (slot - barW) / 2;
                    double by = plotRect.Bottom - barH;

                    dc.DrawRectangle(new SolidColorBrush(pal[i % pal.Length], 1), null, new Avalonia.Rect(bx, by, barW, barH));
                    var tl = new FormattedText(points[i].label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 9.5, Brushes.DimGray);
                    dc.DrawText(tl, new Avalonia.Point(bx, plotRect.Bottom + 2));
                }
            }
        }

        /// <summary>
        /// Header strips are painted over everything else. Headers within the selection's column or
        /// row range get a tint and a coloured label. The corner box is drawn last, over the
        /// top-left corner.
        /// </summary>
        private void DrawHeaders(DrawingContext dc, List<AxisBand> cols, List<AxisBand> rows, double w, double h)
        {
            var headerFill = new SolidColorBrush(Color.FromRgb(243, 244, 246));
            var selectionHeaderFill = new SolidColorBrush(Color.FromRgb(211, 227, 218));
            var borderPen = new Pen(new SolidColorBrush(Color.FromRgb(209, 213, 219), 1), 1);
            var headerType = MacFontResolver.CreateTypeface("Hiragino Sans", FontStyle.Normal, FontWeight.Normal);

            dc.DrawRectangle(headerFill, null, new Avalonia.Rect(0, 0, w, ColHeaderHeight));
            dc.DrawRectangle(headerFill, null, new Avalonia.Rect(0, 0, RowHeaderWidth, h));

            foreach (var c in cols)
            {
                bool isSel = c.Index >= _owner.SelMinCol && c.Index <= _owner.SelMaxCol;
                Avalonia.Rect head = new(c.Start, 0, c.Size, ColHeaderHeight);
                if (isSel) dc.DrawRectangle(selectionHeaderFill, null, head);
                dc.DrawLine(borderPen, head.TopRight, head.BottomRight);

                // Column letters come from FormulaEvaluator's reference for row 1 with the
                // trailing '1' trimmed.
                var label = new FormattedText(FormulaEvaluator.ToCellReference(1, c.Index).TrimEnd('1'), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, headerType, 11.5, new SolidColorBrush(isSel ? Color.FromRgb(16, 124, 65) : Color.FromRgb(55, 65, 81)));
                dc.DrawText(label, new Avalonia.Point(head.X + (head.Width - label.Width) / 2.0, (head.Height - label.Height) / 2.0));
            }

            foreach (var r in rows)
            {
                bool isSel = r.Index >= _owner.SelMinRow && r.Index <= _owner.SelMaxRow;
                Avalonia.Rect head = new(0, r.Start, RowHeaderWidth, r.Size);
                if (isSel) dc.DrawRectangle(selectionHeaderFill, null, head);
                dc.DrawLine(borderPen, head.BottomLeft, head.BottomRight);

                var label = new FormattedText(r.Index.ToString(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, headerType, 11.0, new SolidColorBrush(isSel ? Color.FromRgb(16, 124, 65) : Color.FromRgb(55, 65, 81)));
                dc.DrawText(label, new Avalonia.Point((RowHeaderWidth - label.Width) / 2.0, head.Y + (head.Height - label.Height) / 2.0));
            }

            dc.DrawLine(borderPen, new Avalonia.Point(0, ColHeaderHeight), new Avalonia.Point(w, ColHeaderHeight));
            dc.DrawLine(borderPen, new Avalonia.Point(RowHeaderWidth, 0), new Avalonia.Point(RowHeaderWidth, h));
            dc.DrawRectangle(headerFill, borderPen, new Avalonia.Rect(0, 0, RowHeaderWidth, ColHeaderHeight));
        }
    }
}
