/*
 * Builds a FormulaExpr tree from the lexer's tokens by recursive descent over one shared position.
 * Each method handles one precedence level and calls the next tighter one for its operands:
 * comparisons, then '&', '+' and '-', '*' and '/', '^', prefix signs, postfix '%' and call lists,
 * ':' ranges and finally single primaries. Binary levels loop, so equal operators group to the
 * left. Forms such as A1, A:C, 1:3, Sheet1!A1:B2 and Sheet1:Sheet3!A1 become FormulaRefExpr, and
 * tokens no rule accepts become error literals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DaldeTix.Core.Excel.Formula;

public sealed class FormulaParser
{
    private readonly List<FormulaToken> _tokens;
    private int _pos;

    public FormulaParser(List<FormulaToken> tokens) { _tokens = tokens; }
    /// <summary>
    /// Reads past the end return the last token, which is the Eof Tokenize appends.
    /// </summary>
    private FormulaToken Current => _pos < _tokens.Count ? _tokens[_pos] : _tokens[^1];
    private FormulaToken Peek(int offset = 1) => (_pos + offset) < _tokens.Count ? _tokens[_pos + offset] : _tokens[^1];

    /// <summary>
    /// An empty formula gives a Blank literal. Parsing stops at the first token no level accepts,
    /// which is how a nested Parse inside brackets or an argument list returns at ')' or ','.
    /// </summary>
    public FormulaExpr Parse()
    {
        if (Current.Kind == FormulaTokenKind.Eof)
            return new FormulaLiteralExpr { Value = FormulaValue.Blank };
        return ParseComparison();
    }

    /// <summary>
    /// Comparisons have the lowest precedence: "1&lt;2=TRUE" parses as (1&lt;2)=TRUE.
    /// </summary>
    private FormulaExpr ParseComparison()
    {
        var left = ParseConcat();
        while (Current.Kind is FormulaTokenKind.Equal or FormulaTokenKind.NotEqual or FormulaTokenKind.Less or FormulaTokenKind.Greater or FormulaTokenKind.LessEqual or FormulaTokenKind.GreaterEqual)
        {
            var op = Current.Value;
            _pos++;
            var right = ParseConcat();
            left = new FormulaBinaryExpr { Left = left, Operator = op, Right = right };
        }
        return left;
    }

    /// <summary>
    /// '&amp;' binds looser than '+' and '-', so "1+2&amp;3" parses as (1+2)&amp;3.
    /// </summary>
    private FormulaExpr ParseConcat()
    {
        var left = ParseAddSub();
        while (Current.Kind == FormulaTokenKind.Ampersand)
        {
            _pos++;
            var right = ParseAddSub();
            left = new FormulaBinaryExpr { Left = left, Operator = "&", Right = right };
        }
        return left;
    }

    private FormulaExpr ParseAddSub()
    {
        var left = ParseMulDiv();
        while (Current.Kind is FormulaTokenKind.Plus or FormulaTokenKind.Minus)
        {
            var op = Current.Value;
            _pos++;
            var right = ParseMulDiv();
            left = new FormulaBinaryExpr { Left = left, Operator = op, Right = right };
        }
        return left;
    }

    private FormulaExpr ParseMulDiv()
    {
        var left = ParsePower();
        while (Current.Kind is FormulaTokenKind.Multiply or FormulaTokenKind.Divide)
        {
            var op = Current.Value;
            _pos++;
            var right = ParsePower();
            left = new FormulaBinaryExpr { Left = left, Operator = op, Right = right };
        }
        return left;
    }

    /// <summary>
    /// Operands come from ParseUnary, so a sign binds tighter than '^': "-2^2" is (-2)^2, and 2^3^2
    /// groups as (2^3)^2.
    /// </summary>
    private FormulaExpr ParsePower()
    {
        var left = ParseUnary();
        while (Current.Kind == FormulaTokenKind.Power)
        {
            _pos++;
            var right = ParseUnary();
            left = new FormulaBinaryExpr { Left = left, Operator = "^", Right = right };
        }
        return left;
    }

    private FormulaExpr ParseUnary()
    {
        if (Current.Kind is FormulaTokenKind.Minus or FormulaTokenKind.Plus)
        {
            var op = Current.Value;
            _pos++;
            var operand = ParseUnary();
            return new FormulaUnaryExpr { Operator = op, Operand = operand, IsPostfix = false };
        }
        return ParsePostfix();
    }

    /// <summary>
    /// '%' and '(' may repeat after one operand; a '(' here applies to something other than a plain
    /// identifier, such as F(1)(2) or a bracketed expression, since identifier calls are taken in
    /// ParsePrimary.
    /// </summary>
    private FormulaExpr ParsePostfix()
    {
        var expr = ParseRange();
        while (Current.Kind == FormulaTokenKind.Percent || Current.Kind == FormulaTokenKind.LParen)
        {
            if (Current.Kind == FormulaTokenKind.Percent)
            {
                _pos++;
                expr = new FormulaUnaryExpr
                {
                    Operator = "%",
                    Operand = expr,
                    IsPostfix = true
                };
            }
            else if (Current.Kind == FormulaTokenKind.LParen)
            {
                var args = ParseArgumentList();
                expr = new FormulaInvokeExpr { Target = expr, Arguments = args };
            }
        }
        return expr;
    }

    private FormulaExpr ParseRange()
    {
        var left = ParsePrimary();
        if (Current.Kind == FormulaTokenKind.Colon)
        {
            _pos++;
            var right = ParsePrimary();
            // Only one ':' is handled per call. When both sides are references and the right names
            // no sheet they merge: "A:C" yields StartRef A and EndRef C, keeping the left side's
            // sheet names.
            if (left is FormulaRefExpr lref && right is FormulaRefExpr rref && string.IsNullOrEmpty(rref.SheetName))
            {
                return new FormulaRefExpr
                {
                    SheetName = lref.SheetName,
                    EndSheetName = lref.EndSheetName,
                    StartRef = lref.StartRef,
                    EndRef = rref.EndRef ?? rref.StartRef,
                    IsSpillRef = lref.IsSpillRef || rref.IsSpillRef
                };
            }
            // Other pairings, such as a reference with a function call on the right, stay a
            // general range operation.
            return new FormulaRangeOpExpr { Left = left, Right = right };
        }
        return left;
    }

    private FormulaExpr ParsePrimary()
    {
        // A bracketed group restarts at the lowest level; a missing ')' is tolerated.
        if (Current.Kind == FormulaTokenKind.LParen)
        {
            _pos++;
            var inner = Parse();
            if (Current.Kind == FormulaTokenKind.RParen) _pos++;
            return inner;
        }
        if (Current.Kind == FormulaTokenKind.LBrace)
            return ParseArrayLiteral();
        if (Current.Kind == FormulaTokenKind.Number)
        {
            // Two whole numbers around ':' form a row range, "1:3" giving StartRef 1 and EndRef 3;
            // "1.5" fails the digits check and stays a number.
            if (Peek(1).Kind == FormulaTokenKind.Colon && Peek(2).Kind == FormulaTokenKind.Number
                && IsColumnOrRowToken(Current.Value) && IsColumnOrRowToken(Peek(2).Value))
            {
                var startRow = Current.Value;
                var endRow = Peek(2).Value;
                _pos += 3;
                return new FormulaRefExpr { StartRef = startRow, EndRef = endRow };
            }
            // Invariant culture makes '.' the decimal separator whatever the machine settings.
            double.TryParse(Current.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d);
            _pos++;
            return new FormulaLiteralExpr { Value = FormulaValue.FromNumber(d) };
        }
        if (Current.Kind == FormulaTokenKind.String)
        {
            var s = Current.Value;
            _pos++;
            return new FormulaLiteralExpr { Value = FormulaValue.FromText(s) };
        }
        if (Current.Kind == FormulaTokenKind.Bool)
        {
            var b = Current.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            _pos++;
            return new FormulaLiteralExpr { Value = FormulaValue.FromBool(b) };
        }
        if (Current.Kind == FormulaTokenKind.Error)
        {
            var err = Current.Value;
            _pos++;
            return new FormulaLiteralExpr { Value = FormulaValue.FromErrorString(err) };
        }
        // The quoted text is taken as one start sheet with no end sheet, even if it holds a colon;
        // without a following '!' it is a plain name.
        if (Current.Kind == FormulaTokenKind.QuotedSheetName)
        {
            var quotedSheet = Current.Value;
            _pos++;
            if (Current.Kind == FormulaTokenKind.Bang)
            {
                _pos++;
                return ParseSheetTargetRef(quotedSheet, null);
            }
            return new FormulaNameExpr { Name = quotedSheet };
        }
        if (Current.Kind == FormulaTokenKind.CellRef)
        {
            var cell = Current.Value;
            _pos++;
            bool isSpill = Current.Kind == FormulaTokenKind.Hash;
            if (isSpill) _pos++;
            return new FormulaRefExpr { StartRef = cell, IsSpillRef = isSpill };
        }
        if (Current.Kind == FormulaTokenKind.Identifier)
        {
            var ident = Current.Value;
            // An identifier followed by '(' is a function call, by '!' a sheet prefix, and by ':'
            // name '!' a sheet span such as Sheet1:Sheet3!A1, where Sheet3 is the end sheet.
            if (Peek().Kind == FormulaTokenKind.LParen)
            {
                _pos++;
                var args = ParseArgumentList();
                return new FormulaCallExpr { FunctionName = ident, Arguments = args };
            }
            if (Peek(1).Kind == FormulaTokenKind.Bang)
            {
                _pos += 2;
                return ParseSheetTargetRef(ident, null);
            }
            if (Peek(1).Kind == FormulaTokenKind.Colon)
            {
                if (Peek(2).Kind == FormulaTokenKind.Identifier)
                {
                    if (Peek(3).Kind == FormulaTokenKind.Bang)
                    {
                        var endSheetName = Peek(2).Value;
                        _pos += 4;
                        return ParseSheetTargetRef(ident, endSheetName);
                    }
                }
            }
            _pos++;
            // Column letters or row numbers, such as "A" or "$1", count as a reference only beside
            // a colon, seen either in the next token or in the token before this identifier;
            // elsewhere "A" is a name.
            if (IsColumnOrRowToken(ident))
            {
                if (Current.Kind == FormulaTokenKind.Colon || (_pos >= 2 && _tokens[_pos - 2].Kind == FormulaTokenKind.Colon))
                {
                    return new FormulaRefExpr { StartRef = ident };
                }
            }
            if (Current.Kind == FormulaTokenKind.Hash)
            {
                _pos++;
                return new FormulaRefExpr { StartRef = ident, IsSpillRef = true };
            }
            return new FormulaNameExpr { Name = ident };
        }
        // Any other token is consumed and replaced by a #VALUE! literal, so the callers' loops
        // still move forward.
        _pos++;
        return new FormulaLiteralExpr { Value = FormulaValue.FromError(FormulaErrorKind.Value) };
    }

    /// <summary>
    /// Called with the position just past '!'. The target must be a cell, an identifier or a number
    /// that starts a row range; otherwise a #REF! literal is returned and nothing is consumed.
    /// </summary>
    private FormulaExpr ParseSheetTargetRef(string startSheet, string endSheet)
    {
        if (Current.Kind != FormulaTokenKind.CellRef && Current.Kind != FormulaTokenKind.Identifier
            && !(Current.Kind == FormulaTokenKind.Number && Peek().Kind == FormulaTokenKind.Colon))
            return new FormulaLiteralExpr { Value = FormulaValue.FromError(FormulaErrorKind.Ref) };
            
        string startRef = Current.Value;
        _pos++;
        
        string endRef = null;
        // The colon is consumed only when a usable end follows, so "Sheet1!A:C" gives StartRef A
        // and EndRef C on Sheet1.
        if (Current.Kind == FormulaTokenKind.Colon)
        {
            if (Peek().Kind == FormulaTokenKind.CellRef || Peek().Kind == FormulaTokenKind.Identifier || Peek().Kind == FormulaTokenKind.Number)
            {
                _pos++;
                endRef = Current.Value;
                _pos++;
            }
        }
        
        bool isSpill = Current.Kind == FormulaTokenKind.Hash;
        if (isSpill) _pos++;
        
        return new FormulaRefExpr 
        { 
            SheetName = startSheet,
            EndSheetName = endSheet,
            StartRef = startRef, 
            EndRef = endRef,
            IsSpillRef = isSpill 
        };
    }

    /// <summary>
    /// Commas separate items and semicolons rows, each item a full expression: {1,2;3,4} gives rows
    /// [1,2] and [3,4]. An empty last row after a trailing ';' is dropped, and any other token ends
    /// the literal.
    /// </summary>
    private FormulaExpr ParseArrayLiteral()
    {
        _pos++;
        var rows = new List<List<FormulaExpr>>();
        var curRow = new List<FormulaExpr>();
        while (Current.Kind != FormulaTokenKind.RBrace && Current.Kind != FormulaTokenKind.Eof)
        {
            curRow.Add(Parse());
            if (Current.Kind == FormulaTokenKind.Comma) { _pos++; continue; }
            if (Current.Kind == FormulaTokenKind.Semicolon)
            {
                rows.Add(curRow);
                curRow = new List<FormulaExpr>();
                _pos++;
                continue;
            }
            break;
        }
        if (curRow.Count > 0) rows.Add(curRow);
        if (Current.Kind == FormulaTokenKind.RBrace) _pos++;
        return new FormulaArrayExpr { Rows = rows };
    }

    /// <summary>
    /// Expects Current at '('. An empty slot becomes an Omitted literal: F(1,,3) gives 1, Omitted,
    /// 3; F(1,) gives 1, Omitted; F() gives no arguments. A missing ')' is tolerated.
    /// </summary>
    private List<FormulaExpr> ParseArgumentList()
    {
        _pos++;
        var args = new List<FormulaExpr>();
        if (Current.Kind == FormulaTokenKind.RParen) { _pos++; return args; }
        while (Current.Kind != FormulaTokenKind.Eof)
        {
            if (Current.Kind == FormulaTokenKind.Comma)
            {
                args.Add(new FormulaLiteralExpr { Value = FormulaValue.Omitted });
                _pos++;
                continue;
            }
            if (Current.Kind == FormulaTokenKind.RParen)
            {
                args.Add(new FormulaLiteralExpr { Value = FormulaValue.Omitted });
                break;
            }
            args.Add(Parse());
            if (Current.Kind != FormulaTokenKind.Comma) break;
            _pos++;
        }
        if (Current.Kind == FormulaTokenKind.RParen) _pos++;
        return args;
    }

    /// <summary>
    /// Matches one to three letters or a run of digits, each with an optional leading '$', such as
    /// "XFD" or "$12".
    /// </summary>
    private static bool IsColumnOrRowToken(string token)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(token, @"^\$?[A-Za-z]{1,3}$") ||
               System.Text.RegularExpressions.Regex.IsMatch(token, @"^\$?[0-9]+$");
    }
}
