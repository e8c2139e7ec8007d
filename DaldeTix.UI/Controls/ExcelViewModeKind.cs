namespace DaldeTix.UI.Controls;

/// <summary>
/// Excel 文書表示モード。
/// </summary>
public enum ExcelViewModeKind
{
    /// <summary>
    /// Normal is the first member, so default(ExcelViewModeKind) is Normal.
    /// </summary>
    Normal,
    PageLayout,
    PageBreakPreview
}
