/*
 * Plain data models describing a spreadsheet chart and a pivot table, plus the chart kinds and
 * pivot summary functions they use. Charts locate data and placement by integer rows and columns;
 * pivots name their source and target by strings.
 */
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Models;

/// <summary>
/// XYScatter shares Scatter's underlying value, so the two cannot be told apart at run time.
/// </summary>
public enum OfficeChartKind { Column, Bar, Line, Pie, Scatter, Area, XYScatter = Scatter }
public enum PivotSummaryKind { Sum, Average, Count, Max, Min }

public sealed class SpreadsheetChartModel
{
    public string Title { get; set; } = string.Empty;
    public OfficeChartKind ChartKind { get; set; }
    public int CategoryColumn { get; set; }
    public int ValueColumn { get; set; }
    public int StartRow { get; set; }
    public int EndRow { get; set; }
    public int PositionColumn { get; set; }
    public int PositionRow { get; set; }
    public double Width { get; set; } = 480;
    public double Height { get; set; } = 288;

    /// <summary>
    /// The copy is shallow, but every property is a value type or an immutable string, so the clone
    /// is independent of the original.
    /// </summary>
    public SpreadsheetChartModel Clone() => (SpreadsheetChartModel)MemberwiseClone();
}

public sealed class SpreadsheetPivotModel
{
    public string Name { get; set; } = string.Empty;
    public string SourceRange { get; set; } = string.Empty;
    public string SourceSheet { get; set; } = string.Empty;
    public string TargetSheet { get; set; } = string.Empty;
    public int RowFieldColumn { get; set; }
    public int ValueFieldColumn { get; set; }
    public PivotSummaryKind SummaryKind { get; set; }
}
