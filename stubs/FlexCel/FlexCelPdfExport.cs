// Stand-in for the FlexCel library's PDF renderer (namespace FlexCel.Render), which no registry
// serves. Rendering a sheet's layout is a renderer's work, so this plain stand-in writes each
// visible sheet's used cells as lines of text (one line a row) on PDF pages, landscape when the
// workbook is set to print landscape.
using System;
using System.Collections.Generic;
using System.IO;
using FlexCel.Pdf;
using FlexCel.XlsAdapter;

namespace FlexCel.Render
{
    public class FlexCelPdfExport : IDisposable
    {
        private Stream _target;
        private readonly List<string> _lines = new List<string>();

        public FlexCelPdfExport()
        {
        }

        public FlexCelPdfExport(XlsFile workbook, bool allowOverwritingFiles)
        {
            Workbook = workbook;
        }

        public XlsFile Workbook { get; set; }

        public void BeginExport(Stream stream)
        {
            _target = stream;
            _lines.Clear();
        }

        public void ExportAllVisibleSheets(bool resetPageNumberOnEachSheet, string bookmarkName)
        {
            for (int sheet = 1; sheet <= Workbook.SheetCount; sheet++)
            {
                _lines.AddRange(Workbook.SheetLines(sheet));
                _lines.Add(string.Empty);
            }
        }

        public void EndExport()
        {
            byte[] data = PdfTextPages.Write(_lines, Workbook.PrintLandscape, "Helvetica", 9);
            _target.Write(data, 0, data.Length);
            _target = null;
        }

        /// <summary>Exports the whole workbook into the stream.</summary>
        public void Export(Stream stream)
        {
            BeginExport(stream);
            ExportAllVisibleSheets(false, null);
            EndExport();
        }

        public void Dispose()
        {
        }
    }
}
