/*
 * Converts Word packages to and from an in-memory WordDocumentModel using the Open XML SDK.
 * Loading opens the file read-only, builds a map of style definitions and a set of document
 * defaults, and reads page layout from the final section plus header and footer text. It then
 * walks the body's direct children in order, turning paragraphs, drawings, WordArt-styled
 * paragraphs and tables into models that go both into typed lists and into the ordered Blocks
 * list. Run formatting is layered: document defaults first, then the paragraph style's basedOn
 * chain, then direct run properties. Saving builds a new package from the blocks (styles,
 * paragraphs, tables, images, shapes, WordArt), appends section properties last and, for .docm,
 * writes the VBA project.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using AdjustValueList = DocumentFormat.OpenXml.Drawing.AdjustValueList;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using Extents = DocumentFormat.OpenXml.Drawing.Extents;
using FillRectangle = DocumentFormat.OpenXml.Drawing.FillRectangle;
using Graphic = DocumentFormat.OpenXml.Drawing.Graphic;
using GraphicData = DocumentFormat.OpenXml.Drawing.GraphicData;
using GraphicFrameLocks = DocumentFormat.OpenXml.Drawing.GraphicFrameLocks;
using Offset = DocumentFormat.OpenXml.Drawing.Offset;
using Outline = DocumentFormat.OpenXml.Drawing.Outline;
using PresetGeometry = DocumentFormat.OpenXml.Drawing.PresetGeometry;
using RgbColorModelHex = DocumentFormat.OpenXml.Drawing.RgbColorModelHex;
using SchemeColor = DocumentFormat.OpenXml.Drawing.SchemeColor;
using ShapeTypeValues = DocumentFormat.OpenXml.Drawing.ShapeTypeValues;
using SolidFill = DocumentFormat.OpenXml.Drawing.SolidFill;

namespace DaldeTix.Core.Word;

/// <summary>
/// The class holds no instance fields. Each LoadDocument or SaveDocument call creates its own
/// package, style map and numbering counters, so one call never carries state into the next.
/// </summary>
public sealed class DocxService
{
    /// <summary>
    /// Returns an empty model instead of throwing when the file does not exist or has no body.
    /// Title, blocks and section values then keep whatever WordDocumentModel's constructor gives
    /// them.
    /// </summary>
    public WordDocumentModel LoadDocument(string filePath)
    {
        var model = new WordDocumentModel();
        if (!File.Exists(filePath)) return model;

        // The package is opened read-only and disposed when the method ends. For that reason
        // ParseDrawing copies image bytes into memory rather than keeping part streams.
        using var document = WordprocessingDocument.Open(filePath, false);
        var mainPart = document.MainDocumentPart;
        if (mainPart?.Document?.Body == null) return model;

        // The title comes only from the file name without extension: Report.docx gives Report.
        model.Title = Path.GetFileNameWithoutExtension(filePath);

        // Load Theme Palette
        var theme = OfficeThemePalette.FromThemePart(mainPart.ThemePart);

        // Parse styles for run-property fallback chain
        var stylesMap = BuildStylesMap(mainPart.StyleDefinitionsPart?.Styles, theme);
        // These defaults are the base layer for every paragraph. ResolveStyleChain starts from
        // them and lets each style in the basedOn chain override only what that style sets.
        var defaultStyle = BuildDocDefaults(mainPart.StyleDefinitionsPart?.Styles, theme);

        // Numbering tracker
        var numberingCounters = new Dictionary<int, int>();

        var body = mainPart.Document.Body;

        // Parse Section Properties early to capture page layout
        ParseSectionProperties(body.Elements<SectionProperties>().LastOrDefault(), mainPart, model);

        // Only Paragraph and Table children of the body become blocks. Other body children,
        // including the sectPr itself, are skipped.
        foreach (var element in body.Elements())
        {
            if (element is Paragraph p)
            {
                var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;

                // Check if it is a WordArt Title
                if (styleId != null && styleId.StartsWith("WordArt_", StringComparison.Ordinal))
                {
                    var wordArtModel = ParseWordArt(p, styleId);
                    model.WordArts.Add(wordArtModel);
                    // The same instance goes into WordArts and Blocks. SaveDocument's
                    // Blocks.Contains check then finds it and does not write it a second time.
                    model.Blocks.Add(wordArtModel);
                    continue;
                }

                // Drawings are gathered before the text is parsed so they can be emitted as
                // separate blocks after the paragraph.
                var inlineElements = new List<IWordBlockModel>();

                // Scan paragraph runs for Drawings
                foreach (var run in p.Elements<Run>())
                {
                    foreach (var drawing in run.Elements<Drawing>())
                    {
                        var imageOrShape = ParseDrawing(drawing, mainPart, theme);
                        if (imageOrShape != null)
                        {
                            inlineElements.Add(imageOrShape);
                        }
                    }
                }

                // The shared numberingCounters let numbered paragraphs anywhere in the body keep
                // one running count per list and level.
                var paraModel = ParseParagraph(p, mainPart, stylesMap, defaultStyle, theme, numberingCounters);

                // If the paragraph has text/runs, add it to paragraph list
                if (paraModel.Runs.Count > 0 || inlineElements.Count == 0)
                {
                    model.Paragraphs.Add(paraModel);
                    model.Blocks.Add(paraModel);
                }

                // Drawings are placed after their paragraph in Blocks, so an inline picture in the
                // middle of text is saved after the whole paragraph.
                foreach (var element2 in inlineElements)
                {
                    if (element2 is WordImageModel img)
                    {
                        model.Images.Add(img);
                    }
                    if (element2 is WordShapeModel shp)
                    {
                        model.Shapes.Add(shp);
                    }
                    model.Blocks.Add(element2);
                }
            }
            else if (element is Table table)
            {
                // ParseTable creates its own numbering counters, so lists inside a table neither
                // continue nor disturb the body's list numbering.
                var tableModel = ParseTable(table, mainPart, stylesMap, defaultStyle, theme);
                model.Tables.Add(tableModel);
                model.Blocks.Add(tableModel);
            }
        }

        // Extract VBA macro bytes as raw container
        (model.RawVbaProjectBytes, model.VbaModules) = VbaProjectPartIO.Read(mainPart.VbaProjectPart);

        return model;
    }

    /// <summary>
    /// Blank or whitespace paths return without writing anything. Any other path gets a freshly
    /// created package built only from the model.
    /// </summary>
    public void SaveDocument(WordDocumentModel model, string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;

        // The package type follows the extension, compared case-insensitively. .dotx gives a
        // template, .docm a macro-enabled document, and anything else a normal document. Only the
        // .docm case later embeds the VBA project.
        var docType = WordprocessingDocumentType.Document;
        if (filePath.EndsWith(".dotx", StringComparison.OrdinalIgnoreCase))
        {
            docType = WordprocessingDocumentType.Template;
        }
        else if (filePath.EndsWith(".docm", StringComparison.OrdinalIgnoreCase))
        {
            docType = WordprocessingDocumentType.MacroEnabledDocument;
        }

        using var document = WordprocessingDocument.Create(filePath, docType);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // Ensure style definition part exists
        EnsureStyleDefinitionsPart(mainPart);

        // Determine what blocks to save
        var blocksToSave = new List<IWordBlockModel>(model.Blocks);
        // When Blocks is empty, the typed lists are concatenated instead, and their relative order
        // is lost: all paragraphs first, then tables, images, shapes and WordArt. blocksToSave is
        // a copy, so neither branch changes the model.
        if (blocksToSave.Count == 0)
        {
            // Legacy fallback
            foreach (var p in model.Paragraphs) blocksToSave.Add(p);
            foreach (var t in model.Tables) blocksToSave.Add(t);
            foreach (var img in model.Images) blocksToSave.Add(img);
            foreach (var shp in model.Shapes) blocksToSave.Add(shp);
            foreach (var wa in model.WordArts) blocksToSave.Add(wa);
        }
        else
        {
            // With a non-empty Blocks list, any WordArt that is in WordArts but not in Blocks is
            // appended at the end so it is still written.
            foreach (var wa in model.WordArts)
            {
                if (!blocksToSave.Contains(wa))
                {
                    blocksToSave.Add(wa);
                }
            }
        }

        // Advanced once for each image or shape block, in block order, giving 1, 2, 3 and so on.
        // CreateDrawing writes the value into both the DocProperties id and the picture's
        // non-visual id.
        uint drawingIdCounter = 1;

        // Render blocks
        foreach (var block in blocksToSave)
        {
            if (block is WordParagraphModel pModel)
            {
                // Paragraphs and tables are appended in block order, so the saved body follows
                // Blocks exactly.
                body.AppendChild(CreateParagraph(pModel, mainPart));
            }
            else if (block is WordTableModel tModel)
            {
                // The text width passed here is used only when the table has no stored column
                // widths. It is the page width minus the left and right margins; for example, 612
                // pt minus two 72 pt margins gives 468 pt to share among columns.
                body.AppendChild(CreateTable(tModel, mainPart, model.Section.PageWidthPt - model.Section.MarginLeftPt - model.Section.MarginRightPt));
            }
            else if (block is WordImageModel img)
            {
                AppendImage(mainPart, body, img, drawingIdCounter++);
            }
            else if (block is WordShapeModel shp)
            {
                // Shapes are written by AppendShape as a bordered text paragraph rather than as a
                // drawing.
                AppendShape(body, shp, drawingIdCounter++);
            }
            else if (block is WordWordArtModel wa)
            {
                // Save WordArt as large styled heading paragraph
                var p = new Paragraph(
                    new ParagraphProperties(
                        new ParagraphStyleId { Val = $"WordArt_{wa.Preset}" },
                        new Justification { Val = ConvertAlignment(wa.Alignment) }
                    ),
                    new Run(
                        new RunProperties(
                            new RunFonts { Ascii = wa.FontFamily, HighAnsi = wa.FontFamily, EastAsia = wa.FontFamily },
                            new Bold(),
                            new Color { Val = wa.FillColorHex.Replace("#", "") },
                            new FontSize { Val = ((int)(wa.FontSizePt * 2)).ToString() }
                        ),
                        new Text(wa.Text) { Space = SpaceProcessingModeValues.Preserve }
                    )
                );
                // The WordArt_ prefix plus the preset's enum name is what LoadDocument and
                // ParseWordArt recognise to rebuild the WordArt model. The size is written in
                // half-points, so 36 pt becomes 72, and any # is stripped from the fill colour.
                body.AppendChild(p);
            }
        }

        // Save Section properties (Header, Footer, Page Layout)
        var sectPr = BuildSectionProperties(model, mainPart);
        // The section properties are appended after every block so that the body-level sectPr ends
        // up as the body's last child, which is where ParseSectionProperties looks for it on the
        // next load.
        body.AppendChild(sectPr);

        // Embed VBA project if present
        if (docType == WordprocessingDocumentType.MacroEnabledDocument)
        {
            // Only macro-enabled output receives the VBA project; for .docx and .dotx the model's
            // macro bytes and modules are not written.
            VbaProjectPartIO.Write(mainPart, model.RawVbaProjectBytes, model.VbaModules);
        }

        mainPart.Document.Save();
    }

    /// <summary>
    /// Layout comes from the given sectPr, while header and footer text come from the main part's
    /// parts. For that reason the header and footer sections run even when sectPr is null, and
    /// absent attributes leave the model's existing section values untouched.
    /// </summary>
    private static void ParseSectionProperties(SectionProperties? sectPr, MainDocumentPart mainPart, WordDocumentModel model)
    {
        if (sectPr != null)
        {
            // Page size and layout
            var pgSz = sectPr.GetFirstChild<PageSize>();
            if (pgSz != null)
            {
                // Page size is stored in twips, so dividing by 20 gives points: a width of 12240
                // gives 612 pt and a height of 15840 gives 792 pt.
                if (pgSz.Width != null) model.Section.PageWidthPt = pgSz.Width.Value / 20.0;
                if (pgSz.Height != null) model.Section.PageHeightPt = pgSz.Height.Value / 20.0;
                if (pgSz.Orient != null)
                {
                    // Orient keeps the raw attribute text so BuildSectionProperties can tell that
                    // an orientation was present, while IsLandscape is the boolean it uses to
                    // choose the value written.
                    model.Section.Orient = pgSz.Orient.InnerText;
                    model.Section.IsLandscape = pgSz.Orient.Value == PageOrientationValues.Landscape;
                }
            }

            // Margins
            var pgMar = sectPr.GetFirstChild<PageMargin>();
            if (pgMar != null)
            {
                // Margins use the same twip conversion: 1440 gives 72 pt and 1134 gives 56.7 pt.
                if (pgMar.Top != null) model.Section.MarginTopPt = pgMar.Top.Value / 20.0;
                if (pgMar.Bottom != null) model.Section.MarginBottomPt = pgMar.Bottom.Value / 20.0;
                if (pgMar.Left != null) model.Section.MarginLeftPt = pgMar.Left.Value / 20.0;
                if (pgMar.Right != null) model.Section.MarginRightPt = pgMar.Right.Value / 20.0;
            }
        }

        // Parse Header Text
        if (mainPart.HeaderParts != null && mainPart.HeaderParts.Any())
        {
            // Only the first header part in the package is read, whichever header type it serves.
            // The text of all its Text elements is joined with single spaces, so two Text elements
            // "Draft" and "Page" become "Draft Page".
            var headerPart = mainPart.HeaderParts.First();
            if (headerPart.Header != null)
            {
                model.Section.HeaderText = string.Join(" ", headerPart.Header.Descendants<Text>().Select(t => t.Text));
            }
        }

        // Parse Footer Text
        if (mainPart.FooterParts != null && mainPart.FooterParts.Any())
        {
            // The footer text is gathered the same way, from the first footer part only.
            var footerPart = mainPart.FooterParts.First();
            if (footerPart.Footer != null)
            {
                model.Section.FooterText = string.Join(" ", footerPart.Footer.Descendants<Text>().Select(t => t.Text));
            }
        }
    }

    /// <summary>
    /// Header and footer parts are created only for non-blank text, and their references are
    /// appended before pgSz and pgMar, the order the sectPr schema expects.
    /// </summary>
    private static SectionProperties BuildSectionProperties(WordDocumentModel model, MainDocumentPart mainPart)
    {
        var sectPr = new SectionProperties();

        // Header part
        if (!string.IsNullOrWhiteSpace(model.Section.HeaderText))
        {
            // Each save adds a new header part; the HeaderReference refers to it through the
            // relationship id GetIdOfPart returns.
            var headerPart = mainPart.AddNewPart<HeaderPart>();
            headerPart.Header = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = JustificationValues.Left }),
                    new Run(
                        new RunProperties(new Color { Val = "666666" }, new FontSize { Val = "18" }),
                        new Text(model.Section.HeaderText) { Space = SpaceProcessingModeValues.Preserve })
                )
            );

            sectPr.AppendChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerPart) });
        }

        // Footer part
        if (!string.IsNullOrWhiteSpace(model.Section.FooterText))
        {
            var footerPart = mainPart.AddNewPart<FooterPart>();
            footerPart.Footer = new Footer(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                    new Run(
                        new RunProperties(new Color { Val = "666666" }, new FontSize { Val = "18" }),
                        new Text(model.Section.FooterText) { Space = SpaceProcessingModeValues.Preserve })
                )
            );

            sectPr.AppendChild(new FooterReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(footerPart) });
        }

        // Page size
        var pgSz = new PageSize
        {
            Width = (uint)(model.Section.PageWidthPt * 20),
            Height = (uint)(model.Section.PageHeightPt * 20)
        };
        // An orientation is written only when the loaded document had one or the model is
        // landscape. A portrait document with no orient attribute is therefore saved without one.
        if (!string.IsNullOrEmpty(model.Section.Orient) || model.Section.IsLandscape)
        {
            pgSz.Orient = model.Section.IsLandscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait;
        }
        // Points are multiplied by 20 and truncated to whole twips, so 612 pt gives 12240 and 792
        // pt gives 15840.
        sectPr.AppendChild(pgSz);

        // Page margins
        var pgMar = new PageMargin
        {
            Top = (int)(model.Section.MarginTopPt * 20),
            Bottom = (int)(model.Section.MarginBottomPt * 20),
            Left = (uint)(model.Section.MarginLeftPt * 20),
            Right = (uint)(model.Section.MarginRightPt * 20)
        };
        // The SDK types Top and Bottom as signed and Left and Right as unsigned, hence the
        // different casts; the points-to-twips conversion is the same for all four.
        sectPr.AppendChild(pgMar);

        return sectPr;
    }

    /// <summary>
    /// The key begins with a NUL character, which cannot appear in XML text, so it can never match
    /// a style id read from the styles part. ResolveStyleChain uses it for paragraphs that name no
    /// style.
    /// </summary>
    private const string DefaultParagraphStyleKey = "\0defaultParagraph";

    /// <summary>
    /// Builds one ResolvedStyle per style id, holding only what that style sets itself plus its
    /// BasedOn id; inheritance is applied later by ResolveStyleChain. Lookups ignore case, and when
    /// an id repeats, the later definition replaces the earlier one.
    /// </summary>
    private static Dictionary<string, ResolvedStyle> BuildStylesMap(Styles? styles, OfficeThemePalette palette)
    {
        var map = new Dictionary<string, ResolvedStyle>(StringComparer.OrdinalIgnoreCase);
        if (styles == null) return map;

        foreach (var s in styles.Elements<Style>())
        {
            var styleId = s.StyleId?.Value;
            if (string.IsNullOrEmpty(styleId)) continue;

            var rs = new ResolvedStyle
            {
                BasedOn = s.BasedOn?.Val?.Value
            };

            // Extract paragraph properties
            ExtractParagraphPropsIntoStyle(s.StyleParagraphProperties, rs);

            // Extract run properties
            ExtractRunPropsIntoStyle(s.StyleRunProperties, rs, palette);

            map[styleId] = rs;
            // The paragraph style flagged as default is also stored under the sentinel key so
            // unstyled paragraphs inherit it. If several are flagged, the last one read wins.
            if (s.Default?.Value == true && s.Type?.Value == StyleValues.Paragraph) map[DefaultParagraphStyleKey] = rs;
        }

        return map;
    }

    /// <summary>
    /// Starts from built-in fallbacks (the theme's minor font, 10.5 pt, a fixed colour, 8 pt after
    /// and 1.15 line spacing) and overwrites them with the styles part's docDefaults when present.
    /// The result has no alignment, indents or spacing-before.
    /// </summary>
    private static ResolvedStyle BuildDocDefaults(Styles? styles, OfficeThemePalette palette)
    {
        var rs = new ResolvedStyle
        {
            FontFamily = palette.MinorFont,
            FontSizePt = 10.5,
            ColorHex = "000000",
            SpacingAfterPt = 8.0,
            LineSpacingMultiplier = 1.15
        };

        var defaults = styles?.GetFirstChild<DocDefaults>();
        if (defaults == null) return rs;

        // Run defaults
        var runDef = defaults.RunPropertiesDefault?.RunPropertiesBaseStyle;
        if (runDef != null)
        {
            // The East Asian font is preferred over the ASCII font when both are present, the same
            // preference ExtractRunPropsIntoStyle applies at style level.
            if (runDef.RunFonts?.EastAsia?.Value != null)
            {
                rs.FontFamily = runDef.RunFonts.EastAsia.Value;
            }
            else if (runDef.RunFonts?.Ascii?.Value != null)
            {
                rs.FontFamily = runDef.RunFonts.Ascii.Value;
            }

            // Sizes are in half-points: 21 gives 10.5 pt and 24 gives 12 pt. A value that does not
            // parse keeps the fallback size.
            if (runDef.FontSize?.Val?.Value != null && double.TryParse(runDef.FontSize.Val.Value, out var sz))
            {
                rs.FontSizePt = sz / 2.0;
            }
        }

        // Paragraph defaults
        var paraDef = defaults.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
        if (paraDef?.SpacingBetweenLines != null)
        {
            if (paraDef.SpacingBetweenLines.After != null && double.TryParse(paraDef.SpacingBetweenLines.After.Value, out var af))
            {
                rs.SpacingAfterPt = af / 20.0;
            }
            if (paraDef.SpacingBetweenLines.Line != null && double.TryParse(paraDef.SpacingBetweenLines.Line.Value, out var line))
            {
                // Line is read as 240ths of a line whatever the lineRule, so 276 gives 1.15 and
                // 360 gives 1.5.
                rs.LineSpacingMultiplier = line / 240.0;
            }
        }

        return rs;
    }

    /// <summary>
    /// Copies only the paragraph properties the style itself sets, leaving the rest null. This lets
    /// values from base styles survive the override loop in ResolveStyleChain.
    /// </summary>
    private static void ExtractParagraphPropsIntoStyle(StyleParagraphProperties? pPr, ResolvedStyle rs)
    {
        if (pPr == null) return;

        if (pPr.Justification?.Val?.Value != null)
        {
            rs.Alignment = ResolveAlignment(pPr.Justification.Val.Value);
        }

        if (pPr.SpacingBetweenLines != null)
        {
            // Spacing is in twips: before 240 gives 12 pt and after 160 gives 8 pt. Values that do
            // not parse leave the property null.
            if (pPr.SpacingBetweenLines.Before != null && double.TryParse(pPr.SpacingBetweenLines.Before.Value, out var b)) rs.SpacingBeforePt = b / 20.0;
            if (pPr.SpacingBetweenLines.After != null && double.TryParse(pPr.SpacingBetweenLines.After.Value, out var a)) rs.SpacingAfterPt = a / 20.0;
            if (pPr.SpacingBetweenLines.Line != null && double.TryParse(pPr.SpacingBetweenLines.Line.Value, out var l))
            {
                rs.LineSpacingMultiplier = l / 240.0;
            }
        }

        if (pPr.Indentation != null)
        {
            // Indents are also twips; left 720 gives 36 pt. Hanging and first-line are kept
            // separately, as the schema stores them.
            if (pPr.Indentation.Left != null && double.TryParse(pPr.Indentation.Left.Value, out var l)) rs.IndentLeftPt = l / 20.0;
            if (pPr.Indentation.Right != null && double.TryParse(pPr.Indentation.Right.Value, out var r)) rs.IndentRightPt = r / 20.0;
            if (pPr.Indentation.FirstLine != null && double.TryParse(pPr.Indentation.FirstLine.Value, out var f)) rs.IndentFirstLinePt = f / 20.0;
            if (pPr.Indentation.Hanging != null && double.TryParse(pPr.Indentation.Hanging.Value, out var h)) rs.IndentHangingPt = h / 20.0;
        }
    }

    /// <summary>
    /// Like the paragraph extractor, this fills only the run properties the style sets, so unset
    /// ones stay null and can be inherited.
    /// </summary>
    private static void ExtractRunPropsIntoStyle(StyleRunProperties? rPr, ResolvedStyle rs, OfficeThemePalette palette)
    {
        if (rPr == null) return;

        if (rPr.RunFonts?.EastAsia?.Value != null)
        {
            rs.FontFamily = rPr.RunFonts.EastAsia.Value;
        }
        else if (rPr.RunFonts?.Ascii?.Value != null)
        {
            rs.FontFamily = rPr.RunFonts.Ascii.Value;
        }

        if (rPr.FontSize?.Val?.Value != null && double.TryParse(rPr.FontSize.Val.Value, out var sz))
        {
            rs.FontSizePt = sz / 2.0;
        }

        if (rPr.Bold != null)
        {
            // A bare bold element with no val means on, hence the true default. An explicit false
            // is recorded as false, so a derived style can switch off bold it would otherwise
            // inherit.
            rs.Bold = rPr.Bold.Val?.Value ?? true;
        }
        if (rPr.Italic != null)
        {
            rs.Italic = rPr.Italic.Val?.Value ?? true;
        }
        if (rPr.Color != null)
        {
            // The colour may resolve to an empty string (auto with no theme colour).
            // ResolveStyleChain skips empty colours, so the inherited colour remains.
            rs.ColorHex = ResolveOpenXmlColor(rPr.Color, palette);
        }
    }

    /// <summary>
    /// Walks from the paragraph's style up through BasedOn ids, then applies the styles base-first
    /// over the document defaults, so the most derived style wins each property. Example: Heading1
    /// based on Normal gives [Heading1, Normal], reversed to [Normal, Heading1], so Heading1's 18
    /// pt replaces Normal's 11 pt. The walk stops at an unknown id, an empty BasedOn or an id
    /// already visited, so a cycle of styles cannot loop forever.
    /// </summary>
    private static ResolvedStyle ResolveStyleChain(string? styleId, Dictionary<string, ResolvedStyle> map, ResolvedStyle def)
    {
        var chain = new List<ResolvedStyle>();
        // With no style id, the walk starts from the sentinel key and so picks up the default
        // paragraph style, if one was flagged.
        var currentId = string.IsNullOrEmpty(styleId) ? DefaultParagraphStyleKey : styleId;
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (!string.IsNullOrEmpty(currentId) && visited.Add(currentId) && map.TryGetValue(currentId, out var style))
        {
            chain.Add(style);
            currentId = style.BasedOn;
        }

        // Reverse to apply base styles first
        chain.Reverse();

        // BuildDocDefaults always sets SpacingAfterPt and LineSpacingMultiplier, so those
        // fallbacks are not reached from LoadDocument. SpacingBeforePt starts null there and
        // becomes 0 here.
        var resolved = new ResolvedStyle
        {
            FontFamily = def.FontFamily,
            FontSizePt = def.FontSizePt,
            ColorHex = def.ColorHex,
            SpacingBeforePt = def.SpacingBeforePt ?? 0,
            SpacingAfterPt = def.SpacingAfterPt ?? 8.0,
            LineSpacingMultiplier = def.LineSpacingMultiplier ?? 1.15
        };

        foreach (var style in chain)
        {
            if (style.FontFamily != null) resolved.FontFamily = style.FontFamily;
            if (style.FontSizePt != null) resolved.FontSizePt = style.FontSizePt;
            if (style.Bold != null) resolved.Bold = style.Bold;
            if (style.Italic != null) resolved.Italic = style.Italic;
            if (!string.IsNullOrEmpty(style.ColorHex)) resolved.ColorHex = style.ColorHex;
            if (style.Alignment != null) resolved.Alignment = style.Alignment;
            if (style.SpacingBeforePt != null) resolved.SpacingBeforePt = style.SpacingBeforePt;
            if (style.SpacingAfterPt != null) resolved.SpacingAfterPt = style.SpacingAfterPt;
            if (style.LineSpacingMultiplier != null) resolved.LineSpacingMultiplier = style.LineSpacingMultiplier;
            if (style.IndentLeftPt != null) resolved.IndentLeftPt = style.IndentLeftPt;
            if (style.IndentRightPt != null) resolved.IndentRightPt = style.IndentRightPt;
            if (style.IndentFirstLinePt != null) resolved.IndentFirstLinePt = style.IndentFirstLinePt;
            if (style.IndentHangingPt != null) resolved.IndentHangingPt = style.IndentHangingPt;
        }

        return resolved;
    }

    /// <summary>
    /// Every property is nullable so that "not set by this style" can be told apart from an
    /// explicit 0 pt or false. That difference decides which values override in ResolveStyleChain.
    /// </summary>
    private sealed class ResolvedStyle
    {
        public string? BasedOn { get; set; }
        public string? FontFamily { get; set; }
        public double? FontSizePt { get; set; }
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public string? ColorHex { get; set; }
        public TextAlignmentKind? Alignment { get; set; }
        public double? SpacingBeforePt { get; set; }
        public double? SpacingAfterPt { get; set; }
        public double? LineSpacingMultiplier { get; set; }
        public double? IndentLeftPt { get; set; }
        public double? IndentRightPt { get; set; }
        public double? IndentFirstLinePt { get; set; }
        public double? IndentHangingPt { get; set; }
    }

    /// <summary>
    /// Reverses the WordArt paragraph SaveDocument writes: the preset comes from the style id
    /// suffix, the text from all Text descendants, and the font, colour and size from the first run
    /// only. A suffix that is not a known preset name leaves the preset at the enum's default
    /// value.
    /// </summary>
    private static WordWordArtModel ParseWordArt(Paragraph p, string styleId)
    {
        var presetStr = styleId.Substring("WordArt_".Length);
        Enum.TryParse<WordArtPresetKind>(presetStr, out var preset);

        var text = string.Join("", p.Descendants<Text>().Select(t => t.Text));
        var run = p.Elements<Run>().FirstOrDefault();

        // Colour, font and size fall back to fixed values when the first run lacks them. The size
        // is in half-points, so 72 gives 36 pt, while a missing or unparsable size gives 32 pt.
        string color = run?.RunProperties?.Color?.Val?.Value ?? "2563EB";
        string font = run?.RunProperties?.RunFonts?.EastAsia?.Value ?? run?.RunProperties?.RunFonts?.Ascii?.Value ?? "Yu Gothic UI";
        string? szStr = run?.RunProperties?.FontSize?.Val?.Value;
        double sz = 32.0;
        if (szStr != null && double.TryParse(szStr, out var sVal))
        {
            sz = sVal / 2.0;
        }

        // Alignment defaults to centred when no justification is set, unlike ordinary paragraphs,
        // which default to left.
        return new WordWordArtModel
        {
            Text = text,
            Preset = preset,
            FontFamily = font,
            FillColorHex = color,
            FontSizePt = sz,
            Alignment = p.ParagraphProperties?.Justification?.Val?.Value != null ? ResolveAlignment(p.ParagraphProperties.Justification.Val.Value) : TextAlignmentKind.Center
        };
    }

    /// <summary>
    /// Starts from the fully resolved paragraph style, lets the paragraph's direct properties
    /// override it, then turns each direct run, and each run inside a hyperlink, into WordRunModel
    /// entries. The resolved style serves as the run-level default.
    /// </summary>
    private WordParagraphModel ParseParagraph(
        Paragraph p,
        MainDocumentPart mainPart,
        Dictionary<string, ResolvedStyle> stylesMap,
        ResolvedStyle defaultStyle,
        OfficeThemePalette palette,
        Dictionary<int, int> numberingCounters)
    {
        var paraProps = p.ParagraphProperties;
        var styleId = paraProps?.ParagraphStyleId?.Val?.Value;
        var resolvedStyle = ResolveStyleChain(styleId, stylesMap, defaultStyle);

        var model = new WordParagraphModel
        {
            StyleId = styleId ?? string.Empty,
            Alignment = resolvedStyle.Alignment ?? TextAlignmentKind.Left,
            SpacingBeforePt = resolvedStyle.SpacingBeforePt ?? 0,
            SpacingAfterPt = resolvedStyle.SpacingAfterPt ?? 8.0,
            LineSpacingMultiplier = resolvedStyle.LineSpacingMultiplier ?? 1.15,
            IndentLeftPt = resolvedStyle.IndentLeftPt ?? 0,
            IndentRightPt = resolvedStyle.IndentRightPt ?? 0,
            IndentFirstLinePt = resolvedStyle.IndentFirstLinePt ?? 0,
            IndentHangingPt = resolvedStyle.IndentHangingPt ?? 0,
            HeadingLevel = DetectHeadingLevel(styleId)
        };

        if (paraProps != null)
        {
            if (paraProps.Justification?.Val?.Value != null)
            {
                model.Alignment = ResolveAlignment(paraProps.Justification.Val.Value);
            }

            // pageBreakBefore with no val, or with val true, sets the flag; an explicit false
            // leaves it unset.
            if (paraProps.PageBreakBefore != null && (paraProps.PageBreakBefore.Val == null || paraProps.PageBreakBefore.Val.Value))
            {
                model.PageBreakBefore = true;
            }

            // A fill of auto means no shading, so it is skipped and ShadingColorHex keeps its
            // model default.
            if (paraProps.Shading?.Fill?.Value != null && !paraProps.Shading.Fill.Value.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                model.ShadingColorHex = paraProps.Shading.Fill.Value;
            }

            if (paraProps.ParagraphBorders?.BottomBorder?.Color?.Value != null)
            {
                model.BottomBorderColorHex = paraProps.ParagraphBorders.BottomBorder.Color.Value;
            }

            // Direct indents replace the style's values one attribute at a time, so a paragraph
            // that sets only a first-line indent keeps the style's left indent.
            if (paraProps.Indentation != null)
            {
                if (paraProps.Indentation.Left != null && double.TryParse(paraProps.Indentation.Left.Value, out var l)) model.IndentLeftPt = l / 20.0;
                if (paraProps.Indentation.Right != null && double.TryParse(paraProps.Indentation.Right.Value, out var r)) model.IndentRightPt = r / 20.0;
                if (paraProps.Indentation.FirstLine != null && double.TryParse(paraProps.Indentation.FirstLine.Value, out var f)) model.IndentFirstLinePt = f / 20.0;
                if (paraProps.Indentation.Hanging != null && double.TryParse(paraProps.Indentation.Hanging.Value, out var h)) model.IndentHangingPt = h / 20.0;
            }

            if (paraProps.SpacingBetweenLines != null)
            {
                if (paraProps.SpacingBetweenLines.Before != null && double.TryParse(paraProps.SpacingBetweenLines.Before.Value, out var before))
                {
                    model.SpacingBeforePt = before / 20.0;
                }
                if (paraProps.SpacingBetweenLines.After != null && double.TryParse(paraProps.SpacingBetweenLines.After.Value, out var after))
                {
                    model.SpacingAfterPt = after / 20.0;
                }
                if (paraProps.SpacingBetweenLines.Line != null && double.TryParse(paraProps.SpacingBetweenLines.Line.Value, out var line))
                {
                    // With the exact rule, Line is in twips and is stored as points: 360 gives 18
                    // pt. Every other rule is read as a multiple of 240, so 360 gives 1.5.
                    // LineSpacingMultiplier therefore holds points or a multiplier depending on
                    // LineSpacingRule, and CreateParagraph reverses the conversion the same way.
                    if (paraProps.SpacingBetweenLines.LineRule?.Value == LineSpacingRuleValues.Exact)
                    {
                        model.LineSpacingRule = LineSpacingRuleKind.Exact;
                        model.LineSpacingMultiplier = line / 20.0;
                    }
                    else
                    {
                        model.LineSpacingMultiplier = line / 240.0;
                    }
                }
            }

            // Parse numbering
            if (paraProps.NumberingProperties != null)
            {
                // Any numbering reference marks the paragraph as a list item, numbered or
                // bulleted; the marker text is what tells them apart.
                model.IsBullet = true; // flagging as list item
                model.ListLevel = paraProps.NumberingProperties.NumberingLevelReference?.Val?.Value ?? 0;
                // Without an explicit level or numId, level 0 and list 1 are used.
                var numId = paraProps.NumberingProperties.NumberingId?.Val?.Value ?? 1;
                // ResolveListMarker advances the shared counters, so the order in which paragraphs
                // are parsed decides their numbers.
                model.ListMarkerText = ResolveListMarker(mainPart.NumberingDefinitionsPart?.Numbering, numId, model.ListLevel, numberingCounters);
                
                // Add indentation for list rendering if not specified
                if (model.IndentLeftPt <= 0)
                {
                    // List items without a positive direct or inherited left indent get 18 pt per
                    // level: level 0 gives 18 pt and level 2 gives 54 pt.
                    model.IndentLeftPt = (model.ListLevel + 1) * 18.0;
                }
            }
        }

        // Iterate elements inside paragraph (including Hyperlinks)
        foreach (var element in p.Elements())
        {
            if (element is Run run)
            {
                AddRunsFromOpenXmlRun(run, model.Runs, resolvedStyle, palette, string.Empty);
            }
            else if (element is Hyperlink link)
            {
                string url = string.Empty;
                if (link.Id?.Value != null)
                {
                    // The target comes from the main part's external hyperlink relationships. A
                    // hyperlink with no relationship id, or an id that is not found, gets an empty
                    // URL, so its runs are treated as ordinary text.
                    var rel = mainPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == link.Id.Value);
                    url = rel?.Uri?.ToString() ?? string.Empty;
                }

                foreach (var linkRun in link.Elements<Run>())
                {
                    AddRunsFromOpenXmlRun(linkRun, model.Runs, resolvedStyle, palette, url);
                }
            }
        }

        return model;
    }

    /// <summary>
    /// Computes one set of formatting per Open XML run, then emits one WordRunModel for each Text,
    /// tab or break child. A run holding text, a break and more text therefore becomes three
    /// entries.
    /// </summary>
    private static void AddRunsFromOpenXmlRun(Run run, List<WordRunModel> targetRuns, ResolvedStyle resolved, OfficeThemePalette palette, string hyperlinkUrl)
    {
        var rPr = run.RunProperties;

        // Resolve Fonts individually for East Asian and Ascii slots
        string baseFontFamily = resolved.FontFamily ?? "Yu Gothic UI";
        string asciiFontFamily = baseFontFamily;
        string eastAsiaFontFamily = baseFontFamily;

        // The ASCII font is taken first and the East Asian font second, so when both are present
        // the East Asian one becomes FontFamily. Each slot is also kept separately for
        // CreateParagraph.
        if (rPr?.RunFonts != null)
        {
            if (rPr.RunFonts.Ascii?.Value != null)
            {
                asciiFontFamily = rPr.RunFonts.Ascii.Value;
                baseFontFamily = asciiFontFamily;
            }
            if (rPr.RunFonts.EastAsia?.Value != null)
            {
                eastAsiaFontFamily = rPr.RunFonts.EastAsia.Value;
                baseFontFamily = eastAsiaFontFamily;
            }
        }

        // Direct run size overrides the resolved style size, again in half-points: 28 gives 14 pt.
        double fontSizePt = resolved.FontSizePt ?? 10.5;
        if (rPr != null)
        {
            if (rPr.FontSize?.Val?.Value != null && double.TryParse(rPr.FontSize.Val.Value, out var halfPts))
            {
                fontSizePt = halfPts / 2.0;
            }
        }

        string colorHex = resolved.ColorHex ?? "000000";
        // Hyperlink runs get a fixed link colour and a single underline by default, but an
        // explicit colour or underline on the run still overrides them.
        if (!string.IsNullOrEmpty(hyperlinkUrl))
        {
            colorHex = "0563C1";
        }
        if (rPr?.Color != null)
        {
            // An auto colour with no theme colour resolves to empty and is ignored, leaving the
            // inherited or link colour.
            var resolvedColor = ResolveOpenXmlColor(rPr.Color, palette);
            if (!string.IsNullOrEmpty(resolvedColor))
            {
                colorHex = resolvedColor;
            }
        }

        // Direct bold and italic beat the style; a bare element means on, and val false means off.
        // Strike has no style fallback, so it comes only from the run itself.
        bool isBold = rPr?.Bold != null ? (rPr.Bold.Val?.Value ?? true) : (resolved.Bold ?? false);
        bool isItalic = rPr?.Italic != null ? (rPr.Italic.Val?.Value ?? true) : (resolved.Italic ?? false);
        bool isStrike = rPr?.Strike != null ? (rPr.Strike.Val?.Value ?? true) : false;

        UnderlineKind underline = string.IsNullOrEmpty(hyperlinkUrl) ? UnderlineKind.None : UnderlineKind.Single;
        if (rPr?.Underline?.Val != null)
        {
            // Underline styles other than none and double, such as dotted or wave, are reduced to
            // single.
            underline = rPr.Underline.Val.Value == UnderlineValues.None ? UnderlineKind.None :
                        rPr.Underline.Val.Value == UnderlineValues.Double ? UnderlineKind.Double :
                        UnderlineKind.Single;
        }

        // The highlight is stored as whatever OfficeThemePalette returns for the named colour;
        // with no highlight it is an empty string.
        string highlight = rPr?.Highlight?.Val != null ? OfficeThemePalette.ResolveWordHighlightColor(rPr.Highlight.Val.InnerText) : string.Empty;

        VerticalScriptKind scriptKind = VerticalScriptKind.Normal;
        if (rPr?.VerticalTextAlignment?.Val != null)
        {
            if (rPr.VerticalTextAlignment.Val.Value == VerticalPositionValues.Superscript) scriptKind = VerticalScriptKind.Superscript;
            else if (rPr.VerticalTextAlignment.Val.Value == VerticalPositionValues.Subscript) scriptKind = VerticalScriptKind.Subscript;
        }

        foreach (var element in run.Elements())
        {
            if (element is Text t)
            {
                targetRuns.Add(new WordRunModel
                {
                    Text = t.Text,
                    FontFamily = baseFontFamily,
                    AsciiFontFamily = asciiFontFamily,
                    EastAsiaFontFamily = eastAsiaFontFamily,
                    FontSizePt = fontSizePt,
                    IsBold = isBold,
                    IsItalic = isItalic,
                    Underline = underline,
                    IsStrikeThrough = isStrike,
                    TextColorHex = colorHex,
                    HighlightColorHex = highlight,
                    VerticalScript = scriptKind,
                    HyperlinkUrl = hyperlinkUrl
                });
            }
            else if (element is TabChar)
            {
                // Tab and line-break entries carry only the base font and size, not bold, colour
                // or other formatting, and page-break entries carry no text or formatting at all.
                targetRuns.Add(new WordRunModel { IsTab = true, Text = "\t", FontFamily = baseFontFamily, FontSizePt = fontSizePt });
            }
            else if (element is Break br)
            {
                // Only breaks of type page become page breaks; column and text-wrapping breaks are
                // treated as line breaks.
                if (br.Type?.Value == BreakValues.Page)
                {
                    targetRuns.Add(new WordRunModel { IsPageBreak = true });
                }
                else
                {
                    targetRuns.Add(new WordRunModel { IsLineBreak = true, Text = "\n", FontFamily = baseFontFamily, FontSizePt = fontSizePt });
                }
            }
        }
    }

    /// <summary>
    /// Looks up the numbering format at the given level of numId's abstract definition. A bullet
    /// format, or any failed lookup (no numbering part, unknown numId, abstract or level), gives
    /// the bullet marker. Otherwise it advances the counter for this list and level and formats the
    /// number.
    /// </summary>
    private static string ResolveListMarker(Numbering? numbering, int numId, int level, Dictionary<int, int> counters)
    {
        string type = "bullet";
        if (numbering != null)
        {
            var instance = numbering.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
            var absId = instance?.AbstractNumId?.Val?.Value;
            if (absId != null)
            {
                var abs = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == absId);
                var lvl = abs?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == level);
                // InnerText gives the schema name of the format, such as lowerLetter, and
                // lower-casing it matches the strings FormatListNumber tests.
                type = lvl?.NumberingFormat?.Val?.InnerText?.ToLowerInvariant() ?? "bullet";
            }
        }

        if (type == "bullet")
        {
            return "• ";
        }

        // Counters are keyed by numId * 16 + level, so numId 3 at level 1 is key 49. Each call
        // increments its own key and removes all deeper levels of the same list, so a sublist
        // restarts after its parent advances. Example: levels 0, 1, 1, 0, 1 give 1, 1, 2, 2, 1.
        int key = numId * 16 + level;
        int value = counters.TryGetValue(key, out var v) ? v + 1 : 1;
        counters[key] = value;
        for (int deeper = level + 1; deeper < 16; deeper++) counters.Remove(numId * 16 + deeper);

        return $"{FormatListNumber(value, type)}. ";
    }

    /// <summary>
    /// Letter formats repeat the letter past 26: 1 gives A, 26 gives Z, 27 gives AA and 28 gives
    /// BB. Roman formats use greedy subtraction over the paired values, so 14 gives XIV and 1994
    /// gives MCMXCIV. Any other format, decimal included, gives plain digits.
    /// </summary>
    private static string FormatListNumber(int value, string type)
    {
        if (type == "lowerletter" || type == "upperletter")
        {
            string letters = new string((char)('A' + (value - 1) % 26), (value - 1) / 26 + 1);
            return type == "lowerletter" ? letters.ToLowerInvariant() : letters;
        }
        if (type == "lowerroman" || type == "upperroman")
        {
            var sb = new System.Text.StringBuilder();
            int[] nums = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] syms = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            int n = value;
            for (int i = 0; i < nums.Length; i++) while (n >= nums[i]) { sb.Append(syms[i]); n -= nums[i]; }
            return type == "lowerroman" ? sb.ToString().ToLowerInvariant() : sb.ToString();
        }
        return value.ToString();
    }

    /// <summary>
    /// The match is loose: any id containing "Heading" in any case together with the digit counts,
    /// so Heading2 and heading2Char both give level 2. The digits are tested from 1 upward.
    /// </summary>
    private static HeadingLevelKind DetectHeadingLevel(string? styleId)
    {
        if (string.IsNullOrEmpty(styleId)) return HeadingLevelKind.None;
        if (styleId.Contains("1") && styleId.Contains("Heading", StringComparison.OrdinalIgnoreCase)) return HeadingLevelKind.Heading1;
        if (styleId.Contains("2") && styleId.Contains("Heading", StringComparison.OrdinalIgnoreCase)) return HeadingLevelKind.Heading2;
        if (styleId.Contains("3") && styleId.Contains("Heading", StringComparison.OrdinalIgnoreCase)) return HeadingLevelKind.Heading3;
        return HeadingLevelKind.None;
    }

    /// <summary>
    /// An explicit RGB value wins over a theme colour. With auto or no value, the theme colour is
    /// used when present; otherwise the result is an empty string, which callers treat as not set.
    /// </summary>
    private static string ResolveOpenXmlColor(Color color, OfficeThemePalette palette)
    {
        if (color.Val?.Value != null && !color.Val.Value.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return OfficeThemePalette.NormalizeRgbHex(color.Val.Value);
        }

        if (color.ThemeColor != null)
        {
            return palette.ResolveSchemeName(color.ThemeColor.InnerText);
        }

        return string.Empty;
    }

    /// <summary>
    /// Handles both inline and anchored drawings. It returns an image model when the graphic holds
    /// a picture with an embedded blip, a shape model when it holds a wordprocessing shape, and
    /// null for anything else, such as charts or pictures whose blip has no embed id.
    /// </summary>
    private IWordBlockModel? ParseDrawing(Drawing drawing, MainDocumentPart mainPart, OfficeThemePalette palette)
    {
        var inline = drawing.GetFirstChild<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>();
        var anchor = drawing.GetFirstChild<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>();
        var node = inline ?? (OpenXmlElement?)anchor;
        if (node == null) return null;

        var graphicData = node.GetFirstChild<Graphic>()?.GetFirstChild<GraphicData>();
        if (graphicData == null) return null;

        // Sizes are in EMUs. A missing extent falls back to 1828800 EMU, which is 2 inches at
        // 914400 EMU per inch.
        long width = node.GetFirstChild<Extent>()?.Cx?.Value ?? 1828800;
        long height = node.GetFirstChild<Extent>()?.Cy?.Value ?? 1828800;

        // 1. Check for Image
        var picture = graphicData.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.Picture>();
        if (picture != null)
        {
            var blip = picture.GetFirstChild<DocumentFormat.OpenXml.Drawing.Pictures.BlipFill>()?.GetFirstChild<Blip>();
            if (blip?.Embed?.Value != null)
            {
                // The blip's relationship id locates the image part. Its whole stream is copied
                // into a byte array so the bytes outlive the package, which LoadDocument disposes.
                var imgPart = mainPart.GetPartById(blip.Embed.Value);
                using var stream = imgPart.GetStream();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);

                return new WordImageModel
                {
                    ImageData = ms.ToArray(),
                    ContentType = imgPart.ContentType,
                    WidthEmu = width,
                    HeightEmu = height
                };
            }
        }

        // 2. Check for Floating Shape (AutoShape)
        var wordprShape = graphicData.GetFirstChild<DocumentFormat.OpenXml.Office2010.Word.DrawingShape.WordprocessingShape>();
        if (wordprShape != null)
        {
            var spPr = wordprShape.GetFirstChild<DocumentFormat.OpenXml.Office2010.Word.DrawingShape.ShapeProperties>();
            // A shape with no preset geometry is treated as a rectangle, and any preset other than
            // the four mapped ones also becomes a rectangle.
            var presetGeom = spPr?.GetFirstChild<PresetGeometry>()?.Preset?.Value ?? ShapeTypeValues.Rectangle;

            var shapeType = ShapeTypeKind.Rectangle;
            if (presetGeom == ShapeTypeValues.Ellipse) shapeType = ShapeTypeKind.Ellipse;
            else if (presetGeom == ShapeTypeValues.RoundRectangle) shapeType = ShapeTypeKind.RoundedRectangle;
            else if (presetGeom == ShapeTypeValues.Triangle) shapeType = ShapeTypeKind.Triangle;
            else if (presetGeom == ShapeTypeValues.RightArrow) shapeType = ShapeTypeKind.RightArrow;

            // Extract fill color
            string fillHex = "FFFFFF";
            var solidFill = spPr?.GetFirstChild<SolidFill>();
            var rgbHex = solidFill?.GetFirstChild<RgbColorModelHex>()?.Val?.Value;
            var schemeColor = solidFill?.GetFirstChild<SchemeColor>()?.Val?.InnerText;
            // An RGB fill wins over a scheme colour, and a shape with no solid fill keeps the
            // default fill.
            if (!string.IsNullOrEmpty(rgbHex)) fillHex = rgbHex;
            else if (!string.IsNullOrEmpty(schemeColor)) fillHex = palette.ResolveSchemeName(schemeColor);

            // Extract outline
            string outlineHex = "000000";
            double outlineWidth = 1.0;
            var ln = spPr?.GetFirstChild<Outline>();
            if (ln != null)
            {
                // Only the outline's RGB colour is read. Its width is converted from EMUs at 12700
                // per point, so 25400 gives 2 pt and 9525 gives 0.75 pt.
                if (ln.Width != null) outlineWidth = ln.Width.Value / 12700.0;
                var lnFill = ln.GetFirstChild<SolidFill>()?.GetFirstChild<RgbColorModelHex>()?.Val?.Value;
                if (!string.IsNullOrEmpty(lnFill)) outlineHex = lnFill;
            }

            // Extract text
            string text = string.Join("\n", wordprShape.Descendants<Text>().Select(t => t.Text));

            // IsFloating records whether the drawing came from an anchor rather than an inline
            // element.
            return new WordShapeModel
            {
                ShapeType = shapeType,
                WidthEmu = width,
                HeightEmu = height,
                FillColorHex = fillHex,
                OutlineColorHex = outlineHex,
                OutlineWidthPt = outlineWidth,
                Text = text,
                IsFloating = anchor != null
            };
        }

        return null;
    }

    /// <summary>
    /// Writes paragraph properties in a fixed order (style, page break, shading, spacing,
    /// indentation, justification), which follows the element order the schema expects. It then
    /// adds an optional list marker run and one Open XML run per WordRunModel.
    /// </summary>
    private Paragraph CreateParagraph(WordParagraphModel model, MainDocumentPart mainPart)
    {
        var p = new Paragraph();
        var props = new ParagraphProperties();

        // 見出しはリボンが HeadingLevel だけを変えるので、それをスタイルにする（見出しを外せば見出しスタイルも外す）
        string styleId = model.HeadingLevel != HeadingLevelKind.None ? "Heading" + (int)model.HeadingLevel
            : DetectHeadingLevel(model.StyleId) != HeadingLevelKind.None ? string.Empty : model.StyleId;
        // Example: HeadingLevel 2 writes Heading2. A model with no heading level but a StyleId of
        // Heading1 writes no style, and any other StyleId, such as Title, is kept as it is.
        if (!string.IsNullOrEmpty(styleId))
        {
            props.AppendChild(new ParagraphStyleId { Val = styleId });
        }

        if (model.PageBreakBefore)
        {
            props.AppendChild(new PageBreakBefore());
        }

        if (!string.IsNullOrEmpty(model.ShadingColorHex))
        {
            // Shading is written with the clear pattern, so only the fill colour shows.
            props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = model.ShadingColorHex.Replace("#", "") });
        }

        // Spacing
        var spacing = new SpacingBetweenLines();
        bool hasSpacing = false;
        // Spacing before is written only when positive, but spacing after is written whenever it
        // is non-negative, so an explicit 0 after is kept and overrides the style's after spacing.
        // Points times 20 give twips: 8 pt gives 160.
        if (model.SpacingBeforePt > 0)
        {
            spacing.Before = ((uint)(model.SpacingBeforePt * 20)).ToString();
            hasSpacing = true;
        }
        if (model.SpacingAfterPt >= 0)
        {
            spacing.After = ((uint)(model.SpacingAfterPt * 20)).ToString();
            hasSpacing = true;
        }
        // The stored value is converted back according to the rule ParseParagraph used: exact 18
        // pt becomes 360 twips, and an auto multiplier of 1.5 becomes 360 as well. A non-positive
        // value writes no line setting.
        if (model.LineSpacingMultiplier > 0)
        {
            spacing.Line = model.LineSpacingRule == LineSpacingRuleKind.Exact
                ? ((int)(model.LineSpacingMultiplier * 20)).ToString()
                : ((int)(model.LineSpacingMultiplier * 240)).ToString();
            spacing.LineRule = model.LineSpacingRule == LineSpacingRuleKind.Exact
                ? LineSpacingRuleValues.Exact
                : LineSpacingRuleValues.Auto;
            hasSpacing = true;
        }
        if (hasSpacing)
        {
            props.AppendChild(spacing);
        }

        // Indentation
        var indent = new Indentation();
        bool hasIndent = false;
        // Only positive indents are written, each truncated to whole twips: 18 pt gives 360 and
        // 0.6 pt gives 12.
        if (model.IndentLeftPt > 0)
        {
            indent.Left = ((int)(model.IndentLeftPt * 20)).ToString();
            hasIndent = true;
        }
        if (model.IndentRightPt > 0)
        {
            indent.Right = ((int)(model.IndentRightPt * 20)).ToString();
            hasIndent = true;
        }
        if (model.IndentFirstLinePt > 0)
        {
            indent.FirstLine = ((int)(model.IndentFirstLinePt * 20)).ToString();
            hasIndent = true;
        }
        if (model.IndentHangingPt > 0)
        {
            indent.Hanging = ((int)(model.IndentHangingPt * 20)).ToString();
            hasIndent = true;
        }
        if (hasIndent)
        {
            props.AppendChild(indent);
        }

        // Justification is always written, even for left, so the paragraph does not take its
        // alignment from its style.
        props.AppendChild(new Justification { Val = ConvertAlignment(model.Alignment) });
        p.AppendChild(props);

        // Markers for bullets
        if (model.IsBullet && !string.IsNullOrEmpty(model.ListMarkerText) && !model.FullText.StartsWith(model.ListMarkerText, StringComparison.Ordinal))
        {
            p.AppendChild(new Run(new Text(model.ListMarkerText) { Space = SpaceProcessingModeValues.Preserve }));
        }

        // Write runs
        foreach (var rm in model.Runs)
        {
            var run = new Run();
            var rp = new RunProperties();

            // Separate ASCII and East Asian fonts are written when either is known, with HighAnsi
            // copying the ASCII font. FontFamily alone is used only when neither slot is set, and
            // then it fills all three slots.
            if (!string.IsNullOrEmpty(rm.AsciiFontFamily) || !string.IsNullOrEmpty(rm.EastAsiaFontFamily))
            {
                var rf = new RunFonts();
                if (!string.IsNullOrEmpty(rm.AsciiFontFamily))
                {
                    rf.Ascii = rm.AsciiFontFamily;
                    rf.HighAnsi = rm.AsciiFontFamily;
                }
                if (!string.IsNullOrEmpty(rm.EastAsiaFontFamily))
                {
                    rf.EastAsia = rm.EastAsiaFontFamily;
                }
                rp.AppendChild(rf);
            }
            else if (!string.IsNullOrEmpty(rm.FontFamily))
            {
                rp.AppendChild(new RunFonts { Ascii = rm.FontFamily, HighAnsi = rm.FontFamily, EastAsia = rm.FontFamily });
            }
            if (rm.IsBold) rp.AppendChild(new Bold());
            if (rm.IsItalic) rp.AppendChild(new Italic());
            if (rm.IsStrikeThrough) rp.AppendChild(new Strike());
            if (!string.IsNullOrEmpty(rm.TextColorHex)) rp.AppendChild(new Color { Val = rm.TextColorHex.Replace("#", "") });
            // The size is written in half-points and truncated, so 10.5 pt gives 21 and 10.75 pt
            // also gives 21.
            if (rm.FontSizePt > 0) rp.AppendChild(new FontSize { Val = ((int)(rm.FontSizePt * 2)).ToString() });
            // A highlight is written only when ToWordHighlightName maps the stored value to a
            // non-empty name.
            if (OfficeThemePalette.ToWordHighlightName(rm.HighlightColorHex) is { Length: > 0 } highlightName)
                rp.AppendChild(new Highlight { Val = new HighlightColorValues(highlightName) });

            if (rm.Underline != UnderlineKind.None)
            {
                rp.AppendChild(new Underline { Val = rm.Underline == UnderlineKind.Double ? UnderlineValues.Double : UnderlineValues.Single });
            }

            if (rm.VerticalScript != VerticalScriptKind.Normal)
            {
                rp.AppendChild(new VerticalTextAlignment { Val = rm.VerticalScript == VerticalScriptKind.Superscript ? VerticalPositionValues.Superscript : VerticalPositionValues.Subscript });
            }

            run.AppendChild(rp);

            // Each run gets exactly one content child (page break, line break, tab or text, in
            // that priority), mirroring the one-entry-per-child split done on load.
            if (rm.IsPageBreak)
            {
                run.AppendChild(new Break { Type = BreakValues.Page });
            }
            else if (rm.IsLineBreak)
            {
                run.AppendChild(new Break());
            }
            else if (rm.IsTab)
            {
                run.AppendChild(new TabChar());
            }
            else
            {
                run.AppendChild(new Text(rm.Text) { Space = SpaceProcessingModeValues.Preserve });
            }

            // Each hyperlinked run gets its own external relationship and its own Hyperlink
            // wrapper, so a link spread over three runs is saved as three adjacent links. A URL
            // that is not absolute is written as a plain run.
            if (!string.IsNullOrEmpty(rm.HyperlinkUrl) && Uri.TryCreate(rm.HyperlinkUrl, UriKind.Absolute, out var uri))
            {
                var rel = mainPart.AddHyperlinkRelationship(uri, true);
                p.AppendChild(new Hyperlink(run) { Id = rel.Id });
            }
            else
            {
                p.AppendChild(run);
            }
        }

        return p;
    }

    /// <summary>
    /// Reads the grid column widths, then for each row its height, and for each cell its span,
    /// vertical-merge state, shading and width. Each cell's paragraphs go through ParseParagraph,
    /// with the same style resolution as body text.
    /// </summary>
    private WordTableModel ParseTable(
        Table table,
        MainDocumentPart mainPart,
        Dictionary<string, ResolvedStyle> stylesMap,
        ResolvedStyle defaultStyle,
        OfficeThemePalette palette)
    {
        var model = new WordTableModel();

        // Extract grid widths
        var grid = table.GetFirstChild<TableGrid>();
        if (grid != null)
        {
            foreach (var gc in grid.Elements<GridColumn>())
            {
                if (gc.Width != null && double.TryParse(gc.Width.Value, out var w))
                {
                    // Grid widths are in twips, so 4680 gives 234 pt. Columns whose width is
                    // absent or does not parse are skipped, so ColumnWidthsPt can hold fewer
                    // entries than the grid.
                    model.ColumnWidthsPt.Add(w / 20.0);
                }
            }
        }

        // One counter set serves the whole table, so numbered lists continue across the cells and
        // rows of this table but start fresh for each table.
        var numberingCounters = new Dictionary<int, int>();

        foreach (var row in table.Elements<TableRow>())
        {
            var cells = new List<WordTableCellModel>();

            // Extract row height
            double rowHeightPt = 0;
            var rowHeightProp = row.TableRowProperties?.GetFirstChild<TableRowHeight>();
            if (rowHeightProp?.Val != null)
            {
                // A value is added for every row, with 0 meaning no height was given, so
                // RowHeightsPt stays index-aligned with Rows.
                rowHeightPt = rowHeightProp.Val.Value / 20.0;
            }
            model.RowHeightsPt.Add(rowHeightPt);

            foreach (var cell in row.Elements<TableCell>())
            {
                var cellProps = cell.TableCellProperties;
                int colSpan = cellProps?.GridSpan?.Val?.Value ?? 1;
                // A vMerge with no val, or with val continue, marks a cell covered by the cell
                // above; a restart cell is not a continuation.
                bool isMerged = cellProps?.VerticalMerge != null && (cellProps.VerticalMerge.Val == null || cellProps.VerticalMerge.Val.Value == MergedCellValues.Continue);
                
                // Cells without shading record a default background, which CreateTable leaves out
                // again on save.
                string bgHex = "FFFFFF";
                if (cellProps != null)
                {
                    if (cellProps.Shading?.Fill?.Value != null && !cellProps.Shading.Fill.Value.Equals("auto", StringComparison.OrdinalIgnoreCase))
                    {
                        bgHex = cellProps.Shading.Fill.Value;
                    }
                }

                // Extract cell width
                double cellWidthPt = 0;
                if (cellProps?.TableCellWidth?.Width != null && double.TryParse(cellProps.TableCellWidth.Width.Value, out var w))
                {
                    cellWidthPt = w / 20.0;
                }

                var wordCell = new WordTableCellModel
                {
                    BackgroundColorHex = bgHex,
                    ColSpan = colSpan,
                    IsMergedContinuation = isMerged,
                    WidthPt = cellWidthPt
                };

                foreach (var p in cell.Elements<Paragraph>())
                {
                    var pModel = ParseParagraph(p, mainPart, stylesMap, defaultStyle, palette, numberingCounters);
                    wordCell.Paragraphs.Add(pModel);
                }
                // IsBold is taken from the first paragraph only. On save it matters only for cells
                // that have no paragraphs.
                if (wordCell.Paragraphs.Count > 0)
                {
                    // If the first paragraph has a bold run, mark cell as bold
                    if (wordCell.Paragraphs[0].Runs.Any(r => r.IsBold)) wordCell.IsBold = true;
                }

                cells.Add(wordCell);
            }

            model.Rows.Add(cells);
        }

        model.RowCount = model.Rows.Count;
        // ColumnCount is the widest row counting spans, with spans below 1 counted as 1: rows
        // spanning 1+2 and 1+1+1 both give 3.
        model.ColumnCount = model.Rows.Count > 0 ? model.Rows.Max(r => r.Sum(c => Math.Max(1, c.ColSpan))) : 0;

        return model;
    }

    /// <summary>
    /// Writes a table with fixed light borders and automatic width, then a grid, then rows whose
    /// cells carry width, span, vertical merge and shading. Merge restarts are worked out from the
    /// row below rather than stored in the model.
    /// </summary>
    private Table CreateTable(WordTableModel model, MainDocumentPart mainPart, double textWidthPt)
    {
        var table = new Table();

        var props = new TableProperties(
            new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" }
            )
        );

        table.AppendChild(props);

        // w:tblGrid は必須。列幅が無ければ一番多いセルの行の列数で本文幅を等分する（レイアウトと同じ）
        var widths = model.ColumnWidthsPt.ToList();
        if (widths.Count == 0)
        {
            // Example: with no stored widths, a widest row spanning 4 columns and 451.3 pt of text
            // width, four grid columns of 112.825 pt are written as 2256 twips each.
            // DefaultIfEmpty and Math.Max keep a table with no rows at one column.
            int columns = Math.Max(1, model.Rows.Select(r => r.Sum(c => Math.Max(1, c.ColSpan))).DefaultIfEmpty(0).Max());
            widths.AddRange(Enumerable.Repeat(textWidthPt / columns, columns));
        }
        var grid = new TableGrid();
        foreach (var w in widths)
        {
            grid.AppendChild(new GridColumn { Width = ((int)(w * 20)).ToString() });
        }
        table.AppendChild(grid);

        int rowIndex = 0;
        foreach (var row in model.Rows)
        {
            var tr = new TableRow();
            // The next row is looked up before rowIndex advances, so it is the row after the
            // current one, or null for the last row.
            var nextRow = model.Rows.ElementAtOrDefault(rowIndex + 1);
            rowIndex++;
            // gridCol is the grid column where the current cell starts and advances by its span,
            // so merges are matched by grid position rather than by cell index.
            int gridCol = 0;
            foreach (var cell in row)
            {
                var tc = new TableCell();
                var tcProps = new TableCellProperties();

                if (cell.WidthPt > 0)
                {
                    tcProps.AppendChild(new TableCellWidth { Width = ((int)(cell.WidthPt * 20)).ToString(), Type = TableWidthUnitValues.Dxa });
                }

                if (cell.ColSpan > 1)
                {
                    tcProps.AppendChild(new GridSpan { Val = cell.ColSpan });
                }
                // A continuation cell writes a bare vMerge. A non-continuation cell that sits
                // directly above a continuation starting at the same grid column becomes the
                // restart, so the model only needs IsMergedContinuation set on the lower cells.
                if (cell.IsMergedContinuation)
                {
                    tcProps.AppendChild(new VerticalMerge());
                }
                else if (nextRow != null && IsContinuationAt(nextRow, gridCol))
                {
                    tcProps.AppendChild(new VerticalMerge { Val = MergedCellValues.Restart });
                }
                // Empty or FFFFFF backgrounds are written without shading, matching the default
                // ParseTable records.
                if (!string.IsNullOrEmpty(cell.BackgroundColorHex) && !cell.BackgroundColorHex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase))
                {
                    tcProps.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = cell.BackgroundColorHex.Replace("#", "") });
                }
                tc.AppendChild(tcProps);

                // A table cell must contain at least one paragraph, so a cell with none gets one
                // built from cell.Text, with bold either on or explicitly off. Otherwise each
                // stored paragraph goes through CreateParagraph.
                if (cell.Paragraphs.Count > 0)
                {
                    foreach (var p in cell.Paragraphs)
                    {
                        tc.AppendChild(CreateParagraph(p, mainPart));
                    }
                }
                else
                {
                    var fallbackRun = new Run(
                        new RunProperties(cell.IsBold ? new Bold() : new Bold { Val = false }),
                        new Text(cell.Text) { Space = SpaceProcessingModeValues.Preserve }
                    );
                    var fallbackP = new Paragraph(fallbackRun);
                    tc.AppendChild(fallbackP);
                }
                tr.AppendChild(tc);
                // Spans below 1 advance the grid position by one, the same rule ColumnCount and
                // IsContinuationAt use.
                gridCol += Math.Max(1, cell.ColSpan);
            }
            table.AppendChild(tr);
        }

        return table;
    }

    /// <summary>
    /// Walks the row, summing spans, to find a cell that starts exactly at gridCol. It returns
    /// false when gridCol falls inside a spanning cell or past the row's end. Example: spans [1, 2,
    /// 1] with gridCol 3 returns the third cell's flag, while gridCol 2 returns false because the
    /// second cell covers columns 1 to 2.
    /// </summary>
    private static bool IsContinuationAt(IEnumerable<WordTableCellModel> row, int gridCol)
    {
        int col = 0;
        foreach (var cell in row)
        {
            if (col == gridCol) return cell.IsMergedContinuation;
            col += Math.Max(1, cell.ColSpan);
            if (col > gridCol) return false;
        }
        return false;
    }

    private static void EnsureStyleDefinitionsPart(MainDocumentPart mainPart)
    {
        if (mainPart.StyleDefinitionsPart != null) return;

        var defPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        defPart.Styles = new Styles(
            new Style(
                new StyleName { Val = "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(new SpacingBetweenLines { After = "160", Line = "276", LineRule = LineSpacingRuleValues.Auto }),
                new StyleRunProperties(new RunFonts { Ascii = "Calibri", EastAsia = "Yu Gothic UI" }, new FontSize { Val = "22" })
            )
            { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },

            new Style(
                new StyleName { Val = "heading 1" },
                new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new SpacingBetweenLines { Before = "240", After = "120" }),
                new StyleRunProperties(new Bold(), new Color { Val = "2B579A" }, new FontSize { Val = "36" })
            )
            { Type = StyleValues.Paragraph, StyleId = "Heading1" },

            new Style(
                new StyleName { Val = "heading 2" },
                new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new SpacingBetweenLines { Before = "160", After = "80" }),
                new StyleRunProperties(new Bold(), new Color { Val = "2B579A" }, new FontSize { Val = "28" })
            )
            { Type = StyleValues.Paragraph, StyleId = "Heading2" },

            new Style(
                new StyleName { Val = "heading 3" },
                new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new SpacingBetweenLines { Before = "80", After = "40" }),
                new StyleRunProperties(new Bold(), new Color { Val = "1F497D" }, new FontSize { Val = "24" })
            )
            { Type = StyleValues.Paragraph, StyleId = "Heading3" },

            new Style(
                new StyleName { Val = "Title" },
                new BasedOn { Val = "Normal" },
                new StyleParagraphProperties(new SpacingBetweenLines { Before = "240", After = "240" }),
                new StyleRunProperties(new Bold(), new Color { Val = "1F497D" }, new FontSize { Val = "48" })
            )
            { Type = StyleValues.Paragraph, StyleId = "Title" }
        );
    }

    /// <summary>
    /// Images without bytes are skipped. A content type containing jpeg or jpg is stored as
    /// image/jpeg and any other type as image/png. Each image is wrapped in its own paragraph
    /// holding one inline drawing.
    /// </summary>
    private void AppendImage(MainDocumentPart mainPart, Body body, WordImageModel img, uint id)
    {
        if (img.ImageData == null || img.ImageData.Length == 0) return;

        string contentType = img.ContentType.Contains("jpeg") || img.ContentType.Contains("jpg") ? "image/jpeg" : "image/png";
        var imgPart = mainPart.AddImagePart(contentType);
        using (var ms = new MemoryStream(img.ImageData))
        {
            imgPart.FeedData(ms);
        }

        // This relationship id is what the drawing's blip embeds, linking the picture to the bytes
        // just fed into the part.
        string relId = mainPart.GetIdOfPart(imgPart);
        body.AppendChild(new Paragraph(new Run(CreateDrawing(relId, img.WidthEmu, img.HeightEmu, id))));
    }

    /// <summary>
    /// Writes a shape as a plain paragraph with a bottom border in the outline colour, and the
    /// shape's text in its text colour and half-point size. An empty text shows the shape type name
    /// in brackets, such as [Ellipse].
    /// </summary>
    private static void AppendShape(Body body, WordShapeModel shp, uint id)
    {
        var props = new ParagraphProperties(
            new ParagraphBorders(
                new BottomBorder { Val = BorderValues.Single, Size = 6, Color = shp.OutlineColorHex.Replace("#", "") }
            )
        );
        var p = new Paragraph(props);

        var rp = new RunProperties(new Color { Val = shp.TextColorHex.Replace("#", "") }, new FontSize { Val = ((int)(shp.FontSizePt * 2)).ToString() });
        var run = new Run(rp, new Text(string.IsNullOrEmpty(shp.Text) ? $"[{shp.ShapeType}]" : shp.Text) { Space = SpaceProcessingModeValues.Preserve });
        p.AppendChild(run);

        body.AppendChild(p);
    }

    /// <summary>
    /// Builds an inline picture whose Extent and transform Extents share the same EMU size, whose
    /// DocProperties and picture properties share the same id, and whose aspect ratio is locked.
    /// The graphicData URI names the DrawingML picture namespace, which tells readers the content
    /// is a picture.
    /// </summary>
    private static Drawing CreateDrawing(string relId, long cx, long cy, uint id)
    {
        return new Drawing(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = (UInt32Value)id, Name = $"Picture {id}" },
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(new GraphicFrameLocks { NoChangeAspect = true }),
                new DocumentFormat.OpenXml.Drawing.Graphic(
                    new DocumentFormat.OpenXml.Drawing.GraphicData(
                        new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = (UInt32Value)id, Name = $"Image {id}" },
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()
                            ),
                            new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                new Blip { Embed = relId },
                                new DocumentFormat.OpenXml.Drawing.Stretch(new FillRectangle())
                            ),
                            new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                new DocumentFormat.OpenXml.Drawing.Transform2D(
                                    new Offset { X = 0L, Y = 0L },
                                    new Extents { Cx = cx, Cy = cy }
                                ),
                                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new AdjustValueList()) { Preset = ShapeTypeValues.Rectangle }
                            )
                        )
                    )
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
                )
            )
        );
    }

    /// <summary>
    /// Center, right and both map to their kinds; any other value, null included, maps to Left.
    /// </summary>
    private static TextAlignmentKind ResolveAlignment(JustificationValues? val)
    {
        if (val == JustificationValues.Center) return TextAlignmentKind.Center;
        if (val == JustificationValues.Right) return TextAlignmentKind.Right;
        if (val == JustificationValues.Both) return TextAlignmentKind.Justify;
        return TextAlignmentKind.Left;
    }

    /// <summary>
    /// Reverses ResolveAlignment for the four kinds, writing Justify as both. Values that
    /// ResolveAlignment folded into Left are saved as left.
    /// </summary>
    private static JustificationValues ConvertAlignment(TextAlignmentKind kind)
    {
        return kind switch
        {
            TextAlignmentKind.Center => JustificationValues.Center,
            TextAlignmentKind.Right => JustificationValues.Right,
            TextAlignmentKind.Justify => JustificationValues.Both,
            _ => JustificationValues.Left
        };
    }
}
