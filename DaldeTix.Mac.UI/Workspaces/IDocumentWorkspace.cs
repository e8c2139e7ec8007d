using DaldeTix.Core.Models;
using System;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Workspaces;

/// <summary>
/// Shared contract for an open document, through which callers load, save, close or start a new
/// one.
/// </summary>
public interface IDocumentWorkspace
{
    DocumentKind Kind { get; }
    string DocumentTitle { get; }
    string CurrentFilePath { get; }
    bool IsModified { get; }

    /// <summary>
    /// This event carries no data, so listeners must re-read the properties above.
    /// </summary>
    event EventHandler? StateChanged;
    event EventHandler<string>? RequestOpenFile;

    /// <summary>Load a file from the path. Returns true on success.</summary>
    bool LoadFile(string filePath);

    /// <summary>Save to current path. Returns false if no path set (shows Save As instead).</summary>
    Task<bool> SaveAsync();

    /// <summary>Save As — show native save dialog and save. Returns true on success.</summary>
    Task<bool> SaveAsAsync();

    /// <summary>Confirm close — if modified, show unsaved changes dialog. Returns true if safe to close.</summary>
    Task<bool> ConfirmCloseAsync();

    /// <summary>Create a new empty document.</summary>
    Task NewDocumentAsync();
}

/// <summary>
/// PrintLayout and Normal come first, so each is its enum's default value.
/// </summary>
public enum WordViewModeKind { PrintLayout, WebLayout, ReadMode, Draft }
public enum SlideViewModeKind { Normal, SlideSorter, NotesPage, ReadingView }
