/*
 * Mutable data classes describe a Word document: a section holding page geometry, an ordered block
 * list, and the table, shape, image and WordArt block types. The only behaviour is in the table
 * cell's Text property, which keeps one string and a paragraph list in step. The WordPress copy
 * service walks Blocks, and falls back to the separate per-type lists when Blocks is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;

namespace DaldeTix.Core.Word;

public sealed class WordTableCellModel
{
    private string _legacyText = string.Empty;

    public List<WordParagraphModel> Paragraphs { get; set; } = new();

    /// <summary>
    /// Reading prefers the paragraph list: when paragraphs exist, their FullText values are joined
    /// with "\n" (paragraphs "a" and "b" give "a\nb") and the stored string is ignored. The stored
    /// string is returned only when the list is empty.
    /// </summary>
    public string Text
    {
        get
        {
            if (Paragraphs.Count > 0)
            {
                return string.Join("\n", Paragraphs.Select(p => p.FullText));
            }
            return _legacyText;
        }
        set
        {
            // Setting replaces every paragraph and turns null into an empty string. An empty value
            // leaves the list empty, so the getter then returns the empty string.
            _legacyText = value ?? string.Empty;
            Paragraphs.Clear();
            if (!string.IsNullOrEmpty(_legacyText))
            {
                var p = new WordParagraphModel
                {
                    SpacingAfterPt = 2
                };
                // The run copies IsBold at the moment Text is set. In an object initializer,
                // IsBold must therefore come before Text to have any effect, and changing IsBold
                // later leaves the existing run unchanged.
                p.Runs.Add(new WordRunModel
                {
                    Text = _legacyText,
                    IsBold = IsBold,
                    FontSizePt = 10.5
                });
                Paragraphs.Add(p);
            }
        }
    }

    public bool IsBold { get; set; }
    public string BackgroundColorHex { get; set; } = "FFFFFF";
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
    public WordTableBordersModel Borders { get; set; } = new();
    /// <summary>
    /// Marks a cell covered by a neighbour's ColSpan or RowSpan; AppendTable skips such cells when
    /// it writes rows.
    /// </summary>
    public bool IsMergedContinuation { get; set; }
    public double WidthPt { get; set; }
    public VerticalAlignmentKind VerticalAlign { get; set; }
}

public sealed class WordTableModel : IWordBlockModel
{
    public int RowCount { get; set; }
    public int ColumnCount { get; set; }
    public List<List<WordTableCellModel>> Rows { get; set; } = new();
    public List<double> ColumnWidthsPt { get; set; } = new();
    public List<double> RowHeightsPt { get; set; } = new();
    public WordTableBordersModel Borders { get; set; } = new();
}

public sealed class WordShapeModel : IWordBlockModel
{
    public ShapeTypeKind ShapeType { get; set; }
    /// <summary>
    /// 914400 EMU is one inch (72 pt), so a new shape is one inch square.
    /// </summary>
    public long WidthEmu { get; set; } = 914400;
    public long HeightEmu { get; set; } = 914400;
    public bool IsFloating { get; set; }
    public double OffsetXPt { get; set; }
    public double OffsetYPt { get; set; }
    public string FillColorHex { get; set; } = "FFFFFF";
    public string OutlineColorHex { get; set; } = "000000";
    public double OutlineWidthPt { get; set; } = 1.0;
    public string Text { get; set; } = string.Empty;
    public string TextColorHex { get; set; } = "000000";
    public double FontSizePt { get; set; } = 11.0;
}

public sealed class WordImageModel : IWordBlockModel
{
    public byte[] ImageData { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = "image/png";
    /// <summary>
    /// Two inches square by default (1828800 = 2 × 914400 EMU).
    /// </summary>
    public long WidthEmu { get; set; } = 1828800;
    public long HeightEmu { get; set; } = 1828800;
}

public sealed class WordWordArtModel : IWordBlockModel
{
    public string Text { get; set; } = "WordArt";
    public WordArtPresetKind Preset { get; set; }
    public double FontSizePt { get; set; } = 32.0;
    public string FontFamily { get; set; } = "Yu Gothic UI";
    public string FillColorHex { get; set; } = "2563EB";
    public string OutlineColorHex { get; set; } = "1E3A8A";
    public double OutlineThicknessPt { get; set; } = 1.5;
    public bool HasShadow { get; set; } = true;
    public TextAlignmentKind Alignment { get; set; } = TextAlignmentKind.Center;
}

public sealed class WordDocumentModel
{
    public string Title { get; set; } = "新規ドキュメント";
    public string Author { get; set; } = string.Empty;
    public WordSectionModel Section { get; set; } = new();

    /// <summary>
    /// Document content in reading order. When this is empty but Paragraphs is not, the copy
    /// service builds its block list from the per-type lists below, grouped by type rather than in
    /// document order.
    /// </summary>
    public List<IWordBlockModel> Blocks { get; set; } = new();

    public List<WordParagraphModel> Paragraphs { get; set; } = new();
    public List<WordTableModel> Tables { get; set; } = new();
    public List<WordImageModel> Images { get; set; } = new();
    public List<WordShapeModel> Shapes { get; set; } = new();
    public List<WordWordArtModel> WordArts { get; set; } = new();

    public List<VbaModuleModel> VbaModules { get; set; } = new();
    public byte[]? RawVbaProjectBytes { get; set; }
}

public sealed class WordSectionModel
{
    /// <summary>
    /// Sizes and margins are in points; the 72 pt defaults give one-inch margins on each side.
    /// </summary>
    public double PageWidthPt { get; set; } = 595.3;
    public double PageHeightPt { get; set; } = 841.9;
    public bool IsLandscape { get; set; }
    public string Orient { get; set; } = string.Empty;
    public double MarginTopPt { get; set; } = 72;
    public double MarginBottomPt { get; set; } = 72;
    public double MarginLeftPt { get; set; } = 72;
    public double MarginRightPt { get; set; } = 72;
    public string HeaderText { get; set; } = string.Empty;
    public string FooterText { get; set; } = string.Empty;
}
