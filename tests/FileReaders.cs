using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using UglyToad.PdfPig;

namespace Veldabex.Export.Tests
{
    /// <summary>Reads the produced files back with NPOI and PdfPig.</summary>
    internal static class FileReaders
    {
        public static IWorkbook Workbook(byte[] data)
        {
            return new XSSFWorkbook(new MemoryStream(data));
        }

        /// <summary>The text of the cell at the 1-based row and column; null when empty.</summary>
        public static string Cell(this ISheet sheet, int row, int col)
        {
            ICell cell = sheet.GetRow(row - 1)?.GetCell(col - 1);
            return cell == null ? null : new DataFormatter().FormatCellValue(cell);
        }

        public static string PdfText(byte[] data)
        {
            using (var document = PdfDocument.Open(data))
            {
                // One line of text per baseline, top to bottom.
                return string.Join("\n", document.GetPages().SelectMany(p => p.Letters.GroupBy(l => l.StartBaseLine.Y)
                    .OrderByDescending(line => line.Key).Select(line => string.Concat(line.Select(l => l.Value)))));
            }
        }

        public static bool PdfIsLandscape(byte[] data)
        {
            using (var document = PdfDocument.Open(data))
            {
                var page = document.GetPage(1);
                return page.Width > page.Height;
            }
        }
    }
}
