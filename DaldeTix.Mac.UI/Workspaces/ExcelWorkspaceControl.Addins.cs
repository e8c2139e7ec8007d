/*
 * Handles the Excel workspace's grid events, backstage print and export, and add-in launching.
 * Grid edits set the modified flag and notify listeners. Add-ins either open in the side pane or
 * run VBA modules against the whole workbook, after which the active sheet is recalculated, the
 * grid redrawn and the state change announced.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
using DaldeTix.Core.VBA;

namespace DaldeTix.Mac.UI.Workspaces;
public partial class ExcelWorkspaceControl : UserControl, IDocumentWorkspace{

void OnGridSelectionChanged(object? b,EventArgs c)=>UpdateSelectionUi();
void OnGridContentChanged(object? b,EventArgs c){_isModified=true;NotifyStateChanged();}
SpreadsheetWorkbookModel? GetWorkbook()=>_workbook;
(int r1,int c1,int r2,int c2)GetSelectionBounds()=>(GridControl.SelMinRow,GridControl.SelMinCol,GridControl.SelMaxRow,GridControl.SelMaxCol);
/// <summary>
/// Posting to the UI thread lets callers on other threads request a recalculation while the grid
/// refresh still runs on the UI thread; a workbook must already be loaded.
/// </summary>
void RecalculateOnUiThread(){Avalonia.Threading.Dispatcher.UIThread.Post(()=>{DaldeTix.Core.Excel.FormulaEvaluator.RecalculateSheet(_workbook!.ActiveSheet,_workbook);_isModified=true;GridControl.RefreshView();UpdateSelectionUi();NotifyStateChanged();});}

private void OnBackstagePrint(object? s, EventArgs e) => OnPrintClick(s, new Avalonia.Interactivity.RoutedEventArgs());
private async void OnBackstageExport(object? s, EventArgs e) {
var p = await MacDialogHelper.SaveFileAsync(this, "エクスポート", "export.pdf", "pdf", ("PDF", new[]{"pdf"}), ("CSV", new[]{"csv"}), ("Lotus 1-2-3", new[]{"wk1"}));
if (string.IsNullOrEmpty(p)) return;
// Only a .pdf extension, matched case-insensitively, renders the grid control; any other
// extension, such as .csv, goes to WorkbookIO.Save, and its errors are shown in a dialog.
if (Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) MacPrintHelper.ExportVisualsToPdf(new Control[]{ GridControl }, p);
else try { WorkbookIO.Save(_workbook!, p); } catch (Exception ex) { await MacDialogHelper.ShowMessageAsync(this, "JalraTia Excel", "保存エラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error); } }

private void OnCloseAddinPane(object? sender, EventArgs e) => AddinHostPane.IsVisible = false;

// ─── アドインマネージャ／アドイン実行 ─────────────────
private async void OnAddinManagerClick(object? sender, RoutedEventArgs e) {
    await AddinRibbonHelper.OpenManagerAsync(this, Core.Addins.OfficeHostKind.Excel, RefreshAddinRibbon,
        entry => LaunchExcelAddinAsync(entry, null));
    // After the manager closes, the active sheet is recalculated and redrawn without marking the
    // document modified.
    FormulaEvaluator.RecalculateSheet(_workbook!.ActiveSheet, _workbook);
    GridControl.RefreshView();
}

/// <summary>
/// The discard lets a ribbon button start a launch without awaiting it.
/// </summary>
private void RefreshAddinRibbon() =>
    AddinRibbonHelper.PopulateButtons(AddinButtonsPanel, Core.Addins.OfficeHostKind.Excel,
        (entry, cmd) => _ = LaunchExcelAddinAsync(entry, cmd));

private async Task LaunchExcelAddinAsync(Core.Addins.OfficeAddinEntry entry, Core.Addins.OfficeAddinCommandModel? cmd) {
    if (entry.Kind == Core.Addins.OfficeAddinKind.OfficeJsWebView) {
        // サイドパネル型アドイン（JS）: WebViewでホストページを開く
        AddinHostPane.IsVisible = true;
        await AddinHostPane.LoadAddinAsync(entry, cmd);
        return;
    }
    // ドキュメント型アドイン（VBA）: ブック全体のコンテキストで実行
    if (await AddinRibbonHelper.TryRunVbaAddinAsync(this, entry, mods => {
            // Each run gets a new runtime bound to the current workbook.
            var rt = new DaldeTix.Core.VBA.VbaRuntime { Workbook = _workbook! };
            DaldeTix.Core.VBA.VbaEditorService.ExecuteModules(mods, null, rt);
        })) {
        // These steps run only when TryRunVbaAddinAsync returns true.
        FormulaEvaluator.RecalculateSheet(_workbook!.ActiveSheet, _workbook);
        _isModified = true;
        GridControl.RefreshView();
        NotifyStateChanged();
    }
}
}
