using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;

namespace DaldeTix.UI.Controls;

/// <summary>
/// Word のページ描画要素（1 ページ分の PageLayout を描き、クリック位置を文字位置に変換する）。
/// </summary>
public sealed class DocumentPageCanvas : FrameworkElement
{
    /// <summary>
    /// Weak keys let decoded bitmaps be collected together with the layout's byte array.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], BitmapSource> ImageCache = new();
    /// <summary>
    /// Keys are the hex digits without '#', compared case-insensitively, so "ff0000" and "FF0000"
    /// share one entry.
    /// </summary>
    private static readonly Dictionary<string, Color> ColorCache = new(StringComparer.OrdinalIgnoreCase);
    private const string DefaultFontName = "Yu Gothic UI";

    /// <summary>
    /// AffectsMeasure is needed because the desired size comes from the page.
    /// </summary>
    public static readonly DependencyProperty PageDataProperty =
        DependencyProperty.Register(nameof(PageData), typeof(PageLayout), typeof(DocumentPageCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty HidePageChromeProperty =
        DependencyProperty.Register(nameof(HidePageChrome), typeof(bool), typeof(DocumentPageCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty WarmPaperBackgroundProperty =
        DependencyProperty.Register(nameof(WarmPaperBackground), typeof(bool), typeof(DocumentPageCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The caret rectangle is in page coordinates. Null hides the caret.
    /// </summary>
    public static readonly DependencyProperty CursorPositionProperty =
        DependencyProperty.Register(nameof(CursorPosition), typeof(Rect?), typeof(DocumentPageCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public PageLayout? PageData
    {
        get => (PageLayout?)GetValue(PageDataProperty);
        set => SetValue(PageDataProperty, value);
    }

    public bool HidePageChrome
    {
        get => (bool)GetValue(HidePageChromeProperty);
        set => SetValue(HidePageChromeProperty, value);
    }

    public bool WarmPaperBackground
    {
        get => (bool)GetValue(WarmPaperBackgroundProperty);
        set => SetValue(WarmPaperBackgroundProperty, value);
    }

    public Rect? CursorPosition
    {
        get => (Rect?)GetValue(CursorPositionProperty);
        set => SetValue(CursorPositionProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (PageData != null)
        {
            // A floor of 100 keeps the element from collapsing when the page size is zero or tiny.
            return new Size(Math.Max(100, PageData.Width), Math.Max(100, PageData.Height));
        }
        // Used until a page is assigned. This is 210 x 297 mm at 96 px per inch (210 / 25.4 * 96 ≈
        // 793.7).
        return new Size(793.7, 1122.5);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (PageData == null) return;

        var pageRect = new Rect(0, 0, PageData.Width, PageData.Height);
        Brush fill = WarmPaperBackground
            ? new SolidColorBrush(Color.FromRgb(255, 253, 247))
            : Brushes.White;
        Pen? border = HidePageChrome ? null :
            new Pen(new SolidColorBrush(Color.FromRgb(203, 213, 225)), 1);

        dc.DrawRectangle(fill, border, pageRect);

        // 印刷範囲の四隅にトンボを描く
        if (!HidePageChrome && !WarmPaperBackground) DrawMarginCropMarks(dc, PageData);

        // ヘッダー・フッター
        if (!HidePageChrome) DrawHeaderFooter(dc, PageData);

        // ブロック
        foreach (var b in PageData.Blocks)
        {
            // Blocks are painted in list order, so later blocks cover earlier ones. Unknown block
            // types are skipped.
            switch (b)
            {
                case ParagraphLayout p: DrawParagraph(dc, p); break;
                case TableLayout t: DrawTable(dc, t); break;
                case ShapeLayout s: DrawShape(dc, s); break;
                case ImageLayout i: DrawImage(dc, i); break;
                case WordArtLayout w: RenderWordArtCore(dc, w); break;
            }
        }

        // キャレット
        if (CursorPosition.HasValue && !WarmPaperBackground)
        {
            var r = CursorPosition.Value;
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(24, 90, 189)), 1.6);
            // A minimum height of 14 keeps a zero-height caret visible.
            dc.DrawLine(pen, new Point(r.X, r.Y), new Point(r.X, r.Y + Math.Max(14, r.Height)));
        }
    }

    /// <summary>
    /// Converts points to pixels at 96 px per inch (96 / 72). For example, 12 pt becomes 16 px.
    /// </summary>
    private const double PtToPx = 4.0 / 3.0;

    /// <summary>
    /// The default font is appended as a fallback family, so glyphs missing from the requested font
    /// come from it. A blank family uses the default alone.
    /// </summary>
    private static Typeface CreateTypeface(string family, FontStyle style, FontWeight weight)
        => new(new FontFamily(string.IsNullOrWhiteSpace(family) ? DefaultFontName : family + ", " + DefaultFontName),
            style, weight, FontStretches.Normal);

    /// <summary>
    /// pixelsPerDip is fixed at 1.0, so text is measured the same way for drawing and hit testing.
    /// </summary>
    private static FormattedText MakeText(string text, Typeface tf, double sizePx, Brush brush)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, sizePx, brush, 1.0);

    private static void DrawMarginCropMarks(DrawingContext dc, PageLayout page)
    {
        var markPen = new Pen(new SolidColorBrush(Color.FromRgb(218, 222, 228)), 0.8);
        double left = page.MarginLeft;
        double right = page.Width - page.MarginRight;
        double top = page.MarginTop;
        double bottom = page.Height - page.MarginBottom;
        double tickLen = 10;

        // Each corner gets two ticks pointing outward from the margin corner, away from the body
        // text.
        dc.DrawLine(markPen, new Point(left - tickLen, top), new Point(left, top));
        dc.DrawLine(markPen, new Point(left, top - tickLen), new Point(left, top));
        dc.DrawLine(markPen, new Point(right, top), new Point(right + tickLen, top));
        dc.DrawLine(markPen, new Point(right, top - tickLen), new Point(right, top));
        dc.DrawLine(markPen, new Point(left - tickLen, bottom), new Point(left, bottom));
        dc.DrawLine(markPen, new Point(left, bottom), new Point(left, bottom + tickLen));
        dc.DrawLine(markPen, new Point(right, bottom), new Point(right + tickLen, bottom));
        dc.DrawLine(markPen, new Point(right, bottom), new Point(right, bottom + tickLen));
    }

    private static void DrawHeaderFooter(DrawingContext dc, PageLayout page)
    {
        var tf = CreateTypeface(DefaultFontName, FontStyles.Normal, FontWeights.Normal);
        var hfBrush = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        var sepPen = new Pen(new SolidColorBrush(Color.FromRgb(229, 231, 235)), 0.6);

        // ヘッダー：本文余白の上
        if (!string.IsNullOrWhiteSpace(page.HeaderText))
        {
            var ft = MakeText(FormatPageTokens(page.HeaderText, page), tf, 12, hfBrush);
            // The header sits at 45% of the top margin, but never above y = 14. A 96 px margin
            // gives 43.2. The separator line sits 8 px above the body.
            dc.DrawText(ft, new Point(page.MarginLeft, Math.Max(14, page.MarginTop * 0.45)));
            dc.DrawLine(sepPen, new Point(page.MarginLeft, page.MarginTop - 8), new Point(page.Width - page.MarginRight, page.MarginTop - 8));
        }

        // フッター：本文余白の下
        if (!string.IsNullOrWhiteSpace(page.FooterText))
        {
            var ft = MakeText(FormatPageTokens(page.FooterText, page), tf, 12, hfBrush);
            // The footer text starts 55% of the bottom margin up from the page edge. A 96 px
            // margin on a 1122.5 px page gives 1069.7. The separator sits 8 px below the body.
            double y = page.Height - (page.MarginBottom * 0.55);
            dc.DrawLine(sepPen, new Point(page.MarginLeft, page.Height - page.MarginBottom + 8), new Point(page.Width - page.MarginRight, page.Height - page.MarginBottom + 8));
            dc.DrawText(ft, new Point(page.MarginLeft, y));
        }
    }

    private static string FormatPageTokens(string text, PageLayout page)
    {
        // Tokens match case-insensitively, so "{page}" is replaced too.
        return text
            .Replace("{Page}", page.PageNumber.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{TotalPages}", page.TotalPages.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static void DrawParagraph(DrawingContext dc, ParagraphLayout para)
    {
        // 段落の網掛け
        if (!string.IsNullOrEmpty(para.ShadingColorHex) && para.Height > 0)
        {
            var shadingColor = ParseColor(para.ShadingColorHex, Colors.Transparent);
            if (shadingColor.A > 0)
            {
                dc.DrawRectangle(new SolidColorBrush(shadingColor), null,
                    new Rect(para.X - 2, para.Y, para.Width + 4, para.Height));
            }
        }

        foreach (var line in para.Lines)
        {
            foreach (var run in line.Runs)
            {
                DrawRun(dc, run);
            }
        }

        // 段落の下罫線
        if (!string.IsNullOrEmpty(para.BottomBorderColorHex))
        {
            var borderColor = ParseColor(para.BottomBorderColorHex, Colors.Gray);
            // The height floor of 4 keeps the border line inside an empty paragraph.
            double bottom = para.Y + Math.Max(4, para.Height) - 2;
            dc.DrawLine(new Pen(new SolidColorBrush(borderColor), 1),
                new Point(para.X, bottom), new Point(para.X + para.Width, bottom));
        }
    }

    private static void DrawRun(DrawingContext dc, RunLayout run)
    {
        // A run that is only a form feed produces nothing at all, including no highlight or
        // underline.
        if (string.IsNullOrEmpty(run.Text) || run.Text == "\f") return;

        // 蛍光ペン
        if (!string.IsNullOrEmpty(run.HighlightColorHex))
        {
            var hlColor = ParseColor(run.HighlightColorHex, Colors.Yellow);
            dc.DrawRectangle(new SolidColorBrush(hlColor), null,
                new Rect(run.X, run.Y, Math.Max(0, run.Width), Math.Max(0, run.Height)));
        }

        // Superscript and subscript are drawn at 65% size. For example, 10.5 pt gives 10.5 * 0.65
        // * 4/3 = 9.1 px. Superscript keeps run.Y, while subscript moves down by 30% of the run
        // height.
        double scale = run.VerticalScript != VerticalScriptKind.None ? 0.65 : 1.0;
        double fontPx = Math.Max(1, run.FontSizePt * scale * PtToPx);
        double baselineOffset = run.Y;
        if (run.VerticalScript == VerticalScriptKind.Subscript)
            baselineOffset += run.Height * 0.3;

        // Only exactly "000000" is swapped for the link colour. Any other explicit colour on a
        // hyperlink is kept.
        var textColor = !string.IsNullOrEmpty(run.HyperlinkUrl) && run.TextColorHex == "000000"
            ? "0563C1" : run.TextColorHex;
        var brush = new SolidColorBrush(ParseColor(textColor, Colors.Black));

        var tf = CreateTypeface(run.FontFamily,
            run.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            run.IsBold ? FontWeights.Bold : FontWeights.Normal);
        dc.DrawText(MakeText(run.Text, tf, fontPx, brush), new Point(run.X, baselineOffset));

        // Hyperlinks get a single underline unless the run already has an underline kind.
        var underlineKind = !string.IsNullOrEmpty(run.HyperlinkUrl) && run.Underline == UnderlineKind.None
            ? UnderlineKind.Single : run.Underline;
        if (underlineKind != UnderlineKind.None)
        {
            double uy = run.Y + run.Height - 2;
            var uPen = new Pen(brush, 1);
            if (underlineKind == UnderlineKind.Dotted) uPen.DashStyle = DashStyles.Dot;
            dc.DrawLine(uPen, new Point(run.X, uy), new Point(run.X + run.Width, uy));
            if (underlineKind == UnderlineKind.Double)
                dc.DrawLine(uPen, new Point(run.X, uy + 2), new Point(run.X + run.Width, uy + 2));
        }

        if (run.IsStrikeThrough)
        {
            double sy = run.Y + run.Height * 0.5;
            dc.DrawLine(new Pen(brush, 1), new Point(run.X, sy), new Point(run.X + run.Width, sy));
        }
    }

    private static void DrawTable(DrawingContext dc, TableLayout table)
    {
        foreach (var row in table.Rows)
        {
            foreach (var cell in row)
            {
                // Minimum sizes of 1 keep the clip and border geometry valid for empty cells.
                var cellRect = new Rect(cell.X, cell.Y, Math.Max(1, cell.Width), Math.Max(1, cell.Height));

                // 背景（白は重ね塗りしない）
                if (!string.IsNullOrEmpty(cell.BackgroundColorHex) &&
                    !cell.BackgroundColorHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase))
                {
                    var bgColor = ParseColor(cell.BackgroundColorHex, Colors.White);
                    dc.DrawRectangle(new SolidColorBrush(bgColor), null, cellRect);
                }

                // Run text is clipped to its cell. Each Push must be matched by the Pop below.
                dc.PushClip(new RectangleGeometry(cellRect));
                foreach (var line in cell.Lines) foreach (var run in line.Runs) DrawRun(dc, run);
                dc.Pop();

                // Borders are drawn after the content so they stay on top. Edges shared by
                // neighbouring cells are drawn twice, with the later cell painting last.
                DrawBorderSide(dc, cell.Borders.Top, cellRect.TopLeft, cellRect.TopRight);
                DrawBorderSide(dc, cell.Borders.Bottom, cellRect.BottomLeft, cellRect.BottomRight);
                DrawBorderSide(dc, cell.Borders.Left, cellRect.TopLeft, cellRect.BottomLeft);
                DrawBorderSide(dc, cell.Borders.Right, cellRect.TopRight, cellRect.BottomRight);
            }
        }
    }

    private static void DrawBorderSide(DrawingContext dc, WordBorderSideModel side, Point p1, Point p2)
    {
        if (side.Style == CellBorderStyleKind.None) return;
        // The width has a floor of 0.7 px: 0.5 pt gives 0.67, which becomes 0.7. Thick and
        // VeryThick styles raise the floor to 1.8 and 2.8.
        double thickness = Math.Max(0.7, side.WidthPt * PtToPx);
        if (side.Style == CellBorderStyleKind.Thick) thickness = Math.Max(thickness, 1.8);
        else if (side.Style == CellBorderStyleKind.VeryThick) thickness = Math.Max(thickness, 2.8);

        var pen = new Pen(new SolidColorBrush(ParseColor(side.ColorHex, Color.FromRgb(160, 160, 160))), thickness);
        if (side.Style == CellBorderStyleKind.Dashed) pen.DashStyle = DashStyles.Dash;
        else if (side.Style == CellBorderStyleKind.Dotted) pen.DashStyle = DashStyles.Dot;
        dc.DrawLine(pen, p1, p2);
    }

    private static void DrawShape(DrawingContext dc, ShapeLayout shape)
    {
        // Shapes are never smaller than 4 px per side.
        var rect = new Rect(shape.X, shape.Y, Math.Max(4, shape.Width), Math.Max(4, shape.Height));
        // Only the literal "Transparent" means no fill. Anything else that fails to parse falls
        // back to white.
        Brush fill = !shape.FillColorHex.Equals("Transparent", StringComparison.OrdinalIgnoreCase)
            ? new SolidColorBrush(ParseColor(shape.FillColorHex, Colors.White))
            : Brushes.Transparent;
        var pen = new Pen(new SolidColorBrush(ParseColor(shape.OutlineColorHex, Colors.Black)),
            Math.Max(0.75, shape.OutlineWidthPt * PtToPx));

        switch (shape.ShapeType)
        {
            case ShapeTypeKind.Ellipse:
                dc.DrawEllipse(fill, pen, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2),
                    rect.Width / 2, rect.Height / 2);
                break;
            case ShapeTypeKind.RoundedRectangle:
                dc.DrawRoundedRectangle(fill, pen, rect, 10, 10);
                break;
            case ShapeTypeKind.Line:
                dc.DrawLine(pen, new Point(rect.Left, rect.Top + rect.Height / 2), new Point(rect.Right, rect.Top + rect.Height / 2));
                break;
            case ShapeTypeKind.Triangle:
                dc.DrawGeometry(fill, pen, Polygon(
                    new Point(rect.Left + rect.Width / 2, rect.Top),
                    new Point(rect.Right, rect.Bottom),
                    new Point(rect.Left, rect.Bottom)));
                break;
            case ShapeTypeKind.RightArrow:
                dc.DrawGeometry(fill, pen, Polygon(
                    new Point(rect.Left, rect.Top + rect.Height * 0.25),
                    new Point(rect.Left + rect.Width * 0.6, rect.Top + rect.Height * 0.25),
                    new Point(rect.Left + rect.Width * 0.6, rect.Top),
                    new Point(rect.Right, rect.Top + rect.Height * 0.5),
                    new Point(rect.Left + rect.Width * 0.6, rect.Bottom),
                    new Point(rect.Left + rect.Width * 0.6, rect.Top + rect.Height * 0.75),
                    new Point(rect.Left, rect.Top + rect.Height * 0.75)));
                break;
            default:
                dc.DrawRectangle(fill, pen, rect);
                break;
        }

        if (!string.IsNullOrWhiteSpace(shape.Text))
        {
            var ft = MakeText(shape.Text, CreateTypeface(DefaultFontName, FontStyles.Normal, FontWeights.Normal),
                Math.Max(8, shape.FontSizePt * PtToPx),
                new SolidColorBrush(ParseColor(shape.TextColorHex, Colors.Black)));
            // Text wraps inside a 6 px inset on each side and is centred vertically. Text taller
            // than the shape starts 2 px below its top.
            ft.MaxTextWidth = Math.Max(10, rect.Width - 12);
            ft.TextAlignment = TextAlignment.Center;
            dc.DrawText(ft, new Point(rect.Left + 6, rect.Top + Math.Max(2, (rect.Height - ft.Height) / 2)));
        }
    }

    /// <summary>
    /// Needs at least one point. The figure is filled and closed, so the last point joins back to
    /// the first. Freezing makes the geometry read-only.
    /// </summary>
    private static StreamGeometry Polygon(params Point[] points)
    {
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(points[0], true, true);
            for (int i = 1; i < points.Length; i++) ctx.LineTo(points[i], true, false);
        }
        geom.Freeze();
        return geom;
    }

    private static void DrawImage(DrawingContext dc, ImageLayout img)
    {
        if (img.ImageData == null || img.ImageData.Length == 0) return;
        try
        {
            // Decodes each byte array only once. The cache is keyed on the array instance, not its
            // contents, so an equal copy in another array is decoded again, and the entry lives
            // only as long as the array. OnLoad reads the whole stream during EndInit, so the
            // MemoryStream can be disposed straight away. Freezing lets the cached bitmap be
            // shared by every canvas. If decoding throws, nothing is cached, the image is skipped
            // and decoding is retried on the next render.
            var bmp = ImageCache.GetValue(img.ImageData, static bytes =>
            {
                using var ms = new MemoryStream(bytes);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                return bi;
            });
            dc.DrawImage(bmp, new Rect(img.X, img.Y, Math.Max(0, img.Width), Math.Max(0, img.Height)));
        }
        catch
        {
            // 読めない画像は描かない
        }
    }

    private static LinearGradientBrush MakeGrad(double angleDeg, params (Color color, double offset)[] stops)
    {
        double rad = angleDeg * Math.PI / 180.0;
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(Math.Cos(rad) > 0.3 ? 1 : 0, Math.Sin(rad) > 0.3 ? 1 : 0)
        };
        if (brush.StartPoint == brush.EndPoint) brush.EndPoint = new Point(1, 0);
        foreach (var (color, offset) in stops) brush.GradientStops.Add(new GradientStop(color, offset));
        return brush;
    }

    /// <summary>
    /// Returns the fill, outline, shadow and a flag selecting the curved renderer. The custom hex
    /// values are used only when no named preset matches, with RoyalBlue and DarkSlateBlue as
    /// fallbacks.
    /// </summary>
    public static (Brush fill, Color outline, Color shadow, bool italic) GetWordArtStyle(WordArtPresetKind preset, string customFillHex, string customOutlineHex)
    {
        return preset switch
        {
            WordArtPresetKind.Rainbow => (
                MakeGrad(0,
                    (Colors.Red, 0.0), (Colors.Orange, 0.25), (Colors.SeaGreen, 0.5),
                    (Colors.DodgerBlue, 0.75), (Colors.Purple, 1.0)),
                Color.FromRgb(30, 58, 138), Color.FromArgb(95, 0, 0, 0), false),
            WordArtPresetKind.Gold3D => (
                MakeGrad(90,
                    (Color.FromRgb(255, 248, 200), 0), (Color.FromRgb(245, 158, 11), 0.55),
                    (Color.FromRgb(146, 64, 14), 1.0)),
                Color.FromRgb(120, 53, 15), Color.FromArgb(145, 120, 53, 15), false),
            WordArtPresetKind.NeonBlue => (
                MakeGrad(45,
                    (Color.FromRgb(56, 189, 248), 0), (Color.FromRgb(29, 78, 216), 1.0)),
                Color.FromRgb(14, 165, 233), Color.FromArgb(115, 56, 189, 248), false),
            WordArtPresetKind.ArchWave => (
                MakeGrad(30,
                    (Color.FromRgb(59, 130, 246), 0), (Color.FromRgb(67, 56, 202), 1.0)),
                Color.FromRgb(30, 58, 138), Color.FromArgb(90, 30, 58, 138), true),
            WordArtPresetKind.SilverOutline => (
                MakeGrad(90,
                    (Colors.White, 0), (Color.FromRgb(203, 213, 225), 0.55),
                    (Color.FromRgb(100, 116, 139), 1.0)),
                Color.FromRgb(51, 65, 85), Color.FromArgb(90, 15, 23, 42), false),
            WordArtPresetKind.FireSunset => (
                MakeGrad(90,
                    (Color.FromRgb(253, 224, 71), 0), (Color.FromRgb(249, 115, 22), 0.5),
                    (Color.FromRgb(220, 38, 38), 1.0)),
                Color.FromRgb(153, 27, 27), Color.FromArgb(100, 127, 29, 29), false),
            WordArtPresetKind.EmeraldGlow => (
                MakeGrad(90,
                    (Color.FromRgb(110, 231, 183), 0), (Color.FromRgb(16, 185, 129), 0.5),
                    (Color.FromRgb(4, 120, 87), 1.0)),
                Color.FromRgb(6, 78, 59), Color.FromArgb(110, 16, 185, 129), false),
            WordArtPresetKind.RoyalPurple => (
                MakeGrad(45,
                    (Color.FromRgb(232, 121, 249), 0), (Color.FromRgb(147, 51, 234), 0.55),
                    (Color.FromRgb(88, 28, 135), 1.0)),
                Color.FromRgb(59, 7, 100), Color.FromArgb(100, 59, 7, 100), false),
            WordArtPresetKind.ClassicOutline => (
                MakeGrad(90,
                    (Colors.White, 0), (Color.FromRgb(226, 232, 240), 1.0)),
                Color.FromRgb(30, 64, 175), Color.FromArgb(75, 51, 65, 85), false),
            WordArtPresetKind.ShadowBlack => (
                MakeGrad(90,
                    (Color.FromRgb(71, 85, 105), 0), (Color.FromRgb(15, 23, 42), 1.0)),
                Color.FromRgb(203, 213, 225), Color.FromArgb(150, 15, 23, 42), false),
            WordArtPresetKind.SakuraPink => (
                MakeGrad(90,
                    (Color.FromRgb(252, 231, 243), 0), (Color.FromRgb(244, 114, 182), 0.55),
                    (Color.FromRgb(190, 24, 93), 1.0)),
                Color.FromRgb(131, 24, 67), Color.FromArgb(95, 190, 24, 93), false),
            WordArtPresetKind.OceanWave => (
                MakeGrad(0,
                    (Color.FromRgb(45, 212, 191), 0), (Color.FromRgb(2, 132, 199), 0.55),
                    (Color.FromRgb(30, 58, 138), 1.0)),
                Color.FromRgb(15, 118, 110), Color.FromArgb(105, 2, 132, 199), true),
            _ => (
                MakeGrad(45, (ParseColor(customFillHex, Colors.RoyalBlue), 0), (Colors.Navy, 1.0)),
                ParseColor(customOutlineHex, Colors.DarkSlateBlue), Color.FromArgb(90, 0, 0, 0), false)
        };
    }

    public static void RenderWordArtCore(DrawingContext dc, WordArtLayout wa)
    {
        var text = string.IsNullOrEmpty(wa.Text) ? "WordArt" : wa.Text;
        // Unlike ordinary runs, there is no minimum size here.
        double fontPx = wa.FontSizePt * PtToPx;
        var tf = CreateTypeface(wa.FontFamily, FontStyles.Normal, FontWeights.ExtraBold);
        var (fill, outline, shadow, italic) = GetWordArtStyle(wa.Preset, wa.FillColorHex, wa.OutlineColorHex);

        double outlineWidth = wa.Preset == WordArtPresetKind.ClassicOutline
            ? Math.Max(1.8, wa.OutlineThicknessPt) : Math.Max(1.0, wa.OutlineThicknessPt);
        var pen = new Pen(new SolidColorBrush(outline), outlineWidth);
        var origin = new Point(wa.X + 8, wa.Y + 6);

        // The curved path needs at least two characters to form a curve. Single characters are
        // drawn straight even for the ArchWave and OceanWave presets, which return italic = true.
        if (italic && text.Length > 1)
        {
            RenderCurvedWordArt(dc, text, tf, fontPx, origin, wa.Preset, fill, pen, shadow, wa.HasShadow);
            return;
        }

        // Gold3D and ShadowBlack stack three shadows at offsets 4.2, 2.8 and 1.4. The farthest is
        // drawn first so nearer layers cover it. All other presets draw one shadow at 3 px.
        if (wa.HasShadow)
        {
            bool depth = wa.Preset == WordArtPresetKind.Gold3D || wa.Preset == WordArtPresetKind.ShadowBlack;
            int layers = depth ? 3 : 1;
            var shadowBrush = new SolidColorBrush(shadow);
            for (int i = layers; i >= 1; i--)
            {
                double off = depth ? i * 1.4 : 3;
                dc.DrawText(MakeText(text, tf, fontPx, shadowBrush), new Point(origin.X + off, origin.Y + off));
            }
        }

        // The outline is produced by four copies shifted 0.8 px in each direction. The fill must
        // be drawn last so that only the edges of those copies stay visible.
        var ftO = MakeText(text, tf, fontPx, new SolidColorBrush(outline));
        dc.DrawText(ftO, new Point(origin.X - 0.8, origin.Y));
        dc.DrawText(ftO, new Point(origin.X + 0.8, origin.Y));
        dc.DrawText(ftO, new Point(origin.X, origin.Y - 0.8));
        dc.DrawText(ftO, new Point(origin.X, origin.Y + 0.8));

        dc.DrawText(MakeText(text, tf, fontPx, fill), origin);
    }

    private static void RenderCurvedWordArt(DrawingContext dc, string text, Typeface tf, double fontSizePx,
        Point origin, WordArtPresetKind preset, Brush fillBrush, Pen outlinePen, Color shadowColor, bool hasShadow)
    {
        double x = origin.X;
        // The amplitude is 22% of the font size, or 16% for OceanWave. A 48 px font gives 10.56
        // px. With y growing downward, the arch puts both ends at +0.55a and the middle at -0.45a.
        // OceanWave sits low in its first half and high in its second.
        double amplitude = fontSizePx * (preset == WordArtPresetKind.OceanWave ? 0.16 : 0.22);
        double baseLift = amplitude * 0.55;
        // Uses length - 1 so that t runs exactly from 0 at the first character to 1 at the last.
        // The Max guards against dividing by zero for one-character text.
        int n = Math.Max(1, text.Length - 1);
        var shadowBrush = new SolidColorBrush(shadowColor);
        for (int i = 0; i < text.Length; i++)
        {
            double t = (double)i / n;
            double offset = preset == WordArtPresetKind.OceanWave
                ? Math.Sin(t * Math.PI * 2) * amplitude
                : -Math.Sin(t * Math.PI) * amplitude + baseLift;
            var ch = text[i].ToString();
            var pos = new Point(x, origin.Y + offset);
            if (hasShadow)
            {
                dc.DrawText(MakeText(ch, tf, fontSizePx, shadowBrush), new Point(pos.X + 2.5, pos.Y + 2.5));
            }
            // A single outline copy is drawn 0.7 px down and right, beneath the fill.
            dc.DrawText(MakeText(ch, tf, fontSizePx, outlinePen.Brush), new Point(pos.X + 0.7, pos.Y + 0.7));
            var ft = MakeText(ch, tf, fontSizePx, fillBrush);
            dc.DrawText(ft, pos);
            // Each character is measured and drawn on its own, so kerning between characters is
            // lost. The 28% floor keeps zero-width characters advancing. For example, a 48 px font
            // advances at least 13.44 px.
            x += Math.Max(ft.WidthIncludingTrailingWhitespace, fontSizePx * 0.28);
        }
    }

    /// <summary>
    /// ページ座標の点を、現在のレイアウトの Run 形状と照合して文字位置に変換する（描画と同じ計測でヒットテストする）。
    /// </summary>
    public WordHitTestResult? HitTestPoint(Point pt)
    {
        if (PageData == null) return null;

        // クリック位置の y に最も近い段落
        ParagraphLayout? target = null;
        double bestDist = double.MaxValue;
        foreach (var b in PageData.Blocks)
        {
            if (b is not ParagraphLayout p || p.Lines.Count == 0) continue;
            // The distance is 0 when the point lies inside the paragraph's vertical span. The
            // strict comparison means the earliest block in Blocks wins ties. Only paragraphs that
            // have lines are candidates, so clicks on tables or shapes resolve to the nearest
            // paragraph.
            double dist = pt.Y < p.Y ? p.Y - pt.Y : pt.Y > p.Y + p.Height ? pt.Y - (p.Y + p.Height) : 0;
            if (dist < bestDist) { bestDist = dist; target = p; }
        }

        if (target == null) return null;

        // 段落内の行
        LineLayout targetLine = target.Lines[0];
        double bestLineDist = double.MaxValue;
        foreach (var line in target.Lines)
        {
            double dist = pt.Y < line.Y ? line.Y - pt.Y : pt.Y > line.Y + line.Height ? pt.Y - (line.Y + line.Height) : 0;
            if (dist < bestLineDist) { bestLineDist = dist; targetLine = line; }
        }

        // 元の Run を持つ中で x に最も近い Run
        RunLayout? bestRun = null;
        double bestX = double.MaxValue;
        foreach (var run in targetLine.Runs)
        {
            // Runs with a negative SourceRunIndex have no source run behind them, so they can
            // never receive the caret.
            if (run.SourceRunIndex < 0) continue;
            double dist = pt.X < run.X ? run.X - pt.X : pt.X > run.X + run.Width ? pt.X - (run.X + run.Width) : 0;
            if (dist < bestX) { bestX = dist; bestRun = run; }
        }

        if (bestRun == null)
        {
            // With no eligible run on the line, the result is the start of the paragraph: run 0,
            // char 0.
            return new WordHitTestResult(target.SourceBlockIndex, 0, 0);
        }

        int charOffset = FindCharOffsetInRun(bestRun, pt.X);
        // The source position is where this layout run starts in its source run plus the offset
        // inside it. For example, a run starting at source char 12 with a click offset of 3 gives
        // 15.
        return new WordHitTestResult(target.SourceBlockIndex, bestRun.SourceRunIndex, bestRun.SourceCharStart + charOffset);
    }

    private static int FindCharOffsetInRun(RunLayout run, double clickX)
    {
        if (string.IsNullOrEmpty(run.Text) || clickX <= run.X) return 0;
        if (clickX >= run.X + run.Width) return run.Text.Length;

        var tf = CreateTypeface(run.FontFamily,
            run.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            run.IsBold ? FontWeights.Bold : FontWeights.Normal);
        double fontPx = Math.Max(1, run.FontSizePt * PtToPx);
        double target = clickX - run.X;

        // Returns the shortest prefix whose width reaches the click, so the caret lands after the
        // character under the click. For example, a click anywhere inside the first character
        // gives 1.
        for (int i = 1; i <= run.Text.Length; i++)
        {
            var sft = MakeText(run.Text.Substring(0, i), tf, fontPx, Brushes.Black);
            if (sft.WidthIncludingTrailingWhitespace >= target) return i;
        }
        return run.Text.Length;
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        var clean = hex.Trim().TrimStart('#');
        // Only 6 or 8 hex digits are accepted. The 8-digit form is read by ColorConverter as alpha
        // first. Shorthand and colour names get the fallback. Failed parses are not cached.
        if (clean.Length != 6 && clean.Length != 8) return fallback;
        if (ColorCache.TryGetValue(clean, out var cached)) return cached;
        try
        {
            var col = (Color)ColorConverter.ConvertFromString("#" + clean);
            ColorCache[clean] = col;
            return col;
        }
        catch
        {
            return fallback;
        }
    }
}
