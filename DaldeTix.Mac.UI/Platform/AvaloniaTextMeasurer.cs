/*
 * Measures a text run for the shared layout code by mapping its weight and slant kinds onto an
 * Avalonia typeface through MacFontResolver, then laying the text out with FormattedText and
 * reporting its width and height.
 */
using Avalonia.Media;
using DaldeTix.Core.Word.Layout;
using System;

namespace DaldeTix.Mac.UI.Platform;

/// <summary>
/// Avalonia の FormattedText を使った ITextMeasurer 実装。
/// </summary>
public sealed class AvaloniaTextMeasurer : ITextMeasurer
{
    public TextMeasurement MeasureText(string text, string fontFamily, double fontSizePx, TextWeightKind weight, TextSlantKind slant)
    {
        // Bold and Heavy map to Bold and ExtraBold, and every other weight falls back to Normal.
        var avWeight = weight switch
        {
            TextWeightKind.Bold => FontWeight.Bold,
            TextWeightKind.Heavy => FontWeight.ExtraBold,
            _ => FontWeight.Normal
        };
        var avStyle = slant == TextSlantKind.Italic ? FontStyle.Italic : FontStyle.Normal;
        var typeface = MacFontResolver.CreateTypeface(fontFamily, avStyle, avWeight);

        // Sizes below 1 px are raised to 1.
        var size = Math.Max(1.0, fontSizePx);
        var formatted = new FormattedText(
            string.IsNullOrEmpty(text) ? " " : text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            Brushes.Black);

        // Empty text was laid out as a single space so its height still comes from the font, but
        // its width is reported as 0.
        return new TextMeasurement(
            string.IsNullOrEmpty(text) ? 0 : formatted.WidthIncludingTrailingWhitespace,
            Math.Max(1.0, formatted.Height));
    }
}
