/*
 * Handles the Word workspace's editing keys, toolbar and ribbon commands for a document model that
 * keeps paragraphs, tables, images, shapes and word art both in type-specific lists and in the
 * ordered Blocks list. The cursor is three shared fields: a block index, a run index within that
 * paragraph, and a character offset within that run. Nearly every edit follows the same order:
 * read the active paragraph or run, call RecordUndo before changing anything, mutate the model,
 * then call MarkDirty. View-only actions such as cursor moves, rulers, outline, view modes and
 * zoom change no model data and call RefreshView or set control properties directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Workspaces
{
    public partial class WordWorkspaceControl
    {
        /// <summary>
        /// Routes key presses. Control or Meta shortcuts run first and return. Other keys with a
        /// modifier, such as Ctrl+Left, fall through to the plain-key switch.
        /// </summary>
        private void OnImeKeyDown(object? sender, KeyEventArgs e)
        {
            // Both lookups happen before any key is checked, so every branch below works on the
            // same paragraph and run.
            var para = GetActiveParagraph();
            var run = GetActiveRun(para);

            // キーボードショートカット ⌘(Mac) / Ctrl(Win)
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
            {
                switch (e.Key)
                {
                    case Key.B: OnToggleBold(sender, e); e.Handled = true; return;
                    case Key.I: OnToggleItalic(sender, e); e.Handled = true; return;
                    case Key.U: OnToggleUnderline(sender, e); e.Handled = true; return;
                    // The save task is discarded rather than awaited, so the handler returns at
                    // once while the save runs.
                    case Key.S: _ = SaveAsync(); e.Handled = true; return;
                    case Key.F: OpenFindDialog(); e.Handled = true; return;
                    // Undo and redo can restore shorter runs, so the cursor is clamped before the
                    // view is marked dirty and redrawn.
                    case Key.Z: _undo.Undo(); ClampCursorToRun(); MarkDirty(); e.Handled = true; return;
                    case Key.Y: _undo.Redo(); ClampCursorToRun(); MarkDirty(); e.Handled = true; return;
                }
            }

            switch (e.Key)
            {
                // Backspace has three levels: delete inside the current run, then reach into the
                // previous run, then merge with the previous paragraph.
                case Key.Back:
                    if (_cursorOffset > 0 && run.Text.Length > 0)
                    {
                        // The index is clamped to the last character so an offset past the end
                        // still deletes something. With "abcd" and offset 3, ptr is 2 and "abd"
                        // remains with the cursor at 2. With offset 7, ptr clamps to 3 and the
                        // final 'd' goes.
                        int ptr = System.Math.Clamp(_cursorOffset - 1, 0, run.Text.Length - 1);
                        RecordUndo();
                        run.Text = run.Text.Remove(ptr, 1);
                        _cursorOffset = ptr;
                        MarkDirty();
                    }
                    else if (_cursorRunIdx > 0)
                    {
                        // ランの先頭では前のランの最後の 1 文字を消す (タブ・改行のランはランごと)
                        var prevRun = para.Runs[--_cursorRunIdx];
                        if (prevRun.IsTab || prevRun.IsLineBreak || prevRun.IsPageBreak)
                        {
                            RecordUndo();
                            // After RemoveAt, the same index points at the run the cursor started
                            // in, so offset 0 keeps the cursor where it was.
                            para.Runs.RemoveAt(_cursorRunIdx);
                            _cursorOffset = 0;
                        }
                        else
                        {
                            // An empty previous run records no undo step, but the cursor still
                            // moves to its end, which is 0.
                            if (prevRun.Text.Length > 0)
                            {
                                RecordUndo();
                                prevRun.Text = prevRun.Text.Remove(prevRun.Text.Length - 1, 1);
                            }
                            _cursorOffset = prevRun.Text.Length;
                        }
                        MarkDirty();
                    }
                    else if (_cursorBlockIdx > 0)
                    {
                        MergeWithPreviousParagraph(para);
                    }
                    // The key counts as handled even at the very start of the document, where no
                    // branch deletes anything.
                    e.Handled = true;
                    break;

                case Key.Enter:
                    SplitParagraphAtCursor(para, run);
                    e.Handled = true;
                    break;

                case Key.Tab:
                    // Tab inserts four spaces as plain text rather than a tab run.
                    InsertTextAtCursor("    ");
                    e.Handled = true;
                    break;

                case Key.Left:
                    // Left and Right stay within the current run: the offset is bounded by 0 and
                    // the run's length, and the run index never changes.
                    if (_cursorOffset > 0) _cursorOffset--;
                    RefreshView();
                    e.Handled = true;
                    break;

                case Key.Right:
                    if (_cursorOffset < run.Text.Length) _cursorOffset++;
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
        /// Splits the paragraph at the cursor. Text after the offset becomes a new first run that
        /// copies the current run's formatting. Every run after the current one moves to the new
        /// paragraph. For "Hello" with the cursor at 2, "He" stays and "llo" starts the next
        /// paragraph.
        /// </summary>
        private void SplitParagraphAtCursor(WordParagraphModel para, WordRunModel run)
        {
            // Clamping keeps Substring in range if the offset is stale after an edit elsewhere.
            int splitPos = System.Math.Clamp(_cursorOffset, 0, run.Text.Length);
            RecordUndo();
            string after = run.Text.Substring(splitPos);
            run.Text = run.Text.Substring(0, splitPos);

            // Only alignment and bullet state carry over; other paragraph properties keep the new
            // model's defaults.
            var nextPara = new WordParagraphModel
            {
                Alignment = para.Alignment,
                IsBullet = para.IsBullet
            };
            nextPara.Runs.Add(new WordRunModel
            {
                Text = after,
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

            // IndexOf returns -1 if the run is not in the list. In that case, and when the run is
            // already last, no runs are moved.
            int runIdx = para.Runs.IndexOf(run);
            if (runIdx >= 0 && runIdx < para.Runs.Count - 1)
            {
                // GetRange copies the tail into the new paragraph before RemoveRange drops it from
                // the old one. Reversing the two would lose the runs.
                nextPara.Runs.AddRange(para.Runs.GetRange(runIdx + 1, para.Runs.Count - runIdx - 1));
                para.Runs.RemoveRange(runIdx + 1, para.Runs.Count - runIdx - 1);
            }

            // The paragraph must go into both Paragraphs and Blocks. If the old paragraph is not
            // found in Paragraphs, the new one is appended at the end.
            int pIdx = _document.Paragraphs.IndexOf(para);
            _document.Paragraphs.Insert(pIdx >= 0 ? pIdx + 1 : _document.Paragraphs.Count, nextPara);
            // The Blocks insert point is one past the cursor block, clamped to Count so a stale
            // cursor appends instead of throwing.
            int bIdx = System.Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count);
            _document.Blocks.Insert(bIdx, nextPara);

            _cursorBlockIdx = bIdx;
            _cursorRunIdx = 0;
            _cursorOffset = 0;
            MarkDirty();
        }

        /// <summary>
        /// Joins the current paragraph onto the nearest earlier paragraph, skipping tables, images
        /// and other blocks in between. The cursor lands at the join point.
        /// </summary>
        private void MergeWithPreviousParagraph(WordParagraphModel curPara)
        {
            int prevIdx = _cursorBlockIdx - 1;
            while (prevIdx >= 0 && !(_document.Blocks[prevIdx] is WordParagraphModel)) prevIdx--;
            // If no earlier paragraph exists, nothing changes and no undo step is recorded.
            if (prevIdx < 0) return;

            var prevPara = (WordParagraphModel)_document.Blocks[prevIdx];
            RecordUndo();
            // The join point is the end of the previous paragraph's last run. If that paragraph
            // has no runs, both values become 0.
            int oldTextLen = prevPara.Runs.LastOrDefault()?.Text.Length ?? 0;
            int oldRunIdx = System.Math.Max(0, prevPara.Runs.Count - 1);

            // The same run objects move over; nothing is copied.
            prevPara.Runs.AddRange(curPara.Runs);

            _document.Blocks.Remove(curPara);
            _document.Paragraphs.Remove(curPara);

            // prevIdx stays valid after the removal because the removed paragraph came after it in
            // Blocks.
            _cursorBlockIdx = prevIdx;
            _cursorRunIdx = oldRunIdx;
            _cursorOffset = oldTextLen;
            MarkDirty();
        }

        /// <summary>
        /// Rebuilds the ruler from scratch on each call. Point values are scaled by 4/3 (96 over
        /// 72) into canvas units.
        /// </summary>
        private void DrawRuler()
        {
            if (RulerCanvas == null) return;
            RulerCanvas.Children.Clear();
            double canvasWidth = _document.Section.PageWidthPt * (4.0 / 3.0);
            RulerCanvas.Width = canvasWidth;

            // With a 72 pt left margin, leftOffset is 96. The right offset is measured back from
            // the canvas width.
            double leftOffset = _document.Section.MarginLeftPt * (4.0 / 3.0);
            double rightOffset = canvasWidth - (_document.Section.MarginRightPt * (4.0 / 3.0));

            // Grey bands cover both margin areas. Max(0, ...) prevents a negative width if the
            // margins exceed the page.
            var bgLeft = new Rectangle { Width = System.Math.Max(0, leftOffset), Height = 22, Fill = new SolidColorBrush(Color.FromRgb(229, 231, 235)) };
            RulerCanvas.Children.Add(bgLeft);

            var bgRight = new Rectangle { Width = System.Math.Max(0, canvasWidth - rightOffset), Height = 22, Fill = new SolidColorBrush(Color.FromRgb(229, 231, 235)) };
            Canvas.SetLeft(bgRight, rightOffset);
            RulerCanvas.Children.Add(bgRight);

            // The tick step is exactly half of the divisor used for major ticks, so every second
            // tick is major. The 0.05 tolerance absorbs floating-point drift from repeated
            // addition.
            for (double x = 0; x <= canvasWidth; x += 18.89763779527559)
            {
                // At x = 37.795... the ratio is 1.0, so the tick is major and labelled "1". At x =
                // 56.69... the ratio is 1.5, so the tick is minor.
                bool isMajor = System.Math.Abs((x / 37.79527559055118) - System.Math.Round(x / 37.79527559055118)) < 0.05;
                // Major ticks start higher, so they are 10 units tall against 6 for minor ticks.
                double tickTop = isMajor ? 12 : 16;
                var tick = new Line { StartPoint = new Avalonia.Point(x, tickTop), EndPoint = new Avalonia.Point(x, 22), Stroke = Brushes.Gray, StrokeThickness = 0.8 };
                RulerCanvas.Children.Add(tick);

                // The x > 10 test leaves the origin tick without a "0" label.
                if (isMajor && x > 10)
                {
                    var lbl = new TextBlock { Text = ((int)System.Math.Round(x / 37.79527559055118)).ToString(), FontSize = 9.0, Foreground = Brushes.DimGray };
                    Canvas.SetLeft(lbl, x + 2);
                    Canvas.SetTop(lbl, 2);
                    RulerCanvas.Children.Add(lbl);
                }
            }
        }

        /// <summary>
        /// Lists every heading paragraph with its index in Blocks, not in Paragraphs, so selecting
        /// it can set _cursorBlockIdx directly.
        /// </summary>
        private void RefreshOutline()
        {
            var items = new List<OutlineItem>();
            for (int i = 0; i < _document.Blocks.Count; i++)
            {
                if (_document.Blocks[i] is WordParagraphModel p && p.HeadingLevel != HeadingLevelKind.None)
                {
                    // Heading1 gets a square marker; every other heading level gets an indented
                    // bullet.
                    string prefix = p.HeadingLevel == HeadingLevelKind.Heading1 ? "■ " : "  • ";
                    items.Add(new OutlineItem(prefix + p.FullText, i));
                }
            }
            OutlineListBox.ItemsSource = items;
        }

        /// <summary>
        /// Moves the cursor to the start of the chosen heading block. It does not change the model,
        /// so there is no undo step and no MarkDirty.
        /// </summary>
        private void OnOutlineSelected(object? sender, SelectionChangedEventArgs e)
        {
            if (OutlineListBox.SelectedItem is OutlineItem item)
            {
                _cursorBlockIdx = item.BlockIndex;
                _cursorRunIdx = 0;
                _cursorOffset = 0;
                RefreshView();
            }
        }

        private async void OnNewClick(object? sender, RoutedEventArgs e) { await NewDocumentAsync(); }
        private async void OnOpenClick(object? sender, RoutedEventArgs e) { await ShowOpenDialogAsync(); }
        private async void OnSaveClick(object? sender, RoutedEventArgs e) { await SaveAsync(); }
        private async void OnSaveAsClick(object? sender, RoutedEventArgs e) { await SaveAsAsync(); }
        /// <summary>
        /// Toolbar undo and redo do the same three steps as the ⌘Z/⌘Y shortcuts.
        /// </summary>
        private void OnUndoClick(object? sender, RoutedEventArgs e) { _undo.Undo(); ClampCursorToRun(); MarkDirty(); }
        private void OnRedoClick(object? sender, RoutedEventArgs e) { _undo.Redo(); ClampCursorToRun(); MarkDirty(); }

        /// <summary>
        /// Asks to close the current document first and stops if that is refused. Only the first
        /// chosen path is loaded.
        /// </summary>
        public async Task ShowOpenDialogAsync()
        {
            if (!await ConfirmCloseAsync()) return;
            var files = await MacDialogHelper.OpenFilesAsync(this, "文書を開く", false, new[]
            {
                ("対応文書すべて", new[] { "docx", "docm", "dotx", "doc", "rtf", "jtd", "jtt", "jfw", "jsw", "txt" }),
                ("Word", new[] { "docx", "doc" }),
                ("一太郎", new[] { "jtd", "jfw" })
            });
            if (files.Count > 0) LoadFile(files[0]);
        }

        /// <summary>
        /// The _isInitializing guard keeps selections made while the control is being set up from
        /// writing into the run or recording undo steps.
        /// </summary>
        private void OnFontFamilyChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            if (FontFamilyCombo.SelectedItem is ComboBoxItem item && item.Content is string fontName)
            {
                RecordUndo();
                GetActiveRun(GetActiveParagraph()).FontFamily = fontName;
                MarkDirty();
            }
        }

        private void OnFontSizeChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Parsing with the invariant culture lets an item like "10.5" parse under any locale.
            // Content that does not parse is ignored.
            if (FontSizeCombo.SelectedItem is ComboBoxItem item && double.TryParse(item.Content?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pt))
            {
                RecordUndo();
                GetActiveRun(GetActiveParagraph()).FontSizePt = pt;
                MarkDirty();
            }
        }

        /// <summary>
        /// The formatting toggles act on the active run only, not on a selection or the whole
        /// paragraph.
        /// </summary>
        private void OnToggleBold(object? sender, RoutedEventArgs e) { RecordUndo(); var r = GetActiveRun(GetActiveParagraph()); r.IsBold = !r.IsBold; MarkDirty(); }
        private void OnToggleItalic(object? sender, RoutedEventArgs e) { RecordUndo(); var r = GetActiveRun(GetActiveParagraph()); r.IsItalic = !r.IsItalic; MarkDirty(); }
        /// <summary>
        /// Underline toggles between None and Single, so any other underline kind becomes None.
        /// </summary>
        private void OnToggleUnderline(object? sender, RoutedEventArgs e) { RecordUndo(); var r = GetActiveRun(GetActiveParagraph()); r.Underline = r.Underline == UnderlineKind.None ? UnderlineKind.Single : UnderlineKind.None; MarkDirty(); }
        private void OnToggleStrike(object? sender, RoutedEventArgs e) { RecordUndo(); var r = GetActiveRun(GetActiveParagraph()); r.IsStrikeThrough = !r.IsStrikeThrough; MarkDirty(); }

        /// <summary>
        /// An empty colour falls back to "000000". Highlight colour passes through unchanged,
        /// including empty.
        /// </summary>
        private void OnTextColorSelected(object? sender, string hex) { RecordUndo(); GetActiveRun(GetActiveParagraph()).TextColorHex = string.IsNullOrEmpty(hex) ? "000000" : hex; MarkDirty(); }
        private void OnHighlightColorSelected(object? sender, string hex) { RecordUndo(); GetActiveRun(GetActiveParagraph()).HighlightColorHex = hex; MarkDirty(); }

        private void OnAlignLeft(object? sender, RoutedEventArgs e) { RecordUndo(); GetActiveParagraph().Alignment = TextAlignmentKind.Left; MarkDirty(); }
        private void OnAlignCenter(object? sender, RoutedEventArgs e) { RecordUndo(); GetActiveParagraph().Alignment = TextAlignmentKind.Center; MarkDirty(); }
        private void OnAlignRight(object? sender, RoutedEventArgs e) { RecordUndo(); GetActiveParagraph().Alignment = TextAlignmentKind.Right; MarkDirty(); }
        private void OnAlignJustify(object? sender, RoutedEventArgs e) { RecordUndo(); GetActiveParagraph().Alignment = TextAlignmentKind.Justify; MarkDirty(); }

        private void OnToggleBullet(object? sender, RoutedEventArgs e)
        {
            RecordUndo();
            var p = GetActiveParagraph();
            p.IsBullet = !p.IsBullet;
            // The marker text is kept in step with the flag: it is set when the bullet is turned
            // on and cleared when it is turned off.
            p.ListMarkerText = p.IsBullet ? "• " : string.Empty;
            MarkDirty();
        }

        /// <summary>
        /// The style commands set the heading level and overwrite size, bold and colour on every
        /// run in the paragraph. Italic, underline and fonts are left as they are.
        /// </summary>
        private void OnStyleNormal(object? sender, RoutedEventArgs e) 
        {
            RecordUndo();
            var p = GetActiveParagraph();
            p.HeadingLevel = HeadingLevelKind.None;
            foreach (var r in p.Runs) { r.FontSizePt = 11.0; r.IsBold = false; r.TextColorHex = "000000"; }
            MarkDirty();
        }

        private void OnStyleH1(object? sender, RoutedEventArgs e) 
        {
            RecordUndo();
            var p = GetActiveParagraph();
            p.HeadingLevel = HeadingLevelKind.Heading1;
            foreach (var r in p.Runs) { r.FontSizePt = 20.0; r.IsBold = true; r.TextColorHex = "185ABD"; }
            MarkDirty();
        }

        private void OnStyleH2(object? sender, RoutedEventArgs e) 
        {
            RecordUndo();
            var p = GetActiveParagraph();
            p.HeadingLevel = HeadingLevelKind.Heading2;
            foreach (var r in p.Runs) { r.FontSizePt = 15.0; r.IsBold = true; r.TextColorHex = "2B579A"; }
            MarkDirty();
        }

        /// <summary>
        /// Builds a 3×3 table whose first row is bold and shaded as a header. RecordUndo comes
        /// after the table is built but before the document changes, so the snapshot holds the
        /// prior state.
        /// </summary>
        private void OnInsertTableClick(object? sender, RoutedEventArgs e)
        {
            var tbl = new WordTableModel { RowCount = 3, ColumnCount = 3 };
            for (int r = 0; r < 3; r++)
            {
                var row = new List<WordTableCellModel>();
                for (int c = 0; c < 3; c++)
                {
                    row.Add(new WordTableCellModel { Text = r == 0 ? $"見出し{c + 1}" : $"データ{r}-{c + 1}", IsBold = r == 0, BackgroundColorHex = r == 0 ? "E8EEF5" : "FFFFFF" });
                }
                tbl.Rows.Add(row);
            }
            RecordUndo();
            _document.Tables.Add(tbl);
            // Inserts after the cursor block. With five blocks and the cursor at 4, the index is
            // 5, an append. A stale cursor past the end is clamped to Count.
            _document.Blocks.Insert(System.Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), tbl);
            MarkDirty();
            StatusText.Text = "3×3の表を挿入しました。";
        }

        private async void OnInsertImageClick(object? sender, RoutedEventArgs e)
        {
            var files = await MacDialogHelper.OpenFilesAsync(this, "画像を挿入", false, new[] { ("画像ファイル", new[] { "png", "jpg", "jpeg", "bmp" }) });
            if (files.Count == 0) return;

            byte[] bytes;
            // A read failure shows an error dialog and returns before RecordUndo, so no undo step
            // or document change is left behind.
            try { bytes = File.ReadAllBytes(files[0]); }
            catch (Exception ex)
            {
                await MacDialogHelper.ShowMessageAsync(this, "JalraTia Word", $"読み込みエラー:\n{ex.Message}", DialogButtonsKind.Ok, DialogIconKind.Error);
                return;
            }
            var img = new WordImageModel { ImageData = bytes, ContentType = "image/png", WidthEmu = 2200000, HeightEmu = 1600000 };
            RecordUndo();
            _document.Images.Add(img);
            _document.Blocks.Insert(System.Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), img);
            MarkDirty();
        }

        private void OnInsertShapeClick(object? sender, RoutedEventArgs e)
        {
            var shape = new WordShapeModel { ShapeType = ShapeTypeKind.FlowchartProcess, FillColorHex = "DBEAFE", OutlineColorHex = "185ABD", Text = "図形テキスト", WidthEmu = 2000000, HeightEmu = 800000 };
            RecordUndo();
            _document.Shapes.Add(shape);
            _document.Blocks.Insert(System.Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), shape);
            MarkDirty();
        }

        private async void OnInsertWordArtClick(object? sender, RoutedEventArgs e)
        {
            // The WordArt dialog needs an owning Window to show modally. Without one, the command
            // does nothing.
            if (TopLevel.GetTopLevel(this) is not Window w) return;
            var dlg = new WordArtDialog("DaldeTix");
            var ok = await dlg.ShowDialog<bool?>(w);
            // Insertion happens only when the dialog returns true; cancel or null leaves the
            // document alone.
            if (ok != true) return;

            var model = dlg.ResultModel;
            RecordUndo();
            _document.WordArts.Add(model);
            _document.Blocks.Insert(System.Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), model);
            MarkDirty();
            StatusText.Text = $"ワードアート（{model.Preset}）を挿入しました。";
        }

        private async void OnHeaderFooterClick(object? sender, RoutedEventArgs e)
        {
            // A null prompt result keeps the existing text, and each of the two prompts is handled
            // on its own. One undo step covers both edits, and MarkDirty runs even if both prompts
            // were cancelled.
            var h = await MacDialogHelper.ShowPromptAsync(this, "ヘッダー設定", "ヘッダー文字列 ({Page}/{TotalPages} 利用可):", _document.Section.HeaderText);
            RecordUndo();
            if (h != null) _document.Section.HeaderText = h;

            var f = await MacDialogHelper.ShowPromptAsync(this, "フッター設定", "フッター文字列 ({Page}/{TotalPages} 利用可):", _document.Section.FooterText);
            if (f != null) _document.Section.FooterText = f;

            MarkDirty();
        }

        private void OnInsertPageBreakClick(object? sender, RoutedEventArgs e)
        {
            // A page break is a new paragraph holding a single page-break run, placed after the
            // cursor block.
            var p = new WordParagraphModel();
            RecordUndo();
            p.Runs.Add(new WordRunModel { IsPageBreak = true });
            _document.Paragraphs.Add(p);
            _document.Blocks.Insert(System.Math.Clamp(_cursorBlockIdx + 1, 0, _document.Blocks.Count), p);
            MarkDirty();
        }

        /// <summary>
        /// Portrait and landscape swap the same two page dimensions and set the orientation flag to
        /// match.
        /// </summary>
        private void OnPortraitClick(object? sender, RoutedEventArgs e) { RecordUndo(); _document.Section.IsLandscape = false; _document.Section.PageWidthPt = 595.3; _document.Section.PageHeightPt = 841.9; MarkDirty(); }
        private void OnLandscapeClick(object? sender, RoutedEventArgs e) { RecordUndo(); _document.Section.IsLandscape = true; _document.Section.PageWidthPt = 841.9; _document.Section.PageHeightPt = 595.3; MarkDirty(); }
        private void OnMarginsNarrowClick(object? sender, RoutedEventArgs e) => SetMargins(36.0);
        private void OnMarginsNormalClick(object? sender, RoutedEventArgs e) => SetMargins(72.0);
        private void OnMarginsWideClick(object? sender, RoutedEventArgs e) => SetMargins(96.0);
        /// <summary>
        /// Each margin preset applies one value to all four sides as a single undo step.
        /// </summary>
        private void SetMargins(double pt) { RecordUndo(); _document.Section.MarginTopPt = pt; _document.Section.MarginBottomPt = pt; _document.Section.MarginLeftPt = pt; _document.Section.MarginRightPt = pt; MarkDirty(); }

        private void OnViewPrintLayoutClick(object? sender, RoutedEventArgs e) => SetViewMode(WordViewModeKind.PrintLayout);
        private void OnViewWebLayoutClick(object? sender, RoutedEventArgs e) => SetViewMode(WordViewModeKind.WebLayout);
        private void OnViewReadModeClick(object? sender, RoutedEventArgs e) => SetViewMode(WordViewModeKind.ReadMode);
        private void OnViewDraftClick(object? sender, RoutedEventArgs e) => SetViewMode(WordViewModeKind.Draft);

        /// <summary>
        /// Checks only the button for the chosen mode, shows the ruler only in paged modes when its
        /// toggle is on, picks a background for the mode, then redraws.
        /// </summary>
        public void SetViewMode(WordViewModeKind mode)
        {
            _viewMode = mode;
            if (ViewPrintBtn != null) ViewPrintBtn.IsChecked = (mode == WordViewModeKind.PrintLayout);
            if (ViewWebBtn != null) ViewWebBtn.IsChecked = (mode == WordViewModeKind.WebLayout);
            if (ViewReadBtn != null) ViewReadBtn.IsChecked = (mode == WordViewModeKind.ReadMode);
            if (ViewDraftBtn != null) ViewDraftBtn.IsChecked = (mode == WordViewModeKind.Draft);

            // Print layout and draft count as paged. Web and read modes always hide the ruler,
            // whatever its toggle says.
            bool isPaged = (mode == WordViewModeKind.PrintLayout || mode == WordViewModeKind.Draft);
            if (RulerBar != null && RulerToggle != null) RulerBar.IsVisible = isPaged && (RulerToggle.IsChecked == true);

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

        private void OnToggleRuler(object? sender, RoutedEventArgs e)
        {
            // Applies the same paged-mode rule as SetViewMode, so the toggle cannot show the ruler
            // in web or read mode.
            if (_isInitializing || RulerBar == null || RulerToggle == null) return;
            bool isPaged = (_viewMode == WordViewModeKind.PrintLayout || _viewMode == WordViewModeKind.Draft);
            RulerBar.IsVisible = isPaged && (RulerToggle.IsChecked == true);
        }

        private void OnToggleOutline(object? sender, RoutedEventArgs e)
        {
            if (_isInitializing || OutlinePane == null || OutlineToggle == null) return;
            OutlinePane.IsVisible = (OutlineToggle.IsChecked == true);
        }

        private void OnZoomChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (_isInitializing || ZoomTransformHost == null || ZoomLabel == null) return;
            // The slider value is used directly as the scale factor. A layout transform makes the
            // scroll viewer reflow to the zoomed size.
            ZoomTransformHost.LayoutTransform = new ScaleTransform(e.NewValue, e.NewValue);
            // A value of 1.25 shows as "125%".
            ZoomLabel.Text = $"{System.Math.Round(e.NewValue * 100.0)}%";
        }

        private void OnOpenFindReplace(object? sender, RoutedEventArgs e) => OpenFindDialog();
    }
}
