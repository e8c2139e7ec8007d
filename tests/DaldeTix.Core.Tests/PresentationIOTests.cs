/*
 * Round-trips presentations through PresentationIO as .pptx, .potx, binary .ppt and macro-enabled
 * .pptm, and checks that slides, shapes, rich text, pictures, tables, notes, transitions,
 * animations and VBA modules come back as saved. Each test builds or edits a PresentationModel,
 * passes it through RoundTrip, which saves to a unique temp file and loads it back, and then
 * compares field by field. Sample supplies a two-slide model that covers most properties. Several
 * tests rely on a new PresentationModel already holding a first slide with at least two shapes.
 */
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.VBA;
using DaldeTix.Core.Word;

namespace DaldeTix.Core.Tests;

public class PresentationIOTests
{
    // 1×1 の PNG
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    private static PresentationModel RoundTrip(PresentationModel model, string ext)
    {
        // A GUID in the name keeps parallel tests from sharing a file, and the finally block
        // deletes the file even when Save or Load throws.
        string path = Path.Combine(Path.GetTempPath(), $"daldetix-{Guid.NewGuid():N}{ext}");
        try
        {
            PresentationIO.Save(model, path);
            return PresentationIO.Load(path);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Builds a two-slide deck: the first slide holds a formatted rounded rectangle with two
    /// differently styled runs plus a picture, and the second holds a 2×2 table and a WordArt text
    /// box.
    /// </summary>
    private static PresentationModel Sample()
    {
        var model = new PresentationModel { Title = "四半期報告", ThemeKind = SlideThemeKind.Emerald };
        // A new model already starts with a slide, so the list is cleared to leave exactly the two
        // slides added below.
        model.Slides.Clear();

        var text = new SlideShapeModel
        {
            ShapeKind = ShapeKind.RoundedRectangle, Text = "売上 増加", Left = 96, Top = 54, Width = 480, Height = 120, RotationDeg = 15,
            FillColorHex = "112233", GradientEndColorHex = "445566", OutlineColorHex = "FF0000", OutlineWidthPt = 2,
            FontFamily = "Meiryo", FontSizePt = 24, IsBold = true, TextColorHex = "0000FF", Alignment = TextAlignmentKind.Right,
            Animation = AnimationTypeKind.FlyIn, AnimationDurationSec = 1.5, AnimationOrder = 1
        };
        // The first run repeats the shape's font, size, bold and colour, while the second differs
        // in font, size, italic, underline and colour, so a loss at run level shows up in the
        // assertions.
        text.Paragraphs.Add(new SlideParagraphModel
        {
            Alignment = TextAlignmentKind.Right, IsBullet = true,
            Runs =
            {
                new SlideRunModel { Text = "売上", FontFamily = "Meiryo", FontSizePt = 24, IsBold = true, TextColorHex = "0000FF" },
                new SlideRunModel { Text = " 増加", FontFamily = "Arial", FontSizePt = 12, IsItalic = true, IsUnderline = true, TextColorHex = "00FF00" }
            }
        });
        var first = new SlideModel
        {
            Title = "概要", Layout = SlideLayoutKind.TitleSlide, BackgroundColorHex = "FFF7ED", Notes = "話す順番\n数字を強調",
            Transition = SlideTransitionKind.Push, TransitionDurationSec = 1.2
        };
        first.Shapes.Add(text);
        // No ShapeKind or animation is set on the picture, and the test later expects its
        // animation to load back as None.
        first.Shapes.Add(new SlideShapeModel { Left = 600, Top = 300, Width = 200, Height = 150, ImageData = Png });

        var table = new SlideTableModel { RowCount = 2, ColumnCount = 2 };
        table.Rows.Add(["項目", "Q1"]);
        table.Rows.Add(["製品A", "120"]);
        var second = new SlideModel { Title = "数値", Layout = SlideLayoutKind.Blank };
        second.Shapes.Add(new SlideShapeModel { Left = 140, Top = 140, Width = 520, Height = 180, Table = table });
        second.Shapes.Add(new SlideShapeModel
        {
            ShapeKind = ShapeKind.TextBox, Text = "DaldeTix", WordArtPreset = WordArtPresetKind.NeonBlue, WordArtHasShadow = false,
            OutlineColorHex = "1E3A8A", FillColorHex = "Transparent"
        });
        model.Slides.AddRange([first, second]);
        return model;
    }

    [Theory]
    [InlineData(".pptx")]
    [InlineData(".potx")]
    public void RoundTrip_KeepsSlidesShapesTextPictureTableNotesTransitionAndAnimation(string ext)
    {
        var loaded = RoundTrip(Sample(), ext);

        Assert.Equal("四半期報告", loaded.Title);
        Assert.Equal(SlideThemeKind.Emerald, loaded.ThemeKind);
        // Sample sets no slide size, so 720×405 is what the model's default size reads back as.
        Assert.Equal((720, 405), (loaded.SlideWidthPt, loaded.SlideHeightPt));
        Assert.Equal(["概要", "数値"], loaded.Slides.Select(s => s.Title));

        var first = loaded.Slides[0];
        Assert.Equal((SlideLayoutKind.TitleSlide, "FFF7ED", "話す順番\n数字を強調"), (first.Layout, first.BackgroundColorHex, first.Notes));
        Assert.Equal((SlideTransitionKind.Push, 1.2), (first.Transition, first.TransitionDurationSec));

        var shape = first.Shapes[0];
        Assert.Equal((ShapeKind.RoundedRectangle, 96.0, 54.0, 480.0, 120.0, 15.0), (shape.ShapeKind, shape.Left, shape.Top, shape.Width, shape.Height, shape.RotationDeg));
        Assert.Equal(("112233", "445566", "FF0000", 2.0), (shape.FillColorHex, shape.GradientEndColorHex, shape.OutlineColorHex, shape.OutlineWidthPt));
        Assert.Equal(("売上 増加", TextAlignmentKind.Right, "Meiryo", 24.0, true, "0000FF"),
            (shape.Text, shape.Alignment, shape.FontFamily, shape.FontSizePt, shape.IsBold, shape.TextColorHex));
        Assert.Equal((AnimationTypeKind.FlyIn, 1.5, 1), (shape.Animation, shape.AnimationDurationSec, shape.AnimationOrder));
        var paragraph = Assert.Single(shape.Paragraphs);
        Assert.True(paragraph.IsBullet);
        var run = paragraph.Runs[1];
        Assert.Equal((" 増加", "Arial", 12.0, false, true, true, "00FF00"),
            (run.Text, run.FontFamily, run.FontSizePt, run.IsBold, run.IsItalic, run.IsUnderline, run.TextColorHex));

        var picture = first.Shapes[1];
        Assert.Equal(Png, picture.ImageData);
        Assert.Equal((600.0, 300.0, 200.0, 150.0), (picture.Left, picture.Top, picture.Width, picture.Height));
        Assert.Equal(AnimationTypeKind.None, picture.Animation);

        var second = loaded.Slides[1];
        // The second slide set no transition or notes, and these come back as None and an empty
        // string rather than null.
        Assert.Equal((SlideLayoutKind.Blank, SlideTransitionKind.None, ""), (second.Layout, second.Transition, second.Notes));
        // The table shape is found by its position, and the null-forgiving operator assumes Table
        // was restored.
        var table = second.Shapes[0].Table!;
        Assert.Equal((2, 2), (table.RowCount, table.ColumnCount));
        Assert.Equal([["項目", "Q1"], ["製品A", "120"]], table.Rows);
        var wordArt = second.Shapes[1];
        Assert.Equal((WordArtPresetKind.NeonBlue, false, "1E3A8A", ShapeKind.TextBox, "Transparent"),
            (wordArt.WordArtPreset, wordArt.WordArtHasShadow, wordArt.OutlineColorHex, wordArt.ShapeKind, wordArt.FillColorHex));
    }

    // WPF のリボンが選べる画面切り替え「カバー」とアニメーション「アピール」
    [Fact]
    public void Pptx_KeepsCoverTransitionAndAppearAnimation()
    {
        var model = new PresentationModel();
        // The default slide's second shape gets the animation and the first stays unanimated, so
        // the check below also proves the animation stays on the right shape.
        model.Slides[0].Transition = SlideTransitionKind.Cover;
        model.Slides[0].Shapes[1].Animation = AnimationTypeKind.Appear;

        var slide = RoundTrip(model, ".pptx").Slides[0];

        Assert.Equal(SlideTransitionKind.Cover, slide.Transition);
        Assert.Equal([AnimationTypeKind.None, AnimationTypeKind.Appear], slide.Shapes.Select(s => s.Animation));
    }

    [Fact]
    public void Save_AfterEditingTextAndShapeFormat_WritesTheEditInsteadOfLoadedRuns()
    {
        // Starting from loaded data means the shape already holds paragraphs and runs read from
        // the file, and the edit to Text must win over them when saving.
        var loaded = RoundTrip(Sample(), ".pptx");
        var shape = loaded.Slides[0].Shapes[0];
        shape.Text = "新しい\n二行目";
        loaded.Slides[1].Shapes[1].IsBold = true;

        var again = RoundTrip(loaded, ".pptx");

        var edited = again.Slides[0].Shapes[0];
        // The newline in Text splits it into two paragraphs, and every new run takes the font and
        // colour of the original first run.
        Assert.Equal(["新しい", "二行目"], edited.Paragraphs.Select(p => p.FullText));
        Assert.All(edited.Paragraphs.SelectMany(p => p.Runs), r => Assert.Equal(("Meiryo", "0000FF"), (r.FontFamily, r.TextColorHex)));
        Assert.True(again.Slides[1].Shapes[1].IsBold);
    }

    [Fact]
    public void Ppt_RoundTripsThroughBinaryService_On4By3Slide()
    {
        var model = new PresentationModel { Title = "旧形式", SlideWidthPt = 720, SlideHeightPt = 540 };
        // A second slide is added after the default one, so notes on the second slide alone can be
        // told apart from the first.
        model.Slides.Add(new SlideModel { Notes = "ノート" });   // ノートは 2 枚目だけ

        var loaded = RoundTrip(model, ".ppt");

        // A size of 720×540 gives a 4:3 slide, which the .ppt form must keep instead of the
        // 720×405 default.
        Assert.Equal(("旧形式", 720.0, 540.0), (loaded.Title, loaded.SlideWidthPt, loaded.SlideHeightPt));
        Assert.Equal(["", "ノート"], loaded.Slides.Select(s => s.Notes));
        var slide = loaded.Slides[0];
        // The first slide is the default one, so its title and subtitle texts and the title's
        // geometry show what the binary form preserves.
        Assert.Equal(["DaldeTix Presentation", "サブタイトルを入力してください"], slide.Shapes.Select(s => s.Text));
        Assert.Equal((100.0, 150.0, 760.0, 100.0), (slide.Shapes[0].Left, slide.Shapes[0].Top, slide.Shapes[0].Width, slide.Shapes[0].Height));
    }

    [Fact]
    public void Pptm_KeepsVbaModule()
    {
        var model = Sample();
        // The code uses CRLF line breaks, but the check below only looks for the Debug.Print line,
        // so the loaded code need not match character for character.
        model.VbaModules.Add(new VbaModuleModel { Name = "Module1", Code = "Sub Hello()\r\n    Debug.Print \"hi\"\r\nEnd Sub\r\n" });

        var loaded = RoundTrip(model, ".pptm");

        var module = Assert.Single(loaded.VbaModules);
        Assert.Equal("Module1", module.Name);
        Assert.Contains("Debug.Print \"hi\"", module.Code);
        // The raw project bytes are kept alongside the parsed modules.
        Assert.NotNull(loaded.RawVbaProjectBytes);
    }

    [Fact]
    public void Ppt_KeepsFilledEllipseWithoutText()
    {
        var model = new PresentationModel { SlideWidthPt = 720, SlideHeightPt = 540 };
        model.Slides.Clear();
        var slide = new SlideModel();
        // No Text is set, so the shape carries only geometry and fill, and the round trip must not
        // drop it as empty.
        slide.Shapes.Add(new SlideShapeModel { ShapeKind = ShapeKind.Ellipse, FillColorHex = "FF8000", Left = 100, Top = 100, Width = 200, Height = 100 });
        model.Slides.Add(slide);

        var shape = Assert.Single(RoundTrip(model, ".ppt").Slides[0].Shapes);

        Assert.Equal((ShapeKind.Ellipse, "FF8000"), (shape.ShapeKind, shape.FillColorHex));
    }
}
