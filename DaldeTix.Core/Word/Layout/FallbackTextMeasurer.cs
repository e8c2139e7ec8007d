/*
 * Estimates text size without a real font renderer by summing fixed fractions of the font size per
 * character class. Family and slant are ignored, and any weight other than Normal widens the
 * result by 6%.
 */
using System;

namespace DaldeTix.Core.Word.Layout;

public readonly record struct TextMeasurement(double Width, double Height);

public sealed class FallbackTextMeasurer : ITextMeasurer
{
    public TextMeasurement MeasureText(string text, string fontFamily, double fontSizePx, TextWeightKind weight, TextSlantKind slant)
    {
        double baseWidth = Math.Max(1, fontSizePx);
        double fixedHeight = baseWidth * 1.35;

        if (string.IsNullOrEmpty(text))
        {
            return new TextMeasurement(0, fixedHeight);
        }

        double multiplier = weight == TextWeightKind.Normal ? 1.0 : 1.06;
        
        double estimatedWidth = 0.0;

        // Example at 10 px, normal weight: "Hi ." gives 5.6 + 3.5 + 3.2 + 3.5 = 15.8 wide and 13.5
        // high. Code points from U+2E80 upward, where the CJK blocks start, count as one full em.
        foreach (char c in text)
        {
            if (c == ' ')
            {
                estimatedWidth += baseWidth * 0.32;
            }
            else if (c >= 0x2E80)
            {
                estimatedWidth += baseWidth * 1.0;
            }
            else if ("ilI1.,:;'!".Contains(c))
            {
                estimatedWidth += baseWidth * 0.35;
            }
            else
            {
                estimatedWidth += baseWidth * 0.56;
            }
        }

        return new TextMeasurement(estimatedWidth * multiplier, fixedHeight);
    }
}
