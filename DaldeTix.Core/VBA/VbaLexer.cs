/*
 * Turns VBA source text into a flat token list in one left-to-right pass, then merges End/Exit
 * pairs into compound tokens in a second pass. Tokenize dispatches on the current character to
 * small Lex helpers; each one moves the shared _position cursor forward and returns a token
 * stamped with its line number and whether it began a line. The _atLineStart and _atStmtStart
 * flags are set again at each line break (and the second also after a colon), and most tokens
 * clear them. The cursor is instance state, so a second Tokenize call on the same instance starts
 * at the end and returns only EOF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DaldeTix.Core.VBA
{
    /// <summary>VBA 词法分析器</summary>
    public sealed class VbaLexer
    {
        /// <summary>
        /// Lookup ignores case, so "dim", "DIM" and "Dim" all give Dim while the token keeps the
        /// source spelling. Words not listed lex as Identifier; compound forms such as End Sub are
        /// built later by CombineCompoundKeywords.
        /// </summary>
        private static readonly Dictionary<string, VbaTokenKind> KeywordMap =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Option"]       = VbaTokenKind.Option,
                ["Explicit"]     = VbaTokenKind.Explicit,
                ["Base"]         = VbaTokenKind.Base,
                ["Compare"]      = VbaTokenKind.Compare,
                ["Const"]        = VbaTokenKind.Const,
                ["Enum"]         = VbaTokenKind.Enum,
                ["Type"]         = VbaTokenKind.Type,
                ["Dim"]          = VbaTokenKind.Dim,
                ["Public"]       = VbaTokenKind.Public,
                ["Private"]      = VbaTokenKind.Private,
                ["Global"]       = VbaTokenKind.Global,
                ["Static"]       = VbaTokenKind.Static,
                ["Preserve"]     = VbaTokenKind.Preserve,
                ["ReDim"]        = VbaTokenKind.ReDim,
                ["Sub"]          = VbaTokenKind.Sub,
                ["Function"]     = VbaTokenKind.Function,
                ["Property"]     = VbaTokenKind.Property,
                ["Get"]          = VbaTokenKind.Get,
                ["Set"]          = VbaTokenKind.Set,
                ["Let"]          = VbaTokenKind.Let,
                ["ByVal"]        = VbaTokenKind.ByVal,
                ["ByRef"]        = VbaTokenKind.ByRef,
                ["Optional"]     = VbaTokenKind.Optional,
                ["ParamArray"]   = VbaTokenKind.ParamArray,
                ["As"]           = VbaTokenKind.As,
                ["New"]          = VbaTokenKind.New,
                ["If"]           = VbaTokenKind.If,
                ["Then"]         = VbaTokenKind.Then,
                ["ElseIf"]       = VbaTokenKind.ElseIf,
                ["Else"]         = VbaTokenKind.Else,
                ["For"]          = VbaTokenKind.For,
                ["To"]           = VbaTokenKind.To,
                ["Step"]         = VbaTokenKind.Step,
                ["Next"]         = VbaTokenKind.Next,
                ["Each"]         = VbaTokenKind.Each,
                ["In"]           = VbaTokenKind.In,
                ["Do"]           = VbaTokenKind.Do,
                ["While"]        = VbaTokenKind.While,
                ["Until"]        = VbaTokenKind.Until,
                ["Loop"]         = VbaTokenKind.Loop,
                ["Wend"]         = VbaTokenKind.Wend,
                ["With"]         = VbaTokenKind.With,
                ["Select"]       = VbaTokenKind.Select,
                ["Case"]         = VbaTokenKind.Case,
                ["End"]          = VbaTokenKind.End,
                ["Exit"]         = VbaTokenKind.Exit,
                ["On"]           = VbaTokenKind.On,
                ["Error"]        = VbaTokenKind.Error,
                ["Resume"]       = VbaTokenKind.Resume,
                ["GoTo"]         = VbaTokenKind.GoTo,
                ["GoSub"]        = VbaTokenKind.GoSub,
                ["Return"]       = VbaTokenKind.Return,
                ["Call"]         = VbaTokenKind.Call,
                ["Stop"]         = VbaTokenKind.Stop,
                ["And"]          = VbaTokenKind.And,
                ["Or"]           = VbaTokenKind.Or,
                ["Xor"]          = VbaTokenKind.Xor,
                ["Not"]          = VbaTokenKind.Not,
                ["Mod"]          = VbaTokenKind.Mod,
                ["Eqv"]          = VbaTokenKind.Eqv,
                ["Imp"]          = VbaTokenKind.Imp,
                ["Is"]           = VbaTokenKind.Is,
                ["Like"]         = VbaTokenKind.Like,
                ["True"]         = VbaTokenKind.True,
                ["False"]        = VbaTokenKind.False,
                ["Nothing"]      = VbaTokenKind.Nothing,
                ["Empty"]        = VbaTokenKind.Empty,
                ["Null"]         = VbaTokenKind.Null,
            };

        /// <summary>
        /// A null argument becomes an empty string, which tokenizes to a lone EOF token.
        /// </summary>
        private readonly string _source;
        /// <summary>
        /// Moves forward only; every helper reads through CurrentChar and Peek.
        /// </summary>
        private int _position;
        /// <summary>
        /// One-based, and raised only by ConsumeNewLine, including breaks consumed by a line
        /// continuation, so tokens after " _" carry the next physical line number.
        /// </summary>
        private int _line = 1;
        /// <summary>
        /// True until the first token of a physical line is produced; copied into each token as its
        /// AtLineStart.
        /// </summary>
        private bool _atLineStart = true;
        /// <summary>
        /// Like _atLineStart, but also set again after a Colon token; it is read only by the Rem
        /// check in LexIdentifierOrKeyword.
        /// </summary>
        private bool _atStmtStart = true;

        /// <summary>
        /// '\0' is the end-of-input marker, so a NUL character inside the source also ends the main
        /// loop.
        /// </summary>
        private char CurrentChar => _position < _source.Length ? _source[_position] : '\0';

        public VbaLexer(string source) => _source = source ?? string.Empty;

        public List<VbaToken> Tokenize()
        {
            var tokens = new List<VbaToken>();

            while (CurrentChar != '\0')
            {
                // Blanks produce no token and leave both start flags as they were.
                if (CurrentChar == ' ' || CurrentChar == '\t') { Advance(); continue; }

                // CRLF counts as one break; a lone CR or LF is also a break.
                if (CurrentChar == '\r' || CurrentChar == '\n')
                {
                    ConsumeNewLine();
                    // ConsumeNewLine has already raised _line, hence _line - 1. A blank or
                    // comment-only line keeps _atLineStart true, so its NewLine token has
                    // AtLineStart true, and each physical break gives its own NewLine token.
                    tokens.Add(new VbaToken(VbaTokenKind.NewLine, "\n", _line - 1, _atLineStart));
                    _atLineStart = true; _atStmtStart = true;
                    continue;
                }

                // The line break itself is left in place so the next iteration still emits
                // NewLine; an apostrophe inside a string never reaches here because LexString
                // consumes it.
                if (CurrentChar == '\'') { SkipToEndOfLine(); continue; }
                // Tested before the identifier branch because '_' also starts identifiers; an
                // underscore not followed by only blanks and a line break lexes as part of a name.
                if (CurrentChar == '_' && IsLineContinuation()) { ConsumeLineContinuation(); continue; }

                if (char.IsLetter(CurrentChar) || CurrentChar == '_')
                {
                    // A null result means a Rem comment was skipped, so nothing is added.
                    var tok = LexIdentifierOrKeyword(tokens);
                    if (tok != null) tokens.Add(tok);
                    continue;
                }
                // A dot followed by a digit starts a number (".5"); any other dot falls through to
                // the Dot operator.
                if (char.IsDigit(CurrentChar) || (CurrentChar == '.' && char.IsDigit(Peek(1))))
                {
                    tokens.Add(LexNumber());
                    _atLineStart = false; _atStmtStart = false;
                    continue;
                }

                // &H / &O 前缀（在 &= 之前处理，& 后跟 H/O 字母开头的是十六进制/八进制，不是赋值）
                if (CurrentChar == '&' && (Peek(1) == 'H' || Peek(1) == 'h' || Peek(1) == 'O' || Peek(1) == 'o'))
                {
                    // Reached only when H or O (either case) directly follows '&'; "a & b" with a
                    // space goes on to the Ampersand operator instead.
                    tokens.Add(LexPrefixedInteger());
                    _atLineStart = false; _atStmtStart = false;
                    continue;
                }
                // Strings, date literals and bracket expressions each stop at a line break, so an
                // unclosed one cannot swallow later lines.
                if (CurrentChar == '"') { tokens.Add(LexString()); _atLineStart = false; _atStmtStart = false; continue; }
                if (CurrentChar == '#') { tokens.Add(LexDateLiteral()); _atLineStart = false; _atStmtStart = false; continue; }
                if (CurrentChar == '[') { tokens.Add(LexBracketExpr()); _atLineStart = false; _atStmtStart = false; continue; }

                var op = LexOperatorOrPunctuation();
                if (op != null)
                {
                    tokens.Add(op);
                    _atLineStart = false;
                    // After ":" the next word counts as a new statement, so "x = 1: Rem note"
                    // treats Rem as a comment; ColonEqual does not do this.
                    _atStmtStart = op.Kind == VbaTokenKind.Colon; // : 之后是新语句
                    continue;
                }

                Advance();
            }

            // EOF is appended before merging, so an End or Exit with nothing after it still has a
            // neighbour to inspect.
            tokens.Add(new VbaToken(VbaTokenKind.EOF, string.Empty, _line, _atLineStart));
            return CombineCompoundKeywords(tokens);
        }

        private void Advance() => _position++;
        /// <summary>
        /// Positions outside the source read as '\0', which every caller treats as end of input.
        /// </summary>
        private char Peek(int offset = 1) { int p = _position + offset; return (p >= 0 && p < _source.Length) ? _source[p] : '\0'; }

        private void ConsumeNewLine()
        {
            // Skipping the CR first makes CRLF count as one line.
            if (CurrentChar == '\r' && Peek(1) == '\n') Advance();
            Advance(); _line++;
        }

        /// <summary>
        /// Stops before the break so Tokenize still emits its NewLine token.
        /// </summary>
        private void SkipToEndOfLine()
        {
            while (CurrentChar != '\0' && CurrentChar != '\r' && CurrentChar != '\n') Advance();
        }

        private bool IsLineContinuation()
        {
            // Looks ahead without moving: "_  \r\n" matches, "_x" does not, and "_" at the end of
            // input does not, since Peek returns '\0' there.
            int k = 1;
            while (Peek(k) == ' ' || Peek(k) == '\t') k++;
            return Peek(k) == '\r' || Peek(k) == '\n';
        }

        private void ConsumeLineContinuation()
        {
            // Consumes the underscore, the blanks and one break; _line rises but the flags stay as
            // they were, so the next token continues the statement and has AtLineStart false.
            Advance();
            while (CurrentChar == ' ' || CurrentChar == '\t') Advance();
            if (CurrentChar == '\r' || CurrentChar == '\n') ConsumeNewLine();
        }

        private VbaToken LexIdentifierOrKeyword(List<VbaToken> existing)
        {
            // State is captured before scanning so the token reflects its first character.
            bool atLineStart = _atLineStart;
            bool startStmt = _atStmtStart;
            int line = _line;
            int start = _position;
            while (char.IsLetterOrDigit(CurrentChar) || CurrentChar == '_') Advance();
            var value = _source.Substring(start, _position - start);
            // A '$' suffix stays in the name, so "Left$" and "Left" are distinct identifiers.
            if (CurrentChar == '$') { Advance(); value += "$"; }
            else if (CurrentChar == '#') Advance(); // 类型后缀 #(Double)，与无后缀的名字是同一个变量,不是日期字面量

            // Rem 注释 — 只有出现此种情况才能跳过
            if (startStmt && value.Equals("Rem", StringComparison.OrdinalIgnoreCase)
                && (CurrentChar == ' ' || CurrentChar == '\t' || CurrentChar == '\r' || CurrentChar == '\n' || CurrentChar == '\0'))
            {
                // Rem counts only as a whole word at statement start: "Remark" or "Rem:" lex as
                // identifiers. The break is left for Tokenize to turn into NewLine, and the flags
                // remain set.
                SkipToEndOfLine();
                return null;
            }

            _atLineStart = false; _atStmtStart = false;

            // 语句开头可能是关键字也可能是标识符；. 后面一定是成员名,不做关键字识别
            if (existing.Count == 0 || existing[existing.Count - 1].Kind != VbaTokenKind.Dot)
                if (KeywordMap.TryGetValue(value, out var kw))
                    return new VbaToken(kw, value, line, atLineStart);
            // Words right after a Dot token are never keywords, so "rs.Next" gives Identifier
            // "Next"; after Bang ("!") keywords are still recognised.
            return new VbaToken(VbaTokenKind.Identifier, value, line, atLineStart);
        }

        private VbaToken LexNumber()
        {
            bool atLineStart = _atLineStart;
            int line = _line;
            int start = _position;

            while (char.IsDigit(CurrentChar)) Advance();

            // 小数部分(.123)
            if (CurrentChar == '.' && char.IsDigit(Peek(1)))
            {
                // The dot is taken only when a digit follows, so "1." lexes as Number "1" followed
                // by Dot.
                Advance();
                while (char.IsDigit(CurrentChar)) Advance();
            }
            // 以点开头(.5)
            else if (CurrentChar == '.' && start == _position)
            {
                // Reached for numbers such as ".5": start == _position means no integer digits
                // were read, and Tokenize enters here with '.' only when a digit follows.
                Advance();
                while (char.IsDigit(CurrentChar)) Advance();
            }

            // 科学计数法(1e5, 1E-3, 1e+10)
            if ((CurrentChar == 'e' || CurrentChar == 'E') &&
                (char.IsDigit(Peek(1)) || Peek(1) == '+' || Peek(1) == '-'))
            {
                // An exponent needs a digit or sign after the 'e': "1E-3" is one number, while
                // "1e" gives Number "1" and then Identifier "e".
                Advance();
                if (CurrentChar == '+' || CurrentChar == '-') Advance();
                while (char.IsDigit(CurrentChar)) Advance();
            }

            // The text excludes any type suffix, so "3#" and "3" yield the same value.
            var value = _source.Substring(start, _position - start);

            // 类型后缀 (!  %  &  #  @)
            if (CurrentChar is '!' or '%' or '&' or '#' or '@')
            {
                // The suffix is consumed only when a delimiter follows: "3# + 1" drops the '#',
                // but in "5!b" the '!' stays for the Bang operator.
                bool isSuffix = Peek(1) == '\0' || Peek(1) == '\n' || Peek(1) == '\r' ||
                                Peek(1) == ' ' || Peek(1) == '\t' || Peek(1) == ':' || Peek(1) == ',' ||
                                Peek(1) == ')' || Peek(1) == '+' || Peek(1) == '-' || Peek(1) == '*' || Peek(1) == '/' || Peek(1) == '=' || Peek(1) == ';';
                if (isSuffix) Advance();
            }

            return new VbaToken(VbaTokenKind.NumberLiteral, value, line, atLineStart);
        }

        /// <summary>&H255 / &O777 等带前缀的整数字面量。</summary>
        private VbaToken LexPrefixedInteger()
        {
            bool atLineStart = _atLineStart;
            int line = _line;
            // 跳过 '&'
            Advance();
            // Tokenize only calls this with H or O after '&', so prefix is 'H' or 'O'.
            char prefix = char.ToUpperInvariant(CurrentChar);
            Advance();
            // 读取数字部分（十六进制/八进制都可能包含前导零）
            int start = _position;
            while (IsHexOrOctDigit(CurrentChar, prefix)) Advance();
            // Empty when nothing valid follows the prefix; "&H" alone then gives value 0.
            var digits = _source.Substring(start, _position - start);
            // 允许尾部的 & 后缀
            bool longSuffix = false;
            // A trailing '&' marks a Long and turns off the 16-bit sign wrap below.
            if (CurrentChar == '&') { Advance(); longSuffix = true; }

            long value = 0;
            if (digits.Length > 0)
            {
                int @base = prefix == 'H' ? 16 : 8;
                // Digits beyond what fits in 64 bits make Convert.ToInt64 throw OverflowException.
                value = Convert.ToInt64(digits, @base);
                // Values without '&' in 0x8000..0xFFFF wrap as 16-bit signed: &HFFFF is 65535 -
                // 65536 = -1 and &H8000 is -32768. Values in 0x80000000..0xFFFFFFFF wrap as 32-bit
                // with or without the suffix: &HFFFFFFFF& is -1, while &HFFFF& stays 65535.
                if (!longSuffix && value is >= 0x8000L and <= 0xFFFFL) value -= 0x10000L;
                else if (value is >= 0x80000000L and <= 0xFFFFFFFFL) value -= 0x100000000L;
            }
            // The token carries invariant decimal text such as "-1", not the original "&HFFFF".
            return new VbaToken(VbaTokenKind.NumberLiteral, value.ToString(CultureInfo.InvariantCulture), line, atLineStart);
        }

        private static bool IsHexOrOctDigit(char ch, char prefix)
        {
            // '8' or '9' ends an octal scan, so "&O79" gives 7 and then a separate Number "9".
            if (prefix == 'O') return ch is >= '0' and <= '7';
            return char.IsDigit(ch) || ch is >= 'a' and <= 'f' || ch is >= 'A' and <= 'F';
        }

        private VbaToken LexString()
        {
            bool atLineStart = _atLineStart;
            int line = _line;
            Advance(); // consume opening "
            var sb = new StringBuilder();
            // An unclosed string ends at the line break or end of input without error, and the
            // break is not consumed.
            while (CurrentChar != '\0' && CurrentChar != '\r' && CurrentChar != '\n')
            {
                if (CurrentChar == '"')
                {
                    if (Peek(1) == '"') { sb.Append('"'); Advance(); Advance(); continue; }   // "" 转义
                    Advance(); break;                                                           // 结束
                }
                sb.Append(CurrentChar); Advance();
            }
            // The value excludes the delimiting quotes and holds single quotes where the source
            // had doubled ones.
            return new VbaToken(VbaTokenKind.StringLiteral, sb.ToString(), line, atLineStart);
        }

        private VbaToken LexDateLiteral()
        {
            bool atLineStart = _atLineStart;
            int line = _line;
            Advance(); // consume opening #
            int start = _position;
            while (CurrentChar != '\0' && CurrentChar != '#' && CurrentChar != '\r' && CurrentChar != '\n') Advance();
            // The raw text between the hashes is trimmed but not parsed. A '#' suffix on a name or
            // number is consumed earlier, so a '#' reaching Tokenize starts a literal.
            var value = _source.Substring(start, _position - start).Trim();
            if (CurrentChar == '#') Advance(); // consume closing #
            return new VbaToken(VbaTokenKind.DateLiteral, value, line, atLineStart);
        }

        /// <summary>[A1:B2] 或 [Sheet1!A1] 形式的方括号表达式。</summary>
        private VbaToken LexBracketExpr()
        {
            bool atLineStart = _atLineStart;
            int line = _line;
            Advance(); // consume opening [
            int start = _position;
            while (CurrentChar != '\0' && CurrentChar != ']' && CurrentChar != '\r' && CurrentChar != '\n') Advance();
            // No nesting is tracked: the first ']' closes the expression, and its inner text is
            // kept raw apart from trimming.
            var value = _source.Substring(start, _position - start).Trim();
            if (CurrentChar == ']') Advance();
            return new VbaToken(VbaTokenKind.BracketExpr, value, line, atLineStart);
        }

        private VbaToken LexOperatorOrPunctuation()
        {
            bool atLineStart = _atLineStart;
            int line = _line;
            char c = CurrentChar;
            char peek = Peek(1);

            // Two-character operators are tried first so that "<>", "<=", ">=" and ":=" are not
            // split into single tokens.
            if (c == '<' && peek == '>') { Advance(); Advance(); return new VbaToken(VbaTokenKind.NotEqual, "<>", line, atLineStart); }
            if (c == '<' && peek == '=') { Advance(); Advance(); return new VbaToken(VbaTokenKind.LessEqual, "<=", line, atLineStart); }
            if (c == '>' && peek == '=') { Advance(); Advance(); return new VbaToken(VbaTokenKind.GreaterEqual, ">=", line, atLineStart); }
            // := 命名参数赋值
            if (c == ':' && peek == '=') { Advance(); Advance(); return new VbaToken(VbaTokenKind.ColonEqual, ":=", line, atLineStart); }

            // The character is consumed before the switch, so it is gone even when the result is
            // null.
            Advance();
            return c switch
            {
                '<' => new VbaToken(VbaTokenKind.Less, "<", line, atLineStart),
                '>' => new VbaToken(VbaTokenKind.Greater, ">", line, atLineStart),
                '+' => new VbaToken(VbaTokenKind.Plus, "+", line, atLineStart),
                '-' => new VbaToken(VbaTokenKind.Minus, "-", line, atLineStart),
                '*' => new VbaToken(VbaTokenKind.Multiply, "*", line, atLineStart),
                '/' => new VbaToken(VbaTokenKind.Divide, "/", line, atLineStart),
                '\\' => new VbaToken(VbaTokenKind.IntDivide, "\\", line, atLineStart),
                '^' => new VbaToken(VbaTokenKind.Power, "^", line, atLineStart),
                '=' => new VbaToken(VbaTokenKind.Equal, "=", line, atLineStart),
                '&' => new VbaToken(VbaTokenKind.Ampersand, "&", line, atLineStart),
                '.' => new VbaToken(VbaTokenKind.Dot, ".", line, atLineStart),
                '!' => new VbaToken(VbaTokenKind.Bang, "!", line, atLineStart),
                '(' => new VbaToken(VbaTokenKind.LParen, "(", line, atLineStart),
                ')' => new VbaToken(VbaTokenKind.RParen, ")", line, atLineStart),
                ',' => new VbaToken(VbaTokenKind.Comma, ",", line, atLineStart),
                ':' => new VbaToken(VbaTokenKind.Colon, ":", line, atLineStart),
                ';' => new VbaToken(VbaTokenKind.SemiColon, ";", line, atLineStart),
                _ => null
            };
        }

        /// <summary>
        /// Second pass that merges End or Exit with the token directly after it when that token is
        /// one of the listed keywords. Otherwise the token is copied unchanged, so a bare "End" or
        /// "Exit While" stays as separate tokens. Tokens joined by a line continuation are adjacent
        /// in the list and still merge.
        /// </summary>
        private static List<VbaToken> CombineCompoundKeywords(List<VbaToken> tokens)
        {
            var result = new List<VbaToken>(tokens.Count);
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];

                if (t.Kind == VbaTokenKind.End && i + 1 < tokens.Count)
                {
                    var nt = tokens[i + 1];
                    VbaTokenKind? kind = nt.Kind switch
                    {
                        VbaTokenKind.Sub => VbaTokenKind.EndSub,
                        VbaTokenKind.Function => VbaTokenKind.EndFunction,
                        VbaTokenKind.Property => VbaTokenKind.EndProperty,
                        VbaTokenKind.If => VbaTokenKind.EndIf,
                        VbaTokenKind.Select => VbaTokenKind.EndSelect,
                        VbaTokenKind.With => VbaTokenKind.EndWith,
                        VbaTokenKind.Type => VbaTokenKind.EndType,
                        VbaTokenKind.Enum => VbaTokenKind.EndEnum,
                        _ => null
                    };
                    // The value keeps the source casing, so "end if" becomes "End if"; the line
                    // and AtLineStart come from the End token, and i++ skips the consumed keyword.
                    if (kind.HasValue) { result.Add(new VbaToken(kind.Value, $"End {nt.Value}", t.Line, t.AtLineStart)); i++; continue; }
                }

                if (t.Kind == VbaTokenKind.Exit && i + 1 < tokens.Count)
                {
                    var nt = tokens[i + 1];
                    VbaTokenKind? kind = nt.Kind switch
                    {
                        VbaTokenKind.Sub => VbaTokenKind.ExitSub,
                        VbaTokenKind.Function => VbaTokenKind.ExitFunction,
                        VbaTokenKind.Property => VbaTokenKind.ExitProperty,
                        VbaTokenKind.For => VbaTokenKind.ExitFor,
                        VbaTokenKind.Do => VbaTokenKind.ExitDo,
                        _ => null
                    };
                    // Same merge for Exit; "Exit Do" becomes one ExitDo token with the line of
                    // Exit.
                    if (kind.HasValue) { result.Add(new VbaToken(kind.Value, $"Exit {nt.Value}", t.Line, t.AtLineStart)); i++; continue; }
                }

                result.Add(t);
            }
            return result;
        }
    }
}
