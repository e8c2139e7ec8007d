/*
 * Reads and writes word-processor documents in a flat WordDocumentModel. LoadDocument picks a
 * reader from the file bytes: an OLE2 compound file goes to LoadJtdFromOle2, a recognised legacy
 * header goes to LoadLegacyIchitaro, and anything else is decoded as plain text. SaveJtd writes an
 * OLE2 file with summary, page-style and tagged "JTDO" body streams, and ParseTaggedJtdStream
 * reads that body back. Foreign OLE2 files and legacy files fall back to heuristic text recovery
 * instead: zlib chunks are inflated where present, then UTF-16LE or Shift_JIS text is scanned into
 * paragraphs and runs. Every reader appends each paragraph to both model.Paragraphs and
 * model.Blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Compression;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word;

public sealed class IchitaroFilter
{
    public WordDocumentModel LoadDocument(string filePath)
    {
        // A missing path gives an empty model rather than an exception.
        if (!File.Exists(filePath)) return new WordDocumentModel();
        var raw = File.ReadAllBytes(filePath);

        // The OLE2 check comes before the legacy-header check, so an OLE2 file is never scanned as
        // legacy text.
        if (Ole2CompoundFile.IsOle2Header(raw))
            return LoadJtdFromOle2(raw, Path.GetFileNameWithoutExtension(filePath));

        if (IsLegacyIchitaroHeader(raw))
            return LoadLegacyIchitaro(raw, Path.GetFileNameWithoutExtension(filePath));

        var text = EncodingInit.DecodeAuto(raw);
        var model = new WordDocumentModel { Title = Path.GetFileNameWithoutExtension(filePath) };
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // A final newline leaves an empty last element that is dropped, so "a\nb\n" gives two
        // paragraphs. An empty file still gives one empty paragraph, because the single element is
        // kept.
        if (lines.Length > 1 && lines[^1].Length == 0) lines = lines[..^1];
        foreach (var line in lines)
        {
            var para = new WordParagraphModel();
            para.Runs.Add(new WordRunModel { Text = line, FontFamily = "MS Mincho", FontSizePt = 10.5 });
            model.Paragraphs.Add(para);
            model.Blocks.Add(para);
        }
        return model;
    }

    public void SaveJtd(WordDocumentModel model, string filePath)
    {
        var ole = new Ole2CompoundFile();
        // When the author is empty, "DaldeTix" is written as the author.
        ole.SetStream("SummaryInformation",
            OlePropertySetHelper.BuildSummaryInfo(model.Title, string.IsNullOrEmpty(model.Author) ? "DaldeTix" : model.Author));

        using (var pageStyleMs = new MemoryStream())
        using (var pw = new BinaryWriter(pageStyleMs))
        {
            // The PageStyle stream holds seven uint32 values: version 1, then size and margins in
            // twentieths of a point. For example, a 595.3 pt width is stored as 11906.
            // LoadJtdFromOle2 needs these 28 bytes and version 1.
            pw.Write((uint)1);
            pw.Write((uint)Math.Round(model.Section.PageWidthPt * 20d));
            pw.Write((uint)Math.Round(model.Section.PageHeightPt * 20d));
            pw.Write((uint)Math.Round(model.Section.MarginTopPt * 20d));
            pw.Write((uint)Math.Round(model.Section.MarginBottomPt * 20d));
            pw.Write((uint)Math.Round(model.Section.MarginLeftPt * 20d));
            pw.Write((uint)Math.Round(model.Section.MarginRightPt * 20d));
            ole.SetStream("PageStyle", pageStyleMs.ToArray());
        }

        using var docMs = new MemoryStream();
        using (var bw = new BinaryWriter(docMs))
        {
            // The body starts with the four-byte "JTDO" magic and a ushort version, so records
            // begin at offset 6, which is where ParseTaggedJtdStream starts reading.
            bw.Write(Encoding.ASCII.GetBytes("JTDO"));
            bw.Write((ushort)0x0100);

            // Blocks keeps paragraphs and tables in document order. If it is empty, all paragraphs
            // are written first and then all tables.
            var blocks = model.Blocks.Count > 0
                ? model.Blocks
                : model.Paragraphs.Cast<IWordBlockModel>().Concat(model.Tables).ToList();

            foreach (var block in blocks)
            {
                if (block is WordParagraphModel para)
                    WriteJtdParagraphRecord(bw, para);
                else if (block is WordTableModel table)
                {
                    // Tables have no record type of their own. Each row becomes one paragraph with
                    // its cell texts joined by tabs, so the row reloads as a plain paragraph.
                    foreach (var row in table.Rows)
                    {
                        var rowPara = new WordParagraphModel();
                        rowPara.Runs.Add(new WordRunModel
                        {
                            Text = string.Join("\t", row.Select(c => c.Text)),
                            FontFamily = "MS Mincho",
                            FontSizePt = 10.5
                        });
                        WriteJtdParagraphRecord(bw, rowPara);
                    }
                }
            }
        }
        ole.SetStream("DocumentText", docMs.ToArray());
        ole.Save(filePath);
    }

    /// <summary>
    /// Writes one record: tag byte 1, alignment byte, ushort run count, then for each run a flags
    /// byte, font size in half-points, three RGB bytes, a uint32 byte length and the UTF-16LE text.
    /// The field order must match ParseTaggedJtdStream.
    /// </summary>
    private static void WriteJtdParagraphRecord(BinaryWriter bw, WordParagraphModel para)
    {
        bw.Write((byte)1);
        bw.Write((byte)para.Alignment);
        bw.Write((ushort)para.Runs.Count);
        foreach (var run in para.Runs)
        {
            byte flags = 0;
            if (run.IsBold) flags |= 0x01;
            if (run.IsItalic) flags |= 0x02;
            // Any underline kind sets the same bit, so every underline reloads as Single.
            if (run.Underline != UnderlineKind.None) flags |= 0x04;
            if (run.IsPageBreak) flags |= 0x08;
            bw.Write(flags);
            // Half-points keep sizes such as 10.5 as an integer: 10.5 is stored as 21.
            bw.Write((ushort)Math.Round(run.FontSizePt * 2d));
            var rgb = ParseRgb3(run.TextColorHex);
            bw.Write(rgb);
            var textBytes = Encoding.Unicode.GetBytes(run.Text ?? string.Empty);
            bw.Write((uint)textBytes.Length);
            bw.Write(textBytes);
        }
    }

    private static byte[] ParseRgb3(string hex)
    {
        var h = OfficeThemePalette.NormalizeRgbHex(hex);
        // A colour that does not normalise to six hex digits is stored as three zero bytes.
        // "FF8000", for example, is stored as 0xFF, 0x80, 0x00.
        if (h.Length != 6) return new byte[3];
        return new[] { Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16) };
    }

    private WordDocumentModel LoadJtdFromOle2(byte[] raw, string fallbackTitle)
    {
        var ole = Ole2CompoundFile.Open(raw);
        var model = new WordDocumentModel { Title = fallbackTitle };
        // Looks for the summary under the name SaveJtd writes, then under the standard OLE name
        // that has a 0x05 prefix.
        var summary = OlePropertySetHelper.ReadSummaryInfo(ole.GetStream("SummaryInformation") ?? ole.GetStream("\u0005SummaryInformation"));
        if (!string.IsNullOrWhiteSpace(summary.Title)) model.Title = summary.Title;
        if (!string.IsNullOrWhiteSpace(summary.Author)) model.Author = summary.Author;

        var pageStyle = ole.GetStream("PageStyle");
        // Page settings are applied only from a stream of at least 28 bytes whose version field is
        // 1. Otherwise the model keeps its default section.
        if (pageStyle is { Length: >= 28 } && BitConverter.ToUInt32(pageStyle, 0) == 1)
        {
            model.Section.PageWidthPt = BitConverter.ToUInt32(pageStyle, 4) / 20d;
            model.Section.PageHeightPt = BitConverter.ToUInt32(pageStyle, 8) / 20d;
            model.Section.MarginTopPt = BitConverter.ToUInt32(pageStyle, 12) / 20d;
            model.Section.MarginBottomPt = BitConverter.ToUInt32(pageStyle, 16) / 20d;
            model.Section.MarginLeftPt = BitConverter.ToUInt32(pageStyle, 20) / 20d;
            model.Section.MarginRightPt = BitConverter.ToUInt32(pageStyle, 24) / 20d;
        }

        var bodyStream = ole.GetStream("DocumentText");
        if (bodyStream is null)
        {
            // If there is no exact "DocumentText" stream, the first stream whose name contains it
            // is used. This may be null.
            var documentText = ole.Streams.FirstOrDefault(kv =>
                kv.Key.Contains("DocumentText", StringComparison.OrdinalIgnoreCase));
            bodyStream = documentText.Value;
        }

        var stream = bodyStream;
        // A body written by SaveJtd is recognised by its magic and is parsed directly. All other
        // bodies go through the heuristic path below.
        if (stream is { Length: >= 6 } && stream[0] == 'J' && stream[1] == 'T' && stream[2] == 'D' && stream[3] == 'O')
        {
            ParseTaggedJtdStream(stream, model);
            return model;
        }

        var candidateStreams = new List<byte[]>();
        if (stream != null) candidateStreams.Add(stream);
        // Streams are taken in name order, and the body stream is compared by reference so that it
        // is not added a second time.
        foreach (var s in ole.Streams.OrderBy(k => k.Key))
        {
            if (s.Key.Contains("Sheet", StringComparison.OrdinalIgnoreCase) ||
                s.Key.Contains("Frame", StringComparison.OrdinalIgnoreCase) ||
                s.Key.Contains("Text", StringComparison.OrdinalIgnoreCase))
            {
                if (s.Value != stream)
                    candidateStreams.Add(s.Value);
            }
        }

        foreach (var cand in candidateStreams)
        {
            // Each candidate appends its own paragraphs, so the text of several streams is
            // concatenated into one model.
            var body = TryDecompressZlibChunks(cand);
            ExtractIchitaroBody(body, model);
        }

        // As a last resort, every stream of at least 8 bytes is scanned, except
        // summary-information streams. This runs only when the named candidates produced nothing.
        if (model.Paragraphs.Count == 0 && model.Tables.Count == 0)
        {
            foreach (var kv in ole.Streams)
            {
                if (kv.Key.Contains("SummaryInformation", StringComparison.OrdinalIgnoreCase)) continue;
                if (kv.Value.Length < 8) continue;
                var body = TryDecompressZlibChunks(kv.Value);
                ExtractIchitaroBody(body, model);
            }
        }
        return model;
    }

    private static void ParseTaggedJtdStream(byte[] data, WordDocumentModel model)
    {
        int pos = 6;
        while (pos < data.Length)
        {
            var tag = data[pos++];
            // Any tag other than 1 ends parsing, and the paragraphs read so far are kept.
            if (tag != 1) break;
            if (pos + 3 > data.Length) break;
            var align = (TextAlignmentKind)data[pos++];
            var runCount = BitConverter.ToUInt16(data, pos);
            pos += 2;
            var para = new WordParagraphModel { Alignment = align };
            // Each run header needs 10 bytes: 1 for flags, 2 for size, 3 for RGB and 4 for length.
            // A truncated run stops the run loop, but the partial paragraph is still added.
            for (int r = 0; r < runCount && pos + 10 <= data.Length; r++)
            {
                var flags = data[pos++];
                var sizePt = BitConverter.ToUInt16(data, pos) / 2d;
                pos += 2;
                var hex = $"{data[pos]:X2}{data[pos + 1]:X2}{data[pos + 2]:X2}";
                pos += 3;
                var textLen = BitConverter.ToInt32(data, pos);
                pos += 4;
                if (textLen < 0 || pos + textLen > data.Length) break;
                var text = Encoding.Unicode.GetString(data, pos, textLen);
                pos += textLen;
                para.Runs.Add(new WordRunModel
                {
                    Text = text,
                    FontFamily = "MS Mincho",
                    FontSizePt = sizePt > 0 ? sizePt : 10.5,
                    IsBold = (flags & 0x01) != 0,
                    IsItalic = (flags & 0x02) != 0,
                    Underline = (flags & 0x04) != 0 ? UnderlineKind.Single : UnderlineKind.None,
                    IsPageBreak = (flags & 0x08) != 0,
                    TextColorHex = hex
                });
            }
            model.Paragraphs.Add(para);
            model.Blocks.Add(para);
        }
    }

    /// <summary>
    /// Scans byte by byte for zlib headers (0x78 followed by 0x9C, 0xDA or 0x01), inflates each
    /// chunk found and concatenates the outputs. Bytes between chunks are not kept. If nothing
    /// inflates, the input array is returned unchanged.
    /// </summary>
    private static byte[] TryDecompressZlibChunks(byte[] stream)
    {
        if (stream.Length < 6) return stream;
        using var decompressed = new MemoryStream();
        var pos = 0;
        var anyUnzip = false;
        while (pos + 2 < stream.Length)
        {
            if (stream[pos] == 0x78 && (stream[pos + 1] == 0x9C || stream[pos + 1] == 0xDA || stream[pos + 1] == 0x01))
            {
                try
                {
                    using var input = new MemoryStream(stream, pos, stream.Length - pos);
                    using var zs = new ZLibStream(input, CompressionMode.Decompress);
                    using var inflated = new MemoryStream();
                    zs.CopyTo(inflated);
                    if (inflated.Length > 0)
                    {
                        var buf = inflated.ToArray();
                        decompressed.Write(buf, 0, buf.Length);
                        anyUnzip = true;
                        // The decompressor's input position is only an upper bound for the chunk
                        // end. ZlibChunkLength narrows it by finding the trailing checksum, so the
                        // scan continues right after the chunk.
                        pos += ZlibChunkLength(stream, pos, buf, Math.Max(2, (int)input.Position));
                        continue;
                    }
                }
                catch { }
            }
            pos++;
        }
        return anyUnzip ? decompressed.ToArray() : stream;
    }

    /// <summary>
    /// Computes the Adler-32 of the inflated bytes (modulus 65521, b in the high 16 bits). It then
    /// searches from start+2 for that value stored big-endian, within fallback bytes of start. It
    /// returns the length up to and including the checksum, or fallback if the value is not found.
    /// </summary>
    private static int ZlibChunkLength(byte[] stream, int start, byte[] inflated, int fallback)
    {
        uint a = 1, b = 0;
        foreach (var x in inflated) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var sum = (b << 16) | a;
        for (var i = start + 2; i + 4 <= stream.Length && i + 4 <= start + fallback; i++)
            if ((uint)(stream[i] << 24 | stream[i + 1] << 16 | stream[i + 2] << 8 | stream[i + 3]) == sum)
                return i + 4 - start;
        return fallback;
    }

    private static void ExtractIchitaroBody(byte[] data, WordDocumentModel model)
    {
        if (data.Length < 4) return;

        // Data that looks like UTF-16LE is read as UTF-16; everything else is read as Shift_JIS.
        if (DetectUtf16LeDensity(data))
        {
            ExtractUtf16IchitaroRuns(data, model);
            return;
        }

        ExtractShiftJisIchitaroRuns(data, model);
    }

    /// <summary>
    /// Checks up to 2048 bytes as little-endian 16-bit units. Printable ASCII counts toward both
    /// ascii and jp. CJK symbols and kana, CJK ideographs and fullwidth forms count toward jp only.
    /// For example, 100 bytes of kanji give limit 99 and 50 units with jp 50: 50*4 ≥ 49, so the
    /// result is true.
    /// </summary>
    private static bool DetectUtf16LeDensity(byte[] data)
    {
        var ascii = 0;
        var jp = 0;
        var limit = Math.Min(data.Length - 1, 2048);
        for (var i = 0; i < limit; i += 2)
        {
            var ch = BitConverter.ToUInt16(data, i);
            if (ch is >= 0x0020 and <= 0x007E)
            {
                ascii++;
                jp++;
            }
            else if (ch is (>= 0x3000 and <= 0x30FF) or (>= 0x4E00 and <= 0x9FFF) or (>= 0xFF00 and <= 0xFFEE))
                jp++;
        }
        return jp >= 4 && (ascii >= 2 || jp * 4 >= limit / 2);
    }

    private static void ExtractUtf16IchitaroRuns(byte[] data, WordDocumentModel model)
    {
        var curPara = new WordParagraphModel();
        var sb = new StringBuilder();
        var bold = false;
        var underline = false;

        // The run buffer becomes one run with default font, size 10.5 and the current bold and
        // underline values.
        void Flush()
        {
            if (sb.Length == 0) return;
            curPara.Runs.Add(new WordRunModel
            {
                Text = sb.ToString(),
                FontFamily = "MS Mincho",
                FontSizePt = 10.5,
                IsBold = bold,
                Underline = underline ? UnderlineKind.Single : UnderlineKind.None
            });
            sb.Clear();
        }

        void CommitPara()
        {
            // Empty paragraphs are not added, so blank lines and CRLF pairs do not create extra
            // paragraphs.
            Flush();
            if (curPara.Runs.Count > 0)
            {
                model.Paragraphs.Add(curPara);
                model.Blocks.Add(curPara);
                curPara = new WordParagraphModel();
            }
        }

        for (var i = 0; i + 1 < data.Length; i += 2)
        {
            var ch = BitConverter.ToUInt16(data, i);

            if (ch is 0x000D or 0x000A)
            {
                CommitPara();
                continue;
            }
            if (ch == 0x000C)
            {
                Flush();
                // A form feed becomes a page-break run that ends the current paragraph.
                curPara.Runs.Add(new WordRunModel { IsPageBreak = true });
                CommitPara();
                continue;
            }
            if (ch == 0x0009)
            {
                Flush();
                curPara.Runs.Add(new WordRunModel { IsTab = true });
                continue;
            }

            var c = (char)ch;
            if (IsPrintableUnicode(c))
            {
                sb.Append(c);
                continue;
            }

            // A non-printable unit splits the text only after two or more buffered characters. A
            // shorter fragment stays in the buffer and joins the next text.
            if (sb.Length >= 2)
                Flush();
        }
        CommitPara();
    }

    private static void ExtractShiftJisIchitaroRuns(byte[] data, WordDocumentModel model)
    {
        var cp932 = EncodingInit.GetCp932();
        var curPara = new WordParagraphModel();
        var byteBuf = new List<byte>();

        void FlushBytes()
        {
            if (byteBuf.Count == 0) return;
            string s = cp932.GetString(byteBuf.ToArray());
            byteBuf.Clear();
            if (!string.IsNullOrEmpty(s))
                curPara.Runs.Add(new WordRunModel { Text = s, FontFamily = "MS Mincho", FontSizePt = 10.5 });
        }

        void CommitPara()
        {
            FlushBytes();
            if (curPara.Runs.Count > 0)
            {
                model.Paragraphs.Add(curPara);
                model.Blocks.Add(curPara);
                curPara = new WordParagraphModel();
            }
        }

        var i = 0;
        while (i < data.Length)
        {
            var b = data[i];

            // An escape byte takes three bytes in all. 'C' or 'R' in the second byte sets centre
            // or right alignment for the current paragraph, and any other code is skipped.
            if (b == 0x1B && i + 2 < data.Length)
            {
                FlushBytes();
                var seq = data[i + 1];
                if (seq == (byte)'C')
                    curPara.Alignment = TextAlignmentKind.Center;
                else if (seq == (byte)'R')
                    curPara.Alignment = TextAlignmentKind.Right;
                i += 3;
                continue;
            }
            if (b is 0x0D or 0x0A)
            {
                // CRLF counts as one line break.
                if (b == 0x0D && i + 1 < data.Length && data[i + 1] == 0x0A) i++;
                CommitPara();
                i++;
                continue;
            }
            if (b == 0x0C)
            {
                FlushBytes();
                curPara.Runs.Add(new WordRunModel { IsPageBreak = true });
                CommitPara();
                i++;
                continue;
            }
            if (b == 0x09)
            {
                FlushBytes();
                curPara.Runs.Add(new WordRunModel { IsTab = true });
                i++;
                continue;
            }

            // A lead byte is kept only together with a valid trail byte (0x40–0x7E or 0x80–0xFC),
            // so the pair is decoded as one character.
            if (IsSjisLeadByte(b) && i + 1 < data.Length)
            {
                var trail = data[i + 1];
                if (trail is >= 0x40 and <= 0x7E or >= 0x80 and <= 0xFC)
                {
                    byteBuf.Add(b);
                    byteBuf.Add(trail);
                    i += 2;
                    continue;
                }
            }

            if (b is >= 0x20 and <= 0x7E)
            {
                byteBuf.Add(b);
                i++;
                continue;
            }

            // Single-byte half-width katakana are kept as well.
            if (b is >= 0xA1 and <= 0xDF)
            {
                byteBuf.Add(b);
                i++;
                continue;
            }

            // Any other byte is a separator. Fewer than two buffered bytes are dropped as noise;
            // otherwise they are flushed as a run.
            if (byteBuf.Count < 2)
                byteBuf.Clear();
            else
                FlushBytes();
            i++;
        }

        CommitPara();
    }

    private static bool IsLegacyIchitaroHeader(byte[] data)
    {
        if (data.Length < 16) return false;
        // Only the first 16 bytes are checked. The first three markers must be at the start, but
        // "JS " may appear anywhere in those bytes.
        var magic = Encoding.ASCII.GetString(data, 0, Math.Min(16, data.Length));
        return magic.StartsWith("JXW", StringComparison.OrdinalIgnoreCase)
            || magic.StartsWith("JFW", StringComparison.OrdinalIgnoreCase)
            || magic.StartsWith("JSW", StringComparison.OrdinalIgnoreCase)
            || magic.Contains("JS ", StringComparison.OrdinalIgnoreCase);
    }

    private static WordDocumentModel LoadLegacyIchitaro(byte[] raw, string title)
    {
        var model = new WordDocumentModel { Title = title };
        var start = 0;
        // Files of 256 bytes or less are scanned whole. Longer files skip 256 bytes, or 512 bytes
        // if the file is over 512 bytes and bytes 256 and 257 are both zero. For example, a
        // 300-byte file leaves a 44-byte body.
        if (raw.Length > 256)
        {
            start = 256;
            if (raw.Length > 512 && raw[256] == 0 && raw[257] == 0)
                start = 512;
        }
        var body = new byte[raw.Length - start];
        Buffer.BlockCopy(raw, start, body, 0, body.Length);
        ExtractShiftJisIchitaroRuns(body, model);
        return model;
    }

    private static bool IsSjisLeadByte(byte b)
        => b is (>= 0x81 and <= 0x9F) or (>= 0xE0 and <= 0xEF);

    private static bool IsPrintableUnicode(char c)
    {
        if (c is >= ' ' and <= '~') return true;
        if (c is >= '\u3000' and <= '\u30FF') return true;
        if (c is >= '\u4E00' and <= '\u9FFF') return true;
        if (c is >= '\uFF01' and <= '\uFF60') return true;
        return c is '\u30FC' or '\u30FB' or '\u301C' or '\u3000';
    }
}
