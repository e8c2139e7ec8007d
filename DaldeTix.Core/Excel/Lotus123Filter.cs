/*
 * Converts between Lotus 1-2-3 binary record streams and the workbook model. LoadWorkbook reads
 * the file, unwraps an OLE2 container when there is one, and passes the bytes to
 * ParseLotusRecords. That parser walks records with 4-byte headers, picks the WK1 or WK3 layout
 * from the BOF version, and sends each record to ParseWk1Record or ParseWk3Record. Those fill
 * cells through text and number decoders, and through two RPN walkers that rebuild formula text on
 * a string stack. SaveWk1 writes only the active worksheet: BOF, column widths, one cell record
 * per non-empty cell in row-major order, then EOF. For formula cells it writes only the cached
 * number, never the formula text.
 */
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using System.Text;

namespace DaldeTix.Core.Excel;

/// <summary>
/// Reads Lotus 1-2-3 binary record sequences (WK1/WK3) and writes WK1.
/// </summary>
public sealed class Lotus123Filter
{
    public SpreadsheetWorkbookModel LoadWorkbook(string filePath)
    {
        // The sheet list is emptied so that only sheets found in the records end up in the result.
        var wb = new SpreadsheetWorkbookModel();
        wb.Worksheets.Clear();
        // A missing file returns a workbook with no worksheets at all, because the Sheet1 fallback
        // below is skipped.
        if (!File.Exists(filePath)) return wb;
        byte[] raw = File.ReadAllBytes(filePath);
        byte[] data = raw;

        // The records may be wrapped in an OLE2 container.
        if (Ole2CompoundFile.IsOle2Header(raw))
        {
            // The container's own sector structure is read here; only one of its streams is then
            // treated as the Lotus record sequence.
            var compound = Ole2CompoundFile.Open(raw);
            // Prefer well-known Lotus sub-stream names, falling back to the
            // largest stream in the container.
            byte[]? inner = compound.GetStream("WK") ?? compound.GetStream("Workbook") ?? compound.GetStream("CONTENTS")
                ?? compound.Streams.OrderByDescending(s => s.Value.Length).FirstOrDefault().Value;
            // A stream shorter than 6 bytes cannot hold a 4-byte header plus a 2-byte BOF version,
            // so the raw file bytes are parsed instead.
            if (inner is not null && inner.Length >= 6) data = inner;
        }

        ParseLotusRecords(data, wb);
        // Data with no BOF and no cell records still yields one empty sheet, so callers can rely
        // on at least one worksheet whenever the file exists.
        if (wb.Worksheets.Count == 0)
        {
            wb.Worksheets.Add(new SpreadsheetWorksheetModel { Name = "Sheet1" });
        }
        return wb;
    }

    /// <summary>
    /// Writes WK1 binary records for the active worksheet.
    /// </summary>
    public void SaveWk1(SpreadsheetWorkbookModel model, string filePath)
    {
        // Label text is encoded as code page 932, which DecodeLicsOrSjis recognises again when it
        // reads the file back.
        var cp932 = EncodingInit.GetCp932();
        // Records are collected in memory and written to disk in one call at the end, so an
        // exception partway through leaves the target file untouched.
        using var stream = new MemoryStream();
        using var bw = new BinaryWriter(stream);

        // BOF (WK1 signature / version)
        WriteRecord(bw, 0x0000, [0x06, 0x04]);

        // Only the active sheet is written; the other worksheets in the model are dropped.
        var ws = model.ActiveSheet;
        foreach (var kvp in ws.ColumnWidths)
        {
            // Model columns are 1-based and Lotus columns are 0-based. Key 1 becomes 0, and keys
            // outside 1..256 are skipped.
            int lotusCol = kvp.Key - 1;
            if (lotusCol < 0 || lotusCol > 0xFF) continue;
            byte[] payload = new byte[3];
            BitConverter.GetBytes((ushort)lotusCol).CopyTo(payload, 0);
            // The width is rounded and kept within one byte's allowed range: 8.6 becomes 9 and 300
            // becomes 240.
            payload[2] = (byte)Math.Clamp((int)Math.Round(kvp.Value), 1, 240);
            WriteRecord(bw, 0x0008, payload);
        }

        // Cells go out in row-major order, so readers see ascending rows and then ascending
        // columns.
        foreach (var cell in ws.Cells.Values.OrderBy(c => c.Row).ThenBy(c => c.Column))
        {
            if (string.IsNullOrEmpty(cell.Value) && string.IsNullOrEmpty(cell.Formula))
                continue;

            ushort col = (ushort)(cell.Column - 1);
            ushort row = (ushort)(cell.Row - 1);
            // The alignment becomes the Lotus label prefix character. SetLabelWithPrefix turns the
            // same three characters back into alignments on load.
            char align = cell.Alignment switch
            {
                TextAlignmentKind.Center => '^',
                TextAlignmentKind.Right => '"',
                _ => '\'',
            };

            // For a formula cell only the cached value is stored, as a plain 0x000E number record.
            // Text that does not parse as a number is stored as 0.
            if (!string.IsNullOrEmpty(cell.Formula))
            {
                double fv = double.TryParse(cell.Value, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
                WriteNumberRecord(bw, 0x000E, col, row, fv);
            }
            else if (double.TryParse(cell.Value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double nVal))
            {
                // Whole numbers that fit in a signed 16-bit value use the compact 7-byte 0x000D
                // record. For example, 42 fits, but 42.5 and 40000 fall through to the 8-byte
                // double record.
                if (nVal >= short.MinValue && nVal <= short.MaxValue
                    && Math.Abs(nVal - Math.Truncate(nVal)) < 1e-12)
                {
                    using var ms = new MemoryStream();
                    using var nbw = new BinaryWriter(ms);
                    // Format byte 0xFF means automatic; ApplyWk1Format skips it on read, so no
                    // number format is invented.
                    nbw.Write((byte)0xFF);
                    nbw.Write(col);
                    nbw.Write(row);
                    nbw.Write((short)nVal);
                    WriteRecord(bw, 0x000D, ms.ToArray());
                    continue;
                }
                WriteNumberRecord(bw, 0x000E, col, row, nVal);
            }
            else
            {
                char prefix = align;
                // The payload is the prefix, the text and a terminating NUL. The reader stops at
                // the NUL and strips the prefix.
                byte[] strBytes = cp932.GetBytes(prefix + cell.Value + "\0");
                using var ms = new MemoryStream();
                using var lbw = new BinaryWriter(ms);
                lbw.Write((byte)0xFF);
                lbw.Write(col);
                lbw.Write(row);
                lbw.Write(strBytes);
                WriteRecord(bw, 0x000F, ms.ToArray());
            }
        }

        // EOF
        WriteRecord(bw, 0x0001, []);

        File.WriteAllBytes(filePath, stream.ToArray());
    }

    /// <summary>
    /// Every record is a little-endian opcode, then a payload length, then the payload. This is the
    /// same header that ParseLotusRecords reads back.
    /// </summary>
    static void WriteRecord(BinaryWriter bw, ushort opcode, byte[] payload)
    {
        bw.Write(opcode);
        bw.Write((ushort)payload.Length);
        bw.Write(payload);
    }

    /// <summary>
    /// Builds the 13-byte payload (format byte 0xFF, column, row, 8-byte double) that
    /// ParseWk1Record requires for opcode 0x000E.
    /// </summary>
    static void WriteNumberRecord(BinaryWriter bw, ushort opcode, ushort col, ushort row, double value)
    {
        using var ms = new MemoryStream();
        using var nbw = new BinaryWriter(ms);
        nbw.Write((byte)0xFF);
        nbw.Write(col);
        nbw.Write(row);
        nbw.Write(value);
        WriteRecord(bw, opcode, ms.ToArray());
    }

    // ---------------- byte-stream decoding ----------------

    enum LotusVersionKind { Wk1OrWks = 0, Wk3Or123 = 1 }

    /// <summary>
    /// Fills the model from a flat record stream. The BOF version chooses the layout for every
    /// record that follows, and EOF or a truncated record ends the walk. Sheets are created lazily
    /// by id and added in ascending id order.
    /// </summary>
    static void ParseLotusRecords(byte[] data, SpreadsheetWorkbookModel model)
    {
        var sheets = new Dictionary<int, SpreadsheetWorksheetModel>();
        LotusVersionKind kind = LotusVersionKind.Wk1OrWks;

        // The sheet for an id is created the first time it is needed and named "Sheet" plus id+1.
        // A later 0x001B record in WK3 data can rename it.
        SpreadsheetWorksheetModel GetOrAddSheet(int sheetIdx)
        {
            if (sheets.TryGetValue(sheetIdx, out var existing)) return existing;
            var ws = new SpreadsheetWorksheetModel
            {
                Name = sheetIdx == 0 ? "Sheet1" : $"Sheet{sheetIdx + 1}",
            };
            sheets[sheetIdx] = ws;
            return ws;
        }

        int p = 0;
        // At least a full 4-byte header must remain, so trailing bytes shorter than a header are
        // ignored.
        while (p + 4 <= data.Length)
        {
            ushort opcode = BitConverter.ToUInt16(data, p);
            ushort len = BitConverter.ToUInt16(data, p + 2);
            p += 4;
            // A record whose stated length runs past the data stops the parse. Records read before
            // it are kept.
            if (p + len > data.Length) break;
            int off = p;
            p += len;

            if (opcode == 0x0000 && len >= 2)
            {
                ushort version = BitConverter.ToUInt16(data, off);
                // The writer's BOF bytes 0x06 0x04 read back as 0x0406, which is below 0x1000 and
                // therefore selects the WK1 layout.
                kind = version < 0x1000 ? LotusVersionKind.Wk1OrWks : LotusVersionKind.Wk3Or123;
                // Sheet 0 is created at BOF so that a file with no cells still yields a worksheet.
                _ = GetOrAddSheet(0);
                continue;
            }
            if (opcode == 0x0001)
            {
                // Anything after the EOF record is ignored.
                break;
            }

            if (kind == LotusVersionKind.Wk1OrWks)
            {
                // WK1 records carry no sheet id, so every cell goes to sheet 0.
                ParseWk1Record(opcode, data, off, len, GetOrAddSheet(0));
            }
            else
            {
                // WK3 records name their own sheet id; the lambda creates that sheet on demand.
                ParseWk3Record(opcode, data, off, len, id => GetOrAddSheet(id));
            }
        }

        foreach (var ws in sheets.OrderBy(k => k.Key))
        {
            model.Worksheets.Add(ws.Value);
        }
    }

    /// <summary>
    /// Handles one WK1 record. Cell records start with a format byte followed by 0-based column and
    /// row words, which are turned into 1-based model coordinates. Records shorter than their fixed
    /// part are ignored, and unknown opcodes fall through unchanged.
    /// </summary>
    static void ParseWk1Record(ushort opcode, byte[] data, int off, int len,
        SpreadsheetWorksheetModel ws)
    {
        switch (opcode)
        {
            case 0x0008:
                if (len < 3) return;
                int widthCol = BitConverter.ToUInt16(data, off) + 1;
                // The width is a single byte, so widths read from WK1 are always whole numbers
                // from 0 to 255.
                double width = data[off + 2];
                ws.ColumnWidths[widthCol] = width;
                break;

            case 0x000D:
                // The 7 bytes are the format byte, the column, the row and a signed 16-bit
                // integer.
                if (len < 7) return;
                byte fmt13 = data[off];
                int lotusCol13 = BitConverter.ToUInt16(data, off + 1) + 1;
                int lotusRow13 = BitConverter.ToUInt16(data, off + 3) + 1;
                short iVal = BitConverter.ToInt16(data, off + 5);
                var cell13 = ws.GetCell(lotusRow13, lotusCol13);
                cell13.Value = iVal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                cell13.Alignment = TextAlignmentKind.Right;
                ApplyWk1Format(fmt13, cell13);
                break;

            case 0x000E:
                if (len < 13) return;
                byte fmt14 = data[off];
                int lotusCol14 = BitConverter.ToUInt16(data, off + 1) + 1;
                int lotusRow14 = BitConverter.ToUInt16(data, off + 3) + 1;
                double dVal = BitConverter.ToDouble(data, off + 5);
                var cell14 = ws.GetCell(lotusRow14, lotusCol14);
                cell14.Value = dVal.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                cell14.Alignment = TextAlignmentKind.Right;
                ApplyWk1Format(fmt14, cell14);
                break;

            case 0x000F:
                if (len < 6) return;
                byte fmt15 = data[off];
                int lotusCol15 = BitConverter.ToUInt16(data, off + 1) + 1;
                int lotusRow15 = BitConverter.ToUInt16(data, off + 3) + 1;
                // Five header bytes (format, column, row) come before the NUL-terminated label
                // text.
                string text = DecodeLicsOrSjis(data, off + 5, len - 5);
                var cell15 = ws.GetCell(lotusRow15, lotusCol15);
                SetLabelWithPrefix(cell15, text);
                ApplyWk1Format(fmt15, cell15);
                break;

            case 0x0010:
                // The fixed part is format, column, row, an 8-byte cached value and a 2-byte
                // length for the formula bytes that follow.
                if (len < 15) return;
                byte fmt16 = data[off];
                int lotusCol16 = BitConverter.ToUInt16(data, off + 1) + 1;
                int lotusRow16 = BitConverter.ToUInt16(data, off + 3) + 1;
                double fVal = BitConverter.ToDouble(data, off + 5);
                ushort rpnLen16 = BitConverter.ToUInt16(data, off + 13);
                var cell16 = ws.GetCell(lotusRow16, lotusCol16);
                // A NaN cached value leaves the cell empty instead of showing "NaN".
                cell16.Value = double.IsNaN(fVal) ? string.Empty : fVal.ToString("G15",
                    System.Globalization.CultureInfo.InvariantCulture);
                // The formula text is rebuilt only when the stated formula length fits inside the
                // record. Otherwise the cell keeps only its value.
                if (15 + rpnLen16 <= len)
                {
                    string decompiled = DecompileWk1Rpn(data, off + 15, rpnLen16, lotusRow16, lotusCol16);
                    if (!string.IsNullOrEmpty(decompiled)) cell16.Formula = "=" + decompiled;
                }
                cell16.Alignment = TextAlignmentKind.Right;
                ApplyWk1Format(fmt16, cell16);
                break;

            case 0x0033:
                // The text replaces the cell value as is, and alignment and number format are left
                // unchanged.
                if (len >= 6)
                {
                    int lotusCol33 = BitConverter.ToUInt16(data, off + 1) + 1;
                    int lotusRow33 = BitConverter.ToUInt16(data, off + 3) + 1;
                    string cellText = DecodeLicsOrSjis(data, off + 5, len - 5);
                    var cell33 = ws.GetCell(lotusRow33, lotusCol33);
                    cell33.Value = cellText;
                }
                break;
        }
    }

    /// <summary>
    /// Handles one WK3 record. Cell records use the layout row word, sheet byte, column byte, each
    /// converted to 1-based, and the sheet comes from the caller's lookup. Unknown opcodes are
    /// ignored.
    /// </summary>
    static void ParseWk3Record(ushort opcode, byte[] data, int off, int len,
        Func<int, SpreadsheetWorksheetModel> getSheet)
    {
        switch (opcode)
        {
            case 0x001B:
                if (len < 3) return;
                int sheetId27 = data[off];
                string sheetName = DecodeLmbcs(data, off + 1, len - 1);
                // Blank or whitespace names are ignored, so the default "SheetN" name stays.
                if (!string.IsNullOrWhiteSpace(sheetName))
                    getSheet(sheetId27).Name = sheetName;
                break;

            case 0x0007:
                if (len < 4) return;
                int lotusCol7 = data[off] + 1;
                int sheetId7 = data[off + 1];
                int widthWk3 = data[off + 2];
                getSheet(sheetId7).ColumnWidths[lotusCol7] = widthWk3;
                break;

            case 0x0016:
                if (len < 5) return;
                int row16wk3 = BitConverter.ToUInt16(data, off) + 1;
                int sheetId16wk3 = data[off + 2];
                int col16wk3 = data[off + 3] + 1;
                string labelText = DecodeLmbcs(data, off + 4, len - 4);
                var wksheetLabel = getSheet(sheetId16wk3);
                SetLabelWithPrefix(wksheetLabel.GetCell(row16wk3, col16wk3), labelText);
                break;

            case 0x0017:
                if (len < 14) return;
                int row17 = BitConverter.ToUInt16(data, off) + 1;
                int sheetId17 = data[off + 2];
                int col17 = data[off + 3] + 1;
                double fVal17 = Decode80BitFloat(data, off + 4);
                var wksheet17 = getSheet(sheetId17);
                var c17 = wksheet17.GetCell(row17, col17);
                // A NaN value shows "0" here, while formula records (0x0019) leave the cell empty
                // for the same case.
                c17.Value = double.IsNaN(fVal17) ? "0" : fVal17.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                c17.Alignment = TextAlignmentKind.Right;
                break;

            case 0x0018:
                if (len < 6) return;
                int row18 = BitConverter.ToUInt16(data, off) + 1;
                int sheetId18 = data[off + 2];
                int col18 = data[off + 3] + 1;
                ushort smallRaw = BitConverter.ToUInt16(data, off + 4);
                double smallNum = DecodeLotusSmallNumber(smallRaw);
                var wksheet18 = getSheet(sheetId18);
                var c18wk3 = wksheet18.GetCell(row18, col18);
                c18wk3.Value = smallNum.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                c18wk3.Alignment = TextAlignmentKind.Right;
                break;

            case 0x0019:
                if (len < 14) return;
                int row19 = BitConverter.ToUInt16(data, off) + 1;
                int sheetId19 = data[off + 2];
                int col19 = data[off + 3] + 1;
                double fVal19 = Decode80BitFloat(data, off + 4);
                var wksheet19 = getSheet(sheetId19);
                var c19 = wksheet19.GetCell(row19, col19);
                c19.Value = double.IsNaN(fVal19) ? string.Empty : fVal19.ToString("G15",
                    System.Globalization.CultureInfo.InvariantCulture);
                // Formula bytes follow the 14-byte fixed part (row, sheet, column, 10-byte float).
                // They are read only when at least one such byte exists.
                if (len > 14)
                {
                    string decompiled = DecompileWk3Rpn(data, off + 14, len - 14, row19, col19);
                    if (!string.IsNullOrEmpty(decompiled)) c19.Formula = "=" + decompiled;
                }
                c19.Alignment = TextAlignmentKind.Right;
                break;

            case 0x001A:
                if (len >= 5)
                {
                    int row1A = BitConverter.ToUInt16(data, off) + 1;
                    int sheetId1A = data[off + 2];
                    int col1A = data[off + 3] + 1;
                    var wksheet1A = getSheet(sheetId1A);
                    var cell1A = wksheet1A.GetCell(row1A, col1A);
                    cell1A.Value = DecodeLmbcs(data, off + 4, len - 4);
                }
                break;
        }
    }

    // ---------------- decoding helpers ----------------

    public static double Decode80BitFloat(byte[] data, int offset)
    {
        // A value that would run past the array decodes as 0 instead of throwing.
        if (offset + 10 > data.Length) return 0.0;
        ulong mantissa = BitConverter.ToUInt64(data, offset);
        ushort exponent = BitConverter.ToUInt16(data, offset + 8);
        bool sign = (exponent & 0x8000) != 0;
        int exp = exponent & 0x7FFF;
        // The mantissa keeps an explicit integer bit, so 1.0 is mantissa 0x8000000000000000 with
        // exponent 0x3FFF, and 1 * 2^0 gives 1.
        if (exp == 0 && mantissa == 0) return 0.0;
        // The all-ones exponent covers both infinities and NaNs, and all of them become NaN.
        if (exp == 0x7FFF) return double.NaN;
        int unbiased = exp - 16383;
        // Dividing by 2^63 puts the mantissa in [1, 2) for normal values before the exponent bias
        // of 16383 is applied.
        double value = (mantissa / Math.Pow(2.0, 63)) * Math.Pow(2.0, unbiased);
        return sign ? -value : value;
    }

    /// <summary>
    /// Decodes a 16-bit packed number. If the low bit is clear, the upper 15 bits are a signed
    /// integer. If it is set, bits 1-4 choose a power-of-ten scale and bits 5-15 hold a signed
    /// mantissa.
    /// </summary>
    public static double DecodeLotusSmallNumber(ushort raw)
    {
        if ((raw & 1) == 0)
        {
            // The cast to short makes the shift keep the sign: 0x0054 gives 42, and 0xFFFE gives
            // -1.
            return (short)raw >> 1;
        }
        int scale = (raw >> 1) & 0x0F;
        // Example: raw 3943 has scale (3943>>1)&0x0F = 3 and mantissa (3943 & 0xFFE0)>>5 = 123, so
        // it decodes to 12.3.
        int mantissa = (short)(raw & 0xFFE0) >> 5;
        return scale switch
        {
            0 => mantissa * 100.0,
            1 => mantissa * 10.0,
            2 => mantissa * 1.0,
            3 => mantissa / 10.0,
            4 => mantissa / 100.0,
            5 => mantissa / 1000.0,
            6 => mantissa / 10000.0,
            _ => mantissa / Math.Pow(10.0, Math.Max(0, scale - 2)),
        };
    }

    /// <summary>
    /// Splits a Lotus label into alignment and text. A leading ' " ^ or \ sets the alignment and is
    /// removed; any other first character is kept as part of the text.
    /// </summary>
    static void SetLabelWithPrefix(SpreadsheetCellModel cell, string rawText)
    {
        if (string.IsNullOrEmpty(rawText))
        {
            cell.Value = string.Empty;
            return;
        }
        char prefix = rawText[0];
        if (prefix is '\'' or '"' or '^' or '\\')
        {
            cell.Alignment = prefix switch
            {
                '"' => TextAlignmentKind.Right,
                '^' => TextAlignmentKind.Center,
                _ => TextAlignmentKind.Left,
            };
            cell.Value = rawText[1..];
        }
        else
        {
            cell.Value = rawText;
        }
    }

    /// <summary>
    /// Maps a WK1 format byte to a number format string. Bits 4-6 give the type and bits 0-3 the
    /// number of decimals; bit 7 is ignored. For example, 0x22 is type 2 with 2 decimals, which
    /// gives "\"$\"#,##0.00".
    /// </summary>
    static void ApplyWk1Format(byte fmt, SpreadsheetCellModel cell)
    {
        // Automatic leaves any existing number format on the cell unchanged.
        if (fmt == 0xFF) return; // Automatic
        int fmtType = (fmt >> 4) & 0x07;
        int decimals = fmt & 0x0F;
        cell.NumberFormat = fmtType switch
        {
            0 => decimals == 0 ? "0" : "0." + new string('0', Math.Min(6, decimals)),
            1 => "0.00E+00",
            2 => decimals == 0 ? "\"$\"#,##0" : "\"$\"#,##0." + new string('0', Math.Min(6, decimals)),
            3 => decimals == 0 ? "0%" : "0." + new string('0', Math.Min(4, decimals)) + "%",
            4 => decimals == 0 ? "#,##0" : "#,##0." + new string('0', Math.Min(6, decimals)),
            7 when decimals is >= 2 and <= 4 => "yyyy/mm/dd",
            7 when decimals is 7 or 8 => "h:mm",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Decodes NUL-terminated bytes of at most len. Pure 7-bit text is read as ASCII. If at least
    /// one valid Shift-JIS lead/trail pair appears, the whole string goes through code page 932.
    /// Otherwise each high byte is mapped on its own through MapLicsChar.
    /// </summary>
    public static string DecodeLicsOrSjis(byte[] data, int off, int len)
    {
        int end = off;
        while (end < off + len && data[end] != 0)
        {
            end++;
        }
        int rawLen = end - off;
        if (rawLen <= 0) return string.Empty;

        bool hasHighBit = false;
        bool hasValidSjisPairs = false;
        for (int i = off; i < end; i++)
        {
            byte b = data[i];
            if (b >= 0x80)
            {
                hasHighBit = true;
                // Lead bytes 0x81-0x9F and 0xE0-0xEF followed by a trail byte in 0x40-0x7E or
                // 0x80-0xFC count as a pair. The trail byte is skipped so that it is not tested as
                // a lead.
                if ((b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xEF))
                {
                    if (i + 1 < end)
                    {
                        byte b2 = data[i + 1];
                        if ((b2 >= 0x40 && b2 <= 0x7E) || (b2 >= 0x80 && b2 <= 0xFC))
                        {
                            hasValidSjisPairs = true;
                            i++;
                        }
                    }
                }
            }
        }

        if (!hasHighBit)
        {
            return Encoding.ASCII.GetString(data, off, rawLen);
        }
        // A single valid pair switches the whole string to Shift-JIS, including any other high
        // bytes in it.
        if (hasValidSjisPairs)
        {
            return EncodingInit.GetCp932().GetString(data, off, rawLen);
        }

        var sb = new StringBuilder(rawLen);
        for (int i = off; i < end; i++)
        {
            byte b = data[i];
            sb.Append(b >= 0x80 ? MapLicsChar(b) : (char)b);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decodes NUL-terminated bytes of at most len as a mixed byte stream. Byte 0x10 introduces a
    /// two-byte code page 932 character, 0x0F introduces one code page 1252 byte, and other bytes
    /// 0x01-0x1F skip themselves and the next byte. Plain bytes below 0x80 are ASCII, 0xA1-0xDF are
    /// collected as single-byte code page 932, and other high bytes go through MapLicsChar.
    /// </summary>
    public static string DecodeLmbcs(byte[] data, int off, int len)
    {
        int end = off;
        while (end < off + len && data[end] != 0)
        {
            end++;
        }
        if (end <= off) return string.Empty;

        var cp932 = EncodingInit.GetCp932();
        var cp1252 = EncodingInit.GetCp1252();
        var sb = new StringBuilder();
        var sjisBuf = new List<byte>();

        // Consecutive Shift-JIS bytes are buffered and decoded together, so a character split
        // across entries is not decoded byte by byte.
        void FlushSjis()
        {
            if (sjisBuf.Count == 0) return;
            sb.Append(cp932.GetString(sjisBuf.ToArray()));
            sjisBuf.Clear();
        }

        int i = off;
        while (i < end)
        {
            byte b = data[i];
            if (b >= 0x01 && b <= 0x1F)
            {
                // Both bytes after 0x10 must lie before the end. Otherwise this falls to the skip
                // branch below.
                if (b == 0x10 && i + 2 < end)
                {
                    sjisBuf.Add(data[i + 1]);
                    sjisBuf.Add(data[i + 2]);
                    i += 3;
                }
                else
                {
                    FlushSjis();
                    if (b == 0x0F && i + 1 < end)
                    {
                        sb.Append(cp1252.GetString(new byte[] { data[i + 1] }));
                        i += 2;
                    }
                    else
                    {
                        // Unrecognised control bytes and a 0x0F at the very end skip two bytes,
                        // which can step past the end and simply end the loop.
                        i += 2;
                    }
                }
            }
            else if (b < 0x80)
            {
                FlushSjis();
                sb.Append((char)b);
                i++;
            }
            else if (b is >= 0xA1 and <= 0xDF)
            {
                sjisBuf.Add(b);
                i++;
            }
            else
            {
                FlushSjis();
                sb.Append(MapLicsChar(b));
                i++;
            }
        }
        // A Shift-JIS run at the end of the string is emitted here.
        FlushSjis();
        return sb.ToString();
    }

    /// <summary>
    /// The listed bytes have fixed replacements, and any other byte falls back to its code page
    /// 1252 character.
    /// </summary>
    static char MapLicsChar(byte b) => b switch
    {
        0x9A => 'é', 0x9B => 'è', 0x9E => 'ä', 0x9F => 'ü',
        0xA0 => '\u00A0', 0xA3 => '£', 0xA5 => '¥', 0xA7 => '§',
        0xA9 => '©', 0xB0 => '°', 0xB1 => '±', 0xB5 => 'µ',
        0xC4 => 'Ä', 0xD6 => 'Ö', 0xDC => 'Ü', 0xDF => 'ß',
        0xE4 => 'ä', 0xF6 => 'ö', 0xFC => 'ü',
        _ => EncodingInit.GetCp1252().GetString(new byte[] { b })[0]
    };

    /// <summary>
    /// Rebuilds infix formula text from WK1 postfix bytes. Operands are pushed as strings,
    /// operators pop them and push the combined text, and the result is the top of the stack. END
    /// stops the walk. An unknown opcode, a truncated operand or a binary operator with too few
    /// operands also stops it, returning whatever is on top at that point. Example: 00 &lt;1.5&gt;
    /// 05 &lt;2&gt; 0B 03 gives "1.5*2".
    /// </summary>
    static string DecompileWk1Rpn(byte[] data, int off, int len, int curRow, int curCol)
    {
        var stack = new Stack<string>();
        int p = off;
        int end = off + len;

        while (p < end)
        {
            byte op = data[p++];
            if (op == 0x03) break; // END
            // If the 8 bytes of the constant are missing, the opcode falls through to
            // ApplyLotusOpcode, which does not map 0x00, so the walk ends. The same happens to the
            // other operand opcodes when their bytes are short.
            if (op == 0x00 && p + 8 <= end)
            {
                double num = BitConverter.ToDouble(data, p);
                p += 8;
                stack.Push(num.ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (op == 0x01 && p + 4 <= end)
            {
                ushort col = BitConverter.ToUInt16(data, p);
                ushort row = BitConverter.ToUInt16(data, p + 2);
                p += 4;
                // Operator codes 0x01 and 0x02 write the column word before the row word. The WK3
                // layout has the row first.
                stack.Push(FormatLotusRef(col, row, curCol, curRow));
            }
            else if (op == 0x02 && p + 8 <= end)
            {
                ushort c1 = BitConverter.ToUInt16(data, p);
                ushort r1 = BitConverter.ToUInt16(data, p + 2);
                ushort c2 = BitConverter.ToUInt16(data, p + 4);
                ushort r2 = BitConverter.ToUInt16(data, p + 6);
                p += 8;
                stack.Push($"{FormatLotusRef(c1, r1, curCol, curRow)}:{FormatLotusRef(c2, r2, curCol, curRow)}");
            }
            else if (op == 0x04) // PAREN
            {
                if (stack.Count > 0) stack.Push($"({stack.Pop()})");
            }
            else if (op == 0x05 && p + 2 <= end)
            {
                short v = BitConverter.ToInt16(data, p);
                p += 2;
                stack.Push(v.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (op == 0x06)
            {
                int strEnd = p;
                while (strEnd < end && data[strEnd] != 0) strEnd++;
                string sText = DecodeLicsOrSjis(data, p, strEnd - p);
                p = strEnd < end ? strEnd + 1 : end;
                stack.Push($"\"{sText}\"");
            }
            else if (ApplyLotusOpcode(op, data, ref p, end, stack, false))
            {
                // applied
            }
            else break;
        }

        return stack.Count > 0 ? stack.Pop() : string.Empty;
    }

    static string DecompileWk3Rpn(byte[] data, int off, int len, int curRow, int curCol)
    {
        var stack = new Stack<string>();
        int p = off;
        int end = off + len;

        while (p < end)
        {
            byte op = data[p++];
            if (op == 0x03) break;
            if (op == 0x00 && p + 10 <= end)
            {
                double num = Decode80BitFloat(data, p);
                p += 10;
                stack.Push(num.ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (op == 0x01 && p + 4 <= end)
            {
                ushort row = BitConverter.ToUInt16(data, p);
                byte info1 = data[p + 2];
                byte col13 = data[p + 3];
                p += 4;
                // A clear high bit in the info byte means no 0x8000 flag on the column.
                // FormatLotusRef then treats it as a 0-based index with '$'; a set bit makes it an
                // offset from the current cell.
                bool absCol = (info1 & 0x80) == 0;
                ushort physCol = (ushort)(col13 | (absCol ? 0 : 0x8000));
                stack.Push(FormatLotusRef(physCol, row, curCol, curRow));
            }
            else if (op == 0x02 && p + 8 <= end)
            {
                ushort r1 = BitConverter.ToUInt16(data, p);
                byte ch1 = data[p + 2];
                byte cl1 = data[p + 3];
                ushort r2 = BitConverter.ToUInt16(data, p + 4);
                byte ch2 = data[p + 6];
                byte cl2 = data[p + 7];
                p += 8;
                // Range ends take only the high bit of their info byte, with the same meaning as
                // in the single reference above.
                ushort pc1 = (ushort)(cl1 | ((ch1 & 0x80) != 0 ? 0x8000 : 0));
                ushort pc2 = (ushort)(cl2 | ((ch2 & 0x80) != 0 ? 0x8000 : 0));
                stack.Push($"{FormatLotusRef(pc1, r1, curCol, curRow)}:{FormatLotusRef(pc2, r2, curCol, curRow)}");
            }
            else if (op == 0x05 && p + 2 <= end)
            {
                ushort raw = BitConverter.ToUInt16(data, p);
                p += 2;
                stack.Push(DecodeLotusSmallNumber(raw).ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (op == 0x06)
            {
                int strEnd = p;
                while (strEnd < end && data[strEnd] != 0) strEnd++;
                string sText = DecodeLmbcs(data, p, strEnd - p);
                p = strEnd < end ? strEnd + 1 : end;
                stack.Push($"\"{sText}\"");
            }
            else if (ApplyLotusOpcode(op, data, ref p, end, stack, true))
            {
                // applied
            }
            else break;
        }

        return stack.Count > 0 ? stack.Pop() : string.Empty;
    }

    /// <summary>
    /// Turns raw Lotus column and row words into model reference text. Bit 0x8000 set means an
    /// offset from the current cell, written without '$'. Bit 0x8000 clear means a 0-based index
    /// plus one, written with '$'. In both cases the result is at least 1.
    /// </summary>
    static string FormatLotusRef(ushort rawCol, ushort rawRow, int curCol, int curRow)
    {
        bool absCol = (rawCol & 0x8000) != 0;
        bool absRow = (rawRow & 0x8000) != 0;
        int col = rawCol & 0x3FFF;
        // Bit 0x4000 makes the 14-bit field negative. For example, 0x7FFF becomes 16383 - 16384 =
        // -1, so a flagged column in current column 3 refers to column 2.
        if ((rawCol & 0x4000) != 0) col -= 0x4000;
        int row = rawRow & 0x3FFF;
        if ((rawRow & 0x4000) != 0) row -= 0x4000;
        int excelCol = absCol ? Math.Max(1, curCol + col) : Math.Max(1, col + 1);
        int excelRow = absRow ? Math.Max(1, curRow + row) : Math.Max(1, row + 1);
        // The reference is built for row 1 and trailing '1' characters are trimmed, which leaves
        // only the column part.
        string colRef = FormulaEvaluator.ToCellReference(1, excelCol).TrimEnd('1');
        // Example: raw column 2 and raw row 4 without flags give column 3 and row 5, each preceded
        // by '$'.
        return $"{(absCol ? "" : "$")}{colRef}{(absRow ? "" : "$")}{excelRow}";
    }

    /// <summary>
    /// Applies one operator or function opcode to the string stack and returns false when the
    /// opcode is unmapped or a binary operator lacks operands. The false result makes the calling
    /// walker stop. For variable-argument functions, isWk3 does not change how the argument count
    /// is read.
    /// </summary>
    static bool ApplyLotusOpcode(byte op, byte[] data, ref int pos, int end,
        Stack<string> stack, bool isWk3)
    {
        switch (op)
        {
            case 0x04: // PAREN
                if (stack.Count > 0) stack.Push($"({stack.Pop()})");
                return true;
            case 0x08: // NEG
                if (stack.Count > 0) stack.Push($"-{stack.Pop()}");
                return true;
            case >= 0x09 and <= 0x14: // BINARY
            {
                // With fewer than two operands the opcode counts as unhandled, so the walk stops
                // instead of inventing operands.
                if (stack.Count < 2) return false;
                // The right operand is on top, so it is popped first; "A1" "B1" 0x0A gives
                // "A1-B1".
                string r = stack.Pop();
                string l = stack.Pop();
                string opStr = op switch
                {
                    0x09 => "+", 0x0A => "-", 0x0B => "*", 0x0C => "/", 0x0D => "^",
                    0x0E => "=", 0x0F => "<>", 0x10 => "<=", 0x11 => ">=", 0x12 => "<",
                    0x13 => ">", _ => "&"
                };
                stack.Push($"{l}{opStr}{r}");
                return true;
            }
            default:
                var (fn, argCount, isVar) = MapLotusFunction(op);
                if (string.IsNullOrEmpty(fn)) return false;
                int count = argCount;
                if (isVar)
                {
                    if (pos >= end) return false;
                    // Variable-argument functions read their argument count from the byte after
                    // the opcode, so pos moves past it.
                    count = data[pos++];
                }
                var args = new List<string>(count);
                for (int i = 0; i < count; i++)
                    args.Add(stack.Count > 0 ? stack.Pop() : "0");
                // Operands pop in reverse order, so reversing restores the left-to-right order:
                // "A1" "B1" with count 2 gives "SUM(A1,B1)".
                args.Reverse();
                stack.Push($"{fn}({string.Join(",", args)})");
                return true;
        }
    }

    /// <summary>
    /// Maps a function opcode to its name, fixed argument count and a flag for a variable count.
    /// Variable-count entries carry 0 as the fixed count. Opcodes not listed return an empty name,
    /// which ApplyLotusOpcode treats as unhandled.
    /// </summary>
    static (string Name, int ArgCount, bool Variable) MapLotusFunction(byte op) => op switch
    {
        0x1F => ("NA", 0, false),
        0x21 => ("ABS", 1, false), 0x22 => ("INT", 1, false), 0x23 => ("SQRT", 1, false),
        0x24 => ("LOG10", 1, false), 0x25 => ("LN", 1, false), 0x26 => ("PI", 0, false),
        0x27 => ("SIN", 1, false), 0x28 => ("COS", 1, false), 0x29 => ("TAN", 1, false),
        0x2A => ("ATAN2", 2, false), 0x2B => ("ATAN", 1, false), 0x2C => ("ASIN", 1, false),
        0x2D => ("ACOS", 1, false), 0x2E => ("EXP", 1, false), 0x2F => ("MOD", 2, false),
        0x30 => ("CHOOSE", 0, true), 0x31 => ("ISNA", 1, false), 0x32 => ("ISERROR", 1, false),
        0x33 => ("FALSE", 0, false), 0x34 => ("TRUE", 0, false), 0x35 => ("RAND", 0, false),
        0x36 => ("DATE", 3, false), 0x37 => ("TODAY", 0, false), 0x38 => ("PMT", 3, false),
        0x39 => ("PV", 3, false), 0x3A => ("FV", 3, false), 0x3B => ("IF", 3, false),
        0x3C => ("DAY", 1, false), 0x3D => ("MONTH", 1, false), 0x3E => ("YEAR", 1, false),
        0x3F => ("ROUND", 2, false), 0x40 => ("TIME", 3, false), 0x41 => ("HOUR", 1, false),
        0x42 => ("MINUTE", 1, false), 0x43 => ("SECOND", 1, false),
        0x44 => ("ISNUMBER", 1, false), 0x45 => ("ISTEXT", 1, false), 0x46 => ("LEN", 1, false),
        0x49 => ("MID", 3, false), 0x4A => ("LEFT", 2, false), 0x4B => ("RIGHT", 2, false),
        0x50 => ("SUM", 0, true), 0x51 => ("AVERAGE", 0, true), 0x52 => ("COUNT", 0, true),
        0x53 => ("MIN", 0, true), 0x54 => ("MAX", 0, true),
        0x55 => ("VAR.P", 0, true), 0x56 => ("STDEV.P", 0, true), 0x57 => ("NPV", 2, false),
        0x58 => ("IRR", 2, false), 0x59 => ("HLOOKUP", 3, false), 0x5A => ("VLOOKUP", 3, false),
        0x5D => ("INDEX", 3, false), 0x62 => ("NOW", 0, false),
        _ => (string.Empty, 0, false)
    };
}
