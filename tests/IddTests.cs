/*
 * Stores an "IDD" print template for the user's mandator, fills a GermanIddPrintModel, and has
 * GermanIddPdfExporter render it to a PDF that is saved in the files table. The template uses {{
 * }} output tags, a date filter and a {% for %} loop over the trainings. The test then reads the
 * stored PDF back and checks its text lines and portrait orientation.
 */
using System;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.PrintModels;
using Veldabex.DataAccess;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class IddTests
    {
        [Fact]
        public void IddDocumentation_IsStoredAsPortraitPdf()
        {
            AppUser admin = TestData.CreateUser();
            // The template row is keyed by mandator and code name, and "IDD" is the code name
            // passed to the exporter below.
            Database.ExecuteNonQuery("INSERT INTO print_templates (mandator_id, code_name, template) VALUES (@p0, 'IDD', @p1)", admin.MandantId,
                "<h1>Further training of {{ model.LearnerName }}</h1><p>Period: {{ model.PeriodStart | date: 'dd.MM.yyyy' }} - {{ model.PeriodEnd | date: 'dd.MM.yyyy' }}</p>" +
                "<table>{% for t in model.Trainings %}<tr><td>{{ t.Date | date: 'dd.MM.yyyy' }}</td><td>{{ t.Title }}</td><td>{{ t.Minutes }} min</td></tr>{% endfor %}</table>" +
                "<p>Total: {{ model.TotalMinutes }} min<br>Signed by {{ user }}</p>");
            var model = new GermanIddPrintModel { LearnerName = "Anna Miller", PeriodStart = new DateTime(2026, 1, 1), PeriodEnd = new DateTime(2026, 12, 31) };
            model.Trainings.Add(new GermanIddTraining { Date = new DateTime(2026, 3, 1), Title = "Safety", Minutes = 90 });
            model.Trainings.Add(new GermanIddTraining { Date = new DateTime(2026, 9, 1), Title = "Ethics & law", Minutes = 45 });

            // Returns the id of the stored file, which is saved under the given name "idd.pdf".
            Guid fileId = new GermanIddPdfExporter().SaveIddDocumentationToDbFile(admin, model, "IDD", "idd.pdf");

            var file = BOFiles.SelectFile(fileId);
            Assert.Equal("idd.pdf", file["filename"]);
            byte[] pdf = (byte[])file["filedata"];
            string text = FileReaders.PdfText(pdf);
            // Each table row reads as one line of text joined by spaces. "Total: 135 min" is the
            // sum of the two trainings, 90 + 45.
            foreach (string line in new[] { "Further training of Anna Miller", "Period: 01.01.2026 - 31.12.2026", "01.03.2026 Safety 90 min",
                                            "01.09.2026 Ethics & law 45 min", "Total: 135 min", "Signed by Anna Miller" })
            {
                Assert.Contains(line, text);
            }
            // The IDD document must come out in portrait.
            Assert.False(FileReaders.PdfIsLandscape(pdf));
        }
    }
}
