/*
 * Carries a placed table as rows of cells, where each cell keeps its rectangle, span, borders and
 * wrapped text lines in page coordinates.
 */
using System.Collections.Generic;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word.Layout;

public sealed class TableLayout : BlockLayout
{
    /// <summary>
    /// Counts only the rows in this page's part of a split table.
    /// </summary>
    public int RowCount { get; set; }
    public int ColumnCount { get; set; }

    public List<List<CellLayout>> Rows { get; set; } = new();
}

public sealed class CellLayout
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Text { get; set; } = string.Empty;
    public string BackgroundColorHex { get; set; } = "FFFFFF";
    public bool IsBold { get; set; }
    public int ColSpan { get; set; } = 1;
    public List<LineLayout> Lines { get; set; } = new();
    public WordTableBordersModel Borders { get; set; } = new();
}
