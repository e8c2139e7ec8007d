using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Export;
using DaldeTix.Core.Word.Fonts;
using DaldeTix.Core.Word.Forms;
using DaldeTix.Core.Word.Inspection;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Core.Word.Pagination;
using DaldeTix.Core.Word.Parsing;
using DaldeTix.Core.Word.Render;
using DaldeTix.Core.Word.Rendering;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class WordWorkspaceControl : UserControl, IDocumentWorkspace
{
    private sealed record OutlineItem(string Label, int BlockIndex)
    {
        public override string ToString() => Label;
    }
}
