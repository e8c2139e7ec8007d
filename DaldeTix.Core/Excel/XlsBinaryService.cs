/*
 * Converts between NPOI HSSF workbooks and the application's workbook model in both directions.
 * LoadWorkbook reads the file into memory once, keeps the raw bytes and extracted VBA modules when
 * the data starts with an OLE2 header, and turns each sheet into a model through
 * ConvertSheetFromHssf. That method reads panes, column widths, rows, cell values, comments,
 * links, styles and merged regions. SaveWorkbook builds a new HSSF workbook from the model: rows
 * in ascending order, typed or formula cells, and styles shared through GetOrCreateHssfStyle's
 * per-call cache, then merges and auto-filters before writing the file. The model counts rows and
 * columns from 1 and NPOI from 0, so every crossing adds or subtracts one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.VBA;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace DaldeTix.Core.Excel;

/// <summary>
/// XLS (Excel 97-2003) 形式の本格オーサリング・インポートサービス。
/// NPOI HSSF コンポーネントにより、数式、罫線、フォント、背景色、VBA モジュールを読み込みます。
/// </summary>
public sealed class XlsBinaryService
{
    public SpreadsheetWorkbookModel LoadWorkbook(string filePath)
    {
        SpreadsheetWorkbookModel workbook = new();
        // Whatever sheets a new model starts with are removed so that only sheets from the file
        // remain; the check after the name loop adds a single Sheet1 if the file had none.
        workbook.Worksheets.Clear();

        if (!File.Exists(filePath))
        {
            return workbook;
        }

        byte[] bytes = File.ReadAllBytes(filePath);
        // The whole file is kept as RawVbaProjectBytes, not just a VBA stream, together with the
        // modules pulled from it.
        if (Ole2CompoundFile.IsOle2Header(bytes))
        {
            // インポートした VBA モジュールをバイナリへ再注入できるように、原本コンテナとモジュールを保持する。
            workbook.RawVbaProjectBytes = bytes;
            workbook.VbaModules = VbaProjectBinaryCodec.ExtractModules(bytes);
        }

        using MemoryStream ms = new(bytes);
        // HSSF parses the same byte buffer, so the file is read from disk only once.
        HSSFWorkbook hssfWb = new(ms);
        HSSFFormulaEvaluator evaluator = new(hssfWb);

        for (int sheetIndex = 0; sheetIndex < hssfWb.NumberOfSheets; sheetIndex++)
        {
            ISheet sheet = hssfWb.GetSheetAt(sheetIndex);
            SpreadsheetWorksheetModel wsModel = ConvertSheetFromHssf(hssfWb, sheet, evaluator);
            workbook.Worksheets.Add(wsModel);
        }

        // 定義済み名前取得
        for (int i = 0; i < hssfWb.NumberOfNames; i++)
        {
            IName iname = hssfWb.GetNameAt(i);
            // Names without text or target are skipped; if two names share the same text, such as
            // sheet-scoped copies, the later one overwrites the earlier.
            if (string.IsNullOrEmpty(iname.NameName) || string.IsNullOrEmpty(iname.RefersToFormula))
            {
                continue;
            }

            workbook.DefinedNames[iname.NameName] = iname.RefersToFormula;
        }

        if (workbook.Worksheets.Count == 0)
        {
            workbook.Worksheets.Add(new SpreadsheetWorksheetModel { Name = "Sheet1" });
        }

        return workbook;
    }

    public void SaveWorkbook(SpreadsheetWorkbookModel model, string filePath)
    {
        HSSFWorkbook hssfWb = new();
        // Maps a style key to a created style for this call only, so cells with identical
        // formatting share one HSSF style instead of each getting its own.
        Dictionary<string, ICellStyle> styleCache = new();

        foreach (SpreadsheetWorksheetModel wsModel in model.Worksheets)
        {
            ISheet sheet = hssfWb.CreateSheet(wsModel.Name);
            sheet.DisplayGridlines = wsModel.ShowGridLines;

            // 列幅の適用 (1始まり → 0始まり変換)
            foreach (KeyValuePair<int, double> kvp in wsModel.ColumnWidths)
            {
                // Only model columns 1 to 255 are written. Widths are in characters and NPOI wants
                // 1/256 of a character, capped at 65280 (255 characters), so a width of 12.5
                // becomes 3200.
                if (kvp.Key >= 1 && kvp.Key <= 255)
                {
                    sheet.SetColumnWidth(kvp.Key - 1, (int)Math.Min(65280, kvp.Value * 256));
                }
            }

            // フリーズペイン固定
            if (wsModel.FreezeRow > 0 || wsModel.FreezeColumn > 0)
            {
                // NPOI takes the column split first; FreezeRow 1 with FreezeColumn 0 freezes just
                // the top row.
                sheet.CreateFreezePane(wsModel.FreezeColumn, wsModel.FreezeRow);
            }

            // 行ごとのグループ化
            IEnumerable<IGrouping<int, SpreadsheetCellModel>> rowGroups = from c in wsModel.Cells.Values
                                                                          group c by c.Row into g
                                                                          orderby g.Key
                                                                          select g;

            // Cells are grouped by row so each HSSF row is created once, in ascending row order,
            // with the cells inside it in ascending column order.
            foreach (IGrouping<int, SpreadsheetCellModel> rowGroup in rowGroups)
            {
                IRow row = sheet.CreateRow(rowGroup.Key - 1);

                // 行高さ
                if (wsModel.RowHeights.TryGetValue(rowGroup.Key, out double h))
                {
                    row.HeightInPoints = (float)h;
                }

                foreach (SpreadsheetCellModel cm in rowGroup.OrderBy(c => c.Column))
                {
                    ICell cell = row.CreateCell(cm.Column - 1);
                    if (!string.IsNullOrEmpty(cm.Formula))
                    {
                        // NPOI formula text has no leading '='; if NPOI cannot parse the formula,
                        // the cell keeps the model's displayed value as plain text instead.
                        string formulaText = cm.Formula.StartsWith('=') ? cm.Formula[1..] : cm.Formula;
                        try
                        {
                            cell.SetCellFormula(formulaText);
                        }
                        catch
                        {
                            cell.SetCellValue(cm.Value);
                        }
                    }
                    else
                    {
                        // 数値判定
                        if (double.TryParse(cm.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double num))
                        {
                            // Text that parses with the invariant culture becomes a numeric cell,
                            // so "1e3" is saved as 1000; "true" or "FALSE" in any case become
                            // booleans, and everything else, including empty text, stays a string
                            // cell.
                            cell.SetCellValue(num);
                        }
                        else if (cm.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                        {
                            cell.SetCellValue(true);
                        }
                        else if (cm.Value.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                        {
                            cell.SetCellValue(false);
                        }
                        else
                        {
                            cell.SetCellValue(cm.Value);
                        }
                    }

                    // スタイル適用
                    cell.CellStyle = GetOrCreateHssfStyle(hssfWb, cm, styleCache);
                }
            }

            // セル結合
            foreach (string range in wsModel.MergedRanges)
            {
                string[] parts = range.Split(':');
                if (parts.Length != 2)
                {
                    continue;
                }

                (int sRow, int sCol) = FormulaEvaluator.ParseCellReference(parts[0]);
                (int eRow, int eCol) = FormulaEvaluator.ParseCellReference(parts[1]);

                // CellRangeAddress takes first row, last row, first column and last column, all
                // 0-based, so "B2:D3" becomes (1, 2, 1, 3); entries without exactly two parts were
                // skipped above.
                CellRangeAddress cra = new(sRow - 1, eRow - 1, sCol - 1, eCol - 1);
                sheet.AddMergedRegion(cra);
            }

            // オートフィルター
            if (!string.IsNullOrWhiteSpace(wsModel.AutoFilterRange))
            {
                // The auto-filter range uses the same 0-based conversion as merged ranges; a value
                // that does not split into exactly two parts is ignored.
                string[] parts = wsModel.AutoFilterRange.Split(':');
                if (parts.Length == 2)
                {
                    (int sRow, int sCol) = FormulaEvaluator.ParseCellReference(parts[0]);
                    (int eRow, int eCol) = FormulaEvaluator.ParseCellReference(parts[1]);
                    CellRangeAddress cra = new(sRow - 1, eRow - 1, sCol - 1, eCol - 1);
                    sheet.SetAutoFilter(cra);
                }
            }
        }

        using FileStream fs = File.Create(filePath);
        // The file is created only after every sheet is built, so an exception in the loops above
        // happens before the target file is created or truncated.
        hssfWb.Write(fs, false);
    }

    private static SpreadsheetWorksheetModel ConvertSheetFromHssf(HSSFWorkbook wb, ISheet sheet, HSSFFormulaEvaluator evaluator)
    {
        SpreadsheetWorksheetModel wsModel = new()
        {
            Name = sheet.SheetName ?? "Sheet",
            ShowGridLines = sheet.DisplayGridlines,
        };

        // フリーズペインの読み込み
        PaneInformation pane = sheet.PaneInformation;
        // Only frozen panes are read; a split pane that is not frozen leaves FreezeRow and
        // FreezeColumn unset.
        if (pane != null && pane.IsFreezePane())
        {
            wsModel.FreezeColumn = pane.VerticalSplitLeftColumn;
            wsModel.FreezeRow = pane.HorizontalSplitTopRow;
        }

        // 列の幅取得
        for (int colIdx = 0; colIdx <= 50; colIdx++)
        {
            // Only the first 51 columns (indexes 0 to 50) are scanned for hidden state and width;
            // hidden columns are recorded 1-based.
            if (sheet.IsColumnHidden(colIdx))
            {
                wsModel.HiddenColumns.Add(colIdx + 1);
            }

            double rawWidth = sheet.GetColumnWidth(colIdx);
            // DefaultColumnWidth is in characters and GetColumnWidth in 1/256 of one, so a width
            // is kept only when it differs from the default by more than one unit: with a default
            // of 8 (2048), a raw 3000 is stored as 11.71875.
            if (rawWidth > 0 && Math.Abs(rawWidth - (sheet.DefaultColumnWidth * 256.0)) > 1.0)
            {
                wsModel.ColumnWidths[colIdx + 1] = rawWidth / 256.0;
            }
        }

        // 行とセルの走査
        for (int rowIdx = sheet.FirstRowNum; rowIdx <= sheet.LastRowNum; rowIdx++)
        {
            IRow row = sheet.GetRow(rowIdx);
            if (row == null)
            {
                continue;
            }

            if (row.ZeroHeight)
            {
                wsModel.HiddenRows.Add(rowIdx + 1);
            }

            // Row.Height and DefaultRowHeight are both in twentieths of a point, while the model
            // stores points, so a height of 600 is kept as 30.
            if (row.Height > 0 && row.Height != sheet.DefaultRowHeight)
            {
                wsModel.RowHeights[rowIdx + 1] = row.HeightInPoints;
            }

            // LastCellNum is one past the last cell index, hence the strict comparison; the guard
            // below skips a negative start index.
            for (int colIdx = row.FirstCellNum; colIdx < row.LastCellNum; colIdx++)
            {
                if (colIdx < 0)
                {
                    continue;
                }

                ICell cell = row.GetCell(colIdx);
                if (cell == null)
                {
                    continue;
                }

                SpreadsheetCellModel cm = wsModel.GetCell(rowIdx + 1, colIdx + 1);

                if (cell.CellType == CellType.Formula)
                {
                    // The formula is stored with a leading '=', which SaveWorkbook strips again
                    // before handing it back to NPOI.
                    cm.Formula = "=" + cell.CellFormula;
                    cm.Value = ReadEvaluatedHssfCell(cell, evaluator);
                }
                else
                {
                    cm.Value = ReadPlainHssfCell(cell);
                }

                // コメント
                if (cell.CellComment != null)
                {
                    cm.Comment = cell.CellComment.String?.String ?? string.Empty;
                }

                // ハイパーリンク
                if (cell.Hyperlink != null)
                {
                    cm.HyperlinkUrl = cell.Hyperlink.Address ?? string.Empty;
                }

                // スタイル抽出
                ApplyHssfStyle(wb, cell.CellStyle, cm);
            }
        }

        // 統合セルの読み込み
        for (int i = 0; i < sheet.NumMergedRegions; i++)
        {
            CellRangeAddress cra = sheet.GetMergedRegion(i);
            if (cra == null)
            {
                continue;
            }

            string sCell = FormulaEvaluator.ToCellReference(cra.FirstRow + 1, cra.FirstColumn + 1);
            string eCell = FormulaEvaluator.ToCellReference(cra.LastRow + 1, cra.LastColumn + 1);
            wsModel.MergedRanges.Add($"{sCell}:{eCell}");

            // 基準セル・結合セルをマーク
            SpreadsheetCellModel origin = wsModel.GetCell(cra.FirstRow + 1, cra.FirstColumn + 1);
            origin.IsMergedOrigin = true;
            // MergeDown and MergeAcross count the cells beyond the origin: "B2:D3" gives 1 and 2,
            // and the other five cells are marked as merge children.
            origin.MergeDown = cra.LastRow - cra.FirstRow;
            origin.MergeAcross = cra.LastColumn - cra.FirstColumn;

            for (int r = cra.FirstRow; r <= cra.LastRow; r++)
            {
                for (int c = cra.FirstColumn; c <= cra.LastColumn; c++)
                {
                    if (r == cra.FirstRow && c == cra.FirstColumn)
                    {
                        continue;
                    }

                    SpreadsheetCellModel child = wsModel.GetCell(r + 1, c + 1);
                    child.IsMergedChild = true;
                }
            }
        }

        return wsModel;
    }

    private static string ReadEvaluatedHssfCell(ICell cell, HSSFFormulaEvaluator evaluator)
    {
        try
        {
            // Formulas are recalculated on load; if evaluation throws, for example on a function
            // the evaluator lacks, the result stored in the file is used instead. Every error code
            // is shown as "#VALUE!".
            CellValue cv = evaluator.Evaluate(cell);
            return cv.CellType switch
            {
                CellType.Numeric => cv.NumberValue.ToString(CultureInfo.InvariantCulture),
                CellType.Boolean => cv.BooleanValue ? "TRUE" : "FALSE",
                CellType.String => cv.StringValue ?? string.Empty,
                CellType.Error => "#VALUE!",
                _ => string.Empty,
            };
        }
        catch
        {
            return cell.CellType == CellType.Formula ? ReadCachedHssfValue(cell) : string.Empty;
        }
    }

    private static string ReadCachedHssfValue(ICell cell)
    {
        // Reads the result saved with the formula; an error or any other cached type gives an
        // empty string, unlike the evaluated path.
        return cell.CachedFormulaResultType switch
        {
            CellType.Numeric => cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
            CellType.Boolean => cell.BooleanCellValue ? "TRUE" : "FALSE",
            CellType.String => cell.StringCellValue ?? string.Empty,
            _ => string.Empty,
        };
    }

    private static string ReadPlainHssfCell(ICell cell)
    {
        // Blank cells give an empty string; numbers use the invariant culture, so date-formatted
        // cells come through as serial-number text while their format goes to NumberFormat in
        // ApplyHssfStyle.
        return cell.CellType switch
        {
            CellType.Numeric => cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
            CellType.Boolean => cell.BooleanCellValue ? "TRUE" : "FALSE",
            CellType.String => cell.StringCellValue ?? string.Empty,
            CellType.Error => "#VALUE!",
            _ => string.Empty,
        };
    }

    private static void ApplyHssfStyle(HSSFWorkbook wb, ICellStyle style, SpreadsheetCellModel cm)
    {
        if (style == null)
        {
            return;
        }

        // 数値書式
        string fmt = style.GetDataFormatString();
        // "General" is treated as no format, so only explicit formats are stored.
        if (!string.IsNullOrEmpty(fmt) && !fmt.Equals("General", StringComparison.OrdinalIgnoreCase))
        {
            cm.NumberFormat = fmt;
        }

        // フォント抽出
        IFont font = style.GetFont(wb);
        if (font != null)
        {
            if (!string.IsNullOrEmpty(font.FontName))
            {
                cm.FontFamily = font.FontName;
            }

            if (font.FontHeightInPoints > 0)
            {
                cm.FontSizePt = font.FontHeightInPoints;
            }

            // Bold, italic, underline and strikethrough are always overwritten from the font,
            // unlike name, size and colors, which are set only when present.
            cm.IsBold = font.IsBold;
            cm.IsItalic = font.IsItalic;
            cm.IsUnderline = font.Underline != FontUnderlineType.None;
            cm.IsStrikeThrough = font.IsStrikeout;

            // フォント色 (黒 (000000) は既定色として省略)
            if (font is HSSFFont hssfFont)
            {
                // Colors come from the workbook palette as six-digit hex; black is left empty as
                // the default color.
                string rgb = HssfColorToHex(hssfFont.GetHSSFColor(wb));
                if (!string.IsNullOrEmpty(rgb) && rgb != "000000")
                {
                    cm.TextColorHex = rgb;
                }
            }
        }

        // 背景色抽出
        if (style.FillPattern == FillPattern.SolidForeground)
        {
            // Only solid fills are read, and white is left empty; patterned fills keep no
            // background.
            if (style.FillForegroundColorColor is HSSFColor fgColor)
            {
                string rgb = HssfColorToHex(fgColor);
                if (!string.IsNullOrEmpty(rgb) && rgb != "FFFFFF")
                {
                    cm.BackgroundColorHex = rgb;
                }
            }
        }

        // 水平・垂直揃え
        cm.Alignment = style.Alignment switch
        {
            HorizontalAlignment.Center => TextAlignmentKind.Center,
            HorizontalAlignment.Right => TextAlignmentKind.Right,
            HorizontalAlignment.Justify => TextAlignmentKind.Justify,
            _ => TextAlignmentKind.Left,
        };

        // Any vertical value other than Top or Bottom, including Center, maps to Middle;
        // horizontally, anything not Center, Right or Justify becomes Left.
        cm.VerticalAlignment = style.VerticalAlignment switch
        {
            VerticalAlignment.Top => VerticalAlignmentKind.Top,
            VerticalAlignment.Bottom => VerticalAlignmentKind.Bottom,
            _ => VerticalAlignmentKind.Middle,
        };

        cm.WrapText = style.WrapText;

        // 罫線抽出 (左上右下の 4 箇所)
        cm.Borders.Left.Style = MapNpoiBorder(style.BorderLeft);
        cm.Borders.Right.Style = MapNpoiBorder(style.BorderRight);
        cm.Borders.Top.Style = MapNpoiBorder(style.BorderTop);
        cm.Borders.Bottom.Style = MapNpoiBorder(style.BorderBottom);

        // BorderStyle is set to "Thin" whenever Borders.HasAny reports a side, acting as a marker
        // rather than the actual per-side styles.
        if (cm.Borders.HasAny)
        {
            cm.BorderStyle = "Thin";
        }
    }

    private static CellBorderStyleKind MapNpoiBorder(BorderStyle bs)
    {
        // Styles without a matching kind, such as hair or dash-dot lines, become Thin;
        // ToNpoiBorder maps back the same way.
        return bs switch
        {
            BorderStyle.Medium => CellBorderStyleKind.Medium,
            BorderStyle.Thick => CellBorderStyleKind.Thick,
            BorderStyle.Double => CellBorderStyleKind.Double,
            BorderStyle.Dashed => CellBorderStyleKind.Dashed,
            BorderStyle.Dotted => CellBorderStyleKind.Dotted,
            BorderStyle.None => CellBorderStyleKind.None,
            _ => CellBorderStyleKind.Thin,
        };
    }

    private static string HssfColorToHex(HSSFColor? color)
    {
        if (color == null)
        {
            return string.Empty;
        }

        byte[] rgb = color.RGB;
        if (rgb == null || rgb.Length < 3)
        {
            return string.Empty;
        }

        // Writes the palette color's RGB bytes as uppercase hex: (255, 128, 0) gives "FF8000".
        return $"{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
    }

    /// <summary>
    /// 共通の NPOI レイアウト・スタイルを作り直し、同一スタイルのキーを重複生成せずに再利用します。
    /// </summary>
    private static ICellStyle GetOrCreateHssfStyle(HSSFWorkbook wb, SpreadsheetCellModel cm, Dictionary<string, ICellStyle> cache)
    {
        // The key joins every property the style below reads, so cells differing only in other
        // properties share one style. Vertical alignment is not part of the key and is not set on
        // the style.
        string key = $"{cm.FontFamily}|{cm.FontSizePt}|{cm.IsBold}|{cm.IsItalic}|{cm.IsUnderline}|{cm.IsStrikeThrough}|{cm.TextColorHex}|{cm.BackgroundColorHex}|{cm.NumberFormat}|{cm.Alignment}|{cm.WrapText}|{cm.Borders.Left.Style}|{cm.Borders.Right.Style}|{cm.Borders.Top.Style}|{cm.Borders.Bottom.Style}|{cm.Borders.HasAny}|{cm.BorderStyle}";
        if (cache.TryGetValue(key, out ICellStyle? cached))
        {
            return cached;
        }

        ICellStyle style = wb.CreateCellStyle();
        IFont font = wb.CreateFont();
        // Cells without a font name or size get Calibri at 11 points.
        font.FontName = string.IsNullOrEmpty(cm.FontFamily) ? "Calibri" : cm.FontFamily;
        font.FontHeightInPoints = cm.FontSizePt > 0 ? cm.FontSizePt : 11.0;
        font.IsBold = cm.IsBold;
        font.IsItalic = cm.IsItalic;
        if (cm.IsUnderline)
        {
            font.Underline = FontUnderlineType.Single;
        }

        font.IsStrikeout = cm.IsStrikeThrough;
        // The pattern match skips setting a color when no palette index could be found.
        if (NearestPaletteIndex(wb, cm.TextColorHex) is short textColor)
        {
            font.Color = textColor;
        }

        style.SetFont(font);

        // 数値書式
        if (!string.IsNullOrEmpty(cm.NumberFormat))
        {
            // GetFormat returns the index of an existing format string or registers a new one.
            style.DataFormat = wb.CreateDataFormat().GetFormat(cm.NumberFormat);
        }

        // 背景色 (パレットへ色を追加せず、最も近いパレット色で代替。解釈できなければ淡黄色)
        if (!string.IsNullOrEmpty(cm.BackgroundColorHex))
        {
            style.FillPattern = FillPattern.SolidForeground;
            style.FillForegroundColor = NearestPaletteIndex(wb, cm.BackgroundColorHex) ?? IndexedColors.LightYellow.Index;
        }

        style.Alignment = cm.Alignment switch
        {
            TextAlignmentKind.Center => HorizontalAlignment.Center,
            TextAlignmentKind.Right => HorizontalAlignment.Right,
            TextAlignmentKind.Justify => HorizontalAlignment.Justify,
            _ => HorizontalAlignment.Left,
        };

        style.WrapText = cm.WrapText;

        // 罫線適用
        if (cm.Borders.HasAny)
        {
            style.BorderBottom = ToNpoiBorder(cm.Borders.Bottom.Style);
            style.BorderTop = ToNpoiBorder(cm.Borders.Top.Style);
            style.BorderLeft = ToNpoiBorder(cm.Borders.Left.Style);
            style.BorderRight = ToNpoiBorder(cm.Borders.Right.Style);
        }
        else if (!string.IsNullOrEmpty(cm.BorderStyle))
        {
            // Without per-side borders, any non-empty BorderStyle text, whatever it says, draws
            // thin lines on all four sides.
            style.BorderBottom = BorderStyle.Thin;
            style.BorderTop = BorderStyle.Thin;
            style.BorderLeft = BorderStyle.Thin;
            style.BorderRight = BorderStyle.Thin;
        }

        cache[key] = style;
        return style;
    }

    private static BorderStyle ToNpoiBorder(CellBorderStyleKind kind)
    {
        return kind switch
        {
            CellBorderStyleKind.Medium => BorderStyle.Medium,
            CellBorderStyleKind.Thick => BorderStyle.Thick,
            CellBorderStyleKind.Double => BorderStyle.Double,
            CellBorderStyleKind.Dashed => BorderStyle.Dashed,
            CellBorderStyleKind.Dotted => BorderStyle.Dotted,
            CellBorderStyleKind.None => BorderStyle.None,
            _ => BorderStyle.Thin,
        };
    }

    /// <summary>RGB 16 進に最も近いパレット色の索引（解釈できなければ null）</summary>
    private static short? NearestPaletteIndex(HSSFWorkbook wb, string hex)
    {
        // The hex is normalized first and must come out as exactly six digits; the three bytes
        // then pick the closest color in the workbook's palette, so "FF0000" maps to the nearest
        // red index.
        string h = OfficeThemePalette.NormalizeRgbHex(hex);
        if (h.Length != 6)
        {
            return null;
        }

        byte[] rgb = Convert.FromHexString(h);
        return wb.GetCustomPalette().FindSimilarColor(rgb[0], rgb[1], rgb[2]).Indexed;
    }
}
