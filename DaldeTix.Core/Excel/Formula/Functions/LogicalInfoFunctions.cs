/*
 * Implements the spreadsheet logical, lambda and information functions and registers each of them
 * by name with FunctionRegistry. Control-flow functions, LET, LAMBDA and ISOMITTED are registered
 * lazy: they receive unevaluated expressions and call CalculationEngine.EvaluateExpr only on the
 * arguments they need, while the rest receive evaluated values. LET and LAMBDA share state through
 * ctx.LocalScopes: LET pushes a name scope for its body, and LAMBDA copies the visible scopes into
 * a closure. MAP, REDUCE, SCAN, BYROW, BYCOL and MAKEARRAY run such lambda values through
 * FunctionRegistry.InvokeLambda. Most handlers reduce references with FunctionRegistry.ToScalar
 * and report bad arguments as error values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.Excel.Formula.Functions;

/// <summary>
/// Logical and information function implementations, including lambda support.
/// </summary>
public static class LogicalInfoFunctions
{
    /// <summary>
    /// Lazy registrations hand the handler the raw FormulaExpr list, so those functions choose
    /// which arguments to evaluate; eager ones get a List&lt;FormulaValue&gt; that is already
    /// evaluated. The private handlers are reachable only through these entries, so this must run
    /// before formulas using these names are evaluated.
    /// </summary>
    public static void RegisterAll()
    {
        // Lazy functions (control flow)
        FunctionRegistry.RegisterLazy("IF", EvalIf);
        FunctionRegistry.RegisterLazy("IFS", EvalIfs);
        FunctionRegistry.RegisterLazy("SWITCH", EvalSwitch);
        FunctionRegistry.RegisterLazy("IFERROR", EvalIfError);
        FunctionRegistry.RegisterLazy("IFNA", EvalIfNa);
        FunctionRegistry.RegisterLazy("AND", EvalAnd);
        FunctionRegistry.RegisterLazy("OR", EvalOr);

        // Eager functions
        FunctionRegistry.Register("XOR", EvalXor);
        FunctionRegistry.Register("NOT", EvalNot);
        FunctionRegistry.Register("TRUE", (_, _) => FormulaValue.True);
        FunctionRegistry.Register("FALSE", (_, _) => FormulaValue.False);

        // Lambda functions (lazy — need raw expressions)
        FunctionRegistry.RegisterLazy("LET", EvalLet);
        FunctionRegistry.RegisterLazy("LAMBDA", EvalLambda);
        // MAP and the other array lambda helpers are eager, so their last argument arrives already
        // evaluated, for example as the Lambda value that EvalLambda returns.
        FunctionRegistry.Register("MAP", EvalMap);
        FunctionRegistry.Register("REDUCE", EvalReduce);
        FunctionRegistry.Register("SCAN", EvalScan);
        FunctionRegistry.Register("BYROW", EvalByRow);
        FunctionRegistry.Register("BYCOL", EvalByCol);
        FunctionRegistry.Register("MAKEARRAY", EvalMakeArray);
        FunctionRegistry.RegisterLazy("ISOMITTED", EvalIsOmitted);

        // Information functions
        FunctionRegistry.Register("ISBLANK", EvalIsBlank);
        FunctionRegistry.Register("ISERR", EvalIsErr);
        FunctionRegistry.Register("ISERROR", EvalIsError);
        FunctionRegistry.Register("ISEVEN", EvalIsEven);
        FunctionRegistry.Register("ISODD", EvalIsOdd);
        FunctionRegistry.Register("ISFORMULA", EvalIsFormula);
        FunctionRegistry.Register("ISLOGICAL", EvalIsLogical);
        FunctionRegistry.Register("ISNA", EvalIsNa);
        FunctionRegistry.Register("ISNONTEXT", EvalIsNonText);
        FunctionRegistry.Register("ISNUMBER", EvalIsNumber);
        FunctionRegistry.Register("ISREF", EvalIsRef);
        FunctionRegistry.Register("ISTEXT", EvalIsText);
        FunctionRegistry.Register("N", EvalN);
        FunctionRegistry.Register("NA", (_, _) => FormulaValue.FromError(FormulaErrorKind.NA));
        FunctionRegistry.Register("TYPE", EvalType);
        FunctionRegistry.Register("ERROR.TYPE", EvalErrorType);
        FunctionRegistry.Register("SHEET", EvalSheet);
        FunctionRegistry.Register("SHEETS", EvalSheets);
        FunctionRegistry.Register("INFO", EvalInfo);
        FunctionRegistry.Register("CELL", EvalCell);
    }

    // ===== Lazy functions (control flow) =====

    private static FormulaValue EvalIf(List<FormulaExpr> args, FormulaContext ctx)
    {
        // IF needs at least a condition and a true branch. Because it is lazy, only the chosen
        // branch is evaluated, so an error or costly work in the other branch has no effect.
        if (args.Count < 2)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // The condition is scalarized so a range reference becomes one value. Its errors propagate
        // unchanged, and a value TryGetBool cannot read gives #VALUE!.
        var cond = FunctionRegistry.ToScalar(CalculationEngine.EvaluateExpr(args[0], ctx), ctx);
        if (cond.Kind == FormulaValueKind.Error)
            return cond;

        if (!cond.TryGetBool(out bool b))
            return FormulaValue.FromError(FormulaErrorKind.Value);

        if (b)
            return CalculationEngine.EvaluateExpr(args[1], ctx);
        if (args.Count >= 3)
            return CalculationEngine.EvaluateExpr(args[2], ctx);
        // With no else branch, a false condition gives FALSE rather than a blank.
        return FormulaValue.False;
    }

    private static FormulaValue EvalIfs(List<FormulaExpr> args, FormulaContext ctx)
    {
        // Walks condition/value pairs: for IFS(c1, v1, c2, v2), i takes 0 and then 2. The i + 1 <
        // Count bound means an unpaired final argument is never evaluated. The loop stops at the
        // first true condition, so later conditions are not evaluated.
        for (int i = 0; i + 1 < args.Count; i += 2)
        {
            var cond = FunctionRegistry.ToScalar(CalculationEngine.EvaluateExpr(args[i], ctx), ctx);
            if (cond.Kind == FormulaValueKind.Error)
                return cond;

            if (!cond.TryGetBool(out bool b))
                return FormulaValue.FromError(FormulaErrorKind.Value);

            if (b)
                return CalculationEngine.EvaluateExpr(args[i + 1], ctx);
        }
        // When no condition is true, and also when there are no arguments at all, the result is
        // #N/A.
        return FormulaValue.FromError(FormulaErrorKind.NA);
    }

    private static FormulaValue EvalSwitch(List<FormulaExpr> args, FormulaContext ctx)
    {
        // SWITCH needs the expression plus at least one value/result pair.
        if (args.Count < 3)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var expr = FunctionRegistry.ToScalar(CalculationEngine.EvaluateExpr(args[0], ctx), ctx);
        if (expr.Kind == FormulaValueKind.Error)
            return expr;

        // i is declared outside the loop so it still points at the leftover argument afterwards.
        // With four args (expr, v1, r1, default), the loop compares v1 at i = 1 and stops at i =
        // 3, and 3 < 4 selects the default. With three args, i ends at 3 and the result is #N/A.
        int i = 1;
        for (; i + 1 < args.Count; i += 2)
        {
            var val = FunctionRegistry.ToScalar(CalculationEngine.EvaluateExpr(args[i], ctx), ctx);
            // Case values are compared in order with FormulaValue.Compare, and the first that
            // returns 0 wins, so later case values are not evaluated.
            if (FormulaValue.Compare(expr, val) == 0)
                return CalculationEngine.EvaluateExpr(args[i + 1], ctx);
        }
        if (i < args.Count)
            return CalculationEngine.EvaluateExpr(args[i], ctx);
        return FormulaValue.FromError(FormulaErrorKind.NA);
    }

    private static FormulaValue EvalIfError(List<FormulaExpr> args, FormulaContext ctx)
    {
        if (args.Count < 2)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var result = CalculationEngine.EvaluateExpr(args[0], ctx);
        // Only a range reference is scalarized for the error test. On success the untouched result
        // is returned, so a reference stays a reference for the caller. An array result is tested
        // by its own kind and passes through as it is.
        var scalar = result.Kind == FormulaValueKind.RangeRef
            ? FunctionRegistry.ToScalar(result, ctx)
            : result;
        if (scalar.Kind == FormulaValueKind.Error)
            return CalculationEngine.EvaluateExpr(args[1], ctx);
        return result;
    }

    private static FormulaValue EvalIfNa(List<FormulaExpr> args, FormulaContext ctx)
    {
        if (args.Count < 2)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var result = CalculationEngine.EvaluateExpr(args[0], ctx);
        var scalar = result.Kind == FormulaValueKind.RangeRef
            ? FunctionRegistry.ToScalar(result, ctx)
            : result;

        // Unlike IFERROR, only #N/A triggers the fallback; any other error is returned as it is.
        if (scalar.Kind == FormulaValueKind.Error && scalar.ErrorKind == FormulaErrorKind.NA)
            return CalculationEngine.EvaluateExpr(args[1], ctx);
        return result;
    }

    private static FormulaValue EvalAnd(List<FormulaExpr> args, FormulaContext ctx)
    {
        // AND with no arguments is #VALUE!.
        if (args.Count == 0)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // Short-circuit: stop at first FALSE
        bool seenBool = false;
        // Select is deferred, so each argument is evaluated as the sequence from FlattenValues is
        // enumerated, and returning early ends the enumeration. The first error seen is returned.
        // Blanks, and values TryGetBool cannot read, are skipped without counting.
        foreach (var v in FunctionRegistry.FlattenValues(args.Select(a => CalculationEngine.EvaluateExpr(a, ctx)), ctx))
        {
            if (v.Kind == FormulaValueKind.Error)
                return v;
            if (v.Kind == FormulaValueKind.Blank) continue;
            if (v.TryGetBool(out bool b))
            {
                seenBool = true;
                if (!b)
                    return FormulaValue.False;
            }
        }
        // If nothing readable as a boolean was seen, for example only blanks, the result is
        // #VALUE! rather than TRUE.
        if (!seenBool)
            return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.True;
    }

    private static FormulaValue EvalOr(List<FormulaExpr> args, FormulaContext ctx)
    {
        if (args.Count == 0)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // Short-circuit: stop at first TRUE
        bool seenBool = false;
        // Works like AND: the first error is returned, the first TRUE ends the loop, and blanks
        // and non-booleans are skipped.
        foreach (var v in FunctionRegistry.FlattenValues(args.Select(a => CalculationEngine.EvaluateExpr(a, ctx)), ctx))
        {
            if (v.Kind == FormulaValueKind.Error)
                return v;
            if (v.Kind == FormulaValueKind.Blank) continue;
            if (v.TryGetBool(out bool b))
            {
                seenBool = true;
                if (b)
                    return FormulaValue.True;
            }
        }
        // Seeing only blanks or non-booleans gives #VALUE!. Reaching this point otherwise means
        // every boolean was false.
        if (!seenBool)
            return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.False;
    }

    // ===== Eager functions =====

    private static FormulaValue EvalXor(List<FormulaValue> args, FormulaContext ctx)
    {
        // Counts TRUE values over every flattened argument with no early exit, since the parity
        // depends on all of them; an error still returns at once.
        int trueCount = 0;
        bool seenBool = false;
        foreach (var v in FunctionRegistry.FlattenValues(args, ctx))
        {
            if (v.Kind == FormulaValueKind.Error)
                return v;
            if (v.Kind == FormulaValueKind.Blank) continue;
            if (v.TryGetBool(out bool b))
            {
                seenBool = true;
                if (b) trueCount++;
            }
        }
        if (!seenBool)
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // An odd count gives TRUE: TRUE, TRUE, FALSE counts 2 and gives FALSE, while TRUE, TRUE,
        // TRUE counts 3 and gives TRUE.
        return FormulaValue.FromBool(trueCount % 2 == 1);
    }

    private static FormulaValue EvalNot(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // Only the first argument is used; any extra ones are ignored.
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (v.Kind == FormulaValueKind.Error)
            return v;
        if (!v.TryGetBool(out bool b))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromBool(!b);
    }

    // ===== Lambda functions =====

    private static FormulaValue EvalLet(List<FormulaExpr> args, FormulaContext ctx)
    {
        // LET needs name/value pairs plus a final expression, so it takes an odd count of at least
        // three; LET(x, 1, x + 1) has three.
        if (args.Count < 3 || args.Count % 2 == 0)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // Names compare case-insensitively, so x and X are one binding, and a repeated name
        // overwrites the earlier value.
        var scope = new Dictionary<string, FormulaValue>(StringComparer.OrdinalIgnoreCase);
        // The scope is pushed before any value is evaluated, and each value is stored before the
        // next is evaluated. The dictionary therefore holds the earlier bindings while later
        // values and the final expression are computed.
        ctx.LocalScopes.Push(scope);
        try
        {
            // Bindings: pairs of name, value
            for (int i = 0; i < args.Count - 1; i += 2)
            {
                // Each binding position must be a bare name expression; anything else ends the
                // call with #NAME?.
                if (args[i] is not FormulaNameExpr nameExpr)
                    return FormulaValue.FromError(FormulaErrorKind.Name);

                var val = CalculationEngine.EvaluateExpr(args[i + 1], ctx);
                scope[nameExpr.Name] = val;
            }

            // Final expression
            return CalculationEngine.EvaluateExpr(args[^1], ctx);
        }
        finally
        {
            // The finally block pops on every exit, including the #NAME? return and exceptions,
            // which keeps LocalScopes balanced for enclosing LET calls.
            ctx.LocalScopes.Pop();
        }
    }

    private static FormulaValue EvalLambda(List<FormulaExpr> args, FormulaContext ctx)
    {
        // LAMBDA(param1, param2, ..., body) — create a function value
        if (args.Count < 1)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var paramNames = new List<string>();
        // Every argument but the last is a parameter name. LAMBDA(x, y, x + y) yields parameters x
        // and y with body x + y, and LAMBDA(body) alone has none. A parameter that is not a bare
        // name gives #NAME?.
        for (int i = 0; i < args.Count - 1; i++)
        {
            if (args[i] is not FormulaNameExpr nameExpr)
                return FormulaValue.FromError(FormulaErrorKind.Name);
            paramNames.Add(nameExpr.Name);
        }

        // The body is kept as an expression and not evaluated; it runs later, when InvokeLambda is
        // called with arguments.
        var body = args[^1];

        // Capture current closure
        var closure = new Dictionary<string, FormulaValue>(StringComparer.OrdinalIgnoreCase);
        // Copies every visible binding into a new dictionary, so later changes to the scope
        // dictionaries do not alter this closure. Scopes are copied in the order Reverse() yields
        // them, and a later copy overwrites an earlier one of the same name. For a Stack, whose
        // enumeration starts at the latest push, this lets the innermost binding win.
        foreach (var scope in ctx.LocalScopes.Reverse())
        {
            foreach (var kv in scope)
                closure[kv.Key] = kv.Value;
        }

        var lambdaData = new FormulaLambdaData(paramNames, body, closure);
        return FormulaValue.FromLambda(lambdaData);
    }

    private static FormulaValue EvalMap(List<FormulaValue> args, FormulaContext ctx)
    {
        // MAP(array1, array2, ..., lambda)
        if (args.Count < 2 || args[^1].Kind != FormulaValueKind.Lambda || args[^1].LambdaValue == null)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var lambda = args[^1].LambdaValue!;
        // Every argument before the lambda becomes a 2-D array through ToArray. The check above
        // guarantees at least one, so Max below always has input.
        var arrays = args.Take(args.Count - 1).Select(a => FunctionRegistry.ToArray(a, ctx)).ToList();

        // The result takes the largest row count and the largest column count over all arrays.
        int rows = arrays.Max(a => a.GetLength(0));
        int cols = arrays.Max(a => a.GetLength(1));

        var results = new FormulaValue[rows, cols];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                var callArgs = new List<FormulaValue>();
                foreach (var arr in arrays)
                {
                    // An array with one row or one column is reused along that dimension. MAP over
                    // a 1×3 and a 2×3 array gives 2×3, reading row 0 of the first array for both
                    // result rows. A 2×1 with a 3×1 gives #N/A from the first array at result row
                    // 2, which is past its edge.
                    int ar = arr.GetLength(0) == 1 ? 0 : r;
                    int ac = arr.GetLength(1) == 1 ? 0 : c;
                    callArgs.Add(ar < arr.GetLength(0) && ac < arr.GetLength(1) ? arr[ar, ac] : FormulaValue.FromError(FormulaErrorKind.NA));
                }

                // The lambda gets one value per array, in argument order. Each result is
                // scalarized so every cell holds a single value.
                var result = FunctionRegistry.InvokeLambda(lambda, callArgs, ctx);
                results[r, c] = FunctionRegistry.ToScalar(result, ctx);
            }
        }

        return FormulaValue.FromArray(results);
    }

    private static FormulaValue EvalReduce(List<FormulaValue> args, FormulaContext ctx)
    {
        // REDUCE(initial_value, array, lambda)
        if (args.Count < 3 || args[^1].Kind != FormulaValueKind.Lambda || args[^1].LambdaValue == null)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // The initial value is scalarized, but each accumulator the lambda returns is passed on
        // unscalarized.
        var accumulator = FunctionRegistry.ToScalar(args[0], ctx);
        var arr = FunctionRegistry.ToArray(args[1], ctx);
        var lambda = args[2].LambdaValue!;

        // Visits cells row by row, left to right. REDUCE(0, {1,2;3,4}, LAMBDA(a, v, a + v))
        // computes 0+1, 1+2, 3+3 and 6+4, and returns 10. An empty array returns the scalarized
        // initial value.
        for (int r = 0; r < arr.GetLength(0); r++)
        {
            for (int c = 0; c < arr.GetLength(1); c++)
            {
                var callArgs = new List<FormulaValue> { accumulator, arr[r, c] };
                accumulator = FunctionRegistry.InvokeLambda(lambda, callArgs, ctx);
            }
        }

        return accumulator;
    }

    private static FormulaValue EvalScan(List<FormulaValue> args, FormulaContext ctx)
    {
        // SCAN(initial_value, array, lambda)
        if (args.Count < 3 || args[^1].Kind != FormulaValueKind.Lambda || args[^1].LambdaValue == null)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // Same walk as REDUCE, but every intermediate accumulator is stored. With addition,
        // SCAN(0, {1,2;3,4}, ...) fills {1,3;6,10}, the same shape as the input.
        var accumulator = FunctionRegistry.ToScalar(args[0], ctx);
        var arr = FunctionRegistry.ToArray(args[1], ctx);
        var lambda = args[2].LambdaValue!;

        int rows = arr.GetLength(0), cols = arr.GetLength(1);
        var results = new FormulaValue[rows, cols];

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                var callArgs = new List<FormulaValue> { accumulator, arr[r, c] };
                accumulator = FunctionRegistry.InvokeLambda(lambda, callArgs, ctx);
                // The stored copy is scalarized, while the accumulator carried to the next call is
                // kept exactly as the lambda returned it.
                results[r, c] = FunctionRegistry.ToScalar(accumulator, ctx);
            }
        }

        return FormulaValue.FromArray(results);
    }

    private static FormulaValue EvalByRow(List<FormulaValue> args, FormulaContext ctx)
    {
        // BYROW(array, lambda)
        if (args.Count < 2 || args[1].Kind != FormulaValueKind.Lambda || args[1].LambdaValue == null)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var lambda = args[1].LambdaValue!;
        int rows = arr.GetLength(0), cols = arr.GetLength(1);
        // One result per input row, so a rows×cols input gives a rows×1 column.
        var results = new FormulaValue[rows, 1];

        for (int r = 0; r < rows; r++)
        {
            // Create 1-row sub-array
            var row = new FormulaValue[1, cols];
            for (int c = 0; c < cols; c++)
                row[0, c] = arr[r, c];

            // The lambda receives the whole row as one array argument, and its result is
            // scalarized so each row yields one cell.
            var result = FunctionRegistry.InvokeLambda(lambda, new List<FormulaValue> { FormulaValue.FromArray(row) }, ctx);
            results[r, 0] = FunctionRegistry.ToScalar(result, ctx);
        }

        return FormulaValue.FromArray(results);
    }

    private static FormulaValue EvalByCol(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2 || args[1].Kind != FormulaValueKind.Lambda || args[1].LambdaValue == null)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var arr = FunctionRegistry.ToArray(args[0], ctx);
        var lambda = args[1].LambdaValue!;
        int rows = arr.GetLength(0), cols = arr.GetLength(1);
        // The transpose of BYROW: each column is copied into a rows×1 array, and the results form
        // a 1×cols row.
        var results = new FormulaValue[1, cols];

        for (int c = 0; c < cols; c++)
        {
            var col = new FormulaValue[rows, 1];
            for (int r = 0; r < rows; r++)
                col[r, 0] = arr[r, c];

            var result = FunctionRegistry.InvokeLambda(lambda, new List<FormulaValue> { FormulaValue.FromArray(col) }, ctx);
            results[0, c] = FunctionRegistry.ToScalar(result, ctx);
        }

        return FormulaValue.FromArray(results);
    }

    private static FormulaValue EvalMakeArray(List<FormulaValue> args, FormulaContext ctx)
    {
        // MAKEARRAY(rows, cols, lambda)
        if (args.Count < 3 || args[2].Kind != FormulaValueKind.Lambda || args[2].LambdaValue == null)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // Both sizes must read as numbers, otherwise the result is #VALUE!.
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out double dr) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out double dc))
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // The int casts drop fractions toward zero, so MAKEARRAY(2.9, 3, ...) builds 2 rows. A
        // size that falls below 1, such as 0.5, gives #VALUE!.
        int rows = (int)dr;
        int cols = (int)dc;
        if (rows < 1 || cols < 1)
            return FormulaValue.FromError(FormulaErrorKind.Value);

        var lambda = args[2].LambdaValue!;
        var results = new FormulaValue[rows, cols];

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // The lambda gets 1-based indices. For a 2×3 array it is called with (1,1), (1,2),
                // (1,3), (2,1), (2,2) and (2,3), in that order.
                var callArgs = new List<FormulaValue>
                {
                    FormulaValue.FromNumber(r + 1),
                    FormulaValue.FromNumber(c + 1)
                };
                var result = FunctionRegistry.InvokeLambda(lambda, callArgs, ctx);
                results[r, c] = FunctionRegistry.ToScalar(result, ctx);
            }
        }

        return FormulaValue.FromArray(results);
    }

    // ===== ISOMITTED =====

    private static FormulaValue EvalIsOmitted(List<FormulaExpr> args, FormulaContext ctx)
    {
        // Returns TRUE if the parameter is omitted
        if (args.Count == 0) return FormulaValue.False;
        // Lazy, so the raw expression is evaluated here and its IsOmitted flag is read directly.
        var val = CalculationEngine.EvaluateExpr(args[0], ctx);
        return FormulaValue.FromBool(val.IsOmitted);
    }

    // ===== Information Functions =====

    private static FormulaValue EvalIsBlank(List<FormulaValue> args, FormulaContext ctx)
    {
        // With no argument the result is TRUE. Otherwise a reference is scalarized, and only the
        // Blank kind counts.
        if (args.Count == 0) return FormulaValue.True;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Blank);
    }

    private static FormulaValue EvalIsErr(List<FormulaValue> args, FormulaContext ctx)
    {
        // True if the value is any error OTHER than #N/A
        if (args.Count == 0) return FormulaValue.False;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Error && v.ErrorKind != FormulaErrorKind.NA);
    }

    private static FormulaValue EvalIsError(List<FormulaValue> args, FormulaContext ctx)
    {
        // Any error kind counts, including #N/A; no argument gives FALSE.
        if (args.Count == 0) return FormulaValue.False;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Error);
    }

    private static FormulaValue EvalIsNa(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.False;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        // True only for #N/A, the one error kind that ISERR excludes.
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Error && v.ErrorKind == FormulaErrorKind.NA);
    }

    private static FormulaValue EvalIsEven(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        // Booleans are rejected before TryGetNumber, so TRUE is not treated as a number. Values
        // that do not read as numbers also give #VALUE!.
        if (v.Kind == FormulaValueKind.Bool || !v.TryGetNumber(out double num))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The fraction is dropped toward zero before the parity test. 2.9 becomes 2 and gives
        // TRUE, -4 % 2 is 0 and gives TRUE, and -3 % 2 is -1 and gives FALSE.
        return FormulaValue.FromBool((long)Math.Truncate(num) % 2 == 0);
    }

    private static FormulaValue EvalIsOdd(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (v.Kind == FormulaValueKind.Bool || !v.TryGetNumber(out double num))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Math.Abs is needed because the C# remainder keeps the sign: -3 % 2 is -1, which becomes
        // 1 and gives TRUE.
        return FormulaValue.FromBool(Math.Abs((long)Math.Truncate(num) % 2) == 1);
    }

    private static FormulaValue EvalIsFormula(List<FormulaValue> args, FormulaContext ctx)
    {
        // Reads the raw argument, which must still be a range reference; only its top-left cell is
        // checked.
        if (args.Count == 0 || args[0].Kind != FormulaValueKind.RangeRef)
            return FormulaValue.False;
        var range = args[0].RangeValue!;
        var ws = ctx.ResolveSheet(range.SheetName);
        var cell = ws?.TryGetCell(range.StartRow, range.StartCol);
        // A missing sheet or cell gives FALSE, as does a cell whose Formula is null or empty.
        return FormulaValue.FromBool(cell != null && !string.IsNullOrEmpty(cell.Formula));
    }

    private static FormulaValue EvalIsLogical(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.False;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Bool);
    }

    private static FormulaValue EvalIsNumber(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.False;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Number);
    }

    private static FormulaValue EvalIsText(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.False;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        return FormulaValue.FromBool(v.Kind == FormulaValueKind.Text);
    }

    private static FormulaValue EvalIsNonText(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.True;
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        // Anything that is not Text counts, so blanks, errors and booleans give TRUE, and so does
        // calling it with no argument.
        return FormulaValue.FromBool(v.Kind != FormulaValueKind.Text);
    }

    private static FormulaValue EvalIsRef(List<FormulaValue> args, FormulaContext ctx)
    {
        // ISREF checks if the value is a range reference (not scalarized)
        return FormulaValue.FromBool(args.Count > 0 && args[0].Kind == FormulaValueKind.RangeRef);
    }

    private static FormulaValue EvalN(List<FormulaValue> args, FormulaContext ctx)
    {
        // With no argument the result is 0. Errors and numbers pass through, TRUE and FALSE become
        // 1 and 0, and text or any other kind becomes 0.
        if (args.Count == 0) return FormulaValue.FromNumber(0);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (v.Kind == FormulaValueKind.Error) return v;
        if (v.Kind == FormulaValueKind.Number) return v;
        if (v.Kind == FormulaValueKind.Bool) return FormulaValue.FromNumber(v.BoolValue ? 1 : 0);
        return FormulaValue.FromNumber(0);
    }

    private static FormulaValue EvalType(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromNumber(1); // number
        var v = args[0];
        // Array is tested before ToScalar, which would otherwise reduce it to one value and lose
        // the array code.
        if (v.Kind == FormulaValueKind.Array) return FormulaValue.FromNumber(64); // array
        v = FunctionRegistry.ToScalar(v, ctx);
        // Blank, and any kind not listed, fall to 1, the same code as a number.
        int type = v.Kind switch
        {
            FormulaValueKind.Blank => 1,
            FormulaValueKind.Number => 1,
            FormulaValueKind.Text => 2,
            FormulaValueKind.Bool => 4,
            FormulaValueKind.Error => 16,
            _ => 1
        };
        return FormulaValue.FromNumber(type);
    }

    private static FormulaValue EvalErrorType(List<FormulaValue> args, FormulaContext ctx)
    {
        // A non-error argument, or none at all, gives #N/A.
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (v.Kind != FormulaValueKind.Error)
            return FormulaValue.FromError(FormulaErrorKind.NA);

        // Each listed error kind maps to a fixed code; error kinds not in the list fall back to 3,
        // the same code as Value.
        int code = v.ErrorKind switch
        {
            FormulaErrorKind.Null => 1,
            FormulaErrorKind.Div0 => 2,
            FormulaErrorKind.Value => 3,
            FormulaErrorKind.Ref => 4,
            FormulaErrorKind.Name => 5,
            FormulaErrorKind.Num => 6,
            FormulaErrorKind.NA => 7,
            FormulaErrorKind.Spill => 9,
            FormulaErrorKind.Calc => 14,
            _ => 3
        };
        return FormulaValue.FromNumber(code);
    }

    private static FormulaValue EvalSheet(List<FormulaValue> args, FormulaContext ctx)
    {
        // Without a workbook the result is 1.
        if (ctx.Workbook == null) return FormulaValue.FromNumber(1);

        if (args.Count == 0 || args[0].IsOmitted)
        {
            // With no argument, or an omitted one, the result is the active sheet's 1-based
            // position; if that sheet is not in Worksheets, the result is 1.
            int idx = ctx.Workbook.Worksheets.IndexOf(ctx.ActiveSheet);
            return FormulaValue.FromNumber(idx >= 0 ? idx + 1 : 1);
        }

        // For a reference, only its SheetName is used. A sheet that cannot be resolved, or is not
        // in Worksheets, gives #N/A.
        if (args[0].Kind == FormulaValueKind.RangeRef)
        {
            var ws = ctx.ResolveSheet(args[0].RangeValue!.SheetName);
            int idx = ws != null ? ctx.Workbook.Worksheets.IndexOf(ws) : -1;
            if (idx < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
            return FormulaValue.FromNumber(idx + 1);
        }

        // Any other value is read as text and matched to a sheet name case-insensitively. A match
        // on the third sheet in Worksheets gives 3, and no match gives #N/A.
        string name = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        int found = ctx.Workbook.Worksheets.FindIndex(w =>
            w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (found < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        return FormulaValue.FromNumber(found + 1);
    }

    private static FormulaValue EvalSheets(List<FormulaValue> args, FormulaContext ctx)
    {
        if (ctx.Workbook == null) return FormulaValue.FromNumber(1);

        // With no argument, the result is the count of all worksheets.
        if (args.Count == 0 || args[0].IsOmitted)
            return FormulaValue.FromNumber(ctx.Workbook.Worksheets.Count);

        if (args[0].Kind == FormulaValueKind.RangeRef)
        {
            // A reference counts the sheets from SheetName through EndSheetName as
            // ResolveSheetRange returns them, never fewer than 1. Any argument that is not a
            // reference gives 1.
            var sheets = ctx.ResolveSheetRange(args[0].RangeValue!.SheetName, args[0].RangeValue!.EndSheetName);
            return FormulaValue.FromNumber(Math.Max(1, sheets.Count));
        }

        return FormulaValue.FromNumber(1);
    }

    private static FormulaValue EvalInfo(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // The key is lowercased, so "OSVersion" and "osversion" match, and unknown keys give
        // #VALUE!. "osversion" reads Environment.OSVersion of the running process; the other keys
        // return fixed values.
        string type = FunctionRegistry.ToScalar(args[0], ctx).AsString().ToLowerInvariant();

        return type switch
        {
            "numfile" => FormulaValue.FromNumber(1),
            "osversion" => FormulaValue.FromText(Environment.OSVersion.ToString()),
            "recalc" => FormulaValue.FromText("Automatic"),
            "release" => FormulaValue.FromText("6.1"),
            "system" => FormulaValue.FromText("pcdos"),
            _ => FormulaValue.FromError(FormulaErrorKind.Value)
        };
    }

    private static FormulaValue EvalCell(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        string info = FunctionRegistry.ToScalar(args[0], ctx).AsString().ToLowerInvariant();

        // By default, CELL describes the cell whose formula is being evaluated, as given by ctx.
        int row = ctx.CurrentRow;
        int col = ctx.CurrentCol;
        SpreadsheetWorksheetModel ws = ctx.ActiveSheet;

        // A reference as the second argument switches to its top-left cell. If its sheet cannot be
        // resolved, the row and column still come from the reference while the active sheet is
        // kept.
        if (args.Count >= 2 && args[1].Kind == FormulaValueKind.RangeRef)
        {
            row = args[1].RangeValue!.StartRow;
            col = args[1].RangeValue!.StartCol;
            ws = ctx.ResolveSheet(args[1].RangeValue!.SheetName) ?? ws;
        }

        // "address" is built from row and column only, with no sheet name. "format" gives "G" when
        // the cell or its NumberFormat is missing, and "width" gives 10 when the column has no
        // entry in ColumnWidths. An unknown key gives empty text rather than an error.
        return info switch
        {
            "row" => FormulaValue.FromNumber(row),
            "col" => FormulaValue.FromNumber(col),
            "address" => FormulaValue.FromText(FormulaEvaluator.ToCellReference(row, col)),
            "contents" => CalculationEngine.GetCellValue(ws, row, col, ctx),
            "format" => FormulaValue.FromText(ws.TryGetCell(row, col)?.NumberFormat ?? "G"),
            "width" => FormulaValue.FromNumber(ws.ColumnWidths.TryGetValue(col, out double w) ? w : 10),
            _ => FormulaValue.FromText(string.Empty)
        };
    }
}
