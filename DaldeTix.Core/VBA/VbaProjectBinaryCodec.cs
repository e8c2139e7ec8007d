/*
 * Builds and reads a VBA project container. BuildProjectBinary writes one compressed source stream
 * per module, a compressed dir stream and a plain PROJECT text stream into an OLE compound file.
 * ExtractModules reverses this: it finds the dir stream, parses its records into module entries,
 * then decompresses each module's source from its text offset. Compress and Decompress share the
 * same framing: a 0x01 signature byte, then chunks that each have a two-byte header whose low 12
 * bits plus one give the number of bytes that follow. Compress emits only literals, while
 * Decompress also resolves copy tokens.
 */
using System.IO;
using System.Text;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.VBA;

/// <summary>
/// vbaProject.bin（OLE複合ファイル）の生成と解析
/// </summary>
public static class VbaProjectBinaryCodec
{
    #region MS-OVBA 圧縮（簡易実装）

    /// <summary>
    /// Null or empty input yields an empty array. Input whose first byte isn't 0x01 is returned as
    /// it is, so uncompressed data passes through. Otherwise the output is the decoded chunks
    /// joined in order.
    /// </summary>
    public static byte[] Decompress(byte[] compressed)
    {
        if (compressed == null || compressed.Length == 0)
        {
            return Array.Empty<byte>();
        }

        if (compressed[0] != 0x01)
        {
            return compressed;
        }

        using var ms = new MemoryStream();
        var pos = 1;
        // Each pass reads one chunk header; a lone trailing byte too short for a header is
        // ignored.
        while (pos + 2 <= compressed.Length)
        {
            var header = BitConverter.ToUInt16(compressed, pos);
            pos += 2;

            // Bit 15 marks a chunk built from flag bytes and tokens, and chunkEnd is clamped to
            // the input length. For example, header 0xB070 means 0x070 + 1 = 113 bytes follow,
            // compressed.
            var dataAndHeaderSize = (header & 0x0FFF) + 1;
            var isCompressed = (header & 0x8000) != 0;
            var chunkEnd = Math.Min(compressed.Length, pos + dataAndHeaderSize);

            if (!isCompressed)
            {
                // Stored chunks are copied verbatim, up to 4096 bytes.
                var rawLen = Math.Min(4096, chunkEnd - pos);
                if (rawLen > 0)
                {
                    ms.Write(compressed, pos, rawLen);
                }

                pos = chunkEnd;
                continue;
            }

            var chunk = new List<byte>(4096);
            while (pos < chunkEnd)
            {
                // Each flag byte governs up to eight tokens, lowest bit first: a 0 bit means one
                // literal byte, and a 1 bit means a two-byte copy token.
                var flagByte = compressed[pos++];
                for (var bit = 0; bit < 8; bit++)
                {
                    if (pos >= chunkEnd)
                    {
                        break;
                    }

                    if (((flagByte >> bit) & 1) == 0)
                    {
                        chunk.Add(compressed[pos++]);
                    }
                    else
                    {
                        // A copy token cut off by the chunk end abandons the rest of the chunk.
                        if (pos + 2 > chunkEnd)
                        {
                            pos = chunkEnd;
                            break;
                        }

                        var copyToken = BitConverter.ToUInt16(compressed, pos);
                        pos += 2;

                        // How the token splits between offset and length depends on how much of
                        // this chunk is already decoded. bitCount starts at 4 and grows while
                        // 2^bitCount is below that count, up to 12. With 20 bytes decoded it
                        // becomes 5, leaving 11 bits for the length.
                        var currentLen = chunk.Count;
                        var bitCount = 4;
                        while ((1 << bitCount) < currentLen && bitCount < 12)
                        {
                            bitCount++;
                        }

                        var lengthMask = 0xFFFF >> bitCount;
                        var offsetMask = ~lengthMask & 0xFFFF;
                        // With 20 bytes decoded, token 0x1802 gives copyLen 2 + 3 = 5 and offset
                        // (0x1800 >> 11) + 1 = 4, so copying starts at index 16.
                        var copyLen = (copyToken & lengthMask) + 3;
                        var copyOffset = ((copyToken & offsetMask) >> (16 - bitCount)) + 1;

                        var src = chunk.Count - copyOffset;
                        // An offset reaching before the chunk start ends this flag byte's tokens,
                        // and decoding resumes at the next byte.
                        if (src < 0)
                        {
                            break;
                        }

                        // Bytes are appended one at a time, so a copy longer than its offset
                        // repeats bytes it has just written. For example, offset 1 with length 5
                        // repeats the last byte five times.
                        for (var i = 0; i < copyLen; i++)
                        {
                            chunk.Add(chunk[src + i]);
                        }
                    }
                }
            }

            if (chunk.Count > 0)
            {
                ms.Write(chunk.ToArray(), 0, chunk.Count);
            }

            pos = chunkEnd;
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Null or empty input still yields the lone 0x01 signature byte, which Decompress turns back
    /// into an empty array. Input is cut into chunks of 4096 bytes, and inside each chunk every
    /// group of up to eight bytes is preceded by a 0x00 flag byte marking all of them as literals.
    /// </summary>
    public static byte[] Compress(byte[] raw)
    {
        if (raw == null || raw.Length == 0)
        {
            return new byte[] { 0x01 };
        }

        using var ms = new MemoryStream();
        ms.WriteByte(0x01);

        var srcPos = 0;
        while (srcPos < raw.Length)
        {
            var chunkLen = Math.Min(4096, raw.Length - srcPos);
            using var chunkMs = new MemoryStream();
            var innerPos = srcPos;
            var innerEnd = srcPos + chunkLen;
            while (innerPos < innerEnd)
            {
                var groupLen = Math.Min(8, innerEnd - innerPos);
                chunkMs.WriteByte(0x00);
                chunkMs.Write(raw, innerPos, groupLen);
                innerPos += groupLen;
            }

            var chunkData = chunkMs.ToArray();
            // 0xB000 sets the compressed bit, and the low 12 bits hold the length minus one. For
            // example, 100 input bytes make 13 groups, so 13 + 100 = 113 bytes and header 0xB070.
            var header = (ushort)(0xB000 | (chunkData.Length - 1) & 0x0FFF);
            // A full 4096-byte chunk grows to 512 flag bytes + 4096 = 4608 bytes. It is therefore
            // stored raw under 0x3000 | 4095 = 0x3FFF, which Decompress copies verbatim.
            if (chunkData.Length > 4096)
            {
                chunkData = raw[srcPos..(srcPos + chunkLen)];
                header = (ushort)(0x3000 | (chunkLen - 1) & 0x0FFF);
            }

            ms.Write(BitConverter.GetBytes(header), 0, 2);
            ms.Write(chunkData, 0, chunkData.Length);
            srcPos += chunkLen;
        }

        return ms.ToArray();
    }

    #endregion

    #region Build bin

    /// <summary>
    /// Module names are trimmed, and blank names become Module1. Each name is written to the dir
    /// stream both in the code page 932 encoding and in UTF-16, so ParseDirStream can use either
    /// form.
    /// </summary>
    public static byte[] BuildProjectBinary(List<VbaModuleModel> modules)
    {
        var cf = new Ole2CompoundFile();
        var enc = EncodingInit.GetCp932();

        using var dirMs = new MemoryStream();
        using var bw = new BinaryWriter(dirMs);

        // This code page is what ParseDirStream later uses to decode single-byte names, and what
        // ExtractModules uses to decode source text.
        WriteDirRecord(bw, 0x0003, BitConverter.GetBytes((ushort)932));
        WriteDirRecord(bw, 0x000F, BitConverter.GetBytes((ushort)modules.Count));
        WriteDirRecord(bw, 0x0013, BitConverter.GetBytes((ushort)0xFFFF));
        var projectText = new StringBuilder("ID=\"{00000000-0000-0000-0000-000000000000}\"\r\n");

        foreach (var mod in modules)
        {
            var name = string.IsNullOrWhiteSpace(mod.Name) ? "Module1" : mod.Name.Trim();
            var nameAnsi = enc.GetBytes(name);
            var nameUni = Encoding.Unicode.GetBytes(name);

            WriteDirRecord(bw, 0x0019, nameAnsi);
            WriteDirRecord(bw, 0x0047, nameUni);
            WriteDirRecord(bw, 0x001A, nameAnsi);
            WriteDirRecord(bw, 0x0032, nameUni);
            // Text offset 0 means the module stream holds only compressed source, which
            // ExtractModules reads from that offset.
            WriteDirRecord(bw, 0x0031, BitConverter.GetBytes(0));
            // 0x0021 marks a standard module and 0x0022 a class module; ParseDirStream maps these
            // same IDs back to VbaModuleKind.
            WriteDirRecord(bw, mod.Kind == VbaModuleKind.Standard ? (ushort)0x0021 : (ushort)0x0022, Array.Empty<byte>());
            // This empty record closes the module entry; ParseDirStream adds the entry to its list
            // when it meets it.
            WriteDirRecord(bw, 0x002B, Array.Empty<byte>());

            // The VB_Name line prepended here is removed again by StripAttributeHeaderLines on
            // extraction.
            var sourceText = $"Attribute VB_Name = \"{name}\"\r\n{mod.Code}";
            var modBytes = enc.GetBytes(sourceText);
            // The key VBA/<name> matches the VBA/ prefix that ExtractModules derives from the
            // VBA/dir key.
            cf.SetStream($"VBA/{name}", Compress(modBytes));
            projectText.Append(mod.Kind == VbaModuleKind.Standard ? "Module=" : "Class=").Append(name).Append("\r\n");
        }

        // A closing record after the modules; ParseDirStream takes no action on this ID.
        WriteDirRecord(bw, 0x0010, Array.Empty<byte>());
        cf.SetStream("VBA/dir", Compress(dirMs.ToArray()));
        // PROJECT is stored as plain code page 932 text, not compressed.
        cf.SetStream("PROJECT", enc.GetBytes(projectText.ToString()));

        return cf.ToArray();
    }

    /// <summary>
    /// Each record is a 2-byte ID, a 4-byte length and then the payload, written little-endian by
    /// BinaryWriter. This matches the 6-byte header that ParseDirStream reads.
    /// </summary>
    private static void WriteDirRecord(BinaryWriter bw, ushort id, byte[] payload)
    {
        bw.Write(id);
        bw.Write((uint)payload.Length);
        if (payload.Length > 0)
        {
            bw.Write(payload);
        }
    }

    #endregion

    #region Extract

    /// <summary>
    /// Input shorter than 512 bytes, or without an OLE2 header, returns an empty list. Any
    /// exception while parsing is swallowed, leaving whatever modules were collected up to that
    /// point.
    /// </summary>
    public static List<VbaModuleModel> ExtractModules(byte[] vbaProjectBytes)
    {
        var result = new List<VbaModuleModel>();
        if (vbaProjectBytes == null || vbaProjectBytes.Length < 512 || !Ole2CompoundFile.IsOle2Header(vbaProjectBytes))
        {
            return result;
        }

        try
        {
            var cf = Ole2CompoundFile.Open(vbaProjectBytes);
            // The dir stream may sit at VBA/dir or deeper, for example under _VBA_PROJECT_CUR; the
            // first key that matches is used.
            var dirKey = cf.Streams.Keys.FirstOrDefault(k =>
                k.Equals("VBA/dir", StringComparison.OrdinalIgnoreCase)
                || k.Equals("_VBA_PROJECT_CUR/VBA/dir", StringComparison.OrdinalIgnoreCase)
                || k.EndsWith("/VBA/dir", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

            if (string.IsNullOrEmpty(dirKey))
            {
                return result;
            }

            // Dropping the trailing "dir" leaves the storage path, such as _VBA_PROJECT_CUR/VBA/,
            // and each module's stream name is appended to it.
            var storagePrefix = dirKey[..^"dir".Length];

            var dirBytes = cf.GetStream(dirKey);
            if (dirBytes == null || dirBytes.Length == 0)
            {
                return result;
            }

            var dirDecomp = Decompress(dirBytes);
            var modEntries = ParseDirStream(dirDecomp, out var codePage);
            var enc = EncodingInit.GetCodePage(codePage);

            foreach (var me in modEntries)
            {
                var sKey = storagePrefix + me.StreamName;
                var modStream = cf.GetStream(sKey);
                // A module whose stream is missing or not longer than its recorded offset is
                // skipped, without stopping the other modules.
                if (modStream == null || me.TextOffset >= modStream.Length)
                {
                    continue;
                }

                // Bytes before TextOffset are left out; only the rest is decompressed as source.
                var body = new byte[modStream.Length - me.TextOffset];
                Buffer.BlockCopy(modStream, me.TextOffset, body, 0, body.Length);

                var decompBody = Decompress(body);
                var text = enc.GetString(decompBody);

                text = StripAttributeHeaderLines(text);
                result.Add(new VbaModuleModel { Name = me.ModuleName, Kind = me.Kind, Code = text });
            }
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Walks records, each a 6-byte header plus payload, and builds one entry per module. A 0x0019
    /// record starts a new entry, later name, stream, offset and kind records fill it, and 0x002B
    /// or the next 0x0019 closes it. Entries without a name are dropped. codePage stays 932 unless
    /// a 0x0003 record of at least two bytes appears, and names decoded before that record use 932.
    /// </summary>
    private static List<DirModuleEntry> ParseDirStream(byte[] dir, out int codePage)
    {
        codePage = 932;
        var mods = new List<DirModuleEntry>();
        DirModuleEntry? current = null;
        var pos = 0;

        while (pos + 6 <= dir.Length)
        {
            var recId = BitConverter.ToUInt16(dir, pos);
            var recSize = BitConverter.ToUInt32(dir, pos + 2);
            pos += 6;

            if (recId == 0x0009)
            {
                // Record 0x0009 is skipped by a fixed six bytes, ignoring its size field.
                pos += 6;
                continue;
            }

            // Clamping keeps a size field larger than the remaining data from reading past the
            // end.
            var payloadLen = (int)Math.Min(recSize, (uint)(dir.Length - pos));
            switch (recId)
            {
                case 0x0003:
                    if (payloadLen >= 2)
                    {
                        codePage = BitConverter.ToUInt16(dir, pos);
                    }

                    break;
                case 0x0019:
                    if (current != null && !string.IsNullOrEmpty(current.ModuleName))
                    {
                        mods.Add(current);
                    }

                    current = new DirModuleEntry { ModuleName = EncodingInit.GetCodePage(codePage).GetString(dir, pos, payloadLen) };
                    break;
                case 0x0047:
                    if (current != null && payloadLen >= 2)
                    {
                        // The UTF-16 name, when present, replaces the code-page name, with
                        // trailing NUL characters trimmed.
                        current.ModuleName = Encoding.Unicode.GetString(dir, pos, payloadLen).TrimEnd('\0');
                    }

                    break;
                case 0x001A:
                    if (current != null)
                    {
                        current.StreamName = EncodingInit.GetCodePage(codePage).GetString(dir, pos, payloadLen);
                    }

                    break;
                case 0x0032:
                    if (current != null && payloadLen >= 2)
                    {
                        current.StreamName = Encoding.Unicode.GetString(dir, pos, payloadLen).TrimEnd('\0');
                    }

                    break;
                case 0x0031:
                    if (current != null && payloadLen >= 4)
                    {
                        current.TextOffset = BitConverter.ToInt32(dir, pos);
                    }

                    break;
                case 0x0021:
                    if (current != null)
                    {
                        current.Kind = VbaModuleKind.Standard;
                    }

                    break;
                case 0x0022:
                    if (current != null)
                    {
                        current.Kind = VbaModuleKind.Class;
                    }

                    break;
                case 0x002B:
                    if (current != null && !string.IsNullOrEmpty(current.ModuleName))
                    {
                        mods.Add(current);
                        current = null;
                    }

                    break;
            }

            pos += payloadLen;
        }

        if (current != null && !string.IsNullOrEmpty(current.ModuleName))
        {
            mods.Add(current);
        }

        return mods;
    }

    /// <summary>
    /// Every line that starts with Attribute VB_ after leading spaces is dropped, wherever it
    /// appears. The remaining lines are rejoined with Environment.NewLine and the whole text is
    /// trimmed, so blank lines at either end disappear.
    /// </summary>
    private static string StripAttributeHeaderLines(string code)
    {
        var lines = code.Replace("\r\n", "\n").Split('\n');
        var kept = lines.Where(l => !l.TrimStart().StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase));
        return string.Join(Environment.NewLine, kept).Trim();
    }

    /// <summary>
    /// Scratch record filled by ParseDirStream. TextOffset stays 0 and Kind keeps its enum default
    /// when the matching records are absent.
    /// </summary>
    private sealed class DirModuleEntry
    {
        public string ModuleName { get; set; } = string.Empty;

        public string StreamName { get; set; } = string.Empty;

        public int TextOffset { get; set; }

        public VbaModuleKind Kind { get; set; }
    }

    #endregion
}
