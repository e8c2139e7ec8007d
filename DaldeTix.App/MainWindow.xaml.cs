/*
 * Hosts a tabbed document window in which a home dashboard of recent files sits beside any number
 * of Word, Excel or slide workspace tabs. Every open document is a DocumentTabEntry in _tabs, and
 * _activeTab picks the one shown; null means the home dashboard. Every path that changes the
 * selection or the tab list ends in ShowActiveView, which swaps the presenter content and then
 * rebuilds the tab strip and window title. Files arriving from the command line, the open dialog,
 * the recent list, drag-and-drop or a workspace's own request all pass through OpenFileInNewTab,
 * which reuses an existing tab for a file already open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.UI.Controls;
using DaldeTix.UI.Workspaces;

namespace DaldeTix.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pairs a workspace's document interface with the same object as a UserControl, so one
        /// reference drives document logic and the other is placed in the presenter.
        /// </summary>
        private sealed class DocumentTabEntry
        {
            public IDocumentWorkspace Workspace { get; }
            public UserControl Control { get; }
            public DocumentTabEntry(IDocumentWorkspace ws, UserControl ctrl) { Workspace = ws; Control = ctrl; }
        }

        private readonly List<DocumentTabEntry> _tabs = new();
        /// <summary>
        /// Null selects the home dashboard; otherwise it always refers to an element of _tabs.
        /// </summary>
        private DocumentTabEntry? _activeTab;

        public MainWindow() : this(Array.Empty<string>()) { }

        public MainWindow(string[] args)
        {
            InitializeComponent();
            WindowBoundsHelper.FitToWorkArea(this, 1160, 640);

            RefreshRecentList();

            // Blank arguments and paths to missing files are skipped silently; each remaining path
            // opens in its own tab, in argument order.
            if (args != null)
            {
                foreach (var path in args)
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        OpenFileInNewTab(path);
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the recent-files store on every call and filters it by the search box text,
        /// matched case-insensitively against either the file name or the full path; for example,
        /// the query "rep" keeps an entry named "Report.docx". An empty or whitespace-only query
        /// shows the full list.
        /// </summary>
        private void RefreshRecentList()
        {
            var data = RecentFilesService.Load();
            var query = RecentSearchBox?.Text?.Trim() ?? string.Empty;

            var items = string.IsNullOrEmpty(query)
                ? data.RecentFiles
                : data.RecentFiles.Where(r => r.FileName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                              r.FilePath.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

            RecentFilesControl.ItemsSource = items;
        }

        private void OnRecentSearchChanged(object sender, TextChangedEventArgs e)
        {
            RefreshRecentList();
        }

        private void OnHomeTabClick(object sender, RoutedEventArgs e)
        {
            _activeTab = null;
            ShowActiveView();
        }

        private void OnPlusMenuClick(object sender, RoutedEventArgs e)
        {
            if (NewTabPlusBtn.ContextMenu != null)
            {
                // Anchoring the menu to the button makes it open at the button instead of at the
                // mouse position.
                NewTabPlusBtn.ContextMenu.PlacementTarget = NewTabPlusBtn;
                NewTabPlusBtn.ContextMenu.IsOpen = true;
            }
        }

        private void OnWordCardMouseUp(object sender, MouseButtonEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Word);
        private void OnExcelCardMouseUp(object sender, MouseButtonEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Excel);
        private void OnSlideCardMouseUp(object sender, MouseButtonEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Slide);
        private void OnNewWordMenu(object sender, RoutedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Word);
        private void OnNewExcelMenu(object sender, RoutedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Excel);
        private void OnNewSlideMenu(object sender, RoutedEventArgs e) => OpenNewWorkspaceTab(DocumentKind.Slide);

        private void OnOpenAnyFileMenu(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "対応するすべてのOfficeファイル (*.docx;*.docm;*.dotx;*.doc;*.rtf;*.jtd;*.jfw;*.xlsx;*.xlsm;*.xltx;*.xls;*.wk1;*.wk3;*.123;*.csv;*.pptx;*.pptm;*.potx;*.ppt)|*.docx;*.docm;*.dotx;*.doc;*.rtf;*.jtd;*.jtt;*.jfw;*.jsw;*.txt;*.xlsx;*.xlsm;*.xltx;*.xls;*.wk1;*.wk3;*.wk4;*.123;*.wks;*.csv;*.tsv;*.pptx;*.pptm;*.potx;*.ppt|すべて (*.*)|*.*",
                Multiselect = true,
                Title = "DaldeTix で開く"
            };

            if (dialog.ShowDialog() == true)
            {
                foreach (var path in dialog.FileNames)
                {
                    OpenFileInNewTab(path);
                }
            }
        }

        private void OnOpenRecentItem(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string filePath)
            {
                // A missing file produces only a warning; its entry stays in the recent list until
                // the user removes it.
                if (!File.Exists(filePath))
                {
                    MessageBox.Show($"ファイルが見つかりません:\n{filePath}", "DaldeTix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                OpenFileInNewTab(filePath);
            }
        }

        private void OnRemoveRecentItem(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string filePath)
            {
                RecentFilesService.RemoveRecent(filePath);
                RefreshRecentList();
            }
        }

        private void OnClearAllRecentClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("最近使用したファイルの履歴をすべて消去しますか？", "履歴の消去", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                RecentFilesService.ClearRecent();
                RefreshRecentList();
            }
        }

        private void OpenNewWorkspaceTab(DocumentKind kind)
        {
            // New documents start as empty workspaces with no file loaded, so no duplicate check
            // is made and no recent entry is refreshed.
            var entry = CreateEntry(kind);
            _tabs.Add(entry);
            _activeTab = entry;
            ShowActiveView();
        }

        /// <summary>
        /// A path that no longer exists is ignored without a message. The duplicate check compares
        /// against each workspace's current file path, ignoring case.
        /// </summary>
        public void OpenFileInNewTab(string filePath)
        {
            if (!File.Exists(filePath)) return;

            // Prevent duplicate tabs for the same file
            var existing = _tabs.FirstOrDefault(t => string.Equals(t.Workspace.CurrentFilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                _activeTab = existing;
                ShowActiveView();
                return;
            }

            // The extension-based kind decides which workspace control is built before the load is
            // attempted.
            var kind = RecentFilesService.DetectDocumentKind(filePath);
            var entry = CreateEntry(kind);

            // When the load fails, the new entry is simply dropped: it is neither added to _tabs
            // nor shown, and the current selection stays unchanged.
            if (entry.Workspace.LoadFile(filePath))
            {
                _tabs.Add(entry);
                _activeTab = entry;
                ShowActiveView();
                RefreshRecentList();
            }
        }

        /// <summary>
        /// Builds the workspace control for a kind, with any kind other than Excel or Slide falling
        /// back to Word. It then hooks the control's events back into this window.
        /// </summary>
        private DocumentTabEntry CreateEntry(DocumentKind kind)
        {
            UserControl rawControl = kind switch
            {
                DocumentKind.Excel => new ExcelWorkspaceControl(),
                DocumentKind.Slide => new SlideWorkspaceControl(),
                _ => new WordWorkspaceControl()
            };

            // Each workspace control must implement IDocumentWorkspace; otherwise this cast
            // throws.
            var ws = (IDocumentWorkspace)rawControl;
            var entry = new DocumentTabEntry(ws, rawControl);

            // Edits or saves inside a workspace change its title and modified flag, so both the
            // tab strip and the window title are redrawn.
            ws.StateChanged += (_, _) =>
            {
                RebuildTabStrip();
                UpdateWindowTitle();
            };

            // Files opened from inside a workspace go through the same duplicate check and tab
            // creation as every other open path.
            ws.RequestOpenFile += (_, path) =>
            {
                OpenFileInNewTab(path);
            };

            return entry;
        }

        /// <summary>
        /// Closing stops when the workspace declines, for example when the user cancels an
        /// unsaved-changes prompt. When the active tab closes, the tab to its left is selected.
        /// With tabs A, B and C, closing C (idx 2) leaves two tabs, and Clamp(1, 0, 1) selects B.
        /// Closing A (idx 0) clamps -1 to 0 and selects B, which is now first; closing the last
        /// remaining tab returns to home.
        /// </summary>
        private void CloseTab(DocumentTabEntry entry)
        {
            if (!entry.Workspace.ConfirmClose()) return;

            int idx = _tabs.IndexOf(entry);
            _tabs.Remove(entry);

            if (_activeTab == entry)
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
                HomeDashboardView.Visibility = Visibility.Visible;
                ActiveWorkspacePresenter.Visibility = Visibility.Collapsed;
                // Clearing Content detaches the previously shown workspace control from the visual
                // tree.
                ActiveWorkspacePresenter.Content = null;
                // The list is reloaded on returning home so files opened or saved in tabs show up.
                RefreshRecentList();
            }
            else
            {
                HomeDashboardView.Visibility = Visibility.Collapsed;
                ActiveWorkspacePresenter.Content = _activeTab.Control;
                ActiveWorkspacePresenter.Visibility = Visibility.Visible;
            }

            RebuildTabStrip();
            UpdateWindowTitle();
        }

        private void UpdateWindowTitle()
        {
            if (_activeTab == null)
            {
                Title = "DaldeTix Suite v6.1";
            }
            else
            {
                // An asterisk after the document title marks unsaved changes; the tab strip uses a
                // dot for the same state.
                var editMark = _activeTab.Workspace.IsModified ? " *" : string.Empty;
                Title = $"{_activeTab.Workspace.DocumentTitle}{editMark} - DaldeTix Suite v6.1";
            }
        }

        /// <summary>
        /// Discards and recreates every tab visual on each call instead of updating them in place.
        /// As a result, titles, modified markers and active highlighting always reflect current
        /// state, and each handler captures its own tab from the loop.
        /// </summary>
        private void RebuildTabStrip()
        {
            DocTabsPanel.Children.Clear();

            bool isHomeActive = _activeTab == null;
            HomeTabBtn.Background = isHomeActive
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 243, 243))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));
            HomeTabBtn.Foreground = isHomeActive
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59))
                : System.Windows.Media.Brushes.White;

            foreach (var tab in _tabs)
            {
                bool isActive = tab == _activeTab;

                // A one-letter badge and an accent colour identify the document kind on each tab.
                var (badge, accent) = tab.Workspace.Kind switch
                {
                    DocumentKind.Excel => ("X", "#107C41"),
                    DocumentKind.Slide => ("P", "#C43E1C"),
                    _ => ("W", "#185ABD")
                };

                var innerPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                innerPanel.Children.Add(new Border
                {
                    Width = 17, Height = 17, CornerRadius = new CornerRadius(3),
                    Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(accent)),
                    Margin = new Thickness(0, 0, 6, 0),
                    Child = new TextBlock { Text = badge, Foreground = System.Windows.Media.Brushes.White, FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                });

                var titleStr = tab.Workspace.DocumentTitle + (tab.Workspace.IsModified ? " ●" : string.Empty);
                innerPanel.Children.Add(new TextBlock
                {
                    Text = titleStr,
                    MaxWidth = 160,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = isActive ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39)) : System.Windows.Media.Brushes.White,
                    FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal
                });

                var closeBtn = new Button
                {
                    Content = "×",
                    Width = 18, Height = 18,
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = isActive ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                // The routed Click event is marked handled before the tab closes, so handlers on
                // enclosing elements do not also receive it.
                closeBtn.Click += (_, ev) => { ev.Handled = true; CloseTab(tab); };
                innerPanel.Children.Add(closeBtn);

                var tabBorder = new Border
                {
                    Background = isActive ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 243, 243)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)),
                    CornerRadius = new CornerRadius(6, 6, 0, 0),
                    Padding = new Thickness(10, 5, 8, 5),
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    Child = innerPanel
                };

                tabBorder.MouseLeftButtonUp += (_, _) => { _activeTab = tab; ShowActiveView(); };
                DocTabsPanel.Children.Add(tabBorder);
            }
        }

        private void OnWindowDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // GetData can return null even when the format is reported present; each dropped
                // path then goes through the existing-file and duplicate checks.
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    foreach (var f in files) OpenFileInNewTab(f);
                }
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so the window sees these shortcuts before the focused workspace
        /// control, and marking them handled keeps them from reaching it. The modifier test
        /// requires exactly Control, so combinations such as Ctrl+Shift+Tab do not match.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.W && _activeTab != null)
            {
                CloseTab(_activeTab);
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Tab && _tabs.Count > 0)
            {
                // From home, curr is -1, so the first tab is chosen. From the last of three tabs,
                // (2 + 1) % 3 = 0 wraps back to the first.
                int curr = _activeTab == null ? -1 : _tabs.IndexOf(_activeTab);
                _activeTab = _tabs[(curr + 1) % _tabs.Count];
                ShowActiveView();
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S && _activeTab != null)
            {
                _activeTab.Workspace.Save();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each tab is asked to confirm closing in order. The first refusal cancels the window
        /// close, and the tabs already confirmed stay open.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Iterating over a copy keeps the loop independent of any change to _tabs made during
            // the prompts.
            var tabsToCheck = _tabs.ToList();
            foreach (var tab in tabsToCheck)
            {
                // Each tab is brought into view before its prompt, so the user sees which document
                // the question is about.
                _activeTab = tab;
                ShowActiveView();
                if (!tab.Workspace.ConfirmClose())
                {
                    e.Cancel = true;
                    return;
                }
            }
        }
    }
}
