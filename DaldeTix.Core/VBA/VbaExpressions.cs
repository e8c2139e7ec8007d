/*
 * Defines the expression nodes of a syntax tree as data-only classes with settable properties and
 * no behaviour. Every class here derives from VbaExpr, itself a VbaNode. Binary, unary, member and
 * index nodes hold child VbaExpr references, so expressions nest into a tree of any depth.
 */
namespace DaldeTix.Core.VBA;

using System;
using System.Collections.Generic;

/// <summary>式ノードの基底。</summary>
public abstract class VbaExpr : VbaNode
{
}

/// <summary>リテラル値式。</summary>
public sealed class VbaLiteralExpr : VbaExpr
{
    /// <summary>
    /// Typed as object? so a literal can carry any boxed value or null; nothing here limits which
    /// types appear.
    /// </summary>
    public object? Value { get; set; }
}

/// <summary>識別子参照式。</summary>
public sealed class VbaIdentExpr : VbaExpr
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>With-scoped メンバ参照（先頭ドット .Prop）。</summary>
public sealed class VbaWithMemberExpr : VbaExpr
{
    public string MemberName { get; set; } = string.Empty;
}

/// <summary>With-scoped bang参照（先頭 !token）。</summary>
public sealed class VbaWithBangExpr : VbaExpr
{
    public string MemberName { get; set; } = string.Empty;
}

/// <summary>New生成式。</summary>
public sealed class VbaNewExpr : VbaExpr
{
    public string TypeName { get; set; } = string.Empty;
}

/// <summary>Evaluate式。</summary>
public sealed class VbaEvaluateExpr : VbaExpr
{
    public string Expression { get; set; } = string.Empty;
}

/// <summary>二項演算式。</summary>
public sealed class VbaBinaryExpr : VbaExpr
{
    /// <summary>
    /// Marked null! so it is non-nullable but unset until assigned; reading it from a freshly built
    /// node yields null.
    /// </summary>
    public VbaExpr Left { get; set; } = null!;
    public VbaExpr Right { get; set; } = null!;
    /// <summary>
    /// The operator is free text rather than an enum, so any string is accepted and it starts
    /// empty.
    /// </summary>
    public string Operator { get; set; } = string.Empty;
}

/// <summary>単項演算式。</summary>
public sealed class VbaUnaryExpr : VbaExpr
{
    public VbaExpr Operand { get; set; } = null!;
    public string Operator { get; set; } = string.Empty;
}

/// <summary>プロシージャ呼び出し式。</summary>
public sealed class VbaCallExpr : VbaExpr
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Positional arguments are plain VbaExpr entries, while NamedArgs holds VbaArgExpr items;
    /// nothing here keeps the two lists in step.
    /// </summary>
    public List<VbaExpr> Arguments { get; set; } = new List<VbaExpr>();
    public List<VbaArgExpr> NamedArgs { get; set; } = new List<VbaArgExpr>();
}

/// <summary>メンバアクセス式。</summary>
public sealed class VbaMemberExpr : VbaExpr
{
    /// <summary>
    /// The receiver may itself be a VbaMemberExpr or VbaIndexExpr, which lets chained access nest.
    /// </summary>
    public VbaExpr Object { get; set; } = null!;
    public string MemberName { get; set; } = string.Empty;
}

/// <summary>インデックスアクセス式。</summary>
public sealed class VbaIndexExpr : VbaExpr
{
    public VbaExpr Object { get; set; } = null!;
    /// <summary>
    /// Same split as VbaCallExpr: positional indices here, VbaArgExpr entries in NamedArgs.
    /// </summary>
    public List<VbaExpr> Indices { get; set; } = new List<VbaExpr>();
    public List<VbaArgExpr> NamedArgs { get; set; } = new List<VbaArgExpr>();
}
