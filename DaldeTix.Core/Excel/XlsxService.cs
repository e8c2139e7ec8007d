/*
 * Reads XLSX-family packages into SpreadsheetWorkbookModel and writes them back with the
 * DocumentFormat.OpenXml SDK. Loading builds a StyleReader and the shared-string list, reads each
 * worksheet part, then resolves defined names and deferred list validations that may point at
 * later sheets, reads VBA and recalculates formulas. Saving runs the other way: StyleWriter and
 * SharedStrings collect entries while WriteWorksheet emits cells, so the stylesheet and string
 * table are built only after every sheet is written. Drawings and charts are written as hand-built
 * XML strings, with cell positions converted to and from EMU by SizeEmu, Advance and DistanceEmu.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using S = DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace DaldeTix.Core.Excel;

/// <summary>
/// XLSX / XLSM / XLTX 形式の読み書きサービス（DocumentFormat.OpenXml）。
/// 値・数式・書式・結合・ビュー・コメント・リンク・条件付き書式・入力規則・名前・図形・グラフ・印刷設定・VBA を扱う。
/// </summary>
public sealed class XlsxService
{
    /// <summary>
    /// Sheet limits: cells outside 1..MaxRows and 1..MaxCols are skipped when saving, and whole-row
    /// or whole-column references expand to them.
    /// </summary>
    private const int MaxRows = 1048576;
    private const int MaxCols = 16384;
    /// <summary>
    /// English Metric Units: 9525 per pixel and 12700 per point.
    /// </summary>
    private const long EmuPerPx = 9525;
    private const long EmuPerPt = 12700;
    /// <summary>
    /// Namespace URIs placed in the hand-written drawing, chart and workbook XML.
    /// </summary>
    private const string NsC = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string NsXdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ───────────────────────────── 読み込み ─────────────────────────────

    public SpreadsheetWorkbookModel LoadWorkbook(string path)
    {
        // A new model already holds a sheet (the CSV reader uses Worksheets[0]), so it is cleared
        // here; a package without a workbook part still returns one blank Sheet1.
        SpreadsheetWorkbookModel model = new();
        model.Worksheets.Clear();

        using SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false);
        WorkbookPart? wbPart = doc.WorkbookPart;
        S.Workbook? workbook = wbPart?.Workbook;
        if (wbPart == null || workbook == null)
        {
            model.Worksheets.Add(new SpreadsheetWorksheetModel { Name = "Sheet1" });
            return model;
        }

        // Theme, styles and shared strings are read once and used by every sheet; shared strings
        // are flattened to plain text, so run formatting is not kept.
        OfficeThemePalette theme = OfficeThemePalette.FromThemePart(wbPart.ThemePart);
        StyleReader styles = new(wbPart.WorkbookStylesPart?.Stylesheet, theme);
        List<string> sst = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().Select(ReadRichText).ToList() ?? [];
        // List validations are only queued during sheet reading because their source may name a
        // range on a sheet not yet read.
        List<(DataValidationModel Model, string Source, SpreadsheetWorksheetModel Sheet)> pendingLists = [];

        // sheets 内の位置 → モデル（グラフシートは null）
        List<SpreadsheetWorksheetModel?> bySheetIndex = [];
        // bySheetIndex gets one slot per sheets entry, null for chart sheets or unresolved parts,
        // so activeTab and localSheetId, which count every entry, map to the right model.
        foreach (S.Sheet sheet in workbook.Sheets?.Elements<S.Sheet>() ?? [])
        {
            SpreadsheetWorksheetModel? ws = null;
            if (sheet.Id?.Value is string relId && wbPart.TryGetPartById(relId, out OpenXmlPart? part) && part is WorksheetPart wsPart)
            {
                // A missing sheet name falls back to Sheet<n> from the count of sheets already
                // read.
                ws = ReadWorksheet(wsPart, sheet.Name?.Value ?? $"Sheet{model.Worksheets.Count + 1}", styles, sst, theme, pendingLists);
                model.Worksheets.Add(ws);
            }

            bySheetIndex.Add(ws);
        }

        // activeTab counts chart sheets too, so it is looked up through bySheetIndex; a tab on a
        // chart sheet or out of range leaves the model's active index unchanged.
        if (workbook.BookViews?.GetFirstChild<S.WorkbookView>()?.ActiveTab?.Value is uint activeTab
            && activeTab < bySheetIndex.Count && bySheetIndex[(int)activeTab] is { } activeSheet)
        {
            model.ActiveSheetIndex = model.Worksheets.IndexOf(activeSheet);
        }

        // 定義済みの名前（印刷範囲はシートへ）
        foreach (S.DefinedName dn in workbook.DefinedNames?.Elements<S.DefinedName>() ?? [])
        {
            string name = dn.Name?.Value ?? string.Empty;
            string text = dn.Text ?? string.Empty;
            if (name.Length == 0 || text.Length == 0)
            {
                continue;
            }

            // The print area is stored on the sheet named by localSheetId rather than as a name;
            // other reserved _xlnm. names are dropped.
            if (name.Equals("_xlnm.Print_Area", StringComparison.OrdinalIgnoreCase))
            {
                if (dn.LocalSheetId?.Value is uint li && li < bySheetIndex.Count && bySheetIndex[(int)li] is { } paSheet)
                {
                    paSheet.PrintArea = text;
                }

                continue;
            }

            if (name.StartsWith("_xlnm.", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A workbook-scoped definition replaces a same-keyed sheet-scoped one in either order,
            // and a sheet-scoped name is kept only if the key is still free; its sheet scope is
            // not recorded.
            if (dn.LocalSheetId == null)
            {
                model.DefinedNames[name] = text;
            }
            else
            {
                model.DefinedNames.TryAdd(name, text);
            }
        }

        // 入力規則のリスト元（範囲・名前）は全シート読込後に解決
        foreach (var (dv, source, sheet) in pendingLists)
        {
            // Resolved only now, after every sheet and name exists.
            dv.AllowedValues = ResolveListSource(source, sheet, model);
        }

        (model.RawVbaProjectBytes, model.VbaModules) = VbaProjectPartIO.Read(wbPart.VbaProjectPart);

        // When every sheets entry was a chart sheet the model still gets a blank sheet.
        if (model.Worksheets.Count == 0)
        {
            model.Worksheets.Add(new SpreadsheetWorksheetModel { Name = "Sheet1" });
        }

        // 計算済みの値を持たない数式セルもあるため、CSV と同じく読み込み後に再計算する
        if (model.Worksheets.Any(ws => ws.Cells.Values.Any(c => c.Formula.Length > 0)))
            FormulaEvaluator.RecalculateWorkbook(model);
        return model;
    }

    /// <summary>
    /// Reads one worksheet part in a fixed order: sheet properties and view, column and row sizing,
    /// cells, then array ranges, merges, links, comments, filter, conditional formats, validations,
    /// page setup, breaks and drawings. Cells come first because the array and merge passes look up
    /// or create cells by position, and drawings come last because their anchors use the sheet's
    /// final widths and heights.
    /// </summary>
    private static SpreadsheetWorksheetModel ReadWorksheet(WorksheetPart part, string name, StyleReader styles, List<string> sst, OfficeThemePalette theme,
        List<(DataValidationModel, string, SpreadsheetWorksheetModel)> pendingLists)
    {
        SpreadsheetWorksheetModel ws = new() { Name = name };
        S.Worksheet x = part.Worksheet;

        if (x.SheetProperties?.TabColor is { } tab)
        {
            // The tab color goes through the same resolver as cell colors, so rgb, theme, indexed
            // and tint forms all work.
            ws.TabColorHex = styles.ResolveColor(tab);
        }

        // ビュー（枠線・倍率・表示モード・ウィンドウ枠の固定）
        S.SheetView? view = x.SheetViews?.GetFirstChild<S.SheetView>();
        if (view != null)
        {
            ws.ShowGridLines = view.ShowGridLines?.Value ?? true;
            if (view.ZoomScale?.Value is uint zoom && zoom > 0)
            {
                ws.ZoomScalePercent = (int)zoom;
            }

            if (view.View?.Value is { } mode)
            {
                // Any view other than page break preview or page layout is stored as normal.
                ws.SheetViewMode = mode == S.SheetViewValues.PageBreakPreview ? "pagebreakpreview"
                    : mode == S.SheetViewValues.PageLayout ? "pagelayout" : "normal";
            }

            S.Pane? pane = view.GetFirstChild<S.Pane>();
            // Only frozen panes are kept, a plain split is ignored; xSplit is the number of frozen
            // columns and ySplit the number of frozen rows.
            if (pane?.State?.Value is { } state && (state == S.PaneStateValues.Frozen || state == S.PaneStateValues.FrozenSplit))
            {
                ws.FreezeColumn = (int)(pane.HorizontalSplit?.Value ?? 0);
                ws.FreezeRow = (int)(pane.VerticalSplit?.Value ?? 0);
            }
        }

        S.SheetFormatProperties? sfp = x.SheetFormatProperties;
        if (sfp?.DefaultColumnWidth?.Value is double dcw && dcw > 0)
        {
            // Stored widths include padding; ToCharWidth turns them into visible characters, e.g.
            // 9.140625 becomes 8.43.
            ws.DefaultColumnWidth = ToCharWidth(dcw);
        }

        if (sfp?.DefaultRowHeight?.Value is double drh && drh > 0)
        {
            ws.DefaultRowHeightPt = drh;
        }

        // 列幅・非表示列
        foreach (S.Column col in x.Elements<S.Columns>().SelectMany(c => c.Elements<S.Column>()))
        {
            int min = (int)(col.Min?.Value ?? 0);
            // Ranges are clipped to MaxCols and a Min below 1 starts at column 1, keeping the loop
            // inside the sheet.
            int max = (int)Math.Min(col.Max?.Value ?? 0, MaxCols);
            double? chars = col.Width?.Value is double w ? ToCharWidth(w) : null;
            for (int c = Math.Max(1, min); c <= max; c++)
            {
                // A width is stored only when flagged custom or more than 0.01 characters off the
                // default, so default-width entries stay out of ColumnWidths.
                if (chars is double ch && (col.CustomWidth?.Value == true || Math.Abs(ch - ws.DefaultColumnWidth) > 0.01))
                {
                    ws.ColumnWidths[c] = ch;
                }

                if (col.Hidden?.Value == true)
                {
                    ws.HiddenColumns.Add(c);
                }
            }
        }

        // 行とセル
        Dictionary<uint, (int Row, int Col, string Text)> sharedFormulas = [];
        List<(int Row, int Col, string Ref)> arrayFormulas = [];
        int rowIndex = 0;
        foreach (S.Row row in x.GetFirstChild<S.SheetData>()?.Elements<S.Row>() ?? [])
        {
            // A row or cell without an r attribute takes the position after the previous one.
            rowIndex = row.RowIndex?.Value is uint ri ? (int)ri : rowIndex + 1;
            if (row.Hidden?.Value == true)
            {
                ws.HiddenRows.Add(rowIndex);
            }

            if (row.Height?.Value is double ht && (row.CustomHeight?.Value == true || Math.Abs(ht - ws.DefaultRowHeightPt) > 0.01))
            {
                ws.RowHeights[rowIndex] = ht;
            }

            int colIndex = 0;
            foreach (S.Cell c in row.Elements<S.Cell>())
            {
                // A valid reference fixes the column; a missing or malformed one places the cell
                // right after the previous one.
                colIndex = c.CellReference?.Value is string cr && TryParseCell(cr, out _, out int cc) ? cc : colIndex + 1;
                // GetCell widens MaxRow and MaxColumn, so styled cells without values count toward
                // the used range.
                SpreadsheetCellModel cell = ws.GetCell(rowIndex, colIndex);
                cell.Value = ReadCellValue(c, sst);
                cell.Formula = ReadFormula(c.CellFormula, rowIndex, colIndex, sharedFormulas, arrayFormulas);
                // Style index 0 still goes through Apply, so the default format's font and
                // alignment are copied onto every cell read.
                styles.Apply(c.StyleIndex?.Value ?? 0, cell);
            }
        }

        // 配列数式の範囲はスピル範囲として登録（再計算で #SPILL! にならないように）
        foreach (var (r, c, reference) in arrayFormulas)
        {
            // Unparseable or single-cell array formulas get no spill range.
            if (!TryParseRange(reference, out int r1, out int c1, out int r2, out int c2) || (r1 == r2 && c1 == c2))
            {
                continue;
            }

            // The owner key is the formula cell's position and the stored end comes from the ref;
            // covered cells without their own formula point back to the owner.
            string ownerKey = $"{r}:{c}";
            ws.SpillRanges[ownerKey] = (r2, c2);
            for (int rr = r1; rr <= r2; rr++)
            {
                for (int cc = c1; cc <= c2; cc++)
                {
                    if ((rr != r || cc != c) && ws.TryGetCell(rr, cc) is { } child && string.IsNullOrEmpty(child.Formula))
                    {
                        child.SpillOwnerKey = ownerKey;
                    }
                }
            }
        }

        // セル結合
        foreach (S.MergeCell mc in x.GetFirstChild<S.MergeCells>()?.Elements<S.MergeCell>() ?? [])
        {
            if (!TryParseRange(mc.Reference?.Value, out int r1, out int c1, out int r2, out int c2))
            {
                continue;
            }

            // Merge text is rebuilt from the parsed rectangle, dropping any $ signs and sheet
            // prefix.
            ws.MergedRanges.Add($"{FormulaEvaluator.ToCellReference(r1, c1)}:{FormulaEvaluator.ToCellReference(r2, c2)}");
            // GetCell creates empty cells across the block, so every covered cell gets a model and
            // a flag.
            SpreadsheetCellModel origin = ws.GetCell(r1, c1);
            origin.IsMergedOrigin = true;
            origin.MergeDown = r2 - r1;
            origin.MergeAcross = c2 - c1;
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    if (r != r1 || c != c1)
                    {
                        ws.GetCell(r, c).IsMergedChild = true;
                    }
                }
            }
        }

        // ハイパーリンク（内部リンクは "#場所"）
        foreach (S.Hyperlink hl in x.GetFirstChild<S.Hyperlinks>()?.Elements<S.Hyperlink>() ?? [])
        {
            if (!TryParseRange(hl.Reference?.Value, out int r1, out int c1, out _, out _))
            {
                continue;
            }

            // External targets come from the hyperlink relationship and a location is appended
            // after '#', so an internal link alone becomes text like "#Sheet2!A1". Only the
            // top-left cell of a multi-cell reference gets the URL.
            string url = hl.Id?.Value is string id ? part.HyperlinkRelationships.FirstOrDefault(h => h.Id == id)?.Uri.OriginalString ?? string.Empty : string.Empty;
            if (hl.Location?.Value is string loc && loc.Length > 0)
            {
                url += "#" + loc;
            }

            ws.GetCell(r1, c1).HyperlinkUrl = url;
        }

        foreach (S.Comment cm in part.WorksheetCommentsPart?.Comments?.CommentList?.Elements<S.Comment>() ?? [])
        {
            if (cm.Reference?.Value is string cref && TryParseCell(cref, out int r, out int c))
            {
                // Comment text is flattened from all runs and _xHHHH_ escapes are decoded.
                ws.GetCell(r, c).Comment = DecodeEscapes(cm.CommentText?.InnerText ?? string.Empty);
            }
        }

        if (x.GetFirstChild<S.AutoFilter>()?.Reference?.Value is string af)
        {
            ws.AutoFilterRange = af;
        }

        // 条件付き書式（列単位のモデルへ展開）
        foreach (S.ConditionalFormatting cf in x.Elements<S.ConditionalFormatting>())
        {
            // The model stores rules per column, so each rule is copied to every column its sqref
            // touches and the row extent is not kept; a full-width sqref gives column -1.
            List<int> columns = ColumnsOfSqref(cf.SequenceOfReferences?.InnerText);
            foreach (S.ConditionalFormattingRule rule in cf.Elements<S.ConditionalFormattingRule>())
            {
                // Rule types other than numeric cellIs comparisons, data bars and color scales
                // come back null and are dropped.
                ConditionalFormattingRuleModel? template = ReadConditionalRule(rule, styles);
                if (template == null)
                {
                    continue;
                }

                foreach (int column in columns)
                {
                    ws.ConditionalFormattingRules.Add(new ConditionalFormattingRuleModel
                    {
                        ColumnIndex = column,
                        RuleKind = template.RuleKind,
                        Value1 = template.Value1,
                        Value2 = template.Value2,
                        FillColorHex = template.FillColorHex,
                        TextColorHex = template.TextColorHex,
                    });
                }
            }
        }

        // 入力規則（モデルにあるのはリストと入力時メッセージ）
        foreach (S.DataValidation dv in x.GetFirstChild<S.DataValidations>()?.Elements<S.DataValidation>() ?? [])
        {
            // Only list validations and validations with a prompt are kept; for other types just
            // the prompt survives.
            bool isList = dv.Type?.Value == S.DataValidationValues.List;
            if (!isList && string.IsNullOrEmpty(dv.Prompt?.Value))
            {
                continue;
            }

            foreach (int column in ColumnsOfSqref(dv.SequenceOfReferences?.InnerText))
            {
                DataValidationModel model = new() { ColumnIndex = column, PromptMessage = dv.Prompt?.Value ?? string.Empty };
                ws.DataValidations.Add(model);
                if (isList)
                {
                    // Each per-column copy queues its own resolution of the same source.
                    pendingLists.Add((model, dv.Formula1?.Text ?? string.Empty, ws));
                }
            }
        }

        S.PageSetup? ps = x.GetFirstChild<S.PageSetup>();
        if (ps != null)
        {
            ws.IsLandscape = ps.Orientation?.Value == S.OrientationValues.Landscape;
            if (ps.Scale?.Value is uint scale && scale > 0)
            {
                ws.PageScalePercent = (int)scale;
            }
        }

        // Break ids are stored as given; saving drops non-positive and duplicate ids.
        ws.ManualRowBreaks.AddRange(x.GetFirstChild<S.RowBreaks>()?.Elements<S.Break>().Select(b => (int)(b.Id?.Value ?? 0)) ?? []);
        ws.ManualColBreaks.AddRange(x.GetFirstChild<S.ColumnBreaks>()?.Elements<S.Break>().Select(b => (int)(b.Id?.Value ?? 0)) ?? []);

        // Drawings are read last because one-cell and absolute anchors are converted using this
        // sheet's widths and heights.
        if (part.DrawingsPart != null)
        {
            ReadDrawing(part.DrawingsPart, ws, theme);
        }

        return ws;
    }

    /// <summary>
    /// Returns the cell's value as model text: shared and inline strings as plain text, booleans as
    /// TRUE or FALSE, errors and formula strings with escapes decoded, ISO dates as ToOADate
    /// serials, and numbers re-printed in invariant form. Anything that does not parse is returned
    /// raw.
    /// </summary>
    private static string ReadCellValue(S.Cell c, List<string> sst)
    {
        if (c.DataType?.Value == S.CellValues.InlineString)
        {
            return c.InlineString != null ? ReadRichText(c.InlineString) : string.Empty;
        }

        string raw = c.CellValue?.Text ?? string.Empty;
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        S.CellValues? type = c.DataType?.Value;
        if (type == S.CellValues.SharedString)
        {
            // A non-numeric or out-of-range string index gives an empty value instead of throwing.
            return int.TryParse(raw, out int i) && i >= 0 && i < sst.Count ? sst[i] : string.Empty;
        }

        if (type == S.CellValues.Boolean)
        {
            return raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase) ? "TRUE" : "FALSE";
        }

        if (type == S.CellValues.Error || type == S.CellValues.String)
        {
            return DecodeEscapes(raw);
        }

        if (type == S.CellValues.Date)
        {
            // Date-typed cells hold ISO text; ToOADate turns them into the serial numbers the
            // formatter expects.
            return DateTime.TryParse(raw, Inv, DateTimeStyles.RoundtripKind, out DateTime d) ? d.ToOADate().ToString(Inv) : raw;
        }

        // Round-tripping through double normalises forms like "1.50" or "1E2" to "1.5" and "100".
        return double.TryParse(raw, NumberStyles.Float, Inv, out double n) ? n.ToString(Inv) : raw;
    }

    /// <summary>
    /// Returns formula text with a leading '='. A shared-formula master (the one with text) is
    /// remembered by its si index, and later members get the master text shifted by their row and
    /// column distance from it. Array formulas keep their text and record their ref for the spill
    /// pass.
    /// </summary>
    private static string ReadFormula(S.CellFormula? f, int row, int col, Dictionary<uint, (int Row, int Col, string Text)> shared, List<(int, int, string)> arrays)
    {
        if (f == null)
        {
            return string.Empty;
        }

        string text = f.Text ?? string.Empty;
        if (f.FormulaType?.Value == S.CellFormulaValues.Shared && f.SharedIndex?.Value is uint si)
        {
            if (text.Length > 0)
            {
                shared[si] = (row, col, text);
            }
            else if (shared.TryGetValue(si, out var master))
            {
                // Example: master B2 with text "A1+1" and member B5 shift by three rows, giving
                // "=A4+1". A member read before its master has no text and stays empty.
                text = ShiftFormula(master.Text, row - master.Row, col - master.Col);
            }
        }
        else if (f.FormulaType?.Value == S.CellFormulaValues.Array && f.Reference?.Value is string arrayRef)
        {
            arrays.Add((row, col, arrayRef));
        }

        if (text.Length == 0)
        {
            return string.Empty;
        }

        // 将来関数の接頭辞（_xlfn. など）を外す
        return "=" + Regex.Replace(text, @"_xl(?:fn|ws|pm)\.", string.Empty, RegexOptions.IgnoreCase);
    }

    private static ConditionalFormattingRuleModel? ReadConditionalRule(S.ConditionalFormattingRule rule, StyleReader styles)
    {
        ConditionalFormattingRuleModel m = new();
        S.ConditionalFormatValues? type = rule.Type?.Value;
        // cellIs rules map four operators; any other operator, or a first formula that is not a
        // plain number such as a cell reference, drops the rule.
        if (type == S.ConditionalFormatValues.CellIs)
        {
            S.ConditionalFormattingOperatorValues? op = rule.Operator?.Value;
            if (op == S.ConditionalFormattingOperatorValues.GreaterThan) m.RuleKind = ConditionalFormattingRuleKind.GreaterThan;
            else if (op == S.ConditionalFormattingOperatorValues.LessThan) m.RuleKind = ConditionalFormattingRuleKind.LessThan;
            else if (op == S.ConditionalFormattingOperatorValues.Equal) m.RuleKind = ConditionalFormattingRuleKind.Equal;
            else if (op == S.ConditionalFormattingOperatorValues.Between) m.RuleKind = ConditionalFormattingRuleKind.Between;
            else return null;

            List<string> formulas = rule.Elements<S.Formula>().Select(f => f.Text ?? string.Empty).ToList();
            if (formulas.Count == 0 || !double.TryParse(formulas[0], NumberStyles.Float, Inv, out double v1))
            {
                return null;
            }

            m.Value1 = v1;
            if (formulas.Count > 1 && double.TryParse(formulas[1], NumberStyles.Float, Inv, out double v2))
            {
                m.Value2 = v2;
            }

            // The differential format supplies the rule's fill and text colors.
            if (rule.FormatId?.Value is uint dxfId)
            {
                styles.ApplyDxf(dxfId, m);
            }

            return m;
        }

        if (type == S.ConditionalFormatValues.DataBar && rule.GetFirstChild<S.DataBar>() is { } bar)
        {
            m.RuleKind = ConditionalFormattingRuleKind.DataBar;
            if (bar.GetFirstChild<S.Color>() is { } barColor)
            {
                m.FillColorHex = styles.ResolveColor(barColor);
            }

            // 最大値が数値指定のときだけ Value1 に持つ（自動最大は 0）
            S.ConditionalFormatValueObject? maxCfvo = bar.Elements<S.ConditionalFormatValueObject>().LastOrDefault();
            // Only a numeric maximum is kept; automatic or other maxima leave Value1 at 0, which
            // the writer turns back into an automatic max.
            if (maxCfvo?.Type?.Value == S.ConditionalFormatValueObjectValues.Number
                && double.TryParse(maxCfvo.Val?.Value, NumberStyles.Float, Inv, out double max))
            {
                m.Value1 = max;
            }

            return m;
        }

        if (type == S.ConditionalFormatValues.ColorScale && rule.GetFirstChild<S.ColorScale>() is { } scale)
        {
            m.RuleKind = ConditionalFormattingRuleKind.ColorScale;
            // Only the last stop color is kept, so a three-color scale loses its middle color.
            if (scale.Elements<S.Color>().LastOrDefault() is { } last)
            {
                m.FillColorHex = styles.ResolveColor(last);
            }

            List<S.ConditionalFormatValueObject> cfvos = scale.Elements<S.ConditionalFormatValueObject>().ToList();
            // Bounds are kept only when numeric: Value1 is the low end, Value2 the high end.
            if (cfvos.Count > 0 && double.TryParse(cfvos[0].Val?.Value, NumberStyles.Float, Inv, out double lo) && cfvos[0].Type?.Value == S.ConditionalFormatValueObjectValues.Number)
            {
                m.Value1 = lo;
            }

            if (cfvos.Count > 1 && double.TryParse(cfvos[^1].Val?.Value, NumberStyles.Float, Inv, out double hi) && cfvos[^1].Type?.Value == S.ConditionalFormatValueObjectValues.Number)
            {
                m.Value2 = hi;
            }

            return m;
        }

        return null;
    }

    /// <summary>sqref の列番号一覧（全列を覆うときは -1 のみ）</summary>
    private static List<int> ColumnsOfSqref(string? sqref)
    {
        List<int> columns = [];
        // Areas are space-separated; each covered column is listed once in first-seen order, and
        // any area spanning every column returns just -1.
        foreach (string area in (sqref ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!TryParseRange(area, out _, out int c1, out _, out int c2))
            {
                continue;
            }

            if (c1 <= 1 && c2 >= MaxCols)
            {
                return [-1];
            }

            for (int c = c1; c <= c2; c++)
            {
                if (!columns.Contains(c))
                {
                    columns.Add(c);
                }
            }
        }

        return columns;
    }

    /// <summary>入力規則のリスト元：「"a,b,c"」・範囲・名前</summary>
    private static List<string> ResolveListSource(string source, SpreadsheetWorksheetModel sheet, SpreadsheetWorkbookModel model)
    {
        // Three forms are tried in order: a quoted literal list, a defined name, then a range
        // reference. Example: "\"a,b\"" gives a and b, while "Items" first resolves through
        // DefinedNames.
        string s = source.Trim().TrimStart('=');
        if (s.StartsWith('"'))
        {
            // Every comma in the literal splits, including commas inside doubled quotes.
            return s.Trim('"').Replace("\"\"", "\"").Split(',').Select(v => v.Trim()).ToList();
        }

        if (model.DefinedNames.TryGetValue(s, out string? named))
        {
            s = named.TrimStart('=');
        }

        SpreadsheetWorksheetModel target = sheet;
        int bang = s.LastIndexOf('!');
        if (bang > 0)
        {
            // The text before the last '!' is the sheet name with quotes removed; an unknown sheet
            // falls back to the validating sheet.
            string sheetName = s[..bang].Trim('\'').Replace("''", "'");
            target = model.Worksheets.FirstOrDefault(w => w.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) ?? sheet;
        }

        List<string> values = [];
        // Rows and columns are capped at the target's MaxRow and MaxColumn, so whole-column
        // sources such as A:A do not walk every sheet row; empty cells are skipped.
        if (TryParseRange(s, out int r1, out int c1, out int r2, out int c2))
        {
            for (int r = r1; r <= Math.Min(r2, target.MaxRow); r++)
            {
                for (int c = c1; c <= Math.Min(c2, target.MaxColumn); c++)
                {
                    if (target.TryGetCell(r, c)?.Value is { Length: > 0 } v)
                    {
                        values.Add(v);
                    }
                }
            }
        }

        return values;
    }

    // ───────────── 図形・画像・グラフ（描画パート）─────────────

    private readonly record struct Anchor(int FromRow, long FromRowOff, int FromCol, long FromColOff, int ToRow, long ToRowOff, int ToCol, long ToColOff);

    /// <summary>
    /// Position and size inside the anchor as fractions; nested groups scale it down level by
    /// level.
    /// </summary>
    private readonly record struct RelRect(double X, double Y, double W, double H);

    /// <summary>
    /// Converts each anchor to two-cell form in 1-based cells plus EMU offsets, then reads its
    /// children starting from the full 0, 0, 1, 1 rectangle.
    /// </summary>
    private static void ReadDrawing(DrawingsPart dp, SpreadsheetWorksheetModel ws, OfficeThemePalette theme)
    {
        Xdr.WorksheetDrawing? root = dp.WorksheetDrawing;
        if (root == null)
        {
            return;
        }

        foreach (OpenXmlElement anchorElement in root.ChildElements)
        {
            Anchor anchor;
            switch (anchorElement)
            {
                case Xdr.TwoCellAnchor two when two.FromMarker != null && two.ToMarker != null:
                    {
                        var (fr, fro, fc, fco) = ReadMarker(two.FromMarker);
                        var (tr, tro, tc, tco) = ReadMarker(two.ToMarker);
                        anchor = new Anchor(fr, fro, fc, fco, tr, tro, tc, tco);
                        break;
                    }
                case Xdr.OneCellAnchor one when one.FromMarker != null && one.Extent != null:
                    {
                        var (fr, fro, fc, fco) = ReadMarker(one.FromMarker);
                        // A one-cell anchor has a start and a size, so Advance walks column widths
                        // and row heights to find the end cell and offset.
                        var (tc, tco) = Advance(ws, fc, fco, one.Extent.Cx?.Value ?? 0, false);
                        var (tr, tro) = Advance(ws, fr, fro, one.Extent.Cy?.Value ?? 0, true);
                        anchor = new Anchor(fr, fro, fc, fco, tr, tro, tc, tco);
                        break;
                    }
                case Xdr.AbsoluteAnchor abs when abs.Position != null && abs.Extent != null:
                    // An absolute anchor is in EMU from the sheet's top-left corner and is mapped
                    // onto cells the same way.
                    anchor = AnchorOfRect(ws, abs.Position.X?.Value ?? 0, abs.Position.Y?.Value ?? 0, abs.Extent.Cx?.Value ?? 0, abs.Extent.Cy?.Value ?? 0);
                    break;
                // Anchors missing their markers or extents are skipped.
                default:
                    continue;
            }

            foreach (OpenXmlElement child in anchorElement.ChildElements)
            {
                ReadDrawingElement(child, anchor, new RelRect(0, 0, 1, 1), dp, ws, theme);
            }
        }
    }

    private static (int Index, long Offset, int Col, long ColOffset) ReadMarker(OpenXmlElement marker)
    {
        // Marker values are 0-based in the file and stored 1-based; missing or non-numeric values
        // count as 0.
        static long Num(OpenXmlElement? e) => long.TryParse(e?.InnerText, NumberStyles.Integer, Inv, out long v) ? v : 0;
        return ((int)Num(marker.GetFirstChild<Xdr.RowId>()) + 1, Num(marker.GetFirstChild<Xdr.RowOffset>()),
            (int)Num(marker.GetFirstChild<Xdr.ColumnId>()) + 1, Num(marker.GetFirstChild<Xdr.ColumnOffset>()));
    }

    private static void ReadDrawingElement(OpenXmlElement element, Anchor anchor, RelRect rel, DrawingsPart dp, SpreadsheetWorksheetModel ws, OfficeThemePalette theme)
    {
        switch (element)
        {
            case Xdr.GroupShape group:
                {
                    // グループ内の子は chOff/chExt 基準の相対位置へ換算
                    A.TransformGroup? xfrm = group.GroupShapeProperties?.GetFirstChild<A.TransformGroup>();
                    // A child's offset and size in the group's child coordinates become fractions
                    // of the group, scaled into the parent's relative rectangle. Example: chOff 0
                    // and chExt 1000 with a child at 250, width 500, inside a full group gives X
                    // 0.25, W 0.5. Zero child extents or a child without a transform pass the
                    // parent's rectangle through.
                    double chX = xfrm?.ChildOffset?.X?.Value ?? 0, chY = xfrm?.ChildOffset?.Y?.Value ?? 0;
                    double chW = xfrm?.ChildExtents?.Cx?.Value ?? 0, chH = xfrm?.ChildExtents?.Cy?.Value ?? 0;
                    foreach (OpenXmlElement child in group.ChildElements)
                    {
                        RelRect childRel = rel;
                        if (ChildTransform(child) is var (ox, oy, cx, cy) && chW > 0 && chH > 0)
                        {
                            childRel = new RelRect(rel.X + (ox - chX) / chW * rel.W, rel.Y + (oy - chY) / chH * rel.H, cx / chW * rel.W, cy / chH * rel.H);
                        }

                        ReadDrawingElement(child, anchor, childRel, dp, ws, theme);
                    }

                    break;
                }
            case Xdr.Picture pic:
                {
                    // Only embedded images with a resolvable image part are kept; the bytes are
                    // copied out so the model does not depend on the open package.
                    if (pic.BlipFill?.Blip?.Embed?.Value is string embedId && dp.TryGetPartById(embedId, out OpenXmlPart? imgPart) && imgPart is ImagePart image)
                    {
                        using Stream s = image.GetStream();
                        using MemoryStream ms = new();
                        s.CopyTo(ms);
                        SpreadsheetShapeModel shape = NewShape(anchor, rel);
                        shape.ImageData = ms.ToArray();
                        ws.Shapes.Add(shape);
                    }

                    break;
                }
            case Xdr.Shape sp:
                ws.Shapes.Add(ReadShape(sp, anchor, rel, theme));
                break;
            case Xdr.GraphicFrame frame:
                {
                    C.ChartReference? chartRef = frame.Graphic?.GraphicData?.GetFirstChild<C.ChartReference>();
                    // A chart keeps its top-left cell and a pixel size measured across the anchor;
                    // the group-relative rectangle is not applied to charts.
                    if (chartRef?.Id?.Value is string chartId && dp.TryGetPartById(chartId, out OpenXmlPart? cp) && cp is ChartPart chartPart
                        && ReadChart(chartPart) is { } chart)
                    {
                        chart.PositionRow = anchor.FromRow;
                        chart.PositionColumn = anchor.FromCol;
                        // Example: an anchor spanning exactly two default columns of 64 px each
                        // measures 2 × 64 × 9525 EMU, giving width 128.
                        chart.Width = Math.Round((double)DistanceEmu(ws, anchor.FromCol, anchor.FromColOff, anchor.ToCol, anchor.ToColOff, false) / EmuPerPx);
                        chart.Height = Math.Round((double)DistanceEmu(ws, anchor.FromRow, anchor.FromRowOff, anchor.ToRow, anchor.ToRowOff, true) / EmuPerPx);
                        ws.Charts.Add(chart);
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Reads a child's a:off and a:ext, or a group's own transform, so the enclosing group can
    /// place it; null when either is missing.
    /// </summary>
    private static (double X, double Y, double W, double H)? ChildTransform(OpenXmlElement child)
    {
        OpenXmlElement? xfrm = child switch
        {
            Xdr.Shape s => s.ShapeProperties?.Transform2D,
            Xdr.Picture p => p.ShapeProperties?.Transform2D,
            Xdr.GroupShape g => g.GroupShapeProperties?.GetFirstChild<A.TransformGroup>(),
            Xdr.GraphicFrame f => f.Transform,
            Xdr.ConnectionShape cs => cs.ShapeProperties?.Transform2D,
            _ => null,
        };
        A.Offset? off = xfrm?.GetFirstChild<A.Offset>();
        A.Extents? ext = xfrm?.GetFirstChild<A.Extents>();
        if (off == null || ext == null)
        {
            return null;
        }

        return (off.X?.Value ?? 0, off.Y?.Value ?? 0, ext.Cx?.Value ?? 0, ext.Cy?.Value ?? 0);
    }

    private static SpreadsheetShapeModel NewShape(Anchor a, RelRect rel) => new()
    {
        FromRow = a.FromRow,
        FromRowOffsetEmu = a.FromRowOff,
        FromCol = a.FromCol,
        FromColOffsetEmu = a.FromColOff,
        ToRow = a.ToRow,
        ToRowOffsetEmu = a.ToRowOff,
        ToCol = a.ToCol,
        ToColOffsetEmu = a.ToColOff,
        RelX = rel.X,
        RelY = rel.Y,
        RelW = rel.W,
        RelH = rel.H,
    };

    private static SpreadsheetShapeModel ReadShape(Xdr.Shape sp, Anchor anchor, RelRect rel, OfficeThemePalette theme)
    {
        SpreadsheetShapeModel shape = NewShape(anchor, rel);
        Xdr.ShapeProperties? spPr = sp.ShapeProperties;
        Xdr.ShapeStyle? style = sp.ShapeStyle;
        // A missing or empty preset name falls back to rect.
        shape.PresetGeometry = spPr?.GetFirstChild<A.PresetGeometry>()?.Preset?.InnerText is { Length: > 0 } prst ? prst : "rect";

        // 塗り（spPr 優先、無ければスタイル参照）
        if (spPr?.GetFirstChild<A.NoFill>() != null)
        {
            // Fill order: explicit noFill, solid fill, first gradient stop, then the style's
            // fillRef when its idx is above 0; with none of these HasFill stays false.
            shape.HasFill = false;
        }
        else if (spPr?.GetFirstChild<A.SolidFill>() is { } solid)
        {
            shape.HasFill = true;
            shape.FillColorHex = theme.ResolveColorElement(solid);
        }
        else if (spPr?.GetFirstChild<A.GradientFill>()?.Descendants<A.GradientStop>().FirstOrDefault() is { } stop)
        {
            shape.HasFill = true;
            shape.FillColorHex = theme.ResolveColorElement(stop);
        }
        else if (style?.FillReference is { } fillRef && (fillRef.Index?.Value ?? 0) > 0)
        {
            shape.HasFill = true;
            // The fillRef's own color child gives the color; its idx into the theme's fill styles
            // is not followed.
            shape.FillColorHex = theme.ResolveColorElement(fillRef);
        }

        // 枠線
        A.Outline? ln = spPr?.GetFirstChild<A.Outline>();
        if (ln?.Width?.Value is int lw)
        {
            // Width is in EMU at 12700 per point, so w="9525" gives 0.75 pt.
            shape.OutlineWidthPt = lw / (double)EmuPerPt;
        }

        if (ln?.GetFirstChild<A.NoFill>() != null)
        {
            shape.HasOutline = false;
        }
        else if (ln?.GetFirstChild<A.SolidFill>() is { } lnFill)
        {
            shape.HasOutline = true;
            shape.OutlineColorHex = theme.ResolveColorElement(lnFill);
        }
        else if (style?.LineReference is { } lnRef && (lnRef.Index?.Value ?? 0) > 0)
        {
            shape.HasOutline = true;
            shape.OutlineColorHex = theme.ResolveColorElement(lnRef);
        }

        // テキスト（先頭の実行書式を代表とする）
        List<A.Paragraph> paragraphs = sp.TextBody?.Elements<A.Paragraph>().ToList() ?? [];
        // Paragraphs join with '\n' and every a:t inside is concatenated; only the first run's
        // properties become the shape's font settings.
        shape.Text = string.Join("\n", paragraphs.Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))));
        A.RunProperties? rPr = paragraphs.SelectMany(p => p.Elements<A.Run>()).FirstOrDefault()?.RunProperties;
        if (rPr?.FontSize?.Value is int sz)
        {
            // sz is in hundredths of a point, so 1100 gives 11.
            shape.FontSizePt = sz / 100.0;
        }

        shape.IsBold = rPr?.Bold?.Value == true;
        shape.IsItalic = rPr?.Italic?.Value == true;
        shape.FontFamily = rPr?.GetFirstChild<A.LatinFont>()?.Typeface?.Value ?? string.Empty;
        // Text color comes from the first run's solid fill, else the style's fontRef color, else
        // empty.
        shape.TextColorHex = rPr?.GetFirstChild<A.SolidFill>() is { } textFill ? theme.ResolveColorElement(textFill)
            : style?.FontReference is { } fontRef ? theme.ResolveColorElement(fontRef) : string.Empty;

        // Alignment is taken from the first paragraph only.
        A.TextAlignmentTypeValues? algn = paragraphs.FirstOrDefault()?.ParagraphProperties?.Alignment?.Value;
        shape.TextAlignment = algn == A.TextAlignmentTypeValues.Center ? TextAlignmentKind.Center
            : algn == A.TextAlignmentTypeValues.Right ? TextAlignmentKind.Right
            : algn == A.TextAlignmentTypeValues.Justified ? TextAlignmentKind.Justify
            : TextAlignmentKind.Left;
        return shape;
    }

    /// <summary>
    /// Reads a chart part into the single-series model: the kind from the first recognised plot
    /// element, value and category columns and the row span from the first series' references, and
    /// a title.
    /// </summary>
    private static SpreadsheetChartModel? ReadChart(ChartPart chartPart)
    {
        C.Chart? chart = chartPart.ChartSpace?.GetFirstChild<C.Chart>();
        if (chart == null)
        {
            return null;
        }

        SpreadsheetChartModel model = new();
        OpenXmlElement? typeElement = chart.PlotArea?.ChildElements.FirstOrDefault(e => e is C.BarChart or C.Bar3DChart or C.LineChart or C.Line3DChart
            or C.PieChart or C.Pie3DChart or C.DoughnutChart or C.OfPieChart or C.ScatterChart or C.AreaChart or C.Area3DChart);
        // 3-D, doughnut and of-pie variants collapse to their flat kinds; a missing or unknown
        // plot element defaults to Column.
        model.ChartKind = typeElement switch
        {
            C.BarChart b => b.BarDirection?.Val?.Value == C.BarDirectionValues.Bar ? OfficeChartKind.Bar : OfficeChartKind.Column,
            C.Bar3DChart b => b.BarDirection?.Val?.Value == C.BarDirectionValues.Bar ? OfficeChartKind.Bar : OfficeChartKind.Column,
            C.LineChart or C.Line3DChart => OfficeChartKind.Line,
            C.PieChart or C.Pie3DChart or C.DoughnutChart or C.OfPieChart => OfficeChartKind.Pie,
            C.ScatterChart => OfficeChartKind.Scatter,
            C.AreaChart or C.Area3DChart => OfficeChartKind.Area,
            _ => OfficeChartKind.Column,
        };

        // 先頭系列の参照 → 項目列・値列・行範囲
        List<OpenXmlElement> series = typeElement?.ChildElements.Where(e => e.LocalName == "ser").ToList() ?? [];
        OpenXmlElement? ser = series.FirstOrDefault();
        string? catRef = ser?.ChildElements.FirstOrDefault(e => e.LocalName is "cat" or "xVal")?.Descendants<C.Formula>().FirstOrDefault()?.Text;
        string? valRef = ser?.ChildElements.FirstOrDefault(e => e.LocalName is "val" or "yVal")?.Descendants<C.Formula>().FirstOrDefault()?.Text;
        // Only the first area of the first series is used; rows come from the value reference and
        // only the column from the category reference. Example: val "Sheet1!$B$2:$B$10" gives
        // ValueColumn 2 and rows 2..10.
        if (TryParseRange(FirstArea(valRef), out int r1, out int c1, out int r2, out _))
        {
            model.ValueColumn = c1;
            model.StartRow = r1;
            model.EndRow = r2;
        }

        if (TryParseRange(FirstArea(catRef), out _, out int cc, out _, out _))
        {
            model.CategoryColumn = cc;
        }

        model.Title = chart.Title?.ChartText is { } tx ? ChartTextOf(tx) : string.Empty;
        // With no explicit title and the automatic title not deleted, a single-series chart takes
        // its series name as the title.
        if (model.Title.Length == 0 && chart.AutoTitleDeleted?.Val?.Value != true && series.Count == 1
            && ser?.GetFirstChild<C.SeriesText>() is { } seriesText)
        {
            model.Title = ChartTextOf(seriesText);
        }

        return model;
    }

    /// <summary>
    /// Rich text paragraphs joined by '\n'; otherwise the first cached value under the text
    /// element.
    /// </summary>
    private static string ChartTextOf(OpenXmlElement tx)
    {
        if (tx.Descendants<C.RichText>().FirstOrDefault() is { } rich)
        {
            return string.Join("\n", rich.Elements<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))));
        }

        return tx.Descendants<C.NumericValue>().FirstOrDefault()?.Text ?? string.Empty;
    }

    private static string? FirstArea(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // Outer parentheses of a multi-area reference are removed and only the text before the
        // first comma is kept.
        return reference.Trim('(', ')').Split(',')[0];
    }

    // ───────────────────────────── 保存 ─────────────────────────────

    public void SaveWorkbook(SpreadsheetWorkbookModel model, string path)
    {
        // The extension picks the package type; an unknown extension saves as a plain workbook,
        // and only macro-enabled types and add-ins get the VBA part.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        SpreadsheetDocumentType docType = ext switch
        {
            ".xlsm" => SpreadsheetDocumentType.MacroEnabledWorkbook,
            ".xltm" => SpreadsheetDocumentType.MacroEnabledTemplate,
            ".xlam" => SpreadsheetDocumentType.AddIn,
            ".xltx" => SpreadsheetDocumentType.Template,
            _ => SpreadsheetDocumentType.Workbook,
        };

        // An empty model still writes one blank sheet, and an out-of-range active index falls back
        // to the first sheet.
        List<SpreadsheetWorksheetModel> sheets = model.Worksheets.Count > 0 ? model.Worksheets : [new SpreadsheetWorksheetModel()];
        int active = model.ActiveSheetIndex >= 0 && model.ActiveSheetIndex < sheets.Count ? model.ActiveSheetIndex : 0;

        using SpreadsheetDocument doc = SpreadsheetDocument.Create(path, docType);
        WorkbookPart wbPart = doc.AddWorkbookPart();
        // The most common cell font becomes font 0, the workbook default.
        StyleWriter styles = new(MostUsedFont(sheets));
        SharedStrings sst = new();
        S.Sheets sheetList = new();
        S.DefinedNames names = new();

        for (int i = 0; i < sheets.Count; i++)
        {
            SpreadsheetWorksheetModel ws = sheets[i];
            WorksheetPart wsPart = wbPart.AddNewPart<WorksheetPart>();
            WriteWorksheet(wsPart, ws, i, i == active, styles, sst);
            // SheetId is position + 1, and each sheet gets its own relationship id.
            sheetList.Append(new S.Sheet { Name = ws.Name, SheetId = (uint)(i + 1), Id = wbPart.GetIdOfPart(wsPart) });

            if (!string.IsNullOrWhiteSpace(ws.PrintArea))
            {
                // Print area and filter range become reserved names scoped to this sheet by
                // position and qualified with its name; the filter database name is also hidden.
                names.Append(new S.DefinedName(SheetQualified(ws.Name, ws.PrintArea)) { Name = "_xlnm.Print_Area", LocalSheetId = (uint)i });
            }

            if (!string.IsNullOrWhiteSpace(ws.AutoFilterRange))
            {
                names.Append(new S.DefinedName(SheetQualified(ws.Name, ws.AutoFilterRange)) { Name = "_xlnm._FilterDatabase", LocalSheetId = (uint)i, Hidden = true });
            }
        }

        foreach (KeyValuePair<string, string> kv in model.DefinedNames)
        {
            if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            {
                // Defined names are written workbook-scoped without their leading '='.
                names.Append(new S.DefinedName(kv.Value.TrimStart('=')) { Name = kv.Key });
            }
        }

        S.Workbook workbook = new();
        workbook.AddNamespaceDeclaration("r", NsR);
        workbook.Append(new S.BookViews(new S.WorkbookView { ActiveTab = (uint)active }));
        workbook.Append(sheetList);
        if (names.HasChildren)
        {
            workbook.Append(names);
        }

        // キャッシュ値が古い可能性があるので、開くときに再計算させる
        workbook.Append(new S.CalculationProperties { CalculationId = 191029, FullCalculationOnLoad = true });
        wbPart.Workbook = workbook;

        // Styles and shared strings are built only after all sheets, because WriteWorksheet adds
        // formats and strings as it emits cells; the string part is left out when no cell used it.
        wbPart.AddNewPart<WorkbookStylesPart>().Stylesheet = styles.Build();
        if (sst.Items.Count > 0)
        {
            wbPart.AddNewPart<SharedStringTablePart>().SharedStringTable = sst.Build();
        }

        // マクロ有効形式なら VBA プロジェクトを埋め込む
        if (docType == SpreadsheetDocumentType.MacroEnabledWorkbook || docType == SpreadsheetDocumentType.MacroEnabledTemplate || docType == SpreadsheetDocumentType.AddIn)
        {
            // Raw project bytes are reused only when they form an OLE2 container with a PROJECT
            // stream; otherwise null is passed with the module list.
            VbaProjectPartIO.Write(wbPart, model.RawVbaProjectBytes is { } raw && IsVbaProjectContainer(raw) ? raw : null, model.VbaModules);
        }
    }

    /// <summary>vbaProject.bin そのものか（.xls 読込時はブック全体の OLE2 が入っている）</summary>
    private static bool IsVbaProjectContainer(byte[] raw)
    {
        // Any parse failure counts as not a project container.
        try
        {
            return Ole2CompoundFile.IsOle2Header(raw) && Ole2CompoundFile.Open(raw).HasStream("PROJECT");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the worksheet element by appending children in the order the worksheet schema sets:
    /// properties, dimension, views, format properties, columns, data, filter, merges, conditional
    /// formats, validations, hyperlinks, margins, setup, breaks, drawing and legacy drawing. Moving
    /// an append out of this order would produce a file that breaks the schema.
    /// </summary>
    private static void WriteWorksheet(WorksheetPart wsPart, SpreadsheetWorksheetModel ws, int sheetIndex, bool selected, StyleWriter styles, SharedStrings sst)
    {
        S.Worksheet x = new();
        x.AddNamespaceDeclaration("r", NsR);

        // Cells outside the sheet limits are dropped; an empty sheet still reports dimension
        // A1:A1.
        List<SpreadsheetCellModel> cells = ws.Cells.Values.Where(c => c.Row >= 1 && c.Row <= MaxRows && c.Column >= 1 && c.Column <= MaxCols).ToList();
        int maxRow = cells.Count > 0 ? cells.Max(c => c.Row) : 1;
        int maxCol = cells.Count > 0 ? cells.Max(c => c.Column) : 1;

        string tab = OfficeThemePalette.NormalizeRgbHex(ws.TabColorHex);
        if (tab.Length == 6)
        {
            // Colors are written as ARGB with an opaque FF alpha.
            x.Append(new S.SheetProperties(new S.TabColor { Rgb = "FF" + tab }));
        }

        x.Append(new S.SheetDimension { Reference = $"A1:{FormulaEvaluator.ToCellReference(maxRow, maxCol)}" });

        // ビュー
        S.SheetView view = new() { WorkbookViewId = 0 };
        if (selected) view.TabSelected = true;
        if (!ws.ShowGridLines) view.ShowGridLines = false;
        // Zoom is written only when positive and not 100, clamped to 10..400.
        if (ws.ZoomScalePercent is > 0 and not 100) view.ZoomScale = (uint)Math.Clamp(ws.ZoomScalePercent, 10, 400);
        if (ws.SheetViewMode.Equals("pagebreakpreview", StringComparison.OrdinalIgnoreCase)) view.View = S.SheetViewValues.PageBreakPreview;
        else if (ws.SheetViewMode.Equals("pagelayout", StringComparison.OrdinalIgnoreCase)) view.View = S.SheetViewValues.PageLayout;
        if (ws.FreezeRow > 0 || ws.FreezeColumn > 0)
        {
            // The active pane is the scrolling quadrant: bottom-right with frozen rows and
            // columns, bottom-left for rows only, top-right for columns only. topLeftCell is the
            // first unfrozen cell, so 2 frozen rows and 1 column give B3.
            S.PaneValues activePane = ws.FreezeRow > 0 && ws.FreezeColumn > 0 ? S.PaneValues.BottomRight
                : ws.FreezeRow > 0 ? S.PaneValues.BottomLeft : S.PaneValues.TopRight;
            S.Pane pane = new()
            {
                TopLeftCell = FormulaEvaluator.ToCellReference(ws.FreezeRow + 1, ws.FreezeColumn + 1),
                ActivePane = activePane,
                State = S.PaneStateValues.Frozen,
            };
            if (ws.FreezeColumn > 0) pane.HorizontalSplit = ws.FreezeColumn;
            if (ws.FreezeRow > 0) pane.VerticalSplit = ws.FreezeRow;
            view.Append(pane, new S.Selection { Pane = activePane });
        }

        x.Append(new S.SheetViews(view));

        double defaultRow = ws.DefaultRowHeightPt > 0 ? ws.DefaultRowHeightPt : 15;
        S.SheetFormatProperties sfp = new() { DefaultRowHeight = defaultRow };
        // 15 pt and 8.43 characters count as defaults: the custom flag and defaultColWidth are
        // written only when different, while defaultRowHeight is always written.
        if (Math.Abs(defaultRow - 15) > 0.01) sfp.CustomHeight = true;
        double defaultChars = ws.DefaultColumnWidth > 0 ? ws.DefaultColumnWidth : 8.43;
        if (Math.Abs(defaultChars - 8.43) > 0.01) sfp.DefaultColumnWidth = ToStoredWidth(defaultChars);
        x.Append(sfp);

        // 列（同じ幅・非表示が続く列はまとめる）
        List<int> colKeys = ws.ColumnWidths.Keys.Concat(ws.HiddenColumns).Where(c => c >= 1 && c <= MaxCols).Distinct().Order().ToList();
        if (colKeys.Count > 0)
        {
            S.Columns columns = new();
            int start = 0;
            // The loop runs one past the end so the last open run is flushed; each run takes width
            // and hidden flag from its first column.
            for (int i = 1; i <= colKeys.Count; i++)
            {
                if (i < colKeys.Count && colKeys[i] == colKeys[i - 1] + 1 && SameColumn(ws, colKeys[i], colKeys[start]))
                {
                    continue;
                }

                int c = colKeys[start];
                // A column with only a hidden flag is written at the sheet's default width without
                // customWidth.
                bool custom = ws.ColumnWidths.TryGetValue(c, out double chars);
                S.Column column = new()
                {
                    Min = (uint)c,
                    Max = (uint)colKeys[i - 1],
                    Width = ToStoredWidth(custom ? chars : defaultChars),
                };
                if (custom) column.CustomWidth = true;
                if (ws.HiddenColumns.Contains(c)) column.Hidden = true;
                columns.Append(column);
                start = i;
            }

            x.Append(columns);
        }

        // セル
        S.SheetData sheetData = new();
        // Rows go out in ascending order and include rows that only carry a height or hidden flag.
        Dictionary<int, List<SpreadsheetCellModel>> byRow = cells.GroupBy(c => c.Row).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Column).ToList());
        foreach (int r in byRow.Keys.Concat(ws.RowHeights.Keys).Concat(ws.HiddenRows).Where(r => r >= 1 && r <= MaxRows).Distinct().Order())
        {
            S.Row row = new() { RowIndex = (uint)r };
            if (ws.RowHeights.TryGetValue(r, out double ht) && ht > 0)
            {
                row.Height = ht;
                row.CustomHeight = true;
            }

            if (ws.HiddenRows.Contains(r)) row.Hidden = true;

            foreach (SpreadsheetCellModel cm in byRow.GetValueOrDefault(r) ?? [])
            {
                uint xf = styles.GetCellFormat(cm);
                // A cell with the default style and no value or formula is not written.
                if (xf == 0 && string.IsNullOrEmpty(cm.Value) && string.IsNullOrEmpty(cm.Formula))
                {
                    continue;
                }

                row.Append(BuildCell(cm, xf, ws, sst));
            }

            // A row with no written cells, height or hidden flag is left out.
            if (row.HasChildren || row.Height != null || row.Hidden != null)
            {
                sheetData.Append(row);
            }
        }

        x.Append(sheetData);

        // The filter range goes through the parser, so $ signs and sheet prefixes are dropped.
        if (TryParseRange(ws.AutoFilterRange, out int ar1, out int ac1, out int ar2, out int ac2))
        {
            x.Append(new S.AutoFilter { Reference = RangeText(ar1, ac1, ar2, ac2) });
        }

        // Unparseable merge text is skipped, and $ signs are removed from the rest.
        List<string> merges = ws.MergedRanges.Where(m => TryParseRange(m, out _, out _, out _, out _)).ToList();
        if (merges.Count > 0)
        {
            x.Append(new S.MergeCells(merges.Select(m => new S.MergeCell { Reference = m.Replace("$", string.Empty) })) { Count = (uint)merges.Count });
        }

        // 条件付き書式（列単位 → 列全体の sqref）
        int priority = 1;
        // Each model rule becomes its own conditionalFormatting element over a whole column,
        // priorities counting from 1 in list order.
        foreach (ConditionalFormattingRuleModel rule in ws.ConditionalFormattingRules)
        {
            S.ConditionalFormattingRule? cfRule = BuildConditionalRule(rule, styles);
            if (cfRule == null)
            {
                continue;
            }

            cfRule.Priority = priority++;
            x.Append(new S.ConditionalFormatting(cfRule) { SequenceOfReferences = new ListValue<StringValue> { InnerText = ColumnSqref(rule.ColumnIndex) } });
        }

        // 入力規則
        S.DataValidations validations = new();
        foreach (DataValidationModel dv in ws.DataValidations)
        {
            bool hasList = dv.AllowedValues.Count > 0;
            if (!hasList && string.IsNullOrEmpty(dv.PromptMessage))
            {
                continue;
            }

            // A validation with only a prompt is written as type none; lists are written as
            // literal quoted lists, not as the original range or name.
            S.DataValidation v = new()
            {
                Type = hasList ? S.DataValidationValues.List : S.DataValidationValues.None,
                AllowBlank = true,
                ShowErrorMessage = hasList,
                SequenceOfReferences = new ListValue<StringValue> { InnerText = ColumnSqref(dv.ColumnIndex) },
            };
            if (!string.IsNullOrEmpty(dv.PromptMessage))
            {
                v.ShowInputMessage = true;
                v.Prompt = dv.PromptMessage;
            }

            if (hasList)
            {
                v.Append(new S.Formula1("\"" + string.Join(",", dv.AllowedValues).Replace("\"", "\"\"") + "\""));
            }

            validations.Append(v);
        }

        if (validations.HasChildren)
        {
            validations.Count = (uint)validations.ChildElements.Count;
            x.Append(validations);
        }

        // ハイパーリンク
        S.Hyperlinks links = new();
        foreach (SpreadsheetCellModel cm in cells.Where(c => !string.IsNullOrWhiteSpace(c.HyperlinkUrl)).OrderBy(c => c.Row).ThenBy(c => c.Column))
        {
            S.Hyperlink link = new() { Reference = FormulaEvaluator.ToCellReference(cm.Row, cm.Column) };
            string url = cm.HyperlinkUrl.Trim();
            // A URL starting with '#' becomes an in-workbook location; anything else that parses
            // as a URI becomes an external relationship, including any '#' part; the rest are
            // dropped.
            int hash = url.IndexOf('#');
            if (hash == 0)
            {
                link.Location = url[1..];
            }
            else if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri? uri))
            {
                link.Id = wsPart.AddHyperlinkRelationship(uri, true).Id;
            }
            else
            {
                continue;
            }

            links.Append(link);
        }

        if (links.HasChildren)
        {
            x.Append(links);
        }

        x.Append(new S.PageMargins { Left = 0.7, Right = 0.7, Top = 0.75, Bottom = 0.75, Header = 0.3, Footer = 0.3 });
        // Page setup is written only for landscape or a positive scale other than 100.
        if (ws.IsLandscape || ws.PageScalePercent is > 0 and not 100)
        {
            S.PageSetup setup = new() { Orientation = ws.IsLandscape ? S.OrientationValues.Landscape : S.OrientationValues.Portrait };
            if (ws.PageScalePercent is > 0 and not 100) setup.Scale = (uint)Math.Clamp(ws.PageScalePercent, 10, 400);
            x.Append(setup);
        }

        List<int> rowBreaks = ws.ManualRowBreaks.Where(b => b > 0).Distinct().Order().ToList();
        if (rowBreaks.Count > 0)
        {
            // Each break is marked manual, and both counts equal the number of distinct positive
            // breaks.
            x.Append(new S.RowBreaks(rowBreaks.Select(b => new S.Break { Id = (uint)b, Max = MaxCols - 1, ManualPageBreak = true }))
            { Count = (uint)rowBreaks.Count, ManualBreakCount = (uint)rowBreaks.Count });
        }

        List<int> colBreaks = ws.ManualColBreaks.Where(b => b > 0).Distinct().Order().ToList();
        if (colBreaks.Count > 0)
        {
            x.Append(new S.ColumnBreaks(colBreaks.Select(b => new S.Break { Id = (uint)b, Max = MaxRows - 1, ManualPageBreak = true }))
            { Count = (uint)colBreaks.Count, ManualBreakCount = (uint)colBreaks.Count });
        }

        // A drawing part is created only when the sheet has shapes or charts.
        if (ws.Shapes.Count > 0 || ws.Charts.Count > 0)
        {
            DrawingsPart dp = wsPart.AddNewPart<DrawingsPart>();
            WriteDrawing(dp, ws);
            x.Append(new S.Drawing { Id = wsPart.GetIdOfPart(dp) });
        }

        // コメント（コメントパート + 表示用の VML）
        List<SpreadsheetCellModel> commented = cells.Where(c => !string.IsNullOrEmpty(c.Comment)).OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();
        // Comments need both the comments part and a VML drawing for their boxes; the VML ids are
        // derived from the sheet index so sheets do not share ids.
        if (commented.Count > 0)
        {
            WorksheetCommentsPart commentsPart = wsPart.AddNewPart<WorksheetCommentsPart>();
            // Every comment refers to the single author at index 0.
            commentsPart.Comments = new S.Comments(
                new S.Authors(new S.Author("DaldeTix")),
                new S.CommentList(commented.Select(c => new S.Comment(new S.CommentText(new S.Text(c.Comment) { Space = SpaceProcessingModeValues.Preserve }))
                {
                    Reference = FormulaEvaluator.ToCellReference(c.Row, c.Column),
                    AuthorId = 0,
                })));
            VmlDrawingPart vmlPart = wsPart.AddNewPart<VmlDrawingPart>();
            using (Stream s = vmlPart.GetStream(FileMode.Create))
            {
                byte[] vml = Encoding.UTF8.GetBytes(BuildCommentVml(commented, sheetIndex));
                s.Write(vml, 0, vml.Length);
            }

            x.Append(new S.LegacyDrawing { Id = wsPart.GetIdOfPart(vmlPart) });
        }

        // Assigned last, after every part and relationship id it references exists.
        wsPart.Worksheet = x;
    }

    /// <summary>
    /// Two columns match when both or neither have a width entry, the widths agree within 0.001 and
    /// their hidden flags agree.
    /// </summary>
    private static bool SameColumn(SpreadsheetWorksheetModel ws, int a, int b)
    {
        bool hasA = ws.ColumnWidths.TryGetValue(a, out double wa);
        bool hasB = ws.ColumnWidths.TryGetValue(b, out double wb);
        return hasA == hasB && Math.Abs(wa - wb) < 0.001 && ws.HiddenColumns.Contains(a) == ws.HiddenColumns.Contains(b);
    }

    /// <summary>
    /// Values matching these are written with the error type instead of as text.
    /// </summary>
    private static readonly HashSet<string> ErrorLiterals = new(StringComparer.OrdinalIgnoreCase)
    {
        "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA", "#SPILL!", "#CALC!", "#FIELD!", "#BLOCKED!", "#CONNECT!", "#BUSY!", "#UNKNOWN!",
    };

    /// <summary>
    /// Builds one c element. A formula is written in file form, and a cell owning a spill range
    /// becomes an array formula over it. The value type is chosen in order: number, boolean, error
    /// literal, formula string, shared string.
    /// </summary>
    private static S.Cell BuildCell(SpreadsheetCellModel cm, uint xf, SpreadsheetWorksheetModel ws, SharedStrings sst)
    {
        S.Cell cell = new() { CellReference = FormulaEvaluator.ToCellReference(cm.Row, cm.Column) };
        if (xf != 0)
        {
            cell.StyleIndex = xf;
        }

        string v = cm.Value ?? string.Empty;
        bool hasFormula = !string.IsNullOrEmpty(cm.Formula);
        if (hasFormula)
        {
            S.CellFormula f = new(ToFileFormula(cm.Formula));
            if (ws.SpillRanges.TryGetValue($"{cm.Row}:{cm.Column}", out var spill))
            {
                f.FormulaType = S.CellFormulaValues.Array;
                f.Reference = RangeText(cm.Row, cm.Column, spill.EndRow, spill.EndCol);
            }

            cell.CellFormula = f;
        }

        if (v.Length == 0)
        {
            return cell;
        }

        // Numbers are detected unless the cell is text-formatted with '@' and has no formula.
        // Example: "0012" stays a shared string, "1.5" is numeric and "true" becomes boolean 1.
        if ((hasFormula || cm.NumberFormat != "@") && TryNumber(v, out double number))
        {
            cell.CellValue = new S.CellValue(number.ToString(Inv));
        }
        else if (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
        {
            cell.DataType = S.CellValues.Boolean;
            cell.CellValue = new S.CellValue(v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? "1" : "0");
        }
        else if (ErrorLiterals.Contains(v))
        {
            cell.DataType = S.CellValues.Error;
            cell.CellValue = new S.CellValue(v.ToUpperInvariant());
        }
        else if (hasFormula)
        {
            // Text results of formulas are stored as str values rather than in the shared table.
            cell.DataType = S.CellValues.String;
            cell.CellValue = new S.CellValue(v);
        }
        else
        {
            cell.DataType = S.CellValues.SharedString;
            cell.CellValue = new S.CellValue(sst.IndexOf(v).ToString(Inv));
        }

        return cell;
    }

    /// <summary>数値として保存してよい文字列か（"0123" のような先頭ゼロは文字列扱い）</summary>
    private static bool TryNumber(string v, out double number)
    {
        // A leading zero followed by a digit keeps codes like "0123" as text while "0.5" still
        // counts; NaN and infinity are rejected.
        number = 0;
        if (v.Length > 1 && v[0] == '0' && char.IsDigit(v[1]))
        {
            return false;
        }

        return double.TryParse(v, NumberStyles.Float, Inv, out number) && double.IsFinite(number);
    }

    /// <summary>
    /// Turns a model rule into XML; each cellIs rule adds a new differential format, so identical
    /// colors get separate entries.
    /// </summary>
    private static S.ConditionalFormattingRule? BuildConditionalRule(ConditionalFormattingRuleModel rule, StyleWriter styles)
    {
        switch (rule.RuleKind)
        {
            case ConditionalFormattingRuleKind.GreaterThan:
            case ConditionalFormattingRuleKind.LessThan:
            case ConditionalFormattingRuleKind.Equal:
            case ConditionalFormattingRuleKind.Between:
                {
                    S.ConditionalFormattingRule r = new()
                    {
                        Type = S.ConditionalFormatValues.CellIs,
                        FormatId = styles.AddDifferentialFormat(rule.FillColorHex, rule.TextColorHex),
                        Operator = rule.RuleKind switch
                        {
                            ConditionalFormattingRuleKind.GreaterThan => S.ConditionalFormattingOperatorValues.GreaterThan,
                            ConditionalFormattingRuleKind.LessThan => S.ConditionalFormattingOperatorValues.LessThan,
                            ConditionalFormattingRuleKind.Equal => S.ConditionalFormattingOperatorValues.Equal,
                            _ => S.ConditionalFormattingOperatorValues.Between,
                        },
                    };
                    r.Append(new S.Formula(rule.Value1.ToString(Inv)));
                    if (rule.RuleKind == ConditionalFormattingRuleKind.Between)
                    {
                        r.Append(new S.Formula(rule.Value2.ToString(Inv)));
                    }

                    return r;
                }
            case ConditionalFormattingRuleKind.DataBar:
                {
                    // A positive Value1 becomes a numeric maximum; 0 or below writes an automatic
                    // max, matching how the reader fills Value1.
                    S.ConditionalFormatValueObject max = rule.Value1 > 0
                        ? new() { Type = S.ConditionalFormatValueObjectValues.Number, Val = rule.Value1.ToString(Inv) }
                        : new() { Type = S.ConditionalFormatValueObjectValues.Max };
                    return new S.ConditionalFormattingRule(new S.DataBar(
                        new S.ConditionalFormatValueObject { Type = S.ConditionalFormatValueObjectValues.Min },
                        max,
                        new S.Color { Rgb = "FF" + HexOr(rule.FillColorHex, "638EC6") }))
                    { Type = S.ConditionalFormatValues.DataBar };
                }
            case ConditionalFormattingRuleKind.ColorScale:
                {
                    // Both bounds at 0 mean automatic min and max; the scale runs from white to
                    // the fill color.
                    bool numeric = rule.Value1 != 0 || rule.Value2 != 0;
                    return new S.ConditionalFormattingRule(new S.ColorScale(
                        numeric ? new S.ConditionalFormatValueObject { Type = S.ConditionalFormatValueObjectValues.Number, Val = rule.Value1.ToString(Inv) }
                                : new S.ConditionalFormatValueObject { Type = S.ConditionalFormatValueObjectValues.Min },
                        numeric ? new S.ConditionalFormatValueObject { Type = S.ConditionalFormatValueObjectValues.Number, Val = rule.Value2.ToString(Inv) }
                                : new S.ConditionalFormatValueObject { Type = S.ConditionalFormatValueObjectValues.Max },
                        new S.Color { Rgb = "FFFFFFFF" },
                        new S.Color { Rgb = "FF" + HexOr(rule.FillColorHex, "63BE7B") }))
                    { Type = S.ConditionalFormatValues.ColorScale };
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Column 0 or below means every column; otherwise a full-height single-column range, e.g. 3
    /// gives C1:C1048576.
    /// </summary>
    private static string ColumnSqref(int column)
    {
        if (column <= 0)
        {
            return $"A1:XFD{MaxRows}";
        }

        string letters = ColumnName(column);
        return $"{letters}1:{letters}{MaxRows}";
    }

    /// <summary>
    /// Falls back when the color is missing or not six hex digits after normalising.
    /// </summary>
    private static string HexOr(string? hex, string fallback)
    {
        string h = OfficeThemePalette.NormalizeRgbHex(hex ?? string.Empty);
        return h.Length == 6 ? h : fallback;
    }

    // ───────────── 描画パートの書き出し ─────────────

    private static void WriteDrawing(DrawingsPart dp, SpreadsheetWorksheetModel ws)
    {
        // Writes the drawing part as one XML string: each shape and picture gets a two-cell anchor
        // from EffectiveAnchor, then each chart gets its own chart part and an anchor sized from
        // its pixel dimensions. Object ids start at 2 and rise by one per object across shapes and
        // charts.
        StringBuilder sb = new();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        sb.Append($"<xdr:wsDr xmlns:xdr=\"{NsXdr}\" xmlns:a=\"{NsA}\" xmlns:r=\"{NsR}\" xmlns:c=\"{NsC}\">");
        int id = 2;

        foreach (SpreadsheetShapeModel shape in ws.Shapes)
        {
            Anchor a = EffectiveAnchor(ws, shape);
            // The xfrm repeats the anchor as EMU measured from A1, with negative sizes clamped to
            // 0.
            string xfrm = $"<a:xfrm><a:off x=\"{DistanceEmu(ws, 1, 0, a.FromCol, a.FromColOff, false)}\" y=\"{DistanceEmu(ws, 1, 0, a.FromRow, a.FromRowOff, true)}\"/><a:ext cx=\"{Math.Max(0, DistanceEmu(ws, a.FromCol, a.FromColOff, a.ToCol, a.ToColOff, false))}\" cy=\"{Math.Max(0, DistanceEmu(ws, a.FromRow, a.FromRowOff, a.ToRow, a.ToRowOff, true))}\"/></a:xfrm>";
            // Pictures use editAs="oneCell" so they move with cells without resizing.
            sb.Append(shape.ImageData is { Length: > 0 } ? "<xdr:twoCellAnchor editAs=\"oneCell\">" : "<xdr:twoCellAnchor>");
            AppendMarkers(sb, a);

            if (shape.ImageData is { Length: > 0 } data)
            {
                // Each picture gets its own image part, typed from its leading bytes.
                ImagePart image = dp.AddImagePart(SniffImageType(data));
                using (MemoryStream ms = new(data))
                {
                    image.FeedData(ms);
                }

                sb.Append($"<xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"{id}\" name=\"Picture {id - 1}\"/><xdr:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></xdr:cNvPicPr></xdr:nvPicPr>");
                sb.Append($"<xdr:blipFill><a:blip r:embed=\"{dp.GetIdOfPart(image)}\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>");
                sb.Append($"<xdr:spPr>{xfrm}<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic>");
            }
            else
            {
                string prst = string.IsNullOrWhiteSpace(shape.PresetGeometry) ? "rect" : shape.PresetGeometry;
                sb.Append($"<xdr:sp macro=\"\" textlink=\"\"><xdr:nvSpPr><xdr:cNvPr id=\"{id}\" name=\"Shape {id - 1}\"/><xdr:cNvSpPr/></xdr:nvSpPr>");
                sb.Append($"<xdr:spPr>{xfrm}<a:prstGeom prst=\"{Esc(prst)}\"><a:avLst/></a:prstGeom>");
                // Fills and outlines are written as explicit solid colors or noFill; theme
                // references read earlier were already resolved to hex.
                sb.Append(shape.HasFill ? $"<a:solidFill><a:srgbClr val=\"{HexOr(shape.FillColorHex, "FFFFFF")}\"/></a:solidFill>" : "<a:noFill/>");
                sb.Append(shape.HasOutline
                    ? $"<a:ln w=\"{(long)Math.Round(shape.OutlineWidthPt * EmuPerPt)}\"><a:solidFill><a:srgbClr val=\"{HexOr(shape.OutlineColorHex, "000000")}\"/></a:solidFill></a:ln>"
                    : "<a:ln><a:noFill/></a:ln>");
                sb.Append("</xdr:spPr>");

                string algn = shape.TextAlignment switch
                {
                    TextAlignmentKind.Center => "ctr",
                    TextAlignmentKind.Right => "r",
                    TextAlignmentKind.Justify => "just",
                    _ => "l",
                };
                sb.Append("<xdr:txBody><a:bodyPr vertOverflow=\"clip\" rtlCol=\"0\" anchor=\"ctr\"/><a:lstStyle/>");
                // Text splits on line breaks into paragraphs; empty lines become empty paragraphs,
                // and every run repeats the shape's single font setting.
                foreach (string line in (shape.Text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                {
                    sb.Append($"<a:p><a:pPr algn=\"{algn}\"/>");
                    if (line.Length > 0)
                    {
                        // Size is written in hundredths of a point, falling back to 11 pt.
                        sb.Append($"<a:r><a:rPr lang=\"ja-JP\" sz=\"{(int)Math.Round((shape.FontSizePt > 0 ? shape.FontSizePt : 11) * 100)}\" b=\"{(shape.IsBold ? 1 : 0)}\" i=\"{(shape.IsItalic ? 1 : 0)}\">");
                        sb.Append($"<a:solidFill><a:srgbClr val=\"{HexOr(shape.TextColorHex, "000000")}\"/></a:solidFill>");
                        if (!string.IsNullOrEmpty(shape.FontFamily))
                        {
                            sb.Append($"<a:latin typeface=\"{Esc(shape.FontFamily)}\"/><a:ea typeface=\"{Esc(shape.FontFamily)}\"/>");
                        }

                        sb.Append($"</a:rPr><a:t>{Esc(line)}</a:t></a:r>");
                    }

                    sb.Append("</a:p>");
                }

                sb.Append("</xdr:txBody></xdr:sp>");
            }

            sb.Append("<xdr:clientData/></xdr:twoCellAnchor>");
            id++;
        }

        foreach (SpreadsheetChartModel chart in ws.Charts)
        {
            ChartPart chartPart = dp.AddNewPart<ChartPart>();
            using (MemoryStream ms = new(Encoding.UTF8.GetBytes(BuildChartXml(chart, ws))))
            {
                chartPart.FeedData(ms);
            }

            int fromRow = Math.Max(1, chart.PositionRow), fromCol = Math.Max(1, chart.PositionColumn);
            // Size defaults to 480 × 288 px; the pixel size becomes EMU and Advance walks columns
            // and rows from the top-left to find the end marker.
            var (toCol, toColOff) = Advance(ws, fromCol, 0, (long)Math.Round((chart.Width > 0 ? chart.Width : 480) * EmuPerPx), false);
            var (toRow, toRowOff) = Advance(ws, fromRow, 0, (long)Math.Round((chart.Height > 0 ? chart.Height : 288) * EmuPerPx), true);
            sb.Append("<xdr:twoCellAnchor>");
            AppendMarkers(sb, new Anchor(fromRow, 0, fromCol, 0, toRow, toRowOff, toCol, toColOff));
            sb.Append($"<xdr:graphicFrame macro=\"\"><xdr:nvGraphicFramePr><xdr:cNvPr id=\"{id}\" name=\"Chart {id - 1}\"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>");
            // The frame's own xfrm is zero; placement comes from the anchor markers.
            sb.Append("<xdr:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr:xfrm>");
            sb.Append($"<a:graphic><a:graphicData uri=\"{NsC}\"><c:chart r:id=\"{dp.GetIdOfPart(chartPart)}\"/></a:graphicData></a:graphic></xdr:graphicFrame>");
            sb.Append("<xdr:clientData/></xdr:twoCellAnchor>");
            id++;
        }

        sb.Append("</xdr:wsDr>");
        using MemoryStream drawing = new(Encoding.UTF8.GetBytes(sb.ToString()));
        dp.FeedData(drawing);
    }

    /// <summary>グループ内相対位置（RelX..RelH）を反映したセルアンカー</summary>
    private static Anchor EffectiveAnchor(SpreadsheetWorksheetModel ws, SpreadsheetShapeModel s)
    {
        // Start markers are at least row and column 1, and end markers no earlier than the start.
        int fromRow = Math.Max(1, s.FromRow), fromCol = Math.Max(1, s.FromCol);
        int toRow = Math.Max(fromRow, s.ToRow), toCol = Math.Max(fromCol, s.ToCol);
        Anchor a = new(fromRow, s.FromRowOffsetEmu, fromCol, s.FromColOffsetEmu, toRow, s.ToRowOffsetEmu, toCol, s.ToColOffsetEmu);
        // Shapes outside groups keep their stored anchor exactly, offsets included.
        if (s.RelX == 0 && s.RelY == 0 && s.RelW == 1 && s.RelH == 1)
        {
            return a;
        }

        // Otherwise the anchor is measured in EMU from A1, the relative rectangle applied and the
        // result mapped back to cells. Example: RelX 0.5 on a 1000000-EMU-wide anchor moves the
        // left edge 500000 EMU right.
        long x0 = DistanceEmu(ws, 1, 0, a.FromCol, a.FromColOff, false), y0 = DistanceEmu(ws, 1, 0, a.FromRow, a.FromRowOff, true);
        long w = DistanceEmu(ws, a.FromCol, a.FromColOff, a.ToCol, a.ToColOff, false), h = DistanceEmu(ws, a.FromRow, a.FromRowOff, a.ToRow, a.ToRowOff, true);
        return AnchorOfRect(ws, x0 + (long)(s.RelX * w), y0 + (long)(s.RelY * h), (long)(s.RelW * w), (long)(s.RelH * h));
    }

    /// <summary>シート左上からの EMU 矩形（x, y, cx, cy）をセルアンカーへ</summary>
    private static Anchor AnchorOfRect(SpreadsheetWorksheetModel ws, long x, long y, long cx, long cy)
    {
        // Each edge is found by walking from A1, so hidden rows and columns, which have size 0,
        // are stepped over.
        var (fc, fco) = Advance(ws, 1, 0, x, false);
        var (fr, fro) = Advance(ws, 1, 0, y, true);
        var (tc, tco) = Advance(ws, 1, 0, x + cx, false);
        var (tr, tro) = Advance(ws, 1, 0, y + cy, true);
        return new Anchor(fr, fro, fc, fco, tr, tro, tc, tco);
    }

    private static void AppendMarkers(StringBuilder sb, Anchor a)
    {
        // Markers are written 0-based, undoing the +1 in ReadMarker.
        sb.Append($"<xdr:from><xdr:col>{a.FromCol - 1}</xdr:col><xdr:colOff>{a.FromColOff}</xdr:colOff><xdr:row>{a.FromRow - 1}</xdr:row><xdr:rowOff>{a.FromRowOff}</xdr:rowOff></xdr:from>");
        sb.Append($"<xdr:to><xdr:col>{a.ToCol - 1}</xdr:col><xdr:colOff>{a.ToColOff}</xdr:colOff><xdr:row>{a.ToRow - 1}</xdr:row><xdr:rowOff>{a.ToRowOff}</xdr:rowOff></xdr:to>");
    }

    private static PartTypeInfo SniffImageType(byte[] d)
    {
        // Checks leading signature bytes for JPEG, GIF, BMP, TIFF and EMF; anything else is
        // declared PNG.
        if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8) return ImagePartType.Jpeg;
        if (d.Length > 4 && d[0] == (byte)'G' && d[1] == (byte)'I' && d[2] == (byte)'F') return ImagePartType.Gif;
        if (d.Length > 2 && d[0] == (byte)'B' && d[1] == (byte)'M') return ImagePartType.Bmp;
        if (d.Length > 4 && ((d[0] == (byte)'I' && d[1] == (byte)'I' && d[2] == 42) || (d[0] == (byte)'M' && d[1] == (byte)'M' && d[3] == 42))) return ImagePartType.Tiff;
        if (d.Length > 44 && d[0] == 1 && d[40] == (byte)' ' && d[41] == (byte)'E' && d[42] == (byte)'M' && d[43] == (byte)'F') return ImagePartType.Emf;
        return ImagePartType.Png;
    }

    /// <summary>
    /// Writes a minimal single-series chart whose references point at the sheet's value and
    /// category columns over StartRow..EndRow, with cached values taken from the model's cells.
    /// </summary>
    private static string BuildChartXml(SpreadsheetChartModel chart, SpreadsheetWorksheetModel ws)
    {
        // The sheet name is always quoted with inner apostrophes doubled, so a'b becomes 'a''b'.
        string sheet = "'" + ws.Name.Replace("'", "''") + "'";
        // Rows start at 1 or later and the end is no earlier than the start; a ValueColumn of 0
        // falls back to column A.
        int r1 = Math.Max(1, chart.StartRow), r2 = Math.Max(r1, chart.EndRow), vc = Math.Max(1, chart.ValueColumn);
        string valRef = $"{sheet}!${ColumnName(vc)}${r1}:${ColumnName(vc)}${r2}";
        string? catRef = chart.CategoryColumn > 0 ? $"{sheet}!${ColumnName(chart.CategoryColumn)}${r1}:${ColumnName(chart.CategoryColumn)}${r2}" : null;
        bool isScatter = chart.ChartKind == OfficeChartKind.Scatter;

        StringBuilder sb = new();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        sb.Append($"<c:chartSpace xmlns:c=\"{NsC}\" xmlns:a=\"{NsA}\" xmlns:r=\"{NsR}\"><c:roundedCorners val=\"0\"/><c:chart>");
        if (!string.IsNullOrEmpty(chart.Title))
        {
            sb.Append($"<c:title><c:tx><c:rich><a:bodyPr/><a:lstStyle/><a:p><a:r><a:t>{Esc(chart.Title)}</a:t></a:r></a:p></c:rich></c:tx><c:overlay val=\"0\"/></c:title><c:autoTitleDeleted val=\"0\"/>");
        }
        else
        {
            sb.Append("<c:autoTitleDeleted val=\"1\"/>");
        }

        sb.Append("<c:plotArea><c:layout/>");
        // Column and Bar share barChart and differ only in barDir.
        string typeTag = chart.ChartKind switch
        {
            OfficeChartKind.Line => "lineChart",
            OfficeChartKind.Pie => "pieChart",
            OfficeChartKind.Scatter => "scatterChart",
            OfficeChartKind.Area => "areaChart",
            _ => "barChart",
        };
        sb.Append($"<c:{typeTag}>");
        sb.Append(chart.ChartKind switch
        {
            OfficeChartKind.Column => "<c:barDir val=\"col\"/><c:grouping val=\"clustered\"/><c:varyColors val=\"0\"/>",
            OfficeChartKind.Bar => "<c:barDir val=\"bar\"/><c:grouping val=\"clustered\"/><c:varyColors val=\"0\"/>",
            OfficeChartKind.Pie => "<c:varyColors val=\"1\"/>",
            OfficeChartKind.Scatter => "<c:scatterStyle val=\"lineMarker\"/><c:varyColors val=\"0\"/>",
            _ => "<c:grouping val=\"standard\"/><c:varyColors val=\"0\"/>",
        });

        sb.Append("<c:ser><c:idx val=\"0\"/><c:order val=\"0\"/>");
        if (catRef != null)
        {
            List<string> labels = Enumerable.Range(r1, r2 - r1 + 1).Select(r => ws.TryGetCell(r, chart.CategoryColumn)?.Value ?? string.Empty).ToList();
            // Scatter x values are written as numbers only when every label parses as one;
            // otherwise they become string points.
            bool numericX = isScatter && labels.All(l => TryNumber(l, out _));
            sb.Append(isScatter ? "<c:xVal>" : "<c:cat>");
            if (numericX)
            {
                AppendNumRef(sb, catRef, labels);
            }
            else
            {
                sb.Append($"<c:strRef><c:f>{Esc(catRef)}</c:f><c:strCache><c:ptCount val=\"{labels.Count}\"/>");
                for (int i = 0; i < labels.Count; i++)
                {
                    sb.Append($"<c:pt idx=\"{i}\"><c:v>{Esc(labels[i])}</c:v></c:pt>");
                }

                sb.Append("</c:strCache></c:strRef>");
            }

            sb.Append(isScatter ? "</c:xVal>" : "</c:cat>");
        }

        sb.Append(isScatter ? "<c:yVal>" : "<c:val>");
        // Non-numeric values are left out of the cache while ptCount still counts them, leaving
        // gaps at those indices.
        AppendNumRef(sb, valRef, Enumerable.Range(r1, r2 - r1 + 1).Select(r => ws.TryGetCell(r, vc)?.Value ?? string.Empty).ToList());
        sb.Append(isScatter ? "</c:yVal>" : "</c:val>");
        if (chart.ChartKind is OfficeChartKind.Line or OfficeChartKind.Scatter)
        {
            sb.Append("<c:smooth val=\"0\"/>");
        }

        sb.Append("</c:ser>");
        // Axis ids 1001 and 1002 tie the plot to the axes written below; pie charts get no axes.
        sb.Append(chart.ChartKind switch
        {
            OfficeChartKind.Pie => "<c:firstSliceAng val=\"0\"/>",
            OfficeChartKind.Line => "<c:marker val=\"1\"/><c:axId val=\"1001\"/><c:axId val=\"1002\"/>",
            OfficeChartKind.Column or OfficeChartKind.Bar => "<c:gapWidth val=\"150\"/><c:axId val=\"1001\"/><c:axId val=\"1002\"/>",
            _ => "<c:axId val=\"1001\"/><c:axId val=\"1002\"/>",
        });
        sb.Append($"</c:{typeTag}>");

        if (chart.ChartKind != OfficeChartKind.Pie)
        {
            // Horizontal bars put the category axis on the left and the value axis at the bottom;
            // other kinds swap these.
            string catPos = chart.ChartKind == OfficeChartKind.Bar ? "l" : "b";
            string valPos = chart.ChartKind == OfficeChartKind.Bar ? "b" : "l";
            const string common = "<c:scaling><c:orientation val=\"minMax\"/></c:scaling><c:delete val=\"0\"/>";
            if (isScatter)
            {
                // Scatter charts get a second value axis in place of a category axis.
                sb.Append($"<c:valAx><c:axId val=\"1001\"/>{common}<c:axPos val=\"b\"/><c:numFmt formatCode=\"General\" sourceLinked=\"1\"/><c:tickLblPos val=\"nextTo\"/><c:crossAx val=\"1002\"/><c:crosses val=\"autoZero\"/><c:crossBetween val=\"midCat\"/></c:valAx>");
            }
            else
            {
                sb.Append($"<c:catAx><c:axId val=\"1001\"/>{common}<c:axPos val=\"{catPos}\"/><c:numFmt formatCode=\"General\" sourceLinked=\"1\"/><c:tickLblPos val=\"nextTo\"/><c:crossAx val=\"1002\"/><c:crosses val=\"autoZero\"/><c:auto val=\"1\"/><c:lblAlgn val=\"ctr\"/><c:lblOffset val=\"100\"/></c:catAx>");
            }

            sb.Append($"<c:valAx><c:axId val=\"1002\"/>{common}<c:axPos val=\"{valPos}\"/><c:majorGridlines/><c:numFmt formatCode=\"General\" sourceLinked=\"1\"/><c:tickLblPos val=\"nextTo\"/><c:crossAx val=\"1001\"/><c:crosses val=\"autoZero\"/><c:crossBetween val=\"{(isScatter ? "midCat" : "between")}\"/></c:valAx>");
        }

        sb.Append("</c:plotArea>");
        if (chart.ChartKind == OfficeChartKind.Pie)
        {
            sb.Append("<c:legend><c:legendPos val=\"r\"/><c:overlay val=\"0\"/></c:legend>");
        }

        sb.Append("<c:plotVisOnly val=\"1\"/><c:dispBlanksAs val=\"gap\"/></c:chart></c:chartSpace>");
        return sb.ToString();
    }

    private static void AppendNumRef(StringBuilder sb, string reference, List<string> values)
    {
        sb.Append($"<c:numRef><c:f>{Esc(reference)}</c:f><c:numCache><c:formatCode>General</c:formatCode><c:ptCount val=\"{values.Count}\"/>");
        for (int i = 0; i < values.Count; i++)
        {
            if (TryNumber(values[i], out double n))
            {
                sb.Append($"<c:pt idx=\"{i}\"><c:v>{n.ToString(Inv)}</c:v></c:pt>");
            }
        }

        sb.Append("</c:numCache></c:numRef>");
    }

    /// <summary>コメント表示用の最小 VML</summary>
    private static string BuildCommentVml(List<SpreadsheetCellModel> commented, int sheetIndex)
    {
        // Writes the VML behind comment boxes: one hidden note per commented cell with its 0-based
        // row and column. Both the idmap and the shape ids are derived from the sheet index.
        StringBuilder sb = new();
        sb.Append("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">");
        sb.Append($"<o:shapelayout v:ext=\"edit\"><o:idmap v:ext=\"edit\" data=\"{sheetIndex + 1}\"/></o:shapelayout>");
        sb.Append("<v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\" path=\"m,l,21600r21600,l21600,xe\"><v:stroke joinstyle=\"miter\"/><v:path gradientshapeok=\"t\" o:connecttype=\"rect\"/></v:shapetype>");
        int n = 1;
        foreach (SpreadsheetCellModel c in commented)
        {
            int row0 = c.Row - 1, col0 = c.Column - 1;
            sb.Append($"<v:shape id=\"_x0000_s{(sheetIndex + 1) * 1024 + n}\" type=\"#_x0000_t202\" style=\"position:absolute;margin-left:59.25pt;margin-top:1.5pt;width:108pt;height:59.25pt;z-index:{n};visibility:hidden\" fillcolor=\"#ffffe1\" o:insetmode=\"auto\">");
            sb.Append("<v:fill color2=\"#ffffe1\"/><v:shadow on=\"t\" color=\"black\" obscured=\"t\"/><v:path o:connecttype=\"none\"/><v:textbox style=\"mso-direction-alt:auto\"><div style=\"text-align:left\"></div></v:textbox>");
            // The anchor lists column, offset, row, offset for two corners, spanning from one
            // column right of the cell to three columns right, and from one row above to three
            // rows below.
            sb.Append($"<x:ClientData ObjectType=\"Note\"><x:MoveWithCells/><x:SizeWithCells/><x:Anchor>{col0 + 1}, 15, {Math.Max(0, row0 - 1)}, 10, {col0 + 3}, 15, {row0 + 3}, 4</x:Anchor><x:AutoFill>False</x:AutoFill><x:Row>{row0}</x:Row><x:Column>{col0}</x:Column></x:ClientData></v:shape>");
            n++;
        }

        sb.Append("</xml>");
        return sb.ToString();
    }

    // ───────────── 共通ヘルパー（位置・参照・文字列）─────────────

    /// <summary>保存幅（余白込み）→ 表示文字数（Excel 既定の最大数字幅 7px）</summary>
    private static double ToCharWidth(double stored) => Math.Max(0, Math.Truncate((stored * 7 - 5) / 7 * 100 + 0.5) / 100);

    /// <summary>
    /// Inverse of ToCharWidth: adds 5 px padding to the 7 px digit width and truncates to 1/256
    /// character, so 8.43 becomes 9.140625.
    /// </summary>
    private static double ToStoredWidth(double chars) => Math.Truncate((chars * 7 + 5) / 7 * 256) / 256;

    /// <summary>
    /// Size of one row or column in EMU; hidden ones are 0. Rows use their height or the default in
    /// points; columns turn characters into pixels (chars × 7 + 5, or chars × 12 below one
    /// character) and then EMU. Example: 8.43 characters gives 64 px, 609600 EMU.
    /// </summary>
    private static long SizeEmu(SpreadsheetWorksheetModel ws, int index, bool isRow)
    {
        if (isRow)
        {
            if (ws.HiddenRows.Contains(index)) return 0;
            double pt = ws.RowHeights.TryGetValue(index, out double h) && h > 0 ? h : (ws.DefaultRowHeightPt > 0 ? ws.DefaultRowHeightPt : 15);
            return (long)Math.Round(pt * EmuPerPt);
        }

        if (ws.HiddenColumns.Contains(index)) return 0;
        double chars = ws.ColumnWidths.TryGetValue(index, out double w) && w > 0 ? w : (ws.DefaultColumnWidth > 0 ? ws.DefaultColumnWidth : 8.43);
        double px = chars < 1 ? Math.Round(chars * 12) : Math.Round(chars * 7 + 5);
        return (long)px * EmuPerPx;
    }

    /// <summary>(index, offset) から length EMU 進んだ位置</summary>
    private static (int Index, long Offset) Advance(SpreadsheetWorksheetModel ws, int index, long offset, long length, bool isRow)
    {
        // Walks forward cell by cell, subtracting each size while the remaining length covers it;
        // what is left becomes the offset into the cell where the walk stops. At the last row or
        // column the walk stops and any excess stays in the offset. Example: 700000 EMU from
        // column 1 over default 609600-EMU columns ends in column 2 at offset 90400.
        int limit = isRow ? MaxRows : MaxCols;
        long remaining = offset + Math.Max(0, length);
        int i = Math.Max(1, index);
        while (i < limit)
        {
            long size = SizeEmu(ws, i, isRow);
            if (remaining < size)
            {
                break;
            }

            remaining -= size;
            i++;
        }

        return (i, remaining);
    }

    /// <summary>
    /// EMU between two positions: sizes of the cells from fromIndex up to toIndex, minus the start
    /// offset plus the end offset; negative when the end lies before the start.
    /// </summary>
    private static long DistanceEmu(SpreadsheetWorksheetModel ws, int fromIndex, long fromOffset, int toIndex, long toOffset, bool isRow)
    {
        long total = toOffset - fromOffset;
        for (int i = fromIndex; i < toIndex; i++)
        {
            total += SizeEmu(ws, i, isRow);
        }

        return total;
    }

    private static bool TryParseCell(string? reference, out int row, out int col)
    {
        // Letters then digits, each allowing '$'; either part may be missing, so "B" gives column
        // 2 and row 0 and "12" gives row 12 and column 0. Example: "$AA$10" gives column 27, row
        // 10. Leftover characters make it fail.
        row = col = 0;
        if (string.IsNullOrEmpty(reference))
        {
            return false;
        }

        int i = 0;
        while (i < reference.Length && (char.IsAsciiLetter(reference[i]) || reference[i] == '$'))
        {
            if (reference[i] != '$') col = col * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            i++;
        }

        while (i < reference.Length && (char.IsAsciiDigit(reference[i]) || reference[i] == '$'))
        {
            if (reference[i] != '$') row = row * 10 + (reference[i] - '0');
            i++;
        }

        return i == reference.Length && (row > 0 || col > 0);
    }

    /// <summary>"A1" / "A1:B2" / "A:B" / "1:3"（シート名・$ 付き可）を 1 始まりの矩形へ</summary>
    private static bool TryParseRange(string? reference, out int r1, out int c1, out int r2, out int c2)
    {
        // Strips any prefix up to the last '!', accepts one or two parts and fills a missing row
        // or column with the sheet limits; corners are reordered so r1 ≤ r2 and c1 ≤ c2. Example:
        // "Sheet1!$C:$A" gives rows 1..1048576 and columns 1..3.
        r1 = c1 = r2 = c2 = 0;
        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        string area = reference.Trim();
        int bang = area.LastIndexOf('!');
        if (bang >= 0) area = area[(bang + 1)..];
        string[] parts = area.Split(':');
        if (parts.Length > 2 || !TryParseCell(parts[0], out int ar, out int ac) || !TryParseCell(parts[^1], out int br, out int bc))
        {
            return false;
        }

        // 列だけ・行だけの参照は全行・全列に広げる
        r1 = ar == 0 ? 1 : ar;
        c1 = ac == 0 ? 1 : ac;
        r2 = br == 0 ? MaxRows : br;
        c2 = bc == 0 ? MaxCols : bc;
        if (r1 > r2) (r1, r2) = (r2, r1);
        if (c1 > c2) (c1, c2) = (c2, c1);
        return true;
    }

    private static string RangeText(int r1, int c1, int r2, int c2)
        => r1 == r2 && c1 == c2 ? FormulaEvaluator.ToCellReference(r1, c1) : $"{FormulaEvaluator.ToCellReference(r1, c1)}:{FormulaEvaluator.ToCellReference(r2, c2)}";

    /// <summary>
    /// Takes the A1-style reference for row 1 and drops its last character, so 28 gives "AB1" and
    /// then "AB".
    /// </summary>
    private static string ColumnName(int col) => FormulaEvaluator.ToCellReference(1, col)[..^1];

    /// <summary>"A1:B2" を "'Sheet'!$A$1:$B$2" へ（既にシート付きならそのまま）</summary>
    private static string SheetQualified(string sheetName, string range)
    {
        // Text that already names a sheet or does not parse is returned as is; otherwise absolute
        // references get the quoted sheet name, so "A1:B2" on sheet Data becomes 'Data'!$A$1:$B$2.
        string r = range.Trim().TrimStart('=');
        if (r.Contains('!') || !TryParseRange(r, out int r1, out int c1, out int r2, out int c2))
        {
            return r;
        }

        return $"'{sheetName.Replace("'", "''")}'!${ColumnName(c1)}${r1}:${ColumnName(c2)}${r2}";
    }

    /// <summary>
    /// Joins a t child and each run's text, ignoring other children, then decodes escapes.
    /// </summary>
    private static string ReadRichText(OpenXmlElement item)
    {
        StringBuilder sb = new();
        foreach (OpenXmlElement child in item.ChildElements)
        {
            if (child is S.Text t) sb.Append(t.Text);
            else if (child is S.Run run) sb.Append(run.Text?.Text);
        }

        return DecodeEscapes(sb.ToString());
    }

    /// <summary>OOXML の "_xHHHH_" エスケープを戻す</summary>
    private static string DecodeEscapes(string text)
        => text.Contains("_x", StringComparison.Ordinal)
            ? Regex.Replace(text, "_x([0-9A-Fa-f]{4})_", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())
            : text;

    /// <summary>
    /// XML-escapes text placed into the hand-built XML strings.
    /// </summary>
    private static string Esc(string text) => SecurityElement.Escape(text) ?? string.Empty;

    /// <summary>
    /// Most frequent non-blank cell font over all sheets; ties go to the first group met, and the
    /// fallback name is used when no cell names a font.
    /// </summary>
    private static string MostUsedFont(List<SpreadsheetWorksheetModel> sheets)
        => sheets.SelectMany(s => s.Cells.Values).Select(c => c.FontFamily).Where(f => !string.IsNullOrWhiteSpace(f))
            .GroupBy(f => f).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "Calibri";

    // ───────────── 数式テキストの変換 ─────────────

    private static readonly Regex CellRefRegex = new(@"(?<![A-Za-z0-9_.])(\$?)([A-Za-z]{1,3})(\$?)([0-9]{1,7})(?![A-Za-z0-9_(!])", RegexOptions.Compiled);
    /// <summary>
    /// CellRefRegex matches A1-style references not preceded by a letter, digit, '_' or '.' and not
    /// followed by a name character, '(' or '!', so function names and sheet prefixes stay
    /// untouched. IdentifierRegex matches names not preceded by '$' or '!'.
    /// </summary>
    private static readonly Regex IdentifierRegex = new(@"(?<![A-Za-z0-9_.$!])[A-Za-z_][A-Za-z0-9_.]*", RegexOptions.Compiled);

    // ファイル上で "_xlfn." 接頭辞が必要な関数（Excel 2010 以降の追加分）
    private static readonly HashSet<string> FutureFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "AGGREGATE", "ACOT", "ACOTH", "ARABIC", "ARRAYTOTEXT", "BASE", "BETA.DIST", "BETA.INV", "BINOM.DIST", "BINOM.DIST.RANGE", "BINOM.INV",
        "BITAND", "BITLSHIFT", "BITOR", "BITRSHIFT", "BITXOR", "BYCOL", "BYROW", "CEILING.MATH", "CEILING.PRECISE", "CHISQ.DIST", "CHISQ.DIST.RT",
        "CHISQ.INV", "CHISQ.INV.RT", "CHISQ.TEST", "CHOOSECOLS", "CHOOSEROWS", "COMBINA", "CONCAT", "CONFIDENCE.NORM", "CONFIDENCE.T", "COT", "COTH",
        "COVARIANCE.P", "COVARIANCE.S", "CSC", "CSCH", "DAYS", "DECIMAL", "DROP", "ENCODEURL", "ERF.PRECISE", "ERFC.PRECISE", "EXPAND", "EXPON.DIST",
        "F.DIST", "F.DIST.RT", "F.INV", "F.INV.RT", "F.TEST", "FILTERXML", "FLOOR.MATH", "FLOOR.PRECISE", "FORECAST.LINEAR", "FORMULATEXT", "GAMMA",
        "GAMMA.DIST", "GAMMA.INV", "GAMMALN.PRECISE", "GAUSS", "HSTACK", "HYPGEOM.DIST", "IFNA", "IFS", "IMCOSH", "IMCOT", "IMCSC", "IMCSCH", "IMSEC",
        "IMSECH", "IMSINH", "IMTAN", "ISFORMULA", "ISOMITTED", "ISOWEEKNUM", "LAMBDA", "LET", "LOGNORM.DIST", "LOGNORM.INV", "MAKEARRAY", "MAP",
        "MAXIFS", "MINIFS", "MODE.MULT", "MODE.SNGL", "MUNIT", "NEGBINOM.DIST", "NORM.DIST", "NORM.INV", "NORM.S.DIST", "NORM.S.INV", "NUMBERVALUE",
        "PDURATION", "PERCENTILE.EXC", "PERCENTILE.INC", "PERCENTRANK.EXC", "PERCENTRANK.INC", "PERMUTATIONA", "PHI", "POISSON.DIST", "QUARTILE.EXC",
        "QUARTILE.INC", "RANDARRAY", "RANK.AVG", "RANK.EQ", "REDUCE", "RRI", "SCAN", "SEC", "SECH", "SEQUENCE", "SHEET", "SHEETS", "SKEW.P", "SORTBY",
        "STDEV.P", "STDEV.S", "SWITCH", "T.DIST", "T.DIST.2T", "T.DIST.RT", "T.INV", "T.INV.2T", "T.TEST", "TAKE", "TEXTAFTER", "TEXTBEFORE",
        "TEXTJOIN", "TEXTSPLIT", "TOCOL", "TOROW", "UNICHAR", "UNICODE", "UNIQUE", "VALUETOTEXT", "VAR.P", "VAR.S", "VSTACK", "WEBSERVICE",
        "WEIBULL.DIST", "WRAPCOLS", "WRAPROWS", "XLOOKUP", "XMATCH", "XOR", "Z.TEST",
    };

    /// <summary>
    /// FILTER and SORT need the extra _xlws. segment after _xlfn.
    /// </summary>
    private static readonly HashSet<string> WorksheetFutureFunctions = new(StringComparer.OrdinalIgnoreCase) { "FILTER", "SORT" };

    /// <summary>共有数式の相対参照をずらす</summary>
    private static string ShiftFormula(string formula, int dRow, int dCol)
    {
        // Shifts only references outside quoted text and leaves $-anchored parts fixed; a
        // reference moved before row 1 or column A becomes #REF!. Example: shifting "A1+$B$2+C$3"
        // by one row and one column gives "B2+$B$2+D$3".
        if (dRow == 0 && dCol == 0)
        {
            return formula;
        }

        return MapOutsideQuotes(formula, seg => CellRefRegex.Replace(seg, m =>
        {
            int col = Formula.CalculationEngine.ColumnLettersToIndex(m.Groups[2].Value);
            // Matches beyond the sheet limits, such as XFE1, are left as they are.
            if (!int.TryParse(m.Groups[4].Value, out int row) || col > MaxCols || row < 1 || row > MaxRows)
            {
                return m.Value;
            }

            if (m.Groups[1].Length == 0) col += dCol;
            if (m.Groups[3].Length == 0) row += dRow;
            return col < 1 || row < 1 ? "#REF!" : m.Groups[1].Value + ColumnName(col) + m.Groups[3].Value + row;
        }));
    }

    /// <summary>モデルの数式 → ファイル上の数式（先頭 "=" を外し、新しい関数・LET/LAMBDA 引数名へ接頭辞）</summary>
    private static string ToFileFormula(string formula)
    {
        // Drops the leading '=' and, outside quotes, prefixes names: a call to a function in the
        // sets gets _xlfn. (FILTER and SORT _xlfn._xlws.), and a LET or LAMBDA parameter name gets
        // _xlpm. Example: "=LET(x,1,x+1)" becomes "_xlfn.LET(_xlpm.x,1,_xlpm.x+1)", which the
        // reader strips again.
        string f = formula.StartsWith('=') ? formula[1..] : formula;
        HashSet<string> parameters = CollectLambdaParameters(f);
        return MapOutsideQuotes(f, seg => IdentifierRegex.Replace(seg, m =>
        {
            int next = m.Index + m.Length;
            while (next < seg.Length && seg[next] == ' ') next++;
            // A name counts as a call when the next non-space character is '('.
            bool isCall = next < seg.Length && seg[next] == '(';
            if (isCall && WorksheetFutureFunctions.Contains(m.Value)) return "_xlfn._xlws." + m.Value;
            if (isCall && FutureFunctions.Contains(m.Value)) return "_xlfn." + m.Value;
            if (parameters.Contains(m.Value)) return "_xlpm." + m.Value;
            return m.Value;
        }));
    }

    private static HashSet<string> CollectLambdaParameters(string f)
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // For LET, arguments at even positions except the last are names; for LAMBDA every
        // argument except the last is a parameter. Only plain identifiers are collected,
        // case-insensitively, and they are prefixed wherever they occur in the formula.
        foreach (Match m in Regex.Matches(f, @"(?<![A-Za-z0-9_.])(LET|LAMBDA)\s*\(", RegexOptions.IgnoreCase))
        {
            List<string> args = SplitArguments(f, m.Index + m.Length);
            bool isLet = m.Groups[1].Value.Equals("LET", StringComparison.OrdinalIgnoreCase);
            for (int i = 0; i < args.Count - 1; i++)
            {
                string a = args[i].Trim();
                if ((!isLet || i % 2 == 0) && Regex.IsMatch(a, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                {
                    names.Add(a);
                }
            }
        }

        return names;
    }

    private static List<string> SplitArguments(string f, int start)
    {
        // Splits top-level arguments from start up to the matching ')' or '}'; quoted strings and
        // sheet names are skipped whole, and without a closing bracket the trailing argument is
        // not returned.
        List<string> args = [];
        int depth = 0, begin = start;
        for (int i = start; i < f.Length; i++)
        {
            char ch = f[i];
            if (ch is '"' or '\'')
            {
                int close = f.IndexOf(ch, i + 1);
                i = close < 0 ? f.Length : close;
            }
            else if (ch is '(' or '{') depth++;
            else if (ch is ')' or '}')
            {
                if (depth-- == 0)
                {
                    args.Add(f[begin..i]);
                    return args;
                }
            }
            else if (ch == ',' && depth == 0)
            {
                args.Add(f[begin..i]);
                begin = i + 1;
            }
        }

        return args;
    }

    /// <summary>文字列リテラル・引用符付きシート名の外側だけを変換する</summary>
    private static string MapOutsideQuotes(string formula, Func<string, string> map)
    {
        StringBuilder sb = new();
        int i = 0;
        // Alternates between mapped plain segments and quoted runs copied verbatim, a doubled
        // quote staying inside its run; an unterminated quote copies the rest of the formula
        // unchanged.
        while (i < formula.Length)
        {
            int q = formula.IndexOfAny(['"', '\''], i);
            if (q < 0)
            {
                sb.Append(map(formula[i..]));
                break;
            }

            sb.Append(map(formula[i..q]));
            char quote = formula[q];
            int end = q + 1;
            while (end < formula.Length)
            {
                if (formula[end] == quote)
                {
                    if (end + 1 < formula.Length && formula[end + 1] == quote)
                    {
                        end += 2;
                        continue;
                    }

                    break;
                }

                end++;
            }

            end = Math.Min(end, formula.Length - 1);
            sb.Append(formula, q, end - q + 1);
            i = end + 1;
        }

        return sb.ToString();
    }

    // ───────────── 共有文字列 ─────────────

    private sealed class SharedStrings
    {
        /// <summary>
        /// Deduplicates strings in first-use order; _refs counts every lookup, so count is total
        /// uses and uniqueCount the number of distinct strings.
        /// </summary>
        private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
        public List<string> Items { get; } = [];
        private int _refs;

        public int IndexOf(string text)
        {
            _refs++;
            if (!_index.TryGetValue(text, out int i))
            {
                i = Items.Count;
                _index[text] = i;
                Items.Add(text);
            }

            return i;
        }

        public S.SharedStringTable Build()
            => new(Items.Select(t => new S.SharedStringItem(new S.Text(t) { Space = SpaceProcessingModeValues.Preserve })))
            {
                Count = (uint)_refs,
                UniqueCount = (uint)Items.Count,
            };
    }

    // ───────────── スタイル（読み込み）─────────────

    private static readonly Dictionary<uint, string> BuiltInFormats = new()
    {
        [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00",
        [5] = "\"$\"#,##0_);\\(\"$\"#,##0\\)", [6] = "\"$\"#,##0_);[Red]\\(\"$\"#,##0\\)",
        [7] = "\"$\"#,##0.00_);\\(\"$\"#,##0.00\\)", [8] = "\"$\"#,##0.00_);[Red]\\(\"$\"#,##0.00\\)",
        [9] = "0%", [10] = "0.00%", [11] = "0.00E+00", [12] = "# ?/?", [13] = "# ??/??",
        [14] = "m/d/yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy", [18] = "h:mm AM/PM", [19] = "h:mm:ss AM/PM",
        [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yyyy h:mm",
        [27] = "[$-411]ge.m.d", [28] = "[$-411]ggge\"年\"m\"月\"d\"日\"", [29] = "[$-411]ggge\"年\"m\"月\"d\"日\"", [30] = "m/d/yy",
        [31] = "yyyy\"年\"m\"月\"d\"日\"", [32] = "h\"時\"mm\"分\"", [33] = "h\"時\"mm\"分\"ss\"秒\"", [34] = "yyyy\"年\"m\"月\"", [35] = "m\"月\"d\"日\"",
        [36] = "[$-411]ge.m.d", [37] = "#,##0 ;(#,##0)", [38] = "#,##0 ;[Red](#,##0)", [39] = "#,##0.00;(#,##0.00)", [40] = "#,##0.00;[Red](#,##0.00)",
        [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mmss.0", [48] = "##0.0E+0", [49] = "@",
        [50] = "[$-411]ge.m.d", [51] = "[$-411]ggge\"年\"m\"月\"d\"日\"", [52] = "yyyy\"年\"m\"月\"", [53] = "m\"月\"d\"日\"",
        [54] = "[$-411]ggge\"年\"m\"月\"d\"日\"", [55] = "yyyy\"年\"m\"月\"", [56] = "m\"月\"d\"日\"", [57] = "[$-411]ge.m.d", [58] = "[$-411]ggge\"年\"m\"月\"d\"日\"",
    };

    // 書き出し時に組み込み番号で書いてよい書式（ロケールに依存しないもの）
    private static readonly uint[] PortableFormatIds = [1, 2, 3, 4, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 37, 38, 39, 40, 45, 46, 47, 48, 49];

    /// <summary>
    /// Default indexed palette; a stylesheet's indexedColors replaces entries from the start and
    /// the remaining entries keep these defaults.
    /// </summary>
    private static readonly string[] IndexedPalette = (
        "000000 FFFFFF FF0000 00FF00 0000FF FFFF00 FF00FF 00FFFF 000000 FFFFFF FF0000 00FF00 0000FF FFFF00 FF00FF 00FFFF " +
        "800000 008000 000080 808000 800080 008080 C0C0C0 808080 9999FF 993366 FFFFCC CCFFFF 660066 FF8080 0066CC CCCCFF " +
        "000080 FF00FF FFFF00 00FFFF 800080 800000 008080 0000FF 00CCFF CCFFFF CCFFCC FFFF99 99CCFF FF99CC CC99FF FFCC99 " +
        "3366FF 33CCCC 99CC00 FFCC00 FF9900 FF6600 666699 969696 003366 339966 003300 333300 993300 993366 333399 333333 000000 FFFFFF").Split(' ');

    /// <summary>
    /// Theme color index order for the reader: 0 is lt1, 1 dk1, 2 lt2, 3 dk2, then the six accents
    /// and the two link colors.
    /// </summary>
    private static readonly string[] ThemeSlots = ["lt1", "dk1", "lt2", "dk2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink"];

    /// <summary>
    /// Keeps the stylesheet's lists by index so a cell's style index can be looked up; Apply copies
    /// one format's number format, font, fill, borders and alignment onto a cell model.
    /// </summary>
    private sealed class StyleReader
    {
        private readonly Dictionary<uint, string> _numFmts = [];
        private readonly List<S.Font> _fonts;
        private readonly List<S.Fill> _fills;
        private readonly List<S.Border> _borders;
        private readonly List<S.CellFormat> _xfs;
        private readonly List<S.DifferentialFormat> _dxfs;
        private readonly string[] _palette;
        private readonly OfficeThemePalette _theme;

        public StyleReader(S.Stylesheet? sheet, OfficeThemePalette theme)
        {
            _theme = theme;
            foreach (S.NumberingFormat nf in sheet?.NumberingFormats?.Elements<S.NumberingFormat>() ?? [])
            {
                if (nf.NumberFormatId?.Value is uint id && nf.FormatCode?.Value is string code)
                {
                    _numFmts[id] = code;
                }
            }

            _fonts = sheet?.Fonts?.Elements<S.Font>().ToList() ?? [];
            _fills = sheet?.Fills?.Elements<S.Fill>().ToList() ?? [];
            _borders = sheet?.Borders?.Elements<S.Border>().ToList() ?? [];
            _xfs = sheet?.CellFormats?.Elements<S.CellFormat>().ToList() ?? [];
            _dxfs = sheet?.DifferentialFormats?.Elements<S.DifferentialFormat>().ToList() ?? [];

            // 独自パレット（colors/indexedColors）があれば差し替え
            List<string> custom = sheet?.Colors?.IndexedColors?.Elements<S.RgbColor>().Select(c => OfficeThemePalette.NormalizeRgbHex(c.Rgb?.Value ?? string.Empty)).ToList() ?? [];
            // A custom palette shorter than the default keeps the default's later entries.
            _palette = custom.Count > 0 ? custom.Concat(IndexedPalette.Skip(custom.Count)).ToArray() : IndexedPalette;
        }

        public string ResolveColor(S.ColorType? color)
        {
            // auto and missing colors give empty. rgb wins over theme, theme over indexed; an
            // out-of-range theme or indexed value gives empty, and a nonzero tint is applied only
            // to a resolved color.
            if (color == null || color.Auto?.Value == true)
            {
                return string.Empty;
            }

            string hex = string.Empty;
            if (color.Rgb?.Value is string rgb)
            {
                hex = OfficeThemePalette.NormalizeRgbHex(rgb);
            }
            else if (color.Theme?.Value is uint t && t < ThemeSlots.Length)
            {
                hex = _theme.ResolveSchemeName(ThemeSlots[t]);
            }
            else if (color.Indexed?.Value is uint ix && ix < _palette.Length)
            {
                hex = _palette[ix];
            }

            return hex.Length == 6 && color.Tint?.Value is double tint && tint != 0 ? ApplyTint(hex, tint) : hex;
        }

        public void Apply(uint index, SpreadsheetCellModel cell)
        {
            // An index beyond the format list leaves the cell at model defaults.
            if (index >= _xfs.Count)
            {
                return;
            }

            S.CellFormat xf = _xfs[(int)index];
            uint numFmtId = xf.NumberFormatId?.Value ?? 0;
            // Custom codes are checked before built-in ids, and General is left as the empty
            // default.
            if (numFmtId != 0 && (_numFmts.TryGetValue(numFmtId, out string? code) || BuiltInFormats.TryGetValue(numFmtId, out code))
                && !code.Equals("General", StringComparison.OrdinalIgnoreCase))
            {
                cell.NumberFormat = code;
            }

            if (xf.FontId?.Value is uint fontId && fontId < _fonts.Count)
            {
                S.Font font = _fonts[(int)fontId];
                if (font.FontName?.Val?.Value is { Length: > 0 } fontName) cell.FontFamily = fontName;
                if (font.FontSize?.Val?.Value is double size && size > 0) cell.FontSizePt = size;
                // A b, i or strike element without val means on.
                cell.IsBold = font.Bold != null && (font.Bold.Val?.Value ?? true);
                cell.IsItalic = font.Italic != null && (font.Italic.Val?.Value ?? true);
                cell.IsStrikeThrough = font.Strike != null && (font.Strike.Val?.Value ?? true);
                // u without val also means underline; only an explicit none turns it off.
                cell.IsUnderline = font.Underline != null && font.Underline.Val?.Value != S.UnderlineValues.None;
                string color = ResolveColor(font.Color);
                // Black text and white fills are not stored, so they show as the defaults.
                if (color.Length == 6 && color != "000000") cell.TextColorHex = color;
            }

            // Only patterned fills other than none and gray125 count, and the pattern's foreground
            // is the stored color.
            if (xf.FillId?.Value is uint fillId && fillId < _fills.Count && _fills[(int)fillId].PatternFill is { } pf
                && pf.PatternType?.Value is { } pattern && pattern != S.PatternValues.None && pattern != S.PatternValues.Gray125)
            {
                string bg = ResolveColor(pf.ForegroundColor);
                if (bg.Length == 6 && bg != "FFFFFF") cell.BackgroundColorHex = bg;
            }

            if (xf.BorderId?.Value is uint borderId && borderId < _borders.Count)
            {
                S.Border b = _borders[(int)borderId];
                ReadSide(b.LeftBorder, cell.Borders.Left);
                ReadSide(b.RightBorder, cell.Borders.Right);
                ReadSide(b.TopBorder, cell.Borders.Top);
                ReadSide(b.BottomBorder, cell.Borders.Bottom);
                // Sets the legacy flag whenever any side has a style.
                if (cell.Borders.HasAny) cell.BorderStyle = "Thin";
            }

            S.Alignment? al = xf.Alignment;
            S.HorizontalAlignmentValues? h = al?.Horizontal?.Value;
            // Center-continuous maps to center and distributed to justify; anything else maps to
            // left.
            cell.Alignment = h == S.HorizontalAlignmentValues.Center || h == S.HorizontalAlignmentValues.CenterContinuous ? TextAlignmentKind.Center
                : h == S.HorizontalAlignmentValues.Right ? TextAlignmentKind.Right
                : h == S.HorizontalAlignmentValues.Justify || h == S.HorizontalAlignmentValues.Distributed ? TextAlignmentKind.Justify
                : TextAlignmentKind.Left;
            S.VerticalAlignmentValues? v = al?.Vertical?.Value;
            cell.VerticalAlignment = v == S.VerticalAlignmentValues.Top ? VerticalAlignmentKind.Top
                : v == S.VerticalAlignmentValues.Center || v == S.VerticalAlignmentValues.Justify || v == S.VerticalAlignmentValues.Distributed ? VerticalAlignmentKind.Middle
                : VerticalAlignmentKind.Bottom;
            cell.WrapText = al?.WrapText?.Value == true;
        }

        private void ReadSide(S.BorderPropertiesType? side, CellBorderSideModel target)
        {
            S.BorderStyleValues? style = side?.Style?.Value;
            if (style == null || style == S.BorderStyleValues.None)
            {
                return;
            }

            // Every dashed and dash-dot variant collapses to Dashed, and unlisted styles such as
            // hair to Thin; a missing color becomes black.
            target.Style = style == S.BorderStyleValues.Medium ? CellBorderStyleKind.Medium
                : style == S.BorderStyleValues.Thick ? CellBorderStyleKind.Thick
                : style == S.BorderStyleValues.Double ? CellBorderStyleKind.Double
                : style == S.BorderStyleValues.Dotted ? CellBorderStyleKind.Dotted
                : style == S.BorderStyleValues.Dashed || style == S.BorderStyleValues.MediumDashed || style == S.BorderStyleValues.DashDot
                  || style == S.BorderStyleValues.MediumDashDot || style == S.BorderStyleValues.DashDotDot || style == S.BorderStyleValues.MediumDashDotDot
                  || style == S.BorderStyleValues.SlantDashDot ? CellBorderStyleKind.Dashed
                : CellBorderStyleKind.Thin;
            string color = ResolveColor(side!.Color);
            target.ColorHex = color.Length == 6 ? color : "000000";
        }

        public void ApplyDxf(uint index, ConditionalFormattingRuleModel rule)
        {
            if (index >= _dxfs.Count)
            {
                return;
            }

            S.DifferentialFormat dxf = _dxfs[(int)index];
            // dxf の単色塗りは bgColor に入る
            string fill = ResolveColor((S.ColorType?)dxf.Fill?.PatternFill?.BackgroundColor ?? dxf.Fill?.PatternFill?.ForegroundColor);
            rule.FillColorHex = fill;
            string text = ResolveColor(dxf.Font?.Color);
            rule.TextColorHex = text;
        }

        /// <summary>Excel の tint（HSL の明度調整）</summary>
        private static string ApplyTint(string hex, double tint)
        {
            // Converts to HSL, changes only lightness and converts back: a negative tint scales
            // lightness down (l × (1 + tint)), a positive one moves it toward white (l × (1 −
            // tint) + tint). Example: 4472C4 with tint 0.4 raises lightness from about 0.52 to
            // about 0.71.
            double r = Convert.ToInt32(hex[..2], 16) / 255.0, g = Convert.ToInt32(hex[2..4], 16) / 255.0, b = Convert.ToInt32(hex[4..], 16) / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            double l = (max + min) / 2, s = 0, hue = 0, d = max - min;
            if (d > 0)
            {
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                hue = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
                hue /= 6;
            }

            l = tint < 0 ? l * (1 + tint) : l * (1 - tint) + tint;
            static double Channel(double p, double q, double t)
            {
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            }

            double q2 = l < 0.5 ? l * (1 + s) : l + s - l * s, p2 = 2 * l - q2;
            double nr = s == 0 ? l : Channel(p2, q2, hue + 1.0 / 3), ng = s == 0 ? l : Channel(p2, q2, hue), nb = s == 0 ? l : Channel(p2, q2, hue - 1.0 / 3);
            return $"{(int)Math.Round(nr * 255):X2}{(int)Math.Round(ng * 255):X2}{(int)Math.Round(nb * 255):X2}";
        }
    }

    // ───────────── スタイル（書き出し）─────────────

    private sealed class StyleWriter
    {
        /// <summary>
        /// Interns fonts, fills, borders, number formats and cell formats by text key so identical
        /// styles share one index; the constructor seeds index 0 of each list so model-default
        /// cells map to style 0.
        /// </summary>
        private readonly string _defaultFont;
        private readonly Dictionary<string, uint> _fontIds = [];
        private readonly List<S.Font> _fonts = [];
        private readonly Dictionary<string, uint> _fillIds = [];
        private readonly List<S.Fill> _fills = [];
        private readonly Dictionary<string, uint> _borderIds = [];
        private readonly List<S.Border> _borders = [];
        private readonly Dictionary<string, uint> _numFmtIds = new(StringComparer.Ordinal);
        private readonly List<S.NumberingFormat> _numFmts = [];
        private readonly Dictionary<string, uint> _xfIds = [];
        private readonly List<S.CellFormat> _xfs = [];
        private readonly List<S.DifferentialFormat> _dxfs = [];

        public StyleWriter(string defaultFont)
        {
            _defaultFont = defaultFont;
            FontId(string.Empty, 11, false, false, false, false, string.Empty);
            // Fills 0 and 1 are none and gray125, and an empty color maps to fill 0.
            _fills.Add(new S.Fill(new S.PatternFill { PatternType = S.PatternValues.None }));
            _fills.Add(new S.Fill(new S.PatternFill { PatternType = S.PatternValues.Gray125 }));
            _fillIds[string.Empty] = 0;
            BorderId(new CellBordersModel());
            // Creates cell format 0 for a default cell in the default font; a cell with a blank
            // font resolves to the same font key, so it too gets format 0 and BuildCell omits its
            // s attribute.
            GetCellFormat(new SpreadsheetCellModel { FontFamily = defaultFont });
        }

        public uint GetCellFormat(SpreadsheetCellModel c)
        {
            uint numFmt = NumFmtId(c.NumberFormat);
            uint font = FontId(c.FontFamily, c.FontSizePt, c.IsBold, c.IsItalic, c.IsUnderline, c.IsStrikeThrough, c.TextColorHex);
            uint fill = FillId(c.BackgroundColorHex);
            CellBordersModel borders = c.Borders;
            if (!borders.HasAny && !string.IsNullOrEmpty(c.BorderStyle))
            {
                // 旧形式の罫線指定（BorderStyle のみ）は四辺の細線
                borders = new CellBordersModel();
                borders.Left.Style = borders.Right.Style = borders.Top.Style = borders.Bottom.Style = CellBorderStyleKind.Thin;
            }

            uint border = BorderId(borders);
            // The key joins component ids and alignment, so cells differing only in properties not
            // written to styles share one format.
            string key = $"{numFmt}|{font}|{fill}|{border}|{c.Alignment}|{c.VerticalAlignment}|{c.WrapText}";
            if (_xfIds.TryGetValue(key, out uint id))
            {
                return id;
            }

            // The apply flags are set only for parts that differ from index 0.
            S.CellFormat xf = new() { NumberFormatId = numFmt, FontId = font, FillId = fill, BorderId = border, FormatId = 0 };
            if (numFmt != 0) xf.ApplyNumberFormat = true;
            if (font != 0) xf.ApplyFont = true;
            if (fill != 0) xf.ApplyFill = true;
            if (border != 0) xf.ApplyBorder = true;
            if (c.Alignment != TextAlignmentKind.Left || c.VerticalAlignment != VerticalAlignmentKind.Bottom || c.WrapText)
            {
                S.Alignment al = new();
                if (c.Alignment != TextAlignmentKind.Left)
                {
                    // Justify covers every alignment that is not left, center or right.
                    al.Horizontal = c.Alignment switch
                    {
                        TextAlignmentKind.Center => S.HorizontalAlignmentValues.Center,
                        TextAlignmentKind.Right => S.HorizontalAlignmentValues.Right,
                        _ => S.HorizontalAlignmentValues.Justify,
                    };
                }

                if (c.VerticalAlignment != VerticalAlignmentKind.Bottom)
                {
                    // Any vertical alignment other than bottom or top is written as center.
                    al.Vertical = c.VerticalAlignment == VerticalAlignmentKind.Top ? S.VerticalAlignmentValues.Top : S.VerticalAlignmentValues.Center;
                }

                if (c.WrapText) al.WrapText = true;
                xf.Append(al);
                xf.ApplyAlignment = true;
            }

            id = (uint)_xfs.Count;
            _xfs.Add(xf);
            _xfIds[key] = id;
            return id;
        }

        private uint NumFmtId(string? code)
        {
            if (string.IsNullOrEmpty(code) || code.Equals("General", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // A code equal to a portable built-in format reuses its id; any other gets a custom id
            // from 164 upward in first-seen order.
            foreach (uint builtIn in PortableFormatIds)
            {
                if (BuiltInFormats[builtIn] == code) return builtIn;
            }

            if (!_numFmtIds.TryGetValue(code, out uint id))
            {
                id = (uint)(164 + _numFmts.Count);
                _numFmts.Add(new S.NumberingFormat { NumberFormatId = id, FormatCode = code });
                _numFmtIds[code] = id;
            }

            return id;
        }

        private uint FontId(string family, double size, bool bold, bool italic, bool underline, bool strike, string colorHex)
        {
            // A blank family and a non-positive size fall back to the default font and 11 pt; the
            // color enters the key after normalising.
            string name = string.IsNullOrWhiteSpace(family) ? _defaultFont : family;
            double sz = size > 0 ? size : 11;
            string color = OfficeThemePalette.NormalizeRgbHex(colorHex ?? string.Empty);
            string key = $"{name}|{sz.ToString(Inv)}|{bold}|{italic}|{underline}|{strike}|{color}";
            if (_fontIds.TryGetValue(key, out uint id))
            {
                return id;
            }

            S.Font font = new();
            if (bold) font.Append(new S.Bold());
            if (italic) font.Append(new S.Italic());
            if (strike) font.Append(new S.Strike());
            if (underline) font.Append(new S.Underline());
            font.Append(new S.FontSize { Val = sz });
            if (color.Length == 6) font.Append(new S.Color { Rgb = "FF" + color });
            font.Append(new S.FontName { Val = name });
            font.Append(new S.FontFamilyNumbering { Val = 2 });

            id = (uint)_fonts.Count;
            _fonts.Add(font);
            _fontIds[key] = id;
            return id;
        }

        private uint FillId(string? hex)
        {
            // Each distinct normalised color gets one solid fill with that foreground; an empty or
            // invalid color maps to fill 0.
            string color = OfficeThemePalette.NormalizeRgbHex(hex ?? string.Empty);
            if (_fillIds.TryGetValue(color, out uint id))
            {
                return id;
            }

            id = (uint)_fills.Count;
            _fills.Add(new S.Fill(new S.PatternFill(new S.ForegroundColor { Rgb = "FF" + color }, new S.BackgroundColor { Indexed = 64 }) { PatternType = S.PatternValues.Solid }));
            _fillIds[color] = id;
            return id;
        }

        private uint BorderId(CellBordersModel b)
        {
            // The key lists each side's style and color, or '-' when unset, so the all-empty
            // border maps to id 0 from the constructor.
            string key = string.Join("|", new[] { b.Left, b.Right, b.Top, b.Bottom }.Select(s => s.Style == CellBorderStyleKind.None ? "-" : $"{s.Style}:{s.ColorHex}"));
            if (_borderIds.TryGetValue(key, out uint id))
            {
                return id;
            }

            S.Border border = new(
                Side(new S.LeftBorder(), b.Left),
                Side(new S.RightBorder(), b.Right),
                Side(new S.TopBorder(), b.Top),
                Side(new S.BottomBorder(), b.Bottom),
                new S.DiagonalBorder());
            id = (uint)_borders.Count;
            _borders.Add(border);
            _borderIds[key] = id;
            return id;
        }

        private static T Side<T>(T element, CellBorderSideModel side) where T : S.BorderPropertiesType
        {
            // An unset side stays an empty element; set sides get a style and an opaque color,
            // black when missing.
            if (side.Style == CellBorderStyleKind.None)
            {
                return element;
            }

            element.Style = side.Style switch
            {
                CellBorderStyleKind.Medium => S.BorderStyleValues.Medium,
                CellBorderStyleKind.Thick => S.BorderStyleValues.Thick,
                CellBorderStyleKind.Double => S.BorderStyleValues.Double,
                CellBorderStyleKind.Dashed => S.BorderStyleValues.Dashed,
                CellBorderStyleKind.Dotted => S.BorderStyleValues.Dotted,
                _ => S.BorderStyleValues.Thin,
            };
            element.Append(new S.Color { Rgb = "FF" + HexOr(side.ColorHex, "000000") });
            return element;
        }

        public uint AddDifferentialFormat(string fillHex, string textHex)
        {
            // Text color goes into a font and fill into the pattern's bgColor, the place ApplyDxf
            // reads first.
            S.DifferentialFormat dxf = new();
            string text = OfficeThemePalette.NormalizeRgbHex(textHex ?? string.Empty);
            string fill = OfficeThemePalette.NormalizeRgbHex(fillHex ?? string.Empty);
            if (text.Length == 6) dxf.Append(new S.Font(new S.Color { Rgb = "FF" + text }));
            if (fill.Length == 6) dxf.Append(new S.Fill(new S.PatternFill(new S.BackgroundColor { Rgb = "FF" + fill }) { PatternType = S.PatternValues.Solid }));
            _dxfs.Add(dxf);
            return (uint)(_dxfs.Count - 1);
        }

        public S.Stylesheet Build()
        {
            // Number formats are emitted only when custom ones exist; one style format and the
            // Normal cell style are fixed, and each count matches its list.
            S.Stylesheet sheet = new();
            if (_numFmts.Count > 0)
            {
                sheet.Append(new S.NumberingFormats(_numFmts) { Count = (uint)_numFmts.Count });
            }

            sheet.Append(new S.Fonts(_fonts) { Count = (uint)_fonts.Count });
            sheet.Append(new S.Fills(_fills) { Count = (uint)_fills.Count });
            sheet.Append(new S.Borders(_borders) { Count = (uint)_borders.Count });
            sheet.Append(new S.CellStyleFormats(new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 });
            sheet.Append(new S.CellFormats(_xfs) { Count = (uint)_xfs.Count });
            sheet.Append(new S.CellStyles(new S.CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
            sheet.Append(new S.DifferentialFormats(_dxfs) { Count = (uint)_dxfs.Count });
            return sheet;
        }
    }
}
