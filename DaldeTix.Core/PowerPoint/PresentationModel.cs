/*
 * Plain mutable models describe a PowerPoint presentation. A presentation holds its slides, slide
 * size, theme and VBA modules. Each slide holds shapes. A shape may carry styled runs grouped into
 * paragraphs, a table, or image bytes. Nothing here validates or renders anything. Every list
 * starts non-null and empty, except that a newly constructed presentation already contains one
 * title slide with two text boxes.
 */
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DaldeTix.Core.VBA;

namespace DaldeTix.Core.PowerPoint;

/// <summary>
/// PowerPoint プレゼンテーションモデル
/// </summary>
public sealed class PresentationModel
{
    public string Title { get; set; } = "プレゼンテーション";

    public List<SlideModel> Slides { get; set; } = new();

    /// <summary>
    /// Together with the default height of 405 this gives a 16:9 slide, since 720 × 9 / 16 = 405.
    /// </summary>
    public double SlideWidthPt { get; set; } = 720;

    public double SlideHeightPt { get; set; } = 405;

    public SlideThemeKind ThemeKind { get; set; }

    public List<VbaModuleModel> VbaModules { get; set; } = new();

    /// <summary>
    /// Kept separately from VbaModules; this class neither fills one from the other nor keeps the
    /// two in step.
    /// </summary>
    public byte[]? RawVbaProjectBytes { get; set; }

    public PresentationModel()
    {
        // The constructor seeds one title-layout slide, so a fresh presentation is never empty.
        // Its two text boxes share Left 100 and Width 760 and are stacked at Top 150 and Top 270.
        // FillColorHex takes the word Transparent here in place of a hex value.
        var s = new SlideModel { Title = "タイトル スライド", Layout = SlideLayoutKind.TitleSlide };
        s.Shapes.Add(new SlideShapeModel
        {
            ShapeKind = ShapeKind.TextBox,
            Text = "DaldeTix Presentation",
            Left = 100,
            Top = 150,
            Width = 760,
            Height = 100,
            FillColorHex = "Transparent",
            TextColorHex = "1F497D",
            FontSizePt = 36,
            IsBold = true
        });
        s.Shapes.Add(new SlideShapeModel
        {
            ShapeKind = ShapeKind.TextBox,
            Text = "サブタイトルを入力してください",
            Left = 100,
            Top = 270,
            Width = 760,
            Height = 60,
            FillColorHex = "Transparent",
            TextColorHex = "595959",
            FontSizePt = 20
        });
        Slides.Add(s);
    }
}

/// <summary>
/// スライドモデル
/// </summary>
public sealed class SlideModel
{
    public string Title { get; set; } = "新規スライド";

    public SlideLayoutKind Layout { get; set; } = SlideLayoutKind.TitleAndContent;

    public List<SlideShapeModel> Shapes { get; set; } = new();

    /// <summary>
    /// Colors throughout these models are hex strings without a leading '#', such as FFFFFF (white)
    /// here.
    /// </summary>
    public string BackgroundColorHex { get; set; } = "FFFFFF";

    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// スライド移行効果の種類
    /// </summary>
    public SlideTransitionKind Transition { get; set; }

    /// <summary>
    /// スライド移行効果の所要時間（秒）
    /// </summary>
    public double TransitionDurationSec { get; set; } = 0.4;
}

/// <summary>
/// スライド上の図形/テキスト要素モデル
/// </summary>
public sealed class SlideShapeModel
{
    public ShapeKind ShapeKind { get; set; }

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// A new shape defaults to a 300 by 150 box at (100, 100), filled with 4472C4 and with white
    /// text.
    /// </summary>
    public double Left { get; set; } = 100;

    public double Top { get; set; } = 100;

    public double Width { get; set; } = 300;

    public double Height { get; set; } = 150;

    public string FillColorHex { get; set; } = "4472C4";

    /// <summary>
    /// グラデーション終端色（空文字の場合は FillColorHex 単色）
    /// </summary>
    public string GradientEndColorHex { get; set; } = string.Empty;

    public string OutlineColorHex { get; set; } = string.Empty;

    public double OutlineWidthPt { get; set; } = 1;

    public string TextColorHex { get; set; } = "FFFFFF";

    public double FontSizePt { get; set; } = 18;

    public bool IsBold { get; set; }

    /// <summary>
    /// Shapes default to centered text, while SlideParagraphModel.Alignment starts at the enum's
    /// default value instead.
    /// </summary>
    public TextAlignmentKind Alignment { get; set; } = TextAlignmentKind.Center;

    /// <summary>
    /// テーブル図形時のテーブルデータ
    /// </summary>
    public SlideTableModel? Table { get; set; }

    /// <summary>
    /// 回転角度（度）
    /// </summary>
    public double RotationDeg { get; set; }

    public string FontFamily { get; set; } = "Yu Gothic UI";

    /// <summary>
    /// 画像（PNG/JPEG）のバイナリデータ（Shape="Image" 時に使用）
    /// </summary>
    public byte[]? ImageData { get; set; }

    /// <summary>
    /// 図形アニメーション種別
    /// </summary>
    public AnimationTypeKind Animation { get; set; }

    /// <summary>
    /// アニメーション所要時間（秒）
    /// </summary>
    public double AnimationDurationSec { get; set; } = 0.5;

    /// <summary>
    /// アニメーション再生順
    /// </summary>
    public int AnimationOrder { get; set; }

    /// <summary>
    /// WordArt プリセット（非 null の場合は WordArt として描画）
    /// </summary>
    public WordArtPresetKind? WordArtPreset { get; set; }

    public bool WordArtHasShadow { get; set; } = true;

    /// <summary>
    /// 段落単位のテキスト（複数段落・個別フォント対応）
    /// nullまたは空の場合は Text プロパティで代替
    /// </summary>
    public List<SlideParagraphModel> Paragraphs { get; set; } = new();
}

/// <summary>
/// スライド段落モデル（複数フォント装飾に対応）
/// </summary>
public sealed class SlideParagraphModel
{
    /// <summary>
    /// 段落を構成するランのリスト（1～N 個）
    /// </summary>
    public List<SlideRunModel> Runs { get; set; } = new();

    /// <summary>
    /// Paragraph alignment is stored separately from the owning shape's Alignment.
    /// </summary>
    public TextAlignmentKind Alignment { get; set; }

    public bool IsBullet { get; set; }

    /// <summary>
    /// 全ランのテキストを連結
    /// </summary>
    public string FullText => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>
/// スライドテキスト Run モデル
/// </summary>
public sealed class SlideRunModel
{
    public string Text { get; set; } = string.Empty;

    public string FontFamily { get; set; } = "Yu Gothic UI";

    public double FontSizePt { get; set; } = 18;

    public bool IsBold { get; set; }

    public bool IsItalic { get; set; }

    public bool IsUnderline { get; set; }

    /// <summary>
    /// Runs default to black text (000000), whereas SlideShapeModel.TextColorHex defaults to white
    /// (FFFFFF).
    /// </summary>
    public string TextColorHex { get; set; } = "000000";
}

/// <summary>
/// スライドテーブルモデル
/// </summary>
public sealed class SlideTableModel
{
    /// <summary>
    /// RowCount and ColumnCount are set independently of Rows; nothing here recomputes them when
    /// Rows changes.
    /// </summary>
    public int RowCount { get; set; }

    public int ColumnCount { get; set; }

    /// <summary>
    /// [行インデックス][列インデックス] = セル文字列
    /// </summary>
    public List<List<string>> Rows { get; set; } = new();
}
