namespace DaldeTix.Core.Excel;

public enum VerticalAlignmentKind { Top, Middle, Bottom }
public enum CellBorderStyleKind { None, Thin, Medium, Thick, Double, Dashed, Dotted }
public enum ConditionalFormattingRuleKind { GreaterThan, LessThan, Equal, Between, DataBar, ColorScale }
