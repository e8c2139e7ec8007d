/*
 * Reads delimited text into a one-sheet workbook and writes the active sheet back out.
 * LoadWorkbook decodes the file bytes, walks the text once as a small quoting state machine,
 * stores each field through SetCellValue, and recalculates when any field was a formula.
 * SaveWorkbook writes the rectangle of non-empty stored values, quoting only fields that need it.
 */
using System.Text;
using DaldeTix.Core.Common;

namespace DaldeTix.Core.Excel;

/// <summary>
/// CSV / TSV の読み書き（RFC 4180 の引用規則）。
/// 読み込みは BOM 付き UTF-8 / UTF-16、BOM なし UTF-8、不正な UTF-8 なら Shift_JIS として読む。保存は BOM 付き UTF-8。
/// </summary>
public sealed class CsvService
{
    public SpreadsheetWorkbookModel LoadWorkbook(string path, char separator)
    {
        var workbook = new SpreadsheetWorkbookModel();
        var sheet = workbook.Worksheets[0];
        sheet.Name = Path.GetFileNameWithoutExtension(path);
        string text = EncodingInit.DecodeAuto(File.ReadAllBytes(path));

        int row = 1, col = 1;
        var field = new StringBuilder();
        bool inQuotes = false, wasQuoted = false;

        // Stores the current field at (row, col) and resets it. Empty fields create no cell, and a
        // field starting with '=' and longer than one character becomes a formula with an empty
        // value for recalculation to fill; quoting does not change this, so a quoted "=1+1" is
        // still a formula.
        void EndField()
        {
            string value = field.ToString();
            // "=" で始まる項目は数式として読み、値は再計算で求める
            if (value.StartsWith('=') && value.Length > 1) sheet.SetCellValue(row, col, string.Empty, value);
            else if (value.Length > 0) sheet.SetCellValue(row, col, value);
            field.Clear();
            wasQuoted = false;
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                // Inside quotes separators and line breaks are ordinary characters; a doubled
                // quote adds one quote and a single quote ends quoting.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);   // "" は " 1 文字
                else inQuotes = false;
            }
            else if (c == '"' && field.Length == 0 && !wasQuoted) inQuotes = wasQuoted = true;
            else if (c == separator) { EndField(); col++; }
            else if (c is '\r' or '\n')
            {
                // CRLF is consumed as one break, and a lone CR or LF also ends the row; blank
                // lines still advance the row number.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndField();
                row++;
                col = 1;
            }
            else field.Append(c);
        }
        // Flushes a last field that has no line break after it.
        if (field.Length > 0 || wasQuoted) EndField();

        if (sheet.Cells.Values.Any(c => c.Formula.Length > 0))
            FormulaEvaluator.RecalculateSheet(sheet, workbook);
        return workbook;
    }

    /// <summary>アクティブシートを保存する。数式セルは計算済みの値を書く</summary>
    public void SaveWorkbook(SpreadsheetWorkbookModel model, string path, char separator)
    {
        var sheet = model.ActiveSheet;
        // The output runs from A1 to the largest row and column holding a non-empty value, so
        // formula cells are written as their computed values and cells with empty values are not
        // counted.
        var used = sheet.Cells.Values.Where(c => c.Value.Length > 0).ToList();
        int maxRow = used.Count == 0 ? 0 : used.Max(c => c.Row);
        int maxCol = used.Count == 0 ? 0 : used.Max(c => c.Column);

        var sb = new StringBuilder();
        for (int r = 1; r <= maxRow; r++)
        {
            for (int c = 1; c <= maxCol; c++)
            {
                if (c > 1) sb.Append(separator);
                string value = sheet.TryGetCell(r, c)?.Value ?? string.Empty;
                // Fields holding the separator, a quote or a line break are quoted with inner
                // quotes doubled: a"b becomes "a""b".
                bool needsQuotes = value.IndexOfAny([separator, '"', '\r', '\n']) >= 0;
                sb.Append(needsQuotes ? "\"" + value.Replace("\"", "\"\"") + "\"" : value);
            }
            sb.Append("\r\n");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }
}
