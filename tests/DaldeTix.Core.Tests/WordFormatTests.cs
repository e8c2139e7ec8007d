using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DaldeTix.Core.Tests;

public class WordFormatTests
{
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

    private static WordDocumentModel RoundTrip(string ext)
    {
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}{ext}");
        try
        {
            WordDocumentIO.Save(Sample(), path);
            return WordDocumentIO.Load(path);
        }
        finally { File.Delete(path); }
    }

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

        Assert.Equal(["太字赤 and italic", "日本語の段落です。", "見出し\tB", "1\t値", "末尾"], Texts(doc));
    }

    [Fact]
    public void Docx_KeepsRibbonHeadingsAndHighlight_AndWritesTheTableGrid()
    {
        var doc = Sample();
        doc.Paragraphs[1].HeadingLevel = HeadingLevelKind.Heading1;   // 見出し 1 は HeadingLevel だけを変える
        doc.Paragraphs[2].StyleId = "Heading2";                        // 読み込んだ見出しを「標準」に戻した段落
        doc.Paragraphs[0].Runs[2].HighlightColorHex = "FFFF00";
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}.docx");
        try
        {
            WordDocumentIO.Save(doc, path);
            using (var pkg = WordprocessingDocument.Open(path, false))
                Assert.Equal(2, pkg.MainDocumentPart!.Document.Body!.Descendants<W.GridColumn>().Count());

            var back = WordDocumentIO.Load(path);
            Assert.Equal(HeadingLevelKind.Heading1, back.Paragraphs[1].HeadingLevel);
            Assert.Equal(HeadingLevelKind.None, back.Paragraphs[2].HeadingLevel);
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
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(
                    new W.AbstractNum(new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.Decimal }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                    new W.NumberingInstance(new W.AbstractNumId { Val = 1 }) { NumberID = 1 });
                var run = new W.Run(new W.RunProperties(new W.Color { Val = "auto", ThemeColor = W.ThemeColorValues.Accent2 }, new W.Highlight { Val = W.HighlightColorValues.Yellow }), new W.Text("色"));
                var item = new W.Paragraph(new W.ParagraphProperties(new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = 1 })), new W.Run(new W.Text("一")));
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
            WordDocumentIO.Save(doc, path);
            Assert.False(WordDocumentIO.Load(path).Section.IsLandscape);
        }
        finally { File.Delete(path); }
    }
}
