/*
 * Checks .xlsx and .xlsm handling in WorkbookIO. One broad model round trip is also validated
 * against the Open XML schema. A hand-built .xlsx whose formula cells carry no cached values is
 * loaded and must yield computed results. A macro workbook must keep its VBA module and write its
 * project bytes back unchanged. xUnit makes a new instance per test, so each test gets its own
 * temp directory, which Dispose removes recursively.
 */
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace DaldeTix.Core.Tests;

public class XlsxRoundTripTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a unique suffix to the prefix, so concurrent test instances
    /// never share a directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("xlsx-test").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Xlsx_RoundTripsCellsStylesSheetFeaturesAndChart()
    {
        var book = new SpreadsheetWorkbookModel();
        var s1 = book.Worksheets[0];
        s1.Name = "売上";
        s1.SetCellValue(1, 1, "品名");
        s1.SetCellValue(2, 1, "りんご");
        s1.SetCellValue(3, 1, "みかん");
        s1.SetCellValue(2, 2, "1200");
        s1.SetCellValue(3, 2, "0.5");
        // The value "1200.5" is passed alongside the formula and must come back unchanged next to
        // it.
        s1.SetCellValue(4, 2, "1200.5", "=SUM(B2:B3)");
        // An error result is stored as the cell's value text and must come back as the same text.
        s1.SetCellValue(5, 2, "#DIV/0!", "=1/0");
        // A leading-zero entry must stay the text "0123" and not turn into the number 123.
        s1.SetCellValue(6, 1, "0123");
        var a1 = s1.GetCell(1, 1);
        a1.IsBold = true;
        a1.BackgroundColorHex = "FFC000";
        a1.Comment = "見出し";
        a1.Borders.Bottom.Style = CellBorderStyleKind.Double;
        a1.Borders.Bottom.ColorHex = "FF0000";
        s1.GetCell(2, 2).NumberFormat = "#,##0.00";
        // A format with a quoted literal suffix has to survive escaping in both directions.
        s1.GetCell(3, 2).NumberFormat = "0.0\"kg\"";
        s1.MergedRanges.Add("C1:D2");
        s1.ColumnWidths[1] = 20;
        s1.RowHeights[1] = 30;
        s1.FreezeRow = 1;
        s1.DataValidations.Add(new DataValidationModel { ColumnIndex = 3, AllowedValues = ["承認", "保留"] });
        // No fill colour is set here, yet the loaded rule reports "FFC7CE", so a default fill is
        // supplied during the round trip.
        s1.ConditionalFormattingRules.Add(new ConditionalFormattingRuleModel { ColumnIndex = 2, RuleKind = ConditionalFormattingRuleKind.GreaterThan, Value1 = 1000 });
        // Width is never set. The loaded chart is expected to have a width between 478 and 482,
        // filled in on save or load.
        s1.Charts.Add(new SpreadsheetChartModel { Title = "売上", ChartKind = OfficeChartKind.Bar, CategoryColumn = 1, ValueColumn = 2, StartRow = 2, EndRow = 3, PositionColumn = 5, PositionRow = 2 });
        // A plain range goes in; it comes back qualified with the quoted sheet name and with
        // absolute references.
        s1.PrintArea = "A1:D10";
        var s2 = new SpreadsheetWorksheetModel { Name = "Sheet 2" };
        s2.SetCellValue(1, 1, "TRUE");
        // In the saved XML, LET and its parameter name must carry the _xlfn. and _xlpm. prefixes.
        // Loading must strip them again, back to "=LET(x,2,x*3)".
        s2.SetCellValue(2, 1, "", "=LET(x,2,x*3)");
        book.Worksheets.Add(s2);
        book.DefinedNames["Total"] = "'売上'!$B$4";

        string path = Path.Combine(_dir, "book.xlsx");
        WorkbookIO.Save(book, path);

        // Excel と同じスキーマで検証（要素順・必須要素の誤りを検出）
        using (var doc = SpreadsheetDocument.Open(path, false))
        {
            // Each validation error is turned into a string with part URI, XPath and description,
            // so a failure lists exactly what is wrong. The assert passes only when there are no
            // errors.
            Assert.Empty(new OpenXmlValidator().Validate(doc).Select(e => $"{e.Part?.Uri} {e.Path?.XPath}: {e.Description}"));
            // The last worksheet part is taken to be Sheet 2, the sheet holding the LET formula.
            Assert.Contains("_xlfn.LET(_xlpm.x,2,_xlpm.x*3)", doc.WorkbookPart!.WorksheetParts.Select(p => p.Worksheet!.OuterXml).Last());
        }

        var loaded = WorkbookIO.Load(path);
        Assert.Equal(["売上", "Sheet 2"], loaded.Worksheets.Select(w => w.Name));
        var r1 = loaded.Worksheets[0];
        var la1 = r1.GetCell(1, 1);
        Assert.Equal(("品名", true, "FFC000", "見出し"), (la1.Value, la1.IsBold, la1.BackgroundColorHex, la1.Comment));
        Assert.Equal((CellBorderStyleKind.Double, "FF0000"), (la1.Borders.Bottom.Style, la1.Borders.Bottom.ColorHex));
        Assert.Equal(("1200", "#,##0.00"), (r1.GetCell(2, 2).Value, r1.GetCell(2, 2).NumberFormat));
        Assert.Equal("0.0\"kg\"", r1.GetCell(3, 2).NumberFormat);
        Assert.Equal(("=SUM(B2:B3)", "1200.5"), (r1.GetCell(4, 2).Formula, r1.GetCell(4, 2).Value));
        Assert.Equal("#DIV/0!", r1.GetCell(5, 2).Value);
        Assert.Equal("0123", r1.GetCell(6, 1).Value);
        Assert.Equal(["C1:D2"], r1.MergedRanges);
        Assert.True(r1.GetCell(1, 3).IsMergedOrigin && r1.GetCell(2, 4).IsMergedChild);
        // Width and height are compared as doubles with exact equality.
        Assert.Equal((20.0, 30.0, 1), (r1.ColumnWidths[1], r1.RowHeights[1], r1.FreezeRow));
        Assert.Equal(3, r1.DataValidations.Single().ColumnIndex);
        Assert.Equal(["承認", "保留"], r1.DataValidations.Single().AllowedValues);
        Assert.Equal((2, ConditionalFormattingRuleKind.GreaterThan, 1000.0, "FFC7CE"),
            (r1.ConditionalFormattingRules.Single().ColumnIndex, r1.ConditionalFormattingRules.Single().RuleKind, r1.ConditionalFormattingRules.Single().Value1, r1.ConditionalFormattingRules.Single().FillColorHex));
        var chart = r1.Charts.Single();
        Assert.Equal(("売上", OfficeChartKind.Bar, 1, 2, 2, 3, 5, 2), (chart.Title, chart.ChartKind, chart.CategoryColumn, chart.ValueColumn, chart.StartRow, chart.EndRow, chart.PositionColumn, chart.PositionRow));
        // Allows a couple of units of rounding in the stored chart size.
        Assert.InRange(chart.Width, 478, 482);
        Assert.Equal("'売上'!$A$1:$D$10", r1.PrintArea);
        Assert.Equal("'売上'!$B$4", loaded.DefinedNames["Total"]);
        Assert.Equal(("TRUE", "=LET(x,2,x*3)"), (loaded.Worksheets[1].GetCell(1, 1).Value, loaded.Worksheets[1].GetCell(2, 1).Formula));
    }

    // スクリプトで書かれた .xlsx のように、数式セルに計算済みの値 (<v>) が無くても読み込むと値が出る
    [Fact]
    public void Xlsx_FormulasWithoutCachedValues_AreCalculatedOnLoad()
    {
        string path = Path.Combine(_dir, "nocache.xlsx");
        // The package is built directly with the SDK. It has no styles or shared strings, numbers
        // sit in plain CellValues, and formula cells get no CellValue at all.
        using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Name = "Sheet1", SheetId = 1, Id = "rId1" }));
            var ws = wb.AddNewPart<WorksheetPart>("rId1");
            S.Cell Number(string r, string v) => new() { CellReference = r, CellValue = new S.CellValue(v) };
            S.Cell Formula(string r, string f) => new() { CellReference = r, CellFormula = new S.CellFormula(f) };
            ws.Worksheet = new S.Worksheet(new S.SheetData(
                new S.Row(Number("B2", "3"), Number("C2", "1.5"), Formula("D2", "B2*C2")) { RowIndex = 2 },
                new S.Row(Formula("D5", "SUM(D2:D4)")) { RowIndex = 5 }));
        }

        var sheet = WorkbookIO.Load(path).ActiveSheet;
        // D2 is 3 * 1.5 = 4.5. The stored formula has no leading "=", but the model reports one.
        Assert.Equal(("4.5", "=B2*C2"), (sheet.GetCell(2, 4).Value, sheet.GetCell(2, 4).Formula));
        // D5 sums D2:D4, where only D2 holds a value. This gives 4.5, but only if D2 was already
        // computed when D5 was evaluated.
        Assert.Equal("4.5", sheet.GetCell(5, 4).Value);
    }

    [Fact]
    public void Xlsm_KeepsVbaModuleCode()
    {
        var book = new SpreadsheetWorkbookModel();
        book.ActiveSheet.SetCellValue(1, 1, "x");
        // The code uses CRLF line endings. The later check looks only for the Range line inside
        // it.
        book.VbaModules.Add(new VbaModuleModel { Name = "Module1", Code = "Sub Hello()\r\n    Range(\"A1\").Value = 1\r\nEnd Sub" });

        string path = Path.Combine(_dir, "macro.xlsm");
        WorkbookIO.Save(book, path);
        var loaded = WorkbookIO.Load(path);

        // Loading keeps the raw vbaProject.bin bytes next to the decoded modules.
        Assert.NotNull(loaded.RawVbaProjectBytes);
        var module = Assert.Single(loaded.VbaModules);
        Assert.Contains("Range(\"A1\").Value = 1", module.Code);

        // 読み込んだ vbaProject.bin はそのまま書き戻される
        string again = Path.Combine(_dir, "again.xlsm");
        // Saving the loaded book must reuse those raw bytes, so the part stream below equals them
        // byte for byte.
        WorkbookIO.Save(loaded, again);
        using var doc = SpreadsheetDocument.Open(again, false);
        // Saving to .xlsm must produce a macro-enabled package type.
        Assert.Equal(SpreadsheetDocumentType.MacroEnabledWorkbook, doc.DocumentType);
        using var ms = new MemoryStream();
        doc.WorkbookPart!.VbaProjectPart!.GetStream().CopyTo(ms);
        Assert.Equal(loaded.RawVbaProjectBytes, ms.ToArray());
    }
}
