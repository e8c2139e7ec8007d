/*
 * Hosts an editable word-processing document: a WordDocumentModel, a cursor held as a
 * block/run/character triple, and a stack of canvases rebuilt by RefreshView after every change.
 * Keyboard and IME handlers, ribbon commands, find/replace and macros change the model directly.
 * Each editing path calls RecordUndo before the change and MarkDirty after it; MarkDirty sets the
 * modified flag, redraws all pages and raises StateChanged. Print and read views use the section's
 * real page size, while web and draft views lay the document out on one tall page by swapping the
 * section for a while. The side panes and the add-in bridge read the live document through
 * delegates bound in the constructor.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;
using DaldeTix.UI.Controls;
using Path = System.IO.Path;

namespace DaldeTix.UI.Workspaces;

public partial class WordWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// Replaced as a whole by NewDocument and LoadFile. The pane and bridge delegates read this
    /// field each time they are called, so they follow the replacement without being bound again.
    /// </summary>
    private WordDocumentModel _document = new();
    private string _currentFilePath = string.Empty;
    private bool _isModified;
    /// <summary>
    /// Stays true until the constructor has set the combo indexes, so the selection-changed
    /// handlers those assignments trigger return early instead of recording undo or marking the
    /// document modified.
    /// </summary>
    private bool _isInitializing = true;
    private WordViewModeKind _viewMode = WordViewModeKind.PrintLayout;
    /// <summary>
    /// A single modeless find/replace window, reused while it is still loaded and created again
    /// once it has been closed.
    /// </summary>
    private FindReplaceDialog? _findDialog;

    /// <summary>
    /// Holds whole-document snapshots. It is cleared whenever a different document is created or
    /// loaded, because old snapshots belong to the previous model.
    /// </summary>
    private readonly UndoManager _undo = new();

    /// <summary>
    /// The cursor is an index into _document.Blocks, an index into that paragraph's Runs, and a
    /// character offset inside that single run rather than across the whole paragraph.
    /// </summary>
    private int _cursorBlockIdx;
    private int _cursorRunIdx;
    private int _cursorOffset;

    public DocumentKind Kind => DocumentKind.Word;

    /// <summary>
    /// Shows the file name when the document has a save path and the model Title otherwise; after
    /// loading a .dotx or .jtt file the path is empty, so the model title appears.
    /// </summary>
    public string DocumentTitle
    {
        get
        {
            if (!string.IsNullOrEmpty(_currentFilePath))
            {
                return Path.GetFileName(_currentFilePath);
            }

            return _document.Title;
        }
    }

    public string CurrentFilePath => _currentFilePath;
    public bool IsModified => _isModified;
    public WordViewModeKind ViewMode => _viewMode;

    public event EventHandler? StateChanged;
    public event EventHandler<string>? RequestOpenFile;

    /// <summary>
    /// The order matters: the document gets a paragraph before any rendering, the combo index
    /// changes happen while _isInitializing is still true, and the modified flag is reset
    /// afterwards.
    /// </summary>
    public WordWorkspaceControl()
    {
        InitializeComponent();

        EnsureInitialParagraph();
        FontFamilyCombo.SelectedIndex = 0;
        FontSizeCombo.SelectedIndex = 2;

        _isInitializing = false;
        _isModified = false;

        // The publishing pane reads the document and the current block index on demand through
        // this delegate, so it always sees the current cursor.
        WordPressPane.BindDocumentProvider(() => (_document, _cursorBlockIdx));
        ProofreadPane.BindDocumentProvider(() => _document);
        // The proofreading pane edits the model itself; routing its change event through MarkDirty
        // redraws the pages and updates the modified state.
        ProofreadPane.DocumentMutated += (_, _) => MarkDirty();
        // Proofreading locations give a paragraph-wide character index, which NavigateToBlock
        // converts into a run index and an in-run offset.
        ProofreadPane.NavigateRequested += (_, loc) => NavigateToBlock(loc.blockIndex, loc.charIndex);

        // The third delegate wraps MarkDirty in Dispatcher.Invoke, so the redraw runs on the
        // control's dispatcher thread whichever thread the bridge calls it from.
        AddinHostPane.AttachBridge(new WordAddinBridge(
            () => _document,
            () => _cursorBlockIdx,
            () => Dispatcher.Invoke(() => MarkDirty())));
        RefreshAddinRibbon();

        RefreshView();

        // Hooked on the whole control's PreviewKeyDown, so F7 toggles proofreading whichever child
        // has focus; marking it handled stops the key from travelling further.
        PreviewKeyDown += (_, ke) =>
        {
            if (ke.Key == Key.F7)
            {
                ToggleProofreadPane();
                ke.Handled = true;
            }
        };

        // Only web layout takes its page width from the viewport, so it is the only mode that
        // needs a new layout when the scroll viewer changes size.
        DocScrollViewer.SizeChanged += (_, _) =>
        {
            if (_viewMode == WordViewModeKind.WebLayout)
            {
                RefreshView();
            }
        };

        // Sizes are known only once the control is loaded, so the ruler is drawn here as well, and
        // the input box gets focus so typing starts at once.
        Loaded += (_, _) =>
        {
            DrawRuler();
            ImeInputBox.Focus();
        };
    }

    /// <summary>
    /// Blocks is the ordered list used for layout and cursor positions, while the typed lists
    /// (Paragraphs, Tables, Images, Shapes, WordArts) hold the same objects by kind. When Blocks is
    /// empty but paragraphs exist, Blocks is rebuilt by adding the lists in that fixed order. A
    /// document with no blocks at all gets one paragraph with one default run, so the cursor always
    /// has a paragraph and a run to point at.
    /// </summary>
    private void EnsureInitialParagraph()
    {
        if (_document.Blocks.Count == 0 && _document.Paragraphs.Count > 0)
        {
            foreach (var p in _document.Paragraphs)
            {
                _document.Blocks.Add(p);
            }

            foreach (var t in _document.Tables)
            {
                _document.Blocks.Add(t);
            }

            foreach (var i in _document.Images)
            {
                _document.Blocks.Add(i);
            }

            foreach (var s in _document.Shapes)
            {
                _document.Blocks.Add(s);
            }

            foreach (var a in _document.WordArts)
            {
                _document.Blocks.Add(a);
            }
        }

        if (_document.Blocks.Count == 0)
        {
            var p = new WordParagraphModel();
            p.Runs.Add(new WordRunModel { FontFamily = "Yu Gothic UI", FontSizePt = 11 });
            _document.Paragraphs.Add(p);
            _document.Blocks.Add(p);
        }
    }

    /// <summary>
    /// ConfirmClose may save first; if the user cancels, the current document stays untouched.
    /// </summary>
    public void NewDocument()
    {
        if (!ConfirmClose())
        {
            return;
        }

        _document = new WordDocumentModel { Title = "新規ドキュメント" };
        _undo.Clear();
        EnsureInitialParagraph();
        _currentFilePath = string.Empty;
        _isModified = false;
        _cursorBlockIdx = 0;
        _cursorRunIdx = 0;
        _cursorOffset = 0;
        RefreshView();
        NotifyStateChanged();
        StatusText.Text = "新規ドキュメントを作成しました。";
    }

    /// <summary>
    /// A missing file returns false silently, while read errors are shown in a message box and also
    /// return false. The cursor goes back to the start of the first block.
    /// </summary>
    public bool LoadFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        try
        {
            _document = WordDocumentIO.Load(filePath);
            _undo.Clear();
            EnsureInitialParagraph();

            // テンプレートや変換形式は Save で既定形式で保存し直す
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // Template and .jtt files keep no save path, so the next Save goes through SaveAs and
            // writes a new file; the recent list still records the path that was opened.
            _currentFilePath = ext is ".dotx" or ".jtt" ? string.Empty : filePath;
            _isModified = false;
            _cursorBlockIdx = 0;
            _cursorRunIdx = 0;
            _cursorOffset = 0;

            RecentFilesService.AddRecent(filePath, DocumentKind.Word);
            RefreshView();
            NotifyStateChanged();
            StatusText.Text = $"読み込み完了: {Path.GetFileName(filePath)}";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"読み込みエラー:\n{ex.Message}", "JalraTia Word", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// With no path yet, or with a .jfw or .jsw path, saving always goes through the dialog, so
    /// those formats are never written back in place.
    /// </summary>
    public bool Save()
    {
        if (string.IsNullOrEmpty(_currentFilePath))
        {
            return SaveAs();
        }

        var ext = Path.GetExtension(_currentFilePath).ToLowerInvariant();
        if (ext is ".jfw" or ".jsw")
        {
            return SaveAs();
        }

        return SaveToPath(_currentFilePath);
    }

    /// <summary>
    /// Only the chosen file name is passed on; the filter index is not read. The suggested name
    /// keeps the current file name when there is one.
    /// </summary>
    public bool SaveAs()
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Word 文書 (*.docx)|*.docx|マクロ有効文書 (*.docm)|*.docm|Word 97-2003 (*.doc)|*.doc|" +
                     "Word テンプレート (*.dotx)|*.dotx|リッチ テキスト (*.rtf)|*.rtf|一太郎形式 (*.jtd)|*.jtd|テキスト (*.txt)|*.txt",
            DefaultExt = ".docx",
            FileName = string.IsNullOrEmpty(_currentFilePath) ? "文書1.docx" : Path.GetFileName(_currentFilePath)
        };

        if (dlg.ShowDialog() != true)
        {
            return false;
        }

        return SaveToPath(dlg.FileName);
    }

    /// <summary>
    /// The path, the modified flag and the recent list are updated only after WordDocumentIO.Save
    /// returns. A failed save leaves the old path and the modified state as they were, and reports
    /// the error.
    /// </summary>
    private bool SaveToPath(string path)
    {
        try
        {
            WordDocumentIO.Save(_document, path);
            _currentFilePath = path;
            _isModified = false;
            RecentFilesService.AddRecent(path, DocumentKind.Word);
            NotifyStateChanged();
            StatusText.Text = $"保存しました: {Path.GetFileName(path)} ({DateTime.Now:HH:mm:ss})";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存エラー:\n{ex.Message}", "JalraTia Word", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Returns true when it is fine to discard or replace the document. Yes returns the result of
    /// Save, which is false if the Save As dialog is cancelled or writing fails; No returns true;
    /// Cancel or closing the box returns false.
    /// </summary>
    public bool ConfirmClose()
    {
        if (!_isModified)
        {
            return true;
        }

        var r = MessageBox.Show(
            $"'{DocumentTitle}' の変更内容を保存しますか？",
            "JalraTia Word",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (r == MessageBoxResult.Yes)
        {
            return Save();
        }

        return r == MessageBoxResult.No;
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    // =================================================================
    // 描画：アクティブなビューモードに合わせてレイアウト処理を分岐
    // =================================================================
    private void RefreshView()
    {
        DocumentLayout layout;
        var isContinuousMode = _viewMode is WordViewModeKind.WebLayout or WordViewModeKind.Draft;
        if (isContinuousMode)
        {
            layout = CalculateContinuousLayout();
        }
        else
        {
            layout = LayoutEngine.CalculateLayout(_document);
        }

        PagesHost.Children.Clear();
        PagesHost.Margin = _viewMode == WordViewModeKind.WebLayout ? new Thickness(0) : new Thickness(24);

        for (var i = 0; i < layout.Pages.Count; i++)
        {
            var pageLayout = layout.Pages[i];

            if (isContinuousMode)
            {
                // ページボーダー・側面罫線・インデント領域のない途切れ目ない1枚の白いキャンバスへ
                var viewportHeight = DocScrollViewer.ActualHeight > 120 ? DocScrollViewer.ActualHeight - 16 : 560;
                var contentBottom = pageLayout.Blocks.Count > 0
                    ? pageLayout.Blocks.Max(b => b.Y + b.Height)
                    : 120;
                pageLayout.Height = Math.Max(viewportHeight, contentBottom + 36);
            }

            // Read mode shows an arrow pointer and a warm background, but the click handler is
            // attached in every mode, so clicks still move the cursor there.
            var canvas = new DocumentPageCanvas
            {
                PageData = pageLayout,
                HidePageChrome = isContinuousMode,
                WarmPaperBackground = _viewMode == WordViewModeKind.ReadMode,
                Margin = isContinuousMode ? new Thickness(0) : new Thickness(0, 0, 0, 18),
                Cursor = _viewMode == WordViewModeKind.ReadMode ? Cursors.Arrow : Cursors.IBeam
            };

            canvas.MouseLeftButtonDown += OnPageCanvasMouseDown;
            // Only the page that holds the cursor's paragraph gets a caret; the other canvases
            // leave CursorPosition unset.
            UpdateCaretOnCanvas(canvas, pageLayout);
            PagesHost.Children.Add(canvas);
        }

        // The character count sums FullText over the Paragraphs list only, so text in tables,
        // shapes and WordArt is not counted.
        var charCount = _document.Paragraphs.Sum(p => p.FullText.Length);
        var modeLabel = _viewMode switch
        {
            WordViewModeKind.WebLayout => "Web レイアウト",
            WordViewModeKind.ReadMode => "閲覧モード",
            WordViewModeKind.Draft => "下書き",
            _ => "印刷レイアウト"
        };

        StatsText.Text = $"{modeLabel}  |  {layout.Pages.Count} ページ  |  {charCount} 文字  |  段落 {_document.Paragraphs.Count}";

        RefreshOutline();
        DrawRuler();

        // The side panes recompute only while visible; opening a pane triggers its own refresh.
        if (WordPressPane.Visibility == Visibility.Visible)
        {
            WordPressPane.RefreshPreview();
        }

        if (ProofreadPane.Visibility == Visibility.Visible)
        {
            ProofreadPane.RefreshAnalysis();
        }
    }

    /// <summary>
    /// Lays out on a temporary section 50000 pt tall, so everything fits on one page. Web layout
    /// uses the viewport width minus 36 (880 before the viewer is measured), and draft always uses
    /// 760; either is raised to at least 620 DIP and then converted to points. For example, a
    /// viewport 1236 wide gives 1200 DIP, which is 900 pt. The finally block puts the real section
    /// back even if layout throws, so saving and the ruler keep the document's own page settings.
    /// </summary>
    private DocumentLayout CalculateContinuousLayout()
    {
        var origSection = _document.Section;
        var viewW = _viewMode == WordViewModeKind.WebLayout
            ? (DocScrollViewer.ActualWidth > 120 ? DocScrollViewer.ActualWidth - 36 : 880)
            : 760;
        try
        {
            _document.Section = new WordSectionModel
            {
                PageWidthPt = Math.Max(620, viewW) * 72d / 96d,
                PageHeightPt = 50000,
                MarginLeftPt = 28,
                MarginRightPt = 28,
                MarginTopPt = 22,
                MarginBottomPt = 22
            };
            return LayoutEngine.CalculateLayout(_document);
        }
        finally
        {
            _document.Section = origSection;
        }
    }

    /// <summary>
    /// Finds this page's layout of the cursor's paragraph and places a 1.5-wide caret. With no
    /// matching run segment, as in an empty paragraph, the caret sits at the paragraph origin with
    /// height 16. The loop does not stop at the first match: when a run wraps and the offset falls
    /// exactly on the wrap point, both segments match and the later one wins, so the caret goes to
    /// the start of the next line.
    /// </summary>
    private void UpdateCaretOnCanvas(DocumentPageCanvas canvas, PageLayout page)
    {
        var targetPara = page.Blocks.OfType<ParagraphLayout>()
            .FirstOrDefault(p => p.SourceBlockIndex == _cursorBlockIdx);

        if (targetPara == null)
        {
            return;
        }

        double cx = targetPara.X;
        double cy = targetPara.Y;
        double ch = 16;

        foreach (var line in targetPara.Lines)
        {
            foreach (var run in line.Runs)
            {
                if (run.SourceRunIndex == _cursorRunIdx)
                {
                    if (_cursorOffset >= run.SourceCharStart && _cursorOffset <= run.SourceCharStart + run.Text.Length)
                    {
                        var runLocalOff = Math.Clamp(_cursorOffset - run.SourceCharStart, 0, run.Text.Length);

                        cx = run.X + MeasureSubstringWidth(run, runLocalOff);
                        cy = run.Y;
                        ch = run.Height;
                    }
                }
            }
        }

        canvas.CursorPosition = new Rect(cx, cy, 1.5, ch);
    }

    /// <summary>
    /// Measures the first len characters with the run's family (the default family when it is
    /// blank), weight and style, and converts its point size to DIPs, so 11 pt becomes about 14.67.
    /// WidthIncludingTrailingWhitespace lets a caret placed after spaces move past them.
    /// </summary>
    private static double MeasureSubstringWidth(RunLayout run, int len)
    {
        if (len <= 0 || string.IsNullOrEmpty(run.Text))
        {
            return 0;
        }

        var tf = new Typeface(
            new FontFamily(string.IsNullOrWhiteSpace(run.FontFamily) ? "Yu Gothic UI" : run.FontFamily),
            run.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            run.IsBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        var ft = new FormattedText(
            run.Text.Substring(0, len),
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            tf,
            run.FontSizePt * 96d / 72d,
            Brushes.Black,
            1.0);

        return ft.WidthIncludingTrailingWhitespace;
    }

    // =================================================================
    // クリック位置からカーソル位置を決定
    // =================================================================
    private void OnPageCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DocumentPageCanvas canvas)
        {
            var mousePos = e.GetPosition(canvas);
            var hit = canvas.HitTestPoint(mousePos);

            if (hit.HasValue)
            {
                if (hit.Value.BlockIndex >= 0)
                {
                    if (hit.Value.BlockIndex < _document.Blocks.Count)
                    {
                        _cursorBlockIdx = hit.Value.BlockIndex;
                        _cursorRunIdx = hit.Value.RunIndex;
                        _cursorOffset = hit.Value.CharOffset;
                        RefreshView();
                    }
                }
            }
        }

        ImeInputBox.Focus();
    }

    /// <summary>
    /// Falls back step by step: the cursor's block if it is a paragraph, otherwise the first
    /// paragraph in Blocks (moving the cursor there), otherwise a new empty paragraph added to both
    /// lists. It never returns null.
    /// </summary>
    private WordParagraphModel GetActiveParagraph()
    {
        EnsureInitialParagraph();

        if (_cursorBlockIdx >= 0 && _cursorBlockIdx < _document.Blocks.Count)
        {
            if (_document.Blocks[_cursorBlockIdx] is WordParagraphModel pm)
            {
                return pm;
            }
        }

        for (var i = 0; i < _document.Blocks.Count; i++)
        {
            if (_document.Blocks[i] is WordParagraphModel p)
            {
                _cursorBlockIdx = i;
                return p;
            }
        }

        var np = new WordParagraphModel();
        _document.Paragraphs.Add(np);
        _document.Blocks.Add(np);
        _cursorBlockIdx = _document.Blocks.Count - 1;
        return np;
    }

    /// <summary>
    /// Adds a default run to an empty paragraph and clamps the run index into range. The character
    /// offset is not clamped here, so callers clamp it against the run's length themselves.
    /// </summary>
    private WordRunModel GetActiveRun(WordParagraphModel para)
    {
        if (para.Runs.Count == 0)
        {
            para.Runs.Add(new WordRunModel { FontFamily = "Yu Gothic UI", FontSizePt = 11 });
            _cursorRunIdx = 0;
            _cursorOffset = 0;
        }

        _cursorRunIdx = Math.Clamp(_cursorRunIdx, 0, para.Runs.Count - 1);
        return para.Runs[_cursorRunIdx];
    }

    /// <summary>
    /// Every editing path ends here: set the modified flag, redraw everything, then tell the host
    /// so it can update its title or tab state.
    /// </summary>
    private void MarkDirty()
    {
        _isModified = true;
        RefreshView();
        NotifyStateChanged();
    }

    // 編集の直前に呼び、いまの文書状態を元に戻す履歴へ記録する
    private void RecordUndo()
    {
        _undo.Execute(new WordDocumentSnapshotCommand(_document));
    }

    // =================================================================
    // 文字入力パイプライン：PreviewTextInput でIMEの日本語入力（かな漢字変換含む）を確定文字列単位で捕捉
    // =================================================================
    private void OnImePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        if (e.Text == "\r" || e.Text == "\b")
        {
            return;
        }

        InsertTextAtCursor(e.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Inserts into the current run only, with the offset clamped to that run's length. For
    /// example, run "abc" with offset 5 clamps to 3, becomes "abcXY", and the cursor moves to 5.
    /// The snapshot is taken before the change so undo returns to the text before the insert.
    /// </summary>
    private void InsertTextAtCursor(string text)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);

        var localOffset = Math.Clamp(_cursorOffset, 0, run.Text.Length);
        run.Text = run.Text.Insert(localOffset, text);
        _cursorOffset = localOffset + text.Length;

        MarkDirty();
    }

    /// <summary>
    /// The paragraph and run are fetched before the key is examined, so any key press may create a
    /// default paragraph or run. The shortcuts fire only when Control is the sole modifier, because
    /// the check is an equality; Ctrl+Shift+Z does not match.
    /// </summary>
    private void OnImePreviewKeyDown(object sender, KeyEventArgs e)
    {
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);

        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.B:
                    OnToggleBold(sender, e);
                    e.Handled = true;
                    return;

                case Key.I:
                    OnToggleItalic(sender, e);
                    e.Handled = true;
                    return;

                case Key.U:
                    OnToggleUnderline(sender, e);
                    e.Handled = true;
                    return;

                case Key.S:
                    Save();
                    e.Handled = true;
                    return;

                case Key.F:
                    OpenFindDialog();
                    e.Handled = true;
                    return;

                case Key.Z:
                    // After undo or redo, MarkDirty redraws the restored document and marks it
                    // modified.
                    _undo.Undo();
                    MarkDirty();
                    e.Handled = true;
                    return;

                case Key.Y:
                    _undo.Redo();
                    MarkDirty();
                    e.Handled = true;
                    return;
            }
        }

        switch (e.Key)
        {
            // Backspace has three cases. Inside a run it deletes the character before the cursor:
            // "hello" at offset 3 becomes "helo" at offset 2. At the start of a run that has a run
            // before it, it deletes from that earlier run. At the start of the first run of a
            // later block, it joins this paragraph to the previous one.
            case Key.Back:
                if (_cursorOffset > 0 && run.Text.Length > 0)
                {
                    RecordUndo();
                    var localOff = Math.Clamp(_cursorOffset - 1, 0, run.Text.Length - 1);
                    run.Text = run.Text.Remove(localOff, 1);
                    _cursorOffset = localOff;
                    MarkDirty();
                }
                else if (_cursorRunIdx > 0)
                {
                    // The cursor moves into the previous run before deleting, so the deletion
                    // happens on the correct side of the run boundary.
                    var prevRun = para.Runs[_cursorRunIdx - 1];
                    _cursorRunIdx -= 1;
                    if (prevRun.IsTab || prevRun.IsLineBreak || prevRun.IsPageBreak)
                    {
                        // タブ・改行のランは 1 文字としてランごと消す
                        RecordUndo();
                        // After this removal, _cursorRunIdx points at the run that was active
                        // before, and offset 0 keeps the cursor where it visually was.
                        para.Runs.RemoveAt(_cursorRunIdx);
                        _cursorOffset = 0;
                    }
                    else
                    {
                        if (prevRun.Text.Length > 0)
                        {
                            RecordUndo();
                            prevRun.Text = prevRun.Text.Remove(prevRun.Text.Length - 1, 1);
                        }
                        // When the previous run is already empty, nothing is deleted and no undo
                        // entry is recorded, but the cursor still moves to that run.
                        _cursorOffset = prevRun.Text.Length;
                    }
                    MarkDirty();
                }
                else if (_cursorBlockIdx > 0)
                {
                    MergeWithPreviousParagraph(para);
                }
                e.Handled = true;
                break;

            case Key.Enter:
                SplitParagraphAtCursor(para, run);
                e.Handled = true;
                break;

            case Key.Tab:
                // Tab inserts four spaces as ordinary text, not a tab run.
                InsertTextAtCursor("    ");
                e.Handled = true;
                break;

            // Left, Right, Home and End move only within the current run; they never cross into a
            // neighbouring run or paragraph.
            case Key.Left:
                if (_cursorOffset > 0)
                {
                    _cursorOffset -= 1;
                }

                RefreshView();
                e.Handled = true;
                break;

            case Key.Right:
                if (_cursorOffset < run.Text.Length)
                {
                    _cursorOffset += 1;
                }

                RefreshView();
                e.Handled = true;
                break;

            case Key.Home:
                _cursorOffset = 0;
                RefreshView();
                e.Handled = true;
                break;

            case Key.End:
                _cursorOffset = run.Text.Length;
                RefreshView();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Text right of the cursor in the current run moves into a new paragraph, in a run that copies
    /// the current run's formatting, and every later run moves with it. For example, runs ["Hello",
    /// "World"] with the cursor at offset 2 of the first leave ["He"] and create a paragraph with
    /// runs ["llo", "World"]. Only Alignment and IsBullet carry over to the new paragraph.
    /// </summary>
    private void SplitParagraphAtCursor(WordParagraphModel para, WordRunModel run)
    {
        RecordUndo();
        var local = Math.Clamp(_cursorOffset, 0, run.Text.Length);
        var right = run.Text.Substring(local);
        run.Text = run.Text.Substring(0, local);

        var newPara = new WordParagraphModel
        {
            Alignment = para.Alignment,
            IsBullet = para.IsBullet
        };

        newPara.Runs.Add(new WordRunModel
        {
            Text = right,
            FontFamily = run.FontFamily,
            FontSizePt = run.FontSizePt,
            IsBold = run.IsBold,
            IsItalic = run.IsItalic,
            Underline = run.Underline,
            IsStrikeThrough = run.IsStrikeThrough,
            HighlightColorHex = run.HighlightColorHex,
            VerticalScript = run.VerticalScript,
            AsciiFontFamily = run.AsciiFontFamily,
            EastAsiaFontFamily = run.EastAsiaFontFamily,
            HyperlinkUrl = run.HyperlinkUrl,
            TextColorHex = run.TextColorHex
        });

        // The later runs are moved, not copied: the same run objects are added to the new
        // paragraph and then removed from the old one.
        var runIdx = para.Runs.IndexOf(run);
        if (runIdx >= 0 && runIdx < para.Runs.Count - 1)
        {
            var followingCount = para.Runs.Count - runIdx - 1;
            newPara.Runs.AddRange(para.Runs.GetRange(runIdx + 1, followingCount));
            para.Runs.RemoveRange(runIdx + 1, followingCount);
        }

        // The new paragraph goes right after the old one in Paragraphs, or at the end if the old
        // one isn't listed there. In Blocks it goes right after the cursor block, so both lists
        // hold it.
        var paraInDoc = _document.Paragraphs.IndexOf(para);
        _document.Paragraphs.Insert(paraInDoc >= 0 ? paraInDoc + 1 : _document.Paragraphs.Count, newPara);

        var insertBlockIdx = Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count);
        _document.Blocks.Insert(insertBlockIdx, newPara);

        _cursorBlockIdx = insertBlockIdx;
        _cursorRunIdx = 0;
        _cursorOffset = 0;

        MarkDirty();
    }

    /// <summary>
    /// Searches backward past tables, images and other non-paragraph blocks for a paragraph to join
    /// into; with none, nothing happens and no undo entry is recorded. Blocks that lie between the
    /// two paragraphs stay where they are.
    /// </summary>
    private void MergeWithPreviousParagraph(WordParagraphModel curPara)
    {
        var pI = _cursorBlockIdx - 1;
        while (pI >= 0 && _document.Blocks[pI] is not WordParagraphModel)
        {
            pI--;
        }

        if (pI < 0)
        {
            return;
        }

        RecordUndo();
        var prevPara = (WordParagraphModel)_document.Blocks[pI];
        // The cursor target is taken before the runs are moved. For example, previous runs ["ab",
        // "cd"] joined with ["ef"] put the cursor at run 1, offset 2, right after "cd". When the
        // previous paragraph has no runs, this gives run 0, offset 0, which is the start of the
        // first moved run.
        var cMerge = prevPara.Runs.LastOrDefault()?.Text.Length ?? 0;
        var rMerge = Math.Max(0, prevPara.Runs.Count - 1);

        foreach (var r in curPara.Runs)
        {
            prevPara.Runs.Add(r);
        }

        // The joined paragraph must leave both Blocks and Paragraphs, otherwise the counts and the
        // layout would still include it.
        _document.Blocks.Remove(curPara);
        _document.Paragraphs.Remove(curPara);

        _cursorBlockIdx = pI;
        _cursorRunIdx = rMerge;
        _cursorOffset = cMerge;

        MarkDirty();
    }

    // =================================================================
    // ルーラー描画と見出しアウトライン
    // =================================================================
    private void DrawRuler()
    {
        RulerCanvas.Children.Clear();
        var pageWidthPx = _document.Section.PageWidthPt * 96.0 / 72.0;
        RulerCanvas.Width = pageWidthPx;

        var leftMarginPx = _document.Section.MarginLeftPt * 96.0 / 72.0;
        var rightMarginPx = pageWidthPx - (_document.Section.MarginRightPt * 96.0 / 72.0);

        RulerCanvas.Children.Add(new Rectangle { Width = Math.Max(0, leftMarginPx), Height = 22, Fill = new SolidColorBrush(Color.FromRgb(229, 231, 235)) });

        var rightRegion = new Rectangle { Width = Math.Max(0, pageWidthPx - rightMarginPx), Height = 22, Fill = new SolidColorBrush(Color.FromRgb(229, 231, 235)) };
        Canvas.SetLeft(rightRegion, rightMarginPx);
        RulerCanvas.Children.Add(rightRegion);

        // Ticks are placed every half centimetre (96/2.54/2, about 18.9 DIP). Adding a fractional
        // step over and over drifts slightly, so a tick counts as a whole centimetre when it is
        // within 0.05 cm of one; those ticks are taller, and all but the one at 0 get a number
        // label.
        for (double px = 0; px <= pageWidthPx; px += 96.0 / 2.54 / 2)
        {
            var isEven = (Math.Abs((px / (96.0 / 2.54)) - Math.Round(px / (96.0 / 2.54))) < 0.05);
            var tick = new Line
            {
                X1 = px,
                X2 = px,
                Y1 = isEven ? 12 : 16,
                Y2 = 22,
                Stroke = Brushes.Gray,
                StrokeThickness = 0.8
            };
            RulerCanvas.Children.Add(tick);

            if (isEven && px > 10)
            {
                var lbl = new TextBlock
                {
                    Text = ((int)Math.Round(px / (96.0 / 2.54))).ToString(),
                    FontSize = 9,
                    Foreground = Brushes.DimGray
                };
                Canvas.SetLeft(lbl, px + 2);
                Canvas.SetTop(lbl, 2);
                RulerCanvas.Children.Add(lbl);
            }
        }
    }

    /// <summary>
    /// Lists heading paragraphs in block order, marking Heading1 with a square and indenting every
    /// other level. Each entry keeps its block index so a selection can move the cursor there. The
    /// list is rebuilt on every RefreshView.
    /// </summary>
    private void RefreshOutline()
    {
        var items = new List<OutlineItem>();
        for (var i = 0; i < _document.Blocks.Count; i++)
        {
            if (_document.Blocks[i] is WordParagraphModel p && p.HeadingLevel != HeadingLevelKind.None)
            {
                var prefix = p.HeadingLevel == HeadingLevelKind.Heading1 ? "■ " : "  • ";
                items.Add(new OutlineItem(prefix + p.FullText, i));
            }
        }

        OutlineListBox.ItemsSource = items;
    }

    /// <summary>
    /// Moves the cursor to the start of the chosen heading's first run.
    /// </summary>
    private void OnOutlineSelected(object sender, SelectionChangedEventArgs e)
    {
        if (OutlineListBox.SelectedItem is OutlineItem oi)
        {
            _cursorBlockIdx = oi.BlockIndex;
            _cursorRunIdx = 0;
            _cursorOffset = 0;
            RefreshView();
        }
    }

    // =================================================================
    // ツールバー・リボンイベントハンドラ連結
    // =================================================================
    private void OnNewClick(object sender, RoutedEventArgs e)
    {
        NewDocument();
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        ShowOpenDialog();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        Save();
    }

    private void OnSaveAsClick(object sender, RoutedEventArgs e)
    {
        SaveAs();
    }

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        _undo.Undo();
        MarkDirty();
    }

    private void OnRedoClick(object sender, RoutedEventArgs e)
    {
        _undo.Redo();
        MarkDirty();
    }

    /// <summary>
    /// ConfirmClose runs before the file dialog, so a save the user agrees to happens even if they
    /// then cancel the dialog. LoadFile shows its own errors, so its result is not checked here.
    /// </summary>
    public void ShowOpenDialog()
    {
        if (!ConfirmClose())
        {
            return;
        }

        var dlg = new OpenFileDialog
        {
            Filter = "対応文書すべて (*.docx;*.docm;*.dotx;*.doc;*.rtf;*.jtd;*.jtt;*.jfw;*.jsw;*.txt)|*.docx;*.docm;*.dotx;*.doc;*.rtf;*.jtd;*.jtt;*.jfw;*.jsw;*.txt|" +
                     "Word (*.docx;*.doc)|*.docx;*.doc|一太郎 (*.jtd;*.jfw)|*.jtd;*.jfw|すべて (*.*)|*.*"
        };

        if (dlg.ShowDialog() == true)
        {
            LoadFile(dlg.FileName);
        }
    }

    /// <summary>
    /// There is no text selection, so the new family applies to the whole run under the cursor.
    /// Only items whose content is a plain string are used.
    /// </summary>
    private void OnFontFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        if (FontFamilyCombo.SelectedItem is ComboBoxItem item)
        {
            if (item.Content is string fam)
            {
                RecordUndo();
                var para = GetActiveParagraph();
                var run = GetActiveRun(para);
                run.FontFamily = fam;
                MarkDirty();
            }
        }
    }

    private void OnFontSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        if (FontSizeCombo.SelectedItem is ComboBoxItem item)
        {
            // The item text is parsed with the invariant culture, so "11" or "10.5" work whatever
            // the UI locale; text that does not parse changes nothing.
            if (double.TryParse(item.Content?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var sz))
            {
                RecordUndo();
                var para = GetActiveParagraph();
                var run = GetActiveRun(para);
                run.FontSizePt = sz;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// The format toggles, like the font changes, apply to the whole active run.
    /// </summary>
    private void OnToggleBold(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        run.IsBold = !run.IsBold;
        MarkDirty();
    }

    private void OnToggleItalic(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        run.IsItalic = !run.IsItalic;
        MarkDirty();
    }

    private void OnToggleUnderline(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        // Only None and Single are toggled; any other underline style counts as set and becomes
        // None.
        run.Underline = run.Underline == UnderlineKind.None ? UnderlineKind.Single : UnderlineKind.None;
        MarkDirty();
    }

    private void OnToggleStrike(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        run.IsStrikeThrough = !run.IsStrikeThrough;
        MarkDirty();
    }

    private void OnTextColorSelected(object sender, string hex)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        // An empty color falls back to black, while an empty highlight value is stored as it is.
        run.TextColorHex = string.IsNullOrEmpty(hex) ? "000000" : hex;
        MarkDirty();
    }

    private void OnHighlightColorSelected(object sender, string hex)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        var run = GetActiveRun(para);
        run.HighlightColorHex = hex;
        MarkDirty();
    }

    private void OnAlignLeft(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        GetActiveParagraph().Alignment = TextAlignmentKind.Left;
        MarkDirty();
    }

    private void OnAlignCenter(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        GetActiveParagraph().Alignment = TextAlignmentKind.Center;
        MarkDirty();
    }

    private void OnAlignRight(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        GetActiveParagraph().Alignment = TextAlignmentKind.Right;
        MarkDirty();
    }

    private void OnAlignJustify(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        GetActiveParagraph().Alignment = TextAlignmentKind.Justify;
        MarkDirty();
    }

    private void OnToggleBullet(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        para.IsBullet = !para.IsBullet;
        // The marker text is kept in step with the flag: "• " when on, empty when off.
        para.ListMarkerText = para.IsBullet ? "• " : string.Empty;
        MarkDirty();
    }

    /// <summary>
    /// The paragraph styles set the heading level and restyle every run: normal is 11 pt, not bold,
    /// black; Heading 1 is 20 pt bold; Heading 2 is 15 pt bold. Family, italics and underline stay
    /// as they are.
    /// </summary>
    private void OnStyleNormal(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        para.HeadingLevel = HeadingLevelKind.None;
        foreach (var r in para.Runs)
        {
            r.FontSizePt = 11;
            r.IsBold = false;
            r.TextColorHex = "000000";
        }
        MarkDirty();
    }

    private void OnStyleH1(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        para.HeadingLevel = HeadingLevelKind.Heading1;
        foreach (var r in para.Runs)
        {
            r.FontSizePt = 20;
            r.IsBold = true;
            r.TextColorHex = "185ABD";
        }
        MarkDirty();
    }

    private void OnStyleH2(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var para = GetActiveParagraph();
        para.HeadingLevel = HeadingLevelKind.Heading2;
        foreach (var r in para.Runs)
        {
            r.FontSizePt = 15;
            r.IsBold = true;
            r.TextColorHex = "2B579A";
        }
        MarkDirty();
    }

    /// <summary>
    /// Builds a 3×3 table whose first row is bold and shaded as headers. The undo snapshot is taken
    /// after building but before the table joins the document, so undo removes it. It goes into
    /// Blocks after the cursor block and at the end of Tables; the cursor stays where it was.
    /// </summary>
    private void OnInsertTableClick(object sender, RoutedEventArgs e)
    {
        var tbl = new WordTableModel { RowCount = 3, ColumnCount = 3 };
        for (var r = 0; r < 3; r++)
        {
            var row = new List<WordTableCellModel>();
            for (var c = 0; c < 3; c++)
            {
                row.Add(new WordTableCellModel
                {
                    Text = r == 0 ? $"見出し{c + 1}" : $"データ{r}-{c + 1}",
                    IsBold = r == 0,
                    BackgroundColorHex = r == 0 ? "E8EEF5" : "FFFFFF"
                });
            }
            tbl.Rows.Add(row);
        }

        RecordUndo();
        _document.Tables.Add(tbl);
        var idx = Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count);
        _document.Blocks.Insert(idx, tbl);
        MarkDirty();
        StatusText.Text = "3×3の表を挿入しました。";
    }

    private void OnInsertImageClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "画像ファイル (*.png;*.jpg;*.bmp)|*.png;*.jpg;*.bmp" };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // If the picked file cannot be read, the error is shown and nothing is inserted, so no
        // undo entry is recorded.
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"読み込みエラー:\n{ex.Message}", "JalraTia Word", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Sizes are in EMU, 914400 per inch, so 2200000 × 1600000 is about 2.41 × 1.75 inches.
        var img = new WordImageModel
        {
            ImageData = bytes,
            ContentType = "image/png",
            WidthEmu = 2200000,
            HeightEmu = 1600000
        };

        RecordUndo();
        _document.Images.Add(img);
        _document.Blocks.Insert(Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), img);
        MarkDirty();
    }

    private void OnInsertShapeClick(object sender, RoutedEventArgs e)
    {
        // 2000000 × 800000 EMU is about 2.19 × 0.87 inches.
        var shp = new WordShapeModel
        {
            ShapeType = ShapeTypeKind.Rectangle,
            FillColorHex = "DBEAFE",
            OutlineColorHex = "185ABD",
            Text = "図形テキスト",
            WidthEmu = 2000000,
            HeightEmu = 800000
        };

        RecordUndo();
        _document.Shapes.Add(shp);
        _document.Blocks.Insert(Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), shp);
        MarkDirty();
    }

    private void OnInsertWordArtClick(object sender, RoutedEventArgs e)
    {
        // The dialog opens with a starting text; if it is cancelled, the document is not touched.
        var dlg = new WordArtDialog("DaldeTix") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var result = dlg.ResultModel;
        RecordUndo();
        _document.WordArts.Add(result);
        _document.Blocks.Insert(Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), result);
        MarkDirty();
        StatusText.Text = $"ワードアート（{result.Preset}）を挿入しました。";
    }

    /// <summary>
    /// Asks for the header and footer one after the other; each prompt returns its previous value
    /// if closed without OK. When neither changed, no undo entry is recorded and the document is
    /// not marked modified.
    /// </summary>
    private void OnHeaderFooterClick(object sender, RoutedEventArgs e)
    {
        var hdr = PromptSimple("ヘッダー設定", "ヘッダー文字列 ({Page}/{TotalPages} 利用可):", _document.Section.HeaderText);
        var ftr = PromptSimple("フッター設定", "フッター文字列 ({Page}/{TotalPages} 利用可):", _document.Section.FooterText);
        if (hdr == _document.Section.HeaderText && ftr == _document.Section.FooterText) return;

        RecordUndo();
        _document.Section.HeaderText = hdr;
        _document.Section.FooterText = ftr;
        MarkDirty();
    }

    /// <summary>
    /// The page break is a paragraph holding a single page-break run, inserted in Blocks after the
    /// cursor block.
    /// </summary>
    private void OnInsertPageBreakClick(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var pBreak = new WordParagraphModel();
        pBreak.Runs.Add(new WordRunModel { IsPageBreak = true });
        _document.Paragraphs.Add(pBreak);
        _document.Blocks.Insert(Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), pBreak);
        MarkDirty();
    }

    /// <summary>
    /// 595.3 × 841.9 pt is A4; landscape swaps width and height. The margins stay as they are.
    /// </summary>
    private void OnPortraitClick(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        _document.Section.IsLandscape = false;
        _document.Section.PageWidthPt = 595.3;
        _document.Section.PageHeightPt = 841.9;
        MarkDirty();
    }

    private void OnLandscapeClick(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        _document.Section.IsLandscape = true;
        _document.Section.PageWidthPt = 841.9;
        _document.Section.PageHeightPt = 595.3;
        MarkDirty();
    }

    private void OnMarginsNarrowClick(object sender, RoutedEventArgs e)
    {
        SetMargins(36);
    }

    private void OnMarginsNormalClick(object sender, RoutedEventArgs e)
    {
        SetMargins(72);
    }

    private void OnMarginsWideClick(object sender, RoutedEventArgs e)
    {
        SetMargins(96);
    }

    /// <summary>
    /// Sets the same margin on all four sides; in points, 36 is half an inch, 72 one inch and 96
    /// one and a third inches.
    /// </summary>
    private void SetMargins(double pt)
    {
        RecordUndo();
        _document.Section.MarginTopPt = pt;
        _document.Section.MarginBottomPt = pt;
        _document.Section.MarginLeftPt = pt;
        _document.Section.MarginRightPt = pt;
        MarkDirty();
    }

    private void OnViewPrintLayoutClick(object sender, RoutedEventArgs e)
    {
        SetViewMode(WordViewModeKind.PrintLayout);
    }

    private void OnViewWebLayoutClick(object sender, RoutedEventArgs e)
    {
        SetViewMode(WordViewModeKind.WebLayout);
    }

    private void OnViewReadModeClick(object sender, RoutedEventArgs e)
    {
        SetViewMode(WordViewModeKind.ReadMode);
    }

    private void OnViewDraftClick(object sender, RoutedEventArgs e)
    {
        SetViewMode(WordViewModeKind.Draft);
    }

    /// <summary>
    /// Updates the checked state of the four view buttons, the ruler, which shows only in print and
    /// draft views and only when its toggle is on, and the viewer background, then redraws, because
    /// continuous and paged layouts differ.
    /// </summary>
    public void SetViewMode(WordViewModeKind mode)
    {
        _viewMode = mode;

        if (ViewPrintBtn != null)
        {
            ViewPrintBtn.IsChecked = mode == WordViewModeKind.PrintLayout;
        }

        if (ViewWebBtn != null)
        {
            ViewWebBtn.IsChecked = mode == WordViewModeKind.WebLayout;
        }

        if (ViewReadBtn != null)
        {
            ViewReadBtn.IsChecked = mode == WordViewModeKind.ReadMode;
        }

        if (ViewDraftBtn != null)
        {
            ViewDraftBtn.IsChecked = mode == WordViewModeKind.Draft;
        }

        var hasRulerView = mode is WordViewModeKind.PrintLayout or WordViewModeKind.Draft;
        if (RulerBar != null && RulerToggle != null)
        {
            RulerBar.Visibility = hasRulerView && RulerToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        if (DocScrollViewer != null)
        {
            DocScrollViewer.Background = mode switch
            {
                WordViewModeKind.WebLayout => Brushes.White,
                WordViewModeKind.ReadMode => new SolidColorBrush(Color.FromRgb(243, 239, 230)),
                _ => new SolidColorBrush(Color.FromRgb(233, 234, 237))
            };
        }

        RefreshView();
    }

    /// <summary>
    /// Uses the same rule as SetViewMode, so the toggle cannot show the ruler in web or read view.
    /// </summary>
    private void OnToggleRuler(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || RulerBar == null || RulerToggle == null)
        {
            return;
        }

        var hasRulerView = _viewMode is WordViewModeKind.PrintLayout or WordViewModeKind.Draft;
        RulerBar.Visibility = hasRulerView && RulerToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnToggleOutline(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || OutlinePane == null || OutlineToggle == null)
        {
            return;
        }

        OutlinePane.Visibility = OutlineToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Zooms both axes through the shared transform and shows the factor as a percentage, for
    /// example 1.25 shows "125%".
    /// </summary>
    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing || ZoomTransform == null || ZoomLabel == null)
        {
            return;
        }

        ZoomTransform.ScaleX = e.NewValue;
        ZoomTransform.ScaleY = e.NewValue;
        ZoomLabel.Text = $"{Math.Round(e.NewValue * 100)}%";
    }

    private void OnOpenFindReplace(object sender, RoutedEventArgs e)
    {
        OpenFindDialog();
    }

    private void OpenFindDialog()
    {
        // The handlers are attached only when a new dialog is created, so reopening a live dialog
        // just activates it without doubling them.
        if (_findDialog == null || !_findDialog.IsLoaded)
        {
            _findDialog = new FindReplaceDialog { Owner = Window.GetWindow(this) };
            // Searches Blocks.Count blocks starting at the one after the cursor and wrapping
            // around, so the cursor's own block is checked last. For example, with 5 blocks and
            // the cursor at 3, the order is 4, 0, 1, 2, 3. Only paragraph FullText is matched, and
            // the cursor goes to the start of the paragraph, not to the match. With no blocks, the
            // loop body never runs.
            _findDialog.FindNextRequested += (_, req) =>
            {
                var cmp = req.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                for (var i = 0; i < _document.Blocks.Count; i++)
                {
                    var bPos = (_cursorBlockIdx + 1 + i) % _document.Blocks.Count;
                    if (_document.Blocks[bPos] is WordParagraphModel p && p.FullText.Contains(req.FindText, cmp))
                    {
                        _cursorBlockIdx = bPos;
                        _cursorRunIdx = 0;
                        _cursorOffset = 0;
                        RefreshView();
                        _findDialog.SetStatus($"段落 {bPos + 1} で見つかりました。");
                        return;
                    }
                }
                _findDialog.SetStatus("見つかりませんでした。");
            };

            _findDialog.ReplaceRequested += (_, req) => ReplaceInDocument(req, true);
            _findDialog.ReplaceAllRequested += (_, req) => ReplaceInDocument(req, false);
            _findDialog.Show();
        }
        else
        {
            _findDialog.Activate();
        }
    }

    /// <summary>
    /// Replace One goes through blocks starting at the cursor's own block, wrapping, and changes
    /// only the first match in the first run that contains one. Replace All goes through the
    /// Paragraphs list and replaces every match run by run. Matching is done per run, so text split
    /// across two runs is not found. The undo snapshot is taken once, before the first change.
    /// </summary>
    private void ReplaceInDocument(FindReplaceRequest req, bool single)
    {
        var count = 0;
        var cmp = req.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        var targets = single
            ? _document.Blocks.Skip(_cursorBlockIdx).Concat(_document.Blocks.Take(_cursorBlockIdx)).OfType<WordParagraphModel>()
            : _document.Paragraphs.AsEnumerable();

        foreach (var p in targets)
        {
            foreach (var r in p.Runs)
            {
                int at = r.Text.IndexOf(req.FindText, cmp);
                if (at >= 0)
                {
                    if (count == 0) RecordUndo();
                    // For Replace All, the number of matches in a run is the length removed by
                    // deleting every match, divided by the search length. For example, "abab" with
                    // "ab" becomes "", giving (4 - 0) / 2 = 2.
                    count += single ? 1 : (r.Text.Length - r.Text.Replace(req.FindText, "", cmp).Length) / req.FindText.Length;
                    r.Text = single ? r.Text.Remove(at, req.FindText.Length).Insert(at, req.ReplaceText) : r.Text.Replace(req.FindText, req.ReplaceText, cmp);
                    if (single)
                    {
                        break;
                    }
                }
            }

            if (single && count > 0)
            {
                break;
            }
        }

        if (count > 0)
        {
            MarkDirty();
        }

        _findDialog?.SetStatus($"{count} か所置換しました。");
    }

    /// <summary>
    /// Each page canvas of the current view is printed as its own PrintVisual job, so a continuous
    /// view prints as one tall visual.
    /// </summary>
    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        var pd = new PrintDialog();
        if (pd.ShowDialog() == true)
        {
            foreach (var canvas in PagesHost.Children.OfType<DocumentPageCanvas>())
            {
                // 印刷するページにはカーソルを描かない
                var caret = canvas.CursorPosition;
                canvas.CursorPosition = null;
                // UpdateLayout makes the canvas redraw without the caret before it is printed; the
                // caret is put back afterwards.
                canvas.UpdateLayout();
                pd.PrintVisual(canvas, DocumentTitle);
                canvas.CursorPosition = caret;
            }
        }
    }

    private void OnOpenVbaIdeClick(object sender, RoutedEventArgs e)
    {
        // Opens the macro editor as a modal window on the document's module collection; any run or
        // change it reports marks the document modified.
        var ide = new VbaIdeWindow(
            _document.VbaModules,
            onExecutedOrChanged: () => MarkDirty(),
            wordDoc: _document)
        {
            Owner = Window.GetWindow(this)
        };
        ide.ShowDialog();
    }

    private void OnRunFirstMacroClick(object sender, RoutedEventArgs e)
    {
        // With no macro modules, the editor opens instead so one can be written.
        if (_document.VbaModules.Count == 0)
        {
            OnOpenVbaIdeClick(sender, e);
            return;
        }

        try
        {
            // The snapshot is taken before the macro runs, so its changes can be undone in one
            // step.
            RecordUndo();
            DaldeTix.Core.VBA.VbaEditorService.ExecuteWordMacro(
                _document.VbaModules,
                null, _document);
            MarkDirty();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"マクロエラー:\n{ex.Message}", "JalraTia VBA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnOpenBackstageClick(object sender, RoutedEventArgs e)
    {
        Backstage.RefreshRecentList(_currentFilePath, $"段落数: {_document.Paragraphs.Count} / 表: {_document.Tables.Count} / 文字数: {_document.Paragraphs.Sum(p => p.FullText.Length)}");
        Backstage.Visibility = Visibility.Visible;
    }

    private void OnBackstageClose(object? s, EventArgs e)
    {
        Backstage.Visibility = Visibility.Collapsed;
    }

    private void OnBackstageNew(object? s, EventArgs e)
    {
        NewDocument();
    }

    private void OnBackstageOpen(object? s, EventArgs e)
    {
        ShowOpenDialog();
    }

    /// <summary>
    /// Recent files of this kind load here after ConfirmClose; other kinds are handed to the host
    /// through RequestOpenFile.
    /// </summary>
    private void OnBackstageOpenRecent(object? s, string path)
    {
        var kind = RecentFilesService.DetectDocumentKind(path);
        if (kind == DocumentKind.Word)
        {
            if (ConfirmClose())
            {
                LoadFile(path);
            }
        }
        else
        {
            RequestOpenFile?.Invoke(this, path);
        }
    }

    private void OnBackstageSave(object? s, EventArgs e)
    {
        Save();
    }

    private void OnBackstageSaveAs(object? s, EventArgs e)
    {
        SaveAs();
    }

    private void OnBackstagePrint(object? s, EventArgs e)
    {
        OnPrintClick(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Export writes a copy only: the current path, the modified flag and the recent list stay
    /// unchanged.
    /// </summary>
    private void OnBackstageExport(object? s, EventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "テキスト (*.txt)|*.txt|一太郎 (*.jtd)|*.jtd|RTF (*.rtf)|*.rtf", FileName = "export.txt" };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                WordDocumentIO.Save(_document, dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存エラー:\n{ex.Message}", "JalraTia Word", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Builds a small modal input window in code. OK sets DialogResult, which closes the window,
    /// and IsDefault lets Enter press OK. Closing any other way returns defaultVal, so callers see
    /// no change.
    /// </summary>
    private string PromptSimple(string title, string label, string defaultVal)
    {
        var win = new Window
        {
            Title = title,
            Width = 380,
            Height = 155,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize
        };

        var stack = new StackPanel { Margin = new Thickness(14) };
        stack.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 8) });
        var tx = new TextBox { Text = defaultVal, Height = 26, Margin = new Thickness(0, 0, 0, 10) };
        stack.Children.Add(tx);

        var btn = new Button { Content = "OK", Width = 80, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        btn.Click += (_, _) => { win.DialogResult = true; };
        stack.Children.Add(btn);

        win.Content = stack;
        return win.ShowDialog() == true ? tx.Text : defaultVal;
    }

    // =================================================================
    // 校正機能イベントハンドラ（WordPress向け・文章校正）
    // =================================================================
    private void OnWpQuickCopyClick(object sender, RoutedEventArgs e)
    {
        WordPressPane.CopyQuick(true);
        StatusText.Text = "WordPress用HTMLをクリップボードにコピーしました";
    }

    /// <summary>
    /// The right-hand panes are exclusive: all are closed first, and this pane reopens only if it
    /// was closed, so a second click hides it.
    /// </summary>
    private void OnWpPaneToggleClick(object sender, RoutedEventArgs e)
    {
        var wasOpen = WordPressPane.Visibility == Visibility.Visible;
        CloseAllRightPanes();
        if (!wasOpen)
        {
            WordPressPane.Visibility = Visibility.Visible;
            WordPressPane.RefreshPreview();
        }
    }

    private void OnCloseRightPane(object? sender, EventArgs e)
    {
        CloseAllRightPanes();
    }

    private void CloseAllRightPanes()
    {
        WordPressPane.Visibility = Visibility.Collapsed;
        ProofreadPane.Visibility = Visibility.Collapsed;
        AddinHostPane.Visibility = Visibility.Collapsed;
    }

    private void OnProofreadToggleClick(object sender, RoutedEventArgs e)
    {
        ToggleProofreadPane();
    }

    private void ToggleProofreadPane()
    {
        var wasOpen = ProofreadPane.Visibility == Visibility.Visible;
        CloseAllRightPanes();
        if (!wasOpen)
        {
            ProofreadPane.Visibility = Visibility.Visible;
            ProofreadPane.RefreshAnalysis();
        }
    }

    /// <summary>
    /// The snapshot is taken before the pane applies its fixes, so the batch can be undone
    /// together. The pane is then opened if it was hidden, so the results are visible.
    /// </summary>
    private void OnProofreadFixAllClick(object sender, RoutedEventArgs e)
    {
        RecordUndo();
        var count = ProofreadPane.ApplyAllAutoFixes();
        StatusText.Text = count > 0
            ? $"文章校正: {count} か所を自動修正しました"
            : "文章校正: 自動修正が必要な箇所はありませんでした";

        if (ProofreadPane.Visibility != Visibility.Visible)
        {
            CloseAllRightPanes();
            ProofreadPane.Visibility = Visibility.Visible;
            ProofreadPane.RefreshAnalysis();
        }
    }

    /// <summary>
    /// Shows the analysis report's statistics and counts in a message box.
    /// </summary>
    private void OnWordCountClick(object sender, RoutedEventArgs e)
    {
        var report = ProofreadingService.Analyze(_document);
        var msg =
            $"文字数（空白含む）: {report.TotalChars:N0} 文字\n" +
            $"文字数（空白除く）: {report.NonSpaceChars:N0} 文字\n" +
            $"段落数: {report.ParagraphCount:N0} 段落\n" +
            $"文数: {report.SentenceCount:N0} 文\n" +
            $"文体傾向: {report.DominantStyleLabel}\n" +
            $"読了時間の目安: 約 {report.ReadMinutes:0.0} 分\n" +
            $"校正検出数: 誤り {report.ErrorCount} / 注意 {report.WarningCount} / 提案 {report.SuggestionCount}";

        MessageBox.Show(msg, "文字カウント・文章統計", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Converts a paragraph-wide character index into a run index and an in-run offset, counting
    /// tab and line-break runs as one character each. For example, runs ["abc", tab, "de"] and
    /// index 5 give run 2, offset 1. An index that falls exactly on a boundary picks the earlier
    /// run, and an index past the end lands in the last run, clamped to its length. A block index
    /// outside Blocks is ignored.
    /// </summary>
    private void NavigateToBlock(int blockIdx, int charOffset)
    {
        if (blockIdx < 0 || blockIdx >= _document.Blocks.Count)
        {
            return;
        }

        _cursorBlockIdx = blockIdx;
        _cursorRunIdx = 0;
        _cursorOffset = 0;

        if (_document.Blocks[blockIdx] is WordParagraphModel para && para.Runs.Count > 0)
        {
            var acc = 0;
            for (var i = 0; i < para.Runs.Count; i++)
            {
                var rr = para.Runs[i];
                var runTextLen = rr.IsTab || rr.IsLineBreak ? 1 : rr.Text.Length;
                if (charOffset <= acc + runTextLen || i == para.Runs.Count - 1)
                {
                    _cursorRunIdx = i;
                    _cursorOffset = Math.Clamp(charOffset - acc, 0, rr.Text.Length);
                    break;
                }

                acc += runTextLen;
            }
        }

        RefreshView();
        ImeInputBox.Focus();
    }

    // ==================================================================
    // アドイン機能（オフィスアドイン・VBAアドイン — Backstage / リボン）
    // ==================================================================
    private async void OnAddinManagerClick(object sender, RoutedEventArgs e)
    {
        await AddinRibbonHelper.OpenManagerAsync(
            this,
            DaldeTix.Core.Addins.OfficeHostKind.Word,
            RefreshAddinRibbon,
            entry => LaunchWordAddin(entry, null));
    }

    /// <summary>
    /// Rebuilds the ribbon's add-in buttons; clicks start LaunchWordAddin without awaiting it.
    /// </summary>
    private void RefreshAddinRibbon()
    {
        var buttonStyle = TryFindResource("RibbonButtonStyle") as Style;
        AddinRibbonHelper.PopulateButtons(
            AddinButtonsPanel,
            DaldeTix.Core.Addins.OfficeHostKind.Word,
            buttonStyle,
            (entry, cmd) => _ = LaunchWordAddin(entry, cmd));
    }

    /// <summary>
    /// Office add-ins load into the host pane, which closes the other right-hand panes first. Any
    /// other kind is tried as a macro add-in run against this document, and the document is marked
    /// modified only when that run reports success.
    /// </summary>
    private async Task LaunchWordAddin(DaldeTix.Core.Addins.OfficeAddinEntry entry, DaldeTix.Core.Addins.OfficeAddinCommandModel? cmd)
    {
        if (entry.Kind == DaldeTix.Core.Addins.OfficeAddinKind.OfficeAddin)
        {
            CloseAllRightPanes();
            AddinHostPane.Visibility = Visibility.Visible;
            await AddinHostPane.LoadAddinAsync(entry, cmd);
            return;
        }

        if (AddinRibbonHelper.TryRunVbaAddin(entry, mods => DaldeTix.Core.VBA.VbaEditorService.ExecuteWordMacro(mods, null, _document)))
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// ToString returns the label, so the outline list shows it without an item template.
    /// </summary>
    private sealed record OutlineItem(string Label, int BlockIndex)
    {
        public override string ToString() => Label;
    }
}
