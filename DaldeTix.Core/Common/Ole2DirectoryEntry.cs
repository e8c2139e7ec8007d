/*
 * Holds one entry of an OLE2 compound file directory: its name, kind, stream start sector and
 * size, plus sibling and child ids that link entries into a tree, where -1 means no link.
 */
namespace DaldeTix.Core.Common;

/// <summary>OLE2 複合ファイルのディレクトリエントリ</summary>
public sealed class Ole2DirectoryEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Ole2EntryKind Kind { get; set; }
    public int LeftSiblingId { get; set; } = -1;
    public int RightSiblingId { get; set; } = -1;
    public int ChildId { get; set; } = -1;
    public uint StartSector { get; set; }
    public ulong StreamSize { get; set; }
    /// <summary>ルートからの "Storage/Stream" 形式のパス</summary>
    public string FullPath { get; set; } = string.Empty;
}
