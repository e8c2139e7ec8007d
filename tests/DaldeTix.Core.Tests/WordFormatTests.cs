using DaldeTix.Core.Models;
using DaldeTix.Core.Word;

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
}
