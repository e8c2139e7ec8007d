using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class WordWorkspaceControl : UserControl, IDocumentWorkspace
{
    private WordDocumentModel _document;
    private string _currentFilePath;
    private bool _isModified;
    private bool _isInitializing;
    private WordViewModeKind _viewMode;
    private readonly UndoManager _undo;

    // Find/Replace dialog
    private DaldeTix.Mac.UI.Controls.FindReplaceDialog? _findDialog;

    // Editing cursor tracker (Word-style ordinal indices)
    private int _cursorBlockIdx = 0;
    /// <summary>
    /// The run index and the character offset only mean something inside the paragraph at
    /// _cursorBlockIdx.
    /// </summary>
    private int _cursorRunIdx = 0;
    private int _cursorOffset = 0;

    public DocumentKind Kind => DocumentKind.Word;
    /// <summary>
    /// A saved or loaded file shows its file name; a new document or a template shows the model's
    /// Title.
    /// </summary>
    public string DocumentTitle => !string.IsNullOrEmpty(_currentFilePath) ? System.IO.Path.GetFileName(_currentFilePath) : _document.Title;
    public string CurrentFilePath => _currentFilePath;
    public bool IsModified => _isModified;
    public WordViewModeKind ViewMode => _viewMode;

    public event EventHandler? StateChanged;
    public event EventHandler<string>? RequestOpenFile;

    public WordWorkspaceControl()
    {
        _document = new WordDocumentModel();
        _currentFilePath = string.Empty;
        // Set while InitializeComponent and the first paragraph are built; cleared again just
        // after.
        _isInitializing = true;
        _undo = new UndoManager();

        InitializeComponent();
        EnsureInitialParagraph();
        _isInitializing = false;
        // Building the first paragraph is not a user edit, so a new control starts unmodified.
        _isModified = false;

        // Wire the WordPress pane to the live document
        // (provider returns current fields BY VALUE so a saved
        // defaults change reflects on the next preview/push).
        WordPressPane.BindDocumentProvider(() => (_document, _cursorBlockIdx));

        // 校正支援 pane wiring. The document provider
        // gives the scanners live access to blocks (paragraphs +
        // tables, in order). Edits cause MarkDirty via the
        // DocumentMutated event so the document tab marks unsaved.
        // NavigateRequested jumps the view's cursor + scroll to the
        // flagged block.
        ProofreadPane.BindDocumentProvider(() => _document);
        // Pane edits go through MarkDirty, which also redraws the view.
        ProofreadPane.DocumentMutated += (_, _) => MarkDirty();
        // Item1 is the block index and Item2 the character offset within that paragraph.
        ProofreadPane.NavigateRequested += (_, loc) => NavigateToBlock(loc.Item1, loc.Item2);

        // アドイン pane wiring: the bridge reads the live document and
        // cursor block; refresh requests are posted to the UI thread.
        AddinHostPane.AttachBridge(new DaldeTix.Mac.UI.Controls.WordAddinBridge(
            () => _document,
            () => _cursorBlockIdx,
            () => Dispatcher.UIThread.Post(MarkDirty)));

        // Tunnel routing lets these handlers see the input before the TextBox handles it itself.
        ImeInputBox.AddHandler(InputElement.TextInputEvent, OnImeTextInput, RoutingStrategies.Tunnel, handledEventsToo: false);
        ImeInputBox.AddHandler(InputElement.KeyDownEvent, OnImeKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Workspace-level F7 handler so the proofreading pane toggles
        // even when focus sits on a tool pane control.
        AddHandler(InputElement.KeyDownEvent, (_, ke) =>
        {
            if (ke.Key == Key.F7)
            {
                ToggleProofreadPane();
                ke.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Web Layout sizes its page to the viewport, so re-layout on resize.
        DocScrollViewer.SizeChanged += (_, _) =>
        {
            // Other view modes do not depend on the viewport width, so they are not laid out again
            // on resize.
            if (_viewMode == WordViewModeKind.WebLayout)
            {
                RefreshView();
            }
        };

        AttachedToVisualTree += (_, _) =>
        {
            DrawRuler();
            // タブの表示はこの後に切り替わるので、表示が済んでからフォーカスする
            Dispatcher.UIThread.Post(() => ImeInputBox.Focus());
        };

        RefreshAddinRibbon();
        RefreshView();
    }

    private void EnsureInitialParagraph()
    {
        // 一太郎 parser historically populated Paragraphs/Tables/Images/Shapes
        // without filling the unified Blocks list. Layout engine uses Blocks
        // exclusively, so we lift any orphaned items here to keep the canvas
        // render path identical regardless of the file's origin.
        if (_document.Blocks.Count == 0 && _document.Paragraphs.Count > 0)
        {
            foreach (var p in _document.Paragraphs)
                _document.Blocks.Add(p);
            foreach (var t in _document.Tables)
                _document.Blocks.Add(t);
            foreach (var i in _document.Images)
                _document.Blocks.Add(i);
            foreach (var s in _document.Shapes)
                _document.Blocks.Add(s);
            foreach (var w in _document.WordArts)
                _document.Blocks.Add(w);
        }

        // A document with no blocks at all gets one empty paragraph, so the cursor always has a
        // place to land.
        if (_document.Blocks.Count == 0)
        {
            var p = new WordParagraphModel();
            p.Runs.Add(new WordRunModel { FontFamily = "Hiragino Sans", FontSizePt = 11 });
            // The new paragraph is added to both Paragraphs and Blocks so counts and layout agree.
            _document.Paragraphs.Add(p);
            _document.Blocks.Add(p);
        }
    }

    public async Task NewDocumentAsync()
    {
        if (!await ConfirmCloseAsync()) return;
        _document = new WordDocumentModel { Title = "新規ドキュメント" };
        // Undo history belongs to the old document and is cleared with it.
        _undo.Clear();
        EnsureInitialParagraph();
        _currentFilePath = string.Empty;
        _isModified = false;
        _cursorBlockIdx = 0; _cursorRunIdx = 0; _cursorOffset = 0;
        RefreshView();
        NotifyStateChanged();
        StatusText.Text = "新規ドキュメントを作成しました。";
    }

    public bool LoadFile(string filePath)
    {
        if (!System.IO.File.Exists(filePath)) return false;
        try
        {
            _document = WordDocumentIO.Load(filePath);
            _undo.Clear();
            EnsureInitialParagraph();
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            // For templates (.dotx, .jtt) the path stays empty, so the next Save becomes Save As
            // and never writes back to the template.
            _currentFilePath = (ext == ".dotx" || ext == ".jtt") ? string.Empty : filePath;
            _isModified = false;
            _cursorBlockIdx = 0; _cursorRunIdx = 0; _cursorOffset = 0;
            DaldeTix.Core.Common.RecentFilesService.AddRecent(filePath, DocumentKind.Word);
            RefreshView();
            NotifyStateChanged();
            StatusText.Text = $"読み込み完了: {System.IO.Path.GetFileName(filePath)}";
            return true;
        }
        catch (Exception ex)
        {
            // The message box is started without waiting, because this method is synchronous; the
            // caller gets false at once.
            _ = MacDialogHelper.ShowMessageAsync(this, "JalraTia Word", $"読み込みエラー:\n{ex.Message}", DialogButtonsKind.Ok, DialogIconKind.Error);
            return false;
        }
    }

    public async Task<bool> SaveAsync()
    {
        if (string.IsNullOrEmpty(_currentFilePath)) return await SaveAsAsync();
        var ext = System.IO.Path.GetExtension(_currentFilePath).ToLowerInvariant();
        // Documents with these extensions always go through Save As.
        if (ext == ".jfw" || ext == ".jsw") return await SaveAsAsync();
        return await SaveToPathAsync(_currentFilePath);
    }

    public async Task<bool> SaveAsAsync()
    {
        var defaultName = string.IsNullOrEmpty(_currentFilePath) ? "文書1.docx" : System.IO.Path.GetFileName(_currentFilePath);
        var path = await MacDialogHelper.SaveFileAsync(this, "名前を付けて保存", defaultName, "docx", new[]
        {
            ("Word 文書", new[] { "docx" }), ("マクロ有効文書", new[] { "docm" }), ("Word 97-2003", new[] { "doc" }),
            ("Word テンプレート", new[] { "dotx" }), ("リッチ テキスト", new[] { "rtf" }), ("一太郎形式", new[] { "jtd" }), ("テキスト", new[] { "txt" })
        });
        return !string.IsNullOrEmpty(path) && await SaveToPathAsync(path);
    }

    private async Task<bool> SaveToPathAsync(string path)
    {
        try
        {
            WordDocumentIO.Save(_document, path);
            // The path and the modified flag change only after Save returns; when it throws, both
            // stay as they were.
            _currentFilePath = path;
            _isModified = false;
            DaldeTix.Core.Common.RecentFilesService.AddRecent(path, DocumentKind.Word);
            NotifyStateChanged();
            StatusText.Text = $"保存しました: {System.IO.Path.GetFileName(path)} ({DateTime.Now:HH:mm:ss})";
            return true;
        }
        catch (Exception ex)
        {
            await MacDialogHelper.ShowMessageAsync(this, "JalraTia Word", $"保存エラー:\n{ex.Message}", DialogButtonsKind.Ok, DialogIconKind.Error);
            return false;
        }
    }

    public async Task<bool> ConfirmCloseAsync()
    {
        if (!_isModified) return true;
        var result = await MacDialogHelper.ShowMessageAsync(this, "JalraTia Word", $"'{DocumentTitle}' の変更内容を保存しますか？", DialogButtonsKind.YesNoCancel, DialogIconKind.Question);
        // Returns the save result, so a cancelled Save As or a failed save keeps the document
        // open.
        if (result == DialogResultKind.Yes) return await SaveAsync();
        return result == DialogResultKind.No;
    }

    private void NotifyStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    private void RefreshView()
    {
        bool isContinuous = _viewMode == WordViewModeKind.WebLayout || _viewMode == WordViewModeKind.Draft;
        // Web Layout and Draft lay out on one tall page; the other modes use the document's own
        // page size.
        var layout = isContinuous ? CalculateContinuousLayout() : LayoutEngine.CalculateLayout(_document);

        PagesHost.Children.Clear();

        // Web Layout runs edge to edge; the other modes keep a uniform
        // 24 px outer padding around the pages.
        PagesHost.Margin = _viewMode == WordViewModeKind.WebLayout ? new Avalonia.Thickness(0) : new Avalonia.Thickness(24);

        for (int i = 0; i < layout.Pages.Count; i++)
        {
            var pl = layout.Pages[i];

            // For continuous modes, size the single page to the viewport or content
            if (isContinuous)
            {
                // Make the card fill the visible reading area.
                // Otherwise the card shrinks to content height and sits as a
                // mostly-empty paper card centred on the pane, which does not
                // read as "continuous editing". Keep a trailing margin below
                // the content.
                var viewportH = DocScrollViewer.Bounds.Height;
                // For a 600 px viewport the page is at least 584 px; while the viewer is still
                // collapsed it uses 560.
                var minPageH = viewportH > 120 ? (viewportH - 16) : 560; // below 120px the ScrollViewer is still collapsed
                var contentBottom = pl.Blocks.Count > 0 ? pl.Blocks.Max(b => b.Y + b.Height) : 120;
                // The page is 36 px taller than the content, so there is room below the last line.
                pl.Height = Math.Max(minPageH, contentBottom + 36);
            }

            var pageCanvas = new DocumentPageCanvas
            {
                PageData = pl,
                // Web Layout and Draft hide the synthetic "Page N / M" chrome so the
                // reading flow stays continuous, Word-style. 印刷レイアウト
                // keeps the chrome for the familiar paginated look, and 閲覧
                // モード keeps chrome so users retain orientation while
                // scrolling through the document.
                HidePageChrome = isContinuous,
                WarmPaperBackground = _viewMode == WordViewModeKind.ReadMode
            };
            pageCanvas.Margin = isContinuous
                ? new Avalonia.Thickness(0)
                : new Avalonia.Thickness(0, 0, 0, 18);
            // Read-mode surfaces shouldn't invite typing, so the mouse
            // cursor stays as a normal arrow instead of the text I-beam.
            pageCanvas.Cursor = new Cursor(_viewMode == WordViewModeKind.ReadMode ? StandardCursorType.Arrow : StandardCursorType.Ibeam);
            var canvas = pageCanvas;

            // Handle point tap editing cursor allocation
            canvas.PointerPressed += OnPageCanvasPointerPressed;
            // Every page is given a caret; only the page holding the cursor's paragraph gets a
            // real position.
            UpdateCaretOnCanvas(canvas, pl);

            PagesHost.Children.Add(pageCanvas);
        }

        var totalChars = _document.Paragraphs.Sum(p => p.FullText.Length);
        var modeLabel = _viewMode switch
        {
            WordViewModeKind.WebLayout => "Web レイアウト",
            WordViewModeKind.ReadMode => "閲覧モード",
            WordViewModeKind.Draft => "下書き",
            _ => "印刷レイアウト",
        };
        StatsText.Text = $"{modeLabel}  |  {layout.Pages.Count} ページ  |  {totalChars} 文字  |  段落 {_document.Paragraphs.Count}";

        // Outline, ruler and any open panes are rebuilt on every refresh, including after each
        // keystroke through MarkDirty.
        RefreshOutline();
        DrawRuler();
        // Keep the WordPress pane preview in lockstep with the body so
        // switching modes never strands a stale snapshot. Only refresh
        // when the pane is currently visible — RefreshPreview triggers
        // a MarkdownRenderer parse and on monster docs that's the kind
        // of work we don't want to pay every keystroke if the user
        // never opens the WordPress pane during a session.
        if (WordPressPane.IsVisible)
            WordPressPane.RefreshPreview();
        // Same staleness contract for the 校正支援 pane.
        if (ProofreadPane.IsVisible)
            ProofreadPane.RefreshAnalysis();
    }

    private DocumentLayout CalculateContinuousLayout()
    {
        // Lay the document out on one very tall page instead of discrete pagination
        var origSec = _document.Section;
        // Dynamically size the continuous page to the viewport so WebLayout
        // fills the available width regardless of how wide the user
        // has made the editing pane. ScrollViewer.Bounds is zeroed on a
        // fresh mount until the first Arrange pass - fall back to the
        // historical 880 width in that edge case so rendering never
        // collapses; Draft always uses 760. 36 px is the horizontal inset around the ScrollViewer
        // so the page edges don't butt against the scrollbar.
        double contentWidth = _viewMode == WordViewModeKind.WebLayout
            ? ((DocScrollViewer.Bounds.Width > 120) ? DocScrollViewer.Bounds.Width - 36 : 880)
            : 760;
        // The try/finally puts the real section back even if layout throws, so saving and later
        // paginated layouts never see the temporary page size.
        try
        {
            // 1 px = 0.75 pt; convert the pixel width to points.
            _document.Section = new WordSectionModel
            {
                PageWidthPt = Math.Max(620, contentWidth) * 0.75,
                PageHeightPt = 50000,
                MarginLeftPt = 28,
                MarginRightPt = 28,
                MarginTopPt = 22,
                MarginBottomPt = 22,
            };
            return LayoutEngine.CalculateLayout(_document);
        }
        finally
        {
            _document.Section = origSec;
        }
    }

    private void UpdateCaretOnCanvas(DocumentPageCanvas canvas, PageLayout page)
    {
        var targetPara = page.Blocks.OfType<ParagraphLayout>().FirstOrDefault(p => p.SourceBlockIndex == _cursorBlockIdx);
        // Pages without the cursor's paragraph keep the caret they had.
        if (targetPara == null) return;

        // If no run matches, the caret sits at the paragraph's top-left with a default height of
        // 16.
        double absX = targetPara.X, absY = targetPara.Y, caretHeight = 16;
        foreach (var line in targetPara.Lines)
        {
            foreach (var run in line.Runs)
            {
                // An offset on a boundary can match two segments of the same run; the later one
                // wins.
                if (run.SourceRunIndex == _cursorRunIdx && _cursorOffset >= run.SourceCharStart && _cursorOffset <= run.SourceCharStart + run.Text.Length)
                {
                    var relOffset = Math.Clamp(_cursorOffset - run.SourceCharStart, 0, run.Text.Length);
                    absX = run.X + MeasureSubstringWidth(run, relOffset);
                    absY = run.Y;
                    caretHeight = run.Height;
                }
            }
        }
        canvas.CursorPosition = new Rect(absX, absY, 1.5, caretHeight);
    }

    private static double MeasureSubstringWidth(RunLayout run, int len)
    {
        if (len <= 0 || string.IsNullOrEmpty(run.Text)) return 0;
        var tf = MacFontResolver.CreateTypeface(run.FontFamily, run.IsItalic ? FontStyle.Italic : FontStyle.Normal, run.IsBold ? FontWeight.Bold : FontWeight.Normal);
        // Font size goes from points to pixels at 96/72, so 11 pt is about 14.67 px. Trailing
        // spaces count, so the caret moves past typed spaces.
        return new FormattedText(run.Text.Substring(0, len), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, run.FontSizePt * (96.0 / 72.0), Brushes.Black).WidthIncludingTrailingWhitespace;
    }

    private void OnPageCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is DocumentPageCanvas canvas)
        {
            var hit = canvas.HitTestPoint(e.GetPosition(canvas));
            if (hit.HasValue)
            {
                // A body-block press sets the cursor coords and
                // re-renders the canvas overlays. A header / footer /
                // BlockLayout-only press (BlockIndex < 0 is the
                // contract for "no editable cursor here") leaves the
                // editable cursor untouched — sharing the slot with
                // Block-index 0 used to teleport the cursor to the
                // start of the body.
                if (hit.Value.BlockIndex >= 0 && hit.Value.BlockIndex < _document.Blocks.Count)
                {
                    _cursorBlockIdx = hit.Value.BlockIndex;
                    _cursorRunIdx = hit.Value.RunIndex;
                    _cursorOffset = hit.Value.CharOffset;
                    RefreshView();
                }
            }
        }
        // Focus goes back to the input box even when the press hit nothing, so typing keeps
        // working.
        ImeInputBox.Focus(); // Pull active focus back into the input box
    }

    private WordParagraphModel GetActiveParagraph()
    {
        // Makes sure Blocks is never empty before the cursor is resolved.
        EnsureInitialParagraph();

        // Preferred path: the cached cursor index points at a
        // paragraph. This is the common case on a fresh document and
        // after every keystroke.
        if (_cursorBlockIdx >= 0 && _cursorBlockIdx < _document.Blocks.Count &&
            _document.Blocks[_cursorBlockIdx] is WordParagraphModel para)
        {
            return para;
        }

        // Fallback A: the cached index is stale (a previous input
        // path fired into a non-paragraph block and never
        // resynchronised the cursor coordinates). First, try
        // to find the first paragraph in the Blocks list. Only if
        // none exists do we synthesise one.
        for (int i = 0; i < _document.Blocks.Count; i++)
        {
            if (_document.Blocks[i] is WordParagraphModel existing)
            {
                // The cursor is moved to this paragraph so later keystrokes use the fast path.
                _cursorBlockIdx = i;
                return existing;
            }
        }

        var newPara = new WordParagraphModel();
        // A synthesised paragraph is added to both lists and becomes the cursor block.
        _document.Paragraphs.Add(newPara);
        _document.Blocks.Add(newPara);
        _cursorBlockIdx = _document.Blocks.Count - 1;
        return newPara;
    }

    private WordRunModel GetActiveRun(WordParagraphModel para)
    {
        // An empty paragraph gets one default run, and the cursor is reset to its start.
        if (para.Runs.Count == 0) { para.Runs.Add(new WordRunModel { FontFamily = "Hiragino Sans", FontSizePt = 11 }); _cursorRunIdx = 0; _cursorOffset = 0; }
        // Keeps the run index inside the paragraph, so a stale index falls back to the first or
        // last run.
        _cursorRunIdx = System.Math.Clamp(_cursorRunIdx, 0, para.Runs.Count - 1);
        return para.Runs[_cursorRunIdx];
    }

    /// <summary>
    /// Every edit triggers a full relayout and a state notification.
    /// </summary>
    private void MarkDirty() { _isModified = true; RefreshView(); NotifyStateChanged(); }

    // 編集の直前に文書全体を退避し、元に戻す／やり直すの履歴に積む
    private void RecordUndo() => _undo.Execute(new WordDocumentSnapshotCommand(_document));

    // 元に戻す／やり直しの後、カーソルを今の段落・ランの文字数の内側に戻す
    private void ClampCursorToRun() { var r = GetActiveRun(GetActiveParagraph()); _cursorOffset = Math.Clamp(_cursorOffset, 0, r.Text.Length); }

    private void OnImeTextInput(object? sender, TextInputEventArgs e)
    {
        // Carriage return, line feed and backspace arrive as key events, not text, so they are
        // dropped here.
        if (string.IsNullOrEmpty(e.Text) || e.Text == "\r" || e.Text == "\n" || e.Text == "\b") return;
        InsertTextAtCursor(e.Text);
        // Clearing the box stops the next composition from adding to text already inserted.
        ImeInputBox.Text = string.Empty;
        e.Handled = true;
    }


    private void InsertTextAtCursor(string text)
    {
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        var pos = System.Math.Clamp(_cursorOffset, 0, run.Text.Length);
        // The snapshot is taken after any default paragraph or run is created but before the text
        // changes, so Undo removes only the typed text.
        RecordUndo();
        run.Text = run.Text.Insert(pos, text);
        // The cursor goes after the inserted text. Inserting "xy" at 1 in "abc" gives "axybc" with
        // the offset at 3.
        _cursorOffset = pos + text.Length;
        MarkDirty();
    }
}
