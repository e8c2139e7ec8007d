/*
 * Draws one laid-out document page in an Avalonia control and maps clicks on it back to positions
 * in the source document. A PageLayout assigned to PageData supplies the page size, margins,
 * header and footer text, and a list of positioned blocks. Render paints the paper, optional
 * chrome, then each block by its type; paragraph and table text goes through DrawRun, and every
 * colour string goes through ParseColor. HitTestPoint walks the same layout in the other
 * direction: it picks the nearest paragraph, line and run, then measures text prefixes to find a
 * character offset. Two static caches, shared by every instance, hold decoded bitmaps and parsed
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using System.IO;
using Avalonia.Layout;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

public sealed class DocumentPageCanvas : Control
{
    /// <summary>
    /// Keyed by the byte array's reference rather than its contents, so a bitmap stays cached only
    /// while its array is reachable, and two arrays holding the same bytes are decoded separately.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], Bitmap> ImageCache = new();
    /// <summary>
    /// Parsed colours keyed by the hex string after trimming and '#' removal, compared
    /// case-insensitively, so "ff0000" and "FF0000" share one entry; only successful parses are
    /// stored.
    /// </summary>
    private static readonly Dictionary<string, Color> ColorCache = new(StringComparer.OrdinalIgnoreCase);

    public static readonly StyledProperty<PageLayout?> PageDataProperty =
        AvaloniaProperty.Register<DocumentPageCanvas, PageLayout?>(nameof(PageData));

    public static readonly StyledProperty<bool> HidePageChromeProperty =
        AvaloniaProperty.Register<DocumentPageCanvas, bool>(nameof(HidePageChrome), false);

    public static readonly StyledProperty<bool> WarmPaperBackgroundProperty =
        AvaloniaProperty.Register<DocumentPageCanvas, bool>(nameof(WarmPaperBackground), false);

    /// <summary>
    /// Caret rectangle in page coordinates; only its X, Y and Height are read, and a vertical line
    /// is drawn from the top.
    /// </summary>
    public static readonly StyledProperty<Rect?> CursorPositionProperty =
        AvaloniaProperty.Register<DocumentPageCanvas, Rect?>(nameof(CursorPosition));

    static DocumentPageCanvas()
    {
        // Any of these four properties changing causes a repaint, but only PageData causes a
        // re-measure, because the desired size depends on nothing else.
        AffectsRender<DocumentPageCanvas>(PageDataProperty, HidePageChromeProperty, WarmPaperBackgroundProperty, CursorPositionProperty);
        AffectsMeasure<DocumentPageCanvas>(PageDataProperty);
    }

    public PageLayout? PageData
    {
        get => GetValue(PageDataProperty);
        set => SetValue(PageDataProperty, value);
    }

    public bool HidePageChrome
    {
        get => GetValue(HidePageChromeProperty);
        set => SetValue(HidePageChromeProperty, value);
    }

    public bool WarmPaperBackground
    {
        get => GetValue(WarmPaperBackgroundProperty);
        set => SetValue(WarmPaperBackgroundProperty, value);
    }

    public Rect? CursorPosition
    {
        get => GetValue(CursorPositionProperty);
        set => SetValue(CursorPositionProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (PageData != null)
        {
            // Each dimension is clamped to at least 100, so a degenerate layout such as 0 x 0
            // still gets a 100 x 100 control; availableSize is not consulted.
            return new Size(Math.Max(100, PageData.Width), Math.Max(100, PageData.Height));
        }
        // Fixed size used before any layout is assigned.
        return new Size(793.7, 1122.5);
    }

    public override void Render(DrawingContext dc)
    {
        base.Render(dc);
        if (PageData == null) return;

        // The page layout is in the same pixel units as the control, so the paper is drawn at the
        // origin at full layout size.
        var pageRect = new Rect(0, 0, PageData.Width, PageData.Height);
        IBrush fill;
        Pen? border;
        if (WarmPaperBackground)
        {
            fill = new SolidColorBrush(Color.FromRgb(255, 253, 247));
        }
        else
        {
            fill = Brushes.White;
        }
        // With chrome hidden the paper is drawn without an outline.
        border = HidePageChrome ? null :
            new Pen(new SolidColorBrush(Color.FromRgb(203, 213, 225)), 1);
        
        // Paper is drawn first; everything below paints over it in order.
        dc.DrawRectangle(fill, border, pageRect);

        // Draw word-processor crop marks around the printable area
        if (!HidePageChrome && !WarmPaperBackground) DrawMarginCropMarks(dc, PageData);

        // Headers & footers
        if (!HidePageChrome) DrawHeaderFooter(dc, PageData);

        // Blocks
        foreach (var b in PageData.Blocks)
        {
            // Blocks are painted in list order, so a later block overlaps an earlier one; block
            // types not matched here are skipped silently.
            switch (b)
            {
                case ParagraphLayout p: DrawParagraph(dc, p); break;
                case TableLayout t: DrawTable(dc, t); break;
                case ShapeLayout s: DrawShape(dc, s); break;
                case ImageLayout i: DrawImage(dc, i); break;
                case WordArtLayout w: DrawWordArt(dc, w); break;
            }
        }

        // Caret
        if (CursorPosition.HasValue && !WarmPaperBackground)
        {
            // The caret is drawn after all blocks so it stays visible over text, and it is
            // suppressed in warm-paper mode as well as when no position is set.
            var r = CursorPosition.Value;
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(24, 90, 189), 1), 1.6);
            // The caret is at least 14 px tall, so a zero-height rectangle still produces a
            // visible line.
            dc.DrawLine(pen, new Point(r.X, r.Y), new Point(r.X, r.Y + Math.Max(14, r.Height)));
        }
    }

    /// <summary>
    /// Layout sizes given in points are multiplied by this to get pixels; for example 12 pt becomes
    /// 16 px.
    /// </summary>
    private const double PtToPx = 4.0 / 3.0;

    /// <summary>
    /// Draws an L-shaped pair of 10 px ticks at each corner of the margin box, each pointing
    /// outward from the content area.
    /// </summary>
    private static void DrawMarginCropMarks(DrawingContext dc, PageLayout page)
    {
        var markPen = new Pen(new SolidColorBrush(Color.FromRgb(218, 222, 228), 1), 0.8);
        double left = page.MarginLeft;
        // Right and bottom are measured from the far edges; for example, a page 800 wide with
        // MarginRight 96 puts the right edge at 704.
        double right = page.Width - page.MarginRight;
        double top = page.MarginTop;
        double bottom = page.Height - page.MarginBottom;
        double tickLen = 10;

        // Top-left
        dc.DrawLine(markPen, new Point(left - tickLen, top), new Point(left, top));
        dc.DrawLine(markPen, new Point(left, top - tickLen), new Point(left, top));
        // Top-right
        dc.DrawLine(markPen, new Point(right, top), new Point(right + tickLen, top));
        dc.DrawLine(markPen, new Point(right, top - tickLen), new Point(right, top));
        // Bottom-left
        dc.DrawLine(markPen, new Point(left - tickLen, bottom), new Point(left, bottom));
        dc.DrawLine(markPen, new Point(left, bottom), new Point(left, bottom + tickLen));
        // Bottom-right
        dc.DrawLine(markPen, new Point(right, bottom), new Point(right + tickLen, bottom));
        dc.DrawLine(markPen, new Point(right, bottom), new Point(right, bottom + tickLen));
    }

    private static void DrawHeaderFooter(DrawingContext dc, PageLayout page)
    {
        // Header and footer always use this family at a fixed 12 px, independent of the body
        // text's fonts.
        var tf = MacFontResolver.CreateTypeface("Hiragino Sans");
        var hfBrush = new SolidColorBrush(Color.FromRgb(107, 114, 128));

        // Header — placed at the top of the printable area but above the content margin
        if (!string.IsNullOrWhiteSpace(page.HeaderText))
        {
            // Header text that is empty or only whitespace is skipped entirely, including its
            // separator line.
            var text = FormatPageTokens(page.HeaderText, page);
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, 12, hfBrush);
            // The text top sits at 45% of the top margin but never above 14 px; with MarginTop 96
            // that is 43.2, and the separator below it lands at 88.
            dc.DrawText(ft, new Point(page.MarginLeft, Math.Max(14, page.MarginTop * 0.45)));
            // Thin separator line below header
            var hSep = new Pen(new SolidColorBrush(Color.FromRgb(229, 231, 235), 1), 0.6);
            dc.DrawLine(hSep, new Point(page.MarginLeft, page.MarginTop - 8), new Point(page.Width - page.MarginRight, page.MarginTop - 8));
        }

        // Footer — placed at the bottom of the printable area but below the content margin
        if (!string.IsNullOrWhiteSpace(page.FooterText))
        {
            var text = FormatPageTokens(page.FooterText, page);
            var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, 12, hfBrush);
            // The text top sits 55% of the bottom margin up from the page bottom; with Height 1122
            // and MarginBottom 96 that is 1069.2, while the separator is drawn at 1034, above the
            // text.
            double y = page.Height - (page.MarginBottom * 0.55);
            // Thin separator line above footer
            var fSep = new Pen(new SolidColorBrush(Color.FromRgb(229, 231, 235), 1), 0.6);
            dc.DrawLine(fSep, new Point(page.MarginLeft, page.Height - page.MarginBottom + 8), new Point(page.Width - page.MarginRight, page.Height - page.MarginBottom + 8));
            dc.DrawText(ft, new Point(page.MarginLeft, y));
        }
    }

    /// <summary>
    /// Replaces the tokens case-insensitively, so "{page}" and "{PAGE}" also work; text without
    /// tokens comes back unchanged.
    /// </summary>
    private static string FormatPageTokens(string text, PageLayout page)
    {
        return text
            .Replace("{Page}", page.PageNumber.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{TotalPages}", page.TotalPages.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static void DrawParagraph(DrawingContext dc, ParagraphLayout para)
    {
        // Paragraph Shading
        if (!string.IsNullOrEmpty(para.ShadingColorHex) && para.Height > 0)
        {
            // A missing or malformed colour falls back to transparent, and the alpha check below
            // then skips drawing; an 8-digit value with zero alpha is skipped the same way.
            var shadingColor = ParseColor(para.ShadingColorHex, Colors.Transparent);
            if (shadingColor.A > 0)
            {
                // The shading extends 2 px past the paragraph on each side, and it is painted
                // before the runs so the text lands on top of it.
                dc.DrawRectangle(
                    new SolidColorBrush(shadingColor), null,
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

        // Bottom paragraph border
        if (!string.IsNullOrEmpty(para.BottomBorderColorHex))
        {
            var borderColor = ParseColor(para.BottomBorderColorHex, Colors.Gray);
            // The border sits 2 px above the paragraph bottom, and the height is clamped to at
            // least 4; an empty paragraph with Height 0 gets its line at Y + 2.
            double bottom = para.Y + Math.Max(4, para.Height) - 2;
            dc.DrawLine(new Pen(new SolidColorBrush(borderColor), 1),
                new Point(para.X, bottom), new Point(para.X + para.Width, bottom));
        }
    }

    private static void DrawRun(DrawingContext dc, RunLayout run)
    {
        // Empty runs and runs holding only a form feed produce no marks at all, not even highlight
        // or underline.
        if (string.IsNullOrEmpty(run.Text) || run.Text == "\f") return;

        // Highlight background
        if (!string.IsNullOrEmpty(run.HighlightColorHex))
        {
            var hlColor = ParseColor(run.HighlightColorHex, Colors.Yellow);
            // The highlight is painted before the text so the glyphs sit on top of it.
            dc.DrawRectangle(new SolidColorBrush(hlColor), null,
                new Rect(run.X, run.Y, run.Width, run.Height));
        }

        double scale = run.VerticalScript != VerticalScriptKind.None ? 0.65 : 1.0;
        // Superscript and subscript shrink to 65%; for example 12 pt becomes 16 px normally and
        // 10.4 px as a script, with 1 px as the floor.
        double fontPx = Math.Max(1, run.FontSizePt * scale * PtToPx);
        // DrawText positions the text box by its top-left corner, so run.Y is the text top;
        // superscript keeps that top and subscript is pushed down by 30% of the run height.
        double baselineOffset = run.Y;
        if (run.VerticalScript == VerticalScriptKind.Subscript)
            baselineOffset += run.Height * 0.3;

        // Only hyperlinks whose colour is exactly "000000" are recoloured to the fixed link
        // colour; any other explicit colour is kept.
        var textColor = !string.IsNullOrEmpty(run.HyperlinkUrl) && run.TextColorHex == "000000"
            ? "0563C1" : run.TextColorHex;
        var brush = new SolidColorBrush(ParseColor(textColor, Colors.Black));

        var style = run.IsItalic ? FontStyle.Italic : FontStyle.Normal;
        var weight = run.IsBold ? FontWeight.Bold : FontWeight.Normal;
        // Typeface resolution is delegated to the platform resolver with the run's family, italic
        // and bold flags.
        var tf = MacFontResolver.CreateTypeface(run.FontFamily, style, weight);

        var ft = new FormattedText(run.Text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf, fontPx, brush);
        dc.DrawText(ft, new Point(run.X, baselineOffset));

        // Hyperlinks without an underline are given a single underline; an explicit underline kind
        // on a link is kept as it is.
        var underlineKind = !string.IsNullOrEmpty(run.HyperlinkUrl) && run.Underline == UnderlineKind.None
            ? UnderlineKind.Single : run.Underline;
        if (underlineKind != UnderlineKind.None)
        {
            double uy = run.Y + (run.Height) - 2;
            var uPen = underlineKind == UnderlineKind.Dotted
                ? new Pen(brush, 1, DashStyle.Dot)
                : new Pen(brush, 1);
            dc.DrawLine(uPen, new Point(run.X, uy), new Point(run.X + run.Width, uy));
            if (underlineKind == UnderlineKind.Double)
                dc.DrawLine(uPen, new Point(run.X, uy + 2), new Point(run.X + run.Width, uy + 2));
        }

        if (run.IsStrikeThrough)
        {
            // The strike line runs through the vertical middle of the run box, not through a
            // font-derived position.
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
                // Width and height are clamped to at least 1 so the clip rectangle and the borders
                // stay non-empty.
                var cellRect = new Rect(cell.X, cell.Y, Math.Max(1, cell.Width), Math.Max(1, cell.Height));

                // Background fill (skip pure white to avoid overdraw)
                if (!string.IsNullOrEmpty(cell.BackgroundColorHex) &&
                    !cell.BackgroundColorHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase))
                {
                    // White cells are skipped above, so they show whatever is beneath them,
                    // including a warm page fill; a malformed colour falls back to white.
                    var bgColor = ParseColor(cell.BackgroundColorHex, Colors.White);
                    dc.DrawRectangle(new SolidColorBrush(bgColor), null, cellRect);
                }

                // Cell text is clipped to the cell rectangle, so overflowing runs are cut off
                // instead of spilling into neighbours.
                using (dc.PushClip(cellRect))
                {
                    foreach (var line in cell.Lines) foreach (var run in line.Runs) DrawRun(dc, run);
                }

                // Borders are drawn after the clip is released so they are not clipped, and they
                // paint over the text. Each cell draws all four sides, so an edge shared with a
                // neighbour is drawn twice.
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
        // The width in points is converted to pixels with a floor of 0.7; for example 0.5 pt gives
        // 0.67, which is raised to 0.7. Thick and VeryThick then raise the floor to 1.8 and 2.8.
        double thickness = Math.Max(0.7, side.WidthPt * PtToPx);
        if (side.Style == CellBorderStyleKind.Thick) thickness = Math.Max(thickness, 1.8);
        else if (side.Style == CellBorderStyleKind.VeryThick) thickness = Math.Max(thickness, 2.8);

        // Only Dashed and Dotted get a dash pattern; every other style draws a solid line.
        IDashStyle? dash = side.Style switch
        {
            CellBorderStyleKind.Dashed => DashStyle.Dash,
            CellBorderStyleKind.Dotted => DashStyle.Dot,
            _ => null
        };
        // A missing or malformed colour falls back to mid-grey.
        var pen = new Pen(new SolidColorBrush(ParseColor(side.ColorHex, Color.FromRgb(160, 160, 160)), 1), thickness, dash);
        dc.DrawLine(pen, p1, p2);
    }

    private static void DrawShape(DrawingContext dc, ShapeLayout shape)
    {
        // Shapes are at least 4 x 4 so tiny or zero-size shapes remain visible.
        var rect = new Rect(shape.X, shape.Y, Math.Max(4, shape.Width), Math.Max(4, shape.Height));
        // The literal "Transparent", in any case, yields no fill; any other value is parsed as hex
        // with white as the fallback.
        var fill = !shape.FillColorHex.Equals("Transparent", StringComparison.OrdinalIgnoreCase)
            ? (IBrush)new SolidColorBrush(ParseColor(shape.FillColorHex, Colors.White), 1)
            : Brushes.Transparent;
        var pen = new Pen(new SolidColorBrush(ParseColor(shape.OutlineColorHex, Colors.Black), 1),
            Math.Max(0.75, shape.OutlineWidthPt * PtToPx));

        switch (shape.ShapeType)
        {
            case ShapeTypeKind.Ellipse:
                dc.DrawEllipse(fill, pen, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2),
                    rect.Width / 2, rect.Height / 2);
                break;
            case ShapeTypeKind.RoundedRectangle:
                dc.DrawRectangle(fill, pen, new RoundedRect(rect, 10, 10));
                break;
            case ShapeTypeKind.Line:
                // A line shape is horizontal, running across the vertical middle of its box,
                // whatever the box's height.
                dc.DrawLine(pen, new Point(rect.Left, rect.Top + rect.Height / 2), new Point(rect.Right, rect.Top + rect.Height / 2));
                break;
            case ShapeTypeKind.Triangle:
            {
                var geom = new StreamGeometry();
                using (var ctx = geom.Open())
                {
                    // Apex at the top centre, base along the bottom edge.
                    ctx.BeginFigure(new Point(rect.Left + rect.Width / 2, rect.Top), true);
                    ctx.LineTo(new Point(rect.Right, rect.Bottom));
                    ctx.LineTo(new Point(rect.Left, rect.Bottom));
                    ctx.EndFigure(true);
                }
                dc.DrawGeometry(fill, pen, geom);
                break;
            }
            case ShapeTypeKind.Arrow:
            {
                var geom = new StreamGeometry();
                using (var ctx = geom.Open())
                {
                    // The shaft spans 25% to 75% of the height and 60% of the width, and the head
                    // runs to a tip at the right middle; a 100 x 40 box gives a shaft from y 10 to
                    // 30 ending at x 60 and a tip at (100, 20).
                    ctx.BeginFigure(new Point(rect.Left, rect.Top + rect.Height * 0.25), true);
                    ctx.LineTo(new Point(rect.Left + rect.Width * 0.6, rect.Top + rect.Height * 0.25));
                    ctx.LineTo(new Point(rect.Left + rect.Width * 0.6, rect.Top));
                    ctx.LineTo(new Point(rect.Right, rect.Top + rect.Height * 0.5));
                    ctx.LineTo(new Point(rect.Left + rect.Width * 0.6, rect.Bottom));
                    ctx.LineTo(new Point(rect.Left + rect.Width * 0.6, rect.Top + rect.Height * 0.75));
                    ctx.LineTo(new Point(rect.Left, rect.Top + rect.Height * 0.75));
                    ctx.EndFigure(true);
                }
                dc.DrawGeometry(fill, pen, geom);
                break;
            }
            default:
                dc.DrawRectangle(fill, pen, rect);
                break;
        }

        if (!string.IsNullOrWhiteSpace(shape.Text))
        {
            // Text wraps to the shape width minus 12 px of padding (at least 10), is centred
            // horizontally, and uses at least 8 px.
            var ft = new FormattedText(shape.Text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                MacFontResolver.CreateTypeface("Hiragino Sans"),
                Math.Max(8, shape.FontSizePt * PtToPx),
                new SolidColorBrush(ParseColor(shape.TextColorHex, Colors.Black))) { MaxTextWidth = Math.Max(10, rect.Width - 12), TextAlignment = TextAlignment.Center };
            // The text is centred vertically but kept at least 2 px below the top when it is
            // taller than the shape.
            dc.DrawText(ft, new Point(rect.Left + 6, rect.Top + Math.Max(2, (rect.Height - ft.Height) / 2)));
        }
    }

    private static void DrawImage(DrawingContext dc, ImageLayout img)
    {
        // Null or empty image data draws nothing.
        if (img.ImageData == null || img.ImageData.Length == 0) return;
        try
        {
            // The decode runs only on the first request for a given array; a decode that throws
            // adds no cache entry, so it is attempted again on the next render.
            var bmp = ImageCache.GetValue(img.ImageData, static bytes =>
            {
                using var ms = new MemoryStream(bytes);
                return new Bitmap(ms);
            });
            // The bitmap is stretched to the layout rectangle without keeping its own aspect
            // ratio.
            dc.DrawImage(bmp, new Rect(img.X, img.Y, img.Width, img.Height));
        }
        catch
        {
            // skip undecodable images
        }
    }

    /// <summary>
    /// Maps an angle to one of a few fixed directions: each axis of the end point becomes 1 when
    /// the cosine or sine is above 0.3. So 0 degrees gives (1,0), 90 gives (0,1), and 30 or 45 give
    /// the (1,1) diagonal.
    /// </summary>
    private static LinearGradientBrush MakeGrad(double angleDeg, params (Color color, double offset)[] stops)
    {
        double rad = angleDeg * Math.PI / 180.0;
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(Math.Cos(rad) > 0.3 ? 1 : 0, Math.Sin(rad) > 0.3 ? 1 : 0, RelativeUnit.Relative)
        };
        // Angles where neither component passes 0.3, such as 180, would leave the end equal to the
        // start and produce no gradient, so they fall back to horizontal.
        if (brush.StartPoint == brush.EndPoint) brush.EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative);
        foreach (var (color, offset) in stops) brush.GradientStops.Add(new GradientStop(color, offset));
        return brush;
    }

    /// <summary>
    /// Returns the fill brush, outline colour, shadow colour and a flag for each preset; the flag
    /// is true for Magma and Arc, and RenderWordArtCore uses it to choose the per-character curved
    /// layout.
    /// </summary>
    public static (IBrush fill, Color outline, Color shadow, bool italic) GetWordArtStyle(WordArtPresetKind preset, string customFillHex, string customOutlineHex)
    {
        // Any preset not listed uses the caller's fill and outline hex values, with RoyalBlue and
        // DarkSlateBlue as fallbacks, and a gradient from that fill to navy.
        return preset switch
        {
            WordArtPresetKind.Rainbow => (
                MakeGrad(0,
                    (Colors.Red, 0.0), (Colors.Orange, 0.25), (Colors.SeaGreen, 0.5),
                    (Colors.DodgerBlue, 0.75), (Colors.Purple, 1.0)),
                Color.FromRgb(30, 58, 138), Color.FromArgb(95, 0, 0, 0), false),
            WordArtPresetKind.Gold => (
                MakeGrad(90,
                    (Color.FromRgb(255, 248, 200), 0), (Color.FromRgb(245, 158, 11), 0.55),
                    (Color.FromRgb(146, 64, 14), 1.0)),
                Color.FromRgb(120, 53, 15), Color.FromArgb(145, 120, 53, 15), false),
            WordArtPresetKind.Ocean => (
                MakeGrad(45,
                    (Color.FromRgb(56, 189, 248), 0), (Color.FromRgb(29, 78, 216), 1.0)),
                Color.FromRgb(14, 165, 233), Color.FromArgb(115, 56, 189, 248), false),
            WordArtPresetKind.Magma => (
                MakeGrad(30,
                    (Color.FromRgb(59, 130, 246), 0), (Color.FromRgb(67, 56, 202), 1.0)),
                Color.FromRgb(30, 58, 138), Color.FromArgb(90, 30, 58, 138), true),
            WordArtPresetKind.Chrome => (
                MakeGrad(90,
                    (Colors.White, 0), (Color.FromRgb(203, 213, 225), 0.55),
                    (Color.FromRgb(100, 116, 139), 1.0)),
                Color.FromRgb(51, 65, 85), Color.FromArgb(90, 15, 23, 42), false),
            WordArtPresetKind.Inferno => (
                MakeGrad(90,
                    (Color.FromRgb(253, 224, 71), 0), (Color.FromRgb(249, 115, 22), 0.5),
                    (Color.FromRgb(220, 38, 38), 1.0)),
                Color.FromRgb(153, 27, 27), Color.FromArgb(100, 127, 29, 29), false),
            WordArtPresetKind.Emerald => (
                MakeGrad(90,
                    (Color.FromRgb(110, 231, 183), 0), (Color.FromRgb(16, 185, 129), 0.5),
                    (Color.FromRgb(4, 120, 87), 1.0)),
                Color.FromRgb(6, 78, 59), Color.FromArgb(110, 16, 185, 129), false),
            WordArtPresetKind.Plasma => (
                MakeGrad(45,
                    (Color.FromRgb(232, 121, 249), 0), (Color.FromRgb(147, 51, 234), 0.55),
                    (Color.FromRgb(88, 28, 135), 1.0)),
                Color.FromRgb(59, 7, 100), Color.FromArgb(100, 59, 7, 100), false),
            WordArtPresetKind.Pearl => (
                MakeGrad(90,
                    (Colors.White, 0), (Color.FromRgb(226, 232, 240), 1.0)),
                Color.FromRgb(30, 64, 175), Color.FromArgb(75, 51, 65, 85), false),
            WordArtPresetKind.Onyx => (
                MakeGrad(90,
                    (Color.FromRgb(71, 85, 105), 0), (Color.FromRgb(15, 23, 42), 1.0)),
                Color.FromRgb(203, 213, 225), Color.FromArgb(150, 15, 23, 42), false),
            WordArtPresetKind.Candy => (
                MakeGrad(90,
                    (Color.FromRgb(252, 231, 243), 0), (Color.FromRgb(244, 114, 182), 0.55),
                    (Color.FromRgb(190, 24, 93), 1.0)),
                Color.FromRgb(131, 24, 67), Color.FromArgb(95, 190, 24, 93), false),
            WordArtPresetKind.Arc => (
                MakeGrad(0,
                    (Color.FromRgb(45, 212, 191), 0), (Color.FromRgb(2, 132, 199), 0.55),
                    (Color.FromRgb(30, 58, 138), 1.0)),
                Color.FromRgb(15, 118, 110), Color.FromArgb(105, 2, 132, 199), true),
            _ => (
                MakeGrad(45, (ParseColor(customFillHex, Colors.RoyalBlue), 0), (Colors.Navy, 1.0)),
                ParseColor(customOutlineHex, Colors.DarkSlateBlue), Color.FromArgb(90, 0, 0, 0), false)
        };
    }

    private static void DrawWordArt(DrawingContext dc, WordArtLayout wa)
    {
        RenderWordArtCore(dc, wa);
    }

    public static void RenderWordArtCore(DrawingContext dc, WordArtLayout wa)
    {
        // Empty text renders the placeholder "WordArt" rather than nothing.
        var text = string.IsNullOrEmpty(wa.Text) ? "WordArt" : wa.Text;
        double fontPx = wa.FontSizePt * PtToPx;
        var tf = MacFontResolver.CreateTypeface(wa.FontFamily, FontStyle.Normal, FontWeight.ExtraBold);
        var (fill, outline, shadow, italic) = GetWordArtStyle(wa.Preset, wa.FillColorHex, wa.OutlineColorHex);

        // Pearl gets a heavier minimum outline of 1.8 and other presets 1.0; the curved path reads
        // only this pen's brush.
        double outlineWidth = wa.Preset == WordArtPresetKind.Pearl
            ? Math.Max(1.8, wa.OutlineThicknessPt) : Math.Max(1.0, wa.OutlineThicknessPt);
        var pen = new Pen(new SolidColorBrush(outline), outlineWidth);
        // All layers are drawn from an origin inset 8 px right and 6 px down from the layout
        // position.
        var origin = new Point(wa.X + 8, wa.Y + 6);

        // A single character cannot follow a curve, so a one-letter text falls through to the
        // straight rendering even for curved presets.
        if (italic && text.Length > 1)
        {
            RenderCurvedWordArt(dc, text, tf, fontPx, origin, wa.Preset, fill, pen, shadow, wa.HasShadow);
            return;
        }

        if (wa.HasShadow)
        {
            // Gold and Onyx get a stacked shadow of three layers at offsets 4.2, 2.8 and 1.4,
            // drawn farthest first so the nearest layer ends on top; other presets get one layer
            // offset by 3.
            bool depth = wa.Preset == WordArtPresetKind.Gold || wa.Preset == WordArtPresetKind.Onyx;
            int layers = depth ? 3 : 1;
            var shadowBrush = new SolidColorBrush(shadow);
            for (int i = layers; i >= 1; i--)
            {
                double off = depth ? i * 1.4 : 3;
                var s = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, tf, fontPx, shadowBrush);
                dc.DrawText(s, new Point(origin.X + off, origin.Y + off));
            }
        }

        var outlineBrush = new SolidColorBrush(outline);
        // The outline is produced by drawing the text four times in the outline colour, shifted
        // 0.8 px left, right, up and down, and the fill is then drawn on top at the origin.
        var ftO = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf, fontPx, outlineBrush);
        dc.DrawText(ftO, new Point(origin.X - 0.8, origin.Y));
        dc.DrawText(ftO, new Point(origin.X + 0.8, origin.Y));
        dc.DrawText(ftO, new Point(origin.X, origin.Y - 0.8));
        dc.DrawText(ftO, new Point(origin.X, origin.Y + 0.8));

        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, tf, fontPx, fill);
        dc.DrawText(ft, origin);
    }

    private static void RenderCurvedWordArt(DrawingContext dc, string text, Typeface tf, double fontSizePx,
        Point origin, WordArtPresetKind preset, IBrush fillBrush, Pen outlinePen, Color shadowColor, bool hasShadow)
    {
        double x = origin.X;
        // Arc uses a smaller amplitude (16% of the font size, against 22%); baseLift shifts the
        // other curve down so its ends sit below the origin.
        double amplitude = fontSizePx * (preset == WordArtPresetKind.Arc ? 0.16 : 0.22);
        double baseLift = amplitude * 0.55;
        // t runs from 0 at the first character to 1 at the last; the outer check in
        // RenderWordArtCore guarantees at least two characters here.
        int n = Math.Max(1, text.Length - 1);
        var shadowBrush = new SolidColorBrush(shadowColor);
        for (int i = 0; i < text.Length; i++)
        {
            double t = (double)i / n;
            // Arc follows a full sine wave; with 48 px type the amplitude is 7.68, so t 0.25 drops
            // 7.68 and t 0.75 rises 7.68. Other presets form a single arch, whose ends sit 5.81
            // below the origin and whose middle sits 4.75 above it at 48 px.
            double offset = preset == WordArtPresetKind.Arc
                ? Math.Sin(t * Math.PI * 2) * amplitude
                : -Math.Sin(t * Math.PI) * amplitude + baseLift;
            var ch = text[i].ToString();
            var pos = new Point(x, origin.Y + offset);
            if (hasShadow)
            {
                var sh = new FormattedText(ch, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, tf, fontSizePx, shadowBrush);
                dc.DrawText(sh, new Point(pos.X + 2.5, pos.Y + 2.5));
            }
            var ftO = new FormattedText(ch, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, fontSizePx, outlinePen.Brush!);
            // Per character, the shadow is drawn at +2.5, the outline copy at +0.7 down-right
            // only, and the fill last so it stays on top.
            dc.DrawText(ftO, new Point(pos.X + 0.7, pos.Y + 0.7));
            var ft = new FormattedText(ch, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, fontSizePx, fillBrush);
            dc.DrawText(ft, pos);
            // Each character advances by its measured width, but by at least 28% of the font size
            // so that spaces and zero-width glyphs still move the pen.
            x += Math.Max(ft.WidthIncludingTrailingWhitespace, fontSizePx * 0.28);
        }
    }

    /// <summary>
    /// Converts a page-space point into a character position by matching against platform-measured
    /// run geometry from the current layout. Keeps hit testing consistent with what is rendered.
    /// </summary>
    public WordHitTestResult? HitTestPoint(Point pt)
    {
        // Only paragraphs take part in hit testing; tables, shapes, images and WordArt are never
        // returned.
        if (PageData == null) return null;

        // Find block whose bounding rect is closest to the click y
        ParagraphLayout? target = null;
        double bestDist = double.MaxValue;
        foreach (var b in PageData.Blocks)
        {
            if (b is not ParagraphLayout p || p.Lines.Count == 0) continue;
            // Distance is zero inside the paragraph's vertical span, otherwise the gap to the
            // nearer edge; with Y 100, Height 40 and a click at y 150 it is 10. The strict
            // comparison keeps the first paragraph on ties.
            double dist = pt.Y < p.Y ? p.Y - pt.Y : pt.Y > p.Y + p.Height ? pt.Y - (p.Y + p.Height) : 0;
            if (dist < bestDist) { bestDist = dist; target = p; }
        }

        if (target == null) return null;

        // Find line within the target paragraph
        LineLayout targetLine = target.Lines[0];
        double bestLineDist = double.MaxValue;
        foreach (var line in target.Lines)
        {
            // The same vertical-gap measure picks the nearest line, starting from the first line,
            // so a click above the paragraph lands on its first line.
            double dist = pt.Y < line.Y ? line.Y - pt.Y : pt.Y > line.Y + line.Height ? pt.Y - (line.Y + line.Height) : 0;
            if (dist < bestLineDist) { bestLineDist = dist; targetLine = line; }
        }

        // Find run closest to click x that has source mapping
        RunLayout? bestRun = null;
        double bestX = double.MaxValue;
        foreach (var run in targetLine.Runs)
        {
            // Runs with a negative source index have no mapping back to the source and cannot
            // receive the caret.
            if (run.SourceRunIndex < 0) continue;
            double dist = pt.X < run.X ? run.X - pt.X : pt.X > run.X + run.Width ? pt.X - (run.X + run.Width) : 0;
            if (dist < bestX) { bestX = dist; bestRun = run; }
        }

        if (bestRun == null)
        {
            // A line with no mappable runs puts the caret at run 0, character 0 of the chosen
            // paragraph.
            return new WordHitTestResult(target.SourceBlockIndex, 0, 0);
        }

        int charOffset = FindCharOffsetInRun(bestRun, pt.X);
        // The returned character index is absolute within the source run: the run's start offset
        // plus the offset found inside its text.
        return new WordHitTestResult(target.SourceBlockIndex, bestRun.SourceRunIndex, bestRun.SourceCharStart + charOffset);
    }

    private static int FindCharOffsetInRun(RunLayout run, double clickX)
    {
        // Clicks at or left of the run start map to offset 0, and clicks at or past its right edge
        // map to the run length, so only clicks inside the run are measured.
        if (string.IsNullOrEmpty(run.Text) || clickX <= run.X) return 0;
        if (clickX >= run.X + run.Width) return run.Text.Length;

        var tf = MacFontResolver.CreateTypeface(run.FontFamily,
            run.IsItalic ? FontStyle.Italic : FontStyle.Normal,
            run.IsBold ? FontWeight.Bold : FontWeight.Normal);
        double fontPx = Math.Max(1, run.FontSizePt * PtToPx);
        double target = clickX - run.X;

        // Measures ever-longer prefixes and returns the first whose width reaches the click, so
        // the caret goes after the character clicked inside. With three 8 px glyphs, a click 10 px
        // in fails at "a" (8) and stops at "ab" (16), returning 2.
        for (int i = 1; i <= run.Text.Length; i++)
        {
            var sub = run.Text.Substring(0, i);
            var sft = new FormattedText(sub, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, fontPx, Brushes.Black);
            if (sft.WidthIncludingTrailingWhitespace >= target) return i;
        }
        return run.Text.Length;
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        // TrimStart removes every leading '#', and only 6- or 8-digit values continue; anything
        // else returns the fallback uncached. For example " #1f2937" becomes "1f2937".
        var clean = hex.Trim().TrimStart('#');
        if (clean.Length != 6 && clean.Length != 8) return fallback;
        if (ColorCache.TryGetValue(clean, out var cached)) return cached;
        // Parsing goes through Avalonia's Color.TryParse with a single '#' restored; failures
        // return the fallback and are not cached, so they are parsed again on each call.
        if (Color.TryParse("#" + clean, out var col))
        {
            ColorCache[clean] = col;
            return col;
        }
        return fallback;
    }
}
