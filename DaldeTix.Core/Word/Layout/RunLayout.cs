/*
 * Carries one measured piece of run text with its position, size and copied formatting.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word.Layout;

public sealed class RunLayout
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Calibri";
    public double FontSizePt { get; set; } = 11.0;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public UnderlineKind Underline { get; set; }
    public bool IsStrikeThrough { get; set; }
    public string TextColorHex { get; set; } = "000000";
    public string HighlightColorHex { get; set; } = string.Empty;
    public VerticalScriptKind VerticalScript { get; set; }
    public string HyperlinkUrl { get; set; } = string.Empty;
    /// <summary>
    /// Holds -1 for pieces the engine makes itself, such as bullet and page-break markers.
    /// </summary>
    public int SourceRunIndex { get; set; } = -1;
    /// <summary>
    /// Offset of the piece within the run's laid-out text, where a tab counts as four spaces.
    /// </summary>
    public int SourceCharStart { get; set; }
}
