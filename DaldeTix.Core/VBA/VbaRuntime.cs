/*
 * Runtime state shared by VBA execution: the Excel, Word and PowerPoint models that scripts act
 * on, the Application and Err objects, and host callbacks for debug output, message boxes and
 * input boxes. Range helpers turn A1-style text, corner pairs or row and column numbers into
 * VbaRange objects over a worksheet. They fall back to the workbook's active sheet when none is
 * given, and return null when there is no workbook or sheet. Builtin calls go to VbaBuiltins, and
 * formulas go to FormulaEvaluator.
 */
using DaldeTix.Core.Excel;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.Word;
using System.Globalization;
using System.Text.RegularExpressions;
using DaldeTix.Core.Common;

namespace DaldeTix.Core.VBA;

/// <summary>
/// VBA 実行時例外
/// </summary>
public class VbaRuntimeException : Exception
{
    public VbaRuntimeException(string message) : base(message)
    {
    }
}

/// <summary>
/// vbaProject.bin 由来のモジュールを解析・実行するランタイム
/// </summary>
public sealed class VbaRuntime
{
    public SpreadsheetWorkbookModel? Workbook { get; set; }

    public WordDocumentModel? WordDocument { get; set; }

    public PresentationModel? Presentation { get; set; }

    public VbaApplication Application { get; }

    public VbaRange? ActiveRange { get; set; }

    public VbaErrObject Err { get; } = new();

    public Action<string>? OnDebugPrint { get; set; }

    public Func<string, string, string>? OnMsgBox { get; set; }

    public Func<string, string>? OnInputBox { get; set; }

    public VbaRuntime()
    {
        // Application receives this runtime, so it is built once per runtime instance.
        Application = new VbaApplication(this);
    }

    public void DebugPrint(string text)
    {
        // With no handler set, the text is dropped.
        OnDebugPrint?.Invoke(text);
    }

    /// <summary>
    /// An explicitly set ActiveRange wins. Otherwise a new range over A1 of the active sheet is
    /// returned on each call.
    /// </summary>
    public VbaRange? GetActiveRange()
    {
        if (ActiveRange != null)
        {
            return ActiveRange;
        }

        var ws = Workbook?.ActiveSheet;
        if (ws == null)
        {
            return null;
        }

        return new VbaRange(this, ws, 1, 1, 1, 1);
    }

    public VbaRange? GetRange(string cellRef, SpreadsheetWorksheetModel? sheet = null)
    {
        if (Workbook == null)
        {
            return null;
        }

        var ws = sheet ?? Workbook.ActiveSheet;
        var refStr = cellRef.Trim();

        // A sheet prefix such as 'Data'!A1 selects that sheet by case-insensitive name, with
        // quotes stripped; an unknown name keeps the current sheet.
        var sheetMarker = refStr.IndexOf('!');
        if (sheetMarker > 0)
        {
            var sheetName = refStr[..sheetMarker].Trim('\'', '"');
            refStr = refStr[(sheetMarker + 1)..];
            ws = GetWorksheet(sheetName) ?? ws;
        }

        var colonIndex = refStr.IndexOf(':');
        if (colonIndex > 0)
        {
            // Dollar signs are removed, so $A$1:$B$2 resolves the same as A1:B2.
            var startRef = refStr[..colonIndex].Replace("$", "");
            var endRef = refStr[(colonIndex + 1)..].Replace("$", "");
            var (startR, startC) = FormulaEvaluator.ParseCellReference(startRef);
            var (endR, endC) = FormulaEvaluator.ParseCellReference(endRef);
            return new VbaRange(this, ws, startR, startC, endR, endC);
        }

        var (r, c) = FormulaEvaluator.ParseCellReference(refStr.Replace("$", ""));
        return new VbaRange(this, ws, r, c, r, c);
    }

    /// <summary>
    /// Range(A1, B2) / Range("A1", "B2") 方式の範囲解決
    /// </summary>
    public VbaRange? GetRangeFromArgs(object? arg1, object? arg2, SpreadsheetWorksheetModel? sheet = null)
    {
        var ws = sheet ?? Workbook?.ActiveSheet;
        if (ws == null)
        {
            return null;
        }

        var start = ResolveCornerRange(arg1, ws);
        var end = ResolveCornerRange(arg2, ws);
        if (start == null || end == null)
        {
            return null;
        }

        // The result is the bounding box of both corners on the first corner's sheet, so
        // Range("C3", "A1") covers rows 1 to 3 and columns 1 to 3.
        return new VbaRange(
            this,
            start.Sheet,
            Math.Min(start.StartRow, end.StartRow),
            Math.Min(start.StartCol, end.StartCol),
            Math.Max(start.EndRow, end.EndRow),
            Math.Max(start.EndCol, end.EndCol));
    }

    private VbaRange? ResolveCornerRange(object? arg, SpreadsheetWorksheetModel ws)
    {
        if (arg is VbaRange vr)
        {
            return vr;
        }

        return GetRange(VbaValueHelper.ToStr(arg), ws);
    }

    public VbaRange? GetCells(int row, int col, SpreadsheetWorksheetModel? sheet = null)
    {
        var ws = sheet ?? Workbook?.ActiveSheet;
        if (ws == null)
        {
            return null;
        }

        // A row or column below 1 is raised to 1, so Cells(0, 0) becomes A1.
        return new VbaRange(this, ws, Math.Max(1, row), Math.Max(1, col), Math.Max(1, row), Math.Max(1, col));
    }

    public VbaRange? GetAllCellsRange(SpreadsheetWorksheetModel? sheet = null)
    {
        var ws = sheet ?? Workbook?.ActiveSheet;
        if (ws == null)
        {
            return null;
        }

        // Covers A1 through the sheet's MaxRow and MaxColumn, and is still at least one cell on an
        // empty sheet.
        return new VbaRange(this, ws, 1, 1, Math.Max(1, ws.MaxRow), Math.Max(1, ws.MaxColumn));
    }

    public SpreadsheetWorksheetModel? GetActiveSheet() => Workbook?.ActiveSheet;

    public SpreadsheetWorksheetModel? GetWorksheet(string name)
    {
        if (Workbook == null)
        {
            return null;
        }

        foreach (var ws in Workbook.Worksheets)
        {
            if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return ws;
            }
        }

        return null;
    }

    /// <summary>
    /// ワークシート関数・ベース参照向けの簡易評価
    /// </summary>
    public object? EvaluateExcelFormula(string expr)
    {
        if (Workbook == null)
        {
            return null;
        }

        var trimmed = expr.Trim();
        // Plain references such as A1 or $B$2:C10 return a VbaRange rather than a value. Anything
        // else, including sheet-qualified references, goes to the formula evaluator with =
        // prepended, so SUM(A1:A3) becomes =SUM(A1:A3).
        if (Regex.IsMatch(trimmed, @"^(\$?[A-Za-z]{1,3}\$?\d+)(:\$?[A-Za-z]{1,3}\$?\d+)?$"))
        {
            return GetRange(trimmed);
        }

        var formula = trimmed.StartsWith('=') ? trimmed : "=" + trimmed;
        var result = FormulaEvaluator.Evaluate(formula, Workbook.ActiveSheet, Workbook);
        // Results that parse with the invariant culture come back as double, so "6" becomes 6.0;
        // any other result stays a string.
        if (double.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            return num;
        }

        return result;
    }

    public object? CallBuiltin(string name, List<object?> args)
    {
        return VbaBuiltins.Invoke(name, args, this);
    }

    public bool IsBuiltin(string name) => VbaBuiltins.IsBuiltin(name);
}
