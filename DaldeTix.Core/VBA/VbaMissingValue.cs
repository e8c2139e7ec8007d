/*
 * Private constructor makes Instance the single sentinel, compared by reference.
 */
namespace DaldeTix.Core.VBA;

/// <summary>
/// 省略された引数を表す値
/// </summary>
public sealed class VbaMissingValue
{
    public static readonly VbaMissingValue Instance = new();

    private VbaMissingValue()
    {
    }
}
