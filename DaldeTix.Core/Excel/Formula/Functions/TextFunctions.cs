/*
 * Implements spreadsheet text functions and registers each one under its formula name with
 * FunctionRegistry, so RegisterAll must run before any formula that uses these names is evaluated.
 * Each evaluator takes the raw argument list and context and reduces arguments to scalars through
 * FunctionRegistry helpers; a few flatten or grid them instead. It returns one FormulaValue, and a
 * missing argument or an unreadable number gives a #VALUE error. Character positions in formulas
 * are 1-based and are turned into 0-based string indices, and numeric arguments are truncated
 * toward zero by int casts. Names ending in B share the character-based evaluators, except LENB,
 * which counts CP932 bytes through EncodingInit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DaldeTix.Core.Common;
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Excel.Formula.Functions;

public static class TextFunctions
{
    public static void RegisterAll()
    {
        FunctionRegistry.Register("CONCAT", EvalConcat);
        FunctionRegistry.Register("CONCATENATE", EvalConcat);
        FunctionRegistry.Register("TEXTJOIN", EvalTextJoin);
        FunctionRegistry.Register("LEFT", EvalLeft);
        FunctionRegistry.Register("LEFTB", EvalLeft);
        FunctionRegistry.Register("RIGHT", EvalRight);
        FunctionRegistry.Register("RIGHTB", EvalRight);
        FunctionRegistry.Register("MID", EvalMid);
        FunctionRegistry.Register("MIDB", EvalMid);
        FunctionRegistry.Register("LEN", EvalLen);
        FunctionRegistry.Register("LENB", EvalLenB);
        // FIND and FINDB compare ordinally and case-sensitively. The SEARCH pair ignores case, and
        // only the SEARCH pair turns * and ? into wildcards inside EvalFindSearch.
        FunctionRegistry.Register("FIND", (a, c) => EvalFindSearch(a, c, StringComparison.Ordinal));
        FunctionRegistry.Register("FINDB", (a, c) => EvalFindSearch(a, c, StringComparison.Ordinal));
        FunctionRegistry.Register("SEARCH", (a, c) => EvalFindSearch(a, c, StringComparison.OrdinalIgnoreCase));
        FunctionRegistry.Register("SEARCHB", (a, c) => EvalFindSearch(a, c, StringComparison.OrdinalIgnoreCase));
        FunctionRegistry.Register("SUBSTITUTE", EvalSubstitute);
        FunctionRegistry.Register("REPLACE", EvalReplace);
        FunctionRegistry.Register("REPLACEB", EvalReplace);
        FunctionRegistry.Register("TRIM", EvalTrim);
        FunctionRegistry.Register("CLEAN", EvalClean);
        // UPPER and LOWER use the parameterless ToUpper/ToLower, which follow the current culture,
        // whereas PROPER lowercases with the invariant culture.
        FunctionRegistry.Register("UPPER", (a, c) => TransformText(a, c, s => s.ToUpper()));
        FunctionRegistry.Register("LOWER", (a, c) => TransformText(a, c, s => s.ToLower()));
        FunctionRegistry.Register("PROPER", EvalProper);
        FunctionRegistry.Register("EXACT", EvalExact);
        FunctionRegistry.Register("REPT", EvalRept);
        FunctionRegistry.Register("TEXT", EvalText);
        FunctionRegistry.Register("VALUE", EvalValue);
        FunctionRegistry.Register("NUMBERVALUE", EvalNumberValue);
        FunctionRegistry.Register("FIXED", EvalFixed);
        // DOLLAR and YEN share one formatter, and the symbol string also chooses the default
        // decimals in EvalCurrencyText.
        FunctionRegistry.Register("DOLLAR", (a, c) => EvalCurrencyText(a, c, "$"));
        FunctionRegistry.Register("YEN", (a, c) => EvalCurrencyText(a, c, "¥"));
        FunctionRegistry.Register("CHAR", EvalChar);
        FunctionRegistry.Register("UNICHAR", EvalUnichar);
        FunctionRegistry.Register("CODE", EvalCode);
        FunctionRegistry.Register("UNICODE", EvalUnicode);
        FunctionRegistry.Register("T", EvalT);
        FunctionRegistry.Register("ASC", EvalAsc);
        FunctionRegistry.Register("JIS", EvalJis);
        // PHONETIC reuses EvalT, so it returns its argument only when that argument is already
        // text.
        FunctionRegistry.Register("PHONETIC", EvalT);
        FunctionRegistry.Register("ENCODEURL", EvalEncodeUrl);
        FunctionRegistry.Register("VALUETOTEXT", EvalValueToText);
        FunctionRegistry.Register("ARRAYTOTEXT", EvalArrayToText);
    }

    /// <summary>
    /// Shared body for the single-argument case mappings. An error scalar is passed through
    /// unchanged, any other kind is converted to its string form before fn runs, and extra
    /// arguments are ignored.
    /// </summary>
    static FormulaValue TransformText(List<FormulaValue> args, FormulaContext ctx, Func<string, string> fn)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var t = FunctionRegistry.ToScalar(args[0], ctx);
        if (t.Kind == FormulaValueKind.Error) return t;
        return FormulaValue.FromText(fn(t.AsString()));
    }

    /// <summary>
    /// Appends the string form of every flattened value in order, and the first error value met is
    /// returned as the whole result.
    /// </summary>
    static FormulaValue EvalConcat(List<FormulaValue> args, FormulaContext ctx)
    {
        var sb = new StringBuilder();
        foreach (var v in FunctionRegistry.FlattenValues(args, ctx))
        {
            if (v.Kind == FormulaValueKind.Error) return v;
            sb.Append(v.AsString());
        }
        return FormulaValue.FromText(sb.ToString());
    }

    static FormulaValue EvalTextJoin(List<FormulaValue> args, FormulaContext ctx)
    {
        // Needs a delimiter, an ignore-empty flag and at least one value to join.
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var delim = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        // The flag counts as true whenever the second argument cannot be read as a boolean, so
        // only an explicit FALSE keeps empty strings: TEXTJOIN("-", FALSE, "a", "", "b") gives
        // "a--b", and with TRUE it gives "a-b".
        var ignoreEmpty = !FunctionRegistry.ToScalar(args[1], ctx).TryGetBool(out var ie) || ie;

        var items = new List<string>();
        // All arguments after the first two are flattened together, and an error among them stops
        // the join as in CONCAT.
        foreach (var v in FunctionRegistry.FlattenValues(args.Skip(2), ctx))
        {
            if (v.Kind == FormulaValueKind.Error) return v;
            var s = v.AsString();
            if (ignoreEmpty && string.IsNullOrEmpty(s)) continue;
            items.Add(s);
        }
        return FormulaValue.FromText(string.Join(delim, items));
    }

    static FormulaValue EvalLeft(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        int n;
        // A missing or non-numeric count falls back to 1, and a fractional count is truncated, so
        // LEFT("abc", 2.9) yields "ab".
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var d)) n = (int)d; else n = 1;
        if (n < 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // A count at or past the length returns the whole string, and zero yields empty text.
        return FormulaValue.FromText(n >= s.Length ? s : s[..n]);
    }

    static FormulaValue EvalRight(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        int n;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var d)) n = (int)d; else n = 1;
        if (n < 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // The slice begins at length minus n, so RIGHT("hello", 2) slices from index 3 and returns
        // "lo".
        return FormulaValue.FromText(n >= s.Length ? s : s[(s.Length - n)..]);
    }

    static FormulaValue EvalMid(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var startD) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var lenD))
            return FormulaValue.FromError(FormulaErrorKind.Value);

        // The 1-based start becomes 0-based: MID("hello", 2, 3) gives start 1 and len 3, and the
        // result is "ell".
        int start = (int)startD - 1;
        int len = (int)lenD;
        if (start < 0 || len < 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // A start past the end, or a length of zero, gives empty text rather than an error.
        if (start >= s.Length || len == 0) return FormulaValue.FromText(string.Empty);
        // The length is clamped to the characters that remain, so MID("hello", 4, 10) returns
        // "lo".
        int avail = Math.Min(len, s.Length - start);
        return FormulaValue.FromText(s.Substring(start, avail));
    }

    static FormulaValue EvalLen(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Counts UTF-16 code units, so a character outside the Basic Multilingual Plane counts as
        // 2.
        return FormulaValue.FromNumber(FunctionRegistry.ToScalar(args[0], ctx).AsString().Length, FormulaDisplayHint.None);
    }

    static FormulaValue EvalLenB(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        // Counts bytes in CP932, so an ASCII letter counts 1 and a full-width kana such as "あ"
        // counts 2.
        return FormulaValue.FromNumber(EncodingInit.GetCp932().GetByteCount(s), FormulaDisplayHint.None);
    }

    static FormulaValue EvalFindSearch(List<FormulaValue> args, FormulaContext ctx, StringComparison cmp)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        string find = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var within = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        // The optional third argument is a 1-based start and is converted to 0-based; a missing or
        // non-numeric value starts at 0.
        int start = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var s) ? (int)s - 1 : 0;
        // A start equal to the length is accepted, so an empty search text can still match at the
        // very end.
        if (start < 0 || start > within.Length) return FormulaValue.FromError(FormulaErrorKind.Value);

        if (cmp == StringComparison.OrdinalIgnoreCase && (find.Contains('*') || find.Contains('?')))
        {
            // Leading ^ and trailing $ characters are trimmed from the converted pattern, so the
            // match may fall anywhere in the searched tail rather than covering all of it.
            string rePat = FormulaValue.WildcardToRegex(find).Trim('^', '$');
            var m = Regex.Match(within[start..], rePat, RegexOptions.IgnoreCase);
            if (!m.Success) return FormulaValue.FromError(FormulaErrorKind.Value);
            // m.Index is relative to the tail that begins at start, so start is added back plus 1
            // for the 1-based result: start 2 and m.Index 1 return 4.
            return FormulaValue.FromNumber(start + m.Index + 1, FormulaDisplayHint.None);
        }

        // Plain path, e.g. FIND("c", "abcabc", 4): start is 3, IndexOf finds index 5, and the
        // function returns 6.
        int idx = within.IndexOf(find, start, cmp);
        if (idx < 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromNumber(idx + 1, FormulaDisplayHint.None);
    }

    static FormulaValue EvalSubstitute(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 3) return FormulaValue.FromError(FormulaErrorKind.Value);
        string source = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        string from = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        string to = FunctionRegistry.ToScalar(args[2], ctx).AsString();

        // An empty search text returns the source unchanged, which also keeps the occurrence loop
        // from matching nothing forever.
        if (string.IsNullOrEmpty(from)) return FormulaValue.FromText(source);

        // Only a numeric fourth argument selects a single occurrence. A non-numeric fourth
        // argument falls through to replacing every occurrence.
        if (args.Count >= 4 && FunctionRegistry.ToScalar(args[3], ctx).TryGetNumber(out var occD))
        {
            int occ = (int)occD;
            if (occ <= 0) return FormulaValue.FromError(FormulaErrorKind.Value);
            int count = 0;
            int pos = 0;
            // Matches are counted without overlap because the scan resumes after each match:
            // SUBSTITUTE("aaaa", "aa", "x", 2) finds index 0 and then index 2, and gives "aax".
            while (pos <= source.Length - from.Length)
            {
                int idx = source.IndexOf(from, pos, StringComparison.Ordinal);
                if (idx < 0) break;
                count++;
                if (count == occ)
                    return FormulaValue.FromText(source[..idx] + to + source[(idx + from.Length)..]);
                pos = idx + from.Length;
            }
            // If fewer occurrences exist than requested, the source comes back unchanged.
            return FormulaValue.FromText(source);
        }

        // Replaces all occurrences with an ordinal, case-sensitive comparison.
        return FormulaValue.FromText(source.Replace(from, to, StringComparison.Ordinal));
    }

    static FormulaValue EvalReplace(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 4) return FormulaValue.FromError(FormulaErrorKind.Value);
        string s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var startD) ||
            !FunctionRegistry.ToScalar(args[2], ctx).TryGetNumber(out var lenD))
            return FormulaValue.FromError(FormulaErrorKind.Value);
        string rep = FunctionRegistry.ToScalar(args[3], ctx).AsString();

        // The 1-based start becomes 0-based: REPLACE("abcdef", 2, 3, "X") removes "bcd" at index 1
        // and gives "aXef".
        int start = (int)startD - 1;
        int len = (int)lenD;
        if (start < 0 || len < 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // A start beyond the text appends the replacement instead of failing.
        if (start >= s.Length) return FormulaValue.FromText(s + rep);

        // The removal count is clamped to the characters left after start, so Remove never runs
        // past the end.
        int avail = Math.Min(len, s.Length - start);
        return FormulaValue.FromText(s.Remove(start, avail).Insert(start, rep));
    }

    static FormulaValue EvalTrim(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Outer whitespace is trimmed first, then each inner run of whitespace, tabs and newlines
        // included, collapses to a single space.
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString().Trim();
        s = Regex.Replace(s, @"\s+", " ");
        return FormulaValue.FromText(s);
    }

    static FormulaValue EvalClean(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Drops only code units below 32, the C0 control characters. DEL and all higher
            // characters stay.
            if (c >= 32) sb.Append(c);
        }
        return FormulaValue.FromText(sb.ToString());
    }

    static FormulaValue EvalProper(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        string s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var culture = CultureInfo.InvariantCulture;
        // Lowercasing first matters because ToTitleCase leaves all-uppercase words as they are;
        // with it, "HELLO world" becomes "Hello World".
        return FormulaValue.FromText(culture.TextInfo.ToTitleCase(s.ToLowerInvariant()));
    }

    static FormulaValue EvalExact(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var a = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var b = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        // Ordinal comparison, so case and every code unit must match.
        return FormulaValue.FromBool(string.Equals(a, b, StringComparison.Ordinal));
    }

    static FormulaValue EvalRept(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        if (!FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var nD)) return FormulaValue.FromError(FormulaErrorKind.Value);
        int n = (int)nD;
        if (n < 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (n == 0) return FormulaValue.FromText(string.Empty);
        // The product is computed as long so that a large count cannot overflow int before the
        // 32767-character limit is checked.
        if ((long)s.Length * n > 32767) return FormulaValue.FromError(FormulaErrorKind.Value);
        // The starting capacity covers at most 4096 repetitions, and the builder grows beyond that
        // when needed.
        var sb = new StringBuilder(s.Length * Math.Min(n, 4096));
        for (int i = 0; i < n; i++) sb.Append(s);
        return FormulaValue.FromText(sb.ToString());
    }

    static FormulaValue EvalText(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count < 2) return FormulaValue.FromError(FormulaErrorKind.Value);
        var value = FunctionRegistry.ToScalar(args[0], ctx);
        var fmt = FunctionRegistry.ToScalar(args[1], ctx).AsString();
        // The value is handed to CellFormatter.FormatValue in its string form, even when it is a
        // number.
        return FormulaValue.FromText(CellFormatter.FormatValue(value.AsString(), fmt));
    }

    static FormulaValue EvalValue(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Succeeds only when TryGetNumber can read the scalar as a number.
        if (FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var n))
            return FormulaValue.FromNumber(n, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    static FormulaValue EvalNumberValue(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Spaces are removed before the separators are handled.
        string s = FunctionRegistry.ToScalar(args[0], ctx).AsString().Replace(" ", string.Empty);
        string decimalSep = args.Count >= 2 ? FunctionRegistry.ToScalar(args[1], ctx).AsString() : ".";
        string groupSep = args.Count >= 3 ? FunctionRegistry.ToScalar(args[2], ctx).AsString() : ",";
        // The group separator is removed first and the decimal separator is then mapped to "." for
        // the invariant parse: NUMBERVALUE("1.234,5", ",", ".") becomes "1234,5" and then
        // "1234.5".
        if (!string.IsNullOrEmpty(groupSep)) s = s.Replace(groupSep, string.Empty);
        if (!string.IsNullOrEmpty(decimalSep) && decimalSep != ".") s = s.Replace(decimalSep, ".");
        // Trailing percent signs are stripped and the value is divided by 100 once, so "50%" gives
        // 0.5.
        bool isPct = s.EndsWith('%');
        if (isPct) s = s.TrimEnd('%');
        // NumberStyles.Any also admits signs, parentheses and exponents in the cleaned text.
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
            return FormulaValue.FromNumber(isPct ? v / 100.0 : v, FormulaDisplayHint.None);
        return FormulaValue.FromError(FormulaErrorKind.Value);
    }

    static FormulaValue EvalFixed(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var n)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Decimals default to 2, and a negative count is clamped to 0 both for rounding and for
        // the format string.
        int dec = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var d) ? (int)d : 2;
        bool noThousands = args.Count >= 3 && FunctionRegistry.ToScalar(args[2], ctx).TryGetBool(out var nt) && nt;
        // Rounds away from zero before formatting, so 0.5 with 0 decimals becomes 1, not the
        // banker's-rounding 0.
        double r = Math.Round(n, Math.Max(0, dec), MidpointRounding.AwayFromZero);
        // "F" omits grouping while "N" inserts commas under the invariant culture: FIXED(1234.567,
        // 1) gives "1,234.6", and with TRUE it gives "1234.6".
        return FormulaValue.FromText(r.ToString(noThousands ? $"F{Math.Max(0, dec)}" : $"N{Math.Max(0, dec)}", CultureInfo.InvariantCulture));
    }

    static FormulaValue EvalCurrencyText(List<FormulaValue> args, FormulaContext ctx, string sym)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (!FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var n)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Without a numeric second argument, yen uses 0 decimals and any other symbol uses 2.
        int dec = args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var d) ? (int)d : (sym == "¥" ? 0 : 2);
        double r = Math.Round(n, Math.Max(0, dec), MidpointRounding.AwayFromZero);
        // The symbol is put in front of the formatted number, sign included, so -1234.5 through
        // DOLLAR gives "$-1,234.50".
        return FormulaValue.FromText(sym + r.ToString($"N{Math.Max(0, dec)}", CultureInfo.InvariantCulture));
    }

    static FormulaValue EvalChar(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var n)) return FormulaValue.FromError(FormulaErrorKind.Value);
        int code = (int)n;
        // Only 1 to 255 are accepted, and each maps to the Unicode character with that value, so
        // 65 gives "A" and 233 gives "é".
        if (code < 1 || code > 255) return FormulaValue.FromError(FormulaErrorKind.Value);
        char c = (char)code;
        return FormulaValue.FromText(c.ToString());
    }

    static FormulaValue EvalUnichar(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0 || !FunctionRegistry.ToScalar(args[0], ctx).TryGetNumber(out var n)) return FormulaValue.FromError(FormulaErrorKind.Value);
        int code = (int)n;
        // Rejects zero, values above U+10FFFF and the surrogate range, on which ConvertFromUtf32
        // would throw.
        if (code <= 0 || code > 0x10FFFF) return FormulaValue.FromError(FormulaErrorKind.Value);
        if (code >= 0xD800 && code <= 0xDFFF) return FormulaValue.FromError(FormulaErrorKind.Value);
        return FormulaValue.FromText(char.ConvertFromUtf32(code));
    }

    static FormulaValue EvalCode(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        if (string.IsNullOrEmpty(s)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Returns the first UTF-16 code unit, so a supplementary character yields its high
        // surrogate value.
        return FormulaValue.FromNumber(s[0], FormulaDisplayHint.None);
    }

    static FormulaValue EvalUnicode(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        if (string.IsNullOrEmpty(s)) return FormulaValue.FromError(FormulaErrorKind.Value);
        // ConvertToUtf32 joins a surrogate pair at index 0 into one code point, so "😀" gives
        // 128512.
        return FormulaValue.FromNumber(char.ConvertToUtf32(s, 0), FormulaDisplayHint.None);
    }

    static FormulaValue EvalT(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromText(string.Empty);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        // Text is returned unchanged and errors pass through. Every other kind becomes empty text.
        return v.Kind == FormulaValueKind.Text ? v : (v.Kind == FormulaValueKind.Error ? v : FormulaValue.FromText(string.Empty));
    }

    static FormulaValue EvalAsc(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // The full-width block U+FF01 to U+FF5E maps back by offset: U+FF21 minus 0xFF01 plus
            // 33 gives 65, "A". U+3000 becomes an ordinary space, and all other characters stay as
            // they are.
            if (c >= '\uFF01' && c <= '\uFF5E')
                sb.Append((char)(c - 0xFF01 + 33));
            else if (c == '\u3000')
                sb.Append(' ');
            else
                sb.Append(c);
        }
        return FormulaValue.FromText(sb.ToString());
    }

    static FormulaValue EvalJis(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var s = FunctionRegistry.ToScalar(args[0], ctx).AsString();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Mirrors EvalAsc: '!' through '~' shift up into the full-width block and a space
            // becomes U+3000, so "A1" becomes "Ａ１".
            if (c >= '!' && c <= '~')
                sb.Append((char)(c - 33 + 0xFF01));
            else if (c == ' ')
                sb.Append('\u3000');
            else
                sb.Append(c);
        }
        return FormulaValue.FromText(sb.ToString());
    }

    static FormulaValue EvalEncodeUrl(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        // Uri.EscapeDataString percent-encodes the UTF-8 bytes of every character outside the
        // unreserved set, so a space becomes "%20".
        return FormulaValue.FromText(Uri.EscapeDataString(FunctionRegistry.ToScalar(args[0], ctx).AsString()));
    }

    static FormulaValue EvalValueToText(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var v = FunctionRegistry.ToScalar(args[0], ctx);
        int format = 0;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var fD)) format = (int)fD;
        // With format 1, a text value is wrapped in quotes with embedded quotes doubled, so a"b
        // becomes "a""b". Any other format or kind uses ToResultString.
        if (format == 1 && v.Kind == FormulaValueKind.Text) return FormulaValue.FromText("\"" + v.TextValue.Replace("\"", "\"\"") + "\"");
        return FormulaValue.FromText(v.ToResultString());
    }

    static FormulaValue EvalArrayToText(List<FormulaValue> args, FormulaContext ctx)
    {
        if (args.Count == 0) return FormulaValue.FromError(FormulaErrorKind.Value);
        var values = FunctionRegistry.ToArray(args[0], ctx);
        int format = 0;
        if (args.Count >= 2 && FunctionRegistry.ToScalar(args[1], ctx).TryGetNumber(out var fD)) format = (int)fD;
        // GetLength(0) gives the row count and GetLength(1) the column count of the grid from
        // ToArray.
        int r = values.GetLength(0), c = values.GetLength(1);
        // Format 0 reads the grid row by row into one list joined by ", ", so the grid's shape is
        // lost.
        if (format == 0)
        {
            var flat = new List<string>();
            for (int i = 0; i < r; i++)
                for (int j = 0; j < c; j++)
                    flat.Add(values[i, j].ToResultString());
            return FormulaValue.FromText(string.Join(", ", flat));
        }
        var rows = new List<string>();
        for (int i = 0; i < r; i++)
        {
            var cols = new List<string>();
            for (int j = 0; j < c; j++)
            {
                var v = values[i, j];
                // For other formats, text cells are wrapped in quotes, cells are joined by "," and
                // rows by ";" inside braces, so a 2x2 text grid gives {"a","b";"c","d"}.
                cols.Add(v.Kind == FormulaValueKind.Text ? $"\"{v.TextValue}\"" : v.ToResultString());
            }
            rows.Add(string.Join(",", cols));
        }
        return FormulaValue.FromText("{" + string.Join(";", rows) + "}");
    }
}
