/*
 * Builds downloadable participant list files as Excel, Excel-PDF or CSV. GetExporterForMandator
 * picks the Excel or Excel-PDF path from the mandator's mail settings. Both of those paths share
 * GetDataSetToExport, which stacks a header table, the participants table and an optional footer
 * table into one DataSet. That DataSet is loaded into a file handler backed by a MemoryStream. The
 * CSV path is separate: it writes headline, sub-headline, list name, the user table and the footer
 * line by line into a new Exporter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;

namespace Export.ParticipantList
{
    public class ParticipantListExportHelper
    {
        /// <summary>
        /// The format comes from the mandator's training mail settings. Only Excel and ExcelPdf
        /// return a handler, and ExcelPdf always takes the landscape default.
        /// </summary>
        public static Veldabex.Export.IUploadableFileHandler GetExporterForMandator(Mandator mandator, string headline, string subHeadline, string footer, string exportFileName, DataTable participants)
        {
            var mandatorExportFormat = mandator.VeldabexSettings.Features.Trainings.MailSettings.GetParticipantListExportFormat();

            switch (mandatorExportFormat)
            {
                case ExportFormat.Excel:
                    return HandleExcelExport(headline, subHeadline, footer, exportFileName, participants);

                case ExportFormat.ExcelPdf:
                    return HandleExcelPdfExport(headline, subHeadline, footer, exportFileName, participants);

                default:
                    // Any other format value throws here, so callers never receive a null handler.
                    throw new NotImplementedException(string.Format("The export format '{0}' is not yet supported for participant list export.", mandatorExportFormat));
            }
        }

        public static Veldabex.Export.ExcelFileHandler HandleExcelExport(string headline, string subHeadline, string footer, string exportFileName, DataTable participants)
        {
            var exportingDataSet = GetDataSetToExport(headline, subHeadline, footer, participants);

            var exportFileHandler = new Veldabex.Export.ExcelFileHandler(new MemoryStream())
            {
                ResultFormat = Veldabex.BizObjects.BOReports.ResultFormat.XLS
            };

            // A name without an extension borrows the extension of the handler's default FileName,
            // so "Participants" becomes "Participants" plus that extension. A name that already
            // has an extension is kept as given.
            if (string.IsNullOrEmpty(Path.GetExtension(exportFileName)))
                exportFileName += Path.GetExtension(exportFileHandler.FileName);

            exportFileHandler.FileName = exportFileName;

            exportFileHandler.LoadData(exportingDataSet, exportFileHandler.DataStream);

            return exportFileHandler;
        }

        /// <summary>
        /// Works the same way as HandleExcelExport but uses the PDF-capable handler and passes
        /// through the landscape flag.
        /// </summary>
        public static Veldabex.Export.ExcelPdfFileHandler HandleExcelPdfExport(string headline, string subHeadline, string footer, string exportFileName, DataTable participants, bool printLandscape = true)
        {
            var exportingDataSet = GetDataSetToExport(headline, subHeadline, footer, participants);

            var exportFileHandler = new Veldabex.Export.ExcelPdfFileHandler(new MemoryStream())
            {
                ResultFormat = Veldabex.BizObjects.BOReports.ResultFormat.XLS,
                PrintLandscape = printLandscape,
            };

            if (string.IsNullOrEmpty(Path.GetExtension(exportFileName)))
                exportFileName += Path.GetExtension(exportFileHandler.FileName);

            exportFileHandler.FileName = exportFileName;

            exportFileHandler.LoadData(exportingDataSet, exportFileHandler.DataStream);

            return exportFileHandler;
        }

        /// <summary>
        /// Adds tables in a fixed order: header first, then participants, then the footer if there
        /// is one. This order is the order the output sections follow.
        /// </summary>
        private static DataSet GetDataSetToExport(string headline, string subHeadline, string footer, DataTable participants)
        {
            DataSet exportingDataSet = new DataSet();

            DataTable headerTable = new DataTable();
            headerTable.Columns.Add(new DataColumn("text", typeof(string)));

            // The header table is marked not nice-formatted and without column headers, so only
            // its text rows are emitted.
            SetNiceFormat(headerTable, false);
            SetIncludeHeaders(headerTable, false);

            DataRow headerRow = headerTable.NewRow();
            headerRow["text"] = headline;
            headerTable.Rows.Add(headerRow);

            // Each sub-headline line becomes its own row under the headline row. Null or empty
            // text adds nothing.
            if (!string.IsNullOrEmpty(subHeadline))
            {
                foreach (var line in SplitAndTrimLines(subHeadline))
                {
                    DataRow subHeaderRow = headerTable.NewRow();
                    subHeaderRow["text"] = line;
                    headerTable.Rows.Add(subHeaderRow);
                }
            }

            exportingDataSet.Tables.Add(headerTable);

            // This sets the flag on the caller's own table, so the caller sees the change too.
            SetNiceFormat(participants, true);

            // Remove the table from it's original data set, so that it can be added to this one.
            if (participants.DataSet != null)
                participants.DataSet.Tables.Remove(participants);
            // A DataTable can belong to only one DataSet, and Tables.Add throws if it is still
            // attached elsewhere. The caller's original data set no longer contains this table
            // afterwards.
            exportingDataSet.Tables.Add(participants);

            // The footer table is added last, so it follows the participants, as in the CSV list.
            if (!string.IsNullOrEmpty(footer))
            {
                // Clone copies the single text column but no rows. The header table has already
                // been added to the DataSet and got a default name, so the clone would share that
                // name. Renaming it keeps Tables.Add from throwing on a duplicate name.
                var footerTable = headerTable.Clone();
                footerTable.TableName = "FooterTable";

                foreach (var line in SplitAndTrimLines(footer))
                {
                    DataRow footerRow = footerTable.NewRow();
                    footerRow["text"] = line;
                    footerTable.Rows.Add(footerRow);
                }

                exportingDataSet.Tables.Add(footerTable);
            }

            return exportingDataSet;
        }

        /// <summary>
        /// Splits on line feeds and strips a trailing carriage return, so "a\r\nb" yields "a" and
        /// "b". Null or empty input yields no lines.
        /// </summary>
        private static IEnumerable<string> SplitAndTrimLines(string textToSplit)
        {
            if (string.IsNullOrEmpty(textToSplit))
                return Enumerable.Empty<string>();

            return textToSplit.Split('\n').Select(s => s.TrimEnd('\r'));
        }

        /// <summary>
        /// ExtendedProperties.Add throws when the key is already there, so an existing key is
        /// overwritten through the indexer instead.
        /// </summary>
        private static void SetNiceFormat(DataTable tableToReceiveSetting, bool isNiceFormat)
        {
            // If the key already exists, use the new value.
            if (tableToReceiveSetting.ExtendedProperties.ContainsKey("NiceFormat"))
            {
                tableToReceiveSetting.ExtendedProperties["NiceFormat"] = isNiceFormat;
                return;
            }

            // For new key, add the value.
            tableToReceiveSetting.ExtendedProperties.Add("NiceFormat", isNiceFormat);
        }

        private static void SetIncludeHeaders(DataTable tableToReceiveSetting, bool doIncludeHeaders)
        {
            // If the key already exists, use the new value.
            if (tableToReceiveSetting.ExtendedProperties.ContainsKey("IncludeHeaders"))
            {
                tableToReceiveSetting.ExtendedProperties["IncludeHeaders"] = doIncludeHeaders;
                return;
            }

            // For new key, add the value.
            tableToReceiveSetting.ExtendedProperties.Add("IncludeHeaders", doIncludeHeaders);
        }

        /// <summary>
        /// The incoming csvExporter value is replaced by a new Exporter before use. Blank lines
        /// separate the headline, sub-headline, list name and data.
        /// </summary>
        public static Veldabex.Export.Exporter HandleCSVExport(Veldabex.Export.Exporter csvExporter, HttpContext context, Page page, AppUser appUser, string exportFileName, string headline, StringBuilder subHeadline, string pageFooter, string listName, DataTable dtUsers)
        {
            csvExporter = new Veldabex.Export.Exporter(context, page, appUser);
            csvExporter.CreateUniqueFile(exportFileName, ".csv");
            csvExporter.WriteLine(headline);
            csvExporter.WriteLine("");
            // The separator is the two-character text backslash followed by n, not a line break.
            // Real newlines inside the sub-headline stay within one snippet.
            foreach (var snippet in subHeadline.ToString().Split(new string[] { @"\n" }, StringSplitOptions.None))
            {
                csvExporter.WriteLine(snippet);
            }

            csvExporter.WriteLine("");
            csvExporter.WriteLine(listName);
            csvExporter.WriteLine("");
            csvExporter.WriteDataTable(dtUsers, 0);

            // The footer is written as a single line framed by blank lines, without splitting it
            // into separate lines.
            if (!string.IsNullOrEmpty(pageFooter))
            {
                csvExporter.WriteLine("");
                csvExporter.WriteLine(pageFooter);
                csvExporter.WriteLine("");
            }

            return csvExporter;
        }
    }
}
