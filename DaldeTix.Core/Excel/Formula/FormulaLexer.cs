/*
 * Turns formula text into a flat list of tokens that always ends with Eof. Tokenize looks at the
 * current character and hands off to one reader, which moves the shared position past what it
 * consumed and returns a single token. Strings and quoted sheet names unescape doubled quotes,
 * error literals are matched by prefix, and a run of letters becomes Bool, CellRef or Identifier
 * depending on its shape and the character after it. A character no reader knows becomes a
 * one-character Identifier, so lexing does not stop on unknown input.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DaldeTix.Core.Excel.Formula;

public readonly record struct FormulaToken(FormulaTokenKind Kind, string Value);

public sealed class FormulaLexer
{
    private readonly string _src;
    private int _pos;

    public FormulaLexer(string source) { _src = source ?? string.Empty; }
    /// <summary>
    /// Past the end both return '\0', which is neither digit nor letter, so the scanning loops in
    /// ReadNumber and ReadIdentOrRef stop without their own bounds checks.
    /// </summary>
    private char Current => _pos < _src.Length ? _src[_pos] : '\0';
    private char Peek(int offset = 1) => _pos + offset < _src.Length ? _src[_pos + offset] : '\0';

    public List<FormulaToken> Tokenize()
    {
        var tokens = new List<FormulaToken>();
        while (_pos < _src.Length)
        {
            var c = Current;
            if (char.IsWhiteSpace(c)) { _pos++; continue; }
            if (c == '"') { tokens.Add(ReadString()); continue; }
            if (c == '\'') { tokens.Add(ReadQuotedSheet()); continue; }
            // A '#' that does not open a known error literal becomes a Hash token, as after a
            // spill reference like A1#.
            if (c == '#')
            {
                if (IsErrorStart())
                    tokens.Add(ReadErrorLiteral());
                else
                {
                    _pos++;
                    tokens.Add(new FormulaToken(FormulaTokenKind.Hash, "#"));
                }
                continue;
            }
            // A number may start with '.' followed by a digit, as in ".5"; a leading '-' is never
            // part of the number and comes out as a Minus operator.
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek()))) { tokens.Add(ReadNumber()); continue; }
            if (char.IsLetter(c) || c == '$' || c == '_') { tokens.Add(ReadIdentOrRef()); continue; }
            tokens.Add(ReadOperator());
        }
        // The parser clamps out-of-range reads to the last token, so this Eof is what it sees past
        // the end.
        tokens.Add(new FormulaToken(FormulaTokenKind.Eof, string.Empty));
        return tokens;
    }

    /// <summary>
    /// Reads up to the closing quote, turning a doubled quote into one: "a""b" yields a"b. An
    /// unclosed string runs to the end of the source.
    /// </summary>
    private FormulaToken ReadString()
    {
        _pos++;
        var sb = new StringBuilder();
        while (_pos < _src.Length)
        {
            var c = Current;
            if (c == '"')
            {
                if (Peek() == '"') { sb.Append('"'); _pos += 2; continue; }
                _pos++;
                break;
            }
            sb.Append(c);
            _pos++;
        }
        return new FormulaToken(FormulaTokenKind.String, sb.ToString());
    }

    /// <summary>
    /// Same scheme with apostrophes: 'Q1''s data' yields Q1's data as a QuotedSheetName token.
    /// </summary>
    private FormulaToken ReadQuotedSheet()
    {
        _pos++;
        var sb = new StringBuilder();
        while (_pos < _src.Length)
        {
            var c = Current;
            if (c == '\'')
            {
                if (Peek() == '\'') { sb.Append('\''); _pos += 2; continue; }
                _pos++;
                break;
            }
            sb.Append(c);
            _pos++;
        }
        return new FormulaToken(FormulaTokenKind.QuotedSheetName, sb.ToString());
    }

    private bool IsErrorStart()
    {
        var rest = _src.Substring(_pos);
        return rest.StartsWith("#DIV/0!", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#N/A", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#NAME?", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#NULL!", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#NUM!", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#REF!", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#VALUE!", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#CALC!", StringComparison.OrdinalIgnoreCase) ||
               rest.StartsWith("#SPILL!", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same case-insensitive list as IsErrorStart, so after that check one candidate
    /// matches; the token carries the upper-case form, turning "#div/0!" into "#DIV/0!".
    /// </summary>
    private FormulaToken ReadErrorLiteral()
    {
        var candidates = new[] { "#DIV/0!", "#N/A", "#NAME?", "#NULL!", "#NUM!", "#REF!", "#VALUE!", "#CALC!", "#SPILL!" };
        var rest = _src.Substring(_pos);
        foreach (var c in candidates)
        {
            if (rest.StartsWith(c, StringComparison.OrdinalIgnoreCase))
            {
                _pos += c.Length;
                return new FormulaToken(FormulaTokenKind.Error, c.ToUpperInvariant());
            }
        }
        _pos++;
        return new FormulaToken(FormulaTokenKind.Hash, "#");
    }

    /// <summary>
    /// Reads digits, an optional fraction and an exponent; the 'e' is taken only when a digit or
    /// sign follows it, so "1.5E+3" is one token while "3EX" stops at "3" and leaves "EX" for an
    /// identifier.
    /// </summary>
    private FormulaToken ReadNumber()
    {
        int start = _pos;
        while (char.IsDigit(Current)) _pos++;
        if (Current == '.') { _pos++; while (char.IsDigit(Current)) _pos++; }
        if ((Current == 'e' || Current == 'E') && (char.IsDigit(Peek()) || Peek() == '+' || Peek() == '-'))
        {
            _pos++;
            if (Current == '+' || Current == '-') _pos++;
            while (char.IsDigit(Current)) _pos++;
        }
        return new FormulaToken(FormulaTokenKind.Number, _src.Substring(start, _pos - start));
    }

    /// <summary>
    /// Takes an optional leading '$' and then letters, digits, '_', '.' and '$', so "$B$12" and
    /// "Sheet1.x" are each one run.
    /// </summary>
    private FormulaToken ReadIdentOrRef()
    {
        int start = _pos;
        if (Current == '$') _pos++;
        while (char.IsLetterOrDigit(Current) || Current == '_' || Current == '.' || Current == '$') _pos++;
        var text = _src.Substring(start, _pos - start);
        // TRUE or FALSE followed by '(' stay identifiers, so TRUE() is read as a function name
        // rather than a Bool.
        if (Current != '(')
        {
            if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return new FormulaToken(FormulaTokenKind.Bool, text.ToUpperInvariant());
        }
        // A run followed by '(' or '!' stays an Identifier even when shaped like a cell, so
        // "LOG10(" is a function name and "A1!" a sheet name.
        if (Current != '(' && Current != '!' && IsCellOrRowColToken(text))
            return new FormulaToken(FormulaTokenKind.CellRef, text);
        return new FormulaToken(FormulaTokenKind.Identifier, text);
    }

    /// <summary>
    /// Accepts only one to three letters, an optional '$', then at least one digit and nothing
    /// more: "$B$12" passes, while "ABCD1", "$A$" and a bare column such as "XFD" fail and stay
    /// Identifiers.
    /// </summary>
    private static bool IsCellOrRowColToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        int i = 0;
        if (token[i] == '$') i++;
        int colLen = 0;
        while (i < token.Length && char.IsLetter(token[i])) { colLen++; i++; }
        if (colLen > 0 && colLen <= 3 && i == token.Length)
        {
            return false;
        }
        if (colLen == 0 || colLen > 3) return false;
        if (i < token.Length && token[i] == '$') i++;
        int rowLen = 0;
        while (i < token.Length && char.IsDigit(token[i])) { rowLen++; i++; }
        return rowLen > 0 && i == token.Length;
    }

    /// <summary>
    /// Two-character comparisons are tried first, so "&lt;=" is one LessEqual token and not Less
    /// followed by Equal.
    /// </summary>
    private FormulaToken ReadOperator()
    {
        var c = Current;
        var nx = Peek();
        if (c == '<' && nx == '>') { _pos += 2; return new FormulaToken(FormulaTokenKind.NotEqual, "<>"); }
        if (c == '<' && nx == '=') { _pos += 2; return new FormulaToken(FormulaTokenKind.LessEqual, "<="); }
        if (c == '>' && nx == '=') { _pos += 2; return new FormulaToken(FormulaTokenKind.GreaterEqual, ">="); }
        _pos++;
        // An unrecognized character such as '@' falls to the last arm as a one-character
        // Identifier.
        return c switch
        {
            '(' => new FormulaToken(FormulaTokenKind.LParen, "("),
            ')' => new FormulaToken(FormulaTokenKind.RParen, ")"),
            '{' => new FormulaToken(FormulaTokenKind.LBrace, "{"),
            '}' => new FormulaToken(FormulaTokenKind.RBrace, "}"),
            ',' => new FormulaToken(FormulaTokenKind.Comma, ","),
            ';' => new FormulaToken(FormulaTokenKind.Semicolon, ";"),
            ':' => new FormulaToken(FormulaTokenKind.Colon, ":"),
            '!' => new FormulaToken(FormulaTokenKind.Bang, "!"),
            '+' => new FormulaToken(FormulaTokenKind.Plus, "+"),
            '-' => new FormulaToken(FormulaTokenKind.Minus, "-"),
            '*' => new FormulaToken(FormulaTokenKind.Multiply, "*"),
            '/' => new FormulaToken(FormulaTokenKind.Divide, "/"),
            '^' => new FormulaToken(FormulaTokenKind.Power, "^"),
            '%' => new FormulaToken(FormulaTokenKind.Percent, "%"),
            '&' => new FormulaToken(FormulaTokenKind.Ampersand, "&"),
            '=' => new FormulaToken(FormulaTokenKind.Equal, "="),
            '<' => new FormulaToken(FormulaTokenKind.Less, "<"),
            '>' => new FormulaToken(FormulaTokenKind.Greater, ">"),
            _ => new FormulaToken(FormulaTokenKind.Identifier, c.ToString())
        };
    }
}
