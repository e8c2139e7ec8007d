/*
 * A backstage panel that shows the recent-files list from RecentFilesService and a document info
 * view, and turns its button clicks into events for the hosting window. Each command handler first
 * raises CloseBackstageRequested and then its specific request, so close handlers run before the
 * command handlers. Removing or clearing recent entries changes the stored list, then reloads it
 * with the cached path and stats so the info text stays the same.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DaldeTix.Core.Common;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

public partial class BackstageView : UserControl
{
    public event EventHandler? CloseBackstageRequested;
    public event EventHandler? NewRequested;
    public event EventHandler? OpenRequested;
    public event EventHandler<string>? OpenRecentRequested;
    public event EventHandler? SaveRequested;
    public event EventHandler? SaveAsRequested;
    public event EventHandler? PrintRequested;
    public event EventHandler? ExportRequested;

    /// <summary>
    /// These hold the last arguments given to RefreshRecentList, so reloads after a removal or
    /// clear reuse them instead of falling back to the empty defaults.
    /// </summary>
    private string _lastCurrentPath = string.Empty;
    private string _lastStatsSummary = string.Empty;

    public BackstageView()
    {
        InitializeComponent();
        // With the default empty arguments, the info panel shows the unsaved-document path text
        // and the no-details text until the host supplies real values.
        RefreshRecentList();
    }

    /// <summary>
    /// The recent list is reloaded from storage on every call, not cached, and each call switches
    /// the view back to the home panel.
    /// </summary>
    public void RefreshRecentList(string currentPath = "", string statsSummary = "")
    {
        _lastCurrentPath = currentPath;
        _lastStatsSummary = statsSummary;

        var settings = RecentFilesService.Load();
        RecentListControl.ItemsSource = settings.RecentFiles;

        // ドキュメント情報パネルの更新
        InfoPathText.Text = string.IsNullOrWhiteSpace(currentPath) ? "パス: （新規ドキュメント・未保存）" : $"パス: {currentPath}";
        // A whitespace-only summary counts as missing, just like an empty one.
        InfoStatsText.Text = string.IsNullOrWhiteSpace(statsSummary) ? "詳細情報なし" : statsSummary;

        // デフォルトでホーム画面を表示
        HomePanel.IsVisible = true;
        InfoPanel.IsVisible = false;
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnShowHome(object? sender, RoutedEventArgs e)
    {
        HeaderTitle.Text = "ホーム / 最近使ったファイル";
        HomePanel.IsVisible = true;
        InfoPanel.IsVisible = false;
    }

    private void OnShowInfo(object? sender, RoutedEventArgs e)
    {
        HeaderTitle.Text = "文書情報";
        HomePanel.IsVisible = false;
        InfoPanel.IsVisible = true;
    }

    private void OnNewClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
        NewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
        SaveRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSaveAsClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
        SaveAsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
        PrintRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnExportClick(object? sender, RoutedEventArgs e)
    {
        CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
        ExportRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnOpenRecentItemClick(object? sender, RoutedEventArgs e)
    {
        // The Tag carries the recent item's file path; a sender without a string Tag raises
        // neither event.
        if (sender is Button btn && btn.Tag is string path)
        {
            CloseBackstageRequested?.Invoke(this, EventArgs.Empty);
            OpenRecentRequested?.Invoke(this, path);
        }
    }

    private void OnRemoveRecentItemClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
        {
            RecentFilesService.RemoveRecent(path);
            // Reusing the cached values keeps the info panel text, though this call also switches
            // back to the home panel.
            RefreshRecentList(_lastCurrentPath, _lastStatsSummary);
        }
    }

    private async void OnClearAllRecentClick(object? sender, RoutedEventArgs e)
    {
        var result = await MacDialogHelper.ShowMessageAsync(
            this,
            "履歴の消去",
            "最近使用したファイルの履歴をすべて消去しますか？",
            DialogButtonsKind.YesNo,
            DialogIconKind.Question);

        // Only an explicit Yes clears the history; any other result leaves the stored list and the
        // view untouched.
        if (result == DialogResultKind.Yes)
        {
            RecentFilesService.ClearRecent();
            RefreshRecentList(_lastCurrentPath, _lastStatsSummary);
        }
    }
}
