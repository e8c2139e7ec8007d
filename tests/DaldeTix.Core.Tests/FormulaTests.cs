/*
 * Fills sheets cell by cell, runs FormulaEvaluator.RecalculateSheet and compares the stored
 * display strings. It covers arithmetic, spilled arrays, errors, cross-sheet and defined-name
 * references, cycles, LET and LAMBDA, lookups, and whole row or column ranges. The last two
 * theories instead call FormulaEvaluator.Evaluate on one formula against an empty sheet.
 */
using DaldeTix.Core.Excel;

// 関数表は初回の評価で一度だけ (プログラムでは UI スレッドから) 登録されるので、試験も一つずつ流す
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    [Fact]
    public void RecalculateSheet_SpillsDynamicArraysAndBlocksOnOccupiedCells()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "", "=SEQUENCE(3)");
        sheet.SetCellValue(1, 2, "", "=SUM(A1#)");
        sheet.SetCellValue(1, 3, "", "=SEQUENCE(2)");
        sheet.SetCellValue(2, 3, "x");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        Assert.Equal(["1", "2", "3"], Enumerable.Range(1, 3).Select(r => sheet.GetCell(r, 1).Value));
        // SEQUENCE(3) spills down A1:A3. SpillRanges is keyed by the owner as row:column and holds
        // the size as (rows, columns), and each spilled cell records that key.
        Assert.Equal((3, 1), sheet.SpillRanges["1:1"]);
        Assert.Equal("1:1", sheet.GetCell(3, 1).SpillOwnerKey);
        // A1# names the whole spill, so the sum is 1+2+3 = 6.
        Assert.Equal("6", sheet.GetCell(1, 2).Value);
        Assert.Equal("#SPILL!", sheet.GetCell(1, 3).Value); // 埋まったセルには溢れない
        Assert.Equal("x", sheet.GetCell(2, 3).Value);
        // A blocked spill keeps the occupying value and records no range.
        Assert.False(sheet.SpillRanges.ContainsKey("1:3"));

        // 配列が縮めば前回のスピル値は消える
        sheet.GetCell(1, 1).Formula = "=SEQUENCE(2)";
        // After this pass SpillRanges holds (2, 1), and B1 follows the new spill to 1+2 = 3.
        FormulaEvaluator.RecalculateSheet(sheet, book);
        Assert.Equal("", sheet.GetCell(3, 1).Value);
        Assert.Equal((2, 1), sheet.SpillRanges["1:1"]);
        Assert.Equal("3", sheet.GetCell(1, 2).Value);
    }

    [Fact]
    public void RecalculateSheet_ErrorsPropagateAndIfErrorCatchesThem()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "", "=1/0");
        sheet.SetCellValue(1, 2, "", "=A1+1");
        sheet.SetCellValue(1, 3, "", "=IFERROR(A1,\"ok\")");
        sheet.SetCellValue(1, 4, "", "=\"a\"*2");
        sheet.SetCellValue(1, 5, "", "=NOSUCHFUNC(1)");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        // The divide-by-zero error passes unchanged through A1+1, and IFERROR replaces it.
        // Multiplying text gives #VALUE!, and an unknown function name gives #NAME?.
        Assert.Equal("#DIV/0!", sheet.GetCell(1, 1).Value);
        Assert.Equal("#DIV/0!", sheet.GetCell(1, 2).Value);
        Assert.Equal("ok", sheet.GetCell(1, 3).Value);
        Assert.Equal("#VALUE!", sheet.GetCell(1, 4).Value);
        Assert.Equal("#NAME?", sheet.GetCell(1, 5).Value);
    }

    [Fact]
    public void RecalculateSheet_ResolvesReferencesAcrossSheetsAndDefinedNames()
    {
        var book = new SpreadsheetWorkbookModel();
        var data = new SpreadsheetWorksheetModel { Name = "Data Sheet" };
        book.Worksheets.Add(data);
        data.SetCellValue(1, 1, "5");
        data.SetCellValue(2, 1, "", "=A1*3"); // 他シートの数式も評価される
        // The defined name stores formula text with its leading equals sign. The sheet name is
        // quoted because it contains a space.
        book.DefinedNames["Rate"] = "='Data Sheet'!A1";
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "", "='Data Sheet'!A2+1");
        sheet.SetCellValue(1, 2, "", "=SUM('Data Sheet'!A1:A2)");
        sheet.SetCellValue(1, 3, "", "=Rate*2");
        sheet.SetCellValue(1, 4, "", "=Missing!A1");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        // Data Sheet A2 is 5*3 = 15, so A1 is 16, the SUM is 5+15 = 20 and Rate*2 is 10.
        Assert.Equal("16", sheet.GetCell(1, 1).Value);
        Assert.Equal("20", sheet.GetCell(1, 2).Value);
        Assert.Equal("10", sheet.GetCell(1, 3).Value);
        Assert.Equal("#REF!", sheet.GetCell(1, 4).Value);
    }

    [Fact]
    public void RecalculateSheet_CircularReferenceEndsInErrorAndChainsFollowDependencies()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "", "=B1+1");
        sheet.SetCellValue(1, 2, "", "=A1+1");
        // 下の行を参照する数式は評価順に依らず最新値になる
        sheet.SetCellValue(2, 1, "", "=A3*2");
        sheet.SetCellValue(3, 1, "", "=4+1");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        // A1 and B1 refer to each other, and both end as #REF! instead of looping. A2 reads A3 = 5
        // and becomes 10.
        Assert.Equal("#REF!", sheet.GetCell(1, 1).Value);
        Assert.Equal("#REF!", sheet.GetCell(1, 2).Value);
        Assert.Equal("10", sheet.GetCell(2, 1).Value);
    }

    [Fact]
    public void RecalculateSheet_EvaluatesLetLambdaAndLookups()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        string[,] table = { { "apple", "100" }, { "banana", "250" }, { "cherry", "400" } };
        for (int r = 0; r < 3; r++)
        {
            sheet.SetCellValue(r + 1, 1, table[r, 0]);
            sheet.SetCellValue(r + 1, 2, table[r, 1]);
        }
        sheet.SetCellValue(1, 4, "", "=LET(x,3,LAMBDA(a,a*x)(4))");
        sheet.SetCellValue(2, 4, "", "=LET(f,LAMBDA(n,n+1),f(f(1)))");
        sheet.SetCellValue(3, 4, "", "=VLOOKUP(\"banana\",A1:B3,2,FALSE)");
        sheet.SetCellValue(4, 4, "", "=VLOOKUP(\"durian\",A1:B3,2,FALSE)");
        sheet.SetCellValue(5, 4, "", "=VLOOKUP(300,B1:B3,1,TRUE)");
        sheet.SetCellValue(6, 4, "", "=XLOOKUP(\"cherry\",A1:A3,B1:B3)");
        sheet.SetCellValue(7, 4, "", "=INDEX(A1:B3,MATCH(\"banana\",A1:A3,0),2)");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        // LET binds x to 3, so the LAMBDA gives 4*3 = 12, and f(f(1)) is (1+1)+1 = 3.
        Assert.Equal("12", sheet.GetCell(1, 4).Value);
        Assert.Equal("3", sheet.GetCell(2, 4).Value);
        // Approximate VLOOKUP on ascending 100, 250, 400 takes the largest value not above 300,
        // which is 250. MATCH gives row 2 to INDEX.
        Assert.Equal("250", sheet.GetCell(3, 4).Value);
        Assert.Equal("#N/A", sheet.GetCell(4, 4).Value);
        Assert.Equal("250", sheet.GetCell(5, 4).Value);
        Assert.Equal("400", sheet.GetCell(6, 4).Value);
        Assert.Equal("250", sheet.GetCell(7, 4).Value);
    }

    [Fact]
    public void RecalculateSheet_WholeColumnAndRowRangesAndZeroCriterionSkipsBlanks()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "1");
        sheet.SetCellValue(2, 1, "0");
        sheet.SetCellValue(4, 1, "2"); // A3 は空白
        sheet.SetCellValue(1, 2, "10");
        sheet.SetCellValue(5, 3, "", "=SUM(A:A)");
        sheet.SetCellValue(6, 3, "", "=SUM(A:B)");
        sheet.SetCellValue(7, 3, "", "=SUM(1:2)");
        sheet.SetCellValue(8, 3, "", "=SUM(Sheet1!1:1)");
        sheet.SetCellValue(9, 3, "", "=COUNTIF(A1:A4,0)");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        // SUM(A:A) is 1+0+2 = 3, and adding column B gives 13. Rows 1 to 2 hold 1, 10 and 0,
        // giving 11. The totals sit in column C from row 5, so none of the ranges includes them.
        Assert.Equal("3", sheet.GetCell(5, 3).Value);
        Assert.Equal("13", sheet.GetCell(6, 3).Value);
        Assert.Equal("11", sheet.GetCell(7, 3).Value);
        Assert.Equal("11", sheet.GetCell(8, 3).Value);
        Assert.Equal("1", sheet.GetCell(9, 3).Value); // 空白は 0 と数えない
    }

    [Fact]
    public void RecalculateSheet_TrendWithoutNumericKnownXIsErrorNotCrash()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "1");
        sheet.SetCellValue(2, 1, "2");
        sheet.SetCellValue(1, 2, "x");
        sheet.SetCellValue(1, 3, "", "=TREND(A1:A2,B1:B2)");
        sheet.SetCellValue(1, 4, "", "=1+1");

        FormulaEvaluator.RecalculateSheet(sheet, book);

        // The known x values in B1:B2 are only text and a blank, so TREND reports #VALUE!.
        Assert.Equal("#VALUE!", sheet.GetCell(1, 3).Value);
        Assert.Equal("2", sheet.GetCell(1, 4).Value); // 再計算は最後まで進む
    }

    /// <summary>
    /// First-period interest is 8000*0.1/12 = 66.6667, negative as a payment. YEARFRAC basis 0
    /// gives 209/360 = 0.5806, and basis 1 gives 211/366 = 0.5765. For the February-end dates,
    /// YEARFRAC gives 31/360 = 0.0861 while DAYS360 gives 30. "12:30" becomes 12.5/24 = 0.5208.
    /// </summary>
    [Theory]
    [InlineData("=IPMT(0.1/12,1,36,8000)", -66.6667)]
    [InlineData("=PPMT(0.1/12,1,24,2000)", -75.6232)]
    [InlineData("=CUMIPMT(0.1/12,36,8000,1,36,1)", -1216.1487)]
    [InlineData("=YEARFRAC(DATE(2012,1,1),DATE(2012,7,30))", 0.5806)]
    [InlineData("=YEARFRAC(DATE(2012,1,1),DATE(2012,7,30),1)", 0.5765)]
    [InlineData("=YEARFRAC(DATE(2023,2,28),DATE(2023,3,31))", 0.0861)]
    [InlineData("=DAYS360(DATE(2023,2,28),DATE(2023,3,31))", 30)]
    [InlineData("=\"12:30\"+0", 0.5208)]
    public void Evaluate_FinancialAndDateFunctionsMatchExcel(string formula, double expected)
    {
        // The result text is parsed with the invariant culture and compared to four decimal
        // places.
        var result = FormulaEvaluator.Evaluate(formula, new SpreadsheetWorkbookModel().ActiveSheet);
        Assert.Equal(expected, double.Parse(result, System.Globalization.CultureInfo.InvariantCulture), 4);
    }

    /// <summary>
    /// RATE is given a payment and present value of the same sign, which no rate can balance. Basis
    /// 5 is outside YEARFRAC's bases. ASC narrows full-width letters and digits and leaves
    /// half-width katakana as it is.
    /// </summary>
    [Theory]
    [InlineData("=RATE(10,100,1000)", "#NUM!")]
    [InlineData("=YEARFRAC(1,2,5)", "#NUM!")]
    [InlineData("=ASC(\"ＡＢ１ｱｲ\")", "AB1ｱｲ")]
    public void Evaluate_ErrorAndTextResultsMatchExcel(string formula, string expected)
        => Assert.Equal(expected, FormulaEvaluator.Evaluate(formula, new SpreadsheetWorkbookModel().ActiveSheet));
}
