/*
 * Provides the find and replace, printing, PDF export, macro, backstage menu, side pane,
 * navigation and add-in features of a single-document workspace for word processing. These
 * features share the cursor fields (_cursorBlockIdx, _cursorRunIdx, _cursorOffset). Find and
 * navigation set those fields and then call RefreshView to redraw. Replacing text calls RecordUndo
 * before its first change and MarkDirty after it. The three right-hand panes show one at a time,
 * because every action that opens a pane calls CloseAllRightPanes first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DaldeTix.Core.Word;
using DaldeTix.Core.Models;
using DaldeTix.Core.Addins;
using DaldeTix.Core.Common;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using System.IO;
using System.Linq;
using System;
using System.Threading.Tasks;
using DaldeTix.Core.Excel;
using DaldeTix.Core.PowerPoint;

namespace DaldeTix.Mac.UI.Workspaces;

/// <summary>
/// Wordとして動作する単一文書ワークスペース。
/// </summary>
public partial class WordWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// If this control is not hosted in a Window, the method returns and nothing happens. The
    /// handlers are attached only when a new dialog is created, either because none exists or
    /// because the old one was hidden; a visible dialog is just brought to the front.
    /// </summary>
    private void OpenFindDialog()
    {
        if (TopLevel.GetTopLevel(this) is not Window parentWin) return;

        if (_findDialog == null || !_findDialog.IsVisible)
        {
            _findDialog = new FindReplaceDialog();
            _findDialog.FindNextRequested += (_, req) =>
            {
                // MatchCase selects Ordinal, otherwise OrdinalIgnoreCase, so matching never
                // depends on culture.
                var comparison = req.MatchCase ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;
                for (int i = 0; i < _document.Blocks.Count; i++)
                {
                    // The search starts at the block after the cursor and wraps around. With 5
                    // blocks and the cursor at 3 it checks 4, 0, 1, 2, 3, so pressing Find Next
                    // again moves past the current hit. Blocks that are not paragraphs are
                    // skipped.
                    int idx = (_cursorBlockIdx + 1 + i) % _document.Blocks.Count;
                    if (_document.Blocks[idx] is WordParagraphModel p && p.FullText.Contains(req.FindText, comparison))
                    {
                        // On a match the cursor moves to the start of the paragraph, not to the
                        // match itself.
                        _cursorBlockIdx = idx;
                        _cursorRunIdx = 0;
                        _cursorOffset = 0;
                        RefreshView();
                        // idx counts all blocks, so non-paragraph blocks are included in the
                        // number shown.
                        _findDialog!.SetStatus($"段落 {idx + 1} で見つかりました。");
                        return;
                    }
                }
                _findDialog!.SetStatus("見つかりませんでした。");
            };
            _findDialog.ReplaceRequested += (_, req) => ReplaceInDocument(req, single: true);
            _findDialog.ReplaceAllRequested += (_, req) => ReplaceInDocument(req, single: false);
            _findDialog.Show(parentWin);
        }
        else
        {
            _findDialog.Activate();
        }
    }

    /// <summary>
    /// single replaces one occurrence and stops; otherwise every occurrence in every paragraph is
    /// replaced. Each run is searched on its own, so a match must lie entirely inside one run's
    /// text.
    /// </summary>
    private void ReplaceInDocument(FindReplaceRequest req, bool single)
    {
        int replacedCount = 0;
        var comparison = req.MatchCase ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;

        // 1 件の置換は検索で見つけたカーソルの段落から探す
        var targets = single
            ? _document.Blocks.Skip(_cursorBlockIdx).Concat(_document.Blocks.Take(_cursorBlockIdx)).OfType<WordParagraphModel>()
            : _document.Paragraphs;
        // In single mode the order is the cursor block to the end, then the start up to the
        // cursor. The cursor block is checked first, whereas find starts after it.
        foreach (var p in targets)
        {
            foreach (var r in p.Runs)
            {
                int at = r.Text.IndexOf(req.FindText, comparison);
                if (at >= 0)
                {
                    // Undo is recorded once, before the first change, so the whole operation
                    // becomes one undo step; nothing is recorded when there is no match.
                    if (replacedCount == 0) RecordUndo();
                    // In all mode the count is the length removed by deleting every match, divided
                    // by the length of the search text. For the run "abab" and the search text
                    // "ab", (4 − 0) / 2 = 2.
                    replacedCount += single ? 1 : (r.Text.Length - r.Text.Replace(req.FindText, "", comparison).Length) / req.FindText.Length;
                    // In single mode the text at the index found by IndexOf is cut out and the
                    // replacement is inserted there, so the case rule of the search is kept.
                    r.Text = single ? r.Text.Remove(at, req.FindText.Length).Insert(at, req.ReplaceText) : r.Text.Replace(req.FindText, req.ReplaceText, comparison);
                    if (single) break;
                }
            }
            // The outer loop stops after the first replacement; the inner break only leaves the
            // current paragraph.
            if (single && replacedCount > 0) break;
        }
        if (replacedCount > 0)
        {
            MarkDirty();
        }
        // The status is shown even when the count is 0.
        _findDialog?.SetStatus($"{replacedCount} か所置換しました。");
    }

    private void OnPrintClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The print helper's return value becomes the status text.
        StatusText.Text = WithoutCaret(pages => MacPrintHelper.PrintViaMacPreview(pages, DocumentTitle));
    }

    // 印刷・PDF 書き出しのページにはカーソルを描かない (描き終えたら戻す)
    private T WithoutCaret<T>(Func<IEnumerable<DocumentPageCanvas>, T> render)
    {
        // The pages are collected once, and their carets are saved in the same order so they can
        // be restored by index. The finally block restores them even if render throws.
        var pages = PagesHost.Children.OfType<DocumentPageCanvas>().ToList();
        var carets = pages.Select(p => p.CursorPosition).ToList();
        pages.ForEach(p => p.CursorPosition = null);
        try { return render(pages); }
        finally { for (int i = 0; i < pages.Count; i++) pages[i].CursorPosition = carets[i]; }
    }

    private async void OnOpenVbaIdeClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!(TopLevel.GetTopLevel(this) is Window ownerWindow)) return;
        // The IDE edits this document's module list directly. The callback marks the document
        // dirty when the IDE reports a change.
        VbaIdeWindow vbaIdeWindow = new(
            _document.VbaModules,
            null,
            _document,
            null,
            () => MarkDirty()
        );
        await vbaIdeWindow.ShowDialog(ownerWindow);
    }

    private async void OnRunFirstMacroClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With no modules there is nothing to run, so the IDE opens instead.
        if (_document.VbaModules.Count == 0)
        {
            OnOpenVbaIdeClick(sender, e);
            return;
        }

        try
        {
            // Any run that completes marks the document dirty, whether or not the macro changed
            // anything. An exception shows an error dialog and leaves the dirty state alone.
            DaldeTix.Core.VBA.VbaEditorService.ExecuteWordMacro(
                _document.VbaModules,
                null,
                _document
            );
            MarkDirty();
        }
        catch (Exception ex)
        {
            await MacDialogHelper.ShowMessageAsync(this, "JalraTia VBA",
                "マクロエラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error);
        }
    }

    // ---- Backstage メニュー ----
    private void OnOpenBackstageClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The character count sums paragraph text only, so text inside tables is not counted.
        Backstage.RefreshRecentList(_currentFilePath,
            $"段落数: {_document.Paragraphs.Count} / 表: {_document.Tables.Count} / 文字数: {_document.Paragraphs.Sum(p => p.FullText.Length)}");
        Backstage.IsVisible = true;
    }

    private void OnBackstageClose(object? s, EventArgs e) => Backstage.IsVisible = false;

    private async void OnBackstageNew(object? s, EventArgs e) => await NewDocumentAsync();

    private async void OnBackstageOpen(object? s, EventArgs e) => await ShowOpenDialogAsync();

    private async void OnBackstageOpenRecent(object? s, string path)
    {
        // Word files replace the current document after ConfirmCloseAsync agrees. Other kinds
        // raise RequestOpenFile, which does nothing if no handler is attached.
        var kind = RecentFilesService.DetectDocumentKind(path);
        if (kind == DocumentKind.WordDocument)
        {
            if (await ConfirmCloseAsync()) LoadFile(path);
            return;
        }
        // 種別が違うものは別のワークスペースで開くよう要求する
        RequestOpenFile?.Invoke(this, path);
    }

    private async void OnBackstageSave(object? s, EventArgs e) => await SaveAsync();

    private async void OnBackstageSaveAs(object? s, EventArgs e) => await SaveAsAsync();

    private void OnBackstagePrint(object? s, EventArgs e) => OnPrintClick(s, new global::Avalonia.Interactivity.RoutedEventArgs());

    private async void OnBackstageExport(object? s, EventArgs e)
    {
        var target = await MacDialogHelper.SaveFileAsync(
            this, "エクスポート", "export.pdf", "pdf",
            new (string, string[])[]
            {
                ("PDF文書", new[] { "pdf" }),
                ("テキスト", new[] { "txt" }),
                ("一太郎", new[] { "jtd" }),
                ("RTF", new[] { "rtf" })
            });
        if (string.IsNullOrEmpty(target)) return;

        // A PDF is rendered from the on-screen page canvases without the caret. Every other
        // extension is passed to WordDocumentIO.Save with the chosen path.
        if (Path.GetExtension(target).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            WithoutCaret(pages => MacPrintHelper.ExportVisualsToPdf(pages, target));
            StatusText.Text = "PDF書き出し完了: " + Path.GetFileName(target);
            return;
        }

        try { WordDocumentIO.Save(_document, target); }
        catch (Exception ex) { await MacDialogHelper.ShowMessageAsync(this, "JalraTia Word", $"保存エラー:\n{ex.Message}", DialogButtonsKind.Ok, DialogIconKind.Error); }
    }

    // ---- WordPress / 文章校正 ----

    private async void OnWpQuickCopyClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        await WordPressPane.CopyQuickAsync(true);
        StatusText.Text = "WordPress用HTMLをクリップボードにコピーしました";
    }

    private void OnWpPaneToggleClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Visibility is read before all panes close, so a click closes an open pane or opens a
        // closed one as the only pane, refreshing its preview.
        var willOpen = !WordPressPane.IsVisible;
        CloseAllRightPanes();
        if (willOpen)
        {
            WordPressPane.IsVisible = true;
            WordPressPane.RefreshPreview();
        }
    }

    private void OnCloseRightPane(object? sender, EventArgs e) => CloseAllRightPanes();

    private void CloseAllRightPanes()
    {
        WordPressPane.IsVisible = false;
        ProofreadPane.IsVisible = false;
        AddinHostPane.IsVisible = false;
    }

    private void OnProofreadToggleClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) => ToggleProofreadPane();

    private void ToggleProofreadPane()
    {
        var willOpen = !ProofreadPane.IsVisible;
        CloseAllRightPanes();
        if (willOpen)
        {
            ProofreadPane.IsVisible = true;
            ProofreadPane.RefreshAnalysis();
        }
    }

    private void OnProofreadFixAllClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // After fixing, the pane is shown with fresh analysis. If it was already visible it is not
        // refreshed here.
        var n = ProofreadPane.ApplyAllAutoFixes();
        StatusText.Text = n > 0
            ? $"文章校正: {n} か所を自動修正しました"
            : "文章校正: 自動修正が必要な箇所はありませんでした";
        if (!ProofreadPane.IsVisible)
        {
            CloseAllRightPanes();
            ProofreadPane.IsVisible = true;
            ProofreadPane.RefreshAnalysis();
        }
    }

    private async void OnWordCountClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        var r = ProofreadingService.Analyze(_document, null);
        await MacDialogHelper.ShowMessageAsync(this,
            "文字カウント・文章統計",
            $"文字数（空白含む）: {r.TotalChars:N0} 文字\n" +
            $"文字数（空白除く）: {r.NonSpaceChars:N0} 文字\n" +
            $"段落数: {r.ParagraphCount:N0} 段落\n" +
            $"文数: {r.SentenceCount:N0} 文\n" +
            $"文体傾向: {r.DominantStyleLabel}\n" +
            $"読了時間の目安: 約 {r.ReadMinutes:0.0} 分\n" +
            $"校正検出数: 誤り {r.ErrorCount} / 注意 {r.WarningCount} / 提案 {r.SuggestionCount}",
            DialogButtonsKind.Ok, DialogIconKind.Info);
    }

    /// <summary>
    /// Indices out of range are ignored. A character offset within the paragraph is turned into a
    /// run index and an offset inside that run; tabs and line breaks count as one character. For
    /// runs "abc" and "de", offset 3 stays at the end of run 0 because a boundary belongs to the
    /// earlier run, offset 5 gives run 1 at 2, and offset 9 is clamped to run 1 at 2.
    /// </summary>
    private void NavigateToBlock(int blockIdx, int charOffset)
    {
        if (blockIdx < 0 || blockIdx >= _document.Blocks.Count) return;
        _cursorBlockIdx = blockIdx;
        _cursorRunIdx = 0;
        _cursorOffset = 0;
        if (_document.Blocks[blockIdx] is WordParagraphModel p && p.Runs.Count > 0)
        {
            int acc = 0;
            for (int i = 0; i < p.Runs.Count; i++)
            {
                var r = p.Runs[i];
                int len = (r.IsTab || r.IsLineBreak) ? 1 : r.Text.Length;
                if (charOffset <= acc + len || i == p.Runs.Count - 1)
                {
                    _cursorRunIdx = i;
                    _cursorOffset = Math.Clamp(charOffset - acc, 0, r.Text.Length);
                    break;
                }
                acc += len;
            }
        }
        RefreshView();
        // The IME input box gets focus so typing continues at the new position.
        ImeInputBox.Focus();
    }

    // ---- アドイン統合（Word: ホストは「Word文書」） ----

    private async void OnAddinManagerClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The manager refreshes the ribbon after changes and launches an entry without a specific
        // command.
        await AddinRibbonHelper.OpenManagerAsync(this, OfficeHostKind.WordDocument,
            RefreshAddinRibbon, entry => LaunchWordAddinAsync(entry, null));
    }

    private void RefreshAddinRibbon()
    {
        // Button clicks start the add-in without awaiting it, so errors are not seen here.
        AddinRibbonHelper.PopulateButtons(AddinButtonsPanel, OfficeHostKind.WordDocument,
            (entry, cmd) => _ = LaunchWordAddinAsync(entry, cmd));
    }

    private async Task LaunchWordAddinAsync(
        DaldeTix.Core.Addins.OfficeAddinEntry entry,
        DaldeTix.Core.Addins.OfficeAddinCommandModel? cmd)
    {
        // HTML add-ins load into the host pane as the only open pane. Other entries are offered to
        // the VBA runner, and the document is marked dirty only when the runner returns true.
        if (entry.Kind == DaldeTix.Core.Addins.OfficeAddinKind.Html)
        {
            CloseAllRightPanes();
            AddinHostPane.IsVisible = true;
            await AddinHostPane.LoadAddinAsync(entry, cmd);
            return;
        }
        if (await AddinRibbonHelper.TryRunVbaAddinAsync(this, entry,
            mods => DaldeTix.Core.VBA.VbaEditorService.ExecuteWordMacro(mods, null, _document)))
        {
            MarkDirty();
        }
    }
}
