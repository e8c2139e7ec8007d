/*
 * Drives the Slide workspace of a real MainWindow the way a user would, and checks what the screen
 * shows and what gets saved. Each test clicks ribbon tabs and buttons, picks from drop-downs,
 * types and presses keys, then inspects thumbnails, the slide counter, canvas controls and owned
 * windows. Some tests reload the saved deck through PresentationIO and check the model. A test
 * starts either from NewSlide, the home screen's new-slide button, or from a .pptx written into
 * the instance's temp folder and passed to Show as a command-line argument. The interaction
 * helpers come from SuiteTests through the static import, and the private helpers here read named
 * controls of SlideWorkspaceControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Mac.App;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Workspaces;
using static DaldeTix.Mac.Tests.SuiteTests;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace DaldeTix.Mac.Tests;

// Slide ワークスペースの仕事を、リボンのボタン・ドロップダウン・キー入力で利用者と同じように動かす
public class SlideJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder for the
    /// decks it writes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("daldetix-slide").FullName;

    /// <summary>
    /// The recursive delete also removes any .pptx saved into the folder during the test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [AvaloniaFact]
    public void Slides_AddDuplicateMoveAndDelete_ThumbnailsFollow()
    {
        var (window, slide) = NewSlide();
        // A new deck has one title slide. Adding a slide appends "スライド 2", duplicating puts the
        // copy third, and Up moves the still-selected copy to second, so the counter reads 2 / 3.
        Ribbon(window, slide, "ホーム", "新しいスライド");
        Press(slide, "複製");
        Press(slide, "上へ");
        Assert.Equal(["1. タイトル スライド", "2. スライド 2 (コピー)", "3. スライド 2"], Thumbs(slide));
        Assert.Equal("スライド 2 / 3", Counter(slide));

        // サムネイルを押すとそのスライドが選ばれ、下へ・削除はその選ばれたスライドに効く
        var stack = slide.FindControl<StackPanel>("ThumbnailStack")!;
        // Clicking the first thumbnail selects the title slide, so Down swaps it with the copy in
        // position 2.
        Click(window, stack.Children[0]);
        Press(slide, "下へ");
        Assert.Equal(["1. スライド 2 (コピー)", "2. タイトル スライド", "3. スライド 2"], Thumbs(slide));
        // This deletes the selected title slide. The counter 2 / 2 shows the selection lands on
        // "スライド 2", the slide that moved into its place.
        Press(slide, "スライド削除");
        Assert.Equal(["1. スライド 2 (コピー)", "2. スライド 2"], Thumbs(slide));
        Assert.Equal("スライド 2 / 2", Counter(slide));
        // The second thumbnail is the remaining "スライド 2", and its title placeholder text is
        // rendered inside the thumbnail as well as on the canvas.
        Assert.Contains("タイトルを入力", Texts(stack.Children[1])); // サムネイルにはスライドの図形が描かれる
        Assert.Contains("タイトルを入力", Texts(Canvas(slide)));
    }

    [AvaloniaFact]
    public void Insert_TextBoxShapeTableAndWordArt_WithBoldSizeAndFill()
    {
        var (window, slide) = NewSlide();
        Ribbon(window, slide, "挿入", "テキストボックス");
        // The inserted text box stays selected, so Bold and the 40 size picked next apply to it.
        Ribbon(window, slide, "ホーム", "B");
        Pick(window, slide.FindControl<ComboBox>("FontSizeCombo")!, "40");
        var text = Find<TextBox>(Canvas(slide), t => t.Text == "テキストを入力");
        Assert.Equal((FontWeight.Bold, 40d), (text.FontWeight, text.FontSize));

        Ribbon(window, slide, "挿入", "楕円");
        // The Insert tab is still open, so the Home tab is clicked first to make the fill colour
        // button visible to Find.
        Click(window, Find<TabItem>(slide, t => (string?)t.Header == "ホーム"));
        // Colour swatches are matched by their tooltip string, which Pick checks alongside text
        // content.
        Pick(window, slide.FindControl<ColorPickerButton>("FillColorBtn")!, "#C00000");
        Assert.Equal(Color.Parse("#C00000"), ((ISolidColorBrush)Find<Ellipse>(Canvas(slide), _ => true).Fill!).Color);

        Ribbon(window, slide, "挿入", "表");
        // The inserted table comes with default cell text, and "製品A" is one of its cells.
        Assert.Contains("製品A", Texts(Canvas(slide)));

        // ワードアートはギャラリーのダイアログで文字を入れて挿入する
        Ribbon(window, slide, "挿入", "ワードアート");
        // The WordArt gallery dialog must be the only window owned by the main window, and
        // pressing 挿入する must close it.
        var dialog = Assert.IsType<WordArtDialog>(Assert.Single(window.OwnedWindows));
        dialog.KeyTextInput("祝賀会");
        Press(dialog, "挿入する");
        Assert.Empty(window.OwnedWindows);
        Assert.Equal("祝賀会", Find<WordArtCanvasElement>(Canvas(slide), _ => true).LayoutModel!.Text);
        // Exactly one Ellipse under the thumbnail stack shows the thumbnail redraws the slide's
        // shapes, including the ellipse added earlier.
        Assert.Single(slide.FindControl<StackPanel>("ThumbnailStack")!.GetVisualDescendants().OfType<Ellipse>());
    }

    [AvaloniaFact]
    public void ThemeBackgroundTransitionAnimationAndNotes_SaveIntoTheOpenedPptx()
    {
        string path = Path.Combine(_dir, "deck.pptx");
        // The deck is written first and opened by path, so the ribbon's 保存 writes back to this
        // file, which Load then reads.
        PresentationIO.Save(new PresentationModel(), path);
        var window = Show(path);
        var slide = Active<SlideWorkspaceControl>(window);

        Ribbon(window, slide, "デザイン", "ダーク");
        // The dark theme paints the canvas background this colour, and the background picker then
        // overrides it for the slide.
        Assert.Equal(Color.Parse("#0F172A"), ((ISolidColorBrush)Canvas(slide).Background!).Color);
        Pick(window, slide.FindControl<ColorPickerButton>("BgColorBtn")!, "#FFC000");
        Click(window, Find<TabItem>(slide, t => (string?)t.Header == "画面切り替え"));
        Pick(window, slide.FindControl<ComboBox>("TransitionCombo")!, "プッシュ");
        Ribbon(window, slide, "挿入", "テキストボックス");
        Click(window, Find<TabItem>(slide, t => (string?)t.Header == "アニメーション"));
        Pick(window, slide.FindControl<ComboBox>("AnimationCombo")!, "スライドイン");
        Click(window, slide.FindControl<TextBox>("NotesTextBox")!);
        window.KeyTextInput("ここで質問を受ける");
        // Pump lets the typed notes reach the model, and only then is the workspace marked
        // modified.
        Pump();
        Assert.True(slide.IsModified);

        Ribbon(window, slide, "ホーム", "保存");
        Assert.False(slide.IsModified);
        var saved = PresentationIO.Load(path);
        Assert.Equal(SlideThemeKind.DarkSlate, saved.ThemeKind);
        var first = Assert.Single(saved.Slides);
        // Saved colours are hex without the leading '#'.
        Assert.Equal(("FFC000", SlideTransitionKind.Push, "ここで質問を受ける"), (first.BackgroundColorHex, first.Transition, first.Notes));
        // Shapes[0] is the default slide's placeholder, and its text colour comes from the dark
        // theme. The text box inserted later is the last shape, which got the animation while it
        // was selected.
        Assert.Equal("F8FAFC", first.Shapes[0].TextColorHex); // テーマの文字色
        Assert.Equal(AnimationTypeKind.FlyIn, first.Shapes.Last().Animation);
    }

    [AvaloniaFact]
    public void Views_SorterNotesReadingAndZoom()
    {
        var (window, slide) = NewSlide();
        Ribbon(window, slide, "ホーム", "新しいスライド");
        Click(window, Find<TabItem>(slide, t => (string?)t.Header == "表示"));
        Click(window, Find<ToggleButton>(slide, b => (string?)b.Content == "スライド一覧"));
        var normal = slide.FindControl<Grid>("NormalWorkspaceGrid")!;
        var sorter = slide.FindControl<WrapPanel>("SlideSorterWrap")!;
        // The sorter view hides the normal grid and shows one child per slide, two here.
        Assert.False(normal.IsVisible);
        Assert.Equal(2, sorter.Children.Count);

        // 一覧でダブルクリックしたスライドを標準表示で開く
        Click(window, sorter.Children[0]);
        // The second click on the same item counts as the double click that opens the slide in
        // Normal view.
        Click(window, sorter.Children[0]);
        Assert.True(normal.IsVisible);
        Assert.Equal("スライド 1 / 2", Counter(slide));
        Assert.Equal(SlideViewModeKind.Normal, slide.ViewMode);

        var notes = slide.FindControl<Border>("NotesPane")!;
        Click(window, Find<ToggleButton>(slide, b => (string?)b.Content == "ノート"));
        Assert.True(notes.IsVisible);
        // In notes view the notes row is sized with a star height rather than a fixed one.
        Assert.True(slide.FindControl<Grid>("StageContainerGrid")!.RowDefinitions[1].Height.IsStar);
        Click(window, Find<ToggleButton>(slide, b => (string?)b.Content == "閲覧表示"));
        // Reading view hides both the notes pane and the thumbnail pane.
        Assert.False(notes.IsVisible);
        Assert.False(slide.FindControl<Border>("ThumbnailPane")!.IsVisible);

        // ズームのスライダーの右端を押すと 200%
        var zoom = slide.FindControl<Slider>("ZoomSlider")!;
        // This is one pixel inside the slider's right edge, vertically centred, in window
        // coordinates. A click there moves the slider to its maximum, which reads as 200% and a
        // zoom scale of 2.
        var end = zoom.TranslatePoint(new Point(zoom.Bounds.Width - 1, zoom.Bounds.Height / 2), window)!.Value;
        window.MouseDown(end, MouseButton.Left);
        window.MouseUp(end, MouseButton.Left);
        Pump();
        Assert.Equal("200%", slide.FindControl<TextBlock>("ZoomLabel")!.Text);
        Assert.Equal(2, ((ScaleTransform)slide.FindControl<LayoutTransformControl>("SlideZoomHost")!.LayoutTransform!).ScaleX);
    }

    [AvaloniaFact]
    public void SlideShow_FromStartAndFromCurrent_ArrowsMove_EscapeCloses_PresenterView()
    {
        var (window, slide) = NewSlide();
        Ribbon(window, slide, "ホーム", "新しいスライド");
        Ribbon(window, slide, "スライドショー", "最初から");
        var show = Assert.Single(window.OwnedWindows);
        // The first slide shows the default deck title. ArrowRight moves to slide 2, whose title
        // placeholder is checked next, and Escape closes the show window.
        Assert.Contains("DaldeTix Presentation", Texts(show));
        Key(show, PhysicalKey.ArrowRight);
        Assert.Contains("タイトルを入力", Texts(show));
        Key(show, PhysicalKey.Escape);
        Assert.Empty(window.OwnedWindows);

        // The slide show tab is still open, so its button is pressed directly. Slide 2 is still
        // the current slide in the workspace.
        Press(slide, "現在のスライドから");
        show = Assert.Single(window.OwnedWindows);
        Assert.Contains("タイトルを入力", Texts(show));
        Key(show, PhysicalKey.ArrowLeft);
        Assert.Contains("DaldeTix Presentation", Texts(show));
        Key(show, PhysicalKey.Escape);

        // 発表者ビューも現在のスライドから始まり、最後のスライドで進むと閉じる
        Press(slide, "発表者ビュー");
        var presenter = Assert.Single(window.OwnedWindows);
        Assert.Contains("タイトルを入力", Texts(presenter));
        Key(presenter, PhysicalKey.ArrowRight);
        Assert.Empty(window.OwnedWindows);
    }

    [AvaloniaFact]
    public void Macro_WrittenInTheIde_RunsFromTheDeveloperTab()
    {
        var (window, slide) = NewSlide();
        Ribbon(window, slide, "開発", "マクロ実行"); // マクロが無ければエディタが開く
        var ide = Assert.IsType<VbaIdeWindow>(Assert.Single(window.OwnedWindows));
        Click(ide, ide.FindControl<TextBox>("CodeTextBox")!);
        // Ctrl+A selects whatever the code box already holds, so the typed macro replaces it.
        ide.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        ide.KeyTextInput("Sub Build()\nSlides.Add\nSlides.Item(1).Title = \"マクロ\"\nEnd Sub\n");
        Pump();
        ide.Close();
        Pump();
        // Closing the editor keeps the macro but does not run it, so the deck still has one slide.
        Assert.Equal(["1. タイトル スライド"], Thumbs(slide));

        Press(slide, "マクロ実行");
        // Running the macro adds slide 2 with Slides.Add and sets slide 1's title, and both
        // changes mark the workspace modified.
        Assert.Equal(["1. マクロ", "2. スライド 2"], Thumbs(slide));
        Assert.True(slide.IsModified);
    }

    [AvaloniaFact]
    public void DraggingAPicture_MovesIt_AndItsCornerHandleResizesIt()
    {
        var deck = new PresentationModel();
        // The picture starts at (300, 50) with a size of 100×80, and its image comes from embedded
        // bytes.
        var picture = new SlideShapeModel { Left = 300, Top = 50, Width = 100, Height = 80, ImageData = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==") };
        deck.Slides[0].Shapes.Add(picture);
        string path = Path.Combine(_dir, "picture.pptx");
        PresentationIO.Save(deck, path);
        var window = Show(path);
        var slide = Active<SlideWorkspaceControl>(window);

        // 押して数歩に分けて動かし、離す。どの歩みも図形に届く
        Border Box() => Find<Border>(Canvas(slide), b => b.Child is Image);
        // Drag presses at an offset inside the control and moves in four equal steps, pumping
        // after each one. It then releases at the full offset, so the shape receives every step.
        void Drag(Control from, Point offset, double dx, double dy)
        {
            var start = from.TranslatePoint(offset, window)!.Value;
            window.MouseDown(start, MouseButton.Left);
            for (int i = 1; i <= 4; i++) { window.MouseMove(start + new Point(dx * i / 4, dy * i / 4)); Pump(); }
            window.MouseUp(start + new Point(dx, dy), MouseButton.Left);
            Pump();
        }
        // Pressing at (50, 40) inside the picture and moving by (80, −40) places it at 300+80=380
        // and 50−40=10.
        Drag(Box(), new Point(50, 40), 80, -40);
        Assert.Equal((380d, 10d), (Avalonia.Controls.Canvas.GetLeft(Box()), Avalonia.Controls.Canvas.GetTop(Box())));

        // 選ばれた図形の右下のつまみ
        var corner = Find<Avalonia.Controls.Shapes.Rectangle>(Canvas(slide), r => Avalonia.Controls.Canvas.GetLeft(r) > 470 && Avalonia.Controls.Canvas.GetTop(r) > 80);
        Drag(corner, new Point(4.5, 4.5), 40, 20);
        // Dragging the corner by (40, 20) gives 100+40=140 wide and 80+20=100 tall.
        Assert.Equal((140d, 100d), (Box().Width, Box().Height));
        Assert.True(slide.IsModified);
    }

    // ---- 補助 ----

    [AvaloniaFact]
    public void ClickingAShapeAlreadyOnTheSlide_SelectsItForFormatting()
    {
        var (window, slide) = NewSlide();
        Click(window, Find<TextBox>(Canvas(slide), t => t.Text == "サブタイトルを入力してください"));
        // Eight rectangles on the canvas are the resize handles of the selected subtitle box.
        Assert.Equal(8, Canvas(slide).Children.OfType<Avalonia.Controls.Shapes.Rectangle>().Count()); // 選んだ図形に大きさを変えるつまみが付く
        Ribbon(window, slide, "ホーム", "B");
        Assert.Equal(FontWeight.Bold, Find<TextBox>(Canvas(slide), t => t.Text == "サブタイトルを入力してください").FontWeight);
    }

    [AvaloniaFact]
    public void DuplicatingASlide_KeepsItsTable()
    {
        var (window, slide) = NewSlide();
        Ribbon(window, slide, "挿入", "表");
        Ribbon(window, slide, "ホーム", "複製");
        // The duplicate becomes the selected second slide, and its canvas still contains the
        // table's cell text.
        Assert.Equal("スライド 2 / 2", Counter(slide));
        Assert.Contains("製品A", Texts(Canvas(slide)));
    }

    private static (MainWindow, SlideWorkspaceControl) NewSlide()
    {
        // The window starts with no files, and the home card's button creates the Slide tab.
        var window = Show();
        Click(window, Find<Button>(window, b => (string?)b.Content == "新しいスライドを作成"));
        return (window, Active<SlideWorkspaceControl>(window));
    }

    private static Canvas Canvas(SlideWorkspaceControl slide) => slide.FindControl<Canvas>("SlideCanvas")!;
    private static string? Counter(SlideWorkspaceControl slide) => slide.FindControl<TextBlock>("SlideCounterText")!.Text;
    /// <summary>
    /// Texts yields the text of each TextBlock or TextBox under root, and null for every other
    /// visual.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual root) => root.GetVisualDescendants().Select(v => (v as TextBlock)?.Text ?? (v as TextBox)?.Text);

    private static string?[] Thumbs(SlideWorkspaceControl slide)
        => slide.FindControl<StackPanel>("ThumbnailStack")!.Children.Select(c => ((TextBlock)((StackPanel)c).Children[1]).Text).ToArray();

    private static void Key(Window window, PhysicalKey key)
    {
        window.KeyPressQwerty(key, RawInputModifiers.None);
        Pump();
    }

    // リボンのタブを開いてボタンを押す
    private static void Ribbon(MainWindow window, SlideWorkspaceControl slide, string tab, string button)
    {
        // The tab is clicked first because Find only matches effectively visible controls, so the
        // button must be on the open tab.
        Click(window, Find<TabItem>(slide, t => (string?)t.Header == tab));
        Press(slide, button);
    }
}
