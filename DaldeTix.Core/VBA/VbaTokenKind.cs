/*
 * Token kinds produced for VBA source, covering literals, keywords, operators and punctuation.
 * NewLine is a token of its own, because VBA statements end at line breaks. ColonEqual stands for
 * the := of named arguments.
 */
namespace DaldeTix.Core.VBA;

public enum VbaTokenKind
{
    EOF, NewLine,
    Identifier, StringLiteral, NumberLiteral, DateLiteral, BracketExpr,
    Option, Explicit, Base, Compare,
    Const, Enum, Type, Dim, Public, Private, Global, Static, Preserve, ReDim,
    Sub, EndSub, Function, EndFunction, Property, EndProperty, Get, Set, Let,
    ByVal, ByRef, Optional, ParamArray, As, New,
    If, Then, ElseIf, Else, EndIf,
    For, To, Step, Next, Each, In, Do, While, Until, Loop, Wend,
    With, EndWith, Select, Case, EndSelect, EndType, EndEnum, End,
    /// <summary>
    /// Combined forms such as ExitSub or EndIf sit beside the plain Exit and End tokens.
    /// </summary>
    Exit, ExitSub, ExitFunction, ExitProperty, ExitFor, ExitDo,
    On, Error, Resume, GoTo, GoSub, Return,
    Call, Debug, Print, Stop,
    And, Or, Xor, Not, Mod, Eqv, Imp, Is, Like, True, False, Nothing, Empty, Null,
    Plus, Minus, Multiply, Divide, IntDivide, Power,
    Equal, NotEqual, Less, Greater, LessEqual, GreaterEqual, Ampersand,
    Dot, Bang, LParen, RParen, Comma, Colon, ColonEqual, SemiColon
}
