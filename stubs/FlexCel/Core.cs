// Stand-in for the FlexCel spreadsheet library's core types (namespace FlexCel.Core), which no
// registry serves: cell formats, colours, borders and named ranges as the project uses them. The
// workbook itself (XlsFile) is written and read with NPOI.
using System;
using System.Drawing;

namespace FlexCel.Core
{
    public enum TFileFormats { Xls, Xlsx }

    public enum THFlxAlignment { general, left, center, right }

    public enum TVFlxAlignment { top, center, bottom }

    public enum TFlxBorderStyle { None, Thin, Medium, Dashed, Dotted, Thick, Double }

    public enum TFlxPatternStyle { None, Solid }

    [Flags]
    public enum TFlxFontStyles { None = 0, Bold = 1, Italic = 2, StrikeOut = 4, Underline = 8 }

    public enum InternalNameRange { Print_Area, Print_Titles }

    public struct TExcelColor : IEquatable<TExcelColor>
    {
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }
        /// <summary>False for the automatic colour (black text, no fill).</summary>
        public bool IsSet { get; private set; }

        public static TExcelColor FromArgb(int red, int green, int blue)
        {
            return new TExcelColor { R = (byte)red, G = (byte)green, B = (byte)blue, IsSet = true };
        }

        public static explicit operator TExcelColor(Color color)
        {
            return FromArgb(color.R, color.G, color.B);
        }

        public bool Equals(TExcelColor other)
        {
            return R == other.R && G == other.G && B == other.B && IsSet == other.IsSet;
        }

        public override bool Equals(object obj) { return obj is TExcelColor && Equals((TExcelColor)obj); }

        public override int GetHashCode() { return (R << 16) | (G << 8) | B | (IsSet ? 1 << 24 : 0); }
    }

    public class TFlxOneBorder
    {
        public TFlxBorderStyle Style { get; set; }
        public TExcelColor Color { get; set; }

        internal TFlxOneBorder Copy() { return new TFlxOneBorder { Style = Style, Color = Color }; }

        internal string Key() { return Style + "/" + Color.GetHashCode(); }
    }

    public class TFlxBorders
    {
        public TFlxOneBorder Left { get; set; } = new TFlxOneBorder();
        public TFlxOneBorder Right { get; set; } = new TFlxOneBorder();
        public TFlxOneBorder Top { get; set; } = new TFlxOneBorder();
        public TFlxOneBorder Bottom { get; set; } = new TFlxOneBorder();

        public void SetAllBorders(TFlxBorderStyle style, TExcelColor color)
        {
            foreach (var border in new[] { Left, Right, Top, Bottom })
            {
                border.Style = style;
                border.Color = color;
            }
        }

        internal TFlxBorders Copy()
        {
            return new TFlxBorders { Left = Left.Copy(), Right = Right.Copy(), Top = Top.Copy(), Bottom = Bottom.Copy() };
        }

        internal string Key() { return Left.Key() + "," + Right.Key() + "," + Top.Key() + "," + Bottom.Key(); }
    }

    public class TFlxFont
    {
        public TFlxFontStyles Style { get; set; }
        public TExcelColor Color { get; set; }

        internal TFlxFont Copy() { return new TFlxFont { Style = Style, Color = Color }; }
    }

    public class TFlxFillPattern
    {
        public TFlxPatternStyle Pattern { get; set; }
        public TExcelColor FgColor { get; set; }

        internal TFlxFillPattern Copy() { return new TFlxFillPattern { Pattern = Pattern, FgColor = FgColor }; }
    }

    /// <summary>
    /// A cell format. Formats are stored in the workbook by index; the workbook hands out copies.
    /// </summary>
    public class TFlxFormat : ICloneable
    {
        public TFlxBorders Borders { get; set; } = new TFlxBorders();
        public THFlxAlignment HAlignment { get; set; }
        public TVFlxAlignment VAlignment { get; set; } = TVFlxAlignment.bottom;
        public bool WrapText { get; set; }
        /// <summary>The number format; empty for "General".</summary>
        public string Format { get; set; } = string.Empty;
        public TFlxFont Font { get; set; } = new TFlxFont();
        public TFlxFillPattern FillPattern { get; set; } = new TFlxFillPattern();

        public object Clone()
        {
            return new TFlxFormat
            {
                Borders = Borders.Copy(),
                HAlignment = HAlignment,
                VAlignment = VAlignment,
                WrapText = WrapText,
                Format = Format,
                Font = Font.Copy(),
                FillPattern = FillPattern.Copy()
            };
        }

        internal string Key()
        {
            return string.Join("|", Borders.Key(), HAlignment, VAlignment, WrapText, Format, Font.Style, Font.Color.GetHashCode(),
                FillPattern.Pattern, FillPattern.FgColor.GetHashCode());
        }
    }

    public static class ExcelMetrics
    {
        /// <summary>
        /// Column widths are set in 1/256 of a character; this turns pixels into that unit (a
        /// character of the default font is 7 pixels wide).
        /// </summary>
        public static double ColMult(FlexCel.XlsAdapter.XlsFile xls)
        {
            return 256.0 / 7.0;
        }
    }

    /// <summary>A named range of a sheet, such as the print area.</summary>
    public class TXlsNamedRange
    {
        public TXlsNamedRange(string name, int nameSheetIndex, int rangeSheet, int top, int left, int bottom, int right, int options)
        {
            Name = name;
            NameSheetIndex = nameSheetIndex;
            SheetIndex = rangeSheet;
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public string Name { get; private set; }
        public int NameSheetIndex { get; private set; }
        public int SheetIndex { get; private set; }
        public int Top { get; private set; }
        public int Left { get; private set; }
        public int Bottom { get; private set; }
        public int Right { get; private set; }

        public static string GetInternalName(InternalNameRange range)
        {
            return range.ToString();
        }
    }
}

namespace FlexCel.Report
{
    /// <summary>The handlers import this namespace of the spreadsheet library; they call nothing in it.</summary>
    internal static class ReportNamespace { }
}
