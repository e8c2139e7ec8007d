/*
 * Plain data nodes for a syntax tree of a parsed VBA module. A VbaProgram holds the top-level
 * declarations, procedure nodes hold their parameter lists and bodies as further nodes, and Dim,
 * ReDim and constant nodes hold per-name items with optional array bounds. The nodes have settable
 * properties and no behavior, so whatever builds or walks the tree fills and reads them directly.
 */
using System.Collections.Generic;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.VBA;

/// <summary>Base class for all VBA AST nodes.</summary>
public abstract class VbaNode
{
    /// <summary>
    /// Source line the node came from; every node has one, while the item and bound helper classes
    /// below are not nodes and carry none.
    /// </summary>
    public int Line { get; set; }
}

/// <summary>Represents a parsed VBA module.</summary>
public sealed class VbaProgram : VbaNode
{
    public bool OptionExplicit { get; set; }
    public int OptionBase { get; set; } = 0;

    public List<VbaNode> Declarations { get; set; } = new();
}

public sealed class VbaParamDecl : VbaNode
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Variant, the VBA type of a parameter declared without an As clause.
    /// </summary>
    public string TypeName { get; set; } = "Variant";
    public VbaParamPassKind PassKind { get; set; }
    public bool IsOptional { get; set; }
    public bool IsParamArray { get; set; }
    public VbaExpr? DefaultValue { get; set; }
}

public sealed class VbaSubDecl : VbaNode
{
    public VbaAccessKind Access { get; set; } = VbaAccessKind.Public;
    public string Name { get; set; } = string.Empty;
    public List<VbaParamDecl> Parameters { get; set; } = new();
    public List<VbaNode> Body { get; set; } = new();
}

public sealed class VbaFuncDecl : VbaNode
{
    public VbaAccessKind Access { get; set; } = VbaAccessKind.Public;
    public string Name { get; set; } = string.Empty;
    public string ReturnType { get; set; } = "Variant";
    public List<VbaParamDecl> Parameters { get; set; } = new();
    public List<VbaNode> Body { get; set; } = new();
}

public sealed class VbaPropertyDecl : VbaNode
{
    public VbaPropertyKind PropKind { get; set; }
    public VbaAccessKind Access { get; set; } = VbaAccessKind.Public;
    public string Name { get; set; } = string.Empty;
    public string ReturnType { get; set; } = "Variant";
    public List<VbaParamDecl> Parameters { get; set; } = new();
    public List<VbaNode> Body { get; set; } = new();
}

public sealed class VbaArrayDimBound
{
    /// <summary>
    /// Null when the declaration gives no lower bound; Upper is non-nullable and must be assigned
    /// by whoever builds the bound.
    /// </summary>
    public VbaExpr? Lower { get; set; }
    public VbaExpr Upper { get; set; } = null!;
}

public sealed class VbaVarDeclItem
{
    public string VarName { get; set; } = string.Empty;
    public string TypeName { get; set; } = "Variant";
    public List<VbaArrayDimBound> Bounds { get; set; } = new();
    public bool IsArray { get; set; }
    public bool IsNew { get; set; }
}

public sealed class VbaDimStmt : VbaNode
{
    public VbaAccessKind Access { get; set; }
    public string VarName { get; set; } = string.Empty;
    public string TypeName { get; set; } = "Variant";
    public List<VbaVarDeclItem> Variables { get; set; } = new();
}

public sealed class VbaReDimStmt : VbaNode
{
    public bool Preserve { get; set; }
    public List<VbaVarDeclItem> Variables { get; set; } = new();
}

public sealed class VbaConstItem
{
    public string Name { get; set; } = string.Empty;
    public string TypeName { get; set; } = "Variant";
    /// <summary>
    /// The null! initializer only silences the nullable warning, so the value must be assigned
    /// before the item is read.
    /// </summary>
    public VbaExpr Value { get; set; } = null!;
}
