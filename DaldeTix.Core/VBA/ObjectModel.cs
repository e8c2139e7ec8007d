/*
 * Emulates the Excel object model seen from VBA: Application, WorksheetFunction, Workbooks,
 * Workbook and Worksheets. Each class is an IVbaObject that dispatches on the upper-cased member
 * name. All of them work on the one SpreadsheetWorkbookModel held by VbaRuntime. Wrapper objects
 * are created anew on each access, so lasting state lives in the model and the runtime, not in the
 * wrappers. Range and Cells requests go to the runtime. WorksheetFunction converts VBA values to
 * FormulaValue, calls the formula function registry by name and converts the result back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// VBA Application オブジェクトのエミュレーション
    /// </summary>
    public sealed class VbaApplication : IVbaObject
    {
        private readonly VbaRuntime _runtime;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public string StatusBar { get; set; } = string.Empty;
        public bool CutCopyMode { get; set; } = false;
        public int Calculation { get; set; } = -4105; // xlCalculationAutomatic
        public VbaWorksheetFunction WorksheetFunction { get; }

        public VbaApplication(VbaRuntime runtime)
        {
            _runtime = runtime;
            WorksheetFunction = new VbaWorksheetFunction(runtime);
        }

        public object? GetMember(string name)
        {
            // When no workbook is loaded, the object-returning members below yield null instead of
            // throwing.
            SpreadsheetWorkbookModel? wb = _runtime.Workbook;
            switch (name.ToUpperInvariant())
            {
                case "ACTIVEWORKBOOK":
                case "THISWORKBOOK":
                    // ActiveWorkbook and ThisWorkbook both wrap the same model in a new
                    // VbaWorkbook.
                    return wb != null ? new VbaWorkbook(_runtime, wb) : null;
                case "WORKBOOKS":
                    return wb != null ? new VbaWorkbookCollection(_runtime, wb) : null;
                case "ACTIVESHEET":
                    return wb != null ? new VbaWorksheet(_runtime, wb.ActiveSheet) : null;
                case "SHEETS":
                case "WORKSHEETS":
                    return wb != null ? new VbaWorksheetCollection(_runtime, wb) : null;
                case "WORKSHEETFUNCTION":
                    return WorksheetFunction;
                case "SELECTION":
                case "ACTIVECELL":
                    // Selection and ActiveCell both return the runtime's active range.
                    return _runtime.GetActiveRange();
                case "SCREENUPDATING":
                    return ScreenUpdating;
                case "DISPLAYALERTS":
                    return DisplayAlerts;
                case "STATUSBAR":
                    return StatusBar;
                case "CUTCOPYMODE":
                    return CutCopyMode;
                case "CALCULATION":
                    return Calculation;
                case "NAME":
                    return "Microsoft Excel (DaldeTix)";
                case "VERSION":
                    return "16.0";
                default:
                    throw new VbaRuntimeException($"Unknown Application member: {name}");
            }
        }

        public void SetMember(string name, object? value)
        {
            // Unknown names are ignored here, while GetMember throws for them.
            switch (name.ToUpperInvariant())
            {
                case "SCREENUPDATING":
                    ScreenUpdating = VbaValueHelper.ToBool(value);
                    break;
                case "DISPLAYALERTS":
                    DisplayAlerts = VbaValueHelper.ToBool(value);
                    break;
                case "STATUSBAR":
                    StatusBar = VbaValueHelper.ToStr(value);
                    break;
                case "CUTCOPYMODE":
                    CutCopyMode = VbaValueHelper.ToBool(value);
                    break;
                case "CALCULATION":
                    Calculation = VbaValueHelper.ToInt(value);
                    break;
            }
        }

        public object? InvokeMethod(string name, List<object?> args)
        {
            switch (name.ToUpperInvariant())
            {
                case "RANGE":
                    // Two arguments are passed to the runtime as a pair, one argument is taken as
                    // an address string, and none gives A1.
                    if (args.Count >= 2) return _runtime.GetRangeFromArgs(args[0], args[1]);
                    return args.Count > 0 ? _runtime.GetRange(VbaValueHelper.ToStr(args[0])) : _runtime.GetRange("A1");
                case "CELLS":
                    // Two arguments address one cell by row and column; any other count returns
                    // the whole-sheet range.
                    if (args.Count >= 2) return _runtime.GetCells(VbaValueHelper.ToInt(args[0]), VbaValueHelper.ToInt(args[1]));
                    return _runtime.GetAllCellsRange();
                case "EVALUATE":
                    return args.Count > 0 ? _runtime.EvaluateExcelFormula(VbaValueHelper.ToStr(args[0])) : null;
                case "CALCULATE":
                    // Recalculates the whole workbook; without a workbook it does nothing.
                    if (_runtime.Workbook != null)
                    {
                        FormulaEvaluator.RecalculateWorkbook(_runtime.Workbook);
                    }
                    return null;
                // Returns at once, with no delay.
                case "WAIT":
                    return null;
                default:
                    throw new VbaRuntimeException($"Unknown Application method: {name}");
            }
        }

        public object? GetDefaultValue() => "Microsoft Excel";
        public void SetDefaultValue(object? value) { }
    }

    /// <summary>
    /// WorksheetFunction オブジェクトのエミュレーション
    /// </summary>
    public sealed class VbaWorksheetFunction : IVbaObject
    {
        private readonly VbaRuntime _runtime;
        public VbaWorksheetFunction(VbaRuntime runtime) => _runtime = runtime;

        public object? GetMember(string name)
        {
             // Property-style access is treated as a call with no arguments.
             return InvokeMethod(name, new List<object?>());
        }

        public void SetMember(string name, object? value) { }

        public object? InvokeMethod(string name, List<object?> args)
        {
            // Without a loaded workbook, functions run against a new empty model instead of
            // failing.
            SpreadsheetWorkbookModel wb = _runtime.Workbook ?? new SpreadsheetWorkbookModel();

            SpreadsheetWorksheetModel activeSheet = wb.ActiveSheet;
            // The context is bound to the active sheet, while range arguments carry their own
            // sheet name.
            DaldeTix.Core.Excel.Formula.FormulaContext ctx = new DaldeTix.Core.Excel.Formula.FormulaContext(activeSheet, wb);
            
            // 参照セルの強制再計算モードを有効化
            ctx.ForceRecalcReferencedCells = true;

            System.Collections.Generic.List<DaldeTix.Core.Excel.Formula.FormulaValue> argValues = new System.Collections.Generic.List<DaldeTix.Core.Excel.Formula.FormulaValue>();
            foreach (object? arg in args)
            {
                argValues.Add(ConvertToFormulaValue(arg, activeSheet));
            }

            // The function is looked up in the registry by the member name used in VBA.
            DaldeTix.Core.Excel.Formula.FormulaValue result = DaldeTix.Core.Excel.Formula.FunctionRegistry.InvokeByName(name, argValues, ctx);

            return ConvertFromFormulaValue(result);
        }

        /// <summary>
        /// Missing maps to Omitted, a range to a reference (not its values), 1-D and 2-D arrays to
        /// array values, bool/int/long/double to native values, and everything else to text via
        /// ToStr.
        /// </summary>
        private static DaldeTix.Core.Excel.Formula.FormulaValue ConvertToFormulaValue(object? arg, SpreadsheetWorksheetModel activeSheet)
        {
            if (arg == null || arg is VbaMissingValue) return Excel.Formula.FormulaValue.Omitted;
            if (arg is VbaRange range)
            {
                // The reference carries the range's sheet name, so the function reads cells from
                // that sheet.
                DaldeTix.Core.Excel.Formula.FormulaRangeAddress rangeAddr = new DaldeTix.Core.Excel.Formula.FormulaRangeAddress(
                    range.Sheet.Name, null, range.StartRow, range.StartCol, range.EndRow, range.EndCol);
                return DaldeTix.Core.Excel.Formula.FormulaValue.FromRange(rangeAddr);
            }
            if (arg is VbaArray arr && arr.Rank == 1)
            {
                int lo = arr.GetLBound(1);
                int hi = arr.GetUBound(1);
                // A 1-D array becomes one row; bounds 0..2 give a 1x3 array with column i-lo.
                DaldeTix.Core.Excel.Formula.FormulaValue[,] vals = new DaldeTix.Core.Excel.Formula.FormulaValue[1, hi - lo + 1];
                for (int i = lo; i <= hi; i++)
                {
                    // Each element is turned to text and passed through ParseCellRaw, which sets
                    // its kind as for raw cell content.
                    vals[0, i - lo] = DaldeTix.Core.Excel.Formula.FormulaValue.ParseCellRaw(VbaValueHelper.ToStr(arr.GetValue(i)));
                }
                return DaldeTix.Core.Excel.Formula.FormulaValue.FromArray(vals);
            }
            if (arg is VbaArray arr2 && arr2.Rank == 2)
            {
                int r1 = arr2.GetLBound(1);
                int r2 = arr2.GetUBound(1);
                int c1 = arr2.GetLBound(2);
                int c2 = arr2.GetUBound(2);
                // Dimension 1 is rows and dimension 2 is columns, shifted so each lower bound maps
                // to 0. Bounds 1..2 by 1..3 give a 2x3 array.
                DaldeTix.Core.Excel.Formula.FormulaValue[,] vals = new DaldeTix.Core.Excel.Formula.FormulaValue[r2 - r1 + 1, c2 - c1 + 1];
                for (int i = r1; i <= r2; i++)
                {
                    for (int j = c1; j <= c2; j++)
                    {
                        vals[i - r1, j - c1] = DaldeTix.Core.Excel.Formula.FormulaValue.ParseCellRaw(VbaValueHelper.ToStr(arr2.GetValue(i, j)));
                    }
                }
                return DaldeTix.Core.Excel.Formula.FormulaValue.FromArray(vals);
            }
            // Types not matched here, such as decimal or float, take the text path at the end.
            if (arg is bool b) return DaldeTix.Core.Excel.Formula.FormulaValue.FromBool(b);
            if (arg is int i32) return DaldeTix.Core.Excel.Formula.FormulaValue.FromNumber(i32);
            if (arg is long l64) return DaldeTix.Core.Excel.Formula.FormulaValue.FromNumber(l64);
            if (arg is double d) return DaldeTix.Core.Excel.Formula.FormulaValue.FromNumber(d);

            return DaldeTix.Core.Excel.Formula.FormulaValue.FromText(VbaValueHelper.ToStr(arg));
        }

        private static object? ConvertFromFormulaValue(DaldeTix.Core.Excel.Formula.FormulaValue val)
        {
            // An error result is raised as a VbaRuntimeException naming the error kind, not
            // returned as a value.
            if (val.Kind == Excel.Formula.FormulaValueKind.Error)
            {
                throw new VbaRuntimeException($"WorksheetFunction.{val.ErrorKind} error");
            }

            if (val.Kind == Excel.Formula.FormulaValueKind.Number) return val.NumberValue;
            if (val.Kind == Excel.Formula.FormulaValueKind.Bool) return val.BoolValue;
            if (val.Kind == Excel.Formula.FormulaValueKind.Text) return val.TextValue;
            if (val.Kind == Excel.Formula.FormulaValueKind.Empty) return null;
            // An array result becomes a 2-D VbaArray with 1-based bounds; element [0,1] goes to
            // (1,2). Elements convert recursively, so an error inside the array also throws.
            if (val.Kind == Excel.Formula.FormulaValueKind.Array && val.ArrayValue != null)
            {
                int rows = val.ArrayValue.GetLength(0);
                int cols = val.ArrayValue.GetLength(1);
                VbaArray vbaArr = new VbaArray(new VbaArray.DimBound(1, rows), new VbaArray.DimBound(1, cols));
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        vbaArr.SetValue(ConvertFromFormulaValue(val.ArrayValue[r, c]), r + 1, c + 1);
                    }
                }
                return vbaArr;
            }
            // Any other kind falls back to its result string.
            return val.ToResultString();
        }

        public object? GetDefaultValue() => "WorksheetFunction";
        public void SetDefaultValue(object? value) { }
    }

    /// <summary>
    /// VBA Workbooks コレクションのエミュレーション
    /// </summary>
    public sealed class VbaWorkbookCollection : IVbaObject
    {
        private readonly VbaRuntime _runtime;
        private readonly SpreadsheetWorkbookModel _wb;

        public VbaWorkbookCollection(VbaRuntime runtime, SpreadsheetWorkbookModel wb)
        {
            _runtime = runtime;
            _wb = wb;
        }

        /// <summary>
        /// Exposes exactly one workbook: Count is 1 and Item returns it. Unknown names read as
        /// null.
        /// </summary>
        public object? GetMember(string name) => name.ToUpperInvariant() switch
        {
            "COUNT" => 1,
            "ITEM" => new VbaWorkbook(_runtime, _wb),
            _ => null,
        };

        public void SetMember(string name, object? value) { }

        /// <summary>
        /// Any method call returns the one workbook, whatever its name or arguments, so
        /// Workbooks(1) and Workbooks("x") both resolve to it.
        /// </summary>
        public object? InvokeMethod(string name, List<object?> args) => new VbaWorkbook(_runtime, _wb);

        public object? GetDefaultValue() => this;
        public void SetDefaultValue(object? value) { }
    }

    /// <summary>
    /// VBA Workbook オブジェクトのエミュレーション
    /// </summary>
    public sealed class VbaWorkbook : IVbaObject
    {
        private readonly VbaRuntime _runtime;
        public SpreadsheetWorkbookModel Workbook { get; }

        public VbaWorkbook(VbaRuntime runtime, SpreadsheetWorkbookModel wb)
        {
            _runtime = runtime;
            Workbook = wb;
        }

        public object? GetMember(string name)
        {
            switch (name.ToUpperInvariant())
            {
                // The name is a fixed string and is not read from the model.
                case "NAME":
                case "FULLNAME":
                    return "Book1.xlsx";
                case "SHEETS":
                case "WORKSHEETS":
                    return new VbaWorksheetCollection(_runtime, Workbook);
                case "ACTIVESHEET":
                    return new VbaWorksheet(_runtime, Workbook.ActiveSheet);
                default:
                    throw new VbaRuntimeException($"Unknown Workbook member: {name}");
            }
        }

        public void SetMember(string name, object? value) { }

        public object? InvokeMethod(string name, List<object?> args)
        {
            // Sheets(x) with an argument goes to the collection's Item; with none it returns the
            // collection. Other method names return null.
            if (name.Equals("Sheets", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Worksheets", StringComparison.OrdinalIgnoreCase))
            {
                VbaWorksheetCollection coll = new VbaWorksheetCollection(_runtime, Workbook);
                return args.Count > 0 ? coll.InvokeMethod("Item", args) : coll;
            }
            return null;
        }

        public object? GetDefaultValue() => "Book1.xlsx";
        public void SetDefaultValue(object? value) { }
    }

    /// <summary>
    /// VBA Worksheets コレクションのエミュレーション
    /// </summary>
    public sealed class VbaWorksheetCollection : IVbaObject, IEnumerable<object>, System.Collections.IEnumerable
    {
        private readonly VbaRuntime _runtime;
        private readonly SpreadsheetWorkbookModel _wb;

        public VbaWorksheetCollection(VbaRuntime runtime, SpreadsheetWorkbookModel wb)
        {
            _runtime = runtime;
            _wb = wb;
        }

        /// <summary>
        /// A string first matches a sheet name, ignoring case. If no sheet has that name, the
        /// string falls through to ToInt, so "2" selects the second sheet unless a sheet is named
        /// "2". Numbers are 1-based.
        /// </summary>
        public VbaWorksheet GetItem(object? indexOrName)
        {
            object? raw = VbaValueHelper.Unwrap(indexOrName);
            if (raw is string sheetName)
            {
                SpreadsheetWorksheetModel? ws = _wb.Worksheets.FirstOrDefault(
                    w => w.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
                if (ws != null) return new VbaWorksheet(_runtime, ws);
            }
            int idx = VbaValueHelper.ToInt(raw);
            if (idx >= 1 && idx <= _wb.Worksheets.Count)
            {
                return new VbaWorksheet(_runtime, _wb.Worksheets[idx - 1]);
            }
            throw new VbaRuntimeException($"Subscript out of range: sheet '{raw}'");
        }

        public object? GetMember(string name) => name.ToUpperInvariant() switch
        {
            "COUNT" => _wb.Worksheets.Count,
            _ => throw new VbaRuntimeException($"Unknown Worksheets member: {name}"),
        };

        public void SetMember(string name, object? value) { }

        public object? InvokeMethod(string name, List<object?> args)
        {
            switch (name.ToUpperInvariant())
            {
                case "ITEM":
                    return args.Count > 0 ? GetItem(args[0]) : null;
                case "ADD":
                    // Starts at Count+1 and steps up past taken names. With sheets Sheet1 and
                    // Sheet3, it tries Sheet3, finds it taken, and picks Sheet4.
                    int sheetNo = _wb.Worksheets.Count + 1;
                    while (_wb.Worksheets.Any(w => w.Name.Equals($"Sheet{sheetNo}", StringComparison.OrdinalIgnoreCase))) sheetNo++;
                    string sheetName = $"Sheet{sheetNo}";
                    SpreadsheetWorksheetModel newWs = new SpreadsheetWorksheetModel { Name = sheetName };
                    // The new sheet is always appended at the end, whatever arguments were passed,
                    // and becomes the active sheet.
                    _wb.Worksheets.Add(newWs);
                    _wb.ActiveSheetIndex = _wb.Worksheets.Count - 1;
                    return new VbaWorksheet(_runtime, newWs);
                default:
                    throw new VbaRuntimeException($"Unknown Worksheets method: {name}");
            }
        }

        public object? GetDefaultValue() => this;
        public void SetDefaultValue(object? value) { }

        /// <summary>
        /// Wraps each sheet in a new VbaWorksheet lazily, in workbook order.
        /// </summary>
        public IEnumerator<object> GetEnumerator() => _wb.Worksheets.Select(w => new VbaWorksheet(_runtime, w)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
