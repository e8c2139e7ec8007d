/*
 * Writes a PresentationModel as a new Open XML package. The file extension picks the package type.
 * The package then gets one theme, a slide master with the four layouts in Layouts, a notes master
 * only when some slide has notes, and one slide part per model slide; a .pptm also gets the VBA
 * project. Parts are created before the XML that names them, because a relationship id exists only
 * once a part is linked. Most part XML is built as strings that declare the a, r and p prefixes
 * through NsDecl. Shape ids given out in BuildSlide are reused by BuildTiming to target click
 * animations.
 */
using System.Globalization;
using System.Security;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using A = DocumentFormat.OpenXml.Drawing;

namespace DaldeTix.Core.PowerPoint;

public static partial class PresentationIO
{
    /// <summary>
    /// Spliced into each root element built from a string, so the a:, r: and p: prefixes inside
    /// that fragment resolve when the SDK parses it.
    /// </summary>
    private const string NsDecl =
        "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
        "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";

    /// <summary>
    /// Holds the required non-visual and group properties of an spTree, with an all-zero transform.
    /// The tree itself takes id 1, which is why slide shapes are numbered from 2.
    /// </summary>
    private const string EmptyGroupHeader =
        "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr>" +
        "<p:grpSpPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/><a:chOff x=\"0\" y=\"0\"/><a:chExt cx=\"0\" cy=\"0\"/></a:xfrm></p:grpSpPr>";

    /// <summary>
    /// Maps the bg1/tx1/bg2/tx2 roles to the theme's lt1/dk1/lt2/dk2 colors and keeps accents and
    /// hyperlink colors as they are; shared by the slide master and the notes master.
    /// </summary>
    private const string ColorMap =
        "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
        "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>";

    // レイアウト種別ごとのスライド レイアウト（type 属性・名前）
    private static readonly (SlideLayoutKind Kind, string Type, string Name)[] Layouts =
    {
        (SlideLayoutKind.TitleSlide, "title", "Title Slide"),
        (SlideLayoutKind.TitleAndContent, "obj", "Title and Content"),
        (SlideLayoutKind.TwoContent, "twoObj", "Two Content"),
        (SlideLayoutKind.Blank, "blank", "Blank"),
    };

    /// <summary>キャンバス座標（px）→ EMU</summary>
    private readonly record struct SlideGeometry(long Cx, long Cy)
    {
        /// <summary>
        /// Scales by the slide's EMU size over the canvas size, multiplying before dividing in
        /// double and rounding once. A px equal to CanvasWidth maps exactly to Cx, and half of it
        /// maps to Cx/2 rounded.
        /// </summary>
        public long X(double px) => (long)Math.Round(px * Cx / CanvasWidth);
        public long Y(double px) => (long)Math.Round(px * Cy / CanvasHeight);
    }

    #region 保存

    /// <summary>
    /// Builds the whole package in one pass; the using declaration below disposes the document, and
    /// with it saves the package, at the end of this method.
    /// </summary>
    private static void SaveOpenXml(PresentationModel model, string path)
    {
        // The extension is compared case-insensitively. Anything other than .pptm or .potx,
        // including no extension, becomes a plain presentation package, so the VBA part at the end
        // is written only for .pptm.
        var docType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pptm" => PresentationDocumentType.MacroEnabledPresentation,
            ".potx" => PresentationDocumentType.Template,
            _ => PresentationDocumentType.Presentation
        };

        using var document = PresentationDocument.Create(path, docType);
        document.PackageProperties.Title = model.Title;
        document.PackageProperties.Creator = "DaldeTix";
        var presPart = document.AddPresentationPart();
        // Slide size comes from points, not canvas pixels: each side is the point size times
        // EmuPerPt, rounded.
        var geo = new SlideGeometry((long)Math.Round(model.SlideWidthPt * EmuPerPt), (long)Math.Round(model.SlideHeightPt * EmuPerPt));

        // スライド マスター・テーマ・レイアウト
        var masterPart = presPart.AddNewPart<SlideMasterPart>();
        var themePart = masterPart.AddNewPart<ThemePart>();
        themePart.Theme = new A.Theme(ThemeXml(model.ThemeKind));
        // The theme hangs under the master and is then also linked from the presentation part, so
        // both relate to the same part rather than to two copies.
        presPart.AddPart(themePart);

        var layoutParts = new Dictionary<SlideLayoutKind, SlideLayoutPart>();
        var layoutIds = new StringBuilder();
        // Layout ids continue just above the master id 2147483648 set below, because master and
        // layout ids share one range that starts at 2^31 and must not collide. The four layouts
        // get 2147483649 to 2147483652.
        uint layoutId = 2147483649;
        foreach (var (kind, type, name) in Layouts)
        {
            var layoutPart = masterPart.AddNewPart<SlideLayoutPart>();
            layoutPart.SlideLayout = new SlideLayout(
                $"<p:sldLayout {NsDecl} type=\"{type}\" preserve=\"1\"><p:cSld name=\"{name}\"><p:spTree>{EmptyGroupHeader}</p:spTree></p:cSld>" +
                "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            // Each layout also points back to its master, so the relationship runs in both
            // directions.
            layoutPart.AddPart(masterPart);
            layoutParts[kind] = layoutPart;
            // The r:id is the master's relationship to this layout, read right after the layout
            // part was added under it.
            layoutIds.Append($"<p:sldLayoutId id=\"{layoutId++}\" r:id=\"{masterPart.GetIdOfPart(layoutPart)}\"/>");
        }
        // Built after the loop because its layout id list needs the relationship id of every
        // layout.
        masterPart.SlideMaster = new SlideMaster(
            $"<p:sldMaster {NsDecl}><p:cSld><p:bg><p:bgRef idx=\"1001\"><a:schemeClr val=\"bg1\"/></p:bgRef></p:bg><p:spTree>{EmptyGroupHeader}</p:spTree></p:cSld>" +
            $"{ColorMap}<p:sldLayoutIdLst>{layoutIds}</p:sldLayoutIdLst><p:txStyles><p:titleStyle/><p:bodyStyle/><p:otherStyle/></p:txStyles></p:sldMaster>");

        var presentation = new Presentation(new SlideMasterIdList(new SlideMasterId { Id = 2147483648U, RelationshipId = presPart.GetIdOfPart(masterPart) }));

        // ノート マスター（ノートのあるときだけ）
        NotesMasterPart? notesMasterPart = null;
        // A notes master is created only when at least one slide has non-empty notes; with none,
        // the package has no notes parts at all.
        if (model.Slides.Any(s => !string.IsNullOrEmpty(s.Notes)))
        {
            notesMasterPart = presPart.AddNewPart<NotesMasterPart>();
            // The notes master gets its own theme part, built from the same ThemeXml as the slide
            // master's.
            notesMasterPart.AddNewPart<ThemePart>().Theme = new A.Theme(ThemeXml(model.ThemeKind));
            notesMasterPart.NotesMaster = new NotesMaster(
                $"<p:notesMaster {NsDecl}><p:cSld><p:bg><p:bgRef idx=\"1001\"><a:schemeClr val=\"bg1\"/></p:bgRef></p:bg><p:spTree>{EmptyGroupHeader}" +
                NotesPlaceholders("<a:p><a:endParaRPr lang=\"ja-JP\"/></a:p>") + $"</p:spTree></p:cSld>{ColorMap}</p:notesMaster>");
            // Appended before the slide id list and sizes added at the end of the method, which
            // keeps the child order the presentation element's schema requires.
            presentation.Append(new NotesMasterIdList(new NotesMasterId { Id = presPart.GetIdOfPart(notesMasterPart) }));
        }

        var slideIds = new SlideIdList();
        // Slide ids start at 256, the lowest value the schema allows, and rise by one per slide.
        uint slideId = 256;
        foreach (var slide in model.Slides)
        {
            var slidePart = presPart.AddNewPart<SlidePart>();
            // Every kind in Layouts has a part, so only a layout kind outside those four falls
            // back to Title and Content.
            slidePart.AddPart(layoutParts.TryGetValue(slide.Layout, out var lp) ? lp : layoutParts[SlideLayoutKind.TitleAndContent]);
            slidePart.Slide = BuildSlide(slide, slidePart, geo);

            // A notes page is written only for a slide with non-empty notes, and only when the
            // notes master above exists.
            if (notesMasterPart != null && !string.IsNullOrEmpty(slide.Notes))
            {
                var notesPart = slidePart.AddNewPart<NotesSlidePart>();
                // The notes slide relates both to the notes master and back to its own slide.
                notesPart.AddPart(notesMasterPart);
                notesPart.AddPart(slidePart);
                // Each line of the notes becomes one paragraph after CRLF is turned into LF. An
                // empty line keeps an empty paragraph with only end properties. Text is escaped
                // because it is spliced into an XML string. For example, notes holding A, a blank
                // line and B give three paragraphs: A, empty, B.
                var paragraphs = string.Concat(slide.Notes.Replace("\r\n", "\n").Split('\n').Select(line => line.Length == 0
                    ? "<a:p><a:endParaRPr lang=\"ja-JP\"/></a:p>"
                    : $"<a:p><a:r><a:rPr lang=\"ja-JP\"/><a:t>{SecurityElement.Escape(line)}</a:t></a:r></a:p>"));
                notesPart.NotesSlide = new NotesSlide(
                    $"<p:notes {NsDecl}><p:cSld><p:spTree>{EmptyGroupHeader}{NotesPlaceholders(paragraphs)}</p:spTree></p:cSld>" +
                    "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:notes>");
            }
            // The SlideId ties the running id to the slide part through the presentation's
            // relationship id, so list order is slide order.
            slideIds.Append(new SlideId { Id = slideId++, RelationshipId = presPart.GetIdOfPart(slidePart) });
        }

        // SlideSize takes int, so Cx and Cy are narrowed here. The notes page is fixed at 6858000
        // by 9144000 EMU, a 7.5 by 10 inch portrait page.
        presentation.Append(slideIds,
            new SlideSize { Cx = (int)geo.Cx, Cy = (int)geo.Cy },
            new NotesSize { Cx = 6858000, Cy = 9144000 });
        // Assigned last, once every master, notes master and slide relationship id it lists
        // exists.
        presPart.Presentation = presentation;

        // VBA プロジェクト（.pptm）: 読み込んだ生バイトを優先、無ければモジュールから組み立てる
        if (docType == PresentationDocumentType.MacroEnabledPresentation)
            VbaProjectPartIO.Write(presPart, model.RawVbaProjectBytes, model.VbaModules);
    }

    /// <summary>
    /// Returns the slide XML with its shapes in model order, each given the next id from 2. An
    /// element with image bytes becomes a picture; otherwise one with table rows becomes a graphic
    /// frame; otherwise it becomes an ordinary shape. The recorded (shape, id, is-Shape) entries
    /// let BuildTiming target the same ids.
    /// </summary>
    private static Slide BuildSlide(SlideModel slide, SlidePart slidePart, SlideGeometry geo)
    {
        var tree = new ShapeTree(
            new NonVisualGroupShapeProperties(new NonVisualDrawingProperties { Id = 1U, Name = string.Empty }, new NonVisualGroupShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
            new GroupShapeProperties(new A.TransformGroup()));

        var written = new List<(SlideShapeModel Shape, uint Id, bool IsTextShape)>();
        uint id = 2;
        foreach (var sh in slide.Shapes)
        {
            OpenXmlElement element = sh.ImageData is { Length: > 0 } ? BuildPicture(sh, id, slidePart, geo)
                : sh.Table is { Rows.Count: > 0 } ? BuildTable(sh, id, geo)
                : BuildShape(sh, id, geo);
            tree.Append(element);
            // IsTextShape is true only for Shape elements, so pictures and tables get no grpId and
            // no build entry in the timing.
            written.Add((sh, id++, element is Shape));
        }

        var cSld = new CommonSlideData { Name = slide.Title };
        // A background is written only for a six-digit color; otherwise the slide has no bg
        // element and shows the master's bg1 background.
        var background = Hex(slide.BackgroundColorHex);
        if (background.Length == 6) cSld.Append(new Background(new BackgroundProperties(new A.SolidFill(Rgb(background)), new A.EffectList())));
        cSld.Append(tree);

        var result = new Slide(cSld, new ColorMapOverride(new A.MasterColorMapping()));
        // The transition's Duration is the p14:dur attribute. The mc and p14 prefixes are
        // therefore declared on the slide, and p14 is marked ignorable for readers that do not
        // know it.
        if (slide.Transition != SlideTransitionKind.None)
        {
            // 所要時間は PowerPoint 2010 の p14:dur（無視可能な名前空間として宣言）
            result.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            result.AddNamespaceDeclaration("p14", "http://schemas.microsoft.com/office/powerpoint/2010/main");
            result.MCAttributes = new MarkupCompatibilityAttributes { Ignorable = "p14" };
            result.Append(BuildTransition(slide));
        }
        // Timing goes after the transition, the order the slide schema expects; BuildTiming
        // returns null when no shape is animated.
        if (BuildTiming(written) is { } timing) result.Append(timing);
        return result;
    }

    private static Transition BuildTransition(SlideModel slide)
    {
        // Negative durations count as 0. Up to 0.5 s is Fast, up to 0.75 s is Medium and anything
        // longer is Slow. Duration is in milliseconds, so 1.2 s gives Slow and "1200".
        var sec = Math.Max(0, slide.TransitionDurationSec);
        var transition = new Transition
        {
            Speed = sec <= 0.5 ? TransitionSpeedValues.Fast : sec <= 0.75 ? TransitionSpeedValues.Medium : TransitionSpeedValues.Slow,
            Duration = ((int)Math.Round(sec * 1000)).ToString(CultureInfo.InvariantCulture)
        };
        // Fade and any kind not listed fall to the fade effect.
        transition.Append(slide.Transition switch
        {
            SlideTransitionKind.Push => new PushTransition(),
            SlideTransitionKind.Wipe => new WipeTransition(),
            SlideTransitionKind.Split => new SplitTransition(),
            SlideTransitionKind.Zoom => new ZoomTransition(),
            SlideTransitionKind.Cover => new CoverTransition(),
            _ => new FadeTransition()
        });
        return transition;
    }

    private static Shape BuildShape(SlideShapeModel sh, uint id, SlideGeometry geo)
    {
        // A WordArt shape draws its outline around the text runs in RunProps, so its shape outline
        // is written with no color.
        bool wordArt = sh.WordArtPreset != null;
        var drawingProps = new NonVisualShapeDrawingProperties();
        // Marks the shape as a text box in its non-visual properties.
        if (sh.ShapeKind == ShapeKind.TextBox) drawingProps.TextBox = true;

        // Picks the preset geometry listed for this ShapeKind; the Kind check below falls back to
        // a rectangle when nothing matched.
        var preset = Geometries.FirstOrDefault(g => g.Kind == sh.ShapeKind);
        var spPr = new ShapeProperties(
            Transform<A.Transform2D>(sh, geo),
            new A.PresetGeometry(new A.AdjustValueList()) { Preset = preset.Kind == sh.ShapeKind ? preset.Preset : A.ShapeTypeValues.Rectangle },
            BuildFill(sh),
            BuildOutline(sh, textOutline: wordArt));

        // Text wraps at the shape's width and is centered vertically.
        var body = new TextBody(new A.BodyProperties { Wrap = A.TextWrappingValues.Square, Anchor = A.TextAnchoringTypeValues.Center }, new A.ListStyle());
        // TextParagraphs decides whether the stored per-run paragraphs or the plain Text is
        // written.
        foreach (var paragraph in TextParagraphs(sh)) body.Append(BuildParagraph(paragraph, sh));

        return new Shape(
            new NonVisualShapeProperties(
                new NonVisualDrawingProperties { Id = id, Name = wordArt ? WordArtNamePrefix + sh.WordArtPreset : $"{sh.ShapeKind} {id - 1}" },
                drawingProps,
                new ApplicationNonVisualDrawingProperties()),
            spPr,
            body);
    }

    private static Picture BuildPicture(SlideShapeModel sh, uint id, SlidePart slidePart, SlideGeometry geo)
    {
        // The image type is guessed from its leading bytes. The part lives under the slide, and
        // the blip below embeds it by that relationship id.
        var imagePart = slidePart.AddImagePart(ImageContentType(sh.ImageData!));
        // FeedData copies the bytes into the part; the stream is disposed after that.
        using (var ms = new MemoryStream(sh.ImageData!)) imagePart.FeedData(ms);

        // The image is stretched over the whole frame, which has a plain rectangle geometry and
        // the shape's outline; a picture gets no fill or text.
        return new Picture(
            new NonVisualPictureProperties(
                new NonVisualDrawingProperties { Id = id, Name = $"Picture {id - 1}" },
                new NonVisualPictureDrawingProperties(),
                new ApplicationNonVisualDrawingProperties()),
            new BlipFill(new A.Blip { Embed = slidePart.GetIdOfPart(imagePart) }, new A.Stretch(new A.FillRectangle())),
            new ShapeProperties(
                Transform<A.Transform2D>(sh, geo),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle },
                BuildOutline(sh, textOutline: false)));
    }

    private static GraphicFrame BuildTable(SlideShapeModel sh, uint id, SlideGeometry geo)
    {
        // BuildSlide calls this only when Rows is non-empty, which rows.Max below relies on.
        var rows = sh.Table!.Rows;
        // The column count is the largest of ColumnCount, the longest row and 1. Shorter rows are
        // padded with empty cells, and null cells are written empty.
        int columns = Math.Max(1, Math.Max(sh.Table.ColumnCount, rows.Max(r => r.Count)));
        // Width and height are split evenly with integer division: 1000000 EMU over 3 columns
        // gives 333333 each, and each row gets height divided by the row count.
        long width = geo.X(Math.Max(0, sh.Width)), height = geo.Y(Math.Max(0, sh.Height));

        var table = new A.Table(
            new A.TableProperties { FirstRow = true, BandRow = true },
            new A.TableGrid(Enumerable.Range(0, columns).Select(_ => new A.GridColumn { Width = width / columns })));
        for (int r = 0; r < rows.Count; r++)
        {
            var row = new A.TableRow { Height = height / rows.Count };
            for (int c = 0; c < columns; c++)
            {
                // 見出し行は太字・淡色（編集画面の表と同じ見た目）
                var run = new SlideRunModel { Text = c < rows[r].Count ? rows[r][c] ?? string.Empty : string.Empty, FontFamily = sh.FontFamily, FontSizePt = sh.FontSizePt, IsBold = r == 0 };
                var paragraph = new SlideParagraphModel { Alignment = TextAlignmentKind.Left, Runs = { run } };
                // Fresh border elements are made for every cell, since an Open XML element can
                // belong to only one parent.
                A.LinePropertiesType[] borders = { new A.LeftBorderLineProperties(), new A.RightBorderLineProperties(), new A.TopBorderLineProperties(), new A.BottomBorderLineProperties() };
                foreach (var border in borders)
                {
                    // 9525 EMU is 0.75 pt, since a point is 12700 EMU.
                    border.Width = 9525;
                    border.Append(new A.SolidFill(Rgb("94A3B8")));
                }
                var cellProps = new A.TableCellProperties(borders);
                cellProps.Append(new A.SolidFill(Rgb(r == 0 ? "E2E8F0" : "FFFFFF")));
                // Cell text goes through BuildParagraph so it uses the shape's font family and
                // size.
                row.Append(new A.TableCell(new A.TextBody(new A.BodyProperties(), new A.ListStyle(), BuildParagraph(paragraph, sh)), cellProps));
            }
            table.Append(row);
        }

        // A table lives in a graphic frame, whose transform is the p:xfrm type rather than the
        // a:xfrm used by shapes and pictures. The GraphicData URI marks the content as a DrawingML
        // table.
        return new GraphicFrame(
            new NonVisualGraphicFrameProperties(
                new NonVisualDrawingProperties { Id = id, Name = $"Table {id - 1}" },
                new NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoGrouping = true }),
                new ApplicationNonVisualDrawingProperties()),
            Transform<Transform>(sh, geo),
            new A.Graphic(new A.GraphicData(table) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/table" }));
    }

    /// <summary>位置・サイズ・回転（a:xfrm / p:xfrm 共通）</summary>
    private static T Transform<T>(SlideShapeModel sh, SlideGeometry geo) where T : OpenXmlCompositeElement, new()
    {
        var xfrm = new T();
        // Degrees are brought into [0, 360) and stored in 60000ths: -90 becomes 270 and then
        // 16200000. A rotation of 360 becomes 0, and then no rot attribute is written.
        var rotation = (int)Math.Round((sh.RotationDeg % 360 + 360) % 360 * 60000);
        // The two transform types have separate Rotation properties, so each is set through its
        // own type pattern.
        if (rotation != 0 && xfrm is A.Transform2D shapeXfrm) shapeXfrm.Rotation = rotation;
        if (rotation != 0 && xfrm is Transform frameXfrm) frameXfrm.Rotation = rotation;
        // Offsets may be negative, but width and height are clamped at 0 before scaling.
        xfrm.Append(
            new A.Offset { X = geo.X(sh.Left), Y = geo.Y(sh.Top) },
            new A.Extents { Cx = geo.X(Math.Max(0, sh.Width)), Cy = geo.Y(Math.Max(0, sh.Height)) });
        return xfrm;
    }

    /// <summary>
    /// An empty fill color means no fill, and a fill with no end color is solid. With both colors
    /// set, the fill is a two-stop linear gradient from start at 0 to end at 100000 (100%), at
    /// angle 5400000, which is 90 degrees in 60000ths and runs downward.
    /// </summary>
    private static OpenXmlElement BuildFill(SlideShapeModel sh)
    {
        var start = Hex(sh.FillColorHex);
        if (start.Length == 0) return new A.NoFill(); // "Transparent"
        var end = Hex(sh.GradientEndColorHex);
        if (end.Length == 0) return new A.SolidFill(Rgb(start));
        return new A.GradientFill(
            new A.GradientStopList(new A.GradientStop(Rgb(start)) { Position = 0 }, new A.GradientStop(Rgb(end)) { Position = 100000 }),
            new A.LinearGradientFill { Angle = 5400000, Scaled = false }) { RotateWithShape = true };
    }

    /// <summary>図形の枠線。WordArt の輪郭は文字側（ラン）に書くので図形の枠線はなし</summary>
    private static A.Outline BuildOutline(SlideShapeModel sh, bool textOutline)
    {
        // The width is the point size in EMU, with negatives clamped to 0. The line is colored
        // only for a six-digit color when textOutline is false; otherwise it gets no fill, so an
        // uncolored outline draws nothing.
        var line = new A.Outline { Width = (int)Math.Round(Math.Max(0, sh.OutlineWidthPt) * EmuPerPt) };
        var color = textOutline ? string.Empty : Hex(sh.OutlineColorHex);
        line.Append(color.Length == 6 ? new A.SolidFill(Rgb(color)) : new A.NoFill());
        return line;
    }

    /// <summary>
    /// 書き出す段落。UI は Text と図形単位の書式を編集し Paragraphs は更新しないため、
    /// Paragraphs が Text・先頭ランの書式と一致するときだけ Paragraphs（ラン単位の書式）を使う。
    /// </summary>
    private static IEnumerable<SlideParagraphModel> TextParagraphs(SlideShapeModel sh)
    {
        // CRLF and lone CR both become LF, so the comparison and the split below see a single line
        // separator.
        var text = sh.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        var first = sh.Paragraphs.SelectMany(p => p.Runs).FirstOrDefault();
        // For example, if Text was edited to Hello while Paragraphs still hold Hi, the joined
        // texts differ and the paragraphs are rebuilt from Text, which drops run-level formatting.
        // When there are no runs at all, only text and alignment are compared.
        bool inSync = sh.Paragraphs.Count > 0
                      && string.Join("\n", sh.Paragraphs.Select(p => p.FullText)) == text
                      && sh.Paragraphs[0].Alignment == sh.Alignment
                      && (first == null || (first.FontFamily == sh.FontFamily && first.FontSizePt == sh.FontSizePt
                                            && first.IsBold == sh.IsBold && first.TextColorHex == sh.TextColorHex));
        if (inSync) return sh.Paragraphs;

        // One paragraph per line, each with one run in the shape's font, size, bold and color; an
        // empty Text still yields a single empty paragraph.
        return text.Split('\n').Select(line => new SlideParagraphModel
        {
            Alignment = sh.Alignment,
            Runs = { new SlideRunModel { Text = line, FontFamily = sh.FontFamily, FontSizePt = sh.FontSizePt, IsBold = sh.IsBold, TextColorHex = sh.TextColorHex } }
        });
    }

    private static A.Paragraph BuildParagraph(SlideParagraphModel paragraph, SlideShapeModel sh)
    {
        // Alignment kinds other than Center, Right and Justify are written as Left.
        var pPr = new A.ParagraphProperties
        {
            Alignment = paragraph.Alignment switch
            {
                TextAlignmentKind.Center => A.TextAlignmentTypeValues.Center,
                TextAlignmentKind.Right => A.TextAlignmentTypeValues.Right,
                TextAlignmentKind.Justify => A.TextAlignmentTypeValues.Justified,
                _ => A.TextAlignmentTypeValues.Left
            }
        };
        if (paragraph.IsBullet)
        {
            // A hanging indent: a left margin and a negative indent of the same 285750 EMU (22.5
            // pt) put the bullet in the margin and the text after it.
            pPr.LeftMargin = 285750;
            pPr.Indent = -285750;
            pPr.Append(new A.BulletFont { Typeface = "Arial" }, new A.CharacterBullet { Char = "•" });
        }
        else pPr.Append(new A.NoBullet());

        var p = new A.Paragraph(pPr);
        foreach (var run in paragraph.Runs)
        {
            // ラン内の改行は a:br
            var pieces = run.Text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i > 0) p.Append(new A.Break(RunProps<A.RunProperties>(run, sh)));
                if (pieces[i].Length > 0) p.Append(new A.Run(RunProps<A.RunProperties>(run, sh), new A.Text(pieces[i])));
            }
        }
        // The end-of-paragraph properties copy the last run, or the shape's formatting when the
        // paragraph has no runs, so an empty paragraph keeps a sized line.
        var last = paragraph.Runs.LastOrDefault()
                   ?? new SlideRunModel { FontFamily = sh.FontFamily, FontSizePt = sh.FontSizePt, IsBold = sh.IsBold, TextColorHex = sh.TextColorHex };
        p.Append(RunProps<A.EndParagraphRunProperties>(last, sh));
        return p;
    }

    /// <summary>
    /// Shared by run, break and end-of-paragraph properties. Child elements are appended in the
    /// schema's order: outline, fill, effects, then the Latin and East Asian fonts.
    /// </summary>
    private static T RunProps<T>(SlideRunModel run, SlideShapeModel sh) where T : A.TextCharacterPropertiesType, new()
    {
        var props = new T
        {
            Language = "ja-JP",
            FontSize = (int)Math.Clamp(Math.Round(run.FontSizePt * 100), 100, 400000),
            Bold = run.IsBold,
            Italic = run.IsItalic,
            Dirty = false
        };
        if (run.IsUnderline) props.Underline = A.TextUnderlineValues.Single;

        // WordArt: 文字の輪郭と影
        var outline = sh.WordArtPreset != null ? Hex(sh.OutlineColorHex) : string.Empty;
        if (outline.Length == 6) props.Append(new A.Outline(new A.SolidFill(Rgb(outline))) { Width = (int)Math.Round(Math.Max(0, sh.OutlineWidthPt) * EmuPerPt) });
        var color = Hex(run.TextColorHex);
        if (color.Length == 6) props.Append(new A.SolidFill(Rgb(color)));
        if (sh.WordArtPreset != null && sh.WordArtHasShadow)
        {
            // Black shadow at alpha 40000 (40%), blurred and offset by 38100 EMU (3 pt) in
            // direction 2700000, which is 45 degrees in 60000ths.
            props.Append(new A.EffectList(new A.OuterShadow(new A.RgbColorModelHex(new A.Alpha { Val = 40000 }) { Val = "000000" })
            {
                BlurRadius = 38100, Distance = 38100, Direction = 2700000, Alignment = A.RectangleAlignmentValues.TopLeft, RotateWithShape = false
            }));
        }
        // A blank family writes no font element and leaves the theme font; otherwise the same face
        // serves Latin and East Asian text.
        if (!string.IsNullOrWhiteSpace(run.FontFamily))
            props.Append(new A.LatinFont { Typeface = run.FontFamily }, new A.EastAsianFont { Typeface = run.FontFamily });
        return props;
    }

    /// <summary>アニメーション: クリックごとに 1 つずつ開始効果を出すメイン シーケンス（AnimationOrder 順）</summary>
    private static Timing? BuildTiming(List<(SlideShapeModel Shape, uint Id, bool IsTextShape)> shapes)
    {
        // Only animated shapes are kept, ordered by AnimationOrder. OrderBy is stable, so equal
        // orders keep slide order. Each kept shape becomes one click in the main sequence.
        var animated = shapes.Where(s => s.Shape.Animation != AnimationTypeKind.None).OrderBy(s => s.Shape.AnimationOrder).ToList();
        if (animated.Count == 0) return null;

        // Ids 1 and 2 belong to the root and main-sequence nodes in the template below. Next
        // pre-increments, so the first shape's nodes start at 3 and ids stay unique across the
        // slide.
        int nodeId = 2;
        string Next() => (++nodeId).ToString(CultureInfo.InvariantCulture);
        var clicks = new StringBuilder();
        var builds = new StringBuilder();
        foreach (var (shape, spid, isTextShape) in animated)
        {
            // Milliseconds, at least 10 ms.
            var dur = (int)Math.Round(Math.Max(0.01, shape.AnimationDurationSec) * 1000);
            var target = $"<p:tgtEl><p:spTgt spid=\"{spid}\"/></p:tgtEl>";
            // Interpolates one property linearly from the from value to the to value over dur; tm
            // 0 and 100000 mark the start and end of the behavior.
            string Anim(string attr, string from, string to) =>
                $"<p:anim calcmode=\"lin\" valueType=\"num\"><p:cBhvr additive=\"base\"><p:cTn id=\"{Next()}\" dur=\"{dur}\" fill=\"hold\"/>{target}" +
                $"<p:attrNameLst><p:attrName>{attr}</p:attrName></p:attrNameLst></p:cBhvr><p:tavLst>" +
                $"<p:tav tm=\"0\"><p:val><p:strVal val=\"{from}\"/></p:val></p:tav><p:tav tm=\"100000\"><p:val><p:strVal val=\"{to}\"/></p:val></p:tav></p:tavLst></p:anim>";
            string Effect(string filter) =>
                $"<p:animEffect transition=\"in\" filter=\"{filter}\"><p:cBhvr><p:cTn id=\"{Next()}\" dur=\"{dur}\"/>{target}</p:cBhvr></p:animEffect>";

            // Ids are drawn in nesting order: the click node, the group inside it, then the effect
            // node; the set and the behaviors take theirs afterwards.
            var (clickId, groupId, effectId) = (Next(), Next(), Next());
            // Entrance effects begin from hidden, so a set makes the shape visible at the effect's
            // start and holds it.
            var visible = $"<p:set><p:cBhvr><p:cTn id=\"{Next()}\" dur=\"1\" fill=\"hold\"><p:stCondLst><p:cond delay=\"0\"/></p:stCondLst></p:cTn>{target}" +
                          "<p:attrNameLst><p:attrName>style.visibility</p:attrName></p:attrNameLst></p:cBhvr><p:to><p:strVal val=\"visible\"/></p:to></p:set>";
            // Fly in moves y from 1+#ppt_h/2, below the slide's bottom edge, to the shape's place
            // while x stays. Zoom grows width and height from 0 with a fade. Appear only sets
            // visibility, and any other kind fades in.
            var (presetId, subtype, behaviours) = shape.Animation switch
            {
                AnimationTypeKind.FlyIn => (2, 4, Anim("ppt_x", "#ppt_x", "#ppt_x") + Anim("ppt_y", "1+#ppt_h/2", "#ppt_y")),
                AnimationTypeKind.Zoom => (53, 16, Anim("ppt_w", "0", "#ppt_w") + Anim("ppt_h", "0", "#ppt_h") + Effect("fade")),
                AnimationTypeKind.Wipe => (22, 4, Effect("wipe(down)")),
                AnimationTypeKind.Appear => (1, 0, string.Empty),   // アピール: 表示するだけ
                _ => (10, 0, Effect("fade"))
            };
            // grpId ties a text shape's effect to its bldP entry, both with grpId 0; pictures and
            // tables get neither.
            var grp = isTextShape ? " grpId=\"0\"" : string.Empty;
            // The indefinite delay makes each outer node wait for the next click.
            clicks.Append(
                $"<p:par><p:cTn id=\"{clickId}\" fill=\"hold\"><p:stCondLst><p:cond delay=\"indefinite\"/></p:stCondLst><p:childTnLst>" +
                $"<p:par><p:cTn id=\"{groupId}\" fill=\"hold\"><p:stCondLst><p:cond delay=\"0\"/></p:stCondLst><p:childTnLst>" +
                $"<p:par><p:cTn id=\"{effectId}\" presetID=\"{presetId}\" presetClass=\"entr\" presetSubtype=\"{subtype}\" fill=\"hold\"{grp} nodeType=\"clickEffect\">" +
                $"<p:stCondLst><p:cond delay=\"0\"/></p:stCondLst><p:childTnLst>{visible}{behaviours}</p:childTnLst></p:cTn></p:par>" +
                "</p:childTnLst></p:cTn></p:par></p:childTnLst></p:cTn></p:par>");
            if (isTextShape) builds.Append($"<p:bldP spid=\"{spid}\" grpId=\"0\" animBg=\"1\"/>");
        }

        // Wraps the clicks in the tmRoot node (id 1) and the mainSeq node (id 2). The previous and
        // next conditions step the sequence with slide navigation, and bldLst appears only when a
        // text shape is animated.
        return new Timing(
            $"<p:timing {NsDecl}><p:tnLst><p:par><p:cTn id=\"1\" dur=\"indefinite\" restart=\"never\" nodeType=\"tmRoot\"><p:childTnLst>" +
            $"<p:seq concurrent=\"1\" nextAc=\"seek\"><p:cTn id=\"2\" dur=\"indefinite\" nodeType=\"mainSeq\"><p:childTnLst>{clicks}</p:childTnLst></p:cTn>" +
            "<p:prevCondLst><p:cond evt=\"onPrev\" delay=\"0\"><p:tgtEl><p:sldTgt/></p:tgtEl></p:cond></p:prevCondLst>" +
            "<p:nextCondLst><p:cond evt=\"onNext\" delay=\"0\"><p:tgtEl><p:sldTgt/></p:tgtEl></p:cond></p:nextCondLst></p:seq>" +
            "</p:childTnLst></p:cTn></p:par></p:tnLst>" +
            (builds.Length > 0 ? $"<p:bldLst>{builds}</p:bldLst>" : string.Empty) + "</p:timing>");
    }

    /// <summary>ノート ページのスライド画像と本文のプレースホルダー</summary>
    private static string NotesPlaceholders(string bodyParagraphs) =>
        "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Slide Image Placeholder 1\"/><p:cNvSpPr><a:spLocks noGrp=\"1\" noRot=\"1\" noChangeAspect=\"1\"/></p:cNvSpPr>" +
        "<p:nvPr><p:ph type=\"sldImg\"/></p:nvPr></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"381000\" y=\"685800\"/><a:ext cx=\"6096000\" cy=\"3429000\"/></a:xfrm>" +
        "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom><a:noFill/><a:ln w=\"12700\"><a:solidFill><a:srgbClr val=\"000000\"/></a:solidFill></a:ln></p:spPr></p:sp>" +
        "<p:sp><p:nvSpPr><p:cNvPr id=\"3\" name=\"Notes Placeholder 2\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr><p:ph type=\"body\" idx=\"1\"/></p:nvPr></p:nvSpPr>" +
        "<p:spPr><a:xfrm><a:off x=\"685800\" y=\"4400550\"/><a:ext cx=\"5486400\" cy=\"3600450\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" +
        $"<p:txBody><a:bodyPr/><a:lstStyle/>{bodyParagraphs}</p:txBody></p:sp>";

    /// <summary>テーマ（名前 = SlideThemeKind、配色は UI のテーマ適用と同じ背景・タイトル・アクセント色）</summary>
    private static string ThemeXml(SlideThemeKind kind)
    {
        // The kind's background, title and accent colors go to lt2, dk2 and accent1; kinds not
        // listed use the last tuple.
        var (bg, title, accent) = kind switch
        {
            SlideThemeKind.DarkSlate => ("0F172A", "F8FAFC", "38BDF8"),
            SlideThemeKind.OceanBlue => ("F0F9FF", "0C4A6E", "0284C7"),
            SlideThemeKind.WarmSunset => ("FFF7ED", "7C2D12", "EA580C"),
            SlideThemeKind.Emerald => ("ECFDF5", "064E3B", "059669"),
            SlideThemeKind.Violet => ("F5F3FF", "4C1D95", "7C3AED"),
            SlideThemeKind.MinimalGray => ("F3F4F6", "111827", "4B5563"),
            SlideThemeKind.RoyalGold => ("1C1917", "FEF3C7", "D97706"),
            _ => ("FFFFFF", "1F497D", "4472C4")
        };
        string Color(string name, string hex) => $"<a:{name}><a:srgbClr val=\"{hex}\"/></a:{name}>";
        // phClr is filled in by whatever references a style, so the fill, line and background
        // style lists follow the caller's color.
        const string phFill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        // Line widths 6350, 12700 and 19050 EMU are 0.5, 1 and 1.5 pt. Each style list holds three
        // entries, the minimum the theme schema requires.
        string Line(int w) => $"<a:ln w=\"{w}\">{phFill}</a:ln>";
        const string font = "<a:latin typeface=\"Yu Gothic UI\"/><a:ea typeface=\"Yu Gothic UI\"/><a:cs typeface=\"\"/>";
        // The theme and each of its schemes are named after the SlideThemeKind value.
        return $"<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"{kind}\"><a:themeElements>" +
               $"<a:clrScheme name=\"{kind}\">" + Color("dk1", "000000") + Color("lt1", "FFFFFF") + Color("dk2", title) + Color("lt2", bg) +
               Color("accent1", accent) + Color("accent2", "ED7D31") + Color("accent3", "A5A5A5") + Color("accent4", "FFC000") +
               Color("accent5", "5B9BD5") + Color("accent6", "70AD47") + Color("hlink", "0563C1") + Color("folHlink", "954F72") + "</a:clrScheme>" +
               $"<a:fontScheme name=\"{kind}\"><a:majorFont>{font}</a:majorFont><a:minorFont>{font}</a:minorFont></a:fontScheme>" +
               $"<a:fmtScheme name=\"{kind}\"><a:fillStyleLst>{phFill}{phFill}{phFill}</a:fillStyleLst>" +
               $"<a:lnStyleLst>{Line(6350)}{Line(12700)}{Line(19050)}</a:lnStyleLst>" +
               "<a:effectStyleLst><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle></a:effectStyleLst>" +
               $"<a:bgFillStyleLst>{phFill}{phFill}{phFill}</a:bgFillStyleLst></a:fmtScheme>" +
               "</a:themeElements><a:objectDefaults/><a:extraClrSchemeLst/></a:theme>";
    }

    /// <summary>
    /// Sniffs the leading bytes: FF D8 means JPEG, GIF means GIF and BM means BMP; anything else is
    /// labeled PNG.
    /// </summary>
    private static string ImageContentType(byte[] data) => data switch
    {
        [0xFF, 0xD8, ..] => "image/jpeg",
        [(byte)'G', (byte)'I', (byte)'F', ..] => "image/gif",
        [(byte)'B', (byte)'M', ..] => "image/bmp",
        _ => "image/png"
    };

    /// <summary>
    /// Null becomes empty before normalizing; callers treat a result of length 6 as a color and
    /// length 0 as none.
    /// </summary>
    private static string Hex(string? value) => OfficeThemePalette.NormalizeRgbHex(value ?? string.Empty);

    /// <summary>
    /// Wraps a hex string as an sRGB color element.
    /// </summary>
    private static A.RgbColorModelHex Rgb(string hex) => new() { Val = hex };

    #endregion
}
