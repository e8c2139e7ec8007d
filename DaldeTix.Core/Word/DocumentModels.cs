/*
 * Word formatting kinds: vertical script, underline, heading level, line-spacing rule and shape
 * type. Alias names share the value of the member they are set to, for example FlowchartProcess
 * equals Rectangle.
 */
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.Word;

public enum VerticalScriptKind { Normal, None = Normal, Superscript, Subscript }
public enum UnderlineKind { None, Single, Double, Dotted }
public enum HeadingLevelKind { None, Heading1, Heading2, Heading3, H1 = Heading1, H2 = Heading2, H3 = Heading3 }
public enum LineSpacingRuleKind { Auto, Exact, AtLeast }
public enum ShapeTypeKind { Rectangle, RoundedRectangle, Ellipse, Triangle, RightArrow, Line, TextBox, Arrow = RightArrow, FlowchartProcess = Rectangle }
