using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Tests;

public class FormulaTests
{
    [Fact]
    public void RecalculateSheet_EvaluatesArithmeticAndRangeFunctions()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "10");
        sheet.SetCellValue(2, 1, "20");
        sheet.SetCellValue(3, 1, "", "=SUM(A1:A2)*2");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        Assert.Equal("60", sheet.GetCell(3, 1).Value);
    }
}
