/*
 * Turns DataSet or DataTable contents, single values and HTML table rows into semicolon-separated
 * text in a MemoryStream, then sends that buffer as a file download. LoadData points _dataStream
 * at the caller's stream, writes through the shared Writer, and records the stream length, so that
 * length only covers what has been flushed. WriteDataTable flushes at its end. WriteLine,
 * WriteKeyValuePair and the HTML row writers do not flush, so their text may stay in the writer's
 * buffer until the next flush. RenderStreamToResponse reads _dataStream, so it must come after a
 * LoadData call.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI.HtmlControls;
using VIWIS.Utils;
using ResultFormat = Veldabex.BizObjects.BOReports.ResultFormat;
using Veldabex.BizObjects;
using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{
	/// <summary>
	/// Implements IFileHandler for CSV output. Every line builder appends CSV_SEPARATOR after each
	/// field and then cuts the last character, which works because the separator is one character
	/// long.
	/// </summary>
	internal class CSVFileHandler: IFileHandler
	{

        private Helper.ExportFormat _exportFormat;
        private string _contentType;
        private long _fileSize;
        private MemoryStream _dataStream;
        private Encoding _encoding;
        private string _fileName;
        private ResultFormat _resultFormat;
        /// <summary>
        /// Zero-based index of the data row that the DATA layout writes the column header in front
        /// of. With 0 the header comes first. With a negative value, or a value not below the row
        /// count, a table with rows gets no header at all.
        /// </summary>
        internal int exportColumnNamesPosition = 0;

        /// <summary>
        /// All write methods share this writer through the Writer property, which rebuilds it only
        /// when _dataStream has changed.
        /// </summary>
        private StreamWriter _writer;

        private const string CSV_SEPARATOR = ";";
        #region IFileHandler Member

        public Helper.ExportFormat ExportFormat
        {
            get { return this._exportFormat; }
        }

        public string ContentType
        {
            get { return this._contentType; }
        }

        public long FileSize
        {
            get { return this._fileSize; }
        }

        public MemoryStream DataStream
        {
            get { return this._dataStream; }
        }

        public Encoding Encoding
        {
            get
            {
                return this._encoding;
            }
            set
            {
                this._encoding = value;
            }
        }
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        /// <summary>
        /// Always false, and values assigned to it are ignored.
        /// </summary>
        public bool MultiPage
        {
            get
            {
                return false;
            }
            set
            {
                ;
            }
        }
        public ResultFormat ResultFormat
        {
            get
            {
                return _resultFormat;
            }
            set
            {
                _resultFormat = value;
            }
        }

        public StreamWriter Writer
        {
            get
            {
                // The writer is created lazily on the first write and bound to whatever stream is
                // in _dataStream then; calling LoadData again with a new stream starts a new one.
                if (_writer == null || _writer.BaseStream != _dataStream)
                {
                    // The new writer takes the encoding current at this moment, so changing
                    // Encoding later does not affect an existing writer unless the stream also
                    // changes.
                    _writer = new StreamWriter(_dataStream, this._encoding);
                }
                return _writer;
            }
        }

        #endregion

        #region Ctor
        public CSVFileHandler()
        {
            _exportFormat = Helper.ExportFormat.EXCEL;
            _contentType = "text/csv";
            // A GUID name gives each handler a distinct download name unless FileName is set
            // afterwards.
            _fileName = Guid.NewGuid().ToString() + ".csv";
            _resultFormat = ResultFormat.DATA;
            // The encoding name comes from configuration, and Encoding.GetEncoding throws for an
            // unknown name, which makes construction fail.
            string encodingName = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
            this.Encoding = Encoding.GetEncoding(encodingName);
        }
        public CSVFileHandler(DataSet DSSource)
            : this()
        {
            LoadData(DSSource, new MemoryStream());
        }

        public CSVFileHandler(DataSet DSSource, ResultFormat resultFormat)
            : this()
        {
            // ResultFormat must be set before LoadData, because WriteDataTable chooses its layout
            // from it while writing.
            this.ResultFormat = resultFormat;
            LoadData(DSSource, new MemoryStream());
        }

        public CSVFileHandler(DataTable DTSource)
            : this()
        {
            LoadData(DTSource, new MemoryStream());

        }
        #endregion

        public void LoadData(DataSet DataSource, MemoryStream outputStream)
        {
            if (DataSource == null) throw new ArgumentNullException("DataSource DataSet is null in LoadData");
            _dataStream = outputStream;
            WriteDataTables(DataSource);
            // The length includes everything flushed so far, and it covers the tables because
            // WriteDataTable flushes. A reused stream keeps its earlier content, and writing
            // continues from its current position.
            _fileSize = _dataStream.Length;
        }

        public void LoadData(DataTable DataSource, MemoryStream outputStream)
        {
            if (DataSource == null) throw new ArgumentNullException("DataSource DataSet is null in LoadData");
            _dataStream = outputStream;
            WriteDataTable(DataSource);
            _fileSize = _dataStream.Length;
        }


        public bool Available
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// Clears any earlier output, headers and cookies so that the file is the only content.
        /// MemoryStream.WriteTo copies the whole buffer whatever its position. Response.End then
        /// stops the request, so code after this call on the same request does not run.
        /// </summary>
        public void RenderStreamToResponse(HttpContext context)
		{
			context.Response.Clear();
            context.Response.ClearContent();
            context.Response.ClearHeaders();
            context.Response.Cookies.Clear();
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Private);
            context.Response.CacheControl = "private";
            context.Response.ContentEncoding = _encoding;

			context.Response.AppendHeader("Content-Length" , this._dataStream.Length.ToString() );

            context.Response.AppendHeader("Pragma", "cache"); 
            context.Response.AppendHeader("Expires", "60");
            
            context.Response.ContentType = _contentType;
            // The creation date is formatted with the server's current culture, and the size
            // repeats the stream length used for Content-Length.
            context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + this._fileName + "\"; size=" + this._dataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");

			this._dataStream.WriteTo(context.Response.OutputStream);
			
			context.Response.Flush();
			context.Response.End();
		}

        public void WriteLine(string line)
        {
            // Every line is HTML-decoded before writing, so entities become plain characters. The
            // column writers decode each value before quoting it, so a decoded quote is escaped too.
            line = HtmlStringTools.HtmlDecode(line);
            Writer.WriteLine(line);
        }

        public void WriteKeyValuePair(string key, string val)
        {
            // Writes one line with two fields. For example, key "Total:" and value 5 give
            // "Total:";"5".
            Writer.WriteLine(this.EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(key)) + CSV_SEPARATOR + this.EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(val)));
        }


        /// <summary>
        /// A call with a single string argument binds to WriteLine(string), which neither quotes
        /// nor separates. This overload runs for two or more values or for an explicit array.
        /// Example: a and b"c give "a";"b""c".
        /// </summary>
        public void WriteLine(params string[] columns)
        {
            if (columns == null || columns.Length == 0)
            {
                this.WriteLine("");
                return;
            }

            StringBuilder sb = new StringBuilder();
            string line = null;
            foreach (string s in columns)
            {
                sb.Append(this.EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(s))).Append(CSV_SEPARATOR);
            }
            line = sb.ToString();
            // Drops the trailing separator. The columns array is non-empty here, so the line holds
            // at least one character.
            line = line.Substring(0, line.Length - 1);
            Writer.WriteLine(line);
        }

        /// <summary>
        /// Writes one CSV line per row, in the table's row order.
        /// </summary>
        public void WriteHtmlTable(HtmlTable table)
        {
            foreach (HtmlTableRow row in table.Rows)
            {
                this.WriteHtmlTableRow(row);
            }
        }


        public void WriteHtmlTableRow(HtmlTableRow row)
        {
            StringBuilder sb = new StringBuilder();
            string line = null;

            int paddingLeft = 0;
            string paddingLeftVal = null;
            string cellValue = null;

            // Each cell adds exactly one separator, even when it fails, so field positions stay
            // aligned with the cells.
            foreach (HtmlTableCell cell in row.Cells)
            {
                try
                {
                    try 
                    {
                        cellValue = cell.InnerText;                        
                    }
                    catch
                    {
                        // When reading InnerText fails, the text of the first child control is
                        // used if that child is an HtmlContainerControl. Any other child type
                        // sends the cell to the outer catch as an empty field.
                        if (cell.Controls[0] is HtmlContainerControl)
                        {
                            cellValue = (cell.Controls[0] as HtmlContainerControl).InnerText;
                        }
                        else 
                        {
                            throw new Exception("forget this cell");
                        }
                    }
                    // The pattern matches from < to the next >, so text such as a<b with no
                    // closing bracket is kept.
                    Regex htmlTagsRemover = new Regex("<[^>]*>");//Remove all html tags

                    if (htmlTagsRemover.Matches(cellValue).Count > 0)
                    {
                        cellValue = " " + cellValue;// to fix bug: number at beginning after writing html in excel start with arrow at upper left and does not edit well
                    }

                    // Tags are removed after the space is prepended, so <b>12</b> becomes " 12"
                    // and the space ends up inside the quotes.
                    cellValue = htmlTagsRemover.Replace (cellValue, "");

                    paddingLeftVal = cell.Style["padding-left"];
                    if (paddingLeftVal != null)
                    {
                        // Assumes a two-character unit such as "px"; "16px" gives 16/8 = 2 spaces
                        // before the quoted value. Any other format fails to parse, and the cell
                        // is written empty.
                        paddingLeftVal = paddingLeftVal.Substring(0, paddingLeftVal.Length - 2);
                        paddingLeft = int.Parse(paddingLeftVal)/8;
                        // These spaces go before the opening quote, outside the quoted field.
                        sb.Append(' ', paddingLeft);
                    }
                    sb.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(cellValue)));
                    sb.Append(CSV_SEPARATOR);

                }
                catch 
                {
                    // Any failure in this cell, including a padding value that does not parse,
                    // leaves the field empty but keeps the separator.
                    sb.Append(CSV_SEPARATOR);
                }
            }
            line = sb.ToString();
            // Guard so a row without cells yields an empty line instead of a Substring error.
            if (line.Length > 0)
            {
                line = line.Substring(0, line.Length - 1);
            }
            Writer.WriteLine(line);
        }

        public void WriteDataTables(DataSet dataTables)
        {
            int tableIndex = 0;
            foreach (DataTable dt in dataTables.Tables)
            {
                // A table named _parameters, in any letter case, is skipped, and so is any table
                // whose name contains _style (case-sensitive). The remaining tables are written
                // one after another into the same stream, with nothing between them.
                if (dt.TableName.ToLower().Equals("_parameters")) continue;
                if (dt.TableName.IndexOf("_style") > -1) continue;
                WriteDataTable(dt, tableIndex);
                tableIndex++;
            }
        }

        public void WriteDataTable(DataTable dataTable)
        {
            // Table index 0 is passed, so this call writes the same output as the two-argument
            // overload with index 0.
            this.WriteDataTable(dataTable, 0);
        }

        public void WriteDataTable(DataTable dataTable, int tableIndex)
        {
            int currentRowIndex = 0;
            try
            {
                // NONE and CHART write one notice line, SINGLE writes caption/value pairs taken
                // from the first row, and DATA writes a header plus all rows. Any other format
                // writes nothing except the final flush.
                switch (this.ResultFormat)
                {
                    case ResultFormat.NONE:
                    case ResultFormat.CHART:
                        this.WriteLine("Report defines that no result is returned!");
                        break;
                    case ResultFormat.SINGLE:
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            DataRow aRow = null;
                            // SINGLE reads only row 0. When the table has no rows, every column
                            // gets the notice text as its value.
                            if (dataTable.Rows != null && dataTable.Rows.Count > 0)
                            {
                                aRow = dataTable.Rows[0];
                            }

                            // A column with an empty caption falls back to its name, giving a key
                            // such as "Amount:".
                            string columnCaption = column.Caption == string.Empty ? column.ColumnName : column.Caption;
                            if (aRow != null)
                            {
                                this.WriteKeyValuePair(string.Format("{0}:", columnCaption), aRow[column.ColumnName].ToString());
                            }
                            else
                            {
                                this.WriteKeyValuePair(string.Format("{0}:", columnCaption), "No result returned from DB!");
                            }
                        }
                        break;
                    case ResultFormat.DATA:
                        // An empty table still gets its header line, so the column names appear in
                        // the file.
                        if (dataTable.Rows.Count < 1)
                        {
                            bool first = true;
                            foreach (DataColumn column in dataTable.Columns)
                            {
                                if (first)
                                {
                                    first = false;
                                }
                                else
                                {
                                    Writer.Write(CSV_SEPARATOR);
                                }
                                string columnCaption = column.Caption == string.Empty ? column.ColumnName : column.Caption;
                                Writer.Write(this.EncloseWithDoubleQuotes(columnCaption));
                            }
                            Writer.WriteLine();

                        }
                        else
                        {
                            foreach (DataRow dr in dataTable.Rows)
                            {
                                bool first = true;

                                // The header goes in front of data row number exportColumnNamesPosition.
                                if (this.exportColumnNamesPosition == currentRowIndex)
                                {
                                    foreach (DataColumn column in dataTable.Columns)
                                    {
                                        if (first)
                                        {
                                            first = false;
                                        }
                                        else
                                        {
                                            Writer.Write(CSV_SEPARATOR);
                                        }
                                        string columnCaption = column.Caption == string.Empty ? column.ColumnName : column.Caption;
                                        Writer.Write(this.EncloseWithDoubleQuotes(columnCaption));
                                    }
                                    Writer.WriteLine();
                                }
                                
                                first = true;
                                foreach (DataColumn dc in dataTable.Columns)
                                {
                                    if (first)
                                    {
                                        first = false;
                                    }
                                    else 
                                    {
                                        Writer.Write(CSV_SEPARATOR);
                                    }
                                    // Convert.ToString turns DBNull into an empty string, which
                                    // EncloseWithDoubleQuotes leaves unquoted, giving an empty
                                    // field as in "a";;"c".
                                    Writer.Write(this.EncloseWithDoubleQuotes(System.Convert.ToString(dr[dc])));
                                }
                                Writer.WriteLine();
                                // Counts data rows only, not the header line, so the position
                                // refers to data rows.
                                currentRowIndex++;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is wrapped and rethrown, which skips the flush below, so partly
                // written text may stay in the writer's buffer.
                throw new Exception("Exception in writing data-table ", ex);
            }
            // This flush is what makes the length recorded by LoadData include the table.
            Writer.Flush();
        }

        /// <summary>
        /// Quotes only non-blank text and doubles any embedded quotes, so say "x" becomes "say
        /// ""x""". Blank or whitespace-only text comes back unchanged as an unquoted field, and a
        /// null argument throws at Trim.
        /// </summary>
        private string EncloseWithDoubleQuotes(string s)
        {
            if (s.Trim() != "")
            {
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }
    }
}
