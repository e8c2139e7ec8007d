/*
 * Wraps a worksheet model and rectangular blocks of its cells as late-bound objects for a VBA
 * interpreter. Script calls arrive as member or method names, matched without regard to case by
 * upper-casing, and are turned into reads and writes on SpreadsheetWorksheetModel cells. A
 * worksheet hands out ranges through Range, Cells, Rows, Columns and UsedRange. A range reads
 * cells as numbers, booleans or text, writes values or formulas, formats, merges, copies, searches
 * and navigates. The axis collection splits a range into one-row or one-column ranges. All objects
 * share one VbaRuntime, which supplies the workbook for sheet indexes and formula evaluation and
 * holds the active range, and ranges keep only coordinates, so every read sees the live sheet.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Core.Services;

namespace DaldeTix.Core.VBA;

/// <summary>表示 Excel.Worksheet 对象包装器。</summary>
public sealed class VbaWorksheet : IVbaObject
{
    /// <summary>
    /// Shared with every range this sheet creates; its Workbook can be null, and Index, Activate,
    /// Select and Delete handle that case.
    /// </summary>
    private readonly VbaRuntime _runtime;

    /// <summary>底层工作表模型。</summary>
    public SpreadsheetWorksheetModel Sheet { get; }

    public VbaWorksheet(VbaRuntime runtime, SpreadsheetWorksheetModel sheet)
    {
        _runtime = runtime;
        Sheet = sheet;
    }

    /// <summary>
    /// Cells, Rows and Columns all give the block from A1 to the sheet's MaxRow and MaxColumn,
    /// clamped to at least 1, so an empty sheet still yields A1. Index is IndexOf plus 1, so a
    /// sheet missing from the list gives 0 and no workbook gives 1. Unknown names throw.
    /// </summary>
    public object GetMember(string name) => name.ToUpperInvariant() switch
    {
        "NAME" => Sheet.Name,
        "INDEX" => (_runtime.Workbook is { } wb ? wb.Worksheets.IndexOf(Sheet) : 0) + 1,
        "CELLS" => new VbaRange(_runtime, Sheet, 1, 1, Math.Max(1, Sheet.MaxRow), Math.Max(1, Sheet.MaxColumn)),
        "ROWS" => new VbaRange(_runtime, Sheet, 1, 1, Math.Max(1, Sheet.MaxRow), Math.Max(1, Sheet.MaxColumn)),
        "COLUMNS" => new VbaRange(_runtime, Sheet, 1, 1, Math.Max(1, Sheet.MaxRow), Math.Max(1, Sheet.MaxColumn)),
        "USEDRANGE" => ComputeUsedRange(),
        _ => throw new VbaRuntimeException("Unknown Worksheet member: " + name)
    };

    /// <summary>
    /// Only Name is writable; any other name is ignored without error.
    /// </summary>
    public void SetMember(string name, object? value)
    {
        if (name.Equals("Name", StringComparison.OrdinalIgnoreCase))
        {
            Sheet.Name = VbaValueHelper.ToStr(value);
        }
    }

    public object? InvokeMethod(string name, List<object?> args)
    {
        switch (name.ToUpperInvariant())
        {
            case "RANGE":
                {
                    // Two arguments, as in Range(cell1, cell2), go to the runtime's
                    // GetRangeFromArgs; otherwise one address string is used, and A1 when there
                    // are no arguments.
                    if (args.Count >= 2)
                    {
                        return _runtime.GetRangeFromArgs(args[0], args[1], Sheet);
                    }
                    var addr = args.Count > 0 ? VbaValueHelper.ToStr(args[0]) : "A1";
                    return _runtime.GetRange(addr, Sheet);
                }
            case "CELLS":
                {
                    if (args.Count >= 2)
                    {
                        // Each index is clamped to at least 1, so Cells(0, 5) gives row 1, column
                        // 5. With fewer than two arguments the whole sheet block is returned.
                        int r = Math.Max(1, VbaValueHelper.ToInt(args[0]));
                        int c = Math.Max(1, VbaValueHelper.ToInt(args[1]));
                        return new VbaRange(_runtime, Sheet, r, c, r, c);
                    }
                    return new VbaRange(_runtime, Sheet, 1, 1, Math.Max(1, Sheet.MaxRow), Math.Max(1, Sheet.MaxColumn));
                }
            case "ROWS":
                {
                    if (args.Count > 0)
                    {
                        int r = Math.Max(1, VbaValueHelper.ToInt(args[0]));
                        // Rows(n) is the full-width row n, from column 1 to the sheet's MaxColumn.
                        return new VbaRange(_runtime, Sheet, r, 1, r, Math.Max(1, Sheet.MaxColumn));
                    }
                    return GetMember("Rows");
                }
            case "COLUMNS":
                {
                    if (args.Count > 0)
                    {
                        int c;
                        // A column given as letters gets "1" appended to form a cell reference, so
                        // "C" is parsed as "C1", and the second tuple item is taken as the column.
                        if (args[0] is string s) c = FormulaEvaluator.ParseCellReference(s + "1").Item2;
                        else c = Math.Max(1, VbaValueHelper.ToInt(args[0]));
                        return new VbaRange(_runtime, Sheet, 1, c, Math.Max(1, Sheet.MaxRow), c);
                    }
                    return GetMember("Columns");
                }
            case "ACTIVATE":
            case "SELECT":
                // Only moves the workbook's ActiveSheetIndex; nothing changes without a workbook
                // or when the sheet is not in its list.
                if (_runtime.Workbook is { } wb)
                {
                    int idx = wb.Worksheets.IndexOf(Sheet);
                    if (idx >= 0) wb.ActiveSheetIndex = idx;
                }
                return null;
            case "DELETE":
                // The last remaining sheet is never removed, and nothing happens without a
                // workbook.
                if (_runtime.Workbook is { } wb2 && wb2.Worksheets.Count > 1)
                {
                    wb2.Worksheets.Remove(Sheet);
                }
                return null;
            default:
                throw new VbaRuntimeException("Unknown Worksheet method: " + name);
        }
    }

    /// <summary>
    /// Bounding box of cells with a non-empty value or formula; cells with only formatting do not
    /// count. Values at B3 and D2 give rows 2..3 and columns 2..4, i.e. B2:D3. An empty sheet gives
    /// A1.
    /// </summary>
    private VbaRange ComputeUsedRange()
    {
        var filled = Sheet.Cells.Values.Where(c => !string.IsNullOrEmpty(c.Value) || !string.IsNullOrEmpty(c.Formula)).ToList();
        if (filled.Count == 0) return new VbaRange(_runtime, Sheet, 1, 1, 1, 1);
        int minR = filled.Min(c => c.Row), maxR = filled.Max(c => c.Row);
        int minC = filled.Min(c => c.Column), maxC = filled.Max(c => c.Column);
        return new VbaRange(_runtime, Sheet, minR, minC, maxR, maxC);
    }

    /// <summary>
    /// Lets a worksheet used as a plain value read and write its name.
    /// </summary>
    public object? GetDefaultValue() => Sheet.Name;
    public void SetDefaultValue(object? value) => Sheet.Name = VbaValueHelper.ToStr(value);
}

/// <summary>表示 Excel.Range 对象包装器。</summary>
public sealed class VbaRange : IVbaObject, IEnumerable<VbaRange>
{
    /// <summary>
    /// Stored so ranges derived from this one, and the axis collection via Runtime, use the same
    /// runtime.
    /// </summary>
    private readonly VbaRuntime _runtime;

    /// <summary>底层工作表。</summary>
    public SpreadsheetWorksheetModel Sheet { get; }

    /// <summary>起始行（1-based）。</summary>
    public int StartRow { get; }
    /// <summary>起始列（1-based）。</summary>
    public int StartCol { get; }
    /// <summary>结束行。</summary>
    public int EndRow { get; }
    /// <summary>结束列。</summary>
    public int EndCol { get; }

    /// <summary>
    /// Never below 1; the constructor already keeps each start at or before its end.
    /// </summary>
    public int RowCount => Math.Max(1, EndRow - StartRow + 1);
    public int ColCount => Math.Max(1, EndCol - StartCol + 1);
    public bool IsSingleCell => StartRow == EndRow && StartCol == EndCol;

    internal VbaRuntime Runtime => _runtime;

    public VbaRange(VbaRuntime runtime, SpreadsheetWorksheetModel sheet, int startRow, int startCol, int endRow, int endCol)
    {
        _runtime = runtime;
        Sheet = sheet;
        // Reversed corners are swapped and every bound clamped to at least 1: (5, 0, 2, 3) becomes
        // rows 2..5 and columns 1..3.
        StartRow = Math.Max(1, Math.Min(startRow, endRow));
        StartCol = Math.Max(1, Math.Min(startCol, endCol));
        EndRow = Math.Max(1, Math.Max(startRow, endRow));
        EndCol = Math.Max(1, Math.Max(startCol, endCol));
    }

    public object? GetValue()
    {
        // A missing or empty cell gives null; otherwise the text is tried as an invariant-culture
        // number with NumberStyles.Any, so "1,000" becomes 1000, then as a bool, so "TRUE" becomes
        // true, and only then returned as a string.
        if (IsSingleCell)
        {
            var cell = Sheet.TryGetCell(StartRow, StartCol);
            if (cell is null || string.IsNullOrEmpty(cell.Value)) return null;
            if (double.TryParse(cell.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
            if (bool.TryParse(cell.Value, out var b)) return b;
            return cell.Value;
        }
        // A block gives a 1-based rows-by-columns array. Unlike the single-cell case there is no
        // bool parsing here, so "TRUE" stays text; empty cells stay null.
        var arr = new VbaArray(new VbaArray.DimBound(1, RowCount), new VbaArray.DimBound(1, ColCount));
        for (int r = 0; r < RowCount; r++)
            for (int c = 0; c < ColCount; c++)
            {
                var cell = Sheet.TryGetCell(StartRow + r, StartCol + c);
                object? val = null;
                if (cell is not null && !string.IsNullOrEmpty(cell.Value))
                {
                    val = double.TryParse(cell.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : cell.Value;
                }
                arr.SetValue(val, r + 1, c + 1);
            }
        return arr;
    }

    public void SetValue(object? val)
    {
        // A 2D array is laid from its lower bounds onto the top-left cell and stops at the smaller
        // of the array and the range, so a 2x2 array into a 3x3 range leaves the third row and
        // column untouched.
        val = VbaValueHelper.Unwrap(val);
        if (val is VbaArray arr && arr.Rank == 2)
        {
            int lo1 = arr.GetLBound(1), hi1 = arr.GetUBound(1);
            int lo2 = arr.GetLBound(2), hi2 = arr.GetUBound(2);
            for (int r = 0; r < RowCount && lo1 + r <= hi1; r++)
                for (int c = 0; c < ColCount && lo2 + c <= hi2; c++)
                {
                    var cellVal = arr.GetValue(lo1 + r, lo2 + c);
                    WriteSingleCell(StartRow + r, StartCol + c, cellVal);
                }
        }
        else if (val is VbaArray vec && vec.Rank == 1)
        {
            // A 1D array is treated as one row and repeated on every row of the range: Array(1, 2)
            // into A1:C2 writes 1 and 2 to columns A and B of both rows and leaves column C as it
            // was.
            int lo = vec.GetLBound(1), hi = vec.GetUBound(1);
            for (int r = StartRow; r <= EndRow; r++)
                for (int c = 0; c < ColCount && lo + c <= hi; c++)
                    WriteSingleCell(r, StartCol + c, vec.GetValue(lo + c));
        }
        else
        {
            // Any other value, including null, is written to every cell.
            for (int r = StartRow; r <= EndRow; r++)
                for (int c = StartCol; c <= EndCol; c++)
                    WriteSingleCell(r, c, val);
        }
    }

    /// <summary>
    /// All writes go through text; a leading "=" marks a formula.
    /// </summary>
    private void WriteSingleCell(int row, int col, object? val)
    {
        string str = VbaValueHelper.ToStr(val);
        if (str.StartsWith('='))
        {
            // The formula is stored first with an empty value, then the cell's value is replaced
            // by the result evaluated at this row and column.
            Sheet.SetCellValue(row, col, string.Empty, str);
            Sheet.GetCell(row, col).Value = FormulaEvaluator.Evaluate(str, Sheet, _runtime.Workbook, row, col);
        }
        else
        {
            Sheet.SetCellValue(row, col, str);
        }
        // Growing MaxRow and MaxColumn keeps later sheet-wide blocks, EntireRow, EntireColumn and
        // End scanning limits wide enough to include this cell.
        Sheet.MaxRow = Math.Max(Sheet.MaxRow, row);
        Sheet.MaxColumn = Math.Max(Sheet.MaxColumn, col);
    }

    public object? GetMember(string name)
    {
        string key = name.ToUpperInvariant();
        switch (key)
        {
            case "VALUE":
            case "VALUE2":
                // Value and Value2 are read the same way.
                return GetValue();
            case "TEXT":
            {
                // Text formats only the top-left cell's stored value with its number format; a
                // missing cell gives an empty string.
                var cell = Sheet.TryGetCell(StartRow, StartCol);
                if (cell != null)
                {
                    return CellFormatter.FormatValue(cell.Value, cell.NumberFormat);
                }
                return string.Empty;
            }
            case "FORMULA":
            {
                var cell = Sheet.TryGetCell(StartRow, StartCol);
                // Returns the formula when there is one, else the plain value.
                return cell != null ? (string.IsNullOrEmpty(cell.Formula) ? cell.Value : cell.Formula) : string.Empty;
            }
            case "NUMBERFORMAT":
                return Sheet.GetCell(StartRow, StartCol).NumberFormat;
            // Row and Column report the top-left corner only.
            case "ROW":
                return StartRow;
            case "COLUMN":
                return StartCol;
            case "COUNT":
            case "COUNTLARGE":
                // Number of cells, so B2:D4 gives 9.
                return RowCount * ColCount;
            case "ADDRESS":
                {
                    // Absolute A1 style, e.g. "$B$2" for one cell and "$B$2:$D$4" for a block.
                    string a1 = FormatAbsAddr(StartRow, StartCol);
                    if (!IsSingleCell)
                    {
                        a1 += ":" + FormatAbsAddr(EndRow, EndCol);
                    }
                    return a1;
                }
            case "FONT":
                return new VbaRangeFont(this);
            case "INTERIOR":
                return new VbaRangeInterior(this);
            case "BORDERS":
                return new VbaRangeBorders(this);
            case "ROWS":
                return new VbaRangeAxisCollection(this, isRows: true);
            case "COLUMNS":
                return new VbaRangeAxisCollection(this, isRows: false);
            case "ENTIREROW":
                // EntireRow spans column 1 to at least column 15 or the sheet's MaxColumn,
                // whichever is larger; EntireColumn spans row 1 to at least row 50 or MaxRow.
                return new VbaRange(_runtime, Sheet, StartRow, 1, EndRow, Math.Max(15, Sheet.MaxColumn));
            case "ENTIRECOLUMN":
                return new VbaRange(_runtime, Sheet, 1, StartCol, Math.Max(50, Sheet.MaxRow), EndCol);
            case "WRAPTEXT":
                return Sheet.GetCell(StartRow, StartCol).WrapText;
            case "HORIZONTALALIGNMENT":
            {
                var cell = Sheet.GetCell(StartRow, StartCol);
                // Only Center and Right have their own codes; every other alignment is reported as
                // left.
                int xlAlign = cell.Alignment switch
                {
                    TextAlignmentKind.Center => -4108, // xlCenter
                    TextAlignmentKind.Right => -4152,  // xlRight
                    _ => -4131                          // xlLeft
                };
                return xlAlign;
            }
            default:
                throw new VbaRuntimeException("Unknown Range member: " + name);
        }
    }

    public void SetMember(string name, object? value)
    {
        string key = name.ToUpperInvariant();
        switch (key)
        {
            case "VALUE":
            case "VALUE2":
                SetValue(value);
                break;
            case "FORMULA":
            {
                string formula = VbaValueHelper.ToStr(value);
                // Each cell gets the same text without reference shifting. Non-formula text is
                // stored as the value with the formula cleared. Unlike WriteSingleCell, this path
                // leaves MaxRow and MaxColumn unchanged.
                for (int r = StartRow; r <= EndRow; r++)
                    for (int c = StartCol; c <= EndCol; c++)
                    {
                        var cell = Sheet.GetCell(r, c);
                        cell.Formula = formula.StartsWith('=') ? formula : string.Empty;
                        cell.Value = formula.StartsWith('=') ? FormulaEvaluator.Evaluate(formula, Sheet, _runtime.Workbook, r, c) : formula;
                    }
                break;
            }
            case "NUMBERFORMAT":
                ForEachCell(c => c.NumberFormat = VbaValueHelper.ToStr(value));
                break;
            case "WRAPTEXT":
                ForEachCell(c => c.WrapText = VbaValueHelper.ToBool(value));
                break;
            case "HORIZONTALALIGNMENT":
                {
                    int align = VbaValueHelper.ToInt(value);
                    // Codes other than the two listed map to Left.
                    var kind = align switch
                    {
                        -4108 => TextAlignmentKind.Center,
                        -4152 => TextAlignmentKind.Right,
                        _ => TextAlignmentKind.Left
                    };
                    ForEachCell(c => c.Alignment = kind);
                    break;
                }
        }
    }

    public object? InvokeMethod(string name, List<object?> args)
    {
        string key = name.ToUpperInvariant();
        switch (key)
        {
            case "OFFSET":
                {
                    // A missing or VbaMissingValue argument counts as 0. Both corners move, and
                    // the constructor clamps at 1, so B2:C3 offset by -2 rows lands on rows 0..1
                    // and collapses to row 1 alone.
                    int rowOff = args.Count > 0 && args[0] is not VbaMissingValue ? VbaValueHelper.ToInt(args[0]) : 0;
                    int colOff = args.Count > 1 && args[1] is not VbaMissingValue ? VbaValueHelper.ToInt(args[1]) : 0;
                    return new VbaRange(_runtime, Sheet, StartRow + rowOff, StartCol + colOff, EndRow + rowOff, EndCol + colOff);
                }
            case "RESIZE":
                {
                    // Keeps the top-left corner; a missing argument keeps the current size and
                    // counts below 1 become 1.
                    int rc = args.Count > 0 && args[0] is not VbaMissingValue ? Math.Max(1, VbaValueHelper.ToInt(args[0])) : RowCount;
                    int cc = args.Count > 1 && args[1] is not VbaMissingValue ? Math.Max(1, VbaValueHelper.ToInt(args[1])) : ColCount;
                    return new VbaRange(_runtime, Sheet, StartRow, StartCol, StartRow + rc - 1, StartCol + cc - 1);
                }
            case "CELLS":
                if (args.Count >= 2)
                {
                    // Relative to this range, so Cells(1, 1) is its top-left cell; indexes may
                    // point outside the range. With fewer than two arguments the range itself is
                    // returned.
                    int r = StartRow + VbaValueHelper.ToInt(args[0]) - 1;
                    int c = StartCol + VbaValueHelper.ToInt(args[1]) - 1;
                    return new VbaRange(_runtime, Sheet, r, c, r, c);
                }
                return this;
            case "END":
                {
                    // With no direction argument, End scans downward.
                    int dir = args.Count > 0 ? VbaValueHelper.ToInt(args[0]) : -4121; // xlDown
                    return NavigateEnd(dir);
                }
            case "CLEAR":
                // Clear resets content, colours, bold and borders, but not italic; ClearFormats
                // below also resets italic. Neither touches NumberFormat, WrapText or alignment.
                ForEachCell(c => { c.Value = string.Empty; c.Formula = string.Empty; c.BackgroundColorHex = string.Empty; c.TextColorHex = string.Empty; c.IsBold = false; c.Borders = new CellBordersModel(); });
                return null;
            case "CLEARCONTENTS":
                ForEachCell(c => { c.Value = string.Empty; c.Formula = string.Empty; });
                return null;
            case "CLEARFORMATS":
                ForEachCell(c => { c.BackgroundColorHex = string.Empty; c.TextColorHex = string.Empty; c.IsBold = false; c.IsItalic = false; c.Borders = new CellBordersModel(); });
                return null;
            case "MERGE":
                // Single cells are left alone. The reference is recorded once, and the top-left
                // cell gets the extent: B2:D3 gives MergeAcross 2 and MergeDown 1. Other cells in
                // the block are not marked here.
                if (RowCount > 1 || ColCount > 1)
                {
                    string rangeRef = FormulaEvaluator.ToCellReference(StartRow, StartCol) + ":" + FormulaEvaluator.ToCellReference(EndRow, EndCol);
                    if (!Sheet.MergedRanges.Contains(rangeRef)) Sheet.MergedRanges.Add(rangeRef);
                    var cell = Sheet.GetCell(StartRow, StartCol);
                    cell.IsMergedOrigin = true;
                    cell.MergeAcross = ColCount - 1;
                    cell.MergeDown = RowCount - 1;
                }
                return null;
            case "UNMERGE":
                // Removes only an entry whose text matches this range's reference exactly, then
                // clears merge flags on every cell of the range.
                Sheet.MergedRanges.Remove(FormulaEvaluator.ToCellReference(StartRow, StartCol) + ":" + FormulaEvaluator.ToCellReference(EndRow, EndCol));
                ForEachCell(c => { c.IsMergedOrigin = false; c.IsMergedChild = false; c.MergeAcross = 0; c.MergeDown = 0; });
                return null;
            case "COPY":
                // Runs only when the first argument is a range; anything else returns null without
                // copying.
                if (args.Count > 0 && args[0] is VbaRange destRange)
                {
                    CopyTo(destRange);
                }
                return null;
            case "FIND":
            {
                // Calling Find with no arguments searches for the empty string, which matches the
                // first existing cell.
                string findWhat = args.Count > 0 ? VbaValueHelper.ToStr(args[0]) : string.Empty;
                return FindCell(findWhat);
            }
            case "SELECT":
            case "ACTIVATE":
                // Only records the runtime's active range; the active sheet does not change.
                _runtime.ActiveRange = this;
                return null;
            case "AUTOFIT":
                return null;
            case "ROWS":
            {
                var coll = new VbaRangeAxisCollection(this, isRows: true);
                // With an index, Rows(n) or Columns(n) return one line through the collection's
                // Item; without one, the collection itself.
                return args.Count > 0 ? coll.InvokeMethod("Item", args) : coll;
            }
            case "COLUMNS":
            {
                var coll = new VbaRangeAxisCollection(this, isRows: false);
                return args.Count > 0 ? coll.InvokeMethod("Item", args) : coll;
            }
            default:
                throw new VbaRuntimeException("Unknown Range method: " + name);
        }
    }

    /// <summary>
    /// Ctrl+arrow style movement from the top-left cell, always returning a single cell. From a
    /// filled cell with a filled neighbour it goes to the end of that run; otherwise it skips empty
    /// cells to the next filled one. With values in A1:A5 and A10, A1 goes down to A5 and A5 goes
    /// down to A10. Unknown directions return this range unchanged.
    /// </summary>
    private VbaRange NavigateEnd(int direction)
    {
        bool HasVal(int rr, int cc) => !string.IsNullOrEmpty(Sheet.TryGetCell(rr, cc)?.Value);
        int r = StartRow, c = StartCol;
        // Scanning stops at least at row 200 and column 50, or 10 past the sheet's used extent
        // when larger.
        int maxR = Math.Max(Sheet.MaxRow + 10, 200), maxC = Math.Max(Sheet.MaxColumn + 10, 50);

        switch (direction)
        {
            case -4121: // xlDown
                {
                    int target = r + 1;
                    if (HasVal(r, c) && HasVal(target, c))
                    {
                        while (target <= maxR && HasVal(target, c)) target++;
                        return new VbaRange(_runtime, Sheet, target - 1, c, target - 1, c);
                    }
                    while (target <= maxR && !HasVal(target, c)) target++;
                    // When no filled cell is found below, the result falls back to the larger of
                    // the current row and MaxRow.
                    int result = target <= maxR ? target : Math.Max(r, Sheet.MaxRow);
                    return new VbaRange(_runtime, Sheet, result, c, result, c);
                }
            case -4162: // xlUp
                {
                    int target = r - 1;
                    if (HasVal(r, c) && target >= 1 && HasVal(target, c))
                    {
                        while (target >= 1 && HasVal(target, c)) target--;
                        return new VbaRange(_runtime, Sheet, target + 1, c, target + 1, c);
                    }
                    while (target >= 1 && !HasVal(target, c)) target--;
                    // With nothing filled above, target reaches 0 and is clamped to row 1.
                    int result = Math.Max(1, target);
                    return new VbaRange(_runtime, Sheet, result, c, result, c);
                }
            case -4161: // xlToRight
                {
                    int target = c + 1;
                    if (HasVal(r, c) && HasVal(r, target))
                    {
                        while (target <= maxC && HasVal(r, target)) target++;
                        return new VbaRange(_runtime, Sheet, r, target - 1, r, target - 1);
                    }
                    while (target <= maxC && !HasVal(r, target)) target++;
                    int result = target <= maxC ? target : Math.Max(c, Sheet.MaxColumn);
                    return new VbaRange(_runtime, Sheet, r, result, r, result);
                }
            case -4159: // xlToLeft
                {
                    int target = c - 1;
                    if (HasVal(r, c) && target >= 1 && HasVal(r, target))
                    {
                        while (target >= 1 && HasVal(r, target)) target--;
                        return new VbaRange(_runtime, Sheet, r, target + 1, r, target + 1);
                    }
                    while (target >= 1 && !HasVal(r, target)) target--;
                    // Same clamp as xlUp, but for column 1.
                    int result = Math.Max(1, target);
                    return new VbaRange(_runtime, Sheet, r, result, r, result);
                }
        }
        return this;
    }

    /// <summary>
    /// Copies the source's full size starting at the destination's top-left, whatever size the
    /// destination has. Formula text and the stored value are copied as they are, without
    /// re-evaluation; alignment, wrap and merge data are not copied.
    /// </summary>
    private void CopyTo(VbaRange dest)
    {
        for (int i = 0; i < RowCount; i++)
            for (int j = 0; j < ColCount; j++)
            {
                // 源为空时按空单元格复制（不在源表中新建单元格）
                var src = Sheet.TryGetCell(StartRow + i, StartCol + j) ?? new SpreadsheetCellModel();
                var dst = dest.Sheet.GetCell(dest.StartRow + i, dest.StartCol + j);
                dst.Value = src.Value;
                dst.Formula = src.Formula;
                dst.NumberFormat = src.NumberFormat;
                dst.BackgroundColorHex = src.BackgroundColorHex;
                dst.TextColorHex = src.TextColorHex;
                dst.IsBold = src.IsBold;
                dst.IsItalic = src.IsItalic;
                // Borders go through Clone rather than by assigning the same reference.
                dst.Borders = src.Borders.Clone();
            }
    }

    /// <summary>
    /// Scans row by row and returns the first cell whose value contains the text, ignoring case;
    /// null when nothing matches.
    /// </summary>
    private VbaRange? FindCell(string findWhat)
    {
        for (int r = StartRow; r <= EndRow; r++)
            for (int c = StartCol; c <= EndCol; c++)
            {
                var cell = Sheet.TryGetCell(r, c);
                if (cell is not null && cell.Value.Contains(findWhat, StringComparison.OrdinalIgnoreCase))
                    return new VbaRange(_runtime, Sheet, r, c, r, c);
            }
        return null;
    }

    /// <summary>
    /// Visits every cell of the range row by row through GetCell; the formatting setters and the
    /// clear and unmerge methods all rely on it.
    /// </summary>
    public void ForEachCell(Action<SpreadsheetCellModel> action)
    {
        for (int r = StartRow; r <= EndRow; r++)
            for (int c = StartCol; c <= EndCol; c++)
                action(Sheet.GetCell(r, c));
    }

    /// <summary>
    /// Splits the reference at the first non-letter, so "B12" becomes "$B$12".
    /// </summary>
    private static string FormatAbsAddr(int row, int col)
    {
        string addr = FormulaEvaluator.ToCellReference(row, col);
        int i = 0;
        while (i < addr.Length && char.IsLetter(addr[i])) i++;
        return "$" + addr[..i] + "$" + addr[i..];
    }

    /// <summary>
    /// Lets bare uses of a range read or assign through GetValue and SetValue.
    /// </summary>
    public object? GetDefaultValue() => GetValue();
    public void SetDefaultValue(object? value) => SetValue(value);

    /// <summary>
    /// Yields each cell as a single-cell range in row-major order: A1:B2 gives A1, B1, A2, B2.
    /// </summary>
    public IEnumerator<VbaRange> GetEnumerator()
    {
        for (int r = StartRow; r <= EndRow; r++)
            for (int c = StartCol; c <= EndCol; c++)
                yield return new VbaRange(_runtime, Sheet, r, c, r, c);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Range.Rows 或 Range.Columns 集合。</summary>
public sealed class VbaRangeAxisCollection : IVbaObject, IEnumerable<VbaRange>
{
    /// <summary>
    /// Holds only the parent, so counts and items are computed from the parent's coordinates on
    /// each call.
    /// </summary>
    private readonly VbaRange _parent;
    private readonly bool _isRows;

    public VbaRangeAxisCollection(VbaRange parent, bool isRows)
    {
        _parent = parent;
        _isRows = isRows;
    }

    /// <summary>
    /// Only Count is supported; any other name gives null instead of throwing.
    /// </summary>
    public object GetMember(string name) => name.Equals("Count", StringComparison.OrdinalIgnoreCase)
        ? (_isRows ? _parent.RowCount : _parent.ColCount)
        : null!;

    /// <summary>
    /// Every write is ignored.
    /// </summary>
    public void SetMember(string name, object value) { }

    public object InvokeMethod(string name, List<object?> args)
    {
        if (name.Equals("Item", StringComparison.OrdinalIgnoreCase) && args.Count > 0)
        {
            // Item(n) is 1-based relative to the parent and clamped to at least 1, but not limited
            // to the parent's size: Rows(5) of A1:C2 gives A5:C5. Other names, or no arguments,
            // give null.
            int idx = Math.Max(1, VbaValueHelper.ToInt(args[0]));
            if (_isRows)
            {
                int row = _parent.StartRow + idx - 1;
                return new VbaRange(RuntimeFromParent(), _parent.Sheet, row, _parent.StartCol, row, _parent.EndCol);
            }
            else
            {
                int col = _parent.StartCol + idx - 1;
                return new VbaRange(RuntimeFromParent(), _parent.Sheet, _parent.StartRow, col, _parent.EndRow, col);
            }
        }
        return null!;
    }

    private VbaRuntime RuntimeFromParent() => _parent.Runtime;

    /// <summary>
    /// The collection is its own default value, and assigning to it has no effect.
    /// </summary>
    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }

    public IEnumerator<VbaRange> GetEnumerator()
    {
        // Rows keep the parent's column span and columns keep its row span.
        if (_isRows)
        {
            for (int r = _parent.StartRow; r <= _parent.EndRow; r++)
                yield return new VbaRange(RuntimeFromParent(), _parent.Sheet, r, _parent.StartCol, r, _parent.EndCol);
        }
        else
        {
            for (int c = _parent.StartCol; c <= _parent.EndCol; c++)
                yield return new VbaRange(RuntimeFromParent(), _parent.Sheet, _parent.StartRow, c, _parent.EndRow, c);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
