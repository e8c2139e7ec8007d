/*
 * Converts a document's blocks into WordPress-ready HTML, Markdown and plain text in a single
 * pass, writing every block to all three builders in parallel and picking one output by Format at
 * the end. Consecutive bullet paragraphs are gathered into one list, and images become numbered
 * placeholder lines because the picture data is not carried over. The image counter is shared
 * across the whole pass, so placeholders are numbered document-wide. BuildWindowsCfHtml is
 * separate: it wraps an HTML fragment in the byte-offset header of the Windows HTML clipboard
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace DaldeTix.Core.Word;

public sealed class WordPressCopyOptions
{
    public WordPressOutputFormat Format { get; set; }
    public bool ShiftHeadingsToH2 { get; set; } = true;
    public bool RemoveEmptyBlocks { get; set; } = true;
    public bool KeepImages { get; set; } = true;
}

public sealed class WordPressCopyResult
{
    public string? HtmlContent { get; init; }
    public string PlainContent { get; init; } = string.Empty;
    public string DisplayContent { get; init; } = string.Empty;
    public int CharCount { get; init; }
    public int BlockCount { get; init; }
}

public static class WordPressCopyService
{
    /// <summary>
    /// Handles the whole document, or only the block at singleBlockIndex when that index is inside
    /// Blocks. BlockCount counts only the blocks actually written, so blocks dropped as empty are
    /// not included.
    /// </summary>
    public static WordPressCopyResult ConvertDocument(WordDocumentModel doc, WordPressCopyOptions? options = null, int? singleBlockIndex = null)
    {
        options ??= new WordPressCopyOptions();

        // The returned list may be doc.Blocks itself, so the loop below only reads it.
        var sourceBlocks = ResolveSourceBlocks(doc, singleBlockIndex);

        var htmlSb = new StringBuilder();
        var mdSb = new StringBuilder();
        var plainSb = new StringBuilder();

        int blockCount = 0;
        int imageCounter = 0;

        // The index is advanced by hand because the bullet branch can consume several blocks at
        // once.
        int i = 0;
        while (i < sourceBlocks.Count)
        {
            // A run of adjacent bullet paragraphs becomes one <ul>, one "- " Markdown list and one
            // "・" plain list. Any other block ends the run.
            if (sourceBlocks[i] is WordParagraphModel para && para.IsBullet)
            {
                htmlSb.AppendLine("<ul>");
                while (i < sourceBlocks.Count && sourceBlocks[i] is WordParagraphModel bp && bp.IsBullet)
                {
                    // HTML rendering works on a copy of the counter, and only the Markdown pass
                    // advances the real one. This keeps a paragraph's placeholder numbers
                    // identical in both outputs.
                    int htmlImageCounter = imageCounter;
                    string runHtml = RenderRunsHtml(bp.Runs, options, ref htmlImageCounter);
                    string runMd = RenderRunsMarkdown(bp.Runs, options, ref imageCounter);
                    // Unlike AppendParagraph, emptiness here is judged on FullText alone, so an
                    // item containing only an image is dropped.
                    if (!options.RemoveEmptyBlocks || !string.IsNullOrWhiteSpace(bp.FullText))
                    {
                        htmlSb.Append("<li>").Append(runHtml).AppendLine("</li>");
                        mdSb.Append("- ").AppendLine(runMd.Trim());
                        plainSb.Append("・").AppendLine(bp.FullText.Trim());
                        blockCount++;
                    }
                    i++;
                }
                // The blank line after the list keeps Markdown and plain text separated from the
                // next block, matching the spacing other blocks use.
                htmlSb.AppendLine("</ul>\n");
                mdSb.AppendLine();
                plainSb.AppendLine();
                continue;
            }

            var block = sourceBlocks[i++];

            if (block is WordParagraphModel p)
            {
                AppendParagraph(p, options, htmlSb, mdSb, plainSb, ref blockCount, ref imageCounter);
            }
            else if (block is WordTableModel tbl)
            {
                AppendTable(tbl, options, htmlSb, mdSb, plainSb, ref blockCount);
            }
            else if (block is WordImageModel img)
            {
                // Only the content type is passed; the image bytes are not used, and only a
                // placeholder line is written.
                AppendStandaloneImage(img.ContentType, options, htmlSb, mdSb, plainSb, ref blockCount, ref imageCounter);
            }
            else if (block is WordWordArtModel art)
            {
                // WordArt is written as a bold paragraph. The text is HTML-encoded for HTML but
                // left as-is in Markdown and plain text.
                if (!options.RemoveEmptyBlocks || !string.IsNullOrWhiteSpace(art.Text))
                {
                    string escaped = WebUtility.HtmlEncode(art.Text.Trim());
                    htmlSb.Append("<p><strong>").Append(escaped).AppendLine("</strong></p>\n");
                    mdSb.Append("**").Append(art.Text.Trim()).AppendLine("**\n");
                    plainSb.AppendLine(art.Text.Trim()).AppendLine();
                    blockCount++;
                }
            }
            else if (block is WordShapeModel shp)
            {
                // Shape text becomes an ordinary paragraph, under the same empty-text rule as
                // WordArt.
                if (!options.RemoveEmptyBlocks || !string.IsNullOrWhiteSpace(shp.Text))
                {
                    string escaped = WebUtility.HtmlEncode(shp.Text.Trim());
                    htmlSb.Append("<p>").Append(escaped).AppendLine("</p>\n");
                    mdSb.AppendLine(shp.Text.Trim()).AppendLine();
                    plainSb.AppendLine(shp.Text.Trim()).AppendLine();
                    blockCount++;
                }
            }
        }

        string html = htmlSb.ToString().Trim();
        string md = mdSb.ToString().Trim();
        string plain = plainSb.ToString().Trim();
        
        // Line breaks, ASCII spaces and full-width spaces are excluded from the count; tabs and
        // "・" bullets are still counted. For example, plain "Title\n\nA B" counts as "TitleAB",
        // which is 7.
        string countableChars = plain.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty).Replace("　", string.Empty);
        int charCount = countableChars.Length;

        // Markdown, PlainText and HtmlCode each put their single text into both PlainContent and
        // DisplayContent and leave HtmlContent null. Any other Format value returns HTML as
        // HtmlContent, with Markdown as the plain-text companion, or plain text when the Markdown
        // is empty.
        return options.Format switch
        {
            WordPressOutputFormat.Markdown => new WordPressCopyResult
            {
                HtmlContent = null,
                PlainContent = md,
                DisplayContent = md,
                CharCount = charCount,
                BlockCount = blockCount
            },
            WordPressOutputFormat.PlainText => new WordPressCopyResult
            {
                HtmlContent = null,
                PlainContent = plain,
                DisplayContent = plain,
                CharCount = charCount,
                BlockCount = blockCount
            },
            WordPressOutputFormat.HtmlCode => new WordPressCopyResult
            {
                HtmlContent = null,
                PlainContent = html,
                DisplayContent = html,
                CharCount = charCount,
                BlockCount = blockCount
            },
            _ => new WordPressCopyResult
            {
                HtmlContent = html,
                PlainContent = string.IsNullOrEmpty(md) ? plain : md,
                DisplayContent = html,
                CharCount = charCount,
                BlockCount = blockCount
            },
        };
    }

    /// <summary>
    /// Offsets in this format are UTF-8 byte positions counted from the very start of the returned
    /// string. They are computed before the real header is built.
    /// </summary>
    public static string BuildWindowsCfHtml(string htmlFragment)
    {
        // The zeroed fields have the same width as the D10 values written later, so measuring this
        // template gives the final header's length: 13 + 22 + 20 + 26 + 24 = 105 bytes.
        var headerTemplate = "Version:0.9\r\n" +
                             "StartHTML:0000000000\r\n" +
                             "EndHTML:0000000000\r\n" +
                             "StartFragment:0000000000\r\n" +
                             "EndFragment:0000000000\r\n";

        int headerByteSize = Encoding.UTF8.GetByteCount(headerTemplate);
        int startHtml = headerByteSize;

        var beforeFragment = "<!DOCTYPE html>\r\n<html>\r\n<head><meta charset=\"utf-8\"></head>\r\n<body>\r\n<!--StartFragment-->";
        // The prefix is 90 bytes, so StartFragment is always 195. A fragment of "<p>é</p>" (9
        // bytes, since é takes two) then puts EndFragment at 204.
        int startFragment = startHtml + Encoding.UTF8.GetByteCount(beforeFragment);
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment);

        var afterFragment = "<!--EndFragment-->\r\n</body>\r\n</html>";
        int endHtml = endFragment + Encoding.UTF8.GetByteCount(afterFragment);

        // Ten-digit zero padding keeps the header exactly as long as the template, so the offsets
        // computed above stay correct.
        string header = $"Version:0.9\r\n" +
                        $"StartHTML:{startHtml:D10}\r\n" +
                        $"EndHTML:{endHtml:D10}\r\n" +
                        $"StartFragment:{startFragment:D10}\r\n" +
                        $"EndFragment:{endFragment:D10}\r\n";

        return header + beforeFragment + htmlFragment + afterFragment;
    }

    /// <summary>
    /// Picks the blocks to convert. A document whose Blocks list is empty but which has paragraphs
    /// is treated as built from the per-type lists.
    /// </summary>
    private static List<IWordBlockModel> ResolveSourceBlocks(WordDocumentModel doc, int? singleBlockIndex)
    {
        // This path concatenates all paragraphs, then tables, images, shapes and WordArt, so their
        // relative document order is lost. singleBlockIndex is ignored here.
        if (doc.Blocks.Count == 0 && doc.Paragraphs.Count > 0)
        {
            var list = new List<IWordBlockModel>();
            list.AddRange(doc.Paragraphs);
            list.AddRange(doc.Tables);
            list.AddRange(doc.Images);
            list.AddRange(doc.Shapes);
            list.AddRange(doc.WordArts);
            return list;
        }

        // An index that is negative or past the end is not an error; it falls through to the whole
        // document.
        if (singleBlockIndex.HasValue && singleBlockIndex.Value >= 0 && singleBlockIndex.Value < doc.Blocks.Count)
        {
            return new List<IWordBlockModel> { doc.Blocks[singleBlockIndex.Value] };
        }

        return doc.Blocks;
    }

    private static void AppendParagraph(WordParagraphModel para, WordPressCopyOptions options, StringBuilder htmlSb, StringBuilder mdSb, StringBuilder plainSb, ref int blockCount, ref int imageCounter)
    {
        // A paragraph holding only an inline image is kept even when its text is blank.
        bool hasImages = para.Runs.Any(r => r.InlineImage != null);
        if (options.RemoveEmptyBlocks && string.IsNullOrWhiteSpace(para.FullText) && !hasImages)
        {
            return;
        }

        int targetLevel = ResolveTargetHeadingLevel(para, options);

        // The same counter copy as in the bullet loop keeps HTML and Markdown image numbers in
        // step.
        int htmlImageCounter = imageCounter;
        string itemHtml = RenderRunsHtml(para.Runs, options, ref htmlImageCounter);
        string itemMd = RenderRunsMarkdown(para.Runs, options, ref imageCounter);
        string itemPlain = para.FullText.Trim();

        // Headings are written from the trimmed plain text, so run formatting, links and image
        // placeholders are dropped from them.
        if (targetLevel >= 1)
        {
            // ResolveTargetHeadingLevel already caps the level at 6; the clamp also guards the
            // lower bound.
            int level = Math.Clamp(targetLevel, 1, 6);
            string chapterText = WebUtility.HtmlEncode(itemPlain);
            htmlSb.Append('<').Append('h').Append(level).Append('>').Append(chapterText).Append("</h").Append(level).AppendLine(">\n");
            mdSb.Append(new string('#', level)).Append(' ').AppendLine(itemPlain).AppendLine();
            plainSb.AppendLine(itemPlain).AppendLine();
            blockCount++;
        }
        else if (para.StyleId.Contains("Quote", StringComparison.OrdinalIgnoreCase))
        {
            // Quote is matched anywhere in StyleId, ignoring case, so any style name containing
            // that word becomes a blockquote.
            htmlSb.Append("<blockquote><p>").Append(itemHtml).AppendLine("</p></blockquote>\n");
            mdSb.Append("> ").AppendLine(itemMd).AppendLine();
            plainSb.AppendLine(itemPlain).AppendLine();
            blockCount++;
        }
        else
        {
            // An image-only paragraph with KeepImages off renders empty HTML and is dropped here
            // when RemoveEmptyBlocks is on.
            if (!string.IsNullOrWhiteSpace(itemHtml) || !options.RemoveEmptyBlocks)
            {
                htmlSb.Append("<p>").Append(itemHtml).AppendLine("</p>\n");
                mdSb.AppendLine(itemMd).AppendLine();
                plainSb.AppendLine(itemPlain).AppendLine();
                blockCount++;
            }
        }
    }

    /// <summary>
    /// Returns 0 for body text, otherwise an HTML heading level.
    /// </summary>
    private static int ResolveTargetHeadingLevel(WordParagraphModel para, WordPressCopyOptions options)
    {
        int semanticLevel = para.HeadingLevel switch
        {
            HeadingLevelKind.Heading1 => 1,
            HeadingLevelKind.Heading2 => 2,
            HeadingLevelKind.Heading3 => 3,
            _ => 0
        };

        // Only paragraphs without a Heading1–3 level are checked for a Title style, which counts
        // as level 1.
        if (semanticLevel == 0 && para.StyleId.Contains("Title", StringComparison.OrdinalIgnoreCase))
        {
            semanticLevel = 1;
        }

        if (semanticLevel == 0)
        {
            return 0;
        }

        if (!options.ShiftHeadingsToH2)
        {
            return semanticLevel;
        }

        // With shifting on, Heading1 and Title become h2 and Heading3 becomes h4, leaving h1 for
        // the page title; the result never exceeds 6.
        int shifted = semanticLevel + 1;
        return Math.Min(6, shifted);
    }

    /// <summary>
    /// Builds inline HTML for one paragraph and increments imageCounter once for each inline image
    /// kept.
    /// </summary>
    private static string RenderRunsHtml(List<WordRunModel> runs, WordPressCopyOptions options, ref int imageCounter)
    {
        var sb = new StringBuilder();
        foreach (var run in runs)
        {
            if (run.InlineImage != null)
            {
                if (options.KeepImages)
                {
                    imageCounter++;
                    sb.Append($"📷 [画像{imageCounter}: ここにWordPressメディアから画像を挿入]");
                }
                continue;
            }
            // Page breaks have no HTML equivalent and are dropped; a tab becomes one space.
            if (run.IsPageBreak)
            {
                continue;
            }
            if (run.IsLineBreak)
            {
                sb.Append("<br>\n");
                continue;
            }
            if (run.IsTab)
            {
                sb.Append(" ");
                continue;
            }
            if (string.IsNullOrEmpty(run.Text))
            {
                continue;
            }

            string encoded = WebUtility.HtmlEncode(run.Text);

            // Each wrapper goes around the previous one, so the nesting from inside out is mark,
            // s, u, em, strong, then the link. A bold italic link around "A&B" becomes <a
            // …><strong><em>A&amp;B</em></strong></a>.
            if (!string.IsNullOrEmpty(run.HighlightColorHex))
            {
                encoded = $"<mark>{encoded}</mark>";
            }
            if (run.IsStrikeThrough)
            {
                encoded = $"<s>{encoded}</s>";
            }
            if (run.Underline != UnderlineKind.None)
            {
                encoded = $"<u>{encoded}</u>";
            }
            if (run.IsItalic)
            {
                encoded = $"<em>{encoded}</em>";
            }
            if (run.IsBold)
            {
                encoded = $"<strong>{encoded}</strong>";
            }

            if (!string.IsNullOrWhiteSpace(run.HyperlinkUrl))
            {
                string url = WebUtility.HtmlEncode(run.HyperlinkUrl.Trim());
                // A new-tab target is added only when the untrimmed URL starts with "http" in any
                // case, which also covers "https". Relative and other-scheme links open in place.
                string extra = run.HyperlinkUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? " target=\"_blank\" rel=\"noopener noreferrer\"" : string.Empty;
                encoded = $"<a href=\"{url}\"{extra}>{encoded}</a>";
            }

            sb.Append(encoded);
        }
        // Trimming removes spaces from leading or trailing tabs and a final line break.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Mirrors RenderRunsHtml for Markdown. Underline and highlight have no Markdown form here and
    /// are ignored, and run text is not escaped.
    /// </summary>
    private static string RenderRunsMarkdown(List<WordRunModel> runs, WordPressCopyOptions options, ref int imageCounter)
    {
        var sb = new StringBuilder();
        foreach (var run in runs)
        {
            if (run.InlineImage != null)
            {
                if (options.KeepImages)
                {
                    imageCounter++;
                    sb.Append($"📷 [画像{imageCounter}: ここにWordPressメディアから画像を挿入]");
                }
                continue;
            }
            if (run.IsPageBreak)
            {
                continue;
            }
            if (run.IsLineBreak)
            {
                // Two trailing spaces before the newline make a Markdown hard line break.
                sb.Append("  \n");
                continue;
            }
            if (run.IsTab)
            {
                sb.Append(" ");
                continue;
            }
            if (string.IsNullOrEmpty(run.Text))
            {
                continue;
            }

            string text = run.Text;
            // Wrapping order is strikethrough, italic, bold, then link, so bold italic "x" becomes
            // ***x***.
            if (run.IsStrikeThrough)
            {
                text = $"~~{text}~~";
            }
            if (run.IsItalic)
            {
                text = $"*{text}*";
            }
            if (run.IsBold)
            {
                text = $"**{text}**";
            }

            if (!string.IsNullOrWhiteSpace(run.HyperlinkUrl))
            {
                text = $"[{text}]({run.HyperlinkUrl.Trim()})";
            }

            sb.Append(text);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Writes one table to all three outputs. Tables are not subject to RemoveEmptyBlocks and count
    /// as one block once they have at least one row.
    /// </summary>
    private static void AppendTable(WordTableModel tbl, WordPressCopyOptions options, StringBuilder htmlSb, StringBuilder mdSb, StringBuilder plainSb, ref int blockCount)
    {
        if (tbl.Rows.Count == 0) return;

        htmlSb.AppendLine("<table>");

        for (int r = 0; r < tbl.Rows.Count; r++)
        {
            // The first row is always treated as the header (th cells in thead), and the remaining
            // rows go into a single tbody.
            if (r == 0) htmlSb.AppendLine("<thead>");
            else if (r == 1) htmlSb.AppendLine("<tbody>");

            htmlSb.Append("<tr>");
            var rowTexts = new List<string>();

            foreach (var cell in tbl.Rows[r])
            {
                // Continuation cells are skipped in every output, so Markdown and plain rows can
                // have fewer columns than the table.
                if (cell.IsMergedContinuation) continue;

                string tag = r == 0 ? "th" : "td";
                string attrs = string.Empty;
                if (cell.ColSpan > 1) attrs += $" colspan=\"{cell.ColSpan}\"";
                if (cell.RowSpan > 1) attrs += $" rowspan=\"{cell.RowSpan}\"";

                string content = cell.Text.Trim();
                htmlSb.Append($"<{tag}{attrs}>{WebUtility.HtmlEncode(content)}</{tag}>");
                rowTexts.Add(content);
            }
            htmlSb.AppendLine("</tr>");

            if (r == 0) htmlSb.AppendLine("</thead>");

            mdSb.Append("| ").Append(string.Join(" | ", rowTexts)).AppendLine(" |");
            // The Markdown separator has one "---" per cell in the header row, so it matches the
            // header's width after merged cells are removed.
            if (r == 0 && rowTexts.Count > 0)
            {
                mdSb.Append("| ").Append(string.Join(" | ", rowTexts.Select(_ => "---"))).AppendLine(" |");
            }

            // Plain text gives one tab-separated line per row.
            plainSb.AppendLine(string.Join("\t", rowTexts));
        }

        // A single-row table never opened tbody, so the tag is closed only when there are two or
        // more rows.
        if (tbl.Rows.Count > 1) htmlSb.AppendLine("</tbody>");
        htmlSb.AppendLine("</table>\n");
        mdSb.AppendLine();
        plainSb.AppendLine();
        blockCount++;
    }

    /// <summary>
    /// Writes a numbered placeholder paragraph for a block-level image. With KeepImages off,
    /// nothing is written and neither the block count nor the image number advances.
    /// </summary>
    private static void AppendStandaloneImage(string contentType, WordPressCopyOptions options, StringBuilder htmlSb, StringBuilder mdSb, StringBuilder plainSb, ref int blockCount, ref int imageCounter)
    {
        if (!options.KeepImages) return;
        imageCounter++;
        string imgText = $"📷 [画像{imageCounter}: ここにWordPressメディアから画像を挿入]";

        htmlSb.Append("<p>").Append(WebUtility.HtmlEncode(imgText)).AppendLine("</p>\n");
        mdSb.AppendLine(imgText).AppendLine();
        plainSb.AppendLine(imgText).AppendLine();
        blockCount++;
    }
}
