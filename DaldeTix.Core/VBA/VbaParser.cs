/*
 * Turns a flat list of VBA tokens into a VbaProgram syntax tree by recursive descent. All methods
 * share one forward-only cursor, `_pos`; each one reads `Current`, consumes what it recognises and
 * leaves the cursor on the first token it did not use. The constructor first scans the whole list
 * for label names that follow GoTo, Resume or On, because ParseStatement needs them to tell a
 * `Name:` label from a statement followed by a colon separator. ParseProgram reads top-level
 * declarations, and block parsers collect bodies with ParseStatements until their end keyword.
 * Expressions go down a precedence chain from ParseImp to ParsePrimary. ParseFor rewrites a token
 * in place to handle `Next i, j`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// Holds the cursor state for one token list. The cursor only moves forward, so each instance
    /// reads its tokens once from start to end.
    /// </summary>
    public sealed class VbaParser
    {
        /// <summary>
        /// When the cursor runs past the end, `Current` and `Peek` return the last token. A
        /// trailing EOF token therefore keeps every read at end of input returning EOF.
        /// </summary>
        private readonly List<VbaToken> _tokens;
        /// <summary>
        /// Index of the current token. Advance stops it at `_tokens.Count`.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Case-insensitive, so `GoTo CLEANUP` matches a label written `Cleanup:`.
        /// </summary>
        private readonly HashSet<string> _referencedLabels = new(StringComparer.OrdinalIgnoreCase);
        private VbaToken Current => _pos < _tokens.Count ? _tokens[_pos] : _tokens[^1];

        public VbaParser(List<VbaToken>? tokens)
        {
            _tokens = tokens ?? [new VbaToken(VbaTokenKind.EOF, string.Empty, 1, false)];
            // Runs before any parsing so that jumps to labels defined further down (forward GoTo)
            // are already known when the label line is reached.
            CollectReferencedLabels();
        }

        /// <summary>
        /// Records the token directly after every GoTo, Resume or On keyword when it is an
        /// identifier or a number. Those are the names that label detection in ParseStatement
        /// accepts even when code follows the colon on the same line.
        /// </summary>
        private void CollectReferencedLabels()
        {
            // Stops one short of the last index so `i + 1` always points at an existing token.
            for (var i = 0; i < _tokens.Count - 1; i++)
            {
                var kind = _tokens[i].Kind;
                if (kind is VbaTokenKind.GoTo or VbaTokenKind.Resume or VbaTokenKind.On)
                {
                    var next = _tokens[i + 1];
                    // "0" is skipped because ParseOnError treats `GoTo 0` as a handler reset, not
                    // a jump. In `On Error GoTo X`, the token after On is Error, so X is recorded
                    // through the GoTo check instead.
                    if ((next.Kind is VbaTokenKind.Identifier or VbaTokenKind.NumberLiteral) && next.Value != "0")
                        _referencedLabels.Add(next.Value);
                }
            }
        }

        /// <summary>
        /// Looks ahead without moving the cursor. Any index outside the list, including a negative
        /// one, returns the last token.
        /// </summary>
        private VbaToken Peek(int offset = 1)
        {
            var idx = _pos + offset;
            return idx < _tokens.Count && idx >= 0 ? _tokens[idx] : _tokens[^1];
        }

        private void Advance()
        {
            if (_pos < _tokens.Count) _pos++;
        }

        /// <summary>
        /// Consumes the token only when it has the expected kind. The returned bool lets callers
        /// test for optional keywords and consume them in one step.
        /// </summary>
        private bool Match(VbaTokenKind kind)
        {
            if (Current.Kind != kind) return false;
            Advance();
            return true;
        }

        private VbaToken Consume(VbaTokenKind kind, string errorMsg)
        {
            if (Current.Kind == kind)
            {
                var tok = Current;
                Advance();
                return tok;
            }
            throw new VbaParseException($"{errorMsg} (Line {Current.Line}). Found {Current.Kind} '{Current.Value}'");
        }

        /// <summary>
        /// Reads a name where the grammar needs one. Besides identifiers, it accepts any token that
        /// has a non-empty Value and is not EOF or NewLine. This lets keyword-shaped words serve as
        /// member, label, type or parameter names, as in `Selection.Select`, and lets numbers serve
        /// as labels.
        /// </summary>
        private string ConsumeName(string errorMsg)
        {
            if (Current.Kind == VbaTokenKind.Identifier)
            {
                var name = Current.Value;
                Advance();
                return name;
            }
            // Falling through to here means the token is not an identifier; only EOF, NewLine and
            // tokens with empty text are rejected.
            if (Current.Kind != VbaTokenKind.EOF && Current.Kind != VbaTokenKind.NewLine && !string.IsNullOrEmpty(Current.Value))
            {
                var name = Current.Value;
                Advance();
                return name;
            }
            throw new VbaParseException($"{errorMsg} (Line {Current.Line}). Found {Current.Kind} '{Current.Value}'");
        }

        /// <summary>
        /// Eats any run of newlines and colons, including none, so blank lines and `a = 1: b = 2`
        /// separators never reach the statement parsers.
        /// </summary>
        private void SkipStatementSeparators()
        {
            do { } while (Match(VbaTokenKind.NewLine) || Match(VbaTokenKind.Colon));
        }

        /// <summary>
        /// A statement ends at a newline, at end of input or at a colon separator.
        /// </summary>
        private bool IsEndOfStatement() => Current.Kind is VbaTokenKind.NewLine or VbaTokenKind.EOF or VbaTokenKind.Colon;

        /// <summary>
        /// Entry point. It loops over top-level items until EOF, skipping separators after each
        /// one, and adds declarations and stray top-level statements alike to
        /// `program.Declarations`.
        /// </summary>
        public VbaProgram ParseProgram()
        {
            var program = new VbaProgram();
            SkipStatementSeparators();

            while (Current.Kind != VbaTokenKind.EOF)
            {
                // Option lines only set flags on the program and produce no node, so they are
                // handled before the access-modifier check.
                if (Current.Kind == VbaTokenKind.Option)
                {
                    ParseOption(program);
                    SkipStatementSeparators();
                    continue;
                }

                // Consumes at most one modifier. A Static here is taken as the modifier, which is
                // why the Dim/Static test below also accepts a modifier directly followed by an
                // identifier.
                var access = ParseOptionalAccessModifier();

                if (Current.Kind == VbaTokenKind.Sub) program.Declarations.Add(ParseSub(access));
                else if (Current.Kind == VbaTokenKind.Function) program.Declarations.Add(ParseFunction(access));
                else if (Current.Kind == VbaTokenKind.Property) program.Declarations.Add(ParseProperty(access));
                else if (Current.Kind is VbaTokenKind.Dim or VbaTokenKind.Static || (access != VbaAccessKind.Default && Current.Kind == VbaTokenKind.Identifier)) program.Declarations.Add(ParseDimOrField(access));
                else if (Current.Kind == VbaTokenKind.Const) program.Declarations.Add(ParseConst(access));
                else if (Current.Kind == VbaTokenKind.Enum) program.Declarations.Add(ParseEnum());
                else if (Current.Kind == VbaTokenKind.Type) program.Declarations.Add(ParseTypeDecl());
                else
                {
                    // Anything that is not a declaration is parsed as an ordinary statement.
                    // Labels and executable lines can therefore appear at module level.
                    var stmt = ParseStatement();
                    // A null result means no node was built, so the extra Advance guarantees the
                    // loop always makes progress and cannot spin on the same token.
                    if (stmt != null) program.Declarations.Add(stmt);
                    else Advance();
                }
                // Clears the line break or colon that ends each top-level item before the next
                // iteration checks for EOF.
                SkipStatementSeparators();
            }
            return program;
        }

        /// <summary>
        /// `Option Explicit` sets a flag, and `Option Base n` keeps 1 for n = 1 and stores 0 for
        /// any other number. Any other option, such as `Option Compare Text`, is skipped token by
        /// token up to the end of the statement.
        /// </summary>
        private void ParseOption(VbaProgram program)
        {
            Consume(VbaTokenKind.Option, "Expected 'Option'");
            if (Match(VbaTokenKind.Explicit)) { program.OptionExplicit = true; return; }
            // Example: `Option Base 1` gives OptionBase 1, while `Option Base 5` gives 0. When no
            // number follows Base, nothing more is consumed here.
            if (Match(VbaTokenKind.Base)) { if (Current.Kind == VbaTokenKind.NumberLiteral && int.TryParse(Current.Value, out var b)) { program.OptionBase = b == 1 ? 1 : 0; Advance(); } return; }
            while (!IsEndOfStatement()) Advance();
        }

        /// <summary>
        /// Returns Default when no modifier is present. The Sub, Function and Property parsers then
        /// turn Default into Public.
        /// </summary>
        private VbaAccessKind ParseOptionalAccessModifier()
        {
            if (Match(VbaTokenKind.Public)) return VbaAccessKind.Public;
            if (Match(VbaTokenKind.Private)) return VbaAccessKind.Private;
            if (Match(VbaTokenKind.Global)) return VbaAccessKind.Global;
            if (Match(VbaTokenKind.Static)) return VbaAccessKind.Static;
            return VbaAccessKind.Default;
        }

        /// <summary>
        /// The line is captured before consuming Sub so the node points at the header line. The
        /// body runs until the single EndSub token. If the input ends first, ParseStatements stops
        /// at EOF and the Consume below throws "Expected 'End Sub'".
        /// </summary>
        private VbaSubDecl ParseSub(VbaAccessKind access)
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Sub, "Expected 'Sub'");
            var name = ConsumeName("Expected sub name");
            var parameters = ParseParameters();
            SkipStatementSeparators();
            var body = ParseStatements(VbaTokenKind.EndSub);
            Consume(VbaTokenKind.EndSub, "Expected 'End Sub'");
            return new VbaSubDecl { Line = line, Access = access == VbaAccessKind.Default ? VbaAccessKind.Public : access, Name = name, Parameters = parameters, Body = body };
        }

        /// <summary>
        /// Same shape as ParseSub plus an optional `As Type` after the parameter list. Without it
        /// the return type is the string "Variant".
        /// </summary>
        private VbaFuncDecl ParseFunction(VbaAccessKind access)
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Function, "Expected 'Function'");
            var name = ConsumeName("Expected function name");
            var parameters = ParseParameters();
            var returnType = "Variant";
            if (Match(VbaTokenKind.As)) returnType = ParseTypeName();
            SkipStatementSeparators();
            var body = ParseStatements(VbaTokenKind.EndFunction);
            Consume(VbaTokenKind.EndFunction, "Expected 'End Function'");
            return new VbaFuncDecl { Line = line, Access = access == VbaAccessKind.Default ? VbaAccessKind.Public : access, Name = name, ReturnType = returnType, Parameters = parameters, Body = body };
        }

        /// <summary>
        /// Parses `Property Get|Let|Set Name(params) [As Type]` up to End Property. Each accessor
        /// becomes its own VbaPropertyDecl, so a Get and Let pair for one name produces two
        /// declarations.
        /// </summary>
        private VbaPropertyDecl ParseProperty(VbaAccessKind access)
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Property, "Expected 'Property'");
            // When no Get, Let or Set keyword follows Property, the kind stays Get.
            var propKind = VbaPropertyKind.Get;
            if (Match(VbaTokenKind.Get)) propKind = VbaPropertyKind.Get;
            else if (Match(VbaTokenKind.Let)) propKind = VbaPropertyKind.Let;
            else if (Match(VbaTokenKind.Set)) propKind = VbaPropertyKind.Set;
            var name = ConsumeName("Expected property name");
            var parameters = ParseParameters();
            var returnType = "Variant";
            if (Match(VbaTokenKind.As)) returnType = ParseTypeName();
            SkipStatementSeparators();
            var body = ParseStatements(VbaTokenKind.EndProperty);
            Consume(VbaTokenKind.EndProperty, "Expected 'End Property'");
            return new VbaPropertyDecl { Line = line, Access = access == VbaAccessKind.Default ? VbaAccessKind.Public : access, PropKind = propKind, Name = name, ReturnType = returnType, Parameters = parameters, Body = body };
        }

        /// <summary>
        /// Builds the type name as text. Dotted parts are joined (`Excel.Range` gives
        /// "Excel.Range") and an empty `()` suffix is appended as "()" (`Long()` gives "Long()").
        /// </summary>
        private string ParseTypeName()
        {
            var typeName = ConsumeName("Expected type name");
            while (Match(VbaTokenKind.Dot)) typeName += "." + ConsumeName("Expected nested type name");
            // Only an empty pair of parentheses is taken as an array suffix. Any other parenthesis
            // is left for the caller.
            if (Current.Kind == VbaTokenKind.LParen && Peek(1).Kind == VbaTokenKind.RParen)
            {
                Advance(); Advance();
                typeName += "()";
            }
            // Fixed-length strings: for `String * 10` the length token is consumed and dropped, so
            // the result is just "String".
            if (Match(VbaTokenKind.Multiply)) { if (Current.Kind is VbaTokenKind.NumberLiteral or VbaTokenKind.Identifier) Advance(); }
            return typeName;
        }

        /// <summary>
        /// Returns an empty list when no `(` follows the name, as in `Sub Main`. Otherwise it
        /// parses comma-separated parameters and requires the closing `)`.
        /// </summary>
        private List<VbaParamDecl> ParseParameters()
        {
            var parameters = new List<VbaParamDecl>();
            if (!Match(VbaTokenKind.LParen)) return parameters;

            if (Current.Kind != VbaTokenKind.RParen)
            {
                do
                {
                    // Modifiers are read in the order Optional, then ByVal or ByRef, then
                    // ParamArray. Passing mode defaults to ByRef when neither keyword appears.
                    var isOptional = Match(VbaTokenKind.Optional);
                    var passKind = VbaParamPassKind.ByRef;
                    if (Match(VbaTokenKind.ByVal)) passKind = VbaParamPassKind.ByVal;
                    else if (Match(VbaTokenKind.ByRef)) passKind = VbaParamPassKind.ByRef;
                    var isParamArray = Match(VbaTokenKind.ParamArray);

                    var name = ConsumeName("Expected parameter name");
                    // An array parameter written `values()` has its empty parentheses skipped. The
                    // array-ness is not recorded on the parameter, only the `As` type is.
                    if (Current.Kind == VbaTokenKind.LParen && Peek(1).Kind == VbaTokenKind.RParen)
                    {
                        Advance(); Advance();
                    }

                    var typeName = "Variant";
                    if (Match(VbaTokenKind.As)) typeName = ParseTypeName();

                    VbaExpr? defaultVal = null;
                    // Default values of optional parameters (`Optional n As Long = 5`) are full
                    // expressions.
                    if (Match(VbaTokenKind.Equal)) defaultVal = ParseExpression();
                    parameters.Add(new VbaParamDecl { Name = name, TypeName = typeName, PassKind = passKind, IsOptional = isOptional, IsParamArray = isParamArray, DefaultValue = defaultVal });
                } while (Match(VbaTokenKind.Comma));
            }
            Consume(VbaTokenKind.RParen, "Expected ')' after parameters");
            return parameters;
        }

        /// <summary>
        /// Collects statements until EOF or one of up to four terminator kinds. Unused terminator
        /// slots default to EOF, which already ends the loop. The terminator itself is left
        /// unconsumed so the caller can check which one stopped the body.
        /// </summary>
        private List<VbaNode> ParseStatements(VbaTokenKind endToken, VbaTokenKind endToken2 = VbaTokenKind.EOF, VbaTokenKind endToken3 = VbaTokenKind.EOF, VbaTokenKind endToken4 = VbaTokenKind.EOF)
        {
            var stmts = new List<VbaNode>();
            SkipStatementSeparators();
            // Each iteration parses one statement and then skips separators. A null result, e.g.
            // from Stop, adds nothing.
            while (Current.Kind != VbaTokenKind.EOF && Current.Kind != endToken && Current.Kind != endToken2 && Current.Kind != endToken3 && Current.Kind != endToken4)
            {
                var stmt = ParseStatement();
                if (stmt != null) stmts.Add(stmt);
                SkipStatementSeparators();
            }
            return stmts;
        }

        /// <summary>
        /// Dispatches on the current token. It first checks the two label forms, then keywords, and
        /// finally falls back to assignment or call parsing. It returns null at end of statement
        /// and for Stop.
        /// </summary>
        private VbaNode? ParseStatement()
        {
            if (IsEndOfStatement()) return null;

            // `Name:` at the start of a line is a label when the colon ends the line, when some
            // GoTo, Resume or On refers to that name, or when the name is a number. Otherwise, as
            // in `DoWork: x = 1` with DoWork never referenced, DoWork is parsed as a call and the
            // colon as a separator.
            if (Current.AtLineStart && Current.Kind is VbaTokenKind.Identifier or VbaTokenKind.NumberLiteral && 
                Peek(1).Kind == VbaTokenKind.Colon && (Peek(2).Kind is VbaTokenKind.NewLine or VbaTokenKind.EOF || _referencedLabels.Contains(Current.Value) || Current.Kind == VbaTokenKind.NumberLiteral))
            {
                var line = Current.Line;
                var name = Current.Value;
                Advance(); Advance();
                return new VbaLabelStmt { Line = line, Name = name };
            }

            // A bare line number without a colon, e.g. `10 x = 1`, becomes label "10". The rest of
            // the line is parsed by the caller's next loop iteration. The operator check keeps a
            // line starting with a number used in an expression from being taken as a label.
            if (Current.AtLineStart && Current.Kind == VbaTokenKind.NumberLiteral && 
                Peek(1).Kind is not (VbaTokenKind.Plus or VbaTokenKind.Minus or VbaTokenKind.Equal or VbaTokenKind.ColonEqual))
            {
                var line = Current.Line;
                var name = Current.Value;
                Advance();
                return new VbaLabelStmt { Line = line, Name = name };
            }

            // For Dim, ParseDimOrField consumes the Dim itself. For Static, the Match here
            // consumes the keyword and passes Static as access. Exit and End block forms arrive as
            // single combined tokens, e.g. ExitSub or EndIf.
            return Current.Kind switch
            {
                VbaTokenKind.Dim or VbaTokenKind.Static => ParseDimOrField(Match(VbaTokenKind.Static) ? VbaAccessKind.Static : VbaAccessKind.Default),
                VbaTokenKind.ReDim => ParseReDim(),
                VbaTokenKind.Const => ParseConst(VbaAccessKind.Default),
                VbaTokenKind.If => ParseIf(),
                VbaTokenKind.For => ParseFor(),
                VbaTokenKind.Do => ParseDo(),
                VbaTokenKind.While => ParseWhile(),
                VbaTokenKind.With => ParseWith(),
                VbaTokenKind.Select => ParseSelect(),
                VbaTokenKind.Call => ParseCallStmt(),
                VbaTokenKind.Set => ParseSetOrLetStmt(isSet: true),
                VbaTokenKind.Let => ParseSetOrLetStmt(isSet: false),
                VbaTokenKind.On => ParseOnError(),
                VbaTokenKind.GoTo => ParseGoTo(),
                VbaTokenKind.Resume => ParseResume(),
                VbaTokenKind.ExitSub => MakeExit(VbaExitKind.Sub),
                VbaTokenKind.ExitFunction => MakeExit(VbaExitKind.Function),
                VbaTokenKind.ExitProperty => MakeExit(VbaExitKind.Property),
                VbaTokenKind.ExitFor => MakeExit(VbaExitKind.For),
                VbaTokenKind.ExitDo => MakeExit(VbaExitKind.Do),
                VbaTokenKind.End => ParseEndStmt(),
                VbaTokenKind.Stop => ParseStopStmt(),
                _ => ParseAssignOrExpr(),
            };
        }

        /// <summary>
        /// Exit statements are one combined token, so a single Advance consumes the whole `Exit
        /// For` and similar forms.
        /// </summary>
        private VbaNode MakeExit(VbaExitKind kind) { var line = Current.Line; Advance(); return new VbaExitStmt { Line = line, Kind = kind }; }

        /// <summary>
        /// Reached only for a standalone End. Block ends such as End If are separate token kinds
        /// and stop the body loops before this point.
        /// </summary>
        private VbaNode? ParseEndStmt()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.End, "Expected 'End'");
            return new VbaEndStmt { Line = line };
        }

        /// <summary>
        /// Stop is consumed but produces no node, so it does not appear in the tree.
        /// </summary>
        private VbaNode? ParseStopStmt() { Advance(); return null; }

        /// <summary>
        /// Serves both `Dim a, b As T` statements and module fields. VarName and TypeName copy the
        /// first declared variable, while Variables holds every one of them.
        /// </summary>
        private VbaDimStmt ParseDimOrField(VbaAccessKind access)
        {
            var line = Current.Line;
            // Field declarations such as `Private x As Long` reach here with no keyword left, so
            // the skip is conditional.
            if (Current.Kind is VbaTokenKind.Dim or VbaTokenKind.Static) Advance();
            var vars = ParseVarDeclList();
            var firstVar = vars.FirstOrDefault();
            return new VbaDimStmt { Line = line, Access = access, VarName = firstVar?.VarName ?? string.Empty, TypeName = firstVar?.TypeName ?? "Variant", Variables = vars };
        }

        /// <summary>
        /// `ReDim [Preserve] arr(bounds)` reuses the declaration list parser, so new bounds are
        /// stored as expressions in the same form as Dim bounds.
        /// </summary>
        private VbaReDimStmt ParseReDim()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.ReDim, "Expected 'ReDim'");
            var preserve = Match(VbaTokenKind.Preserve);
            var vars = ParseVarDeclList();
            return new VbaReDimStmt { Line = line, Preserve = preserve, Variables = vars };
        }

        /// <summary>
        /// Parses one or more comma-separated variables with optional array bounds and an optional
        /// `As [New] Type`.
        /// </summary>
        private List<VbaVarDeclItem> ParseVarDeclList()
        {
            var vars = new List<VbaVarDeclItem>();
            do
            {
                var varName = ConsumeName("Expected variable name");
                var item = new VbaVarDeclItem { VarName = varName };
                // Example: `a(1 To 5, 3)` gives two bounds, {Lower 1, Upper 5} and {Lower null,
                // Upper 3}. `a()` marks IsArray with no bounds, i.e. a dynamic array.
                if (Match(VbaTokenKind.LParen))
                {
                    item.IsArray = true;
                    if (Current.Kind != VbaTokenKind.RParen)
                    {
                        do
                        {
                            var first = ParseExpression();
                            // A bound without `To` stores only its upper value and leaves Lower
                            // null, so the lower bound is decided by whoever reads the node.
                            if (Match(VbaTokenKind.To)) item.Bounds.Add(new VbaArrayDimBound { Lower = first, Upper = ParseExpression() });
                            else item.Bounds.Add(new VbaArrayDimBound { Lower = null, Upper = first });
                        } while (Match(VbaTokenKind.Comma));
                    }
                    Consume(VbaTokenKind.RParen, "Expected ')' after array bounds");
                }
                // `As New T` sets IsNew, marking an auto-instantiated object variable. The type
                // name follows New.
                if (Match(VbaTokenKind.As))
                {
                    if (Match(VbaTokenKind.New)) item.IsNew = true;
                    item.TypeName = ParseTypeName();
                }
                vars.Add(item);
            } while (Match(VbaTokenKind.Comma));
            return vars;
        }

        /// <summary>
        /// Every constant must have `= value`, and several may share one statement: `Const A = 1, B
        /// As Long = 2` gives two items.
        /// </summary>
        private VbaConstStmt ParseConst(VbaAccessKind access)
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Const, "Expected 'Const'");
            var items = new List<VbaConstItem>();
            do
            {
                var varName = ConsumeName("Expected constant name");
                var typeName = "Variant";
                if (Match(VbaTokenKind.As)) typeName = ParseTypeName();
                // Leaving out the `=` throws here, unlike Dim, where it is not allowed at all.
                Consume(VbaTokenKind.Equal, "Expected '=' in Const");
                var value = ParseExpression();
                items.Add(new VbaConstItem { Name = varName, TypeName = typeName, Value = value });
            } while (Match(VbaTokenKind.Comma));
            return new VbaConstStmt { Line = line, Access = access, Items = items };
        }

        /// <summary>
        /// Parses `Enum Name`, then one member per line with an optional `= value`, up to End Enum.
        /// Members without a value keep a null Value.
        /// </summary>
        private VbaEnumDecl ParseEnum()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Enum, "Expected 'Enum'");
            var name = ConsumeName("Expected Enum name");
            SkipStatementSeparators();
            var members = new List<(string Name, VbaExpr? Value)>();
            // Blank lines between members are eaten by the separator skip at the end of each pass.
            // Reaching EOF ends the loop, and Consume then reports the missing End Enum.
            while (Current.Kind != VbaTokenKind.EOF && Current.Kind != VbaTokenKind.EndEnum)
            {
                var memberName = ConsumeName("Expected Enum member name");
                VbaExpr? value = null;
                if (Match(VbaTokenKind.Equal)) value = ParseExpression();
                members.Add((memberName, value));
                SkipStatementSeparators();
            }
            Consume(VbaTokenKind.EndEnum, "Expected 'End Enum'");
            return new VbaEnumDecl { Line = line, Name = name, Members = members };
        }

        /// <summary>
        /// Parses a user-defined `Type` block into (field name, type name) pairs. Fields without
        /// `As` get "Variant".
        /// </summary>
        private VbaTypeDecl ParseTypeDecl()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Type, "Expected 'Type'");
            var name = ConsumeName("Expected Type name");
            SkipStatementSeparators();
            var fields = new List<(string Name, string TypeName)>();
            while (Current.Kind != VbaTokenKind.EOF && Current.Kind != VbaTokenKind.EndType)
            {
                var fieldName = ConsumeName("Expected field name");
                var typeName = "Variant";
                if (Match(VbaTokenKind.As)) typeName = ParseTypeName();
                fields.Add((fieldName, typeName));
                SkipStatementSeparators();
            }
            Consume(VbaTokenKind.EndType, "Expected 'End Type'");
            return new VbaTypeDecl { Line = line, Name = name, Fields = fields };
        }

        /// <summary>
        /// Handles both If forms. When a newline or EOF follows Then, it parses the block form.
        /// When code follows Then, it parses the single-line form, e.g. `If x Then a = 1: b = 2
        /// Else c = 3`.
        /// </summary>
        private VbaIfStmt ParseIf()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.If, "Expected 'If'");
            var condition = ParseExpression();
            Consume(VbaTokenKind.Then, "Expected 'Then'");
            
            // Code after Then on the same line means either `Then:` followed by a line break,
            // which is still a block If, or a single-line If.
            if (Current.Kind != VbaTokenKind.NewLine && Current.Kind != VbaTokenKind.EOF)
            {
                // `Then:` directly followed by a newline: the colon is dropped and the statement
                // is parsed as a block If.
                if (Current.Kind == VbaTokenKind.Colon && Peek(1).Kind == VbaTokenKind.NewLine)
                {
                    Advance();
                    return ParseBlockIfBody(line, condition);
                }
                else
                {
                    // Single-line Then part: statements separated by colons up to Else or end of
                    // line. ParseAssignOrExpr and the argument lists stop at Else so it is left
                    // here to be matched.
                    var thenBody = new List<VbaNode>();
                    while (Current.Kind != VbaTokenKind.NewLine && Current.Kind != VbaTokenKind.EOF && Current.Kind != VbaTokenKind.Else)
                    {
                        var stmt = ParseStatement();
                        if (stmt != null) thenBody.Add(stmt);
                        while (Match(VbaTokenKind.Colon)) { }
                    }

                    var elseBody = new List<VbaNode>();
                    // The Else part also runs to end of line. The terminating NewLine is not
                    // consumed here; the caller's separator skip removes it.
                    if (Match(VbaTokenKind.Else))
                    {
                        while (Current.Kind != VbaTokenKind.NewLine && Current.Kind != VbaTokenKind.EOF)
                        {
                            var stmt = ParseStatement();
                            if (stmt != null) elseBody.Add(stmt);
                            while (Match(VbaTokenKind.Colon)) { }
                        }
                    }
                    return new VbaIfStmt { Line = line, Condition = condition, ThenBody = thenBody, ElseBody = elseBody };
                }
            }

            // Also reached when the input ends right after Then, giving a block If that must still
            // find End If.
            return ParseBlockIfBody(line, condition);
        }

        /// <summary>
        /// Block If body. The Then part runs to ElseIf, Else or EndIf, then any number of ElseIf
        /// arms, an optional Else and a required End If. ElseIf and EndIf are single combined
        /// tokens.
        /// </summary>
        private VbaIfStmt ParseBlockIfBody(int line, VbaExpr condition)
        {
            SkipStatementSeparators();
            var thenBody = ParseStatements(VbaTokenKind.ElseIf, VbaTokenKind.Else, VbaTokenKind.EndIf);
            var elseIfs = new List<(VbaExpr, List<VbaNode>)>();
            // Each ElseIf needs its own Then. Its body stops at the next ElseIf, at Else or at End
            // If, so arms are collected in source order.
            while (Match(VbaTokenKind.ElseIf))
            {
                var elCondition = ParseExpression();
                Consume(VbaTokenKind.Then, "Expected 'Then'");
                SkipStatementSeparators();
                var elBody = ParseStatements(VbaTokenKind.ElseIf, VbaTokenKind.Else, VbaTokenKind.EndIf);
                elseIfs.Add((elCondition, elBody));
            }
            var elseBody = new List<VbaNode>();
            if (Match(VbaTokenKind.Else))
            {
                SkipStatementSeparators();
                elseBody = ParseStatements(VbaTokenKind.EndIf);
            }
            // A missing End If, for example when the input ends, throws here.
            Consume(VbaTokenKind.EndIf, "Expected 'End If'");
            return new VbaIfStmt { Line = line, Condition = condition, ThenBody = thenBody, ElseIfs = elseIfs, ElseBody = elseBody };
        }

        /// <summary>
        /// Parses both `For Each v In expr` and counted `For v = a To b [Step s]` loops. Each one
        /// needs a Next, optionally followed by a variable name that is consumed but not compared
        /// with the loop variable.
        /// </summary>
        private VbaNode ParseFor()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.For, "Expected 'For'");
            // For Each: the collection expression ends where the line ends, and the body runs
            // until Next.
            if (Match(VbaTokenKind.Each))
            {
                var varName = ConsumeName("Expected variable name");
                Consume(VbaTokenKind.In, "Expected 'In'");
                var collection = ParseExpression();
                SkipStatementSeparators();
                var body = ParseStatements(VbaTokenKind.Next);
                Consume(VbaTokenKind.Next, "Expected 'Next'");
                // For `Next i, j` closing two loops: after consuming `i`, the comma is overwritten
                // in the token list with a Next token. The enclosing loop's body then stops on it
                // and its Consume(Next) accepts it, and that loop consumes `j`. This changes the
                // list passed to the constructor.
                if (Current.Kind == VbaTokenKind.Identifier)
                {
                    Advance();
                    if (Current.Kind == VbaTokenKind.Comma) _tokens[_pos] = new VbaToken(VbaTokenKind.Next, "Next", Current.Line, false);
                }
                return new VbaForEachStmt { Line = line, VarName = varName, Collection = collection, Body = body };
            }
            else
            {
                // Counted For: the loop variable, `=`, start and `To` are all required, so `For i
                // 1 To 3` throws at the missing '='.
                var varName = ConsumeName("Expected variable name");
                Consume(VbaTokenKind.Equal, "Expected '='");
                var start = ParseExpression();
                Consume(VbaTokenKind.To, "Expected 'To'");
                var end = ParseExpression();
                VbaExpr? step = null;
                // StepExpr stays null when Step is absent, leaving the default step to whatever
                // runs the node.
                if (Match(VbaTokenKind.Step)) step = ParseExpression();
                SkipStatementSeparators();
                var body = ParseStatements(VbaTokenKind.Next);
                Consume(VbaTokenKind.Next, "Expected 'Next'");
                // The same `Next i, j` rewrite as in the For Each branch, so the two loop kinds
                // can share one Next in either order.
                if (Current.Kind == VbaTokenKind.Identifier)
                {
                    Advance();
                    if (Current.Kind == VbaTokenKind.Comma) _tokens[_pos] = new VbaToken(VbaTokenKind.Next, "Next", Current.Line, false);
                }
                return new VbaForStmt { Line = line, VarName = varName, StartExpr = start, EndExpr = end, StepExpr = step, Body = body };
            }
        }

        /// <summary>
        /// Parses `Do [While|Until c] ... Loop [While|Until c]`. A condition after Do is a top
        /// test. A condition after Loop is read only when Do had none, and it marks a bottom test.
        /// A bare `Do ... Loop` has both conditions null.
        /// </summary>
        private VbaDoLoopStmt ParseDo()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Do, "Expected 'Do'");
            // IsDoWhile stays true for a top-tested or unconditioned loop, including `Do Until`.
            // It turns false only for a condition after Loop.
            var isDoWhile = true;
            VbaExpr? whileCond = null;
            VbaExpr? untilCond = null;
            if (Match(VbaTokenKind.While)) whileCond = ParseExpression();
            else if (Match(VbaTokenKind.Until)) untilCond = ParseExpression();
            SkipStatementSeparators();
            var body = ParseStatements(VbaTokenKind.Loop);
            Consume(VbaTokenKind.Loop, "Expected 'Loop'");
            if (whileCond == null && untilCond == null)
            {
                // `Do ... Loop Until x > 5` goes here: UntilCondition is set and IsDoWhile becomes
                // false, marking a test after the body.
                if (Match(VbaTokenKind.While)) { whileCond = ParseExpression(); isDoWhile = false; }
                else if (Match(VbaTokenKind.Until)) { untilCond = ParseExpression(); isDoWhile = false; }
            }
            return new VbaDoLoopStmt { Line = line, WhileCondition = whileCond, UntilCondition = untilCond, IsDoWhile = isDoWhile, Body = body };
        }

        /// <summary>
        /// `While c ... Wend` is stored as a top-tested VbaDoLoopStmt with WhileCondition set, so
        /// it needs no separate node type.
        /// </summary>
        private VbaDoLoopStmt ParseWhile()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.While, "Expected 'While'");
            var cond = ParseExpression();
            SkipStatementSeparators();
            var body = ParseStatements(VbaTokenKind.Wend);
            Consume(VbaTokenKind.Wend, "Expected 'Wend'");
            return new VbaDoLoopStmt { Line = line, WhileCondition = cond, IsDoWhile = true, Body = body };
        }

        /// <summary>
        /// Parses `With target` up to End With. Inside the body, a leading `.Name` or `!Key` is
        /// parsed by ParsePrimary as a With-member node with no object.
        /// </summary>
        private VbaWithStmt ParseWith()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.With, "Expected 'With'");
            var target = ParseExpression();
            SkipStatementSeparators();
            var body = ParseStatements(VbaTokenKind.EndWith);
            Consume(VbaTokenKind.EndWith, "Expected 'End With'");
            return new VbaWithStmt { Line = line, Target = target, Body = body };
        }

        /// <summary>
        /// Parses `Select Case expr` followed by Case arms. Each arm's body runs until the next
        /// Case or End Select. Case Else collects everything up to End Select and ends the arm
        /// loop.
        /// </summary>
        private VbaSelectStmt ParseSelect()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Select, "Expected 'Select'");
            // Select and Case are separate tokens here, unlike the combined End Select token.
            Consume(VbaTokenKind.Case, "Expected 'Case'");
            var testExpr = ParseExpression();
            SkipStatementSeparators();

            var cases = new List<VbaSelectCaseArm>();
            List<VbaNode>? caseElseBody = null;

            // The loop runs while each arm begins with Case. Anything else before End Select ends
            // the loop and makes the Consume below throw.
            while (Match(VbaTokenKind.Case))
            {
                // CaseElseBody stays null when there is no Case Else, which is different from an
                // empty Case Else, giving an empty list.
                if (Match(VbaTokenKind.Else))
                {
                    SkipStatementSeparators();
                    caseElseBody = ParseStatements(VbaTokenKind.EndSelect);
                    break;
                }

                var arm = new VbaSelectCaseArm();
                do
                {
                    // One arm can list several conditions: `Case 1, 3 To 5, Is > 10` gives value,
                    // range and Is conditions in that order.
                    arm.Conditions.Add(ParseCaseCondition());
                } while (Match(VbaTokenKind.Comma));

                SkipStatementSeparators();
                // The separator skip before this leaves the cursor on the arm's first statement.
                // The body stops without consuming the next Case, so the while condition can match
                // it.
                arm.Body = ParseStatements(VbaTokenKind.Case, VbaTokenKind.EndSelect);
                cases.Add(arm);
            }
            Consume(VbaTokenKind.EndSelect, "Expected 'End Select'");
            return new VbaSelectStmt { Line = line, TestExpr = testExpr, Cases = cases, CaseElseBody = caseElseBody };
        }

        /// <summary>
        /// Builds one Case condition: `Is &lt;op&gt; expr`, `low To high` or a plain value. `To` is
        /// not an expression operator, so ParseExpression stops in front of it.
        /// </summary>
        private VbaCaseCondition ParseCaseCondition()
        {
            // After Is, only =, <>, <, <=, > and >= are accepted. The operator is stored as the
            // token's source text.
            if (Match(VbaTokenKind.Is))
            {
                var opTok = Current;
                if (opTok.Kind is VbaTokenKind.Equal or VbaTokenKind.NotEqual or VbaTokenKind.Less or VbaTokenKind.LessEqual or VbaTokenKind.Greater or VbaTokenKind.GreaterEqual) Advance();
                else throw new VbaParseException($"Expected comparison operator after 'Is' at line {Current.Line}");
                var value = ParseExpression();
                return new VbaCaseIsCondition { Operator = opTok.Value, Value = value };
            }
            var low = ParseExpression();
            if (Match(VbaTokenKind.To))
            {
                var high = ParseExpression();
                return new VbaCaseRangeCondition { Low = low, High = high };
            }
            return new VbaCaseValueCondition { Value = low };
        }

        /// <summary>
        /// Handles `On Error Resume Next`, `On Error GoTo 0` and `On Error GoTo label`. Any `On`
        /// not followed by `Error` throws a VbaParseException.
        /// </summary>
        private VbaOnErrorStmt ParseOnError()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.On, "Expected 'On'");
            Consume(VbaTokenKind.Error, "Expected 'Error'");
            if (Match(VbaTokenKind.Resume))
            {
                Consume(VbaTokenKind.Next, "Expected 'Next' after 'On Error Resume'");
                return new VbaOnErrorStmt { Line = line, Kind = VbaErrorHandlerKind.ResumeNext };
            }
            Consume(VbaTokenKind.GoTo, "Expected 'GoTo' or 'Resume Next' after 'On Error'");
            // Only the literal text "0" is a reset, so `GoTo 0` clears the handler while other
            // numbers are taken as line-number labels.
            if (Current.Kind == VbaTokenKind.NumberLiteral && Current.Value == "0")
            {
                Advance();
                return new VbaOnErrorStmt { Line = line, Kind = VbaErrorHandlerKind.ResetToDefault };
            }
            // The label may be an identifier or a number, because ConsumeName accepts any token
            // with text.
            var label = ConsumeName("Expected error handler label");
            return new VbaOnErrorStmt { Line = line, Kind = VbaErrorHandlerKind.GoToLabel, TargetLabel = label };
        }

        /// <summary>
        /// Stores the target name only. The parser does not check that a matching label exists.
        /// </summary>
        private VbaGoToStmt ParseGoTo()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.GoTo, "Expected 'GoTo'");
            var label = ConsumeName("Expected label after GoTo");
            return new VbaGoToStmt { Line = line, Label = label };
        }

        /// <summary>
        /// Three forms: `Resume Next` gives Next, `Resume label` gives Label, and a bare `Resume`
        /// gives Retry.
        /// </summary>
        private VbaResumeStmt ParseResume()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Resume, "Expected 'Resume'");
            if (Match(VbaTokenKind.Next)) return new VbaResumeStmt { Line = line, Kind = VbaResumeKind.Next };
            // Anything before the end of the statement is read as a label name, so `Resume 10`
            // targets label "10".
            if (!IsEndOfStatement())
            {
                var label = ConsumeName("Expected label after Resume");
                return new VbaResumeStmt { Line = line, Kind = VbaResumeKind.Label, TargetLabel = label };
            }
            return new VbaResumeStmt { Line = line, Kind = VbaResumeKind.Retry };
        }

        /// <summary>
        /// Parses the target with ParsePrimary, so only a name and its postfix chain are read,
        /// never a binary expression. The result is then turned into a VbaCallStmt.
        /// </summary>
        private VbaNode ParseCallStmt()
        {
            var line = Current.Line;
            Consume(VbaTokenKind.Call, "Expected 'Call'");
            var expr = ParsePrimary();
            // `Call Foo(a, b)`: ParsePrimary already made a VbaCallExpr, whose name and both
            // argument lists are copied over.
            if (expr is VbaCallExpr call) return new VbaCallStmt { Line = line, Name = call.Name, Arguments = call.Arguments, NamedArgs = call.NamedArgs };
            // `Call obj.Method(a)`: the parentheses turned the member into an index expression.
            // Its indices become the call arguments and the member expression becomes the target.
            if (expr is VbaIndexExpr idx && idx.Object is VbaMemberExpr me0) return new VbaCallStmt { Line = line, TargetExpr = me0, Name = me0.MemberName, Arguments = idx.Indices, NamedArgs = idx.NamedArgs };
            // `Call Foo` and `Call obj.Method` without parentheses give calls with no arguments.
            if (expr is VbaIdentExpr ident) return new VbaCallStmt { Line = line, Name = ident.Name };
            if (expr is VbaMemberExpr me) return new VbaCallStmt { Line = line, TargetExpr = me, Name = me.MemberName };
            // Other shapes, such as `Call a(1)(2)`, are kept as an expression statement.
            return new VbaExprStmt { Line = line, Expr = expr };
        }

        /// <summary>
        /// `Set x = expr` and `Let x = expr`. IsSet marks object assignment. The target is a
        /// primary so member and indexed targets such as `Set a.b(1) = c` work.
        /// </summary>
        private VbaAssignStmt ParseSetOrLetStmt(bool isSet)
        {
            var line = Current.Line;
            // Skips the Set or Let keyword itself.
            Advance();
            var target = ParsePrimary();
            Consume(VbaTokenKind.Equal, "Expected '=' in assignment");
            var value = ParseExpression();
            return new VbaAssignStmt { Line = line, IsSet = isSet, Target = target, Value = value };
        }

        /// <summary>
        /// Default statement. Only a primary is parsed first, so a following `=` always means
        /// assignment here, never comparison. `x = y = z` assigns the comparison `y = z` to x.
        /// </summary>
        private VbaNode ParseAssignOrExpr()
        {
            var line = Current.Line;
            var left = ParsePrimary();
            // Example: `total = total + 1` gives a VbaAssignStmt with IsSet false.
            if (Match(VbaTokenKind.Equal))
            {
                var value = ParseExpression();
                return new VbaAssignStmt { Line = line, IsSet = false, Target = left, Value = value };
            }
            
            // Check if this is a parenless call:
            if (!IsEndOfStatement() && Current.Kind != VbaTokenKind.Else)
            {
                // Tokens left after the primary are a parenless argument list, e.g. `MsgBox "Hi",
                // vbOKOnly`. Only plain names, member accesses and With-members (`.Add x`) become
                // call statements.
                var (args, namedArgs) = ParseParenlessArgList();
                // A plain name gives a call by name with no target object.
                if (left is VbaIdentExpr ident)
                {
                    return new VbaCallStmt { Line = line, Name = ident.Name, Arguments = args, NamedArgs = namedArgs };
                }
                else if (left is VbaMemberExpr me2)
                {
                    return new VbaCallStmt { Line = line, TargetExpr = me2, Name = me2.MemberName, Arguments = args, NamedArgs = namedArgs };
                }
                else if (left is VbaWithMemberExpr wme)
                {
                    return new VbaCallStmt { Line = line, TargetExpr = wme, Name = wme.MemberName, Arguments = args, NamedArgs = namedArgs };
                }
            }

            // If it was already parsed as a call (e.g. Foo(x)), convert to CallStmt
            if (left is VbaCallExpr call)
            {
                return new VbaCallStmt { Line = line, Name = call.Name, Arguments = call.Arguments, NamedArgs = call.NamedArgs };
            }
            
            // Reached for a lone name or member with nothing after it, e.g. `obj.Refresh` or
            // `DoWork`. These stay expression statements and are not converted to calls.
            return new VbaExprStmt { Line = line, Expr = left };
        }

        /// <summary>
        /// Reads arguments up to the end of the statement or an Else. Args holds positional values
        /// with Missing placeholders for skipped commas. NamedArgs holds one entry for every slot,
        /// including any `name:=` label. Example: `Foo 1, , 3` gives Args [1, Missing, 3].
        /// </summary>
        private (List<VbaExpr> Args, List<VbaArgExpr> NamedArgs) ParseParenlessArgList()
        {
            var args = new List<VbaExpr>();
            var namedArgs = new List<VbaArgExpr>();
            while (!IsEndOfStatement() && Current.Kind != VbaTokenKind.Else)
            {
                // A comma in argument position means an omitted argument, so a Missing placeholder
                // goes into both lists.
                if (Current.Kind == VbaTokenKind.Comma)
                {
                    namedArgs.Add(new VbaArgExpr { Value = new VbaLiteralExpr { Value = VbaMissingValue.Instance } });
                    args.Add(new VbaLiteralExpr { Value = VbaMissingValue.Instance });
                    Advance();
                    continue;
                }
                else if (Current.Kind == VbaTokenKind.SemiColon)
                {
                    // A semicolon in argument position adds a Missing entry to NamedArgs only.
                    namedArgs.Add(new VbaArgExpr { Value = new VbaLiteralExpr { Value = VbaMissingValue.Instance } });
                    Advance();
                    continue;
                }
                // After an argument, a comma or semicolon continues the list and anything else
                // ends it.
                var arg = ParseSingleArgument();
                namedArgs.Add(arg);
                if (arg.Value != null) args.Add(arg.Value);
                
                // A separator followed by the end of the statement ends the list without adding a
                // trailing Missing, so `Foo 1,` gives only [1].
                if (Current.Kind == VbaTokenKind.Comma || Current.Kind == VbaTokenKind.SemiColon) Advance();
                else break;
                if (IsEndOfStatement() || Current.Kind == VbaTokenKind.Else) break; // Handle trailing comma and end of statement
            }
            return (args, namedArgs);
        }

        /// <summary>
        /// Called right after `(`, and leaves the `)` for the caller to consume. Empty `()` gives
        /// two empty lists. Omitted arguments become Missing: `Foo(1, , 3)` gives [1, Missing, 3],
        /// `Foo(,)` gives [Missing, Missing] and `Foo(1,)` gives [1, Missing].
        /// </summary>
        private (List<VbaExpr> Args, List<VbaArgExpr> NamedArgs) ParseParenArgList()
        {
            var args = new List<VbaExpr>();
            var namedArgs = new List<VbaArgExpr>();
            if (Current.Kind == VbaTokenKind.RParen) return (args, namedArgs);

            // Stopping at EOF ends a runaway list; the caller's Consume of `)` then reports the
            // missing parenthesis.
            while (Current.Kind != VbaTokenKind.RParen && Current.Kind != VbaTokenKind.EOF)
            {
                // Handle empty arguments (MissingType)
                if (Current.Kind == VbaTokenKind.Comma)
                {
                    // A leading or doubled comma stands for an omitted argument.
                    namedArgs.Add(new VbaArgExpr { Value = new VbaLiteralExpr { Value = VbaMissingValue.Instance } });
                    args.Add(new VbaLiteralExpr { Value = VbaMissingValue.Instance });
                    Advance();
                    // A comma directly before `)` leaves one more empty slot after it, so it adds
                    // a second Missing.
                    if (Current.Kind == VbaTokenKind.RParen)
                    {
                        namedArgs.Add(new VbaArgExpr { Value = new VbaLiteralExpr { Value = VbaMissingValue.Instance } });
                        args.Add(new VbaLiteralExpr { Value = VbaMissingValue.Instance });
                        break;
                    }
                    continue;
                }

                var arg = ParseSingleArgument();
                namedArgs.Add(arg);
                if (arg.Value != null) args.Add(arg.Value);
                
                // A value not followed by a comma is the last argument.
                if (!Match(VbaTokenKind.Comma)) break;
                // A trailing comma after a value, as in `(1,)`, adds the empty final slot.
                if (Current.Kind == VbaTokenKind.RParen)
                {
                    namedArgs.Add(new VbaArgExpr { Value = new VbaLiteralExpr { Value = VbaMissingValue.Instance } });
                    args.Add(new VbaLiteralExpr { Value = VbaMissingValue.Instance });
                    break;
                }
            }
            
            return (args, namedArgs);
        }

        /// <summary>
        /// `name:=value` becomes a named argument, which needs an identifier followed directly by
        /// `:=`. Everything else is positional with NamedParam unset.
        /// </summary>
        private VbaArgExpr ParseSingleArgument()
        {
            if (Current.Kind == VbaTokenKind.Identifier && Peek(1).Kind == VbaTokenKind.ColonEqual)
            {
                var name = Current.Value;
                Advance(); Advance();
                var value = ParseExpression();
                return new VbaArgExpr { NamedParam = name, Value = value };
            }
            var val = ParseExpression();
            return new VbaArgExpr { Value = val };
        }

        /// <summary>
        /// Expression precedence from loosest to tightest: Imp, Eqv, Xor, Or, And, Not,
        /// comparisons, &amp;, + and -, Mod, \, * and /, unary sign, ^, then primaries. Each binary
        /// level loops, so operators at one level group to the left: `a - b - c` gives (a - b) - c.
        /// </summary>
        public VbaExpr ParseExpression() => ParseImp();
        /// <summary>
        /// Each level parses its left operand at the next tighter level and then folds in repeated
        /// operators of its own kind.
        /// </summary>
        private VbaExpr ParseImp() { var left = ParseEqv(); while (Match(VbaTokenKind.Imp)) { var right = ParseEqv(); left = new VbaBinaryExpr { Left = left, Operator = "Imp", Right = right }; } return left; }
        private VbaExpr ParseEqv() { var left = ParseXor(); while (Match(VbaTokenKind.Eqv)) { var right = ParseXor(); left = new VbaBinaryExpr { Left = left, Operator = "Eqv", Right = right }; } return left; }
        private VbaExpr ParseXor() { var left = ParseOr(); while (Match(VbaTokenKind.Xor)) { var right = ParseOr(); left = new VbaBinaryExpr { Left = left, Operator = "Xor", Right = right }; } return left; }
        private VbaExpr ParseOr() { var left = ParseAnd(); while (Match(VbaTokenKind.Or)) { var right = ParseAnd(); left = new VbaBinaryExpr { Left = left, Operator = "Or", Right = right }; } return left; }
        private VbaExpr ParseAnd() { var left = ParseNot(); while (Match(VbaTokenKind.And)) { var right = ParseNot(); left = new VbaBinaryExpr { Left = left, Operator = "And", Right = right }; } return left; }
        /// <summary>
        /// Not is a prefix operator that recurses into itself, so `Not a = b` gives Not (a = b) and
        /// `Not Not x` nests twice.
        /// </summary>
        private VbaExpr ParseNot() { if (Match(VbaTokenKind.Not)) return new VbaUnaryExpr { Operator = "Not", Operand = ParseNot() }; return ParseComparison(); }

        /// <summary>
        /// Handles Like, Is, =, &lt;&gt;, &lt;, &lt;=, &gt; and &gt;= at one level. The operator
        /// text is taken from the token, so it keeps its source spelling. Chains group to the left:
        /// `a &lt; b &lt; c` gives (a &lt; b) &lt; c.
        /// </summary>
        private VbaExpr ParseComparison()
        {
            var left = ParseConcat();
            while (Current.Kind is VbaTokenKind.Like or VbaTokenKind.Is or VbaTokenKind.Equal or VbaTokenKind.NotEqual or VbaTokenKind.Less or VbaTokenKind.LessEqual or VbaTokenKind.Greater or VbaTokenKind.GreaterEqual)
            {
                var op = Current.Value;
                Advance();
                var right = ParseConcat();
                left = new VbaBinaryExpr { Left = left, Operator = op, Right = right };
            }
            return left;
        }

        /// <summary>
        /// String concatenation binds looser than arithmetic: `"n=" &amp; a + 1` gives "n=" &amp;
        /// (a + 1).
        /// </summary>
        private VbaExpr ParseConcat()
        {
            var left = ParseAddition();
            while (Match(VbaTokenKind.Ampersand))
            {
                var right = ParseAddition();
                left = new VbaBinaryExpr { Left = left, Operator = "&", Right = right };
            }
            return left;
        }

        /// <summary>
        /// The operator string comes from the token value, here + or -.
        /// </summary>
        private VbaExpr ParseAddition()
        {
            var left = ParseMod();
            while (Current.Kind is VbaTokenKind.Plus or VbaTokenKind.Minus)
            {
                var op = Current.Value;
                Advance();
                var right = ParseMod();
                left = new VbaBinaryExpr { Left = left, Operator = op, Right = right };
            }
            return left;
        }

        /// <summary>
        /// Mod is looser than integer division, which is looser than * and /: `a Mod b \ c * d`
        /// gives a Mod (b \ (c * d)).
        /// </summary>
        private VbaExpr ParseMod() { var left = ParseIntDivide(); while (Match(VbaTokenKind.Mod)) { var right = ParseIntDivide(); left = new VbaBinaryExpr { Left = left, Operator = "Mod", Right = right }; } return left; }
        private VbaExpr ParseIntDivide() { var left = ParseMultiplication(); while (Match(VbaTokenKind.IntDivide)) { var right = ParseMultiplication(); left = new VbaBinaryExpr { Left = left, Operator = @"\", Right = right }; } return left; }

        /// <summary>
        /// Multiplication and floating division share a level, so `a / b * c` gives (a / b) * c.
        /// </summary>
        private VbaExpr ParseMultiplication()
        {
            var left = ParseUnarySign();
            while (Current.Kind is VbaTokenKind.Multiply or VbaTokenKind.Divide)
            {
                var op = Current.Value;
                Advance();
                var right = ParseUnarySign();
                left = new VbaBinaryExpr { Left = left, Operator = op, Right = right };
            }
            return left;
        }

        /// <summary>
        /// Unary minus sits above ^, so `-2 ^ 2` gives -(2 ^ 2). Repeated signs nest: `--x` gives
        /// -(-x).
        /// </summary>
        private VbaExpr ParseUnarySign()
        {
            if (Match(VbaTokenKind.Minus)) return new VbaUnaryExpr { Operator = "-", Operand = ParseUnarySign() };
            // Unary plus adds no node.
            if (Match(VbaTokenKind.Plus)) return ParseUnarySign(); // Unary + is no-op
            return ParsePower();
        }
        

        /// <summary>
        /// The right operand is parsed through ParseUnarySign, which calls back into ParsePower.
        /// This makes ^ group to the right, `2 ^ 3 ^ 2` gives 2 ^ (3 ^ 2), and allows `2 ^ -1`.
        /// </summary>
        private VbaExpr ParsePower() { var left = ParsePrimary(); while (Match(VbaTokenKind.Power)) { var right = ParseUnarySign(); left = new VbaBinaryExpr { Left = left, Operator = "^", Right = right }; } return left; }

        /// <summary>
        /// Parses one atom, then a postfix chain of `.member`, `!key` and `(args)`. Parentheses
        /// right after a bare name make a VbaCallExpr, and after anything else a VbaIndexExpr. The
        /// parser does not separate calls from array indexing, so `arr(1)` is also a VbaCallExpr.
        /// </summary>
        private VbaExpr ParsePrimary()
        {
            VbaExpr expr;
            var line = Current.Line;

            // A parenthesised expression adds no node of its own. The postfix loop still applies,
            // so `(obj).Name` works.
            if (Match(VbaTokenKind.LParen))
            {
                expr = ParseExpression();
                Consume(VbaTokenKind.RParen, "Expected ')'");
            }
            else if (Match(VbaTokenKind.New))
            {
                // `New Type` yields a VbaNewExpr carrying only the type name. Any following
                // parentheses are handled by the postfix loop.
                var typeName = ParseTypeName();
                expr = new VbaNewExpr { Line = line, TypeName = typeName };
            }
            else if (Match(VbaTokenKind.Dot))
            {
                // A leading dot means a member of the enclosing With target, e.g. `.Value` inside
                // `With rng`.
                var memberName = ConsumeName("Expected member name after '.'");
                expr = new VbaWithMemberExpr { Line = line, MemberName = memberName };
            }
            else if (Match(VbaTokenKind.Bang))
            {
                // A leading bang means a keyed member of the With target, e.g. `!Name`.
                var keyName = ConsumeName("Expected member name after '!'");
                expr = new VbaWithBangExpr { Line = line, MemberName = keyName };
            }
            else if (Current.Kind == VbaTokenKind.NumberLiteral)
            {
                // Numeric text with '.', 'e' or 'E' becomes a double. Otherwise it becomes an int,
                // or a double if it only fits in a long. All parsing uses invariant culture.
                // Example: "3000000000" overflows int, parses as long and is stored as
                // 3000000000.0.
                var valStr = Current.Value;
                Advance();
                // Invariant culture means '.' is always the decimal point, regardless of machine
                // settings. Text that still fails to parse gives 0.0.
                if (valStr.Contains('.') || valStr.Contains('e') || valStr.Contains('E'))
                {
                    expr = new VbaLiteralExpr { Line = line, Value = double.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0.0 };
                }
                else if (int.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var i))
                {
                    expr = new VbaLiteralExpr { Line = line, Value = i };
                }
                else if (long.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var l))
                {
                    expr = new VbaLiteralExpr { Line = line, Value = (double)l };
                }
                else
                {
                    // Integer text that fits neither int nor long gives the int 0.
                    expr = new VbaLiteralExpr { Line = line, Value = 0 };
                }
            }
            else if (Current.Kind == VbaTokenKind.StringLiteral)
            {
                // The token's text becomes the string value as the tokenizer produced it.
                expr = new VbaLiteralExpr { Line = line, Value = Current.Value };
                Advance();
            }
            else if (Current.Kind == VbaTokenKind.DateLiteral)
            {
                var valStr = Current.Value;
                Advance();
                // Tries invariant culture first, then the current culture. When both fail, the
                // value falls back to today's date.
                var dt = DateTime.TryParse(valStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : 
                         (DateTime.TryParse(valStr, out var d2) ? d2 : DateTime.Today);
                expr = new VbaLiteralExpr { Line = line, Value = dt };
            }
            else if (Current.Kind == VbaTokenKind.BracketExpr)
            {
                // Bracketed text such as `[A1]` becomes a VbaEvaluateExpr carrying the raw text
                // between the brackets.
                var code = Current.Value;
                Advance();
                expr = new VbaEvaluateExpr { Line = line, Expression = code };
            }
            else if (Match(VbaTokenKind.True)) { expr = new VbaLiteralExpr { Line = line, Value = true }; }
            else if (Match(VbaTokenKind.False)) { expr = new VbaLiteralExpr { Line = line, Value = false }; }
            else if (Match(VbaTokenKind.Nothing)) { expr = new VbaLiteralExpr { Line = line, Value = null }; }
            else if (Match(VbaTokenKind.Empty)) { expr = new VbaLiteralExpr { Line = line, Value = null }; }
            else if (Match(VbaTokenKind.Null)) { expr = new VbaLiteralExpr { Line = line, Value = DBNull.Value }; }
            else if (Current.Kind == VbaTokenKind.Identifier || Current.Kind is VbaTokenKind.DateLiteral or VbaTokenKind.Error)
            {
                // The Error keyword is also accepted as a name, so `Error(n)` parses as a call,
                // and `Error` alone as an identifier.
                var name = Current.Value;
                Advance();
                expr = new VbaIdentExpr { Line = line, Name = name };
            }
            else
            {
                // Any other token cannot start an expression, e.g. an operator or a stray `)`.
                throw new VbaParseException($"Unexpected token {Current.Kind} '{Current.Value}' at line {Current.Line}");
            }

            // Postfix loop for member access, calls and indexing
            while (true)
            {
                // Postfix operators chain left to right, so `a.b(1).c` builds
                // Member(Index(Member(a, b), [1]), c).
                if (Match(VbaTokenKind.Dot))
                {
                    var memberName = ConsumeName("Expected member name after '.'");
                    // A member name may be keyword-shaped, because ConsumeName accepts any token
                    // with text.
                    expr = new VbaMemberExpr { Line = Current.Line, Object = expr, MemberName = memberName };
                }
                else if (Match(VbaTokenKind.Bang))
                {
                    var keyName = ConsumeName("Expected key name after '!'");
                    // `obj!key` is stored as indexing with the key as a string literal, the same
                    // node shape as `obj("key")`.
                    expr = new VbaIndexExpr { Line = Current.Line, Object = expr, Indices = [new VbaLiteralExpr { Value = keyName }] };
                }
                else if (Match(VbaTokenKind.LParen))
                {
                    // Argument parsing stops in front of `)`, which is consumed here, so a missing
                    // parenthesis throws "Expected ')' after arguments".
                    var (args, namedArgs) = ParseParenArgList();
                    Consume(VbaTokenKind.RParen, "Expected ')' after arguments");
                    // Only a bare identifier becomes a named call. Parentheses after a member, an
                    // index or a call result give a VbaIndexExpr, so `obj.Method(1)` and `a(1)(2)`
                    // both become indexing.
                    if (expr is VbaIdentExpr ident)
                    {
                        expr = new VbaCallExpr { Line = line, Name = ident.Name, Arguments = args, NamedArgs = namedArgs };
                    }
                    else
                    {
                        expr = new VbaIndexExpr { Line = line, Object = expr, Indices = args, NamedArgs = namedArgs };
                    }
                }
                else
                {
                    break;
                }
            }

            return expr;
        }
    }
}
