/*
 * Builds a three-row participant table in memory and hands it to the export factory with the
 * format named in the first argument. The handler it gets back is written into the folder named in
 * the second argument. A PDF handler saves itself to the path, and any other handler's stream is
 * copied out as bytes. The program prints the path and returns 0. It returns 2 when the argument
 * count is wrong and 1 when no handler fits the format.
 */
using System;
using System.Data;
using System.IO;
using Veldabex.Export;

namespace ParticipantListExample
{
    /// <summary>
    /// Usage: ParticipantListExample.exe FORMAT FOLDER, with FORMAT one of EXCEL, CSV, PDF.
    /// Writes a small participant list in that format into the folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ParticipantListExample.exe EXCEL|CSV|PDF FOLDER");
                return 2;
            }

            var participants = new DataTable("Participants");
            participants.Columns.Add("lastname").Caption = "Last name";
            participants.Columns.Add("firstname").Caption = "First name";
            participants.Columns.Add("registered", typeof(DateTime)).Caption = "Registered";
            participants.Rows.Add("Müller", "Jana", new DateTime(2027, 2, 1));
            participants.Rows.Add("Schmidt", "Lukas", new DateTime(2027, 2, 3));
            participants.Rows.Add("Weber", "Sofia", new DateTime(2027, 2, 8));

            Helper.ExportFormat format = Helper.ParseExportFormat(args[0]);
            IFileHandler handler = FileHandlerFactory.GetObject(format, participants);
            if (handler == null)
            {
                Console.Error.WriteLine("No file handler for " + format);
                return 1;
            }

            // CreateDirectory does nothing when the folder already exists, so an existing folder
            // is reused.
            Directory.CreateDirectory(args[1]);
            string path = Path.Combine(args[1], handler.FileName);
            if (handler is PDFFileHandler)
            {
                ((PDFFileHandler)handler).SaveToFile(path);
            }
            else
            {
                File.WriteAllBytes(path, handler.DataStream.ToArray());
            }
            Console.WriteLine(path);
            return 0;
        }
    }
}
