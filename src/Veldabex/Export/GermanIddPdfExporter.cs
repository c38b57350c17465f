/*
 * Renders the named print template with the given German IDD print model, writes the result as
 * HTML into a portrait PDF handler, and stores the PDF bytes as an export file owned by the saving
 * user's mandator.
 */
using System;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.BizObjects.Report;

namespace Veldabex.Export
{
    public class GermanIddPdfExporter 
    {
        public GermanIddPdfExporter()
        {
        }

        public Guid SaveIddDocumentationToDbFile(AppUser savingUser, GermanIddPrintModel iddPrintModel, string templateCodeName, string fileName)
        {
            PDFFileHandler file = new PDFFileHandler();
            file.Landscape = false;
            file.FileName = fileName;
            file.WriteHTML(BOPrintTemplates.RenderTemplate(savingUser, templateCodeName, iddPrintModel));

            // The PDF bytes are taken from the handler's AbcPdf document only after WriteHTML has
            // filled it, and fileName serves as both stored names.
            return BOFiles.UploadNewFile(savingUser.MandantId, fileName, fileName, null, file.ContentType,  BOFiles.FileClasses.EXPORT_FILE, file.AbcPdf.PdfDoc.GetData(), "", savingUser.UserId);
        }
    }
}
