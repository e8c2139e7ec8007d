/*
 * Reads and writes Word binary documents held in OLE2 compound files, and hands RTF and
 * zip-signature files to the RTF and DOCX services instead. Loading reads the file information
 * block at the start of the WordDocument stream and uses its offsets to find the piece table and
 * the character and paragraph bin tables in the table stream. It then decodes the 512-byte
 * formatting pages those tables point to into file-offset spans, and walks the text one character
 * at a time to build runs, paragraphs and tables. Saving lays the model out as UTF-16 text at
 * offset 2048 with one piece covering all of it, puts formatting pages after the text, and patches
 * their page numbers into the bin tables before the streams are stored. Every sprm the writer
 * emits is one the reader decodes, which is what lets saved alignment, emphasis, size, colour and
 * table structure load back.
 */
using System.Text;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word;

public sealed class DocBinaryService {
    /// <summary>
    /// The checks run in a fixed order: RTF signature, then zip signature, then OLE2 header. A
    /// missing file gives an empty model, and a file matching none of them gives a model that holds
    /// only the file name as its title.
    /// </summary>
    public WordDocumentModel LoadDocument(string filePath) {
        if (!File.Exists(filePath)) {
            return new WordDocumentModel();
        }

        // The whole file is read once, and both the signature checks and the compound-file parse
        // work on this array.
        var bytes = File.ReadAllBytes(filePath);

        // RTF
        if (bytes.Length >= 5 && Encoding.ASCII.GetString(bytes, 0, 5) == "{\\rtf") {
            return new RtfService().LoadDocument(filePath);
        }

        // OOXML
        if (bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B) {
            // 0x50 0x4B is the "PK" signature that starts a zip archive, which is how OOXML
            // packages are stored.
            return new DocxService().LoadDocument(filePath);
        }

        // Not OLE2 → empty document
        if (!Ole2CompoundFile.IsOle2Header(bytes)) {
            return new WordDocumentModel { Title = Path.GetFileNameWithoutExtension(filePath) };
        }

        var cf = Ole2CompoundFile.Open(bytes);
        var wordDoc = cf.GetStream("WordDocument");
        // A WordDocument stream shorter than one 512-byte page is treated as holding no text, and
        // only the title is returned.
        if (wordDoc == null || wordDoc.Length < 512) {
            return new WordDocumentModel { Title = Path.GetFileNameWithoutExtension(filePath) };
        }

        var model = new WordDocumentModel {
            Title = Path.GetFileNameWithoutExtension(filePath)
        };

        // Read SummaryInformation
        var si = OlePropertySetHelper.ReadSummaryInfo(cf.GetStream("SummaryInformation") ?? cf.GetStream("\x05SummaryInformation"));
        // The summary stream is looked up first without and then with the \x05 prefix that
        // property-set stream names carry. Its title replaces the file-name title only when it is
        // not blank, and the author is taken the same way.
        if (!string.IsNullOrWhiteSpace(si.Title)) model.Title = si.Title;
        if (!string.IsNullOrWhiteSpace(si.Author)) model.Author = si.Author;

        // Parse FIB
        var flags = BitConverter.ToUInt16(wordDoc, 0x0A);
        // Bit 0x200 of the flags word at offset 0x0A selects which table stream holds the piece
        // and bin tables. The writer sets this bit and names its stream 1Table to match.
        var useTableStream1 = (flags & 0x200) != 0;
        var tableName = useTableStream1 ? "1Table" : "0Table";
        // If the stream named by the flag is absent, the other name is tried, so a file with a
        // mislabelled flag still loads.
        var tableStream = cf.GetStream(tableName) ?? cf.GetStream("1Table") ?? cf.GetStream("0Table");

        // ccpText is the main-text character count. A value of 0 is later read as "no limit" by
        // both text readers.
        var ccpText = wordDoc.Length >= 80 ? BitConverter.ToInt32(wordDoc, 0x4C) : 0;

        var pieces = new List<PieceEntry>();
        var chpSpans = new List<CharFormatSpan>();
        var papSpans = new List<ParaFormatSpan>();

        // The FIB must reach 0x1AC to hold the fcClx/lcbClx pair at 0x1A2 and 0x1A6. Without a
        // table stream all three lists stay empty and the plain fallback is used.
        if (tableStream != null && wordDoc.Length >= 0x1AC) {
            // Text pieces (CLX)
            var pieceFc = BitConverter.ToUInt32(wordDoc, 0x1A2);
            var pieceLcb = BitConverter.ToUInt32(wordDoc, 0x1A6);
            // The range check compares lcb against length minus fc only after fc <= length is
            // known, so the sum fc + lcb is never formed. A block that would run past the table
            // stream is ignored.
            if (pieceLcb > 0 && pieceFc <= tableStream.Length && pieceLcb <= tableStream.Length - pieceFc) {
                pieces = ParseClxPieces(tableStream, (int)pieceFc, (int)pieceLcb);
            }

            // Character formatting FKPs
            if (wordDoc.Length >= 0x108) {
                // fcPlcfbteChpx/lcbPlcfbteChpx at 0xFA and 0xFE, and the paragraph pair at 0x102
                // and 0x106, locate the bin tables. Each bin table maps text ranges to formatting
                // pages.
                var chpFc = BitConverter.ToUInt32(wordDoc, 0xFA);
                var chpLcb = BitConverter.ToUInt32(wordDoc, 0xFE);
                if (chpLcb > 0 && chpFc <= tableStream.Length && chpLcb <= tableStream.Length - chpFc) {
                    chpSpans = ParseChpFkps(wordDoc, tableStream, (int)chpFc, (int)chpLcb);
                }

                var papFc = BitConverter.ToUInt32(wordDoc, 0x102);
                var papLcb = BitConverter.ToUInt32(wordDoc, 0x106);
                if (papLcb > 0 && papFc <= tableStream.Length && papLcb <= tableStream.Length - papFc) {
                    papSpans = ParsePapFkps(wordDoc, tableStream, (int)papFc, (int)papLcb);
                }
            }
        }

        // With no usable piece table, the text is read as single-byte characters from offset 2048
        // with no formatting or tables.
        if (pieces.Count == 0) {
            ReadFallbackPlainDoc(wordDoc, ccpText, model);
            return model;
        }

        // Characters are tied to formatting by their byte offset in WordDocument, so spans and
        // pieces must refer to the same stream.
        BuildDocumentFromPieces(wordDoc, pieces, ccpText, chpSpans, papSpans, model);

        // Extract images (PNG magic in Data stream)
        var dataStream = cf.GetStream("Data");
        // Images are appended after every text block, so in Blocks they always follow the text,
        // whatever their position in the original document.
        ExtractImagesFromDataStream(dataStream, model);

        return model;
    }

    /// <summary>
    /// Blocks is used when it is populated; otherwise all paragraphs come first, followed by all
    /// tables. A file therefore round-trips in order only when Blocks holds the interleaving.
    /// </summary>
    public void SaveDocument(WordDocumentModel model, string filePath) {
        var blocks = model.Blocks.Count > 0 ? model.Blocks : model.Paragraphs.Cast<IWordBlockModel>().Concat(model.Tables).ToList();
        // fullTextSb collects the text, chpRuns collects each run's byte range, and papEntries
        // collects each paragraph's byte range with its alignment and table flags. All three are
        // filled in one pass over the blocks.
        var fullTextSb = new StringBuilder();
        var chpRuns = new List<(int FcStart, int FcEnd, WordRunModel Run)>();
        var papEntries = new List<(int FcStart, int FcEnd, TextAlignmentKind Align, bool InCell, bool RowEnd)>();
        // curFc is the byte offset in WordDocument where the next character goes. Text starts at
        // 2048 (fcMin) and each UTF-16 unit adds 2.
        var curFc = 2048;

        // Writes a paragraph's runs and then its end mark: \r for a normal paragraph, \x07 for the
        // last paragraph of a cell. The PAP entry covers the whole paragraph including the mark,
        // because the loader looks paragraph formatting up by the mark's offset.
        void AppendParaToBinary(WordParagraphModel para, bool endsWithCellMark, bool inCell = false) {
            var start = curFc;
            foreach (var run in para.Runs) {
                var text = run.IsTab ? "\t" : run.IsLineBreak ? "\x0B" : run.Text;
                // Runs with no text get no CHP entry, so every chpRuns range has a length of at
                // least 2 bytes.
                if (string.IsNullOrEmpty(text)) {
                    continue;
                }
                var runStart = curFc;
                fullTextSb.Append(text);
                // text.Length counts UTF-16 code units, which matches the two bytes per unit that
                // Encoding.Unicode writes below. This keeps curFc in step with the encoded bytes.
                curFc += text.Length * 2;
                chpRuns.Add((runStart, curFc, run));
            }
            var mark = endsWithCellMark ? '\x07' : '\r';
            fullTextSb.Append(mark);
            curFc += 2;
            papEntries.Add((start, curFc, para.Alignment, inCell, false));
        }

        foreach (var block in blocks) {
            if (block is WordParagraphModel para) {
                AppendParaToBinary(para, false);
            } else if (block is WordTableModel table) {
                // Each cell writes its leading paragraphs with \r and InCell set, then its last
                // paragraph with \x07. Each row is closed by an extra \x07 whose PAP entry has
                // RowEnd set. For example, a one-row table with cells "A" and "B" becomes
                // A\x07B\x07\x07.
                foreach (var row in table.Rows) {
                    foreach (var cell in row) {
                        foreach (var extraPara in cell.Paragraphs.SkipLast(1)) {
                            AppendParaToBinary(extraPara, false, true);
                        }
                        var cellPara = cell.Paragraphs.LastOrDefault();
                        // A cell with no paragraphs gets one made from its Text and IsBold, so
                        // every cell still writes exactly one cell mark.
                        if (cellPara == null) {
                            cellPara = new WordParagraphModel();
                            cellPara.Runs.Add(new WordRunModel { Text = cell.Text, IsBold = cell.IsBold });
                        }
                        AppendParaToBinary(cellPara, true);
                    }
                    var rowMarkStart = curFc;
                    fullTextSb.Append('\x07');
                    curFc += 2;
                    papEntries.Add((rowMarkStart, curFc, TextAlignmentKind.Left, false, true));
                }
            }
        }

        // An empty model still gets one \r paragraph, so the text, the piece and the paragraph
        // page are never empty.
        if (fullTextSb.Length == 0) {
            fullTextSb.Append('\r');
            curFc += 2;
            papEntries.Add((2048, curFc, TextAlignmentKind.Left, false, false));
        }

        var fullTextBytes = Encoding.Unicode.GetBytes(fullTextSb.ToString());
        // For a single paragraph "Hi", the text is "Hi\r": ccpText is 3 and fcClx is 2048 + 6 =
        // 2054. curFc ends at the same value as fcClx.
        var ccpText = fullTextSb.Length;
        var fcClx = 2048 + fullTextBytes.Length;
        // The page numbers here are placeholders written into the bin tables. They are overwritten
        // once the pages' real positions in WordDocument are known.
        var chpPn = 1;
        var papPn = 2;

        // 1 FKP(512バイト)に最大書式の CHPX/PAPX が必ず収まる件数で分割する
        const int entriesPerFkp = 18;
        // The boundary list holds the first FC of each 18-run chunk, with the first one forced to
        // 2048, and ends with fcClx. For example, 40 runs give chunks of 18, 18 and 4 and
        // boundaries [2048, run 18 start, run 36 start, fcClx]. With no runs the list is [2048,
        // fcClx] and there is one empty page.
        var chpFcs = chpRuns.Chunk(entriesPerFkp).Select((c, idx) => idx == 0 ? 2048u : (uint)c[0].FcStart).DefaultIfEmpty(2048u).Append((uint)fcClx).ToList();
        // 各 FKP の最終 FC は次の FKP の先頭 FC と一致させる（FKP 間に隙間を作らない）
        var chpFkp = chpRuns.Chunk(entriesPerFkp).Select((c, idx) => BuildChpFkp(c.ToList(), (int)chpFcs[idx + 1])).DefaultIfEmpty(new byte[512]).ToList();
        // Paragraph ranges are contiguous and the last one ends at curFc, which equals fcClx. So
        // each page's final FC, taken from its last entry's FcEnd, meets the next page's first FC.
        // papEntries is never empty here.
        var papFkp = papEntries.Chunk(entriesPerFkp).Select(c => BuildPapFkp(c.ToList())).DefaultIfEmpty(new byte[512]).ToList();
        var papFcs = papEntries.Chunk(entriesPerFkp).Select((c, idx) => idx == 0 ? 2048u : (uint)c[0].FcStart).DefaultIfEmpty(2048u).Append((uint)fcClx).ToList();

        var tableStreamBytes = new MemoryStream();
        // The table stream layout is the CLX at offset 0, then the CHP bin table, then the PAP bin
        // table. That is why clxFc stays 0 and each bin table's FC is the stream position before
        // it is written.
        uint clxFc = 0;
        // Piece table
        var clx = BuildClx(ccpText, 2048);
        tableStreamBytes.Write(clx);
        uint clxLcb = (uint)clx.Length;
        // The CLX is always 21 bytes, so the CHP bin table starts at offset 21.
        uint chpBinFc = (uint)tableStreamBytes.Position;

        // CHP bin table in table stream
        var chpBinTable = BuildBinTable(chpFcs, (uint)chpPn);
        // A bin table for n pages is n+1 FCs followed by n page numbers, which is 8n+4 bytes. The
        // loader derives n from that size as (lcb - 4) / 8.
        tableStreamBytes.Write(chpBinTable);
        uint chpBinLcb = (uint)chpBinTable.Length;
        uint papBinFc = (uint)tableStreamBytes.Position;

        var papBinTable = BuildBinTable(papFcs, (uint)papPn);
        tableStreamBytes.Write(papBinTable);
        uint papBinLcb = (uint)papBinTable.Length;

        var tableStreamData = tableStreamBytes.ToArray();

        // The text region is rounded up to whole 512-byte pages. For example, fcClx 2054 rounds to
        // 2560, so the first formatting page is page 5.
        var wordDocLen = (fcClx + 511) / 512 * 512;
        // The buffer holds the text pages, one page per FKP and one spare page, with a minimum of
        // 4096 bytes.
        var wordDoc = new byte[Math.Max(4096, wordDocLen + (chpFkp.Count + papFkp.Count) * 512 + 512)];

        // FIB
        BitConverter.GetBytes((ushort)0xA5EC).CopyTo(wordDoc, 0); // wIdent
        BitConverter.GetBytes((ushort)0x00C1).CopyTo(wordDoc, 2); // nFib
        BitConverter.GetBytes((ushort)0x0411).CopyTo(wordDoc, 6); // lid
        // Setting this flag makes the loader open 1Table, the name the table stream is stored
        // under below.
        BitConverter.GetBytes((ushort)0x200).CopyTo(wordDoc, 0x0A); // flags: use 1Table
        BitConverter.GetBytes(0x800).CopyTo(wordDoc, 0x18); // fcMin = 2048
        BitConverter.GetBytes(fcClx).CopyTo(wordDoc, 0x1C); // fcMac
        BitConverter.GetBytes((ushort)14).CopyTo(wordDoc, 0x20); // csw = 14
        BitConverter.GetBytes((ushort)22).CopyTo(wordDoc, 0x3E); // cslw = 22
        BitConverter.GetBytes(ccpText).CopyTo(wordDoc, 0x4C); // ccpText
        BitConverter.GetBytes((ushort)93).CopyTo(wordDoc, 0x98); // cbRgFcLcb = 93

        BitConverter.GetBytes(chpBinFc).CopyTo(wordDoc, 0xFA); // fcPlcfbteChpx
        BitConverter.GetBytes(chpBinLcb).CopyTo(wordDoc, 0xFE); // lcbPlcfbteChpx
        BitConverter.GetBytes(papBinFc).CopyTo(wordDoc, 0x102); // fcPlcfbtePapx
        BitConverter.GetBytes(papBinLcb).CopyTo(wordDoc, 0x106); // lcbPlcfbtePapx

        // The CLX is the first thing in the table stream, so its offset is 0.
        BitConverter.GetBytes(clxFc).CopyTo(wordDoc, 0x1A2); // fcClx
        BitConverter.GetBytes(clxLcb).CopyTo(wordDoc, 0x1A6); // lcbClx

        // Write text at 2048
        Buffer.BlockCopy(fullTextBytes, 0, wordDoc, 2048, fullTextBytes.Length);

        // Write FKPs on the pages following the text
        chpPn = wordDocLen / 512;
        // CHP pages follow the text directly, and PAP pages follow the last CHP page.
        papPn = chpPn + chpFkp.Count;

        // Update page numbers in the bin tables
        for (var k = 0; k < chpFkp.Count; k++) {
            // Page number k sits after all the FCs in its bin table, at binFc + fcs.Count * 4 + k
            // * 4. For example, CHP table at 21 with two FCs puts its first page number at 29. The
            // FKP itself is copied to page (pn + k) of WordDocument.
            BitConverter.GetBytes((uint)(chpPn + k)).CopyTo(tableStreamData, (int)chpBinFc + chpFcs.Count * 4 + k * 4);
            Buffer.BlockCopy(chpFkp[k], 0, wordDoc, (chpPn + k) * 512, 512);
        }
        for (var k = 0; k < papFkp.Count; k++) {
            BitConverter.GetBytes((uint)(papPn + k)).CopyTo(tableStreamData, (int)papBinFc + papFcs.Count * 4 + k * 4);
            Buffer.BlockCopy(papFkp[k], 0, wordDoc, (papPn + k) * 512, 512);
        }

        // Zero padding goes only at the end, so the offsets recorded in the FIB stay valid.
        if (tableStreamData.Length < 4096) {
            Array.Resize(ref tableStreamData, 4096);
        }

        // The output holds three streams: WordDocument, 1Table and a summary stream built from the
        // model's title and author.
        var cfOut = new Ole2CompoundFile();
        cfOut.SetStream("WordDocument", wordDoc);
        cfOut.SetStream("1Table", tableStreamData);
        cfOut.SetStream("SummaryInformation", OlePropertySetHelper.BuildSummaryInfo(model.Title, model.Author));
        cfOut.Save(filePath);
    }

    /// <summary>
    /// The CLX may start with property entries tagged 0x01, each with a 2-byte size; these are
    /// skipped. What follows must be the piece table tagged 0x02 with a 4-byte length. Any other
    /// layout returns an empty list, which sends the loader to the plain fallback.
    /// </summary>
    private static List<PieceEntry> ParseClxPieces(byte[] tableStream, int fcClx, int lcbClx) {
        var result = new List<PieceEntry>();
        var pos = fcClx;
        var end = fcClx + lcbClx;

        while (pos < end && tableStream[pos] == 0x01) {
            if (pos + 3 > end) break;
            var skip = BitConverter.ToUInt16(tableStream, pos + 1);
            pos += 3 + skip;
        }

        if (pos + 5 > end || tableStream[pos] != 0x02) {
            return result;
        }

        var plcLen = BitConverter.ToUInt32(tableStream, pos + 1);
        pos += 5;
        // A declared length that runs past the CLX block is cut to what is left, so a truncated
        // table still yields the pieces that fit.
        if (pos + plcLen > end) {
            plcLen = (uint)(end - pos);
        }
        if (plcLen < 4) return result;

        // The piece table holds n+1 4-byte CPs and n 8-byte descriptors, so n = (lcb - 4) / 12.
        // The CLX written by this class has lcb 16, which gives one piece.
        var pieceCount = (int)((plcLen - 4) / 12);
        if (pieceCount <= 0) return result;

        var cpStart = pos;
        var pcdStart = pos + (pieceCount + 1) * 4;

        for (var i = 0; i < pieceCount; i++) {
            var cpS = BitConverter.ToInt32(tableStream, cpStart + i * 4);
            var cpE = BitConverter.ToInt32(tableStream, cpStart + (i + 1) * 4);
            var pcdOffset = pcdStart + i * 8;
            if (pcdOffset + 8 > tableStream.Length) break;
            // The descriptor's file position is at byte 2. Bit 0x40000000 marks 8-bit text, whose
            // real byte offset is the remaining value halved, so Fc always ends up as a byte
            // offset in WordDocument.
            var fcWord = BitConverter.ToUInt32(tableStream, pcdOffset + 2);
            var compressed = (fcWord & 0x40000000U) != 0;
            var fc = fcWord & 0x3FFFFFFFU;
            if (compressed) fc /= 2;
            result.Add(new PieceEntry(cpS, cpE, fc, compressed));
        }

        return result;
    }

    /// <summary>
    /// Each page number from the bin table names a 512-byte page of WordDocument. On that page,
    /// byte 511 is the entry count crun, followed by crun+1 FCs and then crun one-byte word offsets
    /// to each entry's property bytes. Pages outside the stream are skipped rather than stopping
    /// the scan.
    /// </summary>
    private static List<CharFormatSpan> ParseChpFkps(byte[] wordDoc, byte[] tableStream, int offset, int size) {
        var result = new List<CharFormatSpan>();
        var fkpCount = (size - 4) / 8;
        if (fkpCount <= 0) return result;

        var pgStart = offset + (fkpCount + 1) * 4;

        for (var i = 0; i < fkpCount; i++) {
            if (pgStart + i * 4 + 4 > tableStream.Length) break;
            var pn = BitConverter.ToUInt32(tableStream, pgStart + i * 4);
            if (pn >= (uint)(wordDoc.Length / 512)) continue;
            var fkpOff = (int)pn * 512;
            if (fkpOff < 0 || fkpOff + 512 > wordDoc.Length) continue;

            var crun = wordDoc[fkpOff + 511];
            // A page whose FC array and offset bytes would reach byte 511 is skipped. Thirty
            // entries, for example, use 124 + 30 = 154 bytes.
            if ((crun + 1) * 4 + crun > 511) continue;
            for (var r = 0; r < crun; r++) {
                var rgfc = BitConverter.ToInt32(wordDoc, fkpOff + r * 4);
                var rgfcNext = BitConverter.ToInt32(wordDoc, fkpOff + (r + 1) * 4);
                var rgb = wordDoc[fkpOff + (crun + 1) * 4 + r];
                var span = new CharFormatSpan { FcStart = rgfc, FcEnd = rgfcNext };

                if (rgb > 0) {
                    // An offset of 0 means default formatting. Otherwise the entry is at offset *
                    // 2 and starts with its byte count, which is clamped so the sprm walk never
                    // leaves the page.
                    var chpPos = fkpOff + rgb * 2;
                    if (chpPos < fkpOff + 511) {
                        var cbGrpprl = wordDoc[chpPos];
                        var avail = fkpOff + 511 - (chpPos + 1);
                        ApplyChpSprms(wordDoc, chpPos + 1, Math.Min(cbGrpprl, avail), span);
                    }
                }

                result.Add(span);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks a list of 2-byte sprm codes, each followed by an operand whose size comes from the
    /// code's top bits. The walk stops at the first operand that would pass end, and unknown sprms
    /// are skipped by size.
    /// </summary>
    private static void ApplyChpSprms(byte[] data, int pos, int len, CharFormatSpan span) {
        var end = pos + len;
        while (pos + 2 <= end) {
            var sprm = BitConverter.ToUInt16(data, pos);
            pos += 2;
            var operandSize = GetSprmOperandSize(sprm, data, pos, end);
            if (pos + operandSize > end) break;

            switch (sprm) {
                case 0x0835: span.Bold = data[pos] != 0; break;
                case 0x0836: span.Italic = data[pos] != 0; break;
                case 0x0837: span.Strike = data[pos] != 0; break;
                case 0x2A3E: span.Underline = data[pos] != 0; break;
                // Font size is stored in half-points, so an operand of 24 gives 12 pt.
                case 0x4A43: span.FontSizePt = BitConverter.ToUInt16(data, pos) / 2.0; break;
                case 0x6870:
                    // The colour operand is 4 bytes, of which the first three become an RRGGBB
                    // string. The writer stores RGB followed by a zero byte.
                    span.ColorHex = $"{data[pos]:X2}{data[pos + 1]:X2}{data[pos + 2]:X2}";
                    break;
            }

            pos += operandSize;
        }
    }

    /// <summary>
    /// Paragraph pages use the same FC array and count byte, but each entry after the FCs is 13
    /// bytes. Only the first byte of each entry is used, as the word offset of the paragraph
    /// properties.
    /// </summary>
    private static List<ParaFormatSpan> ParsePapFkps(byte[] wordDoc, byte[] tableStream, int offset, int size) {
        var result = new List<ParaFormatSpan>();
        var fkpCount = (size - 4) / 8;
        if (fkpCount <= 0) return result;

        var pgStart = offset + (fkpCount + 1) * 4;

        for (var i = 0; i < fkpCount; i++) {
            if (pgStart + i * 4 + 4 > tableStream.Length) break;
            var pn = BitConverter.ToUInt32(tableStream, pgStart + i * 4);
            if (pn >= (uint)(wordDoc.Length / 512)) continue;
            var fkpOff = (int)pn * 512;
            if (fkpOff < 0 || fkpOff + 512 > wordDoc.Length) continue;

            var crun = wordDoc[fkpOff + 511];
            for (var r = 0; r < crun; r++) {
                var rgfc = BitConverter.ToInt32(wordDoc, fkpOff + r * 4);
                var rgfcNext = BitConverter.ToInt32(wordDoc, fkpOff + (r + 1) * 4);
                var rgb = fkpOff + (crun + 1) * 4 + r * 13;
                // Entries are read only while they start before byte 511, so a large crun stops
                // early instead of reading the count byte as an entry.
                if (rgb >= fkpOff + 511) break;
                var offset2 = wordDoc[rgb];
                var span = new ParaFormatSpan { FcStart = rgfc, FcEnd = rgfcNext };

                if (offset2 > 0) {
                    var papxPos = fkpOff + offset2 * 2;
                    if (papxPos + 2 < fkpOff + 511) {
                        var istd = wordDoc[papxPos];
                        // The byte read into istd holds the size count. A nonzero n gives 2n-1
                        // bytes; zero means the next byte n' gives 2n' bytes. The sprms start
                        // after a 2-byte style index, at +3 or +4 accordingly.
                        var cbGrpprl = istd == 0 ? wordDoc[papxPos + 1] * 2 : istd * 2 - 1;
                        var sprmStart = istd == 0 ? papxPos + 4 : papxPos + 3;
                        ApplyPapSprms(wordDoc, sprmStart, Math.Min(cbGrpprl, fkpOff + 511 - sprmStart), span);
                    }
                }

                result.Add(span);
            }
        }

        return result;
    }

    /// <summary>
    /// Only the in-table flag, the row-end flag and the two alignment sprms are applied. Alignment
    /// codes 1, 2 and 3 map to center, right and justify, and any other value to left.
    /// </summary>
    private static void ApplyPapSprms(byte[] data, int pos, int len, ParaFormatSpan span) {
        var end = pos + len;
        while (pos + 2 <= end) {
            var sprm = BitConverter.ToUInt16(data, pos);
            pos += 2;
            var operandSize = GetSprmOperandSize(sprm, data, pos, end);
            if (pos + operandSize > end) break;
            if (sprm == 0x2416 && operandSize >= 1) span.InTable = data[pos] != 0;
            if (sprm == 0x2417 && operandSize >= 1) span.RowEnd = data[pos] != 0;
            if (sprm == 0x2403 || sprm == 0x2461) {
                if (operandSize >= 1) {
                    span.Alignment = data[pos] switch {
                        1 => TextAlignmentKind.Center,
                        2 => TextAlignmentKind.Right,
                        3 => TextAlignmentKind.Justify,
                        _ => TextAlignmentKind.Left
                    };
                }
            }
            pos += operandSize;
        }
    }

    /// <summary>
    /// The operand size comes from the top three bits of the sprm code. Codes 0 and 1 take 1 byte,
    /// 2, 4 and 5 take 2, 3 takes 4, and 7 takes 3. For example, 0x6870 &gt;&gt; 13 is 3, so colour
    /// takes 4 bytes. Code 6 is variable: its first operand byte is a length, and the size includes
    /// that byte. At end, code 6 returns 1 so the caller's bounds check stops the walk.
    /// </summary>
    private static int GetSprmOperandSize(ushort sprm, byte[] data, int pos, int end) {
        var op = (sprm >> 13) & 0x07;
        return op switch {
            0 or 1 => 1,
            2 or 4 or 5 => 2,
            3 => 4,
            7 => 3,
            6 => pos < end ? data[pos] + 1 : 1,
            _ => 1
        };
    }

    /// <summary>
    /// The first pass flattens the pieces into characters paired with their byte offsets, which the
    /// formatting spans are matched against. The second pass is a state machine over those
    /// characters that builds runs, paragraphs, cells, rows and tables.
    /// </summary>
    private static void BuildDocumentFromPieces(byte[] wordDoc, List<PieceEntry> pieces, int ccpText,
        List<CharFormatSpan> chpSpans, List<ParaFormatSpan> papSpans, WordDocumentModel model) {
        var cp1252 = EncodingInit.GetCp1252();
        var allChars = new List<(char Ch, int Fc)>();
        var total = 0;

        foreach (var piece in pieces) {
            var count = piece.CpEnd - piece.CpStart;
            if (count <= 0) continue;
            if (ccpText > 0 && total >= ccpText) break;
            // With ccpText 10, a first piece of 6 characters and a second of 8, the second is cut
            // to 4, so text beyond the main document is never read.
            if (ccpText > 0 && total + count > ccpText) count = ccpText - total;

            var charSize = piece.IsCompressed ? 1 : 2;
            for (var i = 0; i < count; i++) {
                var off = (int)piece.Fc + i * charSize;
                if (off + charSize > wordDoc.Length) break;
                // 8-bit pieces are decoded one byte at a time through code page 1252; other pieces
                // are read as UTF-16 units.
                var ch = piece.IsCompressed
                    ? cp1252.GetString(wordDoc, off, 1)[0]
                    : (char)BitConverter.ToUInt16(wordDoc, off);
                allChars.Add((ch, off));
                total++;
            }
        }

        var curPara = new WordParagraphModel();
        var runBuf = new StringBuilder();
        var activeChp = (CharFormatSpan?)null;

        // Emits the buffered text as one run with the active span's formatting. When no span
        // covers the text it uses 11 pt, black and no emphasis, and the font family is always the
        // same fixed name.
        void FlushRun() {
            if (runBuf.Length == 0) return;
            curPara.Runs.Add(new WordRunModel {
                Text = runBuf.ToString(),
                FontFamily = "Yu Gothic UI",
                FontSizePt = activeChp?.FontSizePt ?? 11.0,
                IsBold = activeChp?.Bold ?? false,
                IsItalic = activeChp?.Italic ?? false,
                Underline = (activeChp?.Underline ?? false) ? UnderlineKind.Single : UnderlineKind.None,
                IsStrikeThrough = activeChp?.Strike ?? false,
                TextColorHex = activeChp?.ColorHex ?? "000000"
            });
            runBuf.Clear();
        }

        // currentTableRows holds the cells of the row being built, and currentTableParagraphs
        // holds the finished paragraphs of the cell being built.
        var currentTable = (WordTableModel?)null;
        var currentTableRows = new List<WordTableCellModel>();
        var currentTableParagraphs = new List<WordParagraphModel>();
        // 行末記号は sprmPFTtp で見分ける（それを持たない古い自前ファイルだけ空の記号で見分ける）
        var marksRowEnds = papSpans.Any(p => p.RowEnd);

        // The offset of each paragraph mark selects its paragraph formatting, and the offset of
        // each ordinary character selects its character formatting.
        foreach (var (ch, fc) in allChars) {
            // \r ends a paragraph, \x07 ends a cell or a row, and \x0C is a page break that also
            // ends the paragraph.
            if (ch == '\r' || ch == '\x07' || ch == '\x0C') {
                FlushRun();
                var pap = papSpans.FirstOrDefault(p => fc >= p.FcStart && fc < p.FcEnd);
                if (pap != null) curPara.Alignment = pap.Alignment;

                // セル内の途中段落（sprmPFInTable 付きの段落記号）はセルに残す
                if (ch == '\r' && pap?.InTable == true) {
                    currentTableParagraphs.Add(curPara);
                    curPara = new WordParagraphModel();
                    continue;
                }

                if (ch == '\x07') {
                    // In files with no row-end flags at all, an empty mark after at least one
                    // cell, with no pending cell paragraphs, is read as the row end. A genuinely
                    // empty cell in that position is therefore read as a row end too.
                    if (pap?.RowEnd == true || (!marksRowEnds && curPara.Runs.Count == 0 && currentTableParagraphs.Count == 0 && currentTableRows.Count > 0)) {
                        if (currentTable == null) currentTable = new WordTableModel();
                        // The row is copied because currentTableRows is cleared and reused for the
                        // next row.
                        currentTable.Rows.Add(new List<WordTableCellModel>(currentTableRows));
                        currentTable.RowCount = currentTable.Rows.Count;
                        currentTable.ColumnCount = Math.Max(currentTable.ColumnCount, currentTableRows.Count);
                        currentTableRows.Clear();
                    } else {
                        // The paragraph ended by the cell mark joins any in-cell paragraphs
                        // collected before it to form the cell.
                        currentTableParagraphs.Add(curPara);
                        currentTableRows.Add(new WordTableCellModel {
                            Paragraphs = new List<WordParagraphModel>(currentTableParagraphs)
                        });
                        currentTableParagraphs.Clear();
                    }
                    curPara = new WordParagraphModel();
                    continue;
                }

                // A normal paragraph mark closes any open table, so the table enters Blocks before
                // the paragraph that follows it.
                if (currentTable != null) {
                    model.Tables.Add(currentTable);
                    model.Blocks.Add(currentTable);
                    currentTable = null;
                }

                // The page-break run is added after the paragraph's text, so the break follows
                // that paragraph's content.
                if (ch == '\x0C') {
                    curPara.Runs.Add(new WordRunModel { IsPageBreak = true });
                }

                model.Paragraphs.Add(curPara);
                model.Blocks.Add(curPara);
                curPara = new WordParagraphModel();
                continue;
            }

            if (ch == '\t') {
                FlushRun();
                curPara.Runs.Add(new WordRunModel { IsTab = true });
                continue;
            }
            // Control characters other than the ones handled above are dropped, except \x0B, which
            // becomes a line-break run.
            if (ch < ' ' && ch != '\x0B') continue;
            if (ch == '\x0B') {
                FlushRun();
                curPara.Runs.Add(new WordRunModel { IsLineBreak = true });
                continue;
            }

            // A new run starts whenever the covering span's formatting differs from the active
            // one. A character outside every span has null formatting, and two nulls count as
            // equal.
            var chp = chpSpans.FirstOrDefault(s => fc >= s.FcStart && fc < s.FcEnd);
            if (!SameChp(activeChp, chp)) {
                FlushRun();
                activeChp = chp;
            }
            runBuf.Append(ch);
        }

        // Text after the last mark is kept only if it produced runs, and a table still open at the
        // end is added before that final paragraph.
        FlushRun();
        if (currentTable != null) {
            model.Tables.Add(currentTable);
            model.Blocks.Add(currentTable);
            currentTable = null;
        }
        if (curPara.Runs.Count > 0) {
            model.Paragraphs.Add(curPara);
            model.Blocks.Add(curPara);
        }
    }

    /// <summary>
    /// Font sizes within 0.1 pt of each other count as equal.
    /// </summary>
    private static bool SameChp(CharFormatSpan? a, CharFormatSpan? b) {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        return a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline &&
               Math.Abs(a.FontSizePt - b.FontSizePt) < 0.1 && a.ColorHex == b.ColorHex;
    }

    /// <summary>
    /// Treats the bytes from 2048 as single-byte code page 1252 text, with ccpText as the byte
    /// count. For example, with ccpText 0 and a 4096-byte stream, 2048 bytes are read. Text is
    /// split on \r, empty paragraphs are dropped, and runs are unformatted.
    /// </summary>
    private static void ReadFallbackPlainDoc(byte[] wordDoc, int ccpText, WordDocumentModel model) {
        var offset = Math.Min(2048, wordDoc.Length);
        var length = ccpText > 0 ? Math.Min(ccpText, wordDoc.Length - offset) : wordDoc.Length - offset;
        if (length <= 0) return;
        var cp1252 = EncodingInit.GetCp1252();
        foreach (var part in cp1252.GetString(wordDoc, offset, length).Split('\r', StringSplitOptions.RemoveEmptyEntries)) {
            var p = new WordParagraphModel();
            p.Runs.Add(new WordRunModel { Text = part });
            model.Paragraphs.Add(p);
            model.Blocks.Add(p);
        }
    }

    /// <summary>
    /// Scans for the first four bytes of the PNG signature and copies each image through its end
    /// chunk. Images are added to both Images and Blocks in the order found, and scanning resumes
    /// after each copied image.
    /// </summary>
    private static void ExtractImagesFromDataStream(byte[]? dataStream, WordDocumentModel model) {
        if (dataStream == null || dataStream.Length < 16) return;
        // Scan for PNG magic: 89 50 4E 47
        for (var i = 0; i + 8 < dataStream.Length; i++) {
            if (dataStream[i] == 0x89 && dataStream[i + 1] == 0x50 && dataStream[i + 2] == 0x4E && dataStream[i + 3] == 0x47) {
                var end = FindPngEnd(dataStream, i);
                if (end > i) {
                    var png = new byte[end - i];
                    Buffer.BlockCopy(dataStream, i, png, 0, png.Length);
                    var img = new WordImageModel { ImageData = png, ContentType = "image/png" };
                    model.Images.Add(img);
                    model.Blocks.Add(img);
                    i = end;
                }
            }
        }
    }

    /// <summary>
    /// The search starts past the 8-byte signature. It returns the offset just after "IEND" and its
    /// 4-byte CRC, clamped to the data, or -1 when there is no end chunk, in which case the caller
    /// skips that signature.
    /// </summary>
    private static int FindPngEnd(byte[] data, int start) {
        // PNG chunks: length(4) + type(4) + data + crc(4)
        for (var i = start + 8; i + 8 <= data.Length; i++) {
            if (data[i] == 'I' && data[i + 1] == 'E' && data[i + 2] == 'N' && data[i + 3] == 'D') {
                return Math.Min(data.Length, i + 8); // "IEND" + CRC(4)
            }
        }
        return -1;
    }

    /// <summary>
    /// Writes a piece table with one piece covering CP 0 to ccpText at fcStart, 21 bytes in all.
    /// The compressed bit stays clear, so the loader reads the text as UTF-16. Its lcb of 16 is two
    /// CPs plus one 8-byte descriptor.
    /// </summary>
    private static byte[] BuildClx(int ccpText, uint fcStart) {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)0x02);
        bw.Write((uint)16); // lcb
        bw.Write(0); // cp[0]
        bw.Write(ccpText); // cp[1]
        bw.Write((ushort)0); // pcd flags
        bw.Write(fcStart); // pcd fc
        bw.Write((ushort)0); // pcd prm
        return ms.ToArray();
    }

    /// <summary>
    /// Writes every FC and then Count-1 consecutive page numbers starting at pn, one per page.
    /// SaveDocument later overwrites those page numbers in place.
    /// </summary>
    private static byte[] BuildBinTable(List<uint> fcs, uint pn) {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        foreach (var fc in fcs) bw.Write(fc);
        for (var i = 0; i < fcs.Count - 1; i++) bw.Write(pn + (uint)i);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes at most 30 entries, with fcLim as the closing FC. Property entries are packed
    /// downward from byte 511 on even offsets, and each entry's offset byte holds its position
    /// divided by 2.
    /// </summary>
    private static byte[] BuildChpFkp(List<(int FcStart, int FcEnd, WordRunModel Run)> runs, int fcLim) {
        var fkp = new byte[512];
        if (runs.Count == 0) return fkp;

        var count = Math.Min(runs.Count, 30);
        var rgbOffset = 511; // grpprl grows downward

        fkp[511] = (byte)count;
        for (var i = 0; i < count; i++) {
            BitConverter.GetBytes(runs[i].FcStart).CopyTo(fkp, i * 4);
        }
        BitConverter.GetBytes(fcLim).CopyTo(fkp, count * 4);

        var rgbPos = (count + 1) * 4;

        for (var i = 0; i < count; i++) {
            var run = runs[i].Run;
            var sprms = new List<byte>();
            // Any underline kind is stored as 1. Size is stored in half-points, and colour is
            // stored as RGB plus a zero byte only when it normalises to six hex digits other than
            // black, since black is the loader's default.
            if (run.IsBold) { sprms.AddRange(BitConverter.GetBytes((ushort)0x0835)); sprms.Add(1); }
            if (run.IsItalic) { sprms.AddRange(BitConverter.GetBytes((ushort)0x0836)); sprms.Add(1); }
            if (run.Underline != UnderlineKind.None) { sprms.AddRange(BitConverter.GetBytes((ushort)0x2A3E)); sprms.Add(1); }
            if (run.FontSizePt > 0) { sprms.AddRange(BitConverter.GetBytes((ushort)0x4A43)); sprms.AddRange(BitConverter.GetBytes((ushort)(run.FontSizePt * 2))); }
            if (OfficeThemePalette.NormalizeRgbHex(run.TextColorHex) is { Length: 6 } rgb && rgb != "000000") { sprms.AddRange(BitConverter.GetBytes((ushort)0x6870)); sprms.AddRange(Convert.FromHexString(rgb)); sprms.Add(0); }

            if (sprms.Count == 0) {
                fkp[rgbPos + i] = 0;
                continue;
            }

            var grpprlLen = sprms.Count + 2;
            // For bold alone the sprms take 3 bytes, so grpprlLen is 5, aligned is (511 - 5) / 2 *
            // 2 = 506, and the offset byte is 253. The loader then reads the count at 253 * 2 =
            // 506.
            var aligned = ((rgbOffset - grpprlLen) / 2) * 2;
            // Once an entry would overlap the offset bytes, packing stops. The remaining runs keep
            // offset 0 from the zeroed page, which loads as default formatting.
            if (aligned <= rgbPos + count) break;

            fkp[aligned] = (byte)sprms.Count;
            sprms.CopyTo(fkp, aligned + 1);
            fkp[rgbPos + i] = (byte)(aligned / 2);
            rgbOffset = aligned;
        }

        return fkp;
    }

    private static byte[] BuildPapFkp(List<(int FcStart, int FcEnd, TextAlignmentKind Align, bool InCell, bool RowEnd)> paras) {
        var fkp = new byte[512];
        if (paras.Count == 0) return fkp;

        // Up to 22 entries fit: 23 FCs plus 22 13-byte entries take 378 bytes, leaving room for
        // property data. The closing FC is the last paragraph's end, which meets the next page's
        // first FC.
        var count = Math.Min(paras.Count, 22);
        var rgbOffset = 511;
        fkp[511] = (byte)count;

        for (var i = 0; i < count; i++)
            BitConverter.GetBytes(paras[i].FcStart).CopyTo(fkp, i * 4);
        BitConverter.GetBytes(paras[count - 1].FcEnd).CopyTo(fkp, count * 4);

        var rgbPos = (count + 1) * 4;

        for (var i = 0; i < count; i++) {
            byte alignCode = paras[i].Align switch {
                TextAlignmentKind.Center => 1,
                TextAlignmentKind.Right => 2,
                TextAlignmentKind.Justify => 3,
                _ => 0
            };

            // istd(2) + sprmPJc80 + sprmPFInTable（セル内の途中段落）+ sprmPFTtp（行末記号）
            var grpprl = new List<byte> { 0x00, 0x00 };
            // The three sprms are 0x2403 for alignment, 0x2416 for in-table and 0x2417 for row
            // end, written low byte first. A paragraph that is left-aligned, not in a cell and not
            // a row end keeps offset 0 and loads with defaults.
            if (alignCode != 0) grpprl.AddRange(new byte[] { 0x03, 0x24, alignCode });
            if (paras[i].InCell) grpprl.AddRange(new byte[] { 0x16, 0x24, 0x01 });
            if (paras[i].RowEnd) grpprl.AddRange(new byte[] { 0x17, 0x24, 0x01 });
            if (grpprl.Count == 2) {
                continue;
            }

            // PapxInFkp: cb!=0 なら 2*cb-1 バイト、偶数長なら cb=0 と cb'(=長さ/2)
            var papx = grpprl.Count % 2 == 1
                ? grpprl.Prepend((byte)((grpprl.Count + 1) / 2)).ToArray()
                : grpprl.Prepend((byte)(grpprl.Count / 2)).Prepend((byte)0).ToArray();
            // For center alignment alone, grpprl is 5 bytes, so cb is 3 and papx is 6 bytes. That
            // gives aligned = (511 - 6) / 2 * 2 = 504 and an entry byte of 252.
            var aligned = ((rgbOffset - papx.Length) / 2) * 2;
            // Packing stops before data would overlap the 13-byte entries, leaving later
            // paragraphs with default formatting.
            if (aligned <= rgbPos + count * 13) break;

            Buffer.BlockCopy(papx, 0, fkp, aligned, papx.Length);
            fkp[rgbPos + i * 13] = (byte)(aligned / 2);
            rgbOffset = aligned;
        }

        return fkp;
    }

    /// <summary>
    /// Fc is already a byte offset in WordDocument, halved for 8-bit pieces, and the CPs give the
    /// piece's character range.
    /// </summary>
    private sealed record PieceEntry(int CpStart, int CpEnd, uint Fc, bool IsCompressed);
    /// <summary>
    /// Covers the byte range [FcStart, FcEnd) in WordDocument. The defaults of 11 pt and black
    /// match what FlushRun uses when no span applies.
    /// </summary>
    private sealed class CharFormatSpan {
        public int FcStart { get; set; }
        public int FcEnd { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public bool Strike { get; set; }
        public double FontSizePt { get; set; } = 11.0;
        public string ColorHex { get; set; } = "000000";
    }
    /// <summary>
    /// Covers the byte range [FcStart, FcEnd) of paragraph text. It is matched against the offset
    /// of each paragraph or cell mark.
    /// </summary>
    private sealed class ParaFormatSpan {
        public int FcStart { get; set; }
        public int FcEnd { get; set; }
        public TextAlignmentKind Alignment { get; set; }
        public bool InTable { get; set; }
        public bool RowEnd { get; set; }
    }
}
