namespace DaldeTix.Core.Excel;

// 作業中
public sealed class CsvService
{
    public SpreadsheetWorkbookModel LoadWorkbook(string path, char separator) => throw new NotImplementedException();
    public void SaveWorkbook(SpreadsheetWorkbookModel model, string path, char separator) => throw new NotImplementedException();
}
