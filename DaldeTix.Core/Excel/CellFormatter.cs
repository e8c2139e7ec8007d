/*
 * Renders a cell value through a number format. FormatValue splits the format into ';' sections
 * with SplitSections, turns each into tokens with Tokenize, picks the text, positive, negative or
 * zero section, and hands it to FormatNumber or, when the section holds date tokens, to
 * FormatDate. Values arrive as invariant-culture strings; anything that does not parse as a finite
 * number is treated as text, which only a text section can change. All members are static and keep
 * no state, so calls can run in any order.
 */
using System.Globalization;
using System.Text;

namespace DaldeTix.Core.Excel;

/// <summary>
/// Excel の表示形式（数値書式）でセル値を文字列にする。TEXT() / Format$ / Range.Text / グリッド表示が使う。
/// 値は不変カルチャの数値文字列（日付・時刻は 1900 年基準のシリアル値）。
/// </summary>
public static class CellFormatter
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Weekday characters indexed from Sunday, used by the aaa and aaaa tokens.
    /// </summary>
    const string JapaneseDays = "日月火水木金土";

    // 和暦の元号: 始まりの日、略号 (g)、名前 (ggg)。gg は名前の 1 文字目
    static readonly ((int Year, int Month, int Day) Start, char Letter, string Name)[] JapaneseEras =
    [
        ((2019, 5, 1), 'R', "令和"), ((1989, 1, 8), 'H', "平成"), ((1926, 12, 25), 'S', "昭和"), ((1912, 7, 30), 'T', "大正"), ((1868, 9, 8), 'M', "明治"),
    ];

    // Kind: L=文字, 0=数字 (0 # ?), .=小数点, ,=桁区切り/千単位, %=百分率, E=指数, @=文字列, G=General, D=日付・時刻（g/e は和暦）
    readonly record struct Token(char Kind, string Text);

    public static string FormatValue(string value, string numberFormat)
    {
        value ??= string.Empty;
        if (value.Length == 0) return value;
        // NaN and infinities fail the IsFinite check and are handled as text.
        bool isNumber = double.TryParse(value, NumberStyles.Float, Inv, out double number) && double.IsFinite(number);
        if (string.IsNullOrWhiteSpace(numberFormat) || numberFormat.Trim().Equals("General", StringComparison.OrdinalIgnoreCase))
            return isNumber ? FormatGeneral(number) : value;

        // The text section is whichever section contains '@', else the fourth one; the rest, at
        // most three, are the number sections. Example: "0.0;(0.0);-;@" gives number sections 0.0,
        // (0.0) and - plus the @ section for text.
        var sections = SplitSections(numberFormat).Select(Tokenize).ToList();
        // 文字列の部: "@" を含む部、無ければ 4 番目の部
        var textSection = sections.FirstOrDefault(s => s.Any(t => t.Kind == '@')) ?? (sections.Count > 3 ? sections[3] : null);
        var numberSections = sections.Where(s => s != textSection).Take(3).ToList();
        // Text, or a number when no number section exists, goes through the text section: its
        // literals are kept and each '@' is replaced by the value. Without a text section the
        // value comes back untouched.
        if (!isNumber || numberSections.Count == 0)
        {
            if (textSection is null) return value;
            string text = isNumber ? FormatGeneral(number) : value;
            return string.Concat(textSection.Select(t => t.Kind == '@' ? text : t.Kind == 'L' ? t.Text : string.Empty));
        }

        // 正;負;ゼロ の部を選ぶ。負の部では符号を付けない（書式側で表す）
        int index = number < 0 && numberSections.Count > 1 ? 1 : number == 0 && numberSections.Count > 2 ? 2 : 0;
        // Negative values use the second section only if it exists, zero uses the third only if it
        // exists, and everything else the first. Flipping the sign here lets the negative section
        // print the magnitude, so "0;(0)" shows -5 as (5); with one section the sign stays and
        // FormatNumber adds '-'.
        if (index == 1) number = -number;
        var section = numberSections[index];
        // A section holding any D token is read as a date serial; the original string is passed so
        // out-of-range serials come back as typed.
        return section.Any(t => t.Kind == 'D') ? FormatDate(section, number, value) : FormatNumber(section, number);
    }

    /// <summary>General 表示: 有効桁 11 桁まで、末尾の 0 は付けない。大きすぎ・小さすぎは指数表記</summary>
    static string FormatGeneral(double v)
    {
        // Zero is handled first because Log10(0) is negative infinity.
        double a = Math.Abs(v);
        if (a == 0) return "0";
        // Magnitudes of 1e11 and above, or below 1e-9, switch to exponent form with up to five
        // decimals, e.g. 123456789012 gives 1.23457E+11.
        if (a >= 1e11 || a < 1e-9) return v.ToString("0.#####E+00", Inv);
        // Decimals keep about eleven significant digits: 10 minus the integer exponent, clamped to
        // 0..15. Example: 1234.5678912345 has exponent 3, so it rounds to 7 decimals,
        // 1234.5678912; 1/3 has exponent -1 and keeps 11 decimals, 0.33333333333.
        int decimals = Math.Clamp(10 - (int)Math.Floor(Math.Log10(a)), 0, 15);
        return Math.Round(v, decimals, MidpointRounding.AwayFromZero).ToString("0.###############", Inv);
    }

    /// <summary>
    /// Splits on ';' outside double quotes. A backslash escape is copied with its next character so
    /// an escaped ';' stays in the section, and quotes are kept for Tokenize. A format without ';'
    /// gives one section, and a trailing ';' gives a trailing empty section.
    /// </summary>
    static List<string> SplitSections(string format)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            if (c == '"') quoted = !quoted;
            else if (c == '\\' && !quoted && i + 1 < format.Length) { sb.Append(c).Append(format[++i]); continue; }
            else if (c == ';' && !quoted) { list.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }
        list.Add(sb.ToString());
        return list;
    }

    /// <summary>
    /// Turns one section into tokens in a single left-to-right pass; multi-character constructs
    /// advance i past their extra characters so the loop's increment lands on the next unread
    /// character.
    /// </summary>
    static List<Token> Tokenize(string s)
    {
        var tokens = new List<Token>();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            string rest = s[i..];
            char lower = char.ToLowerInvariant(c);
            // An unterminated quote takes the rest of the section as literal text.
            if (c == '"')
            {
                int end = s.IndexOf('"', i + 1);
                if (end < 0) end = s.Length;
                tokens.Add(new('L', s[(i + 1)..end]));
                i = end;
            }
            else if (c == '\\') { if (i + 1 < s.Length) tokens.Add(new('L', s[++i].ToString())); }
            else if (c == '_') { i++; tokens.Add(new('L', " ")); }   // 文字幅分の空白
            else if (c == '*') i++;                                    // 繰り返し文字は使わない
            else if (c == '[')
            {
                // Bracketed tags: [$sym-locale] keeps just the symbol, a tag of one repeated h, m
                // or s letter becomes an elapsed-time D token such as [h] or [mm], and any other
                // tag, such as a color or condition, adds nothing. A missing ']' swallows the rest
                // of the section.
                int end = s.IndexOf(']', i);
                if (end < 0) end = s.Length;
                string tag = s[(i + 1)..end];
                if (tag.StartsWith('$'))
                {
                    int dash = tag.IndexOf('-');
                    tokens.Add(new('L', dash < 0 ? tag[1..] : tag[1..dash]));   // [$¥-411] → ¥
                }
                else if (tag.Length > 0 && "hms".Contains(char.ToLowerInvariant(tag[0]))
                    && tag.All(ch => char.ToLowerInvariant(ch) == char.ToLowerInvariant(tag[0])))
                    tokens.Add(new('D', "[" + tag.ToLowerInvariant() + "]"));    // 経過時間 [h] [mm] [ss]
                // [Red] などの色・条件は無視
                i = end;
            }
            else if (c is '0' or '#' or '?' or '.' or ',' or '%' or '@') tokens.Add(new(c is '#' or '?' ? '0' : c, c.ToString()));
            else if (rest.StartsWith("General", StringComparison.OrdinalIgnoreCase)) { tokens.Add(new('G', string.Empty)); i += 6; }
            else if (rest.StartsWith("AM/PM", StringComparison.OrdinalIgnoreCase)) { tokens.Add(new('D', rest[..5])); i += 4; }
            else if (rest.StartsWith("A/P", StringComparison.OrdinalIgnoreCase)) { tokens.Add(new('D', rest[..3])); i += 2; }
            else if (lower == 'e' && i + 1 < s.Length && s[i + 1] is '+' or '-') { tokens.Add(new('E', rest[..2])); i++; }
            else if ("ymdhsage".Contains(lower))
            {
                // Date letters are gathered as a run of one letter and lower-cased, so "YYYY" and
                // "yyyy" match. A run of 'a' shorter than three stays literal, which is why AM/PM
                // and A/P are tested before this branch. Example: "mmm" becomes one D token, "aa"
                // one literal token.
                int end = i;
                while (end < s.Length && char.ToLowerInvariant(s[end]) == lower) end++;
                // a は曜日 aaa/aaaa のときだけ
                if (lower == 'a' && end - i < 3) tokens.Add(new('L', s[i..end]));
                else tokens.Add(new('D', s[i..end].ToLowerInvariant()));
                // i is left on the run's last character so the loop increment moves past it.
                i = end - 1;
            }
            else tokens.Add(new('L', c.ToString()));
        }
        return tokens;
    }

    /// <summary>
    /// Formats a number against one section's tokens. Placeholder positions divide the section into
    /// integer, fraction and exponent parts; trailing commas divide by 1000 and '%' multiplies by
    /// 100; the value is rounded to the fraction placeholder count and its digits are poured back
    /// into the placeholder slots in token order.
    /// </summary>
    static string FormatNumber(List<Token> tokens, double number)
    {
        bool negative = number < 0;
        double v = Math.Abs(number);
        int point = tokens.FindIndex(t => t.Kind == '.');
        int exp = tokens.FindIndex(t => t.Kind == 'E');
        int fracEnd = exp >= 0 ? exp : tokens.Count;
        // intEnd is the first '.' before any exponent, else the exponent or the end, so a '.'
        // after E is not a decimal point. Placeholder strings keep the original 0, # and ?
        // characters of each part: "#,##0.00" gives intPh "###0" and fracPh "00".
        int intEnd = point >= 0 && point < fracEnd ? point : fracEnd;
        string Placeholders(int from, int to) => string.Concat(tokens.Take(to).Skip(from).Where(t => t.Kind == '0').Select(t => t.Text));
        string intPh = Placeholders(0, intEnd), fracPh = intEnd < fracEnd ? Placeholders(intEnd + 1, fracEnd) : string.Empty;
        string expPh = exp >= 0 ? Placeholders(exp + 1, tokens.Count) : string.Empty;

        // 桁区切り: 整数部の数字の間にある ","。千単位: 最後の数字の直後に続く ","
        int firstDigit = tokens.FindIndex(t => t.Kind == '0');
        // Grouping is on when a comma lies between the first digit placeholder and the last
        // integer one; in "#,##0" the comma at index 1 is inside that span.
        int lastIntDigit = Enumerable.Range(0, intEnd).LastOrDefault(i => tokens[i].Kind == '0', -1);
        bool grouping = firstDigit >= 0 && tokens.Skip(firstDigit).Take(lastIntDigit - firstDigit).Any(t => t.Kind == ',');
        int lastDigit = Enumerable.Range(0, fracEnd).LastOrDefault(i => tokens[i].Kind == '0', -1);
        // Each comma right after the last digit placeholder divides by 1000 before rounding, so
        // "0.0,," shows 2500000 as 2.5; those commas print nothing.
        for (int i = lastDigit + 1; lastDigit >= 0 && i < tokens.Count && tokens[i].Kind == ','; i++) v /= 1000;
        // Every '%' token multiplies by 100, so 0.125 with "0.0%" becomes 12.5 and prints 12.5%.
        v *= Math.Pow(100, tokens.Count(t => t.Kind == '%'));

        int e = 0;
        if (exp >= 0 && v != 0)
        {
            // 整数部に # を含む複数桁なら工学表記（指数をその桁数の倍数にする）
            int n = Math.Max(intPh.Length, 1);
            // Without a # in a multi-digit integer part, e = floor(log10 v) - (n - 1) so n integer
            // digits show. With "##0.0E+0" step is 3 and e is floored to a multiple of 3, so 12345
            // gives 12.3E+3. If rounding would carry into an extra integer digit the mantissa is
            // divided again: 9.99 with "0.0E+00" rounds to 10.0, so it becomes 1.0E+01.
            int step = n > 1 && intPh.Contains('#') ? n : 1;
            e = (int)Math.Floor(Math.Log10(v));
            e = step > 1 ? (int)Math.Floor(e / (double)step) * step : e - (n - 1);
            v = e >= 0 ? v / Math.Pow(10, e) : v * Math.Pow(10, -e);
            if (Math.Round(v, Math.Min(fracPh.Length, 15)) >= Math.Pow(10, step > 1 ? step : n)) { v /= Math.Pow(10, step); e += step; }
        }

        // An integer part of exactly zero is dropped so only '0' placeholders print a leading
        // zero: 0.5 gives "0.50" with "0.00" but ".50" with "#.00".
        string digits = RoundFixed(v, fracPh.Length);
        int dot = digits.IndexOf('.');
        string intDigits = dot < 0 ? digits : digits[..dot];
        if (intDigits == "0") intDigits = string.Empty;   // 1 未満: 整数部は 0 の指定がある桁だけ

        // 整数部は右から詰める。余った上位桁は先頭の桁に入れる
        var intSlots = new string[intPh.Length];
        // Digits fill slots right to left; when digits outnumber placeholders the leftmost slot
        // takes all remaining high digits, so 12345 with "0" prints 12345. Unused slots print '0'
        // for 0, a space for ? and nothing for #.
        for (int i = intPh.Length - 1, k = intDigits.Length; i >= 0; i--)
        {
            if (k > 0) { intSlots[i] = i == 0 ? intDigits[..k] : intDigits[k - 1].ToString(); k = i == 0 ? 0 : k - 1; }
            else intSlots[i] = intPh[i] == '0' ? "0" : intPh[i] == '?' ? " " : string.Empty;
        }
        // With grouping the filled slots are joined, leading ? spaces kept as padding, commas put
        // every three digits from the right, and the whole text moved into the first slot so the
        // output loop emits it once. Example: 1234567 with "#,##0" gives 1,234,567.
        if (grouping && intSlots.Length > 0)
        {
            string all = string.Concat(intSlots), pad = new(' ', all.Length - all.TrimStart().Length), body = all.TrimStart();
            var sb = new StringBuilder(pad);
            for (int i = 0; i < body.Length; i++)
                sb.Append(body[i]).Append((body.Length - i - 1) % 3 == 0 && i < body.Length - 1 ? "," : string.Empty);
            Array.Fill(intSlots, string.Empty);
            intSlots[0] = sb.ToString();
        }

        // 小数部は末尾の 0 を # では消し、? では空白にする
        var fracSlots = (dot < 0 ? string.Empty : digits[(dot + 1)..]).Select(ch => ch.ToString()).ToArray();
        // Trailing zeros are removed or turned to spaces only while their placeholder is # or ?,
        // stopping at a non-zero digit or a '0' placeholder. Example: 1.5 with "0.0#" has digits
        // 50 and prints 1.5.
        for (int i = fracSlots.Length - 1; i >= 0 && fracSlots[i] == "0" && fracPh[i] != '0'; i--)
            fracSlots[i] = fracPh[i] == '?' ? " " : string.Empty;

        // A '-' appears only for a negative value that stayed in the first section, because
        // FormatValue already flipped values sent to a negative section.
        var result = new StringBuilder(negative ? "-" : string.Empty);
        int intIndex = 0, fracIndex = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            switch (t.Kind)
            {
                case '0' when i < intEnd: result.Append(intSlots[intIndex++]); break;
                case '0' when i < fracEnd: result.Append(fracSlots[fracIndex++]); break;
                // With no integer placeholders the point prints the integer digits itself, so 12.5
                // with ".0" gives 12.5; other '.' tokens print as text.
                case '.' when i == intEnd: result.Append(intPh.Length == 0 ? intDigits : string.Empty).Append('.'); break;
                case 'E':
                    // The sign is '-' for a negative exponent and '+' only when the format used
                    // E+; the exponent is padded to the count of '0' placeholders after E, at
                    // least one digit.
                    string sign = e < 0 ? "-" : t.Text[1] == '+' ? "+" : string.Empty;
                    result.Append(t.Text[0]).Append(sign).Append(Math.Abs(e).ToString(new string('0', Math.Max(expPh.Count(ch => ch == '0'), 1)), Inv));
                    break;
                // A General token inside a section prints the already scaled value in General
                // form.
                case 'G': result.Append(FormatGeneral(v)); break;
                case 'L' or '%' or '.': result.Append(t.Text); break;
            }
        }
        return result.ToString();
    }

    /// <summary>小数 decimals 桁に四捨五入した "123.45" 形式（Excel と同じく有効 15 桁で丸める）</summary>
    static string RoundFixed(double v, int decimals)
    {
        // Values below 7.9e27 are rounded as decimal with midpoints away from zero, so 2.5 with 0
        // decimals gives 3 rather than 2; larger values go straight through the double F format.
        string f = "F" + decimals;
        return v < 7.9e27 ? Math.Round((decimal)v, Math.Min(decimals, 28), MidpointRounding.AwayFromZero).ToString(f, Inv) : v.ToString(f, Inv);
    }

    static string FormatDate(List<Token> tokens, double serial, string original)
    {
        // Negative serials and serials past the last supported day come back as the original
        // string.
        if (serial < 0 || serial >= 2958466) return original;   // 9999/12/31 まで
        // Rounding to the nearest second first lets 0.99999999 roll into the next day at 00:00:00
        // rather than showing a 60th second.
        long totalSeconds = (long)Math.Round(serial * 86400, MidpointRounding.AwayFromZero);
        int days = (int)(totalSeconds / 86400), seconds = (int)(totalSeconds % 86400);
        int hour = seconds / 3600, minute = seconds / 60 % 60, second = seconds % 60;
        var (year, month, day) = SerialToDate(days);
        int weekday = (days + 6) % 7;   // 0 = 日曜（シリアル 1 を日曜とする Excel の数え方）
        // Any AM/PM or A/P token switches every h token in the section to 12-hour form, with 0 and
        // 12 both shown as 12.
        bool twelveHour = tokens.Any(t => t.Kind == 'D' && t.Text.Contains('/'));
        var names = Inv.DateTimeFormat;
        // 年月日の組で比べる（1900/1/0 と 1900/2/29 は DateTime にない）
        var era = JapaneseEras.First(e => (year, month, day).CompareTo(e.Start) >= 0);
        int eraYear = year - era.Start.Year + 1;

        var sb = new StringBuilder();
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // Non-date tokens print as literal text, while General, '@' and exponent tokens print
            // nothing; stray digit placeholders, commas and '.' print their own characters.
            if (t.Kind != 'D') { sb.Append(t.Kind is 'G' or '@' or 'E' ? string.Empty : t.Text); continue; }
            string s = t.Text;
            // A doubled token pads to two digits and a single one does not: 'd' gives 5, 'dd'
            // gives 05.
            string pad = s.Length > 1 ? "00" : "0";
            // 'm' or 'mm' means minutes when IsMinute finds an hour before or seconds after, else
            // month; 'mmm' and longer are invariant-culture month names, 'mmmmm' their first
            // letter. 'ddd'/'dddd' are weekday names, 'aaa' the weekday character and longer runs
            // add the 曜日 suffix. 'g' gives the era letter, 'gg' the first character of the era
            // name, 'ggg' the full name, and 'e' the year in the era. Anything left is a bracketed
            // elapsed token.
            sb.Append(s[0] switch
            {
                _ when s.Contains('/') => AmPm(s, hour),
                'y' => s.Length <= 2 ? (year % 100).ToString("00", Inv) : year.ToString(Inv),
                'm' when s.Length <= 2 && IsMinute(tokens, i) => minute.ToString(pad, Inv),
                'm' => s.Length switch
                {
                    <= 2 => month.ToString(pad, Inv),
                    3 => names.AbbreviatedMonthNames[month - 1],
                    5 => names.MonthNames[month - 1][..1],
                    _ => names.MonthNames[month - 1],
                },
                'd' => s.Length switch
                {
                    <= 2 => day.ToString(pad, Inv),
                    3 => names.AbbreviatedDayNames[weekday],
                    _ => names.DayNames[weekday],
                },
                'a' => s.Length == 3 ? JapaneseDays[weekday].ToString() : JapaneseDays[weekday] + "曜日",
                'g' => s.Length switch { 1 => era.Letter.ToString(), 2 => era.Name[..1], _ => era.Name },
                'e' => eraYear.ToString(pad, Inv),
                'h' => (twelveHour ? (hour % 12 == 0 ? 12 : hour % 12) : hour).ToString(pad, Inv),
                's' => second.ToString(pad, Inv),
                _ => Elapsed(s, totalSeconds),
            });
        }
        return sb.ToString();
    }

    /// <summary>Excel の 1900 年うるう年バグに合わせる: シリアル 60 は 1900/2/29、0 は 1900/1/0、61 未満は 1 日ずれる</summary>
    static (int Year, int Month, int Day) SerialToDate(int days)
    {
        // Serials below 60 count from 1899/12/31 and later ones from 1899/12/30, which absorbs the
        // pseudo-date 1900/2/29: serial 1 is 1900/1/1 and serial 61 is 1900/3/1.
        if (days == 60) return (1900, 2, 29);
        if (days == 0) return (1900, 1, 0);
        var date = new DateTime(1899, 12, days < 60 ? 31 : 30).AddDays(days);
        return (date.Year, date.Month, date.Day);
    }

    /// <summary>m が分か: 直前の日時トークンが時、または直後が秒のとき</summary>
    static bool IsMinute(List<Token> tokens, int index)
    {
        // Looks at the nearest date tokens on each side, skipping literals such as ':'; bracketed
        // tokens count too, so in "[h]:mm" the mm is minutes.
        var before = tokens.Take(index).LastOrDefault(t => t.Kind == 'D');
        var after = tokens.Skip(index + 1).FirstOrDefault(t => t.Kind == 'D');
        return before.Text?.TrimStart('[').StartsWith('h') == true || after.Text?.TrimStart('[').StartsWith('s') == true;
    }

    static string AmPm(string token, int hour)
    {
        // Hours 0–11 are AM. The three-character A/P form keeps one letter, and a lower-case first
        // letter in the format lower-cases the output, so "am/pm" at 15:00 prints pm.
        string mark = hour < 12 ? "AM" : "PM";
        if (token.Length == 3) mark = mark[..1];   // A/P
        return char.IsLower(token[0]) ? mark.ToLowerInvariant() : mark;
    }

    /// <summary>[h] [mm] [ss]: 日をまたいだ経過時間</summary>
    static string Elapsed(string token, long totalSeconds)
    {
        // Counts whole hours, minutes or seconds from the total without wrapping at a day, padded
        // to the letter count; [h] for serial 1.5 gives 129600 / 3600 = 36.
        string unit = token.Trim('[', ']');
        long amount = unit[0] == 'h' ? totalSeconds / 3600 : unit[0] == 'm' ? totalSeconds / 60 : totalSeconds;
        return amount.ToString(new string('0', unit.Length), Inv);
    }
}
