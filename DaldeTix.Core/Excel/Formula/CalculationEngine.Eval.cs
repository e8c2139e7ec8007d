/*
 * Evaluates spreadsheet formulas by parsing the text into a cached syntax tree and walking that
 * tree recursively. Public entry points either evaluate one formula string as if it sat in a given
 * cell, or recalculate every formula cell of a sheet or workbook and write the results back. Array
 * results are spread over neighbouring cells. References evaluate to range values, which become
 * scalars or arrays through FunctionRegistry and GetCellValue. A FormulaContext carries the
 * current cell, a result cache, the set of cells and names being evaluated (for cycle detection)
 * and an optional resolver that runs user functions from VBA code.
 */
using DaldeTix.Core.Excel.Formula.Functions;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace DaldeTix.Core.Excel.Formula;

public static class CalculationEngine
{
    /// <summary>
    /// Parsed trees are keyed by the formula text after trimming and removing one leading '='.
    /// Nothing here removes entries, so every distinct formula text stays cached for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FormulaExpr> AstCache = new(StringComparer.Ordinal);

    public static FormulaExpr ParseFormula(string formula)
    {
        string cleaned = formula.Trim();
        // Stripping one '=' lets "=A1+1" and "A1+1" share a cache entry; for example " = SUM(A1) "
        // becomes the key "SUM(A1)".
        if (cleaned.StartsWith('='))
        {
            cleaned = cleaned.Substring(1).Trim();
        }

        // Under concurrent calls for the same key, GetOrAdd may run this factory more than once,
        // but only one tree is stored and returned.
        return AstCache.GetOrAdd(cleaned, key =>
        {
            var lexer = new FormulaLexer(key);
            var tokens = lexer.Tokenize();
            var parser = new FormulaParser(tokens);
            return parser.Parse();
        });
    }

    /// <summary>
    /// The formula is evaluated as if it sat at (row, col). When forceRecalcRefs is true,
    /// referenced formula cells are re-evaluated instead of being read from their stored value.
    /// </summary>
    public static FormulaValue EvaluateFormulaValue(string formula, SpreadsheetWorksheetModel sheet, SpreadsheetWorkbookModel? workbook = null, int row = 1, int col = 1, bool forceRecalcRefs = false)
    {
        // Empty or whitespace-only text yields Blank without touching the parser or the cache.
        if (string.IsNullOrWhiteSpace(formula)) return FormulaValue.Blank;
        var expr = ParseFormula(formula);
        var ctx = new FormulaContext(sheet, workbook)
        {
            CurrentRow = row,
            CurrentCol = col,
            ForceRecalcReferencedCells = forceRecalcRefs
        };
        // The resolver must be attached before evaluation so that unknown function names can fall
        // back to VBA functions.
        AttachUdfResolver(ctx);
        return EvaluateExpr(expr, ctx);
    }

    public static void RecalculateWorkbook(SpreadsheetWorkbookModel workbook)
    {
        // Sheets are processed in workbook order, and each one gets its own cache. References to
        // other sheets are re-evaluated on demand because forced recalculation is on.
        foreach (var sheet in workbook.Worksheets)
        {
            RecalculateWorksheet(sheet, workbook);
        }
    }

    public static void RecalculateWorksheet(SpreadsheetWorksheetModel sheet, SpreadsheetWorkbookModel? workbook = null)
    {
        // Spilled values from the previous run are cleared first. Otherwise they would block new
        // spills with #SPILL! and be read as inputs.
        ClearSpillChildren(sheet);
        // This sheet-level context gathers each formula cell's scalar result across the loop. It
        // also supplies the shared UDF resolver, so the VBA source is combined only once per
        // sheet.
        var ctx = new FormulaContext(sheet, workbook) { ForceRecalcReferencedCells = true };
        AttachUdfResolver(ctx);
        // Cells run row by row, then column by column; for example B1 (row 1, column 2) runs
        // before A2. A cell that refers to a later cell still sees a fresh value, because forced
        // recalculation evaluates that cell on demand.
        var formulaCells = sheet.Cells.Values.Where(c => !string.IsNullOrWhiteSpace(c.Formula))
                                              .OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();

        foreach (var cell in formulaCells)
        {
            // The key has the form "Sheet1!3:2", the same format GetCellValue uses, so cache
            // entries and cycle markers match.
            string cellKey = $"{sheet.Name}!{cell.Row}:{cell.Column}";
            ctx.EvaluatingCells.Clear();
            ctx.EvaluatingCells.Add(cellKey);
            // A fresh context per cell gives row- and column-relative evaluation the right
            // position.
            var cellCtx = new FormulaContext(sheet, workbook)
            {
                CurrentRow = cell.Row,
                CurrentCol = cell.Column,
                ForceRecalcReferencedCells = true,
                UdfResolver = ctx.UdfResolver
            };
            // Results of earlier cells are copied in, so references to those cells are served from
            // the cache instead of being evaluated again.
            foreach (var kv in ctx.EvalCache) cellCtx.EvalCache[kv.Key] = kv.Value;

            FormulaValue result = EvaluateExpr(ParseFormula(cell.Formula), cellCtx);
            // The cache keeps the scalar form, so later cells reading this cell get a single value
            // even when the formula spilled.
            ctx.EvalCache[cellKey] = FunctionRegistry.ToScalar(result, cellCtx);

            // scalar の場合は RangeRef を展開
            if (result.Kind == FormulaValueKind.RangeRef)
                result = FunctionRegistry.ToScalar(result, cellCtx);

            // Only array results spill. Every other kind is written to the cell as its result
            // string.
            if (result.Kind == FormulaValueKind.Array && result.ArrayValue != null)
            {
                ApplySpillResult(sheet, cell, result.ArrayValue);
            }
            else
            {
                cell.Value = result.ToResultString();
            }
        }
    }

    /// <summary>
    /// Empties every cell that a previous spill filled, marked by a non-empty SpillOwnerKey, and
    /// forgets all spill ranges. Owner cells keep their own value and formula.
    /// </summary>
    private static void ClearSpillChildren(SpreadsheetWorksheetModel sheet)
    {
        sheet.SpillRanges.Clear();
        foreach (var cell in sheet.Cells.Values)
        {
            if (!string.IsNullOrEmpty(cell.SpillOwnerKey))
            {
                cell.Value = string.Empty;
                cell.SpillOwnerKey = string.Empty;
            }
        }
    }

    private static void ApplySpillResult(SpreadsheetWorksheetModel sheet, SpreadsheetCellModel origin, FormulaValue[,] arr)
    {
        int rows = arr.GetLength(0), cols = arr.GetLength(1);
        // A zero-sized array clears the origin. A 1x1 array is written like a scalar, with no
        // spill range recorded.
        if (rows == 0 || cols == 0) { origin.Value = string.Empty; return; }
        if (rows == 1 && cols == 1) { origin.Value = arr[0, 0].ToResultString(); return; }

        // The owner key is "row:col" with no sheet name. This matches the lookup EvalRefExpr uses
        // for spill references.
        string ownerKey = $"{origin.Row}:{origin.Column}";
        // The first pass checks every target cell except the origin. Any existing cell with a
        // value or formula makes the origin show #SPILL!, and nothing else is written. Spills from
        // earlier cells in the same recalculation therefore block overlapping later spills.
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                if (r == 0 && c == 0) continue;
                var t = sheet.TryGetCell(origin.Row + r, origin.Column + c);
                if (t is { }) { if (!string.IsNullOrEmpty(t.Value) || !string.IsNullOrEmpty(t.Formula)) { origin.Value = FormulaValue.ErrorToString(FormulaErrorKind.Spill); return; } }
            }
        }

        // The second pass writes every element. Non-origin cells are tagged with the owner key so
        // that ClearSpillChildren can empty them on the next run.
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                var t = sheet.GetCell(origin.Row + r, origin.Column + c);
                t.Value = arr[r, c].ToResultString();
                if (r != 0 || c != 0) t.SpillOwnerKey = ownerKey;
            }
        }
        // Stores the inclusive bottom-right corner. For example, origin (2,3) with a 3x2 array
        // records (4,4).
        sheet.SpillRanges[ownerKey] = (origin.Row + rows - 1, origin.Column + cols - 1);
    }

    private static void AttachUdfResolver(FormulaContext ctx)
    {
        // Sources are collected from the workbook's modules first, then from modules of enabled
        // Excel add-ins.
        var sources = new List<VBA.VbaModuleModel>();
        if (ctx.Workbook != null && ctx.Workbook.VbaModules.Count > 0) sources.AddRange(ctx.Workbook.VbaModules);
        
        var globalModules = DaldeTix.Core.Addins.OfficeAddinManager.GetEnabledVbaModules(Addins.OfficeHostKind.Excel);
        if (globalModules.Count > 0) sources.AddRange(globalModules);

        // With no VBA source, UdfResolver stays unset, so EvalCall goes straight to #NAME? for
        // unknown functions.
        if (sources.Count == 0) return;
        string combinedCode = string.Join("\n", sources.Select(m => m.Code));

        // The resolver returns null to mean "not handled", including when anything throws.
        // EvalCall then falls back to #NAME?.
        ctx.UdfResolver = (funcName, argVals) =>
        {
            try
            {
                // Numbers and booleans are passed as .NET values and Blank as an empty string.
                // Every other kind, errors included, is passed as its text form.
                var args = argVals.Select(v => v.Kind switch { FormulaValueKind.Number => (object)v.NumberValue, FormulaValueKind.Bool => (object)v.BoolValue, FormulaValueKind.Blank => (object)string.Empty, _ => (object)v.AsString() }).ToArray();
                // Without a workbook, the function runs against a newly created empty workbook
                // model.
                var result = VBA.VbaEditorService.TryExecuteFunction(combinedCode, funcName, ctx.Workbook ?? new SpreadsheetWorkbookModel(), args);
                if (result == null) return null;
                // The common numeric types become numbers and bool becomes a boolean. Any other
                // object is turned into text and parsed as if it were raw cell content.
                if (result is double d) return FormulaValue.FromNumber(d);
                if (result is int i) return FormulaValue.FromNumber(i);
                if (result is long l) return FormulaValue.FromNumber(l);
                if (result is float f) return FormulaValue.FromNumber(f);
                if (result is decimal dc) return FormulaValue.FromNumber((double)dc);
                if (result is bool b) return FormulaValue.FromBool(b);
                return FormulaValue.ParseCellRaw(result.ToString() ?? string.Empty);
            }
            catch { return null; }
        };
    }

    // =========================================================================
    // ★ ツリーウォーキング評価エンジン
    // =========================================================================

    public static FormulaValue EvaluateExpr(FormulaExpr expr, FormulaContext ctx) => expr switch
    {
        FormulaLiteralExpr lit => lit.Value,
        FormulaArrayExpr arrExpr => EvalArrayLiteral(arrExpr, ctx),
        FormulaNameExpr nameExpr => EvalName(nameExpr.Name, ctx),
        FormulaRefExpr refExpr => EvalRefExpr(refExpr, ctx),
        FormulaRangeOpExpr op => EvalRangeOp(op, ctx),
        FormulaUnaryExpr un => EvalUnary(un, ctx),
        FormulaBinaryExpr bin => EvalBinary(bin, ctx),
        FormulaCallExpr call => EvalCall(call, ctx),
        FormulaInvokeExpr inv => EvalInvoke(inv, ctx),
        _ => FormulaValue.FromError(FormulaErrorKind.Value),
    };

    /// <summary>
    /// Ragged literals are padded: the width is the longest row, and missing slots get #N/A. For
    /// example {1,2;3} becomes a 2x2 array whose bottom-right element is #N/A. Each element is
    /// reduced to a scalar. An empty literal gives #VALUE!.
    /// </summary>
    private static FormulaValue EvalArrayLiteral(FormulaArrayExpr arrExpr, FormulaContext ctx)
    {
        int rows = arrExpr.Rows.Count;
        int cols = rows > 0 ? arrExpr.Rows.Max(r => r.Count) : 0;
        if (rows == 0 || cols == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var arr = new FormulaValue[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                arr[r, c] = c < arrExpr.Rows[r].Count
                    ? FunctionRegistry.ToScalar(EvaluateExpr(arrExpr.Rows[r][c], ctx), ctx)
                    : FormulaValue.FromError(FormulaErrorKind.NA);
        return FormulaValue.FromArray(arr);
    }

    private static FormulaValue EvalName(string name, FormulaContext ctx)
    {
        // Local names bound by LAMBDA or similar constructs shadow workbook defined names.
        if (ctx.TryGetLocal(name, out var local)) return local;
        if (ctx.Workbook is { } wb && wb.DefinedNames.TryGetValue(name, out var nameDef))
        {
            string formula = nameDef.StartsWith('=') ? nameDef.Substring(1) : nameDef;
            // The "NAME:" marker shares the cycle set with cell keys, so a name that refers back
            // to itself, directly or through other names, gives #REF!. The marker is removed
            // afterwards, so repeated use such as N+N is not treated as a cycle.
            if (!ctx.EvaluatingCells.Add("NAME:" + name)) return FormulaValue.FromError(FormulaErrorKind.Ref);
            try { return EvaluateExpr(ParseFormula(formula), ctx); }
            finally { ctx.EvaluatingCells.Remove("NAME:" + name); }
        }
        return FormulaValue.FromError(FormulaErrorKind.Name);
    }

    // =========================================================================
    // ★ RefExprノードから直接解決
    // =========================================================================
    private static FormulaValue EvalRefExpr(FormulaRefExpr refExpr, FormulaContext ctx)
    {
        var sheet = ctx.ResolveSheet(refExpr.SheetName);
        // A sheet name that does not resolve gives #REF!.
        if (sheet == null) return FormulaValue.FromError(FormulaErrorKind.Ref);

        var (sr, sc, startAbsRow, startAbsCol) = ParseFlexibleRef(refExpr.StartRef);
        int endRow = sr, endCol = sc;

        if (!string.IsNullOrEmpty(refExpr.EndRef))
        {
            var (er, ec, endAbsRow, endAbsCol) = ParseFlexibleRef(refExpr.EndRef);
            // ParseFlexibleRef flags letter-only tokens through AbsRow, so "A:C" takes this
            // branch. Its rows run from 1 to the larger of MaxRow and the highest populated row;
            // with MaxRow 10 and a cell in row 40, the range is rows 1 to 40, columns 1 to 3.
            // Digit-only tokens such as "2:5" take the next branch and span whole rows the same
            // way.
            if (startAbsRow && endAbsRow) { sr = 1; endRow = Math.Max(sheet.MaxRow, sheet.Cells.Values.Select(x => x.Row).DefaultIfEmpty(1).Max()); endCol = ec; }
            else if (startAbsCol && endAbsCol) { sc = 1; endCol = Math.Max(sheet.MaxColumn, sheet.Cells.Values.Select(x => x.Column).DefaultIfEmpty(1).Max()); endRow = er; }
            else { endRow = er; endCol = ec; }
        }
        else if (refExpr.IsSpillRef)
        {
            // A spill reference looks up the range recorded by ApplySpillResult under "row:col".
            // If none exists, the reference stays a single cell.
            string key = $"{sr}:{sc}";
            if (sheet.SpillRanges.TryGetValue(key, out var spill)) { endRow = spill.EndRow; endCol = spill.EndCol; }
        }

        // Min and Max normalise reversed corners, so B5:A1 becomes the same range as A1:B5.
        return FormulaValue.FromRange(new FormulaRangeAddress(refExpr.SheetName, refExpr.EndSheetName, Math.Min(sr, endRow), Math.Min(sc, endCol), Math.Max(sr, endRow), Math.Max(sc, endCol)));
    }

    /// <summary>
    /// Joins two references into their bounding box, preferring the left operand's sheet names. For
    /// example, A1:B2 and C3 give A1:C3. Any operand that is not a reference gives #REF!.
    /// </summary>
    private static FormulaValue EvalRangeOp(FormulaRangeOpExpr op, FormulaContext ctx)
    {
        var lv = EvaluateExpr(op.Left, ctx);
        var rv = EvaluateExpr(op.Right, ctx);

        if (lv.Kind == FormulaValueKind.RangeRef && rv.Kind == FormulaValueKind.RangeRef)
        {
            var lr = lv.RangeValue;
            var rr = rv.RangeValue;
            return FormulaValue.FromRange(new FormulaRangeAddress(lr.SheetName ?? rr.SheetName, lr.EndSheetName ?? rr.EndSheetName, Math.Min(lr.StartRow, rr.StartRow), Math.Min(lr.StartCol, rr.StartCol), Math.Max(lr.EndRow, rr.EndRow), Math.Max(lr.EndCol, rr.EndCol)));
        }
        return FormulaValue.FromError(FormulaErrorKind.Ref);
    }

    private static FormulaValue EvalUnary(FormulaUnaryExpr un, FormulaContext ctx)
    {
        var v = EvaluateExpr(un.Operand, ctx);
        // Arrays and multi-cell ranges are mapped element by element. Single cells and scalars are
        // reduced with ToScalar.
        if (v.Kind == FormulaValueKind.Array || (v.Kind == FormulaValueKind.RangeRef && !v.RangeValue.IsSingleCell))
            return MapArray1(FunctionRegistry.ToArray(v, ctx), x => ApplyUnaryScalar(un.Operator, x));
        return ApplyUnaryScalar(un.Operator, FunctionRegistry.ToScalar(v, ctx));
    }

    private static FormulaValue ApplyUnaryScalar(string op, FormulaValue val)
    {
        // Errors pass through unchanged and non-numeric values give #VALUE!. "%" divides by 100
        // with a percent display hint, so 50% yields 0.5.
        if (val.Kind == FormulaValueKind.Error) return val;
        if (!val.TryGetNumber(out var d)) return FormulaValue.FromError(FormulaErrorKind.Value);
        return op switch { "+" => FormulaValue.FromNumber(d), "-" => FormulaValue.FromNumber(-d), "%" => FormulaValue.FromNumber(d / 100.0, FormulaDisplayHint.Percent), _ => FormulaValue.FromError(FormulaErrorKind.Value) };
    }

    private static FormulaValue EvalBinary(FormulaBinaryExpr bin, FormulaContext ctx)
    {
        var l = EvaluateExpr(bin.Left, ctx);
        var r = EvaluateExpr(bin.Right, ctx);
        // A single-cell range counts as a scalar, so A1+1 takes the scalar path at the end.
        bool lArr = l.Kind == FormulaValueKind.Array || (l.Kind == FormulaValueKind.RangeRef && !l.RangeValue.IsSingleCell);
        bool rArr = r.Kind == FormulaValueKind.Array || (r.Kind == FormulaValueKind.RangeRef && !r.RangeValue.IsSingleCell);

        if (lArr || rArr)
        {
            var la = FunctionRegistry.ToArray(l, ctx); var ra = FunctionRegistry.ToArray(r, ctx);
            // Broadcasting: each dimension takes the larger length, and a length-1 side is
            // repeated. For example, 3x1 + 1x2 gives 3x2, where element [2,1] is la[2,0] +
            // ra[0,1]. When neither length is 1 and the lengths differ, positions past the shorter
            // side get #N/A; 2x1 + 3x1 gives #N/A in the third row.
            int maxRows = Math.Max(la.GetLength(0), ra.GetLength(0));
            int maxCols = Math.Max(la.GetLength(1), ra.GetLength(1));
            var res = new FormulaValue[maxRows, maxCols];
            for (int i = 0; i < maxRows; i++)
                for (int j = 0; j < maxCols; j++)
                {
                    int r1 = (la.GetLength(0) == 1) ? 0 : i; int c1 = (la.GetLength(1) == 1) ? 0 : j;
                    int r2 = (ra.GetLength(0) == 1) ? 0 : i; int c2 = (ra.GetLength(1) == 1) ? 0 : j;
                    if (r1 >= la.GetLength(0) || c1 >= la.GetLength(1) || r2 >= ra.GetLength(0) || c2 >= ra.GetLength(1))
                        res[i, j] = FormulaValue.FromError(FormulaErrorKind.NA);
                    else res[i, j] = ApplyBinaryScalar(bin.Operator, la[r1, c1], ra[r2, c2]);
                }
            return FormulaValue.FromArray(res);
        }
        return ApplyBinaryScalar(bin.Operator, FunctionRegistry.ToScalar(l, ctx), FunctionRegistry.ToScalar(r, ctx));
    }

    /// <summary>
    /// Checks run in a fixed order. A left-hand error wins over a right-hand one, then "&amp;"
    /// joins the text forms, then comparisons use FormulaValue.Compare. Arithmetic runs last and
    /// requires both sides to be numbers.
    /// </summary>
    private static FormulaValue ApplyBinaryScalar(string op, FormulaValue l, FormulaValue r)
    {
        if (l.Kind == FormulaValueKind.Error) return l;
        if (r.Kind == FormulaValueKind.Error) return r;
        if (op == "&") return FormulaValue.FromText(l.AsString() + r.AsString());
        bool isComp = op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">=";
        if (isComp) { int cmp = FormulaValue.Compare(l, r); return FormulaValue.FromBool(op switch { "=" => cmp == 0, "<>" => cmp != 0, "<" => cmp < 0, ">" => cmp > 0, "<=" => cmp <= 0, ">=" => cmp >= 0, _ => false }); }
        if (!l.TryGetNumber(out var lv) || !r.TryGetNumber(out var rv)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // A divisor whose magnitude is below 1e-15 counts as zero, so 1/1e-16 also gives #DIV/0!.
        // "^" uses Math.Pow directly, so (-8)^(1/3) yields NaN rather than an error.
        return op switch
        {
            "+" => FormulaValue.FromNumber(lv + rv), "-" => FormulaValue.FromNumber(lv - rv),
            "*" => FormulaValue.FromNumber(lv * rv),
            "/" => Math.Abs(rv) < 1e-15 ? FormulaValue.FromError(FormulaErrorKind.Div0) : FormulaValue.FromNumber(lv / rv),
            "^" => FormulaValue.FromNumber(Math.Pow(lv, rv)), _ => FormulaValue.FromError(FormulaErrorKind.Value)
        };
    }

    /// <summary>
    /// Resolution order is: a local lambda variable, then a registered handler, then a user
    /// function, then #NAME?. A local lambda therefore shadows a built-in of the same name.
    /// Handlers receive unevaluated argument nodes and decide for themselves which arguments to
    /// evaluate.
    /// </summary>
    private static FormulaValue EvalCall(FormulaCallExpr call, FormulaContext ctx)
    {
        // ★ Lambda変数: LAMBDA で定義された変数を変数名で呼び出す ("my_func"(10) 形式)
        if (ctx.TryGetLocal(call.FunctionName, out var lambdaVar) &&
            lambdaVar.Kind == FormulaValueKind.Lambda && lambdaVar.LambdaValue != null)
        {
            // Lambda arguments are evaluated eagerly but not reduced, so ranges reach the lambda
            // as ranges.
            var lamArgs = call.Arguments.Select(a => EvaluateExpr(a, ctx)).ToList();
            return FunctionRegistry.InvokeLambda(lambdaVar.LambdaValue, lamArgs, ctx);
        }

        // LazyFormulaFunc handlerに AST ノードを直接渡す
        if (FunctionRegistry.TryGetHandler(call.FunctionName, out var handler) && handler != null)
            return handler(call.Arguments, ctx);

        // UDF へのフォールバック
        if (ctx.UdfResolver != null)
        {
            // User-function arguments are reduced to scalars, so a multi-cell range arrives as a
            // single value.
            var argVals = call.Arguments.Select(a => FunctionRegistry.ToScalar(EvaluateExpr(a, ctx), ctx)).ToList();
            var res = ctx.UdfResolver(call.FunctionName, argVals);
            if (res != null) return res;
        }
        return FormulaValue.FromError(FormulaErrorKind.Name);
    }

    /// <summary>
    /// ★ 無名Lambda呼び出し LAMBDA(a,b,a*b)(2,3) の評価。
    /// Target が FormulaValueKind.Lambda な FormulaValue ならば、引数を評価して LAMBDA 本体を実行する。
    /// </summary>
    private static FormulaValue EvalInvoke(FormulaInvokeExpr inv, FormulaContext ctx)
    {
        // Arguments are evaluated only when the target is a lambda. Any other target gives
        // #VALUE!.
        var target = EvaluateExpr(inv.Target, ctx);
        if (target.Kind == FormulaValueKind.Lambda && target.LambdaValue != null)
        {
            var invokeArgs = inv.Arguments.Select(a => EvaluateExpr(a, ctx)).ToList();
            return FunctionRegistry.InvokeLambda(target.LambdaValue, invokeArgs, ctx);
        }
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }


    // =========================================================================
    // セル値解決
    // =========================================================================
    public static FormulaValue GetCellValue(SpreadsheetWorksheetModel ws, int row, int col, FormulaContext ctx)
    {
        // A cell that does not exist reads as Blank.
        var cell = ws.TryGetCell(row, col);
        if (cell == null) return FormulaValue.Blank;
        // Without forced recalculation, a stored value wins even when the cell has a formula. With
        // forced recalculation, formula cells fall through to be evaluated again.
        if (!string.IsNullOrEmpty(cell.Value) && !ctx.ForceRecalcReferencedCells) return FormulaValue.ParseCellRaw(cell.Value);

        if (!string.IsNullOrEmpty(cell.Formula))
        {
            string cellKey = $"{ws.Name}!{row}:{col}";
            if (ctx.EvalCache.TryGetValue(cellKey, out var cached)) return cached;
            // A key already in the evaluating set means a reference cycle, such as A1 = B1 with B1
            // = A1, and it gives #REF!.
            if (!ctx.EvaluatingCells.Add(cellKey)) return FormulaValue.FromError(FormulaErrorKind.Ref);
            // The marker is removed in finally, even when evaluation throws, so a later
            // independent read of this cell is not mistaken for a cycle.
            try
            {
                // The sub-context puts the position at the referenced cell and passes on the
                // forcing flag and the resolver.
                var sub = new FormulaContext(ws, ctx.Workbook)
                {
                    CurrentRow = row,
                    CurrentCol = col,
                    ForceRecalcReferencedCells = ctx.ForceRecalcReferencedCells,
                    UdfResolver = ctx.UdfResolver
                };
                // The in-progress set and the cache are copied down, so cycles are detected across
                // nested levels. Only this cell's result is written back to the caller's cache.
                foreach (var s in ctx.EvaluatingCells) sub.EvaluatingCells.Add(s);
                foreach (var kv in ctx.EvalCache) sub.EvalCache[kv.Key] = kv.Value;
                var res = FunctionRegistry.ToScalar(EvaluateExpr(ParseFormula(cell.Formula), sub), sub);
                ctx.EvalCache[cellKey] = res;
                return res;
            }
            finally { ctx.EvaluatingCells.Remove(cellKey); }
        }
        // Cells without a formula are parsed from their stored text.
        return FormulaValue.ParseCellRaw(cell.Value);
    }

    public static FormulaValue[,] ResolveRangeToArray(FormulaRangeAddress range, FormulaContext ctx)
    {
        var ws = ctx.ResolveSheet(range.SheetName);
        // An unknown sheet yields a 1x1 array holding #REF!.
        if (ws == null) return new[,] { { FormulaValue.FromError(FormulaErrorKind.Ref) } };
        int r1 = Math.Min(range.StartRow, range.EndRow), r2 = Math.Max(range.StartRow, range.EndRow);
        int c1 = Math.Min(range.StartCol, range.EndCol), c2 = Math.Max(range.StartCol, range.EndCol);
        // The corners are normalised and each size is at least 1; rows 2 to 4 with columns 1 to 2
        // give a 3x2 array. Every cell is read through GetCellValue, so formulas inside the range
        // may be evaluated.
        int rows = Math.Max(1, r2 - r1 + 1), cols = Math.Max(1, c2 - c1 + 1);
        var arr = new FormulaValue[rows, cols];
        for (int i = 0; i < rows; i++)
            for (int j = 0; j < cols; j++)
                arr[i, j] = GetCellValue(ws, r1 + i, c1 + j, ctx);
        return arr;
    }

    /// <summary>
    /// Returns a new array of the same shape, with the mapper applied to each element.
    /// </summary>
    private static FormulaValue MapArray1(FormulaValue[,] arr, Func<FormulaValue, FormulaValue> mapper)
    {
        int r = arr.GetLength(0), c = arr.GetLength(1);
        var res = new FormulaValue[r, c];
        for (int i = 0; i < r; i++)
            for (int j = 0; j < c; j++)
                res[i, j] = mapper(arr[i, j]);
        return FormulaValue.FromArray(res);
    }

    /// <summary>
    /// "$" is dropped, so absolute and relative forms parse alike. The flags actually mean
    /// whole-column and whole-row: "C" gives (1,3,true,false), "7" gives (7,1,false,true) and "B12"
    /// gives (12,2,false,false). Four or more letters alone, or any unmatched text, give
    /// (1,1,false,false).
    /// </summary>
    private static (int Row, int Col, bool AbsRow, bool AbsCol) ParseFlexibleRef(string token)
    {
        string t = token.Replace("$", string.Empty).Trim();
        if (Regex.IsMatch(t, @"^[A-Za-z]{1,3}$")) return (1, ColumnLettersToIndex(t), true, false);
        if (int.TryParse(t, out int onlyRow)) return (Math.Max(1, onlyRow), 1, false, true);
        var m = Regex.Match(t, @"^([A-Za-z]+)([0-9]+)$");
        if (!m.Success) return (1, 1, false, false);
        return (Math.Max(1, int.Parse(m.Groups[2].Value)), Math.Max(1, ColumnLettersToIndex(m.Groups[1].Value)), false, false);
    }

    /// <summary>
    /// Reads the letters as a base-26 number with A=1, so "AB" is 1*26+2 = 28. Results below 1, as
    /// for an empty string, are raised to 1.
    /// </summary>
    public static int ColumnLettersToIndex(string colStr)
    {
        int col = 0; string up = colStr.ToUpperInvariant();
        for (int i = 0; i < up.Length; i++) col = (col * 26) + (up[i] - 'A' + 1);
        return Math.Max(1, col);
    }
}
