namespace DaldeTix.Core.Excel;

// 作業中
public sealed class XlsxService
{
    public SpreadsheetWorkbookModel LoadWorkbook(string path) => throw new NotImplementedException();
    public void SaveWorkbook(SpreadsheetWorkbookModel model, string path) => throw new NotImplementedException();
}
