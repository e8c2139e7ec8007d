/*
 * Function signatures for formula builtins: eager functions receive already computed argument
 * values, lazy ones receive argument expressions and decide themselves what to evaluate.
 * Categories include several alias names sharing one value.
 */
using System.Numerics;

namespace DaldeTix.Core.Excel.Formula;

public delegate FormulaValue EagerFormulaFunc(List<FormulaValue> args, FormulaContext ctx);
public delegate FormulaValue LazyFormulaFunc(List<FormulaExpr> args, FormulaContext ctx);
public enum FunctionCategoryKind { LookupAndArray, LogicalAndLambda, MathAndTrig, Statistical, Text, DateAndTime, Financial, Database, Engineering, Information, Lookup = LookupAndArray, Logical = LogicalAndLambda, Math = MathAndTrig, Date = DateAndTime, MathTrig = MathAndTrig, DateTime = DateAndTime }
