/*
 * Value, error, display-hint and token kinds for the formula engine. Empty aliases Blank, so both
 * names compare equal. The token kinds cover literals, references, punctuation and operators,
 * including comparisons.
 */
using System.Numerics;

namespace DaldeTix.Core.Excel.Formula;

public enum FormulaValueKind { Blank, Empty = Blank, Number, Text, Bool, Error, Array, RangeRef, Lambda }
public enum FormulaErrorKind { None, Div0, NA, Name, Null, Num, Ref, Value, Calc, Spill }
public enum FormulaDisplayHint { None, Date, Time, DateTime, Currency, Percent }
public enum FormulaTokenKind
{
    Eof, Number, String, Bool, Error, Identifier, CellRef, QuotedSheetName,
    LParen, RParen, LBrace, RBrace, Comma, Semicolon, Colon, Bang, Hash,
    Plus, Minus, Multiply, Divide, Power, Percent, Ampersand,
    Equal, NotEqual, Less, Greater, LessEqual, GreaterEqual
}
