/*
 * Common contract the UI uses for Excel, Word and PowerPoint workspaces, covering document
 * identity and modified state, load, save and close operations that return success flags, and
 * events for state changes and file-open requests.
 */
using System;
using DaldeTix.Core.Models;

namespace DaldeTix.UI.Workspaces;

/// <summary>
/// 文書ワークスペース共通インターフェース（Excel/Word/PowerPoint 共通）
/// </summary>
public interface IDocumentWorkspace
{
    DocumentKind Kind { get; }
    string DocumentTitle { get; }
    string? CurrentFilePath { get; }
    bool IsModified { get; }

    event EventHandler? StateChanged;
    event EventHandler<string>? RequestOpenFile;

    bool LoadFile(string filePath);
    bool Save();
    bool SaveAs();
    bool ConfirmClose();
    void NewDocument();
}
