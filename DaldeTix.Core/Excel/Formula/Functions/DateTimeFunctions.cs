/*
 * Registers spreadsheet date and time functions by name with FunctionRegistry and implements each
 * one as a handler that takes the argument list and a FormulaContext and returns a FormulaValue.
 * Each handler first reduces its arguments with FunctionRegistry.ToScalar. It then reads dates
 * through FormulaValue.TryParseDateOrSerial and numbers through TryGetNumber, and it answers a
 * missing or unreadable argument with a Value error. Date results go back as serial numbers
 * through FormulaValue.DateTimeToSerial, tagged with a display hint for formatting. Shared private
 * helpers supply month shifting, 30/360 day counts, actual-day year fractions, holiday sets and
 * weekend sets.
 */
namespace DaldeTix.Core.Excel.Formula.Functions;

/// <summary>Date/time functions: TODAY, NOW, DATE, TIME, YEAR, MONTH, DAY, WEEKDAY etc.</summary>
public static class DateTimeFunctions
{
    /// <summary>
    /// Binds every function name to its handler in one pass. YEAR, MONTH and DAY share ExtractPart
    /// and differ only in the selector. EDATE and EOMONTH share AddMonthsHelper and differ only in
    /// the end-of-month flag. Each .INTL variant reuses the computation of its base function.
    /// </summary>
    public static void RegisterAll()
    {
        // TODAY and NOW ignore their arguments. TODAY uses DateTime.Today, so its serial has no
        // time fraction, while NOW carries the local time of day as the fraction.
        FunctionRegistry.Register("TODAY", (args, ctx) => FormulaValue.FromNumber(FormulaValue.DateTimeToSerial(DateTime.Today), FormulaDisplayHint.Date));
        FunctionRegistry.Register("NOW", (args, ctx) => FormulaValue.FromNumber(FormulaValue.DateTimeToSerial(DateTime.Now), FormulaDisplayHint.DateTime));
        FunctionRegistry.Register("DATE", EvalDate);
        FunctionRegistry.Register("DATA", EvalDate);
        FunctionRegistry.Register("TIME", EvalTime);
        FunctionRegistry.Register("DATEVALUE", EvalDateValue);
        FunctionRegistry.Register("TIMEVALUE", EvalTimeValue);
        FunctionRegistry.Register("YEAR", (a, c) => ExtractPart(a, c, dt => dt.Year));
        FunctionRegistry.Register("MONTH", (a, c) => ExtractPart(a, c, dt => dt.Month));
        FunctionRegistry.Register("DAY", (a, c) => ExtractPart(a, c, dt => dt.Day));
        FunctionRegistry.Register("HOUR", EvalHour);
        FunctionRegistry.Register("MINUTE", EvalMinute);
        FunctionRegistry.Register("SECOND", EvalSecond);
        FunctionRegistry.Register("WEEKDAY", EvalWeekday);
        FunctionRegistry.Register("WEEKNUM", EvalWeekNum);
        FunctionRegistry.Register("ISOWEEKNUM", EvalIsoWeekNum);
        FunctionRegistry.Register("EDATE", (a, c) => AddMonthsHelper(a, c, false));
        FunctionRegistry.Register("EOMONTH", (a, c) => AddMonthsHelper(a, c, true));
        FunctionRegistry.Register("DATEDIF", EvalDateDif);
        FunctionRegistry.Register("DAYS", EvalDays);
        FunctionRegistry.Register("DAYS360", EvalDays360);
        FunctionRegistry.Register("NETWORKDAYS", EvalNetworkDays);
        FunctionRegistry.Register("NETWORKDAYS.INTL", EvalNetworkDaysIntl);
        FunctionRegistry.Register("WORKDAY", EvalWorkday);
        FunctionRegistry.Register("WORKDAY.INTL", EvalWorkdayIntl);
        FunctionRegistry.Register("YEARFRAC", EvalYearFrac);
    }

    /// <summary>
    /// Each part is truncated toward zero by the int cast. Month and day may fall outside their
    /// usual ranges because they are applied as offsets from January 1 of the year.
    /// </summary>
    private static FormulaValue EvalDate(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var y) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var m) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var d))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        int year = (int)y;
        int month = (int)m;
        int day = (int)d;
        // Years below 0 or from 10000 up give Num before any adjustment.
        if (year < 0 || year >= 10000) return FormulaValue.FromError(FormulaErrorKind.Num);
        // Applies to every year under 1900, not just two-digit ones: 108 becomes 2008 and 1899
        // becomes 3799.
        if (year < 1900) year += 1900;
        try
        {
            // Months are added before days, so day overflow counts from the already shifted month.
            // DATE(2024,14,1) is 2024-01-01 plus 13 months, giving 2025-02-01. DATE(2024,3,0) is
            // March 1 minus one day, giving 2024-02-29. A result outside the DateTime range throws
            // and is turned into Num by the catch.
            var dt = new DateTime(year, 1, 1).AddMonths(month - 1).AddDays(day - 1);
            return FormulaValue.FromNumber(FormulaValue.DateTimeToSerial(dt), FormulaDisplayHint.Date);
        }
        catch { return FormulaValue.FromError(FormulaErrorKind.Num); }
    }

    private static FormulaValue EvalTime(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var h) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var m) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var s))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Each part is truncated and then summed in seconds, so negative parts are accepted as
        // long as the total stays non-negative. For example, TIME(1,-30,0) gives 1800 seconds.
        var total = (int)h * 3600.0 + (int)m * 60.0 + (int)s;
        if (total < 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        // The modulo wraps past midnight. TIME(25,30,0) gives 91800 seconds, which becomes 5400
        // after the modulo and 0.0625 as a fraction of a day, that is 1:30.
        return FormulaValue.FromNumber((total % 86400.0) / 86400.0, FormulaDisplayHint.Time);
    }

    private static FormulaValue EvalDateValue(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (!FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Floor drops the time fraction, so only the day serial is kept. The hint is None, so the
        // result shows as a plain number rather than a date.
        return FormulaValue.FromNumber(Math.Floor(FormulaValue.DateTimeToSerial(dt)), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalTimeValue(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        var s = v.AsString();
        // The TimeSpan parse is tried first on the string form. For a span with a day part such as
        // "1.06:00", TotalDays % 1 keeps only 0.25. The date-or-serial parse is the fallback, and
        // it returns the time of day of that DateTime.
        if (TimeSpan.TryParse(s, out var ts)) return FormulaValue.FromNumber(ts.TotalDays % 1.0, FormulaDisplayHint.None);
        if (FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromNumber(dt.TimeOfDay.TotalDays, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    /// <summary>
    /// Shared by YEAR, MONTH and DAY. The picker chooses which component of the parsed DateTime
    /// becomes the numeric result.
    /// </summary>
    private static FormulaValue ExtractPart(List<FormulaValue> args, FormulaContext ctx, Func<DateTime, int> picker)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (!FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromNumber(picker(dt), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalHour(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        // Accept time-of-day only (TimeSpan) or full DateTime
        if (TimeSpan.TryParse(v.AsString(), out var ts)) return FormulaValue.FromNumber(ts.Hours, FormulaDisplayHint.None);
        // Reached only when the string form does not parse as a TimeSpan. The same two-step order
        // is used by MINUTE and SECOND, and each returns the component rather than a total.
        if (FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromNumber(dt.Hour, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    private static FormulaValue EvalMinute(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (TimeSpan.TryParse(v.AsString(), out var ts)) return FormulaValue.FromNumber(ts.Minutes, FormulaDisplayHint.None);
        if (FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromNumber(dt.Minute, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    private static FormulaValue EvalSecond(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (TimeSpan.TryParse(v.AsString(), out var ts)) return FormulaValue.FromNumber(ts.Seconds, FormulaDisplayHint.None);
        if (FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromNumber(dt.Second, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    private static FormulaValue EvalWeekday(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        if (!FormulaValue.TryParseDateOrSerial(v, out var dt)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Defaults to mode 1 when the second argument is absent or not numeric.
        int mode = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var mo) ? (int)mo : 1;
        int dow = (int)dt.DayOfWeek; // Sunday = 0
        // Modes 12 to 16 start the week on Tuesday through Saturday. For a Wednesday (dow 3), mode
        // 2 gives (3+6)%7+1 = 3, mode 3 gives 2, and mode 12 gives (3+5)%7+1 = 2. Any unlisted
        // mode maps to -1, which becomes a Num error.
        int result = mode switch
        {
            1 or 17 => dow + 1, // Sunday=1
            2 or 11 => ((dow + 6) % 7) + 1, // Monday=1
            3 => (dow + 6) % 7, // Monday=0
            12 => ((dow + 5) % 7) + 1,
            13 => ((dow + 4) % 7) + 1,
            14 => ((dow + 3) % 7) + 1,
            15 => ((dow + 2) % 7) + 1,
            16 => ((dow + 1) % 7) + 1,
            _ => -1
        };
        if (result < 0) return FormulaValue.FromError(FormulaErrorKind.Num);
        return FormulaValue.FromNumber(result, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalWeekNum(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var dt))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        int mode = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var m) ? (int)m : 1;
        // Mode 21 uses ISO 8601 weeks, the same result as ISOWEEKNUM.
        if (mode == 21) return FormulaValue.FromNumber(System.Globalization.ISOWeek.GetWeekOfYear(dt), FormulaDisplayHint.None);
        // Modes 2 and 11 start weeks on Monday. Every other value, including unrecognised ones,
        // starts on Sunday rather than failing. With CalendarWeekRule.FirstDay, week 1 is the week
        // containing January 1, whatever weekday that is.
        var firstDow = mode is 2 or 11 ? DayOfWeek.Monday : DayOfWeek.Sunday;
        return FormulaValue.FromNumber(System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, System.Globalization.CalendarWeekRule.FirstDay, firstDow), FormulaDisplayHint.None);
    }

    private static FormulaValue EvalIsoWeekNum(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var dt))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromNumber(System.Globalization.ISOWeek.GetWeekOfYear(dt), FormulaDisplayHint.None);
    }

    private static FormulaValue AddMonthsHelper(List<FormulaValue> args, FormulaContext ctx, bool endOfMonth)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var dt) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var m))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // AddMonths clamps the day to the target month's length, so January 31 plus one month
        // gives February 28 or 29. A fractional month count is truncated, and EDATE keeps any time
        // of day from the input.
        var result = dt.AddMonths((int)m);
        if (endOfMonth)
            result = new DateTime(result.Year, result.Month, DateTime.DaysInMonth(result.Year, result.Month));
        return FormulaValue.FromNumber(FormulaValue.DateTimeToSerial(result), FormulaDisplayHint.Date);
    }

    private static FormulaValue EvalDateDif(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var d1) ||
            !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[1], ctx), out var d2))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // Times are stripped so that the counts below work on whole days only. A start date later
        // than the end date gives Num.
        d1 = d1.Date; d2 = d2.Date;
        if (d1 > d2) return FormulaValue.FromError(FormulaErrorKind.Num);
        var unit = FunctionRegistry.ToScalar(args[2], ctx).AsString().Trim().ToUpperInvariant();
        int years = d2.Year - d1.Year;
        // Counts completed anniversaries. From 2020-03-15 to 2024-03-14 the raw difference of 4
        // drops to 3 because the end day falls before the anniversary.
        if (d2.Month < d1.Month || (d2.Month == d1.Month && d2.Day < d1.Day)) years--;
        int months = (d2.Year - d1.Year) * 12 + (d2.Month - d1.Month);
        // For the same dates, the month count is 48 reduced to 47 because day 14 is before day 15.
        if (d2.Day < d1.Day) months--;
        // Continuing that example: YM gives 47 - 36 = 11. MD measures from 2024-02-15, giving 28
        // days in a leap February. YD measures from 2023-03-15, giving 365. The unit is trimmed
        // and upper-cased first, and any unknown unit gives Num.
        return unit switch
        {
            "Y" => FormulaValue.FromNumber(years, FormulaDisplayHint.None),
            "M" => FormulaValue.FromNumber(months, FormulaDisplayHint.None),
            "D" => FormulaValue.FromNumber((d2 - d1).TotalDays, FormulaDisplayHint.None),
            "YM" => FormulaValue.FromNumber(months - years * 12, FormulaDisplayHint.None),
            "MD" => FormulaValue.FromNumber((d2 - d1.AddMonths(months)).TotalDays, FormulaDisplayHint.None),
            "YD" => FormulaValue.FromNumber((d2 - d1.AddYears(years)).TotalDays, FormulaDisplayHint.None),
            _ => FormulaValue.FromError(FormulaErrorKind.Num)
        };
    }

    private static FormulaValue EvalDays(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var d1) ||
            !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[1], ctx), out var d2))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The first argument is treated as the end date, so a later first date gives a positive
        // count and a reversed order gives a negative one. Times are ignored.
        return FormulaValue.FromNumber((d1.Date - d2.Date).TotalDays, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalDays360(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var d1) ||
            !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[1], ctx), out var d2))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // The European method is chosen only when a third argument exists and reads as true. A
        // missing or non-boolean argument selects the US rules.
        bool eu = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetBool(out var useEu) && useEu;
        int d1d = d1.Day, d2d = d2.Day;
        if (eu)
        {
            if (d1d == 31) d1d = 30;
            if (d2d == 31) d2d = 30;
        }
        else
        {
            // US rules: a start on the last day of February counts as day 30, and a start on the
            // 31st counts as 30. An end on the 31st becomes 30 only when the start has ended up as
            // 30. For example, 2023-01-31 to 2023-03-31 gives 0*360 + 2*30 + (30-30) = 60.
            if (d1.Month == 2 && d1d == DateTime.DaysInMonth(d1.Year, 2)) d1d = 30;
            if (d1d == 31) d1d = 30;
            if (d2d == 31 && d1d == 30) d2d = 30;
        }
        int days = (d2.Year - d1.Year) * 360 + (d2.Month - d1.Month) * 30 + (d2d - d1d);
        return FormulaValue.FromNumber(days, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalNetworkDays(List<FormulaValue> args, FormulaContext ctx)
    {
        // NETWORKDAYS always uses the Saturday and Sunday weekend, with holidays taken from the
        // third argument.
        return ComputeNetworkDays(args, ctx, weekendCode: 1, holidayIdx: 2);
    }

    private static FormulaValue EvalNetworkDaysIntl(List<FormulaValue> args, FormulaContext ctx)
    {
        // The weekend code comes from the third argument and falls back to 1 when it is absent or
        // not a number. Holidays then move to the fourth argument.
        int code = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var n) ? (int)n : 1;
        return ComputeNetworkDays(args, ctx, weekendCode: code, holidayIdx: 3);
    }

    private static FormulaValue ComputeNetworkDays(List<FormulaValue> args, FormulaContext ctx, int weekendCode, int holidayIdx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var start) ||
            !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[1], ctx), out var end))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        var holidays = CollectHolidays(args, holidayIdx, ctx);
        var weekend = GetWeekendSet(weekendCode);
        // Both ends are included. When start is after end, each working day subtracts one, so the
        // count comes out negative. Monday to Friday of one week under code 1 gives 5.
        int dir = start.Date <= end.Date ? 1 : -1;
        var cur = start.Date;
        var last = end.Date;
        int count = 0;
        while (true)
        {
            // The loop visits every calendar day in the span, so its cost grows with the distance
            // between the dates. Because cur is always at midnight, it matches holiday entries,
            // which CollectHolidays also stores at midnight.
            if (!weekend.Contains(cur.DayOfWeek) && !holidays.Contains(cur)) count += dir;
            if (cur == last) break;
            cur = cur.AddDays(dir);
        }
        return FormulaValue.FromNumber(count, FormulaDisplayHint.None);
    }

    private static FormulaValue EvalWorkday(List<FormulaValue> args, FormulaContext ctx)
    {
        return ComputeWorkday(args, ctx, weekendCode: 1, holidayIdx: 2);
    }

    private static FormulaValue EvalWorkdayIntl(List<FormulaValue> args, FormulaContext ctx)
    {
        int code = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var n) ? (int)n : 1;
        return ComputeWorkday(args, ctx, weekendCode: code, holidayIdx: 3);
    }

    private static FormulaValue ComputeWorkday(List<FormulaValue> args, FormulaContext ctx, int weekendCode, int holidayIdx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var start) ||
            !FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var days))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        // A fractional day count is truncated toward zero. With a count of 0 the loop never runs,
        // and the result is the start date with its time dropped.
        int count = (int)days;
        var holidays = CollectHolidays(args, holidayIdx, ctx);
        var weekend = GetWeekendSet(weekendCode);
        var cur = start.Date;
        int step = count >= 0 ? 1 : -1;
        int remaining = Math.Abs(count);
        // The start day itself is never counted, because the step happens before the test. A
        // Friday plus 1 under code 1 lands on Monday. A negative count walks backward in the same
        // way.
        while (remaining > 0)
        {
            cur = cur.AddDays(step);
            if (!weekend.Contains(cur.DayOfWeek) && !holidays.Contains(cur)) remaining--;
        }
        return FormulaValue.FromNumber(FormulaValue.DateTimeToSerial(cur), FormulaDisplayHint.Date);
    }

    private static FormulaValue EvalYearFrac(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[0], ctx), out var d1) ||
            !FormulaValue.TryParseDateOrSerial(FunctionRegistry.ToScalar(args[1], ctx), out var d2))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        int basis = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var b) ? (int)b : 0;
        if (basis < 0 || basis > 4) return FormulaValue.FromError(FormulaErrorKind.Num);
        // The dates are ordered so the fraction is the same whichever argument comes first and is
        // never negative.
        var s = d1.Date <= d2.Date ? d1.Date : d2.Date;
        var e = d1.Date <= d2.Date ? d2.Date : d1.Date;
        double days = Math.Abs((d2.Date - d1.Date).TotalDays);
        // This denominator matters only for basis 2 (actual/360) and basis 3 (actual/365). For
        // example, 73 days under basis 3 give 0.2.
        double denom = basis switch
        {
            2 => 360,
            3 => 365,
            _ => 365.25
        };
        // Basis 0 uses US 30/360 and basis 4 uses European 30/360. Basis 1 uses actual days over
        // the actual year length computed by ActualYearFrac.
        double frac = basis switch
        {
            0 => Days360Count(s, e, false) / 360.0,
            1 => ActualYearFrac(s, e),
            4 => Days360Count(s, e, true) / 360.0,
            _ => days / denom
        };
        return FormulaValue.FromNumber(frac, FormulaDisplayHint.None);
    }

    /// <summary>
    /// Computes the 30/360 day count used by YEARFRAC, with a flag choosing European or US
    /// end-of-month rules.
    /// </summary>
    private static int Days360Count(DateTime start, DateTime end, bool european)
    {
        int sd = start.Day, ed = end.Day;
        if (european)
        {
            if (sd == 31) sd = 30;
            if (ed == 31) ed = 30;
        }
        else
        {
            bool startFebEnd = start.Month == 2 && sd == DateTime.DaysInMonth(start.Year, 2);
            bool endFebEnd = end.Month == 2 && ed == DateTime.DaysInMonth(end.Year, 2);
            // This test runs before the start day is adjusted, so a start on the 31st also
            // qualifies. Both February end-of-month flags are taken from the unadjusted days.
            if (ed == 31 && sd >= 30) ed = 30;
            if (sd == 31) sd = 30;
            // When both dates are the last day of February, both count as 30. For example,
            // 2023-02-28 to 2024-02-29 gives 360.
            if (startFebEnd && endFebEnd) ed = 30;
            if (startFebEnd) sd = 30;
        }
        return (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + (ed - sd);
    }

    /// <summary>
    /// Divides actual elapsed days by a year length that depends on the span: the length of the
    /// single year when both dates fall in the same year, 365 or 366 when the span is at most one
    /// year, and otherwise an average.
    /// </summary>
    private static double ActualYearFrac(DateTime start, DateTime end)
    {
        double days = (end - start).TotalDays;
        if (start.Year == end.Year)
            return days / (DateTime.IsLeapYear(start.Year) ? 366 : 365);
        if (end <= start.AddYears(1))
        {
            // The short-circuit means a February 29 DateTime is built only for leap years, where
            // that date exists. The divisor is 366 when a leap day falls inside the span.
            bool leap = (DateTime.IsLeapYear(start.Year) && start <= new DateTime(start.Year, 2, 29)) ||
                        (DateTime.IsLeapYear(end.Year) && end >= new DateTime(end.Year, 2, 29));
            return days / (leap ? 366 : 365);
        }
        double total = 0;
        for (int y = start.Year; y <= end.Year; y++) total += DateTime.IsLeapYear(y) ? 366 : 365;
        // Averages the lengths of every calendar year touched by the span. From 2023-01-01 to
        // 2025-01-01 this gives 731 days divided by 1096/3, which is about 2.0009.
        return days / (total / (end.Year - start.Year + 1));
    }

    private static HashSet<DateTime> CollectHolidays(List<FormulaValue> args, int idx, FormulaContext ctx)
    {
        var set = new HashSet<DateTime>();
        // When the holiday argument is missing or omitted, an empty set is returned, so no day is
        // excluded.
        if (args.Count <= idx || args[idx].IsOmitted) return set;
        // Flattening lets the holiday argument be a range or an array. Entries that do not parse
        // as dates are skipped, and each stored date has its time dropped.
        foreach (var v in FunctionRegistry.FlattenValues(new[] { args[idx] }, ctx))
        {
            if (FormulaValue.TryParseDateOrSerial(v, out var d)) set.Add(d.Date);
        }
        return set;
    }

    /// <summary>
    /// Codes 1 to 7 give two-day weekends and codes 11 to 17 give one-day weekends. Any other code
    /// falls back to Saturday and Sunday instead of producing an error. A new set is built on every
    /// call.
    /// </summary>
    private static HashSet<DayOfWeek> GetWeekendSet(int code) => code switch
    {
        1 => new HashSet<DayOfWeek> { DayOfWeek.Saturday, DayOfWeek.Sunday },
        2 => new HashSet<DayOfWeek> { DayOfWeek.Sunday, DayOfWeek.Monday },
        3 => new HashSet<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday },
        4 => new HashSet<DayOfWeek> { DayOfWeek.Tuesday, DayOfWeek.Wednesday },
        5 => new HashSet<DayOfWeek> { DayOfWeek.Wednesday, DayOfWeek.Thursday },
        6 => new HashSet<DayOfWeek> { DayOfWeek.Thursday, DayOfWeek.Friday },
        7 => new HashSet<DayOfWeek> { DayOfWeek.Friday, DayOfWeek.Saturday },
        11 => new HashSet<DayOfWeek> { DayOfWeek.Sunday },
        12 => new HashSet<DayOfWeek> { DayOfWeek.Monday },
        13 => new HashSet<DayOfWeek> { DayOfWeek.Tuesday },
        14 => new HashSet<DayOfWeek> { DayOfWeek.Wednesday },
        15 => new HashSet<DayOfWeek> { DayOfWeek.Thursday },
        16 => new HashSet<DayOfWeek> { DayOfWeek.Friday },
        17 => new HashSet<DayOfWeek> { DayOfWeek.Saturday },
        _ => new HashSet<DayOfWeek> { DayOfWeek.Saturday, DayOfWeek.Sunday }
    };
}
