namespace DaldeTix.UI.Workspaces;

/// <summary>
/// Word 文書表示モード。
/// </summary>
public enum WordViewModeKind
{
    /// <summary>
    /// PrintLayout is the first member, so it is the default value.
    /// </summary>
    PrintLayout,
    WebLayout,
    ReadMode,
    Draft
}

/// <summary>
/// PowerPoint 文書表示モード。
/// </summary>
public enum SlideViewModeKind
{
    /// <summary>
    /// Normal is the first member, so it is the default value.
    /// </summary>
    Normal,
    SlideSorter,
    NotesPage,
    ReadingView
}
