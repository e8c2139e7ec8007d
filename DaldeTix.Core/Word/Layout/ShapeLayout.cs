/*
 * Carries placed shapes and images; formatting and image bytes are copied from the model, while
 * position and pixel size come from layout.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word.Layout;

public sealed class ShapeLayout : BlockLayout
{
    public ShapeTypeKind ShapeType { get; set; }
    public string FillColorHex { get; set; } = "FFFFFF";
    public string OutlineColorHex { get; set; } = "000000";
    public double OutlineWidthPt { get; set; } = 1.0;
    public string Text { get; set; } = string.Empty;
    public string TextColorHex { get; set; } = "000000";
    public double FontSizePt { get; set; } = 11.0;
}

public sealed class ImageLayout : BlockLayout
{
    public byte[] ImageData { get; set; } = System.Array.Empty<byte>();
    public string ContentType { get; set; } = "image/png";
}
