// Stand-in for the document class of the ABCpdf PDF library, which no registry serves. It keeps
// flowing text and writes it out as PDF pages through the shared PdfPig text writer; only the
// members that the project calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FlexCel.Pdf;

namespace ABCpdf
{
    public class Doc
    {
        private readonly List<string> _lines = new List<string>();
        private readonly StringBuilder _currentLine = new StringBuilder();
        private readonly Dictionary<int, string> _fonts = new Dictionary<int, string>();

        public Doc()
        {
            FontSize = 10;
            Font = AddFont("Helvetica");
        }

        /// <summary>The id of the font used by the following AddText calls.</summary>
        public int Font { get; set; }

        public double FontSize { get; set; }

        public bool Landscape { get; set; }

        /// <summary>Adds a standard font by name and returns its id.</summary>
        public int AddFont(string name)
        {
            PdfTextPages.ParseFont(name);
            int id = _fonts.Count + 1;
            _fonts[id] = name;
            return id;
        }

        /// <summary>
        /// Adds text where the last text ended; Environment.NewLine starts a new line.
        /// </summary>
        public void AddText(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    _lines.Add(_currentLine.ToString());
                    _currentLine.Length = 0;
                }
                _currentLine.Append(parts[i]);
            }
        }

        public byte[] GetData()
        {
            var lines = new List<string>(_lines);
            if (_currentLine.Length > 0)
            {
                lines.Add(_currentLine.ToString());
            }
            string fontName;
            _fonts.TryGetValue(Font, out fontName);
            return PdfTextPages.Write(lines, Landscape, fontName, FontSize);
        }

        public void Save(Stream stream)
        {
            byte[] data = GetData();
            stream.Write(data, 0, data.Length);
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, GetData());
        }

        /// <summary>Removes all content; the document starts empty again.</summary>
        public void Clear()
        {
            _lines.Clear();
            _currentLine.Length = 0;
        }
    }
}
