/*
 * Saves small workbooks with WorkbookIO into a temporary folder for each test, reads the written
 * text, then reloads the file and compares cell values. The separator follows the file extension,
 * and Dispose deletes the folder and all its contents.
 */
using System.Text;
using DaldeTix.Core.Common;
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Tests;

public class CsvRoundTripTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("daldetix-csv").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static SpreadsheetWorkbookModel Book(params (int Row, int Col, string Value)[] cells)
    {
        var book = new SpreadsheetWorkbookModel();
        foreach (var (r, c, v) in cells) book.ActiveSheet.SetCellValue(r, c, v);
        return book;
    }

    [Fact]
    public void Csv_RoundTripsQuotedFieldsAndFormulaValues()
    {
        var book = Book((1, 1, "名前"), (1, 2, "a,b"), (2, 1, "say \"hi\""), (2, 2, "line1\nline2"), (3, 3, "x"));
        book.ActiveSheet.SetCellValue(3, 1, "3", "=1+2");
        string path = Path.Combine(_dir, "売上.csv");

        WorkbookIO.Save(book, path);
        // Fields with a comma, quote or line break are quoted, with inner quotes doubled, and rows
        // end in CRLF. Each row is padded to three columns, the widest row. The formula cell is
        // written as its value 3.
        Assert.Equal("名前,\"a,b\",\r\n\"say \"\"hi\"\"\",\"line1\nline2\",\r\n3,,x\r\n",
            File.ReadAllText(path, Encoding.UTF8));

        var sheet = WorkbookIO.Load(path).ActiveSheet;
        // The sheet name is the file name without its extension, and the reloaded 3 carries no
        // formula.
        Assert.Equal("売上", sheet.Name);
        Assert.Equal(["名前", "a,b", "say \"hi\"", "line1\nline2", "3", "x"],
            new[] { (1, 1), (1, 2), (2, 1), (2, 2), (3, 1), (3, 3) }.Select(k => sheet.GetCell(k.Item1, k.Item2).Value));
        Assert.Empty(sheet.GetCell(3, 1).Formula);
    }

    [Fact]
    public void Csv_LoadReadsShiftJisAndEvaluatesFormulaFields()
    {
        string path = Path.Combine(_dir, "sjis.csv");
        // The bytes use code page 932 with no byte order mark, so Load has to detect the encoding.
        // The =B2*2 field stays a formula and evaluates to 4*2 = 8.
        File.WriteAllBytes(path, EncodingInit.GetCp932().GetBytes("品名,数\r\nりんご,4\r\n合計,=B2*2\r\n"));

        var sheet = WorkbookIO.Load(path).ActiveSheet;

        Assert.Equal("りんご", sheet.GetCell(2, 1).Value);
        Assert.Equal("=B2*2", sheet.GetCell(3, 2).Formula);
        Assert.Equal("8", sheet.GetCell(3, 2).Value);
    }

    [Fact]
    public void Tsv_RoundTripsWithTabSeparator()
    {
        string path = Path.Combine(_dir, "t.tsv");
        WorkbookIO.Save(Book((1, 1, "a,b"), (1, 2, "tab\there"), (2, 2, "日本語")), path);

        // In tab-separated output a comma needs no quoting, but a tab does.
        Assert.Equal("a,b\t\"tab\there\"\r\n\t日本語\r\n", File.ReadAllText(path));
        var sheet = WorkbookIO.Load(path).ActiveSheet;
        Assert.Equal(["a,b", "tab\there", "日本語"], new[] { sheet.GetCell(1, 1), sheet.GetCell(1, 2), sheet.GetCell(2, 2) }.Select(c => c.Value));
    }
}
