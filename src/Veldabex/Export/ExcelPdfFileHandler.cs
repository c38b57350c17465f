using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using FlexCel.Render;

using FlexCel.XlsAdapter;
using FlexCel.Core;
using FlexCel.Pdf;
using Veldabex.ConfigurationSections;
using Veldabex.BizObjects;
using Veldabex.Core;
using FlexCel.Report;

namespace Veldabex.Export
{
    /// <summary>
    /// Excel-PDF File Handler: the tables are laid out as in Excel and exported as PDF. Needs FlexCel library
    /// </summary>
    public class ExcelPdfFileHandler : IUploadableFileHandler, IFileHandler
    {
        #region private vars
        private Helper.ExportFormat _exportFormat;
        private String _contentType;
        private long _fileSize;
        private MemoryStream _dataStream;
        private XlsFile _xlsFile;
        private FlexCel.Render.FlexCelPdfExport _flexCelPdfExport;
        private Encoding _encoding;
        private string _fileName;
        private bool _multiPage;
        private BOReports.ResultFormat _resultFormat;
        private bool _available;
        private bool _niceFormat;
        internal static int exportColumnNamesPosition;
        #endregion

        #region properties
        /// <summary>
        /// Returns the File Format
        /// </summary>
        public Helper.ExportFormat ExportFormat
        {
            get { return _exportFormat; }
        }

        /// <summary>
        /// Returns the File MIME-Type
        /// </summary>
        public string ContentType
        {
            get { return _contentType; }
        }

        /// <summary>
        /// Returns the FileSize
        /// </summary>
        public long FileSize
        {
            get { return _fileSize; }
        }

        /// <summary>
        /// Returns the DataStream
        /// </summary>
        public MemoryStream DataStream
        {
            get { return _dataStream; }
        }

        /// <summary>
        /// Returns the reference to the XlsFile Object
        /// </summary>
        public XlsFile XlsFile
        {
            get { return _xlsFile; }
        }

        /// <summary>
        /// Gets or sets the Character Encoding
        /// </summary>
        public System.Text.Encoding Encoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        /// <summary>
        /// Gets or sets the FileName
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        /// <summary>
        /// Should the exported PDF file contain multiple sheets
        /// </summary>
        public bool MultiPage
        {
            get { return _multiPage; }
            set { _multiPage = value; }
        }

        /// <summary>
        /// Should model ResultFormat modifie output formatting
        /// </summary>
        public BOReports.ResultFormat ResultFormat
        {
            get { return _resultFormat; }
            set { _resultFormat = value; }
        }

        /// <summary>
        /// returns true if Flexcel libraries are found
        /// </summary>
        public bool Available
        {
            get { return _available; }
        }

        public bool NiceFormat
        {
            set { this._niceFormat = value; }
        }

        public int ColumnWidth = 120;

        /// <summary>
        /// Should the exported PDF file printed on landscape page
        /// </summary>
        public bool PrintLandscape{ get; set; } = false;
        #endregion

        #region constructors
        /// <summary>
        /// Base Constructor. Initializes a new ExcelPdfFileHandler
        /// </summary>
        public ExcelPdfFileHandler()
        {
            _exportFormat = Helper.ExportFormat.EXCEL_PDF;
            _contentType = "application/pdf";
            _fileName = Guid.NewGuid().ToString() + ".pdf";
            string encodingName = VeldabexConfiguration.ImportExport.StatsExportEncoding.String;
            // The encoding name comes from configuration; an unknown name throws from this
            // constructor.
            Encoding = System.Text.Encoding.GetEncoding(encodingName); 

            try
            {
                // If the FlexCel types cannot be created, Available stays false and _xlsFile may
                // be null, so callers must check Available before writing.
                _xlsFile = new XlsFile();
                // Init FlexCel PDF Library
                _flexCelPdfExport = new FlexCelPdfExport();                
                _flexCelPdfExport.Workbook = _xlsFile;
                _available = true;
            }
            catch
            {
                _available = false;
            }

        }
        /// <summary>
        /// Constructor. Initializes a new ExcelPdfFileHandler with an external MemoryStream
        /// </summary>
        /// <param name="outputStream"></param>
        public ExcelPdfFileHandler(MemoryStream outputStream)
            : this()
        {
            _dataStream = outputStream;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Loads a new DataSet into DataStream
        /// </summary>
        /// <param name="DataSource"></param>
        /// <param name="outputStream"></param>
        public void LoadData(DataSet DataSource, MemoryStream outputStream)
        {
            if (DataSource == null)
            {
                throw new Exception("DataSource DataSet is null in LoadData");
            }
            _dataStream = outputStream;
            WriteDataTables(DataSource);
            // This relies on WriteDataTables having exported into _dataStream, so outputStream
            // must not be null.
            _fileSize = _dataStream.Length;
        }

        /// <summary>
        /// Loads a new DataSet into DataStream
        /// </summary>
        /// <param name="DataSource"></param>
        /// <param name="outputStream"></param>
        public void LoadData(DataTable DataSource, MemoryStream outputStream)
        {
            if (DataSource == null)
            {
                throw new Exception("DataSource DataSet is null in LoadData");
            }
            _dataStream = outputStream;
            // One sheet, no parameters, and always a header-plus-rows layout, whatever
            // ResultFormat is set to.
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";
            WriteDataTable(DataSource, null, 1, 0, BOReports.ResultFormat.asArrayWithHeader);

            ExportToDataStream();
            _fileSize = _dataStream.Length;
        }

        private void ExportToDataStream()
        {
            // Orientation must be set before BeginExport so it applies to every exported sheet.
            _flexCelPdfExport.Workbook.PrintLandscape = PrintLandscape;
            _flexCelPdfExport.BeginExport(_dataStream);
            // Only visible sheets are exported, so every sheet created above ends up in the PDF.
            _flexCelPdfExport.ExportAllVisibleSheets(false, null);
            _flexCelPdfExport.EndExport();
        }

        /// <summary>
        /// Generic function to save DataTables to various Excel Sheets. This function distinguishes between single and multipage PDF files and invokes the appropriate methods
        /// </summary>
        /// <param name="dataTables"></param>
        public void WriteDataTables(DataSet dataTables)
        {
            if (this.MultiPage)
            {
                WriteDataTablesMultiPage(dataTables);
                return;
            }
            WriteDataTablesSinglePage(dataTables);
        }

        /// <summary>
        /// Generic function to save DataTables to various Excel Sheets. This function renders a single page pdf file
        /// </summary>
        /// <param name="dataTables"></param>
        public void WriteDataTablesSinglePage(DataSet dataTables)
        {
            _xlsFile.NewFile(1);
            _xlsFile.ActiveFileName = "MDA";

            // Parameters are written first, and the data tables are stacked below them on the one
            // sheet.
            int offset = WriteParameters(dataTables, 1, 0);

            for (int counter = 0; counter < dataTables.Tables.Count; counter++)
            {
                DataTable currentTable = dataTables.Tables[counter];
                // _parameters is written by WriteParameters and "*_style" tables only supply
                // format info, so both are skipped here. The _style test is case-sensitive.
                if (!currentTable.TableName.ToLower().Equals("_parameters") && currentTable.TableName.IndexOf("_style") <= -1)
                {
                    offset += WriteDataTable(currentTable, GetStyleTable(dataTables, currentTable.TableName), 1, offset, this.ResultFormat);
                }
            }

            ExportToDataStream();
        }

        /// <summary>
        /// Generic function to save DataTables to various Excel Sheets. This function renders a multipage pdf file
        /// </summary>
        /// <param name="dataTables"></param>
        public void WriteDataTablesMultiPage(DataSet dataTables)
        {
            // One sheet is created for the parameters plus one for each data table; _style and
            // _parameters tables get no sheet of their own. The sheet count must match the loop
            // below or sheet ids run out of range.
            _xlsFile.NewFile(GetNormalTablesCount(dataTables) + 1);
            _xlsFile.ActiveFileName = "MDA";
            RenameSheets();

            int currentSheetId = 1;
            // The parameters always go to sheet 1, even when there is no _parameters table, and
            // then that sheet stays empty.
            WriteParameters(dataTables, currentSheetId++, 0);
            for (int counter = 0; counter < dataTables.Tables.Count; counter++)
            {
                DataTable currentTable = dataTables.Tables[counter];
                if (!currentTable.TableName.ToLower().Equals("_parameters") && currentTable.TableName.IndexOf("_style") <= -1)
                {
                    WriteDataTable(currentTable, GetStyleTable(dataTables, currentTable.TableName), currentSheetId++, 0, this.ResultFormat);
                }
            }
            _xlsFile.ActiveSheet = 1;

            ExportToDataStream();
        }

        public int GetNormalTablesCount(DataSet dsSource)
        {
            int result = 0;
            foreach (DataTable currentTable in dsSource.Tables)
            {
                if (!currentTable.TableName.ToLower().Equals("_parameters") && currentTable.TableName.IndexOf("_style") == -1)
                {
                    result++;
                }
            }

            return result;
        }

        private DataTable GetStyleTable(DataSet dsSource, string TableName)
        {
            DataTable currentTable = null;
            // The style table is found by name convention, the data table name plus "_style".
            if (dsSource.Tables.Contains(TableName + "_style"))
            {
                currentTable = dsSource.Tables[TableName + "_style"];
            }
            return currentTable;
        }

        /**
         * Writes out the parameters to the given sheet on the given workbook
         */
        public int WriteParameters(System.Data.DataSet dataSet, int ActiveSheet, int offset)
        {
            if (dataSet == null)
            {
                return offset;
            }

            foreach (System.Data.DataTable dt in dataSet.Tables)
            {
                if (dt.TableName.ToLower().Equals("_parameters"))
                {
                    return WriteDataTable(dt, null, ActiveSheet, offset, BOReports.ResultFormat.asExplicitKeyValueList);
                }
            }

            return offset;
        }

        

        /// <summary>
        /// Writes the contents of a DataTable into a worksheet, in either an array format with Header column,
        /// a key/value list, or a free form based on a "Format" DataTable.
        /// </summary>
        /// <param name="dataTableData"></param>
        /// <param name="dataTableFormatInfo"></param>
        /// <param name="ActiveSheet"></param>
        /// <param name="offset"></param>
        /// <param name="resultFormat"></param>
        /// <returns>the amount of lines written</returns>
        internal int WriteDataTable(System.Data.DataTable dataTableData, System.Data.DataTable dataTableFormatInfo, int ActiveSheet, int offset, BOReports.ResultFormat resultFormat)
        {

            bool hasHeaders = true;
            if(dataTableData.ExtendedProperties.ContainsKey("IncludeHeaders")) {
                // The "IncludeHeaders" extended property has to be a bool or the cast throws. When
                // it is missing, headers are written.
                hasHeaders = ((bool)dataTableData.ExtendedProperties["IncludeHeaders"]);
            }

            return WriteDataTable(dataTableData, dataTableFormatInfo, ActiveSheet, offset, resultFormat, hasHeaders);
        }

        /// <summary>
        /// Writes the contents of a DataTable into a worksheet, in either an array format with Header column,
        /// a key/value list, or a free form based on a "Format" DataTable.
        /// </summary>
        /// <param name="dataTableData"></param>
        /// <param name="dataTableFormatInfo"></param>
        /// <param name="ActiveSheet"></param>
        /// <param name="offset"></param>
        /// <param name="resultFormat"></param>
        /// <returns>the amount of lines written</returns>
        internal int WriteDataTable(System.Data.DataTable dataTableData, System.Data.DataTable dataTableFormatInfo, int ActiveSheet, int offset, BOReports.ResultFormat resultFormat, bool includeHeaders)
        {

            int linesWritten = 0;
            int activeRow = 1;
            int activeColumn = 1;
            _xlsFile.ActiveSheet = ActiveSheet;
            // Each write renames the sheet to "SheetN", which overrides the numeric names that
            // RenameSheets set.
            _xlsFile.SheetName = String.Format("Sheet{0}", ActiveSheet.ToString());
           
            try
            {
                switch (resultFormat)
                {
                    case BOReports.ResultFormat.noResponse:
                    case BOReports.ResultFormat.NoResult:
                        // This message goes to row 1+offset but the returned row count is 2, so
                        // one line is reserved below it.
                        _xlsFile.SetCellValue(1+offset, 1, "Report defines that no result is returned!");
                        activeRow++;
                        break;
                    //Render output as one dataset with explicit key values and values
                    case BOReports.ResultFormat.asExplicitKeyValueList:
                        //Format like key/value list
                        DataRow dataRow = null;
                        
                        if (dataTableData.Rows.Count > 0)
                        {
                            dataRow = dataTableData.Rows[0];
                        }
                        if(dataTableFormatInfo == null)
                        {
                            //render key (variableName) and value (valueOfVariable) from dataTableData only
                            int k = 0;
                            foreach (DataColumn column in dataTableData.Columns)
                            {
                                // An empty Caption falls back to ColumnName, which gives "Name:"
                                // labels in column 1 and values in column 2.
                                string caption = (column.Caption == String.Empty) ? column.ColumnName : column.Caption;
                                _xlsFile.SetCellValue(offset + activeRow, activeColumn, String.Format("{0}:", caption));
                                if(dataRow != null)
                                {
                                    SetTypedField(_xlsFile, offset + activeRow, activeColumn + 1, dataRow[k]);
                                }
                                else
                                {
                                    _xlsFile.SetCellValue(offset + activeRow, activeColumn + 1, "No result returned from DB!");
                                }
                                activeRow++;
                                k++;
                            }
                            break;
                        }
                        

                        //build possiblevalues list for replacements 
                        Dictionary<String, Object> possibleReplacementValues = new Dictionary<String, Object>();
                        for (int i = 0; i < dataTableData.Columns.Count; i++)
                        {
                            possibleReplacementValues.Add(String.Format("key_{0}", i), dataTableData.Columns[i].ColumnName);
                            // Without a data row, each value reports that no result was returned.
                            Object resultValue = dataRow != null ? dataRow[i] : "No result returned from DB!";
                            if (Object.Equals(System.DBNull.Value, resultValue))
                            {
                                resultValue = String.Empty;
                            }
                            possibleReplacementValues.Add(String.Format("value_{0}", i), resultValue);
                        }

                        //render key (variableName) and value (valueOfVariable) from dataTableData
                        for (int i = 1; i < dataTableFormatInfo.Rows.Count; i++)
                        {
                            DataRow formatRow = dataTableFormatInfo.Rows[i];
                            //we iterate throug all the rows in our mapping table ignoring headline row
                            int j = 1; //format table begins at column 1
                            // Format columns are read as pairs starting at column 1, style name
                            // then value, so an odd trailing column is dropped. Example: 6 columns
                            // gives ((6-1)/2)*2+1 = 5, so pairs (1,2) and (3,4) are read and
                            // column 5 is ignored.
                            int maxColumnOnSheet = ((dataTableFormatInfo.Columns.Count - 1) / 2) * 2 + 1; //count only columns in pairs
                            int activeColumnFC = activeColumn;
                            while (j < maxColumnOnSheet)
                            {
                                String columnStyleName = formatRow[j].ToString().Trim();
                                String formatValue = formatRow[j + 1].ToString();
                                j += 2; //skip empty colomn containing the styling information

                                // An empty cell writes nothing and does not advance the output
                                // column, so later values shift left.
                                if (formatValue == "")
                                {
                                    continue;
                                }
                                // "&nbsp;" still takes a column but is written as an empty cell.
                                if (formatValue == null || formatValue.Equals("&nbsp;") || formatValue.Equals("&nbsp"))
                                {
                                    formatValue = "";
                                }
                                Object explicitlySetValueToBeRendered = null;
                                //replace any '{}' with the variable name in possibleVariableNames
                                
                                int position = 0; //start position
                                int nestingDepth = 0; //depth of nested curly braces
                                int nestStartPosition = -1; //marker where the string to be replaced begins in nested operations
                                // Placeholder scan: "{key_0}" or "{value_0}" is replaced by the
                                // matching column name or row value, matched without regard to
                                // case. "{{" right after an opening brace drops the second brace
                                // and resets the nesting depth, so a literal brace can be written.
                                for (; position < formatValue.Length; position++)  //we iterate by character
                                {
                                    if(formatValue[position] == '{') {
                                        //we save first postion where '{' appears
                                        if(nestingDepth == 0) {
                                            nestStartPosition = position;
                                            nestingDepth++;
                                            continue;
                                        }
                                        //we check if we found our first occurance and second also, and context is a 
                                        //found curly brace, like: ....}{} 
                                        if(nestStartPosition + 1 == position) {
                                            formatValue = formatValue.Remove(position, 1);
                                            nestingDepth = 0;
                                            position--;
                                        }
                                        continue;

                                    }
                                    if (formatValue[position] == '}')
                                    {
                                        //we found our closing tag
                                        if (nestingDepth > 0)
                                        {
                                            nestingDepth--;

                                            //if this tag is the last one in nesting operation, and it is not empty we will 
                                            //replace the string to be replaced with value or with explicit set
                                            if (nestingDepth == 0 && position - nestStartPosition > 1)
                                            {
                                                string variableTemplate = formatValue.Substring(nestStartPosition + 1, position - nestStartPosition - 1).ToLower();
                                                if (possibleReplacementValues.ContainsKey(variableTemplate))
                                                {
                                                    // When the whole cell is a single placeholder, the
                                                    // raw value is kept so SetTypedField can apply the
                                                    // number or date format instead of writing plain
                                                    // text.
                                                    if(nestStartPosition == 0 && position + 1 == formatValue.Length) {
                                                        explicitlySetValueToBeRendered = possibleReplacementValues[variableTemplate];
                                                    }
                                                    String replacementValue = possibleReplacementValues[variableTemplate].ToString();

                                                    formatValue = (((nestStartPosition > 0) ? formatValue.Substring(0, nestStartPosition) : "")
                                                        + replacementValue
                                                        + (((position < formatValue.Length - 1)) ? formatValue.Substring(position + 1) : ""));
                                                    // Resume scanning just after the inserted text so
                                                    // braces inside a replacement value are not read as
                                                    // placeholders. Example: "A{value_0}B" with value
                                                    // "xy" becomes "AxyB" and position moves to the 'y'.
                                                    position = nestStartPosition + replacementValue.Length - 1;

                                                }
                                                
                                            }

                                        }
                                    }
                                }
                                
                                if(explicitlySetValueToBeRendered != null) {
                                    SetTypedField(_xlsFile, offset+activeRow, activeColumnFC, explicitlySetValueToBeRendered);
                                }
                                else {
                                    _xlsFile.SetCellValue(offset + activeRow, activeColumnFC, formatValue);
                                }
                                activeColumnFC++;

                            }//for columns
                            activeRow++;
                        }
                        break;
                    //render in simple list output with header/result layout
                    case BOReports.ResultFormat.asArrayWithHeader:

                        int idxFormat = 0, idxNFormat = 0;
                        bool nice_format = this._niceFormat;
                        if(dataTableData.ExtendedProperties.ContainsKey("NiceFormat")) {
                            nice_format = (bool)dataTableData.ExtendedProperties["NiceFormat"];
                        }
                        if (nice_format)
                        {
                            TFlxBorders borderStyle = new TFlxBorders();
                            borderStyle.SetAllBorders(TFlxBorderStyle.Medium, TExcelColor.FromArgb(0, 0, 0));
                            TFlxBorders normalBorderStyle = new TFlxBorders();
                            normalBorderStyle.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(0, 0, 0));

                            TFlxFormat header_format = (TFlxFormat)_xlsFile.GetDefaultFormat.Clone();
                            TFlxFormat default_format = (TFlxFormat)_xlsFile.GetDefaultFormat.Clone();

                            header_format.Borders = borderStyle;
                            default_format.Borders = normalBorderStyle;

                            header_format.HAlignment = THFlxAlignment.center;
                            header_format.VAlignment = TVFlxAlignment.center;
                            header_format.WrapText = true;

                            default_format.VAlignment = TVFlxAlignment.center;
                            default_format.WrapText = true;

                            idxFormat = _xlsFile.AddFormat(header_format);
                            idxNFormat = _xlsFile.AddFormat(default_format);

                        }
                        // Headers are written only when the static exportColumnNamesPosition is 0,
                        // because linesWritten is never changed from 0 here. Any other value
                        // suppresses headers for every table.
                        if (includeHeaders && exportColumnNamesPosition == linesWritten)
                        {
                            var hasNoHeader = true;
                            foreach (DataColumn column in dataTableData.Columns)
                            {
                                hasNoHeader &= String.IsNullOrEmpty(column.Caption);
                                String caption = (column.Caption == String.Empty) ? column.ColumnName : column.Caption;
                                _xlsFile.SetCellValue(1 + offset, activeColumn, caption);
                                // The per-table nice_format decides, as for the rows below.
                                if (nice_format)
                                {
                                    _xlsFile.SetCellFormat(1 + offset, activeColumn, idxFormat);
                                    _xlsFile.SetColWidth(activeColumn, (int)(FlexCel.Core.ExcelMetrics.ColMult(_xlsFile) * ColumnWidth));
                                }
                                activeColumn++;
                            }
                            if (nice_format)
                            {
                                _xlsFile.AutofitRow(1 + offset, false, 1.8f);
                            }
                            // If every caption is empty, the header row is written from column
                            // names but not counted, so the first data row overwrites it.
                            if (!hasNoHeader)
                            {
                                activeRow++;
                            }
                        }
                        
                        foreach (DataRow datarow in dataTableData.Rows)
                        {
                            int col = 1;
                            foreach (DataColumn column in dataTableData.Columns)
                            {
                                if (nice_format)
                                {
                                    _xlsFile.SetCellFormat(activeRow + offset, col, idxNFormat);
                                }
                                SetTypedField(_xlsFile, activeRow + offset, col, datarow, column.ColumnName);
                                col++;
                            }
                            if (nice_format)
                            {
                                _xlsFile.AutofitRow(activeRow + offset, false, 1.5f);
                            }
                            activeRow++;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // This returns the next free row relative to offset, which is one more than the lines
            // written. Example: a header and 3 rows give 5, so single-page callers leave one blank
            // row between tables.
            return activeRow;
        }




        /// <summary>
        /// Render stream to Response stream.
        /// </summary>
        /// <param name="context"></param>
        public void RenderStreamToResponse(HttpContext context)
        {
            //cleanup unwanted response headers
            context.Response.Clear();
            context.Response.ClearContent();
            context.Response.ClearHeaders();
            context.Response.Cookies.Clear();
            context.Response.Cache.SetCacheability(HttpCacheability.Private);
            context.Response.CacheControl = "private";
            context.Response.ContentEncoding = _encoding;

            //prepare http headers
            context.Response.AppendHeader("Content-Length", _dataStream.Length.ToString());
            context.Response.AppendHeader("Pragma", "cache");
            context.Response.AppendHeader("Expires", "60");
            context.Response.ContentType = _contentType;
            // The filename is put in quotes as given; quotes in _fileName would break the header.
            context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + _fileName + "\"; size=" + _dataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");

            //send data content to client browser
            _dataStream.WriteTo(context.Response.OutputStream);

            //First, flush and then end to release resources and return.
            context.Response.Flush();
            // Response.End aborts the current request thread, so no code after this call runs in
            // the request.
            context.Response.End();
        }

        #endregion

        #region helper methods

        internal void SetTypedField(FlexCel.XlsAdapter.XlsFile file, int rowID, int colID, System.Data.DataRow row, string fieldName)
        {
            SetTypedField(file, rowID, colID, row[fieldName]);
        }

        internal void SetTypedField(FlexCel.XlsAdapter.XlsFile file, int rowID, int colID, Object val)
        {
            // The cell's current format, such as borders from nice format, is kept and only the
            // number format is overridden.
            TFlxFormat format = file.GetFormat(file.GetCellFormat(rowID, colID));
            int formatNr = 0;
            if (val is DateTime)
            {
                // Dates are written as day.month.year, decimals with two places, and integer types
                // with no decimals.
                format.Format = "dd.MM.yyyy";
                formatNr = file.AddFormat(format);
            }
            else
                if (val is float || val is double || val is decimal)
                {
                    format.Format = "0.00";
                    formatNr = file.AddFormat(format);
                }
                else
                    if (val is short || val is Int32 || val is Int64 || val is byte)
                    {
                        format.Format = "0";
                        formatNr = file.AddFormat(format);
                    }
                    else
                    {
                        // A null value throws here. DBNull is written as its string form.
                        val = val.ToString();
                        formatNr = file.AddFormat(format);
                    }
            file.SetCellValue(rowID, colID, val, formatNr);
        }

        internal void RenameSheets()
        {
            for (int i = 1; i <= _xlsFile.SheetCount; i++)
            {
                _xlsFile.ActiveSheet = i;
                _xlsFile.SheetName = i.ToString();
            }
            _xlsFile.ActiveSheet = 1;

        }

        #endregion



        public Guid GetFileID(Guid mandator_id, int user_id)
        {
            Guid output = Guid.Empty;

            if (_dataStream != null)
            {
                // The stream is consumed: after uploading it is disposed and set to null, so a
                // second call returns Guid.Empty.
                output = BOFiles.UploadNewFile(mandator_id, FileName, FileName, "Exported File", ContentType, BOFiles.FileClasses.EXPORT_FILE, _dataStream.ToArray(), null, user_id);
                _dataStream.Close();
                _dataStream.Dispose();
                _dataStream = null;
            }

            return output;
        }

    }
}
