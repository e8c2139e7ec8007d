/*
 * Routes workbook loading and saving to a format handler chosen by the file's lowercase extension.
 * CSV and TSV share one service that differs only in delimiter, and any other or missing extension
 * goes to the XLSX service. Load returns a fresh workbook model when the file does not exist, and
 * Save does nothing when the path is blank.
 */
using System.IO;

namespace DaldeTix.Core.Excel;

/// <summary>
/// 表計算ブックの自動読み込み・保存ルーティング。
/// 拡張子に基づいて、高度な XLSX / XLS / WK1 (Lotus 123) / CSV / TSV フィルターを呼び出します。
/// </summary>
public static class WorkbookIO
{
    public static SpreadsheetWorkbookModel Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return new SpreadsheetWorkbookModel();
        }

        // Lowercasing lets ".XLS" and ".xls" match the same arm.
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".xls" => new XlsBinaryService().LoadWorkbook(filePath),
            ".wk1" or ".wk3" or ".wk4" or ".wks" or ".123" => new Lotus123Filter().LoadWorkbook(filePath),
            ".csv" => new CsvService().LoadWorkbook(filePath, ','),
            ".tsv" => new CsvService().LoadWorkbook(filePath, '\t'),
            _ => new XlsxService().LoadWorkbook(filePath),
        };
    }

    public static void Save(SpreadsheetWorkbookModel model, string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        switch (ext)
        {
            case ".xls":
                new XlsBinaryService().SaveWorkbook(model, filePath);
                break;
            case ".wk1":
            case ".wk3":
            case ".wk4":
            case ".wks":
            case ".123":
                // All five Lotus extensions are written through SaveWk1, while loading them goes
                // through LoadWorkbook.
                new Lotus123Filter().SaveWk1(model, filePath);
                break;
            case ".csv":
                new CsvService().SaveWorkbook(model, filePath, ',');
                break;
            case ".tsv":
                new CsvService().SaveWorkbook(model, filePath, '\t');
                break;
            default:
                new XlsxService().SaveWorkbook(model, filePath);
                break;
        }
    }
}
