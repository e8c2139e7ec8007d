/*
 * Saves workbook models through WorkbookIO in the legacy .xls and Lotus formats, loads them back,
 * and checks what survives. RoundTrip picks the format only through the file extension it is
 * given. It writes to a fresh temp file and removes that file whether Save or Load succeeds or
 * throws. Each test builds a model, round-trips it, then asserts on values, formulas, styles,
 * merges and column widths. The WK3 test does not save at all: it writes raw records by hand and
 * only loads them.
 */
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Tests;

public class WorkbookFormatTests
{
    /// <summary>
    /// The GUID "N" format gives 32 hex digits with no dashes, so tests running in parallel never
    /// share a file name. The finally block deletes the file even when Save or Load throws.
    /// </summary>
    private static SpreadsheetWorkbookModel RoundTrip(SpreadsheetWorkbookModel book, string ext)
    {
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}{ext}");
        try
        {
            WorkbookIO.Save(book, path);
            return WorkbookIO.Load(path);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Xls_RoundTripsValuesFormulaStylesAndMerge()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.Name = "売上";
        sheet.SetCellValue(1, 1, "品名");
        sheet.SetCellValue(2, 1, "12");
        sheet.SetCellValue(3, 1, "3.5");
        // The model gives the formula cell an empty value, yet the loaded value is "31" ((12 +
        // 3.5) * 2). The value must therefore be computed somewhere in the round trip.
        sheet.SetCellValue(4, 1, "", "=SUM(A2:A3)*2");
        sheet.SetCellValue(5, 1, "TRUE");
        var head = sheet.GetCell(1, 1);
        head.IsBold = true;
        head.BackgroundColorHex = "FF0000";
        head.TextColorHex = "0000FF";
        head.Alignment = TextAlignmentKind.Center;
        sheet.GetCell(3, 1).NumberFormat = "0.00";
        // The merge is given only as a range string. After loading, A1 is expected to be the
        // origin with MergeAcross 1, and B1 (row 1, column 2) a merged child.
        sheet.MergedRanges.Add("A1:B1");
        sheet.ColumnWidths[1] = 20;
        // A second sheet checks that sheet order and names are kept, not just the active sheet.
        var other = new SpreadsheetWorksheetModel { Name = "Sheet2" };
        other.SetCellValue(1, 1, "x");
        book.Worksheets.Add(other);

        var loaded = RoundTrip(book, ".xls");

        Assert.Equal(["売上", "Sheet2"], loaded.Worksheets.Select(w => w.Name));
        var ls = loaded.Worksheets[0];
        // All values compare as text, so the boolean stays the string "TRUE" and numbers keep
        // their written form.
        Assert.Equal(["品名", "12", "3.5", "31", "TRUE"], Enumerable.Range(1, 5).Select(r => ls.GetCell(r, 1).Value));
        Assert.Equal("=SUM(A2:A3)*2", ls.GetCell(4, 1).Formula);
        var lh = ls.GetCell(1, 1);
        Assert.True(lh.IsBold);
        Assert.False(ls.GetCell(2, 1).IsBold);
        Assert.Equal("FF0000", lh.BackgroundColorHex);
        Assert.Equal("0000FF", lh.TextColorHex);
        Assert.Equal(TextAlignmentKind.Center, lh.Alignment);
        Assert.Equal("0.00", ls.GetCell(3, 1).NumberFormat);
        Assert.Equal(["A1:B1"], ls.MergedRanges);
        Assert.True(lh.IsMergedOrigin);
        Assert.Equal(1, lh.MergeAcross);
        Assert.True(ls.GetCell(1, 2).IsMergedChild);
        // The precision argument rounds both sides to one decimal place, so a small width drift in
        // the .xls conversion still passes.
        Assert.Equal(20, ls.ColumnWidths[1], 1);
        Assert.Equal("x", loaded.Worksheets[1].GetCell(1, 1).Value);
    }

    [Fact]
    public void Wk1_RoundTripsNumbersLabelsAndFormulaValues()
    {
        var book = new SpreadsheetWorkbookModel();
        var sheet = book.ActiveSheet;
        sheet.SetCellValue(1, 1, "売上");
        sheet.SetCellValue(1, 2, "右寄せ");
        sheet.GetCell(1, 2).Alignment = TextAlignmentKind.Right;
        sheet.SetCellValue(2, 1, "-120");     // 整数レコード
        sheet.SetCellValue(2, 2, "70000.25"); // 実数レコード
        sheet.SetCellValue(3, 1, "", "=A2*2");
        // Recalculation must come before saving. The cell's value is empty until then, and the
        // loaded value "-240" (-120 * 2) comes from what was written.
        FormulaEvaluator.RecalculateSheet(sheet, book);
        sheet.ColumnWidths[1] = 15;

        var ls = RoundTrip(book, ".wk1").ActiveSheet;

        Assert.Equal("売上", ls.GetCell(1, 1).Value);
        Assert.Equal("右寄せ", ls.GetCell(1, 2).Value);
        Assert.Equal(TextAlignmentKind.Right, ls.GetCell(1, 2).Alignment);
        Assert.Equal("-120", ls.GetCell(2, 1).Value);
        Assert.Equal("70000.25", ls.GetCell(2, 2).Value);
        Assert.Equal("-240", ls.GetCell(3, 1).Value); // WK1 保存は数式を値として書く
        // Unlike the .xls case, the width must match exactly.
        Assert.Equal(15, ls.ColumnWidths[1]);
    }

    [Theory]
    [InlineData(".wk3")]
    [InlineData(".123")]
    public void OtherLotusExtensions_SaveWk1RecordsThatLoadBack(string ext)
    {
        var book = new SpreadsheetWorkbookModel();
        book.ActiveSheet.SetCellValue(1, 1, "売上");
        book.ActiveSheet.SetCellValue(2, 1, "12");

        // Only plain values are checked for these extensions: one label and one number.
        var ls = RoundTrip(book, ext).ActiveSheet;

        Assert.Equal(["売上", "12"], new[] { ls.GetCell(1, 1).Value, ls.GetCell(2, 1).Value });
    }

    [Fact]
    public void Xls_KeepsEachBorderSideAndStyle()
    {
        var book = new SpreadsheetWorkbookModel();
        var cell = book.ActiveSheet.GetCell(2, 2);
        cell.Value = "x";
        cell.Borders.Left.Style = CellBorderStyleKind.Medium;
        cell.Borders.Bottom.Style = CellBorderStyleKind.Double;

        var b = RoundTrip(book, ".xls").ActiveSheet.GetCell(2, 2).Borders;

        // The tuple order is Left, Right, Top, Bottom. The two sides never set must come back as
        // None, not copied from a neighbouring side.
        Assert.Equal((CellBorderStyleKind.Medium, CellBorderStyleKind.None, CellBorderStyleKind.None, CellBorderStyleKind.Double),
            (b.Left.Style, b.Right.Style, b.Top.Style, b.Bottom.Style));
    }

    [Fact]
    public void Wk3_FormulaKeepsAbsoluteAndRelativeColumns()
    {
        // WK3 の数式セル (C5): 絶対参照 $A$1 ＋ 列相対の範囲 (列オフセット 0～1, 行は絶対)
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // Each record is written as a little-endian opcode, then the payload length, then the
        // payload itself.
        void Rec(ushort op, byte[] p) { bw.Write(op); bw.Write((ushort)p.Length); bw.Write(p); }
        Rec(0x0000, [0x00, 0x10]);
        Rec(0x0019, [4, 0, 0, 2, .. new byte[10], 0x01, 0, 0, 0x00, 0, 0x02, 0, 0, 0x80, 0, 0, 0, 0x80, 1, 0x09, 0x03]);
        Rec(0x0001, []);
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.wk3");
        try
        {
            // The .wk3 extension is the only format hint that Load receives.
            File.WriteAllBytes(path, ms.ToArray());
            // GetCell(5, 3) is row 5, column 3, the cell the record places the formula in.
            Assert.Equal("=$A$1+C$1:D$1", WorkbookIO.Load(path).ActiveSheet.GetCell(5, 3).Formula);
        }
        finally { File.Delete(path); }
    }
}
