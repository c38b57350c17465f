// Stand-in for the PDF writing part of the FlexCel library (namespace FlexCel.Pdf), which no
// registry serves. It lays out lines of plain text on PDF pages with PdfPig's standard fonts; the
// workbook stand-in (FlexCelPdfExport) and the PDF document stand-in (ABCpdf.Doc) write through it.
using System;
using System.Collections.Generic;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace FlexCel.Pdf
{
    /// <summary>
    /// Writes lines of text onto A4 pages, wrapping long lines at the right margin and starting a
    /// new page when a page is full.
    /// </summary>
    public static class PdfTextPages
    {
        private const double Margin = 40;

        public static byte[] Write(IEnumerable<string> lines, bool landscape, string fontName, double fontSize)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(ParseFont(fontName));
            PdfPageBuilder page = null;
            double y = 0, width = 0;
            double lineHeight = fontSize * 1.25;

            foreach (var line in lines)
            {
                foreach (var part in Wrap(Printable(line), fontName, fontSize, landscape))
                {
                    if (page == null || y < Margin)
                    {
                        page = builder.AddPage(PageSize.A4, !landscape);
                        width = page.PageSize.Width;
                        y = page.PageSize.Height - Margin - fontSize;
                    }
                    if (part.Length > 0)
                    {
                        page.AddText(part, fontSize, new PdfPoint(Margin, y), font);
                    }
                    y -= lineHeight;
                }
            }
            if (page == null)
            {
                builder.AddPage(PageSize.A4, !landscape);
            }
            return builder.Build();
        }

        public static Standard14Font ParseFont(string fontName)
        {
            Standard14Font font;
            if (!string.IsNullOrEmpty(fontName) && Enum.TryParse(fontName.Replace("-", ""), true, out font))
            {
                return font;
            }
            return Standard14Font.Helvetica;
        }

        /// <summary>
        /// PdfPig writes the standard fonts in their standard encoding, which has the ASCII
        /// characters only: umlauts are spelled out (ü as ue), other accents dropped, and what is
        /// left outside ASCII becomes '?'; tabs become spaces.
        /// </summary>
        private static string Printable(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                int spelled = Umlauts.IndexOf(c);
                if (spelled >= 0) sb.Append(UmlautsSpelled[spelled]);
                else if (c == '\t') sb.Append(' ');
                else if (c == '\r') continue;
                else if (c >= ' ' && c <= '~') sb.Append(c);
                else
                {
                    char plain = c.ToString().Normalize(NormalizationForm.FormD)[0];
                    sb.Append(plain >= ' ' && plain <= '~' ? plain : '?');
                }
            }
            return sb.ToString();
        }

        private const string Umlauts = "äöüÄÖÜß";
        private static readonly string[] UmlautsSpelled = { "ae", "oe", "ue", "Ae", "Oe", "Ue", "ss" };

        private static IEnumerable<string> Wrap(string text, string fontName, double fontSize, bool landscape)
        {
            double pageWidth = landscape ? PageSizeHeight : PageSizeWidth;
            // Courier is 0.6 em wide; for the proportional fonts 0.55 em is a safe average.
            double charWidth = fontSize * (ParseFont(fontName).ToString().StartsWith("Courier") ? 0.6 : 0.55);
            int perLine = Math.Max(1, (int)((pageWidth - 2 * Margin) / charWidth));
            if (text.Length == 0)
            {
                yield return text;
                yield break;
            }
            for (int i = 0; i < text.Length; i += perLine)
            {
                yield return text.Substring(i, Math.Min(perLine, text.Length - i));
            }
        }

        private const double PageSizeWidth = 595;
        private const double PageSizeHeight = 842;
    }
}
