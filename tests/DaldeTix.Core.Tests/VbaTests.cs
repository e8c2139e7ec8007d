/*
 * Runs VBA source through the interpreter against fresh Excel, Word and PowerPoint models and
 * checks the resulting model state. One further test builds a binary VBA project by hand and reads
 * its modules back. RunExcel wraps the Excel path: it binds a new workbook to a VbaRuntime, routes
 * Debug.Print and MsgBox into an optional log, runs the named Sub and returns the workbook for
 * assertions. Checks for cells that must not exist use TryGetCell, because GetCell would create
 * the cell it reads.
 */
using DaldeTix.Core.Common;
using DaldeTix.Core.Excel;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.VBA;
using DaldeTix.Core.Word;

namespace DaldeTix.Core.Tests;

public class VbaTests
{
    /// <summary>
    /// sub names the procedure to run, and a null log simply drops the callback output.
    /// </summary>
    private static SpreadsheetWorkbookModel RunExcel(string code, string? sub, List<string>? log = null)
    {
        var book = new SpreadsheetWorkbookModel();
        // Log entries are prefixed with print: or msg:, a MsgBox entry joins the message and title
        // with |, and MsgBox answers 1 every time.
        var rt = new VbaRuntime
        {
            Workbook = book,
            OnDebugPrint = s => log?.Add("print:" + s),
            OnMsgBox = (msg, title) => { log?.Add($"msg:{msg}|{title}"); return "1"; },
        };
        VbaEditorService.ExecuteModules([new VbaModuleModel { Name = "Module1", Code = code }], sub, rt);
        return book;
    }

    [Fact]
    public void ExecuteModules_MacroWritesCellsAndCallsHostCallbacks()
    {
        // Helper writes Z1 but is never called, so only Fill runs.
        const string code = """
            Sub Helper()
                Range("Z1").Value = "wrong sub"
            End Sub

            Sub Fill()
                Dim i As Integer, total As Double
                For i = 1 To 4
                    Cells(i, 2).Value = i * 10
                Next i
                Range("A1").Value = "合計"
                total = WorksheetFunction.Sum(Range("B1:B4"))
                Cells(5, 2).Value = total
                Range("C1").Formula = "=B1*2"
                Debug.Print "total=" & total
                MsgBox "done " & Cells(2, 2).Value, vbOKOnly, "Fill"
            End Sub
            """;
        var log = new List<string>();

        var sheet = RunExcel(code, "Fill", log).ActiveSheet;

        // B1 to B4 come from i * 10 for i = 1..4, and B5 holds their sum, 100.
        Assert.Equal(["10", "20", "30", "40", "100"], Enumerable.Range(1, 5).Select(r => sheet.GetCell(r, 2).Value));
        Assert.Equal("合計", sheet.GetCell(1, 1).Value);
        Assert.Equal("=B1*2", sheet.GetCell(1, 3).Formula);
        // Setting a formula also stores its evaluated value: B1 is 10, so C1 holds 20.
        Assert.Equal("20", sheet.GetCell(1, 3).Value);
        // Z1 is row 1, column 26, and its absence shows that the uncalled Helper did not run.
        Assert.Null(sheet.TryGetCell(1, 26));
        // Debug.Print runs before MsgBox, and the MsgBox title comes from its third argument.
        Assert.Equal(["print:total=100", "msg:done 20|Fill"], log);
    }

    [Fact]
    public void ExecuteModules_OnErrorResumeNextGoToLabelAndGoToZero()
    {
        const string code = """
            Sub Main()
                On Error Resume Next
                x = 1 / 0
                Range("A1").Value = "after " & Err.Number
                Err.Clear
                On Error GoTo Handler
                Err.Raise 1004
                Range("A2").Value = "resumed " & Err.Number
                Exit Sub
            Handler:
                Range("A3").Value = "handled " & Err.Number
                Resume Next
            End Sub

            Sub Strict()
                On Error Resume Next
                On Error GoTo 0
                Range("A1").Value = "before"
                x = 1 / 0
                Range("A2").Value = "never"
            End Sub
            """;

        // In Main the division error is skipped under Resume Next, the raised 1004 jumps to
        // Handler, and Resume Next returns to the line after Err.Raise.
        var sheet = RunExcel(code, "Main").ActiveSheet;
        Assert.Equal("after 5", sheet.GetCell(1, 1).Value);
        Assert.Equal("handled 1004", sheet.GetCell(3, 1).Value);
        // The error number reads 0 after Resume Next, so leaving the handler clears Err.
        Assert.Equal("resumed 0", sheet.GetCell(2, 1).Value);

        var book = new SpreadsheetWorkbookModel();
        var rt = new VbaRuntime { Workbook = book };
        // On Error GoTo 0 cancels the earlier Resume Next, so the division error escapes
        // ExecuteModules. The module has no Name here.
        Assert.ThrowsAny<Exception>(() => VbaEditorService.ExecuteModules([new VbaModuleModel { Code = code }], "Strict", rt));
        Assert.Equal("before", book.ActiveSheet.GetCell(1, 1).Value);
        // A1, written before the error, stays, and the line after the error never runs.
        Assert.Null(book.ActiveSheet.TryGetCell(2, 1));
    }

    [Fact]
    public void ExecuteWordMacro_EditsParagraphsFontsAndTables()
    {
        var doc = new WordDocumentModel();
        var first = new WordParagraphModel();
        first.Runs.Add(new WordRunModel { Text = "見出し" });
        doc.Paragraphs.Add(first);
        // The same paragraph object goes into both lists, so the Bold change can be checked
        // through first.
        doc.Blocks.Add(first);
        const string code = """
            Sub Edit()
                ActiveDocument.Paragraphs(1).Range.Font.Bold = True
                ActiveDocument.Content.InsertAfter "本文 " & ActiveDocument.Paragraphs.Count
                Dim t
                Set t = ActiveDocument.Tables.Add(2, 2)
                t.Cell(2, 1).Range.Text = "セル"
                Debug.Print ActiveDocument.Paragraphs(2).Range.Text
            End Sub
            """;
        var printed = new List<string>();

        // printed.Add receives the Debug.Print output.
        VbaEditorService.ExecuteWordMacro([new VbaModuleModel { Code = code }], "Edit", doc, printed.Add);

        Assert.True(first.Runs[0].IsBold);
        // InsertAfter adds a second paragraph, and Paragraphs.Count was 1 when its text was built.
        Assert.Equal(["見出し", "本文 1"], doc.Paragraphs.Select(p => p.FullText));
        var table = Assert.IsType<WordTableModel>(doc.Blocks[^1]);
        // Cell(2, 1) is 1-based and maps to Rows[1][0].
        Assert.Equal("セル", table.Rows[1][0].Text);
        Assert.Equal(["本文 1"], printed);
    }

    [Fact]
    public void ExecuteSlideMacro_AddsSlidesAndEditsThemByIndex()
    {
        var pres = new PresentationModel();
        const string code = """
            Sub Build()
                ActivePresentation.Slides.Add
                ActivePresentation.Slides(2).Title = "まとめ"
                Slides(1).Notes = "話すこと"
                Dim s
                Set s = Slides(2).Shapes.AddTextbox(1, 40, 50, 300, 60)
                s.Text = "本文"
            End Sub
            """;

        VbaEditorService.ExecuteSlideMacro([new VbaModuleModel { Code = code }], "Build", pres);

        // A new PresentationModel already holds one slide, since a single Slides.Add leaves two.
        Assert.Equal(2, pres.Slides.Count);
        // Slides(2) and the unqualified Slides(1) map to indexes 1 and 0.
        Assert.Equal("まとめ", pres.Slides[1].Title);
        Assert.Equal("話すこと", pres.Slides[0].Notes);
        Assert.Equal("本文", pres.Slides[1].Shapes[^1].Text);
    }

    // 開いた .pptx の図形は段落 (Paragraphs) から描かれ保存される: マクロで入れた文字がそこに届く
    [Fact]
    public void SlideMacro_SetsTheTextOfALoadedShape_AndTheSavedPptxHoldsIt()
    {
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.pptx");
        try
        {
            // Saving a fresh model and loading it back gives shapes in the form read from the
            // file.
            PresentationIO.Save(new PresentationModel(), path);
            var pres = PresentationIO.Load(path);
            const string code = """
                Sub Retitle()
                    Slides(1).Shapes(1).Text = "Title 42"
                    Slides(1).Shapes(2) = "副題"
                End Sub
                """;

            // Shapes(2) is assigned without .Text, so the default member sets its text.
            VbaEditorService.ExecuteSlideMacro([new VbaModuleModel { Code = code }], "Retitle", pres);
            PresentationIO.Save(pres, path);

            // Reloading from disk checks that the macro's text survived the save and that slide 1
            // has exactly these two shapes.
            Assert.Equal(["Title 42", "副題"], PresentationIO.Load(path).Slides[0].Shapes.Select(s => s.Text));
        }
        finally { File.Delete(path); }
    }

    // End は呼び出し元も含めて実行全体を止める。On Error Resume Next はブロックの中でも失敗した文の次から続ける
    [Fact]
    public void ExecuteModules_EndStopsTheCallers_ResumeNextWorksInsideBlocks()
    {
        const string code = """
            Sub Inner()
                Range("A1").Value = "inner"
                End
            End Sub

            Sub Main()
                Inner
                Range("A2").Value = "after End"
            End Sub

            Sub Loop3()
                On Error Resume Next
                Dim i
                For i = 1 To 3
                    If i = 2 Then
                        x = 1 / 0
                    End If
                    Cells(i, 2).Value = i
                Next i
            End Sub
            """;

        // End inside Inner stops Main as well, so A2 is never created.
        var sheet = RunExcel(code, "Main").ActiveSheet;
        Assert.Equal("inner", sheet.GetCell(1, 1).Value);
        Assert.Null(sheet.TryGetCell(2, 1));

        sheet = RunExcel(code, "Loop3").ActiveSheet;
        // i = 2 fails inside the If, execution resumes at the statement after the failing one, and
        // so all three rows are written.
        Assert.Equal(["1", "2", "3"], Enumerable.Range(1, 3).Select(r => sheet.GetCell(r, 2).Value));
    }

    // "Next j, i" で二重ループを閉じる; 括弧なし呼び出しで省いた引数の後ろの ByRef 引数が正しい変数に戻る
    [Fact]
    public void ExecuteModules_NextWithSeveralCounters_AndOmittedArgument()
    {
        const string code = """
            Sub SetLast(Optional a, Optional b)
                b = 5
            End Sub

            Sub Main()
                Dim i, j, n, x
                For i = 1 To 2
                    For j = 1 To 3
                        n = n + 1
                Next j, i
                x = 1
                SetLast , x
                Range("A1").Value = n
                Range("A2").Value = x
            End Sub
            """;

        // Two outer by three inner iterations give n = 6, and SetLast , x passes x as b by
        // reference, so x becomes 5.
        var sheet = RunExcel(code, "Main").ActiveSheet;
        Assert.Equal(["6", "5"], new[] { sheet.GetCell(1, 1).Value, sheet.GetCell(2, 1).Value });
    }

    // 型文字 # の付いた名前は付かない名前と同じ変数; 文字列どうしの + は数字でも連結
    [Fact]
    public void ExecuteModules_DoubleSuffixNames_AndPlusOfTwoStrings()
    {
        const string code = """
            Sub Main()
                Dim x#
                x# = 1.5
                Range("A1").Value = x * 2
                Range("A2").Value = "1" + "2"
                Range("A3").Value = "1" + 2
            End Sub
            """;

        // x# and x are one variable, so A1 is 1.5 * 2 = 3. Two strings joined by + concatenate to
        // 12, while a string plus a number adds to 3.
        var sheet = RunExcel(code, "Main").ActiveSheet;
        Assert.Equal(["3", "12", "3"], Enumerable.Range(1, 3).Select(r => sheet.GetCell(r, 1).Value));
    }

    // 空のセルも写す (写し先の古い値・書式が残らない)。End(xlUp) は連続ブロックの端まで進む
    [Fact]
    public void RangeCopy_CopiesEmptyCells_AndEndUpGoesToTheBlockEdge()
    {
        const string code = """
            Sub Main()
                Range("A1").Value = "src"
                Range("D1:D2").Value = "old"
                Range("D2").Font.Bold = True
                Range("A1:A2").Copy Range("D1")
                Range("F1:F4").Value = 1
                Range("G1").Value = Range("F4").End(xlUp).Row
            End Sub
            """;

        var sheet = RunExcel(code, "Main").ActiveSheet;
        // D2 held old and was bold; copying the empty A2 over it clears both.
        Assert.Equal(["src", ""], new[] { sheet.GetCell(1, 4).Value, sheet.GetCell(2, 4).Value });
        Assert.False(sheet.GetCell(2, 4).IsBold);
        // The copy reads A2 without creating it in the source.
        Assert.Null(sheet.TryGetCell(2, 1));
        // Going up from F4 through the filled F1:F4, End(xlUp) stops at row 1.
        Assert.Equal("1", sheet.GetCell(1, 7).Value);
    }

    // 実ファイルの dir ストリームには PROJECTVERSION (Id, Reserved=4, Major 4 バイト, Minor 2 バイト) がある
    [Fact]
    public void ExtractModules_ReadsPastTheProjectVersionRecord()
    {
        using var dir = new MemoryStream();
        using var bw = new BinaryWriter(dir);
        // Each record is written as a 2-byte id, a 4-byte size and then the payload.
        void Rec(ushort id, byte[] payload) { bw.Write(id); bw.Write((uint)payload.Length); bw.Write(payload); }
        Rec(0x0003, BitConverter.GetBytes((ushort)1252));
        // Written by hand because its size field says 4 while 6 bytes follow, so stepping by the
        // size alone would not land on the next record's id.
        bw.Write((ushort)0x0009); bw.Write(4u); bw.Write(0x5A3F1C2Bu); bw.Write((ushort)0x0019);
        Rec(0x0019, "Module1"u8.ToArray());
        Rec(0x001A, "Module1"u8.ToArray());
        Rec(0x0031, BitConverter.GetBytes(0));
        Rec(0x0021, []);
        Rec(0x002B, []);
        Rec(0x0010, []);
        var cf = new Ole2CompoundFile();
        // Both streams go through Compress before they are stored.
        cf.SetStream("VBA/dir", VbaProjectBinaryCodec.Compress(dir.ToArray()));
        cf.SetStream("VBA/Module1", VbaProjectBinaryCodec.Compress("Attribute VB_Name = \"Module1\"\r\nSub A()\r\nEnd Sub"u8.ToArray()));

        // Assert.Single also requires exactly one extracted module.
        var module = Assert.Single(VbaProjectBinaryCodec.ExtractModules(cf.ToArray()));

        Assert.Equal("Module1", module.Name);
        // The Attribute line is dropped, and the CRLF line break comes back as
        // Environment.NewLine.
        Assert.Equal("Sub A()" + Environment.NewLine + "End Sub", module.Code);
    }
}
