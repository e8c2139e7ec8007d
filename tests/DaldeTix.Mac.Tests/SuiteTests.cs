/*
 * Sets up the headless Avalonia test host and drives the real App and MainWindow through simulated
 * mouse and keyboard input. A module initializer points XDG_CONFIG_HOME at a temporary folder
 * before any test runs. BuildAvaloniaApp builds TestApp with Skia rendering, and TestApp gives
 * each new app instance a desktop lifetime after disposing the previous one. SuiteTests checks
 * command-line opening, home-screen tabs, the recent list, Word undo, closing modified tabs, load
 * errors, Excel spills, a VBA InputBox and web add-ins. Its internal static helpers are shared
 * with SlideJobTests: each action clicks or types into a TopLevel and then calls Pump so the
 * dispatcher and a render tick settle before the next assertion.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DaldeTix.Core.Addins;
using DaldeTix.Core.Common;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Mac.App;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
using DaldeTix.Mac.UI.Workspaces;

[assembly: AvaloniaTestApplication(typeof(DaldeTix.Mac.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)] // 画面と設定を共有するので試験は一つずつ

namespace DaldeTix.Mac.Tests;

/// <summary>
/// The assembly attribute names this type, and the headless xUnit runner builds the app from its
/// static BuildAvaloniaApp.
/// </summary>
public static class TestAppBuilder
{
    // 最近使用したファイルの設定 (ApplicationData = $XDG_CONFIG_HOME) を利用者のものから切り離す
    [ModuleInitializer]
    internal static void IsolateSettings()
    {
        // A module initializer runs once when the assembly loads, so the variable is set before
        // any app reads its settings path.
        string config = Directory.CreateTempSubdirectory("daldetix-config").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // The folder is kept for the whole run and removed only when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(config, true);
    }

    /// <summary>
    /// UseHeadlessDrawing is false, so controls are actually drawn with Skia, and Pump's forced
    /// render tick has real rendering to do.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

// Program と同じくデスクトップのライフタイムを持つ App (試験ごとに作り直されるので、前の試験のライフタイムは片付ける)
public class TestApp : App.App
{
    /// <summary>
    /// The field is static so that the next TestApp instance can dispose the lifetime created for
    /// the previous one.
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime? s_lifetime;

    public override void RegisterServices()
    {
        s_lifetime?.Dispose();
        // OnExplicitShutdown keeps the lifetime alive when a test closes its last window or
        // dialog.
        ApplicationLifetime = s_lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        base.RegisterServices();
    }
}

// 本物の App と MainWindow を、利用者と同じクリックとキー入力で動かす (設定ファイルを共有するので 1 クラスで順に実行)
public class SuiteTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("daldetix-mac").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [AvaloniaFact]
    public void CommandLineFiles_OpenEachInTheWorkspaceOfItsKind()
    {
        // Each argument opens one tab in argument order. The title follows the last file opened,
        // the .pptx.
        var window = Show(WriteDocx("start.docx", "コマンドラインの本文"), WriteXlsx("start.xlsx", "売上"), WritePptx("start.pptx", "発表"));

        var tabs = window.FindControl<StackPanel>("DocTabsPanel")!;
        Assert.Equal(3, tabs.Children.Count);
        Assert.Equal("start.pptx - DaldeTix Suite v6.1", window.Title);

        Click(window, tabs.Children[0]);
        Assert.Contains("コマンドラインの本文", WordText(Active<WordWorkspaceControl>(window)));

        Click(window, tabs.Children[1]);
        var grid = Active<ExcelWorkspaceControl>(window).GetVisualDescendants().OfType<SpreadsheetGridControl>().Single();
        // GetCell takes 1-based row and column, so (1, 1) is A1.
        Assert.Equal("売上", grid.Worksheet.GetCell(1, 1).Value);

        Click(window, tabs.Children[2]);
        var slide = Active<SlideWorkspaceControl>(window);
        // WritePptx makes exactly two slides, and the first one is shown.
        Assert.Equal("スライド 1 / 2", slide.FindControl<TextBlock>("SlideCounterText")!.Text);
        Assert.Contains("発表", slide.FindControl<Canvas>("SlideCanvas")!.GetVisualDescendants().Select(v => (v as TextBlock)?.Text ?? (v as TextBox)?.Text));
    }

    [AvaloniaFact]
    public void HomeScreen_OpensANewTabOfEachKind_AndTabsClose()
    {
        var window = Show();
        var tabs = window.FindControl<StackPanel>("DocTabsPanel")!;

        // Word はカード自体を押す、Excel / Slide はカードのボタンを押す
        Click(window, Find<TextBlock>(window, t => t.Text == "JalraTia Word"));
        Active<WordWorkspaceControl>(window);
        Click(window, window.FindControl<Button>("HomeTabBtn")!);
        Assert.True(window.FindControl<Control>("HomeDashboardView")!.IsVisible);
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しいブックを作成"));
        Active<ExcelWorkspaceControl>(window);
        Click(window, window.FindControl<Button>("HomeTabBtn")!);
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しいスライドを作成"));
        Active<SlideWorkspaceControl>(window);
        Assert.Equal(3, tabs.Children.Count);

        // 作業中のタブを × で閉じると左隣のタブが作業中になり、最後のタブを閉じるとホームに戻る
        Click(window, Find<Button>(tabs, b => (string?)b.Content == "×", last: true));
        Assert.Equal(2, tabs.Children.Count);
        Active<ExcelWorkspaceControl>(window);
        // The first × now belongs to the unmodified, inactive Word tab. It closes without a
        // question, and Excel stays active.
        Click(window, Find<Button>(tabs, b => (string?)b.Content == "×"));
        Active<ExcelWorkspaceControl>(window);
        Click(window, Find<Button>(tabs, b => (string?)b.Content == "×"));
        Assert.Empty(tabs.Children);
        Assert.True(window.FindControl<Control>("HomeDashboardView")!.IsVisible);
        // With no tabs left, the workspace presenter has no content.
        Assert.Null(window.FindControl<ContentControl>("ActiveWorkspacePresenter")!.Content);
    }

    [AvaloniaFact]
    public void RecentList_SearchesRemovesOneAndClearsAllAfterOk()
    {
        // The settings folder is shared by every test in the process, so the list is emptied
        // first.
        RecentFilesService.ClearRecent();
        var notes = WriteDocx("alpha-notes.docx", "a");
        var window = Show(notes, WriteXlsx("beta-sales.xlsx", "b"), WritePptx("gamma-deck.pptx", "c"));
        Click(window, window.FindControl<Button>("HomeTabBtn")!);
        var list = window.FindControl<ItemsControl>("RecentFilesControl")!;
        Assert.Equal(3, list.ItemCount);

        var search = window.FindControl<TextBox>("RecentSearchBox")!;
        Click(window, search);
        // The upper-case query still matches "beta-sales.xlsx", so the search ignores case.
        window.KeyTextInput("SALES");
        Pump();
        Assert.Equal("beta-sales.xlsx", Assert.Single(list.Items.Cast<RecentFileEntry>()).FileName);
        // Setting Text directly clears the filter without going through key input.
        search.Text = string.Empty;
        Pump();

        // Each 削除 button carries its file's full path in Tag, which picks the row for
        // alpha-notes.docx.
        Click(window, Find<Button>(list, b => (string?)b.Content == "削除" && (string?)b.Tag == notes));
        // The list is newest first: gamma-deck.pptx was opened last.
        Assert.Equal(["gamma-deck.pptx", "beta-sales.xlsx"], list.Items.Cast<RecentFileEntry>().Select(r => r.FileName));
        // Reloading from the settings file shows the removal was persisted, not only shown.
        Assert.Equal(2, RecentFilesService.Load().RecentFiles.Count);

        // 「履歴をすべて消去」は OK/キャンセルを尋ね、キャンセルでは何も消さない
        var clear = Find<Button>(window, b => (string?)b.Content == "履歴をすべて消去");
        Click(window, clear);
        AnswerDialog(window, "キャンセル");
        Assert.Equal(2, list.ItemCount);
        Click(window, clear);
        AnswerDialog(window, "OK");
        Assert.Equal(0, list.ItemCount);
        Assert.Empty(RecentFilesService.Load().RecentFiles);
    }

    [AvaloniaFact]
    public void Word_TypingUndoesAndRedoesWithCtrlZAndCtrlY()
    {
        var window = Show();
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しい文書を作成"));
        var word = Active<WordWorkspaceControl>(window);
        // A new document puts focus in ImeInputBox, so window-level text input reaches the page.
        Assert.Same(word.FindControl<TextBox>("ImeInputBox"), window.FocusManager!.GetFocusedElement());

        window.KeyTextInput("こんにちは");
        // The two separate inputs become two undo steps. The first Ctrl+Z removes "世界" and the
        // second removes "こんにちは".
        window.KeyTextInput("世界");
        Pump();
        Assert.Equal("こんにちは世界", WordText(word));
        Assert.True(word.IsModified);

        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Pump();
        Assert.Equal("こんにちは", WordText(word));
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Pump();
        Assert.Equal(string.Empty, WordText(word));
        window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Pump();
        Assert.Equal("こんにちは世界", WordText(word));
        // リボンのボタンはフォーカスを取らない: 押した後もキー入力と Ctrl+Y はページに届く
        Press(word, "元に戻す");
        Assert.Equal("こんにちは", WordText(word));
        window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Pump();
        Assert.Equal("こんにちは世界", WordText(word));
        window.KeyTextInput("!");   // カーソルは空に戻したときの先頭のまま
        Pump();
        Assert.Equal("!こんにちは世界", WordText(word));
    }

    [AvaloniaFact]
    public void ClosingAnInactiveModifiedTab_Asks_CancelKeepsIt_NoClosesIt()
    {
        var window = Show();
        var tabs = window.FindControl<StackPanel>("DocTabsPanel")!;
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しい文書を作成"));
        // The text goes into the new document, which marks the Word tab modified.
        window.KeyTextInput("下書き");
        Click(window, window.FindControl<Button>("HomeTabBtn")!);
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しいブックを作成"));

        // 裏にある Word タブの × は変更を捨てずに尋ね、キャンセルならタブを残す
        Click(window, Find<Button>(tabs, b => (string?)b.Content == "×"));
        AnswerDialog(window, "キャンセル");
        Assert.Equal(2, tabs.Children.Count);
        // After cancelling, the Word tab is the active workspace and still holds its draft.
        Assert.Equal("下書き", WordText(Active<WordWorkspaceControl>(window)));

        Click(window, tabs.Children[1]);
        Click(window, Find<Button>(tabs, b => (string?)b.Content == "×"));
        // いいえ discards the draft and closes the Word tab, leaving only Excel.
        AnswerDialog(window, "いいえ");
        Assert.Single(tabs.Children);
        Active<ExcelWorkspaceControl>(window);
    }

    [AvaloniaFact]
    public void BrokenFileFromCommandLine_ShowsALoadErrorOverTheMainWindow()
    {
        var bytes = new byte[4096];
        // The fixed seed gives the same 4096 bytes on each run, and those bytes are not a readable
        // .docx.
        new Random(6).NextBytes(bytes);
        string broken = Save("broken.docx", path => File.WriteAllBytes(path, bytes));

        // 読み込みはウィンドウが開いてから走り、まだウィンドウにないタブの読み込みエラーはメインウィンドウに出る
        var window = Show(broken);
        Assert.Contains(Assert.Single(window.OwnedWindows).GetVisualDescendants().OfType<TextBlock>(), t => t.Text!.StartsWith("読み込みエラー"));
        AnswerDialog(window, "OK");
        // A file that fails to load gets no tab.
        Assert.Empty(window.FindControl<StackPanel>("DocTabsPanel")!.Children);
    }

    [AvaloniaFact]
    public void Excel_NameBoxAndFormulaBarEnterCells_TypingIntoASpillKeepsTheValue()
    {
        var window = Show();
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しいブックを作成"));
        var excel = Active<ExcelWorkspaceControl>(window);
        // Enter clears the name box, types the address and presses Enter, then does the same with
        // the formula bar.
        void Enter(string cell, string text)
        {
            foreach (var (box, value) in new[] { ("NameBox", cell), ("FormulaBarBox", text) })
            {
                var input = excel.FindControl<TextBox>(box)!;
                Click(window, input);
                input.Text = string.Empty;
                window.KeyTextInput(value);
                window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
                Pump();
            }
        }

        Enter("A1", "=SEQUENCE(3)");
        var sheet = excel.GetVisualDescendants().OfType<SpreadsheetGridControl>().Single().Worksheet;
        // SEQUENCE(3) spills 1, 2 and 3 down A1:A3, so A3 holds "3".
        Assert.Equal("3", sheet.GetCell(3, 1).Value);

        // スピル範囲に入力した値は再計算で消えず、元の数式が #SPILL! になる
        Enter("A2", "x");
        Assert.Equal("x", sheet.GetCell(2, 1).Value);
        Assert.Equal("#SPILL!", sheet.GetCell(1, 1).Value);
    }

    [AvaloniaFact]
    public void VbaInputBox_WaitsForTheTypedAnswerAndTheMacroGoesOn()
    {
        var window = Show();
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しいブックを作成"));
        var excel = Active<ExcelWorkspaceControl>(window);
        Click(window, Find<TabItem>(excel, t => (string?)t.Header == "開発 (VBA)"));
        Click(window, Find<Button>(excel, b => (string?)b.Content == "Visual Basic エディタ (⌥F11)"));
        var ide = Assert.IsType<VbaIdeWindow>(Assert.Single(window.OwnedWindows));
        Pump();
        // Pump lets any pending work from opening the editor finish before the unmodified state is
        // checked.
        Assert.False(excel.IsModified); // エディタを開いただけでは変更にならない
        Click(ide, ide.FindControl<TextBox>("CodeTextBox")!);
        ide.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        ide.KeyTextInput("Sub Ask()\nx = InputBox(\"name?\")\nRange(\"A1\").Value = x\nEnd Sub\n");
        Pump();

        // マクロは入れ子のディスパッチャーフレームの中で問い合わせるので、問い合わせが開いたら答える操作をそのフレームに積む
        using var answer = Window.WindowOpenedEvent.AddClassHandler<Window>((prompt, _) =>
        {
            if (prompt.Title == "InputBox")
                Dispatcher.UIThread.Post(() =>
                {
                    prompt.KeyTextInput("太郎");
                    Click(prompt, Find<Button>(prompt, b => b.Content as string == "OK"));
                    if (prompt.IsVisible) prompt.Close(); // OK で閉じなければ答えなしで進め、試験を止めない
                });
        });
        Click(ide, Find<Button>(ide, b => (string?)b.Content == "▶ 実行 (F5)"));

        // When the run button's click returns, the prompt is gone and A1 holds the typed answer.
        Assert.Empty(ide.OwnedWindows);
        Assert.Equal("太郎", excel.GetVisualDescendants().OfType<SpreadsheetGridControl>().Single().Worksheet.GetCell(1, 1).Value);
        ide.Close();
    }

    [AvaloniaFact]
    public void WebAddin_InstalledManifestGetsARibbonButton_ItsPaneShowsTheFallbackOffMac()
    {
        // アドイン管理ダイアログの「追加」と同じく manifest.xml を登録してから Word タブを開く
        var addin = OfficeAddinManager.InstallFromFile(Save("manifest.xml", path => File.WriteAllText(path, """
            <OfficeApp xmlns="http://schemas.microsoft.com/office/appforoffice/1.1">
              <Id>daldetix-test-addin</Id><ProviderName>Contoso</ProviderName><DisplayName DefaultValue="校正パネル" />
              <Hosts><Host Name="Document" /></Hosts>
              <DefaultSettings><SourceLocation DefaultValue="https://localhost:3000/taskpane.html" /></DefaultSettings>
            </OfficeApp>
            """)));
        var window = Show();
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しい文書を作成"));
        var word = Active<WordWorkspaceControl>(window);
        Click(window, Find<TabItem>(word, t => (string?)t.Header == "アドイン"));
        Click(window, Find<Button>(word.FindControl<StackPanel>("AddinButtonsPanel")!, b => (string?)b.Content == "校正パネル"));

        // macOS 以外では WKWebView の代わりに案内文を出し、空のネイティブ窓 (X11 では黒い箱) は隠す
        var pane = word.FindControl<OfficeAddinHostPane>("AddinHostPane")!;
        Assert.True(pane.IsVisible);
        Assert.Equal("校正パネル", pane.FindControl<TextBlock>("AddinTitleText")!.Text);
        Assert.True(pane.FindControl<TextBlock>("FallbackText")!.IsEffectivelyVisible);
        Assert.False(pane.FindControl<MacNativeWebViewHost>("AddinWebView")!.IsVisible);
        // The add-in is removed because the settings folder is shared with later tests.
        OfficeAddinManager.Remove(addin.Id);
    }

    [Fact]
    public async Task AddinFileServer_AnswersWithAnErrorAndKeepsServingAfterARequestFails()
    {
        File.WriteAllText(Path.Combine(_dir, "taskpane.html"), "<html>ok</html>");
        // 開けないファイル (UNIX ソケット) への要求は失敗する
        using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
        socket.Bind(new System.Net.Sockets.UnixDomainSocketEndPoint(Path.Combine(_dir, "broken.js")));
        // The server serves files from _dir on the port it reports in Port.
        using var server = new LocalAddinHttpServer(_dir, "/* shim */");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // The failed request gets status 500, and the next request for a normal file is still
        // answered.
        using var failed = await http.GetAsync($"http://127.0.0.1:{server.Port}/broken.js");
        Assert.Equal(System.Net.HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Contains("ok", await http.GetStringAsync($"http://127.0.0.1:{server.Port}/taskpane.html"));
    }

    // ---- 操作の補助 ----

    internal static MainWindow Show(params string[] args)
    {
        // Program/App と同じく、コマンドライン引数を MainWindow に渡し、ライフタイムの MainWindow にして表示する
        var window = new MainWindow(args);
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow = window;
        window.Show();
        Pump();
        return window;
    }

    internal static void Pump()
    {
        // Queued jobs run first, then a forced render tick lays out and draws, then jobs queued by
        // that tick run.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    internal static void Click(TopLevel top, Control target)
    {
        // BringIntoView scrolls the target into range, and Pump lays it out before its bounds are
        // read.
        target.BringIntoView();
        Pump();
        // The target's centre is converted to the top level's coordinates, which the mouse events
        // expect.
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
        Pump();
    }

    internal static T Find<T>(Visual root, Func<T, bool> match, bool last = false) where T : Control
    {
        // Only effectively visible controls are matched, in visual-tree order. First and Last
        // throw when nothing matches.
        var found = root.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible && match(c));
        return last ? found.Last() : found.First();
    }

    internal static T Active<T>(MainWindow window)
        => Assert.IsType<T>(window.FindControl<ContentControl>("ActiveWorkspacePresenter")!.Content);

    // MacDialogHelper の問い合わせダイアログ (MainWindow が持ち主) のボタンを押す
    internal static void AnswerDialog(Window owner, string button)
    {
        // Exactly one dialog must be owned by the window, and pressing the button must close it.
        Press(Assert.Single(owner.OwnedWindows), button);
        Assert.Empty(owner.OwnedWindows);
    }

    // 表示文字でボタンを探して押す (アイコンだけのボタンは飛ばす)
    internal static void Press(Visual root, string text)
    {
        var button = Find<Button>(root, b => b.Content as string == text);
        // The button's own TopLevel is used, so buttons in owned windows or popups are clicked in
        // the right coordinates.
        Click(TopLevel.GetTopLevel(button)!, button);
    }

    // ドロップダウン (コンボボックス・色の Flyout) を開き、開いたポップアップの中の項目 (文字か色のツールチップ) を押す
    internal static void Pick(TopLevel window, Control opener, string item)
    {
        Popup? popup = null;
        // The class handler records the popup that opens during the click and is detached when the
        // method returns.
        using var watch = Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((p, _) => { if (p.IsOpen) popup = p; });
        Click(window, opener);
        // Clicks inside the popup go to the TopLevel that roots its content, not to the main
        // window.
        var root = (TopLevel)popup!.Child!.GetVisualRoot()!;
        // An item matches by string content or by a string tooltip, as colour swatches have. The
        // last match in the popup tree is pressed.
        Click(root, Find<Control>(root, c => (c as ContentControl)?.Content as string == item || ToolTip.GetTip(c) as string == item, last: true));
    }

    // Word の画面に描かれている本文 (ページのレイアウトの行)
    internal static string WordText(WordWorkspaceControl word)
        => string.Concat(word.GetVisualDescendants().OfType<DocumentPageCanvas>()
            .SelectMany(c => c.PageData!.Blocks.OfType<ParagraphLayout>())
            .SelectMany(p => p.Lines).SelectMany(l => l.Runs).Select(r => r.Text));

    // ---- 試験用ファイル (コアの書き出しで作る) ----

    private string WriteDocx(string name, string text)
    {
        var doc = new WordDocumentModel();
        var p = new WordParagraphModel();
        p.Runs.Add(new WordRunModel { Text = text });
        doc.Paragraphs.Add(p);
        // The paragraph goes into both Paragraphs and Blocks of the model.
        doc.Blocks.Add(p);
        return Save(name, path => WordDocumentIO.Save(doc, path));
    }

    private string WriteXlsx(string name, string a1)
    {
        var book = new SpreadsheetWorkbookModel();
        book.Worksheets[0].SetCellValue(1, 1, a1);
        return Save(name, path => WorkbookIO.Save(book, path));
    }

    private string WritePptx(string name, string text)
    {
        var model = new PresentationModel();
        // The default slide is removed, so the file holds exactly the two slides added below.
        model.Slides.Clear();
        var first = new SlideModel { Title = "表紙" };
        first.Shapes.Add(new SlideShapeModel { ShapeKind = ShapeKind.TextBox, Text = text, Left = 100, Top = 100, Width = 400, Height = 100 });
        model.Slides.AddRange([first, new SlideModel { Title = "二枚目" }]);
        return Save(name, path => PresentationIO.Save(model, path));
    }

    private string Save(string name, Action<string> write)
    {
        // Save lets each writer fill the path in the instance folder and returns that path for
        // Show.
        string path = Path.Combine(_dir, name);
        write(path);
        return path;
    }
}
