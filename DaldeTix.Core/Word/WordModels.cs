/*
 * Plain data classes for a word-processing document: a run of formatted text, a paragraph of runs
 * with layout settings, and table border sides. The RTF, plain-text and other format services fill
 * and read them. Tab, line-break and page-break runs are flagged runs that the RTF writer emits as
 * control words, ignoring their Text.
 */
using DaldeTix.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.Word;

/// <summary>
/// Word文書の1ラン（文字書式）。
/// </summary>
public sealed class WordRunModel
{
    public string Text { get; set; } = string.Empty;
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public UnderlineKind Underline { get; set; }
    public bool IsStrikeThrough { get; set; }
    public VerticalScriptKind VerticalScript { get; set; }
    /// <summary>
    /// Defaults to Calibri, but RtfService and the plain-text loader set their own family on every
    /// run they create.
    /// </summary>
    public string FontFamily { get; set; } = "Calibri";
    public string AsciiFontFamily { get; set; } = string.Empty;
    public string EastAsiaFontFamily { get; set; } = string.Empty;
    public double FontSizePt { get; set; } = 11;
    public string TextColorHex { get; set; } = "000000";
    public string HighlightColorHex { get; set; } = string.Empty;
    /// <summary>
    /// A run with one of these three flags set is treated as a marker by the RTF writer, which
    /// emits only the matching control word.
    /// </summary>
    public bool IsTab { get; set; }
    public bool IsLineBreak { get; set; }
    public bool IsPageBreak { get; set; }
    public string HyperlinkUrl { get; set; } = string.Empty;
    public WordImageModel? InlineImage { get; set; }
}

/// <summary>
/// Word文書の1段落（段落枠・インデント等）。
/// </summary>
public sealed class WordParagraphModel : IWordBlockModel
{
    public List<WordRunModel> Runs { get; set; } = new();
    /// <summary>
    /// Tab runs give "\t" and line-break runs give "\n", while every other run adds its Text. For
    /// runs [Text "a", tab, Text "b"] the result is "a\tb".
    /// </summary>
    public string FullText => string.Concat(Runs.Select(r => r.IsTab ? "\t" : r.IsLineBreak ? "\n" : r.Text));
    public TextAlignmentKind Alignment { get; set; }
    public HeadingLevelKind HeadingLevel { get; set; }
    public bool IsBullet { get; set; }
    public string ListMarkerText { get; set; } = string.Empty;
    public int ListLevel { get; set; }
    public double IndentLeftPt { get; set; }
    public double IndentRightPt { get; set; }
    public double IndentFirstLinePt { get; set; }
    public double IndentHangingPt { get; set; }
    public double SpacingBeforePt { get; set; }
    /// <summary>
    /// New paragraphs default to 8 pt after and a 1.15 line multiplier. The RTF reader does not set
    /// either of these.
    /// </summary>
    public double SpacingAfterPt { get; set; } = 8;
    public LineSpacingRuleKind LineSpacingRule { get; set; }
    public double LineSpacingMultiplier { get; set; } = 1.15;
    public string StyleId { get; set; } = string.Empty;
    public string ShadingColorHex { get; set; } = string.Empty;
    public string BottomBorderColorHex { get; set; } = string.Empty;
    public bool PageBreakBefore { get; set; }
}

/// <summary>罫線の片側</summary>
public sealed class WordBorderSideModel
{
    /// <summary>
    /// Each side defaults to a thin border in BFBFBF, 0.5 pt wide.
    /// </summary>
    public Excel.CellBorderStyleKind Style { get; set; } = Excel.CellBorderStyleKind.Thin;
    public string ColorHex { get; set; } = "BFBFBF";
    public double WidthPt { get; set; } = 0.5;
}

/// <summary>表の罫線（上下左右）</summary>
public sealed class WordTableBordersModel
{
    /// <summary>
    /// Each side is its own instance, so changing one side's properties leaves the other sides
    /// unchanged.
    /// </summary>
    public WordBorderSideModel Top { get; set; } = new();
    public WordBorderSideModel Bottom { get; set; } = new();
    public WordBorderSideModel Left { get; set; } = new();
    public WordBorderSideModel Right { get; set; } = new();
}
