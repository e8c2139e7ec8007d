/*
 * Round-trips a small Word document model through WordDocumentIO in each supported file format and
 * checks what survives: run formatting, Japanese text, tables and their position among paragraphs,
 * cell paragraphs, headings and highlight. Most tests build the model with Sample, then Save and
 * Load it again through a throwaway temp file. A few tests instead build the input directly with
 * the Open XML SDK, a hand-made OLE stream or an RTF string, to check how Word-written details are
 * read. The last test checks how LayoutEngine moves a block that does not fit onto the next page.
 */
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DaldeTix.Core.Tests;

public class WordFormatTests
{
    /// <summary>
    /// Paragraphs and Tables hold the same objects that Blocks lists in document order (p1, p2,
    /// table, p3), so tests can reach a block either by kind or by position.
    /// </summary>
    private static WordDocumentModel Sample()
    {
        var doc = new WordDocumentModel();
        var p1 = new WordParagraphModel();
        p1.Runs.Add(new WordRunModel { Text = "太字赤", IsBold = true, TextColorHex = "FF0000", FontSizePt = 16 });
        p1.Runs.Add(new WordRunModel { Text = " and " });
        p1.Runs.Add(new WordRunModel { Text = "italic", IsItalic = true, Underline = UnderlineKind.Single, FontSizePt = 12 });
        var p2 = new WordParagraphModel();
        p2.Runs.Add(new WordRunModel { Text = "日本語の段落です。" });
        var table = new WordTableModel { RowCount = 2, ColumnCount = 2 };
        table.Rows.Add([new() { Text = "見出し" }, new() { Text = "B" }]);
        table.Rows.Add([new() { Text = "1" }, new() { Text = "値" }]);
        var p3 = new WordParagraphModel();
        p3.Runs.Add(new WordRunModel { Text = "末尾" });
        doc.Paragraphs.AddRange([p1, p2, p3]);
        doc.Tables.Add(table);
        doc.Blocks.AddRange([p1, p2, table, p3]);
        return doc;
    }

    private static WordDocumentModel RoundTrip(string ext, WordDocumentModel? doc = null)
    {
        // The "N" Guid format gives 32 hex digits with no dashes, so parallel test runs never
        // share a file; the extension picks the format for both Save and Load.
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}{ext}");
        try
        {
            // The finally deletes the temp file even when Save or Load throws.
            WordDocumentIO.Save(doc ?? Sample(), path);
            return WordDocumentIO.Load(path);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Empty paragraphs are dropped, so empty paragraphs written around tables or at the end of a
    /// file do not change the comparison.
    /// </summary>
    private static List<string> Texts(WordDocumentModel doc)
        => doc.Paragraphs.Select(p => p.FullText).Where(t => t.Length > 0).ToList();

    [Theory]
    [InlineData(".docx")]
    [InlineData(".rtf")]
    [InlineData(".doc")]
    [InlineData(".jtd")]
    public void RoundTrip_KeepsRunFormattingAndJapaneseText(string ext)
    {
        var doc = RoundTrip(ext);

        // The first block must still be p1, and its runs are looked up by text, so a format may
        // split or merge runs as long as each styled text keeps its flags.
        var p = doc.Blocks.OfType<WordParagraphModel>().First();
        var bold = p.Runs.Single(r => r.Text == "太字赤");
        Assert.True(bold.IsBold);
        Assert.Equal("FF0000", bold.TextColorHex);
        Assert.Equal(16, bold.FontSizePt);
        var italic = p.Runs.Single(r => r.Text == "italic");
        Assert.True(italic.IsItalic);
        Assert.Equal(UnderlineKind.Single, italic.Underline);
        Assert.Equal(12, italic.FontSizePt);
        Assert.False(p.Runs.Single(r => r.Text == " and ").IsBold);
        Assert.NotEqual("FF0000", p.Runs.Single(r => r.Text == " and ").TextColorHex);   // 赤の後の既定色は赤にならない
        Assert.Contains("日本語の段落です。", Texts(doc));
    }

    [Theory]
    [InlineData(".docx")]
    [InlineData(".rtf")]
    [InlineData(".doc")]
    public void RoundTrip_KeepsTableBetweenParagraphs(string ext)
    {
        var doc = RoundTrip(ext);

        var table = Assert.Single(doc.Tables);
        Assert.Equal([["見出し", "B"], ["1", "値"]], table.Rows.Select(r => r.Select(c => c.Text).ToArray()).ToArray());
        // Empty paragraphs are filtered out before indexing, so blocks[2] must be the same table
        // instance found in Tables and blocks[3] the closing paragraph.
        var blocks = doc.Blocks.Where(b => b is not WordParagraphModel p || p.FullText.Length > 0).ToList();
        Assert.Same(table, blocks[2]);
        Assert.Equal("末尾", Assert.IsType<WordParagraphModel>(blocks[3]).FullText);
    }

    [Theory]
    [InlineData(".jtd")]
    [InlineData(".txt")]
    public void RoundTrip_FlatFormatsWriteTableRowsAsTabbedLines(string ext)
    {
        var doc = RoundTrip(ext);

        // Sample's 2×2 table is expected as two lines with cells joined by a tab, between the
        // second paragraph and "末尾"; the first paragraph's three runs join into one line.
        Assert.Equal(["太字赤 and italic", "日本語の段落です。", "見出し\tB", "1\t値", "末尾"], Texts(doc));
    }

    [Fact]
    public void Docx_KeepsRibbonHeadingsAndHighlight_AndWritesTheTableGrid()
    {
        var doc = Sample();
        // Paragraphs[1] is p2 and Paragraphs[2] is p3; after reload p3 must come back with no
        // heading, so HeadingLevel decides the heading and a leftover StyleId does not.
        doc.Paragraphs[1].HeadingLevel = HeadingLevelKind.Heading1;   // 見出し 1 は HeadingLevel だけを変える
        doc.Paragraphs[2].StyleId = "Heading2";                        // 読み込んだ見出しを「標準」に戻した段落
        doc.Paragraphs[0].Runs[2].HighlightColorHex = "FFFF00";
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.docx");
        try
        {
            WordDocumentIO.Save(doc, path);
            // The package is opened read-only and closed before Load; two GridColumn elements must
            // match the table's ColumnCount of 2.
            using (var pkg = WordprocessingDocument.Open(path, false))
                Assert.Equal(2, pkg.MainDocumentPart!.Document.Body!.Descendants<W.GridColumn>().Count());

            var back = WordDocumentIO.Load(path);
            Assert.Equal(HeadingLevelKind.Heading1, back.Paragraphs[1].HeadingLevel);
            Assert.Equal(HeadingLevelKind.None, back.Paragraphs[2].HeadingLevel);
            // Runs[2] of the first paragraph is the "italic" run, so the highlight is checked on
            // that run.
            Assert.Equal("FFFF00", back.Paragraphs[0].Runs.Single(r => r.Text == "italic").HighlightColorHex);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Docx_WordAttributesResolve_ThemeColourHighlightNumberingAndLandscapeSaveAgain()
    {
        // Word が書く属性: テーマ色・蛍光ペン・番号付き段落・横向き
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.docx");
        try
        {
            using (var pkg = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var main = pkg.AddMainDocumentPart();
                // Numbering instance 1 points at abstract list 1, whose level 0 uses decimal
                // numbers; the paragraph below refers to level 0 of instance 1, so its marker is
                // expected as "1. ".
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(
                    new W.AbstractNum(new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.Decimal }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                    new W.NumberingInstance(new W.AbstractNumId { Val = 1 }) { NumberID = 1 });
                // The colour value is "auto" but carries a theme colour, so the reader must
                // resolve the theme colour rather than keep "auto".
                var run = new W.Run(new W.RunProperties(new W.Color { Val = "auto", ThemeColor = W.ThemeColorValues.Accent2 }, new W.Highlight { Val = W.HighlightColorValues.Yellow }), new W.Text("色"));
                var item = new W.Paragraph(new W.ParagraphProperties(new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = 1 })), new W.Run(new W.Text("一")));
                // The page width is set larger than the height and the orientation is marked
                // landscape.
                main.Document = new W.Document(new W.Body(new W.Paragraph(run), item,
                    new W.SectionProperties(new W.PageSize { Width = 16838, Height = 11906, Orient = W.PageOrientationValues.Landscape })));
            }

            var doc = WordDocumentIO.Load(path);
            var colored = doc.Paragraphs[0].Runs[0];
            Assert.Equal("ED7D31", colored.TextColorHex); // テーマ無しの既定 accent2
            Assert.Equal("FFFF00", colored.HighlightColorHex);
            Assert.Equal("1. ", doc.Paragraphs[1].ListMarkerText);
            Assert.True(doc.Section.IsLandscape);

            doc.Section.IsLandscape = false; // 画面で縦向きにして保存し直す
            // Saving over the same path shows that turning IsLandscape off is written back, not
            // only read.
            WordDocumentIO.Save(doc, path);
            Assert.False(WordDocumentIO.Load(path).Section.IsLandscape);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Jtd_ReadsEverySmallZlibChunkOfTheBody()
    {
        // Compresses the string's UTF-16 bytes (Encoding.Unicode) into one complete zlib stream.
        static byte[] Z(string s)
        {
            using var ms = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal)) z.Write(System.Text.Encoding.Unicode.GetBytes(s));
            return ms.ToArray();
        }
        var ole = new DaldeTix.Core.Common.Ole2CompoundFile();
        // Three separate zlib streams are joined into one DocumentText stream, so a reader that
        // stops at the end of the first stream would return only one line; each line's trailing CR
        // LF must not show up in the paragraph text.
        ole.SetStream("DocumentText", [.. Z("一行目です。\r\n"), .. Z("二行目です。\r\n"), .. Z("三行目です。\r\n")]);
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.jtd");
        try
        {
            ole.Save(path);
            Assert.Equal(["一行目です。", "二行目です。", "三行目です。"], WordDocumentIO.Load(path).Paragraphs.Select(p => p.FullText));
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(".doc")]
    [InlineData(".rtf")]
    public void RoundTrip_KeepsEveryParagraphOfATableCell(string ext)
    {
        var doc = Sample();
        var second = new WordParagraphModel();
        second.Runs.Add(new WordRunModel { Text = "二段落目" });
        // The first cell now holds "見出し" and "二段落目" as two paragraphs, and the expected cell text
        // joins them with "\n".
        doc.Tables[0].Rows[0][0].Paragraphs.Add(second);   // 1 行目 1 列目のセルに 2 段落

        var table = Assert.Single(RoundTrip(ext, doc).Tables);

        Assert.Equal([["見出し\n二段落目", "B"], ["1", "値"]], table.Rows.Select(r => r.Select(c => c.Text).ToArray()).ToArray());
    }

    [Fact]
    public void Doc_KeepsAnEmptyCellAfterTheFirstInItsRow()
    {
        var doc = Sample();
        // Only the second cell of the first row is emptied, so an empty cell that follows a filled
        // one in the same row must stay in place as "" rather than be dropped or shift its
        // neighbours.
        doc.Tables[0].Rows[0][1] = new WordTableCellModel();   // 1 行目 2 列目を空のセルに

        var table = Assert.Single(RoundTrip(".doc", doc).Tables);

        Assert.Equal([["見出し", ""], ["1", "値"]], table.Rows.Select(r => r.Select(c => c.Text).ToArray()).ToArray());
    }

    [Fact]
    public void Doc_KeepsAlignmentAndRunFormattingPastOneFormattingPage()
    {
        var doc = new WordDocumentModel();
        // Fifty paragraphs share one alignment and run format, and every one is checked, so
        // formatting lost after some count of paragraphs fails the test.
        for (int i = 0; i < 50; i++)
        {
            var p = new WordParagraphModel { Alignment = TextAlignmentKind.Center };
            p.Runs.Add(new WordRunModel { Text = $"段落{i}", IsBold = true, IsItalic = true, Underline = UnderlineKind.Single, FontSizePt = 14, TextColorHex = "FF0000" });
            doc.Paragraphs.Add(p);
            doc.Blocks.Add(p);
        }

        var back = RoundTrip(".doc", doc);

        Assert.Equal(50, back.Paragraphs.Count);
        Assert.All(back.Paragraphs, p => Assert.Equal(TextAlignmentKind.Center, p.Alignment));
        Assert.All(back.Paragraphs, p => Assert.True(p.Runs.Single().IsBold && p.Runs.Single().IsItalic && p.Runs.Single().TextColorHex == "FF0000"));
    }

    [Fact]
    public void Rtf_KeepsJapaneseFontName()
    {
        var doc = Sample();
        // Only the run of the second paragraph gets the font, so the reloaded run is found by its
        // text rather than by position.
        doc.Paragraphs[1].Runs[0].FontFamily = "ＭＳ 明朝";

        var back = RoundTrip(".rtf", doc);

        Assert.Equal("ＭＳ 明朝", back.Paragraphs.Single(p => p.FullText == "日本語の段落です。").Runs[0].FontFamily);
    }

    // ワープロが書くフォント表: 入れ子の panose / falt グループと \'hh で書いたフォント名
    [Fact]
    public void Rtf_ReadsFontNamesPastNestedGroupsAndHexEscapes()
    {
        // The second font's name is written only as \'hh escapes and is followed by a nested falt
        // group, and both fonts carry a nested panose group; the expected names are the ones in
        // the assertion.
        const string rtf = @"{\rtf1\ansi\ansicpg932\deff0{\fonttbl{\f0\froman\fcharset0\fprq2{\*\panose 02020603050405020304}Times New Roman;}"
            + @"{\f1\fnil\fcharset128\fprq1{\*\panose 02020609040205080304}\'82\'6c\'82\'72 \'96\'be\'92\'a9{\*\falt MS Mincho};}}"
            + @"\f0 Roman\par \f1 Mincho\par}";

        var doc = new RtfService().ParseRtf(rtf);

        Assert.Equal(["Times New Roman", "ＭＳ 明朝"], doc.Paragraphs.Take(2).Select(p => p.Runs[0].FontFamily));
    }

    [Fact]
    public void Txt_LoadAndSaveAgain_DoesNotAddABlankParagraph()
    {
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.txt");
        try
        {
            // The file ends with a newline, and neither loading nor saving it again may turn that
            // into a third, empty paragraph.
            File.WriteAllText(path, "一行目\n二行目\n");
            var doc = WordDocumentIO.Load(path);
            Assert.Equal(["一行目", "二行目"], doc.Paragraphs.Select(p => p.FullText));

            WordDocumentIO.Save(doc, path);
            Assert.Equal(2, WordDocumentIO.Load(path).Paragraphs.Count);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Docx_KeepsVerticallyMergedCells()
    {
        var doc = Sample();
        // Rows[1][0] continues the merge started by the "見出し" cell above it, so the expected flags
        // for column 0 are false then true.
        doc.Tables[0].Rows[1][0].IsMergedContinuation = true;   // 「見出し」を下の行と縦結合

        var table = Assert.Single(RoundTrip(".docx", doc).Tables);

        Assert.Equal([false, true], table.Rows.Select(r => r[0].IsMergedContinuation));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Layout_BlockThatDoesNotFitAtTheBottomStartsOnTheNextPage(bool isTable)
    {
        var doc = new WordDocumentModel();
        // 680 pt of spacing after the first paragraph pushes the second block to the bottom of
        // page one, where it does not fit.
        var first = new WordParagraphModel { SpacingAfterPt = 680 };   // 次の段落/表が下余白の直前から始まる
        first.Runs.Add(new WordRunModel { Text = "前" });
        doc.Blocks.Add(first);
        if (isTable)
        {
            var table = new WordTableModel { RowCount = 1, ColumnCount = 1 };
            table.Rows.Add([new() { Text = "表" }]);
            doc.Blocks.Add(table);
        }
        else
        {
            var next = new WordParagraphModel();
            next.Runs.Add(new WordRunModel { Text = "後" });
            doc.Blocks.Add(next);
        }

        var layout = DaldeTix.Core.Word.Layout.LayoutEngine.CalculateLayout(doc);

        // Each page holds one block, and the block on page two has SourceBlockIndex 1, so the
        // whole second block moves rather than being split or dropped.
        Assert.Equal([1, 1], layout.Pages.Select(p => p.Blocks.Count));
        Assert.Equal(1, layout.Pages[1].Blocks[0].SourceBlockIndex);
    }
}
