/*
 * Reads RTF text into a WordDocumentModel of paragraphs, runs and tables, and writes such a model
 * back out as RTF, with files read and written as CP932. ParseRtf walks the string one character
 * at a time and keeps a formatting state that is copied on each '{' and restored on the matching
 * '}'. Text gathers in a run buffer, and \'hh bytes wait in a separate list until they are
 * decoded. Runs, paragraphs, cells and rows are closed as their control words arrive. SaveDocument
 * renders the body first, so the fonts and colors it uses are collected before the header tables
 * are written.
 */
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeTix.Core.Word;

/// <summary>RTF読込と簡易保存です。</summary>
public sealed class RtfService
{
    /// <summary>
    /// Formatting in effect at the current group depth. A shallow MemberwiseClone is enough because
    /// every member is a value type or an immutable string.
    /// </summary>
    private sealed class RtfState
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public bool Strike { get; set; }
        public string FontFamily { get; set; } = "Yu Gothic UI";
        public double FontSizePt { get; set; } = 11;
        public string TextColorHex { get; set; } = "000000";
        public string HighlightColorHex { get; set; } = string.Empty;
        public TextAlignmentKind Alignment { get; set; } = TextAlignmentKind.Left;
        public int UnicodeSkip { get; set; } = 1;
        public int FontIndex { get; set; }

        public RtfState Clone() => (RtfState)MemberwiseClone();
    }

    public WordDocumentModel LoadDocument(string filePath)
    {
        if (!File.Exists(filePath)) return new WordDocumentModel();
        var rtf = File.ReadAllText(filePath, EncodingInit.GetCp932());
        return ParseRtf(rtf, Path.GetFileNameWithoutExtension(filePath));
    }

    /// <summary>簡易RTF解析で文書を読み込みます。\\u とコードページ指示に対応します。</summary>
    public WordDocumentModel ParseRtf(string rtf, string title = "RTF Document")
    {
        var doc = new WordDocumentModel { Title = title };
        // Empty or whitespace input yields a document that holds only the title.
        if (string.IsNullOrWhiteSpace(rtf)) return doc;

        // \ansicpg replaces this value. It is read each time pending bytes are flushed and when
        // the font table is parsed, so only bytes met after the change use the new page.
        var codePage = 932;
        var fontTable = new Dictionary<int, string>();
        // Index 0 is preloaded as black to stand for RTF's leading auto entry. ParseColorTable
        // skips that entry, so \cfN indexes line up with the file's table.
        var colorTable = new List<string> { "000000" };
        var stateStack = new Stack<RtfState>();
        var state = new RtfState();
        var curPara = new WordParagraphModel();
        var runBuf = new StringBuilder();
        // Consecutive \'hh bytes are kept together so that a double-byte character split over two
        // escapes decodes as one character.
        var pendingBytes = new List<byte>();
        // Set by \trowd or \intbl and cleared by \row or \pard. While it is set, finished
        // paragraphs go into the current cell instead of the document.
        var inTableRow = false;
        var cellModels = new List<WordTableCellModel>();
        WordTableModel? activeTable = null;
        var cellParagraphs = new List<WordParagraphModel>();

        // Decodes the pending bytes with the current code page. It must run before anything else
        // is appended so the text keeps its order.
        void FlushBytes()
        {
            if (pendingBytes.Count == 0) return;
            var encoding = EncodingInit.GetCodePage(codePage);
            runBuf.Append(encoding.GetString(pendingBytes.ToArray()));
            pendingBytes.Clear();
        }

        // Called before every character-format change, so text gathered so far keeps the
        // formatting it was written under. The East Asian font is set to the same family.
        void FlushRun()
        {
            FlushBytes();
            if (runBuf.Length == 0) return;
            curPara.Runs.Add(new WordRunModel
            {
                Text = runBuf.ToString(),
                FontFamily = state.FontFamily,
                EastAsiaFontFamily = state.FontFamily,
                FontSizePt = state.FontSizePt,
                IsBold = state.Bold,
                IsItalic = state.Italic,
                Underline = state.Underline ? UnderlineKind.Single : UnderlineKind.None,
                IsStrikeThrough = state.Strike,
                TextColorHex = state.TextColorHex,
                HighlightColorHex = state.HighlightColorHex
            });
            runBuf.Clear();
        }

        // A paragraph that ends outside a row first closes any open table. This puts the table
        // into Blocks ahead of the paragraph that follows it.
        void FinishParagraph()
        {
            FlushRun();
            curPara.Alignment = state.Alignment;

            if (inTableRow)
            {
                cellParagraphs.Add(curPara);
                curPara = new WordParagraphModel();
                return;
            }

            if (activeTable is not null)
            {
                doc.Tables.Add(activeTable);
                doc.Blocks.Add(activeTable);
                activeTable = null;
            }

            doc.Paragraphs.Add(curPara);
            doc.Blocks.Add(curPara);
            curPara = new WordParagraphModel();
        }

        int i = 0, n = rtf.Length;
        while (i < n)
        {
            var ch = rtf[i];
            // CR and LF in the source are not content and are dropped.
            if (ch is '\r' or '\n')
            {
                i++;
                continue;
            }

            if (ch == '{')
            {
                // Text before the brace is flushed under the old state. The pushed copy is what
                // the matching '}' restores.
                FlushRun();
                stateStack.Push(state.Clone());
                i++;
                // 不要グループを飛ばす
                if (i < n && rtf[i] == '\\' && TryPeekSpecialGroup(rtf, i, out var groupName))
                {
                    // The helpers consume the group's closing brace themselves, so the state
                    // pushed above is popped at once to keep the stack balanced. For example, for
                    // "{\fonttbl{\f0 Name;}}" ParseFontTable returns the index just past the final
                    // '}'.
                    if (groupName == "fonttbl")
                    {
                        i = ParseFontTable(rtf, i, fontTable, codePage);
                        if (stateStack.Count > 0) state = stateStack.Pop();
                    }
                    else if (groupName == "colortbl")
                    {
                        i = ParseColorTable(rtf, i, colorTable);
                        if (stateStack.Count > 0) state = stateStack.Pop();
                    }
                    else if (groupName is "stylesheet" or "info" or "pict" or "object" or "header" or "footer" or "fldinst" or "headerl" or "footerl" or "headerr" or "footerr" or "headerf" or "footerf" or "*")
                    {
                        // Ignorable \* destinations, headers, footers, pictures, objects, field
                        // instructions, the stylesheet and info are dropped whole.
                        i = SkipGroup(rtf, i);
                        if (stateStack.Count > 0) state = stateStack.Pop();
                    }
                }

                // Any other group only pushes state, and its contents are parsed normally.
                continue;
            }

            if (ch == '}')
            {
                FlushRun();
                // The pop is guarded so that an unmatched '}' does not throw.
                if (stateStack.Count > 0) state = stateStack.Pop();
                i++;
                continue;
            }

            if (ch == '\\')
            {
                i++;
                if (i >= n) break;
                var c = rtf[i];

                // 16進エスケープ \'hh
                if (c == '\'' && i + 2 < n)
                {
                    // Exactly two hex digits are read. If they do not parse, no byte is added, but
                    // the three characters are still skipped.
                    if (byte.TryParse(rtf.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var b))
                        pendingBytes.Add(b);
                    i += 3;
                    continue;
                }

                // Every other kind of escape flushes pending bytes first, so decoded text stays
                // ahead of what follows.
                FlushBytes();

                // 記号制御語
                if (c is '\\' or '{' or '}')
                {
                    runBuf.Append(c);
                    i++;
                    continue;
                }
                // \~ becomes a no-break space, \- is dropped, \_ is stored as a plain '-', and a
                // lone \* is ignored here.
                if (c == '~') { runBuf.Append('\u00A0'); i++; continue; }
                if (c == '-') { i++; continue; } // optional hyphen
                if (c == '_') { runBuf.Append('-'); i++; continue; }
                if (c == '*') { i++; continue; }

                // 語の抽出
                var wordStart = i;
                while (i < n && char.IsLetter(rtf[i])) i++;
                // The word is letters only, followed by an optional signed number. For example,
                // "\fs24 " gives word "fs" and num 24, and the single trailing space is consumed
                // as the delimiter.
                var word = rtf.Substring(wordStart, i - wordStart);

                int? num = null;
                if (i < n && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                {
                    var numStart = i;
                    if (rtf[i] == '-') i++;
                    while (i < n && char.IsDigit(rtf[i])) i++;
                    // If the number fails to parse, for instance a bare "-" or a value too large
                    // for int, num stays null.
                    if (int.TryParse(rtf.Substring(numStart, i - numStart), out var parsed))
                        num = parsed;
                }

                // 適用後のスペース制御
                if (i < n && rtf[i] == ' ') i++;

                if (word == "u" && num is not null)
                {
                    var codePoint = num.Value < 0 ? num.Value + 65536 : num.Value;
                    runBuf.Append((char)codePoint);
                    // 置換文字をスキップ
                    i = SkipUnicodeReplacement(rtf, i, state.UnicodeSkip);
                    continue;
                }

                switch (word)
                {
                    case "ansicpg":
                        if (num is int cp) codePage = cp;
                        break;
                    case "uc":
                        if (num is int uc) state.UnicodeSkip = Math.Max(0, uc);
                        break;
                    case "par":
                        FinishParagraph();
                        break;
                    case "line":
                        FlushRun();
                        // Line breaks, tabs and page breaks become text-less runs that carry only
                        // a flag.
                        curPara.Runs.Add(new WordRunModel { IsLineBreak = true });
                        break;
                    case "tab":
                        FlushRun();
                        curPara.Runs.Add(new WordRunModel { IsTab = true });
                        break;
                    case "page":
                        FlushRun();
                        curPara.Runs.Add(new WordRunModel { IsPageBreak = true });
                        // \page adds its break run and then ends the paragraph.
                        FinishParagraph();
                        break;
                    case "trowd":
                        inTableRow = true;
                        cellModels.Clear();
                        cellParagraphs.Clear();
                        // An existing table is reused, so consecutive rows join one table until a
                        // paragraph outside a row, or the end of input, closes it.
                        if (activeTable is null) activeTable = new WordTableModel();
                        break;
                    case "cell":
                        FlushRun();
                        curPara.Alignment = state.Alignment;
                        // The current paragraph becomes the last paragraph of the cell. The list
                        // is copied because cellParagraphs is cleared and reused.
                        cellParagraphs.Add(curPara);
                        curPara = new WordParagraphModel();
                        var cell = new WordTableCellModel
                        {
                            Paragraphs = new List<WordParagraphModel>(cellParagraphs)
                        };
                        cellModels.Add(cell);
                        cellParagraphs.Clear();
                        break;
                    case "row":
                        // Rows with no cells are dropped. ColumnCount tracks the widest row: a
                        // 3-cell row then a 2-cell row leaves it at 3.
                        if (activeTable is not null && cellModels.Count > 0)
                        {
                            activeTable.Rows.Add(new List<WordTableCellModel>(cellModels));
                            activeTable.RowCount = activeTable.Rows.Count;
                            activeTable.ColumnCount = Math.Max(activeTable.ColumnCount, cellModels.Count);
                        }
                        cellModels.Clear();
                        inTableRow = false;
                        break;
                    case "b":
                        FlushRun();
                        // A null num compares unequal to 0, so "\b" turns bold on and only "\b0"
                        // turns it off. The other toggles work the same way.
                        state.Bold = num != 0;
                        break;
                    case "i":
                        FlushRun();
                        state.Italic = num != 0;
                        break;
                    case "ul":
                        FlushRun();
                        state.Underline = num != 0;
                        break;
                    case "ulnone":
                        FlushRun();
                        state.Underline = false;
                        break;
                    case "strike":
                        FlushRun();
                        state.Strike = num != 0;
                        break;
                    case "fs":
                        FlushRun();
                        if (num is int fs && fs > 0)
                            state.FontSizePt = fs / 2.0;
                        break;
                    case "f":
                        FlushRun();
                        // An index missing from the font table leaves the family unchanged.
                        if (num is int fi && fontTable.TryGetValue(fi, out var fname))
                            state.FontFamily = fname;
                        break;
                    case "cf":
                        FlushRun();
                        // An out-of-range index leaves the color as it was. \cf0 always resolves,
                        // to the preloaded black entry.
                        if (num is int ci && ci >= 0 && ci < colorTable.Count)
                            state.TextColorHex = colorTable[ci];
                        break;
                    case "highlight":
                        FlushRun();
                        // \highlight0 clears the highlight, an in-range index sets it, and any
                        // other value leaves it unchanged.
                        if (num is int hl && hl > 0 && hl < colorTable.Count)
                            state.HighlightColorHex = colorTable[hl];
                        else if (num == 0)
                            state.HighlightColorHex = string.Empty;
                        break;
                    // Alignment is paragraph-level, so it flushes nothing. It is read when the
                    // paragraph or cell is finished.
                    case "ql": state.Alignment = TextAlignmentKind.Left; break;
                    case "qc": state.Alignment = TextAlignmentKind.Center; break;
                    case "qr": state.Alignment = TextAlignmentKind.Right; break;
                    case "qj": state.Alignment = TextAlignmentKind.Justify; break;
                    // \pard resets alignment and leaves table mode. A following \intbl re-enters
                    // table mode.
                    case "pard":
                        state.Alignment = TextAlignmentKind.Left;
                        inTableRow = false;
                        break;
                    case "intbl":
                        inTableRow = true;
                        break;
                    case "plain":
                        // Font family and highlight are not reset by \plain.
                        FlushRun();
                        state.Bold = false;
                        state.Italic = false;
                        state.Underline = false;
                        state.Strike = false;
                        state.FontSizePt = 11;
                        state.TextColorHex = "000000";
                        break;
                }

                continue;
            }

            // 通常テキスト（バイト単位でなく char 単位で扱う）
            FlushBytes();
            runBuf.Append(ch);
            i++;
        }

        // 読み込みまとめ
        FlushRun();
        // A trailing paragraph is kept only if it has runs. A trailing table is kept only if it
        // has rows, and it is placed after that paragraph.
        if (curPara.Runs.Count > 0)
        {
            doc.Paragraphs.Add(curPara);
            doc.Blocks.Add(curPara);
        }
        if (activeTable is not null && activeTable.Rows.Count > 0)
        {
            doc.Tables.Add(activeTable);
            doc.Blocks.Add(activeTable);
        }

        return doc;
    }

    public void SaveDocument(WordDocumentModel model, string filePath)
    {
        var sb = new StringBuilder();
        // Both lists hold a default at index 0, so \f0 and \cf0 mean the default. The Ensure
        // helpers return an existing index using a case-insensitive match, or append the value and
        // return its new index.
        var fonts = new List<string> { "Yu Gothic UI" };
        var colors = new List<string> { "000000" };

        int EnsureFont(string font)
        {
            var name = string.IsNullOrWhiteSpace(font) ? "Yu Gothic UI" : font;
            var idx = fonts.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;
            fonts.Add(name);
            return fonts.Count - 1;
        }

        int EnsureColor(string hex)
        {
            // Values that do not normalize to six hex digits are stored as black.
            var normalized = OfficeThemeColorsHex(hex);
            var idx = colors.FindIndex(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;
            colors.Add(normalized);
            return colors.Count - 1;
        }

        var body = new StringBuilder();
        // Blocks supplies the document order. If it is empty, all paragraphs are written and then
        // all tables.
        foreach (var block in model.Blocks.Count > 0 ? model.Blocks : model.Paragraphs.Cast<IWordBlockModel>().Concat(model.Tables))
        {
            if (block is WordParagraphModel p)
            {
                AppendRtfParagraph(body, p, EnsureFont, EnsureColor);
            }
            else if (block is WordTableModel table)
            {
                foreach (var row in table.Rows)
                {
                    body.Append("\\trowd\\trgaph108");
                    var cellX = 0;
                    foreach (var c in row)
                    {
                        // \cellx gives each cell's cumulative right edge in twips, at 20 per
                        // point, with 140pt used for an unset width. Widths 100 and 0 give
                        // \cellx2000 and then \cellx4800.
                        cellX += (int)((c.WidthPt > 0 ? c.WidthPt : 140) * 20);
                        body.Append($"\\cellx{cellX}");
                    }
                    foreach (var cell in row)
                    {
                        if (cell.Paragraphs.Count > 0)
                        {
                            var firstPara = true;
                            foreach (var cellPara in cell.Paragraphs)
                            {
                                // Paragraphs in a cell are separated by \par. The last one is
                                // ended by the \cell that follows instead.
                                if (!firstPara) body.Append("\\par");
                                firstPara = false;
                                AppendRtfParagraph(body, cellPara, EnsureFont, EnsureColor, isTableCell: true);
                            }
                        }
                        else
                            body.Append(' ').Append(EscapeRtfText(cell.Text));
                        body.Append("\\cell");
                    }
                    body.AppendLine("\\row");
                }
            }
        }

        // The header declares ANSI code page 932 and font 0 as the default font.
        sb.AppendLine("{\\rtf1\\ansi\\ansicpg932\\deff0");
        sb.Append("{\\fonttbl");
        for (var i = 0; i < fonts.Count; i++)
            sb.Append($"{{\\f{i}\\fnil\\fcharset128 {fonts[i]};}}");
        sb.AppendLine("}");
        sb.Append("{\\colortbl ;");
        // The leading ";" is RTF's empty auto entry, which takes the place of list index 0. Real
        // entries therefore start at 1.
        for (var i = 1; i < colors.Count; i++)
        {
            var hex = colors[i];
            // Entries from index 1 on come only from EnsureColor, so each is six hex digits split
            // into three byte pairs.
            var r = Convert.ToInt32(hex.Substring(0, 2), 16);
            var g = Convert.ToInt32(hex.Substring(2, 2), 16);
            var b = Convert.ToInt32(hex.Substring(4, 2), 16);
            sb.Append($"\\red{r}\\green{g}\\blue{b};");
        }
        sb.AppendLine("}");
        sb.Append(body);
        sb.Append('}');

        File.WriteAllText(filePath, sb.ToString(), EncodingInit.GetCp932());
    }

    private static void AppendRtfParagraph(StringBuilder sb, WordParagraphModel p, Func<string, int> ensureFont, Func<string, int> ensureColor, bool isTableCell = false)
    {
        // Each paragraph starts with \pard so it states its own alignment instead of inheriting
        // the previous one. Paragraphs inside a cell also carry \intbl.
        sb.Append(isTableCell ? "\\pard\\intbl" : "\\pard");
        sb.Append(p.Alignment switch
        {
            TextAlignmentKind.Center => "\\qc",
            TextAlignmentKind.Right => "\\qr",
            TextAlignmentKind.Justify => "\\qj",
            _ => "\\ql"
        });

        foreach (var run in p.Runs)
        {
            // Break and tab runs emit only their control word and write no formatting.
            if (run.IsPageBreak)
            {
                sb.Append("\\page");
                continue;
            }
            if (run.IsLineBreak)
            {
                sb.Append("\\line");
                continue;
            }
            if (run.IsTab)
            {
                sb.Append("\\tab");
                continue;
            }

            var fi = ensureFont(run.FontFamily);
            var ci = ensureColor(run.TextColorHex);
            // Font size is doubled into half-points and truncated, so 10.5pt gives \fs21 and
            // 10.25pt gives \fs20.
            sb.Append($"\\f{fi}\\fs{(int)(run.FontSizePt * 2)}");
            sb.Append($"\\cf{ci}");   // 既定色 (\cf0) も書く。書かないと前の段落の色が続く
            if (run.IsBold) sb.Append("\\b");
            if (run.IsItalic) sb.Append("\\i");
            if (run.Underline != UnderlineKind.None) sb.Append("\\ul");
            if (run.IsStrikeThrough) sb.Append("\\strike");
            // The space ends the last control word, so run text that starts with a letter or digit
            // is not read as part of it.
            sb.Append(' ');
            sb.Append(EscapeRtfText(run.Text));
            // The toggles are closed after the text, so the next run starts with them off. Font,
            // size and color are not closed, because every text run writes them again.
            if (run.IsBold) sb.Append("\\b0");
            if (run.IsItalic) sb.Append("\\i0");
            if (run.Underline != UnderlineKind.None) sb.Append("\\ulnone");
            if (run.IsStrikeThrough) sb.Append("\\strike0");
        }

        // Cell paragraphs get no \par here, because the caller places \par or \cell after them.
        if (!isTableCell) sb.AppendLine("\\par");
    }

    private static string EscapeRtfText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is '\\' or '{' or '}')
            {
                sb.Append('\\').Append(ch);
            }
            else if (ch < 128)
            {
                sb.Append(ch);
            }
            else
            {
                // 日本語はユニーコードのまま
                sb.Append($"\\u{(short)ch}?");
            }
        }
        return sb.ToString();
    }

    private static string OfficeThemeColorsHex(string hex)
    {
        var normalized = OfficeThemePalette.NormalizeRgbHex(hex);
        // Only a six-character result is kept; anything else becomes black.
        return normalized.Length == 6 ? normalized : "000000";
    }

    private static bool TryPeekSpecialGroup(string rtf, int pos, out string name)
    {
        name = string.Empty;
        // pos points at the backslash right after '{'. "\*" yields the name "*". Otherwise the
        // letters are read and checked against the fixed list, and the caller uses the name only
        // when true is returned.
        if (pos + 1 >= rtf.Length || rtf[pos] != '\\') return false;
        if (rtf[pos + 1] == '*')
        {
            name = "*";
            return true;
        }
        var end = pos + 1;
        while (end < rtf.Length && char.IsLetter(rtf[end])) end++;
        name = rtf.Substring(pos + 1, end - (pos + 1));
        return name is "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "object" or "header" or "footer" or "fldinst" or "headerl" or "footerl" or "headerr" or "footerr" or "headerf" or "footerf";
    }

    private static int SkipGroup(string rtf, int pos)
    {
        // pos is already inside the group, so depth starts at 1. A backslash skips the next
        // character, so \{ and \} do not change the depth. The result is the index just past the
        // matching '}', or the string length if the group never closes.
        var depth = 1;
        while (pos < rtf.Length && depth > 0)
        {
            if (rtf[pos] == '\\' && pos + 1 < rtf.Length)
            {
                pos += 2;
                continue;
            }
            if (rtf[pos] == '{') depth++;
            else if (rtf[pos] == '}') depth--;
            pos++;
        }
        return pos;
    }

    private static int ParseFontTable(string rtf, int pos, Dictionary<int, string> table, int codePage)
    {
        var end = SkipGroup(rtf, pos);
        // The slice runs to the group's closing brace, including it.
        var body = rtf.Substring(pos, Math.Max(0, end - pos));
        // {\*\panose …} {\*\falt …} などの入れ子グループを除き、\'hh をコードページで文字に戻す
        body = Regex.Replace(body, @"\{\\\*[^{}]*\}", string.Empty);
        var encoding = EncodingInit.GetCodePage(codePage);
        // A run of consecutive \'hh escapes is decoded as one byte array, so multi-byte names come
        // back whole.
        body = Regex.Replace(body, @"(\\'[0-9a-fA-F]{2})+", m => encoding.GetString(m.Value.Split("\\'", StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray()));
        // \fN の後の制御語を飛ばし、残りを ; までフォント名とする
        var matches = Regex.Matches(body, @"\\f(\d+)(?:\\[a-zA-Z]+-?\d* ?)*([^;{}\\]+);");
        foreach (Match m in matches)
        {
            if (int.TryParse(m.Groups[1].Value, out var idx))
                table[idx] = m.Groups[2].Value.Trim();
        }
        return end;
    }

    private static int ParseColorTable(string rtf, int pos, List<string> table)
    {
        var end = SkipGroup(rtf, pos);
        var body = rtf.Substring(pos, Math.Max(0, end - pos));
        // Everything before the first ';' is skipped: the \colortbl word and the auto entry that
        // index 0 already stands for.
        var firstSemicolon = body.IndexOf(';');
        if (firstSemicolon >= 0)
        {
            var sections = body.Substring(firstSemicolon + 1).Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in sections)
            {
                var r = Regex.Match(s, @"\\red(\d+)");
                var g = Regex.Match(s, @"\\green(\d+)");
                var b = Regex.Match(s, @"\\blue(\d+)");
                // Only sections holding all three components are added, as uppercase hex. For
                // example, \red255\green0\blue0 gives "FF0000". The final "}" piece after the last
                // ';' has no components and is skipped.
                if (r.Success && g.Success && b.Success)
                {
                    var ri = int.Parse(r.Groups[1].Value);
                    var gi = int.Parse(g.Groups[1].Value);
                    var bi = int.Parse(b.Groups[1].Value);
                    table.Add($"{ri:X2}{gi:X2}{bi:X2}");
                }
            }
        }
        return end;
    }

    private static int SkipUnicodeReplacement(string rtf, int pos, int skipCount)
    {
        var count = 0;
        // A \'hh escape counts as one fallback character, and so does any other single character.
        // A brace or another control word stops the skip early, so it is still processed normally.
        while (pos < rtf.Length && count < skipCount)
        {
            if (rtf[pos] == '\\' && pos + 3 < rtf.Length && rtf[pos + 1] == '\'')
            {
                pos += 4;
                count++;
                continue;
            }
            if (rtf[pos] == '{' || rtf[pos] == '}' || rtf[pos] == '\\')
                break;
            pos++;
            count++;
        }
        return pos;
    }
}
