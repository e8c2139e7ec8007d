/*
 * Runs JSON-RPC commands from an Excel add-in against the active sheet of the workbook, which it
 * fetches anew through the getter on every call. Each call first resolves a rectangle of cells,
 * taken from the "address" argument or else from the current selection. "excel.getRange" reads
 * that rectangle's values and formulas. "excel.setRange" writes values and a fill color,
 * recalculates the sheet and then invokes the mutation callback. Any other method name is answered
 * with ok and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DaldeTix.Core.Addins;
using DaldeTix.Core.Excel;

namespace DaldeTix.UI.Controls;

/// <summary>
/// Excel 向けアドインの JSON-RPC コマンドを解釈して現在のブックに反映する。
/// </summary>
public sealed class ExcelAddinBridge : IOfficeAddinBridge
{
    private readonly Func<SpreadsheetWorkbookModel> _wbGetter;
    private readonly Func<(int r0, int c0, int r1, int c1)> _selectionGetter;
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
        // The range is resolved before the method is checked, so even unknown methods read the
        // address or selection.
        var range = ResolveRange(args);
        int r0 = range.r0, c0 = range.c0, r1 = range.r1, c1 = range.c1;

        switch (method)
        {
            case "excel.getRange":
                var matrix = new List<List<string>>();
                var formulas = new List<List<string>>();
                for (int r = r0; r <= r1; r++)
                {
                    var rowVals = new List<string>();
                    var rowFormulas = new List<string>();
                    for (int c = c0; c <= c1; c++)
                    {
                        var cell = sheet.TryGetCell(r, c);
                        // Cells that TryGetCell does not return are reported as empty strings, so
                        // both matrices always have the full rectangle's shape.
                        rowVals.Add(cell?.Value ?? string.Empty);
                        rowFormulas.Add(cell?.Formula ?? string.Empty);
                    }
                    matrix.Add(rowVals);
                    formulas.Add(rowFormulas);
                }
                return Task.FromResult<object?>(new
                {
                    address = FormulaEvaluator.ToCellReference(r0, c0) + ":" + FormulaEvaluator.ToCellReference(r1, c1),
                    sheetName = sheet.Name,
                    values = matrix,
                    formulas
                });

            case "excel.setRange":
                if (args.TryGetProperty("values", out var valuesEl) && valuesEl.ValueKind == JsonValueKind.Array)
                {
                    // i counts only array rows, so a non-array row is skipped without leaving a
                    // blank row in the sheet.
                    int i = 0;
                    foreach (var row in valuesEl.EnumerateArray())
                    {
                        if (row.ValueKind == JsonValueKind.Array)
                        {
                            int k = 0;
                            foreach (var val in row.EnumerateArray())
                            {
                                var s = val.ToString();
                                // Writing starts at the top-left corner and follows the array's
                                // own size, not the resolved rectangle. A string such as "=A1+1"
                                // is stored as a formula with an empty value, and any other text
                                // is stored as a value with an empty formula.
                                sheet.SetCellValue(r0 + i, c0 + k, s.StartsWith('=') ? string.Empty : s, s.StartsWith('=') ? s : string.Empty);
                                k++;
                            }
                            i++;
                        }
                    }
                }
                if (args.TryGetProperty("fillColor", out var fillEl))
                {
                    // A JSON null gives null here and is ignored; GetString throws on a non-string
                    // fill color.
                    var hex = fillEl.GetString();
                    if (hex != null)
                    {
                        // A leading '#' is dropped, so "#FF0000" is stored as "FF0000".
                        var col = hex.TrimStart('#');
                        for (int r = r0; r <= r1; r++)
                        {
                            for (int c = c0; c <= c1; c++)
                            {
                                var cell = sheet.GetCell(r, c);
                                cell.BackgroundColorHex = col;
                            }
                        }
                    }
                }
                // This runs after every setRange, even one with neither values nor fillColor, so
                // formulas that depend on the written cells show their new results.
                FormulaEvaluator.RecalculateSheet(sheet, wb);
                _onMutated();
                return Task.FromResult<object?>(new { ok = true });

            default:
                return Task.FromResult<object?>(new { ok = true });
        }
    }

    private (int r0, int c0, int r1, int c1) ResolveRange(JsonElement args)
    {
        if (args.TryGetProperty("address", out var addrEl))
        {
            var addr = addrEl.GetString();
            if (!string.IsNullOrWhiteSpace(addr))
            {
                var parts = addr.Split(':');
                var (r1, c1) = FormulaEvaluator.ParseCellReference(parts[0]);
                var (r2, c2) = parts.Length > 1 ? FormulaEvaluator.ParseCellReference(parts[1]) : (r1, c1);
                // Corners given in reverse order are swapped, so r0 <= r1 and c0 <= c1 always
                // hold. A single reference such as "B3" gives a one-cell range.
                return (Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
            }
        }
        return _selectionGetter();
    }
}
