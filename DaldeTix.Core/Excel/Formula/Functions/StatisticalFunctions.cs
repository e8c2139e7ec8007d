/*
 * Implements the statistical spreadsheet functions and registers each one by name with
 * FunctionRegistry, binding several aliases and flag variants to one shared evaluator. Every
 * evaluator takes the raw argument list plus a FormulaContext, resolves its arguments through
 * FunctionRegistry helpers (TryCollectNumbers, FlattenValues, ToArray or ToScalar), and returns a
 * FormulaValue holding either a number, an array or an error kind. Conditional functions walk a
 * criteria range cell by cell with FormulaValue.CheckCriteria. Paired functions share
 * TryExtractPairs, and several evaluators are built by calling others: STDEV from VAR, RSQ from
 * CORREL, QUARTILE from PERCENTILE, and INTERCEPT and FORECAST from SLOPE. The normal-distribution
 * functions rest on three private helpers: a density, a polynomial approximation of the cumulative
 * curve, and a bisection inverse of that curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.Excel.Formula.Functions;

/// <summary>
/// Excel 統計函數集合（AVERAGE / COUNT / MAX / MIN / CORREL 等）。
/// </summary>
public static class StatisticalFunctions
{
    /// <summary>
    /// Binds each function name to its evaluator. Aliases such as MODE and MODE.SNGL share one
    /// delegate, and the lambdas fix a bool that selects the variant: max or min, sample or
    /// population, inclusive or exclusive, average rank or first rank.
    /// </summary>
    public static void RegisterAll()
    {
        FunctionRegistry.Register("AVERAGE", EvalAverage);
        FunctionRegistry.Register("AVERAGEA", EvalAverageA);
        FunctionRegistry.Register("AVERAGEIF", EvalAverageIf);
        FunctionRegistry.Register("AVERAGEIFS", EvalAverageIfs);

        FunctionRegistry.Register("COUNT", EvalCount);
        FunctionRegistry.Register("COUNTA", EvalCountA);
        FunctionRegistry.Register("COUNTBLANK", EvalCountBlank);
        FunctionRegistry.Register("COUNTIF", EvalCountIf);
        FunctionRegistry.Register("COUNTIFS", EvalCountIfs);

        FunctionRegistry.Register("MAX", EvalMax);
        FunctionRegistry.Register("MAXA", EvalMaxA);
        // MAXIFS and MINIFS share EvalMinMaxIfs; the third argument is true for the maximum.
        FunctionRegistry.Register("MAXIFS", (a, c) => EvalMinMaxIfs(a, c, true));
        FunctionRegistry.Register("MIN", EvalMin);
        FunctionRegistry.Register("MINA", EvalMinA);
        FunctionRegistry.Register("MINIFS", (a, c) => EvalMinMaxIfs(a, c, false));

        FunctionRegistry.Register("MEDIAN", EvalMedian);
        FunctionRegistry.Register("MODE", EvalMode);
        FunctionRegistry.Register("MODE.SNGL", EvalMode);
        FunctionRegistry.Register("LARGE", (a, c) => EvalNthExtreme(a, c, true));
        FunctionRegistry.Register("SMALL", (a, c) => EvalNthExtreme(a, c, false));
        // RANK and RANK.EQ pass false, so tied values get the first position. RANK.AVG passes
        // true, so ties get the mean of their positions.
        FunctionRegistry.Register("RANK", (a, c) => EvalRank(a, c, false));
        FunctionRegistry.Register("RANK.EQ", (a, c) => EvalRank(a, c, false));
        FunctionRegistry.Register("RANK.AVG", (a, c) => EvalRank(a, c, true));
        // PERCENTILE and QUARTILE without a suffix take the inclusive interpolation, the same as
        // the .INC names.
        FunctionRegistry.Register("PERCENTILE", (a, c) => EvalPercentile(a, c, true));
        FunctionRegistry.Register("PERCENTILE.INC", (a, c) => EvalPercentile(a, c, true));
        FunctionRegistry.Register("PERCENTILE.EXC", (a, c) => EvalPercentile(a, c, false));
        FunctionRegistry.Register("QUARTILE", (a, c) => EvalQuartile(a, c, true));
        FunctionRegistry.Register("QUARTILE.INC", (a, c) => EvalQuartile(a, c, true));
        FunctionRegistry.Register("QUARTILE.EXC", (a, c) => EvalQuartile(a, c, false));
        FunctionRegistry.Register("PERCENTRANK.INC", EvalPercentRank);

        // The bool passed to EvalStdev and EvalVar is isSample. True divides by n − 1; false
        // divides by n.
        FunctionRegistry.Register("STDEV", (a, c) => EvalStdev(a, c, true));
        FunctionRegistry.Register("STDEV.S", (a, c) => EvalStdev(a, c, true));
        FunctionRegistry.Register("STDEV.P", (a, c) => EvalStdev(a, c, false));
        FunctionRegistry.Register("STDEVP", (a, c) => EvalStdev(a, c, false));
        FunctionRegistry.Register("VAR", (a, c) => EvalVar(a, c, true));
        FunctionRegistry.Register("VAR.S", (a, c) => EvalVar(a, c, true));
        FunctionRegistry.Register("VAR.P", (a, c) => EvalVar(a, c, false));
        FunctionRegistry.Register("VARP", (a, c) => EvalVar(a, c, false));
        FunctionRegistry.Register("AVEDEV", EvalAveDev);
        FunctionRegistry.Register("DEVSQ", EvalDevSq);
        FunctionRegistry.Register("GEOMEAN", EvalGeoMean);
        FunctionRegistry.Register("HARMEAN", EvalHarMean);
        FunctionRegistry.Register("TRIMMEAN", EvalTrimMean);

        FunctionRegistry.Register("CORREL", EvalCorrel);
        FunctionRegistry.Register("PEARSON", EvalCorrel);
        // COVARIANCE.P passes sample = false (divide by n), and COVARIANCE.S passes true (divide
        // by n − 1).
        FunctionRegistry.Register("COVARIANCE.P", (a, c) => EvalCovariance(a, c, false));
        FunctionRegistry.Register("COVARIANCE.S", (a, c) => EvalCovariance(a, c, true));
        FunctionRegistry.Register("SLOPE", EvalSlope);
        FunctionRegistry.Register("INTERCEPT", EvalIntercept);
        FunctionRegistry.Register("RSQ", EvalRsq);
        FunctionRegistry.Register("FORECAST", EvalForecast);
        FunctionRegistry.Register("FORECAST.LINEAR", EvalForecast);
        FunctionRegistry.Register("TREND", EvalTrend);

        FunctionRegistry.Register("FREQUENCY", EvalFrequency);

        FunctionRegistry.Register("NORM.DIST", EvalNormDist);
        FunctionRegistry.Register("NORM.S.DIST", EvalNormSDist);
        FunctionRegistry.Register("NORM.INV", EvalNormInv);
        FunctionRegistry.Register("NORM.S.INV", EvalNormSInv);
        FunctionRegistry.Register("BINOM.DIST", EvalBinomDist);
        FunctionRegistry.Register("POISSON.DIST", EvalPoissonDist);
        FunctionRegistry.Register("EXPON.DIST", EvalExponDist);
        FunctionRegistry.Register("CONFIDENCE.NORM", EvalConfidenceNorm);
        FunctionRegistry.Register("STANDARDIZE", EvalStandardize);
        FunctionRegistry.Register("SKEW", EvalSkew);
        FunctionRegistry.Register("KURT", EvalKurt);
        FunctionRegistry.Register("FISHER", EvalFisher);
        FunctionRegistry.Register("PROB", EvalProb);
    }

    // ------------------------------------------------------------
    // 平均
    // ------------------------------------------------------------
    private static FormulaValue EvalAverage(List<FormulaValue> args, FormulaContext ctx)
    {
        // Any failure reported by the collector is passed straight back. A #VALUE! error is used
        // only when the collector gives no error value of its own.
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        // With no numbers there is nothing to divide by, so the result is #DIV/0! rather than 0.
        if (nums.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(nums.Average());
    }

    /// <summary>
    /// Averages every non-empty value after converting text and booleans to numbers. For example,
    /// 4, TRUE and "x" give (4 + 1 + 0) / 3 ≈ 1.667.
    /// </summary>
    private static FormulaValue EvalAverageA(List<FormulaValue> args, FormulaContext ctx)
    {
        var nums = CollectAllAsNumbers(args, ctx);
        // The list can only be empty if every value was Empty or of a kind CollectAllAsNumbers
        // drops.
        if (nums.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(nums.Average());
    }

    /// <summary>AVERAGEA 遍歷每個儲存格：數值直接加；TEXT 視為 0；BOOL 的 TRUE 為 1 / FALSE 為 0；EMPTY 跳過。</summary>
    private static List<double> CollectAllAsNumbers(List<FormulaValue> args, FormulaContext ctx)
    {
        var result = new List<double>();
        // Ranges and literals are flattened into one sequence, so the position of a value in the
        // argument list does not matter here.
        foreach (var v in FunctionRegistry.FlattenValues(args, ctx))
        {
            switch (v.Kind)
            {
                case FormulaValueKind.Empty: continue;
                case FormulaValueKind.Number: result.Add(v.NumberValue); break;
                case FormulaValueKind.Bool: result.Add(v.BoolValue ? 1 : 0); break;
                case FormulaValueKind.Text: result.Add(0); break; // AVERAGEA 將文本視為 0
                // Any other kind, such as an error value, is silently dropped and does not affect
                // the count.
                default: break;
            }
        }
        return result;
    }

    // ------------------------------------------------------------
    // 計數
    // ------------------------------------------------------------
    private static FormulaValue EvalCount(List<FormulaValue> args, FormulaContext ctx)
    {
        // COUNT 只算數值
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        // The result is the number of values the collector accepted, so whatever it skips is not
        // counted.
        return FormulaValue.FromNumber(nums.Count);
    }

    private static FormulaValue EvalCountA(List<FormulaValue> args, FormulaContext ctx)
    {
        // 非空值
        int count = 0;
        foreach (var v in FunctionRegistry.FlattenValues(args, ctx))
        {
            // Everything that is not Empty counts, including text, booleans and error values.
            if (v.Kind != FormulaValueKind.Empty) count++;
        }
        return FormulaValue.FromNumber(count);
    }

    private static FormulaValue EvalCountBlank(List<FormulaValue> args, FormulaContext ctx)
    {
        // Only the first argument is examined; any further arguments are ignored.
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        int count = 0;
        foreach (var v in FunctionRegistry.FlattenValues([args[0]], ctx))
        {
            // A cell that holds an empty string also counts as blank, not just a truly empty cell.
            if (v.Kind == FormulaValueKind.Empty || (v.Kind == FormulaValueKind.Text && string.IsNullOrEmpty(v.TextValue)))
                count++;
        }
        return FormulaValue.FromNumber(count);
    }

    private static FormulaValue EvalCountIf(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        // The range is turned into a 2-D array and the criterion into a single value, so the
        // criterion is applied unchanged to every cell.
        var range = FunctionRegistry.ToArray(args[0], ctx);
        var criteria = FunctionRegistry.ToScalar(args[1], ctx);
        int count = 0;
        for (int r = 0; r < range.GetLength(0); r++)
            for (int c = 0; c < range.GetLength(1); c++)
                if (FormulaValue.CheckCriteria(range[r, c], criteria)) count++;
        return FormulaValue.FromNumber(count);
    }

    private static FormulaValue EvalCountIfs(List<FormulaValue> args, FormulaContext ctx)
    {
        // Arguments must come as range/criterion pairs, so an odd count or fewer than two
        // arguments gives #VALUE!.
        if (args.Count < 2 || args.Count % 2 != 0) return FormulaValue.FromError(FormulaErrorKind.Value);

        var pairs = new List<(FormulaValue[,] range, FormulaValue criteria)>();
        for (int i = 0; i < args.Count; i += 2)
        {
            pairs.Add((FunctionRegistry.ToArray(args[i], ctx), FunctionRegistry.ToScalar(args[i + 1], ctx)));
        }

        // The first range sets the grid that is scanned. The other ranges are matched to it by row
        // and column offset, not by sheet address.
        var first = pairs[0].range;
        int rows = first.GetLength(0), cols = first.GetLength(1);
        int count = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // A position outside a smaller range fails that pair, so the cell is not counted.
                // For a 3×1 range paired with a 2×1 range, row 2 can never match.
                bool all = pairs.All(p => r < p.range.GetLength(0) && c < p.range.GetLength(1) && FormulaValue.CheckCriteria(p.range[r, c], p.criteria));
                if (all) count++;
            }
        }
        return FormulaValue.FromNumber(count);
    }

    /// <summary>
    /// Averages the numeric cells whose position matches the criterion. The optional third argument
    /// supplies the values; without it, the tested range itself is averaged.
    /// </summary>
    private static FormulaValue EvalAverageIf(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var range = FunctionRegistry.ToArray(args[0], ctx);
        var criteria = FunctionRegistry.ToScalar(args[1], ctx);
        var avgRange = args.Count >= 3 ? FunctionRegistry.ToArray(args[2], ctx) : range;

        double sum = 0;
        int count = 0;
        for (int r = 0; r < range.GetLength(0); r++)
        {
            for (int c = 0; c < range.GetLength(1); c++)
            {
                if (!FormulaValue.CheckCriteria(range[r, c], criteria)) continue;
                // A matching cell with no counterpart in a smaller average range is skipped
                // instead of raising an error.
                if (r >= avgRange.GetLength(0) || c >= avgRange.GetLength(1)) continue;
                var v = avgRange[r, c];
                // Only Number cells are averaged. Text or boolean cells at matching positions do
                // not add to the sum or to the count.
                if (v.Kind != FormulaValueKind.Number) continue;
                sum += v.NumberValue;
                count++;
            }
        }
        if (count == 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(sum / count);
    }

    private static FormulaValue EvalAverageIfs(List<FormulaValue> args, FormulaContext ctx)
    {
        // The layout is average_range followed by range/criterion pairs, so a valid call has an
        // odd count of at least three arguments.
        if (args.Count < 3 || args.Count % 2 == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var avgRange = FunctionRegistry.ToArray(args[0], ctx);
        var pairs = new List<(FormulaValue[,] range, FormulaValue criteria)>();
        // The loop condition i + 1 < args.Count keeps every pair complete; the parity check above
        // already rejects a trailing half pair.
        for (int i = 1; i + 1 < args.Count; i += 2)
            pairs.Add((FunctionRegistry.ToArray(args[i], ctx), FunctionRegistry.ToScalar(args[i + 1], ctx)));

        double sum = 0;
        int count = 0;
        // The scan is sized by the average range. Criteria ranges are compared at the same
        // offsets, and any offset they lack fails the match.
        for (int r = 0; r < avgRange.GetLength(0); r++)
        {
            for (int c = 0; c < avgRange.GetLength(1); c++)
            {
                bool all = pairs.All(p => r < p.range.GetLength(0) && c < p.range.GetLength(1) && FormulaValue.CheckCriteria(p.range[r, c], p.criteria));
                if (!all) continue;
                var v = avgRange[r, c];
                if (v.Kind != FormulaValueKind.Number) continue;
                sum += v.NumberValue;
                count++;
            }
        }
        if (count == 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(sum / count);
    }

    /// <summary>
    /// Shared by MAXIFS and MINIFS. args[0] is the range that supplies the values, and the rest are
    /// range/criterion pairs checked at the same offsets, as in AVERAGEIFS.
    /// </summary>
    private static FormulaValue EvalMinMaxIfs(List<FormulaValue> args, FormulaContext ctx, bool isMax)
    {
        if (args.Count < 3 || args.Count % 2 == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var range = FunctionRegistry.ToArray(args[0], ctx);
        var pairs = new List<(FormulaValue[,] range, FormulaValue criteria)>();
        for (int i = 1; i + 1 < args.Count; i += 2)
            pairs.Add((FunctionRegistry.ToArray(args[i], ctx), FunctionRegistry.ToScalar(args[i + 1], ctx)));

        // Starts as null, so the first matching number is taken as it is, without comparing it
        // against a seeded value.
        double? best = null;
        for (int r = 0; r < range.GetLength(0); r++)
        {
            for (int c = 0; c < range.GetLength(1); c++)
            {
                bool all = pairs.All(p => r < p.range.GetLength(0) && c < p.range.GetLength(1) && FormulaValue.CheckCriteria(p.range[r, c], p.criteria));
                if (!all) continue;
                var v = range[r, c];
                if (v.Kind != FormulaValueKind.Number) continue;
                double x = v.NumberValue;
                best = !best.HasValue ? x : (isMax ? Math.Max(best.Value, x) : Math.Min(best.Value, x));
            }
        }
        // When no cell matches, or no matching cell is numeric, the result is 0 rather than an
        // error.
        return FormulaValue.FromNumber(best ?? 0);
    }

    // ------------------------------------------------------------
    // Max / Min
    // ------------------------------------------------------------
    private static FormulaValue EvalMax(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        // An empty set of numbers gives 0 rather than an error; MIN, MAXA and MINA below do the
        // same.
        if (nums.Count == 0) return FormulaValue.FromNumber(0);
        return FormulaValue.FromNumber(nums.Max());
    }

    private static FormulaValue EvalMaxA(List<FormulaValue> args, FormulaContext ctx)
    {
        // Unlike MAX, text counts as 0 and booleans as 1 or 0. For example, -5 and "x" give a MAXA
        // of 0.
        var nums = CollectAllAsNumbers(args, ctx);
        if (nums.Count == 0) return FormulaValue.FromNumber(0);
        return FormulaValue.FromNumber(nums.Max());
    }

    private static FormulaValue EvalMin(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        if (nums.Count == 0) return FormulaValue.FromNumber(0);
        return FormulaValue.FromNumber(nums.Min());
    }

    private static FormulaValue EvalMinA(List<FormulaValue> args, FormulaContext ctx)
    {
        var nums = CollectAllAsNumbers(args, ctx);
        if (nums.Count == 0) return FormulaValue.FromNumber(0);
        return FormulaValue.FromNumber(nums.Min());
    }

    // ------------------------------------------------------------
    // Median / Mode / Large / Small / Rank
    // ------------------------------------------------------------
    private static FormulaValue EvalMedian(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        // A median of no numbers gives #NUM!, unlike AVERAGE, which gives #DIV/0!.
        if (nums.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        nums.Sort();
        int n = nums.Count;
        // An odd count takes the middle element. An even count averages the two middle ones: for
        // 1, 2, 3, 4, n / 2 = 2, giving (2 + 3) / 2 = 2.5.
        double median = n % 2 == 1 ? nums[n / 2] : (nums[n / 2 - 1] + nums[n / 2]) / 2.0;
        return FormulaValue.FromNumber(median);
    }

    private static FormulaValue EvalMode(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);
        // GroupBy keeps groups in first-seen order and OrderByDescending is stable, so among
        // equally frequent values the one that appears first wins. For 2, 3, 3, 2 the result is 2.
        var group = nums.GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault();
        // An empty input (null group), or a top group of size one (no value repeats), gives #N/A.
        if (group == null || group.Count() <= 1) return FormulaValue.FromError(FormulaErrorKind.NA);
        return FormulaValue.FromNumber(group.Key);
    }

    private static FormulaValue EvalNthExtreme(List<FormulaValue> args, FormulaContext ctx, bool isLarge)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Only the first argument supplies the data. If collection fails, the collector's own err
        // is returned as it is.
        if (!FunctionRegistry.TryCollectNumbers([args[0]], ctx, out var nums, out var err, includeLiterals: true))
            return err;

        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nthD)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // The casting truncates a fractional k toward zero, so 2.9 is treated as 2.
        int nth = (int)nthD;
        // k must be between 1 and the count. This check also sends an empty data set to #NUM!,
        // because no k can be at most zero.
        if (nth < 1 || nth > nums.Count) return FormulaValue.FromError(FormulaErrorKind.Num);

        nums.Sort();
        // For LARGE the ascending sort is reversed so index 0 holds the maximum. For 5, 1, 3,
        // LARGE(...,1) reads 5 and SMALL(...,1) reads 1.
        if (isLarge) nums.Reverse();
        return FormulaValue.FromNumber(nums[nth - 1]);
    }

    private static FormulaValue EvalRank(List<FormulaValue> args, FormulaContext ctx, bool isAvg)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var target)) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.TryCollectNumbers([args[1]], ctx, out var nums, out var err, includeLiterals: true))
            return err;

        bool ascendingOrder = false;
        // Any non-zero third argument means ascending order. A missing or non-numeric order
        // argument keeps the default, descending.
        if (args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var orderD))
            ascendingOrder = orderD != 0;

        nums.Sort();
        if (!ascendingOrder) nums.Reverse();

        // The rank is the zero-based position of the first exact match. A target that is not in
        // the data gives #N/A; no tolerance is applied to the comparison.
        int rank = nums.IndexOf(target);
        if (rank < 0) return FormulaValue.FromError(FormulaErrorKind.NA);
        if (isAvg)
        {
            int firstIdx = rank;
            int lastIdx = nums.LastIndexOf(target);
            // Ties are averaged over their one-based positions. With 9, 7, 7, 3 in descending
            // order, a target of 7 spans indices 1 and 2, giving (2 + 3) / 2 = 2.5, while RANK.EQ
            // gives 2.
            double avgRank = (firstIdx + 1 + lastIdx + 1) / 2.0;
            return FormulaValue.FromNumber(avgRank);
        }
        return FormulaValue.FromNumber(rank + 1);
    }

    private static FormulaValue EvalPercentile(List<FormulaValue> args, FormulaContext ctx, bool inclusive)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.TryCollectNumbers([args[0]], ctx, out var nums, out var err, includeLiterals: true))
            return err;
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var k)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // k must lie in [0, 1] for both variants; the exclusive variant checks its range again
        // further on.
        if (nums.Count == 0 || k < 0 || k > 1) return FormulaValue.FromError(FormulaErrorKind.Num);

        nums.Sort();
        int n = nums.Count;
        if (inclusive)
        {
            // Inclusive interpolates at position k·(n − 1). For five sorted values and k = 0.3,
            // raw = 1.2, so the result is nums[1] + 0.2 × (nums[2] − nums[1]). When raw is whole,
            // lo equals hi and no interpolation happens.
            double raw = k * (n - 1);
            int lo = (int)Math.Floor(raw);
            int hi = (int)Math.Ceiling(raw);
            double val = nums[lo] + (raw - lo) * (nums[hi] - nums[lo]);
            return FormulaValue.FromNumber(val);
        }
        else
        {
            // Exclusive uses position k·(n + 1) − 1, which can fall outside the data. For n = 4
            // and k = 0.5 it is 1.5, between the second and third values. For n = 3 and k = 0.1 it
            // is −0.6, which gives #NUM!.
            double raw = k * (n + 1) - 1;
            if (raw < 0 || raw > n - 1) return FormulaValue.FromError(FormulaErrorKind.Num);
            int lo = (int)Math.Floor(raw);
            int hi = (int)Math.Ceiling(raw);
            double val = nums[lo] + (raw - lo) * (nums[hi] - nums[lo]);
            return FormulaValue.FromNumber(val);
        }
    }

    private static FormulaValue EvalQuartile(List<FormulaValue> args, FormulaContext ctx, bool inclusive)
    {
        // The quart argument is not range-checked here. It is divided by 4 and EvalPercentile
        // rejects any k outside [0, 1], so quart 5 gives #NUM!.
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var quart))
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // A new two-item argument list is built with the original data argument and k = quart / 4.
        // For example, quart 1 becomes the 0.25 percentile.
        var pArgs = new List<FormulaValue> { args[0], FormulaValue.FromNumber(quart / 4.0) };
        return EvalPercentile(pArgs, ctx, inclusive);
    }

    private static FormulaValue EvalPercentRank(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.TryCollectNumbers([args[0]], ctx, out var nums, out var err, includeLiterals: true))
            return err;
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var x)) return FormulaValue.FromError(FormulaErrorKind.Value);

        // At least two numbers are needed because the divisor is count − 1.
        if (nums.Count <= 1) return FormulaValue.FromError(FormulaErrorKind.Num);
        int countLess = nums.Count(v => v < x);
        // Counts the values strictly below x and divides by n − 1; x does not have to appear in
        // the data. For 1, 2, 3, 4, 5 and x = 3, the result is 2 / 4 = 0.5.
        return FormulaValue.FromNumber((double)countLess / (nums.Count - 1));
    }

    // ------------------------------------------------------------
    // STDEV / VAR
    // ------------------------------------------------------------
    private static FormulaValue EvalVar(List<FormulaValue> args, FormulaContext ctx, bool isSample)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err ?? FormulaValue.FromError(FormulaErrorKind.Value);

        // The sample variance divides by n − 1, so it needs two numbers; the population variance
        // needs one. Fewer numbers give #DIV/0!.
        int reqMin = isSample ? 2 : 1;
        if (nums.Count < reqMin) return FormulaValue.FromError(FormulaErrorKind.Div0);

        double avg = nums.Average();
        double ss = nums.Sum(v => (v - avg) * (v - avg));
        // For 2, 4, 6 the mean is 4 and the squared deviations sum to 8, so the sample variance is
        // 4 and the population variance is 8 / 3.
        double variance = isSample ? ss / (nums.Count - 1) : ss / nums.Count;
        return FormulaValue.FromNumber(variance);
    }

    private static FormulaValue EvalStdev(List<FormulaValue> args, FormulaContext ctx, bool isSample)
    {
        var v = EvalVar(args, ctx, isSample);
        // Any error from the variance step, such as #DIV/0! for too few numbers, is passed through
        // unchanged.
        if (v.Kind != FormulaValueKind.Number) return v;
        return FormulaValue.FromNumber(Math.Sqrt(v.NumberValue));
    }

    private static FormulaValue EvalAveDev(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err;
        if (nums.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        double avg = nums.Average();
        // The mean absolute deviation. For 1, 2, 6 the mean is 3 and the deviations 2, 1, 3
        // average to 2.
        return FormulaValue.FromNumber(nums.Average(v => Math.Abs(v - avg)));
    }

    private static FormulaValue EvalDevSq(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err;
        if (nums.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        double avg = nums.Average();
        // Unlike VAR, the sum of squared deviations is returned undivided, so a single number
        // gives 0.
        return FormulaValue.FromNumber(nums.Sum(v => (v - avg) * (v - avg)));
    }

    private static FormulaValue EvalGeoMean(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err;
        // Any zero or negative value gives #NUM!, because the logarithm below is defined only for
        // positive numbers.
        if (nums.Count == 0 || nums.Any(v => v <= 0)) return FormulaValue.FromError(FormulaErrorKind.Num);
        // Averaging logs and then exponentiating avoids overflowing a long product. For 2 and 8
        // the log mean is ln 4, so the result is 4.
        double logSum = nums.Average(Math.Log);
        return FormulaValue.FromNumber(Math.Exp(logSum));
    }

    private static FormulaValue EvalHarMean(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true))
            return err;
        if (nums.Count == 0 || nums.Any(v => v <= 0)) return FormulaValue.FromError(FormulaErrorKind.Num);
        // The count divided by the sum of reciprocals. For 1 and 4 that is 2 / 1.25 = 1.6.
        double sum = nums.Sum(v => 1.0 / v);
        return FormulaValue.FromNumber(nums.Count / sum);
    }

    private static FormulaValue EvalTrimMean(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.TryCollectNumbers([args[0]], ctx, out var nums, out var err, includeLiterals: true))
            return err;

        // A non-numeric percent gives #NUM! here, not #VALUE!.
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var percent)) return FormulaValue.FromError(FormulaErrorKind.Num);
        if (percent < 0 || percent >= 1) return FormulaValue.FromError(FormulaErrorKind.Num);

        nums.Sort();
        // Drops floor(n·percent / 2) values from each end. For 10 values and percent 0.2 that is
        // one value per end, leaving 8; with 5 values and percent 0.3 it rounds down to none.
        int drop = (int)Math.Floor(nums.Count * percent / 2.0);
        var trimmed = nums.Skip(drop).Take(nums.Count - 2 * drop).ToList();
        if (trimmed.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        return FormulaValue.FromNumber(trimmed.Average());
    }

    // ------------------------------------------------------------
    // CORREL / COVARIANCE / SLOPE / INTERCEPT
    // ------------------------------------------------------------

    /// <summary>CORREL 等函數應基於相同維度逐對比照；這裡用 FlattenValues 後按相同長度截取。</summary>
    private static bool TryExtractPairs(FormulaValue a, FormulaValue b, FormulaContext ctx, out List<(double x, double y)> pairs)
    {
        pairs = [];
        // Both arguments are flattened separately, so values are matched by their position in
        // row-major order rather than by cell address.
        var xs = FunctionRegistry.FlattenValues([a], ctx).ToList();
        var ys = FunctionRegistry.FlattenValues([b], ctx).ToList();
        // The longer list is cut to the shorter length, and any position where either side is not
        // a Number is dropped. For x = 1, "a", 3 and y = 2, 4, 6, 8 the pairs are (1, 2) and (3,
        // 6).
        int len = Math.Min(xs.Count, ys.Count);
        for (int i = 0; i < len; i++)
        {
            if (xs[i].Kind == FormulaValueKind.Number && ys[i].Kind == FormulaValueKind.Number)
                pairs.Add((xs[i].NumberValue, ys[i].NumberValue));
        }
        return pairs.Count > 0;
    }

    private static FormulaValue EvalCorrel(List<FormulaValue> args, FormulaContext ctx)
    {
        // Fewer than two arguments, or no usable pairs, gives #DIV/0! rather than #VALUE!.
        if (args.Count < 2 || !TryExtractPairs(args[0], args[1], ctx, out var pairs))
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        double mx = pairs.Average(p => p.x);
        double my = pairs.Average(p => p.y);
        double cov = pairs.Sum(p => (p.x - mx) * (p.y - my));
        double vx = pairs.Sum(p => (p.x - mx) * (p.x - mx));
        double vy = pairs.Sum(p => (p.y - my) * (p.y - my));
        // Pearson correlation: covariance over the square root of the product of the two sums of
        // squares. If either series is constant its sum is 0, and the near-zero test below returns
        // #DIV/0!.
        double denom = Math.Sqrt(vx * vy);
        if (Math.Abs(denom) < 1e-15) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(cov / denom);
    }

    private static FormulaValue EvalCovariance(List<FormulaValue> args, FormulaContext ctx, bool sample)
    {
        if (args.Count < 2 || !TryExtractPairs(args[0], args[1], ctx, out var pairs))
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        int n = pairs.Count;
        // The sample form divides by n − 1, so a single pair gives a divisor of 0 and #DIV/0!.
        int denom = sample ? n - 1 : n;
        if (denom <= 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        double mx = pairs.Average(p => p.x);
        double my = pairs.Average(p => p.y);
        double cov = pairs.Sum(p => (p.x - mx) * (p.y - my));
        return FormulaValue.FromNumber(cov / denom);
    }

    private static FormulaValue EvalSlope(List<FormulaValue> args, FormulaContext ctx)
    {
        // SLOPE(known_ys, known_xs)
        if (args.Count < 2 || !TryExtractPairs(args[1], args[0], ctx, out var pairs))
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        // The arguments are swapped when passed to TryExtractPairs, so p.x comes from known_xs
        // (args[1]) and p.y from known_ys (args[0]).
        double mx = pairs.Average(p => p.x);
        double my = pairs.Average(p => p.y);
        double num = pairs.Sum(p => (p.x - mx) * (p.y - my));
        double den = pairs.Sum(p => (p.x - mx) * (p.x - mx));
        // For xs 1, 2, 3 and ys 2, 4, 6, the means are 2 and 4, num = 2 + 0 + 2 = 4 and den = 2,
        // so the slope is 2. Identical xs make den 0 and give #DIV/0!.
        if (Math.Abs(den) < 1e-15) return FormulaValue.FromError(FormulaErrorKind.Div0);
        return FormulaValue.FromNumber(num / den);
    }

    private static FormulaValue EvalIntercept(List<FormulaValue> args, FormulaContext ctx)
    {
        // Pairs are extracted here only for the means; the slope itself is recomputed by EvalSlope
        // from the same argument order.
        if (args.Count < 2 || !TryExtractPairs(args[1], args[0], ctx, out var pairs))
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        var slopeV = EvalSlope(args, ctx);
        if (slopeV.Kind != FormulaValueKind.Number) return slopeV;
        double mx = pairs.Average(p => p.x);
        double my = pairs.Average(p => p.y);
        // The line passes through the point (mean x, mean y). With the slope example above, 4 − 2
        // × 2 = 0.
        return FormulaValue.FromNumber(my - slopeV.NumberValue * mx);
    }

    private static FormulaValue EvalRsq(List<FormulaValue> args, FormulaContext ctx)
    {
        var corr = EvalCorrel(args, ctx);
        if (corr.Kind != FormulaValueKind.Number) return corr;
        // The square of the Pearson correlation, so any error from EvalCorrel is passed through
        // before squaring.
        return FormulaValue.FromNumber(corr.NumberValue * corr.NumberValue);
    }

    private static FormulaValue EvalForecast(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var x0))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // args[1] and args[2] keep SLOPE's order (known_ys, known_xs), so both helpers read them
        // the same way.
        var slopeArgs = new List<FormulaValue> { args[1], args[2] };
        var slopeRes = EvalSlope(slopeArgs, ctx);
        var interceptRes = EvalIntercept(slopeArgs, ctx);
        if (slopeRes.Kind != FormulaValueKind.Number || interceptRes.Kind != FormulaValueKind.Number) return slopeRes;
        // With the slope and intercept examples above and x0 = 4, the forecast is 0 + 2 × 4 = 8.
        return FormulaValue.FromNumber(interceptRes.NumberValue + slopeRes.NumberValue * x0);
    }

    private static FormulaValue EvalTrend(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Only numeric values are kept, and non-numbers are removed from each list separately, so
        // the two lists are paired by their order after filtering.
        var knownY = FunctionRegistry.FlattenValues([args[0]], ctx).Where(v => v.Kind == FormulaValueKind.Number).Select(v => v.NumberValue).ToList();
        if (knownY.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);

        var knownX = args.Count >= 2 && !args[1].IsOmitted
            ? FunctionRegistry.FlattenValues([args[1]], ctx).Where(v => v.Kind == FormulaValueKind.Number).Select(v => v.NumberValue).ToList()
            : Enumerable.Range(1, knownY.Count).Select(i => (double)i).ToList();

        FormulaValue[,]? newX = args.Count >= 3 && !args[2].IsOmitted
            ? FunctionRegistry.ToArray(args[2], ctx)
            : null;
        // Lists of unequal length are paired only up to the shorter one.
        int nn = Math.Min(knownX.Count, knownY.Count);
        if (nn == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        double mx = knownX.Take(nn).Average();
        double my = knownY.Take(nn).Average();
        double num = 0, den = 0;
        for (int i = 0; i < nn; i++)
        {
            num += (knownX[i] - mx) * (knownY[i] - my);
            den += (knownX[i] - mx) * (knownX[i] - mx);
        }
        // Unlike SLOPE, a constant x set gives slope 0 instead of an error, so every result equals
        // the mean of y.
        double slope = Math.Abs(den) < 1e-15 ? 0 : num / den;
        double intercept = my - slope * mx;

        // Without new_xs the fitted values at the known xs are returned as an nn×1 column.
        if (newX == null)
        {
            var output = new FormulaValue[nn, 1];
            for (int i = 0; i < nn; i++) output[i, 0] = FormulaValue.FromNumber(intercept + slope * knownX[i]);
            return FormulaValue.FromArray(output);
        }
        var res = new FormulaValue[newX.GetLength(0), newX.GetLength(1)];
        for (int r = 0; r < newX.GetLength(0); r++)
            for (int c = 0; c < newX.GetLength(1); c++)
                res[r, c] = newX[r, c].TryGetNumber(out var x0) ? FormulaValue.FromNumber(intercept + slope * x0) : FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromArray(res);
    }

    private static FormulaValue EvalFrequency(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Success flags and errors from collection are discarded; only the number lists are used.
        FunctionRegistry.TryCollectNumbers([args[0]], ctx, out var data, out var _, includeLiterals: true);
        FunctionRegistry.TryCollectNumbers([args[1]], ctx, out var bins, out var _, includeLiterals: true);
        var sortedBins = bins.OrderBy(b => b).ToList();
        // There is one bucket per bin plus a final overflow bucket for values above the largest
        // bin.
        var counts = new int[sortedBins.Count + 1];
        foreach (var d in data)
        {
            // Each value goes to the first sorted bin it does not exceed. For bins 3 and 1 sorted
            // to 1 and 3, a value of 2 lands in bucket 1 and a value of 5 lands in the overflow
            // bucket 2.
            int idx = sortedBins.FindIndex(b => d <= b);
            if (idx < 0) counts[sortedBins.Count]++;
            else counts[idx]++;
        }
        var res = new FormulaValue[counts.Length, 1];
        for (int i = 0; i < counts.Length; i++) res[i, 0] = FormulaValue.FromNumber(counts[i]);
        return FormulaValue.FromArray(res);
    }

    // standard normal helpers
    private static double StandardNormalPdf(double z) =>
        Math.Exp(-0.5 * z * z) / Math.Sqrt(2 * Math.PI);

    /// <summary>
    /// A polynomial approximation in t, computed for |z| and reflected with 1 − f for negative z,
    /// so the result is symmetric about 0.5.
    /// </summary>
    private static double StandardNormalCdf(double z)
    {
        double t = 1.0 / (1.0 + 0.2316419 * Math.Abs(z));
        double d = 0.3989422804014327 * Math.Exp(-z * z / 2);
        double f = 1 - d * t * (0.31938153 + t * (-0.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
        return z >= 0 ? f : 1 - f;
    }

    // inverse normal
    private static double StandardNormalInv(double p)
    {
        // solve for z such that standardNormalCdf(z) == p
        // simple bisection search
        double lo = -10, hi = 10;
        // Each of the 80 steps halves the starting interval of width 20, leaving a gap far below
        // double precision. Probabilities whose z lies beyond ±10 are clamped near those bounds.
        for (int i = 0; i < 80; i++)
        {
            double mid = (lo + hi) / 2;
            // The cumulative curve rises with z, so a value below p means the root lies to the
            // right.
            if (StandardNormalCdf(mid) < p) lo = mid;
            else hi = mid;
        }
        return (lo + hi) / 2;
    }

    private static FormulaValue EvalNormDist(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var x)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var mean)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var std)
            || !FunctionRegistry.ToScalar(args[3], ctx).TryGetBool(out var cumulative))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        if (std <= 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        double z = (x - mean) / std;
        // The density is computed for the standardised z and divided by std so it applies to the
        // original scale; the cumulative value needs no rescaling.
        return FormulaValue.FromNumber(cumulative ? StandardNormalCdf(z) : StandardNormalPdf(z) / std);
    }

    private static FormulaValue EvalNormSDist(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var z))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // A missing second argument means cumulative. A present one that does not read as a bool,
        // or reads as false, selects the density.
        bool cumulative = args.Count < 2 || FunctionRegistry.ToScalar(args[1], ctx).TryGetBool(out var c) && c;
        return FormulaValue.FromNumber(cumulative ? StandardNormalCdf(z) : StandardNormalPdf(z));
    }

    private static FormulaValue EvalNormInv(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var p)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var mean)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var std))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // p must lie strictly between 0 and 1, and std must be positive; otherwise the result is
        // #NUM!.
        if (p <= 0 || p >= 1 || std <= 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        // Maps the standard normal quantile back to the given distribution: mean + std·z.
        return FormulaValue.FromNumber(mean + std * StandardNormalInv(p));
    }

    private static FormulaValue EvalNormSInv(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var p))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        if (p <= 0 || p >= 1) return FormulaValue.FromError(FormulaErrorKind.Num);
        return FormulaValue.FromNumber(StandardNormalInv(p));
    }

    private static FormulaValue EvalBinomDist(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var kD)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nD)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var p)
            || !FunctionRegistry.ToScalar(args[3], ctx).TryGetBool(out var cumulative))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // k and n are truncated toward zero before they are validated.
        int k = (int)kD, n = (int)nD;
        if (k < 0 || k > n || p < 0 || p > 1) return FormulaValue.FromError(FormulaErrorKind.Num);
        // A local function that captures n and p. Each term multiplies the coefficient from
        // MathTrigFunctions.Binomial by p^i·(1 − p)^(n − i).
        double Pmf(int i) => MathTrigFunctions.Binomial(n, i) * Math.Pow(p, i) * Math.Pow(1 - p, n - i);
        if (!cumulative) return FormulaValue.FromNumber(Pmf(k));
        double sum = 0;
        // The cumulative form sums the terms from i = 0 up to and including k.
        for (int i = 0; i <= k; i++) sum += Pmf(i);
        return FormulaValue.FromNumber(sum);
    }

    private static FormulaValue EvalPoissonDist(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var xD)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var mean)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetBool(out var cumulative))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        int x = (int)xD;
        if (x < 0 || mean < 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        // Fact builds k! as a double by repeated multiplication, returning 1 for k of 0 or 1.
        double Fact(int k) { double r = 1; for (int i = 2; i <= k; i++) r *= i; return r; }
        // For mean 1 and x = 2 the terms are e⁻¹·1/1, e⁻¹·1/1 and e⁻¹·1/2, and the cumulative sum
        // is 2.5·e⁻¹ ≈ 0.920.
        double Pmf(int k) => Math.Exp(-mean) * Math.Pow(mean, k) / Fact(k);
        if (!cumulative) return FormulaValue.FromNumber(Pmf(x));
        double sum = 0;
        for (int i = 0; i <= x; i++) sum += Pmf(i);
        return FormulaValue.FromNumber(sum);
    }

    private static FormulaValue EvalExponDist(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var x)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var lam)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetBool(out var cumulative))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        if (x < 0 || lam <= 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        // The cumulative form is 1 − e^(−λx) and the density is λe^(−λx). For λ = 1 and x = 0 they
        // give 0 and 1.
        return FormulaValue.FromNumber(cumulative ? 1 - Math.Exp(-lam * x) : lam * Math.Exp(-lam * x));
    }

    private static FormulaValue EvalConfidenceNorm(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var alpha)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var std)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var size))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        if (alpha <= 0 || alpha >= 1 || std <= 0 || size < 1) return FormulaValue.FromError(FormulaErrorKind.Num);
        // Takes the two-sided quantile 1 − alpha/2 and scales it by the standard error std /
        // √size. For alpha 0.05 this is the 0.975 quantile times std / √size.
        return FormulaValue.FromNumber(StandardNormalInv(1 - alpha / 2) * std / Math.Sqrt(size));
    }

    private static FormulaValue EvalStandardize(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var x)
            || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var mean)
            || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var std))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        if (std <= 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        return FormulaValue.FromNumber((x - mean) / std);
    }

    private static FormulaValue EvalSkew(List<FormulaValue> args, FormulaContext ctx)
    {
        // Too few numbers, and any collection failure, both return #DIV/0! here; the collector's
        // own error is not used.
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true) || nums.Count < 3)
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        int n = nums.Count;
        double mean = nums.Average();
        double sd = Math.Sqrt(nums.Sum(x => (x - mean) * (x - mean)) / (n - 1));
        if (sd == 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        double s = nums.Sum(x => Math.Pow((x - mean) / sd, 3));
        // The deviations use the sample standard deviation, and their cubes are summed and scaled
        // by n / ((n − 1)(n − 2)). Symmetric data such as 1, 2, 3 gives 0.
        return FormulaValue.FromNumber(n / ((double)(n - 1) * (n - 2)) * s);
    }

    private static FormulaValue EvalKurt(List<FormulaValue> args, FormulaContext ctx)
    {
        if (!FunctionRegistry.TryCollectNumbers(args, ctx, out var nums, out var err, includeLiterals: true) || nums.Count < 4)
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        int n = nums.Count;
        double mean = nums.Average();
        double sd = Math.Sqrt(nums.Sum(x => (x - mean) * (x - mean)) / (n - 1));
        if (sd == 0) return FormulaValue.FromError(FormulaErrorKind.Div0);
        double s = nums.Sum(x => Math.Pow((x - mean) / sd, 4));
        // The fourth powers of the standardised deviations are scaled by n(n + 1) / ((n − 1)(n −
        // 2)(n − 3)). The adjustment term below is then subtracted, so it needs at least four
        // numbers.
        double val = (double)n * (n + 1) / ((double)(n - 1) * (n - 2) * (n - 3)) * s;
        double adj = 3.0 * (n - 1) * (n - 1) / ((double)(n - 2) * (n - 3));
        return FormulaValue.FromNumber(val - adj);
    }

    private static FormulaValue EvalFisher(List<FormulaValue> args, FormulaContext ctx)
    {
        // x must lie strictly inside (−1, 1), because the logarithm argument below goes to zero or
        // infinity at the ends; a missing or non-numeric x also gives #NUM!.
        if (args.Count == 0 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var x) || x <= -1 || x >= 1)
            return FormulaValue.FromError(FormulaErrorKind.Num);
        // For x = 0.5 the result is 0.5·ln 3 ≈ 0.549.
        return FormulaValue.FromNumber(0.5 * Math.Log((1 + x) / (1 - x)));
    }

    private static FormulaValue EvalProb(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        List<(double x, double prob)> pairs;
        // The values and their probabilities are paired by flattened position, and the tuple is
        // read with the names (x, prob). Positions where either side is not numeric are dropped.
        if (!TryExtractPairs(args[0], args[1], ctx, out pairs)) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var lo)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Without an upper limit, hi equals lo, so only values exactly equal to the lower limit
        // are summed.
        double hi = args.Count >= 4 && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var h) ? h : lo;
        // The limits are inclusive at both ends. A lower limit above the upper one selects nothing
        // and gives 0.
        double total = pairs.Where(p => p.x >= lo && p.x <= hi).Sum(p => p.prob);
        return FormulaValue.FromNumber(total);
    }
}
