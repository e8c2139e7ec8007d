/*
 * Holds a theme's color scheme and Latin fonts, and turns DrawingML color elements, scheme names
 * and w:highlight names into six-digit uppercase hex. FromThemePart starts from built-in defaults
 * and overwrites only the slots and fonts the theme part supplies, so a missing or partial theme
 * still resolves the standard names. ResolveColorElement sends scheme colors through
 * ResolveSchemeName, and the converters pass raw hex through NormalizeRgbHex, which returns an
 * empty string for anything it cannot read.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;

namespace DaldeTix.Core.Common;

/// <summary>文書のテーマパート（配色・フォント）を読み、テーマ色名を RGB に解決する</summary>
public sealed class OfficeThemePalette
{
    /// <summary>
    /// Default scheme colors keyed case-insensitively by theme element local names. FromThemePart
    /// replaces entries, so a slot the theme lacks keeps its value here; ResolveSchemeName maps
    /// aliases onto these short keys.
    /// </summary>
    private readonly Dictionary<string, string> _schemeColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dk1"] = "000000", ["lt1"] = "FFFFFF", ["dk2"] = "44546A", ["lt2"] = "E7E6E6",
        ["accent1"] = "4472C4", ["accent2"] = "ED7D31", ["accent3"] = "A5A5A5", ["accent4"] = "FFC000",
        ["accent5"] = "5B9BD5", ["accent6"] = "70AD47", ["hlink"] = "0563C1", ["folHlink"] = "954F72",
    };

    /// <summary>
    /// Fallback fonts for a theme with no Latin typeface; FromThemePart replaces them only with
    /// non-blank values.
    /// </summary>
    public string MinorFont { get; private set; } = "Calibri";
    public string MajorFont { get; private set; } = "Calibri Light";

    public static OfficeThemePalette FromThemePart(ThemePart? themePart)
    {
        var palette = new OfficeThemePalette();
        // A null part, theme or theme-elements node each return the defaults unchanged.
        var elements = themePart?.Theme?.ThemeElements;
        if (elements == null) return palette;

        var scheme = elements.ColorScheme;
        if (scheme != null)
        {
            foreach (var child in scheme.ChildElements)
            {
                // Each scheme child carries either srgbClr or sysClr, and for a system color the
                // lastClr attribute holds the stored RGB. A child with neither keeps its default,
                // and the key is the child's local name, so slots not in the defaults are simply
                // added.
                var rgb = child.GetFirstChild<A.RgbColorModelHex>()?.Val?.Value
                          ?? child.GetFirstChild<A.SystemColor>()?.LastColor?.Value;
                if (!string.IsNullOrEmpty(rgb)) palette._schemeColors[child.LocalName] = NormalizeRgbHex(rgb);
            }
        }

        var fonts = elements.FontScheme;
        var minor = fonts?.MinorFont?.LatinFont?.Typeface?.Value;
        var major = fonts?.MajorFont?.LatinFont?.Typeface?.Value;
        if (!string.IsNullOrWhiteSpace(minor)) palette.MinorFont = minor;
        if (!string.IsNullOrWhiteSpace(major)) palette.MajorFont = major;
        return palette;
    }

    /// <summary>テーマ色名（"accent1", "text1", "tx1", "background2" など）を 6 桁の RGB に解決する</summary>
    public string ResolveSchemeName(string name)
    {
        // Null becomes empty and surrounding spaces are dropped before the alias switch. Aliases
        // are compared lower-cased, but the fallback keeps the caller's casing, which the
        // case-insensitive dictionary absorbs. Example: "Text1" maps to dk1 and gives 000000 on
        // defaults; "foo" finds nothing and gives empty.
        var key = (name ?? string.Empty).Trim();
        key = key.ToLowerInvariant() switch
        {
            "text1" or "tx1" or "dark1" => "dk1",
            "text2" or "tx2" or "dark2" => "dk2",
            "background1" or "bg1" or "light1" => "lt1",
            "background2" or "bg2" or "light2" => "lt2",
            "hyperlink" => "hlink",
            "followedhyperlink" => "folHlink",
            _ => key,
        };
        return _schemeColors.TryGetValue(key, out var hex) ? hex : string.Empty;
    }

    /// <summary>DrawingML の色を持つ要素 (solidFill・gs・fillRef など) の最初の色 (srgbClr / schemeClr / sysClr) を 6 桁の RGB にする。無ければ空文字</summary>
    public string ResolveColorElement(OpenXmlElement? holder)
    {
        if (holder == null) return string.Empty;
        // Only the first child that is srgbClr, schemeClr or sysClr decides the result, and
        // modifier children under it are not read. A schemeClr with an unknown name yields an
        // empty string rather than trying later siblings, because an empty string is not null.
        foreach (var child in holder.ChildElements)
        {
            var hex = child switch
            {
                A.RgbColorModelHex rgb => rgb.Val?.Value,
                A.SchemeColor scheme => ResolveSchemeName(scheme.Val?.InnerText ?? string.Empty),
                A.SystemColor system => system.LastColor?.Value,
                _ => null
            };
            if (hex != null) return NormalizeRgbHex(hex);
        }
        return string.Empty;
    }

    /// <summary>Word の蛍光ペン色名（w:highlight の値）と RGB</summary>
    private static readonly (string Name, string Hex)[] WordHighlightColors =
    [
        ("yellow", "FFFF00"), ("green", "00FF00"), ("cyan", "00FFFF"), ("magenta", "FF00FF"), ("blue", "0000FF"), ("red", "FF0000"),
        ("darkBlue", "000080"), ("darkCyan", "008080"), ("darkGreen", "008000"), ("darkMagenta", "800080"), ("darkRed", "800000"),
        ("darkYellow", "808000"), ("darkGray", "808080"), ("lightGray", "C0C0C0"), ("black", "000000"), ("white", "FFFFFF"),
    ];

    /// <summary>Word の蛍光ペン色名（"yellow", "darkBlue" など）を RGB に変換する。"none" は空文字</summary>
    public static string ResolveWordHighlightColor(string name)
        => WordHighlightColors.FirstOrDefault(c => c.Name.Equals((name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Hex ?? string.Empty;

    /// <summary>RGB に最も近い Word の蛍光ペン色名（w:highlight の値）。解釈できなければ空文字</summary>
    public static string ToWordHighlightName(string hex)
    {
        // Picks the nearest of the sixteen w:highlight entries by squared RGB distance; MinBy
        // keeps the first entry on ties. Example: FFFF10 is distance 256 from yellow and far from
        // every other entry, so it gives "yellow".
        string rgb = NormalizeRgbHex(hex);
        if (rgb.Length == 0) return string.Empty;
        int Distance(string other) => Enumerable.Range(0, 3).Sum(i =>
            (int)Math.Pow(Convert.ToInt32(rgb.Substring(i * 2, 2), 16) - Convert.ToInt32(other.Substring(i * 2, 2), 16), 2));
        return WordHighlightColors.MinBy(c => Distance(c.Hex)).Name;
    }

    /// <summary>"#RGB" / "RRGGBB" / "AARRGGBB" を大文字 6 桁に揃える。解釈できなければ空文字</summary>
    public static string NormalizeRgbHex(string hex)
    {
        // Accepts an optional leading '#'. Three digits are doubled ("#f0a" gives FF00AA), eight
        // digits drop the first two, the alpha byte ("FF4472C4" gives 4472C4), and anything that
        // is not then exactly six hex digits gives empty.
        var h = (hex ?? string.Empty).Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
        if (h.Length == 8) h = h[2..];
        if (h.Length != 6 || !h.All(Uri.IsHexDigit)) return string.Empty;
        return h.ToUpperInvariant();
    }
}
