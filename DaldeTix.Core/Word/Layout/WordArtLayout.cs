/*
 * Carries a placed WordArt block with its copied style and the box size and position chosen during
 * layout.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word.Layout;

public sealed class WordArtLayout : BlockLayout
{
    public WordArtPresetKind Preset { get; set; }
    /// <summary>
    /// Can be empty even though a placeholder word gave the box its size.
    /// </summary>
    public string Text { get; set; } = string.Empty;
    public double FontSizePt { get; set; } = 32.0;
    public string FontFamily { get; set; } = "Yu Gothic UI";
    public string FillColorHex { get; set; } = "2563EB";
    public string OutlineColorHex { get; set; } = "1E3A8A";
    public double OutlineThicknessPt { get; set; } = 1.5;
    public bool HasShadow { get; set; } = true;
    public TextAlignmentKind Alignment { get; set; } = TextAlignmentKind.Center;
}
