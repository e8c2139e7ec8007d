/*
 * Reads and writes the binary summary-information property set used for document properties.
 * ReadSummaryInfo takes the first section, finds its code page first, and then decodes the title,
 * subject and author strings. BuildSummaryInfo writes one section holding a UTF-8 code page, a
 * title and an author. Both methods treat the offsets in a section's property table as relative to
 * the section start.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DaldeTix.Core.Common;

/// <summary>
/// OLE プロパティセットストリーム (\005SummaryInformation) 形式のバイナリを読み書きする。
/// この形式は Word/Excel/PowerPoint が文書プロパティとして内部的に使用する形式と同じ。
/// </summary>
public static class OlePropertySetHelper
{
    // FMTID_SummaryInformation: {F29F85E0-4FF9-1068-AB91-08002B27B3D9} (little-endian バイト列)
    private static readonly byte[] SummaryFmtId = new byte[]
    {
        0xe0, 0x85, 0x9f, 0xf2, 0xf9, 0x4f, 0x68, 0x10,
        0xab, 0x91, 0x08, 0x00, 0x2b, 0x27, 0xb3, 0xd9
    };

    /// <summary>
    /// Needs at least the 48-byte stream header, and reads only the first section. Any exception
    /// ends parsing, and fields already assigned by then stay in the returned object.
    /// </summary>
    public static OleSummaryInfo ReadSummaryInfo(byte[] streamData)
    {
        var result = new OleSummaryInfo();
        if (streamData == null || streamData.Length < 48)
        {
            return result;
        }

        try
        {
            // Byte order, version and system id fill 8 bytes and the class id 16 more. Then come
            // the section count at 24, the first section's format id at 28 and its offset at 44.
            uint sectionCount = BitConverter.ToUInt32(streamData, 24);
            if (sectionCount == 0 || streamData.Length < 48)
            {
                return result;
            }

            int sectionOffset = (int)BitConverter.ToUInt32(streamData, 44);
            if (sectionOffset < 0 || sectionOffset + 8 > streamData.Length)
            {
                return result;
            }

            // A section starts with its byte size and then the property count; the id/offset pairs
            // follow at sectionOffset + 8.
            uint propertyCount = BitConverter.ToUInt32(streamData, sectionOffset + 4);
            int codePage = 932; // Default: Japanese Shift-JIS

            // Offsets are gathered in a first pass so the code page (property 1) is known before
            // any string is decoded, in whatever order the properties are listed.
            var locations = new List<(uint PropId, int AbsOffset)>();
            for (uint i = 0; i < propertyCount; i++)
            {
                // Example: with sectionOffset 48, the third pair (i = 2) sits at 48 + 8 + 16 = 72.
                int entryOffset = sectionOffset + 8 + ((int)i * 8);
                if (entryOffset + 8 > streamData.Length)
                {
                    break;
                }

                uint propId = BitConverter.ToUInt32(streamData, entryOffset);
                int propOffset = sectionOffset + (int)BitConverter.ToUInt32(streamData, entryOffset + 4);
                locations.Add((propId, propOffset));

                if (propId == 0x01 && propOffset + 6 <= streamData.Length)
                {
                    // The code page is a VT_I2 whose value follows the 4-byte type header; a
                    // property of any other type leaves the default in place.
                    ushort vt = BitConverter.ToUInt16(streamData, propOffset);
                    if (vt == (ushort)VarEnum.VT_I2)
                    {
                        codePage = BitConverter.ToUInt16(streamData, propOffset + 4);
                    }
                }
            }

            Encoding encoding = EncodingInit.GetCodePage(codePage);

            foreach (var (propId, propOffset) in locations)
            {
                if (propOffset < 0 || propOffset + 8 > streamData.Length)
                {
                    continue;
                }

                ushort vt = BitConverter.ToUInt16(streamData, propOffset);
                string value = ReadPropertyString(streamData, propOffset, vt, encoding);
                // Empty or unsupported values are skipped, so they never clear a field set
                // earlier.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                if (propId == 0x02) result.Title = value;
                else if (propId == 0x03) result.Subject = value;
                else if (propId == 0x04) result.Author = value;
            }
        }
        catch
        {
            // 解析失敗時は空の結果を返す
        }

        return result;
    }

    /// <summary>
    /// Null arguments are written as empty strings. Each string gets a terminating zero, so the
    /// stored length includes it.
    /// </summary>
    public static byte[] BuildSummaryInfo(string title, string author = "DaldeTix")
    {
        byte[] titleBytes = Encoding.UTF8.GetBytes((title ?? string.Empty) + "\0");
        byte[] authorBytes = Encoding.UTF8.GetBytes((author ?? string.Empty) + "\0");

        // VT_LPSTR は 4 バイト境界にパディングが必要
        int titlePadded = ((titleBytes.Length + 3) / 4) * 4;
        int authorPadded = ((authorBytes.Length + 3) / 4) * 4;

        using var section = new MemoryStream();
        using var sw = new BinaryWriter(section);

        int propCount = 3;
        // Example: title Hi becomes 3 bytes padded to 4, and the default author 9 bytes padded to
        // 12. That gives offsets 32, 40 and 52, a section size of 72 and a whole stream of 48 + 72
        // = 120 bytes.
        int codePageOffset = (propCount + 1) * 8; // header 8 bytes + 3 entries * 8 bytes = 32
        int prop1Offset = codePageOffset + 8;
        int prop2Offset = prop1Offset + 8 + titlePadded;
        int sectionSize = prop2Offset + 8 + authorPadded;

        // Section header
        sw.Write((uint)sectionSize);
        sw.Write((uint)propCount);

        // Property ID/Offset table
        sw.Write((uint)0x01); // PIDSI_CODEPAGE
        sw.Write((uint)codePageOffset);
        sw.Write((uint)0x02); // PIDSI_TITLE
        sw.Write((uint)prop1Offset);
        sw.Write((uint)0x04); // PIDSI_AUTHOR
        sw.Write((uint)prop2Offset);

        // Property 0x01 = CodePage (UTF-8)
        sw.Write((ushort)VarEnum.VT_I2);
        sw.Write((ushort)0);
        // Code page 65001 matches the UTF-8 bytes written below, and ReadSummaryInfo uses it when
        // it decodes them.
        sw.Write((uint)65001);

        // Property 0x02 = Title
        sw.Write((ushort)VarEnum.VT_LPSTR);
        sw.Write((ushort)0);
        sw.Write((uint)titleBytes.Length);
        sw.Write(titleBytes);
        // Zero bytes fill up to the next 4-byte boundary, so the next property starts at the
        // offset written in the table.
        for (int i = titleBytes.Length; i < titlePadded; i++)
        {
            sw.Write((byte)0);
        }

        // Property 0x04 = Author
        sw.Write((ushort)VarEnum.VT_LPSTR);
        sw.Write((ushort)0);
        sw.Write((uint)authorBytes.Length);
        sw.Write(authorBytes);
        for (int i = authorBytes.Length; i < authorPadded; i++)
        {
            sw.Write((byte)0);
        }

        byte[] sectionBytes = section.ToArray();

        // Stream header
        using var result = new MemoryStream();
        using var hw = new BinaryWriter(result);

        hw.Write((ushort)0xFFFE); // Byte order = little-endian
        hw.Write((ushort)0);      // Version
        hw.Write(0x00020105U);    // System ID: x86 Win
        hw.Write(new byte[16]);   // CLSID (null)
        hw.Write((uint)1);        // Section count
        hw.Write(SummaryFmtId);   // Section FMTID (16 bytes)
        // 48 is the size of the header written here, so the section follows immediately.
        hw.Write((uint)48);       // Section offset
        hw.Write(sectionBytes);

        return result.ToArray();
    }

    /// <summary>
    /// VT_LPSTR stores a byte count and is decoded with the section's code page. VT_LPWSTR stores a
    /// character count, doubled to get UTF-16 bytes. Trailing zeros are trimmed. Any other type, a
    /// zero length, or a length running past the buffer gives an empty string.
    /// </summary>
    private static string ReadPropertyString(byte[] data, int offset, ushort vt, Encoding enc)
    {
        if (vt == (ushort)VarEnum.VT_LPSTR)
        {
            int len = BitConverter.ToInt32(data, offset + 4);
            if (len <= 0 || offset + 8 + len > data.Length)
            {
                return string.Empty;
            }

            return enc.GetString(data, offset + 8, len).TrimEnd('\0');
        }
        else if (vt == (ushort)VarEnum.VT_LPWSTR)
        {
            int charCount = BitConverter.ToInt32(data, offset + 4);
            int byteCount = charCount * 2;
            if (byteCount <= 0 || offset + 8 + byteCount > data.Length)
            {
                return string.Empty;
            }

            return Encoding.Unicode.GetString(data, offset + 8, byteCount).TrimEnd('\0');
        }

        return string.Empty;
    }
}
