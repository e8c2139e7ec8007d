/*
 * An Avalonia window that lists the Office add-ins for one host kind through OfficeAddinManager
 * and lets the user install one from a file, import those registered with Microsoft Office,
 * toggle, remove or pick one to launch. Each action that changes the set of add-ins calls
 * RefreshList, which rebinds the list and rewrites the banner. Row handlers find their add-in
 * through the control's Tag. Launching stores the entry and closes with true, while the close
 * button closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DaldeTix.Core.Addins;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

/// <summary>
/// Office アドイン (Web アドイン / VBA アドイン) を管理するダイアログ。
/// - Microsoft Office に登録済みのアドインを読み出し / 取り込み
/// - manifest.xml / .xlam / .dotm / .ppam ファイルを直接インストール
/// - インストール済みアドインの有効化 / 無効化 / 起動 / 削除
/// </summary>
public partial class AddinManagerDialog : Window
{
    private readonly OfficeHostKind _hostKind;
    /// <summary>
    /// Set while the list is rebound so that checkbox events raised by the new items do not write
    /// enabled state back to the manager.
    /// </summary>
    private bool _suppressToggle;

    public AddinManagerDialog()
        : this(OfficeHostKind.Unspecified)
    {
    }

    public AddinManagerDialog(OfficeHostKind hostKind)
    {
        InitializeComponent();
        MacDialogHelper.FitToWorkArea(this, 760, 520);
        _hostKind = hostKind;
        // Runs after _hostKind is assigned, because both the query and the banner text use it.
        RefreshList();
    }

    /// <summary>呼び出し側が「起動を要求されたアドイン」を取り出すためのプロパティ。</summary>
    public OfficeAddinEntry? SelectedToLaunch { get; private set; }

    private void RefreshList()
    {
        _suppressToggle = true;
        try
        {
            var addins = OfficeAddinManager.GetAddinsForHost(_hostKind);
            AddinsListControl.ItemsSource = addins;
            InfoBanner.Text = addins.Count > 0
                ? $"現在 {_hostKind} で利用可能なアドイン: {addins.Count} 件"
                : $"現在 {_hostKind} 向けの外部アドインは未登録です。「追加」または「MS Office 登録済みを取り込む」を押してね！";
        }
        finally
        {
            _suppressToggle = false;
        }
    }

    private async void OnInstallFileClick(object? sender, RoutedEventArgs e)
    {
        var paths = await MacDialogHelper.OpenFilesAsync(
            this, "Office アドインを選択", false,
            ("Office アドイン", new[] { "xml", "xlam", "dotm", "ppam", "xla" }),
            ("Web アドイン manifest.xml", new[] { "xml" }),
            ("VBA アドイン", new[] { "xlam", "dotm", "ppam", "xla" }));
        // An empty result ends the handler; only the first returned path is installed.
        if (paths.Count == 0) return;

        try
        {
            var added = OfficeAddinManager.InstallFromFile(paths[0]);
            RefreshList();
            // Written after RefreshList because RefreshList sets its own count text on the banner.
            InfoBanner.Text = $"アドインをインストールしました: {added.Name}";
        }
        catch (System.Exception ex)
        {
            await MacDialogHelper.ShowMessageAsync(
                this, "Office アドイン互換マネージャー",
                $"読み込みエラー:\n{ex.Message}",
                DialogButtonsKind.Ok, DialogIconKind.Error);
        }
    }

    private void OnDiscoverClick(object? sender, RoutedEventArgs e)
    {
        var count = OfficeAddinManager.DiscoverMicrosoftOfficeAddins();
        RefreshList();
        InfoBanner.Text = count > 0
            ? $"Microsoft Office から {count} 件のアドインを取り込みました！"
            : "Microsoft Office 側の登録済みアドインは見つかりませんでした（「ファイルから追加」で直接読み込めます）。";
    }

    private void OnToggleEnabled(object? sender, RoutedEventArgs e)
    {
        if (_suppressToggle) return;
        // The Tag holds the add-in id, and only a checked state enables it, so unchecked and null
        // both disable.
        if (sender is CheckBox cb && cb.Tag is string id)
        {
            OfficeAddinManager.SetEnabled(id, cb.IsChecked == true);
        }
    }

    private void OnLaunchClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is OfficeAddinEntry entry)
        {
            SelectedToLaunch = entry;
            // The true result tells the caller that SelectedToLaunch has been set.
            Close(true);
        }
    }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            OfficeAddinManager.Remove(id);
            RefreshList();
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close(false);
}
