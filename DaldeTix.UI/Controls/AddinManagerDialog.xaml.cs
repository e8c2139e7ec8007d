/*
 * Lists the add-ins registered for one Office host kind and lets the user install one from a file,
 * import those registered with Microsoft Office, enable or disable, remove, or pick one to launch.
 * Each change goes through OfficeAddinManager and is followed by RefreshList, which rebinds the
 * list and rewrites InfoBanner. Handlers that report a result therefore set the banner after
 * refreshing. Picking an entry stores it in SelectedToLaunch and closes the dialog with a true
 * result for the caller to read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DaldeTix.Core.Addins;

namespace DaldeTix.UI.Controls;

public partial class AddinManagerDialog : Window
{
    private readonly OfficeHostKind _hostKind;
    /// <summary>
    /// While true, OnToggleEnabled ignores checkbox events, so rebinding the list in RefreshList
    /// does not write enabled states back to the manager.
    /// </summary>
    private bool _suppressToggle;

    public OfficeAddinEntry? SelectedToLaunch { get; private set; }

    public AddinManagerDialog(OfficeHostKind hostKind)
    {
        InitializeComponent();
        WindowBoundsHelper.FitToWorkArea(this, 760, 520);
        _hostKind = hostKind;
        RefreshList();
    }

    private void RefreshList()
    {
        _suppressToggle = true;
        try
        {
            var entries = OfficeAddinManager.GetAddinsForHost(_hostKind, false);
            AddinsListControl.ItemsSource = entries;
            InfoBanner.Text = entries.Count > 0
                ? $"現在 {_hostKind} で利用可能なアドイン: {entries.Count} 件"
                : $"現在 {_hostKind} 向けの外部アドインは未登録です。「追加」または「MS Office 登録済みを取り込む」を押してね！";
        }
        finally
        {
            // Cleared in finally so that a failing load does not leave every later toggle ignored.
            _suppressToggle = false;
        }
    }

    private void OnInstallFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Office アドイン (*.xml;*.xlam;*.dotm;*.ppam;*.xla)|*.xml;*.xlam;*.dotm;*.ppam;*.xla|Web アドイン manifest.xml (*.xml)|*.xml|VBA アドイン (*.xlam;*.dotm;*.ppam;*.xla)|*.xlam;*.dotm;*.ppam;*.xla"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            var entry = OfficeAddinManager.InstallFromFile(dialog.FileName, false);
            RefreshList();
            // Set after RefreshList because RefreshList overwrites the banner with its count text.
            InfoBanner.Text = "アドインをインストールしました: " + entry.Name;
        }
        catch (Exception ex)
        {
            // Failures from installing or refreshing are only shown in a message box, and the
            // dialog stays open.
            System.Windows.MessageBox.Show("読み込みエラー:\n" + ex.Message, "Office アドイン互換マネージャー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnDiscoverClick(object sender, RoutedEventArgs e)
    {
        var count = OfficeAddinManager.DiscoverMicrosoftOfficeAddins();
        RefreshList();
        InfoBanner.Text = count > 0
            ? $"Microsoft Office から {count} 件のアドインを取り込みました！"
            : "Microsoft Office 側の登録済みアドインは見つかりませんでした（「ファイルから追加」で直接読み込めます）。";
    }

    private void OnToggleEnabled(object sender, RoutedEventArgs e)
    {
        if (_suppressToggle)
        {
            return;
        }
        if (sender is CheckBox checkBox && checkBox.Tag is string id)
        {
            // An indeterminate checkbox, where IsChecked is null, counts as disabled.
            OfficeAddinManager.SetEnabled(id, checkBox.IsChecked == true);
        }
    }

    private void OnLaunchClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is OfficeAddinEntry entry)
        {
            SelectedToLaunch = entry;
            // Setting DialogResult closes the modal dialog, and the code that called ShowDialog
            // then reads SelectedToLaunch.
            DialogResult = true;
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            OfficeAddinManager.Remove(id);
            RefreshList();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Closes with false and leaves SelectedToLaunch null, so nothing is launched afterwards.
        DialogResult = false;
    }
}
