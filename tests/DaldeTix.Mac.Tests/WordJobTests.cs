/*
 * Drives the Word workspace the way a user would, through ribbon buttons, keyboard input, mouse
 * clicks and dialogs, then checks the result in the page layout the canvases hold or in the saved
 * .docx. Most tests start from NewWord, which types a first paragraph into a fresh document. The
 * remaining tests write a .docx with WordDocumentIO and open it through Show(path). The Pages,
 * Paragraphs and Runs helpers read back the layout of every DocumentPageCanvas, so assertions see
 * what is actually drawn rather than the editor's internal model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Mac.App;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Workspaces;
using static DaldeTix.Mac.Tests.SuiteTests;

namespace DaldeTix.Mac.Tests;

// Word ワークスペースの仕事を、リボンのボタンとキー入力で利用者と同じく動かし、画面のレイアウトか保存したファイルで確かめる
public class WordJobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, because xUnit creates one instance of the class per
    /// test; only the tests that write .docx files use it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("daldetix-word").FullName;

    /// <summary>
    /// Deletes recursively, so any .docx a test saved is removed along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [AvaloniaFact]
    public void HomeRibbon_FormatsTheRunAndParagraphAtTheCursor_Heading1ShowsInTheOutline()
    {
        var (window, word) = NewWord("見出しの文");
        window.KeyPressQwerty(PhysicalKey.I, RawInputModifiers.Control);
        Press(word, "B");
        Click(window, Find<Button>(word, b => ToolTip.GetTip(b) as string == "下線 (⌘U / Ctrl+U)"));
        var sizes = word.FindControl<ComboBox>("FontSizeCombo")!;
        Click(window, sizes);
        // Item containers exist only once the dropdown is open, which is why the combo is clicked
        // first.
        var item = (ComboBoxItem)sizes.ContainerFromIndex(8)!; // 24
        // The opened item lives in the popup's own top level, so the click is sent to that root
        // rather than to the main window.
        Click((TopLevel)item.GetVisualRoot()!, item);
        Press(word, "中央揃え");

        // Single() requires that the formatting kept the whole text in one run instead of
        // splitting it.
        var run = Runs(word).Single();
        Assert.Equal((true, true, UnderlineKind.Single, 24.0), (run.IsBold, run.IsItalic, run.Underline, run.FontSizePt));
        Assert.Equal(TextAlignmentKind.Center, Paragraphs(word).Single().Alignment);

        // 見出し 1 は段落のランを見出しの書式にし、ナビゲーションに載る。箇条書きは行頭に記号を付ける
        Press(word, "見出し 1");
        Press(word, "箇条書き");
        run = Runs(word).Last();
        // The heading style replaces the size picked earlier: 24 becomes 20, and the heading
        // colour is applied.
        Assert.Equal((20.0, "185ABD"), (run.FontSizePt, run.TextColorHex));
        Assert.Equal("• 見出しの文", WordText(word));
        // The outline shows its own marker in front of the heading, independent of the bullet that
        // the document text now begins with.
        Assert.Equal(["■ 見出しの文"], word.FindControl<ListBox>("OutlineListBox")!.Items.Select(o => o!.ToString()));
    }

    [AvaloniaFact]
    public void InsertAndLayoutTabs_AddTablePageBreakHeaderFooter_AndSetUpThePage()
    {
        var (window, word) = NewWord("本文");
        Click(window, Find<TabItem>(word, t => (string?)t.Header == "挿入"));
        Press(word, "表");
        // Both inserts go right after the "本文" paragraph, so the page break lands between the text
        // and the table that was inserted before it. That ordering is what pushes the table to
        // page 2.
        Press(word, "改ページ"); // 挿入はカーソルの段落の直後に入る
        Press(word, "ヘッダーとフッター");
        foreach (var answer in new[] { "社外秘", "{Page} ページ" })
        {
            // Assert.Single also proves that the previous prompt closed on OK; the header prompt
            // comes first and the footer prompt second.
            var prompt = Assert.Single(window.OwnedWindows);
            Click(prompt, Find<TextBox>(prompt, _ => true));
            prompt.KeyTextInput(answer);
            Press(prompt, "OK");
        }

        // 改ページは表を次のページに送り、表は 3×3 の見出し行つき
        var pages = Pages(word);
        Assert.Equal(2, pages.Count);
        var table = Assert.Single(pages[1].Blocks.OfType<TableLayout>());
        Assert.Equal((3, 3, "見出し1"), (table.RowCount, table.ColumnCount, table.Rows[0][0].Text));
        // The header and footer repeat on every page, and "{Page}" stays literal in the layout
        // text.
        Assert.All(pages, p => Assert.Equal(("社外秘", "{Page} ページ"), (p.HeaderText, p.FooterText)));

        Click(window, Find<TabItem>(word, t => (string?)t.Header == "レイアウト"));
        Press(word, "横");
        Press(word, "余白: 狭い");
        var page = Pages(word)[0];
        Assert.True(page.Width > page.Height);
        // 48 is 36 pt scaled by 96/72, the point-to-pixel ratio that the comparison to 3 digits
        // assumes.
        Assert.Equal(48, page.MarginLeft, 3); // 36pt
    }

    [AvaloniaFact]
    public void FindReplace_FindsTheParagraph_ReplaceChangesOneMatch_ReplaceAllTheRest()
    {
        var (window, word) = NewWord("りんごとりんご");
        // Enter starts a second paragraph. WordText joins paragraphs with no separator, which is
        // why the expected strings below run together.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyTextInput("青いりんごと赤いりんご");
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        var dialog = Assert.IsType<FindReplaceDialog>(Assert.Single(window.OwnedWindows));
        // Typed text goes to whichever box has focus, so the search term lands in the box that is
        // focused when the dialog opens.
        Pump();
        dialog.KeyTextInput("りんご");
        Click(dialog, dialog.FindControl<TextBox>("ReplaceBox")!);
        dialog.KeyTextInput("林檎");
        TextBlock status = dialog.FindControl<TextBlock>("StatusLabel")!;

        Press(dialog, "次を検索");
        // Paragraph numbers in the status are 1-based.
        Assert.Equal("段落 1 で見つかりました。", status.Text);
        // Only the found match changes, the first "りんご" of paragraph 1, and the search moves on.
        Press(dialog, "置換して次へ");
        Assert.Equal("林檎とりんご青いりんごと赤いりんご", WordText(word));
        Press(dialog, "すべて置換");
        Assert.Equal("林檎と林檎青い林檎と赤い林檎", WordText(word));
        // Of the 4 matches, 1 was already replaced, leaving 1 in paragraph 1 and 2 in paragraph 2:
        // 3 in all.
        Assert.Equal("3 か所置換しました。", status.Text);
        dialog.Close();
    }

    [AvaloniaFact]
    public void ReplaceAfterFindingTheSecondParagraph_ReplacesThatMatch()
    {
        var (window, word) = NewWord("りんご");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyTextInput("青いりんご");
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        var dialog = Assert.IsType<FindReplaceDialog>(Assert.Single(window.OwnedWindows));
        Pump();
        dialog.KeyTextInput("りんご");
        Click(dialog, dialog.FindControl<TextBox>("ReplaceBox")!);
        dialog.KeyTextInput("林檎");

        Press(dialog, "次を検索");
        // Paragraph 1 holds a single match, so the second search moves on to paragraph 2.
        Press(dialog, "次を検索");
        Assert.Equal("段落 2 で見つかりました。", dialog.FindControl<TextBlock>("StatusLabel")!.Text);
        // The replacement uses the match the search last found, in paragraph 2, not the first
        // match in the document.
        Press(dialog, "置換して次へ");
        Assert.Equal("りんご青い林檎", WordText(word));
        dialog.Close();
    }

    [AvaloniaFact]
    public void EnterKeepsTheRunFormat_BackspaceJoinsKeepingTheRuns_AndAtARunStartDeletesOneCharacter()
    {
        var doc = new WordDocumentModel();
        var first = new WordParagraphModel();
        first.Runs.Add(new WordRunModel { Text = "前段" });
        var second = new WordParagraphModel();
        second.Runs.Add(new WordRunModel { Text = "太字", IsBold = true });
        second.Runs.Add(new WordRunModel { Text = "下線の文", Underline = UnderlineKind.Single });
        doc.Paragraphs.AddRange([first, second]);
        // The same paragraph objects go into both Paragraphs and Blocks, which is how these tests
        // build a saveable document.
        doc.Blocks.AddRange([first, second]);
        string path = Path.Combine(_dir, "runs.docx");
        WordDocumentIO.Save(doc, path);
        var window = Show(path);
        var word = Active<WordWorkspaceControl>(window);

        // 2 段落目の行末を押し、「下線|の文」で Enter: 後ろの文字も下線のまま
        var canvas = word.GetVisualDescendants().OfType<DocumentPageCanvas>().First();
        var line = Paragraphs(word).ElementAt(1).Lines.Single();
        // Clicking 30 units past the end of the line, at its vertical middle, puts the caret at
        // the end of "下線の文".
        var end = canvas.TranslatePoint(new Point(line.X + line.Width + 30, line.Y + line.Height / 2), window)!.Value;
        window.MouseDown(end, MouseButton.Left);
        window.MouseUp(end, MouseButton.Left);
        // Two steps left from the line end skip "文" and "の", leaving the caret between "下線" and
        // "の文".
        window.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Pump();
        // The split-off tail becomes the new last run and keeps the underline.
        Assert.Equal(("の文", UnderlineKind.Single), (Runs(word).Last().Text, Runs(word).Last().Underline));

        // 段落の先頭の Backspace は前の段落につなぎ、ランの書式を残す
        window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
        Pump();
        // The join keeps the split as two runs, "下線" and "の文", each keeping its own formatting.
        Assert.Equal([("前段", false, UnderlineKind.None), ("太字", true, UnderlineKind.None), ("下線", false, UnderlineKind.Single), ("の文", false, UnderlineKind.Single)],
            Runs(word).Select(r => (r.Text, r.IsBold, r.Underline)));

        // ランの先頭 (「下線」の前) の Backspace は前のランの 1 文字だけを消す
        window.KeyPressQwerty(PhysicalKey.Home, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
        Pump();
        // The result shows that only "字" was deleted and the paragraph count stayed at two.
        Assert.Equal(["前段", "太下線の文"], Paragraphs(word).Select(p => string.Concat(p.Lines.SelectMany(l => l.Runs).Select(r => r.Text))));
    }

    [AvaloniaFact]
    public void ProofreadPane_F7ListsTheIssues_FixAllFixesTheText_WordCountReports()
    {
        var (window, word) = NewWord("専問の講議を受けた。");
        window.KeyPressQwerty(PhysicalKey.F7, RawInputModifiers.None);
        Pump();
        var pane = word.FindControl<ProofreadPane>("ProofreadPane")!;
        Assert.True(pane.IsVisible);
        // The typed sentence contains two misspellings, and each one gets its own entry in
        // IssuesPanel.
        Assert.Equal("誤り 2", pane.FindControl<TextBlock>("ErrorCountText")!.Text);
        Assert.Equal(2, pane.FindControl<StackPanel>("IssuesPanel")!.Children.Count);

        Click(window, Find<TabItem>(word, t => (string?)t.Header == "校閲"));
        Press(word, "一括自動修正");
        Assert.Equal("専門の講義を受けた。", WordText(word));
        Assert.Equal("文章校正: 2 か所を自動修正しました", word.FindControl<TextBlock>("StatusText")!.Text);
        // The pane recounts after the fix instead of keeping the earlier total.
        Assert.Equal("誤り 0", pane.FindControl<TextBlock>("ErrorCountText")!.Text);

        Press(word, "文字カウント");
        var report = Assert.Single(window.OwnedWindows).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).First(t => t!.StartsWith("文字数"));
        // "専門の講義を受けた。" has 10 characters including the final "。" and no spaces.
        Assert.Contains("文字数（空白含む）: 10 文字", report);
        Assert.Contains("段落数: 1 段落", report);
        AnswerDialog(window, "OK");
    }

    [AvaloniaFact]
    public void SaveOfADocxOpenedFromTheCommandLine_WritesTheEditsToThatFile()
    {
        var doc = new WordDocumentModel();
        var p = new WordParagraphModel();
        p.Runs.Add(new WordRunModel { Text = "元の本文" });
        doc.Paragraphs.Add(p);
        doc.Blocks.Add(p);
        string path = Path.Combine(_dir, "edit.docx");
        WordDocumentIO.Save(doc, path);

        var window = Show(path);
        var word = Active<WordWorkspaceControl>(window);
        // The caret starts at the beginning of the opened document, so "追記" is prepended to the
        // existing text.
        window.KeyTextInput("追記");
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Press(word, "上書き保存");

        // Saving with "上書き保存" clears the modified flag, and the file at the command-line path
        // receives the edits.
        Assert.False(word.IsModified);
        var saved = WordDocumentIO.Load(path).Paragraphs.Single();
        Assert.Equal("追記元の本文", saved.FullText);
        // The saved first run is bold after Ctrl+B.
        Assert.True(saved.Runs[0].IsBold);
    }

    [AvaloniaFact]
    public void RunFirstMacro_OpensTheEditorWhenThereIsNone_ThenRunsItAgainstTheDocument()
    {
        var (window, word) = NewWord("本文");
        Click(window, Find<TabItem>(word, t => (string?)t.Header == "開発"));
        // The button is kept so that the same control can be clicked again after the macro is
        // written.
        var run = Find<Button>(word, b => b.Content as string == "マクロ実行");
        Click(window, run);
        // With no macro yet, the first click opens the VBA editor instead of running anything.
        var ide = Assert.IsType<VbaIdeWindow>(Assert.Single(window.OwnedWindows));
        Click(ide, ide.FindControl<TextBox>("CodeTextBox")!);
        // Ctrl+A selects any text already in the editor, so the typed macro replaces it.
        ide.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        ide.KeyTextInput("Sub Mark()\nActiveDocument.Paragraphs(1).Range.Font.Bold = True\nActiveDocument.Content.InsertAfter \"末尾\"\nEnd Sub\n");
        ide.Close();
        Pump();
        Assert.Equal("本文", WordText(word)); // 書いただけでは実行しない

        Click(window, run);
        // Once a macro exists, the button runs it directly and opens no window.
        Assert.Empty(window.OwnedWindows);
        Assert.Equal("本文末尾", WordText(word));
        // The macro bolds paragraph 1 and appends "末尾" to the content, and both changes show in
        // the layout.
        Assert.True(Runs(word).First().IsBold);
    }

    // ---- 補助 ----

    private static (MainWindow, WordWorkspaceControl) NewWord(string text)
    {
        // Starts the app window, creates a blank document, and types the text so that the caret
        // ends after it.
        var window = Show();
        Press(window, "新しい文書を作成");
        window.KeyTextInput(text);
        Pump();
        return (window, Active<WordWorkspaceControl>(window));
    }

    /// <summary>
    /// Reads one PageLayout per page canvas, in visual order, and expects every canvas to have its
    /// page data set.
    /// </summary>
    private static List<PageLayout> Pages(WordWorkspaceControl word)
        => word.GetVisualDescendants().OfType<DocumentPageCanvas>().Select(c => c.PageData!).ToList();

    /// <summary>
    /// Skips table blocks and keeps only paragraph layouts, across all pages.
    /// </summary>
    private static IEnumerable<ParagraphLayout> Paragraphs(WordWorkspaceControl word)
        => Pages(word).SelectMany(p => p.Blocks.OfType<ParagraphLayout>());

    private static IEnumerable<RunLayout> Runs(WordWorkspaceControl word)
        => Paragraphs(word).SelectMany(p => p.Lines).SelectMany(l => l.Runs);
}
