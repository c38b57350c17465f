/*
 * Builds a PDF document through an AbcPdf wrapper from DataTables or DataSets, then sends it to an
 * HTTP response, saves it to a file or opens it through a popup link. LoadData stores the output
 * stream and writes each exported table as text into AbcPdf.PdfDoc, laid out according to
 * ResultFormat; the stream stays empty until RenderStreamToResponse saves the document into it.
 * Write, WriteLine and WriteKeyValuePair append text to the same document, so the PDF is built in
 * the order the calls are made. Set ResultFormat before LoadData, because the layout is chosen
 * while writing.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Collections.Generic;

using log4net;
using WELRODOR.Utils;

using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOReports;
using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{
    public class PDFFileHandler : IFileHandler
    {        
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PDFFileHandler)); 

         #region "global vars"

        private Helper.ExportFormat _exportFormat;
        private string _contentType;
        private long _fileSize;
        private MemoryStream _dataStream;
        private Encoding _encoding;
        private string _fileName;
        private ResultFormat _resultFormat;

        #endregion

        #region "constants"

        /// <summary>
        /// Placed between column values in list output and between key and value in form output.
        /// </summary>
        const string SEPARATOR = " | ";

        #endregion


        #region "properties"

        public Helper.ExportFormat ExportFormat
        {
            get { return _exportFormat; }
        }
        public string ContentType
        {
            get { return _contentType; }
        }
        public long FileSize
        {
            get { return _fileSize; }
        }
        public MemoryStream DataStream
        {
            get { return _dataStream; }
        }
        public Encoding Encoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        public Boolean Landscape
        {
            get { return AbcPdf.Landscape; }
            set { if (AbcPdf.Landscape != value) AbcPdf.Landscape = value; }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

		public bool MultiPage
		{
            // Always reports false and ignores assignments, so this property offers no multi-page
            // mode for PDF output.
            get { return false; }
            set { }
		}

        public ResultFormat ResultFormat
        {
            get { return _resultFormat; }
            set { _resultFormat = value; }
        }


        public bool Available {
            get { return AbcPdf.Available; }
        }

        /// <summary>
        /// Every document operation in this class goes through this one instance, so text written
        /// by separate calls ends up in the same document.
        /// </summary>
        private AbcPdf _abcPdf = new AbcPdf();
        public AbcPdf AbcPdf {
            get { return _abcPdf; }
        }


        /// <summary>
        /// Nothing reads or writes this field.
        /// </summary>
        internal int exportColumnNamesPosition = 0;

        #endregion

        #region "Constructors"

        public PDFFileHandler()
        {
            _exportFormat = Helper.ExportFormat.PDF;
            _contentType = "application/pdf";
            // A new GUID for each instance gives every export a distinct default file name ending
            // in .pdf.
            _fileName = Guid.NewGuid().ToString() + ".pdf";
            _resultFormat = ResultFormat.LIST;

            string encodingName = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
            // Encoding.GetEncoding throws for an unknown configured name, so a bad setting makes
            // every constructor overload fail.
            this.Encoding = Encoding.GetEncoding(encodingName);
        }
        public PDFFileHandler(DataSet dataSet)
            : this()
        {
            // Loads with the default LIST result format, because ResultFormat cannot be set before
            // this constructor body runs.
            LoadData(dataSet, new MemoryStream());
        }
        public PDFFileHandler(DataTable dataTable)
            : this()
        {
            LoadData(dataTable, new MemoryStream());
        }

		#endregion

		#region "Load Data"

        public  void LoadData(DataSet dataSource)
        {
            LoadData(dataSource, new MemoryStream());
        }
        
        public  void LoadData(DataTable dataTable)
        {
            LoadData(dataTable, new MemoryStream());
        }

        public void LoadData(DataSet dataSource, MemoryStream outputStream)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("DataSource DataSet is null in LoadData");
            }

            // The stream is only kept for later. The table text goes into AbcPdf.PdfDoc, and in
            // this class only RenderStreamToResponse saves the document into this stream.
            _dataStream = outputStream;
            WriteDataTables(dataSource);
        }

        public void LoadData(DataTable dataTable, MemoryStream outputStream)
        {
            if (dataTable == null)
            {
                throw new ArgumentNullException("DataSource dataTable is null in LoadData");
            }

            _dataStream = outputStream;
            WriteDataTable(dataTable);
        }

        private void WriteDataTable(DataTable dataTable)
        {
            WriteDataTable(dataTable, 0);
        }
        
        /// <summary>
        /// Exported tables are numbered one after another, skipping ignored ones: for tables
        /// "_parameters", "A", "B_style" and "C", A gets index 0 and C gets 1.
        /// </summary>
        private void WriteDataTables(DataSet dataTables)
        {
            int currTableIndex = 0;
            // The parameters name is matched case-insensitively, but "_style" is matched
            // case-sensitively anywhere in the name, so a table named "X_Style" is still exported.
            foreach (DataTable reportData in dataTables.Tables) {
                //Do not export parameters or style -> only raw data is important
                if (!(reportData.TableName.ToLower().Equals("_parameters")) && (reportData.TableName.IndexOf("_style") <= -1)) {
                    WriteDataTable(reportData, currTableIndex);
                    currTableIndex++;
                }
            }
        }

        /// <summary>
        /// Writes a Datatable to the output-PDF 
        /// </summary>
        /// <param name="dataTable">DataTable to write</param>
        private void WriteDataTable(DataTable dataTable, int tableIndex)
        {
            int rows = 0;

            try
            {                
                // NONE and GRAPH write only a notice, and any other value writes nothing but the
                // trailing blank line.
                switch (ResultFormat)
                {
                    case ResultFormat.NONE:
                    case ResultFormat.GRAPH:
                        this.Write("Report defines that no result is returned!");
                        break;
                    case ResultFormat.FORM:
                        // Form layout prints one "caption: value" line per column, taken from the
                        // first row only; further rows are ignored.
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            DataRow row = null;
                            if (dataTable.Rows != null && dataTable.Rows.Count > 0)
                            {
                                row = dataTable.Rows[0];
                            }

                            string exportName = (column.Caption == string.Empty) ? column.ColumnName : column.Caption;
                            // With caption "Name" and first-row value "Smith" this writes "Name: |
                            // Smith"; when the table has no rows, the value is replaced by the
                            // fixed message.
                            if (row != null)
                                WriteKeyValuePair(string.Format("{0}:", exportName), row[column.ColumnName].ToString());
                            else
                                WriteKeyValuePair(string.Format("{0}:", exportName), "No result returned from DB!");
                        }
                        break;
                    case ResultFormat.LIST:
                        // Courier gives every character the same width, so the padding below lines
                        // the columns up.
                        AbcPdf.PdfDoc.Font = AbcPdf.PdfDoc.AddFont("Courier");

                        //calc the max-length for each column
                        Dictionary<int, int> maxExportFieldLength = new Dictionary<int, int>();
                        // Width starts at the length of the header printed, the Caption or, when it
                        // is empty, the ColumnName. Example: Caption "Id" (2) with values "7" and
                        // "1234" gives width 4.
                        for (int exportFieldCounter = dataTable.Columns.Count - 1; exportFieldCounter >= 0; exportFieldCounter--)
                        {
                            DataColumn headerColumn = dataTable.Columns[exportFieldCounter];
                            maxExportFieldLength.Add(exportFieldCounter, (headerColumn.Caption == string.Empty ? headerColumn.ColumnName : headerColumn.Caption).Length);
                        }
                        foreach (DataRow row in dataTable.Rows)
                        {
                            for (int exportFieldCounter = dataTable.Columns.Count - 1; exportFieldCounter >= 0; exportFieldCounter--)
                            {
                                // DBNull.Value.ToString() is empty, so null cells never widen a
                                // column.
                                maxExportFieldLength[exportFieldCounter] = Math.Max(maxExportFieldLength[exportFieldCounter], row[exportFieldCounter].ToString().Length);
                            }
                        }
                        //write headers
                        Boolean firstColumn = true;
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            if (firstColumn)
                            {
                                firstColumn = false;
                            }
                            else
                            {
                                Write(SEPARATOR);
                            }

                            string exportName = (column.Caption == string.Empty) ? column.ColumnName : column.Caption;
                            // Padding the header to the column width makes each column, in the
                            // header and in every row, start at the same character position.
                            Write(exportName.PadRight(maxExportFieldLength[dataTable.Columns.IndexOf(column)]));
                        }
                        WriteLine();

                        //write rows
                        foreach (DataRow row in dataTable.Rows)
                        {
                            firstColumn = true;
                            foreach (DataColumn column in dataTable.Columns)
                            {
                                if (firstColumn)
                                {
                                    firstColumn = false;
                                }
                                else
                                {
                                    Write(SEPARATOR);
                                }

                                // A column of width 3 holding "7" writes "7" followed by two
                                // spaces, and a null cell writes three spaces.
                                Write(Convert.ToString(row[column]).PadRight(maxExportFieldLength[dataTable.Columns.IndexOf(column)]));
                            }

                            WriteLine();
                            rows++;
                        }
                        break;
                    default:
                        break;
                }

            }
            catch (Exception e)
            {
                // Any failure is rewrapped with the original exception as the inner exception, and
                // the trailing blank line below is then not written.
                throw new Exception("Exception in writing data-table ", e);
            }

            // A blank line after each table separates consecutive tables written from one DataSet.
            this.WriteLine();
        }

        public void WriteKeyValuePair(string key, string val)
        {
            this.AbcPdf.PdfDoc.AddText(key + SEPARATOR + val);
            this.WriteLine();
        }

        public void Write(string val)
        {
            if (String.IsNullOrEmpty(val.Trim()) && val.Length > 0) //empty string containing white spaces are fucking up AbcPdf.Write -> LEN(VAL)=0
            {
                // For example, three spaces become "-" followed by two spaces: the length and the
                // padding stay the same, and only the first character becomes visible.
                val = "-" + val.Substring(1);
            }
            this.AbcPdf.PdfDoc.AddText(val);
        }

        public void WriteLine(string val)
        {
            this.Write(val);
            this.WriteLine();
        }

        public void WriteLine()
        {
            this.AbcPdf.PdfDoc.AddText(Environment.NewLine);
        }
        #endregion

        #region "Methods"

        public void WriteHTML(string val) {
            // When AbcPdf reports that it is not available, the HTML is dropped without an error.
            if (Available) {
                AbcPdf.WriteHTML(val);
            }
        }
        /// <summary>
        /// Converts a specific URL (ASPX, HTML,...) to printable HTML and adds it to the PDF
        /// </summary>
        /// <param name="url"></param>
        /// <param name="server"></param>
        public void WriteHTMLUrl(String url, HttpServerUtility server)
        {
            StringWriter htmlWriter = new StringWriter();
            // Server.Execute runs the given page within the current request and captures its
            // rendered output instead of sending it to the client.
            server.Execute(url, htmlWriter);
            WriteHTML(htmlWriter.GetStringBuilder().ToString());
            htmlWriter.Close();
            htmlWriter.Dispose();
        }

        public void RenderStreamToResponse(HttpContext context)
        {
            // A handler never loaded through LoadData has no stream yet, for example when only
            // Write or WriteHTML were used.
            if (_dataStream == null)
            {
                _dataStream = new MemoryStream();
            }

            // The document is saved into the stream before it is cleared, and the headers below
            // use the stream length after this save.
            AbcPdf.PdfDoc.Save(_dataStream);
            AbcPdf.PdfDoc.Clear();

            context.Response.Clear();
            context.Response.ClearContent();
            context.Response.ClearHeaders();

            // clear response cookies
            context.Response.Cookies.Clear();

            // set caching
            context.Response.Cache.SetCacheability(HttpCacheability.Private);
            context.Response.CacheControl = "private";            
            context.Response.ContentEncoding = _encoding;
            context.Response.AppendHeader("Content-Length", _dataStream.Length.ToString());
            context.Response.AppendHeader("Pragma", "cache");
            context.Response.AppendHeader("Expires", "60");
            context.Response.ContentType = _contentType;
            context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + _fileName + "\"; size=" + _dataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");

            // Write file to browser
            _dataStream.WriteTo(context.Response.OutputStream);
            // Unlike Helper.RenderStreamToResponse, this only flushes and does not end the
            // response, so the calling page keeps executing afterwards.
            context.Response.Flush();
        }

        public String GetFileUrl(HttpContext context, AppUser appUser)
        {
            String appPath = context.Request.ApplicationPath;
            // A root application path "/" is kept as it is, while "/app" becomes "/app/", so the
            // URL base always ends with exactly one slash.
            if (appPath.Length > 1)
                appPath = appPath + "/";

            return BOFiles.GetFileURL(appPath, this.GetFileID(appUser).ToString(), this.FileName, false);
        }

        /// <summary>
        /// The file URL is escaped for a JavaScript string literal before it is placed inside the
        /// single-quoted window.open argument.
        /// </summary>
        public void Redirect(HttpContext context, System.Web.UI.Page page, AppUser appUser) {
            // get file URL -------------------
            string js = "<script language='javascript'>window.open('" + WELRODOR.Utils.CommonHelper.EscapeJavascriptString(GetFileUrl(context, appUser)) + "', 'CustomPopUp', 'menubar=yes, resizable=yes, scrollbars=yes, status=yes, toolbar=yes')</script>";
            // The script runs when the page loads; registering it again on one page with the same
            // type and key adds no second popup.
            page.ClientScript.RegisterStartupScript(this.GetType(), "PopupScript", js);
        }

        public Guid? GetFileID(AppUser appUser)
        {
            return AbcPdf.GetFileId(appUser, this.FileName);
        }

        public bool SaveToFile(String fileName) {
            if (Available) {
                AbcPdf.PdfDoc.Save(fileName);
                AbcPdf.PdfDoc.Clear();
            }
            // Returns true even when AbcPdf is not available and nothing was saved.
            return true;
        }
        #endregion
    }
}
