/*
 * Holds the result of layout. A document is a list of pages; each page has its size, its margins
 * in pixels, its header and footer text and the blocks placed on it. Every block carries its
 * rectangle and the index of the model block it came from.
 */
using System.Collections.Generic;

namespace DaldeTix.Core.Word.Layout;

public sealed class DocumentLayout
{
    public List<PageLayout> Pages { get; set; } = new();
}

public sealed class PageLayout
{
    public int PageNumber { get; set; } = 1;
    /// <summary>
    /// Set only after every block is placed, when the page count is known.
    /// </summary>
    public int TotalPages { get; set; } = 1;
    public double Width { get; set; } = 793.7;
    public double Height { get; set; } = 1122.5;
    public double MarginLeft { get; set; } = 96.0;
    public double MarginTop { get; set; } = 96.0;
    public double MarginRight { get; set; } = 96.0;
    public double MarginBottom { get; set; } = 96.0;
    public string HeaderText { get; set; } = string.Empty;
    public string FooterText { get; set; } = string.Empty;

    public List<BlockLayout> Blocks { get; set; } = new();
}

public abstract class BlockLayout
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// A value of -1 means the block is not tied to a model block; a source block split over
    /// several pages gives several blocks with the same index.
    /// </summary>
    public int SourceBlockIndex { get; set; } = -1;
}

public sealed class ParagraphLayout : BlockLayout
{
    public DaldeTix.Core.Models.TextAlignmentKind Alignment { get; set; }
    public List<LineLayout> Lines { get; set; } = new();
    public string ShadingColorHex { get; set; } = string.Empty;
    public string BottomBorderColorHex { get; set; } = string.Empty;
}

public sealed class LineLayout
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double BaselineY { get; set; }
    public List<RunLayout> Runs { get; set; } = new();
}
