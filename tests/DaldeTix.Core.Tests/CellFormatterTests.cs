/*
 * Checks how CellFormatter.FormatValue turns a stored cell string and a format code into display
 * text. It covers the general format, numeric placeholders, scientific notation, multi-section
 * codes, date serials and era codes. A further fact confirms that the TEXT worksheet function
 * gives the same output after recalculation.
 */
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Tests;

public class CellFormatterTests
{
    [Fact]
    public void TextFunction_FormatsThroughCellFormatter()
    {
        var book = new SpreadsheetWorkbookModel();
        // The cell gets an empty value plus a formula, so the expected text exists only after
        // recalculation: serial 45306 becomes 2024/01/15 and 1234.5 gains a group separator.
        book.ActiveSheet.SetCellValue(1, 1, "", "=TEXT(DATE(2024,1,15),\"yyyy/mm/dd\")&\" \"&TEXT(1234.5,\"#,##0.00\")");

        FormulaEvaluator.RecalculateSheet(book.ActiveSheet, book);

        Assert.Equal("2024/01/15 1,234.50", book.ActiveSheet.GetCell(1, 1).Value);
    }

    /// <summary>
    /// An empty format acts as General: 0.30000000000000004 loses its binary noise, while the
    /// twelve-digit 123456789012 is too long and switches to exponent form with a rounded mantissa.
    /// </summary>
    [Theory]
    [InlineData("0.30000000000000004", "", "0.3")]
    [InlineData("1234567.891", "General", "1234567.891")]
    [InlineData("123456789012", "", "1.23457E+11")]
    [InlineData("TRUE", "", "TRUE")]
    public void General_ShowsUpToElevenSignificantDigits(string value, string format, string expected)
        => Assert.Equal(expected, CellFormatter.FormatValue(value, format));

    /// <summary>
    /// The trailing comma in #,##0, divides by 1000, so 1234567 becomes 1234.567 and shows as
    /// 1,235. The _) code leaves a blank the width of a parenthesis. The 1.005 case expects 1.01
    /// even though the nearest double lies just below 1.005.
    /// </summary>
    [Theory]
    [InlineData("1234.567", "0", "1235")]
    [InlineData("-1234.5", "0.00", "-1234.50")]
    [InlineData("1.005", "0.00", "1.01")]
    [InlineData("1", "0.##", "1.")]
    [InlineData("0.5", "#.00", ".50")]
    [InlineData("1234567.891", "#,##0.00", "1,234,567.89")]
    [InlineData("1234567", "#,##0,", "1,235")]
    [InlineData("0.1234", "0.0%", "12.3%")]
    [InlineData("1234", "¥#,##0", "¥1,234")]
    [InlineData("1234.5", "$#,##0.00", "$1,234.50")]
    [InlineData("1234", "[$¥-411]#,##0", "¥1,234")]
    [InlineData("1500", "#,##0\"円\"", "1,500円")]
    [InlineData("5", "0_);(0)", "5 ")]
    public void Number_PlaceholdersGroupingPercentAndLiterals(string value, string format, string expected)
        => Assert.Equal(expected, CellFormatter.FormatValue(value, format));

    /// <summary>
    /// 9.999 rounds to a mantissa of 10.00, so the exponent rises by one to give 1.00E+01.
    /// </summary>
    [Theory]
    [InlineData("12345", "1.23E+04")]
    [InlineData("0.000123", "1.23E-04")]
    [InlineData("9.999", "1.00E+01")]
    public void Scientific_NormalisesMantissa(string value, string expected)
        => Assert.Equal(expected, CellFormatter.FormatValue(value, "0.00E+00"));

    /// <summary>
    /// A negative value uses the second section without its minus sign, and colour tags add no
    /// text. Zero uses the third section. Text uses the section holding @, or passes through
    /// unchanged when there is none.
    /// </summary>
    [Theory]
    [InlineData("-1234.5", "#,##0.00;(#,##0.00)", "(1,234.50)")]
    [InlineData("-5", "[Blue]0;[Red]0", "5")]
    [InlineData("0", "0;-0;\"ゼロ\"", "ゼロ")]
    [InlineData("abc", "0;-0;0;\"<\"@\">\"", "<abc>")]
    [InlineData("abc", "0.00", "abc")]
    [InlineData("42", "\"No.\"@", "No.42")]
    public void Sections_PickPositiveNegativeZeroOrText(string value, string format, string expected)
        => Assert.Equal(expected, CellFormatter.FormatValue(value, format));

    /// <summary>
    /// The .5625 fraction is 13.5 hours, 0.000706 days is 61 seconds, and [h] shows 1.5 days as 36
    /// hours. Serial 60 is the nonexistent 1900-02-29, which pushes serial 61 to March 1.
    /// </summary>
    [Theory]
    [InlineData("45306", "yyyy/mm/dd", "2024/01/15")]
    [InlineData("45306", "m/d/yyyy", "1/15/2024")]
    [InlineData("45306", "ddd, mmm d yy", "Mon, Jan 15 24")]
    [InlineData("45306", "dddd mmmm", "Monday January")]
    [InlineData("45306", "yyyy\"年\"m\"月\"d\"日\"(aaa)", "2024年1月15日(月)")]
    [InlineData("45306.5625", "hh:mm:ss", "13:30:00")]
    [InlineData("45306.5625", "h:mm AM/PM", "1:30 PM")]
    [InlineData("0.000706018518518519", "mm:ss", "01:01")]
    [InlineData("1.5", "[h]:mm", "36:00")]
    [InlineData("1", "yyyy-mm-dd ddd", "1900-01-01 Sun")]
    [InlineData("60", "yyyy-mm-dd", "1900-02-29")]
    [InlineData("61", "yyyy-mm-dd ddd", "1900-03-01 Thu")]
    public void Dates_FromSerialWith1900LeapYearBug(string value, string format, string expected)
        => Assert.Equal(expected, CellFormatter.FormatValue(value, format));

    // 和暦: g/gg/ggg は元号、e/ee は元号の年。数値書式の combo と XlsxService の組み込み書式 27–58 が使う
    [Theory]
    [InlineData("45000", "ggge\"年\"m\"月\"d\"日\"", "令和5年3月15日")]
    [InlineData("45000", "[$-411]ge.m.d", "R5.3.15")]
    [InlineData("43585", "gge\"年\"", "平31年")]      // 2019/4/30 は平成の最後の日
    [InlineData("43586", "ggg ee", "令和 01")]        // 2019/5/1 から令和
    [InlineData("1", "ggge\"年\"", "明治33年")]
    public void JapaneseEra_NameAndYear(string value, string format, string expected)
        => Assert.Equal(expected, CellFormatter.FormatValue(value, format));
}
