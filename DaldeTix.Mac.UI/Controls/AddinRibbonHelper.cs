/*
 * Builds the add-in ribbon's buttons on a StackPanel and runs the add-in the user picks.
 * PopulateButtons clears the panel, loads the enabled add-ins for the given host, and adds one
 * button per command, or one per add-in that has no commands; each click hands the entry and
 * command to the caller's onLaunch. TryRunVbaAddinAsync extracts VBA modules from the add-in's
 * source file and passes them to the caller's execute, showing a message dialog when there are
 * none or when execute throws. OpenManagerAsync shows the manager dialog modally, then refreshes
 * the buttons, then launches any add-in the dialog selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DaldeTix.Core.Addins;
using DaldeTix.Core.VBA;
using DaldeTix.Mac.UI.Platform;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Controls;

/// <summary>
/// 各 Office アプリの「アドイン」リボンタブにボタン群を描画し、
/// 有効化済みのアドインをクリックすると実行する共通ヘルパー。
/// </summary>
public static class AddinRibbonHelper
{
    /// <summary>
    /// 指定 panel に対し、enabled なアドインボタンを再描画する。
    /// panel が null の場合は何もしない。
    /// </summary>
    public static void PopulateButtons(
        global::Avalonia.Controls.StackPanel? panel,
        DaldeTix.Core.Addins.OfficeHostKind host,
        Action<OfficeAddinEntry, OfficeAddinCommandModel?> onLaunch)
    {
        if (panel == null) return;
        // Clearing first means each call replaces the existing buttons instead of appending to
        // them.
        panel.Children.Clear();

        var installed = OfficeAddinManager.GetAddinsForHost(host, enabledOnly: true);
        // With no enabled add-ins, a grey hint text stands in for buttons and nothing else is
        // added.
        if (installed.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "「アドインの管理...」から追加またはOffice取込できます",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
            return;
        }

        foreach (var entry in installed)
        {
            AddEntryButtons(panel, entry, onLaunch);
        }
    }

    private static void AddEntryButtons(
        global::Avalonia.Controls.StackPanel panel,
        OfficeAddinEntry entry,
        Action<OfficeAddinEntry, OfficeAddinCommandModel?> onLaunch)
    {
        // An add-in with no commands gets a single button named after it, and onLaunch receives
        // null as the command.
        if (entry.Commands.Count == 0)
        {
            panel.Children.Add(CreateRibbonButton(entry.Name, entry.Description, () => onLaunch(entry, null)));
            return;
        }

        foreach (var cmd in entry.Commands)
        {
            // A blank label or tooltip falls back to the add-in name, so every command button
            // still shows text.
            var text = string.IsNullOrWhiteSpace(cmd.Label) ? entry.Name : cmd.Label;
            var tip = string.IsNullOrWhiteSpace(cmd.Tooltip) ? entry.Name : cmd.Tooltip;
            // Each click handler keeps its own command, so a click launches the command its button
            // was built for.
            var capturedCmd = cmd;
            panel.Children.Add(CreateRibbonButton(text, tip, () => onLaunch(entry, capturedCmd)));
        }
    }

    private static global::Avalonia.Controls.Button CreateRibbonButton(string label, string tooltip, Action onClick)
    {
        var btn = new global::Avalonia.Controls.Button
        {
            Content = label,
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        btn.Classes.Add("ribbon-btn");
        // A blank tooltip falls back to the label; for example, an add-in with an empty
        // Description shows its name as the tip.
        ToolTip.SetTip(btn, string.IsNullOrWhiteSpace(tooltip) ? label : tooltip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// 指定アドインのファイルから VBA モジュールを抽出し、呼び出し側の execute ハンドラを実行する。
    /// モジュールが含まれていない場合はメッセージを表示してスキップする。
    /// </summary>
    public static async Task<bool> TryRunVbaAddinAsync(Visual? ownerHost, OfficeAddinEntry entry, Action<List<VbaModuleModel>> execute)
    {
        var modules = OfficeAddinManager.ExtractVbaModulesFromFile(entry.SourcePath);
        // When the file yields no modules, execute is never called and the result is false.
        if (modules.Count == 0)
        {
            await MacDialogHelper.ShowMessageAsync(ownerHost,
                "Office アドイン",
                $"アドイン「{entry.Name}」内に実行可能なマクロモジュールが見つかりませんでした。\n(ワークシート関数/UDFアドインの場合は数式から直接利用できます)",
                DialogButtonsKind.Ok, DialogIconKind.Info);
            return false;
        }

        try
        {
            // Exceptions thrown by execute become an error dialog and a false result instead of
            // propagating.
            execute(modules);
            return true;
        }
        catch (Exception ex)
        {
            await MacDialogHelper.ShowMessageAsync(ownerHost,
                "Office アドイン",
                $"VBA アドイン実行エラー:\n{ex.Message}",
                DialogButtonsKind.Ok, DialogIconKind.Error);
            return false;
        }
    }

    /// <summary>
    /// アドイン管理ダイアログを開く。呼び出し元の panel をリフレッシュする Action を受ける。
    /// </summary>
    public static async Task OpenManagerAsync(
        Visual? ownerHost,
        DaldeTix.Core.Addins.OfficeHostKind host,
        Action refreshButtons,
        Func<OfficeAddinEntry, Task> onLaunch)
    {
        var topLevel = global::Avalonia.Controls.TopLevel.GetTopLevel(ownerHost);
        // Without a Window as top level, the method returns without showing the dialog, refreshing
        // or launching.
        if (topLevel is not Window win) return;

        var dlg = new AddinManagerDialog(host);
        await dlg.ShowDialog(win);

        // The refresh runs whether or not anything was selected, so changes made in the dialog
        // show on the ribbon.
        refreshButtons();

        // Launching comes after the refresh, so the panel is already current when the add-in runs.
        if (dlg.SelectedToLaunch != null)
        {
            await onLaunch(dlg.SelectedToLaunch);
        }
    }
}
