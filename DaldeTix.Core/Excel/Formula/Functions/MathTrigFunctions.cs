/*
 * Implements the spreadsheet math, rounding, combinatorics, random, numeral-conversion and matrix
 * functions. Each one is a handler that takes a list of argument values and a context and returns
 * one FormulaValue: a number, text, array or error. RegisterAll binds each function name to its
 * handler in FunctionRegistry, and several names share one handler, either directly or through a
 * lambda that fixes a mode or a Math delegate. Handlers turn their arguments into scalars, 2-D
 * arrays or flat lists through FunctionRegistry helpers. Bad argument counts and non-numeric input
 * mostly become Value errors, and out-of-domain input mostly becomes Num or Div0 errors.
 */
namespace DaldeTix.Core.Excel.Formula.Functions;

public static class MathTrigFunctions
{
    /// <summary>
    /// One generator serves both RAND and RANDBETWEEN for the life of the process, since the field
    /// is static and is created once with the type.
    /// </summary>
    private static readonly Random Rng = new();

    /// <summary>
    /// Only binds handlers and runs none of them. The lambdas capture fixed extras, such as the
    /// EvalSumXY mode or a Math method, so several names get distinct behaviour from one shared
    /// implementation.
    /// </summary>
    public static void RegisterAll()
    {
        // Sum family
        FunctionRegistry.Register("SUM", EvalSum);
        FunctionRegistry.Register("SUMIF", EvalSumIf);
        FunctionRegistry.Register("SUMIFS", EvalSumIfs);
        FunctionRegistry.Register("SUMPRODUCT", EvalSumProduct);
        FunctionRegistry.Register("SUMSQ", EvalSumSq);
        // The third argument picks the formula inside EvalSumXY: 0 for SUMX2MY2, 1 for SUMX2PY2
        // and 2 for SUMXMY2.
        FunctionRegistry.Register("SUMX2MY2", (args, ctx) => EvalSumXY(args, ctx, 0));
        FunctionRegistry.Register("SUMX2PY2", (args, ctx) => EvalSumXY(args, ctx, 1));
        FunctionRegistry.Register("SUMXMY2", (args, ctx) => EvalSumXY(args, ctx, 2));
        FunctionRegistry.Register("PRODUCT", EvalProduct);
        FunctionRegistry.Register("SUBTOTAL", EvalSubtotal);
        FunctionRegistry.Register("AGGREGATE", EvalAggregate);

        // Rounding & truncation
        FunctionRegistry.Register("ABS", (args, ctx) => UnaryNum(args, ctx, Math.Abs));
        // The single-number functions go through UnaryNum, which handles the argument count,
        // scalar conversion and error pass-through, so each lambda only ever sees a plain double.
        FunctionRegistry.Register("SIGN", (args, ctx) => UnaryNum(args, ctx, x => Math.Sign(x)));
        FunctionRegistry.Register("INT", (args, ctx) => UnaryNum(args, ctx, Math.Floor));
        FunctionRegistry.Register("TRUNC", EvalTrunc);
        FunctionRegistry.Register("ROUND", EvalRound);
        FunctionRegistry.Register("ROUNDUP", EvalRoundUp);
        FunctionRegistry.Register("ROUNDDOWN", EvalRoundDown);
        FunctionRegistry.Register("MROUND", EvalMRound);
        FunctionRegistry.Register("CEILING", EvalCeiling);
        // The .MATH names reuse the same handlers, so here they take the same arguments and give
        // the same results as CEILING and FLOOR.
        FunctionRegistry.Register("CEILING.MATH", EvalCeiling);
        FunctionRegistry.Register("FLOOR", EvalFloor);
        FunctionRegistry.Register("FLOOR.MATH", EvalFloor);
        // Rounds away from zero to the next even number: 3 gives Ceiling(1.5)*2 = 4 and -3 gives
        // Floor(-1.5)*2 = -4, while an even input such as 4 stays 4.
        FunctionRegistry.Register("EVEN", (args, ctx) => UnaryNum(args, ctx, x => x >= 0 ? Math.Ceiling(x / 2) * 2 : Math.Floor(x / 2) * 2));
        FunctionRegistry.Register("ODD", EvalOdd);

        // Exponential / log
        FunctionRegistry.Register("SQRT", (args, ctx) => UnaryNum(args, ctx, x => x < 0 ? double.NaN : Math.Sqrt(x)));
        // Negative input yields NaN from the lambda rather than an error value, and UnaryNum
        // passes that NaN to FromNumber unchanged. SQRT above and LN and LOG10 below do the same
        // for their out-of-domain inputs.
        FunctionRegistry.Register("SQRTPI", (args, ctx) => UnaryNum(args, ctx, x => x < 0 ? double.NaN : Math.Sqrt(x * Math.PI)));
        FunctionRegistry.Register("POWER", EvalPower);
        FunctionRegistry.Register("MOD", EvalMod);
        FunctionRegistry.Register("QUOTIENT", EvalQuotient);
        FunctionRegistry.Register("EXP", (args, ctx) => UnaryNum(args, ctx, Math.Exp));
        FunctionRegistry.Register("LN", (args, ctx) => UnaryNum(args, ctx, x => x <= 0 ? double.NaN : Math.Log(x)));
        FunctionRegistry.Register("LOG10", (args, ctx) => UnaryNum(args, ctx, x => x <= 0 ? double.NaN : Math.Log10(x)));
        FunctionRegistry.Register("LOG", EvalLog);
        FunctionRegistry.Register("FACT", EvalFact);
        FunctionRegistry.Register("FACTDOUBLE", EvalFactDouble);
        FunctionRegistry.Register("COMBIN", EvalCombin);
        FunctionRegistry.Register("COMBINA", EvalCombina);
        FunctionRegistry.Register("PERMUT", EvalPermut);
        FunctionRegistry.Register("GCD", EvalGcd);
        FunctionRegistry.Register("LCM", EvalLcm);

        // Trig
        FunctionRegistry.Register("PI", (args, ctx) => FormulaValue.FromNumber(Math.PI, FormulaDisplayHint.None));
        // PI above ignores any arguments it gets. RADIANS and DEGREES scale by π/180 and by its
        // inverse, so RADIANS(180) is π.
        FunctionRegistry.Register("RADIANS", (args, ctx) => UnaryNum(args, ctx, x => x * Math.PI / 180));
        FunctionRegistry.Register("DEGREES", (args, ctx) => UnaryNum(args, ctx, x => x * 180 / Math.PI));
        FunctionRegistry.Register("SIN", (args, ctx) => UnaryNum(args, ctx, Math.Sin));
        FunctionRegistry.Register("COS", (args, ctx) => UnaryNum(args, ctx, Math.Cos));
        FunctionRegistry.Register("TAN", (args, ctx) => UnaryNum(args, ctx, Math.Tan));
        FunctionRegistry.Register("ASIN", (args, ctx) => UnaryNum(args, ctx, Math.Asin));
        FunctionRegistry.Register("ACOS", (args, ctx) => UnaryNum(args, ctx, Math.Acos));
        FunctionRegistry.Register("ATAN", (args, ctx) => UnaryNum(args, ctx, Math.Atan));
        FunctionRegistry.Register("ATAN2", EvalAtan2);
        FunctionRegistry.Register("SINH", (args, ctx) => UnaryNum(args, ctx, Math.Sinh));
        FunctionRegistry.Register("COSH", (args, ctx) => UnaryNum(args, ctx, Math.Cosh));
        FunctionRegistry.Register("TANH", (args, ctx) => UnaryNum(args, ctx, Math.Tanh));
        FunctionRegistry.Register("ASINH", (args, ctx) => UnaryNum(args, ctx, Math.Asinh));
        FunctionRegistry.Register("ACOSH", (args, ctx) => UnaryNum(args, ctx, Math.Acosh));
        FunctionRegistry.Register("ATANH", (args, ctx) => UnaryNum(args, ctx, Math.Atanh));

        // Random
        FunctionRegistry.Register("RAND", (args, ctx) => FormulaValue.FromNumber(Rng.NextDouble(), FormulaDisplayHint.None));
        FunctionRegistry.Register("RANDBETWEEN", EvalRandBetween);

        // Roman / base conversion
        FunctionRegistry.Register("ROMAN", EvalRoman);
        FunctionRegistry.Register("ARABIC", EvalArabic);
        FunctionRegistry.Register("BASE", EvalBase);
        FunctionRegistry.Register("DECIMAL", EvalDecimal);
        FunctionRegistry.Register("SERIESSUM", EvalSeriesSum);

        // Matrix
        FunctionRegistry.Register("MMULT", EvalMMult);
        FunctionRegistry.Register("MDETERM", EvalMDeterm);
        FunctionRegistry.Register("MINVERSE", EvalMInverse);
        FunctionRegistry.Register("MUNIT", EvalMUnit);
    }

    // Helper: evaluate a single-numeric function by applying fn to the scalar value of the first argument
    private static FormulaValue UnaryNum(List<FormulaValue> args, FormulaContext ctx, Func<double, double> fn)
    {
        // A call with no arguments gives a Value error before any conversion is tried.
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        // An error produced by the scalar conversion is returned unchanged, so an upstream error
        // reaches the caller instead of being turned into a Value error.
        if (a.Kind == FormulaValueKind.Error)
        {
            return a;
        }
        // Text or any other value that TryGetNumber rejects ends as a Value error, so fn is only
        // called with a real double.
        if (!a.TryGetNumber(out double x))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        return FormulaValue.FromNumber(fn(x), FormulaDisplayHint.None);
    }

    /// <summary>
    /// Sums every number the registry collector yields from all arguments. If collection fails, the
    /// error it reports is returned, or a Value error when it reports none. When no numbers are
    /// collected, the sum is 0.
    /// </summary>
    private static FormulaValue EvalSum(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out List<double> nums, out FormulaValue? err, true))
        {
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        }

        return FormulaValue.FromNumber(nums.Sum(), FormulaDisplayHint.None);
    }

    /// <summary>
    /// Uses the same collection as EvalSum, then squares each number before summing: 3 and 4 give 9
    /// + 16 = 25.
    /// </summary>
    private static FormulaValue EvalSumSq(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out List<double> nums, out FormulaValue? err, true))
        {
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        }

        return FormulaValue.FromNumber(nums.Sum(x => x * x), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalProduct(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out List<double> nums, out FormulaValue? err, true))
        {
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        }

        // When nothing is collected the result is 0, not the empty product 1.
        if (nums.Count == 0)
        {
            return FormulaValue.FromNumber(0, FormulaDisplayHint.None);
        }

        // Multiplies in collection order, so 2, 3 and 4 give 24.
        double p = 1;
        foreach (double n in nums)
        {
            p *= n;
        }
        return FormulaValue.FromNumber(p, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Tests each cell of the first argument against the criterion and adds the number at the same
    /// row and column of the sum range. Without a third argument, the tested range itself is
    /// summed.
    /// </summary>
    private static FormulaValue EvalSumIf(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue[,] range = FunctionRegistry.ToArray(args[0], ctx);
        FormulaValue criteria = FunctionRegistry.ToScalar(args[1], ctx);
        FormulaValue[,] sumRange = args.Count >= 3 ? FunctionRegistry.ToArray(args[2], ctx) : range;
        int rows = range.GetLength(0);
        int cols = range.GetLength(1);
        double total = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                if (FormulaValue.CheckCriteria(range[r, c], criteria))
                {
                    // Positions beyond the sum range's bounds are skipped instead of indexed, and
                    // only Number cells add to the total. Example: range {1,5,9} with a criterion
                    // matching 5 and 9 and sum range {10,20} adds only 20, because position 2 lies
                    // past the sum range.
                    if (r < sumRange.GetLength(0) && c < sumRange.GetLength(1) && sumRange[r, c].Kind == FormulaValueKind.Number)
                    {
                        total += sumRange[r, c].NumberValue;
                    }
                }
            }
        }
        return FormulaValue.FromNumber(total, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Expects a sum range followed by whole range/criterion pairs, so the argument count must be
    /// odd and at least 3. SUMIFS(s, r1, c1) passes this check; SUMIFS(s, r1) and SUMIFS(s, r1, c1,
    /// r2) do not.
    /// </summary>
    private static FormulaValue EvalSumIfs(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || (args.Count - 1) % 2 != 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The sum range's shape drives the loops, and every criteria range is indexed at the same
        // row and column.
        FormulaValue[,] sumRange = FunctionRegistry.ToArray(args[0], ctx);
        int rows = sumRange.GetLength(0);
        int cols = sumRange.GetLength(1);
        var pairs = new List<(FormulaValue[,] Range, FormulaValue Crit)>();
        // Each criteria range is converted to an array and each criterion to a scalar once, before
        // the cell loop rather than per cell.
        for (int i = 1; i + 1 < args.Count; i += 2)
        {
            pairs.Add((FunctionRegistry.ToArray(args[i], ctx), FunctionRegistry.ToScalar(args[i + 1], ctx)));
        }
        double total = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                bool ok = true;
                foreach ((FormulaValue[,] rg, FormulaValue crit) in pairs)
                {
                    // A cell passes only if every pair matches. Where a criteria range is smaller
                    // than the sum range, positions past its edge count as failed matches, so
                    // those cells are never summed.
                    if (r >= rg.GetLength(0) || c >= rg.GetLength(1) || !FormulaValue.CheckCriteria(rg[r, c], crit))
                    {
                        ok = false;
                        break;
                    }
                }
                // As in SUMIF, only Number cells of the sum range are added.
                if (ok && sumRange[r, c].Kind == FormulaValueKind.Number)
                {
                    total += sumRange[r, c].NumberValue;
                }
            }
        }
        return FormulaValue.FromNumber(total, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Multiplies the cells at each position across all arrays and sums those products.
    /// </summary>
    private static FormulaValue EvalSumProduct(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        List<FormulaValue[,]> arrays = args.Select(a => FunctionRegistry.ToArray(a, ctx)).ToList();
        int rows = arrays[0].GetLength(0);
        int cols = arrays[0].GetLength(1);
        // Every array must match the first array's row and column counts. The shape check runs
        // before any arithmetic, so a mismatch gives a Value error and never a partial sum.
        foreach (FormulaValue[,] arr in arrays)
        {
            if (arr.GetLength(0) != rows || arr.GetLength(1) != cols)
            {
                return FormulaValue.FromError(FormulaErrorKind.Value);
            }
        }
        double total = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                double p = 1;
                foreach (FormulaValue[,] arr in arrays)
                {
                    FormulaValue v = arr[r, c];
                    // The first error cell met is returned at once and ends the whole sum. The
                    // scan goes row by row, and through the arrays in argument order at each
                    // position.
                    if (v.Kind == FormulaValueKind.Error)
                    {
                        return v;
                    }
                    // Numbers count as themselves, logical true as 1 and false as 0, and anything
                    // else as 0. So {1,2} with {3,"a"} gives 1*3 + 2*0 = 3.
                    p *= v.Kind == FormulaValueKind.Number ? v.NumberValue : (v.Kind == FormulaValueKind.Bool ? (v.BoolValue ? 1 : 0) : 0);
                }
                total += p;
            }
        }
        return FormulaValue.FromNumber(total, FormulaDisplayHint.None);
    }

    // mode: 0 = sum of x^2 - y^2, 1 = sum of x^2 + y^2, 2 = sum of (x - y)^2
    private static FormulaValue EvalSumXY(List<FormulaValue> args, FormulaContext ctx, int mode)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Each argument is flattened on its own into a list of values. Values pair by position,
        // and any surplus in the longer list is dropped because n is the shorter count.
        List<FormulaValue> xs = FunctionRegistry.FlattenValues(new[] { args[0] }, ctx).ToList();
        List<FormulaValue> ys = FunctionRegistry.FlattenValues(new[] { args[1] }, ctx).ToList();
        int n = Math.Min(xs.Count, ys.Count);
        double total = 0;
        for (int i = 0; i < n; i++)
        {
            // A pair counts only when both sides are numbers; any other value on either side skips
            // that position without shifting later pairs. For mode 2, x {1,2} and y {3,5} give
            // (1-3)^2 + (2-5)^2 = 4 + 9 = 13.
            if (xs[i].Kind == FormulaValueKind.Number && ys[i].Kind == FormulaValueKind.Number)
            {
                double x = xs[i].NumberValue;
                double y = ys[i].NumberValue;
                total += mode switch
                {
                    0 => x * x - y * y,
                    1 => x * x + y * y,
                    _ => (x - y) * (x - y),
                };
            }
        }
        return FormulaValue.FromNumber(total, FormulaDisplayHint.None);
    }

    // SUBTOTAL(function_num, ...): 1 = AVERAGE, 2 = COUNT, 3 = COUNTA, 4 = MAX, 5 = MIN, 6 = PRODUCT,
    // 7 = STDEV.S, 8 = STDEV.P, 9 = SUM, 10 = VAR.S, 11 = VAR.P.
    private static FormulaValue EvalSubtotal(List<FormulaValue> args, FormulaContext ctx)
    {
        // Needs the function number and at least one further argument.
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue fn = FunctionRegistry.ToScalar(args[0], ctx);
        if (!fn.TryGetNumber(out double n))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Only the last two digits pick the function, so 109 and 9 both map to SUM. The cast
        // truncates first, so 9.7 also maps to SUM. Results outside 1 to 11, including 0 and
        // negatives, fall to the null case.
        int funcNum = (int)n % 100;
        // The function number is dropped, and the remaining arguments go unchanged to the named
        // function.
        List<FormulaValue> rest = args.Skip(1).ToList();
        string? name = funcNum switch
        {
            1 => "AVERAGE",
            2 => "COUNT",
            3 => "COUNTA",
            4 => "MAX",
            5 => "MIN",
            6 => "PRODUCT",
            7 => "STDEV.S",
            8 => "STDEV.P",
            9 => "SUM",
            10 => "VAR.S",
            11 => "VAR.P",
            _ => null,
        };
        if (name == null)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }

        // Dispatches through the registry by name, so the result is whatever the registered
        // AVERAGE, SUM and so on return for these arguments.
        return FunctionRegistry.InvokeByName(name, rest, ctx);
    }

    // AGGREGATE(function_num, options, range1, ...) — supports function_num 1-19; the options argument is ignored.
    private static FormulaValue EvalAggregate(List<FormulaValue> args, FormulaContext ctx)
    {
        // Needs the function number, the options argument and at least one data argument.
        if (args.Count < 3)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue fn = FunctionRegistry.ToScalar(args[0], ctx);
        if (!fn.TryGetNumber(out double n))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        int funcNum = (int)n;
        // Rebuilds a SUBTOTAL-style list: the truncated function number followed by the data
        // arguments, leaving out the options argument at index 1.
        var rest = new List<FormulaValue> { FormulaValue.FromNumber(funcNum, FormulaDisplayHint.None) };
        rest.AddRange(args.Skip(2));
        // Numbers up to 11 reuse EvalSubtotal, which applies its modulo 100 mapping again. 0 and
        // negatives therefore end there as Value errors.
        if (funcNum <= 11)
        {
            return EvalSubtotal(rest, ctx);
        }

        string? name = funcNum switch
        {
            12 => "MEDIAN",
            13 => "MODE.SNGL",
            14 => "LARGE",
            15 => "SMALL",
            16 => "PERCENTILE.INC",
            17 => "QUARTILE.INC",
            18 => "PERCENTILE.EXC",
            19 => "QUARTILE.EXC",
            _ => null,
        };
        if (name == null)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }

        // For 12 to 19 the function number is not passed on, and the data arguments go straight to
        // the named function. So AGGREGATE(14, 6, A, 2) calls LARGE(A, 2).
        return FunctionRegistry.InvokeByName(name, args.Skip(2).ToList(), ctx);
    }

    /// <summary>
    /// Truncates toward zero at the given number of decimal places. The digit count defaults to 0,
    /// and a non-numeric second argument also means 0.
    /// </summary>
    private static FormulaValue EvalTrunc(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        if (!a.TryGetNumber(out double x))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        int digits = 0;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out double d))
        {
            digits = (int)d;
        }
        // Scales by 10^digits, truncates, then scales back. TRUNC(3.789, 1) is Truncate(37.89)/10
        // = 3.7, and TRUNC(-3.789) gives -3. Negative digits work the same way, so TRUNC(1234, -2)
        // gives 1200.
        double f = Math.Pow(10, digits);
        return FormulaValue.FromNumber(Math.Truncate(x * f) / f, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalRound(List<FormulaValue> args, FormulaContext ctx)
    {
        // Unlike TRUNC, both the number and the digit count are required.
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double digits))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        int d = (int)digits;
        // Non-negative digits use Math.Round directly with midpoints away from zero, so 2.5 gives
        // 3 and -2.5 gives -3. The count is capped at 15 because Math.Round rejects larger digit
        // counts.
        if (d >= 0)
        {
            return FormulaValue.FromNumber(Math.Round(x, Math.Min(15, d), MidpointRounding.AwayFromZero), FormulaDisplayHint.None);
        }
        // Negative digits round to tens, hundreds and so on: divide by 10^-d, round to a whole
        // number, multiply back. ROUND(1250, -2) is Round(12.5)*100 = 1300.
        double f = Math.Pow(10, -d);
        return FormulaValue.FromNumber(Math.Round(x / f, MidpointRounding.AwayFromZero) * f, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalRoundUp(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double digits))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Rounds away from zero after scaling by 10^digits, using ceiling for non-negative x and
        // floor for negative x. ROUNDUP(1.231, 2) is Ceiling(123.1)/100 = 1.24, and
        // ROUNDUP(-1.231, 2) is -1.24.
        double f = Math.Pow(10, (int)digits);
        double y = x >= 0 ? Math.Ceiling(x * f) / f : Math.Floor(x * f) / f;
        return FormulaValue.FromNumber(y, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalRoundDown(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double digits))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        double f = Math.Pow(10, (int)digits);
        // Truncates toward zero after scaling, so ROUNDDOWN(-1.239, 2) gives -1.23. This is the
        // same arithmetic as TRUNC, except that the digit count is required.
        return FormulaValue.FromNumber(Math.Truncate(x * f) / f, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalMRound(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double m))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // A multiple within 1e-15 of zero gives 0 rather than an error.
        if (Math.Abs(m) < 1e-15)
        {
            return FormulaValue.FromNumber(0, FormulaDisplayHint.None);
        }
        // A number and multiple of opposite signs give a Num error. A zero number passes with
        // either sign.
        if ((x > 0 && m < 0) || (x < 0 && m > 0))
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        // Rounds the quotient to the nearest whole count of m, with halves away from zero.
        // MROUND(10, 3) is Round(3.33)*3 = 9, and MROUND(7.5, 5) is Round(1.5)*5 = 10.
        return FormulaValue.FromNumber(Math.Round(x / m, MidpointRounding.AwayFromZero) * m, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalCeiling(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        if (!a.TryGetNumber(out double x))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The significance defaults to 1, and stays 1 when the second argument is not a number.
        double sig = 1;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out double v))
        {
            sig = v;
        }
        // A zero significance returns 0 here, while EvalFloor gives a Div0 error.
        if (Math.Abs(sig) < 1e-15)
        {
            return FormulaValue.FromNumber(0, FormulaDisplayHint.None);
        }
        // Ceiling is applied to the quotient, so the direction follows the sign of sig.
        // CEILING(4.2, 2) is Ceiling(2.1)*2 = 6, and CEILING(-4.2, 2) is Ceiling(-2.1)*2 = -4.
        // CEILING(-4.2, -2) is Ceiling(2.1)*-2 = -6.
        return FormulaValue.FromNumber(Math.Ceiling(x / sig) * sig, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalFloor(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        if (!a.TryGetNumber(out double x))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        double sig = 1;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out double v))
        {
            sig = v;
        }
        // A zero significance is a Div0 error here, whereas EvalCeiling returns 0.
        if (Math.Abs(sig) < 1e-15)
        {
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        }
        // Takes the floor of the quotient times sig. FLOOR(4.7, 2) is Floor(2.35)*2 = 4, and
        // FLOOR(-4.2, 2) is Floor(-2.1)*2 = -6.
        return FormulaValue.FromNumber(Math.Floor(x / sig) * sig, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Rounds away from zero to the next odd integer: round the magnitude up, add 1 when it is
    /// even, then restore the sign.
    /// </summary>
    private static FormulaValue EvalOdd(List<FormulaValue> args, FormulaContext ctx)
    {
        return UnaryNum(args, ctx, x =>
        {
            // Zero needs this explicit case, because the magnitude path would give 1 and then,
            // with x not positive, return -1.
            if (x == 0)
            {
                return 1;
            }
            // Examples: 2.3 gives 3; 2 gives 2 and then 3; -2.3 gives 3 and then -3.
            double a = Math.Ceiling(Math.Abs(x));
            if ((long)a % 2 == 0)
            {
                a += 1;
            }
            return x > 0 ? a : -a;
        });
    }

    private static FormulaValue EvalPower(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double p))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Math.Pow handles every combination, so a negative base with a fractional exponent comes
        // back as NaN inside a number value.
        return FormulaValue.FromNumber(Math.Pow(x, p), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalMod(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double d))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // A divisor within 1e-15 of zero is a Div0 error. Otherwise the quotient is floored:
        // MOD(-7, 3) is -7 - 3*Floor(-2.33) = 2, and MOD(7, -3) is 7 + 3*Floor(-2.33) = -2.
        if (Math.Abs(d) < 1e-15)
        {
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        }
        // Excel MOD: result sign follows divisor.
        return FormulaValue.FromNumber(x - d * Math.Floor(x / d), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalQuotient(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double x) || !b.TryGetNumber(out double d))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        if (Math.Abs(d) < 1e-15)
        {
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        }
        // Truncates toward zero, unlike MOD's floor, so QUOTIENT(-7, 2) is Truncate(-3.5) = -3.
        return FormulaValue.FromNumber(Math.Truncate(x / d), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalLog(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        // A missing or non-positive number is a Num error here, not the Value error most handlers
        // give.
        if (!a.TryGetNumber(out double x) || x <= 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        // The base defaults to 10, and stays 10 when the second argument is not a number.
        double @base = 10;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out double b))
        {
            @base = b;
        }
        // Base 1 and non-positive bases have no logarithm and give Num. LOG(8, 2) gives 3.
        if (@base <= 0 || Math.Abs(@base - 1) < 1e-15)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        return FormulaValue.FromNumber(Math.Log(x, @base), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalFact(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        // Non-numbers, negatives and values above 170 give Num. 170! is the largest factorial a
        // double can hold, and 171! overflows to infinity.
        if (!a.TryGetNumber(out double x) || x < 0 || x > 170)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        double r = 1;
        // The loop bound truncates, so FACT(5.9) is 5! = 120. FACT(0) and FACT(1) return 1 from
        // the empty loop.
        for (int i = 2; i <= (int)x; i++)
        {
            r *= i;
        }
        return FormulaValue.FromNumber(r, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalFactDouble(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        // Values down to -1 are allowed, and -1, 0 and 1 all return 1 because the loop never runs.
        if (!a.TryGetNumber(out double x) || x < -1)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        int n = (int)x;
        double r = 1;
        // Steps down by 2 from the truncated value: FACTDOUBLE(7) is 7*5*3 = 105, and
        // FACTDOUBLE(8) is 8*6*4*2 = 384.
        for (int i = n; i >= 2; i -= 2)
        {
            r *= i;
        }
        return FormulaValue.FromNumber(r, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalCombin(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double n0) || !b.TryGetNumber(out double k0))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Both arguments are truncated toward zero before the checks, so COMBIN(5.9, 2.2) works as
        // COMBIN(5, 2) = 10.
        int n = (int)n0;
        int k = (int)k0;
        // A k above n is a Num error here, although Binomial itself would return 0 for it.
        if (n < 0 || k < 0 || k > n)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        return FormulaValue.FromNumber(Binomial(n, k), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalCombina(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double n0) || !b.TryGetNumber(out double k0))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        int n = (int)n0;
        int k = (int)k0;
        if (n < 0 || k < 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        // 0 and 0 return 1 directly. For n = 0 with a positive k, the formula becomes Binomial(k -
        // 1, k), which returns 0.
        if (n == 0 && k == 0)
        {
            return FormulaValue.FromNumber(1, FormulaDisplayHint.None);
        }
        // Combinations with repetition equal C(n + k - 1, k), so COMBINA(4, 3) is Binomial(6, 3) =
        // 20.
        return FormulaValue.FromNumber(Binomial(n + k - 1, k), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalPermut(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double n0) || !b.TryGetNumber(out double k0))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        int n = (int)n0;
        int k = (int)k0;
        if (n < 0 || k < 0 || k > n)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        // Multiplies the k falling factors n, n-1, ..., n-k+1. PERMUT(5, 2) is 5*4 = 20, and k = 0
        // gives 1.
        double p = 1;
        for (int i = 0; i < k; i++)
        {
            p *= (n - i);
        }
        return FormulaValue.FromNumber(p, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Returns C(n, k) as a double, or 0 when k is negative or larger than n.
    /// </summary>
    public static double Binomial(int n, int k)
    {
        if (k < 0 || k > n)
        {
            return 0;
        }
        // Uses the smaller of k and n - k, since C(n, k) = C(n, n - k), so the loop runs at most
        // n/2 times.
        if (k > n - k)
        {
            k = n - k;
        }
        double result = 1;
        for (int i = 1; i <= k; i++)
        {
            // After step i the value equals C(n - k + i, i), so each division is exact in whole
            // numbers. For n = 5, k = 3 (reduced to 2), the steps give 1*4/1 = 4, then 4*5/2 = 10.
            result = result * (n - k + i) / i;
        }
        // Rounding removes floating-point drift built up across the multiplications and divisions
        // for larger n.
        return Math.Round(result);
    }

    private static FormulaValue EvalGcd(List<FormulaValue> args, FormulaContext ctx)
    {
        // An empty list of numbers falls back to a Value error when the collector reported no
        // error of its own.
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out List<double> nums, out FormulaValue? err, true) || nums.Count == 0)
        {
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Each value is truncated toward zero, and any negative gives Num, so GCD(12.7, 18) works
        // as GCD(12, 18) = 6.
        long g = (long)Math.Truncate(nums[0]);
        if (g < 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        for (int i = 1; i < nums.Count; i++)
        {
            long v = (long)Math.Truncate(nums[i]);
            if (v < 0)
            {
                return FormulaValue.FromError(FormulaErrorKind.Num);
            }
            // Folds pairwise from left to right. With a single argument, its truncated value is
            // returned.
            g = GcdLong(g, v);
        }
        return FormulaValue.FromNumber(g, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalLcm(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out List<double> nums, out FormulaValue? err, true) || nums.Count == 0)
        {
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        }
        long l = (long)Math.Truncate(nums[0]);
        if (l < 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        for (int i = 1; i < nums.Count; i++)
        {
            long v = (long)Math.Truncate(nums[i]);
            if (v < 0)
            {
                return FormulaValue.FromError(FormulaErrorKind.Num);
            }
            // Any zero makes the least common multiple 0, returned at once. A single zero argument
            // also yields 0, because l is then returned as is.
            if (l == 0 || v == 0)
            {
                return FormulaValue.FromNumber(0, FormulaDisplayHint.None);
            }
            // Dividing by the gcd before multiplying keeps the intermediate value smaller. LCM(4,
            // 6) is 4/2*6 = 12, and folding in 10 gives 12/2*10 = 60.
            l = l / GcdLong(l, v) * v;
        }
        return FormulaValue.FromNumber(l, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Euclid's algorithm replaces (a, b) with (b, a mod b) until b is 0. GcdLong(12, 18) goes
    /// through (18, 12), (12, 6) and (6, 0), returning 6. The absolute value keeps the result
    /// non-negative, and GcdLong(0, 0) is 0.
    /// </summary>
    private static long GcdLong(long a, long b)
    {
        while (b != 0)
        {
            long t = a % b;
            a = b;
            b = t;
        }
        return Math.Abs(a);
    }

    private static FormulaValue EvalAtan2(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The first argument is the x coordinate and the second the y coordinate, so they are
        // passed to Math.Atan2 in reverse order. ATAN2(1, 1) is π/4, and ATAN2(-1, 0) is Atan2(0,
        // -1) = π.
        FormulaValue xV = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue yV = FunctionRegistry.ToScalar(args[1], ctx);
        if (!xV.TryGetNumber(out double x) || !yV.TryGetNumber(out double y))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The origin has no defined angle, so it gives a Div0 error instead of the 0 that
        // Math.Atan2 would return.
        if (x == 0 && y == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        }
        return FormulaValue.FromNumber(Math.Atan2(y, x), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalRandBetween(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double l) || !b.TryGetNumber(out double u))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The bounds are pulled inward to whole numbers, so RANDBETWEEN(1.2, 3.8) draws only from
        // 2 and 3.
        int lo = (int)Math.Ceiling(l);
        int hi = (int)Math.Floor(u);
        // Equal bounds are allowed and always give that value. A range with no integer inside it
        // is a Num error.
        if (lo > hi)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        // Random.Next excludes its upper bound, so hi + 1 is needed to make hi reachable.
        return FormulaValue.FromNumber(Rng.Next(lo, hi + 1), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalRoman(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out double n))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The input is truncated first. 0 returns empty text, while negatives and 4000 or more
        // give a Value error.
        int num = (int)n;
        if (num < 0 || num >= 4000)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        if (num == 0)
        {
            return FormulaValue.FromText(string.Empty);
        }
        (int Value, string Sym)[] map =
        {
            (1000, "M"),
            (900, "CM"),
            (500, "D"),
            (400, "CD"),
            (100, "C"),
            (90, "XC"),
            (50, "L"),
            (40, "XL"),
            (10, "X"),
            (9, "IX"),
            (5, "V"),
            (4, "IV"),
            (1, "I"),
        };
        // Greedy conversion: take the largest symbol that still fits, again and again. 1994
        // becomes M (994 left), CM (94), XC (4) and IV, giving MCMXCIV. The two-letter entries in
        // map supply the subtractive forms.
        var sb = new System.Text.StringBuilder();
        foreach ((int Value, string Sym) in map)
        {
            while (num >= Value)
            {
                sb.Append(Sym);
                num -= Value;
            }
        }
        return FormulaValue.FromText(sb.ToString());
    }

    private static FormulaValue EvalArabic(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Case and surrounding spaces are ignored, and empty text counts as 0.
        string s = FunctionRegistry.ToScalar(args[0], ctx).AsString().Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(s))
        {
            return FormulaValue.FromNumber(0, FormulaDisplayHint.None);
        }
        int sign = 1;
        // One leading minus sign negates the result.
        if (s.StartsWith('-'))
        {
            sign = -1;
            s = s.Substring(1);
        }
        Dictionary<char, int> map = new()
        {
            ['I'] = 1,
            ['V'] = 5,
            ['X'] = 10,
            ['L'] = 50,
            ['C'] = 100,
            ['D'] = 500,
            ['M'] = 1000,
        };
        int total = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // Any character outside the seven symbols gives a Value error, including a second
            // minus sign or an inner space.
            if (!map.TryGetValue(s[i], out int v))
            {
                return FormulaValue.FromError(FormulaErrorKind.Value);
            }
            // A symbol smaller than the one after it is subtracted, so MCMXCIV is 1000 - 100 +
            // 1000 - 10 + 100 - 1 + 5 = 1994. Nonstandard strings are still summed by this rule:
            // IIII gives 4 and IC gives 99.
            int next = (i + 1 < s.Length && map.TryGetValue(s[i + 1], out int nv)) ? nv : 0;
            total += v < next ? -v : v;
        }
        return FormulaValue.FromNumber(sign * total, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalBase(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue a = FunctionRegistry.ToScalar(args[0], ctx);
        FormulaValue b = FunctionRegistry.ToScalar(args[1], ctx);
        if (!a.TryGetNumber(out double n) || !b.TryGetNumber(out double radix0))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Both the number and the radix are truncated. The minimum length comes from the optional
        // third argument and is otherwise 0, which leaves the digits unpadded.
        long num = (long)n;
        int radix = (int)radix0;
        int minLen = 0;
        if (args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out double ml))
        {
            minLen = (int)ml;
        }
        // Negative numbers and any radix outside 2 to 36 give Num. 36 is the size of the digit
        // alphabet.
        if (num < 0 || radix < 2 || radix > 36)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        string digits = num == 0 ? "0" : string.Empty;
        // Repeated division builds the digits from the least significant up, prepending each one.
        // BASE(255, 16) takes 255 % 16 = 15 → F, then 15 → F, giving FF, and a minimum length of 4
        // makes it 00FF. PadLeft never shortens, so a smaller minimum has no effect.
        while (num > 0)
        {
            char c = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(num % radix)];
            digits = c + digits;
            num /= radix;
        }
        return FormulaValue.FromText(digits.PadLeft(minLen, '0'));
    }

    private static FormulaValue EvalDecimal(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The input is trimmed and upper-cased, so ff and FF read the same.
        string s = FunctionRegistry.ToScalar(args[0], ctx).AsString().Trim().ToUpperInvariant();
        FormulaValue radixV = FunctionRegistry.ToScalar(args[1], ctx);
        if (!radixV.TryGetNumber(out double radix0))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        int radix = (int)radix0;
        if (radix < 2 || radix > 36)
        {
            return FormulaValue.FromError(FormulaErrorKind.Num);
        }
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        double value = 0;
        foreach (char c in s)
        {
            // Each character must be a digit of the radix, and its position in the alphabet is its
            // value. A character outside the alphabet, or one at or above the radix, gives a Num
            // error.
            int i = alphabet.IndexOf(c);
            if (i < 0 || i >= radix)
            {
                return FormulaValue.FromError(FormulaErrorKind.Num);
            }
            // Horner's method: DECIMAL("FF", 16) is (0*16 + 15)*16 + 15 = 255. Empty text leaves
            // 0. The value accumulates in a double.
            value = value * radix + i;
        }
        return FormulaValue.FromNumber(value, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalSeriesSum(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The first three arguments are x, the first exponent n and the step m, and all three must
        // be numbers.
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out double x)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out double n)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out double m))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Coefficients are flattened in order, and the i-th one adds a * x^(n + i*m). SERIESSUM(2,
        // 1, 2, {1, 1}) is 1*2^1 + 1*2^3 = 10.
        List<FormulaValue> coefs = FunctionRegistry.FlattenValues(new[] { args[3] }, ctx).ToList();
        double total = 0;
        for (int i = 0; i < coefs.Count; i++)
        {
            // A non-numeric coefficient is skipped but still uses up its index, so later terms
            // keep their exponents.
            if (coefs[i].TryGetNumber(out double a))
            {
                total += a * Math.Pow(x, n + (i * m));
            }
        }
        return FormulaValue.FromNumber(total, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalMMult(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue[,] a = FunctionRegistry.ToArray(args[0], ctx);
        FormulaValue[,] b = FunctionRegistry.ToArray(args[1], ctx);
        int aRows = a.GetLength(0);
        int aCols = a.GetLength(1);
        int bRows = b.GetLength(0);
        int bCols = b.GetLength(1);
        // The columns of the first matrix must match the rows of the second. The result takes the
        // first's row count and the second's column count, so a 2x3 times a 3x1 gives a 2x1.
        if (aCols != bRows)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        var result = new FormulaValue[aRows, bCols];
        for (int i = 0; i < aRows; i++)
        {
            for (int j = 0; j < bCols; j++)
            {
                double sum = 0;
                for (int k = 0; k < aCols; k++)
                {
                    // Any non-numeric cell met in a product stops the whole multiplication with a
                    // Value error.
                    if (!a[i, k].TryGetNumber(out double av) || !b[k, j].TryGetNumber(out double bv))
                    {
                        return FormulaValue.FromError(FormulaErrorKind.Value);
                    }
                    // Each result cell is the dot product of row i of a and column j of b.
                    sum += av * bv;
                }
                result[i, j] = FormulaValue.FromNumber(sum, FormulaDisplayHint.None);
            }
        }
        return FormulaValue.FromArray(result);
    }

    private static FormulaValue EvalMDeterm(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue[,] arr = FunctionRegistry.ToArray(args[0], ctx);
        int rows = arr.GetLength(0);
        int cols = arr.GetLength(1);
        if (rows != cols)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Cells are copied into a plain double matrix, which the elimination then overwrites. Any
        // non-number gives a Value error.
        double[,] m = new double[rows, rows];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < rows; c++)
            {
                if (!arr[r, c].TryGetNumber(out m[r, c]))
                {
                    return FormulaValue.FromError(FormulaErrorKind.Value);
                }
            }
        }
        // Gaussian elimination to upper-triangular form. The determinant is the product of the
        // pivots, with a sign flip for each row swap.
        double det = 1;
        for (int i = 0; i < rows; i++)
        {
            // Partial pivoting picks the row, from i downward, with the largest magnitude in
            // column i, which limits rounding error.
            int pivot = i;
            for (int k = i + 1; k < rows; k++)
            {
                if (Math.Abs(m[k, i]) > Math.Abs(m[pivot, i]))
                {
                    pivot = k;
                }
            }
            // If even the best pivot is near zero, the matrix counts as singular and the
            // determinant is reported as 0.
            if (Math.Abs(m[pivot, i]) < 1e-12)
            {
                return FormulaValue.FromNumber(0, FormulaDisplayHint.None);
            }
            if (pivot != i)
            {
                for (int c = 0; c < rows; c++)
                {
                    (m[i, c], m[pivot, c]) = (m[pivot, c], m[i, c]);
                }
                // Swapping two rows negates the determinant. For {{0,1},{1,0}}, column 0 swaps the
                // rows, det becomes -1 and is multiplied by pivot 1; column 1 has pivot 1. The
                // result is -1, matching 0*0 - 1*1.
                det = -det;
            }
            det *= m[i, i];
            for (int r = i + 1; r < rows; r++)
            {
                // Subtracting a multiple of the pivot row zeroes column i below the diagonal and
                // leaves the determinant unchanged. Columns left of i are already zero, so c
                // starts at i.
                double factor = m[r, i] / m[i, i];
                for (int c = i; c < rows; c++)
                {
                    m[r, c] -= factor * m[i, c];
                }
            }
        }
        return FormulaValue.FromNumber(det, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalMInverse(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        FormulaValue[,] arr = FunctionRegistry.ToArray(args[0], ctx);
        int rows = arr.GetLength(0);
        int cols = arr.GetLength(1);
        if (rows != cols)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Builds the augmented matrix [A | I] with twice as many columns. After Gauss-Jordan
        // elimination, the right half holds the inverse.
        double[,] m = new double[rows, 2 * rows];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < rows; c++)
            {
                if (!arr[r, c].TryGetNumber(out m[r, c]))
                {
                    return FormulaValue.FromError(FormulaErrorKind.Value);
                }
                m[r, rows + c] = r == c ? 1 : 0;
            }
        }
        for (int i = 0; i < rows; i++)
        {
            int pivot = i;
            for (int k = i + 1; k < rows; k++)
            {
                if (Math.Abs(m[k, i]) > Math.Abs(m[pivot, i]))
                {
                    pivot = k;
                }
            }
            // A near-zero best pivot means no inverse exists, which gives a Num error.
            if (Math.Abs(m[pivot, i]) < 1e-12)
            {
                return FormulaValue.FromError(FormulaErrorKind.Num);
            }
            if (pivot != i)
            {
                for (int c = 0; c < 2 * rows; c++)
                {
                    (m[i, c], m[pivot, c]) = (m[pivot, c], m[i, c]);
                }
            }
            // Dividing the pivot row by its pivot makes the diagonal entry 1. div is read before
            // the loop because m[i, i] itself changes inside it.
            double div = m[i, i];
            for (int c = 0; c < 2 * rows; c++)
            {
                m[i, c] /= div;
            }
            // Unlike MDETERM, rows above the pivot are cleared as well, so column i becomes a unit
            // column and the left half ends as the identity.
            for (int r = 0; r < rows; r++)
            {
                if (r == i)
                {
                    continue;
                }
                double factor = m[r, i];
                for (int c = 0; c < 2 * rows; c++)
                {
                    m[r, c] -= factor * m[i, c];
                }
            }
        }
        // The right half is read out as the result. For {{2,0},{0,4}}, it ends as
        // {{0.5,0},{0,0.25}}.
        FormulaValue[,] result = new FormulaValue[rows, rows];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < rows; c++)
            {
                result[r, c] = FormulaValue.FromNumber(m[r, rows + c], FormulaDisplayHint.None);
            }
        }
        return FormulaValue.FromArray(result);
    }

    private static FormulaValue EvalMUnit(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out double nRaw))
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // The size is truncated, and anything below 1 gives a Value error.
        int n = (int)nRaw;
        if (n < 1)
        {
            return FormulaValue.FromError(FormulaErrorKind.Value);
        }
        // Fills an n by n identity, so MUNIT(2) is {{1,0},{0,1}}.
        var arr = new FormulaValue[n, n];
        for (int r = 0; r < n; r++)
        {
            for (int c = 0; c < n; c++)
            {
                arr[r, c] = FormulaValue.FromNumber(r == c ? 1 : 0, FormulaDisplayHint.None);
            }
        }
        return FormulaValue.FromArray(arr);
    }
}
