namespace DaldeTix.Core.Excel.Formula;

// =============================================================================
// 直接ツリーウォーキング評価用の数式 AST。
// パース結果の AST を "そのまま" 評価する。
// =============================================================================

/// <summary>数式 AST の基底クラス。</summary>
public abstract class FormulaExpr { }

/// <summary>数値・文字列・ブール・エラーリテラル</summary>
public sealed class FormulaLiteralExpr : FormulaExpr
{
    /// <summary>
    /// Defaults to Blank, so a literal created without a Value holds a blank value rather than
    /// null.
    /// </summary>
    public FormulaValue Value { get; init; } = FormulaValue.Blank;
}

/// <summary>{1,2;3,4} 配列定数</summary>
public sealed class FormulaArrayExpr : FormulaExpr
{
    /// <summary>
    /// Each inner list is one row, so {1,2;3,4} becomes two rows of two elements each. Nothing here
    /// checks that every row has the same length.
    /// </summary>
    public List<List<FormulaExpr>> Rows { get; init; } = new();
}

/// <summary>名前付き定義 (例: MyName)</summary>
public sealed class FormulaNameExpr : FormulaExpr
{
    public string Name { get; init; } = string.Empty;
}

/// <summary>セル参照 / 範囲参照 (例: A1, A1:B10, SheetA!C3)</summary>
public sealed class FormulaRefExpr : FormulaExpr
{
    public string? SheetName { get; init; }
    public string? EndSheetName { get; init; }
    public string StartRef { get; init; } = string.Empty;
    public string? EndRef { get; init; }
    public bool IsSpillRef { get; init; }
}

/// <summary>範囲演算子 (Left:Right)</summary>
public sealed class FormulaRangeOpExpr : FormulaExpr
{
    public FormulaExpr? Left { get; init; }
    public FormulaExpr? Right { get; init; }
}

/// <summary>単項演算子 -X, +X, X%</summary>
public sealed class FormulaUnaryExpr : FormulaExpr
{
    public FormulaExpr? Operand { get; init; }
    public string Operator { get; init; } = string.Empty;
    /// <summary>
    /// Tells the postfix form X% apart from the prefix forms -X and +X.
    /// </summary>
    public bool IsPostfix { get; init; }
}

/// <summary>二項演算子 X+Y, X>=Y, X&Y ほか</summary>
public sealed class FormulaBinaryExpr : FormulaExpr
{
    public FormulaExpr? Left { get; init; }
    public FormulaExpr? Right { get; init; }
    public string Operator { get; init; } = string.Empty;
}

/// <summary>関数呼び出し FUNC(a, b, c)</summary>
public sealed class FormulaCallExpr : FormulaExpr
{
    public string FunctionName { get; init; } = string.Empty;
    /// <summary>
    /// Starts empty rather than null, so a call with no arguments keeps an empty list.
    /// </summary>
    public List<FormulaExpr> Arguments { get; init; } = new();
}

/// <summary>
/// LAMBDA Invocation 用ノード。LAMBDA(a,b,a*b)(2,3) のように
/// Target が呼び出し可能式（Lambda値 or 変数）
/// </summary>
public sealed class FormulaInvokeExpr : FormulaExpr
{
    public FormulaExpr? Target { get; init; }
    public List<FormulaExpr> Arguments { get; init; } = new();
}
