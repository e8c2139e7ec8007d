/*
 * Maps Windows-centric font names to fonts found on macOS and builds Avalonia FontFamily and
 * Typeface objects from them. CreateTypeface calls ResolveFontFamily, which runs the name through
 * MapFontName and keeps one FontFamily per mapped name in a static dictionary shared by all
 * callers.
 */
using Avalonia.Media;
using System.Collections.Generic;

namespace DaldeTix.Mac.UI.Platform;

/// <summary>
/// macOS 向けフォント解決ヘルパー。
/// Windows 専用フォント名（游ゴシック/Yu Gothic UI 等）を macOS 標準フォントにマッピングする。
/// </summary>
public static class MacFontResolver
{
    /// <summary>
    /// Keys ignore case, so names that differ only in case share one cached family.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> FamilyCache = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>フォント名を macOS に存在するフォント名に変換して返す。</summary>
    public static string MapFontName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Hiragino Sans";
        }

        // Matching uses the trimmed, lower-cased name, so "Yu Gothic UI" matches in any casing.
        // Unmatched names come back trimmed but keep their original case.
        return name.Trim().ToLowerInvariant() switch
        {
            // Windows ゴシック系 → macOS ゴシック系
            "yu gothic ui" or "yu gothic" or "meiryo ui" or "ms gothic" or "yugothic" or "segoe ui"
                or "ｍｓ ｐゴシック" or "meiryo" or "ms pgothic" or "メイリオ" or "游ゴシック" or "ｍｓ ゴシック"
                => "Hiragino Sans",

            // Windows 明朝系 → macOS 明朝系
            "yu mincho" or "ms mincho" or "ｍｓ ｐ明朝" or "ms pmincho" or "ｍｓ 明朝" or "游明朝"
                => "Hiragino Mincho ProN",

            // Windows 等幅 → macOS 等幅
            "consolas" or "courier new"
                => "Menlo",

            // Arial / Calibri → Helvetica Neue
            "arial" or "calibri"
                => "Helvetica Neue",

            // 未知のフォント名はそのまま返す
            _ => name.Trim()
        };
    }

    /// <summary>FontFamily をキャッシュ付きで解決する。</summary>
    public static FontFamily ResolveFontFamily(string name)
    {
        var mapped = MapFontName(name);
        if (FamilyCache.TryGetValue(mapped, out var cached))
        {
            return cached;
        }

        // Fallback families follow the mapped name, so "Arial" becomes "Helvetica Neue, Hiragino
        // Sans, Helvetica Neue".
        var result = new FontFamily(mapped + ", Hiragino Sans, Helvetica Neue");
        // The cache is keyed by the mapped name, so "Arial" and "Calibri" share one entry.
        FamilyCache[mapped] = result;
        return result;
    }

    /// <summary>Typeface を解決する。</summary>
    public static Typeface CreateTypeface(string family, FontStyle style = FontStyle.Normal, FontWeight weight = FontWeight.Normal)
        => new(ResolveFontFamily(family), style, weight);
}
