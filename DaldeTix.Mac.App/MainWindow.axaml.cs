/*
 * Hosts a home dashboard and a strip of document tabs, each pairing a document workspace with the
 * control that shows it. Every view switch sets _activeTab (null means home) and then calls
 * ShowActiveView, which swaps the presenter content and rebuilds the tab strip and window title.
 * New and opened documents both go through CreateEntry, which feeds workspace state changes back
 * into the strip and title and sends workspace open requests to OpenFileInNewTab. Closing a tab
 * asks its workspace to confirm first. Closing the window while any tab is modified is cancelled,
 * and it is repeated only after every tab confirms.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Mac.UI.Platform;
using DaldeTix.Mac.UI.Workspaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DaldeTix.Mac.App;
public partial class MainWindow : Window
{
    // アクティブなドキュメントタブエントリー構造体
    private sealed class DocumentTabEntry
    {
        public IDocumentWorkspace Workspace { get; }
        public UserControl Control { get; }
        /// <summary>
        /// CreateEntry passes the same control instance as both arguments: Workspace is its
        /// interface view for document operations, and Control is what the presenter displays.
        /// </summary>
        public DocumentTabEntry(IDocumentWorkspace ws, UserControl ctrl)
        { Workspace = ws; Control = ctrl; }
    }

    /// <summary>
    /// List order is tab-strip order, and the Ctrl+Tab cycling and the neighbour chosen after a
    /// close both rely on these indexes.
    /// </summary>
    private readonly List<DocumentTabEntry> _tabs = new();
    private DocumentTabEntry? _activeTab;     // ← Home画面の場合は null
    /// <summary>
    /// Set only after every tab has confirmed, so the second Close call passes through OnClosing
    /// instead of being cancelled again.
    /// </summary>
    private bool _closingConfirmed = false;

    public MainWindow() : this(Array.Empty<string>()) { }

    public MainWindow(string[] args)
    {
        InitializeComponent();

        MacDialogHelper.FitToWorkArea(this, 1160, 640);

        RefreshRecentList();

        AddHandler(DragDrop.DropEvent, OnWindowDrop);
        // Tunnel routing lets the window see key presses before the focused workspace control
        // does, so the shortcuts still work while an editor has focus.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

        if (args != null)
        {
            foreach (var arg in args)
            {
                // Blank arguments and paths that do not exist are dropped silently. Each remaining
                // path gets its own Opened handler, and because the foreach variable is fresh on
                // each iteration, each handler opens its own file.
                if (!string.IsNullOrWhiteSpace(arg) && File.Exists(arg))
                    Opened += (_, _) => OpenFileInNewTab(arg); // 読み込みエラーを出せるよう、ウィンドウが開いてから開く
            }
        }
    }

    public void TriggerOpenFilePicker()
    {
        // Reuses the menu handler so the picker gets the same extension filter; the handler
        // ignores its event arguments.
        OnOpenAnyFileMenu(this, new RoutedEventArgs());
    }

    public void TriggerCloseActiveTab()
    {
        // On the home screen there is no tab, so nothing is closed.
        if (_activeTab != null)
            CloseTabAsync(_activeTab);
    }

    private void RefreshRecentList()
    {
        // Reads the stored list again on every call, so additions and removals made elsewhere
        // appear after any refresh.
        var recentFiles = RecentFilesService.Load().RecentFiles;
        var query = RecentSearchBox?.Text?.Trim() ?? string.Empty;

        // An empty or whitespace-only query shows the full list; otherwise the entries are
        // filtered by a case-insensitive substring match on the file name or path, so "rep"
        // matches "Report.docx".
        RecentFilesControl.ItemsSource = string.IsNullOrEmpty(query)
            ? recentFiles
            : recentFiles.Where(r => r.FileName.Contains(query, StringComparison.OrdinalIgnoreCase) || r.FilePath.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void OnRecentSearchChanged(object? sender, TextChangedEventArgs e)
    {
        RefreshRecentList();
    }

    // ==========================================================
    // ホーム画面カードクリックイベントハンドラ
    // ==========================================================
    private void OnHomeTabClick(object? sender, RoutedEventArgs e)
    {
        // Null selects the home dashboard; no tab is closed.
        _activeTab = null;
        ShowActiveView();
    }

    private void OnWordCardPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Word);
    private void OnExcelCardPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Excel);
    private void OnSlideCardPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.PowerPoint);
    // ==========================================================

    private void OnNewWordMenu(object? sender, RoutedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Word);
    private void OnNewExcelMenu(object? sender, RoutedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Excel);
    private void OnNewSlideMenu(object? sender, RoutedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.PowerPoint);

    private async void OnOpenAnyFileMenu(object? sender, RoutedEventArgs e)
    {
        // There is a single filter entry that covers every supported Word, spreadsheet and slide
        // extension.
        var filter = new[]
        {
            ("対応するすべてのOfficeファイル", new[] {
                "docx", "docm", "dotx", "doc", "rtf", "jtd", "jtt", "jfw", "jsw", "txt",
                "xlsx", "xlsm", "xltx", "xls", "wk1", "wk3", "wk4", "123", "wks", "csv", "tsv",
                "pptx", "pptm", "potx", "ppt"
            })
        };
        var files = await MacDialogHelper.OpenFilesAsync(this, "DaldeTix で開く", true, filter);
        // Each chosen path gets its own tab, and a path that is already open only re-activates its
        // tab.
        foreach (var file in files)
        {
            OpenFileInNewTab(file);
        }
    }

    private async void OnOpenRecentItem(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the entry's path. A missing file gets a message here, because
        // OpenFileInNewTab would ignore it without any feedback.
        if (sender is Button btn && btn.Tag is string filePath)
        {
            if (!File.Exists(filePath))
            {
                await MacDialogHelper.ShowMessageAsync(this, "DaldeTix", $"ファイルが見つかりません:\n{filePath}");
                return;
            }
            OpenFileInNewTab(filePath);
        }
    }

    private void OnRemoveRecentItem(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string filePath)
        {
            Core.Common.RecentFilesService.RemoveRecent(filePath);
            RefreshRecentList();
        }
    }

    private async void OnClearAllRecentClick(object? sender, RoutedEventArgs e)
    {
        var result = await MacDialogHelper.ShowMessageAsync(this, "履歴の消去", "最近使用したファイルの履歴をすべて消去しますか？",
            Mac.UI.Platform.DialogButtonsKind.OkCancel, Mac.UI.Platform.DialogIconKind.Question);

        // Any answer other than Ok leaves the history untouched.
        if (result != DialogResultKind.Ok)
        {
            return;
        }

        Core.Common.RecentFilesService.ClearRecent();
        RefreshRecentList();
    }

    /// <summary>
    /// The workspace starts empty because LoadFile is never called, so it has no file path to match
    /// later duplicate checks.
    /// </summary>
    private void OpenNewWorkspaceTab(DocumentKind kind)
    {
        var entry = CreateEntry(kind);
        _tabs.Add(entry);
        _activeTab = entry;
        ShowActiveView();
    }

    public void OpenFileInNewTab(string filePath)
    {
        // Missing paths are ignored without a message.
        if (!File.Exists(filePath)) return;

        // The path comparison ignores case, so "/Docs/a.docx" and "/docs/A.docx" resolve to the
        // same tab.
        var existing = _tabs.FirstOrDefault(t =>
            string.Equals(t.Workspace.CurrentFilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            _activeTab = existing;
            ShowActiveView();
            return;
        }

        var kind = Core.Common.RecentFilesService.DetectDocumentKind(filePath);
        var entry = CreateEntry(kind);

        // If loading fails, the new entry is dropped and no tab or view change happens.
        if (entry.Workspace.LoadFile(filePath))
        {
            _tabs.Add(entry);
            _activeTab = entry;
            ShowActiveView();
            // Refreshes the home list after a successful load so it reflects the stored recent
            // files.
            RefreshRecentList();
        }
    }

    private DocumentTabEntry CreateEntry(DocumentKind kind)
    {
        // Any kind other than Excel or PowerPoint falls back to the Word workspace.
        UserControl ctrl = kind switch
        {
            DocumentKind.Excel => new ExcelWorkspaceControl(),
            DocumentKind.PowerPoint => new SlideWorkspaceControl(),
            _ => new WordWorkspaceControl()
        };

        // Each control created above must implement IDocumentWorkspace, or this cast throws.
        var ws = (IDocumentWorkspace)ctrl;
        var entry = new DocumentTabEntry(ws, ctrl);

        // イベントハンドラ割り当て
        ws.StateChanged += (_, _) =>
        {
            // Any state change, such as the modified flag or the title, redraws the whole strip
            // and window title.
            RebuildTabStrip();
            UpdateWindowTitle();
        };
        // Open requests from inside a workspace follow the same path as the menus, including
        // re-activating a tab that is already open.
        ws.RequestOpenFile += (_, path) => OpenFileInNewTab(path);

        return entry;
    }

    private async Task CloseTabAsync(DocumentTabEntry entry)
    {
        // 未保存の確認はウィンドウに接続されたコントロールからしか出せないので、先にそのタブを表示する
        if (entry.Workspace.IsModified) { _activeTab = entry; ShowActiveView(); }
        // If the workspace declines, the tab stays open; if it was switched to for the prompt, it
        // also stays active.
        if (!await entry.Workspace.ConfirmCloseAsync())
            return;

        // The index is captured before removal to pick a neighbour. With four tabs, closing the
        // active one at index 2 activates new index 1, the tab to its left. Closing index 0
        // activates the new index 0. Closing the only tab returns to home.
        int idx = _tabs.IndexOf(entry);
        _tabs.Remove(entry);

        // Closing an inactive tab keeps the current selection.
        if (ReferenceEquals(_activeTab, entry))
        {
            _activeTab = _tabs.Count > 0 ? _tabs[Math.Clamp(idx - 1, 0, _tabs.Count - 1)] : null;
        }

        ShowActiveView();
        RefreshRecentList();
    }

    private void ShowActiveView()
    {
        if (_activeTab == null)
        {
            HomeDashboardView.IsVisible = true;
            ActiveWorkspacePresenter.IsVisible = false;
            // Clearing the content detaches the last workspace control while home is shown.
            ActiveWorkspacePresenter.Content = null;
            RefreshRecentList();
        }
        else
        {
            HomeDashboardView.IsVisible = false;
            ActiveWorkspacePresenter.Content = _activeTab.Control;
            ActiveWorkspacePresenter.IsVisible = true;
        }

        // Runs in both branches so the highlight and title always match the new selection.
        RebuildTabStrip();
        UpdateWindowTitle();
    }

    private void UpdateWindowTitle()
    {
        if (_activeTab == null)
        {
            Title = "DaldeTix Suite v6.1";
            return;
        }
        // A modified document gets " *" in the window title, while its tab shows " ●".
        string modMark = _activeTab.Workspace.IsModified ? " *" : string.Empty;
        Title = $"{_activeTab.Workspace.DocumentTitle}{modMark} - DaldeTix Suite v6.1";
    }

    private void RebuildTabStrip()
    {
        // The strip is rebuilt from scratch on every call, with new controls and handlers for each
        // tab; the old ones are discarded along with the cleared children.
        DocTabsPanel.Children.Clear();

        // 1. ホームタブ
        bool isHomeActive = _activeTab == null;
        // The home button uses the same two background colours as the document tabs for its active
        // and inactive states.
        HomeTabBtn.Background = isHomeActive ? new SolidColorBrush(Color.FromRgb(243, 243, 243)) : new SolidColorBrush(Color.FromRgb(51, 65, 85));
        HomeTabBtn.Foreground = isHomeActive ? new SolidColorBrush(Color.FromRgb(30, 41, 59)) : Brushes.White;

        // 2. 開いているドキュメントタブ
        foreach (var tab in _tabs)
        {
            bool isActive = ReferenceEquals(tab, _activeTab);
            // Each kind maps to a letter and a hex badge colour, with Word as the default.
            var (iconChar, iconBg) = tab.Workspace.Kind switch
            {
                DocumentKind.Excel => ("X", "#107C41"),
                DocumentKind.PowerPoint => ("P", "#C43E1C"),
                _ => ("W", "#185ABD")
            };

            var tabHeader = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            tabHeader.Children.Add(new Avalonia.Controls.Border
            {
                Width = 17, Height = 17, CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.Parse(iconBg)),
                Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock { Text = iconChar, Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeight.Bold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            });
            
            // Titles wider than 160 are cut with an ellipsis by the TextBlock below.
            var titleDisplay = tab.Workspace.DocumentTitle + (tab.Workspace.IsModified ? " ●" : string.Empty);
            tabHeader.Children.Add(new TextBlock {
                Text = titleDisplay,
                MaxWidth = 160,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = isActive ? new SolidColorBrush(Color.FromRgb(17, 24, 39)) : Brushes.White,
                FontWeight = isActive ? FontWeight.SemiBold : FontWeight.Normal
            });

            var closeButton = new Button
            {
                Content = "×",
                Width = 18, Height = 18, Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(0), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Background = Brushes.Transparent,
                Foreground = isActive ? new SolidColorBrush(Color.FromRgb(107, 114, 128)) : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(0),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            // Marking the click handled keeps it from bubbling further. The lambda captures this
            // iteration's tab, so each button closes its own tab.
            closeButton.Click += async (_, ev) => { ev.Handled = true; await CloseTabAsync(tab); };
            tabHeader.Children.Add(closeButton);

            var border = new Avalonia.Controls.Border
            {
                Background = isActive ? new SolidColorBrush(Color.FromRgb(243, 243, 243)) : new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
                Padding = new Thickness(10, 5, 8, 5),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Child = tabHeader
            };

            // Pressing anywhere on the tab body activates that tab.
            border.PointerPressed += (_, _) =>
            {
                _activeTab = tab;
                ShowActiveView();
            };
            DocTabsPanel.Children.Add(border);
        }
    }

    // ==========================================================
    // Global ドラッグ＆ドロップ / キーボードショートカット
    // ==========================================================
    private void OnWindowDrop(object? sender, DragEventArgs e)
    {
        // Drags that carry no files yield null, and items without a local path are skipped.
        var files = e.Data.GetFiles();
        if (files == null) return;
        foreach (var item in files)
        {
            var path = item.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                OpenFileInNewTab(path);
            }
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Either Control or Meta counts as the modifier for W, S and O, while the tab-cycling
        // branch below checks Control alone.
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

        // Ctrl+W: タブを閉じる
        if (ctrl && e.Key == Key.W)
        {
            // On the home screen Ctrl+W is left unhandled and passes on.
            if (_activeTab != null)
            {
                CloseTabAsync(_activeTab);
                e.Handled = true;
            }
        }
        // Ctrl+Tab: タブを切り替える
        else if ((e.KeyModifiers & KeyModifiers.Control) != 0 && e.Key == Key.Tab)
        {
            if (_tabs.Count > 0)
            {
                int currentIdx = _activeTab == null ? -1 : _tabs.IndexOf(_activeTab);
                // From home the index is -1, so cycling starts at tab 0. With three tabs, active
                // index 2 wraps to (2+1)%3 = 0.
                int nextIdx = (currentIdx + 1) % _tabs.Count;
                _activeTab = _tabs[nextIdx];
                ShowActiveView();
                e.Handled = true;
            }
        }
        // Ctrl+S: 上書き保存
        else if (ctrl && e.Key == Key.S)
        {
            if (_activeTab != null)
            {
                // The save is started without awaiting it, so the key handler returns immediately.
                _ = _activeTab.Workspace.SaveAsync();
                e.Handled = true;
            }
        }
        // Ctrl+O: ファイルを開く
        else if (ctrl && e.Key == Key.O)
        {
            OnOpenAnyFileMenu(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The window closes normally if closing was already confirmed or no tab has unsaved
        // changes.
        if (_closingConfirmed || !_tabs.Any(t => t.Workspace.IsModified))
            return;
        // OnClosing cannot await a prompt, so the close is cancelled and the confirmation runs
        // separately, calling Close again at the end.
        e.Cancel = true;
        _ = ConfirmCloseAllAndExitAsync();
    }

    private async Task ConfirmCloseAllAndExitAsync()
    {
        // 編集中の文書を上から順に確認する。いずれかがキャンセルされたら終了中止。
        foreach (var tab in _tabs.ToList())
        {
            _activeTab = tab;
            ShowActiveView();
            if (!await tab.Workspace.ConfirmCloseAsync())
                return;
        }

        // The tabs are not removed; the flag alone lets the following Close through OnClosing.
        _closingConfirmed = true;
        Close();
    }
}
