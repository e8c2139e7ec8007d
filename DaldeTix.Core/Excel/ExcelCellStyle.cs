/*
 * Cell vertical alignment, border line styles and conditional-formatting rule kinds; the last
 * three rule names are aliases sharing earlier values.
 */
namespace DaldeTix.Core.Excel;

public enum VerticalAlignmentKind { Top, Middle, Bottom }
public enum CellBorderStyleKind { None, Thin, Medium, Thick, Double, Dashed, Dotted, VeryThick }
public enum ConditionalFormattingRuleKind { GreaterThan, LessThan, Equal, Between, DataBar, ColorScale, EqualTo = Equal, BetweenInclusive = Between, DataBarPositive = DataBar }
