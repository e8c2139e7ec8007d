/*
 * Holds an in-memory spreadsheet. A worksheet keeps its cells in a dictionary keyed by 1-based
 * (row, column), next to per-sheet layout, view, print and drawing settings. Each cell carries its
 * own value, formula and formatting, and its borders are held as four sides that can be cloned one
 * by one. GetCell is the entry point that creates cells and raises MaxRow and MaxColumn;
 * TryGetCell never creates anything. A sheet Clone copies every cell through the cell Clone, plus
 * the charts, but leaves hidden rows and columns, filters, view and print settings, conditional
 * formats, validations and shapes at their defaults.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Excel;

/// <summary>ワークシート（セル・書式・ビュー・印刷設定・図形・グラフ）</summary>
public sealed class SpreadsheetWorksheetModel
{
    public string Name { get; set; } = "Sheet1";
    /// <summary>キーは (行, 列)。行・列は 1 始まり</summary>
    public Dictionary<(int Row, int Column), SpreadsheetCellModel> Cells { get; set; } = [];
    /// <summary>
    /// MaxRow and MaxColumn grow when GetCell creates a cell beyond them, and code in this type
    /// never lowers them, so after Cells is replaced or emptied they can stay larger than the real
    /// extent.
    /// </summary>
    public int MaxRow { get; set; }
    public int MaxColumn { get; set; }
    public Dictionary<int, double> ColumnWidths { get; set; } = [];
    public Dictionary<int, double> RowHeights { get; set; } = [];
    public HashSet<int> HiddenColumns { get; set; } = [];
    public HashSet<int> HiddenRows { get; set; } = [];
    /// <summary>"A1:B2" 形式の結合範囲</summary>
    public List<string> MergedRanges { get; set; } = [];
    /// <summary>スピル元 "r:c" → スピル先の終端</summary>
    public Dictionary<string, (int EndRow, int EndCol)> SpillRanges { get; set; } = [];
    public int FreezeRow { get; set; }
    public int FreezeColumn { get; set; }
    public string AutoFilterRange { get; set; } = string.Empty;
    public bool ShowGridLines { get; set; } = true;
    /// <summary>
    /// The sheet tab code accepts this with or without a leading # and ignores a value that does
    /// not parse as a color.
    /// </summary>
    public string TabColorHex { get; set; } = string.Empty;
    /// <summary>
    /// The workspace applies this only when it is between 50 and 200; any other value leaves the
    /// grid's current zoom in place.
    /// </summary>
    public int ZoomScalePercent { get; set; } = 100;
    /// <summary>"normal" / "pagebreakpreview" / "pagelayout"</summary>
    public string SheetViewMode { get; set; } = "normal";
    public string PrintArea { get; set; } = string.Empty;
    public int PageScalePercent { get; set; } = 100;
    public bool IsLandscape { get; set; }
    public List<int> ManualColBreaks { get; set; } = [];
    public List<int> ManualRowBreaks { get; set; } = [];
    public List<ConditionalFormattingRuleModel> ConditionalFormattingRules { get; set; } = [];
    public List<DataValidationModel> DataValidations { get; set; } = [];
    public List<SpreadsheetChartModel> Charts { get; set; } = [];
    public List<SpreadsheetShapeModel> Shapes { get; set; } = [];
    /// <summary>既定の列幅（文字数）</summary>
    public double DefaultColumnWidth { get; set; } = 8.43;
    public double DefaultRowHeightPt { get; set; } = 15;

    /// <summary>セルを返す。無ければ作って登録する</summary>
    public SpreadsheetCellModel GetCell(int row, int col)
    {
        // Example: on an empty sheet, GetCell(3, 2) adds the cell and raises MaxRow to 3 and
        // MaxColumn to 2, and a second call returns that same instance. Reading through GetCell
        // therefore also grows the sheet, which is why lookups that must not create a cell use
        // TryGetCell.
        if (!Cells.TryGetValue((row, col), out var cell))
        {
            cell = new SpreadsheetCellModel { Row = row, Column = col };
            Cells[(row, col)] = cell;
            if (row > MaxRow) MaxRow = row;
            if (col > MaxColumn) MaxColumn = col;
        }
        return cell;
    }

    /// <summary>
    /// Returns null for a position without an entry and leaves Cells, MaxRow and MaxColumn
    /// unchanged.
    /// </summary>
    public SpreadsheetCellModel? TryGetCell(int row, int col) => Cells.TryGetValue((row, col), out var cell) ? cell : null;

    /// <summary>シートの複製。セルは書式ごと写し、結合・列幅・行の高さ・ウィンドウ枠の固定・スピル・グラフも写す</summary>
    public SpreadsheetWorksheetModel Clone(string name) => new()
    {
        Name = name,
        MaxRow = MaxRow,
        MaxColumn = MaxColumn,
        Cells = Cells.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
        ColumnWidths = new(ColumnWidths),
        RowHeights = new(RowHeights),
        MergedRanges = new(MergedRanges),
        SpillRanges = new(SpillRanges),
        FreezeRow = FreezeRow,
        FreezeColumn = FreezeColumn,
        Charts = Charts.Select(c => c.Clone()).ToList()
    };

    public void SetCellValue(int row, int col, string value, string formula = "")
    {
        // Going through GetCell creates the cell and grows the extents when needed.
        var cell = GetCell(row, col);
        cell.Value = value;
        // The formula is replaced on every call, so a call without one clears any existing formula
        // from the cell.
        cell.Formula = formula;
    }
}

/// <summary>セル（値・数式・書式）</summary>
public sealed class SpreadsheetCellModel
{
    public int Row { get; set; }
    public int Column { get; set; }
    public string Value { get; set; } = string.Empty;
    /// <summary>先頭の "=" を含む数式</summary>
    public string Formula { get; set; } = string.Empty;
    public string NumberFormat { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string HyperlinkUrl { get; set; } = string.Empty;
    public string FontFamily { get; set; } = string.Empty;
    public double FontSizePt { get; set; } = 11;
    public string TextColorHex { get; set; } = string.Empty;
    public string BackgroundColorHex { get; set; } = string.Empty;
    public string BorderStyle { get; set; } = string.Empty;
    public string SpillOwnerKey { get; set; } = string.Empty;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsUnderline { get; set; }
    public bool IsStrikeThrough { get; set; }
    public bool WrapText { get; set; }
    public bool IsMergedOrigin { get; set; }
    public bool IsMergedChild { get; set; }
    public int MergeAcross { get; set; }
    public int MergeDown { get; set; }
    public TextAlignmentKind Alignment { get; set; }
    public VerticalAlignmentKind VerticalAlignment { get; set; } = VerticalAlignmentKind.Bottom;
    public CellBordersModel Borders { get; set; } = new();

    /// <summary>
    /// MemberwiseClone copies every field. Strings and enums can be shared, but Borders is a
    /// mutable object, so it is cloned to keep border edits on the copy from reaching the source.
    /// </summary>
    public SpreadsheetCellModel Clone() { var copy = (SpreadsheetCellModel)MemberwiseClone(); copy.Borders = Borders.Clone(); return copy; }
}

/// <summary>セル罫線の一辺</summary>
public sealed class CellBorderSideModel
{
    public CellBorderStyleKind Style { get; set; }
    /// <summary>
    /// Stored without a leading #.
    /// </summary>
    public string ColorHex { get; set; } = "000000";

    public CellBorderSideModel Clone() => new() { Style = Style, ColorHex = ColorHex };
}

/// <summary>セル罫線（上下左右）</summary>
public sealed class CellBordersModel
{
    public CellBorderSideModel Left { get; set; } = new();
    public CellBorderSideModel Right { get; set; } = new();
    public CellBorderSideModel Top { get; set; } = new();
    public CellBorderSideModel Bottom { get; set; } = new();

    /// <summary>
    /// Only the styles count, so a side that has a color but style None does not make this true.
    /// </summary>
    public bool HasAny => Left.Style != CellBorderStyleKind.None || Right.Style != CellBorderStyleKind.None
        || Top.Style != CellBorderStyleKind.None || Bottom.Style != CellBorderStyleKind.None;

    /// <summary>
    /// Each side is cloned, so the copy shares no side objects with the source.
    /// </summary>
    public CellBordersModel Clone() => new() { Left = Left.Clone(), Right = Right.Clone(), Top = Top.Clone(), Bottom = Bottom.Clone() };
}

/// <summary>シート上の図形・画像（セルアンカー）</summary>
public sealed class SpreadsheetShapeModel
{
    /// <summary>
    /// The From and To fields name the anchor cells, and each matching offset field moves that
    /// corner inside its cell.
    /// </summary>
    public int FromRow { get; set; }
    public int FromCol { get; set; }
    public int ToRow { get; set; }
    public int ToCol { get; set; }
    public long FromRowOffsetEmu { get; set; }
    public long FromColOffsetEmu { get; set; }
    public long ToRowOffsetEmu { get; set; }
    public long ToColOffsetEmu { get; set; }
    /// <summary>図形グループ内での相対位置・大きさ（0..1）</summary>
    public double RelX { get; set; }
    public double RelY { get; set; }
    /// <summary>
    /// With RelX and RelY at zero, these defaults of 1 make the shape fill its whole group.
    /// </summary>
    public double RelW { get; set; } = 1;
    public double RelH { get; set; } = 1;
    public byte[]? ImageData { get; set; }
    public bool HasFill { get; set; }
    public bool HasOutline { get; set; }
    public string FillColorHex { get; set; } = string.Empty;
    public string OutlineColorHex { get; set; } = string.Empty;
    public double OutlineWidthPt { get; set; } = 0.75;
    /// <summary>"rect" / "ellipse" / "roundRect" など</summary>
    public string PresetGeometry { get; set; } = "rect";
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = string.Empty;
    public double FontSizePt { get; set; } = 11;
    public string TextColorHex { get; set; } = string.Empty;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public TextAlignmentKind TextAlignment { get; set; }
}
