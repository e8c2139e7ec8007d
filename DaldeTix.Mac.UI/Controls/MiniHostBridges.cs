/*
 * Answers JSON remote calls from add-ins against three in-app editors, with one bridge class per
 * host that reads or changes a word-processing document, a spreadsheet workbook or a slide
 * presentation. Each bridge holds getter delegates instead of model references, so every call
 * works on whatever model and selection those delegates return at that moment. HandleRpcAsync
 * switches on the method name, reads optional properties from the args element, and returns an
 * anonymous object wrapped in an already completed task. Calls that change a model invoke the
 * bridge's onMutated callback after the change, and unrecognized method names get a success reply
 * without touching anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DaldeTix.Core.Addins;
using DaldeTix.Core.Excel;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.Word;

namespace DaldeTix.Mac.UI.Controls;

public sealed class WordAddinBridge : IOfficeAddinBridge
{
    /// <summary>
    /// These delegates are invoked on each call rather than once, so the bridge follows document
    /// swaps and cursor moves made after construction.
    /// </summary>
    private readonly Func<WordDocumentModel> _docGetter;
    private readonly Func<int> _activeBlockGetter;
    private readonly Action _onMutated;

    public OfficeHostKind HostKind => OfficeHostKind.Word;

    public WordAddinBridge(Func<WordDocumentModel> docGetter, Func<int> activeBlockGetter, Action onMutated)
    {
        _docGetter = docGetter;
        _activeBlockGetter = activeBlockGetter;
        _onMutated = onMutated;
    }

    public Task<object?> HandleRpcAsync(string method, JsonElement args)
    {
        var doc = _docGetter();
        switch (method)
        {
            case "word.getDocumentData":
                // scope が selection かどうかを判定
                bool wantsSelection = args.TryGetProperty("scope", out var s) && s.GetString() == "selection";
                // The active block index is looked up only for selection scope; a missing or
                // different scope passes null to ConvertDocument.
                int? activeIndex = wantsSelection ? _activeBlockGetter() : null;
                var opts = new WordPressCopyOptions
                {
                    ShiftHeadingsToH2 = false,
                    RemoveEmptyBlocks = false,
                    Format = WordPressOutputFormat.HtmlAndText
                };

                var converted = WordPressCopyService.ConvertDocument(doc, opts, activeIndex);

                // ラッパー用段落構造
                var targetParagraphs = (wantsSelection && activeIndex.HasValue &&
                    activeIndex.Value >= 0 && activeIndex.Value < doc.Blocks.Count &&
                    doc.Blocks[activeIndex.Value] is WordParagraphModel pitem)
                    ? new[] { pitem }
                    : doc.Paragraphs.AsEnumerable();

                // targetParagraphs holds just the active block when it is an in-range paragraph;
                // if the index is out of range or points at a non-paragraph block, it falls back
                // to every paragraph, so a selection request can still return the whole document's
                // paragraphs.
                var paragraphs = targetParagraphs
                    .Select(p => new
                    {
                        text = p.FullText,
                        style = string.IsNullOrEmpty(p.StyleId) ? p.HeadingLevel.ToString() : p.StyleId,
                        heading_level = p.HeadingLevel.ToString(),
                        outline_level = p.HeadingLevel == HeadingLevelKind.H1 ? 1 :
                                        p.HeadingLevel == HeadingLevelKind.H2 ? 2 :
                                        p.HeadingLevel == HeadingLevelKind.H3 ? 3 : 9,
                        alignment = p.Alignment.ToString(),
                        is_bullet = p.IsBullet,
                        font_size = p.Runs.FirstOrDefault()?.FontSizePt ?? 11.0,
                        bold = p.Runs.FirstOrDefault()?.IsBold == true
                    }).ToList();

                // In each paragraph entry, style falls back to the heading level name when StyleId
                // is empty, outline_level maps H1 to H3 onto 1 to 3 and any other level to 9, and
                // font_size and bold come from the first run only, giving 11.0 and false for a
                // paragraph with no runs.
                return Task.FromResult<object?>(new
                {
                    html = converted.HtmlContent ?? string.Empty,
                    text = converted.PlainContent,
                    paragraphs
                });

            case "word.insertText":
                // A missing or null text property yields an empty string, so an empty paragraph is
                // appended.
                string inText = args.TryGetProperty("text", out var t) ? t.GetString() ?? string.Empty : string.Empty;
                // 簡略的にドキュメント末尾へ挿入
                var newPara = new WordParagraphModel();
                newPara.Runs.Add(new WordRunModel { Text = inText, FontFamily = "Hiragino Sans", FontSizePt = 11 });
                // The paragraph goes into both Paragraphs and Blocks so the two collections stay
                // in step, because getDocumentData reads Paragraphs for whole-document output and
                // Blocks for the selection index.
                doc.Paragraphs.Add(newPara);
                doc.Blocks.Add(newPara);
                _onMutated();
                return Task.FromResult<object?>(new { success = true });

            case "word.replaceSelection":
                string replVal = args.TryGetProperty("text", out var r) ? r.GetString() ?? string.Empty : string.Empty;
                // Only a paragraph block at the active index is rewritten, and all its runs are
                // replaced by one run with the new text, so earlier per-run formatting is dropped.
                // An out-of-range index or a non-paragraph block leaves the document untouched and
                // skips onMutated, yet the reply still reports success.
                int actIndex = _activeBlockGetter();
                if (actIndex >= 0 && actIndex < doc.Blocks.Count && doc.Blocks[actIndex] is WordParagraphModel p)
                {
                    p.Runs.Clear();
                    p.Runs.Add(new WordRunModel { Text = replVal, FontFamily = "Hiragino Sans", FontSizePt = 11 });
                    _onMutated();
                }
                return Task.FromResult<object?>(new { success = true });

            default:
                return Task.FromResult<object?>(new { success = true });
        }
    }
}

public sealed class ExcelAddinBridge : IOfficeAddinBridge
{
    private readonly Func<SpreadsheetWorkbookModel> _wbGetter;
    private readonly Func<(int R1, int C1, int R2, int C2)> _selectionGetter;
    private readonly Action _onMutated;

    public OfficeHostKind HostKind => OfficeHostKind.Excel;

    public ExcelAddinBridge(Func<SpreadsheetWorkbookModel> wbGetter, Func<(int, int, int, int)> selectionGetter, Action onMutated)
    {
        _wbGetter = wbGetter;
        _selectionGetter = selectionGetter;
        _onMutated = onMutated;
    }

    public Task<object?> HandleRpcAsync(string method, JsonElement args)
    {
        var wb = _wbGetter();
        var sheet = wb.ActiveSheet;
        // The range is resolved before the switch, so every method, unrecognized ones included,
        // reads the address argument or the current selection.
        var (r1, c1, r2, c2) = ResolveRange(args);

        switch (method)
        {
            case "excel.getRange":
                // Cells that were never created come back as empty value and formula strings
                // through TryGetCell; values and formulas are parallel row-major grids of the same
                // shape.
                string address = FormulaEvaluator.ToCellReference(r1, c1) + ":" + FormulaEvaluator.ToCellReference(r2, c2);
                var values = new List<List<string>>();
                var formulas = new List<List<string>>();
                for (int rr = r1; rr <= r2; rr++)
                {
                    var rowVals = new List<string>();
                    var rowForms = new List<string>();
                    for (int cc = c1; cc <= c2; cc++)
                    {
                        var cell = sheet.TryGetCell(rr, cc);
                        rowVals.Add(cell?.Value ?? string.Empty);
                        rowForms.Add(cell?.Formula ?? string.Empty);
                    }
                    values.Add(rowVals);
                    formulas.Add(rowForms);
                }
                return Task.FromResult<object?>(new { address, sheetName = sheet.Name, values, formulas });

            case "excel.setRange":
                if (args.TryGetProperty("values", out var valuesEl) && valuesEl.ValueKind == JsonValueKind.Array)
                {
                    // Incoming values are placed from the range's top-left corner, with element j
                    // of row i going to (r1 + i, c1 + j), so the grid's own size decides how many
                    // cells change. Non-array rows are skipped without advancing rIdx, so the next
                    // array row takes their place.
                    int rIdx = 0;
                    foreach (var row in valuesEl.EnumerateArray())
                    {
                        if (row.ValueKind == JsonValueKind.Array)
                        {
                            int cIdx = 0;
                            foreach (var val in row.EnumerateArray())
                            {
                                // A string starting with '=' is stored as a formula with an empty
                                // value, anything else as a value with an empty formula; "=A1*2"
                                // becomes a formula, while "42" or the JSON number 42 becomes the
                                // plain value "42".
                                string vStr = val.ToString();
                                // 数式か値かを簡易判定
                                sheet.SetCellValue(r1 + rIdx, c1 + cIdx, vStr.StartsWith('=') ? string.Empty : vStr, vStr.StartsWith('=') ? vStr : string.Empty);
                                cIdx++;
                            }
                            rIdx++;
                        }
                    }
                }
                if (args.TryGetProperty("fillColor", out var fillEl))
                {
                    // The fill covers every cell of the resolved range through GetCell rather than
                    // TryGetCell, and the color is stored without its leading '#', so "#FFCC00" is
                    // saved as "FFCC00".
                    string? hex = fillEl.GetString();
                    if (hex != null)
                    {
                        string rawHex = hex.TrimStart('#');
                        for (int rr = r1; rr <= r2; rr++)
                        {
                            for (int cc = c1; cc <= c2; cc++)
                            {
                                sheet.GetCell(rr, cc).BackgroundColorHex = rawHex;
                            }
                        }
                    }
                }
                // Recalculation runs after both edits so formulas depending on changed cells are
                // up to date before onMutated fires; it runs even when neither values nor
                // fillColor were given.
                FormulaEvaluator.RecalculateSheet(sheet, wb);
                _onMutated();
                return Task.FromResult<object?>(new { success = true });

            default:
                return Task.FromResult<object?>(new { success = true });
        }
    }

    /// <summary>
    /// An address such as "C5:A2" is split at ':' and each side parsed, then sorted with Min and
    /// Max so R1 &lt;= R2 and C1 &lt;= C2, giving the same range as "A2:C5". A single reference
    /// such as "B3" becomes a one-cell range, and a missing, null or blank address falls back to
    /// the editor selection.
    /// </summary>
    private (int R1, int C1, int R2, int C2) ResolveRange(JsonElement args)
    {
        if (args.TryGetProperty("address", out var addrEl))
        {
            string? addr = addrEl.GetString();
            if (addr != null && !string.IsNullOrWhiteSpace(addr))
            {
                string[] parts = addr.Split(':');
                var startRef = FormulaEvaluator.ParseCellReference(parts[0]);
                int r1 = startRef.Row, c1 = startRef.Col;
                int r2, c2;
                if (parts.Length > 1)
                {
                    var endRef = FormulaEvaluator.ParseCellReference(parts[1]);
                    r2 = endRef.Row; c2 = endRef.Col;
                }
                else { r2 = r1; c2 = c1; }
                return (Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
            }
        }
        return _selectionGetter();
    }
}

public sealed class SlideAddinBridge : IOfficeAddinBridge
{
    private readonly Func<PresentationModel> _presGetter;
    private readonly Func<int> _activeSlideGetter;
    private readonly Action _onMutated;

    public OfficeHostKind HostKind => OfficeHostKind.PowerPoint;

    public SlideAddinBridge(Func<PresentationModel> presGetter, Func<int> activeSlideGetter, Action onMutated)
    {
        _presGetter = presGetter;
        _activeSlideGetter = activeSlideGetter;
        _onMutated = onMutated;
    }

    public Task<object?> HandleRpcAsync(string method, JsonElement args)
    {
        var pres = _presGetter();
        switch (method)
        {
            case "ppt.getSlides":
                // Slide indexes are reported 1-based, so the first slide is index 1, and
                // activeIndex adds 1 to the zero-based getter value to match.
                var slidesList = pres.Slides.Select((s, idx) => new
                {
                    index = idx + 1,
                    title = s.Title,
                    shapeCount = s.Shapes.Count
                }).ToList();
                return Task.FromResult<object?>(new { activeIndex = _activeSlideGetter() + 1, slides = slidesList });

            case "ppt.addSlide":
                // A missing or null title falls back to a fixed default, which serves both as the
                // slide title and as the text of its single bold title text box.
                string title = args.TryGetProperty("title", out var t) ? t.GetString() ?? "新規スライド" : "新規スライド";
                var newSlide = new SlideModel { Title = title };
                newSlide.Shapes.Add(new SlideShapeModel
                {
                    ShapeKind = DaldeTix.Core.Models.ShapeKind.TextBox,
                    Text = title,
                    Left = 60, Top = 40, Width = 840, Height = 70,
                    FillColorHex = "Transparent", TextColorHex = "1E293B", FontSizePt = 32, IsBold = true
                });
                // The new slide is appended at the end, and totalSlides reports the count after
                // the append.
                pres.Slides.Add(newSlide);
                _onMutated();
                return Task.FromResult<object?>(new { success = true, totalSlides = pres.Slides.Count });

            default:
                return Task.FromResult<object?>(new { success = true });
        }
    }
}
