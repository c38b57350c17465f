/*
 * Builds an Excel workbook from report data with a FlexCel XlsFile and sends it in the page's
 * response. WriteDataTables and the two-argument WriteDataTable fill the workbook, one sheet per
 * table, and then save it as xlsx into a new _xlsStream. RenderStreamToResponse copies that stream
 * to the response. RenderControlToExcel takes a separate path that sends a control's rendered HTML
 * as an .xls attachment, and OpenFilestreamPopup only builds a download URL for a report.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Collections.Generic;
using log4net;
using FlexCel.XlsAdapter;
using FlexCel.Core;
using System.Data;
using System.Web.UI.HtmlControls;
using Veldabex.BizObjects;
using Veldabex.ConfigurationSections;


namespace Veldabex.Export
{
    [Serializable]
    public class ExcelExporter
    {

        #region LOG4NET LOG
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ExcelExporter));
        #endregion

        private HttpContext _context;
        private Page _page;
        private FileInfo _file;

        private StreamWriter _writer;

        private XlsFile _xlsFile;
        /// <summary>
        /// Holds the saved workbook. Each save replaces it with a new stream, so a reference taken
        /// earlier still points to the older content.
        /// </summary>
        public MemoryStream _xlsStream;

        #region Ctor
        public ExcelExporter(HttpContext context, Page page)
        {
            this._context = context;
            this._page = page;
            this._xlsFile = new XlsFile();
        }
        #endregion

        public StreamWriter Writer
        {
            get
            {
                // Created only once. Later saves replace _xlsStream, but the writer keeps pointing
                // at the stream it was built on.
                if (_writer == null)
                {

                    // The writer writes into the buffer that RenderStreamToResponse sends.
                    if (_xlsStream == null) _xlsStream = new MemoryStream();
                    string encodingName = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
                    _writer = new StreamWriter(_xlsStream, System.Text.Encoding.GetEncoding(encodingName));
                }
                return _writer;
            }
        }

        public void WriteDataTables(DataSet tablesDataSet, int exportColumnNamesPosition)
        {
            List<DataTable> tables = new List<DataTable>();
            // A null or empty DataSet returns before NewFile, leaving the workbook and _xlsStream
            // as they were.
            if (tablesDataSet == null || tablesDataSet.Tables.Count < 1) return;
            foreach (DataTable dt in tablesDataSet.Tables)
            {
                tables.Add(dt);
            }
            this.WriteDataTables(tables, exportColumnNamesPosition);
        }

        public void WriteDataTables(List<DataTable> dataTables, int exportColumnNamesPosition)
        {
            int currentSheet = 1;
            // NewFile creates one sheet per table, and the loop numbers sheets from 1 to match,
            // naming them Sheet1, Sheet2 and so on.
            this._xlsFile.NewFile(dataTables.Count);
            this._xlsFile.ActiveFileName = "MDA";
            foreach (DataTable dt in dataTables)
            {
                // Only the first sheet gets the caller's header position; every later sheet gets
                // its header on row 1.
                this.WriteDataTable(dt, currentSheet == 1 ? exportColumnNamesPosition : 0, currentSheet);
                currentSheet++;
            }
            // Saving into a fresh stream keeps any earlier output out of the file.
            _xlsStream = new MemoryStream();
            this._xlsFile.Save(_xlsStream, TFileFormats.Xlsx);
        }


        /// <summary>
        /// Writes one table into an existing sheet of the current workbook without saving it, so
        /// the caller must already have created that sheet with NewFile.
        /// </summary>
        internal void WriteDataTable(DataTable dataTable, int exportColumnNamesPosition, int ActiveSheet)
        {
            int currentRowIndex = 0;
            this._xlsFile.ActiveSheet = ActiveSheet;
            this._xlsFile.SheetName = string.Format("Sheet{0}", ActiveSheet.ToString());

            try
            {

                // Captions go to row 1 only when the position is 0. Any other value leaves row 1
                // empty, because data always starts at row 2; for example, position 3 gives no
                // header at all.
                if (exportColumnNamesPosition == currentRowIndex)
                {
                    int curCol = 0;
                    foreach (DataColumn column in dataTable.Columns)
                    {
                        string columnCaption = column.Caption == string.Empty ? column.ColumnName : column.Caption;
                        // FlexCel rows and columns are 1-based, so column index 0 lands in column
                        // 1.
                        this._xlsFile.SetCellValue(1, curCol + 1, columnCaption);
                        curCol++;
                    }
                }

                int curLine = 2;
                foreach (DataRow dr in dataTable.Rows)
                {
                    int curIndex = 0;
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        SetTypedField(this._xlsFile, curLine, curIndex + 1, dr, dc.ColumnName);
                        curIndex++;
                    }
                    curLine++;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the sheet keeps the rows written before
                // the failure and the remaining sheets are still written.
                log.Error("Exception in writing data-table ", ex);
            }
        }

        public void WriteDataTable(DataTable dataTable, int exportColumnNamesPosition)
        {
            // Starts a new one-sheet workbook, dropping any earlier sheets. The workbook is saved
            // even when writing failed.
            this._xlsFile.NewFile(1);
            this._xlsFile.ActiveFileName = "MDA";

            int currentRowIndex = 0;
            this._xlsFile.ActiveSheet = 1;
            this._xlsFile.SheetName = string.Format("Sheet1");

            try
            {
                
                if (exportColumnNamesPosition == currentRowIndex)
                {
                    int curCol = 0;
                    foreach (DataColumn column in dataTable.Columns)
                    {
                        string columnCaption = column.Caption == string.Empty ? column.ColumnName : column.Caption;
                        this._xlsFile.SetCellValue(1, curCol+1, columnCaption);
                        curCol++;
                    }
                }

                int curLine = 2;
                foreach (DataRow dr in dataTable.Rows)
                {
                    int curIndex = 0;
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        SetTypedField(this._xlsFile, curLine, curIndex+1, dr, dc.ColumnName);
                        curIndex++;
                    }
                    curLine++;
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception in writing data-table ", ex);
            }
            _xlsStream = new MemoryStream();
            this._xlsFile.Save(_xlsStream, TFileFormats.Xlsx);
            
            
        }

        public void RenderStreamToResponse()
        {
            // _xlsStream must already hold a saved workbook from one of the write calls. The file
            // is sent inline under a fixed name, and Response.End stops the request.
            if (_page == null)
            {
                log.Error("Unable to write to response. No Page object specified");
                throw new Exception("Unable to write to response. No Page object specified");
            }
            _page.Response.Clear();
            _page.Response.AddHeader("content-disposition", "inline;filename=FileName.xlsx");
            _page.Response.Charset = "";
            _page.Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            _xlsStream.WriteTo(_page.Response.OutputStream);
            _page.Response.Flush();
            _page.Response.End();
        }

        public void RenderControlToExcel(Control ctrl)
        {
            _page.Response.Clear();
            // The rendered HTML markup is sent as an .xls file, which Excel opens as a sheet.
            _page.Response.AddHeader("content-disposition", "attachment;filename=FileName.xls");
            _page.Response.Charset = "";
            _page.Response.ContentType = "application/vnd.ms-excel";
            StringWriter stringWriter = new StringWriter();
            HtmlTextWriter htmlTextWriter = new HtmlTextWriter(stringWriter);
            // Rendering into a StringWriter captures the control's markup separately from the page
            // output, which was cleared above.
            ctrl.RenderControl(htmlTextWriter);
            _page.Response.Write(stringWriter.ToString());
            _page.Response.End();
        }


        public string OpenFilestreamPopup(string fileName, Helper.ExportFormat format, Guid ReportId, IList<ReportParameter> Parameters)
        {
            string paramsString ="";
            if (Parameters == null)
            {
                // When Parameters is null, the parameters are loaded from the report identified by
                // ReportId.
                Parameters = ReportParameter.GetParameters(BOReports.SelectReport(ReportId));
            }

            foreach (ReportParameter param in Parameters)
            {
                // Builds a name=value; list; the values are URL-encoded so that they cannot end the query.
                paramsString += string.Format("{0}={1};", param.QueryParameterName, HttpUtility.UrlEncode(param.Value));
            }

            string ext = null;
            // A format not listed here leaves ext null, so the file name ends in a bare dot, as in
            // "stats.".
            switch (format)
            {
                case Helper.ExportFormat.EXCEL:
                    ext = "xlsx";
                    break;
                case Helper.ExportFormat.CSV:
                    ext = "csv";
                    break;
                case Helper.ExportFormat.PDF:	
                    ext = "pdf";
                    break;
                case Helper.ExportFormat.XML:
                    ext = "xml";
                    break;
            }
            // Example: fileName "stats", format EXCEL and one parameter a with value "1 2" give
            // ApplicationPath +
            // /AdminTool/Stats/Reports/AdminReportDownload.aspx/stats.xlsx?format=EXCEL&ReportId=<guid>&params=a=1+2;
            // where the space is encoded as a plus sign.
            return string.Format("{0}/AdminTool/Stats/Reports/AdminReportDownload.aspx/{1}?format={2}&ReportId={3}&params={4}",
                    _page.Request.ApplicationPath,
                    string.Format("{0}.{1}", fileName, ext),
                    format.ToString(),
                    ReportId,
                    paramsString
            );
        }

        public void SetTypedField(XlsFile file, int rowID, int colID, DataRow row, string fieldName)
        {
            // Looks the value up by column name, so the column must exist in the row's table.
            SetTypedField(file, rowID, colID, row[fieldName]);
        }

        public void SetTypedField(XlsFile file, int rowID, int colID, object val)
        {
                // Starts from the workbook's format 0 and changes only its number format.
                // AddFormat registers the result and returns the index that SetCellValue uses.
                TFlxFormat fmt = file.GetFormat(0);
                int formatIndex = 0;
                
                // DateTime and numbers keep their type; anything else is written as text. DBNull
                // becomes an empty string; a null value throws.
                if (val is DateTime)
                {
                    fmt.Format = "dd.MM.yyyy";
                    formatIndex = file.AddFormat(fmt);
                }
                else if (val is float || val is double || val is decimal)
                {
                    // Displays one decimal while the cell keeps the full value, so 3.14159 shows
                    // as 3.1.
                    fmt.Format = "0.0";
                    formatIndex = file.AddFormat(fmt);
                }
                else if (val is Int32 || val is long)
                {
                    fmt.Format = "0";
                    formatIndex = file.AddFormat(fmt);
                }
                else
                {
                    val = val.ToString();
                    fmt.Format = "default";
                    formatIndex = file.AddFormat(fmt);
                }
                file.SetCellValue(rowID, colID, val, formatIndex);
            
        }

    }
}
