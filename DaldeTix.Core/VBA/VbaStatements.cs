/*
 * Defines statement and declaration nodes for the same tree, again as data-only classes. Most
 * derive from VbaNode, while the Case condition variants, the Select arm and VbaArgExpr are plain
 * classes held as parts of other nodes. Bodies are List<VbaNode>, so statements nest inside If,
 * loop, With and Select nodes, and expressions attach through VbaExpr properties. GoTo, On Error,
 * Resume and labels carry names as strings rather than references to other nodes, so matching them
 * is up to the code that consumes the tree.
 */
namespace DaldeTix.Core.VBA;

using System.Collections.Generic;

/// <summary>ConstやPublic Const など。</summary>
public sealed class VbaConstStmt : VbaNode
{
    public VbaAccessKind Access { get; set; }
    /// <summary>
    /// A list, so one statement can declare several constants that share a single Access value.
    /// </summary>
    public List<VbaConstItem> Items { get; set; } = new List<VbaConstItem>();
}

/// <summary>Enum定義。</summary>
public sealed class VbaEnumDecl : VbaNode
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// An ordered list of pairs keeps declaration order, and nothing here rejects duplicate member
    /// names.
    /// </summary>
    public List<(string MemberName, VbaExpr InitValue)> Members { get; set; } = new List<(string MemberName, VbaExpr InitValue)>();
}

/// <summary>Type定義。</summary>
public sealed class VbaTypeDecl : VbaNode
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Field types are kept as name strings and are not resolved to declarations.
    /// </summary>
    public List<(string FieldName, string TypeName)> Fields { get; set; } = new List<(string FieldName, string TypeName)>();
}

/// <summary>代入文。</summary>
public sealed class VbaAssignStmt : VbaNode
{
    public bool IsSet { get; set; }
    /// <summary>
    /// A VbaExpr rather than a name, so member or indexed targets can be represented.
    /// </summary>
    public VbaExpr Target { get; set; } = null!;
    public VbaExpr Value { get; set; } = null!;
}

/// <summary>If文。</summary>
public sealed class VbaIfStmt : VbaNode
{
    public VbaExpr Condition { get; set; } = null!;
    public List<VbaNode> ThenBody { get; set; } = new List<VbaNode>();
    /// <summary>
    /// Ordered condition/body pairs, so their order in the list is the order they appear in the
    /// node.
    /// </summary>
    public List<(VbaExpr Condition, List<VbaNode> Body)> ElseIfs { get; set; } = new List<(VbaExpr Condition, List<VbaNode> Body)>();
    /// <summary>
    /// Starts as an empty list, so a missing Else and an empty one look the same, unlike
    /// VbaSelectStmt.CaseElseBody.
    /// </summary>
    public List<VbaNode> ElseBody { get; set; } = new List<VbaNode>();
}

/// <summary>For文。</summary>
public sealed class VbaForStmt : VbaNode
{
    public string VarName { get; set; } = string.Empty;
    public VbaExpr StartExpr { get; set; } = null!;
    public VbaExpr EndExpr { get; set; } = null!;
    /// <summary>
    /// Nullable, unlike StartExpr and EndExpr, so a node may have no step expression and consumers
    /// must handle null.
    /// </summary>
    public VbaExpr? StepExpr { get; set; }
    public List<VbaNode> Body { get; set; } = new List<VbaNode>();
}

/// <summary>For Each文。</summary>
public sealed class VbaForEachStmt : VbaNode
{
    public string VarName { get; set; } = string.Empty;
    public VbaExpr Collection { get; set; } = null!;
    public List<VbaNode> Body { get; set; } = new List<VbaNode>();
}

/// <summary>Do...Loop文。</summary>
public sealed class VbaDoLoopStmt : VbaNode
{
    /// <summary>
    /// Both conditions are nullable and independent, so a node may carry neither, one or both;
    /// nothing here enforces exclusivity.
    /// </summary>
    public VbaExpr? WhileCondition { get; set; }
    public VbaExpr? UntilCondition { get; set; }
    public List<VbaNode> Body { get; set; } = new List<VbaNode>();
    /// <summary>
    /// Defaults to true, so a node built without setting it reports this flag as set.
    /// </summary>
    public bool IsDoWhile { get; set; } = true;
}

/// <summary>With文。</summary>
public sealed class VbaWithStmt : VbaNode
{
    public VbaExpr Target { get; set; } = null!;
    /// <summary>
    /// The body may contain VbaWithMemberExpr or VbaWithBangExpr nodes, which have no object of
    /// their own and depend on this Target.
    /// </summary>
    public List<VbaNode> Body { get; set; } = new List<VbaNode>();
}

/// <summary>
/// Case文の条件基底。Case値 / 範囲 / Is比較 のいずれかのバリアントを持つ。
/// </summary>
public abstract class VbaCaseCondition
{
}

/// <summary>Case 値1, 値2 形式。</summary>
public sealed class VbaCaseValueCondition : VbaCaseCondition
{
    public VbaExpr Value { get; set; } = null!;
}

/// <summary>Case a To b 形式。</summary>
public sealed class VbaCaseRangeCondition : VbaCaseCondition
{
    public VbaExpr Low { get; set; } = null!;
    public VbaExpr High { get; set; } = null!;
}

/// <summary>Case Is > 5 形式。</summary>
public sealed class VbaCaseIsCondition : VbaCaseCondition
{
    /// <summary>
    /// Defaults to "=", so a condition built without an operator compares for equality by that
    /// value.
    /// </summary>
    public string Operator { get; set; } = "=";
    public VbaExpr Value { get; set; } = null!;
}

/// <summary>SelectCase各アーム。</summary>
public sealed class VbaSelectCaseArm
{
    /// <summary>
    /// One arm can hold several conditions, and they may mix the value, range and Is variants.
    /// </summary>
    public List<VbaCaseCondition> Conditions { get; set; } = new List<VbaCaseCondition>();
    public List<VbaNode> Body { get; set; } = new List<VbaNode>();
}

/// <summary>Select Case文。</summary>
public sealed class VbaSelectStmt : VbaNode
{
    public VbaExpr TestExpr { get; set; } = null!;
    public List<VbaSelectCaseArm> Cases { get; set; } = new List<VbaSelectCaseArm>();
    /// <summary>
    /// Nullable, so null (no Case Else) can be told apart from an empty Case Else body.
    /// </summary>
    public List<VbaNode>? CaseElseBody { get; set; }
}

/// <summary>Exit Sub / Exit Function / Exit For / Exit Do。</summary>
public sealed class VbaExitStmt : VbaNode
{
    public VbaExitKind Kind { get; set; }
}

/// <summary>On Error文。</summary>
public sealed class VbaOnErrorStmt : VbaNode
{
    public VbaErrorHandlerKind Kind { get; set; }
    /// <summary>
    /// Defaults to empty, so a node whose Kind needs no label can leave it unset.
    /// </summary>
    public string TargetLabel { get; set; } = string.Empty;
}

/// <summary>GoTo文。</summary>
public sealed class VbaGoToStmt : VbaNode
{
    public string Label { get; set; } = string.Empty;
}

/// <summary>Resume文。</summary>
public sealed class VbaResumeStmt : VbaNode
{
    public VbaResumeKind Kind { get; set; }
    public string TargetLabel { get; set; } = string.Empty;
}

/// <summary>Label:。</summary>
public sealed class VbaLabelStmt : VbaNode
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>Endステートメント。</summary>
public sealed class VbaEndStmt : VbaNode
{
}

/// <summary>
/// 引数式 1要素。名前付き引数 "引数名:=値" の場合は NamedParam に引数名、Value に値式を持つ。
/// </summary>
public sealed class VbaArgExpr
{
    /// <summary>名前付き引数の場合の引数名。それ以外は null。</summary>
    public string? NamedParam { get; set; }

    /// <summary>引数値の式。</summary>
    public VbaExpr Value { get; set; } = null!;
}

/// <summary>プロシージャ呼び出し文。</summary>
public sealed class VbaCallStmt : VbaNode
{
    public string Name { get; set; } = string.Empty;
    public List<VbaExpr> Arguments { get; set; } = new List<VbaExpr>();
    /// <summary>
    /// Mirrors VbaCallExpr's split of positional and named arguments.
    /// </summary>
    public List<VbaArgExpr> NamedArgs { get; set; } = new List<VbaArgExpr>();
    /// <summary>修飾呼び出し（Me.Foo 等）のターゲット式。null は単純名呼び出し。</summary>
    public VbaExpr? TargetExpr { get; set; }
}

/// <summary>式をそのまま文として置いた形（例: obj.Method）。</summary>
public sealed class VbaExprStmt : VbaNode
{
    /// <summary>
    /// Wraps a single expression used as a statement.
    /// </summary>
    public VbaExpr Expr { get; set; } = null!;
}
