/*
 * Holds the export enums, a parser from string to ExportFormat, and a routine that streams a
 * handler's prepared data to the browser as a download and then ends the request.
 */
using System;
using System.Text;

namespace Veldabex.Export
{
    public class Helper
    {
        public enum ContentDisposition { inline, attachment }

        #region "definitions"

        /// <summary>
        /// Enum for export format
        /// </summary>
        [Obsolete("Because of circular reference issues between Export and BizObjects this enum is copied to Veldabex.Core.Enums.ExportFormat.  Please use that instead, this one will eventually be removed.")]
        public enum ExportFormat
        {
            EXCEL,
            CSV,
            PDF,
            XML,
            EXCEL_PDF
        }

        #endregion

		public static ExportFormat ParseExportFormat(string exportFormat)
		{
			// Enum.IsDefined with a string matches declared names exactly and case-sensitively, so
			// "pdf" or a numeric string like "2" is rejected here instead of being parsed.
			if (!Enum.IsDefined(typeof(ExportFormat), exportFormat))
				throw new ArgumentOutOfRangeException(String.Format("{0} is not a valid ExportFormat name", exportFormat));
			return (ExportFormat)Enum.Parse(typeof(ExportFormat), exportFormat);

		}

        public static void RenderStreamToResponse(System.Web.HttpContext context, System.Web.UI.Page page, IFileHandler f) {
            // Clearing first discards any page output and headers already buffered, so only the
            // file bytes and the headers below reach the client.
            context.Response.Clear();
            context.Response.ClearContent();
            context.Response.ClearHeaders();

            // clear response cookies
            context.Response.Cookies.Clear();

            // set caching
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Private);
            context.Response.CacheControl = "private";
            context.Response.ContentEncoding = f.Encoding;
            // The handler's DataStream must already hold the finished file, because its length is
            // sent as Content-Length and as size before the bytes are written.
            context.Response.AppendHeader("Content-Length", f.DataStream.Length.ToString());
            context.Response.AppendHeader("Pragma", "cache");
            context.Response.AppendHeader("Expires", "60");
            context.Response.ContentType = f.ContentType;

            context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + f.FileName + "\"; size=" + f.DataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");

            // Write file to browser
            f.DataStream.WriteTo(page.Response.OutputStream);
            context.Response.Buffer = false;
            context.Response.Flush();
            // Response.End stops the rest of the page from running by aborting the request thread,
            // so nothing after this call executes.
            context.Response.End();             
        }
    }
}
