/*
 * Registers spreadsheet-style financial, database and engineering functions with FunctionRegistry,
 * and implements each as a handler that takes the argument list and a FormulaContext and returns a
 * FormulaValue. Nothing here is registered until RegisterAll is called. Financial handlers turn
 * arguments into scalar numbers and default the optional ones. They then use closed-form annuity
 * formulas or Newton iteration, and several share ComputePmt and ComputeIpmt. Every database
 * function goes through EvalDbFunc, which filters rows with a criteria table and hands aggregation
 * to an already registered function through InvokeByName. Engineering handlers cover radix
 * conversion, bit operations, unit conversion, an error-function approximation, and complex
 * numbers read from text and written back by one shared parser and formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DaldeTix.Core.Excel.Formula;

namespace DaldeTix.Core.Excel.Formula.Functions;

public static class FinancialDatabaseEngFunctions
{
    /// <summary>
    /// Each family lambda binds a selector (an operation name, a base pair, a mode number, a shift
    /// direction or an operator char), so one handler serves several spreadsheet names.
    /// </summary>
    public static void RegisterAll()
    {
        // --- Financial ---
        FunctionRegistry.Register("PMT", EvalPmt);
        FunctionRegistry.Register("PPMT", EvalPpmt);
        FunctionRegistry.Register("IPMT", EvalIpmt);
        FunctionRegistry.Register("FV", EvalFv);
        FunctionRegistry.Register("PV", EvalPv);
        FunctionRegistry.Register("NPER", EvalNper);
        FunctionRegistry.Register("RATE", EvalRate);
        FunctionRegistry.Register("NPV", EvalNpv);
        FunctionRegistry.Register("XNPV", EvalXnpv);
        FunctionRegistry.Register("IRR", EvalIrr);
        FunctionRegistry.Register("XIRR", EvalXirr);
        FunctionRegistry.Register("MIRR", EvalMirr);
        FunctionRegistry.Register("SLN", EvalSln);
        FunctionRegistry.Register("SYD", EvalSyd);
        FunctionRegistry.Register("DB", EvalDb);
        FunctionRegistry.Register("DDB", EvalDdb);
        FunctionRegistry.Register("EFFECT", EvalEffect);
        FunctionRegistry.Register("NOMINAL", EvalNominal);
        FunctionRegistry.Register("CUMIPMT", EvalCumIpmt);
        FunctionRegistry.Register("CUMPRINC", EvalCumPrinc);
        FunctionRegistry.Register("PDURATION", EvalPDuration);
        FunctionRegistry.Register("RRI", EvalRri);

        // --- Database (D*) ---
        FunctionRegistry.Register("DSUM", (a, c) => EvalDbFunc(a, c, "SUM"));
        FunctionRegistry.Register("DAVERAGE", (a, c) => EvalDbFunc(a, c, "AVERAGE"));
        FunctionRegistry.Register("DCOUNT", (a, c) => EvalDbFunc(a, c, "COUNT"));
        FunctionRegistry.Register("DCOUNTA", (a, c) => EvalDbFunc(a, c, "COUNTA"));
        FunctionRegistry.Register("DMAX", (a, c) => EvalDbFunc(a, c, "MAX"));
        FunctionRegistry.Register("DMIN", (a, c) => EvalDbFunc(a, c, "MIN"));
        FunctionRegistry.Register("DGET", (a, c) => EvalDbFunc(a, c, "GET"));
        FunctionRegistry.Register("DPRODUCT", (a, c) => EvalDbFunc(a, c, "PRODUCT"));
        FunctionRegistry.Register("DSTDEV", (a, c) => EvalDbFunc(a, c, "STDEV"));
        FunctionRegistry.Register("DSTDEVP", (a, c) => EvalDbFunc(a, c, "STDEVP"));
        FunctionRegistry.Register("DVAR", (a, c) => EvalDbFunc(a, c, "VAR"));
        FunctionRegistry.Register("DVARP", (a, c) => EvalDbFunc(a, c, "VARP"));

        // --- Engineering ---
        FunctionRegistry.Register("BIN2DEC", (a, c) => ConvertRadix(a, c, 2, 10));
        FunctionRegistry.Register("BIN2HEX", (a, c) => ConvertRadix(a, c, 2, 16));
        FunctionRegistry.Register("BIN2OCT", (a, c) => ConvertRadix(a, c, 2, 8));
        FunctionRegistry.Register("DEC2BIN", (a, c) => ConvertRadix(a, c, 10, 2));
        FunctionRegistry.Register("DEC2HEX", (a, c) => ConvertRadix(a, c, 10, 16));
        FunctionRegistry.Register("DEC2OCT", (a, c) => ConvertRadix(a, c, 10, 8));
        FunctionRegistry.Register("HEX2BIN", (a, c) => ConvertRadix(a, c, 16, 2));
        FunctionRegistry.Register("HEX2DEC", (a, c) => ConvertRadix(a, c, 16, 10));
        FunctionRegistry.Register("HEX2OCT", (a, c) => ConvertRadix(a, c, 16, 8));
        FunctionRegistry.Register("OCT2BIN", (a, c) => ConvertRadix(a, c, 8, 2));
        FunctionRegistry.Register("OCT2DEC", (a, c) => ConvertRadix(a, c, 8, 10));
        FunctionRegistry.Register("OCT2HEX", (a, c) => ConvertRadix(a, c, 8, 16));
        // Mode 0 selects AND, 1 selects OR, and any other mode XOR inside EvalBitOp.
        FunctionRegistry.Register("BITAND", (a, c) => EvalBitOp(a, c, 0));
        FunctionRegistry.Register("BITOR", (a, c) => EvalBitOp(a, c, 1));
        FunctionRegistry.Register("BITXOR", (a, c) => EvalBitOp(a, c, 2));
        // true shifts left and false shifts right. A negative shift count reverses the direction
        // inside EvalBitShift.
        FunctionRegistry.Register("BITLSHIFT", (a, c) => EvalBitShift(a, c, true));
        FunctionRegistry.Register("BITRSHIFT", (a, c) => EvalBitShift(a, c, false));
        FunctionRegistry.Register("CONVERT", EvalConvert);
        FunctionRegistry.Register("DELTA", EvalDelta);
        FunctionRegistry.Register("GESTEP", EvalGeStep);
        FunctionRegistry.Register("ERF", EvalErf);
        FunctionRegistry.Register("ERFC", EvalErfc);
        FunctionRegistry.Register("COMPLEX", EvalComplex);
        FunctionRegistry.Register("IMABS", EvalImAbs);
        FunctionRegistry.Register("IMAGINARY", EvalImaginary);
        FunctionRegistry.Register("IMREAL", EvalImReal);
        // The char picks the complex operator, and '/' is also the fallback arm of the switch in
        // EvalImArith.
        FunctionRegistry.Register("IMSUM", (a, c) => EvalImArith(a, c, '+'));
        FunctionRegistry.Register("IMSUB", (a, c) => EvalImArith(a, c, '-'));
        FunctionRegistry.Register("IMPRODUCT", (a, c) => EvalImArith(a, c, '*'));
        FunctionRegistry.Register("IMDIV", (a, c) => EvalImArith(a, c, '/'));
    }

    // === Financial ===
    private static double ComputePmt(double rate, double nper, double pv, double fv, int type)
    {
        // At a zero rate the annuity formula would divide by pvif - 1 = 0, so the payment is just
        // the total to be repaid spread evenly, e.g. pv 1000 over 10 periods gives -100.
        if (Math.Abs(rate) < 1e-12) return -(pv + fv) / nper;
        var pvif = Math.Pow(1 + rate, nper);
        // Payments are negative when pv is positive (cash paid out). For example, rate 0.1, nper
        // 2, pv 100 gives pvif 1.21 and pmt = 0.1 / 0.21 * -121 = -57.619.
        var pmt = (rate / (pvif - 1)) * -(pv * pvif + fv);
        // Type 1 means payment at the start of each period, so each payment earns one extra period
        // of interest and is smaller by a factor 1 + rate (-57.619 becomes -52.381).
        if (type == 1) pmt /= (1 + rate);
        return pmt;
    }

    private static FormulaValue EvalPmt(List<FormulaValue> args, FormulaContext ctx)
    {
        // rate, nper and pv are required, and any of them failing to become a number yields
        // #VALUE!.
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pv))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // A missing, omitted or non-numeric fv counts as 0, and type is truncated to an int where
        // any value other than 1 acts as end-of-period.
        var fv = args.Count >= 4 && !args[3].IsOmitted && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var f) ? f : 0;
        var type = args.Count >= 5 && !args[4].IsOmitted && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var t) ? (int)t : 0;
        // nper 0 is rejected here because the zero-rate branch of ComputePmt divides by nper.
        return nper == 0 ? FormulaValue.FromError(FormulaErrorKind.Num) : FormulaValue.FromNumber(ComputePmt(rate, nper, pv, fv, type));
    }

    /// <summary>
    /// Returns the interest part of payment number per. It does this by projecting the balance
    /// after per - 1 payments and multiplying it by the rate, with the sign flipped so interest has
    /// the payment's sign.
    /// </summary>
    private static double ComputeIpmt(double rate, int per, double nper, double pv, double fv, int type)
    {
        var pmt = ComputePmt(rate, nper, pv, fv, type);
        // With start-of-period payments the first payment is made before any interest accrues, so
        // its interest part is zero.
        if (per == 1 && type == 1) return 0;
        // A zero rate accrues no interest, and returning here also avoids the division by rate
        // below.
        if (Math.Abs(rate) < 1e-12) return 0;
        var fvp = Math.Pow(1 + rate, per - 1);
        // For example, rate 0.1, nper 2, pv 100, type 0: at per 1, fvp is 1, so the result is -100
        // * 0.1 = -10. At per 2, fvp is 1.1 and the balance is 110 - 57.619 = 52.381, so the
        // interest is -5.238.
        return -(pv * fvp + (pmt * (type == 1 ? (1 + rate) : 1)) * (fvp - 1) / rate) * rate / (type == 1 ? 1 + rate : 1);
    }

    private static FormulaValue EvalIpmt(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var per) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var pv))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var fv = args.Count >= 5 && !args[4].IsOmitted && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var f) ? f : 0;
        var type = args.Count >= 6 && !args[5].IsOmitted && FunctionRegistry.ToScalar(args[5], ctx).TryGetNumber(out var t) ? (int)t : 0;
        // per is truncated to an int before use, so 2.7 is treated as period 2.
        return FormulaValue.FromNumber(ComputeIpmt(rate, (int)per, nper, pv, fv, type));
    }

    private static FormulaValue EvalPpmt(List<FormulaValue> args, FormulaContext ctx)
    {
        // Drops per (args[1]) so the positions match EvalPmt's rate, nper, pv, fv, type. Missing
        // optional arguments are filled with a numeric 0, which equals EvalPmt's own defaults.
        var pmt = EvalPmt(new List<FormulaValue> { args[0], args[2], args[3], args.Count >= 5 ? args[4] : FormulaValue.FromNumber(0), args.Count >= 6 ? args[5] : FormulaValue.FromNumber(0) }, ctx);
        var ipmt = EvalIpmt(args, ctx);
        // Any non-number from either call, including #NUM! for nper 0, is reported as #VALUE!.
        // Otherwise principal is the payment minus its interest, e.g. -57.619 - (-10) = -47.619 in
        // period 1.
        if (pmt.Kind != FormulaValueKind.Number || ipmt.Kind != FormulaValueKind.Number) return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromNumber(pmt.NumberValue - ipmt.NumberValue);
    }

    private static FormulaValue EvalFv(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pmt))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var pv = args.Count >= 4 && !args[3].IsOmitted && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var p) ? p : 0;
        var type = args.Count >= 5 && !args[4].IsOmitted && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var t) ? (int)t : 0;
        // At a zero rate there is no compounding, so the future value is minus the sum of pv and
        // all payments.
        if (Math.Abs(rate) < 1e-12) return FormulaValue.FromNumber(-(pv + pmt * nper));
        var pvi = Math.Pow(1 + rate, nper);
        // For example, rate 0.1, nper 2, pmt -100, pv 0 gives -(-100 * 0.21 / 0.1) = 210. With
        // type 1, the factor 1 + rate * type raises it to 231.
        return FormulaValue.FromNumber(-(pv * pvi + pmt * (1 + rate * type) * (pvi - 1) / rate));
    }

    private static FormulaValue EvalPv(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pmt))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var fv = args.Count >= 4 && !args[3].IsOmitted && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var f) ? f : 0;
        var type = args.Count >= 5 && !args[4].IsOmitted && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var t) ? (int)t : 0;
        // The zero-rate case again avoids dividing by rate. Note that fv here stands where pv
        // stands in EvalFv.
        if (Math.Abs(rate) < 1e-12) return FormulaValue.FromNumber(-(fv + pmt * nper));
        var pvi = Math.Pow(1 + rate, nper);
        // Solves the FV identity for pv by dividing by (1 + rate)^nper. For example, rate 0.1,
        // nper 2, pmt -100 gives 210 / 1.21 = 173.55.
        return FormulaValue.FromNumber(-(fv + pmt * (1 + rate * type) * (pvi - 1) / rate) / pvi);
    }

    private static FormulaValue EvalNper(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var pmt) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pv))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var fv = args.Count >= 4 && !args[3].IsOmitted && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var f) ? f : 0;
        var type = args.Count >= 5 && !args[4].IsOmitted && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var t) ? (int)t : 0;
        // Without interest the number of periods is simply the total owed divided by the payment.
        if (Math.Abs(rate) < 1e-12) return FormulaValue.FromNumber(-(pv + fv) / pmt);
        var num = pmt * (1 + rate * type) - fv * rate;
        var den = pmt * (1 + rate * type) + pv * rate;
        // Solves the annuity identity as ln(num / den) / ln(1 + rate). For rate 0.1, pmt -57.619,
        // pv 100 the ratio is -57.619 / -47.619 = 1.21, giving 2 periods. A ratio of zero or less
        // has no logarithm and yields #NUM!.
        return num / den <= 0 ? FormulaValue.FromError(FormulaErrorKind.Num) : FormulaValue.FromNumber(Math.Log(num / den) / Math.Log(1 + rate));
    }

    /// <summary>
    /// Finds the rate by Newton's method on f(r) = pv(1+r)^n + pmt(1+r*type)((1+r)^n - 1)/r + fv,
    /// starting at the guess (default 0.1) and taking at most 50 steps.
    /// </summary>
    private static FormulaValue EvalRate(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var pmt) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pv))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var fv = args.Count >= 4 && !args[3].IsOmitted && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var f) ? f : 0;
        var type = args.Count >= 5 && !args[4].IsOmitted && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var t) ? (int)t : 0;
        var guess = args.Count >= 6 && !args[5].IsOmitted && FunctionRegistry.ToScalar(args[5], ctx).TryGetNumber(out var g) ? g : 0.1;
        for (int iter = 0; iter < 50; iter++)
        {
            // Near r = 0 the term ((1+r)^n - 1)/r tends to n, so the limit form is used to avoid
            // dividing by almost zero.
            var f0 = Math.Abs(guess) < 1e-9
                ? pv + pmt * nper + fv
                : pv * Math.Pow(1 + guess, nper) + pmt * (1 + guess * type) * (Math.Pow(1 + guess, nper) - 1) / guess + fv;
            // The derivative is approximated by a forward difference with step 1e-6 rather than
            // derived analytically.
            var f1 = 1e-6;
            var fprime = (pv * Math.Pow(1 + guess + f1, nper) + pmt * (1 + (guess + f1) * type) * (Math.Pow(1 + guess + f1, nper) - 1) / (guess + f1) + fv - f0) / f1;
            // A flat slope would make the Newton step blow up, so the loop stops and the method
            // falls through to #NUM!.
            if (Math.Abs(fprime) < 1e-14) break;
            var nextGuess = guess - f0 / fprime;
            // Convergence means successive guesses differ by less than 1e-9, and the newer guess
            // is returned.
            if (Math.Abs(nextGuess - guess) < 1e-9) return FormulaValue.FromNumber(nextGuess);
            guess = nextGuess;
        }
        return FormulaValue.FromError(FormulaErrorKind.Num);
    }

    /// <summary>
    /// Every value is discounted by at least one period (exponent i + 1), so the first cash flow is
    /// treated as arriving at the end of period 1. For example, rate 0.1 with values 110, 121 gives
    /// 100 + 100 = 200.
    /// </summary>
    private static FormulaValue EvalNpv(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The success flag is ignored, so which arguments contribute numbers is decided entirely
        // by TryCollectNumbers.
        FunctionRegistry.TryCollectNumbers(args.Skip(1).ToList(), ctx, out var vals, out _, includeLiterals: true);
        double npv = 0;
        for (int i = 0; i < vals.Count; i++) npv += vals[i] / Math.Pow(1 + rate, i + 1);
        return FormulaValue.FromNumber(npv);
    }

    private static FormulaValue EvalXnpv(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Values come only from the second argument and dates only from the third, and each may be
        // a range.
        FunctionRegistry.TryCollectNumbers(new List<FormulaValue> { args[1] }, ctx, out var vals, out _, includeLiterals: true);
        // Unparseable dates become null instead of being dropped, so the count check below still
        // compares positions one to one with the values.
        var dates = FunctionRegistry.FlattenValues(new[] { args[2] }, ctx).Select(v => { if (!FormulaValue.TryParseDateOrSerial(v, out var d)) return (DateTime?)null; return d; }).ToList();
        if (vals.Count == 0 || vals.Count != dates.Count || dates.Any(d => d == null)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // All exponents are measured from the first listed date, whatever the order of the later
        // dates.
        var first = dates[0]!.Value;
        double xnpv = 0;
        for (int i = 0; i < vals.Count; i++)
        {
            // Years are days divided by 365. For example, -100 on the first date and 110 one
            // 365-day year later at rate 0.1 gives -100 + 110 / 1.1 = 0.
            var yrs = (dates[i]!.Value - first).TotalDays / 365.0;
            xnpv += vals[i] / Math.Pow(1 + rate, yrs);
        }
        return FormulaValue.FromNumber(xnpv);
    }

    /// <summary>
    /// Newton's method on the NPV of the flows, where the first flow sits at time 0 (exponent i,
    /// unlike EvalNpv). The derivative of v / (1+r)^i is -i * v / (1+r)^(i+1).
    /// </summary>
    private static FormulaValue EvalIrr(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1) return FormulaValue.FromError(FormulaErrorKind.Value);
        FunctionRegistry.TryCollectNumbers(new List<FormulaValue> { args[0] }, ctx, out var vals, out _, includeLiterals: true);
        // At least two flows are required; fewer yield #NUM!.
        if (vals.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Num);
        // The guess is read without an omitted check, so any non-numeric second argument falls
        // back to 0.1.
        var guess = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var g) ? g : 0.1;
        for (int iter = 0; iter < 100; iter++)
        {
            double f = 0, fp = 0;
            for (int i = 0; i < vals.Count; i++)
            {
                var pv = Math.Pow(1 + guess, i);
                f += vals[i] / pv;
                if (i > 0) fp -= i * vals[i] / (pv * (1 + guess));
            }
            if (Math.Abs(fp) < 1e-14) break;
            var next = guess - f / fp;
            // For flows -100 and 110 the iteration settles at 0.1, where the NPV is zero.
            if (Math.Abs(next - guess) < 1e-9) return FormulaValue.FromNumber(next);
            guess = next;
        }
        // Failing to converge within 100 steps, or hitting a flat derivative, yields #NUM!.
        return FormulaValue.FromError(FormulaErrorKind.Num);
    }

    /// <summary>
    /// Same Newton scheme as EvalIrr, but each exponent is the fractional number of 365-day years
    /// since the first date. The first flow's own exponent is therefore zero and contributes
    /// nothing to the derivative.
    /// </summary>
    private static FormulaValue EvalXirr(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        FunctionRegistry.TryCollectNumbers(new List<FormulaValue> { args[0] }, ctx, out var vals, out _, includeLiterals: true);
        var dates = FunctionRegistry.FlattenValues(new[] { args[1] }, ctx).Select(v => { if (!FormulaValue.TryParseDateOrSerial(v, out var d)) return (DateTime?)null; return d; }).ToList();
        // Needs at least two values, the same number of dates, and every date parsed; otherwise
        // the result is #VALUE!.
        if (vals.Count < 2 || vals.Count != dates.Count || dates.Any(d => d == null)) return FormulaValue.FromError(FormulaErrorKind.Value);
        var first = dates[0]!.Value;
        var guess = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var g) ? g : 0.1;
        for (int iter = 0; iter < 100; iter++)
        {
            double f = 0, fp = 0;
            for (int i = 0; i < vals.Count; i++)
            {
                var yrs = (dates[i]!.Value - first).TotalDays / 365.0;
                var pv = Math.Pow(1 + guess, yrs);
                f += vals[i] / pv;
                fp -= yrs * vals[i] / (pv * (1 + guess));
            }
            if (Math.Abs(fp) < 1e-14) break;
            var next = guess - f / fp;
            if (Math.Abs(next - guess) < 1e-9) return FormulaValue.FromNumber(next);
            guess = next;
        }
        return FormulaValue.FromError(FormulaErrorKind.Num);
    }

    /// <summary>
    /// Compounds each non-negative flow forward to the last period at the reinvestment rate and
    /// discounts each negative flow back to time 0 at the finance rate. It then takes the
    /// per-period growth rate between the two totals.
    /// </summary>
    private static FormulaValue EvalMirr(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        FunctionRegistry.TryCollectNumbers(new List<FormulaValue> { args[0] }, ctx, out var vals, out _, includeLiterals: true);
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var finRate) || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var reinvRate))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var n = vals.Count;
        double neg = 0, pos = 0;
        for (int i = 0; i < n; i++)
        {
            // A zero flow counts as positive but adds nothing to the total.
            if (vals[i] >= 0) pos += vals[i] * Math.Pow(1 + reinvRate, n - 1 - i);
            else neg += vals[i] / Math.Pow(1 + finRate, i);
        }
        // For example, -100, 0, 121 with both rates 0.1 gives pos 121, neg -100 and (1.21)^(1/2) -
        // 1 = 0.1. Having no negative flows or no positive total yields #DIV/0!.
        return neg == 0 || pos == 0 ? FormulaValue.FromError(FormulaErrorKind.Div0) : FormulaValue.FromNumber(Math.Pow(-pos / neg, 1.0 / (n - 1)) - 1);
    }

    private static FormulaValue EvalSln(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Unlike the other financial handlers, a non-numeric argument here yields #DIV/0! rather
        // than #VALUE!.
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var cost) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var salvage) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var life))
            return FormulaValue.FromError(FormulaErrorKind.Div0);
        // Life must be positive. For example, cost 1000, salvage 100, life 9 gives 100 per period.
        return life <= 0 ? FormulaValue.FromError(FormulaErrorKind.Div0) : FormulaValue.FromNumber((cost - salvage) / life);
    }

    private static FormulaValue EvalSyd(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var cost) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var salvage) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var life) ||
            !FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var per))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The weight of period per is (life - per + 1) over the digit sum life(life+1)/2. For
        // example, cost 1000, salvage 100, life 3 gives 450, 300 and 150 for periods 1 to 3.
        return FormulaValue.FromNumber((cost - salvage) * (life - per + 1) * 2 / (life * (life + 1)));
    }

    private static FormulaValue EvalDb(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var cost) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var salvage) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var life) ||
            !FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var per))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // month is the number of months in the first year and defaults to 12. Its value prorates
        // the first period and the period after life ends.
        var month = args.Count >= 5 && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var m) ? m : 12;
        // The fixed rate is rounded to three decimals before use. For example, salvage/cost 0.1
        // over life 2 gives 1 - 0.3162 = 0.684.
        var rate = Math.Round(1 - Math.Pow(salvage / cost, 1 / life), 3);
        // The first period covers only month/12 of a year, e.g. 1000 * 0.684 * 12 / 12 = 684.
        var depr = cost * rate * month / 12;
        double total = depr;
        if (per == 1) return FormulaValue.FromNumber(depr);
        // Later periods are rebuilt in order from period 2, because each one depreciates the book
        // value left after all earlier ones. Period 2 of the example is (1000 - 684) * 0.684 =
        // 216.144.
        for (int p = 2; p <= per; p++)
        {
            // A period beyond the life only takes the remaining (12 - month)/12 of a year.
            depr = p <= life ? (cost - total) * rate : (cost - total) * rate * (12 - month) / 12;
            total += depr;
        }
        return FormulaValue.FromNumber(depr);
    }

    private static FormulaValue EvalDdb(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var cost) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var salvage) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var life) ||
            !FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var period))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var factor = args.Count >= 5 && FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var f) ? f : 2;
        // bv is the running book value, and depr holds the amount of the most recent period
        // simulated.
        double bv = cost, depr = 0;
        for (int p = 1; p <= (int)period; p++)
        {
            // Each period takes factor/life of the current book value, capped so the book value
            // never falls below salvage. For example, cost 1000, salvage 100, life 5, factor 2
            // gives 400 and then 240.
            depr = Math.Min(bv - salvage, bv * (factor / life));
            bv -= depr;
        }
        // A period below 1 runs no iterations and returns 0. The clamp also turns a negative
        // amount, such as when cost is already below salvage, into 0.
        return FormulaValue.FromNumber(Math.Max(0, depr));
    }

    private static FormulaValue EvalEffect(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var nominal) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var np))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var m = (int)np;
        // The periods per year are truncated to an int. For example, nominal 0.12 compounded 12
        // times gives 1.01^12 - 1 = 0.126825.
        return FormulaValue.FromNumber(Math.Pow(1 + nominal / m, m) - 1);
    }

    private static FormulaValue EvalNominal(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var eff) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var np))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var m = (int)np;
        // The inverse of EFFECT, e.g. an effective rate of 0.126825 with 12 periods gives back
        // 0.12.
        return FormulaValue.FromNumber(m * (Math.Pow(1 + eff, 1.0 / m) - 1));
    }

    private static FormulaValue EvalCumIpmt(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 6) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pv) ||
            !FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var start) ||
            !FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var end) ||
            !FunctionRegistry.ToScalar(args[5], ctx).TryGetNumber(out var type))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        double sum = 0;
        // Sums the interest of each whole period from start to end inclusive, with fv fixed at 0.
        // A start after end runs no iterations and returns 0.
        for (int p = (int)start; p <= (int)end; p++) sum += ComputeIpmt(rate, p, nper, pv, 0, (int)type);
        return FormulaValue.FromNumber(sum);
    }

    private static FormulaValue EvalCumPrinc(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 6) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nper) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var pv) ||
            !FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var start) ||
            !FunctionRegistry.ToScalar(args[4], ctx).TryGetNumber(out var end) ||
            !FunctionRegistry.ToScalar(args[5], ctx).TryGetNumber(out var type))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The payment is the same every period, so it is computed once and only the interest is
        // recomputed per period.
        var pmt = ComputePmt(rate, nper, pv, 0, (int)type);
        double sum = 0;
        // Principal per period is payment minus interest. For rate 0.1, nper 2, pv 100, periods 1
        // to 2 give -47.619 + -52.381 = -100, the whole loan.
        for (int p = (int)start; p <= (int)end; p++) sum += pmt - ComputeIpmt(rate, p, nper, pv, 0, (int)type);
        return FormulaValue.FromNumber(sum);
    }

    private static FormulaValue EvalPDuration(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var rate) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var pv) || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var fv))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Number of periods for pv to grow to fv: ln(fv/pv) / ln(1 + rate), e.g. rate 0.1 from 100
        // to 121 gives 2.
        return FormulaValue.FromNumber((Math.Log(fv) - Math.Log(pv)) / Math.Log(1 + rate));
    }

    private static FormulaValue EvalRri(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var nper) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var pv) || !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var fv))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The equivalent per-period growth rate, e.g. 100 to 121 over 2 periods gives 1.1 - 1 =
        // 0.1.
        return FormulaValue.FromNumber(Math.Pow(fv / pv, 1.0 / nper) - 1);
    }

    // === Database Functions ===
    private static FormulaValue EvalDbFunc(List<FormulaValue> args, FormulaContext ctx, string op)
    {
        // Row 0 of both the database and the criteria holds headers. A record matches when, for
        // any criteria row, every non-empty cell in that row matches the database column with the
        // same header (AND across a row, OR between rows).
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var db = FunctionRegistry.ToArray(args[0], ctx);
        var field = FunctionRegistry.ToScalar(args[1], ctx);
        var criteria = FunctionRegistry.ToArray(args[2], ctx);
        int rows = db.GetLength(0), cols = db.GetLength(1);
        int critRows = criteria.GetLength(0);
        // Both tables need a header row plus at least one further row.
        if (rows < 2 || critRows < 2) return FormulaValue.FromError(FormulaErrorKind.Value);

        int fieldIdx = -1;
        // A numeric field is a 1-based column number, so 2 selects column index 1. A text field is
        // matched case-insensitively against the headers, and the first match wins.
        if (field.Kind == FormulaValueKind.Number) fieldIdx = (int)field.NumberValue - 1;
        else
        {
            var fname = field.AsString();
            for (int c = 0; c < cols; c++)
                if (db[0, c].AsString().Equals(fname, StringComparison.OrdinalIgnoreCase)) { fieldIdx = c; break; }
        }
        // A field not found or outside the columns yields #VALUE!.
        if (fieldIdx < 0 || fieldIdx >= cols) return FormulaValue.FromError(FormulaErrorKind.Value);

        // Find matching rows
        var matchedValues = new List<FormulaValue>();
        // Starts at row 1 to skip the header row.
        for (int r = 1; r < rows; r++)
        {
            bool match = false;
            for (int cr = 1; cr < critRows; cr++)
            {
                bool rowMatch = true;
                for (int cc = 0; cc < criteria.GetLength(1); cc++)
                {
                    // Blank criteria cells impose no condition, so a criteria row that is entirely
                    // blank matches every record.
                    if (criteria[cr, cc].Kind == FormulaValueKind.Empty) continue;
                    var colName = criteria[0, cc].AsString();
                    int dbCol = -1;
                    for (int c = 0; c < cols; c++)
                        if (db[0, c].AsString().Equals(colName, StringComparison.OrdinalIgnoreCase)) { dbCol = c; break; }
                    // A criteria header that names no database column makes that whole criteria
                    // row fail. How a cell is compared against its criterion is left to
                    // CheckCriteria.
                    if (dbCol < 0 || !FormulaValue.CheckCriteria(db[r, dbCol], criteria[cr, cc])) { rowMatch = false; break; }
                }
                // One matching criteria row is enough, so the remaining rows are not checked.
                if (rowMatch) { match = true; break; }
            }
            // Only the selected field of a matching record is kept, in database row order.
            if (match) matchedValues.Add(db[r, fieldIdx]);
        }

        if (op == "GET")
        {
            // GET needs exactly one match: none yields #VALUE! and more than one yields #NUM!.
            if (matchedValues.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
            if (matchedValues.Count > 1) return FormulaValue.FromError(FormulaErrorKind.Num);
            return matchedValues[0];
        }

        // The array always has at least one row. With no matches it is a single cell left at its
        // default value.
        var srcArr = new FormulaValue[Math.Max(1, matchedValues.Count), 1];
        for (int i = 0; i < matchedValues.Count; i++) srcArr[i, 0] = matchedValues[i];
        if (matchedValues.Count == 0)
        {
            // With no matches, COUNT, COUNTA and SUM return 0 directly. Other ops receive the one
            // default cell, and their result depends on how those functions treat it.
            if (op == "COUNT" || op == "COUNTA" || op == "SUM") return FormulaValue.FromNumber(0);
        }
        var vw = FormulaValue.FromArray(srcArr);
        // The matched values are passed as a one-column array to whatever function is registered
        // under the op name.
        return FunctionRegistry.InvokeByName(op, new List<FormulaValue> { vw }, ctx);
    }

    // === Engineering ===
    private static FormulaValue ConvertRadix(List<FormulaValue> args, FormulaContext ctx, int fromBase, int toBase)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Input is always treated as text, so a number argument goes through its text form before
        // being parsed in fromBase.
        var input = FunctionRegistry.ToScalar(args[0], ctx).AsString().Trim();
        // places only pads with leading zeros and never truncates, e.g. DEC2BIN(5, 8) gives
        // "00000101".
        int places = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var p) ? (int)p : 0;
        // Convert.ToInt64 and Convert.ToString only accept bases 2, 8, 10 and 16, which all
        // registrations use. Full-width non-decimal text is read as 64-bit two's complement, and
        // negative values written in base 2, 8 or 16 come out as 64-bit two's-complement digits.
        // Any exception, such as an invalid digit or overflow, becomes #NUM!.
        try
        {
            var val = Convert.ToInt64(input, fromBase);
            if (toBase == 10) return FormulaValue.FromNumber(val);
            var result = Convert.ToString(val, toBase).ToUpperInvariant();
            if (places > 0 && result.Length < places) result = result.PadLeft(places, '0');
            return FormulaValue.FromText(result);
        }
        catch { return FormulaValue.FromError(FormulaErrorKind.Num); }
    }

    private static FormulaValue EvalBitOp(List<FormulaValue> args, FormulaContext ctx, int mode)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var a) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var b))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Operands are truncated to long, and negative operands yield #NUM!. For example, 12 and
        // 10 give 8 for AND, 14 for OR and 6 for XOR.
        var ia = (long)a; var ib = (long)b;
        if (ia < 0 || ib < 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        long r = mode == 0 ? ia & ib : mode == 1 ? ia | ib : ia ^ ib;
        return FormulaValue.FromNumber(r);
    }

    private static FormulaValue EvalBitShift(List<FormulaValue> args, FormulaContext ctx, bool left)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var num) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var shift))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var i = (long)num; var s = (int)shift;
        if (i < 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        // A negative count shifts the other way, e.g. BITLSHIFT(3, 2) = 12 and BITRSHIFT(12, -2) =
        // 48.
        return FormulaValue.FromNumber(left ? (s >= 0 ? (i << s) : (i >> -s)) : (s >= 0 ? (i >> s) : (i << -s)));
    }

    private static FormulaValue EvalConvert(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var val))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var fromUnit = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        var toUnit = FunctionRegistry.ToScalar(args[2], ctx).AsString();
        // Each table gives the size of a unit in its base unit (metre, kilogram, second), so a
        // conversion is val * from / to. For example, 1 mi to km is 1609.344 / 1000 = 1.609344.
        // Lookups use the default comparer, so unit names are case-sensitive.
        var lengthFactors = new Dictionary<string, double> { ["m"] = 1, ["km"] = 1000, ["cm"] = 0.01, ["mm"] = 0.001, ["in"] = 0.0254, ["ft"] = 0.3048, ["yd"] = 0.9144, ["mi"] = 1609.344 };
        var weightFactors = new Dictionary<string, double> { ["kg"] = 1, ["g"] = 0.001, ["mg"] = 1e-6, ["lbm"] = 0.45359237, ["ozm"] = 0.028349523125 };
        var timeFactors = new Dictionary<string, double> { ["sec"] = 1, ["mn"] = 60, ["hr"] = 3600, ["day"] = 86400, ["yr"] = 31557600 };
        if (lengthFactors.TryGetValue(fromUnit, out var lf) && lengthFactors.TryGetValue(toUnit, out var lt))
            return FormulaValue.FromNumber(val * lf / lt);
        if (weightFactors.TryGetValue(fromUnit, out var wf) && weightFactors.TryGetValue(toUnit, out var wt))
            return FormulaValue.FromNumber(val * wf / wt);
        if (timeFactors.TryGetValue(fromUnit, out var tf) && timeFactors.TryGetValue(toUnit, out var tt))
            return FormulaValue.FromNumber(val * tf / tt);
        // Temperatures go through Celsius first, e.g. 212 F becomes (212 - 32) * 5 / 9 = 100 C,
        // and 300 K becomes 26.85 C and then 80.33 F.
        if (fromUnit == "C" || fromUnit == "F" || fromUnit == "K")
        {
            if (toUnit == "C" || toUnit == "F" || toUnit == "K")
            {
                double c = fromUnit switch { "F" => (val - 32) * 5 / 9, "K" => val - 273.15, _ => val };
                return FormulaValue.FromNumber(toUnit switch { "F" => c * 9 / 5 + 32, "K" => c + 273.15, _ => c });
            }
        }
        // Unknown units, or units from different tables such as metres to seconds, yield #N/A.
        return FormulaValue.FromError(FormulaErrorKind.NA);
    }

    private static FormulaValue EvalDelta(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var num))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var b = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var bv) ? bv : 0;
        // Returns 1 when the two numbers differ by less than 1e-12, and the second number defaults
        // to 0.
        return FormulaValue.FromNumber(Math.Abs(num - b) < 1e-12 ? 1 : 0);
    }

    private static FormulaValue EvalGeStep(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var num))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var nstep = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var s) ? s : 0;
        // Returns 1 when the number is at least the step, which defaults to 0.
        return FormulaValue.FromNumber(num >= nstep ? 1 : 0);
    }

    private static double ErfApprox(double x)
    {
        // Works on |x| and reapplies the sign, since erf is odd: erf(-x) = -erf(x).
        double sign = x < 0 ? -1 : 1; x = Math.Abs(x);
        double t = 1.0 / (1.0 + 0.3275911 * x);
        // A fifth-degree polynomial in t, evaluated by Horner's scheme and scaled by exp(-x²). At
        // x = 0, t is 1, the coefficients sum to 0.999999999, and y is about 1e-9, close to erf(0)
        // = 0.
        double y = 1.0 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t) * Math.Exp(-x * x);
        return sign * y;
    }

    private static FormulaValue EvalErf(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var lower))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // With a second numeric argument the result is erf(upper) - erf(lower), the integral
        // between the two bounds rather than from zero.
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var upper))
            return FormulaValue.FromNumber(ErfApprox(upper) - ErfApprox(lower));
        return FormulaValue.FromNumber(ErfApprox(lower));
    }

    private static FormulaValue EvalErfc(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 1 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var x))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // ERFC is computed as 1 minus the same approximation.
        return FormulaValue.FromNumber(1.0 - ErfApprox(x));
    }

    private static bool TryParseComplex(string s, out Complex c)
    {
        // Spaces are removed first, so "3 + 4i" parses like "3+4i".
        s = s.Replace(" ", string.Empty);
        if (string.IsNullOrEmpty(s)) { c = Complex.Zero; return false; }
        // Plain numeric text is a real number with no imaginary part.
        if (double.TryParse(s, out var r)) { c = new Complex(r, 0); return true; }
        // Anything else must end in i or j, and both suffixes are accepted.
        if (s[^1] != 'i' && s[^1] != 'j') { c = Complex.Zero; return false; }
        var core = s[..^1];
        // A bare suffix, with or without a sign, means a unit imaginary part: "i" and "+i" give i,
        // and "-i" gives -i.
        if (string.IsNullOrEmpty(core) || core == "+") { c = new Complex(0, 1); return true; }
        if (core == "-") { c = new Complex(0, -1); return true; }
        int plus = -1;
        // Scans right to left for the sign that starts the imaginary part. It skips a sign after e
        // or E (an exponent) and stops before index 0, so a leading sign stays with the real part.
        // For example, "3-4.5" splits at index 1, and in "2e-3+1" the '-' is skipped.
        for (int i = core.Length - 1; i > 0; i--) if ((core[i] == '+' || core[i] == '-') && core[i - 1] != 'e' && core[i - 1] != 'E') { plus = i; break; }
        if (plus < 0)
        {
            // With no interior sign the whole core is the imaginary part, e.g. "-2i" gives 0 - 2i.
            if (double.TryParse(core, out var imOnly)) { c = new Complex(0, imOnly); return true; }
            c = Complex.Zero; return false;
        }
        if (double.TryParse(core[..plus], out var re))
        {
            var imStr = core[plus..];
            // A lone sign as the imaginary part means ±1, so "3+i" gives 3 + 1i.
            double im = imStr == "+" ? 1 : imStr == "-" ? -1 : (double.TryParse(imStr, out var iv) ? iv : 0);
            c = new Complex(re, im); return true;
        }
        c = Complex.Zero; return false;
    }

    private static string FormatComplex(Complex c)
    {
        // Parts smaller than 1e-12 in magnitude are dropped, so a value with both parts near zero
        // prints as its real part alone.
        if (Math.Abs(c.Imaginary) < 1e-12) return FormulaValue.FormatNumberRaw(c.Real);
        if (Math.Abs(c.Real) < 1e-12) return FormulaValue.FormatNumberRaw(c.Imaginary) + "i";
        // A '+' is inserted only when the imaginary part is non-negative.
        var sign = c.Imaginary >= 0 ? "+" : "";
        return FormulaValue.FormatNumberRaw(c.Real) + sign + FormulaValue.FormatNumberRaw(c.Imaginary) + "i";
    }

    private static FormulaValue EvalComplex(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var real) || !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var imag))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Only the exact text "j" switches the suffix; any other third argument keeps "i".
        var suffix = args.Count >= 3 ? FunctionRegistry.ToScalar(args[2], ctx).AsString() : "i";
        var c = new Complex(real, imag);
        var result = FormatComplex(c);
        return FormulaValue.FromText(suffix == "j" ? result.Replace("i", "j") : result);
    }

    private static FormulaValue EvalImAbs(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !TryParseComplex(FunctionRegistry.ToScalar(args[0], ctx).AsString(), out var c))
            return FormulaValue.FromError(FormulaErrorKind.Num);
        // Magnitude is sqrt(re² + im²), e.g. "3+4i" gives 5. Unparseable text yields #NUM! in all
        // three accessors.
        return FormulaValue.FromNumber(c.Magnitude);
    }

    private static FormulaValue EvalImaginary(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !TryParseComplex(FunctionRegistry.ToScalar(args[0], ctx).AsString(), out var c))
            return FormulaValue.FromError(FormulaErrorKind.Num);
        return FormulaValue.FromNumber(c.Imaginary);
    }

    private static FormulaValue EvalImReal(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !TryParseComplex(FunctionRegistry.ToScalar(args[0], ctx).AsString(), out var c))
            return FormulaValue.FromError(FormulaErrorKind.Num);
        return FormulaValue.FromNumber(c.Real);
    }

    /// <summary>
    /// Folds left to right: the first argument is the starting value and each later argument is
    /// combined with it in turn. So IMSUB("5+3i", "1+i", "2") gives 2+2i, and there may be more
    /// than two arguments.
    /// </summary>
    private static FormulaValue EvalImArith(List<FormulaValue> args, FormulaContext ctx, char op)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!TryParseComplex(FunctionRegistry.ToScalar(args[0], ctx).AsString(), out var result))
            return FormulaValue.FromError(FormulaErrorKind.Num);
        for (int i = 1; i < args.Count; i++)
        {
            if (!TryParseComplex(FunctionRegistry.ToScalar(args[i], ctx).AsString(), out var c))
                return FormulaValue.FromError(FormulaErrorKind.Num);
            result = op switch
            {
                '+' => result + c,
                '-' => result - c,
                '*' => result * c,
                _ => result / c,
            };
        }
        // The result always uses the i suffix, even when the inputs used j.
        return FormulaValue.FromText(FormatComplex(result));
    }
}
