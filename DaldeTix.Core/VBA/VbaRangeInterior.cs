/*
 * Maps a range's Interior.Color and Interior.ColorIndex onto the cells' background hex color.
 * Reads come from the first cell and writes go to every cell in the range.
 */
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.VBA;

public sealed class VbaRangeInterior : IVbaObject
{
    private readonly VbaRange _range;

    public VbaRangeInterior(VbaRange range) { _range = range; }

    public object? GetMember(string name)
    {
        var cell = _range.Sheet.GetCell(_range.StartRow, _range.StartCol);
        // An empty background is passed to HexToColorRef as is, with no black default as in the
        // font getter.
        return name.ToUpperInvariant() == "COLOR"
            ? VbaValueHelper.HexToColorRef(cell.BackgroundColorHex)
            : null;
    }

    public void SetMember(string name, object? value)
    {
        switch (name.ToUpperInvariant())
        {
            case "COLOR":
                var hex = VbaValueHelper.ColorRefToHex(VbaValueHelper.ToInt(value));
                _range.ForEachCell(c => c.BackgroundColorHex = hex);
                break;
            case "COLORINDEX":
                var idx = VbaValueHelper.ToInt(value);
                // A negative index stores an empty string, clearing the fill; 0 or above goes
                // through the index table.
                var hex2 = idx < 0 ? string.Empty : VbaValueHelper.ColorIndexToHex(idx);
                _range.ForEachCell(c => c.BackgroundColorHex = hex2);
                break;
        }
    }

    public object? InvokeMethod(string name, List<object?> args) => null;
    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }
}
