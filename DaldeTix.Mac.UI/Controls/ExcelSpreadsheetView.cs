/*
 * Names three spreadsheet view modes; Normal is declared first, so it has value zero and is the
 * enum's default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DaldeTix.Core.Models;
using DaldeTix.Mac.UI.Workspaces;

namespace DaldeTix.Mac.UI.Controls;

public enum ExcelViewModeKind
{
    Normal,
    PageLayout,
    PageBreakPreview
}
