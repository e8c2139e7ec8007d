/*
 * Connects each sheet tab and its context-menu items to the switch, rename, duplicate and delete
 * operations for one sheet index. It also shows a modal function picker and puts the chosen
 * formula stub into the formula bar.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DaldeTix.Core.Excel;
using DaldeTix.Mac.UI.Controls;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class ExcelWorkspaceControl : UserControl, IDocumentWorkspace
{
    private static readonly IBrush SheetAccentBrush = new SolidColorBrush(Color.FromUInt32(0xFF107C41));

    /// <summary>
    /// Each lambda keeps the idx passed here, so these handlers go on acting on that index.
    /// </summary>
    private void AttachSheetTabHandlers(Button tab, MenuItem renameItem, MenuItem duplicateItem, MenuItem deleteItem, int idx)
    {
        tab.Click += (_, _) => SwitchSheet(idx);
        tab.DoubleTapped += async (_, _) => await RenameSheetAsync(idx);
        renameItem.Click += async (_, _) => await RenameSheetAsync(idx);
        duplicateItem.Click += (_, _) => DuplicateSheet(idx);
        deleteItem.Click += (_, _) => DeleteSheet(idx);
    }

    private async void OnInsertFunctionClick(object? sender, RoutedEventArgs e)
    {
        // The dialog needs an owning Window. If the control is not hosted in one, the click does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var dialog = new InsertFunctionDialog();
        var result = await dialog.ShowDialog<bool?>(owner);
        // Only a true result is used. A null or false result leaves the formula bar unchanged.
        if (result == true && !string.IsNullOrEmpty(dialog.SelectedFormulaStub))
        {
            FormulaBarBox.Text = dialog.SelectedFormulaStub;
            FormulaBarBox.Focus();
            // Puts the caret before the last character. For example, "=SUM()" has length 6, so the
            // caret goes to 5, between the parentheses.
            FormulaBarBox.CaretIndex = Math.Max(0, FormulaBarBox.Text.Length - 1);
        }
    }
}
