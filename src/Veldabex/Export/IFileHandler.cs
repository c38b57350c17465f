using System.Data;
using System.IO;
using System.Text;
using System.Web;

namespace Veldabex.Export
{
    /// <summary>
    /// A file of one export format, filled from a data set or table and sent to the browser.
    /// </summary>
    public interface IFileHandler
    {
        Encoding Encoding { get; set; }
        MemoryStream DataStream { get; }
        string ContentType { get; }
        string FileName { get; }
        Veldabex.BizObjects.BOReports.ResultFormat ResultFormat { get; set; }

        void LoadData(DataSet DataSource, MemoryStream outputStream);
        void LoadData(DataTable DataSource, MemoryStream outputStream);
        void RenderStreamToResponse(HttpContext context);
    }

    /// <summary>
    /// A file handler whose file can be stored in the database as an export file.
    /// </summary>
    public interface IUploadableFileHandler : IFileHandler
    {
        System.Guid GetFileID(System.Guid mandator_id, int user_id);
    }
}
