/*
 * Holds workbook state: sheets, the active index, defined names and macro modules. It also holds
 * small rule models for conditional formatting and validation, plus a static facade that forwards
 * formula evaluation and recalculation to CalculationEngine. Evaluate turns a formula into display
 * text, reducing a range result to one value and mapping any exception to "#VALUE!". The reference
 * helpers convert between A1-style text and 1-based row and column pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DaldeTix;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DaldeTix.Core.VBA;
using DaldeTix.Core.Excel.Formula;

namespace DaldeTix.Core.Excel;

public sealed class SpreadsheetWorkbookModel
{
    public List<SpreadsheetWorksheetModel> Worksheets { get; set; } = [];
    public int ActiveSheetIndex { get; set; }
    public Dictionary<string, string> DefinedNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<VbaModuleModel> VbaModules { get; set; } = [];
    public byte[]? RawVbaProjectBytes { get; set; }

    /// <summary>
    /// An out-of-range index falls back to the first sheet, and an empty list yields a new sheet
    /// that is not added to Worksheets.
    /// </summary>
    public SpreadsheetWorksheetModel ActiveSheet => Worksheets.Count > 0 && ActiveSheetIndex >= 0 && ActiveSheetIndex < Worksheets.Count
        ? Worksheets[ActiveSheetIndex]
        : Worksheets.FirstOrDefault() ?? new SpreadsheetWorksheetModel();

    /// <summary>
    /// Seeds one sheet so a newly built workbook starts with a sheet to work on.
    /// </summary>
    public SpreadsheetWorkbookModel() => Worksheets.Add(new() { Name = "Sheet1" });
}

public sealed class ConditionalFormattingRuleModel
{
    public int ColumnIndex { get; set; } = -1;
    public ConditionalFormattingRuleKind RuleKind { get; set; }
    public double Value1 { get; set; }
    public double Value2 { get; set; }
    public string FillColorHex { get; set; } = "FFC7CE";
    public string TextColorHex { get; set; } = "9C0006";
}

public sealed class DataValidationModel
{
    public int ColumnIndex { get; set; } = -1;
    public List<string> AllowedValues { get; set; } = [];
    public string PromptMessage { get; set; } = string.Empty;
}

public static class FormulaEvaluator
{
    public static string Evaluate(string formula, SpreadsheetWorksheetModel sheet)
        => Evaluate(formula, sheet, null);

    public static string Evaluate(string formula, SpreadsheetWorksheetModel sheet, SpreadsheetWorkbookModel? workbook, int row = 1, int col = 1)
    {
        // Blank or whitespace-only formulas return empty text without reaching the engine.
        if (string.IsNullOrWhiteSpace(formula)) return string.Empty;

        try
        {
            var value = CalculationEngine.EvaluateFormulaValue(formula, sheet, workbook, row, col);
            // A result such as "A1:B2" is a range reference, so it is reduced to a scalar using
            // the calling cell's row and column, giving a single string.
            if (value.Kind == FormulaValueKind.RangeRef)
            {
                var context = new FormulaContext(sheet, workbook) { CurrentRow = row, CurrentCol = col };
                value = FunctionRegistry.ToScalar(value, context);
            }

            return value.ToResultString();
        }
        catch
        {
            // Any exception from parsing or evaluating is reported as "#VALUE!" here, while
            // EvaluateValue lets exceptions propagate to its caller.
            return "#VALUE!";
        }
    }

    public static FormulaValue EvaluateValue(string formula, SpreadsheetWorksheetModel sheet, SpreadsheetWorkbookModel? workbook = null, int row = 1, int col = 1)
        => CalculationEngine.EvaluateFormulaValue(formula, sheet, workbook, row, col);

    public static void RecalculateSheet(SpreadsheetWorksheetModel sheet, SpreadsheetWorkbookModel? workbook = null)
        => CalculationEngine.RecalculateWorksheet(sheet, workbook);

    public static void RecalculateWorkbook(SpreadsheetWorkbookModel workbook)
        => CalculationEngine.RecalculateWorkbook(workbook);

    public static (int Row, int Col) ParseCellReference(string cellRef)
    {
        if (string.IsNullOrWhiteSpace(cellRef)) return (1, 1);
        // Dollar signs are removed so "$B$3" parses as "B3", and text that is not letters followed
        // by digits returns (1, 1).
        var match = System.Text.RegularExpressions.Regex.Match(cellRef.Replace("$", string.Empty).Trim(), "^([A-Za-z]+)([0-9]+)$");
        if (!match.Success) return (1, 1);

        var letters = match.Groups[1].Value.ToUpperInvariant();
        var row = int.Parse(match.Groups[2].Value);
        var col = 0;
        // Letters are read as base 26 with no zero digit, so "AB" gives 1*26 + 2 = 28.
        foreach (var ch in letters)
            col = col * 26 + (ch - 'A' + 1);

        // A row of 0, as in "A0", is raised to 1.
        return (Math.Max(1, row), Math.Max(1, col));
    }

    public static string ToCellReference(int row, int col)
    {
        var letters = string.Empty;
        var current = col;
        while (current > 0)
        {
            // Subtracting 1 before the modulo makes up for the missing zero digit: col 28 gives
            // remainder 1 ('B') and current 1, then remainder 0 ('A'), so the result is "AB28" for
            // row 28. A col of 0 or less produces only the row number.
            var remainder = (current - 1) % 26;
            letters = ((char)('A' + remainder)) + letters;
            current = (current - 1) / 26;
        }

        return $"{letters}{row}";
    }
}
