/*
 * Maps an export format to a new IFileHandler and, depending on the overload, fills it with a
 * DataSet or DataTable before returning it. Overloads that take data either pass it to the
 * handler's constructor or build the handler empty, set Encoding (and for CSV the ResultFormat)
 * and then call LoadData with a fresh MemoryStream. When no Encoding is passed, the configured
 * stats export encoding is the default. XML and EXCEL_PDF have no case in any overload, so the
 * result is null for them and callers must check it.
 */
using System;
using System.Text;
using System.Data;

using FlexCel.Core;
using Veldabex.ConfigurationSections;

namespace Veldabex.Export
{
    public class FileHandlerFactory
    {

        /// <summary>
        /// CSV is configured step by step: Encoding and ResultFormat must be set before LoadData so
        /// the data is written with them.
        /// </summary>
        public static IFileHandler GetObject(Helper.ExportFormat format, DataSet dataSetSource, Veldabex.BizObjects.BOReports.ResultFormat resultFormat, bool multiPage, Encoding encoding)
        {
            IFileHandler ret = null;
            switch (format)
            {
                case Helper.ExportFormat.EXCEL:
                    // Excel gets the result format and the multi-page flag through its
                    // constructor; the encoding argument is not used for it.
                    ret = new ExcelFileHandler(dataSetSource, resultFormat, multiPage);
                    break;

                case Helper.ExportFormat.CSV:
                    ret = new CSVFileHandler();
                    ret.Encoding = encoding;
                    ret.ResultFormat = resultFormat;
                    ret.LoadData(dataSetSource, new System.IO.MemoryStream());
                    break;

                case Helper.ExportFormat.PDF:
                    // Only the data reaches the PDF handler here. resultFormat and multiPage are
                    // dropped, so it writes with its constructor defaults: the LIST format and the
                    // configured encoding.
                    ret = new PDFFileHandler(dataSetSource);
                    break;
               
            }
            return ret;
        }

        public static IFileHandler GetObject(Helper.ExportFormat format, DataSet dataSetSource, Veldabex.BizObjects.BOReports.ResultFormat resultFormat, bool multiPage)
        {
            // Encoding.GetEncoding throws if the configured name is not a known encoding, so a bad
            // setting fails here before any handler is built.
            Encoding encoding = Encoding.GetEncoding(VeldabexConfiguration.ImportExport.StatsExportEncoding.String);
            return GetObject(format, dataSetSource, resultFormat, multiPage, encoding);
        }

        public static IFileHandler GetObject(Helper.ExportFormat format, DataSet dataSetSource)
        {
            IFileHandler ret = null;
            switch (format)
            {
                case Helper.ExportFormat.EXCEL:
                    ret = new ExcelFileHandler(dataSetSource);
                    break;

                case Helper.ExportFormat.CSV:
                    ret = new CSVFileHandler(dataSetSource);
                    break;

                case Helper.ExportFormat.PDF:
                    ret = new PDFFileHandler(dataSetSource);
                    break;

            }
            return ret;
        }

        public static IFileHandler GetObject(Helper.ExportFormat format, DataTable dataTableSource)
        {
            IFileHandler ret = null;
            switch (format)
            {
                case Helper.ExportFormat.EXCEL:
                    ret = new ExcelFileHandler(dataTableSource);
                    break;

                case Helper.ExportFormat.CSV:
                    ret = new CSVFileHandler(dataTableSource);
                    break;

                case Helper.ExportFormat.PDF:
                    ret = new PDFFileHandler(dataTableSource);
                    break;

            }
            return ret;
        }

        public static IFileHandler GetObject(Helper.ExportFormat format, DataTable dataTableSource, Encoding encoding)
        {
            IFileHandler ret = null;
            switch (format)
            {
                case Helper.ExportFormat.EXCEL:
                    // Handlers are created empty so that Encoding can be set before LoadData
                    // writes the data below; for PDF this replaces the encoding its constructor
                    // read from configuration.
                    ret = new ExcelFileHandler();
                    break;

                case Helper.ExportFormat.CSV:
                    ret = new CSVFileHandler();
                    break;

                case Helper.ExportFormat.PDF:
                    ret = new PDFFileHandler();
                    break;

            }
            if (ret != null)
            {
                ret.Encoding = encoding;
                ret.LoadData(dataTableSource, new System.IO.MemoryStream());
            }

            return ret;
        }

        /// <summary>
        /// Returns an empty handler; the caller loads data afterwards through the handler's
        /// LoadData methods.
        /// </summary>
        public static IFileHandler GetObject(Helper.ExportFormat format)
        {
            IFileHandler ret = null;
            switch (format)
            {
                case Helper.ExportFormat.EXCEL:
                    ret = new ExcelFileHandler();
                    break;

                case Helper.ExportFormat.CSV:
                    ret = new CSVFileHandler();
                    break;

                case Helper.ExportFormat.PDF:
                    ret = new PDFFileHandler();
                    break;

            }
            return ret;
        }
    }
}
