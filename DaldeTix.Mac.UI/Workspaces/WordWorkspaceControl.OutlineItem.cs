/*
 * Declares the Word workspace's outline entry, which pairs a display label with a block index.
 */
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
using DaldeTix.Core.Word.Layout;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class WordWorkspaceControl : UserControl, IDocumentWorkspace
{
    private sealed record OutlineItem(string Label, int BlockIndex)
    {
        /// <summary>
        /// Returning only Label makes controls that call ToString show just the label.
        /// </summary>
        public override string ToString() => Label;
    }
}
