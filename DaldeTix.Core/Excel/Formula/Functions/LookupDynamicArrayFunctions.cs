/*
 * Registers spreadsheet lookup, reference, array-shaping, grouping, text-splitting and
 * regular-expression functions with FunctionRegistry, pairing each function name with a handler.
 * Every handler takes the argument list and a FormulaContext and returns one FormulaValue: a
 * scalar, a 2D array, a range address or an error kind. Arguments are converted with
 * FunctionRegistry.ToScalar or ToArray, and most optional arguments fall back to a default when
 * absent, omitted or not numeric. The match-based lookups share FindMatchIndex and MatchValues,
 * which scan a row-major vector built by ExtractVector. GROUPBY and PIVOTBY send each group's
 * values through AggregateGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.Excel.Formula.Functions;

/// <summary>
/// Lookup + Dynamic Array native functions.
///
/// Coverage:
/// <list type="bullet">
///   <item>XLOOKUP / XMATCH / VLOOKUP / HLOOKUP / LOOKUP / INDEX / MATCH /
///         OFFSET / INDIRECT / CHOOSE / ROWS / COLUMNS / ROW / COLUMN /
///         ADDRESS / TRANSPOSE / AREAS / FORMULATEXT / HYPERLINK</item>
///   <item>FILTER / SORT / SORTBY / UNIQUE / SEQUENCE / RANDARRAY /
///         VSTACK / HSTACK / TOROW / TOCOL / WRAPROWS / WRAPCOLS /
///         TAKE / DROP / CHOOSEROWS / CHOOSECOLS / EXPAND /
///         GROUPBY / PIVOTBY / PERCENTOF /
///         TEXTBEFORE / TEXTAFTER / TEXTSPLIT /
///         REGEXEXTRACT / REGEXREPLACE / REGEXTEST</item>
/// </list>
/// </summary>
public static class LookupDynamicArrayFunctions
{
    /// <summary>
    /// Four pairs of names share one handler, and a bool picks the variant: TOROW/TOCOL,
    /// WRAPROWS/WRAPCOLS, CHOOSEROWS/CHOOSECOLS and TEXTBEFORE/TEXTAFTER. Each such entry is a
    /// lambda that passes the flag along with the arguments and context.
    /// </summary>
    public static void RegisterAll()
    {
        //  Lookup
        FunctionRegistry.Register("XLOOKUP", EvalXLookup);
        FunctionRegistry.Register("XMATCH", EvalXMatch);
        FunctionRegistry.Register("VLOOKUP", EvalVLookup);
        FunctionRegistry.Register("HLOOKUP", EvalHLookup);
        FunctionRegistry.Register("LOOKUP", EvalLookup);
        FunctionRegistry.Register("INDEX", EvalIndex);
        FunctionRegistry.Register("MATCH", EvalMatch);
        FunctionRegistry.Register("OFFSET", EvalOffset);
        FunctionRegistry.Register("INDIRECT", EvalIndirect);
        // CHOOSE is registered lazily, so its handler receives unevaluated FormulaExpr nodes. Only
        // the index expression and the one selected alternative get evaluated.
        FunctionRegistry.RegisterLazy("CHOOSE", EvalChoose);

        FunctionRegistry.Register("ROW", EvalRow);
        FunctionRegistry.Register("ROWS", EvalRows);
        FunctionRegistry.Register("COLUMN", EvalColumn);
        FunctionRegistry.Register("COLUMNS", EvalColumns);
        FunctionRegistry.Register("ADDRESS", EvalAddress);
        FunctionRegistry.Register("TRANSPOSE", EvalTranspose);
        FunctionRegistry.Register("AREAS", EvalAreas);
        FunctionRegistry.Register("FORMULATEXT", EvalFormulaText);
        FunctionRegistry.Register("HYPERLINK", EvalHyperlink);

        //  Dynamic Arrays
        FunctionRegistry.Register("FILTER", EvalFilter);
        FunctionRegistry.Register("SORT", EvalSort);
        FunctionRegistry.Register("SORTBY", EvalSortBy);
        FunctionRegistry.Register("UNIQUE", EvalUnique);
        FunctionRegistry.Register("SEQUENCE", EvalSequence);
        FunctionRegistry.Register("RANDARRAY", EvalRandArray);
        FunctionRegistry.Register("VSTACK", EvalVStack);
        FunctionRegistry.Register("HSTACK", EvalHStack);
        // true gives a single-row result and false a single-column result. The same pattern holds
        // for the WRAP, CHOOSE and TEXT pairs below.
        FunctionRegistry.Register("TOROW", (a, c) => EvalToLinear(a, c, true));
        FunctionRegistry.Register("TOCOL", (a, c) => EvalToLinear(a, c, false));
        FunctionRegistry.Register("WRAPROWS", (a, c) => EvalWrap(a, c, true));
        FunctionRegistry.Register("WRAPCOLS", (a, c) => EvalWrap(a, c, false));
        FunctionRegistry.Register("TAKE", EvalTake);
        FunctionRegistry.Register("DROP", EvalDrop);
        FunctionRegistry.Register("CHOOSEROWS", (a, c) => EvalChooseSlices(a, c, true));
        FunctionRegistry.Register("CHOOSECOLS", (a, c) => EvalChooseSlices(a, c, false));
        FunctionRegistry.Register("EXPAND", EvalExpand);
        FunctionRegistry.Register("GROUPBY", EvalGroupBy);
        FunctionRegistry.Register("PIVOTBY", EvalPivotBy);
        FunctionRegistry.Register("PERCENTOF", EvalPercentOf);
        FunctionRegistry.Register("TEXTBEFORE", (a, c) => EvalTextBeforeAfter(a, c, true));
        FunctionRegistry.Register("TEXTAFTER", (a, c) => EvalTextBeforeAfter(a, c, false));
        FunctionRegistry.Register("TEXTSPLIT", EvalTextSplit);
        FunctionRegistry.Register("REGEXEXTRACT", EvalRegexExtract);
        FunctionRegistry.Register("REGEXREPLACE", EvalRegexReplace);
        FunctionRegistry.Register("REGEXTEST", EvalRegexTest);
    }

    /// <summary>
    /// Mode 2 turns both values into text and runs the wildcard matcher on them. Every other mode
    /// needs FormulaValue.Compare to report equality, so the kinds and rules of Compare decide what
    /// counts as the same value.
    /// </summary>
    private static bool MatchValues(FormulaValue item, FormulaValue lookup, int matchMode)
    {
        if (matchMode == 2)
        {
            return FormulaValue.MatchWildcard(item.AsString(), lookup.AsString());
        }
        return FormulaValue.Compare(item, lookup) == 0;
    }

    /// <summary>
    /// Returns a zero-based index into items, or -1 when nothing qualifies. Modes 0 and 2 stop at
    /// the first hit, and searchMode -1 reverses the scan so the last hit wins. All other match
    /// modes ignore searchMode and scan every item without assuming any sort order. Example: items
    /// [10, 20, 30] with lookup 25 give index 1 (20) in mode -1 and index 2 (30) in mode 1. A mode
    /// other than -1, 0, 1 or 2 can only return an exact hit or -1.
    /// </summary>
    private static int FindMatchIndex(List<FormulaValue> items, FormulaValue lookup, int matchMode, int searchMode)
    {
        if (matchMode == 0 || matchMode == 2)
        {
            if (searchMode == -1)
            {
                for (var i = items.Count - 1; i >= 0; i--)
                    if (MatchValues(items[i], lookup, matchMode)) return i;
                return -1;
            }
            for (var i = 0; i < items.Count; i++)
                if (MatchValues(items[i], lookup, matchMode)) return i;
            return -1;
        }

        // bestIdx holds the closest candidate seen so far. Mode -1 looks for the largest item
        // below lookup and mode 1 for the smallest item above it. The comparisons are strict, so
        // among equal candidates the earliest one is kept.
        var bestIdx = -1;
        for (var i = 0; i < items.Count; i++)
        {
            var cmp = FormulaValue.Compare(items[i], lookup);
            // An equal item returns at once, even in the approximate modes. It wins over any
            // closer-looking candidate found earlier.
            if (cmp == 0) return i;
            if (matchMode == -1 && cmp < 0)
            {
                if (bestIdx == -1 || FormulaValue.Compare(items[i], items[bestIdx]) > 0)
                    bestIdx = i;
            }
            else if (matchMode == 1 && cmp > 0)
            {
                if (bestIdx == -1 || FormulaValue.Compare(items[i], items[bestIdx]) < 0)
                    bestIdx = i;
            }
        }
        return bestIdx;
    }

    /// <summary>
    /// Flattens row by row, so [[a, b], [c, d]] becomes a, b, c, d. For a single column or single
    /// row the list index equals the cell's position along that vector, and the lookup functions
    /// rely on this.
    /// </summary>
    private static List<FormulaValue> ExtractVector(FormulaValue[,] arr)
    {
        var list = new List<FormulaValue>();
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                list.Add(arr[r, c]);
        return list;
    }

    /// <summary>
    /// XLOOKUP reads up to six arguments: the lookup value, the lookup array, the return array,
    /// if-not-found, match mode and search mode. Fewer than three arguments gives #VALUE!.
    /// </summary>
    private static FormulaValue EvalXLookup(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var lookup = FunctionRegistry.ToScalar(args[0], ctx);
        var lookupArr = FunctionRegistry.ToArray(args[1], ctx);
        var returnArr = FunctionRegistry.ToArray(args[2], ctx);

        // The if-not-found argument is returned as given, without being collapsed to a scalar, so
        // it may be an array or a range. Without it, a miss gives #N/A.
        var ifNotFound = args.Count >= 4 && !args[3].IsOmitted
            ? args[3]
            : FormulaValue.FromError(FormulaErrorKind.NA);

        // Match mode defaults to 0 (equality) and search mode to 1 (forward). A missing, omitted
        // or non-numeric argument gets the default, and a fractional number is truncated.
        var matchMode = args.Count >= 5 && !args[4].IsOmitted
            && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var mm) ? (int)mm : 0;

        var searchMode = args.Count >= 6 && !args[5].IsOmitted
            && FunctionRegistry.ToScalar(args[5], ctx).TryGetNumber(out var sm) ? (int)sm : 1;

        // The lookup array counts as vertical when it has at least as many rows as columns, so a
        // single cell also counts as vertical. The flat match index is then used as a row index
        // into the return array; otherwise it is used as a column index.
        var inRows = lookupArr.GetLength(0) >= lookupArr.GetLength(1);
        var items = ExtractVector(lookupArr);
        var idx = FindMatchIndex(items, lookup, matchMode, searchMode);

        if (idx < 0) return ifNotFound;

        if (inRows)
        {
            // A match past the end of the return array gives #REF!, not the if-not-found value.
            if (idx >= returnArr.GetLength(0))
                return FormulaValue.FromError(FormulaErrorKind.Ref);

            var cols = returnArr.GetLength(1);
            // With one column, the matched row collapses to a single value. Wider return arrays
            // yield a one-row array holding the whole matched row.
            if (cols == 1) return returnArr[idx, 0];
            var row = new FormulaValue[1, cols];
            for (var c = 0; c < cols; c++) row[0, c] = returnArr[idx, c];
            return FormulaValue.FromArray(row);
        }
        else
        {
            // Horizontal case: the match index selects a column of the return array. A height of 1
            // gives a scalar, and greater heights give a one-column array.
            if (idx >= returnArr.GetLength(1))
                return FormulaValue.FromError(FormulaErrorKind.Ref);

            var rows = returnArr.GetLength(0);
            if (rows == 1) return returnArr[0, idx];
            var col = new FormulaValue[rows, 1];
            for (var r = 0; r < rows; r++) col[r, 0] = returnArr[r, idx];
            return FormulaValue.FromArray(col);
        }
    }

    /// <summary>
    /// XMATCH uses the same mode parsing and defaults as XLOOKUP and returns a 1-based position.
    /// Example: looking up "b" in {"a","b","c"} finds index 1 and returns 2; a miss gives #N/A.
    /// </summary>
    private static FormulaValue EvalXMatch(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var lookup = FunctionRegistry.ToScalar(args[0], ctx);
        var lookupArr = FunctionRegistry.ToArray(args[1], ctx);
        var items = ExtractVector(lookupArr);

        var matchMode = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var mm) ? (int)mm : 0;
        var searchMode = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var sm) ? (int)sm : 1;

        var idx = FindMatchIndex(items, lookup, matchMode, searchMode);
        if (idx < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        return FormulaValue.FromNumber(idx + 1, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalVLookup(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var lookup = FunctionRegistry.ToScalar(args[0], ctx);
        var table = FunctionRegistry.ToArray(args[1], ctx);
        // The column index is truncated. A non-numeric value gives #VALUE!, while an out-of-range
        // number gives #REF! below.
        if (!FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var colD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var col = (int)colD;
        // exact is true when the fourth argument is missing, omitted or TRUE, and the branch below
        // then runs the ordered, closest-lower search. FALSE, or a value TryGetBool cannot read as
        // true, makes exact false and selects the equality scan.
        var exact = args.Count < 4 || args[3].IsOmitted
            || FunctionRegistry.ToScalar(args[3], ctx).TryGetBool(out var ex) && ex;

        // The column is checked before any searching, so a bad column gives #REF! even when the
        // lookup would have missed.
        if (col < 1 || col > table.GetLength(1))
            return FormulaValue.FromError(FormulaErrorKind.Ref);

        var rows = table.GetLength(0);
        if (!exact)
        {
            // Wildcard matching switches on only when the lookup text contains * or ?. Any other
            // value uses plain equality, and the first matching row in the first column wins.
            var matchMode = lookup.Kind == FormulaValueKind.Text
                && (lookup.TextValue.Contains('*') || lookup.TextValue.Contains('?')) ? 2 : 0;
            for (var r = 0; r < rows; r++)
                if (MatchValues(table[r, 0], lookup, matchMode)) return table[r, col - 1];
            return FormulaValue.FromError(FormulaErrorKind.NA);
        }

        // Closest-lower search. An equal key returns immediately; otherwise best becomes the last
        // row whose key is below the lookup, since the scan does not stop at a larger key.
        // Example: keys [1, 5, 3] with lookup 4 set best to 0, skip 5, then set best to 2, so row
        // 2 is returned.
        var best = -1;
        for (var r = 0; r < rows; r++)
        {
            var cmp = FormulaValue.Compare(table[r, 0], lookup);
            if (cmp == 0) return table[r, col - 1];
            if (cmp < 0) best = r;
        }
        if (best < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        return table[best, col - 1];
    }

    /// <summary>
    /// Mirrors VLOOKUP across the first row, with the same meaning for the exact flag and the same
    /// #VALUE!/#REF!/#N/A cases. Its equality branch uses Compare only, so * and ? are not treated
    /// as wildcards.
    /// </summary>
    private static FormulaValue EvalHLookup(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var lookup = FunctionRegistry.ToScalar(args[0], ctx);
        var table = FunctionRegistry.ToArray(args[1], ctx);
        if (!FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var rowD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var row = (int)rowD;
        var exact = args.Count < 4 || args[3].IsOmitted
            || FunctionRegistry.ToScalar(args[3], ctx).TryGetBool(out var ex) && ex;

        if (row < 1 || row > table.GetLength(0))
            return FormulaValue.FromError(FormulaErrorKind.Ref);

        var cols = table.GetLength(1);
        if (!exact)
        {
            for (var c = 0; c < cols; c++)
                if (FormulaValue.Compare(table[0, c], lookup) == 0) return table[row - 1, c];
            return FormulaValue.FromError(FormulaErrorKind.NA);
        }

        var best = -1;
        for (var c = 0; c < cols; c++)
        {
            var cmp = FormulaValue.Compare(table[0, c], lookup);
            if (cmp == 0) return table[row - 1, c];
            if (cmp < 0) best = c;
        }
        if (best < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        return table[row - 1, best];
    }

    /// <summary>
    /// The lookup and result vectors are flattened row-major. With only two arguments the lookup
    /// vector also supplies the result.
    /// </summary>
    private static FormulaValue EvalLookup(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var lookup = FunctionRegistry.ToScalar(args[0], ctx);
        var vector = ExtractVector(FunctionRegistry.ToArray(args[1], ctx));
        var resultVec = args.Count >= 3 ? ExtractVector(FunctionRegistry.ToArray(args[2], ctx)) : vector;

        var best = -1;
        // <= lets equal keys overwrite best too, so the last key at or below the lookup wins.
        // Example: vector [1, 3, 3, 7] with lookup 3 gives best 2. A result vector shorter than
        // best + 1 gives #N/A.
        for (var i = 0; i < vector.Count; i++)
            if (FormulaValue.Compare(vector[i], lookup) <= 0) best = i;
        if (best < 0 || best >= resultVec.Count)
            return FormulaValue.FromError(FormulaErrorKind.NA);
        return resultVec[best];
    }

    /// <summary>
    /// INDEX takes the array, a row number and an optional column number. A row number that is not
    /// numeric becomes 0, which means the whole column.
    /// </summary>
    private static FormulaValue EvalIndex(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rowNum = FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var rn) ? (int)rn : 0;
        var colNum = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var cn) ? (int)cn : 0;

        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);

        // With only two arguments, a single-row array reads the second argument as a column number
        // in row 1. A single-column array forces column 1. An omitted third argument still makes
        // args.Count 3, so it skips this remapping.
        if (rows == 1 && args.Count < 3) { colNum = rowNum; rowNum = 1; }
        else if (cols == 1 && args.Count < 3) { colNum = 1; }

        // Negative indices, and indices past the array's size, give #REF!. Zero is allowed and
        // selects a whole row or column below.
        if (rowNum > rows || colNum > cols || rowNum < 0 || colNum < 0)
            return FormulaValue.FromError(FormulaErrorKind.Ref);

        // Row 0 and column 0 together return the whole array. Row 0 alone returns one column as a
        // rows-by-1 array, and column 0 alone returns one row as a 1-by-cols array.
        if (rowNum == 0 && colNum == 0) return FormulaValue.FromArray(arr);
        if (rowNum == 0)
        {
            var arr2 = new FormulaValue[rows, 1];
            for (var r = 0; r < rows; r++) arr2[r, 0] = arr[r, colNum - 1];
            return FormulaValue.FromArray(arr2);
        }
        if (colNum == 0)
        {
            var arr2 = new FormulaValue[1, cols];
            for (var c = 0; c < cols; c++) arr2[0, c] = arr[rowNum - 1, c];
            return FormulaValue.FromArray(arr2);
        }

        // For a range argument, a single cell comes back as a one-cell range address rather than a
        // value, so callers such as ROW or OFFSET still see a reference. Example: B2:D5 with row 2
        // and column 3 gives the address at row 3, column 4.
        if (args[0].Kind == FormulaValueKind.RangeRef)
        {
            var p = args[0].RangeValue;
            return FormulaValue.FromRange(new FormulaRangeAddress(
                p.SheetName, null,
                p.StartRow + rowNum - 1, p.StartCol + colNum - 1,
                p.StartRow + rowNum - 1, p.StartCol + colNum - 1));
        }
        return arr[rowNum - 1, colNum - 1];
    }

    /// <summary>
    /// MATCH reads its match type from the third argument, with a default of 1. The type is mapped
    /// onto FindMatchIndex modes, and the search always runs forward.
    /// </summary>
    private static FormulaValue EvalMatch(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var lookup = FunctionRegistry.ToScalar(args[0], ctx);
        var vec = ExtractVector(FunctionRegistry.ToArray(args[1], ctx));
        var matchType = args.Count >= 3
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var mt) ? (int)mt : 1;

        // Type 0 means equality, or wildcard when the lookup text contains * or ?. A positive type
        // maps to mode -1 (largest value not above the lookup) and a negative type to mode 1.
        // Example: [1, 5, 3] with lookup 4 and type 1 gives index 2 and returns 3, because the
        // input is not assumed sorted.
        var matchMode = matchType == 0
            ? (lookup.Kind == FormulaValueKind.Text && (lookup.TextValue.Contains('*') || lookup.TextValue.Contains('?')) ? 2 : 0)
            : matchType > 0 ? -1 : 1;

        var idx = FindMatchIndex(vec, lookup, matchMode, 1);
        if (idx < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        return FormulaValue.FromNumber(idx + 1, FormulaDisplayHint.None);
    }

    /// <summary>
    /// OFFSET works only on a range address; an array or scalar first argument gives #VALUE!. The
    /// result is a new address and no cells are read.
    /// </summary>
    private static FormulaValue EvalOffset(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || args[0].Kind != FormulaValueKind.RangeRef)
            return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var rowD)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var colD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var origin = args[0].RangeValue;
        // The row and column offsets are truncated and added to the origin's top-left corner.
        // Height and width default to the origin's size. Example: B2:C3 shifted by 1 row and 2
        // columns gives rows 3 to 4 and columns 4 to 5.
        var newStartRow = origin.StartRow + (int)rowD;
        var newStartCol = origin.StartCol + (int)colD;
        var newRows = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var rr) ? (int)rr
            : (origin.EndRow - origin.StartRow + 1);
        var newCols = args.Count >= 5 && !args[4].IsOmitted
            && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var cc) ? (int)cc
            : (origin.EndCol - origin.StartCol + 1);
        // A start before row or column 1, or a size below 1, gives #REF!. The sheet name is
        // carried over from the origin.
        if (newStartRow < 1 || newStartCol < 1 || newRows < 1 || newCols < 1)
            return FormulaValue.FromError(FormulaErrorKind.Ref);
        return FormulaValue.FromRange(new FormulaRangeAddress(origin.SheetName, null,
            newStartRow, newStartCol, newStartRow + newRows - 1, newStartCol + newCols - 1));
    }

    /// <summary>
    /// The reference text is parsed and evaluated as a whole formula in the current context, so any
    /// expression text is evaluated, not only cell references. Blank text, or any exception while
    /// parsing or evaluating, gives #REF!. Only the first argument is read.
    /// </summary>
    private static FormulaValue EvalIndirect(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var refStr = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        if (string.IsNullOrWhiteSpace(refStr))
            return FormulaValue.FromError(FormulaErrorKind.Ref);
        try
        {
            var expr = CalculationEngine.ParseFormula(refStr);
            return CalculationEngine.EvaluateExpr(expr, ctx);
        }
        catch
        {
            return FormulaValue.FromError(FormulaErrorKind.Ref);
        }
    }

    /// <summary>
    /// args[0] is the index expression, so the index n selects args[n] directly. Example:
    /// CHOOSE(2,"a","b","c") evaluates args[2], which is "b". The index is truncated, and values
    /// outside 1 to args.Count - 1 give #VALUE!.
    /// </summary>
    private static FormulaValue EvalChoose(List<FormulaExpr> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(CalculationEngine.EvaluateExpr(args[0], ctx), ctx).TryGetNumber(out var idxD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var idx = (int)idxD;
        if (idx < 1 || idx >= args.Count)
            return FormulaValue.FromError(FormulaErrorKind.Value);
        return CalculationEngine.EvaluateExpr(args[idx], ctx);
    }

    /// <summary>
    /// With no argument, this returns the row of the cell being calculated, taken from the context.
    /// A range gives its top row number as a single value. Any other argument kind gives #VALUE!.
    /// </summary>
    private static FormulaValue EvalRow(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || args[0].IsOmitted)
            return FormulaValue.FromNumber(ctx.CurrentRow, FormulaDisplayHint.None);
        if (args[0].Kind == FormulaValueKind.RangeRef)
            return FormulaValue.FromNumber(args[0].RangeValue.StartRow, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    /// <summary>
    /// For a range the count comes from the address alone, with Abs so that reversed bounds still
    /// count correctly. Arrays and scalars are converted and measured by their first dimension.
    /// </summary>
    private static FormulaValue EvalRows(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (args[0].Kind == FormulaValueKind.RangeRef)
        {
            var p = args[0].RangeValue;
            return FormulaValue.FromNumber(Math.Abs(p.EndRow - p.StartRow) + 1, FormulaDisplayHint.None);
        }
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        return FormulaValue.FromNumber(arr.GetLength(0), FormulaDisplayHint.None);
    }

    /// <summary>
    /// Column counterpart of ROW: it uses the context's current column or the range's first column.
    /// </summary>
    private static FormulaValue EvalColumn(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || args[0].IsOmitted)
            return FormulaValue.FromNumber(ctx.CurrentCol, FormulaDisplayHint.None);
        if (args[0].Kind == FormulaValueKind.RangeRef)
            return FormulaValue.FromNumber(args[0].RangeValue.StartCol, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    /// <summary>
    /// Column counterpart of ROWS: it uses the address width for ranges and the second array
    /// dimension otherwise.
    /// </summary>
    private static FormulaValue EvalColumns(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (args[0].Kind == FormulaValueKind.RangeRef)
        {
            var p = args[0].RangeValue;
            return FormulaValue.FromNumber(Math.Abs(p.EndCol - p.StartCol) + 1, FormulaDisplayHint.None);
        }
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        return FormulaValue.FromNumber(arr.GetLength(1), FormulaDisplayHint.None);
    }

    /// <summary>
    /// Row and column are truncated and must be at least 1, otherwise #VALUE!. Absolute mode
    /// defaults to 1. Mode 1 makes both parts absolute, 2 only the row, 3 only the column, and any
    /// other value keeps the plain reference text.
    /// </summary>
    private static FormulaValue EvalAddress(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rowD)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var colD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var row = (int)rowD;
        var col = (int)colD;
        if (row < 1 || col < 1) return FormulaValue.FromError(FormulaErrorKind.Value);
        var absNum = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var an) ? (int)an : 1;
        var letter = FormulaEvaluator.ToCellReference(row, col);
        // The column part is the leading run of capital letters in the text from ToCellReference.
        // The row digits are rebuilt from row, so the $ signs can be placed between the two parts.
        var ltrPart = System.Text.RegularExpressions.Regex.Match(letter, "^[A-Z]+").Value;
        var rowStr = row.ToString();
        var cell = absNum switch
        {
            1 => "$" + ltrPart + "$" + rowStr,
            2 => ltrPart + "$" + rowStr,
            3 => "$" + ltrPart + rowStr,
            _ => letter
        };
        // A sheet name from the fifth argument is placed before the cell, followed by "!", exactly
        // as given. An empty name leaves the cell text alone, and the fourth argument is not read.
        if (args.Count >= 5 && !args[4].IsOmitted)
        {
            var sheetName = FunctionRegistry.ToScalar(args[4], ctx).AsString();
            if (!string.IsNullOrEmpty(sheetName))
                return FormulaValue.FromText(sheetName + "!" + cell);
        }
        return FormulaValue.FromText(cell);
    }

    /// <summary>
    /// Swaps the dimensions: cell [r, c] moves to [c, r]. A 2-by-3 input therefore gives a 3-by-2
    /// result.
    /// </summary>
    private static FormulaValue EvalTranspose(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);
        var result = new FormulaValue[cols, rows];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                result[c, r] = arr[r, c];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// The result is the number of arguments passed, with a minimum of 1. What the arguments
    /// contain is not inspected.
    /// </summary>
    private static FormulaValue EvalAreas(List<FormulaValue> args, FormulaContext ctx)
        => FormulaValue.FromNumber(Math.Max(1, args.Count), FormulaDisplayHint.None);

    /// <summary>
    /// Only a range argument is accepted, and its top-left cell is used. The sheet is looked up
    /// through the context by name. A missing sheet, missing cell or empty formula gives #N/A;
    /// otherwise the stored formula text is returned unchanged.
    /// </summary>
    private static FormulaValue EvalFormulaText(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || args[0].Kind != FormulaValueKind.RangeRef)
            return FormulaValue.FromError(FormulaErrorKind.NA);
        var addr = args[0].RangeValue;
        var sheet = ctx.ResolveSheet(addr.SheetName);
        var cell = sheet?.TryGetCell(addr.StartRow, addr.StartCol);
        if (cell == null || string.IsNullOrEmpty(cell.Formula))
            return FormulaValue.FromError(FormulaErrorKind.NA);
        return FormulaValue.FromText(cell.Formula);
    }

    /// <summary>
    /// No link object is built. The result is the friendly name from the second argument when one
    /// is given, otherwise the first argument, collapsed to a scalar.
    /// </summary>
    private static FormulaValue EvalHyperlink(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (args.Count < 2) return FunctionRegistry.ToScalar(args[0], ctx);
        return FunctionRegistry.ToScalar(args[1], ctx);
    }

    /// <summary>
    /// FILTER selects whole rows only. The include array is read from its first column, and a row
    /// is kept only when that value reads as boolean true. Source rows beyond the include array's
    /// height are dropped. Example: include {TRUE; FALSE; TRUE} keeps rows 0 and 2.
    /// </summary>
    private static FormulaValue EvalFilter(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var source = FunctionRegistry.ToArray(args[0], ctx);
        var include = FunctionRegistry.ToArray(args[1], ctx);
        // The empty-result value is returned as given, without being collapsed to a scalar.
        // Without it, no kept rows gives #CALC!.
        var ifEmpty = args.Count >= 3 ? args[2] : FormulaValue.FromError(FormulaErrorKind.Calc);

        var rows = source.GetLength(0);
        var cols = source.GetLength(1);
        var indices = new List<int>();
        for (var r = 0; r < rows && r < include.GetLength(0); r++)
        {
            if (include[r, 0].TryGetBool(out var b) && b)
                indices.Add(r);
        }
        if (indices.Count == 0) return ifEmpty;

        var result = new FormulaValue[indices.Count, cols];
        for (var i = 0; i < indices.Count; i++)
            for (var c = 0; c < cols; c++)
                result[i, c] = source[indices[i], c];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// SORT orders whole rows by one column. The 1-based sort index is converted to 0-based, and an
    /// order of 0 or more sorts ascending while a negative order sorts descending. Only the first
    /// three arguments are read.
    /// </summary>
    private static FormulaValue EvalSort(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var sortIdx = args.Count >= 2 && !args[1].IsOmitted
            && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var si) ? (int)si - 1 : 0;
        var sortOrder = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var so) ? (int)so : 1;

        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);
        // A sort column outside the array gives #VALUE!. The default index of 0 is always valid
        // unless the array has no columns.
        if (sortIdx < 0 || sortIdx >= cols)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var indices = Enumerable.Range(0, rows).ToList();
        var sortKeys = indices.Select(i => arr[i, sortIdx]).ToList();
        // Enumerable.OrderBy is a stable sort, so rows with equal keys keep their original
        // relative order. The keys are read ahead into sortKeys, indexed by the original row
        // number.
        var ordered = indices.OrderBy(r => sortKeys[r], Comparer<FormulaValue>.Create((a, b) =>
        {
            var c = FormulaValue.Compare(a, b);
            return sortOrder >= 0 ? c : -c;
        })).ToList();

        var result = new FormulaValue[rows, cols];
        for (var i = 0; i < rows; i++)
            for (var c = 0; c < cols; c++)
                result[i, c] = arr[ordered[i], c];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// Arguments after the first come in pairs of a key array and an order. A missing or
    /// non-numeric order defaults to 1, which means ascending. Each key array's first column gives
    /// one key per source row.
    /// </summary>
    private static FormulaValue EvalSortBy(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);

        var sortKeys = new List<(FormulaValue[,] Keys, int Order)>();
        for (var i = 1; i < args.Count; i += 2)
        {
            var keyArr = FunctionRegistry.ToArray(args[i], ctx);
            var order = i + 1 < args.Count && FunctionRegistry.ToScalar(args[i + 1], ctx).TryGetNumber(out var o) ? (int)o : 1;
            sortKeys.Add((keyArr, order));
        }

        var indices = Enumerable.Range(0, rows).ToList();
        // Keys are compared in argument order, and the first non-equal pair decides. Rows beyond a
        // key array's height use Blank as the key. List.Sort is not a stable sort, so rows whose
        // keys all tie may change their relative order.
        indices.Sort((r1, r2) =>
        {
            foreach (var (keys, order) in sortKeys)
            {
                var v1 = r1 < keys.GetLength(0) ? keys[r1, 0] : FormulaValue.Blank;
                var v2 = r2 < keys.GetLength(0) ? keys[r2, 0] : FormulaValue.Blank;
                var cmp = FormulaValue.Compare(v1, v2);
                if (cmp != 0) return order >= 0 ? cmp : -cmp;
            }
            return 0;
        });

        var result = new FormulaValue[rows, cols];
        for (var i = 0; i < rows; i++)
            for (var c = 0; c < cols; c++)
                result[i, c] = arr[indices[i], c];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// UNIQUE compares whole rows and keeps the first occurrence of each in the original order.
    /// With the third argument true it keeps only rows that occur exactly once. The second argument
    /// is not read.
    /// </summary>
    private static FormulaValue EvalUnique(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var onlyOnce = args.Count >= 3
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetBool(out var ou) && ou;
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);

        var rowKeys = new List<(int Row, string Key)>();
        var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var r = 0; r < rows; r++)
        {
            // The row key joins each cell's text form with the control character \x1F, and both
            // maps ignore case. Cells whose text forms match, in any case, therefore count as
            // equal regardless of their kind.
            var parts = new string[cols];
            for (var c = 0; c < cols; c++) parts[c] = arr[r, c].AsString();
            var key = string.Join("\x1F", parts);
            rowKeys.Add((r, key));
            // The counts are taken over all rows before any selection, so the exactly-once test
            // sees the final totals. Example: rows "a", "A" and "b" give a count of 2 for the "a"
            // key and 1 for "b". The result is ["b"] with the flag set, and ["a", "b"] without it.
            freq[key] = freq.TryGetValue(key, out var ex) ? ex + 1 : 1;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keepIndices = new List<int>();
        foreach (var (row, key) in rowKeys)
        {
            if (onlyOnce && freq[key] > 1) continue;
            if (!seen.Add(key)) continue;
            keepIndices.Add(row);
        }

        // When nothing is kept, for example when every row repeats under the exactly-once rule,
        // the result is #CALC!.
        if (keepIndices.Count == 0)
            return FormulaValue.FromError(FormulaErrorKind.Calc);

        var result = new FormulaValue[keepIndices.Count, cols];
        for (var i = 0; i < keepIndices.Count; i++)
            for (var c = 0; c < cols; c++)
                result[i, c] = arr[keepIndices[i], c];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// The row count is required and truncated. Columns, start and step default to 1, and start and
    /// step keep their fractions. The values fill row by row. Example: SEQUENCE(2,3,10,5) gives 10
    /// 15 20 on the first row and 25 30 35 on the second.
    /// </summary>
    private static FormulaValue EvalSequence(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rowsD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var rows = (int)rowsD;
        var cols = args.Count >= 2 && !args[1].IsOmitted
            && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var cd) ? (int)cd : 1;
        var start = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var st) ? st : 1;
        var step = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var sp) ? sp : 1;

        // Fewer than one row or one column gives #VALUE!. A negative step is allowed and counts
        // down.
        if (rows < 1 || cols < 1) return FormulaValue.FromError(FormulaErrorKind.Value);

        var result = new FormulaValue[rows, cols];
        var val = start;
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
            {
                result[r, c] = FormulaValue.FromNumber(val, FormulaDisplayHint.None);
                val += step;
            }
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// The defaults give a 1-by-1 array of decimals in [0, 1). Sizes are truncated; fewer than one
    /// row or column, or min above max, gives #VALUE!. A new Random is created on every call.
    /// </summary>
    private static FormulaValue EvalRandArray(List<FormulaValue> args, FormulaContext ctx)
    {
        var rows = args.Count >= 1 && !args[0].IsOmitted
            && FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var r) ? (int)r : 1;
        var cols = args.Count >= 2 && !args[1].IsOmitted
            && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var c) ? (int)c : 1;
        var min = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var mn) ? mn : 0;
        var max = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var mx) ? mx : 1;
        var whole = args.Count >= 5 && !args[4].IsOmitted
            && FunctionRegistry.ToScalar(args[4], ctx).TryGetBool(out var wh) && wh;

        if (rows < 1 || cols < 1 || min > max)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var rng = new Random();
        var result = new FormulaValue[rows, cols];
        for (var ri = 0; ri < rows; ri++)
            for (var ci = 0; ci < cols; ci++)
            {
                // In whole mode the bounds round inward: Ceiling(min) and Floor(max) + 1 are
                // passed to Random.Next, whose upper bound is exclusive, so max is included.
                // Example: min 1.5 and max 4.2 give Next(2, 5), which yields 2, 3 or 4. Decimal
                // mode scales NextDouble, so max itself is never produced.
                var val = whole
                    ? rng.Next((int)Math.Ceiling(min), (int)Math.Floor(max) + 1)
                    : min + rng.NextDouble() * (max - min);
                result[ri, ci] = FormulaValue.FromNumber(val, FormulaDisplayHint.None);
            }
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// Stacks every argument top to bottom. The result is as wide as the widest argument, and
    /// narrower rows are padded on the right with #N/A. Example: a 2-by-1 array and a 1-by-3 array
    /// give a 3-by-3 result whose first two rows end in two #N/A cells.
    /// </summary>
    private static FormulaValue EvalVStack(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arrays = args.Select(a => FunctionRegistry.ToArray(a, ctx)).ToList();
        var totalRows = arrays.Sum(a => a.GetLength(0));
        var maxCols = arrays.Max(a => a.GetLength(1));

        var result = new FormulaValue[totalRows, maxCols];
        var offset = 0;
        foreach (var arr in arrays)
        {
            for (var r = 0; r < arr.GetLength(0); r++)
                for (var c = 0; c < maxCols; c++)
                    result[offset + r, c] = c < arr.GetLength(1) ? arr[r, c] : FormulaValue.FromError(FormulaErrorKind.NA);
            offset += arr.GetLength(0);
        }
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// Side-by-side counterpart of VSTACK: the columns add up, the height is the tallest
    /// argument's, and shorter arguments are padded below with #N/A.
    /// </summary>
    private static FormulaValue EvalHStack(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arrays = args.Select(a => FunctionRegistry.ToArray(a, ctx)).ToList();
        var maxRows = arrays.Max(a => a.GetLength(0));
        var totalCols = arrays.Sum(a => a.GetLength(1));

        var result = new FormulaValue[maxRows, totalCols];
        var offset = 0;
        foreach (var arr in arrays)
        {
            for (var r = 0; r < maxRows; r++)
                for (var c = 0; c < arr.GetLength(1); c++)
                    result[r, offset + c] = r < arr.GetLength(0) ? arr[r, c] : FormulaValue.FromError(FormulaErrorKind.NA);
            offset += arr.GetLength(1);
        }
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// The ignore code from the second argument skips blanks (1), errors (2) or both (3); 0 and
    /// other values keep every cell. Cells are always read row by row, so TOCOL of [[a, b], [c, d]]
    /// gives a, b, c, d in one column.
    /// </summary>
    private static FormulaValue EvalToLinear(List<FormulaValue> args, FormulaContext ctx, bool toRow)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var ignore = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var ig) ? (int)ig : 0;

        var items = new List<FormulaValue>();
        for (var r = 0; r < arr.GetLength(0); r++)
            for (var c = 0; c < arr.GetLength(1); c++)
            {
                var v = arr[r, c];
                if ((ignore == 1 || ignore == 3) && v.Kind == FormulaValueKind.Blank) continue;
                if ((ignore == 2 || ignore == 3) && v.Kind == FormulaValueKind.Error) continue;
                items.Add(v);
            }

        // Filtering out every cell, or starting from an empty array, gives #CALC!.
        if (items.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Calc);
        var result = toRow
            ? new FormulaValue[1, items.Count]
            : new FormulaValue[items.Count, 1];
        for (var i = 0; i < items.Count; i++)
            if (toRow)
                result[0, i] = items[i];
            else
                result[i, 0] = items[i];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// The wrap count is truncated, and a value below 1, or a non-numeric one, gives #VALUE!. The
    /// source is flattened row-major. The other dimension is the ceiling of total / n, and the pad
    /// value defaults to #N/A.
    /// </summary>
    private static FormulaValue EvalWrap(List<FormulaValue> args, FormulaContext ctx, bool wrapRows)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var n = (int)nD;
        if (n < 1) return FormulaValue.FromError(FormulaErrorKind.Value);

        var vec = ExtractVector(FunctionRegistry.ToArray(args[0], ctx));
        var padWith = args.Count >= 3 ? FunctionRegistry.ToScalar(args[2], ctx) : FormulaValue.FromError(FormulaErrorKind.NA);
        var total = vec.Count;
        // Example: 5 values with n = 2 give otherDim 3. WRAPROWS builds 3 rows of 2 with the last
        // cell padded, and WRAPCOLS builds 3 columns of height 2. An empty source gives otherDim
        // 0, which allocates a zero-sized result.
        var otherDim = (total + n - 1) / n;

        var result = wrapRows ? new FormulaValue[otherDim, n] : new FormulaValue[n, otherDim];
        for (var i = 0; i < otherDim * n; i++)
        {
            var v = i < total ? vec[i] : padWith;
            // Position i in the flat sequence maps to outer = i / n and inner = i % n. WRAPROWS
            // uses them as row and column, and WRAPCOLS swaps them so that columns fill first.
            var outer = i / n;
            var inner = i % n;
            if (wrapRows)
                result[outer, inner] = v;
            else
                result[inner, outer] = v;
        }
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// A positive count takes from the start and a negative count from the end, and each count is
    /// capped at the array's size. An omitted count keeps the whole dimension. A count of 0 on
    /// either axis gives #CALC!.
    /// </summary>
    private static FormulaValue EvalTake(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);
        var takeR = !args[1].IsOmitted
            && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var tr) ? (int)tr : rows;
        var takeC = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var tc) ? (int)tc : cols;

        var rCount = Math.Min(rows, Math.Abs(takeR));
        var cCount = Math.Min(cols, Math.Abs(takeC));
        if (rCount == 0 || cCount == 0) return FormulaValue.FromError(FormulaErrorKind.Calc);

        // For a negative count the slice starts at size minus count. Example: 5 rows with TAKE -2
        // give rCount 2 and rStart 3, so rows 3 and 4.
        var rStart = takeR >= 0 ? 0 : rows - rCount;
        var cStart = takeC >= 0 ? 0 : cols - cCount;

        var result = new FormulaValue[rCount, cCount];
        for (var r = 0; r < rCount; r++)
            for (var c = 0; c < cCount; c++)
                result[r, c] = arr[rStart + r, cStart + c];
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// A positive count removes leading rows or columns and a negative count removes trailing ones.
    /// An omitted or non-numeric count removes nothing.
    /// </summary>
    private static FormulaValue EvalDrop(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);
        var dropR = !args[1].IsOmitted
            && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var dr) ? (int)dr : 0;
        var dropC = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var dc) ? (int)dc : 0;

        var rStart2 = dropR >= 0 ? dropR : 0;
        var rEnd = dropR >= 0 ? rows : rows + dropR;
        var cStart2 = dropC >= 0 ? dropC : 0;
        var cEnd = dropC >= 0 ? cols : cols + dropC;

        // Dropping as many rows or columns as exist, or more, leaves no span and gives #CALC!.
        // Example: 5 rows with a drop of 7 give start 7 and end 5. A drop of -7 gives end -2. Both
        // give #CALC!.
        if (rEnd <= rStart2 || cEnd <= cStart2) return FormulaValue.FromError(FormulaErrorKind.Calc);

        var result = new FormulaValue[rEnd - rStart2, cEnd - cStart2];
        for (var r = rStart2; r < rEnd; r++)
            for (var c = cStart2; c < cEnd; c++)
                result[r - rStart2, c - cStart2] = arr[r, c];
        return FormulaValue.FromArray(result);
    }

    private static FormulaValue EvalChooseSlices(List<FormulaValue> args, FormulaContext ctx, bool chooseRows)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);

        var indices = new List<int>();
        // Every selector argument is flattened, so arrays of indices are allowed. Selections may
        // repeat and come out in the order given. A value that is not a number gives #VALUE!.
        foreach (var sel in FunctionRegistry.FlattenValues(args.Skip(1), ctx))
        {
            if (!sel.TryGetNumber(out var dim)) return FormulaValue.FromError(FormulaErrorKind.Value);
            var idx = (int)dim;
            var limit = chooseRows ? rows : cols;
            // Positive indices are 1-based, and negative ones count back from the end, with -1 as
            // the last. Example: with 4 rows, -1 resolves to 3. An index of 0 resolves to limit,
            // which fails the range check and gives #VALUE!.
            var resolved = idx > 0 ? idx - 1 : limit + idx;
            if (resolved < 0 || resolved >= limit) return FormulaValue.FromError(FormulaErrorKind.Value);
            indices.Add(resolved);
        }

        if (chooseRows)
        {
            var result = new FormulaValue[indices.Count, cols];
            for (var i = 0; i < indices.Count; i++)
                for (var c = 0; c < cols; c++)
                    result[i, c] = arr[indices[i], c];
            return FormulaValue.FromArray(result);
        }
        else
        {
            var result = new FormulaValue[rows, indices.Count];
            for (var r = 0; r < rows; r++)
                for (var i = 0; i < indices.Count; i++)
                    result[r, i] = arr[r, indices[i]];
            return FormulaValue.FromArray(result);
        }
    }

    /// <summary>
    /// The target size defaults to the current size and may not be smaller than it, otherwise
    /// #VALUE!. New cells take the pad value from the fourth argument, or #N/A without one.
    /// </summary>
    private static FormulaValue EvalExpand(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var rows = arr.GetLength(0);
        var cols = arr.GetLength(1);
        var targetR = !args[1].IsOmitted
            && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var tr) ? (int)tr : rows;
        var targetC = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var tc) ? (int)tc : cols;
        var padWith = args.Count >= 4 ? FunctionRegistry.ToScalar(args[3], ctx) : FormulaValue.FromError(FormulaErrorKind.NA);

        if (targetR < rows || targetC < cols)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var result = new FormulaValue[targetR, targetC];
        for (var r = 0; r < targetR; r++)
            for (var c = 0; c < targetC; c++)
                result[r, c] = (r < rows && c < cols) ? arr[r, c] : padWith;
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// GROUPBY reads the first column of the row-field and value arrays, pairing them up to the
    /// shorter height. The third argument is a function name or a lambda. The output has one row
    /// per key plus a final Total row over all values.
    /// </summary>
    private static FormulaValue EvalGroupBy(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var rowArr = FunctionRegistry.ToArray(args[0], ctx);
        var valArr = FunctionRegistry.ToArray(args[1], ctx);
        // For a lambda argument the name stays empty. AggregateGroup checks the lambda first, and
        // an empty name falls back to SUM.
        var funcName = args[2].Kind == FormulaValueKind.Lambda
            ? string.Empty
            : FunctionRegistry.ToScalar(args[2], ctx).AsString();
        var lambda = args[2].LambdaValue;
        var rows = Math.Min(rowArr.GetLength(0), valArr.GetLength(0));

        var groups = new Dictionary<string, List<FormulaValue>>(StringComparer.OrdinalIgnoreCase);
        var groupOrder = new List<string>();
        for (var r = 0; r < rows; r++)
        {
            // Keys are the text forms of the cells and are grouped ignoring case. Each group keeps
            // the spelling it was first seen with, and groups appear in first-seen order. Example:
            // keys [a, b, A] with values [1, 2, 3] and SUM give a 4, b 2, then Total 6.
            var key = rowArr[r, 0].AsString();
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<FormulaValue>();
                groups[key] = list;
                groupOrder.Add(key);
            }
            list.Add(valArr[r, 0]);
        }

        var resultRows = groupOrder.Count + 1;
        var result = new FormulaValue[resultRows, 2];
        for (var i = 0; i < groupOrder.Count; i++)
        {
            var key = groupOrder[i];
            result[i, 0] = FormulaValue.FromText(key);
            result[i, 1] = AggregateGroup(groups[key], lambda, funcName, ctx);
        }
        result[groupOrder.Count, 0] = FormulaValue.FromText("Total");
        // The Total row aggregates every value again, pooled from all groups, rather than
        // combining the group results. This matters for functions such as AVERAGE.
        result[groupOrder.Count, 1] = AggregateGroup(groups.Values.SelectMany(x => x).ToList(), lambda, funcName, ctx);
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// PIVOTBY reads the first column of the row-key, column-key and value arrays, up to the
    /// shortest height. The fourth argument is a function name or a lambda. The result has a header
    /// row of column keys with a blank corner, then one row per row key. No totals are added.
    /// </summary>
    private static FormulaValue EvalPivotBy(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        var rowArr = FunctionRegistry.ToArray(args[0], ctx);
        var colArr = FunctionRegistry.ToArray(args[1], ctx);
        var valArr = FunctionRegistry.ToArray(args[2], ctx);
        var lambda = args[3].LambdaValue;
        var funcName = args[3].Kind == FormulaValueKind.Lambda
            ? string.Empty
            : FunctionRegistry.ToScalar(args[3], ctx).AsString();
        var rows = Math.Min(rowArr.GetLength(0), Math.Min(colArr.GetLength(0), valArr.GetLength(0)));

        var rowKeys = new List<string>();
        var colKeys = new List<string>();
        var groups = new Dictionary<(string R, string C), List<FormulaValue>>();
        for (var i = 0; i < rows; i++)
        {
            var rk = rowArr[i, 0].AsString();
            var ck = colArr[i, 0].AsString();
            // Unlike GROUPBY, keys here use default string equality, so they are case-sensitive.
            // Keys are listed in first-seen order, and List.Contains makes each check a linear
            // scan.
            if (!rowKeys.Contains(rk)) rowKeys.Add(rk);
            if (!colKeys.Contains(ck)) colKeys.Add(ck);
            if (!groups.TryGetValue((rk, ck), out var list))
            {
                list = new List<FormulaValue>();
                groups[(rk, ck)] = list;
            }
            list.Add(valArr[i, 0]);
        }

        var result = new FormulaValue[rowKeys.Count + 1, colKeys.Count + 1];
        result[0, 0] = FormulaValue.Blank;
        for (var j = 0; j < colKeys.Count; j++) result[0, j + 1] = FormulaValue.FromText(colKeys[j]);
        for (var i = 0; i < rowKeys.Count; i++)
        {
            result[i + 1, 0] = FormulaValue.FromText(rowKeys[i]);
            for (var j = 0; j < colKeys.Count; j++)
                result[i + 1, j + 1] = groups.TryGetValue((rowKeys[i], colKeys[j]), out var list)
                    ? AggregateGroup(list, lambda, funcName, ctx)
                    : FormulaValue.Blank;
        }
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// Packs the group's values into a one-column array and passes it as the single argument. A
    /// lambda takes priority. Otherwise the named function is called in upper case, with SUM
    /// standing in for a blank name. Lambda results are collapsed to a scalar, and named-function
    /// results are returned as they come.
    /// </summary>
    private static FormulaValue AggregateGroup(List<FormulaValue> items, FormulaLambdaData? lambda, string funcName, FormulaContext ctx)
    {
        var arr = new FormulaValue[items.Count, 1];
        for (var i = 0; i < items.Count; i++) arr[i, 0] = items[i];
        var arg = FormulaValue.FromArray(arr);

        if (lambda != null)
            return FunctionRegistry.ToScalar(FunctionRegistry.InvokeLambda(lambda, new List<FormulaValue> { arg }, ctx), ctx);

        return FunctionRegistry.InvokeByName(
            string.IsNullOrWhiteSpace(funcName) ? "SUM" : funcName.ToUpperInvariant(),
            new List<FormulaValue> { arg }, ctx);
    }

    /// <summary>
    /// The numbers in each argument are collected and summed, then the first sum is divided by the
    /// second. Example: {2, 3} over {10, 10} gives 5 / 20 = 0.25. A denominator whose size is below
    /// 1e-15 gives #DIV/0!.
    /// </summary>
    private static FormulaValue EvalPercentOf(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        FunctionRegistry.TryCollectNumbers(new List<FormulaValue> { args[0] }, ctx, out var numerator, out _, true);
        FunctionRegistry.TryCollectNumbers(new List<FormulaValue> { args[1] }, ctx, out var denominator, out _, true);
        var num = numerator.Sum();
        var den = denominator.Sum();
        if (Math.Abs(den) < 1e-15) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(num / den, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalTextBeforeAfter(List<FormulaValue> args, FormulaContext ctx, bool isBefore)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var text = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var delimiter = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        // The instance number defaults to 1, and a negative number counts from the end. The fourth
        // argument switches to case-insensitive matching when it is nonzero. Instance 0 gives
        // #VALUE!.
        var instanceNum = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var inn) ? (int)inn : 1;
        var caseInsensitive = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var cis) && cis != 0;

        if (instanceNum == 0) return FormulaValue.FromError(FormulaErrorKind.Value);

        var comparison = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var positions = new List<int>();
        var pos = 0;
        // Matches are found without overlap, because each search resumes after the previous
        // delimiter. The length check also stops an empty delimiter from looping in place, so an
        // empty delimiter records no positions and counts as not found.
        while (pos <= text.Length - delimiter.Length && delimiter.Length > 0)
        {
            var found = text.IndexOf(delimiter, pos, comparison);
            if (found < 0) break;
            positions.Add(found);
            pos = found + delimiter.Length;
        }

        int target;
        // Example: "a-b-c" with "-" gives positions [1, 3]. Instance -1 selects positions[1] = 3,
        // so TEXTBEFORE returns "a-b" and TEXTAFTER returns "c". Instance 2 selects the same
        // position.
        if (instanceNum > 0)
            target = instanceNum <= positions.Count ? positions[instanceNum - 1] : -1;
        else
            target = Math.Abs(instanceNum) <= positions.Count ? positions[positions.Count + instanceNum] : -1;

        if (target < 0)
        {
            // A missing instance returns the sixth argument as given, or #N/A without it. The
            // fifth argument is not read.
            return args.Count >= 6 ? args[5] : FormulaValue.FromError(FormulaErrorKind.NA);
        }

        if (!isBefore) return FormulaValue.FromText(text[(target + delimiter.Length)..]);
        return FormulaValue.FromText(text[..target]);
    }

    /// <summary>
    /// TEXTSPLIT splits the text on the row delimiter first, then splits each piece on the column
    /// delimiter. Rows shorter than the widest are padded with the sixth argument, or #N/A.
    /// Example: "a,b;c" with "," and ";" gives [[a, b], [c, #N/A]].
    /// </summary>
    private static FormulaValue EvalTextSplit(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var text = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var colDelim = args[1].IsOmitted ? null : FunctionRegistry.ToScalar(args[1], ctx).AsString();
        var rowDelim = args.Count >= 3 && !args[2].IsOmitted ? FunctionRegistry.ToScalar(args[2], ctx).AsString() : null;
        var ignoreEmpty = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetBool(out var ie) && ie;
        var pad = args.Count >= 6
            ? FunctionRegistry.ToScalar(args[5], ctx)
            : FormulaValue.FromError(FormulaErrorKind.NA);

        // The ignore-empty flag applies to both splits. When every piece is removed, the result
        // has no rows. A missing, omitted or empty delimiter skips that split, and since maxCols
        // starts at 1 there is always at least one column.
        var opts = ignoreEmpty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;
        var rowParts = string.IsNullOrEmpty(rowDelim) ? new[] { text } : text.Split(new[] { rowDelim }, opts);
        var rows = new List<string[]>();
        var maxCols = 1;
        foreach (var row in rowParts)
        {
            var cols = string.IsNullOrEmpty(colDelim) ? new[] { row } : row.Split(new[] { colDelim }, opts);
            if (cols.Length > maxCols) maxCols = cols.Length;
            rows.Add(cols);
        }

        var result = new FormulaValue[rows.Count, maxCols];
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < maxCols; c++)
                result[r, c] = c < rows[r].Length ? FormulaValue.FromText(rows[r][c]) : pad;
        return FormulaValue.FromArray(result);
    }

    /// <summary>
    /// The mode comes from the third argument and defaults to 0. Mode 1 returns every match as one
    /// row, and mode 2 returns the first match's capture groups as one row. Every other mode
    /// returns the first match's text. No match gives #N/A.
    /// </summary>
    private static FormulaValue EvalRegexExtract(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var text = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var pattern = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        var instance = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var inst) ? (int)inst : 0;
        var ignoreCase = args.Count >= 4 && !args[3].IsOmitted
            && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var ic) && ic != 0;

        try
        {
            var opts = ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
            if (instance == 1)
            {
                var matches = System.Text.RegularExpressions.Regex.Matches(text, pattern, opts);
                if (matches.Count == 0) return FormulaValue.FromError(FormulaErrorKind.NA);
                var rows = new FormulaValue[1, matches.Count];
                for (var i = 0; i < matches.Count; i++) rows[0, i] = FormulaValue.FromText(matches[i].Value);
                return FormulaValue.FromArray(rows);
            }
            else
            {
                var match = System.Text.RegularExpressions.Regex.Match(text, pattern, opts);
                if (!match.Success) return FormulaValue.FromError(FormulaErrorKind.NA);
                // Groups.Count includes group 0 (the whole match), hence the minus one. Example:
                // pattern (\w)(\d) on "a1" in mode 2 gives ["a", "1"]. A pattern without groups
                // falls through and returns the whole match text.
                if (instance == 2 && match.Groups.Count > 1)
                {
                    var cols = new FormulaValue[1, match.Groups.Count - 1];
                    for (var g = 1; g < match.Groups.Count; g++)
                        cols[0, g - 1] = FormulaValue.FromText(match.Groups[g].Value);
                    return FormulaValue.FromArray(cols);
                }
                return FormulaValue.FromText(match.Value);
            }
        }
        catch
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
    }

    /// <summary>
    /// Replaces every match using .NET Regex.Replace, so the replacement text follows its
    /// substitution syntax, such as $1. The case flag is read from the fifth argument and the
    /// fourth is not read. Any exception gives #VALUE!.
    /// </summary>
    private static FormulaValue EvalRegexReplace(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var text = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var pattern = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        var replacement = FunctionRegistry.ToScalar(args[2], ctx).AsString();
        var ignoreCase = args.Count >= 5 && !args[4].IsOmitted
            && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var ic) && ic != 0;

        try
        {
            var opts = ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
            return FormulaValue.FromText(System.Text.RegularExpressions.Regex.Replace(text, pattern, replacement, opts));
        }
        catch
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
    }

    /// <summary>
    /// Returns whether the pattern matches anywhere in the text, with the third argument turning on
    /// case-insensitive matching when nonzero. Any exception gives #VALUE!.
    /// </summary>
    private static FormulaValue EvalRegexTest(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var text = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var pattern = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        var ignoreCase = args.Count >= 3 && !args[2].IsOmitted
            && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var ic) && ic != 0;

        try
        {
            var opts = ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
            return FormulaValue.FromBool(System.Text.RegularExpressions.Regex.IsMatch(text, pattern, opts));
        }
        catch
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
    }
}
