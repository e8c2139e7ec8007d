/*
 * Hosts a workspace in a window whose title shows the document name plus " *" while there are
 * unsaved changes. Files come from the command line, drag-and-drop or the workspace's own open
 * requests. Dropped or requested files, and closing the window, first call Workspace.ConfirmClose
 * and go ahead only when it returns true.
 */
using DaldeTix.UI.Controls;
using DaldeTix.UI.Workspaces;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace DaldeTix.Writer;
public partial class MainWindow : Window
{
    public MainWindow() : this(null) { }

    public MainWindow(string? initialFilePath)
    {
        InitializeComponent();
        WindowBoundsHelper.FitToWorkArea(this, 1120, 640);
        Workspace.StateChanged += (_, _) => UpdateWindowTitle();
        Workspace.RequestOpenFile += (_, path) =>
        {
            // Existence is checked first, so a missing path never asks the user to discard
            // changes.
            if (File.Exists(path) && Workspace.ConfirmClose())
            {
                Workspace.LoadFile(path);
            }
        };

        if (!string.IsNullOrWhiteSpace(initialFilePath) && File.Exists(initialFilePath))
        {
            Workspace.LoadFile(initialFilePath);
        }
        // Sets the title once even when no file was loaded.
        UpdateWindowTitle();
    }

    private void UpdateWindowTitle()
    {
        var marker = Workspace.IsModified ? " *" : string.Empty;
        Title = $"{Workspace.DocumentTitle}{marker} - JalraTia Word v6.1";
    }

    private void OnWindowDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files &&
            Workspace.ConfirmClose())
        {
            // Only the first dropped file is opened, and without an existence check.
            Workspace.LoadFile(files[0]);
        }
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        if (!Workspace.ConfirmClose())
        {
            e.Cancel = true;
        }
    }
}
