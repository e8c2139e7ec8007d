/*
 * Builds the ribbon buttons for a host's add-ins, runs an add-in's VBA modules, and opens
 * AddinManagerDialog. PopulateButtons clears the panel and adds one button per command of each
 * add-in, or a single button for an add-in without commands. Each button calls onLaunch with its
 * entry and command. OpenManagerAsync shows the dialog modally, rebuilds the buttons through
 * refreshButtons, and then awaits the launch of any add-in chosen there. TryRunVbaAddin reports
 * both the no-modules case and execution failures in a message box before returning false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DaldeTix.Core.Addins;
using DaldeTix.Core.VBA;

namespace DaldeTix.UI.Controls;

public static class AddinRibbonHelper
{
    public static void PopulateButtons(
        StackPanel? panel,
        OfficeHostKind host,
        Style? buttonStyle,
        Action<OfficeAddinEntry, OfficeAddinCommandModel?> onLaunch)
    {
        // With no panel there is nothing to fill, so the call does nothing and no launch handler
        // is wired.
        if (panel == null)
        {
            return;
        }
        panel.Children.Clear();

        var entries = OfficeAddinManager.GetAddinsForHost(host, true);
        // With no add-ins the panel holds only a hint telling the user where to add or import
        // them, so it is never left blank.
        if (entries.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "「アドインの管理...」から追加またはOffice取込できます",
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
            return;
        }

        foreach (var entry in entries)
        {
            AddEntryButtons(panel, entry, buttonStyle, onLaunch);
        }
    }

    private static void AddEntryButtons(
        StackPanel panel,
        OfficeAddinEntry entry,
        Style? buttonStyle,
        Action<OfficeAddinEntry, OfficeAddinCommandModel?> onLaunch)
    {
        if (entry.Commands.Count == 0)
        {
            // An add-in with no commands gets one button named after it, and that button launches
            // with a null command.
            panel.Children.Add(CreateRibbonButton(entry.Name, entry.Description, buttonStyle, () => onLaunch(entry, null)));
            return;
        }

        foreach (var cmd in entry.Commands)
        {
            // Blank labels and tooltips fall back to the add-in name; for example, a command whose
            // Label is "  " shows entry.Name.
            var label = string.IsNullOrWhiteSpace(cmd.Label) ? entry.Name : cmd.Label;
            var tooltip = string.IsNullOrWhiteSpace(cmd.Tooltip) ? entry.Name : cmd.Tooltip;
            // Each button's lambda holds its own command, so a click calls onLaunch with that
            // command and not another one from the loop.
            var capturedCmd = cmd;
            panel.Children.Add(CreateRibbonButton(label, tooltip, buttonStyle, () => onLaunch(entry, capturedCmd)));
        }
    }

    private static Button CreateRibbonButton(string label, string? tooltip, Style? buttonStyle, Action onClick)
    {
        var btn = new Button
        {
            Content = label,
            ToolTip = string.IsNullOrWhiteSpace(tooltip) ? label : tooltip,
            Margin = new Thickness(0, 0, 4, 0)
        };
        if (buttonStyle != null)
        {
            btn.Style = buttonStyle;
        }
        btn.Click += (_, _) => onClick();
        return btn;
    }

    // Runs the VBA modules extracted from the add-in's source file.
    // Returns true if there were VBA modules and they executed; false if none were found or execution failed.
    public static bool TryRunVbaAddin(OfficeAddinEntry entry, Action<List<VbaModuleModel>> execute)
    {
        // Extraction runs outside the try below, so only exceptions thrown by execute are caught
        // and shown.
        var modules = OfficeAddinManager.ExtractVbaModulesFromFile(entry.SourcePath);
        if (modules.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "アドイン「" + entry.Name + "」内に実行可能なマクロモジュールが見つかりませんでした。\n(ワークシート関数/UDFアドインの場合は数式から直接利用できます)",
                "Office アドイン",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }
        try
        {
            execute(modules);
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("VBA アドイン実行エラー:\n" + ex.Message, "Office アドイン", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    // Opens the manager dialog, refreshes the buttons and, if an add-in was chosen in the dialog, launches it.
    public static async Task OpenManagerAsync(DependencyObject ownerHost, OfficeHostKind host, Action refreshButtons, Func<OfficeAddinEntry, Task> onLaunch)
    {
        var window = new AddinManagerDialog(host)
        {
            Owner = Window.GetWindow(ownerHost)
        };
        window.ShowDialog();

        // Called whether or not an add-in was chosen, because installs, removals or toggles made
        // in the dialog change which buttons belong on the ribbon.
        refreshButtons();

        if (window.SelectedToLaunch is { } chosen)
        {
            // The launch happens only after the dialog has closed and the buttons have been
            // rebuilt.
            await onLaunch(chosen);
        }
    }
}
