/*
 * Checks the export classes by reading back what they produce. Exporter builds a workbook cell by
 * cell and stores it through BOFiles, as XLSX or as PDF. ExcelExporter writes a workbook or a
 * control's HTML into the HTTP response. CalendarExcelExporter lays events into week or month
 * grids, and ParticipantListExportHelper picks an exporter from the mandator's format. Results are
 * taken from the stored file or from the TestRequest body and opened with FileReaders. Cells are
 * addressed 1-based through sheet.Cell, while NPOI's GetRow and GetCell stay 0-based.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using Export.ParticipantList;
using FlexCel.Core;
using NPOI.SS.UserModel;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class XlsExportTests
    {
        private static byte[] StoredFile(Guid fileId)
        {
            // Reads the stored bytes from the file row's filedata column.
            return (byte[])BOFiles.SelectFile(fileId)["filedata"];
        }

        private static Guid FileIdOf(string url)
        {
            // Takes the 36-character lowercase Guid after "fileId=" in the returned URL. With no
            // match, the empty group makes the Guid constructor throw.
            return new Guid(Regex.Match(url, "fileId=([0-9a-f-]{36})").Groups[1].Value);
        }

        /// <summary>
        /// The expected export of this tree is five rows: two table rows, the bold label, the
        /// checkbox and the highlighted label. The invisible label and the one marked
        /// ExcludeFromExport are skipped.
        /// </summary>
        private static Panel ControlTree()
        {
            var panel = new Panel();
            var table = new Table();
            for (int r = 0; r < 2; r++)
            {
                var row = new TableRow();
                row.Cells.Add(new TableCell { Text = r == 0 ? "Course" : "Basics" });
                row.Cells.Add(new TableCell { Text = r == 0 ? "Seats" : "12" });
                table.Rows.Add(row);
            }
            panel.Controls.Add(table);
            // Expected in the sheet as "Total <2> & more", with entities decoded and the inner
            // tags dropped.
            var bold = new Label { Text = "Total &lt;2&gt; &amp; <b>more</b>" };
            bold.Font.Bold = true;
            panel.Controls.Add(bold);
            // A checked box is expected to export as "x".
            panel.Controls.Add(new CheckBox { Checked = true });
            panel.Controls.Add(new Label { Text = "hidden", Visible = false });
            var excluded = new Label { Text = "excluded" };
            excluded.Attributes["ExcludeFromExport"] = "true";
            panel.Controls.Add(excluded);
            var highlighted = new Label { Text = "Note" };
            // Only one of the two classes has a style mapping, and that is enough for the italic
            // format.
            highlighted.Attributes["class"] = "text highlight";
            panel.Controls.Add(highlighted);
            return panel;
        }

        [Fact]
        public void ExporterXls_StoresCellsValuesTablesAndControls()
        {
            var context = TestData.CreateContext();
            var exporter = new Exporter(context, TestData.CreatePage(context), TestData.CreateUser());
            // The stored file name gets a prefix and ends in "_Overview.xlsx".
            exporter.InitExportToXLS("Overview.xlsx");
            // Key in A1, value in B1.
            exporter.ExportKeyValuePairToXls(1, 1, "Course", "Basics");
            // The date is written as 01.03.2027 in A2, and the last argument widens it by two
            // columns into the merged region A2:C2.
            exporter.ExportValueToXls(2, 1, new DateTime(2027, 3, 1), 2);
            // Header in row 4 and data in rows 5 and 6, each cell with a thin border; the check
            // reads row 6, column B.
            exporter.ExportDataTableToXLS(4, 1, ExporterTests.Participants(), 0, TFlxBorderStyle.Thin);
            var highlight = new TFlxFormat();
            highlight.Font.Style = TFlxFontStyles.Italic;
            exporter.AddStyleFormatMapping("highlight", highlight);
            // Starting at row 8, the five rows are 8 to 12, and row 13 stays empty.
            Assert.Equal(5, exporter.ExportHTMLcontrolToXLS(8, 1, ControlTree()));
            // The arguments are first row, first column, last row and last column, giving
            // Sheet1!$A$1:$B$12.
            exporter.SetPrintArea(1, 1, 12, 2);
            Guid fileId = exporter.FinishExportToXLSAndGetFileId();

            Assert.EndsWith("_Overview.xlsx", BOFiles.SelectFile(fileId)["filename"].ToString());
            IWorkbook book = FileReaders.Workbook(StoredFile(fileId));
            ISheet sheet = book.GetSheetAt(0);
            Assert.Equal(new[] { "Course", "Basics", "01.03.2027" }, new[] { sheet.Cell(1, 1), sheet.Cell(1, 2), sheet.Cell(2, 1) });
            Assert.Equal("A2:C2", sheet.GetMergedRegion(0).FormatAsString());
            Assert.Equal(new[] { "Name", "city", "Müller", "Köln", "Smith \"Jr\"" }, new[] { sheet.Cell(4, 1), sheet.Cell(4, 2), sheet.Cell(5, 1), sheet.Cell(5, 2), sheet.Cell(6, 1) });
            Assert.Equal(NPOI.SS.UserModel.BorderStyle.Thin, sheet.GetRow(5).GetCell(1).CellStyle.BorderBottom);
            Assert.Equal(new[] { "Course", "Seats", "Basics", "12", "Total <2> & more", "x", "Note", null },
                new[] { sheet.Cell(8, 1), sheet.Cell(8, 2), sheet.Cell(9, 1), sheet.Cell(9, 2), sheet.Cell(10, 1), sheet.Cell(11, 1), sheet.Cell(12, 1), sheet.Cell(13, 1) });
            // Zero-based row 9 is sheet row 10, the bold label.
            Assert.True(sheet.GetRow(9).GetCell(0).CellStyle.GetFont(book).IsBold);
            // Zero-based row 11 is sheet row 12, the label styled by the highlight mapping.
            Assert.True(sheet.GetRow(11).GetCell(0).CellStyle.GetFont(book).IsItalic);
            // Quotes are removed because the sheet name may be quoted in the stored print area.
            Assert.Equal("Sheet1!$A$1:$B$12", book.GetPrintArea(0).Replace("'", ""));
        }

        [Fact]
        public void ExporterPdf_StoresTheSheetAsPdf()
        {
            var context = TestData.CreateContext();
            var exporter = new Exporter(context, TestData.CreatePage(context), TestData.CreateUser());
            exporter.InitExportToXLS("Overview.pdf");
            exporter.ExportKeyValuePairToXls(1, 1, "Course", "Basics");
            exporter.ExportDataTableToXLS(3, 1, ExporterTests.Participants());

            // FinishExportToPDF(true) returns a URL, and the stored file is found through its
            // fileId parameter.
            byte[] pdf = StoredFile(FileIdOf(exporter.FinishExportToPDF(true)));
            string text = FileReaders.PdfText(pdf);
            // The expected text separates neighbouring cells by two spaces.
            Assert.Contains("Course  Basics", text);
            Assert.Contains("Smith \"Jr\"  Bonn", text);
            Assert.True(FileReaders.PdfIsLandscape(pdf));
        }

        [Fact]
        public void ExcelExporter_WritesSheetsAndResponses()
        {
            TestRequest request;
            var context = TestData.CreateContext(out request);
            var exporter = new ExcelExporter(context, TestData.CreatePage(context));
            var ds = new DataSet();
            ds.Tables.Add(ExporterTests.Participants());
            var more = ExporterTests.Participants();
            more.TableName = "More";
            ds.Tables.Add(more);
            // One sheet per table. With the argument 1, the first sheet leaves row 1 empty and
            // starts with the data, while the second sheet starts with its header row.
            exporter.WriteDataTables(ds, 1);
            exporter.RenderStreamToResponse();

            IWorkbook book = FileReaders.Workbook(request.Body.ToArray());
            Assert.Equal(2, book.NumberOfSheets);
            Assert.Null(book.GetSheetAt(0).Cell(1, 1));
            Assert.Equal("Müller", book.GetSheetAt(0).Cell(2, 1));
            Assert.Equal("Name", book.GetSheetAt(1).Cell(1, 1));
            // The workbook is sent inline under the name FileName.xlsx.
            Assert.Equal("inline;filename=FileName.xlsx", request.Headers["content-disposition"]);

            // A new context and request for each part, so each body holds only one export.
            context = TestData.CreateContext(out request);
            exporter = new ExcelExporter(context, TestData.CreatePage(context));
            // With 0, the header row is in row 1.
            exporter.WriteDataTable(ExporterTests.Participants(), 0);
            exporter.RenderStreamToResponse();
            Assert.Equal("Name", FileReaders.Workbook(request.Body.ToArray()).GetSheetAt(0).Cell(1, 1));

            context = TestData.CreateContext(out request);
            exporter = new ExcelExporter(context, TestData.CreatePage(context));
            exporter.RenderControlToExcel(new Label { Text = "Seats" });
            // The flush moves the buffered HTML into request.Body.
            context.Response.Flush();
            Assert.Equal("<span>Seats</span>", Encoding.UTF8.GetString(request.Body.ToArray()));
            // Control output is sent as an .xls attachment with the Excel content type.
            Assert.StartsWith("application/vnd.ms-excel", request.Headers["Content-Type"]);
            Assert.Equal("attachment;filename=FileName.xls", request.Headers["content-disposition"]);

            exporter = new ExcelExporter(context, TestData.CreatePage(context));
            exporter.Writer.Write("Seats;5");
            exporter.Writer.Flush();
            // Writer writes into the public _xlsStream, and it must be flushed before the bytes
            // appear there.
            Assert.Equal("Seats;5", Encoding.UTF8.GetString(exporter._xlsStream.ToArray()));
        }

        /// <summary>
        /// Each row tests where an event shows: a two-day event with a colour, a cancelled one
        /// without colour, one running over eleven days, and one ending on a morning. The rest
        /// cover one ending exactly at midnight, one on a Sunday, and one starting at midnight at
        /// the end of the month.
        /// </summary>
        private static DataTable CalendarEvents()
        {
            var table = new DataTable();
            foreach (string column in new[] { "title", "organizerTitle", "trainerNames", "location", "releasedSeatCount", "calendarColor" })
                table.Columns.Add(column);
            table.Columns.Add("startDate", typeof(DateTime));
            table.Columns.Add("endDate", typeof(DateTime));
            table.Columns.Add("isCancelled", typeof(bool));
            table.Rows.Add("Safety", "Academy", "Smith", "Room 1", "5", "#FF0000", new DateTime(2027, 3, 2, 9, 0, 0), new DateTime(2027, 3, 3, 17, 0, 0), false);
            table.Rows.Add("Old course", "", "", "", "0", "", new DateTime(2027, 3, 4, 10, 0, 0), new DateTime(2027, 3, 4, 12, 0, 0), true);
            table.Rows.Add("Fair", "", "", "", "", "", new DateTime(2027, 3, 6, 9, 0, 0), new DateTime(2027, 3, 16, 17, 0, 0), false);
            table.Rows.Add("Workshop", "", "", "", "", "", new DateTime(2027, 3, 8, 10, 0, 0), new DateTime(2027, 3, 10, 9, 30, 0), false);
            table.Rows.Add("Evening", "", "", "", "", "", new DateTime(2027, 3, 11, 18, 0, 0), new DateTime(2027, 3, 12), false);
            table.Rows.Add("Brunch", "", "", "", "", "", new DateTime(2027, 3, 14, 10, 0, 0), new DateTime(2027, 3, 14, 12, 0, 0), false);
            table.Rows.Add("Ganztagskurs", "", "", "", "", "", new DateTime(2027, 3, 31), new DateTime(2027, 4, 2), false);
            return table;
        }

        private static IWorkbook ExportCalendar(int viewType, DateTime start, DateTime end)
        {
            TestRequest request;
            var context = TestData.CreateContext(out request);
            // The exporter gets no context argument and works on HttpContext.Current. It is
            // cleared in finally so later tests see none.
            HttpContext.Current = context;
            try
            {
                new CalendarExcelExporter(TestData.CreateUser(), CalendarEvents(), start, end, viewType).Export();
                // Response.End leaves the buffered response to the host, which sends it.
                context.Response.Flush();
            }
            finally
            {
                HttpContext.Current = null;
            }
            // The file name holds the start date as MM-dd-yyyy followed by an underscore.
            Assert.StartsWith("attachment; filename=Training calendar_" + start.ToString("MM-dd-yyyy") + "_", request.Headers["Content-Disposition"]);
            return FileReaders.Workbook(request.Body.ToArray());
        }

        private static string FillColor(ISheet sheet, int row, int col)
        {
            // The fill colour is read as RGB bytes, which BitConverter writes as "RR-GG-BB".
            return BitConverter.ToString(((NPOI.XSSF.UserModel.XSSFColor)sheet.GetRow(row - 1).GetCell(col - 1).CellStyle.FillForegroundColorColor).RGB);
        }

        /// <summary>The 1-based columns of the cells holding the text, row by row.</summary>
        private static int[] Days(ISheet sheet, string text)
        {
            // Scans rows 1 to LastRowNum+1 and columns 1 to 8 row by row. Columns 1 to 8 cover the
            // month view's week-number column plus seven days.
            return Enumerable.Range(1, sheet.LastRowNum + 1).SelectMany(row => Enumerable.Range(1, 8).Where(col => sheet.Cell(row, col) == text)).ToArray();
        }

        [Fact]
        public void Calendar_WeekAndMonthViewsListEachEventsLines()
        {
            // The week runs Monday to Sunday in columns 1 to 7. Row 1 holds the day headings, row
            // 3 the event titles and rows 4 onwards the details.
            IWorkbook book = ExportCalendar((int)ViewType.WeekView, new DateTime(2027, 3, 1), new DateTime(2027, 3, 7, 23, 59, 0));
            ISheet sheet = book.GetSheetAt(0);
            Assert.Equal("Monday 1. Mar", sheet.Cell(1, 1));
            // Safety runs from Tuesday to Wednesday, so both columns 2 and 3 carry the full block.
            foreach (int day in new[] { 2, 3 })
            {
                Assert.Equal("Safety", sheet.Cell(3, day));
                Assert.StartsWith("Start: ", sheet.Cell(4, day));
                Assert.Equal(new[] { "Organizer: Academy", "Trainer: Smith", "Location: Room 1", "Available seats: 5" },
                    new[] { sheet.Cell(6, day), sheet.Cell(7, day), sheet.Cell(8, day), sheet.Cell(9, day) });
            }
            Assert.Equal("Old course", sheet.Cell(3, 4));
            // Only the cancelled event's title is struck through, not its detail lines.
            Assert.True(sheet.GetRow(2).GetCell(3).CellStyle.GetFont(book).IsStrikeout);
            Assert.False(sheet.GetRow(3).GetCell(3).CellStyle.GetFont(book).IsStrikeout);
            // Safety is filled with its own calendarColor, while Old course, which has none, gets
            // a different fixed fill.
            Assert.Equal("FF-00-00", FillColor(sheet, 3, 2));
            Assert.Equal("87-CE-EB", FillColor(sheet, 3, 4));
            // Monday has no event.
            Assert.Null(sheet.Cell(3, 1));

            sheet = ExportCalendar((int)ViewType.WeekView, new DateTime(2027, 3, 8), new DateTime(2027, 3, 14, 23, 59, 0)).GetSheetAt(0);
            // The sheet is named after the ISO week number and year.
            Assert.Equal("KW 10, 2027", sheet.SheetName);
            // Fair starts before this week and ends after it, so it fills all seven days.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, Days(sheet, "Fair"));
            // Workshop ends at 9:30 on the Wednesday and still shows on that day.
            Assert.Equal(new[] { 1, 2, 3 }, Days(sheet, "Workshop"));
            // Evening ends exactly at midnight, which does not add the Friday.
            Assert.Equal(new[] { 4 }, Days(sheet, "Evening"));

            sheet = ExportCalendar((int)ViewType.MonthView, new DateTime(2027, 3, 1), new DateTime(2027, 4, 4)).GetSheetAt(0);
            // Row 1 holds the week-number heading, then the weekdays from column 2. In row 2 the
            // 1st, a Monday, is in column 2, and Safety then sits under Tuesday and Wednesday.
            Assert.Equal(new[] { "KW", "Monday", "1", "2", "Safety" }, new[] { sheet.Cell(1, 1), sheet.Cell(1, 2), sheet.Cell(2, 2), sheet.Cell(2, 3), sheet.Cell(3, 3) });
            Assert.Equal("Safety", sheet.Cell(3, 4));
            Assert.Equal("Old course", sheet.Cell(3, 5));
            // Finds the row whose Monday is the 8th; its first column must hold week 10.
            int week = Enumerable.Range(1, sheet.LastRowNum + 1).First(row => sheet.Cell(row, 2) == "8");
            Assert.Equal("10", sheet.Cell(week, 1));
            // A Sunday lands in column 8.
            Assert.Equal(new[] { 8 }, Days(sheet, "Brunch"));
            Assert.Equal(new[] { 2, 3, 4 }, Days(sheet, "Workshop"));
            Assert.Equal(new[] { 5 }, Days(sheet, "Evening"));
            // Ganztagskurs is listed only under its starting Wednesday in this view.
            Assert.Equal(new[] { 4 }, Days(sheet, "Ganztagskurs"));

            // ISO weeks: Monday 29 Dec 2025 starts week 1 of 2026.
            Assert.Equal("KW 1, 2026", ExportCalendar((int)ViewType.WeekView, new DateTime(2025, 12, 29), new DateTime(2026, 1, 4, 23, 59, 0)).GetSheetAt(0).SheetName);
            sheet = ExportCalendar((int)ViewType.MonthView, new DateTime(2025, 12, 1), new DateTime(2026, 1, 4)).GetSheetAt(0);
            // The week row whose Monday is the 29th must show week 1, not a week of the old year.
            Assert.Equal("1", sheet.Cell(Enumerable.Range(1, sheet.LastRowNum + 1).First(row => sheet.Cell(row, 2) == "29"), 1));
        }

        [Fact]
        public void ParticipantList_FollowsTheMandatorsFormat()
        {
            // Excel format: the title is in row 1, and the header text is split at the line break
            // into rows 2 and 3. The table header is in row 5 with data in rows 6 and 7, and the
            // footer is in row 9.
            var excel = ParticipantListExportHelper.GetExporterForMandator(BOMandator.GetMandator(TestData.CreateMandator(ExportFormat.Excel)),
                "Training list", "Date: 01.03.2027\nTrainer: Smith", "Signed", "participants", ExporterTests.Participants());
            // The given name gets the extension of the chosen format.
            Assert.Equal("participants.xlsx", excel.FileName);
            ISheet sheet = FileReaders.Workbook(excel.DataStream.ToArray()).GetSheetAt(0);
            Assert.Equal(new[] { "Training list", "Date: 01.03.2027", "Trainer: Smith", "Name", "Müller", "Smith \"Jr\"", "Signed" },
                new[] { sheet.Cell(1, 1), sheet.Cell(2, 1), sheet.Cell(3, 1), sheet.Cell(5, 1), sheet.Cell(6, 1), sheet.Cell(7, 1), sheet.Cell(9, 1) });

            // ExcelPdf gives a landscape PDF whose text starts with the title and ends with the
            // footer.
            var pdf = ParticipantListExportHelper.GetExporterForMandator(BOMandator.GetMandator(TestData.CreateMandator(ExportFormat.ExcelPdf)),
                "Training list", "Date: 01.03.2027", "Signed", "participants", ExporterTests.Participants());
            Assert.Equal("participants.pdf", pdf.FileName);
            string text = FileReaders.PdfText(pdf.DataStream.ToArray());
            Assert.StartsWith("Training list", text);
            Assert.EndsWith("Signed", text);
            Assert.Contains("Smith \"Jr\"  Bonn", text);
            Assert.True(FileReaders.PdfIsLandscape(pdf.DataStream.ToArray()));

            // A mandator set to Csv is refused with NotImplementedException, even with null header
            // and footer.
            Assert.Throws<NotImplementedException>(() => ParticipantListExportHelper.GetExporterForMandator(
                BOMandator.GetMandator(TestData.CreateMandator(ExportFormat.Csv)), "Training list", null, null, "participants", ExporterTests.Participants()));
        }
    }
}
