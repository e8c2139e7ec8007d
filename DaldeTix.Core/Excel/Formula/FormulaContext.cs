/*
 * Carries the state a formula evaluation reads: the active sheet, an optional workbook, the cell
 * position, case-insensitive name tables and a stack of local scopes. Sheet lookups ignore case
 * and try the active sheet before the workbook.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.Excel.Formula;

public sealed class FormulaContext
{
    public SpreadsheetWorkbookModel Workbook { get; init; }
    public SpreadsheetWorksheetModel ActiveSheet { get; init; }
    public int CurrentRow { get; init; } = 1;
    public int CurrentCol { get; init; } = 1;
    
    public bool ForceRecalcReferencedCells { get; set; }

    /// <summary>
    /// Both collections compare keys case-insensitively, so "a1" and "A1" are the same entry.
    /// </summary>
    public HashSet<string> EvaluatingCells { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, FormulaValue> EvalCache { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// TryGetLocal walks this stack from the most recently pushed scope down, so an inner binding
    /// hides an outer one of the same name.
    /// </summary>
    public Stack<Dictionary<string, FormulaValue>> LocalScopes { get; } = new();
    public Func<string, List<FormulaValue>, FormulaValue> UdfResolver { get; set; }

    public FormulaContext(SpreadsheetWorksheetModel activeSheet, SpreadsheetWorkbookModel workbook = null)
    {
        ActiveSheet = activeSheet;
        Workbook = workbook;
    }

    /// <summary>
    /// A blank name gives the active sheet; without a workbook any other name gives null, as does a
    /// name no worksheet has.
    /// </summary>
    public SpreadsheetWorksheetModel ResolveSheet(string sheetName)
    {
        if (string.IsNullOrWhiteSpace(sheetName)) return ActiveSheet;
        if (sheetName.Equals(ActiveSheet.Name, StringComparison.OrdinalIgnoreCase)) return ActiveSheet;
        if (Workbook == null) return null;
        return Workbook.Worksheets.FirstOrDefault(w => w.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The two indices may come in either order and the span is inclusive: a start at index 3 and
    /// an end at index 1 give sheets 1, 2 and 3 in workbook order. An unknown name on either side
    /// gives an empty list.
    /// </summary>
    public List<SpreadsheetWorksheetModel> ResolveSheetRange(string startSheet, string endSheet)
    {
        if (string.IsNullOrEmpty(endSheet) || Workbook == null)
        {
            var single = ResolveSheet(startSheet);
            return single != null ? new List<SpreadsheetWorksheetModel> { single } : new List<SpreadsheetWorksheetModel>();
        }

        int startIdx = Workbook.Worksheets.FindIndex(w => w.Name.Equals(startSheet, StringComparison.OrdinalIgnoreCase));
        int endIdx = Workbook.Worksheets.FindIndex(w => w.Name.Equals(endSheet, StringComparison.OrdinalIgnoreCase));
        if (startIdx < 0 || endIdx < 0) return new List<SpreadsheetWorksheetModel>();

        int minIdx = Math.Min(startIdx, endIdx);
        int maxIdx = Math.Max(startIdx, endIdx);
        var list = new List<SpreadsheetWorksheetModel>();
        for (int i = minIdx; i <= maxIdx; i++)
        {
            list.Add(Workbook.Worksheets[i]);
        }
        return list;
    }
    /// <summary>
    /// On a miss, val is set to Blank and false is returned.
    /// </summary>
    public bool TryGetLocal(string name, out FormulaValue val)
    {
        foreach (var scope in LocalScopes)
        {
            if (scope.TryGetValue(name, out val))
                return true;
        }
        val = FormulaValue.Blank;
        return false;
    }
}
