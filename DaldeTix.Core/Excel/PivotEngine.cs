/*
 * Builds a one-level pivot summary from a worksheet. GeneratePivot takes a header row and the data
 * rows beneath it, groups rows by the trimmed text in the row-field column, and collects values
 * from the value-field column. It then reduces each group, and all pooled values, with
 * ComputeAggregation. CreatePivotSheet runs GeneratePivot and lays the result into a new
 * worksheet: title in row 1, headers in row 3, one row per group from row 4, and a total row right
 * after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Excel;

/// <summary>
/// シート行の集計軸・値軸を指定し、リアルピボットテーブル・集計エンジン。
/// </summary>
public sealed class PivotTableResult
{
    public string Title { get; set; } = string.Empty;
    public List<string> Headers { get; set; } = [];
    public List<List<string>> Rows { get; set; } = [];
    public string TotalSummary { get; set; } = string.Empty;
}

public static class PivotEngine
{
    /// <summary>
    /// データシートの集計軸に基づき、ピボットテーブルの集計結果を生成します。
    /// </summary>
    public static PivotTableResult GeneratePivot(SpreadsheetWorksheetModel sheet, SpreadsheetPivotModel pivot)
    {
        PivotTableResult result = new() { Title = $"{pivot.Name} ({pivot.SummaryKind})" };

        // 範囲未指定（UI から作成）ならシートの使用範囲（値のある最初の行～最終行）を集計する
        int firstRow = sheet.Cells.Values.Where(c => c.Value.Length > 0).Select(c => c.Row).DefaultIfEmpty(1).Min();
        // Only row numbers are read from either end of the range, so the column letters do not
        // matter; the grouping and value columns come from the pivot model. For example, data in
        // rows 3 to 10 with MaxRow 10 gives "A3:A10".
        string[] rangeParts = (string.IsNullOrWhiteSpace(pivot.SourceRange) ? $"A{firstRow}:A{sheet.MaxRow}" : pivot.SourceRange).Split(':');
        if (rangeParts.Length != 2)
        {
            return result;
        }

        (int startRow, _) = FormulaEvaluator.ParseCellReference(rangeParts[0]);
        (int endRow, _) = FormulaEvaluator.ParseCellReference(rangeParts[1]);

        // ヘッダー行の検出 (シートの開始行)
        string rowHeader = sheet.GetCell(startRow, pivot.RowFieldColumn).Value;
        string valueHeader = sheet.GetCell(startRow, pivot.ValueFieldColumn).Value;

        result.Headers.Add(string.IsNullOrWhiteSpace(rowHeader) ? "行ラベル" : rowHeader);
        result.Headers.Add($"{pivot.SummaryKind} / {(string.IsNullOrWhiteSpace(valueHeader) ? "集計値" : valueHeader)}");

        // データの収集とグルーピング
        Dictionary<string, List<double>> groups = new();
        // Data starts one row below the header and endRow is inclusive; if endRow is not past
        // startRow, no groups are made.
        for (int r = startRow + 1; r <= endRow; r++)
        {
            string rowLabel = sheet.GetCell(r, pivot.RowFieldColumn).Value.Trim();
            if (string.IsNullOrEmpty(rowLabel))
            {
                continue;
            }

            string rawValue = sheet.GetCell(r, pivot.ValueFieldColumn).Value;
            // Parsing uses the invariant culture with NumberStyles.Any, so "1,234.5" becomes
            // 1234.5; on failure val is 0.
            bool parsed = double.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double val);
            // The group is created before the value check, so a label whose values are all blank
            // or non-numeric still appears, with an aggregate of 0.
            if (!groups.TryGetValue(rowLabel, out List<double>? list))
            {
                list = [];
                groups[rowLabel] = list;
            }
            // 空白は集計しない。個数は Excel と同じく文字列も数える
            if (parsed || (pivot.SummaryKind == PivotSummaryKind.Count && !string.IsNullOrWhiteSpace(rawValue)))
            {
                // For Count, non-numeric text adds the 0 left by the failed parse; only the
                // entry's presence matters.
                list.Add(val);
            }
        }

        // 各グループの集計
        List<double> allValues = [];
        foreach (KeyValuePair<string, List<double>> kvp in groups.OrderBy(k => k.Key))
        {
            double computed = ComputeAggregation(kvp.Value, pivot.SummaryKind);
            // The total is computed over the pooled raw values, not the group results: with groups
            // [2, 4] and [6], Average gives 3 and 6 per group but 4 in total.
            allValues.AddRange(kvp.Value);

            // N2 adds thousands separators and two decimals, so a Count of 3 is shown as "3.00".
            result.Rows.Add([kvp.Key, computed.ToString("N2", CultureInfo.InvariantCulture)]);
        }

        // 総計の計算
        double totalAgg = ComputeAggregation(allValues, pivot.SummaryKind);
        result.TotalSummary = totalAgg.ToString("N2", CultureInfo.InvariantCulture);

        return result;
    }

    /// <summary>
    /// ピボット結果に基づいて、ピボット表シートを構築して返します。
    /// </summary>
    public static SpreadsheetWorksheetModel CreatePivotSheet(SpreadsheetWorksheetModel sourceSheet, SpreadsheetPivotModel pivot)
    {
        PivotTableResult res = GeneratePivot(sourceSheet, pivot);
        SpreadsheetWorksheetModel pivotSheet = new() { Name = string.IsNullOrWhiteSpace(pivot.TargetSheet) ? "Pivot_" + sourceSheet.Name : pivot.TargetSheet };

        pivotSheet.SetCellValue(1, 1, res.Title, "");
        pivotSheet.GetCell(1, 1).IsBold = true;

        // ヘッダー
        for (int i = 0; i < res.Headers.Count; i++)
        {
            SpreadsheetCellModel cell = pivotSheet.GetCell(3, i + 1);
            cell.Value = res.Headers[i];
            cell.IsBold = true;
            cell.BackgroundColorHex = "E0E8F5";
        }

        // データ行
        int rowIdx = 4;
        foreach (List<string> row in res.Rows)
        {
            for (int colIdx = 0; colIdx < row.Count; colIdx++)
            {
                pivotSheet.SetCellValue(rowIdx, colIdx + 1, row[colIdx], "");
            }
            rowIdx++;
        }

        // 総計行
        SpreadsheetCellModel totalLabelCell = pivotSheet.GetCell(rowIdx, 1);
        totalLabelCell.Value = "総計";
        totalLabelCell.IsBold = true;

        SpreadsheetCellModel totalValCell = pivotSheet.GetCell(rowIdx, 2);
        totalValCell.Value = res.TotalSummary;
        totalValCell.IsBold = true;
        totalValCell.BackgroundColorHex = "D0E0F0";

        return pivotSheet;
    }

    private static double ComputeAggregation(List<double> numbers, PivotSummaryKind kind)
    {
        // An empty list yields 0 for every kind, which also keeps Average, Max and Min from
        // throwing on an empty sequence; unknown kinds fall back to Sum.
        if (numbers.Count == 0)
        {
            return 0.0;
        }

        return kind switch
        {
            PivotSummaryKind.Sum => numbers.Sum(),
            PivotSummaryKind.Average => numbers.Average(),
            PivotSummaryKind.Count => numbers.Count,
            PivotSummaryKind.Max => numbers.Max(),
            PivotSummaryKind.Min => numbers.Min(),
            _ => numbers.Sum(),
        };
    }
}
