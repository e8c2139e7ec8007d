/*
 * Keeps one case-insensitive table from function name to a handler that receives unevaluated
 * argument expressions plus the evaluation context. Eager functions are wrapped so their arguments
 * are evaluated first, while lazy handlers get the expressions and decide what to evaluate. The
 * table fills on first use: lookup, name listing and invocation call EnsureInitialized, which runs
 * each function module's registration once. The remaining helpers convert arguments for handlers
 * by reducing to a scalar, converting to a 2-D array, flattening ranges and arrays, collecting
 * numbers, and running a LAMBDA inside a pushed local scope.
 */
using DaldeTix.Core.Excel.Formula;

namespace DaldeTix.Core.Excel.Formula
{
    /// <summary>
    /// 関数のルックアップと登録を管理するレジストリ
    /// </summary>
    public static class FunctionRegistry
    {
        /// <summary>
        /// Set before any module registers, so a nested EnsureInitialized call during registration
        /// returns at once instead of re-entering.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// 全モジュールの組み込み関数を登録する（初回アクセス時に呼ばれる）
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;
            // Modules register in this order. Because the table indexer overwrites, a name
            // registered by two modules keeps the later module's handler.
            DaldeTix.Core.Excel.Formula.Functions.LookupDynamicArrayFunctions.RegisterAll();
            DaldeTix.Core.Excel.Formula.Functions.LogicalInfoFunctions.RegisterAll();
            DaldeTix.Core.Excel.Formula.Functions.MathTrigFunctions.RegisterAll();
            DaldeTix.Core.Excel.Formula.Functions.StatisticalFunctions.RegisterAll();
            DaldeTix.Core.Excel.Formula.Functions.TextFunctions.RegisterAll();
            DaldeTix.Core.Excel.Formula.Functions.DateTimeFunctions.RegisterAll();
            DaldeTix.Core.Excel.Formula.Functions.FinancialDatabaseEngFunctions.RegisterAll();
        }

        /// <summary>
        /// 遅延評価ハンドラ（IF, IFERROR, LET, LAMBDA等）を登録する
        /// </summary>
        public static void RegisterLazy(string name, LazyFormulaFunc handler)
        {
            // Replaces any existing handler of the same name, compared case-insensitively; the
            // last registration wins.
            Handlers[name] = handler;
        }

        /// <summary>
        /// 即時評価ハンドラ（各引数を先に評価）を登録する
        /// </summary>
        public static void Register(string name, EagerFormulaFunc handler)
        {
            // The stored wrapper adapts the eager signature to the lazy one the table holds.
            Handlers[name] = (argExprs, ctx) =>
            {
                // Arguments are evaluated left to right, one result per expression, before the
                // handler runs. A function that must leave some argument unevaluated has to use
                // RegisterLazy instead.
                var args = new List<FormulaValue>(argExprs.Count);
                foreach (var expr in argExprs)
                {
                    args.Add(CalculationEngine.EvaluateExpr(expr, ctx));
                }
                return handler(args, ctx);
            };
        }

        /// <summary>
        /// 関数名でハンドラを検索する
        /// </summary>
        public static bool TryGetHandler(string name, out LazyFormulaFunc? handler)
        {
            // Lookup initializes the table on first use, so callers need not call
            // EnsureInitialized themselves; on a miss, handler is null and the result false.
            EnsureInitialized();
            return Handlers.TryGetValue(name, out handler);
        }

        /// <summary>
        /// 登録されている全関数名を取得する
        /// </summary>
        public static IReadOnlyCollection<string> GetRegisteredNames()
        {
            EnsureInitialized();
            // Returns the dictionary's key view rather than a copy, so later registrations appear
            // in a collection already obtained.
            return Handlers.Keys;
        }

        /// <summary>
        /// 評価済みの引数リストを使って登録された関数を実行する
        /// </summary>
        public static FormulaValue InvokeByName(string name, List<FormulaValue> evaluatedArgs, FormulaContext ctx)
        {
            EnsureInitialized();
            // An unknown name yields a Name-kind error value instead of throwing.
            if (!Handlers.TryGetValue(name, out var handler)) return FormulaValue.FromError(FormulaErrorKind.Name);

            // Each already-computed value is wrapped in a literal expression so the stored
            // handler, which takes expressions, can be called with it.
            var argExprs = evaluatedArgs.Select(v => (FormulaExpr)new FormulaLiteralExpr { Value = v }).ToList();
            return handler(argExprs, ctx);
        }

        /// <summary>
        /// 値を単一のスカラ値に変換する
        /// </summary>
        public static FormulaValue ToScalar(FormulaValue val, FormulaContext ctx)
        {
            if (val.Kind == FormulaValueKind.RangeRef)
            {
                var range = val.RangeValue;
                // A one-cell range reads that cell directly; a sheet name that cannot be resolved
                // gives a Ref-kind error.
                if (range.IsSingleCell)
                {
                    var sheet = ctx.ResolveSheet(range.SheetName);
                    return sheet == null
                        ? FormulaValue.FromError(FormulaErrorKind.Ref)
                        : CalculationEngine.GetCellValue(sheet, range.StartRow, range.StartCol, ctx);
                }
                // A larger range is resolved whole and reduced to element [0,0]; an array with no
                // rows or columns gives Blank.
                var arr = CalculationEngine.ResolveRangeToArray(range, ctx);
                return arr.GetLength(0) > 0 && arr.GetLength(1) > 0 ? arr[0, 0] : FormulaValue.Blank;
            }

            // An in-memory array is likewise reduced to element [0,0], or Blank when empty; an
            // Array value whose array is null falls through and is returned unchanged.
            if (val.Kind == FormulaValueKind.Array && val.ArrayValue != null)
            {
                return val.ArrayValue.GetLength(0) > 0 && val.ArrayValue.GetLength(1) > 0 ? val.ArrayValue[0, 0] : FormulaValue.Blank;
            }

            return val;
        }

        /// <summary>
        /// 値を二次元配列に変換する
        /// </summary>
        public static FormulaValue[,] ToArray(FormulaValue val, FormulaContext ctx)
        {
            // The existing array object is returned, not a copy, so writes by the caller change
            // the value's contents.
            if (val.Kind == FormulaValueKind.Array && val.ArrayValue != null)
                return val.ArrayValue;

            if (val.Kind == FormulaValueKind.RangeRef)
                return CalculationEngine.ResolveRangeToArray(val.RangeValue, ctx);

            // Any other value, errors included, becomes a 1x1 array holding it.
            return new FormulaValue[,] { { val } };
        }

        /// <summary>
        /// 引数リストに含まれるセル範囲や配列を展開して、スカラ値のシーケンスを生成する
        /// </summary>
        public static IEnumerable<FormulaValue> FlattenValues(IEnumerable<FormulaValue> args, FormulaContext ctx)
        {
            // Iterator method: nothing runs until enumeration, and cells are read one at a time as
            // the caller pulls them.
            foreach (var arg in args)
            {
                if (arg.IsOmitted) continue;

                if (arg.Kind == FormulaValueKind.RangeRef)
                {
                    // The sheet span supports references across several sheets; each resolved
                    // sheet is walked over the same cell rectangle.
                    var sheets = ctx.ResolveSheetRange(arg.RangeValue.SheetName, arg.RangeValue.EndSheetName);
                    foreach (var ws in sheets)
                    {
                        // Min/max normalize corner order, so a range written with reversed corners
                        // covers the same cells; rows 5..1 become 1..5.
                        int r1 = Math.Min(arg.RangeValue.StartRow, arg.RangeValue.EndRow);
                        int c1 = Math.Min(arg.RangeValue.StartCol, arg.RangeValue.EndCol);
                        int r2 = Math.Max(arg.RangeValue.StartRow, arg.RangeValue.EndRow);
                        int c2 = Math.Max(arg.RangeValue.StartCol, arg.RangeValue.EndCol);

                        // Row-major: a 2x2 block yields row 1 left to right, then row 2, per
                        // sheet; across two sheets that is 8 values.
                        for (int r = r1; r <= r2; r++)
                        {
                            for (int c = c1; c <= c2; c++)
                            {
                                yield return CalculationEngine.GetCellValue(ws, r, c, ctx);
                            }
                        }
                    }
                }
                else if (arg.Kind == FormulaValueKind.Array && arg.ArrayValue != null)
                {
                    int rows = arg.ArrayValue.GetLength(0);
                    int cols = arg.ArrayValue.GetLength(1);
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            yield return arg.ArrayValue[r, c];
                        }
                    }
                }
                else
                {
                    // Scalars, errors included, pass through unchanged for the caller to handle.
                    yield return arg;
                }
            }
        }

        /// <summary>
        /// 引数リストから数値を抽出して収集する。エラー値がある場合は失敗する
        /// </summary>
        public static bool TryCollectNumbers(List<FormulaValue> args, FormulaContext ctx, out List<double> numbers, out FormulaValue? error, bool includeLiterals = true)
        {
            // Allocated fresh on each call; on a false return it may already hold numbers
            // collected before the error.
            numbers = new List<double>();
            error = null;

            foreach (var arg in args)
            {
                if (arg.IsOmitted) continue;

                // From ranges and arrays only Number-kind cells are kept; cells of other kinds are
                // ignored rather than converted.
                if (arg.Kind == FormulaValueKind.RangeRef || arg.Kind == FormulaValueKind.Array)
                {
                    var flat = ToArray(arg, ctx);
                    int rows = flat.GetLength(0);
                    int cols = flat.GetLength(1);
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            var item = flat[r, c];
                            // The first error ends collection at once and is returned through
                            // error; for {1, error, 3} only 1 has been added.
                            if (item.Kind == FormulaValueKind.Error)
                            {
                                error = item;
                                return false;
                            }
                            if (item.Kind == FormulaValueKind.Number)
                            {
                                numbers.Add(item.NumberValue);
                            }
                        }
                    }
                }
                else
                {
                    if (arg.Kind == FormulaValueKind.Error)
                    {
                        error = arg;
                        return false;
                    }
                    // Direct scalar arguments are converted with TryGetNumber instead of filtered
                    // by kind; with includeLiterals false they are ignored, and values that fail
                    // conversion are dropped.
                    if (includeLiterals && arg.TryGetNumber(out var d))
                    {
                        numbers.Add(d);
                    }
                }
            }
            // Can return true with an empty list, e.g. when every argument was omitted.
            return true;
        }

        /// <summary>
        /// LAMBDA関数をインライン呼び出しして結果を返す
        /// </summary>
        public static FormulaValue InvokeLambda(FormulaLambdaData lambda, List<FormulaValue> callArgs, FormulaContext ctx)
        {
            // The call scope is a case-insensitive copy of the captured scope, so bindings made
            // here never change the lambda's stored scope.
            var scope = new Dictionary<string, FormulaValue>(lambda.CapturedScope, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lambda.Parameters.Count; i++)
            {
                // Parameters bind by position and shadow captured names: LAMBDA(x, y, ...) called
                // with one value binds y to Omitted, and surplus arguments are ignored.
                var val = i < callArgs.Count ? callArgs[i] : FormulaValue.Omitted;
                scope[lambda.Parameters[i]] = val;
            }

            // The pop in finally keeps the LocalScopes stack balanced even if evaluating the body
            // throws, so nested and later calls see the right scope on top.
            ctx.LocalScopes.Push(scope);
            try
            {
                return CalculationEngine.EvaluateExpr(lambda.Body, ctx);
            }
            finally
            {
                ctx.LocalScopes.Pop();
            }
        }

        /// <summary>
        /// Shared by every registration and lookup method; the case-insensitive comparer makes
        /// "sum" and "SUM" one key.
        /// </summary>
        private static readonly Dictionary<string, LazyFormulaFunc> Handlers = new Dictionary<string, LazyFormulaFunc>(StringComparer.OrdinalIgnoreCase);
    }
}
