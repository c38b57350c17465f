/*
 * Tests the Exporter in three ways: writing text lines, key/value pairs and DataTables into a
 * stored CSV file, registering download or error scripts on the page, and building a participant
 * list through ParticipantListExportHelper. Each test builds a context and page from TestData and
 * drives the exporter. It then reads the stored file row back through BOFiles.SelectFile and
 * decodes its bytes as windows-1252. The expected strings fix the exact CSV layout: semicolon
 * separators, doubled inner quotes and a trailing "\r" after the table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Export.ParticipantList;
using Veldabex.BizObjects;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class ExporterTests
    {
        private static readonly string NL = Environment.NewLine;

        /// <summary>
        /// Two rows with umlauts and an embedded quoted "Jr", so the expected text shows both the
        /// encoding and the quote escaping. Only the "name" column has a Caption, so headers show
        /// "Name" from the caption but "city" from the column name.
        /// </summary>
        internal static DataTable Participants()
        {
            var table = new DataTable("Participants");
            table.Columns.Add("name", typeof(string)).Caption = "Name";
            table.Columns.Add("city", typeof(string));
            table.Rows.Add("Müller", "Köln");
            table.Rows.Add("Smith \"Jr\"", "Bonn");
            return table;
        }

        /// <summary>
        /// Returns the stored file row through the out parameter and its filedata decoded as
        /// windows-1252, the code page every expected string here assumes.
        /// </summary>
        private static string StoredText(Guid fileId, out DataRow row)
        {
            row = BOFiles.SelectFile(fileId);
            return Encoding.GetEncoding("windows-1252").GetString((byte[])row["filedata"]);
        }

        [Fact]
        public void CsvExport_StoresWrittenLinesAndRegistersScripts()
        {
            var context = TestData.CreateContext();
            var page = TestData.CreatePage(context);
            var exporter = new Exporter(context, page, TestData.CreateUser());

            // The expected stored name is a date, an underscore, digits, an underscore, then this
            // name with "Ü" spelled "Ue" and both the colon and the space turned into underscores,
            // so ": " becomes "__".
            exporter.CreateUniqueFile("Übersicht: 2027.csv");
            exporter.WriteLine("Participants");
            exporter.WriteKeyValuePair("Course", "Grundlagen & mehr");
            exporter.WriteDataTable(Participants(), 1);
            Guid fileId = exporter.GetFileID();

            DataRow row;
            string text = StoredText(fileId, out row);
            Assert.Matches(@"^\d{4}-\d{2}-\d{2}_\d+_Uebersicht__2027\.csv$", row["filename"].ToString());
            Assert.Equal("text/comma-separated-values", row["mimeType"]);
            // WriteLine text stays unquoted, while key/value and table cells are quoted and joined
            // by ';' with inner quotes doubled. With 1 as the second argument to WriteDataTable,
            // the header line sits between the first and second data rows.
            Assert.Equal("Participants" + NL + "\"Course\";\"Grundlagen & mehr\"" + NL +
                         "\"Müller\";\"Köln\"" + NL + "\"Name\";\"city\"" + NL + "\"Smith \"\"Jr\"\"\";\"Bonn\"" + NL + "\r", text);

            // Redirect must register exactly one startup script, and it opens the download page
            // for this file id.
            exporter.Redirect();
            Assert.Contains("window.open('/app/Common/FileDownload.aspx?fileId=" + fileId, TestData.StartupScripts(page).Single());
            Assert.EndsWith(fileId + "&fileName=" + row["filename"], exporter.GetFileURL());
        }

        [Fact]
        public void RedirectToError_ShowsTheMessageAsWritten()
        {
            var context = TestData.CreateContext();
            var page = TestData.CreatePage(context);
            new Exporter(context, page, TestData.CreateUser()).RedirectToError("Can't export: 50% done");

            // The single quote is escaped with a backslash for the JavaScript string literal, and
            // the '%' and ':' pass through unchanged.
            Assert.Contains("alert('Can\\'t export: 50% done');", TestData.StartupScripts(page).Single());
        }

        [Fact]
        public void ParticipantListCsv_HoldsHeadlineListTableAndFooter()
        {
            var context = TestData.CreateContext();
            var page = TestData.CreatePage(context);
            // A verbatim string, so "\n" is a backslash and an 'n', not a line break; the expected
            // output shows it split into two lines.
            var subHeadline = new StringBuilder(@"Date: 01.03.2027\nTrainer: Smith");

            // Expected layout: headline, blank line, the sub-headline lines, blank line, list
            // title, blank line, the table with its header first, the "\r", then the footer text
            // "Signed" and a blank line.
            Exporter exporter = ParticipantListExportHelper.HandleCSVExport(null, context, page, TestData.CreateUser(), "participants",
                "Training list", subHeadline, "Signed", "All participants", Participants());

            DataRow row;
            string text = StoredText(exporter.GetFileID(), out row);
            Assert.Equal("Training list" + NL + NL + "Date: 01.03.2027" + NL + "Trainer: Smith" + NL + NL + "All participants" + NL + NL +
                         "\"Name\";\"city\"" + NL + "\"Müller\";\"Köln\"" + NL + "\"Smith \"\"Jr\"\"\";\"Bonn\"" + NL + "\r" +
                         NL + "Signed" + NL + NL, text);
            // The stored file name ends with the "participants" name argument plus ".csv".
            Assert.EndsWith("_participants.csv", row["filename"].ToString());
        }
    }
}
