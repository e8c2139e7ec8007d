namespace DaldeTix.Core.Excel;

// 作業中: 数値書式の実装はこのファイルに入る
public static class CellFormatter
{
    public static string FormatValue(string value, string numberFormat) => value;
}
