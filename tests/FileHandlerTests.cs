/*
 * Tests FileHandlerFactory and the CSV, Excel, PDF and Excel-to-PDF file handlers. Each output is
 * read back through FileReaders (NPOI for workbooks, PdfPig for PDF text) and compared with
 * expected cells or text. The cases cover each export format and the ResultFormat variants FORM,
 * NONE, SINGLE, NoResult and PlainTable. They also cover writing to an HTTP response, storing
 * exports in the files table with download links, landscape and multi-page PDF rendering, and the
 * header border that the NiceFormat table property selects.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.SS.UserModel;
using Veldabex.BizObjects;
using Veldabex.Export;
using Xunit;
using ResultFormat = Veldabex.BizObjects.BOReports.ResultFormat;

namespace Veldabex.Export.Tests
{
    public class FileHandlerTests
    {
        private static readonly string NL = Environment.NewLine;
        private static readonly Encoding Cp1252 = Encoding.GetEncoding("windows-1252");

        /// <summary>A report result: its parameters, two data tables and a style table.</summary>
        internal static DataSet Report()
        {
            var ds = new DataSet();
            // "_parameters" holds the report's parameter values; only the Excel outputs below show
            // them, as "Course:"/"Year:" label rows, and the CSV and PDF outputs leave them out.
            var parameters = ds.Tables.Add("_parameters");
            parameters.Columns.Add("Course");
            parameters.Columns.Add("Year", typeof(int));
            parameters.Rows.Add("Basics", 2027);
            ds.Tables.Add(ExporterTests.Participants());
            var trainers = ds.Tables.Add("Trainers");
            trainers.Columns.Add("Trainer");
            trainers.Rows.Add("Smith");
            // A table whose name ends in "_style"; none of the outputs below print its "style row"
            // as data.
            var style = ds.Tables.Add("Summary_style");
            style.Columns.Add("x");
            style.Rows.Add("style row");
            return ds;
        }

        /// <summary>
        /// Decodes the handler's whole DataStream as windows-1252 so the CSV can be compared as
        /// text.
        /// </summary>
        private static string Text(IFileHandler handler)
        {
            return Cp1252.GetString(handler.DataStream.ToArray());
        }

        [Fact]
        public void Factory_WritesDataSetsAndTablesInEachFormat()
        {
            // For a DataSet the CSV writes each data table, header first, one right after another
            // with no blank line between, and skips "_parameters" and "Summary_style".
            Assert.Equal("\"Name\";\"city\"" + NL + "\"Müller\";\"Köln\"" + NL + "\"Smith \"\"Jr\"\"\";\"Bonn\"" + NL + "\"Trainer\"" + NL + "\"Smith\"" + NL,
                Text(FileHandlerFactory.GetObject(Helper.ExportFormat.CSV, Report())));
            Assert.Equal("\"Name\";\"city\"" + NL + "\"Müller\";\"Köln\"" + NL + "\"Smith \"\"Jr\"\"\";\"Bonn\"" + NL,
                Text(FileHandlerFactory.GetObject(Helper.ExportFormat.CSV, ExporterTests.Participants())));

            // Excel layout traced from the expected cells: parameters fill rows 1-2, row 3 is
            // blank, the Participants header is row 4 with data in rows 5-6, row 7 is blank, and
            // the Trainers header and value are rows 8-9.
            ISheet sheet = FileReaders.Workbook(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, Report()).DataStream.ToArray()).GetSheetAt(0);
            Assert.Equal(new[] { "Course:", "Basics", "Year:", "2027", "Name", "city", "Müller", "Köln", "Trainer", "Smith" },
                new[] { sheet.Cell(1, 1), sheet.Cell(1, 2), sheet.Cell(2, 1), sheet.Cell(2, 2), sheet.Cell(4, 1), sheet.Cell(4, 2), sheet.Cell(5, 1), sheet.Cell(5, 2), sheet.Cell(8, 1), sheet.Cell(9, 1) });
            sheet = FileReaders.Workbook(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, ExporterTests.Participants()).DataStream.ToArray()).GetSheetAt(0);
            Assert.Equal(new[] { "Name", "Müller", "Smith \"Jr\"" }, new[] { sheet.Cell(1, 1), sheet.Cell(2, 1), sheet.Cell(3, 1) });

            // The PDF handler prints tables as text, padding each column to its widest value and
            // joining columns with " | ". "Name" is padded to 10, the length of Smith "Jr".
            var pdf = (PDFFileHandler)FileHandlerFactory.GetObject(Helper.ExportFormat.PDF, Report());
            string text = FileReaders.PdfText(pdf.AbcPdf.PdfDoc.GetData());
            Assert.Contains("Name       | city", text);
            Assert.Contains("Smith \"Jr\" | Bonn", text);
            Assert.Contains("Trainer", text);
            Assert.DoesNotContain("Basics", text);
            Assert.DoesNotContain("style row", text);
            pdf = (PDFFileHandler)FileHandlerFactory.GetObject(Helper.ExportFormat.PDF, ExporterTests.Participants());
            // Padding happens before umlauts are spelled out. "Müller" is padded to 10, then
            // becomes "Mueller" at 11 characters, so its separator sits one space further right
            // than in the header.
            Assert.Contains("Mueller     | Koeln", FileReaders.PdfText(pdf.AbcPdf.PdfDoc.GetData()));

            // The factory returns null for XML and EXCEL_PDF, so callers must check for null
            // before using the handler.
            Assert.Null(FileHandlerFactory.GetObject(Helper.ExportFormat.XML, Report()));
            Assert.Null(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL_PDF, ExporterTests.Participants()));
        }

        [Theory]
        [InlineData(Helper.ExportFormat.CSV, "text/csv")]
        [InlineData(Helper.ExportFormat.EXCEL, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")]
        [InlineData(Helper.ExportFormat.PDF, "application/pdf")]
        public void RenderStreamToResponse_SendsTheFile(Helper.ExportFormat format, string contentType)
        {
            // The test request captures the body and headers that the handler writes.
            TestRequest request;
            var context = TestData.CreateContext(out request);
            IFileHandler handler = FileHandlerFactory.GetObject(format, ExporterTests.Participants());
            handler.RenderStreamToResponse(context);
            byte[] sent = request.Body.ToArray();

            // The body must be exactly the handler's DataStream bytes, and Content-Length must
            // equal that byte count.
            Assert.Equal(handler.DataStream.ToArray(), sent);
            Assert.StartsWith(contentType, request.Headers["Content-Type"]);
            Assert.Equal(sent.Length.ToString(), request.Headers["Content-Length"]);
            Assert.StartsWith("attachment; filename=\"" + handler.FileName + "\"", request.Headers["Content-Disposition"]);

            // For PDF the test checks the sent bytes as PDF text and stops; the
            // Helper.RenderStreamToResponse path below runs only for CSV and Excel.
            if (format == Helper.ExportFormat.PDF)
            {
                Assert.Contains("Mueller", FileReaders.PdfText(sent));
                return;
            }
            context = TestData.CreateContext(out request);
            // A second, fresh context, so the body and headers come only from the Helper overload
            // that takes the page.
            Helper.RenderStreamToResponse(context, TestData.CreatePage(context), handler);
            Assert.Equal(handler.DataStream.ToArray(), request.Body.ToArray());
            Assert.StartsWith(contentType, request.Headers["Content-Type"]);
        }

        [Fact]
        public void ResultFormat_ShapesEachHandlersOutput()
        {
            // FORM turns each data table's first row into label/value pairs, with a colon added to
            // the column header. The second participant row is dropped, and the parameters and
            // style tables stay out.
            Assert.Equal("\"Name:\";\"Müller\"" + NL + "\"city:\";\"Köln\"" + NL + "\"Trainer:\";\"Smith\"" + NL,
                Text(FileHandlerFactory.GetObject(Helper.ExportFormat.CSV, Report(), ResultFormat.FORM, false, Cp1252)));
            // NONE writes the fixed message once for each data table, so the two data tables give
            // two lines.
            Assert.Equal("Report defines that no result is returned!" + NL + "Report defines that no result is returned!" + NL,
                Text(FileHandlerFactory.GetObject(Helper.ExportFormat.CSV, Report(), ResultFormat.NONE, false, Cp1252)));

            // SINGLE in Excel writes the first row as label/value pairs. They start at row 4
            // because the parameters take rows 1-2 and row 3 is blank.
            ISheet sheet = FileReaders.Workbook(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, Report(), ResultFormat.SINGLE, false).DataStream.ToArray()).GetSheetAt(0);
            Assert.Equal(new[] { "Name:", "Müller", "city:", "Köln" }, new[] { sheet.Cell(4, 1), sheet.Cell(4, 2), sheet.Cell(5, 1), sheet.Cell(5, 2) });
            sheet = FileReaders.Workbook(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, Report(), ResultFormat.NoResult, false).DataStream.ToArray()).GetSheetAt(0);
            // NoResult puts the message where the first table would begin, at row 4.
            Assert.Equal("Report defines that no result is returned!", sheet.Cell(4, 1));

            // LoadData is called directly with an empty stream instead of going through the
            // factory. FORM rows come out as "label: | value" lines with umlauts spelled out.
            var pdf = new PDFFileHandler { ResultFormat = ResultFormat.FORM };
            pdf.LoadData(Report(), new MemoryStream());
            Assert.Contains("Name: | Mueller\ncity: | Koeln\n", FileReaders.PdfText(pdf.AbcPdf.PdfDoc.GetData()));
            pdf = new PDFFileHandler { ResultFormat = ResultFormat.NONE };
            pdf.LoadData(ExporterTests.Participants(), new MemoryStream());
            Assert.Contains("Report defines that no result is returned!", FileReaders.PdfText(pdf.AbcPdf.PdfDoc.GetData()));

            // A styled key/value table without rows
            var empty = new DataSet();
            // A "Summary" table with a column but no rows, paired with a "Summary_style" table
            // whose second row carries the template "Total: {value_0}" in its "value" column.
            empty.Tables.Add("Summary").Columns.Add("Total");
            var style = empty.Tables.Add("Summary_style");
            foreach (string column in new[] { "x", "style", "value" }) style.Columns.Add(column);
            style.Rows.Add("", "", "");
            style.Rows.Add("", "", "Total: {value_0}");
            // With no data row, {value_0} is filled with "No result returned from DB!". Without a
            // "_parameters" table the text lands at cell (1,1).
            sheet = FileReaders.Workbook(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, empty, ResultFormat.FORM, false).DataStream.ToArray()).GetSheetAt(0);
            Assert.Equal("Total: No result returned from DB!", sheet.Cell(1, 1));
            var excelPdf = new ExcelPdfFileHandler { ResultFormat = ResultFormat.FORM };
            excelPdf.LoadData(empty, new MemoryStream());
            // The Excel-to-PDF handler fills the same placeholder and prints it in its PDF.
            Assert.Contains("Total: No result returned from DB!", FileReaders.PdfText(excelPdf.DataStream.ToArray()));

            // PlainTable with true gives one sheet per table: the parameters first, then
            // Participants and Trainers with the header in row 1 and data from row 2. The style
            // table gets no sheet, hence 3 sheets.
            IWorkbook book = FileReaders.Workbook(FileHandlerFactory.GetObject(Helper.ExportFormat.EXCEL, Report(), ResultFormat.PlainTable, true).DataStream.ToArray());
            Assert.Equal(3, book.NumberOfSheets);
            Assert.Equal("Course:", book.GetSheetAt(0).Cell(1, 1));
            Assert.Equal("Müller", book.GetSheetAt(1).Cell(2, 1));
            Assert.Equal("Smith", book.GetSheetAt(2).Cell(2, 1));
        }

        [Fact]
        public void StoredExports_KeepTheirBytesAndLinks()
        {
            AppUser user = TestData.CreateUser();
            // Constructing the handler with a table produces the bytes right away. GetFileID then
            // stores them with the set FileName and the EXPORT_FILE class.
            var excel = new ExcelFileHandler(ExporterTests.Participants()) { FileName = "list.xlsx" };
            byte[] bytes = excel.DataStream.ToArray();
            DataRow row = BOFiles.SelectFile(excel.GetFileID(user.MandantId, user.UserId));
            Assert.Equal(bytes, (byte[])row["filedata"]);
            Assert.Equal("list.xlsx", row["filename"]);
            Assert.Equal((int)BOFiles.FileClasses.EXPORT_FILE, row["file_class"]);

            var context = TestData.CreateContext();
            var page = TestData.CreatePage(context);
            var pdf = new PDFFileHandler(ExporterTests.Participants()) { FileName = "list.pdf" };
            // This overload returns a nullable Guid; the test takes .Value and so expects the file
            // to be stored.
            Guid? pdfId = pdf.GetFileID(user);
            Assert.Contains("Smith \"Jr\" | Bonn", FileReaders.PdfText((byte[])BOFiles.SelectFile(pdfId.Value)["filedata"]));
            // The URL points to FileDownload.aspx with the file id and the handler's FileName as
            // query values.
            string url = pdf.GetFileUrl(context, user);
            Assert.StartsWith("/app/Common/FileDownload.aspx?fileId=", url);
            Assert.EndsWith("&fileName=list.pdf", url);

            pdf.Redirect(context, page, user);
            // Redirect registers one window.open script naming a 36-character GUID, the file name
            // and the 'CustomPopUp' window.
            Assert.Matches(@"window\.open\('/app/Common/FileDownload\.aspx\?fileId=[0-9a-f-]{36}&fileName=list\.pdf', 'CustomPopUp'", TestData.StartupScripts(page).Single());
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void ExcelPdf_RendersTheSheetsAsPdf(bool landscape, bool multiPage)
        {
            // The two parameters only vary together here. PrintLandscape decides the page
            // orientation that the last assertion checks.
            var handler = new ExcelPdfFileHandler { PrintLandscape = landscape, MultiPage = multiPage };
            handler.LoadData(Report(), new MemoryStream());
            byte[] pdf = handler.DataStream.ToArray();
            string text = FileReaders.PdfText(pdf);
            // In text extracted from the Excel-to-PDF output, neighbouring cells are separated by
            // two spaces, and the parameter rows print as well.
            Assert.Contains("Course:  Basics", text);
            Assert.Contains("Smith \"Jr\"  Bonn", text);
            Assert.Contains("Trainer", text);
            Assert.Equal(landscape, FileReaders.PdfIsLandscape(pdf));

            AppUser user = TestData.CreateUser();
            handler = new ExcelPdfFileHandler();
            handler.LoadData(ExporterTests.Participants(), new MemoryStream());
            // A fresh handler with default settings, a plain table and spelled-out umlauts, stored
            // through the mandator/user overload of GetFileID.
            Assert.Contains("Mueller  Koeln", FileReaders.PdfText((byte[])BOFiles.SelectFile(handler.GetFileID(user.MandantId, user.UserId))["filedata"]));
        }

        [Fact]
        public void ExcelPdf_HeaderFollowsTheTablesNiceFormat()
        {
            var table = ExporterTests.Participants();
            // Setting the "NiceFormat" extended property changes how the header row is framed.
            table.ExtendedProperties["NiceFormat"] = true;
            var handler = new ExcelPdfFileHandler();
            handler.LoadData(table, new MemoryStream());

            // With NiceFormat set, FlexCel's 1-based header cell (1,1) gets a Medium top border,
            // while the data cell below keeps Thin.
            Assert.Equal(FlexCel.Core.TFlxBorderStyle.Medium, handler.XlsFile.GetCellVisibleFormatDef(1, 1).Borders.Top.Style);
            Assert.Equal(FlexCel.Core.TFlxBorderStyle.Thin, handler.XlsFile.GetCellVisibleFormatDef(2, 1).Borders.Top.Style);
        }
    }
}
