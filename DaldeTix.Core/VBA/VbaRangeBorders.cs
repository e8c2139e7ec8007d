/*
 * Maps a range's Borders.LineStyle and Borders.Color onto the cell border model. Reads look only
 * at the range's first cell, while writes go through VbaRange.ForEachCell and set all four sides
 * of every cell to the same style or color.
 */
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.VBA;

public sealed class VbaRangeBorders : IVbaObject
{
    private const int LineStyleContinuous = 1;
    /// <summary>
    /// The only line-style value treated as no border; any other number written to LineStyle gives
    /// thin borders.
    /// </summary>
    private const int LineStyleNone = -4142;

    private readonly VbaRange _range;

    public VbaRangeBorders(VbaRange range) { _range = range; }

    public object? GetMember(string name)
    {
        if (!name.Equals("LineStyle", StringComparison.OrdinalIgnoreCase)) return null;
        var cell = _range.Sheet.GetCell(_range.StartRow, _range.StartCol);
        // Reports continuous when the first cell has any border side set, else none; borders on
        // the rest of the range are not looked at.
        return cell.Borders.HasAny ? LineStyleContinuous : LineStyleNone;
    }

    public void SetMember(string name, object? value)
    {
        if (name.Equals("LineStyle", StringComparison.OrdinalIgnoreCase))
        {
            var kind = VbaValueHelper.ToInt(value) == LineStyleNone
                ? CellBorderStyleKind.None : CellBorderStyleKind.Thin;
            _range.ForEachCell(c =>
            {
                c.Borders.Left.Style = kind;
                c.Borders.Right.Style = kind;
                c.Borders.Top.Style = kind;
                c.Borders.Bottom.Style = kind;
            });
        }
        else if (name.Equals("Color", StringComparison.OrdinalIgnoreCase))
        {
            // The color is converted once, and the same hex string is shared by every side of
            // every cell.
            var hex = VbaValueHelper.ColorRefToHex(VbaValueHelper.ToInt(value));
            _range.ForEachCell(c =>
            {
                c.Borders.Left.ColorHex = hex;
                c.Borders.Right.ColorHex = hex;
                c.Borders.Top.ColorHex = hex;
                c.Borders.Bottom.ColorHex = hex;
            });
        }
    }

    public object? InvokeMethod(string name, List<object?> args) => null;
    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }
}
