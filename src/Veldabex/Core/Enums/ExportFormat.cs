namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Export formats a mandator can choose; the copy of Veldabex.Export.Helper.ExportFormat that
    /// BizObjects can use.
    /// </summary>
    public enum ExportFormat
    {
        Excel = 0,
        Csv = 1,
        Pdf = 2,
        Xml = 3,
        ExcelPdf = 4
    }
}
