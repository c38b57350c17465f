// Stand-in for the FlexCel spreadsheet library's workbook class (namespace FlexCel.XlsAdapter),
// which no registry serves. The workbook is kept in memory with 1-based sheets, rows and columns
// and formats by index, as the library has them; Save writes it as .xlsx with NPOI (cell styles
// from the formats), Open reads .xls and .xlsx files with NPOI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FlexCel.Core;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace FlexCel.XlsAdapter
{
    public class XlsFile
    {
        private class Cell
        {
            public object Value;
            public int Format;
        }

        private class Sheet
        {
            public string Name;
            public readonly Dictionary<Tuple<int, int>, Cell> Cells = new Dictionary<Tuple<int, int>, Cell>();
            public readonly Dictionary<int, int> ColWidths = new Dictionary<int, int>();
            public readonly Dictionary<int, float> RowHeights = new Dictionary<int, float>();
            public readonly List<int[]> Merges = new List<int[]>();
            public TXlsNamedRange PrintArea;
        }

        private readonly List<Sheet> _sheets = new List<Sheet>();
        private readonly List<TFlxFormat> _formats = new List<TFlxFormat>();
        private readonly Dictionary<string, TFlxFormat> _styles = new Dictionary<string, TFlxFormat>();
        private int _activeSheet;

        public XlsFile()
        {
            NewFile(1);
        }

        public string ActiveFileName { get; set; }
        public bool PrintLandscape { get; set; }
        public bool PrintToFit { get; set; }
        public int PrintNumberOfHorizontalPages { get; set; }
        public int PrintNumberOfVerticalPages { get; set; }

        #region Sheets

        public void NewFile(int sheetCount)
        {
            _sheets.Clear();
            _formats.Clear();
            _styles.Clear();
            _formats.Add(new TFlxFormat());
            for (int i = 1; i <= Math.Max(1, sheetCount); i++)
            {
                _sheets.Add(new Sheet { Name = "Sheet" + i });
            }
            _activeSheet = 1;
        }

        public int SheetCount { get { return _sheets.Count; } }

        public int ActiveSheet
        {
            get { return _activeSheet; }
            set
            {
                if (value < 1 || value > _sheets.Count) throw new ArgumentOutOfRangeException("ActiveSheet", value, "No such sheet");
                _activeSheet = value;
            }
        }

        private Sheet Current { get { return _sheets[_activeSheet - 1]; } }

        public string SheetName
        {
            get { return Current.Name; }
            set { Current.Name = value; }
        }

        public int GetSheetIndex(string sheetName)
        {
            int index = _sheets.FindIndex(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new ArgumentException("No sheet named " + sheetName);
            return index + 1;
        }

        public void ClearSheet()
        {
            Current.Cells.Clear();
            Current.Merges.Clear();
        }

        /// <summary>Inserts sheetCount copies of sheet copyFrom (0: empty sheets) before sheet insertBefore.</summary>
        public void InsertAndCopySheets(int copyFrom, int insertBefore, int sheetCount)
        {
            for (int i = 0; i < sheetCount; i++)
            {
                var sheet = new Sheet { Name = "Sheet" + (_sheets.Count + 1) };
                // Only the cell values and formats of the source sheet are copied in this stub.
                // FlexCel's InsertAndCopySheets copies the whole sheet, including column widths,
                // row heights and merged cells.
                if (copyFrom > 0)
                {
                    foreach (var cell in _sheets[copyFrom - 1].Cells)
                        sheet.Cells[cell.Key] = new Cell { Value = cell.Value.Value, Format = cell.Value.Format };
                }
                _sheets.Insert(Math.Min(Math.Max(insertBefore - 1, 0), _sheets.Count), sheet);
            }
        }

        #endregion

        #region Cells

        private Cell GetCell(int row, int col, bool create)
        {
            Cell cell;
            var key = Tuple.Create(row, col);
            if (!Current.Cells.TryGetValue(key, out cell) && create)
            {
                if (row < 1 || col < 1) throw new ArgumentOutOfRangeException("row", "Rows and columns start at 1");
                cell = new Cell();
                Current.Cells[key] = cell;
            }
            return cell;
        }

        public void SetCellValue(int row, int col, object value)
        {
            GetCell(row, col, true).Value = value;
        }

        public void SetCellValue(int row, int col, object value, int formatIndex)
        {
            var cell = GetCell(row, col, true);
            cell.Value = value;
            cell.Format = formatIndex;
        }

        /// <summary>The cell's value, or null when the cell is empty.</summary>
        public object GetCellValue(int row, int col)
        {
            var cell = GetCell(row, col, false);
            return cell == null ? null : cell.Value;
        }

        public int RowCount { get { return Current.Cells.Count == 0 ? 0 : Current.Cells.Keys.Max(k => k.Item1); } }

        public int ColCount { get { return Current.Cells.Count == 0 ? 0 : Current.Cells.Keys.Max(k => k.Item2); } }

        public void MergeCells(int firstRow, int firstCol, int lastRow, int lastCol)
        {
            Current.Merges.Add(new[] { firstRow, firstCol, lastRow, lastCol });
        }

        /// <summary>Width in 1/256 of a character.</summary>
        public void SetColWidth(int col, int width)
        {
            Current.ColWidths[col] = width;
        }

        /// <summary>
        /// The height is guessed as 15 points per text line, times the adjustment, and
        /// keepHeightAutomatic is ignored. FlexCel measures the text with the cell fonts instead.
        /// </summary>
        public void AutofitRow(int row, bool keepHeightAutomatic, float adjustment)
        {
            int lines = Current.Cells.Where(c => c.Key.Item1 == row && c.Value.Value != null)
                .Select(c => c.Value.Value.ToString().Split('\n').Length).DefaultIfEmpty(1).Max();
            Current.RowHeights[row] = 15f * lines * adjustment;
        }

        public void AutofitCol(int col, bool keepSizesOfColumnsWithoutData, float adjustment)
        {
            AutofitCol(col, col, keepSizesOfColumnsWithoutData, adjustment);
        }

        /// <summary>
        /// The width is guessed from the character count of the longest line plus one. FlexCel
        /// measures the rendered text with the cell fonts.
        /// </summary>
        public void AutofitCol(int firstCol, int lastCol, bool keepSizesOfColumnsWithoutData, float adjustment)
        {
            for (int col = firstCol; col <= lastCol; col++)
            {
                int chars = Current.Cells.Where(c => c.Key.Item2 == col && c.Value.Value != null)
                    .Select(c => c.Value.Value.ToString().Split('\n').Max(l => l.Length)).DefaultIfEmpty(0).Max();
                if (chars == 0 && keepSizesOfColumnsWithoutData) continue;
                Current.ColWidths[col] = (int)Math.Min(255 * 256, (chars + 1) * 256 * adjustment);
            }
        }

        public void SetNamedRange(TXlsNamedRange range)
        {
            _sheets[range.SheetIndex - 1].PrintArea = range;
        }

        #endregion

        #region Formats

        /// <summary>Adds a format and returns its index; an equal format already there is reused.</summary>
        public int AddFormat(TFlxFormat format)
        {
            string key = format.Key();
            int index = _formats.FindIndex(f => f.Key() == key);
            if (index >= 0) return index;
            _formats.Add((TFlxFormat)format.Clone());
            return _formats.Count - 1;
        }

        public TFlxFormat GetFormat(int index)
        {
            return (TFlxFormat)_formats[index].Clone();
        }

        public TFlxFormat GetDefaultFormat { get { return GetFormat(0); } }

        public int GetCellFormat(int row, int col)
        {
            var cell = GetCell(row, col, false);
            return cell == null ? 0 : cell.Format;
        }

        public TFlxFormat GetCellVisibleFormatDef(int row, int col)
        {
            return GetFormat(GetCellFormat(row, col));
        }

        public void SetCellFormat(int row, int col, int formatIndex)
        {
            GetCell(row, col, true).Format = formatIndex;
        }

        public void SetCellFormat(int firstRow, int firstCol, int lastRow, int lastCol, int formatIndex)
        {
            for (int row = firstRow; row <= lastRow; row++)
                for (int col = firstCol; col <= lastCol; col++)
                    SetCellFormat(row, col, formatIndex);
        }

        public void SetStyle(string styleName, TFlxFormat format)
        {
            _styles[styleName] = (TFlxFormat)format.Clone();
        }

        /// <summary>
        /// convertToCellFormat is ignored here, and the stored format comes back as it was set. In
        /// FlexCel, that argument decides whether the style is converted into a cell format.
        /// </summary>
        public TFlxFormat GetStyle(string styleName, bool convertToCellFormat)
        {
            return (TFlxFormat)_styles[styleName].Clone();
        }

        #endregion

        #region Text for the PDF export

        internal IEnumerable<string> SheetLines(int sheet)
        {
            var cells = _sheets[sheet - 1].Cells.Where(c => c.Value.Value != null && c.Value.Value.ToString().Length > 0).ToList();
            foreach (var row in cells.GroupBy(c => c.Key.Item1).OrderBy(g => g.Key))
            {
                yield return string.Join("  ", row.OrderBy(c => c.Key.Item2).Select(c => DisplayText(c.Value)));
            }
        }

        private string DisplayText(Cell cell)
        {
            string format = _formats[cell.Format].Format;
            if (cell.Value is DateTime && !string.IsNullOrEmpty(format) && format != "default")
                return ((DateTime)cell.Value).ToString(format.Replace("mm.yyyy", "MM.yyyy"));
            return Convert.ToString(cell.Value);
        }

        #endregion

        #region Open and Save

        /// <summary>
        /// Only values are read in this stub: formulas become their cached results, dates stay
        /// numbers, and all formats, widths, heights and merges are dropped. FlexCel keeps formulas
        /// and formatting when it opens a file.
        /// </summary>
        public void Open(Stream stream)
        {
            IWorkbook workbook = WorkbookFactory.Create(stream);
            NewFile(workbook.NumberOfSheets);
            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                ISheet source = workbook.GetSheetAt(i);
                _sheets[i].Name = source.SheetName;
                for (int r = source.FirstRowNum; r <= source.LastRowNum; r++)
                {
                    IRow row = source.GetRow(r);
                    if (row == null) continue;
                    foreach (ICell cell in row.Cells)
                    {
                        object value = ReadValue(cell, cell.CellType);
                        if (value != null)
                            _sheets[i].Cells[Tuple.Create(r + 1, cell.ColumnIndex + 1)] = new Cell { Value = value };
                    }
                }
            }
        }

        private static object ReadValue(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric: return cell.NumericCellValue;
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                case CellType.Formula: return ReadValue(cell, cell.CachedFormulaResultType);
                default: return null;
            }
        }

        /// <summary>
        /// fileFormat is ignored and the output is always .xlsx, whereas FlexCel writes the format
        /// it is given.
        /// </summary>
        public void Save(Stream stream, TFileFormats fileFormat)
        {
            var workbook = new XSSFWorkbook();
            var styles = new Dictionary<int, ICellStyle>();
            for (int s = 0; s < _sheets.Count; s++)
            {
                Sheet sheet = _sheets[s];
                ISheet target = workbook.CreateSheet(sheet.Name);
                foreach (var entry in sheet.Cells.OrderBy(c => c.Key.Item1).ThenBy(c => c.Key.Item2))
                {
                    IRow row = target.GetRow(entry.Key.Item1 - 1) ?? target.CreateRow(entry.Key.Item1 - 1);
                    ICell cell = row.CreateCell(entry.Key.Item2 - 1);
                    WriteValue(cell, entry.Value.Value);
                    if (entry.Value.Format != 0)
                    {
                        ICellStyle style;
                        if (!styles.TryGetValue(entry.Value.Format, out style))
                        {
                            style = CreateStyle(workbook, _formats[entry.Value.Format]);
                            styles[entry.Value.Format] = style;
                        }
                        cell.CellStyle = style;
                    }
                }
                foreach (var width in sheet.ColWidths)
                    target.SetColumnWidth(width.Key - 1, Math.Min(width.Value, 255 * 256));
                foreach (var height in sheet.RowHeights)
                    (target.GetRow(height.Key - 1) ?? target.CreateRow(height.Key - 1)).HeightInPoints = height.Value;
                foreach (var merge in sheet.Merges)
                    target.AddMergedRegion(new CellRangeAddress(merge[0] - 1, merge[2] - 1, merge[1] - 1, merge[3] - 1));
                if (sheet.PrintArea != null)
                    workbook.SetPrintArea(s, sheet.PrintArea.Left - 1, sheet.PrintArea.Right - 1, sheet.PrintArea.Top - 1, sheet.PrintArea.Bottom - 1);
                target.PrintSetup.Landscape = PrintLandscape;
                target.FitToPage = PrintToFit;
                if (PrintToFit)
                {
                    target.PrintSetup.FitWidth = (short)PrintNumberOfHorizontalPages;
                    target.PrintSetup.FitHeight = (short)PrintNumberOfVerticalPages;
                }
            }
            workbook.SetActiveSheet(_activeSheet - 1);
            // NPOI closes the stream it writes to, so the bytes go through a buffer of their own.
            var buffer = new MemoryStream();
            workbook.Write(buffer);
            byte[] data = buffer.ToArray();
            stream.Write(data, 0, data.Length);
        }

        private static void WriteValue(ICell cell, object value)
        {
            if (value == null || value is DBNull) return;
            if (value is DateTime) cell.SetCellValue((DateTime)value);
            else if (value is bool) cell.SetCellValue((bool)value);
            else if (value is string) cell.SetCellValue((string)value);
            else if (value is IConvertible && IsNumber(value)) cell.SetCellValue(Convert.ToDouble(value));
            else cell.SetCellValue(value.ToString());
        }

        private static bool IsNumber(object value)
        {
            return value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal;
        }

        private static ICellStyle CreateStyle(XSSFWorkbook workbook, TFlxFormat format)
        {
            var style = (XSSFCellStyle)workbook.CreateCellStyle();
            style.BorderLeft = Border(format.Borders.Left.Style);
            style.BorderRight = Border(format.Borders.Right.Style);
            style.BorderTop = Border(format.Borders.Top.Style);
            style.BorderBottom = Border(format.Borders.Bottom.Style);
            style.Alignment = format.HAlignment == THFlxAlignment.left ? HorizontalAlignment.Left
                : format.HAlignment == THFlxAlignment.center ? HorizontalAlignment.Center
                : format.HAlignment == THFlxAlignment.right ? HorizontalAlignment.Right : HorizontalAlignment.General;
            style.VerticalAlignment = format.VAlignment == TVFlxAlignment.top ? VerticalAlignment.Top
                : format.VAlignment == TVFlxAlignment.center ? VerticalAlignment.Center : VerticalAlignment.Bottom;
            style.WrapText = format.WrapText;
            if (!string.IsNullOrEmpty(format.Format) && format.Format != "default")
                style.DataFormat = workbook.CreateDataFormat().GetFormat(format.Format);

            var font = (XSSFFont)workbook.CreateFont();
            // The font is always Calibri 11, whatever name and size the format holds. FlexCel
            // saves the format's own font.
            font.FontName = "Calibri";
            font.FontHeightInPoints = 11;
            font.IsBold = (format.Font.Style & TFlxFontStyles.Bold) != 0;
            font.IsItalic = (format.Font.Style & TFlxFontStyles.Italic) != 0;
            font.IsStrikeout = (format.Font.Style & TFlxFontStyles.StrikeOut) != 0;
            if ((format.Font.Style & TFlxFontStyles.Underline) != 0) font.Underline = FontUnderlineType.Single;
            if (format.Font.Color.IsSet) font.SetColor(new XSSFColor(new[] { format.Font.Color.R, format.Font.Color.G, format.Font.Color.B }));
            style.SetFont(font);

            if (format.FillPattern.Pattern == TFlxPatternStyle.Solid)
            {
                style.FillPattern = FillPattern.SolidForeground;
                var fill = format.FillPattern.FgColor;
                style.SetFillForegroundColor(new XSSFColor(new[] { fill.R, fill.G, fill.B }));
            }
            return style;
        }

        private static BorderStyle Border(TFlxBorderStyle style)
        {
            switch (style)
            {
                case TFlxBorderStyle.Thin: return BorderStyle.Thin;
                case TFlxBorderStyle.Medium: return BorderStyle.Medium;
                case TFlxBorderStyle.Dashed: return BorderStyle.Dashed;
                case TFlxBorderStyle.Dotted: return BorderStyle.Dotted;
                case TFlxBorderStyle.Thick: return BorderStyle.Thick;
                case TFlxBorderStyle.Double: return BorderStyle.Double;
                default: return BorderStyle.None;
            }
        }

        #endregion
    }
}
