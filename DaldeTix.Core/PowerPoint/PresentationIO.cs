/*
 * Loads a presentation file into a PresentationModel and saves it back, sending .ppt to
 * PptBinaryService and every other extension through Open XML. Open XML reading walks the slide id
 * list in order and gives each slide a ReadContext. The context holds the slide part, the theme
 * palette, the slide size in EMU, the presentation's default level-1 text style and a map from
 * drawing id to the shape read. Shape readers pass EMU rectangles through a chain of group
 * transforms, and Place scales the result onto the 960×540 canvas. ReadShapeTree fills the id map,
 * and ReadAnimations reads it afterwards, so animations must be read after the shapes.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using DaldeTix.Core.Word;
using A = DocumentFormat.OpenXml.Drawing;

namespace DaldeTix.Core.PowerPoint;

/// <summary>
/// プレゼンテーションの読み込み・保存。拡張子で振り分ける:
/// .pptx/.pptm/.potx は OpenXml、.ppt は PptBinaryService。
/// 図形の位置・サイズは編集キャンバス（960×540 px ＝ スライド全体）の座標で持ち、スライドサイズ（EMU）と相互に換算する。
/// </summary>
public static partial class PresentationIO
{
    /// <summary>
    /// The canvas always spans the whole slide, so an EMU coordinate x maps to x × 960 / slide
    /// width in EMU, whatever the slide's aspect ratio.
    /// </summary>
    private const double CanvasWidth = 960;
    private const double CanvasHeight = 540;
    /// <summary>
    /// Open XML lengths are in EMU at 12700 per point, so a slide 9144000 EMU wide is 720 pt.
    /// </summary>
    private const double EmuPerPt = 12700;
    /// <summary>
    /// A shape name made of this prefix and then the exact name of a WordArtPresetKind member marks
    /// the shape as WordArt when it is read.
    /// </summary>
    private const string WordArtNamePrefix = "WordArt_";

    // 図形種別 ⇔ プリセット形状（TextBox は rect + txBox="1"）
    private static readonly (ShapeKind Kind, A.ShapeTypeValues Preset)[] Geometries =
    {
        (ShapeKind.Rectangle, A.ShapeTypeValues.Rectangle), (ShapeKind.RoundedRectangle, A.ShapeTypeValues.RoundRectangle),
        (ShapeKind.Ellipse, A.ShapeTypeValues.Ellipse), (ShapeKind.RightArrow, A.ShapeTypeValues.RightArrow),
        (ShapeKind.TextBox, A.ShapeTypeValues.Rectangle), (ShapeKind.LeftArrow, A.ShapeTypeValues.LeftArrow),
        (ShapeKind.UpArrow, A.ShapeTypeValues.UpArrow), (ShapeKind.DownArrow, A.ShapeTypeValues.DownArrow),
        (ShapeKind.Triangle, A.ShapeTypeValues.Triangle), (ShapeKind.Diamond, A.ShapeTypeValues.Diamond),
        (ShapeKind.Pentagon, A.ShapeTypeValues.Pentagon), (ShapeKind.Hexagon, A.ShapeTypeValues.Hexagon),
        (ShapeKind.Star5, A.ShapeTypeValues.Star5), (ShapeKind.Line, A.ShapeTypeValues.Line),
        (ShapeKind.Callout, A.ShapeTypeValues.WedgeRectangleCallout),
    };

    /// <summary>
    /// A path that does not exist gives a fresh model instead of an exception. The .ppt test
    /// ignores case, so .PPT also goes to the binary service.
    /// </summary>
    public static PresentationModel Load(string path)
    {
        if (!File.Exists(path)) return new PresentationModel();
        return Path.GetExtension(path).Equals(".ppt", StringComparison.OrdinalIgnoreCase)
            ? new PptBinaryService().LoadPresentation(path)
            : LoadOpenXml(path);
    }

    /// <summary>
    /// A null, empty or whitespace path is ignored without error. Every extension other than .ppt,
    /// including .pptm and .potx, is written as Open XML.
    /// </summary>
    public static void Save(PresentationModel model, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (Path.GetExtension(path).Equals(".ppt", StringComparison.OrdinalIgnoreCase))
            new PptBinaryService().SavePresentation(model, path);
        else
            SaveOpenXml(model, path);
    }

    /// <summary>EMU の矩形（グループ図形の座標変換用）</summary>
    private readonly record struct EmuRect(double X, double Y, double W, double H);

    /// <summary>読み込み中のスライドの文脈</summary>
    private sealed record ReadContext(SlidePart SlidePart, OfficeThemePalette Theme, double SlideCx, double SlideCy,
        A.Level1ParagraphProperties? DefaultText, Dictionary<string, SlideShapeModel> ById);

    #region 読み込み

    private static PresentationModel LoadOpenXml(string path)
    {
        var model = new PresentationModel();
        // Empties the slide list before reading, so the result holds only slides found in the
        // file, and none if the file has none.
        model.Slides.Clear();

        // The package is opened read-only and disposed when the method returns, so everything
        // needed, image and VBA bytes included, is copied into the model inside this scope.
        using var document = PresentationDocument.Open(path, false);
        var title = document.PackageProperties.Title;
        // When the package title is missing or blank, the file name without its extension is used.
        model.Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title;

        var presPart = document.PresentationPart;
        var presentation = presPart?.Presentation;
        if (presPart == null || presentation == null) return model;

        var size = presentation.SlideSize;
        // The slide size is taken only when both dimensions are positive. Otherwise the model
        // keeps its existing point size, which is also used below to build each ReadContext.
        if (size?.Cx?.Value > 0 && size.Cy?.Value > 0)
        {
            model.SlideWidthPt = size.Cx.Value / EmuPerPt;
            model.SlideHeightPt = size.Cy.Value / EmuPerPt;
        }

        // テーマ: 名前が SlideThemeKind の名前ならその種別（DaldeTix が保存したテーマ）
        var themePart = presPart.SlideMasterParts.FirstOrDefault()?.ThemePart ?? presPart.ThemePart;
        // The palette comes from the theme of the first slide master, or from the presentation's
        // own theme part when the master has none.
        var theme = OfficeThemePalette.FromThemePart(themePart);
        var themeName = themePart?.Theme?.Name?.Value;
        // Requiring a letter first stops Enum.TryParse from accepting a numeric name such as "3",
        // which it would turn into an enum value even without a matching member. Matching ignores
        // case.
        if (themeName is { Length: > 0 } && char.IsLetter(themeName[0]) && Enum.TryParse<SlideThemeKind>(themeName, true, out var themeKind))
            model.ThemeKind = themeKind;

        // These level-1 defaults are used for the text of shapes that are not placeholders.
        var defaultText = presentation.DefaultTextStyle?.GetFirstChild<A.Level1ParagraphProperties>();
        foreach (var slideId in presentation.SlideIdList?.Elements<SlideId>() ?? Enumerable.Empty<SlideId>())
        {
            // Ids with no relationship, or whose relationship is not a SlidePart, are skipped, so
            // slide numbers count only the slides actually read.
            if (slideId.RelationshipId?.Value is not { } relId || presPart.GetPartById(relId) is not SlidePart slidePart) continue;
            // Each slide gets its own empty id map. The EMU size is rebuilt from the stored point
            // size, so Place divides by the values the model holds.
            var ctx = new ReadContext(slidePart, theme, model.SlideWidthPt * EmuPerPt, model.SlideHeightPt * EmuPerPt, defaultText, new());
            model.Slides.Add(ReadSlide(ctx, model.Slides.Count + 1));
        }

        // VBA プロジェクト（.pptm）
        (model.RawVbaProjectBytes, model.VbaModules) = VbaProjectPartIO.Read(presPart.VbaProjectPart);

        return model;
    }

    private static SlideModel ReadSlide(ReadContext ctx, int number)
    {
        var slidePart = ctx.SlidePart;
        var slideElement = slidePart.Slide;
        var cSld = slideElement?.CommonSlideData;
        var layoutPart = slidePart.SlideLayoutPart;

        // Layout type strings map to four kinds. Any other type, a missing type or a missing
        // layout part gives TitleAndContent.
        var slide = new SlideModel
        {
            Layout = layoutPart?.SlideLayout?.Type?.InnerText switch
            {
                "title" => SlideLayoutKind.TitleSlide,
                "twoObj" or "twoColTx" or "twoTxTwoObj" or "twoObjAndTx" or "txAndTwoObj" => SlideLayoutKind.TwoContent,
                "blank" => SlideLayoutKind.Blank,
                _ => SlideLayoutKind.TitleAndContent
            }
        };

        // 背景: スライド → レイアウト → マスターの順に最初に見つかった色
        slide.BackgroundColorHex = new[] { cSld, layoutPart?.SlideLayout?.CommonSlideData, layoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData }
            .Select(c => c?.Background)
            .Select(bg => ctx.Theme.ResolveColorElement(bg?.BackgroundProperties?.GetFirstChild<A.SolidFill>()) is { Length: 6 } hex ? hex : ctx.Theme.ResolveColorElement(bg?.BackgroundStyleReference))
            .FirstOrDefault(hex => hex.Length == 6) ?? "FFFFFF";

        // Top-level shapes are already in slide EMU, so the walk starts with the identity map. The
        // same walk fills ctx.ById for ReadAnimations.
        if (cSld?.ShapeTree != null) ReadShapeTree(cSld.ShapeTree, slide, ctx, r => r);

        // タイトル: cSld 名 → タイトル プレースホルダー → 最初の文字列
        var titlePlaceholder = cSld?.ShapeTree?.Elements<Shape>().FirstOrDefault(s => PlaceholderKind(Placeholder(s)) == "title");
        // A title placeholder spread over several paragraphs becomes one line, with its paragraphs
        // joined by single spaces.
        var titleText = titlePlaceholder?.TextBody == null ? null : string.Join(" ", titlePlaceholder.TextBody.Elements<A.Paragraph>().Select(ParagraphText));
        // The first non-blank candidate wins: the cSld name, then the title placeholder text, then
        // the first line of the first shape whose first line is not blank. Slide 3 with none of
        // these is titled "スライド 3".
        slide.Title = new[] { cSld?.Name?.Value, titleText, slide.Shapes.Select(s => s.Text.Split('\n')[0]).FirstOrDefault(t => t.Trim().Length > 0) }
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? $"スライド {number}";

        // ノート: ノート スライドの本文プレースホルダー
        var notesTree = slidePart.NotesSlidePart?.NotesSlide?.CommonSlideData?.ShapeTree;
        if (notesTree != null)
        {
            // Only body-type placeholders on the notes slide count, and each of their paragraphs
            // becomes one line, so two paragraphs "a" and "b" give "a\nb".
            slide.Notes = string.Join("\n", notesTree.Elements<Shape>()
                .Where(s => Placeholder(s)?.Type?.InnerText == "body" && s.TextBody != null)
                .SelectMany(s => s.TextBody!.Elements<A.Paragraph>().Select(ParagraphText)));
        }

        // 画面切り替え（mc:AlternateContent 内も含む）
        var transitions = slideElement?.Descendants<Transition>().ToList() ?? new();
        // Descendants also finds transitions nested in alternate-content branches, so one slide
        // can yield several. Their effect children are pooled after sound and extension elements
        // are dropped.
        if (transitions.Count > 0)
        {
            var effects = transitions.SelectMany(t => t.ChildElements).Where(e => e is not (SoundAction or ExtensionList)).ToList();
            // The first effect of a known kind wins. Unknown effects map to None here and become
            // Fade on the next line.
            slide.Transition = effects.Select(e => e switch
            {
                FadeTransition => SlideTransitionKind.Fade,
                PushTransition => SlideTransitionKind.Push,
                WipeTransition => SlideTransitionKind.Wipe,
                SplitTransition => SlideTransitionKind.Split,
                ZoomTransition => SlideTransitionKind.Zoom,
                CoverTransition => SlideTransitionKind.Cover,
                _ => SlideTransitionKind.None
            }).FirstOrDefault(k => k != SlideTransitionKind.None);
            // 対応表にない効果はフェードとして扱う
            if (slide.Transition == SlideTransitionKind.None && effects.Count > 0) slide.Transition = SlideTransitionKind.Fade;

            // Duration is taken from the first transition that has one and is in milliseconds, so
            // "1500" gives 1.5 s. If it cannot be parsed, the first transition's speed decides:
            // slow gives 1.0 s, med 0.75 s and anything else 0.5 s.
            var durationMs = transitions.Select(t => t.Duration?.Value).FirstOrDefault(d => d != null);
            slide.TransitionDurationSec = int.TryParse(durationMs, out var ms)
                ? ms / 1000.0
                : transitions[0].Speed?.InnerText switch { "slow" => 1.0, "med" => 0.75, _ => 0.5 };
        }

        // Must run after ReadShapeTree, because it finds shapes in ctx.ById by drawing id.
        ReadAnimations(slideElement?.Timing, ctx.ById);
        return slide;
    }

    /// <summary>
    /// Walks one shape tree in document order, adding each supported element to the slide and
    /// recursing into groups with a composed coordinate map. Unsupported elements are skipped.
    /// </summary>
    private static void ReadShapeTree(OpenXmlCompositeElement tree, SlideModel slide, ReadContext ctx, Func<EmuRect, EmuRect> map)
    {
        foreach (var element in tree.Elements())
        {
            if (element is GroupShape group)
            {
                // グループ内の子座標をスライド座標へ写す
                var g = group.GroupShapeProperties?.TransformGroup;
                var inner = map;
                // All four transform parts must be present. Otherwise the group's children keep
                // the parent's map unchanged.
                if (g?.Offset != null && g.Extents != null && g.ChildOffset != null && g.ChildExtents != null)
                {
                    double ox = g.Offset.X?.Value ?? 0, oy = g.Offset.Y?.Value ?? 0, cx0 = g.ChildOffset.X?.Value ?? 0, cy0 = g.ChildOffset.Y?.Value ?? 0;
                    // Scale is group extent over child extent, or 1 when the child extent is zero
                    // or missing. Example: offset 1000, extent 2000, child offset 0 and child
                    // extent 1000 give sx = 2, so a child at X 500 lands at 1000 + 500 × 2 = 2000.
                    double sx = g.ChildExtents.Cx?.Value > 0 ? (double)(g.Extents.Cx?.Value ?? 0) / g.ChildExtents.Cx.Value : 1;
                    double sy = g.ChildExtents.Cy?.Value > 0 ? (double)(g.Extents.Cy?.Value ?? 0) / g.ChildExtents.Cy.Value : 1;
                    // This group's transform is applied first and then the outer map, so nested
                    // groups compose from the innermost outwards until they reach slide
                    // coordinates.
                    inner = r => map(new EmuRect(ox + (r.X - cx0) * sx, oy + (r.Y - cy0) * sy, r.W * sx, r.H * sy));
                }
                ReadShapeTree(group, slide, ctx, inner);
                continue;
            }

            SlideShapeModel? shape = element switch
            {
                Shape sp => ReadShape(sp, ctx, map),
                Picture pic => ReadPicture(pic, ctx, map),
                GraphicFrame frame => ReadTable(frame, ctx, map),
                _ => null
            };
            if (shape == null) continue;
            slide.Shapes.Add(shape);
            // The id comes from the first non-visual drawing properties under the element and is
            // stored as a string to match the spid strings in timing targets. A later shape with
            // the same id replaces the earlier entry.
            if (element.Descendants<NonVisualDrawingProperties>().FirstOrDefault()?.Id?.Value is uint id)
                ctx.ById[id.ToString()] = shape;
        }
    }

    private static SlideShapeModel ReadShape(Shape sp, ReadContext ctx, Func<EmuRect, EmuRect> map)
    {
        var nv = sp.NonVisualShapeProperties;
        var ph = Placeholder(sp);
        var spPr = sp.ShapeProperties;
        var preset = spPr?.GetFirstChild<A.PresetGeometry>()?.Preset;

        var shape = new SlideShapeModel
        {
            ShapeKind = nv?.NonVisualShapeDrawingProperties?.TextBox?.Value == true || ph != null
                ? ShapeKind.TextBox
                : Geometries.FirstOrDefault(g => preset != null && g.Preset == preset.Value).Kind
        };
        var name = nv?.NonVisualDrawingProperties?.Name?.Value ?? string.Empty;
        // The prefix match is ordinal, and the remainder must be a member name with exact case.
        if (name.StartsWith(WordArtNamePrefix, StringComparison.Ordinal) && Enum.TryParse<WordArtPresetKind>(name[WordArtNamePrefix.Length..], out var wordArt))
            shape.WordArtPreset = wordArt;

        // 位置: 自身の xfrm、無ければレイアウト/マスターの同じプレースホルダー
        var xfrm = spPr?.Transform2D ?? (ph != null ? InheritedTransform(ph, ctx.SlidePart) : null);
        // With neither its own nor an inherited transform, Place returns early and the shape keeps
        // its default position and size.
        Place(shape, xfrm?.Offset, xfrm?.Extents, xfrm?.Rotation?.Value ?? 0, ctx, map);

        // 塗り: 明示指定 → p:style の fillRef → なし
        var style = sp.ShapeStyle;
        // A gradient takes its fill from the stop with the lowest position and its end colour from
        // the highest. With one stop the end colour is empty, and with no stops the fill is
        // Transparent. An explicit noFill blocks only the style fallback.
        if (spPr?.GetFirstChild<A.GradientFill>() is { } gradient)
        {
            var stops = gradient.GradientStopList?.Elements<A.GradientStop>().OrderBy(s => s.Position?.Value ?? 0).ToList() ?? new();
            shape.FillColorHex = stops.Count > 0 ? Or(ctx.Theme.ResolveColorElement(stops[0]), "Transparent") : "Transparent";
            shape.GradientEndColorHex = stops.Count > 1 ? ctx.Theme.ResolveColorElement(stops[^1]) : string.Empty;
        }
        else if (spPr?.GetFirstChild<A.SolidFill>() is { } solid)
            shape.FillColorHex = Or(ctx.Theme.ResolveColorElement(solid), "Transparent");
        else if (spPr?.GetFirstChild<A.NoFill>() == null && style?.FillReference?.Index?.Value > 0)
            shape.FillColorHex = Or(ctx.Theme.ResolveColorElement(style.FillReference), "Transparent");
        else
            shape.FillColorHex = "Transparent";

        // The shape's own outline wins over the style's line reference.
        ReadOutline(spPr?.GetFirstChild<A.Outline>(), style?.LineReference, shape, ctx.Theme);

        // テキスト: 書式の既定値はマスターのテキスト スタイル（プレースホルダー）かプレゼンテーション既定
        var inherited = InheritedLevel1(ph, ctx);
        // The style's font-reference colour is passed down as each run's second colour choice.
        ReadText(sp.TextBody, shape, ctx.Theme, inherited, ctx.Theme.ResolveColorElement(style?.FontReference));

        // WordArt の輪郭と影は文字（最初のラン）に付いている
        if (shape.WordArtPreset != null)
        {
            // For WordArt the outline read above is replaced: the colour comes from the first
            // run's text-outline fill, and the width changes only when that outline gives one.
            var rPr = sp.TextBody?.Descendants<A.RunProperties>().FirstOrDefault();
            var textOutline = rPr?.GetFirstChild<A.Outline>();
            shape.OutlineColorHex = ctx.Theme.ResolveColorElement(textOutline?.GetFirstChild<A.SolidFill>());
            if (textOutline?.Width?.Value is int w) shape.OutlineWidthPt = w / EmuPerPt;
            shape.WordArtHasShadow = rPr?.GetFirstChild<A.EffectList>()?.GetFirstChild<A.OuterShadow>() != null;
        }
        return shape;
    }

    private static SlideShapeModel ReadPicture(Picture pic, ReadContext ctx, Func<EmuRect, EmuRect> map)
    {
        var shape = new SlideShapeModel { Text = string.Empty };
        var embed = pic.BlipFill?.Blip?.Embed?.Value;
        // The image bytes are copied while the package is open. A missing relationship, or one
        // that is not an image part, leaves ImageData unset.
        if (embed != null && ctx.SlidePart.TryGetPartById(embed, out var part) && part is ImagePart image)
        {
            using var stream = image.GetStream();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            shape.ImageData = ms.ToArray();
        }
        var xfrm = pic.ShapeProperties?.Transform2D;
        Place(shape, xfrm?.Offset, xfrm?.Extents, xfrm?.Rotation?.Value ?? 0, ctx, map);
        // A picture has no fill. Only the outline is read, in the same order of precedence as for
        // shapes.
        ReadOutline(pic.ShapeProperties?.GetFirstChild<A.Outline>(), pic.ShapeStyle?.LineReference, shape, ctx.Theme);
        return shape;
    }

    private static SlideShapeModel? ReadTable(GraphicFrame frame, ReadContext ctx, Func<EmuRect, EmuRect> map)
    {
        var tbl = frame.Graphic?.GraphicData?.GetFirstChild<A.Table>();
        // A frame whose graphic data holds no table gives null, and ReadShapeTree skips it.
        if (tbl == null) return null;

        var table = new SlideTableModel { ColumnCount = tbl.TableGrid?.Elements<A.GridColumn>().Count() ?? 0 };
        foreach (var tr in tbl.Elements<A.TableRow>())
        {
            // Each row becomes a list of cell strings, with each cell's paragraphs joined by
            // newlines.
            table.Rows.Add(tr.Elements<A.TableCell>()
                .Select(tc => string.Join("\n", tc.TextBody?.Elements<A.Paragraph>().Select(ParagraphText) ?? Enumerable.Empty<string>()))
                .ToList());
        }
        table.RowCount = table.Rows.Count;
        // The column count is the larger of the grid width and the widest row, so a grid of 3 with
        // a 4-cell row gives 4. An empty table gives 0.
        table.ColumnCount = Math.Max(table.ColumnCount, table.Rows.Select(r => r.Count).DefaultIfEmpty(0).Max());

        var shape = new SlideShapeModel { Table = table, Text = string.Empty };
        // The shape's font size comes from the first run anywhere in the table, in hundredths of a
        // point: 1800 gives 18 pt.
        if (tbl.Descendants<A.RunProperties>().FirstOrDefault()?.FontSize?.Value is int sz) shape.FontSizePt = sz / 100.0;
        Place(shape, frame.Transform?.Offset, frame.Transform?.Extents, frame.Transform?.Rotation?.Value ?? 0, ctx, map);
        return shape;
    }

    private static void Place(SlideShapeModel shape, A.Offset? offset, A.Extents? extents, int rotation, ReadContext ctx, Func<EmuRect, EmuRect> map)
    {
        // If either offset or extents is missing, nothing on the shape changes, not even its
        // rotation.
        if (offset == null || extents == null) return;
        var r = map(new EmuRect(offset.X?.Value ?? 0, offset.Y?.Value ?? 0, extents.Cx?.Value ?? 0, extents.Cy?.Value ?? 0));
        // Example: with a slide 12192000 EMU wide, X 1219200 gives 1219200 × 960 / 12192000 = 96
        // px. Every value is rounded to 2 decimals.
        shape.Left = Math.Round(r.X * CanvasWidth / ctx.SlideCx, 2);
        shape.Top = Math.Round(r.Y * CanvasHeight / ctx.SlideCy, 2);
        shape.Width = Math.Round(r.W * CanvasWidth / ctx.SlideCx, 2);
        shape.Height = Math.Round(r.H * CanvasHeight / ctx.SlideCy, 2);
        // Rotation is stored in 60000ths of a degree, so 5400000 gives 90°.
        shape.RotationDeg = rotation / 60000.0;
    }

    private static void ReadOutline(A.Outline? line, A.LineReference? lineRef, SlideShapeModel shape, OfficeThemePalette theme)
    {
        // Width is read apart from colour. For colour, an explicit noFill gives empty, then comes
        // an explicit solid fill, then the style's line reference when its index is above 0, and
        // empty otherwise.
        if (line?.Width?.Value is int w) shape.OutlineWidthPt = w / EmuPerPt;
        if (line?.GetFirstChild<A.NoFill>() != null) shape.OutlineColorHex = string.Empty;
        else if (line?.GetFirstChild<A.SolidFill>() is { } fill) shape.OutlineColorHex = theme.ResolveColorElement(fill);
        else shape.OutlineColorHex = lineRef?.Index?.Value > 0 ? theme.ResolveColorElement(lineRef) : string.Empty;
    }

    /// <summary>段落・ランを読み、図形単位の書式（最初のラン）と Text を埋める</summary>
    private static void ReadText(OpenXmlCompositeElement? body, SlideShapeModel shape, OfficeThemePalette theme, A.Level1ParagraphProperties? inherited, string styleColor)
    {
        // Run defaults from the inherited level-1 properties fill in whatever each run leaves
        // unset.
        var inheritedRun = inherited?.GetFirstChild<A.DefaultRunProperties>();
        // Holds the end-paragraph properties of the first paragraph that has them. They are used
        // only when no paragraph has a run, so an empty placeholder still gets a font, size and
        // colour.
        A.TextCharacterPropertiesType? firstEndProps = null;
        foreach (var p in body?.Elements<A.Paragraph>() ?? Enumerable.Empty<A.Paragraph>())
        {
            var pPr = p.ParagraphProperties;
            var paragraph = new SlideParagraphModel
            {
                Alignment = ReadAlignment(pPr?.Alignment?.InnerText ?? inherited?.Alignment?.InnerText),
                // 箇条書き: 段落の指定、無ければ（buNone でない限り）継承元の指定
                IsBullet = HasBullet(pPr) || (pPr?.GetFirstChild<A.NoBullet>() == null && HasBullet(inherited))
            };
            foreach (var element in p.Elements())
            {
                // Runs, fields and breaks each become a run, and a break adds "\n". Other
                // children, such as paragraph properties, give null and are skipped.
                var (text, rPr) = element switch
                {
                    A.Run r => (r.Text?.Text ?? string.Empty, (A.TextCharacterPropertiesType?)r.RunProperties),
                    A.Field f => (f.Text?.Text ?? string.Empty, f.RunProperties),
                    A.Break b => ("\n", b.RunProperties),
                    _ => ((string?)null, null)
                };
                if (text != null) paragraph.Runs.Add(ReadRun(text, rPr, inheritedRun, styleColor, theme));
            }
            firstEndProps ??= p.GetFirstChild<A.EndParagraphRunProperties>();
            shape.Paragraphs.Add(paragraph);
        }

        shape.Text = string.Join("\n", shape.Paragraphs.Select(p => p.FullText));
        // Shape-level font, size, weight and colour are copied from the first run of the whole
        // body, not from a merge of all runs.
        var first = shape.Paragraphs.SelectMany(p => p.Runs).FirstOrDefault() ?? ReadRun(string.Empty, firstEndProps, inheritedRun, styleColor, theme);
        shape.FontFamily = first.FontFamily;
        shape.FontSizePt = first.FontSizePt;
        shape.IsBold = first.IsBold;
        shape.TextColorHex = first.TextColorHex;
        // Alignment comes from the first paragraph, or from the inherited style when there are no
        // paragraphs.
        shape.Alignment = shape.Paragraphs.Count > 0 ? shape.Paragraphs[0].Alignment : ReadAlignment(inherited?.Alignment?.InnerText);
        // Text was joined earlier, so it survives this step. Paragraphs are dropped only when
        // every one of them is empty.
        if (shape.Paragraphs.All(p => p.Runs.Count == 0)) shape.Paragraphs.Clear();
    }

    private static SlideRunModel ReadRun(string text, A.TextCharacterPropertiesType? rPr, A.TextCharacterPropertiesType? inherited, string styleColor, OfficeThemePalette theme)
    {
        var run = new SlideRunModel { Text = text };
        // Sizes are in hundredths of a point, so 2400 gives 24 pt. A zero or missing size leaves
        // the run's default.
        if ((rPr?.FontSize?.Value ?? inherited?.FontSize?.Value) is int sz && sz > 0) run.FontSizePt = sz / 100.0;
        // Each attribute of the run overrides the inherited one on its own, and an attribute set
        // in neither place defaults to false.
        run.IsBold = rPr?.Bold?.Value ?? inherited?.Bold?.Value ?? false;
        run.IsItalic = rPr?.Italic?.Value ?? inherited?.Italic?.Value ?? false;
        var underline = (rPr?.Underline ?? inherited?.Underline)?.InnerText;
        // Any underline value other than "none" counts as underlined.
        run.IsUnderline = underline != null && underline != "none";

        // Colour order: the run's own solid fill, then the style's font colour, then the inherited
        // solid fill. A result that is not six characters falls back to the theme's tx1, or to
        // 000000 if that is empty.
        var color = theme.ResolveColorElement(rPr?.GetFirstChild<A.SolidFill>());
        if (color.Length == 0) color = styleColor;
        if (color.Length == 0) color = theme.ResolveColorElement(inherited?.GetFirstChild<A.SolidFill>());
        run.TextColorHex = color.Length == 6 ? color : Or(theme.ResolveSchemeName("tx1"), "000000");

        // The run's Latin typeface comes first, then its East Asian one, then the inherited Latin
        // one, then the theme minor-font token.
        var font = rPr?.GetFirstChild<A.LatinFont>()?.Typeface?.Value ?? rPr?.GetFirstChild<A.EastAsianFont>()?.Typeface?.Value
                   ?? inherited?.GetFirstChild<A.LatinFont>()?.Typeface?.Value ?? "+mn-lt";
        // Names starting with +mj resolve to the theme's major font. Names starting with +mn, and
        // empty names, resolve to the minor font. Any other name is used as given.
        run.FontFamily = font.StartsWith("+mj", StringComparison.Ordinal) ? theme.MajorFont
            : font.StartsWith("+mn", StringComparison.Ordinal) || font.Length == 0 ? theme.MinorFont : font;
        return run;
    }

    private static void ReadAnimations(Timing? timing, Dictionary<string, SlideShapeModel> byId)
    {
        if (timing == null) return;
        // Only shapes that are given an animation advance the counter, so AnimationOrder runs 1,
        // 2, 3 without gaps.
        int order = 0;
        // 開始効果（entr）をメイン シーケンスの出現順に拾う
        foreach (var node in timing.Descendants<CommonTimeNode>().Where(n => n.PresetClass?.InnerText == "entr"))
        {
            var spid = node.Descendants<ShapeTarget>().FirstOrDefault()?.ShapeId?.Value;
            // Targets that were not read onto this slide, and shapes already animated, are
            // skipped, so each shape keeps only its first entrance effect.
            if (spid == null || !byId.TryGetValue(spid, out var shape) || shape.Animation != AnimationTypeKind.None) continue;
            // Preset ids 1, 2, 22, 23 and 53 map to the listed kinds. Every other id becomes Fade.
            shape.Animation = node.PresetId?.Value switch
            {
                1 => AnimationTypeKind.Appear,
                2 => AnimationTypeKind.FlyIn,
                22 => AnimationTypeKind.Wipe,
                23 or 53 => AnimationTypeKind.Zoom,
                _ => AnimationTypeKind.Fade // 対応表にない開始効果はフェードとして扱う
            };
            shape.AnimationOrder = ++order;
            // Durations are gathered from the node and all its descendants in milliseconds.
            // Non-numeric values count as 0, and 0 and 1 are filtered out. The longest wins, so
            // 500 and 2000 give 2 s.
            var durations = node.Descendants<CommonTimeNode>().Select(n => int.TryParse(n.Duration?.Value, out var d) ? d : 0).Where(d => d > 1).ToList();
            if (durations.Count > 0) shape.AnimationDurationSec = durations.Max() / 1000.0;
        }
    }

    /// <summary>
    /// Only a character bullet or an auto-numbered bullet counts as a bullet.
    /// </summary>
    private static bool HasBullet(OpenXmlElement? pPr) => pPr?.GetFirstChild<A.CharacterBullet>() != null || pPr?.GetFirstChild<A.AutoNumberedBullet>() != null;

    private static PlaceholderShape? Placeholder(Shape sp) => sp.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;

    /// <summary>プレースホルダーの大分類（title / body / その他の種類名）</summary>
    private static string? PlaceholderKind(PlaceholderShape? ph) => ph == null ? null : ph.Type?.InnerText switch
    {
        "title" or "ctrTitle" => "title",
        null or "" or "obj" or "body" or "subTitle" => "body",
        var t => t
    };

    /// <summary>
    /// Searches the layout first and then the master, looking only at placeholders that have their
    /// own transform. In each tree an idx match beats a kind match, so a body placeholder with idx
    /// 1 takes the layout's idx 1 even when another body placeholder comes before it.
    /// </summary>
    private static A.Transform2D? InheritedTransform(PlaceholderShape ph, SlidePart slidePart)
    {
        var layoutPart = slidePart.SlideLayoutPart;
        foreach (var tree in new[] { layoutPart?.SlideLayout?.CommonSlideData?.ShapeTree, layoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree })
        {
            var candidates = tree?.Elements<Shape>().Where(s => Placeholder(s) != null && s.ShapeProperties?.Transform2D != null).ToList() ?? new();
            // An idx match is tried only when the slide's placeholder has an idx.
            var hit = candidates.FirstOrDefault(s => ph.Index?.Value != null && Placeholder(s)!.Index?.Value == ph.Index.Value)
                      ?? candidates.FirstOrDefault(s => PlaceholderKind(Placeholder(s)) == PlaceholderKind(ph));
            if (hit != null) return hit.ShapeProperties!.Transform2D;
        }
        return null;
    }

    private static A.Level1ParagraphProperties? InheritedLevel1(PlaceholderShape? ph, ReadContext ctx)
    {
        // Non-placeholders use the presentation default. Title and centred-title placeholders use
        // the master's title style, and every other kind, dates and footers included, uses the
        // body style.
        if (ph == null) return ctx.DefaultText;
        var styles = ctx.SlidePart.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.TextStyles;
        OpenXmlElement? list = PlaceholderKind(ph) == "title" ? styles?.TitleStyle : styles?.BodyStyle;
        return list?.GetFirstChild<A.Level1ParagraphProperties>();
    }

    /// <summary>
    /// Gives the same text as ReadText's run list, with a break counted as "\n", for use where no
    /// formatting is needed.
    /// </summary>
    private static string ParagraphText(A.Paragraph p) => string.Concat(p.Elements().Select(e => e switch
    {
        A.Run r => r.Text?.Text,
        A.Field f => f.Text?.Text,
        A.Break => "\n",
        _ => null
    }));

    /// <summary>
    /// Missing or unknown values, the explicit left value included, give Left.
    /// </summary>
    private static TextAlignmentKind ReadAlignment(string? algn) => algn switch
    {
        "ctr" => TextAlignmentKind.Center,
        "r" => TextAlignmentKind.Right,
        "just" or "justLow" or "dist" or "thaiDist" => TextAlignmentKind.Justify,
        _ => TextAlignmentKind.Left
    };

    /// <summary>
    /// Treats only an empty string as missing. The value is expected not to be null.
    /// </summary>
    private static string Or(string value, string fallback) => value.Length > 0 ? value : fallback;

    #endregion
}
