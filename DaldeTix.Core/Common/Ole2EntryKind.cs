/*
 * Byte-sized directory entry types of an OLE2 compound file; Invalid shares zero with Unallocated.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace DaldeTix.Core.Common;

public enum Ole2EntryKind : byte { Unallocated = 0, Invalid = Unallocated, Storage = 1, Stream = 2, Root = 5 }
