namespace Veldabex.BizObjects
{
    /// <summary>A file format in which a report's result may be downloaded.</summary>
    public enum ReportResultFormat
    {
        EXCEL = 0,
        CSV = 1,
        PDF = 2,
        XML = 3,
        EXCEL_PDF = 4
    }
}
