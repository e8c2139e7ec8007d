/*
 * Checks that PivotEngine groups a source sheet by one column and summarizes another.
 * CreatePivotSheet builds a whole result sheet from a pivot set up with only a source sheet and
 * column numbers. GeneratePivot returns the grouped rows and the grand total directly, and here it
 * shows how blank and text values enter each summary kind.
 */
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Tests;

public class PivotTests
{
    [Fact]
    public void CreatePivotSheet_AsTheUiMakesIt_SumsTheSourceSheet()
    {
        var sheet = new SpreadsheetWorksheetModel { Name = "Sales" };
        string[,] data = { { "Region", "Amount" }, { "East", "10" }, { "West", "5" }, { "East", "2.5" } };
        for (int r = 0; r < 4; r++)
        {
            sheet.SetCellValue(r + 2, 1, data[r, 0]); // 見出しが 2 行目から始まる表
            sheet.SetCellValue(r + 2, 2, data[r, 1]);
        }
        // UI と同じく SourceSheet と選択列だけを指定する
        var pivot = new SpreadsheetPivotModel { Name = "Pivot_Sales", SourceSheet = "Sales", RowFieldColumn = 1, ValueFieldColumn = 2, TargetSheet = "集計_Sales" };

        var result = PivotEngine.CreatePivotSheet(sheet, pivot);

        Assert.Equal("集計_Sales", result.Name);
        // The output puts its header on row 3 and labels the value column with the summary kind
        // and the source header.
        Assert.Equal(["Region", "Sum / Amount"], new[] { result.GetCell(3, 1).Value, result.GetCell(3, 2).Value });
        // East sums 10 + 2.5 = 12.50 and West gives 5.00, so the grand-total row holds 17.50;
        // every value is written with two decimals.
        Assert.Equal(["East", "12.50", "West", "5.00", "総計", "17.50"],
            new[] { (4, 1), (4, 2), (5, 1), (5, 2), (6, 1), (6, 2) }.Select(c => result.GetCell(c.Item1, c.Item2).Value));
    }

    [Theory]
    [InlineData(PivotSummaryKind.Average, "10.00", "7.00")]
    [InlineData(PivotSummaryKind.Min, "10.00", "4.00")]
    [InlineData(PivotSummaryKind.Count, "2.00", "3.00")] // 個数は空白を除き文字列は数える
    public void GeneratePivot_BlankOrTextValuesAreNotZero(PivotSummaryKind kind, string east, string total)
    {
        var sheet = new SpreadsheetWorksheetModel { Name = "Sales" };
        string[,] data = { { "Region", "Amount" }, { "East", "10" }, { "East", "" }, { "East", "n/a" }, { "West", "4" } };
        for (int r = 0; r < 5; r++)
        {
            sheet.SetCellValue(r + 1, 1, data[r, 0]);
            sheet.SetCellValue(r + 1, 2, data[r, 1]);
        }

        var result = PivotEngine.GeneratePivot(sheet, new SpreadsheetPivotModel { RowFieldColumn = 1, ValueFieldColumn = 2, SummaryKind = kind });

        // East holds 10, a blank and "n/a", so average and minimum use only 10 and give 10.00;
        // with West's 4 the totals are (10 + 4) / 2 = 7.00 and 4.00. Count takes 10 and "n/a" but
        // not the blank, giving 2 for East and 3 overall.
        Assert.Equal([east, total], new[] { result.Rows[0][1], result.TotalSummary });
    }
}
