/*
 * Wraps the VBA lexer, parser and interpreter for editor use. It lists Sub names, parsing first
 * and falling back to a line scan. It runs modules against a runtime bound to a workbook, Word
 * document or presentation, evaluates immediate-window lines and calls a function by name. Each
 * run builds a new interpreter and passes every parsed module to it before any Sub is invoked. It
 * also saves and loads macros as .bas text with an Attribute VB_Name header or as indented JSON of
 * VbaMacroFile, and supplies a sample module.
 */
using DaldeTix.Core.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// VBAエディタ用の永続化または中間データを表現するモデルクラス。
    /// </summary>
    public sealed class VbaMacroFile
    {
        /// <summary>
        /// This default name is what a missing file or a JSON file that deserializes to null comes
        /// back with.
        /// </summary>
        public string Name { get; set; } = "Module1";
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// Set to local time when the object is built; saving overwrites it, and loading a .bas
        /// file replaces it with the file's last write time.
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Holds no state; every member is static, so callers can use it from anywhere without setup.
    /// </summary>
    public sealed class VbaEditorService
    {
        /// <summary>
        /// Tries the full lexer and parser and collects the names of VbaSubDecl declarations; on a
        /// parse exception, or when parsing finds no Sub, it scans the raw text line by line
        /// instead.
        /// </summary>
        public static List<string> GetSubNames(string sourceCode)
        {
            var list = new List<string>();
            // Blank or null source returns an empty list without attempting a parse.
            if (string.IsNullOrWhiteSpace(sourceCode)) return list;
            try
            {
                var lex = new VbaLexer(sourceCode);
                var toks = lex.Tokenize();
                var parser = new VbaParser(toks);
                var prog = parser.ParseProgram();
                foreach (var decl in prog.Declarations)
                    if (decl is VbaSubDecl sub)
                        list.Add(sub.Name);
                // A parse that succeeds but yields no Sub falls through to the text scan rather
                // than returning an empty list.
                if (list.Count > 0) return list;
            }
            catch { /* フォールバック */ }

            // Splitting on both CR and LF with empty entries removed handles CRLF, LF and CR line
            // endings alike.
            foreach (var line in sourceCode.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                // Strips one leading Public or Private keyword; the lengths 7 and 8 include the
                // trailing space, so "Private Sub Foo(x)" becomes "Sub Foo(x)".
                if (trimmed.StartsWith("Public ", StringComparison.OrdinalIgnoreCase))
                    trimmed = trimmed.Substring(7).TrimStart();
                else if (trimmed.StartsWith("Private ", StringComparison.OrdinalIgnoreCase))
                    trimmed = trimmed.Substring(8).TrimStart();

                // Needs "Sub" followed by a space at the start, so "End Sub", Function and
                // Property lines are not matched.
                if (trimmed.StartsWith("Sub ", StringComparison.OrdinalIgnoreCase))
                {
                    // Splitting on '(' and space keeps the name before any parameters: "Sub
                    // Foo(x)" gives "Foo" and "Sub Bar ()" gives "Bar".
                    var parts = trimmed.Substring(4).Split(new[] { '(', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Names are compared case-insensitively, so a later "foo" after "Foo" is
                    // dropped and the first spelling is kept.
                    if (parts.Length > 0 && !list.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
                        list.Add(parts[0]);
                }
            }
            return list;
        }

        /// <summary>
        /// Pairs each module name with each of its Sub names in enumeration order; every module is
        /// scanned on its own through GetSubNames, and a blank module contributes nothing.
        /// </summary>
        public static List<(string ModuleName, string SubName)> GetAllProcedures(IEnumerable<VbaModuleModel> modules)
        {
            var list = new List<(string ModuleName, string SubName)>();
            foreach (var m in modules)
                foreach (var s in GetSubNames(m.Code))
                    list.Add((m.Name, s));
            return list;
        }

        /// <summary>
        /// Wraps a single source as a module named Module1 with a runtime bound to the workbook;
        /// unlike ExecuteModules, blank code here throws ArgumentException instead of being
        /// skipped.
        /// </summary>
        public static void ExecuteMacro(string sourceCode, string? subName, SpreadsheetWorkbookModel workbook, Action<string>? onDebugPrint = null, Func<string, string, string>? onMsgBox = null, Func<string, string>? onInputBox = null)
        {
            if (string.IsNullOrWhiteSpace(sourceCode))
                throw new ArgumentException("マクロコードが入力されていません。", nameof(sourceCode));
            var rt = new VbaRuntime
            {
                Workbook = workbook,
                OnDebugPrint = onDebugPrint,
                OnMsgBox = onMsgBox,
                OnInputBox = onInputBox
            };
            var mod = new VbaModuleModel { Name = "Module1", Code = sourceCode };
            ExecuteModules(new[] { mod }, subName, rt);
        }

        /// <summary>
        /// Parse errors are not caught here and reach the caller; modules with blank code are
        /// skipped.
        /// </summary>
        public static void ExecuteModules(IEnumerable<VbaModuleModel> modules, string? subName, VbaRuntime runtime)
        {
            var programs = new List<VbaProgram>();
            VbaSubDecl? firstSub = null;
            foreach (var m in modules)
            {
                if (string.IsNullOrWhiteSpace(m.Code)) continue;
                var lex = new VbaLexer(m.Code);
                var toks = lex.Tokenize();
                var parser = new VbaParser(toks);
                var prog = parser.ParseProgram();
                programs.Add(prog);
                // Records the first Sub of the first module that has one, in enumeration order, as
                // the default entry point.
                if (firstSub == null)
                    firstSub = prog.Declarations.OfType<VbaSubDecl>().FirstOrDefault();
            }

            // Every parsed module goes to the same interpreter through ExecutePrograms before the
            // entry Sub is called.
            var interpreter = new VbaInterpreter(runtime);
            interpreter.ExecutePrograms(programs);

            // A null or empty subName selects the first Sub found; if no module has a Sub, nothing
            // runs after ExecutePrograms.
            string? targetSub = string.IsNullOrEmpty(subName) ? firstSub?.Name : subName;
            if (!string.IsNullOrEmpty(targetSub))
                interpreter.ExecuteSub(targetSub);
        }

        /// <summary>
        /// Same path as ExecuteModules, but the runtime is bound to a Word document and its
        /// Workbook is left unset.
        /// </summary>
        public static void ExecuteWordMacro(IEnumerable<VbaModuleModel> modules, string? subName, DaldeTix.Core.Word.WordDocumentModel document, Action<string>? onDebugPrint = null, Func<string, string, string>? onMsgBox = null, Func<string, string>? onInputBox = null)
        {
            var rt = new VbaRuntime
            {
                WordDocument = document,
                OnDebugPrint = onDebugPrint,
                OnMsgBox = onMsgBox,
                OnInputBox = onInputBox
            };
            ExecuteModules(modules, subName, rt);
        }

        /// <summary>
        /// Same path as ExecuteModules, with the runtime bound to a presentation instead of a
        /// workbook.
        /// </summary>
        public static void ExecuteSlideMacro(IEnumerable<VbaModuleModel> modules, string? subName, DaldeTix.Core.PowerPoint.PresentationModel presentation, Action<string>? onDebugPrint = null, Func<string, string, string>? onMsgBox = null, Func<string, string>? onInputBox = null)
        {
            var rt = new VbaRuntime
            {
                Presentation = presentation,
                OnDebugPrint = onDebugPrint,
                OnMsgBox = onMsgBox,
                OnInputBox = onInputBox
            };
            ExecuteModules(modules, subName, rt);
        }

        public static string EvaluateImmediate(string commandLine, VbaRuntime runtime, IEnumerable<VbaModuleModel>? modules = null)
        {
            string line = commandLine.Trim();
            // A blank line returns an empty string before any interpreter is created.
            if (string.IsNullOrEmpty(line)) return string.Empty;

            var interpreter = new VbaInterpreter(runtime);

            // Module declarations are reloaded into a fresh interpreter on every call; whatever
            // the passed runtime keeps is what carries over between calls.
            if (modules != null)
            {
                var programs = new List<VbaProgram>();
                foreach (var m in modules)
                {
                    if (!string.IsNullOrWhiteSpace(m.Code))
                    {
                        var lex = new VbaLexer(m.Code);
                        var toks = lex.Tokenize();
                        var parser = new VbaParser(toks);
                        programs.Add(parser.ParseProgram());
                    }
                }
                interpreter.ExecutePrograms(programs);
            }

            // A leading '?' means evaluate and return: "? 1 + 2" parses "1 + 2" as one expression
            // and returns its value converted by VbaValueHelper.ToStr.
            if (line.StartsWith('?'))
            {
                var exprCode = line.Substring(1).Trim();
                VbaLexer lexer = new VbaLexer(exprCode);
                var toks = lexer.Tokenize();
                var parser = new VbaParser(toks);
                var expr = parser.ParseExpression();
                var val = interpreter.EvaluateExprPublic(expr);
                return VbaValueHelper.ToStr(val);
            }
            else
            {
                VbaLexer lexer = new VbaLexer(line);
                var toks = lexer.Tokenize();
                var parser = new VbaParser(toks);
                // Without '?', the line is parsed as a program and each top-level item is run as a
                // statement, and the result is always an empty string.
                var prog = parser.ParseProgram();
                foreach (var decl in prog.Declarations)
                {
                    interpreter.ExecuteStatementPublic(decl);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Any exception from parsing or running is caught and returned as null, so a caller cannot
        /// tell a failure from a function that returned null.
        /// </summary>
        public static object? TryExecuteFunction(string sourceCode, string functionName, SpreadsheetWorkbookModel workbook, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(sourceCode) || string.IsNullOrWhiteSpace(functionName)) return null;
            try {
                var rt = new VbaRuntime { Workbook = workbook };
                var lex = new VbaLexer(sourceCode);
                var toks = lex.Tokenize();
                var parser = new VbaParser(toks);
                var prog = parser.ParseProgram();
                var interpreter = new VbaInterpreter(rt);
                interpreter.Execute(prog);
                return interpreter.ExecuteFunction(functionName, args);
            }
            catch { return null; }
        }

        /// <summary>
        /// Three Subs: FillTestData writes rows 1 to 10 with i*100 in column B, and
        /// CalculateSummary then totals B1:B10 into row 11, which gives 5500 after FillTestData.
        /// </summary>
        public static string GetSampleMacro()
        {
            return "' ====================================================\n" +
                   "' DaldeTix VBA マクロサンプル\n" +
                   "' ====================================================\n" +
                   "\n" +
                   "Sub HelloWorld()\n" +
                   "    MsgBox \"こんにちは！DaldeTix VBA互換マクロへようこそ！\", \"JalraTia VBA\"\n" +
                   "End Sub\n" +
                   "\n" +
                   "Sub FillTestData()\n" +
                   "    Dim i As Integer\n" +
                   "    For i = 1 To 10\n" +
                   "        Cells(i, 1).Value = \"項目 \" & i\n" +
                   "        Cells(i, 2).Value = i * 100\n" +
                   "    Next i\n" +
                   "    MsgBox \"テストデータを10行分書き込みました！\", \"完了\"\n" +
                   "End Sub\n" +
                   "\n" +
                   "Sub CalculateSummary()\n" +
                   "    Dim total As Double\n" +
                   "    Dim r As Integer\n" +
                   "    total = 0\n" +
                   "    For r = 1 To 10\n" +
                   "        total = total + Cells(r, 2).Value\n" +
                   "    Next r\n" +
                   "    Cells(11, 1).Value = \"合計\"\n" +
                   "    Cells(11, 2).Value = total\n" +
                   "    MsgBox \"合計: \" & total, \"集計完了\"\n" +
                   "End Sub\n";
        }

        /// <summary>VBAマクロ（.bas または .json）をファイル保存する。</summary>
        public static void SaveMacroToFile(string filePath, string sourceCode, string macroName = "Module1")
        {
            // The extension is lowercased so ".BAS" also takes the .bas branch; any other
            // extension, or none, is written as JSON.
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == ".bas")
            {
                // LoadMacroFromFile strips this header line again when reading a .bas file.
                var header = $"Attribute VB_Name = \"{macroName}\"\r\n";
                File.WriteAllText(filePath, header + sourceCode);
            }
            else
            {
                var macroFile = new VbaMacroFile
                {
                    Name = macroName,
                    Code = sourceCode,
                    LastModified = DateTime.Now
                };
                // Uses the default property names, which the plain Deserialize call in
                // LoadMacroFromFile matches.
                var json = JsonSerializer.Serialize(macroFile, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
            }
        }

        /// <summary>VBAマクロ（.bas または .json）をファイル読み込みする。</summary>
        public static VbaMacroFile LoadMacroFromFile(string filePath)
        {
            // A missing file yields a default VbaMacroFile with empty code instead of an
            // exception.
            if (!File.Exists(filePath)) return new VbaMacroFile();
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            // Only ".json" is read as JSON and every other extension as .bas text, so a JSON file
            // saved under another extension loads back as raw text.
            if (ext == ".json")
            {
                var json = File.ReadAllText(filePath);
                // A JSON document of null deserializes to null and is replaced by a default
                // instance.
                return JsonSerializer.Deserialize<VbaMacroFile>(json) ?? new VbaMacroFile();
            }
            else
            {
                var text = File.ReadAllText(filePath);
                // The module name comes from the file name, such as "Report" for Report.bas, not
                // from the VB_Name attribute.
                var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                // CRLF is normalized to LF first so the split leaves no stray CR at line ends.
                var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
                // Removes every line starting with "Attribute VB_" anywhere in the file, not only
                // the header.
                lines.RemoveAll(l => l.TrimStart().StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase));
                // Lines are rejoined with Environment.NewLine and leading whitespace is trimmed,
                // so blank lines left above the code disappear.
                return new VbaMacroFile
                {
                    Name = fileName,
                    Code = string.Join(Environment.NewLine, lines).TrimStart(),
                    LastModified = File.GetLastWriteTime(filePath)
                };
            }
        }
    }
}
