/*
 * Builds one export file in memory, stores it in the database through BOFiles and hands back a URL
 * or file id for the browser to fetch. A CreateUniqueFile variant (or InitExportToXLS) must come
 * first, since it sets the file name and a fresh MemoryStream. Callers then write
 * semicolon-separated text through Writer, or fill a FlexCel workbook from values, DataTables or a
 * tree of web controls, and finish it as XLSX or PDF. GetFileURL or GetFileID flushes, uploads the
 * bytes with a content type taken from the file's extension, and releases the stream, so each file
 * is uploaded once. Root, the redirect scripts and GetFileURL need the constructor that takes the
 * HTTP context and page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mime;
using System.Text;
using System.Web;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Linq;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using VIWIS.Utils;
using WELRODOR.Utils;
using Veldabex.ConfigurationSections;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Pdf;
using FlexCel.XlsAdapter;

namespace Veldabex.Export
{
    /// <summary>
    /// Holds the state of a single export file at a time; a new CreateUniqueFile call starts the
    /// next file on the same instance.
    /// </summary>
    public class Exporter
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Exporter));

        public const double TIMEOUT_MINS = 20;

        /// <summary>
        /// Shared by every Exporter; cycles through 0 to 5 and becomes part of the date prefix of
        /// generated file names.
        /// </summary>
        private static int counter = 0;

        /// <summary>
        /// Used between columns by every text writer below, and stripped again after the last
        /// column.
        /// </summary>
        public const string CSV_SEPARATOR = ";";

        /// <summary>
        /// Stays Guid.Empty until CloseStream uploads the stream; later calls reuse the stored id.
        /// </summary>
        private Guid _fileID = Guid.Empty;
        private HttpContext _context;
        private Page _page;
        private AppUser _appUser;
        private string _fileName;
        /// <summary>
        /// Created by CreateUniqueFile and set to null by CloseStream once its bytes are uploaded.
        /// </summary>
        private MemoryStream _stream;
        /// <summary>
        /// Created lazily by Writer over the current stream and disposed together with it.
        /// </summary>
        private StreamWriter _writer;
        private string _fileURL;
        private bool _forceUTF8; // default is the configured export encoding
        private bool _datesWithoutTimes;

        private ExcelFileHandler _excelFileHandler;
        /// <summary>
        /// Maps a CSS class to the cell format used for controls carrying it; while empty,
        /// GetFormatForControl returns null and inline styles decide the formatting.
        /// </summary>
        private Dictionary<string, TFlxFormat> _styleFormatMappings = new Dictionary<string, TFlxFormat>();
        /// <summary>
        /// Cursor used by the overloads that take no row or column; ExportHTMLcontrolToXLS advances
        /// _row by the rows it used.
        /// </summary>
        private int _col = 1;
        private int _row = 1;
        /// <summary>
        /// Set by each ExportHTMLcontrolToXLS call and read by ExportText during the recursion,
        /// since the settings are not passed down as parameters.
        /// </summary>
        private float _autoSizeColumnsAdjustment;
        private TFlxBorderStyle _tableBorderStyle;


        protected AppUser AppUser { get { return _appUser; } }

        /// <summary>
        /// Page-bound constructor; Root, GetFileURL, Redirect, RedirectAsDownloadFile and
        /// RedirectToError all read the context or page kept here.
        /// </summary>
        public Exporter(HttpContext context, Page page, AppUser appUser)
        {
            _context = context;
            _page = page;
            _appUser = appUser;
        }

        /// <summary>
        /// Leaves the context and page null, so only the paths that do not touch Root or the page,
        /// such as GetFileID, work with this instance.
        /// </summary>
        public Exporter(AppUser appUser)
        {
            _appUser = appUser;
        }

        public MemoryStream Stream
        {
            get { return _stream; }
        }

        /// <summary>
        /// Must be used only after a CreateUniqueFile call, because it wraps the current stream.
        /// The encoding is fixed when the writer is first created, so ForceUTF8 has to be set
        /// before the first write.
        /// </summary>
        public StreamWriter Writer
        {
            get
            {
                if (_writer == null)
                {
                    if (!ForceUTF8)
                    {
                        string statsExportEncoding = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
                        _writer = new StreamWriter(_stream, Encoding.GetEncoding(statsExportEncoding));
                    }
                    else
                    {
                        // StreamWriter with Encoding.UTF8 writes a byte order mark at the start of
                        // the empty stream.
                        _writer = new StreamWriter(_stream, Encoding.UTF8);
                    }
                }

                return _writer;
            }
        }

        public string FileUrl
        {
            get { return _fileURL; }
            set { _fileURL = value; }
        }

        public bool ForceUTF8
        {
            get { return _forceUTF8; }
            set { _forceUTF8 = value; }
        }

        public bool DatesWithoutTimes
        {
            get { return _datesWithoutTimes; }
            set { _datesWithoutTimes = value; }
        }

        /// <summary>
        /// Example: name "Report: Q1", extension ".xlsx", prefixWithDate true and counter 2 give
        /// "yyyy-MM-dd_2_Report__Q1.xlsx" with today's date. The name alone is therefore not unique
        /// within a day; GetFileURL passes the uploaded file id along with it.
        /// </summary>
        public void CreateUniqueFile(string name, string extension, bool prefixWithDate)
        {
            // first purge old export files
            BOFiles.PurgeTempDBFiles();

            if (prefixWithDate)
            {
                string date = DateTime.Now.ToString("yyyy-MM-dd_");

                // we do NOT want to use milliseconds in order to get same filenames for all Excel and PDF exports
                int cnt = counter++;
                name = date + cnt.ToString() + "_" + name;
            }

            // remove any characters that could cause problems for writing to disk
            // and for producing a file name out of the title
            name = name.Replace(":", "_");
            name = name.Replace("?", "_");
            name = name.Replace("*", "_");
            name = name.Replace(" ", "_");
            name = name.Replace(@"\", "_");
            name = name.Replace("/", "_");
            // Umlauts are spelled out as two letters before the general file-name filter runs over
            // the rest.
            name = name.Replace("Ü", "Ue");
            name = name.Replace("ü", "ue");
            name = name.Replace("Ö", "Oe");
            name = name.Replace("ö", "oe");
            name = name.Replace("Ä", "Ae");
            name = name.Replace("ä", "ae");
            name = StringChecker.SafeFileNameString(name, '_');
            // Resetting after 5 makes the prefixes repeat every six files, whatever instance
            // creates them.
            if (counter > 5)
            {
                counter = 0;
            }

            _fileName = name + extension;
            // Any earlier stream that was not uploaded through CloseStream is dropped here.
            _stream = new MemoryStream();
        }

        /// <summary>
        /// Takes the extension from the import/export configuration and always adds the date
        /// prefix.
        /// </summary>
        public void CreateUniqueFileWithDefaultExtension(string name)
        {
            string extension = VeldabexConfiguration.ImportExport.StatsExportExtension.String;
            this.CreateUniqueFile(name, extension);
        }

        public void CreateUniqueFile(string name, string extension)
        {
            this.CreateUniqueFile(name, extension, true);
        }

        /// <summary>
        /// Splits at the last dot: "report.final.csv" becomes name "report.final" and extension
        /// ".csv"; a name without a dot keeps its whole text with an empty extension, which later
        /// maps to application/octet-stream.
        /// </summary>
        public void CreateUniqueFile(string nameWithExtension)
        {
            int pos = nameWithExtension.LastIndexOf('.');
            if (pos >= 0 && pos < nameWithExtension.Length)
            {
                CreateUniqueFile(nameWithExtension.Substring(0, pos), nameWithExtension.Substring(pos));
            }
            else
            {
                CreateUniqueFile(nameWithExtension, String.Empty);
            }
        }

        /// <summary>
        /// Always uses ".csv" and drops any given extension: "data.txt" and "data" both become
        /// "data.csv" after prefixing.
        /// </summary>
        public void CreateUniqueCSVFile(string nameWithExtension)
        {
            int pos = nameWithExtension.LastIndexOf('.');
            if (pos >= 0 && pos < nameWithExtension.Length)
            {
                CreateUniqueFile(nameWithExtension.Substring(0, pos), ".csv");
            }
            else
            {
                CreateUniqueFile(nameWithExtension, ".csv");
            }
        }

        /// <summary>
        /// GetFileURL uploads and closes the stream, so this belongs after all writing. With
        /// addRefresh, the script also reloads the current page with "forward=true" replaced by
        /// "refresh=true" in its URL.
        /// </summary>
        public void Redirect(bool addRefresh = false)
        {
            string script = "<script language='javascript'>window.open('" +
                                  GetFileURL() + "', 'CustomPopUp', 'menubar=yes, resizable=yes, scrollbars=yes, status=yes, toolbar=yes')" + (addRefresh ? "; var str = document.URL;  document.location = str.replace('forward=true','refresh=true'); " : String.Empty) + "</script>";
            // Both redirect methods register under the key "PopupScript"; ClientScript keeps only
            // the first script registered with a given type and key on a page.
            _page.ClientScript.RegisterStartupScript(GetType(), "PopupScript", script);
        }
        public void RedirectAsDownloadFile()
        {
            string script = "<script language='javascript'>window.open('" +
                      GetFileURL() + "', 'Export', 'width=300, height=150, menubar=no, resizable=no, status=no,location=no, scrollbars=no,toolbar=no');</script>";
            _page.ClientScript.RegisterStartupScript(GetType(), "PopupScript", script);
        }

        /// <summary>
        /// Flushes the writer first so text still buffered in it reaches the MemoryStream before
        /// its bytes are copied. When the stream is already null nothing happens and _fileID keeps
        /// the id of the earlier upload.
        /// </summary>
        private void CloseStream()
        {
            if (_stream != null)
            {
                if (_writer != null)
                {
                    _writer.Flush();
                }

                // The content type comes from the extension of _fileName, so the name chosen at
                // creation decides how the file is served.
                ContentType contentType = DetermineContentType(_fileName);

                log.DebugFormat("Writing file to database for export: {0}, length: {1}, buffer-size: {2}", 
                    _fileName, _stream.Length, _stream.ToArray().Length);
                _fileID = BOFiles.UploadNewFile(_appUser.MandantId, _fileName, _fileName, "Exported File", 
                      contentType.ToString(), BOFiles.FileClasses.eExport, _stream.ToArray(), null, 
                      _appUser.UserId);
                log.DebugFormat("Wrote file to database for export: {0}", _fileName);

                if (_writer != null)
                {
                    _writer.Close();
                    _writer.Dispose();
                    _writer = null;
                }
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }

            // pointer to MemoryStream is simulated by fileID in Database, so closing stream or not has to be 
            // specified by external direct call
        }

        /// <summary>
        /// The first call uploads the file; later calls find no stream and return the URL for the
        /// same id.
        /// </summary>
        public string GetFileURL()
        {
            CloseStream();
            try
            {
                log.DebugFormat("Trying to get FileURL: {0}", _fileName);
                return BOFiles.GetFileURL(Root, _fileID.ToString(), _fileName, false);
            }
            finally
            {
                log.DebugFormat("FileURL successfully returned: {0}", _fileName);
            }
        }

        public Guid GetFileID()
        {
            CloseStream();

            // guid, not file url needed for database download in order to use file-handle in XMLPages (e.g. printing)
            return _fileID;
        }


        /// <summary>
        /// ApplicationPath "/" is returned unchanged and "/app" becomes "/app/", so callers can
        /// always append a path.
        /// </summary>
        public string Root
        {
            get
            {
                string root = _context.Request.ApplicationPath;
                if (root.Length == 1)
                    return root;
                return root + "/";
            }
        }



        public void RedirectToError(string message)
        {
            // The message is escaped for the JavaScript string, so the alert shows it as written.
            string script =
                    "<script type='text/javascript'>alert('" + CommonHelper.EscapeJavascriptString(message) + "');</script>";
            // Uses its own key, so it can be registered on the same page as a popup script.
            _page.ClientScript.RegisterStartupScript(GetType(), "PopupErrorMessage", script);
        }



        #region "Download"

        /// <summary>
        /// Bytes go straight into _stream, past the writer. Text written earlier through Writer may
        /// still sit in its buffer and is only flushed at CloseStream, landing after these bytes.
        /// </summary>
        public void WriteStream(MemoryStream stream)
        {
            // stream.WriteTo continues writing where stream is ending (appending at the end of _stream)
            stream.WriteTo(_stream);
        }

        #endregion

        #region "Text file Export"

        /// <summary>
        /// No quoting or separators are added; the caller supplies a finished line.
        /// </summary>
        public void WriteLine(string line)
        {
            // Entities are decoded, so "&amp;" is written as "&". The column writers decode each
            // value before quoting it, so a decoded quote is escaped too.
            line = HtmlStringTools.HtmlDecode(line);
            Writer.WriteLine(line);
        }

        /// <summary>
        /// Example: key "Name" and value "A&amp;amp;B" give the line "Name";"A&amp;B" with both
        /// parts quoted.
        /// </summary>
        public void WriteKeyValuePair(string key, string val)
        {
            Writer.WriteLine(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(key)) + CSV_SEPARATOR + EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(val)));
        }

        /// <summary>
        /// Example: columns "a", "" and "b" give "a";;"b", because an empty column is left
        /// unquoted. A null or empty array writes an empty line.
        /// </summary>
        public void WriteLine(params string[] columns)
        {
            if (columns == null || columns.Length == 0)
            {
                this.WriteLine("");
                return;
            }

            StringBuilder str = new StringBuilder();
            String line = null;
            foreach (String val in columns)
            {
                str.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(val))).Append(CSV_SEPARATOR);
            }

            line = str.ToString();
            // Removes the separator appended after the last column.
            line = line.Substring(0, line.Length - 1);
            Writer.WriteLine(line);
        }

        /// <summary>
        /// Each row becomes one line, written through WriteHtmlTableRow.
        /// </summary>
        public void WriteHtmlTable(HtmlTable table)
        {
            foreach (HtmlTableRow row in table.Rows)
            {
                WriteHtmlTableRow(row);
            }
        }

        /// <summary>
        /// Each cell ends with a separator, including failed cells, so later columns keep their
        /// positions: cells "A", a failing cell and "B" give "A";;"B".
        /// </summary>
        public void WriteHtmlTableRow(HtmlTableRow row)
        {
            StringBuilder sb = new StringBuilder();
            String line = null;
            int buffer = 0;
            string padding = null;
            string innertext = null;
            foreach (HtmlTableCell cell in row.Cells)
            {
                try
                {
                    try
                    {
                        innertext = cell.InnerText;
                    }
                    catch
                    {
                        // If InnerText throws, the text of a single leading container child is
                        // used instead. Any other cell is written empty by the outer catch.
                        if (cell.Controls[0] is HtmlContainerControl)
                            innertext = ((HtmlContainerControl)cell.Controls[0]).InnerText;
                        else
                            throw new Exception("forget this cell");
                    }

                    // Matches anything from "<" to the next ">", which is how markup inside the
                    // cell text is removed.
                    System.Text.RegularExpressions.Regex stag =
                        new System.Text.RegularExpressions.Regex("<[^>]*>");

                    if (stag.Matches(innertext).Count > 0)
                        innertext = " " + innertext; // this is for terminate the arrow made by <>

                    innertext = stag.Replace(innertext, "");

                    padding = cell.Style["padding-left"];

                    if (padding != null)
                    {
                        // A padding like "16px" loses its last two characters and is turned into
                        // spaces, one per 8 pixels: 16px gives 2 spaces before the quoted cell. A
                        // value not ending in a two-letter unit fails to parse, and the cell is
                        // written empty.
                        padding = padding.Substring(0, padding.Length - 2);
                        buffer = int.Parse(padding)/8;
                        sb.Append(' ', buffer);
                    }

                    sb.Append(EncloseWithDoubleQuotes(HtmlStringTools.HtmlDecode(innertext)));
                    sb.Append(CSV_SEPARATOR);
                }
                catch
                {
                    sb.Append(CSV_SEPARATOR);
                }
            }

            line = sb.ToString();
            // A row without cells still writes an empty line.
            if (line.Length > 0)
            {
                line = line.Substring(0, line.Length - 1);
            }
            Writer.WriteLine(line);
        }

        /// <summary>
        /// Only the first table gets the given headline position; every following table gets its
        /// headline at the top.
        /// </summary>
        public void WriteDataTables(List<DataTable> dataTables, int exportColumnNamesPosition)
        {
            int tableCounter = 0;
            foreach (DataTable dataTable in dataTables)
            {
                WriteDataTable(dataTable, (tableCounter == 0) ? exportColumnNamesPosition : 0);
                tableCounter++;
            }
        }

        /// <summary>
        /// write dataTable to stream or file - row by row, together with a headline of the column names
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="exportColumnNamesPosition">index of the data row before which the headline is written (0=headline at top)</param>
        public void WriteDataTable(DataTable dataTable, int exportColumnNamesPosition)
        {
            int rowNumber = 0;
            try
            {
                bool first = true;
                foreach (DataRow row in dataTable.Rows)
                {
                    if (exportColumnNamesPosition == rowNumber)
                    {
                        first = true;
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
                            // Column names are quoted but not HTML-decoded, unlike the text
                            // written by WriteLine.
                            String columnName = (column.Caption==string.Empty?column.ColumnName:column.Caption);
                            Writer.Write(EncloseWithDoubleQuotes(columnName));
                        }
                        Writer.WriteLine();
                    }
                    first = true;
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
                        // Date columns are written unquoted as day.month.year only when
                        // DatesWithoutTimes is set; every other value is converted with
                        // Convert.ToString and quoted.
                        if (!(column.DataType.Equals(typeof(DateTime)) && _datesWithoutTimes))
                        {
                            Writer.Write(EncloseWithDoubleQuotes(Convert.ToString(row[column])));
                        }
                        else
                        {
                            DateTime? date = CommonHelper.GetDate(row[column]);
                            // When GetDate finds no date, the column stays empty between its
                            // separators.
                            Writer.Write(date.HasValue ? date.Value.ToString("dd.MM.yyyy") : String.Empty);
                        }
                    }
                    Writer.WriteLine();
                    rowNumber++;
                }
            }
            catch (Exception e)
            {
                log.Error("Exception in writing data-table ", e);
            }

            Writer.Write("\r");
        }

        #endregion

        #region "XLS file Export"

        /// <summary>
        /// Must precede every XLS and PDF method, which all use _excelFileHandler. The name's
        /// extension later chooses the content type, so it should match the finish method used. The
        /// workbook gets one sheet, and format 0, the default cell format, is right-aligned.
        /// </summary>
        public void InitExportToXLS(String fileName)
        {
            CreateUniqueFile(fileName);
            MemoryStream xlsStream;
            xlsStream = new MemoryStream();
            this._excelFileHandler = new ExcelFileHandler(xlsStream);
            _excelFileHandler.XlsFile.NewFile(1);
            _excelFileHandler.XlsFile.GetFormat(0).HAlignment = THFlxAlignment.right;
        }

        /// <summary>
        /// Writes the key at col and the value in the next column; the returned 1 lets callers
        /// advance their row.
        /// </summary>
        public int ExportKeyValuePairToXls(int row, int col, String key, String val)
        {
            _excelFileHandler.XlsFile.SetCellValue(row, col, key);
            _excelFileHandler.XlsFile.SetCellValue(row, col + 1, val);
            return 1; // one row
        }

        /// <summary>
        /// The merge spans col to col + mergeColumns, so the default of 10 covers 11 columns.
        /// </summary>
        public int ExportValueToXls(int row, int col, Object val, int mergeColumns = 10, TFlxFormat desiredFormat = null)
        {
            if (desiredFormat != null)
            {
                var fmt = _excelFileHandler.XlsFile.AddFormat(desiredFormat);
                _excelFileHandler.XlsFile.SetCellValue(row, col, val, fmt);
            }
            else
                _excelFileHandler.XlsFile.SetCellValue(row, col, val);

            _excelFileHandler.XlsFile.MergeCells(row, col, row, col+mergeColumns);

            // unfortunately value setting via SetCellValue does not format dates
            if (val is DateTime)
            {
                // Starts from the cell's visible format, which already holds desiredFormat when
                // one was given, and only swaps in the date number format.
                TFlxFormat fmt = _excelFileHandler.XlsFile.GetCellVisibleFormatDef(row, col);
                fmt.Format = "dd.mm.yyyy";
                int formatId = _excelFileHandler.XlsFile.AddFormat(fmt);
                _excelFileHandler.XlsFile.SetCellValue(row, col, val, formatId);
            }

            return 1; // one row
        }

        // export HTML controls to xls file
        public int ExportHTMLcontrolToXLS(Control control)
        {
            return ExportHTMLcontrolToXLS(_row, _col, control, 0, 0);
        }

        public int ExportHTMLcontrolToXLS(int row, int col, Control control)
        {
            return ExportHTMLcontrolToXLS(row, col, control, 0, 0);
        }

        // export HTML controls to xls file with ability to set text-formats acording to styles
        public int ExportHTMLcontrolToXLS(int row, int col, Control control,
                                          float autoSizeColumnsAdjustment, TFlxBorderStyle tableBorderStyle)
        {
            _autoSizeColumnsAdjustment = autoSizeColumnsAdjustment;
            _tableBorderStyle = tableBorderStyle;
            int rowDelta = ExportControl(row, col, control, _excelFileHandler.XlsFile);
            _row += rowDelta;
            return rowDelta;
        }

        // export dataTable to xls plain value without any encoding
        public int ExportDataTableToXLS(DataTable dataTable)
        {
            return ExportDataTableToXLS(_row, _col, dataTable);
        }

        // export dataTable to xls plain value without any encoding
        public int ExportDataTableToXLS(int row, int col, DataTable dataTable)
        {
            _row = row;
            _col = col;
            return ExportDataTableToXLS(_row, _col, dataTable, 0, 0);
        }

        /// <summary>
        /// Writes the headline at row and the data from row + 1 as text cells, via
        /// Convert.ToString. Three data rows give the headline plus rows row + 1 to row + 3 and a
        /// return value of 4; an empty table writes nothing and returns 0.
        /// </summary>
        public int ExportDataTableToXLS(int row, int col, DataTable dataTable, float autoSizeColumnsAdjustment, TFlxBorderStyle tableBorderStyle)
        {
            int rowNumber = 0;
            int columnNumber = 0;
            try
            {
                foreach (DataRow drow in dataTable.Rows)
                {
                    if (rowNumber == 0)
                    {
                        columnNumber = 0;
                        foreach (DataColumn dcol in dataTable.Columns)
                        {
                            String columnName = (dcol.Caption == string.Empty ? dcol.ColumnName : dcol.Caption);
                            _excelFileHandler.XlsFile.SetCellValue(row, col + columnNumber, columnName);
                            columnNumber++;
                        }
                        rowNumber++;
                    }
                    columnNumber = 0;
                    foreach (DataColumn dcol in dataTable.Columns)
                    {
                        _excelFileHandler.XlsFile.SetCellValue(row + rowNumber, col + columnNumber, Convert.ToString(drow[dcol]));
                        columnNumber++;
                    }
                    rowNumber++;
                }

                if (tableBorderStyle != TFlxBorderStyle.None)
                {
                    // The format of the top-left cell, with borders added, is applied to the whole
                    // written block, so every cell gets that cell's font and alignment.
                    TFlxFormat fmt = _excelFileHandler.XlsFile.GetCellVisibleFormatDef(row, col);
                    fmt.Borders.Bottom.Style = tableBorderStyle;
                    fmt.Borders.Top.Style = tableBorderStyle;
                    fmt.Borders.Left.Style = tableBorderStyle;
                    fmt.Borders.Right.Style = tableBorderStyle;
                    _excelFileHandler.XlsFile.SetCellFormat(row, col, row + rowNumber - 1, col + columnNumber - 1, _excelFileHandler.XlsFile.AddFormat(fmt));
                }

                if (autoSizeColumnsAdjustment != 0)
                {
                    _excelFileHandler.XlsFile.AutofitCol(col, col + columnNumber - 1, false, autoSizeColumnsAdjustment);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception in writing data-table ", e);
            }

            return rowNumber; // return rows written
        }

        /// <summary>
        /// Ends with GetFileURL, which uploads and releases the stream, so this must be the last
        /// call for the file.
        /// </summary>
        public String FinishExportToXLS()
        {
            _excelFileHandler.XlsFile.Save(_stream, TFileFormats.Xlsx);
            // Attention: Weird bug with newer Flexcel - seems i couldn't come closer than this workaround
            // workaround: normal _excelSavedStream contains only full byte output, not correct lenght of stream - want to change this but could'nt get it working
            // so for now we need to get the unary output via temporary _xlsFile.DataStream and append additional score for fbyte
            _stream.Write(_excelFileHandler.DataStream.ToArray(), 0, (int)_excelFileHandler.DataStream.Length);

            return GetFileURL();
        }

        public Guid FinishExportToXLSAndGetFileId()
        {
            _excelFileHandler.XlsFile.Save(_stream, TFileFormats.Xlsx);
            // Attention: Weird bug with newer Flexcel - seems i couldn't come closer than this workaround
            // workaround: normal _excelSavedStream contains only full byte output, not correct lenght of stream - want to change this but could'nt get it working
            // so for now we need to get the unary output via temporary _xlsFile.DataStream and append additional score for fbyte
            _stream.Write(_excelFileHandler.DataStream.ToArray(), 0, (int)_excelFileHandler.DataStream.Length);

            return GetFileID();
        }

        /// <summary>
        /// Covers rows 1 to RowCount and columns 1 to ColCount; on an empty sheet, RowCount 0 is
        /// below the start row and SetPrintArea throws.
        /// </summary>
        public void SetDPrintAreaDefaults()
        {
            if (_excelFileHandler != null && _excelFileHandler.XlsFile != null && _excelFileHandler.XlsFile.SheetCount > 0)
            {
                this.SetPrintArea(1, 1, _excelFileHandler.XlsFile.RowCount, _excelFileHandler.XlsFile.ColCount);
            }
        }

        /// <summary>
        /// Sets the print area on sheet 1 only, replacing an earlier print area of that sheet.
        /// </summary>
        public void SetPrintArea(int startRow, int startColumn, int endRow, int endColumn)
        {
            if (startRow > endRow || startColumn > endColumn)
            {
                throw new Exception("invalid parameters the starting information must be before the end information");
            }
            if (_excelFileHandler != null && _excelFileHandler.XlsFile != null && _excelFileHandler.XlsFile.SheetCount > 0)
            {
                TXlsNamedRange nr = new TXlsNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), 1, 1, startRow, startColumn, endRow, endColumn, 32);
                _excelFileHandler.XlsFile.SetNamedRange(nr);
            }
        }

        /// <summary>
        /// The file name should end in ".pdf" so the upload gets the PDF content type.
        /// </summary>
        public String FinishExportToPDF(bool printLandscape)
        {
            GetExportToPDFstream(printLandscape);
            return GetFileURL();
        }

        /// <summary>
        /// Renders the workbook into _stream without uploading it; the returned stream is left
        /// positioned at its end. In landscape the page is fit to one page wide.
        /// </summary>
        public Stream GetExportToPDFstream(bool printLandscape)
        {
            _excelFileHandler.XlsFile.PrintLandscape = printLandscape;
            _excelFileHandler.XlsFile.PrintToFit = true;
            // necessary to fit landscape format to pdf-paper
            if (printLandscape)
            {
                _excelFileHandler.XlsFile.PrintNumberOfHorizontalPages = 1;
                _excelFileHandler.XlsFile.PrintNumberOfVerticalPages = 0;
            }

            using (FlexCelPdfExport pdfExport = new FlexCelPdfExport(_excelFileHandler.XlsFile, true))
            {
                pdfExport.Export(_stream);
                // Attention: Weird bug with newer Flexcel - seems i couldn't come closer than this workaround
                // workaround: normal _excelSavedStream contains only full byte output, not correct lenght of stream - want to change this but could'nt get it working
                // so for now we need to get the unary output via temporary _xlsFile.DataStream and append additional score for fbyte
                _stream.Write(_excelFileHandler.DataStream.ToArray(), 0, (int)_excelFileHandler.DataStream.Length);
            }

            return _stream;
        }

        private int ExportControl(int row, int col, Control control, XlsFile xlsFile)
        {
            return ExportControl(row, col, control, xlsFile, false, false);
        }

        /// <summary>
        /// Walks the control tree and returns the rows used. Invisible and excluded controls use
        /// none, and a "&lt;br&gt;" literal uses one empty row. Leaf controls write one cell
        /// through ExportText. Table rows stack vertically, cells of a row go side by side one
        /// column apart, and any other container stacks its children. A Panel holding a Label and a
        /// two-row Table therefore uses 3 rows.
        /// </summary>
        private int ExportControl(int row, int col, Control control, XlsFile xlsFile, bool isCaption, bool isTableCell, TFlxFormat inFormat = null)
        {
            if (!control.Visible)
            {
                return 0;
            }
            if (IsExcluded(control))
            {
                return 0;
            }
            if (control is LiteralControl && ((LiteralControl)control).Text.ToLower(new System.Globalization.CultureInfo("en-US")).Trim() == "<br>")
            {
                return 1;
            }

            // A control's own class mapping wins; otherwise the format inherited from its nearest
            // mapped ancestor is passed down.
            TFlxFormat formatForControl = GetFormatForControl(control) ?? inFormat;

            // LiteralControl implements ITextControl, so any literal other than "<br>", including
            // whitespace between tags, takes a row of its own.
            if (control is Label
                || control is HyperLink
                || control is DropDownList
                || control is TextBox
                || control is Image
                || (control is TableCell && control.Controls.Count == 0)
                || (control is HtmlTableCell && control.Controls.Count == 0)
                || control is ITextControl
                || control is HtmlInputCheckBox     // text = checked ? x / empty
                || control is CheckBox              // text = checked ? x / -
                )
            {
                return ExportText(row, col, control, xlsFile, isCaption, isTableCell, formatForControl);
            }
            else if (control is Table)
            {
                int rowsUsed = 0;
                foreach (TableRow childRow in ((Table)control).Rows)
                {
                    rowsUsed += ExportControl(row + rowsUsed, col, childRow, xlsFile, rowsUsed == 0, isTableCell, formatForControl);
                }
                return rowsUsed;
            }
            else if (control is HtmlTable)
            {
                int rowsUsed = 0;
                foreach (HtmlTableRow childRow in ((HtmlTable)control).Rows)
                {
                    rowsUsed += ExportControl(row + rowsUsed, col, childRow, xlsFile, rowsUsed == 0, isTableCell, formatForControl);
                }
                return rowsUsed;
            }
            else if (control is TableRow)
            {
                int rowsUsed = 0;
                int columnsUsed = 0;
                foreach (Control childCell in ((TableRow)control).Cells)
                {
                    // A row is as tall as its tallest cell, so a cell holding several stacked
                    // controls pushes the next row down.
                    rowsUsed = Math.Max(rowsUsed, ExportControl(row, col + columnsUsed, childCell, xlsFile, isCaption, true, formatForControl));
                    columnsUsed++;
                }
                return rowsUsed;
            }
            else if (control is HtmlTableRow)
            {
                int rowsUsed = 0;
                int columnsUsed = 0;
                foreach (Control childCell in ((HtmlTableRow)control).Cells)
                {
                    rowsUsed = Math.Max(rowsUsed, ExportControl(row, col + columnsUsed, childCell, xlsFile, isCaption, true, formatForControl));
                    columnsUsed++;
                }
                return rowsUsed;
            }
            else
            {
                // container control
                // search children recursivly
                int rowsUsed = 0;
                foreach (Control childControl in control.Controls)
                {
                    rowsUsed += ExportControl(row + rowsUsed, col, childControl, xlsFile, isCaption, isTableCell, formatForControl);
                }
                return rowsUsed;
            }
        }


        /// <summary>
        /// Classes are checked from last to first, so with class="a b" and both mapped, the format
        /// for "b" is returned. Web and HTML controls without a class attribute get null.
        /// </summary>
        private TFlxFormat GetFormatForControl(Control control)
        {
            if (_styleFormatMappings.Count == 0)
                return null;

            WebControl wc = control as WebControl;
            string cssClasses = string.Empty;
            if (wc != null)
            {
                if (!wc.HasAttributes || string.IsNullOrEmpty(wc.Attributes["class"]))
                    return null;
            }
            if (wc != null)
                cssClasses = wc.Attributes["class"];
            else
            {
                HtmlControl hc = control as HtmlControl;
                if (hc != null && string.IsNullOrEmpty(hc.Attributes["class"]))
                    return null;

                if (hc != null)
                    cssClasses = hc.Attributes["class"];
            }

            foreach (string cssClass in cssClasses.Split(' ').Reverse())
            {
                if (_styleFormatMappings.ContainsKey(cssClass))
                    return _styleFormatMappings[cssClass];
            }

            return null;
        }

        /// <summary>
        /// Registering the format with the workbook first makes it part of the saved file; a
        /// repeated class replaces the earlier mapping.
        /// </summary>
        public void AddStyleFormatMapping(string cssClass, TFlxFormat format)
        {
            // ensure it will be exported
            _excelFileHandler.XlsFile.AddFormat(format);

            _styleFormatMappings[cssClass] = format;
        }

        public void AddNamedStyle(string styleName, TFlxFormat styleFormat)
        {
            _excelFileHandler.XlsFile.SetStyle(styleName, styleFormat);
        }

        public TFlxFormat GetNamedStyle(string styleName, bool convertToCellFormat = true)
        {
            return _excelFileHandler.XlsFile.GetStyle(styleName, convertToCellFormat);
        }

        /// <summary>
        /// The type checks run in order, so Label, HyperLink, DropDownList, TextBox and the table
        /// cells are handled before the general ITextControl case. A CheckBox writes "x" or "-", an
        /// HtmlInputCheckBox "x" or nothing, and an Image its tooltip.
        /// </summary>
        private int ExportText(int row, int col, Control control, XlsFile xlsFile, bool isCaption, bool isTableCell, TFlxFormat format = null)
        {
            string text = "";
            if (control is Label)
            {
                text = ((Label)control).Text;
            }
            else if (control is HyperLink)
            {
                text = ((HyperLink)control).Text;
            }
            else if (control is DropDownList)
            {
                var slctItm = ((DropDownList) control).SelectedItem;
                if (slctItm != null)
                {
                    text = slctItm.Text;
                }
            }
            else if (control is TextBox)
            {
                text = ((TextBox)control).Text;
            }
            else if (control is TableCell)
            {
                text = ((TableCell)control).Text;
            }
            else if (control is HtmlTableCell)
            {
                text = ((HtmlTableCell)control).InnerText;
            }
            else if (control is ITextControl)
            {
                text = ((ITextControl)control).Text;
            }
            else if (control is Image)
            {
                text = ((Image)control).ToolTip;
            }
            else if (control is HtmlInputCheckBox)
            {
                text = (((HtmlInputCheckBox)control).Checked) ? "x" : "";
            }
            else if (control is CheckBox)
            {
                text = (((CheckBox)control).Checked) ? "x" : "-";
            }

            // strip off all html-tags
            text = HtmlStringTools.StripHTML(text, HtmlStringTools.EStripType.eStripHTML_Tag);

            // translate HtmlEncoding in text, after the tags are gone, so encoded brackets stay text
            text = HttpUtility.HtmlDecode(text);
            xlsFile.SetCellValue(row, col, text);

            // A mapped format is applied as it is; borders, bold and alignment from inline styles
            // are worked out only when no mapping applies.
            if (format == null)
            {
                format = xlsFile.GetCellVisibleFormatDef(row, col);

                if ((_tableBorderStyle != TFlxBorderStyle.None) && isTableCell)
                {
                    format.Borders.Bottom.Style = _tableBorderStyle;
                    format.Borders.Top.Style = _tableBorderStyle;
                    format.Borders.Left.Style = _tableBorderStyle;
                    format.Borders.Right.Style = _tableBorderStyle;
                }

                // set style
                if (control is WebControl)
                {
                    WebControl wControl = (WebControl)control;

                    // Bold comes from the control's font, its inline style, or an inline style on
                    // an HTML parent.
                    if (wControl.Font.Bold || wControl.Style["font-weight"] == "bold" ||
                       (wControl.Parent is HtmlControl && ((HtmlControl)wControl.Parent).Style["font-weight"] == "bold"))
                    {
                        format.Font.Style = TFlxFontStyles.Bold;
                    }

                    // Alignment comes from the control's own inline style, then a WebControl
                    // parent, then an HTML parent; values other than left, center and right keep
                    // the current alignment.
                    string alignment = wControl.Style["text-align"];
                    if (string.IsNullOrEmpty(alignment) && wControl.Parent is WebControl)
                    {
                        alignment = ((WebControl)wControl.Parent).Style["text-align"];
                    }
                    if (string.IsNullOrEmpty(alignment) && wControl.Parent is HtmlControl)
                    {
                        alignment = ((HtmlControl)wControl.Parent).Style["text-align"];
                    }
                    switch (alignment)
                    {
                        case "left":
                            format.HAlignment = THFlxAlignment.left;
                            break;
                        case "center":
                            format.HAlignment = THFlxAlignment.center;
                            break;
                        case "right":
                            format.HAlignment = THFlxAlignment.right;
                            break;

                    }
                }
            }
            xlsFile.SetCellFormat(row, col, xlsFile.AddFormat(format));

            // Only non-empty table cells autofit their column, and only when an adjustment was
            // given.
            if ((isTableCell) && (!String.IsNullOrEmpty(text)) && (_autoSizeColumnsAdjustment != 0))
            {
                xlsFile.AutofitCol(col, false, _autoSizeColumnsAdjustment);
            }

            return 1; // one row used
        }

        /// <summary>
        /// Any value of ExcludeFromExport except "false", in any letter case, excludes the control
        /// and its children: "" and "yes" exclude, "False" does not.
        /// </summary>
        private bool IsExcluded(Control control)
        {
            if (control is HtmlControl
                && ((HtmlControl)control).Attributes["ExcludeFromExport"] != null
                && ((HtmlControl)control).Attributes["ExcludeFromExport"].ToLower() != "false")
            {
                return true;
            }
            if (control is WebControl
                && ((WebControl)control).Attributes["ExcludeFromExport"] != null
                && ((WebControl)control).Attributes["ExcludeFromExport"].ToLower() != "false")
            {
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// The extension after the last dot is matched in lower case, so "Report.XLSX" gets the
        /// xlsx type; a name without a dot or with an unknown extension gets
        /// application/octet-stream.
        /// </summary>
        public static ContentType DetermineContentType(string filename)
        {
            // workaround: true correct mime type for Excel is 
            // mimeTypeExcelWorkbookBinary = "application/vnd.ms-excel.sheet.binary.macroEnabled.12"
            // but "application/ms-excel" is also accepted, perhaps a newer browser version should change that
            int dotPos = filename.LastIndexOf(".");
            string extension = dotPos >= 0 ? filename.Substring(dotPos).ToLower() : string.Empty;
            switch (extension)
            {
                case ".exe": return new ContentType(@"application/octet-stream");
                case ".zip": return GetZipContentType;
                case ".txt": return new ContentType("text/plain");
                case ".csv": return new ContentType("text/comma-separated-values");
                case ".xml": return new ContentType("text/xml");
                case ".pdf": return new ContentType("application/pdf");
                case ".doc": return new ContentType("application/msword");
                case ".xls": return new ContentType("application/msexcel");
                case ".xlsx": return new ContentType("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                case ".xlsm": return new ContentType("application/vnd.ms-excel.sheet.macroEnabled.12");
                default: return new ContentType("application/octet-stream");
            }
        }

        /// <summary>
        /// Returns a new ContentType on each access.
        /// </summary>
        public static ContentType GetZipContentType { get { return new ContentType("application/zip"); } }  
        
        protected String ResourceString(string key)
        {
            return this.AppUser.ResourceString(key);
        }

        /// <summary>
        /// Formats columns 1 to ColCount of the sheet, which covers every column used so far.
        /// </summary>
        public void SetRowTextFormat(int row, TFlxFontStyles fontStyle, THFlxAlignment alignment)
        {
            for(int i = 1; i <= _excelFileHandler.XlsFile.ColCount; i++)
            {
                this.SetCellTextFormat(row, i, fontStyle, alignment);
            }
        }

        /// <summary>
        /// Formats rows rowStart to RowCount; a rowStart beyond the last used row formats nothing.
        /// </summary>
        public void SetColTextFormat(int rowStart, int col, TFlxFontStyles fontStyle, THFlxAlignment alignment)
        {
            for (int i = rowStart; i <= _excelFileHandler.XlsFile.RowCount; i++)
            {
                this.SetCellTextFormat(i, col, fontStyle, alignment);
            }
        }

        /// <summary>
        /// Starts from the cell's visible format so borders and number formats stay; the font style
        /// is replaced as a whole, so setting Bold drops an existing Italic.
        /// </summary>
        public void SetCellTextFormat(int row, int col, TFlxFontStyles fontStyle, THFlxAlignment alignment)
        {
            XlsFile xlsFile = _excelFileHandler.XlsFile;
            TFlxFormat xlsFormat = xlsFile.GetCellVisibleFormatDef(row, col);
            xlsFormat.Font.Style = fontStyle;
            xlsFormat.HAlignment = alignment;
            xlsFile.SetCellFormat(row, col, xlsFile.AddFormat(xlsFormat));
        }

        /// <summary>
        /// Naive implementation which encloses the string in double quotes if the string does not consist of spaces only.
        /// Csv strings are only conditionally enclosed in double quotes, but Excel threats [a,b;c] as one string and not as two different string.
        /// A correct implementation is way to complex and in 99% of cases UNNECESSARY
        /// </summary>
        private string EncloseWithDoubleQuotes(string s)
        {
            // Empty and whitespace-only values are returned unchanged. Inner quotes are doubled:
            // He said "hi" becomes "He said ""hi""".
            if (s.Trim().Length > 0)
            {
                // MODIFICATION FOR EXCEL
                // always enclose since excel otherwise for example shortens some strings for example 123-123 is displayed as 123...
                // even though there is enough space in the following columns for the shortened column
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }
    }
}
