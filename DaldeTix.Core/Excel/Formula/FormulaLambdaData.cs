/*
 * Holds a lambda's parameter names, its body expression, and the named values it captured.
 */
namespace DaldeTix.Core.Excel.Formula;

public sealed record FormulaLambdaData(
    List<string> Parameters,
    FormulaExpr Body,
    Dictionary<string, FormulaValue> CapturedScope);
