/*
 * Hosts the workspace control and keeps the window title in step with its document name and
 * modified state. Files load from the command line, from workspace requests or by drag and drop,
 * and later loads and window closing first ask the workspace to confirm closing.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using DaldeTix.UI.Controls;
namespace DaldeTix.Slide;
public partial class MainWindow : Window
{
    public MainWindow() : this(null){}
    public MainWindow(string? initialFilePath)
    {
        InitializeComponent();
        WindowBoundsHelper.FitToWorkArea(this,1140,640);
        Workspace.StateChanged += (_,_)=>UpdateWindowTitle();
        Workspace.RequestOpenFile += (_,path)=>{if(File.Exists(path)&&Workspace.ConfirmClose()) Workspace.LoadFile(path);};
        // A blank or missing start-up path leaves the workspace empty, without confirmation.
        if(!string.IsNullOrWhiteSpace(initialFilePath)&&File.Exists(initialFilePath)) Workspace.LoadFile(initialFilePath);
        UpdateWindowTitle();
    }
    private void UpdateWindowTitle()=>Title=$"{Workspace.DocumentTitle}{(Workspace.IsModified?" *":string.Empty)} - JalraTia PowerPoint v6.1";
    /// <summary>
    /// Only the first dropped file is loaded.
    /// </summary>
    private void OnWindowDrop(object sender,DragEventArgs e){if(e.Data.GetDataPresent(DataFormats.FileDrop)&&e.Data.GetData(DataFormats.FileDrop) is string[] paths&&paths.Length>0&&Workspace.ConfirmClose()) Workspace.LoadFile(paths[0]);}
    /// <summary>
    /// Declining confirmation cancels closing and keeps the window open.
    /// </summary>
    private void OnWindowClosing(object sender,CancelEventArgs e){if(!Workspace.ConfirmClose()) e.Cancel=true;}
}
