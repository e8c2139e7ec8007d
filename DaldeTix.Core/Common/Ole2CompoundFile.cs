/*
 * Reads and writes OLE2 compound files, keeping every stream as a byte array keyed by its
 * slash-separated storage path, compared case-insensitively. Open parses the header, collects FAT
 * sector numbers from the header array and the DIF chain, builds the FAT, reads the directory
 * chain and the root's mini stream, then walks the sibling tree to fill the stream map and the
 * entry list. SetStream changes only the stream map; the entry list stays as parsed. ToArray
 * ignores the parsed entries and rebuilds everything from the stream map: storage tree, balanced
 * sibling tree, mini stream and mini FAT, regular sector chains, directory, FAT, DIF sectors and
 * header, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DaldeTix.Core.Common
{
    /// <summary>
    /// OLE2 Compound File のパーサー兼ライター。
    /// ストレージ階層を含むストリームの読み書きを行います。
    /// </summary>
    public sealed class Ole2CompoundFile
    {
        /// <summary>
        /// Keys are normalized paths, so "A/B" and "a/b" name one stream; filled by Parse and
        /// SetStream, and the only input ToArray reads.
        /// </summary>
        private readonly Dictionary<string, byte[]> _streams = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Directory entries in on-disk order, so a list index equals the entry id used by sibling
        /// and child links; filled only by Parse.
        /// </summary>
        private readonly List<Ole2DirectoryEntry> _entries = new List<Ole2DirectoryEntry>();
        /// <summary>
        /// Special FAT values: end of a chain, an unused sector, a sector holding FAT, a sector
        /// holding DIF. Parse treats any value at or above 0xFFFFFFFA as not a real sector.
        /// </summary>
        private const uint EndOfChain = 0xFFFFFFFE;
        private const uint FreeSect = 0xFFFFFFFF;
        private const uint FatSect = 0xFFFFFFFD;
        private const uint DifSect = 0xFFFFFFFC;
        /// <summary>
        /// Marks an absent left, right or child link in a directory entry.
        /// </summary>
        private const int NoStream = -1;
        private static readonly byte[] MagicBytes = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        public IReadOnlyDictionary<string, byte[]> Streams => _streams;
        public IReadOnlyList<Ole2DirectoryEntry> Entries => _entries;

        /// <summary>指定したバイト列が OLE2 ヘッダかどうかを判定します。</summary>
        public static bool IsOle2Header(byte[] data)
        {
            // A null or shorter array returns false instead of throwing.
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != MagicBytes[i]) return false;
            return true;
        }

        /// <summary>指定ファイルが OLE2 ファイルかどうか判定します。</summary>
        public static bool IsOle2File(string filePath)
        {
            // A missing file gives false; a file under 8 bytes fails the read-count check below.
            if (!File.Exists(filePath)) return false;
            byte[] header = new byte[8];
            using (FileStream fs = File.OpenRead(filePath))
            {
                // Only a full 8-byte read is compared against the signature.
                return fs.Read(header, 0, 8) == 8 && IsOle2Header(header);
            }
        }

        /// <summary>ファイルを読み込んでパースします。</summary>
        public static Ole2CompoundFile Open(string filePath)
        {
            // The whole file is loaded into memory because Parse works on one byte array.
            return Open(File.ReadAllBytes(filePath));
        }

        /// <summary>バイト列を読み込んでパースします。</summary>
        public static Ole2CompoundFile Open(byte[] rawBytes)
        {
            var ole = new Ole2CompoundFile();
            // Parse throws InvalidDataException for a bad signature, short header or unsupported
            // sector shift, so no object is returned in those cases.
            ole.Parse(rawBytes);
            return ole;
        }

        /// <summary>指定したパスのストリームを取得します。</summary>
        public byte[] GetStream(string path)
        {
            // A null or blank path returns null, the same result as a missing stream.
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Backslashes become slashes and outer slashes are dropped, so "\Dir\Name" and
            // "Dir/Name/" find the same key.
            string normalized = NormalizePath(path);
            if (_streams.TryGetValue(normalized, out var data))
            {
                // The stored array itself is returned, so writing into it changes what ToArray
                // later saves.
                return data;
            }
            return null;
        }

        /// <summary>
        /// An empty stream still counts as present, since its array is not null.
        /// </summary>
        public bool HasStream(string path) => GetStream(path) != null;

        /// <summary>指定したパスのストリームを上書きまたは追加します。</summary>
        public void SetStream(string path, byte[] data)
        {
            // A blank path is ignored without error.
            if (string.IsNullOrWhiteSpace(path)) return;
            string normalized = NormalizePath(path);
            // Null is stored as an empty array, which ToArray writes with start EndOfChain and
            // size 0.
            _streams[normalized] = data ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Yields stream names below a storage, relative to it, including nested ones with their
        /// remaining path: prefix "A" and key "A/B/C" yield "B/C". An empty or "/" prefix yields
        /// every key unchanged.
        /// </summary>
        public IEnumerable<string> GetStreamNamesInStorage(string storagePrefix)
        {
            string prefix = NormalizePath(storagePrefix);
            // The trailing slash keeps prefix "Ab" from matching the key "Abc/x".
            if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith('/'))
            {
                prefix += "/";
            }

            foreach (var key in _streams.Keys)
            {
                if (string.IsNullOrEmpty(prefix))
                {
                    yield return key;
                }
                else if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    yield return key.Substring(prefix.Length);
                }
            }
        }

        /// <summary>ファイルとして保存します。</summary>
        public void Save(string filePath)
        {
            // The whole file is built in memory before anything is written.
            byte[] bytes = ToArray();
            File.WriteAllBytes(filePath, bytes);
        }

        /// <summary>
        /// バイト列を組み立てます。<br/>
        /// 各ストリームを 512 バイトのセクター（4096 バイト未満は 64 バイトのミニセクター）に配置し、
        /// FAT・DIF・ディレクトリ・ヘッダを再構成します。
        /// </summary>
        public byte[] ToArray()
        {
            // 1. ディレクトリノードのツリー構築
            var root = BuildTreeFromStreams();
            // Each node gets its id in preorder, so the root is entry 0 and ids match positions in
            // flatNodes and in the directory buffer.
            var flatNodes = new List<WriteNode>();
            FlattenNodesWithBalancedTree(root, flatNodes);

            // 2. ミニセクタ（64バイト）管理
            using var buffer = new MemoryStream();
            // Entry i links mini sector i to the next one; streams are packed back to back, so
            // each chain runs from its start through consecutive indices.
            var miniFat = new List<uint>();
            var normalStreamsToPlace = new List<(WriteNode Node, byte[] Data)>();

            // Streams under 4096 bytes go into the mini stream, empty ones get no sectors, larger
            // ones are placed in regular sectors afterwards.
            foreach (var node in flatNodes)
            {
                if (node.Kind == Ole2EntryKind.Stream)
                {
                    if (node.Data.Length == 0)
                    {
                        node.StartSector = EndOfChain;
                        node.StreamSize = 0;
                    }
                    else if (node.Data.Length < 4096)
                    {
                        int startMiniSector = miniFat.Count;
                        // Example: 100 bytes need (100+63)/64 = 2 mini sectors, mini FAT gains
                        // [start+1, EndOfChain], and 28 padding bytes follow.
                        int chunks = (node.Data.Length + 64 - 1) / 64;
                        for (int i = 0; i < chunks; i++)
                        {
                            uint nextMini = (i == chunks - 1) ? EndOfChain : (uint)(startMiniSector + i + 1);
                            miniFat.Add(nextMini);
                        }
                        buffer.Write(node.Data, 0, node.Data.Length);
                        // Padding keeps every stream 64-byte aligned, so the next stream's first
                        // mini sector equals miniFat.Count.
                        int paddingSize = (chunks * 64) - node.Data.Length;
                        if (paddingSize > 0)
                        {
                            buffer.Write(new byte[paddingSize], 0, paddingSize);
                        }
                        node.StartSector = (uint)startMiniSector;
                        node.StreamSize = (ulong)node.Data.Length;
                    }
                    else
                    {
                        normalStreamsToPlace.Add((node, node.Data));
                    }
                }
            }

            // The packed small streams become the root entry's data; its size is their padded
            // total, a multiple of 64.
            byte[] sharedMiniStreamBytes = buffer.ToArray();
            root.StreamSize = (ulong)sharedMiniStreamBytes.Length;

            // 3. 各ブロック化
            var sectorBlobs = new List<byte[]>();
            // fat[i] is the next-sector link for sectorBlobs[i]; both lists grow together, and
            // sector i ends up at file offset (i+1)*512 after the header.
            var fat = new List<uint>();

            // Appends the payload as consecutive zero-padded 512-byte sectors and returns the
            // first index; 1300 bytes take 3 sectors with links [s+1, s+2, EndOfChain]. An empty
            // payload adds nothing and returns EndOfChain.
            uint AllocateChain(byte[] payload)
            {
                if (payload.Length == 0) return EndOfChain;
                uint startSector = (uint)sectorBlobs.Count;
                int sectorsNeeded = (payload.Length + 512 - 1) / 512;
                for (int i = 0; i < sectorsNeeded; i++)
                {
                    var sec = new byte[512];
                    int payloadOffset = i * 512;
                    int copyCount = Math.Min(512, payload.Length - payloadOffset);
                    Buffer.BlockCopy(payload, payloadOffset, sec, 0, copyCount);
                    sectorBlobs.Add(sec);
                    uint nextSec = (i == sectorsNeeded - 1) ? EndOfChain : (uint)(startSector + i + 1);
                    fat.Add(nextSec);
                }
                return startSector;
            }

            // The mini stream is allocated first, so when it has data the root entry starts at
            // sector 0.
            root.StartSector = AllocateChain(sharedMiniStreamBytes);

            foreach (var (node, data) in normalStreamsToPlace)
            {
                node.StartSector = AllocateChain(data);
                node.StreamSize = (ulong)data.Length;
            }

            // With no small streams the header keeps EndOfChain and a mini FAT count of 0.
            uint miniFatStartSector = EndOfChain;
            uint miniFatSectorsCount = 0;
            if (miniFat.Count > 0)
            {
                var miniFatBytes = new byte[miniFat.Count * 4];
                for (int i = 0; i < miniFat.Count; i++) BitConverter.GetBytes(miniFat[i]).CopyTo(miniFatBytes, i * 4);
                miniFatStartSector = AllocateChain(miniFatBytes);
                // Example: 200 links are 800 bytes, which fill 2 sectors.
                miniFatSectorsCount = (uint)((miniFatBytes.Length + 512 - 1) / 512);
            }

            // Rounded up to whole sectors of four 128-byte entries; 5 nodes give 8 entries, 3 of
            // them empty.
            int directoryEntsCount = (flatNodes.Count + 3) / 4 * 4;
            var dirBuffer = new byte[directoryEntsCount * 128];
            for (int i = 0; i < flatNodes.Count; i++)
            {
                WriteDirectoryEntry(dirBuffer, i * 128, flatNodes[i]);
            }
            for (int i = flatNodes.Count; i < directoryEntsCount; i++)
            {
                WriteEmptyDirectoryEntry(dirBuffer, i * 128);
            }

            // The directory follows all stream and mini FAT sectors; its start goes into the
            // header.
            uint dirStartSector = AllocateChain(dirBuffer);

            // 4. FAT セクタの物理数計算（収束するまで反復）
            int fatEntriesPerSector = 512 / 4;
            // FAT sectors and DIF sectors need FAT entries of their own, so the count is raised
            // until it covers them. Example: 128 data sectors start at 1, need (129+127)/128 = 2,
            // and 130 entries still fit in 2, so the loop ends.
            int fatSectorCount = Math.Max(1, (fat.Count + fatEntriesPerSector - 1) / fatEntriesPerSector);
            while (true)
            {
                int totalNeeded = fat.Count + fatSectorCount;
                // The header holds the first 109 FAT sector ids; each DIF sector holds 127 more,
                // its last slot being the next-DIF link, hence ceil((n-109)/127).
                int difCount = fatSectorCount > 109 ? (fatSectorCount - 109 + fatEntriesPerSector - 2) / (fatEntriesPerSector - 1) : 0;
                int requiredFatSectors = (totalNeeded + difCount + fatEntriesPerSector - 1) / fatEntriesPerSector;
                if (requiredFatSectors <= fatSectorCount) break;
                fatSectorCount = requiredFatSectors;
            }

            // Recomputed from the settled FAT sector count.
            int difSectorCount = fatSectorCount > 109 ? (fatSectorCount - 109 + fatEntriesPerSector - 2) / (fatEntriesPerSector - 1) : 0;

            // FAT sectors are appended after the directory and marked FatSect; their bytes are
            // filled once fat has every entry.
            var fatSectorIndices = new List<uint>();
            for (int i = 0; i < fatSectorCount; i++)
            {
                fatSectorIndices.Add((uint)sectorBlobs.Count);
                sectorBlobs.Add(new byte[512]);
                fat.Add(FatSect);
            }

            uint startDifSector = EndOfChain;
            var difSectorIndices = new List<uint>();
            for (int d = 0; d < difSectorCount; d++)
            {
                uint currentDifSector = (uint)sectorBlobs.Count;
                if (d == 0) startDifSector = currentDifSector;
                difSectorIndices.Add(currentDifSector);
                sectorBlobs.Add(new byte[512]);
                // DIF sectors come after the FAT sectors and are marked DifSect in the FAT.
                fat.Add(DifSect);
            }

            // FAT バイト生成
            for (int f = 0; f < fatSectorCount; f++)
            {
                // FAT sector f holds entries f*128 to f*128+127; slots past fat.Count, in the last
                // sector, are written as FreeSect.
                byte[] fatSecBytes = sectorBlobs[(int)fatSectorIndices[f]];
                for (int e = 0; e < fatEntriesPerSector; e++)
                {
                    int entryIndex = f * fatEntriesPerSector + e;
                    BitConverter.GetBytes(entryIndex < fat.Count ? fat[entryIndex] : FreeSect).CopyTo(fatSecBytes, e * 4);
                }
            }

            for (int d = 0; d < difSectorCount; d++)
            {
                byte[] difSecBytes = sectorBlobs[(int)difSectorIndices[d]];
                for (int e = 0; e < fatEntriesPerSector - 1; e++)
                {
                    // DIF sector d lists FAT sector ids from 109 + d*127 onward; unused slots are
                    // FreeSect.
                    int targetFatIdx = 109 + d * (fatEntriesPerSector - 1) + e;
                    uint val = targetFatIdx < fatSectorIndices.Count ? fatSectorIndices[targetFatIdx] : FreeSect;
                    BitConverter.GetBytes(val).CopyTo(difSecBytes, e * 4);
                }
                // The last DIF sector ends the chain with EndOfChain.
                uint nextDif = d + 1 < difSectorIndices.Count ? difSectorIndices[d + 1] : EndOfChain;
                BitConverter.GetBytes(nextDif).CopyTo(difSecBytes, (fatEntriesPerSector - 1) * 4);
            }

            // 5. Header 組立
            var headerSector = new byte[512];
            // Fields not set here stay zero; offsets follow the version 3 header with 512-byte
            // sectors and 64-byte mini sectors.
            Buffer.BlockCopy(MagicBytes, 0, headerSector, 0, 8);
            BitConverter.GetBytes((ushort)0x003E).CopyTo(headerSector, 24); // Minor Version
            BitConverter.GetBytes((ushort)0x0003).CopyTo(headerSector, 26); // Major Version
            BitConverter.GetBytes((ushort)0xFFFE).CopyTo(headerSector, 28); // Byte Order Mark
            BitConverter.GetBytes((ushort)9).CopyTo(headerSector, 30);      // Sector Shift (512 bytes)
            BitConverter.GetBytes((ushort)6).CopyTo(headerSector, 32);      // Mini Sector Shift (64 bytes)
            BitConverter.GetBytes((uint)fatSectorCount).CopyTo(headerSector, 44); // Total FAT Sectors
            BitConverter.GetBytes(dirStartSector).CopyTo(headerSector, 48); // Directory Start Sector
            BitConverter.GetBytes((uint)4096).CopyTo(headerSector, 56);     // Mini Stream Cutoff
            BitConverter.GetBytes(miniFatStartSector).CopyTo(headerSector, 60);  // Mini FAT Start
            BitConverter.GetBytes(miniFatSectorsCount).CopyTo(headerSector, 64); // Mini FAT Sectors Count
            BitConverter.GetBytes(startDifSector).CopyTo(headerSector, 68);      // 1st DIF Start Sector
            BitConverter.GetBytes((uint)difSectorCount).CopyTo(headerSector, 72);// Total DIF Sectors

            // FAT sector ids beyond these 109 slots are reached only through the DIF chain.
            for (int i = 0; i < 109; i++)
            {
                BitConverter.GetBytes(i < fatSectorIndices.Count ? fatSectorIndices[i] : FreeSect).CopyTo(headerSector, 76 + i * 4);
            }

            // Sectors are written in allocation order after the header, so sector i lands at
            // (i+1)*512, matching GetSectorOffset.
            using var finalMs = new MemoryStream(headerSector.Length + (sectorBlobs.Count * 512));
            finalMs.Write(headerSector, 0, headerSector.Length);
            foreach (var blob in sectorBlobs)
            {
                finalMs.Write(blob, 0, blob.Length);
            }

            return finalMs.ToArray();
        }

        private void Parse(byte[] raw)
        {
            // The array must hold the signature and a full 512-byte header.
            if (!IsOle2Header(raw) || raw.Length < 512) throw new InvalidDataException("有効な OLE2 Compound File ではありません。");

            ushort majorVersion = BitConverter.ToUInt16(raw, 26);
            ushort sectorShift = BitConverter.ToUInt16(raw, 30);
            ushort miniSectorShift = BitConverter.ToUInt16(raw, 32);

            int sectorSize;
            // Major versions other than 3 and 4 fall back to 512-byte sectors without checking the
            // shift; versions 3 and 4 accept only shift 9 (512) or 12 (4096).
            if (majorVersion != 3 && majorVersion != 4)
            {
                sectorSize = 512;
            }
            else if (sectorShift == 9 || sectorShift == 12)
            {
                sectorSize = 1 << sectorShift;
            }
            else
            {
                throw new InvalidDataException("有効な OLE2 Compound File ではありません。");
            }

            // Only 64-byte mini sectors are accepted.
            if (miniSectorShift != 6) throw new InvalidDataException("有効な OLE2 Compound File ではありません。");
            int miniSectorSize = 1 << miniSectorShift;

            uint totalFatSectors = BitConverter.ToUInt32(raw, 44);
            uint dirStartSector = BitConverter.ToUInt32(raw, 48);
            // The cutoff is taken from the header; streams smaller than it are read from the mini
            // stream.
            uint miniCutoff = BitConverter.ToUInt32(raw, 56);
            uint miniFatStart = BitConverter.ToUInt32(raw, 60);
            uint firstDifSector = BitConverter.ToUInt32(raw, 68);
            uint totalDifSectors = BitConverter.ToUInt32(raw, 72);

            var fatSectorIndices = new List<uint>();
            // Stops after totalFatSectors ids; special or free values at or above 0xFFFFFFFA are
            // skipped.
            for (int i = 0; i < 109 && fatSectorIndices.Count < totalFatSectors; i++)
            {
                uint val = BitConverter.ToUInt32(raw, 76 + i * 4);
                if (val < 0xFFFFFFFA) fatSectorIndices.Add(val);
            }

            uint currentDif = firstDifSector;
            uint difCount = 0;
            int entriesPerDifSector = (sectorSize / 4) - 1;
            // Follows the DIF chain, stopping at an end marker, after the header's DIF count, once
            // every FAT sector is known, or at a DIF sector lying outside the data. The last slot
            // of each DIF sector links to the next one.
            while (currentDif < 0xFFFFFFFA && difCount < totalDifSectors && fatSectorIndices.Count < totalFatSectors)
            {
                int off = GetSectorOffset(currentDif, sectorSize);
                if (off < 0 || (long)off + sectorSize > raw.Length) break;
                for (int i = 0; i < entriesPerDifSector && fatSectorIndices.Count < totalFatSectors; i++)
                {
                    uint val = BitConverter.ToUInt32(raw, off + i * 4);
                    if (val < 0xFFFFFFFA) fatSectorIndices.Add(val);
                }
                currentDif = BitConverter.ToUInt32(raw, off + entriesPerDifSector * 4);
                difCount++;
            }

            // FAT sectors are concatenated in order, so the link for sector n sits at index n;
            // sectors out of range are skipped.
            var fat = new List<uint>(fatSectorIndices.Count * (sectorSize / 4));
            foreach (var sIdx in fatSectorIndices)
            {
                int off = GetSectorOffset(sIdx, sectorSize);
                if (off < 0 || (long)off + sectorSize > raw.Length) continue;
                int entries = sectorSize / 4;
                for (int i = 0; i < entries; i++)
                {
                    fat.Add(BitConverter.ToUInt32(raw, off + i * 4));
                }
            }

            // The directory chain is read whole, without a length limit.
            var dirBytes = ReadSectorChain(raw, fat, dirStartSector, sectorSize);

            var miniStream = Array.Empty<byte>();
            var miniFat = new List<uint>();

            // Each entry is 128 bytes; a partial trailing entry is ignored.
            int nEntries = dirBytes.Length / 128;
            for (int i = 0; i < nEntries; i++)
            {
                int off = i * 128;
                ushort nameLen = BitConverter.ToUInt16(dirBytes, off + 64);
                var type = (Ole2EntryKind)dirBytes[off + 66];
                int leftId = BitConverter.ToInt32(dirBytes, off + 68);
                int rightId = BitConverter.ToInt32(dirBytes, off + 72);
                int childId = BitConverter.ToInt32(dirBytes, off + 76);
                uint startSec = BitConverter.ToUInt32(dirBytes, off + 116);
                // Version 3 stores the size in 32 bits; any other version reads all 64.
                ulong streamSize = majorVersion == 3 ? BitConverter.ToUInt32(dirBytes, off + 120) : BitConverter.ToUInt64(dirBytes, off + 120);

                string name = string.Empty;
                // The length counts bytes including the 2-byte terminator; "Root Entry" gives 22,
                // so 20 bytes are decoded. Lengths outside 2 to 64 leave the name empty.
                if (nameLen >= 2 && nameLen <= 64)
                {
                    name = System.Text.Encoding.Unicode.GetString(dirBytes, off, nameLen - 2);
                }

                _entries.Add(new Ole2DirectoryEntry
                {
                    Id = i,
                    Name = name,
                    Kind = type,
                    LeftSiblingId = leftId,
                    RightSiblingId = rightId,
                    ChildId = childId,
                    StartSector = startSec,
                    StreamSize = streamSize
                });
            }

            // An empty directory leaves the stream map empty.
            if (_entries.Count == 0) return;

            // Entry 0 is the root; its chain is the mini stream, cut to the root's size.
            var rootEntry = _entries[0];
            if (rootEntry.StartSector < 0xFFFFFFFA)
            {
                miniStream = ReadSectorChain(raw, fat, rootEntry.StartSector, sectorSize, (long)rootEntry.StreamSize);
            }

            if (miniFatStart < 0xFFFFFFFA)
            {
                // The mini FAT chain is read whole; every 4 bytes are one link.
                var miniFatBytes = ReadSectorChain(raw, fat, miniFatStart, sectorSize, -1L);
                for (int i = 0; i + 4 <= miniFatBytes.Length; i += 4)
                {
                    miniFat.Add(BitConverter.ToUInt32(miniFatBytes, i));
                }
            }

            // The visited set is shared across the whole walk, so an entry reached twice through
            // repeated or cyclic links is handled once.
            var visited = new HashSet<int>();
            if (rootEntry.ChildId >= 0)
            {
                TraverseTree(rootEntry.ChildId, string.Empty, visited, raw, fat, miniStream, miniFat, sectorSize, miniSectorSize, miniCutoff);
            }
        }

        /// <summary>
        /// In-order walk of a sibling tree: left subtree, this entry, right subtree. Each entry's
        /// FullPath is set, streams are stored under paths like "Storage/Sub/Name", and storages
        /// recurse into their children with their own path as prefix.
        /// </summary>
        private void TraverseTree(int entryId, string prefix, HashSet<int> visited, byte[] raw, List<uint> fat,
            byte[] miniStream, List<uint> miniFat, int sectorSize, int miniSectorSize, uint miniCutoff)
        {
            if (entryId < 0 || entryId >= _entries.Count) return;
            if (!visited.Add(entryId)) return;

            var current = _entries[entryId];
            // An Invalid entry stops this branch, including its siblings.
            if (current.Kind == Ole2EntryKind.Invalid) return;

            TraverseTree(current.LeftSiblingId, prefix, visited, raw, fat, miniStream, miniFat, sectorSize, miniSectorSize, miniCutoff);

            string name = CleanEntryName(current.Name);
            string fullPath = string.IsNullOrEmpty(prefix) ? name : prefix + "/" + name;
            current.FullPath = fullPath;

            if (current.Kind == Ole2EntryKind.Stream)
            {
                byte[] data = ReadEntryData(current, raw, fat, miniStream, miniFat, sectorSize, miniSectorSize, miniCutoff);
                // A later entry with the same path replaces the earlier data.
                _streams[fullPath] = data;
            }
            else if (current.Kind == Ole2EntryKind.Storage && current.ChildId >= 0)
            {
                TraverseTree(current.ChildId, fullPath, visited, raw, fat, miniStream, miniFat, sectorSize, miniSectorSize, miniCutoff);
            }

            TraverseTree(current.RightSiblingId, prefix, visited, raw, fat, miniStream, miniFat, sectorSize, miniSectorSize, miniCutoff);
        }

        private static string CleanEntryName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Trailing NUL characters are removed from the name.
            return name.TrimEnd('\0');
        }

        private static byte[] ReadEntryData(Ole2DirectoryEntry entry, byte[] raw, List<uint> fat, byte[] miniStream, List<uint> miniFat, int sectorSize, int miniSectorSize, uint miniCutoff)
        {
            if (entry.StreamSize == 0 || entry.StartSector >= 0xFFFFFFFA) return Array.Empty<byte>();

            // The requested length is capped at twice the file size; the chain itself further
            // limits what is read.
            long validDataLen = (long)Math.Min(entry.StreamSize, (ulong)raw.Length * 2);

            // Small streams use the mini stream only when both it and the mini FAT were loaded;
            // otherwise they are read as a regular chain.
            if (entry.StreamSize < miniCutoff && miniStream.Length > 0 && miniFat.Count > 0)
            {
                return ReadMiniChain(miniStream, miniFat, entry.StartSector, miniSectorSize, validDataLen);
            }
            else
            {
                return ReadSectorChain(raw, fat, entry.StartSector, sectorSize, validDataLen);
            }
        }

        /// <summary>
        /// Follows FAT links from startSector, appending each sector. Stops at a special value, a
        /// repeated sector, more sectors than the file can hold, a sector past the data, or an
        /// index past the FAT. maxLen -1 keeps the whole chain.
        /// </summary>
        private static byte[] ReadSectorChain(byte[] raw, List<uint> fat, uint startSector, int sectorSize, long maxLen = -1)
        {
            if (startSector >= 0xFFFFFFFA) return Array.Empty<byte>();
            using var ms = new MemoryStream();
            var visited = new HashSet<uint>();
            uint curr = startSector;
            int safetyIter = (raw.Length / sectorSize) + 2;
            while (curr < 0xFFFFFFFA && visited.Add(curr) && visited.Count <= safetyIter)
            {
                int off = GetSectorOffset(curr, sectorSize);
                if (off < 0 || off >= raw.Length) break;
                int wBytes = Math.Min(sectorSize, raw.Length - off);
                ms.Write(raw, off, wBytes);
                // Stops as soon as enough bytes are collected.
                if (maxLen >= 0 && ms.Length >= maxLen) break;
                if (curr >= (uint)fat.Count) break;
                curr = fat[(int)curr];
            }
            byte[] res = ms.ToArray();
            // Trims the last sector's padding: a 1300-byte stream reads 3 sectors (1536 bytes) and
            // keeps 1300.
            if (maxLen >= 0 && res.Length > maxLen) Array.Resize(ref res, (int)maxLen);
            return res;
        }

        /// <summary>
        /// Same walk as ReadSectorChain, over mini sectors at offset index*64 inside the mini
        /// stream.
        /// </summary>
        private static byte[] ReadMiniChain(byte[] miniStream, List<uint> miniFat, uint startSector, int miniSectorSize, long maxLen)
        {
            using var ms = new MemoryStream();
            var visited = new HashSet<uint>();
            uint curr = startSector;
            int safetyIter = (miniStream.Length / miniSectorSize) + 2;
            while (curr < 0xFFFFFFFA && visited.Add(curr) && visited.Count <= safetyIter)
            {
                // uint times int is computed as long, so large indices cannot wrap here.
                long off = curr * miniSectorSize;
                if (off < 0 || off >= miniStream.Length) break;
                int wBytes = (int)Math.Min(miniSectorSize, miniStream.Length - off);
                ms.Write(miniStream, (int)off, wBytes);
                if (maxLen >= 0 && ms.Length >= maxLen) break;
                if (curr >= (uint)miniFat.Count) break;
                curr = miniFat[(int)curr];
            }
            byte[] res = ms.ToArray();
            if (maxLen >= 0 && res.Length > maxLen) Array.Resize(ref res, (int)maxLen);
            return res;
        }

        private static int GetSectorOffset(uint sector, int sectorSize)
        {
            // The header fills the first sector slot, so sector n starts at (n+1)*sectorSize;
            // sector 0 is at 512. Callers reject negative results and offsets past the data.
            return (int)((sector + 1) * sectorSize);
        }

        private static string NormalizePath(string path)
        {
            // Inner empty segments such as "A//B" are kept; BuildTreeFromStreams drops them when
            // splitting.
            return path.Replace('\\', '/').Trim('/');
        }

        #region Writer Nodes & Construction

        /// <summary>
        /// Each key is split on '/', earlier parts become storages created on first use, and the
        /// last part becomes a stream; matching ignores case, so "A/x" and "a/y" share one storage.
        /// </summary>
        private Ole2CompoundFile.WriteNode BuildTreeFromStreams()
        {
            var root = new Ole2CompoundFile.WriteNode { Name = "Root Entry", Kind = Ole2EntryKind.Root };
            foreach (var kvp in _streams)
            {
                string[] parts = NormalizePath(kvp.Key).Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                var currentDir = root;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    string dirName = parts[i];
                    var next = currentDir.Children.FirstOrDefault(c => c.Kind == Ole2EntryKind.Storage && c.Name.Equals(dirName, StringComparison.OrdinalIgnoreCase));
                    if (next == null)
                    {
                        next = new Ole2CompoundFile.WriteNode { Name = dirName, Kind = Ole2EntryKind.Storage };
                        currentDir.Children.Add(next);
                    }
                    currentDir = next;
                }

                string streamName = parts[parts.Length - 1];
                var stream = currentDir.Children.FirstOrDefault(c => c.Kind == Ole2EntryKind.Stream && c.Name.Equals(streamName, StringComparison.OrdinalIgnoreCase));
                // Keys that differ only by empty segments, such as "A//B" and "A/B", reach the
                // same node; the later one's data wins.
                if (stream != null)
                {
                    stream.Data = kvp.Value;
                }
                else
                {
                    currentDir.Children.Add(new Ole2CompoundFile.WriteNode { Name = streamName, Kind = Ole2EntryKind.Stream, Data = kvp.Value });
                }
            }
            return root;
        }

        /// <summary>
        /// Assigns ids in preorder: the node before its children, children in CompareOleNames
        /// order. ChildId is set only after the children have ids.
        /// </summary>
        private static void FlattenNodesWithBalancedTree(Ole2CompoundFile.WriteNode node, List<Ole2CompoundFile.WriteNode> list)
        {
            node.Id = list.Count;
            list.Add(node);

            if (node.Children.Count == 0) return;

            var sortedChildren = node.Children
                .OrderBy(c => c.Name, Comparer<string>.Create(CompareOleNames))
                .ToList();

            foreach (var child in sortedChildren)
            {
                FlattenNodesWithBalancedTree(child, list);
            }

            // ChildId points at the middle child, the root of the balanced sibling tree.
            node.ChildId = BuildBalancedTree(sortedChildren, 0, sortedChildren.Count - 1);
        }

        /// <summary>
        /// Builds a balanced tree by taking the midpoint; for 5 children, index 2 is the root, 0 is
        /// its left with 1 to its right, 3 its right with 4 to its right.
        /// </summary>
        private static int BuildBalancedTree(List<Ole2CompoundFile.WriteNode> sorted, int lo, int hi)
        {
            if (lo > hi) return NoStream;
            int mid = lo + (hi - lo) / 2;
            var mNode = sorted[mid];
            mNode.LeftSiblingId = BuildBalancedTree(sorted, lo, mid - 1);
            mNode.RightSiblingId = BuildBalancedTree(sorted, mid + 1, hi);
            return mNode.Id;
        }

        private static int CompareOleNames(string a, string b)
        {
            // Shorter names sort first, then names compare by uppercase ordinal, so "Zz" comes
            // before "Abc".
            if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
            return string.Compare(a.ToUpperInvariant(), b.ToUpperInvariant(), StringComparison.Ordinal);
        }

        private static void WriteDirectoryEntry(byte[] buffer, int offset, Ole2CompoundFile.WriteNode node)
        {
            // Names are cut to 31 UTF-16 characters so name plus terminator fits the 64-byte
            // field; the stored length adds the 2 terminator bytes.
            string safeName = node.Name.Length > 31 ? node.Name.Substring(0, 31) : node.Name;
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(safeName);
            System.Buffer.BlockCopy(nameBytes, 0, buffer, offset, nameBytes.Length);
            BitConverter.GetBytes((ushort)(nameBytes.Length + 2)).CopyTo(buffer, offset + 64);
            buffer[offset + 66] = (byte)node.Kind;
            // Every entry is written black.
            buffer[offset + 67] = 1; // Color: Black
            BitConverter.GetBytes(node.LeftSiblingId).CopyTo(buffer, offset + 68);
            BitConverter.GetBytes(node.RightSiblingId).CopyTo(buffer, offset + 72);
            BitConverter.GetBytes(node.ChildId).CopyTo(buffer, offset + 76);
            BitConverter.GetBytes(node.StartSector).CopyTo(buffer, offset + 116);
            // Only 32 bits of the size are written; the upper 4 bytes stay zero.
            BitConverter.GetBytes((uint)node.StreamSize).CopyTo(buffer, offset + 120);
        }

        /// <summary>
        /// Kind and name stay zero from the new buffer; links become -1 and the start sector
        /// FreeSect.
        /// </summary>
        private static void WriteEmptyDirectoryEntry(byte[] buffer, int offset)
        {
            BitConverter.GetBytes(NoStream).CopyTo(buffer, offset + 68);
            BitConverter.GetBytes(NoStream).CopyTo(buffer, offset + 72);
            BitConverter.GetBytes(NoStream).CopyTo(buffer, offset + 76);
            BitConverter.GetBytes(FreeSect).CopyTo(buffer, offset + 116);
        }

        /// <summary>
        /// Mutable node for writing; ids and links are set by FlattenNodesWithBalancedTree and
        /// BuildBalancedTree, sectors and sizes by ToArray.
        /// </summary>
        private sealed class WriteNode
        {
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
            public Ole2EntryKind Kind { get; set; }
            public byte[] Data { get; set; } = Array.Empty<byte>();
            public List<Ole2CompoundFile.WriteNode> Children { get; } = new List<Ole2CompoundFile.WriteNode>();
            public int LeftSiblingId { get; set; } = NoStream;
            public int RightSiblingId { get; set; } = NoStream;
            public int ChildId { get; set; } = NoStream;
            /// <summary>
            /// Storages keep EndOfChain, since only streams and the root get sectors.
            /// </summary>
            public uint StartSector { get; set; } = EndOfChain;
            public ulong StreamSize { get; set; }
        }
        #endregion
    }
}
