/*
 * Lets scripts read and write the font attributes of a VbaRange. Getters report the range's first
 * cell only. Setters convert the value with VbaValueHelper and apply it to every cell through
 * ForEachCell. Colors cross between the script's numeric color values and the hex strings stored
 * on cells.
 */
using DaldeTix.Core.Excel;

namespace DaldeTix.Core.VBA;

public sealed class VbaRangeFont : IVbaObject
{
    private readonly VbaRange _range;

    public VbaRangeFont(VbaRange range)
    {
        _range = range;
    }

    public object? GetMember(string name)
    {
        // An empty text color reads as black ("000000"), while the setter always stores the
        // converted hex; unknown names give null and a read never changes the cell.
        var cell = _range.Sheet.GetCell(_range.StartRow, _range.StartCol);
        return name.ToUpperInvariant() switch
        {
            "BOLD" => cell.IsBold,
            "ITALIC" => cell.IsItalic,
            "UNDERLINE" => cell.IsUnderline,
            "STRIKETHROUGH" => cell.IsStrikeThrough,
            "SIZE" => cell.FontSizePt,
            "NAME" => cell.FontFamily,
            "COLOR" => VbaValueHelper.HexToColorRef(
                string.IsNullOrEmpty(cell.TextColorHex) ? "000000" : cell.TextColorHex),
            _ => null,
        };
    }

    public void SetMember(string name, object? value)
    {
        switch (name.ToUpperInvariant())
        {
            case "BOLD":
                _range.ForEachCell(c => c.IsBold = VbaValueHelper.ToBool(value));
                break;
            case "ITALIC":
                _range.ForEachCell(c => c.IsItalic = VbaValueHelper.ToBool(value));
                break;
            case "UNDERLINE":
                _range.ForEachCell(c => c.IsUnderline = VbaValueHelper.ToBool(value));
                break;
            case "STRIKETHROUGH":
                _range.ForEachCell(c => c.IsStrikeThrough = VbaValueHelper.ToBool(value));
                break;
            case "SIZE":
                // Sizes below 6 points are raised to 6: a value of 4 stores 6.0, and a value of 12
                // stores 12.0.
                _range.ForEachCell(c => c.FontSizePt = Math.Max(6.0, VbaValueHelper.ToDouble(value)));
                break;
            case "NAME":
                _range.ForEachCell(c => c.FontFamily = VbaValueHelper.ToStr(value));
                break;
            case "COLOR":
                // The conversion runs once before the loop, so every cell gets the same hex
                // string.
                var hex = VbaValueHelper.ColorRefToHex(VbaValueHelper.ToInt(value));
                _range.ForEachCell(c => c.TextColorHex = hex);
                break;
            // ColorIndex can only be written: it sets the same TextColorHex that Color reads,
            // going through the index-to-hex table.
            case "COLORINDEX":
                var hex2 = VbaValueHelper.ColorIndexToHex(VbaValueHelper.ToInt(value));
                _range.ForEachCell(c => c.TextColorHex = hex2);
                break;
        }
    }

    public object? InvokeMethod(string name, List<object?> args) => null;
    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }
}
