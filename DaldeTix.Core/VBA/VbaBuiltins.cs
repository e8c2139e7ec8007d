/*
 * Implements the built-in function library and named constants for a VBA interpreter. BuildMap
 * fills one case-insensitive name-to-delegate map once, during static initialisation. Callers
 * check names with IsBuiltin and run them with Invoke, which strips a trailing '$' before lookup
 * and passes the already-evaluated argument list and the runtime to the delegate. Each delegate
 * reads arguments by position through Arg and HasArg, which treat absent slots and VbaMissingValue
 * markers as omitted, and converts them with VbaValueHelper. Shared state is limited to the static
 * random generator, which RANDOMIZE replaces and RND reads, and to runtime callbacks for message
 * boxes, input boxes and debug output.
 */
using System.Runtime.InteropServices;

namespace DaldeTix.Core.VBA;

/// <summary>
/// Built-in VBA function library (Section 8: Built-in Functions and Libraries).
/// </summary>
public static class VbaBuiltins
{
    /// <summary>
    /// Shared by every caller; RANDOMIZE swaps in a new instance, so RND after Randomize with the
    /// same seed repeats the same sequence.
    /// </summary>
    private static Random _rng = new Random();

    /// <summary>
    /// Constant names resolve without regard to case; values are boxed ints or strings. Colours
    /// keep red in the low byte, matching the RGB builtin: RGB(255, 0, 0) gives 0xFF, the same as
    /// vbRed.
    /// </summary>
    public static readonly Dictionary<string, object?> Constants = new(StringComparer.OrdinalIgnoreCase)
    {
        // String constants
        ["vbCrLf"] = "\r\n",
        ["vbNewLine"] = "\r\n",
        ["vbCr"] = "\r",
        ["vbLf"] = "\n",
        ["vbTab"] = "\t",
        ["vbNullString"] = string.Empty,
        ["vbNullChar"] = "\0",
        ["vbBack"] = "\b",
        ["vbFormFeed"] = "\f",
        ["vbVerticalTab"] = "\v",

        // Boolean
        ["vbTrue"] = -1,
        ["vbFalse"] = 0,
        ["vbUseDefault"] = -2,

        // MsgBox buttons
        ["vbOKOnly"] = 0,
        ["vbOKCancel"] = 1,
        ["vbAbortRetryIgnore"] = 2,
        ["vbYesNoCancel"] = 3,
        ["vbYesNo"] = 4,
        ["vbRetryCancel"] = 5,
        ["vbCritical"] = 16,
        ["vbQuestion"] = 32,
        ["vbExclamation"] = 48,
        ["vbInformation"] = 64,

        // MsgBox return
        ["vbOK"] = 1,
        ["vbCancel"] = 2,
        ["vbAbort"] = 3,
        ["vbRetry"] = 4,
        ["vbIgnore"] = 5,
        ["vbYes"] = 6,
        ["vbNo"] = 7,

        // String comparison
        ["vbBinaryCompare"] = 0,
        ["vbTextCompare"] = 1,

        // Case conversion
        ["vbUpperCase"] = 1,
        ["vbLowerCase"] = 2,
        ["vbProperCase"] = 3,
        ["vbWide"] = 4,
        ["vbNarrow"] = 8,
        ["vbKatakana"] = 16,
        ["vbHiragana"] = 32,

        // Weekday
        ["vbSunday"] = 1,
        ["vbMonday"] = 2,
        ["vbTuesday"] = 3,
        ["vbWednesday"] = 4,
        ["vbThursday"] = 5,
        ["vbFriday"] = 6,
        ["vbSaturday"] = 7,

        // Color constants
        ["vbBlack"] = 0,
        ["vbRed"] = 0xFF,
        ["vbGreen"] = 0xFF00,
        ["vbYellow"] = 0xFFFF,
        ["vbBlue"] = 0xFF0000,
        ["vbMagenta"] = 0xFF00FF,
        ["vbCyan"] = 0xFFFF00,
        ["vbWhite"] = 0xFFFFFF,

        // Excel constants
        ["xlUp"] = -4162,
        ["xlDown"] = -4121,
        ["xlToLeft"] = -4159,
        ["xlToRight"] = -4161,
        ["xlNone"] = -4142,
        ["xlAutomatic"] = -4105,
        ["xlCalculationAutomatic"] = -4105,
        ["xlCalculationManual"] = -4135,
        ["xlContinuous"] = 1,
        ["xlDash"] = -4115,
        ["xlDot"] = -4118,
        ["xlDouble"] = -4119,
        ["xlHairline"] = 1,
        ["xlThin"] = 2,
        ["xlMedium"] = -4138,
        ["xlThick"] = 4,
        ["xlLeft"] = -4131,
        ["xlCenter"] = -4108,
        ["xlRight"] = -4152,
        ["xlTop"] = -4160,
        ["xlBottom"] = -4107,
        ["xlValues"] = -4163,
        ["xlFormulas"] = -4123,
        ["xlNotes"] = -4144,
        ["xlWhole"] = 1,
        ["xlPart"] = 2,
        ["xlAscending"] = 1,
        ["xlDescending"] = 2,

        // MSO constants
        ["msoTrue"] = -1,
        ["msoFalse"] = 0,
    };

    /// <summary>
    /// All builtin functions, keyed by name (case-insensitive).
    /// </summary>
    private static readonly Dictionary<string, Func<List<object?>, VbaRuntime, object?>> BuiltinFuncs = BuildMap();

    /// <summary>
    /// Checks if a function name is a VBA builtin.
    /// </summary>
    public static bool IsBuiltin(string name)
    {
        // Blank or whitespace-only names are rejected before lookup.
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Strips the '$' suffix so "Left$" and "left" find the same entry.
        var key = NormalizeName(name);
        return BuiltinFuncs.ContainsKey(key);
    }

    /// <summary>
    /// Invokes a VBA builtin function by name.
    /// </summary>
    public static object? Invoke(string name, List<object?> args, VbaRuntime runtime)
    {
        // Uses the same normalisation as IsBuiltin, so any name IsBuiltin accepts dispatches here.
        var key = NormalizeName(name);
        if (BuiltinFuncs.TryGetValue(key, out var fn))
            return fn(args, runtime);

        // Names not in the map raise a runtime error rather than returning a value.
        throw new VbaRuntimeException($"Unknown builtin function: {name}");
    }

    /// <summary>
    /// Removes only one trailing '$'; any other characters, including a dot as in "Debug.Print",
    /// stay in the key.
    /// </summary>
    private static string NormalizeName(string name)
    {
        // Strip string suffix ($ from LEFT$, MID$, CHR$, etc.)
        if (name.EndsWith('$'))
            return name[..^1];
        return name;
    }

    /// <summary>
    /// Returns null for an index past the end or for a VbaMissingValue marker, so converters treat
    /// an omitted argument the same as an empty one.
    /// </summary>
    private static object? Arg(List<object?> args, int index)
        => index >= 0 && index < args.Count && args[index] is not VbaMissingValue ? args[index] : null;

    /// <summary>
    /// Distinguishes an omitted argument from one passed explicitly as null, which Arg alone cannot
    /// do.
    /// </summary>
    private static bool HasArg(List<object?> args, int index)
        => index >= 0 && index < args.Count && args[index] is not VbaMissingValue;

    /// <summary>
    /// Every builtin is registered here under its uppercase name. Some entries share a delegate
    /// instance, so aliases behave identically.
    /// </summary>
    private static Dictionary<string, Func<List<object?>, VbaRuntime, object?>> BuildMap()
    {
        // The comparer makes lookups case-insensitive. In the LEN entry that follows, an array
        // reports its first-dimension element count (bounds 0 to 4 give 5), and a zero-rank array
        // reports 0.
        var d = new Dictionary<string, Func<List<object?>, VbaRuntime, object?>>(StringComparer.OrdinalIgnoreCase);

        // ── STRING FUNCTIONS ──
        d["LEN"] = (a, _) => Arg(a, 0) is VbaArray arr ? (arr.Rank > 0 ? arr.GetUBound(1) - arr.GetLBound(1) + 1 : 0) : VbaValueHelper.ToStr(Arg(a, 0)).Length;

        // A negative count is clamped to 0, and a count at or beyond the length returns the whole
        // string.
        d["LEFT"] = (a, _) => { var s = VbaValueHelper.ToStr(Arg(a, 0)); var n = Math.Max(0, VbaValueHelper.ToInt(Arg(a, 1))); return n < s.Length ? s[..n] : s; };
        // With n = 0 the range s[^0..] is empty, so Right(s, 0) returns "".
        d["RIGHT"] = (a, _) => { var s = VbaValueHelper.ToStr(Arg(a, 0)); var n = Math.Max(0, VbaValueHelper.ToInt(Arg(a, 1))); return n < s.Length ? s[^n..] : s; };
        d["MID"] = (a, _) =>
        {
            // Mid(s, start, [length]) uses a 1-based start.
            var s = VbaValueHelper.ToStr(Arg(a, 0));
            // Converts to a 0-based index after clamping to at least 1. Mid("Hello", 2, 3) gives
            // index 1, and the length below yields "ell".
            var start = Math.Max(1, VbaValueHelper.ToInt(Arg(a, 1))) - 1;
            // A start past the end gives an empty string instead of an out-of-range exception.
            if (start >= s.Length) return string.Empty;
            // Checked with HasArg because an explicit length of 0 must give "", whereas an omitted
            // length means the rest of the string.
            if (HasArg(a, 2))
            {
                var len = Math.Max(0, VbaValueHelper.ToInt(Arg(a, 2)));
                // Caps the length at what remains, so Mid("Hello", 4, 10) returns "lo".
                return s.Substring(start, Math.Min(len, s.Length - start));
            }
            return s[start..];
        };

        // The longer string builtins are delegated to helper methods further down.
        d["INSTR"] = (a, _) => CallInStr(a);
        d["INSTRREV"] = (a, _) => CallInStrRev(a);
        d["REPLACE"] = (a, _) => CallReplace(a);
        d["SPLIT"] = (a, _) => CallSplit(a);
        d["JOIN"] = (a, _) => CallJoin(a);
        d["TRIM"] = (a, _) => VbaValueHelper.ToStr(Arg(a, 0)).Trim();
        d["LTRIM"] = (a, _) => VbaValueHelper.ToStr(Arg(a, 0)).TrimStart();
        d["RTRIM"] = (a, _) => VbaValueHelper.ToStr(Arg(a, 0)).TrimEnd();
        d["UCASE"] = (a, _) => VbaValueHelper.ToStr(Arg(a, 0)).ToUpperInvariant();
        d["LCASE"] = (a, _) => VbaValueHelper.ToStr(Arg(a, 0)).ToLowerInvariant();
        d["STRCONV"] = (a, _) => CallStrConv(a);
        // Compare mode 1 (vbTextCompare) is ordinal case-insensitive. Any other value, or an
        // omitted one, is ordinal.
        d["STRCOMP"] = (a, _) =>
        {
            var s1 = VbaValueHelper.ToStr(Arg(a, 0));
            var s2 = VbaValueHelper.ToStr(Arg(a, 1));
            var compare = HasArg(a, 2) ? VbaValueHelper.ToInt(Arg(a, 2)) : 0;
            var cmp = string.Compare(s1, s2, compare == 1 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            // string.Compare can return any magnitude, so the result is folded to -1, 0 or 1.
            return cmp < 0 ? -1 : cmp > 0 ? 1 : 0;
        };
        // A negative count gives an empty string.
        d["SPACE"] = (a, _) => new string(' ', Math.Max(0, VbaValueHelper.ToInt(Arg(a, 0))));
        // The character comes from the first char of a non-empty string. Otherwise it is a numeric
        // code clamped to 0..65535, so String(3, 65) and String(3, "A") both give "AAA".
        d["STRING"] = (a, _) => { var n = Math.Max(0, VbaValueHelper.ToInt(Arg(a, 0))); var c = VbaValueHelper.Unwrap(Arg(a, 1)); return new string(c is string cs && cs.Length > 0 ? cs[0] : (char)Math.Clamp(VbaValueHelper.ToInt(c), 0, 65535), n); };
        // The conditional's type is int, so this returns the UTF-16 code unit as a number; an
        // empty string gives 0.
        d["ASC"] = (a, _) => { var s = VbaValueHelper.ToStr(Arg(a, 0)); return s.Length > 0 ? s[0] : 0; };
        // ASCW shares the ASC delegate, so both return the same UTF-16 code.
        d["ASCW"] = d["ASC"];
        // The code is clamped to 0..65535 before the char cast, so out-of-range values produce
        // U+0000 or U+FFFF instead of wrapping.
        d["CHR"] = (a, _) => ((char)Math.Clamp(VbaValueHelper.ToInt(Arg(a, 0)), 0, 65535)).ToString();
        d["CHRW"] = d["CHR"];
        // Reverses UTF-16 code units, so surrogate pairs are split.
        d["STRREVERSE"] = (a, _) => new string(VbaValueHelper.ToStr(Arg(a, 0)).Reverse().ToArray());
        d["FORMAT"] = (a, _) => CallFormat(a);
        // Non-negative numbers, including zero, get a leading space: Str(5) is " 5" and Str(-5) is
        // "-5".
        d["STR"] = (a, _) => { var n = VbaValueHelper.ToDouble(Arg(a, 0)); return (n >= 0 ? " " : "") + n.ToString(System.Globalization.CultureInfo.InvariantCulture); };
        d["VAL"] = (a, _) => ParseVal(VbaValueHelper.ToStr(Arg(a, 0)));
        // Truncates toward zero first. Negative values print as 64-bit two's complement, so
        // Hex(-1) gives sixteen F digits.
        d["HEX"] = (a, _) => ((long)Math.Truncate(VbaValueHelper.ToDouble(Arg(a, 0)))).ToString("X", System.Globalization.CultureInfo.InvariantCulture);
        // Convert.ToString with base 8 also prints negative values as 64-bit two's complement.
        d["OCT"] = (a, _) => Convert.ToString((long)Math.Truncate(VbaValueHelper.ToDouble(Arg(a, 0))), 8);

        // ── MATH FUNCTIONS ──
        d["ABS"] = (a, _) => Math.Abs(VbaValueHelper.ToDouble(Arg(a, 0)));
        // Int floors toward negative infinity (Int(-2.5) is -3), while Fix below truncates
        // (Fix(-2.5) is -2).
        d["INT"] = (a, _) => Math.Floor(VbaValueHelper.ToDouble(Arg(a, 0)));
        d["FIX"] = (a, _) => Math.Truncate(VbaValueHelper.ToDouble(Arg(a, 0)));
        // Digits are clamped to 0..15, the range Math.Round accepts for doubles. Ties go to even:
        // Round(2.5) is 2 and Round(3.5) is 4.
        d["ROUND"] = (a, _) => Math.Round(VbaValueHelper.ToDouble(Arg(a, 0)), HasArg(a, 1) ? Math.Clamp(VbaValueHelper.ToInt(Arg(a, 1)), 0, 15) : 0, MidpointRounding.ToEven);
        d["SGN"] = (a, _) => Math.Sign(VbaValueHelper.ToDouble(Arg(a, 0)));
        // Negative input is clamped to 0, so Sqr(-4) returns 0 instead of NaN.
        d["SQR"] = (a, _) => Math.Sqrt(Math.Max(0, VbaValueHelper.ToDouble(Arg(a, 0))));
        d["EXP"] = (a, _) => Math.Exp(VbaValueHelper.ToDouble(Arg(a, 0)));
        // Follows Math.Log: 0 gives negative infinity and negatives give NaN, with no runtime
        // error.
        d["LOG"] = (a, _) => Math.Log(VbaValueHelper.ToDouble(Arg(a, 0)));
        d["SIN"] = (a, _) => Math.Sin(VbaValueHelper.ToDouble(Arg(a, 0)));
        d["COS"] = (a, _) => Math.Cos(VbaValueHelper.ToDouble(Arg(a, 0)));
        d["TAN"] = (a, _) => Math.Tan(VbaValueHelper.ToDouble(Arg(a, 0)));
        d["ATN"] = (a, _) => Math.Atan(VbaValueHelper.ToDouble(Arg(a, 0)));
        // Arguments are ignored; each call draws the next value from the shared generator.
        d["RND"] = (_, _) => _rng.NextDouble();
        // With a seed the sequence becomes reproducible. Without one a fresh time-seeded generator
        // is used.
        d["RANDOMIZE"] = (a, _) => { _rng = HasArg(a, 0) ? new Random(VbaValueHelper.ToInt(Arg(a, 0))) : new Random(); return null; };

        // ── DATE/TIME FUNCTIONS ──
        d["NOW"] = (_, _) => DateTime.Now;
        // Three or more arguments are routed to BuildDate, like DateSerial; otherwise midnight
        // today is returned.
        d["DATE"] = (a, _) => a.Count >= 3 ? BuildDate(a) : DateTime.Today;
        // Alias sharing the DATE delegate.
        d["DATA"] = d["DATE"];
        // Returns a formatted string, not a DateTime, so callers get text such as "14:05:09".
        d["TIME"] = (_, _) => DateTime.Now.ToString("HH:mm:ss");
        // Seconds since local midnight, including the fractional part.
        d["TIMER"] = (_, _) => DateTime.Now.TimeOfDay.TotalSeconds;
        // Builds the date by rolling offsets from 1 January, so out-of-range months and days carry
        // over; see BuildDate.
        d["DATESERIAL"] = (a, _) => BuildDate(a);
        // Anchored on 1899-12-30, day zero of OLE Automation dates. Each component is clamped
        // instead of rolled, so TimeSerial(25, 0, 0) gives 23:00:00.
        d["TIMESERIAL"] = (a, _) => new DateTime(1899, 12, 30, Math.Clamp(VbaValueHelper.ToInt(Arg(a, 0)), 0, 23), Math.Clamp(VbaValueHelper.ToInt(Arg(a, 1)), 0, 59), Math.Clamp(VbaValueHelper.ToInt(Arg(a, 2)), 0, 59));
        // .Date drops the time part. An unparseable value falls back to today rather than raising
        // an error.
        d["DATEVALUE"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Date : DateTime.Today;
        // Returns the full parsed value, date part included. Failure again yields today.
        d["TIMEVALUE"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt : DateTime.Today;
        // This group of date-part extractors returns 0 when the argument cannot be read as a date.
        d["YEAR"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Year : 0;
        d["MONTH"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Month : 0;
        d["DAY"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Day : 0;
        d["HOUR"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Hour : 0;
        d["MINUTE"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Minute : 0;
        d["SECOND"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt.Second : 0;
        // DayOfWeek numbers Sunday as 0, so adding 1 matches vbSunday = 1 through vbSaturday = 7.
        d["WEEKDAY"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? (int)dt.DayOfWeek + 1 : 0;
        // Maps the VBA 1..7 numbering onto DayOfWeek: 1 gives Sunday, 7 gives Saturday, and 0
        // gives (0 - 1 + 7) % 7 = 6, also Saturday. Names use the current culture.
        d["WEEKDAYNAME"] = (a, _) => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)(((VbaValueHelper.ToInt(Arg(a, 0)) - 1) + 7) % 7));
        // The month is clamped to 1..12, so 13 returns December's name in the current culture.
        d["MONTHNAME"] = (a, _) => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Math.Clamp(VbaValueHelper.ToInt(Arg(a, 0)), 1, 12));
        d["DATEADD"] = (a, _) => CallDateAdd(a);
        d["DATEDIFF"] = (a, _) => CallDateDiff(a);
        d["DATEPART"] = (a, _) => CallDatePart(a);
        // Accepts anything TryParseDate accepts: DateTime values, OLE Automation doubles and
        // strings parsable in the current or invariant culture.
        d["ISDATE"] = (a, _rt) => TryParseDate(Arg(a, 0), out var dt);

        // ── CONVERSION ──
        d["CBOOL"] = (a, _) => VbaValueHelper.ToBool(Arg(a, 0));
        // Clamps to 0..255 and then truncates instead of rounding, so CByte(3.7) gives 3.
        d["CBYTE"] = (a, _) => (int)Math.Clamp(VbaValueHelper.ToDouble(Arg(a, 0)), 0, 255);
        // Rounds half to even before the cast: CInt(2.5) is 2 and CInt(3.5) is 4.
        d["CINT"] = (a, _) => (int)Math.Round(VbaValueHelper.ToDouble(Arg(a, 0)), MidpointRounding.ToEven);
        // Rounds half to even through long and then returns the result as a double.
        d["CLNG"] = (a, _) => (double)(long)Math.Round(VbaValueHelper.ToDouble(Arg(a, 0)), MidpointRounding.ToEven);
        d["CSNG"] = (a, _) => VbaValueHelper.ToDouble(Arg(a, 0));
        d["CDBL"] = (a, _) => VbaValueHelper.ToDouble(Arg(a, 0));
        d["CDEC"] = (a, _) => VbaValueHelper.ToDouble(Arg(a, 0));
        // Math.Round with four digits uses its default midpoint rule, round half to even.
        d["CCUR"] = (a, _) => Math.Round(VbaValueHelper.ToDouble(Arg(a, 0)), 4);
        d["CSTR"] = (a, _) => VbaValueHelper.ToStr(Arg(a, 0));
        d["CDATE"] = (a, _) => TryParseDate(Arg(a, 0), out var dt) ? dt : DateTime.Today;
        // Returns the unwrapped underlying value.
        d["CVAR"] = (a, _) => VbaValueHelper.Unwrap(Arg(a, 0));

        // ── INFO/TYPE FUNCTIONS ──
        d["ISNUMERIC"] = (a, _rt) =>
        {
            // Unwrapped first, so a wrapped number counts as numeric.
            var v = VbaValueHelper.Unwrap(Arg(a, 0));
            // Any CLR numeric type counts; bool does not, so IsNumeric(True) is False.
            if (v is int or long or double or float or decimal) return true;
            // NumberStyles.Any accepts signs, thousands separators, currency symbols, parentheses
            // and exponents, parsed with invariant culture.
            if (v is string s && !string.IsNullOrWhiteSpace(s))
                return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);
            // Null, blank strings and all other types are not numeric.
            return false;
        };
        // Null counts as empty. An empty string counts only when the raw first argument is not
        // itself a string, so a value that unwraps to "" is empty while a literal "" is not.
        d["ISEMPTY"] = (a, _) => { var v = VbaValueHelper.Unwrap(Arg(a, 0)); return v is null || (v is string s && s.Length == 0 && a[0] is not string); };
        // Only DBNull counts as Null; a plain null is Empty, not Null.
        d["ISNULL"] = (a, _) => Arg(a, 0) == DBNull.Value;
        d["ISARRAY"] = (a, _) => Arg(a, 0) is VbaArray;
        // Arrays are explicitly excluded even if they match IVbaObject.
        d["ISOBJECT"] = (a, _) => Arg(a, 0) is IVbaObject obj && obj is not VbaArray;
        // Besides error objects, any text starting with '#' is treated as an error value.
        d["ISERROR"] = (a, _) => Arg(a, 0) is VbaErrObject || VbaValueHelper.ToStr(Arg(a, 0)).StartsWith('#');
        // Reads the raw list, because Arg maps the missing marker to null and would hide it.
        d["ISMISSING"] = (a, _) => a.Count == 0 || a[0] is VbaMissingValue;
        // Uses Arg, so an omitted argument reaches the helper as null.
        d["TYPENAME"] = (a, _) => CallTypeName(Arg(a, 0));
        d["VARTYPE"] = (a, _) => CallVarType(Arg(a, 0));
        // Builds a zero-based array from the raw argument list, so Array() yields an empty array.
        d["ARRAY"] = (a, _) => VbaArray.From1D(a.ToList(), 0);
        // The dimension defaults to 1. A non-array returns 0 for LBound and, on the next line, -1
        // for UBound, so For i = LBound(x) To UBound(x) runs zero times.
        d["LBOUND"] = (a, _) => (Arg(a, 0) as VbaArray)?.GetLBound(HasArg(a, 1) ? VbaValueHelper.ToInt(Arg(a, 1)) : 1) ?? 0;
        d["UBOUND"] = (a, _) => (Arg(a, 0) as VbaArray)?.GetUBound(HasArg(a, 1) ? VbaValueHelper.ToInt(Arg(a, 1)) : 1) ?? -1;
        d["FILTER"] = (a, _) => CallArrayFilter(a);
        // Both branches are evaluated before the call, so IIf does not short-circuit.
        d["IIF"] = (a, _) => VbaValueHelper.ToBool(Arg(a, 0)) ? Arg(a, 1) : Arg(a, 2);
        // Index 1 selects a[1], the first choice: Choose(2, "a", "b") gives "b". Out-of-range
        // indexes give null.
        d["CHOOSE"] = (a, _) => { var idx = VbaValueHelper.ToInt(Arg(a, 0)); return idx >= 1 && idx < a.Count ? a[idx] : null; };
        // Reads condition/value pairs in order and returns the first value whose condition is
        // true. A trailing unpaired argument is ignored, and no match gives null.
        d["SWITCH"] = (a, _) => { for (var i = 0; i + 1 < a.Count; i += 2) { if (VbaValueHelper.ToBool(a[i])) return a[i + 1]; } return null; };

        // ── COLOR FUNCTIONS ──
        d["RGB"] = (a, _) =>
        {
            // Each channel is clamped to 0..255 so it cannot spill into a neighbouring byte.
            int r = Math.Clamp(VbaValueHelper.ToInt(Arg(a, 0)), 0, 255);
            int g = Math.Clamp(VbaValueHelper.ToInt(Arg(a, 1)), 0, 255);
            int b = Math.Clamp(VbaValueHelper.ToInt(Arg(a, 2)), 0, 255);
            // Red occupies the low byte: RGB(1, 2, 3) = 1 + 512 + 196608 = 197121.
            return r | (g << 8) | (b << 16);
        };
        // Indexes 0 to 14 map to fixed colours; any other index gives 0xFFFFFF.
        d["QBCOLOR"] = (a, _) => VbaValueHelper.ToInt(Arg(a, 0)) switch
        {
            0 => 0,
            1 => 0x800000,
            2 => 0x008000,
            3 => 0x808000,
            4 => 0x000080,
            5 => 0x800080,
            6 => 0x008080,
            7 => 0xC0C0C0,
            8 => 0x808080,
            9 => 0xFF0000,
            10 => 0x00FF00,
            11 => 0xFFFF00,
            12 => 0x0000FF,
            13 => 0xFF00FF,
            14 => 0x00FFFF,
            _ => 0xFFFFFF,
        };

        // ── MISC FUNCTIONS ──
        d["CREATEOBJECT"] = (a, _) =>
        {
            // Matches by substring of the class name, ignoring case.
            var cls = VbaValueHelper.ToStr(Arg(a, 0));
            if (cls.Contains("Dictionary", StringComparison.OrdinalIgnoreCase)) return new VbaDictionary();
            if (cls.Contains("Collection", StringComparison.OrdinalIgnoreCase)) return new VbaCollection();
            // Any other class name still yields a dictionary rather than an error.
            return new VbaDictionary();
        };

        // See CallMsgBox for how the title and return code are chosen.
        d["MSGBOX"] = (a, rt) => CallMsgBox(a, rt);
        // If the runtime has no input handler, or the handler returns null, the result is an empty
        // string.
        d["INPUTBOX"] = (a, rt) => { var prompt = VbaValueHelper.ToStr(Arg(a, 0)); return rt.OnInputBox?.Invoke(prompt) ?? ""; };
        // The cast gives the lambda an object? return type; the call always returns 0.
        d["DOEVENTS"] = (_, _) => (object?)0;
        d["BEEP"] = (_, _) => null;
        // An undefined variable gives an empty string instead of null.
        d["ENVIRON"] = (a, _) => System.Environment.GetEnvironmentVariable(VbaValueHelper.ToStr(Arg(a, 0))) ?? "";
        // All raw arguments are joined with single spaces, including any missing markers converted
        // by ToStr. The key contains a dot, so callers must pass "Debug.Print" as a single name.
        d["DEBUG.PRINT"] = (a, rt) => { rt.DebugPrint(string.Join(" ", a.Select(VbaValueHelper.ToStr))); return null; };
        // PRINT reuses the same delegate and writes to the same debug output.
        d["PRINT"] = d["DEBUG.PRINT"];

        // QBasic-specific stubs
        d["STOP"] = (_, _) => null;

        // The map is complete here and is assigned once to the static BuiltinFuncs field.
        return d;
    }

    // ── HELPER IMPLEMENTATIONS ──

    private static object CallMsgBox(List<object?> a, VbaRuntime rt)
    {
        // MsgBox(prompt, [buttons], [title]): the buttons value plays no part here.
        var prompt = VbaValueHelper.ToStr(Arg(a, 0));
        // Default title used when no title argument is supplied.
        var title = "JalraTia VBA";

        // An explicit third argument wins. Otherwise a second argument that is a non-integer
        // string is taken as the title, which supports MsgBox(prompt, title).
        if (HasArg(a, 2))
            title = VbaValueHelper.ToStr(Arg(a, 2));
        else if (HasArg(a, 1) && Arg(a, 1) is string ts && !int.TryParse(ts, out _))
            title = ts;

        // The runtime handler receives only the prompt and title and returns text.
        var result = rt.OnMsgBox?.Invoke(prompt, title);
        // A numeric reply such as "6" (vbYes) is passed through as the return code.
        if (int.TryParse(result, out var code)) return code;
        // Any non-numeric reply, or a missing handler, is reported as vbOK.
        return 1; // vbOK
    }

    private static int CallInStr(List<object?> a)
    {
        // offset shifts the remaining parameters by one when a leading start position is present.
        int start = 1, offset = 0;
        // InStr([start,] string1, string2, [compare])
        if (a.Count >= 3 && (Arg(a, 0) is int or long or double))
        {
            // The leading start is recognised only with three or more arguments and a numeric
            // first value; a numeric string such as "2" is treated as the text to search. The
            // start is clamped to at least 1.
            start = Math.Max(1, VbaValueHelper.ToInt(Arg(a, 0)));
            offset = 1;
        }
        // s1 is the text searched and s2 is the text sought, read after any leading start.
        var s1 = VbaValueHelper.ToStr(Arg(a, offset));
        var s2 = VbaValueHelper.ToStr(Arg(a, offset + 1));
        // Compare mode 1 selects a case-insensitive search; any other value is ordinal.
        int compare = HasArg(a, offset + 2) ? VbaValueHelper.ToInt(Arg(a, offset + 2)) : 0;

        // A start one past the end is still allowed: InStr(4, "abc", "") returns 4.
        if (start - 1 > s1.Length) return 0;
        // An empty search string matches at the start position.
        if (s2.Length == 0) return start; // Empty search returns start position

        var comparison = compare == 1 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Searches from the 0-based start: InStr(2, "abcabc", "c") searches from index 1, finds
        // index 2 and returns 3.
        var idx = s1.IndexOf(s2, start - 1, comparison);
        return idx < 0 ? 0 : idx + 1;
    }

    private static int CallInStrRev(List<object?> a)
    {
        // InStrRev(string1, string2, [start], [compare])
        var s1 = VbaValueHelper.ToStr(Arg(a, 0));
        // InStrRev(string1, string2, [start], [compare]).
        var s2 = VbaValueHelper.ToStr(Arg(a, 1));
        // -1 means search from the end, as when start is omitted.
        int start = HasArg(a, 2) ? VbaValueHelper.ToInt(Arg(a, 2)) : -1;
        int compare = HasArg(a, 3) ? VbaValueHelper.ToInt(Arg(a, 3)) : 0;

        // An empty source never matches, which also keeps searchStart from becoming -1 below.
        if (s1.Length == 0) return 0;
        // The start is 1-based and capped at the last index. A start of 0 gives -1 and returns 0
        // on the next line.
        int searchStart = start < 0 ? s1.Length - 1 : Math.Min(s1.Length - 1, start - 1);
        if (searchStart < 0) return 0;

        var comparison = compare == 1 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Searches backward from searchStart: InStrRev("abcabc", "c") finds index 5 and returns 6.
        int idx = s1.LastIndexOf(s2, searchStart, comparison);
        return idx < 0 ? 0 : idx + 1;
    }

    private static string CallReplace(List<object?> a)
    {
        // Replace(expression, find, replacement, [start], [count], [compare])
        var s = VbaValueHelper.ToStr(Arg(a, 0));
        // The three required arguments are converted to strings; omitted ones become empty
        // strings.
        var find = VbaValueHelper.ToStr(Arg(a, 1));
        var replacement = VbaValueHelper.ToStr(Arg(a, 2));
        // start defaults to 1 and count defaults to -1, meaning replace every occurrence.
        int start = HasArg(a, 3) ? VbaValueHelper.ToInt(Arg(a, 3)) : 1;
        int count = HasArg(a, 4) ? VbaValueHelper.ToInt(Arg(a, 4)) : -1;
        // Characters before start are removed from the result, not just skipped: Replace("abcabc",
        // "b", "X", 3) works on "cabc" and returns "caXc".
        if (start > 1) s = start - 1 < s.Length ? s[(start - 1)..] : string.Empty;

        // An empty find string returns the (possibly shortened) text unchanged.
        if (string.IsNullOrEmpty(find)) return s;

        int compare = HasArg(a, 5) ? VbaValueHelper.ToInt(Arg(a, 5)) : 0;
        var comparison = compare == 1 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // A negative count replaces every occurrence in a single call.
        if (count < 0) return s.Replace(find, replacement, comparison);

        // A bounded count rebuilds the string, copying text between matches and inserting the
        // replacement at most count times.
        var sb = new System.Text.StringBuilder();
        int pos = 0;
        // A count of 0 never enters the loop and returns the text unchanged.
        while (count-- > 0)
        {
            int idx = s.IndexOf(find, pos, comparison);
            if (idx < 0) break;
            sb.Append(s, pos, idx - pos).Append(replacement);
            // The search resumes after the replaced text, so matches never overlap.
            pos = idx + find.Length;
        }
        // Appends whatever follows the last replacement or the point where the count ran out.
        sb.Append(s, pos, s.Length - pos);
        return sb.ToString();
    }

    private static VbaArray CallSplit(List<object?> a)
    {
        // Split(expression, [delimiter], [limit]).
        var expression = VbaValueHelper.ToStr(Arg(a, 0));
        // VBA 7.1: default delimiter is space " "; explicit "" returns the whole string
        var delimiter = HasArg(a, 1) ? VbaValueHelper.ToStr(Arg(a, 1)) : " ";
        // -1 means no limit.
        int limit = HasArg(a, 2) ? VbaValueHelper.ToInt(Arg(a, 2)) : -1;

        // An empty input gives bounds 0..-1, an array with no elements whose UBound is -1.
        if (string.IsNullOrEmpty(expression))
            return new VbaArray(new[] { new VbaArray.DimBound(0, -1) }); // empty array

        string[] parts;
        // An explicit empty delimiter leaves the whole string as one element.
        if (delimiter.Length == 0)
            parts = new[] { expression }; // no split when delimiter is ""
        else if (limit > 0)
            parts = expression.Split(new[] { delimiter }, limit, StringSplitOptions.None);
        else
            parts = expression.Split(new[] { delimiter }, StringSplitOptions.None);
        // The result is zero-based: Split("a,b,c", ",", 2) gives "a" and "b,c", because the last
        // element keeps the remainder.
        return VbaArray.From1D(parts.Cast<object?>().ToList(), 0);
    }

    private static string CallJoin(List<object?> a)
    {
        // The delimiter defaults to a single space when omitted.
        var delimiter = HasArg(a, 1) ? VbaValueHelper.ToStr(Arg(a, 1)) : " ";
        // Each element is converted with ToStr, whatever the array's bounds.
        if (Arg(a, 0) is VbaArray arr) return string.Join(delimiter, arr.Select(VbaValueHelper.ToStr));
        // A non-array argument is returned as its string form.
        return VbaValueHelper.ToStr(Arg(a, 0));
    }

    private static string CallStrConv(List<object?> a)
    {
        // StrConv(string, conversion): the conversion is read as bit flags.
        var s = VbaValueHelper.ToStr(Arg(a, 0));
        // Flags other than the 1 and 2 bits (vbWide, vbNarrow and the kana flags) have no effect
        // here.
        int conv = VbaValueHelper.ToInt(Arg(a, 1));

        // vbProperCase (3) sets both bits, so upper-then-lower runs first and is overridden by the
        // title-casing step below.
        if ((conv & 1) != 0) s = s.ToUpperInvariant();          // vbUpperCase
        if ((conv & 2) != 0) s = s.ToLowerInvariant();          // vbLowerCase
        // Lowercasing before ToTitleCase matters because ToTitleCase leaves all-caps words alone:
        // "hello WORLD" becomes "Hello World".
        if ((conv & 3) == 3)  // vbProperCase = 1 + 2
            s = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());

        // The string is returned with the conversions applied in flag order.
        return s;
    }

    private static string CallFormat(List<object?> a)
    {
        // Format(value, [format]): the value is unwrapped so dates and numbers can be matched by
        // type.
        var val = VbaValueHelper.Unwrap(Arg(a, 0));
        // A missing format argument becomes an empty string.
        var fmtStr = HasArg(a, 1) ? VbaValueHelper.ToStr(Arg(a, 1)) : string.Empty;

        // Without a format the value's default string form is returned.
        if (string.IsNullOrEmpty(fmtStr))
            return VbaValueHelper.ToStr(val);

        if (val is DateTime dt)
        {
            // Translates VBA date tokens into .NET ones. The order matters: "mm" becomes month
            // "MM" before "nn" becomes minute "mm", so the minutes token is not converted again.
            // "hh" maps to 24-hour "HH".
            var netFmt = fmtStr
                .Replace("yyyy", "yyyy").Replace("yy", "yy")
                .Replace("mm", "MM").Replace("dd", "dd")
                .Replace("hh", "HH").Replace("nn", "mm")
                .Replace("ss", "ss");
            // Rendered with the current culture, so month and day names are localised.
            return dt.ToString(netFmt, System.Globalization.CultureInfo.CurrentCulture);
        }

        double d = VbaValueHelper.ToDouble(val);
        // Basic numeric formats
        if (fmtStr.Contains('#') || fmtStr.Contains('0') || fmtStr.Contains('%'))
            return d.ToString(fmtStr, System.Globalization.CultureInfo.InvariantCulture);

        // Fall through to basic
        return DaldeTix.Core.Excel.CellFormatter.FormatValue(VbaValueHelper.ToStr(val), fmtStr);
    }

    /// <summary>
    /// Reads the longest numeric prefix: Val("12.5.3") gives 12.5, Val(" 1 2 3") gives 123 because
    /// inner spaces are skipped, and Val("abc") gives 0.
    /// </summary>
    private static double ParseVal(string s)
    {
        // VBA Val() stops at first non-numeric character
        s = s.TrimStart();
        // Accumulates only the characters that form the number.
        var sb = new System.Text.StringBuilder();
        // Only the first '.' is accepted; a second one ends the scan.
        bool hasDecimal = false;

        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A sign is accepted only as the first character after the leading trim.
            if ((c == '-' || c == '+') && i == 0) { sb.Append(c); continue; }
            if (char.IsDigit(c)) { sb.Append(c); continue; }
            if (c == '.' && !hasDecimal) { hasDecimal = true; sb.Append(c); continue; }
            // Whitespace inside the number is skipped, not treated as a terminator.
            if (char.IsWhiteSpace(c)) continue;
            // Any other character, including 'e', ends the scan, so Val("1e3") gives 1.
            break;
        }

        // An empty or sign-only prefix fails to parse and yields 0.
        return double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0;
    }

    /// <summary>
    /// Reads year, month and day as VBA DateSerial arguments.
    /// </summary>
    private static DateTime BuildDate(List<object?> a)
    {
        int year = VbaValueHelper.ToInt(Arg(a, 0));
        int month = VbaValueHelper.ToInt(Arg(a, 1));
        int day = VbaValueHelper.ToInt(Arg(a, 2));

        // Two-digit years are placed in the 2000s: 24 becomes 2024, 99 becomes 2099.
        if (year < 100) year += 2000;
        try
        {
            // Adds month and day as offsets from 1 January so overflow rolls over. Month 14 of
            // 2024 gives 2025-02-01, and day 0 of March 2024 gives 2024-02-29.
            var dt = new DateTime(year, 1, 1);
            dt = dt.AddMonths(month - 1);
            dt = dt.AddDays(day - 1);
            return dt;
        }
        catch
        {
            // Any out-of-range result falls back to today instead of raising an error.
            return DateTime.Today;
        }
    }

    private static bool TryParseDate(object? val, out DateTime dt)
    {
        // Unwrapped first so wrapped dates and numbers are recognised by type.
        val = VbaValueHelper.Unwrap(val);
        if (val is DateTime d)
        {
            // DateTime values are used unchanged.
            dt = d;
            return true;
        }
        // Try OLE Automation date (double)
        if (val is double oa)
        {
            // A double is read as an OLE Automation date. Values outside its range throw, are
            // caught, and fall through to string parsing.
            try { dt = DateTime.FromOADate(oa); return true; }
            catch { }
        }
        // Everything else, ints included, is converted to text and parsed.
        var s = VbaValueHelper.ToStr(val);
        // Tries the current culture first, then the invariant culture. If both fail, the method
        // returns false and dt holds DateTime.MinValue.
        return DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dt)
            || DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt);
    }

    private static DateTime CallDateAdd(List<object?> a)
    {
        // Intervals are matched in lowercase, so "YYYY" works too.
        var interval = VbaValueHelper.ToStr(Arg(a, 0)).ToLowerInvariant();
        // number is converted with ToInt; the date argument is third.
        int number = VbaValueHelper.ToInt(Arg(a, 1));
        // An unreadable start date falls back to today.
        if (!TryParseDate(Arg(a, 2), out var dt)) dt = DateTime.Today;

        // "d", "w" and "y" all add days, "q" adds three months per step, and "ww" adds seven days.
        // An unrecognised interval returns the date unchanged.
        return interval switch
        {
            "yyyy" => dt.AddYears(number),
            "q" => dt.AddMonths(number * 3),
            "m" => dt.AddMonths(number),
            "d" or "w" or "y" => dt.AddDays(number),
            "ww" => dt.AddDays(number * 7),
            "h" => dt.AddHours(number),
            "n" => dt.AddMinutes(number),
            "s" => dt.AddSeconds(number),
            _ => dt,
        };
    }

    private static long CallDateDiff(List<object?> a)
    {
        // DateDiff(interval, date1, date2): a positive result means date2 is later.
        var interval = VbaValueHelper.ToStr(Arg(a, 0)).ToLowerInvariant();
        // Unreadable dates fall back to today, so a single bad argument measures against today.
        if (!TryParseDate(Arg(a, 1), out var dt1)) dt1 = DateTime.Today;
        if (!TryParseDate(Arg(a, 2), out var dt2)) dt2 = DateTime.Today;

        // "yyyy" and "m" count calendar boundaries and ignore the day: 31 Jan to 1 Feb is 1 month.
        // "d" and "y" compare dates only, "ww" truncates days / 7, and h/n/s use full timestamps
        // truncated toward zero. Intervals not listed, such as "q" and "w", give 0.
        return interval switch
        {
            "yyyy" => dt2.Year - dt1.Year,
            "m" => (dt2.Year - dt1.Year) * 12 + dt2.Month - dt1.Month,
            "d" or "y" => (long)(dt2.Date - dt1.Date).TotalDays,
            "ww" => (long)((dt2.Date - dt1.Date).TotalDays / 7),
            "h" => (long)(dt2 - dt1).TotalHours,
            "n" => (long)(dt2 - dt1).TotalMinutes,
            "s" => (long)(dt2 - dt1).TotalSeconds,
            _ => 0,
        };
    }

    private static int CallDatePart(List<object?> a)
    {
        // DatePart(interval, date): the interval is matched in lowercase.
        var interval = VbaValueHelper.ToStr(Arg(a, 0)).ToLowerInvariant();
        // An unreadable date returns 0 for any interval.
        if (!TryParseDate(Arg(a, 1), out var dt)) return 0;

        // "w" numbers Sunday as 1, and "q" gives (month - 1) / 3 + 1, so May returns 2. Unlisted
        // intervals give 0.
        return interval switch
        {
            "yyyy" => dt.Year,
            "m" => dt.Month,
            "d" => dt.Day,
            "y" => dt.DayOfYear,
            "w" => (int)dt.DayOfWeek + 1,
            "q" => (dt.Month - 1) / 3 + 1,
            "h" => dt.Hour,
            "n" => dt.Minute,
            "s" => dt.Second,
            _ => 0,
        };
    }

    /// <summary>
    /// Maps interpreter values to VBA type names, checked in this order.
    /// </summary>
    private static string CallTypeName(object? val)
    {
        // Null stands for an uninitialised Variant.
        if (val is null) return "Empty";
        if (val is DBNull) return "Null";
        if (val is bool) return "Boolean";
        // The interpreter's int is reported as VBA Long.
        if (val is int) return "Long";
        if (val is double) return "Double";
        if (val is string) return "String";
        if (val is DateTime) return "Date";
        if (val is VbaArray) return "Variant()";
        if (val is VbaRange) return "Range";
        if (val is VbaDictionary) return "Dictionary";
        if (val is VbaCollection) return "Collection";
        // Unlisted CLR types fall back to their .NET type name, so a long reports "Int64".
        return val.GetType().Name;
    }

    /// <summary>
    /// VbaArray is matched before IVbaObject, so arrays report 8204 (8192 + 12) rather than 9.
    /// Types not listed, such as long or decimal, report 12.
    /// </summary>
    private static int CallVarType(object? val)
    {
        // VarType constants
        return val switch
        {
            null => 0,       // vbEmpty
            DBNull => 1,     // vbNull
            int => 3,        // vbLong
            double => 5,     // vbDouble
            DateTime => 7,   // vbDate
            string => 8,     // vbString
            VbaArray => 8204, // vbArray + vbVariant
            IVbaObject => 9, // vbObject
            bool => 11,      // vbBoolean
            _ => 12,         // vbVariant
        };
    }

    /// <summary>
    /// Filter(source, match, [include], [compare]).
    /// </summary>
    private static VbaArray CallArrayFilter(List<object?> a)
    {
        // A non-array source gives an empty array with bounds 0..-1.
        if (Arg(a, 0) is not VbaArray source)
            return new VbaArray(new[] { new VbaArray.DimBound(0, -1) });

        // An empty match string is contained in every item, so all items pass when include is
        // true.
        var value = VbaValueHelper.ToStr(Arg(a, 1));
        // include defaults to true when omitted.
        var include = !HasArg(a, 2) || VbaValueHelper.ToBool(Arg(a, 2));
        // Compare mode 1 selects case-insensitive matching; any other value is ordinal.
        var compare = HasArg(a, 3) ? VbaValueHelper.ToInt(Arg(a, 3)) : 0;
        var comparison = compare == 1 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // Collects kept items in source order.
        var filtered = new List<object?>();
        foreach (var item in source)
        {
            // Items are matched and stored as strings, so the result holds text rather than the
            // original values.
            var s = VbaValueHelper.ToStr(item);
            bool matches = s.Contains(value, comparison);
            // Keeps matches when include is true and non-matches when false: filtering "apple" and
            // "banana" on "an" keeps "banana", or "apple" with include False.
            if (matches == include) filtered.Add(s);
        }

        // Kept items are returned as a zero-based array.
        return VbaArray.From1D(filtered, 0);
    }
}
