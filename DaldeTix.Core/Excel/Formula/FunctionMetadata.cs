/*
 * Describes one formula function by name, category, syntax text and description.
 */
namespace DaldeTix.Core.Excel.Formula;

public sealed record FunctionMetadata(
    string Name,
    FunctionCategoryKind Category,
    string Syntax,
    string Description);
