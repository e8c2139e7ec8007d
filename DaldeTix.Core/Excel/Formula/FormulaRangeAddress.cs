/*
 * Describes a cell or rectangular range, optionally spanning sheets, as inclusive start and end
 * row/column coordinates.
 */
namespace DaldeTix.Core.Excel.Formula;

public readonly record struct FormulaRangeAddress(
    string SheetName,
    string EndSheetName,
    int StartRow,
    int StartCol,
    int EndRow,
    int EndCol)
{
    /// <summary>
    /// A cross-sheet reference is never single-cell, because a non-empty EndSheetName makes this
    /// false even when the coordinates coincide.
    /// </summary>
    public bool IsSingleCell => StartRow == EndRow && StartCol == EndCol && string.IsNullOrEmpty(EndSheetName);
}
