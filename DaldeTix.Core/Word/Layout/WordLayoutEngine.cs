/*
 * Lets layout measure a text run for a given font family, pixel size, weight and slant. Normal
 * aliases Regular, and Heavy aliases ExtraBold.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word.Layout;

public interface ITextMeasurer
{
    TextMeasurement MeasureText(string text, string fontFamily, double fontSizePx, TextWeightKind weight, TextSlantKind slant);
}
public enum TextSlantKind { Normal, Italic }
public enum TextWeightKind { Regular, Normal = Regular, Bold, ExtraBold, Heavy = ExtraBold }
