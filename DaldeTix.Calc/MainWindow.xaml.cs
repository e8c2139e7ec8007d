/*
 * Hosts a workspace and loads files into it from a startup path, dropped files and the workspace's
 * own open requests, keeping the title in sync with its modified state. Drops and open requests
 * call ConfirmClose before LoadFile, and closing the window is cancelled when ConfirmClose returns
 * false.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DaldeTix.UI.Controls;

namespace DaldeTix.Calc;

public partial class MainWindow : Window
{
    public MainWindow() : this(null)
    {
    }

    public MainWindow(string? initialFilePath)
    {
        InitializeComponent();
        WindowBoundsHelper.FitToWorkArea(this, 1140, 640);

        Workspace.StateChanged += (_, _) => UpdateWindowTitle();
        Workspace.RequestOpenFile += (_, path) =>
        {
            // A missing path is rejected before ConfirmClose runs, so no discard prompt appears
            // for it.
            if (File.Exists(path) && Workspace.ConfirmClose())
            {
                Workspace.LoadFile(path);
            }
        };

        // 从资源管理器「打开方式」启动时，把目标文件直接装入工作区
        if (!string.IsNullOrWhiteSpace(initialFilePath) && File.Exists(initialFilePath))
        {
            Workspace.LoadFile(initialFilePath);
        }

        UpdateWindowTitle();
    }

    private void UpdateWindowTitle()
    {
        var dirty = Workspace.IsModified ? " *" : string.Empty;
        Title = $"{Workspace.DocumentTitle}{dirty} - JalraTia Excel v6.1";
    }

    private void OnWindowDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped path is loaded; ConfirmClose runs last, so only a non-empty file
        // drop can prompt.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0 && Workspace.ConfirmClose())
        {
            Workspace.LoadFile(paths[0]);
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
