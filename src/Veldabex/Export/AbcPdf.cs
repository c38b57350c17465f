using System;
using System.Text.RegularExpressions;
using System.Web;
using Veldabex.BizObjects;

namespace Veldabex.Export
{
    /// <summary>
    /// Wraps the PDF document of the ABCpdf library: text and HTML are added to PdfDoc, and the
    /// finished document can be stored as an export file.
    /// </summary>
    public class AbcPdf
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AbcPdf));

        private readonly ABCpdf.Doc _pdfDoc;
        private readonly bool _available;

        public AbcPdf()
        {
            // Without the PDF library the wrapper stays unavailable, and callers check Available.
            try
            {
                _pdfDoc = new ABCpdf.Doc();
                _available = true;
            }
            catch (Exception e)
            {
                log.Error("PDF document could not be created", e);
                _available = false;
            }
        }

        public bool Available
        {
            get { return _available; }
        }

        public ABCpdf.Doc PdfDoc
        {
            get { return _pdfDoc; }
        }

        public bool Landscape
        {
            get { return _pdfDoc.Landscape; }
            set { _pdfDoc.Landscape = value; }
        }

        /// <summary>
        /// Adds the text of the HTML: tags are removed, and every block element or line break
        /// starts a new line.
        /// </summary>
        public void WriteHTML(string html)
        {
            string text = Regex.Replace(html ?? string.Empty, @"[\r\n]+", " ");
            text = Regex.Replace(text, @"<(script|style)[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<br\s*/?>|</?(p|div|tr|li|ul|ol|table|h[1-6])(\s[^>]*)?>", Environment.NewLine, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]>", " ", RegexOptions.IgnoreCase);
            text = HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
            foreach (string line in Regex.Split(text, Regex.Escape(Environment.NewLine)))
            {
                string trimmed = Regex.Replace(line, @"\s+", " ").Trim();
                if (trimmed.Length > 0)
                {
                    _pdfDoc.AddText(trimmed + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Stores the document's bytes as an export file of the user's mandator and returns its id.
        /// </summary>
        public Guid GetFileId(AppUser appUser, string fileName)
        {
            return BOFiles.UploadNewFile(appUser.MandantId, fileName, fileName, "Exported File", "application/pdf",
                BOFiles.FileClasses.EXPORT_FILE, _pdfDoc.GetData(), null, appUser.UserId);
        }
    }
}
