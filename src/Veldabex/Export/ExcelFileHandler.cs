/*
 * Exports ADO.NET DataSets or DataTables to an in-memory .xlsx workbook with FlexCel, then either
 * streams it to an HTTP response or stores it through the files business object. The parameterless
 * constructor creates the XlsFile. A LoadData overload, called directly or from the
 * DataSet/DataTable constructors, starts a new workbook, routes each table through WriteDataTable,
 * saves into the memory stream and records its length. In a DataSet, a table named _parameters is
 * written first, tables whose names contain _style give layout to their base table instead of
 * being written, and the rest are stacked on one sheet or put one per sheet depending on
 * MultiPage. ResultFormat and MultiPage must be set before LoadData, and GetFileID uploads and
 * then discards the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Data;

using FlexCel.Core;
using FlexCel.XlsAdapter;

namespace Veldabex.Export
{
	public class ExcelFileHandler: Veldabex.Export.IUploadableFileHandler
	{
		#region private properties

		private Veldabex.Export.Helper.ExportFormat _exportFormat;
		private string _contentType;
		/// <summary>
		/// Set only by the LoadData overloads, as the stream length after saving; stays 0 when the
		/// handler wraps an outside stream that is never loaded.
		/// </summary>
		private long _fileSize;
		/// <summary>
		/// Target of every Save; replaced by each LoadData call and closed and set to null by
		/// GetFileID.
		/// </summary>
		private MemoryStream _dataStream;
		/// <summary>
		/// Stays null if creation throws in the constructor, and then any LoadData or
		/// WriteDataTable call fails on it.
		/// </summary>
		private XlsFile _xlsFile;
		private Encoding _encoding;
		private string _fileName;
		private bool _multiPage;
		private Veldabex.BizObjects.BOReports.ResultFormat _resultFormat;
		/// <summary>
		/// False only when XlsFile creation threw in the constructor.
		/// </summary>
		private bool _available;
		/// <summary>
		/// Default for PlainTable output when a table has no NiceFormat extended property; it
		/// persists between calls, so the two-table LoadData overload leaves it true.
		/// </summary>
		private bool _niceFormat;
		/// <summary>
		/// Static and shared by all instances: column headers are written only while this equals 0,
		/// the start value of the local row counter in WriteDataTable.
		/// </summary>
		internal static int exportColumnNamesPosition;
		
		#endregion

		#region public properties

		public Veldabex.Export.Helper.ExportFormat ExportFormat
		{
			get{return _exportFormat;}
		}

		public string ContentType
		{
			get{return _contentType;}
		}

		public long FileSize
		{
			get{return _fileSize;}
		}

		public MemoryStream DataStream
		{
			get{return _dataStream;}
		}

		public XlsFile XlsFile
		{
			get{return _xlsFile;}
		}

		public Encoding Encoding
		{
			get{return _encoding;}
			set{_encoding = value;}
		}

		public string FileName
		{
			get{return _fileName;}
			set{_fileName = value;}
		}

		public bool MultiPage
		{
			get{return _multiPage;}
			set{_multiPage = value;}
		}

		public Veldabex.BizObjects.BOReports.ResultFormat ResultFormat
		{
			get{return _resultFormat;}
			set{_resultFormat = value;}
		}

		public bool Available
		{
			get{return _available;}
		}

		public bool NiceFormat
        {
			set{ _niceFormat = value;}
		}
		/// <summary>
		/// Multiplied by ExcelMetrics.ColMult for the workbook to set each header column's width
		/// when nice formatting is on.
		/// </summary>
		public int ColumnWidth = 120;

		#endregion

		#region constructor

		/// <summary>
		/// new empty ExcelFile
		/// </summary>
		public ExcelFileHandler()
		{
			this._exportFormat	= Helper.ExportFormat.EXCEL;
			this._contentType	= "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
			// A new GUID per instance keeps names unique across exports; the same name is used for
			// the download and for the uploaded file.
			this._fileName		= System.Guid.NewGuid().ToString() + ".xlsx";
			this._encoding		= System.Text.Encoding.UTF8;

			// A failure here is swallowed and only reported through Available.
			try
			{ 
				this._xlsFile = new XlsFile();
				this._available = true;
			}
			catch
			{
				this._available = false;
			}
		}
		
		/// <summary>
		/// new ExcelFile with Outputstream
		/// </summary>
		/// <param name="outputStream"></param>
		public ExcelFileHandler(MemoryStream outputStream): this()
		{
			// Only stores the stream; nothing is written until a LoadData overload runs, and that
			// call replaces it.
			this._dataStream = outputStream;
		}


		/// <summary>
		/// Uses the default ResultFormat and MultiPage false, since neither is set before LoadData.
		/// </summary>
		public ExcelFileHandler(DataSet DSSource): this()
		{
			this.LoadData(DSSource, new System.IO.MemoryStream());
		}

		public ExcelFileHandler(DataSet DSSource, Veldabex.BizObjects.BOReports.ResultFormat resultFormat, bool multiPage): this()
		{
			// Both must be assigned before LoadData, which reads them while writing the tables.
			this.ResultFormat = resultFormat;
			this.MultiPage = multiPage;
			this.LoadData(DSSource, new System.IO.MemoryStream());
		}

		public ExcelFileHandler(DataTable DTSource): this()
		{
			this.LoadData(DTSource, new System.IO.MemoryStream());
		}

		#endregion
		
		#region LoadData


		public void LoadData(DataSet DataSource, System.IO.MemoryStream outputStream)
		{
			if(DataSource == null)
			{
				throw new Exception("DataSource DataSet is null in LoadData");
			}

			this._dataStream = outputStream;

			WriteDataTables(DataSource);			
			// Read after WriteDataTables has saved into the stream, so it is the full workbook
			// size.
			this._fileSize	= this._dataStream.Length;
		}

		/// <summary>
		/// firstLines must not be null either: the PlainTable branch reads its extended properties.
		/// </summary>
		public void LoadData(DataTable firstLines,DataTable dataSource, System.IO.MemoryStream outputStream)
		{
			if(dataSource == null)
			{
				throw new Exception("DataSource DataSet is null in LoadData");
			}

			this._dataStream = outputStream;

			// Starts a fresh one-sheet workbook, discarding anything written before.
			this._xlsFile.NewFile(1);
			this._xlsFile.ActiveFileName = "MDA";
			
			// Lead-in lines are written plain and without headers, and the returned count becomes
			// the main table's offset. E.g. two lead-in rows return 3, so they fill rows 1-2, row
			// 3 stays empty and the main table's headers go to row 4.
			this.NiceFormat = false;
			int offset = WriteDataTable(firstLines, null, 1, 0 ,BizObjects.BOReports.ResultFormat.PlainTable, false);
			// The main table gets bordered, wrapped cells unless its own NiceFormat property says
			// otherwise; the flag stays true afterwards.
			this.NiceFormat = true;
			WriteDataTable(dataSource,null, 1, offset, BizObjects.BOReports.ResultFormat.PlainTable);

			this._xlsFile.Save(this._dataStream, TFileFormats.Xlsx);
			this._fileSize	= this._dataStream.Length;
		}

		public void LoadData(DataTable DataSource, System.IO.MemoryStream outputStream)
		{
			if(DataSource == null)
			{
				throw new Exception("DataSource DataSet is null in LoadData");
			}

			this._dataStream = outputStream;

			this._xlsFile.NewFile(1);
			this._xlsFile.ActiveFileName = "MDA";

			// A single table at the top of sheet 1, with headers unless its IncludeHeaders
			// extended property is false.
			WriteDataTable(DataSource,null, 1, 0, BizObjects.BOReports.ResultFormat.PlainTable);

			this._xlsFile.Save(this._dataStream, TFileFormats.Xlsx);
			this._fileSize	= this._dataStream.Length;
		}		
		#endregion


		#region WriteDataTable(s)

		/// <summary>
		/// Both paths build a fresh workbook and save it into _dataStream.
		/// </summary>
		public void WriteDataTables(DataSet dataTables)
		{
			if(this.MultiPage)
			{
				this.WriteDataTablesMultiPage(dataTables);
			}
			else
			{
				this.WriteDataTablesSinglePage(dataTables);
			}	
		}

		public void WriteDataTablesSinglePage(DataSet dataTables)
		{
			
			// init file
			this._xlsFile.NewFile(1);
			this._xlsFile.ActiveFileName = "MDA";
			
			// Parameters go first at the top of the sheet; the returned value is the next offset,
			// 1 plus one row per parameter column in the unstyled layout.
			int offset = this.WriteParameters(dataTables,1, 0 );

			for(int i = 0; i < dataTables.Tables.Count; i++)
			{
				DataTable dataTable =dataTables.Tables[i];

				// Skips the parameters table (compared case-insensitively) and any table whose
				// name contains _style (case-sensitive); the latter only serve as layout for their
				// base table.
				if(!dataTable.TableName.ToLower().Equals("_parameters") && dataTable.TableName.IndexOf("_style") <= -1)
				{
					// Offsets accumulate because each call returns 1 plus its header and data
					// rows, leaving one empty row between tables. E.g. after 3 parameter rows
					// offset is 4, row 4 stays blank, a table with headers and 2 rows fills rows
					// 5-7 and returns 4, and the next table starts after blank row 8.
					offset += this.WriteDataTable(dataTable,GetStyleTable(dataTables, dataTable.TableName),1,offset, this.ResultFormat);
				}

			}

			this._xlsFile.Save(this._dataStream, TFileFormats.Xlsx);
		}
		
		public void WriteDataTablesMultiPage(DataSet dataTables)
		{
			// init file
			this._xlsFile.NewFile(this.GetNormalTablesCount(dataTables) + 1);
			this._xlsFile.ActiveFileName = "MDA";
			// These names are temporary: WriteDataTable renames each sheet it writes to SheetN, so
			// only an unwritten sheet, such as sheet 1 without parameters, keeps its plain number.
			this.RenameSheets();

			int ActiveSheet = 1;

			// Post-increment moves the counter to 2 even when no parameters are written, so each
			// table lands on one of the sheets counted for NewFile.
			WriteParameters(dataTables, ActiveSheet++ ,0);

			for (int i = 0; i < dataTables.Tables.Count; i++)
			{
				DataTable dataTable =dataTables.Tables[i];

				if(!dataTable.TableName.ToLower().Equals("_parameters") && dataTable.TableName.IndexOf("_style") <= -1)
				{
					// Every table starts at row 1 of its own sheet, so the returned row count is
					// not needed.
					this.WriteDataTable(dataTable,GetStyleTable(dataTables, dataTable.TableName),ActiveSheet++,0, this.ResultFormat);
				}
			}

			// The saved workbook opens on the first sheet.
			this._xlsFile.ActiveSheet = 1;
			this._xlsFile.Save(this._dataStream, TFileFormats.Xlsx);
		}


		/// <summary>
		/// Uses the same name filter as the writers, so the sheet count matches the tables actually
		/// written.
		/// </summary>
		public int GetNormalTablesCount(DataSet dsSource)
		{
			int i = 0;
			foreach (DataTable dt in dsSource.Tables)
			{
				if (!dt.TableName.ToLower().Equals("_parameters") && dt.TableName.IndexOf("_style") == -1)
				{
					i++;
				}
			}
			return i;
		}

		/// <summary>
		/// Returns the layout table named TableName + _style, or null, in which case the table is
		/// written without a layout.
		/// </summary>
		private DataTable GetStyleTable(DataSet dsSource, string TableName)
		{
			DataTable dtStyle = null;

			if (dsSource.Tables.Contains(TableName + "_style"))
			{
                dtStyle = dsSource.Tables[TableName + "_style"];
            }
			return dtStyle;
		}




		/// <summary>
		/// Writes the first table named _parameters (any case) in Parameters format and returns
		/// WriteDataTable's row count; with a null DataSet or no such table, returns the given
		/// offset unchanged. At offset 0, as both callers use, these agree on the next free offset.
		/// </summary>
		public int WriteParameters(DataSet dataSet, int ActiveSheet, int offset)
		{
			if(dataSet == null)
			{
				return offset;
			}
			
			foreach(DataTable transport in dataSet.Tables)
			{
				if(transport.TableName.ToLower().Equals("_parameters"))
				{
					return WriteDataTable(transport,null, ActiveSheet, offset, Veldabex.BizObjects.BOReports.ResultFormat.Parameters);
				}
			}	
			return offset;
		}

        internal int WriteDataTable(DataTable dataTableData, DataTable dataTableFormatInfo, int ActiveSheet, int offset, Veldabex.BizObjects.BOReports.ResultFormat resultFormat)
        {
			bool includeHeaders = true;
			// The property, if present, must hold a bool or the cast throws; when absent, headers
			// are included.
			if (dataTableData.ExtendedProperties.ContainsKey("IncludeHeaders"))
            {
				includeHeaders = (bool)dataTableData.ExtendedProperties["IncludeHeaders"];
			}
			return WriteDataTable(dataTableData, dataTableFormatInfo, ActiveSheet, offset, resultFormat, includeHeaders);
		}

        internal int WriteDataTable(DataTable dataTableData, DataTable dataTableFormatInfo, int ActiveSheet, int offset, Veldabex.BizObjects.BOReports.ResultFormat resultFormat, bool includeHeaders)
		{
			// Compared with the static exportColumnNamesPosition to decide on headers; it stays 0
			// here.
			int row = 0;
			// Row counter relative to offset, starting at 1; its final value is returned and used
			// by callers as the next offset.
			int yOffset = 1; 
            int xOffset = 1;
			this._xlsFile.ActiveSheet = ActiveSheet;
			// Each written sheet is named SheetN, replacing names set by RenameSheets.
			this._xlsFile.SheetName = string.Format("Sheet{0}", ActiveSheet.ToString());

			try
			{
				// Formats not handled below write nothing and return 1.
				switch(resultFormat)
				{
					case Veldabex.BizObjects.BOReports.ResultFormat.NoResult:
					case Veldabex.BizObjects.BOReports.ResultFormat.ExecuteReader:
					// One message row, so the returned count is 2.
					this._xlsFile.SetCellValue( 1+offset, 1, "Report defines that no result is returned!");
						yOffset++;
						break;

					case Veldabex.BizObjects.BOReports.ResultFormat.Parameters:

						DataRow dataRowData = null;
						// in case no one single records was returned
						if(dataTableData.Rows.Count >0 )
						{
							// Only the first data row is used; parameters are laid out by column,
							// not by row.
							dataRowData = dataTableData.Rows[0];
						}

                        // does one wants style support?
                        if (dataTableFormatInfo == null)
                        {
                            int colIndex = 0;
                            // Unstyled layout: one sheet row per column, label with a trailing
                            // colon in column 1 and the typed value in column 2. E.g. 3 parameter
                            // columns fill rows 1-3 after offset and return 4.
                            foreach (DataColumn xc in dataTableData.Columns)
                            {
                                // it's caption or if this is empty, take the columnsName
                                string caption = (xc.Caption == string.Empty) ? xc.ColumnName : xc.Caption;

                                this._xlsFile.SetCellValue(offset + yOffset, xOffset, string.Format("{0}:", caption));

                                // in case no one single records was returned
                                if (dataRowData != null)
                                {
                                    SetTypedField(this._xlsFile, offset + yOffset, xOffset + 1, dataRowData[colIndex]);
                                }
                                else
                                { 
                                   this._xlsFile.SetCellValue(offset + yOffset, xOffset +1, "No result returned from DB!");
                                }

                                yOffset++;
                                colIndex++;
                            }
                        }
                        else
                        {
                            // Builds key_N as the column name and value_N as the first row's value
                            // for each parameter column; DBNull becomes an empty string. Without
                            // a row, each value reports that, as in the unstyled branch.
                            Dictionary<string, object> parameterDict = new Dictionary<string, object>();
                            for (int columnIndex = 0; columnIndex < dataTableData.Columns.Count; columnIndex++)
                            {
                                parameterDict.Add(string.Format("key_{0}", columnIndex), dataTableData.Columns[columnIndex].ColumnName);
                                object fieldValue = dataRowData != null ? dataRowData[columnIndex] : "No result returned from DB!";
                                if (DBNull.Value.Equals(fieldValue))
                                {
                                    fieldValue = string.Empty;
                                }

                                parameterDict.Add(string.Format("value_{0}", columnIndex), fieldValue);
                            }

                            // Row 0 and column 0 of the layout table are skipped; each later row
                            // becomes one sheet row, read as caption/value column pairs from
                            // column 1.
                            for (int infoRowIndex = 1; infoRowIndex < dataTableFormatInfo.Rows.Count; infoRowIndex++)
                            {
                                DataRow dataFormatInfoRow = dataTableFormatInfo.Rows[infoRowIndex];

                                int colIndex = 1;
                                // Rounds down to whole pairs: with 6 columns, (5/2)*2+1 = 5, so
                                // pairs (1,2) and (3,4) are read and column 5 is ignored; 5
                                // columns also give 5.
                                int maxCol = (((dataTableFormatInfo.Columns.Count - 1) / 2) * 2 + 1);
                                int xOffset2 = xOffset;
                                while (colIndex < maxCol)
                                {
                                    string caption = dataFormatInfoRow[colIndex].ToString().Trim();
                                    string value = dataFormatInfoRow[colIndex + 1].ToString();
                                    colIndex = colIndex + 2;

                                    //replace when needed
                                    if (value != "")
                                    {
                                        // Only reached for non-empty values: empty cells write
                                        // nothing and do not move xOffset2, so later values shift
                                        // left, while an &nbsp; placeholder becomes an empty cell
                                        // that does take a column.
                                        if (value == null || value.Equals("&nbsp;") || value.Equals("&nbsp"))
                                        {
                                            value = "";
                                        }
                                        // Use TypedField to keep number and date formatting
                                        object typedValue = null;


                                        // Scans for {token} placeholders: foundEnd holds the
                                        // opening brace's index and foundStart whether one is
                                        // open. A second { directly after an opening one is
                                        // removed and closes the scan, so {{name} stays as the
                                        // literal text {name}.
                                        int strIndex = 0, foundStart = 0, foundEnd = -1;
                                        for (; strIndex < value.Length; strIndex++)
                                        {
                                            switch (value[strIndex])
                                            {
                                                case '{':
                                                    if (foundStart == 0)
                                                    {
                                                        foundEnd = strIndex;
                                                        foundStart++;
                                                        continue;
                                                    }
                                                    if (foundEnd + 1 == strIndex)
                                                    {
                                                        // remove this '{'
                                                        value = value.Remove(strIndex, 1);
                                                        foundStart = 0;
                                                        strIndex--;
                                                    }
                                                    continue;

                                                case '}':
                                                    if (foundStart > 0)
                                                    {
                                                        foundStart--;
                                                        if (foundStart == 0 && strIndex - foundEnd > 1)
                                                        {
                                                            // Token names are lowercased, so {Value_0} matches
                                                            // value_0; empty braces and unknown names are left
                                                            // as text.
                                                            string tokenName = value.Substring(foundEnd + 1, strIndex - foundEnd - 1).ToLower();
                                                            if (parameterDict.ContainsKey(tokenName))
                                                            {
                                                                // When the placeholder is the whole cell, the raw
                                                                // object is kept so dates and numbers get typed
                                                                // formatting; e.g. {value_0} holding a DateTime
                                                                // becomes a dd.MM.yyyy date cell.
                                                                if (foundEnd == 0 && strIndex + 1 == value.Length)
                                                                {
                                                                    typedValue = parameterDict[tokenName];
                                                                }
                                                                string val = parameterDict[tokenName].ToString();
                                                                // Splices in the value's string form: a{key_0}b with
                                                                // key_0 = ID becomes aIDb, and strIndex moves to the
                                                                // last inserted character, 2, so scanning resumes
                                                                // after it without rereading inserted text.
                                                                value = (foundEnd > 0 ? value.Substring(0, foundEnd) : "") + val + (strIndex < value.Length - 1 ? value.Substring(strIndex + 1) : "");
                                                                strIndex = foundEnd + val.Length - 1;
                                                            }
                                                        }
                                                    }
                                                    continue;
                                            }
                                        }
                                        if (typedValue != null)
                                        {
                                            SetTypedField(this._xlsFile, offset + yOffset, xOffset2, typedValue);
                                        }
                                        else
                                        {
                                            this._xlsFile.SetCellValue(offset + yOffset, xOffset2, value);
                                        }
                                        xOffset2++;
                                    }
                                }
                                yOffset++;
                            }
                        }
						break;

					case Veldabex.BizObjects.BOReports.ResultFormat.PlainTable:

						// These indexes are only meaningful when niceFormat is true; otherwise
						// they stay 0 and are not used.
						int idxFormat = 0,idxNFormat = 0;
						bool niceFormat = this._niceFormat;
						// A NiceFormat extended property, which must be a bool, overrides the
						// instance default for this table only.
						if (dataTableData.ExtendedProperties.ContainsKey("NiceFormat"))
						{
							niceFormat = (bool)dataTableData.ExtendedProperties["NiceFormat"];
						}

                        // init format
                        if (niceFormat)
						{
							var borderStyle = new TFlxBorders();
							borderStyle.SetAllBorders(TFlxBorderStyle.Medium, TExcelColor.FromArgb(0, 0, 0));
							TFlxBorders normalBorderStyle = new TFlxBorders ();
							normalBorderStyle.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(0, 0, 0));
							TFlxFormat xlsFormatHeader	= (TFlxFormat)this._xlsFile.GetDefaultFormat.Clone();
							TFlxFormat xlsFormatNormal	= (TFlxFormat)this._xlsFile.GetDefaultFormat.Clone();
							xlsFormatHeader.Borders = borderStyle;
							xlsFormatNormal.Borders = normalBorderStyle;

							xlsFormatHeader.HAlignment = THFlxAlignment.center;
							xlsFormatHeader.VAlignment = TVFlxAlignment.center;
							xlsFormatHeader.WrapText = true;

							xlsFormatNormal.VAlignment = TVFlxAlignment.center;
							xlsFormatNormal.WrapText = true;

							// Two new formats are added on every call: bordered, centred, wrapped
							// headers and thin-bordered, wrapped data cells.
							idxFormat	= this._xlsFile.AddFormat(xlsFormatHeader);
							idxNFormat  = this._xlsFile.AddFormat(xlsFormatNormal);
						}
						// Headers need both the flag and the static position to be 0; otherwise
						// data starts at row 1 after offset.
						if (includeHeaders == true && ExcelFileHandler.exportColumnNamesPosition == row)
						{ 
							bool allEmpty = true;
							foreach (DataColumn xc in dataTableData.Columns)
							{		
								// Records whether every caption is empty; the cells still receive
								// the column names.
								allEmpty &= string.IsNullOrEmpty(xc.Caption);
								// it's caption or if this is empty, take the columnsName
								string caption = (xc.Caption == string.Empty) ? xc.ColumnName : xc.Caption;
								this._xlsFile.SetCellValue(1 + offset, xOffset, caption);
								if(niceFormat)
								{
									this._xlsFile.SetCellFormat(1 + offset, xOffset, idxFormat);

									this._xlsFile.SetColWidth(xOffset, (int)(ExcelMetrics.ColMult(this._xlsFile) * this.ColumnWidth));
								}
								++xOffset;
							}

							// set rows AutoFit after all Cells are set
							if(niceFormat)
							{
							    // Autofits the header row only after all captions are in, with an
							    // extra height factor of 1.8.
							    this._xlsFile.AutofitRow(1 + offset, false, 1.8f);
                            }
							// If every caption is empty, yOffset stays 1, so the first data row is
							// written into the header row.
							if (!allEmpty)
							{
								yOffset++;
							}
						}

						// set all data
						foreach(DataRow xr in dataTableData.Rows)
						{
							int col = 1;
							foreach (DataColumn xc in dataTableData.Columns)
							{
								if(niceFormat)
								{
									// The border format is set first because SetTypedField copies
									// the cell's current format and only replaces its number
									// format, so the borders are kept.
									this._xlsFile.SetCellFormat(yOffset+offset,col, idxNFormat);
								}
								this.SetTypedField(this._xlsFile, yOffset+offset,col,xr,xc.ColumnName);
								col ++;
							}
							if(niceFormat)
							{
								this._xlsFile.AutofitRow(yOffset+offset, false, 1.5f);
							}
							yOffset++;
						}
						break;
				}
			}
			catch(Exception e)
			{
                throw e;
			}
			// Returns 1 plus the header row plus the data rows, e.g. 5 for headers and 3 rows;
			// callers add it to their offset.
			return yOffset;
		}

       

        #endregion

        #region RenderResponse
        /// <summary>
        /// RenderStreamToResponse
        /// </summary>
        /// <param name="context"></param>
        public void RenderStreamToResponse(HttpContext context)
		{
			//Clears all content output from the buffer stream
			context.Response.Clear();
			// Clears all headers and content output from the buffer stream.
			context.Response.ClearContent();
			// Clears all headers from the buffer stream.
			context.Response.ClearHeaders();
			//Removes all cookies in the collection.
			context.Response.Cookies.Clear();
			//Gets or sets the cache-control header
			//Sets the Cache-Control HTTP header to private so downstream proxies (e.g.those between the server and client) know not to cache the content. 
			//Sets the Cache-Control HTTP header to private so downstream proxies (e.g.those between the server and client) know not to cache the content. 
			context.Response.Cache.SetCacheability(HttpCacheability.Private);  //apply Cache-Control: private to Response Header
			//Gets or sets the value of the Cache-Control HTTP header.
			//HTTP/1.1 header that is used to specify directives that must be obeyed by all caching mechanisms along the request/response chain.
			context.Response.CacheControl = "private"; //this will set cache-control: private to Response Header
			//Gets or sets the HTTP character set of the output stream.
			context.Response.ContentEncoding = this._encoding;  //will set charset=utf-8; to content type
			
			//Appends a HTTP header to the output stream. IE does not know if the Content-Length size is bytes or not, so it relys on everything to return in bytes depending upon the Content-Type
			context.Response.AppendHeader("Content-Length", this._dataStream.Length.ToString());
			//if page is external, pragma tells the browser if it should use the local cachec version, if any, or to refresh from the site.
			context.Response.AppendHeader("Pragma", "cache");
			//time to wait before trying to reconnect
			context.Response.AppendHeader("Expires", "60");
			//Gets or sets the HTTP MIME type of the output stream. application/XLS
			context.Response.ContentType = this._contentType;

			//Open/Save/Cancel window. size=16730 for showing the file size, but this is ignored by most browsers
			context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + this._fileName + "\"; size=" + this._dataStream.Length.ToString() + "; creation-date=" + DateTime.Now.ToString() + "; ");
			//Writes the stream content the HTTP output content stream.
			this._dataStream.WriteTo(context.Response.OutputStream);
			//Sends all currently buffered output to the client.
			context.Response.Flush();
			//Sends all currently buffered output to the client, stops execution if the page, and raises the EndRequest event.
			context.Response.End();  //File appears to be corrupt without this call.
		}
		#endregion

		#region SetTypedField

		
		
		/// <summary>
		/// Looks the value up by column name and delegates to the object overload.
		/// </summary>
		internal void SetTypedField(XlsFile file,int rowID,int colID,DataRow row, string fieldName)
		{
			SetTypedField(file,rowID,colID, row[fieldName]);
		}
		
		/// <summary>
		/// Copies the target cell's current format, picks a number format by the value's type, adds
		/// it to the workbook and writes the value with that index. val must not be null, since the
		/// fallback branch calls ToString on it.
		/// </summary>
		internal void SetTypedField(XlsFile file, int rowID, int colID, object val)
		{
			TFlxFormat currFormat=file.GetFormat(file.GetCellFormat(rowID,colID));
			int newIndex = 0;
			
			if (val is DateTime) 
			{
				// Dates get a day.month.year display format.
				currFormat.Format = "dd.MM.yyyy";
				newIndex = file.AddFormat(currFormat);
			} 
			else if (val is float || val is double || val is decimal) 
			{
				currFormat.Format = "0.00";
				newIndex = file.AddFormat(currFormat);
			} 
			else if (val is short || val is int || val is long || val is byte) 
			{
				// Only short, int, long and byte get this format; other integer types such as uint
				// or sbyte fall through to the text branch.
				currFormat.Format = "0";
				newIndex = file.AddFormat(currFormat);
			}
			else
            {
				// Anything else, including DBNull, whose ToString is empty, becomes text with the
				// cell's format unchanged.
				val = val.ToString();
				newIndex = file.AddFormat(currFormat);
			}
			
			file.SetCellValue(rowID, colID, val, newIndex);
		}
		#endregion

		
		#region private methods 
		/// <summary>
		/// Names sheets 1 to SheetCount by number and reactivates sheet 1.
		/// </summary>
		internal void RenameSheets()
		{
			for(int iSheet=1; iSheet<=this._xlsFile.SheetCount; iSheet++)
			{
				this._xlsFile.ActiveSheet = iSheet;
				this._xlsFile.SheetName	= iSheet.ToString();
			}

			this._xlsFile.ActiveSheet = 1;
		}

		/// <summary>
		/// Uploads the stream's bytes as an export file for the given mandator and user and returns
		/// the new file id, then closes and drops the stream. Later calls therefore return
		/// Guid.Empty, and RenderStreamToResponse must run before this.
		/// </summary>
		public System.Guid GetFileID(System.Guid mandator_id, int user_id)
		{
			System.Guid retVal = System.Guid.Empty;
			if (this._dataStream != null)
			{
				// The generated file name is passed as both names, with the content type set in
				// the constructor.
				retVal = BizObjects.BOFiles.UploadNewFile(mandator_id, this._fileName, this._fileName,
					"Exported File" , this._contentType, BizObjects.BOFiles.FileClasses.Exports , this._dataStream.ToArray(), null, user_id);
				this._dataStream.Close();
				this._dataStream.Dispose();
				this._dataStream = null;
			}

			return retVal;	
		}
		#endregion
	}
}
