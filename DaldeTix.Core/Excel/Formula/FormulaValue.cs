/*
 * A single tagged value type carries every result kind during formula evaluation: number, text,
 * bool, error, array, range reference or lambda. Kind decides which payload property is
 * meaningful, and the factory methods set Kind and payload together. The class also converts
 * between kinds, formats final cell strings using the display hint, and maps Excel-style date
 * serials (day 0 = 1899-12-30) to and from DateTime. ParseCellRaw turns stored cell text into
 * typed values. Compare, wildcard matching and CheckCriteria supply the ordering and matching
 * rules used by lookup and conditional aggregation.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DaldeTix.Core.Excel.Formula;

/// <summary>
/// Represents a value computed during formula evaluation.
/// </summary>
public sealed class FormulaValue
{
    /// <summary>
    /// The primitive kind of this value.
    /// </summary>
    public FormulaValueKind Kind { get; init; }

    /// <summary>
    /// Hints about how the value should be formatted.
    /// </summary>
    public FormulaDisplayHint DisplayHint { get; init; }

    /// <summary>
    /// Stores numeric data (Kind == Number, also Date/Time values as serial numbers).
    /// </summary>
    public double NumberValue { get; init; }

    /// <summary>
    /// Stores text data (Kind == Text).
    /// </summary>
    public string TextValue { get; init; } = string.Empty;

    /// <summary>
    /// Stores boolean data (Kind == Bool).
    /// </summary>
    public bool BoolValue { get; init; }

    /// <summary>
    /// Stores the formula error kind (Kind == Error).
    /// </summary>
    public FormulaErrorKind ErrorKind { get; init; }

    /// <summary>
    /// Stores an array of values (Kind == Array).
    /// </summary>
    public FormulaValue[,]? ArrayValue { get; init; }

    /// <summary>
    /// Stores an address range reference (Kind == RangeRef).
    /// </summary>
    public FormulaRangeAddress RangeValue { get; init; }

    /// <summary>
    /// Stores lambda functions (Kind == Lambda).
    /// </summary>
    public FormulaLambdaData? LambdaValue { get; init; }

    /// <summary>
    /// True if this value represents an omitted argument.
    /// </summary>
    public bool IsOmitted { get; init; }

    // Static common values
    public static readonly FormulaValue Blank = new() { Kind = FormulaValueKind.Blank };
    /// <summary>
    /// Omitted has Kind Blank, so it converts like a blank everywhere, and only IsOmitted tells it
    /// apart from a real empty value.
    /// </summary>
    public static readonly FormulaValue Omitted = new() { Kind = FormulaValueKind.Blank, IsOmitted = true };
    public static readonly FormulaValue True = new() { Kind = FormulaValueKind.Bool, BoolValue = true };
    public static readonly FormulaValue False = new() { Kind = FormulaValueKind.Bool, BoolValue = false };

    /// <summary>
    /// Non-finite doubles are never stored as numbers; for example 1/0 = Infinity arrives here and
    /// becomes a #NUM! error value.
    /// </summary>
    public static FormulaValue FromNumber(double value, FormulaDisplayHint hint = FormulaDisplayHint.None)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return FromError(FormulaErrorKind.Num);
        return new FormulaValue { Kind = FormulaValueKind.Number, NumberValue = value, DisplayHint = hint };
    }

    /// <summary>
    /// A null argument is stored as empty text rather than null.
    /// </summary>
    public static FormulaValue FromText(string value) =>
        new() { Kind = FormulaValueKind.Text, TextValue = value ?? string.Empty };

    /// <summary>
    /// Returns one of the two shared instances instead of allocating, so both boolean results are
    /// reused objects.
    /// </summary>
    public static FormulaValue FromBool(bool value) => value ? True : False;

    public static FormulaValue FromError(FormulaErrorKind kind) =>
        new() { Kind = FormulaValueKind.Error, ErrorKind = kind };

    public static FormulaValue FromArray(FormulaValue[,] items) =>
        new() { Kind = FormulaValueKind.Array, ArrayValue = items };

    public static FormulaValue FromRange(FormulaRangeAddress range) =>
        new() { Kind = FormulaValueKind.RangeRef, RangeValue = range };

    public static FormulaValue FromLambda(FormulaLambdaData lambda) =>
        new() { Kind = FormulaValueKind.Lambda, LambdaValue = lambda };

    // --- Error String mapping ---
    public static FormulaValue FromErrorString(string text) => text.ToUpperInvariant() switch
    {
        "#DIV/0!" => FromError(FormulaErrorKind.Div0),
        "#N/A" => FromError(FormulaErrorKind.NA),
        "#NAME?" => FromError(FormulaErrorKind.Name),
        "#NULL!" => FromError(FormulaErrorKind.Null),
        "#NUM!" => FromError(FormulaErrorKind.Num),
        "#REF!" => FromError(FormulaErrorKind.Ref),
        "#VALUE!" => FromError(FormulaErrorKind.Value),
        "#CALC!" => FromError(FormulaErrorKind.Calc),
        "#SPILL!" => FromError(FormulaErrorKind.Spill),
        _ => FromError(FormulaErrorKind.Value)
    };

    /// <summary>
    /// This is the reverse of FromErrorString, and any unlisted kind renders as "#VALUE!", matching
    /// that method's fallback.
    /// </summary>
    public static string ErrorToString(FormulaErrorKind kind) => kind switch
    {
        FormulaErrorKind.Div0 => "#DIV/0!",
        FormulaErrorKind.NA => "#N/A",
        FormulaErrorKind.Name => "#NAME?",
        FormulaErrorKind.Null => "#NULL!",
        FormulaErrorKind.Num => "#NUM!",
        FormulaErrorKind.Ref => "#REF!",
        FormulaErrorKind.Value => "#VALUE!",
        FormulaErrorKind.Calc => "#CALC!",
        FormulaErrorKind.Spill => "#SPILL!",
        _ => "#VALUE!"
    };

    // --- Type Converters ---

    /// <summary>
    /// Converts this value to a double. Returns false if conversion is impossible.
    /// </summary>
    public bool TryGetNumber(out double num)
    {
        // Blank counts as 0 and booleans as 1/0, so arithmetic on them succeeds, while errors,
        // arrays, ranges and lambdas fail with num set to 0.
        switch (Kind)
        {
            case FormulaValueKind.Number:
                num = NumberValue;
                return true;
            case FormulaValueKind.Bool:
                num = BoolValue ? 1.0 : 0.0;
                return true;
            case FormulaValueKind.Blank:
                num = 0.0;
                return true;
            case FormulaValueKind.Text:
                // Empty or whitespace-only text is treated as non-numeric, unlike Blank, which
                // converts to 0.
                if (string.IsNullOrWhiteSpace(TextValue))
                {
                    num = 0.0;
                    return false;
                }
                // NumberStyles.Any with the invariant culture accepts forms such as " 1,000 "
                // (1000) and "1e3" (1000).
                if (double.TryParse(TextValue, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
                    return true;
                // The invariant culture is tried first and the current culture second, so a string
                // valid in both is read the invariant way.
                if (DateTime.TryParse(TextValue, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var dt) ||
                    DateTime.TryParse(TextValue, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out dt))
                {
                    // With NoCurrentDateDefault, a time-only string gets the date 0001-01-01, so
                    // "12:00" yields the fraction 0.5 instead of a full serial; "2024-01-01 12:00"
                    // yields DateTimeToSerial's value.
                    num = dt.Date == DateTime.MinValue.Date ? dt.TimeOfDay.TotalDays : DateTimeToSerial(dt);
                    return true;
                }
                return false;
            default:
                num = 0.0;
                return false;
        }
    }

    /// <summary>
    /// Converts this value to a boolean.
    /// </summary>
    public bool TryGetBool(out bool b)
    {
        switch (Kind)
        {
            case FormulaValueKind.Bool:
                b = BoolValue;
                return true;
            case FormulaValueKind.Number:
                // Any magnitude above 1e-12 counts as true, so -3 and 0.5 are both true, while
                // 1e-13 is false.
                b = Math.Abs(NumberValue) > 1e-12;
                return true;
            case FormulaValueKind.Blank:
                b = false;
                return true;
            case FormulaValueKind.Text:
                // Only the literal words TRUE and FALSE, in any case, convert; text such as "1" or
                // "yes" fails.
                if (TextValue.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) { b = true; return true; }
                if (TextValue.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) { b = false; return true; }
                b = false;
                return false;
            default:
                b = false;
                return false;
        }
    }

    /// <summary>
    /// Converts this value to its string representation.
    /// </summary>
    public string AsString()
    {
        // This is the raw value text with no date or time formatting; DisplayHint is applied only
        // by ToResultString.
        switch (Kind)
        {
            case FormulaValueKind.Blank:
                return string.Empty;
            case FormulaValueKind.Number:
                return FormatNumberRaw(NumberValue);
            case FormulaValueKind.Text:
                return TextValue;
            case FormulaValueKind.Bool:
                return BoolValue ? "TRUE" : "FALSE";
            case FormulaValueKind.Error:
                return ErrorToString(ErrorKind);
            // A lambda cannot be shown as a value, so it renders as the #CALC! error text.
            case FormulaValueKind.Lambda:
                return "#CALC!";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Formats the final cell result string, respecting hints like Date/Time formatting.
    /// </summary>
    public string ToResultString()
    {
        // An array result shows only its top-left element, so {5,6;7,8} displays "5", and an array
        // with zero rows or columns displays nothing.
        if (Kind == FormulaValueKind.Array && ArrayValue != null)
        {
            if (ArrayValue.GetLength(0) > 0 && ArrayValue.GetLength(1) > 0)
                return ArrayValue[0, 0].ToResultString();
            return string.Empty;
        }

        if (Kind == FormulaValueKind.Number)
        {
            // If the serial is outside the convertible range, the date hint is ignored and control
            // continues to the later checks and then the plain number text.
            if (DisplayHint == FormulaDisplayHint.Date && TrySerialToDateTime(NumberValue, out var d))
                return d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

            if (DisplayHint == FormulaDisplayHint.Time)
            {
                // Only the fractional day is shown, so 1.75 becomes 0.75, which displays 18:00:00.
                var frac = NumberValue >= 1.0 ? (NumberValue % 1.0) : NumberValue;
                // A negative fraction is shifted by one day, so -0.25 becomes 0.75, which also
                // displays 18:00:00.
                if (frac < 0) frac += 1.0;
                var ts = TimeSpan.FromDays(frac);
                return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }

            if (DisplayHint == FormulaDisplayHint.DateTime && TrySerialToDateTime(NumberValue, out var dt))
                return dt.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        return AsString();
    }

    /// <summary>
    /// Formats a double number as a clean string without trailing noise.
    /// </summary>
    public static string FormatNumberRaw(double value)
    {
        // Zero handling (Avoid -0)
        if (Math.Abs(value) < 1e-14)
            return "0";

        // Round to 12 decimal places to eliminate floating point noise (e.g., 0.30000000000000004 -> 0.3)
        var rounded = Math.Round(value, 12);
        // The rounded value is used only when it differs from the input by less than 1e-12, which
        // keeps rounding from hiding any meaningful digits.
        if (Math.Abs(value - rounded) < 1e-12)
        {
            // G15 limits the output to 15 significant digits and drops trailing zeros, so 2.5
            // prints as "2.5" rather than "2.500000000000000".
            return rounded.ToString("G15", CultureInfo.InvariantCulture);
        }

        return value.ToString("G15", CultureInfo.InvariantCulture);
    }

    // --- Excel Date Conversions (Base 1899-12-30) ---
    public static double DateTimeToSerial(DateTime dt)
    {
        // Day 0 is 1899-12-30, so 1900-01-01 maps to 2 and noon on that day maps to 2.5.
        var baseDate = new DateTime(1899, 12, 30);
        return (dt - baseDate).TotalDays;
    }

    /// <summary>
    /// Negative serials are rejected before conversion, and the catch turns any exception from
    /// AddDays into a false result rather than a throw.
    /// </summary>
    public static bool TrySerialToDateTime(double serial, out DateTime dt)
    {
        if (serial < 0 || serial > 2958465) // Max Excel Date
        {
            dt = default;
            return false;
        }
        try
        {
            var baseDate = new DateTime(1899, 12, 30);
            dt = baseDate.AddDays(serial);
            return true;
        }
        catch
        {
            dt = default;
            return false;
        }
    }

    /// <summary>
    /// Numbers are read directly as serials; all other values go through AsString, which tries a
    /// current-culture date, then an invariant date, then numeric text as a serial.
    /// </summary>
    public static bool TryParseDateOrSerial(FormulaValue val, out DateTime dt)
    {
        if (val.Kind == FormulaValueKind.Number)
            return TrySerialToDateTime(val.NumberValue, out dt);

        var str = val.AsString().Trim();
        if (DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
            return true;
        if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            return true;

        if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
            return TrySerialToDateTime(num, out dt);

        dt = default;
        return false;
    }

    // --- Parse raw cell strings to FormulaValue ---
    public static FormulaValue ParseCellRaw(string raw)
    {
        // Null and empty strings both become the shared Blank instance.
        if (string.IsNullOrEmpty(raw))
            return Blank;
        // The text becomes an error only if it round-trips to the same code, ignoring case: "#n/a"
        // becomes #N/A, but "#tag" stays text because it would map to "#VALUE!", which does not
        // match.
        if (raw.StartsWith('#') &&
            ErrorToString(FromErrorString(raw).ErrorKind).Equals(raw, StringComparison.OrdinalIgnoreCase))
            return FromErrorString(raw);
        // Booleans are checked before numbers, and only the exact words count, so "TRUE" becomes a
        // bool while "1" becomes a number.
        if (raw.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
            return True;
        if (raw.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            return False;

        // Numeric parsing uses the invariant culture, so "3.5" parses but a comma decimal such as
        // "3,5" does not read as 3.5.
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
            return FromNumber(num);

        return FromText(raw);
    }

    // --- Comparison ---
    public static int Compare(FormulaValue a, FormulaValue b)
    {
        // 1. Blank handling
        if (a.Kind == FormulaValueKind.Blank && b.Kind == FormulaValueKind.Blank) return 0;
        // A blank is compared as 0 against a number, as false against a bool, and as empty text
        // against anything else; so blank vs -2 gives 1, and blank vs "a" gives a negative result.
        if (a.Kind == FormulaValueKind.Blank)
        {
            if (b.Kind == FormulaValueKind.Number) return 0.0.CompareTo(b.NumberValue);
            if (b.Kind == FormulaValueKind.Bool) return false.CompareTo(b.BoolValue);
            return string.Compare(string.Empty, b.AsString(), StringComparison.OrdinalIgnoreCase);
        }
        // When only b is blank, the operands are swapped so the blank-on-the-left rules apply, and
        // the sign is then flipped.
        if (b.Kind == FormulaValueKind.Blank) return -Compare(b, a);

        // 2. Pure Numeric
        if (a.Kind == FormulaValueKind.Number && b.Kind == FormulaValueKind.Number)
        {
            // Differences under 1e-11 count as equal, so 0.1+0.2 compares equal to 0.3.
            if (Math.Abs(a.NumberValue - b.NumberValue) < 1e-11) return 0;
            return a.NumberValue.CompareTo(b.NumberValue);
        }

        // 3. Pure Logical
        if (a.Kind == FormulaValueKind.Bool && b.Kind == FormulaValueKind.Bool)
            return a.BoolValue.CompareTo(b.BoolValue);

        // 4. Number vs Text (Excel Rule: Numbers are always less than Text, except if Text can be parsed as number)
        if (a.Kind == FormulaValueKind.Number && b.Kind == FormulaValueKind.Text)
        {
            // Numeric-looking text is compared by its value, so 5 vs "5.0" gives 0 and 5 vs "10"
            // gives -1.
            if (double.TryParse(b.TextValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedB))
            {
                if (Math.Abs(a.NumberValue - parsedB) < 1e-11) return 0;
                return a.NumberValue.CompareTo(parsedB);
            }
            // A number vs non-numeric text is always less, giving the ordering number < text <
            // bool.
            return -1;
        }
        if (a.Kind == FormulaValueKind.Text && b.Kind == FormulaValueKind.Number)
        {
            if (double.TryParse(a.TextValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedA))
            {
                if (Math.Abs(parsedA - b.NumberValue) < 1e-11) return 0;
                return parsedA.CompareTo(b.NumberValue);
            }
            return 1;
        }

        // 5. Logical vs Text/Number (Logical is greater than Numbers and Text)
        if (a.Kind == FormulaValueKind.Bool || b.Kind == FormulaValueKind.Bool)
        {
            // Any bool ranks above non-bool values here, so TRUE vs 100 gives 1.
            if (a.Kind != FormulaValueKind.Bool) return -1; // b is bool, so a is less
            return 1; // a is bool, b is num/text, so a is greater
        }

        // 6. Pure Strings
        return string.Compare(a.AsString(), b.AsString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches string with Excel Wildcards: '*', '?', '~'
    /// </summary>
    public static bool MatchWildcard(string text, string pattern)
    {
        // The converted pattern is anchored at both ends, so "a*" matches "apple" but not
        // "banana".
        var regexPattern = WildcardToRegex(pattern);
        // Singleline lets "*" match across newlines, and IgnoreCase makes "A?C" match "abc".
        return Regex.IsMatch(text, regexPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    public static string WildcardToRegex(string pattern)
    {
        var sb = new System.Text.StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // A tilde makes the next character literal, so "~*" matches only an asterisk; a tilde
            // at the very end has no following character and is escaped as a literal tilde.
            if (c == '~' && i + 1 < pattern.Length)
            {
                var nextChar = pattern[++i];
                sb.Append(Regex.Escape(nextChar.ToString()));
            }
            else if (c == '*')
            {
                sb.Append(".*");
            }
            else if (c == '?')
            {
                sb.Append('.');
            }
            else
            {
                // Every other character is regex-escaped, so "a.b" matches only that exact text
                // and not "axb"; for example, "a?c*" becomes ^a\.?c.*$ with only the dot
                // escaped... more precisely, "a?c*" becomes ^a.c.*$.
                sb.Append(Regex.Escape(c.ToString()));
            }
        }
        sb.Append('$');
        return sb.ToString();
    }

    /// <summary>
    /// Core criteria evaluator for SUMIF, COUNTIF, SUMIFS, etc.
    /// </summary>
    public static bool CheckCriteria(FormulaValue val, FormulaValue criteriaVal)
    {
        // 1. Criteria is Blank
        if (criteriaVal.Kind == FormulaValueKind.Blank)
        {
            // A blank criterion matches blank cells and also values whose text is empty, such as
            // empty text.
            return val.Kind == FormulaValueKind.Blank || string.IsNullOrEmpty(val.AsString());
        }

        // A non-blank criterion whose text is empty, such as an empty text value, gets the same
        // blank-matching rule.
        var criteriaStr = criteriaVal.AsString();
        if (string.IsNullOrEmpty(criteriaStr))
        {
            return val.Kind == FormulaValueKind.Blank || string.IsNullOrEmpty(val.AsString());
        }

        // 2. Parse comparison operator (>, <, >=, <=, =, <>)
        string op = string.Empty;
        // The two-character operators come first, so ">=5" is read as ">=" with argument "5"
        // rather than ">" with "=5".
        ReadOnlySpan<string> ops = [">=", "<=", "<>", ">", "<", "="];
        foreach (var o in ops)
        {
            if (criteriaStr.StartsWith(o, StringComparison.Ordinal))
            {
                op = o;
                break;
            }
        }

        // 3. Plain equality/pattern match
        if (string.IsNullOrEmpty(op))
        {
            // A numeric criterion compares numerically with values that convert, so criterion 1
            // matches 1, TRUE and the text "1"; blanks are excluded, so a blank does not match 0.
            if (criteriaVal.Kind == FormulaValueKind.Number && val.Kind != FormulaValueKind.Blank && val.TryGetNumber(out var valNum))
            {
                return Math.Abs(valNum - criteriaVal.NumberValue) < 1e-11;
            }

            // Without an operator, a tilde alone also triggers pattern matching, so "a~b" matches
            // only the text "ab".
            if (criteriaStr.Contains('*') || criteriaStr.Contains('?') || criteriaStr.Contains('~'))
            {
                return MatchWildcard(val.AsString(), criteriaStr);
            }

            // Case: val is number "5" and criteria "5" -> compare as numbers
            if (double.TryParse(criteriaStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var critParsed)
                && val.TryGetNumber(out var valParsed)
                && val.Kind != FormulaValueKind.Blank)
            {
                return Math.Abs(valParsed - critParsed) < 1e-11;
            }

            return string.Equals(val.AsString(), criteriaStr, StringComparison.OrdinalIgnoreCase);
        }

        // 4. Parsed comparison
        var opArg = criteriaStr.Substring(op.Length).Trim();
        // An operator with no argument tests for blankness: "=" matches blanks, "<>" matches
        // non-blanks, and other operators match nothing.
        if (string.IsNullOrEmpty(opArg))
        {
            var isBlank = val.Kind == FormulaValueKind.Blank || string.IsNullOrEmpty(val.AsString());
            return op switch
            {
                "=" => isBlank,
                "<>" => !isBlank,
                _ => false
            };
        }

        // After "=" or "<>", only "*" and "?" enable pattern matching, so "<>a*" excludes every
        // value starting with "a".
        if (op is "=" or "<>" && (opArg.Contains('*') || opArg.Contains('?')))
        {
            var match = MatchWildcard(val.AsString(), opArg);
            return op == "=" ? match : !match;
        }

        // A numeric argument forces a numeric comparison: ">5" matches 10 and the text "10", with
        // equality using the 1e-11 tolerance.
        if (double.TryParse(opArg, NumberStyles.Any, CultureInfo.InvariantCulture, out var rhsNum))
        {
            // A blank or non-numeric value satisfies only "<>", so ">5" rejects "abc" and a blank,
            // while "<>5" accepts both.
            if (val.Kind == FormulaValueKind.Blank || !val.TryGetNumber(out var lhsNum))
            {
                return op == "<>";
            }

            return op switch
            {
                ">" => lhsNum > rhsNum,
                "<" => lhsNum < rhsNum,
                ">=" => lhsNum >= rhsNum,
                "<=" => lhsNum <= rhsNum,
                "=" => Math.Abs(lhsNum - rhsNum) < 1e-11,
                "<>" => Math.Abs(lhsNum - rhsNum) >= 1e-11,
                _ => false
            };
        }
        else
        {
            // A non-numeric argument uses case-insensitive ordinal text order, so "<b" matches
            // "Apple", and numbers are compared by their text form.
            var cmp = string.Compare(val.AsString(), opArg, StringComparison.OrdinalIgnoreCase);
            return op switch
            {
                ">" => cmp > 0,
                "<" => cmp < 0,
                ">=" => cmp >= 0,
                "<=" => cmp <= 0,
                "=" => cmp == 0,
                "<>" => cmp != 0,
                _ => false
            };
        }
    }
}
