/*
 * Exercises the training import and export against a real database. The first test exports two
 * trainings to XML. It then imports that XML three ways: uploaded as plain XML, uploaded inside a
 * zip, and read from a file path. It checks the copied rows, the shared file attachment and the
 * action log. The other tests build a spreadsheet with NPOI, upload it and run TrainingXLSImport
 * for one training. They check either the created event with its trainers and file, or that a
 * broken sheet is refused with a message and leaves no event. Each test creates its own mandator
 * and users, so the rows it queries are its own.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using NPOI.XSSF.UserModel;
using Veldabex.BizObjects;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;
using Veldabex.Export.Trainings;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class TrainingTests
    {
        private static Guid CreateTraining(AppUser user, string title, DateTime? start, string location)
        {
            // Every training gets education time 90, item type 2 and language 1031. The
            // description is the title plus " for beginners", which the XML check relies on.
            var item = new Item { Title = title, Description = title + " for beginners", EducationTime = 90, ItemTypeId = 2, LanguageId = 1031 };
            // The end date is one day after the start, or null when there is no start.
            return BOTraining.CreateTraining(user.MandantId.ToString(), item, location, null, null, null, start, start?.AddDays(1), null, null, null, null,
                false, true, null, null, null, null, 1, 0, null, null, false, false, null, user.UserId, true);
        }

        private static long Count(string sql, params object[] values)
        {
            // The cast assumes the database returns count(*) as a 64-bit integer; any other type
            // throws InvalidCastException here.
            return (long)Database.ExecuteScalar(sql, values);
        }

        [Fact]
        public void XmlExportAndImport_CarryTrainingsAndTheirFiles()
        {
            AppUser user = TestData.CreateUser();
            Guid first = CreateTraining(user, "Safety", new DateTime(2027, 3, 1), "Room 1");
            // The second training has no start, location or file, which shows how absent values
            // appear in the XML.
            Guid second = CreateTraining(user, "First aid", null, null);
            // A one-byte file, attached only to the first training.
            Guid file = BOFiles.UploadNewFile(user.MandantId, "agenda.txt", "agenda.txt", null, "text/plain", BOFiles.FileClasses.All, new byte[] { 65 }, null, user.UserId);
            BOFiles.ApplyAttachment(first, file);

            var export = new TrainingImportExport(user.MandantId, user);
            var stream = new MemoryStream();
            // The test never flushes this writer itself, so the bytes read below rely on the
            // export having flushed it.
            Assert.True(export.ExportToStream(new[] { first.ToString(), second.ToString() }, new StreamWriter(stream)));
            byte[] xml = stream.ToArray();
            XElement[] trainings = XDocument.Load(new MemoryStream(xml)).Root.Elements("Training").ToArray();
            // Dates appear as yyyy-MM-dd, and the end date is the start plus one day from
            // CreateTraining.
            Assert.Equal(new[] { first.ToString(), "Safety", "Safety for beginners", "2027-03-01", "2027-03-02", "Room 1", file.ToString() },
                new[] { (string)trainings[0].Attribute("id"), (string)trainings[0].Attribute("title"), (string)trainings[0].Attribute("description"),
                        (string)trainings[0].Attribute("startDate"), (string)trainings[0].Attribute("endDate"), (string)trainings[0].Attribute("location"),
                        (string)trainings[0].Element("Files").Element("File").Attribute("id") });
            // A missing start date drops the attribute rather than writing it empty, and a
            // training with no attachments gets no Files element.
            Assert.Null(trainings[1].Attribute("startDate"));
            Assert.Null(trainings[1].Element("Files"));

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The same two trainings are written to a temporary file, which is used later for the
            // import from a path and deleted after it.
            Assert.True(export.ExportToFile(new[] { first.ToString(), second.ToString() }, path));

            var zipped = new MemoryStream();
            // leaveOpen is true so zipped stays usable after the archive is disposed, which is
            // when the archive finishes writing. The entry stream closes first because it is the
            // inner using.
            using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
            using (var entry = zip.CreateEntry("trainings.xml").Open())
                entry.Write(xml, 0, xml.Length);

            // A second user in the same mandator does the imports. The copies therefore land next
            // to the originals, and the action log can be filtered by this user's id.
            AppUser importer = TestData.CreateUser(user.MandantId);
            foreach (Guid upload in new[] {
                BOFiles.UploadNewFile(importer.MandantId, "t.xml", "t.xml", null, "text/xml", BOFiles.FileClasses.All, xml, null, importer.UserId),
                BOFiles.UploadNewFile(importer.MandantId, "t.zip", "t.zip", null, "application/zip", BOFiles.FileClasses.All, zipped.ToArray(), null, importer.UserId) })
            {
                // A fresh importer per file, so LogMessage reflects only that import.
                var import = new TrainingImportExport(importer.MandantId, importer);
                Assert.True(import.ImportFromFile(upload));
                Assert.Equal("2 trainings imported", import.LogMessage);
            }
            var fromDisk = new TrainingImportExport(importer.MandantId, importer);
            Assert.True(fromDisk.ImportFromFile(path));
            File.Delete(path);

            // Excluding the two originals leaves only the copies: three imports of two trainings
            // give 6 rows.
            DataTable imported = Database.SelectTable("SELECT id, title, start_date, location FROM trainings WHERE mandator_id = @p0 AND id <> @p1 AND id <> @p2 ORDER BY title",
                importer.MandantId, first, second);
            Assert.Equal(6, imported.Rows.Count);
            // Ordered by title, rows 0 to 2 are "First aid" and rows 3 to 5 are "Safety", so index
            // 3 is a Safety copy.
            DataRow safety = imported.Rows[3];
            Assert.Equal(new object[] { "Safety", new DateTime(2027, 3, 1), "Room 1" }, new[] { safety["title"], safety["start_date"], safety["location"] });
            // The copy points at the original file id, and SingleOrDefault requires exactly one
            // attachment.
            Assert.Equal(file, BOFiles.SelectFiles(importer.MandantId, BOFiles.FileClasses.All, safety["id"].ToString(), false).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]).SingleOrDefault());
            // Three entries, one per import, including the import from disk whose message was not
            // checked above.
            Assert.Equal(3, Count("SELECT count(*) FROM action_log WHERE user_id = @p0 AND action = @p1 AND description = '2 trainings imported'", importer.UserId, (int)EnumAction.ImportTrainings));
        }

        /// <summary>
        /// A sheet that imports successfully by default; each test changes one or more fields.
        /// </summary>
        private class XlsSheet
        {
            public string TitleForLearners = "Safety for everyone";
            public string Trainer1 = "Smith, John";
            public string Start = "01.03.2027 09:00";
            public string End = "01.03.2027 17:00";
            public string LearningType = "SEMINAR";
            public string LearningContent = "Work safety";
            public double EducationUnits = 4;
        }

        private static Guid UploadImportSheet(AppUser user, XlsSheet values)
        {
            var workbook = new XSSFWorkbook();
            // This extra first sheet means the values are not on the workbook's first sheet.
            workbook.CreateSheet("Notes");
            var sheet = workbook.CreateSheet("Import");
            // One value per row in column B, with labels in column A. Going by the assertions
            // below, the fourth value "N.N." is the second trainer and course units "8" are text.
            // The last two values end up as is_published true and show_in_appointments_calendar
            // false.
            object[] cells = { "Safety day", values.TitleForLearners, values.Trainer1, "N.N.", "unused", "Room 1", values.Start, values.End, "8",
                               values.EducationUnits, values.LearningType, values.LearningContent, "ja", "nein" };
            for (int i = 0; i < cells.Length; i++)
            {
                var row = sheet.CreateRow(i);
                row.CreateCell(0).SetCellValue("Field " + i);
                // Numbers become numeric cells and everything else becomes text cells; only
                // EducationUnits is numeric.
                if (cells[i] is double) row.CreateCell(1).SetCellValue((double)cells[i]);
                else row.CreateCell(1).SetCellValue((string)cells[i]);
            }
            var data = new MemoryStream();
            workbook.Write(data);
            // Uploaded with file class TrainingXls, the class under which the event's attachment
            // is looked up later.
            return BOFiles.UploadNewFile(user.MandantId, "event.xlsx", "event.xlsx", null,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", BOFiles.FileClasses.TrainingXls, data.ToArray(), null, user.UserId);
        }

        private static AppUser MandatorWithTrainers(out Guid title, out Guid smith, out Guid nn)
        {
            AppUser user = TestData.CreateUser();
            title = CreateTraining(user, "Safety", null, null);
            smith = Guid.NewGuid();
            nn = Guid.NewGuid();
            // Smith matches the sheet's "Smith, John", written last name first. N.N. has no first
            // name and matches "N.N." alone.
            Database.ExecuteNonQuery("INSERT INTO trainers (id, mandator_id, firstname, lastname) VALUES (@p0, @p2, 'John', 'Smith'), (@p1, @p2, NULL, 'N.N.')", smith, nn, user.MandantId);
            // The sheet's "SEMINAR" must match export key 'seminar', and the event then stores
            // reference_id 7 as its learning_type_id.
            Database.ExecuteNonQuery("INSERT INTO learning_types (id, mandator_id, export_key, reference_id) VALUES (1, @p0, 'seminar', 7)", user.MandantId);
            // The sheet carries the display text 'Work safety', while the event stores the key
            // 'safety'.
            Database.ExecuteNonQuery("INSERT INTO learning_contents (mandator_id, content_key, display_text) VALUES (@p0, 'safety', 'Work safety')", user.MandantId);
            return user;
        }

        [Fact]
        public void XlsImport_CreatesTheTrainingEventWithTrainersAndFile()
        {
            Guid title, smith, nn;
            AppUser user = MandatorWithTrainers(out title, out smith, out nn);
            Guid file = UploadImportSheet(user, new XlsSheet());

            // TrainingTitleId selects the training the imported events belong to.
            var import = new TrainingXLSImport(user.MandantId, user) { TrainingTitleId = title };
            // LastErrorMessage serves as the assertion message when the import fails.
            Assert.True(import.ImportFromFile(file), import.LastErrorMessage);

            DataRow ev = Database.SelectRow("SELECT * FROM training_events WHERE training_id = @p0", title);
            Assert.Equal(new object[] { "Safety day", "Safety for everyone", "Room 1", new DateTime(2027, 3, 1, 9, 0, 0), new DateTime(2027, 3, 1, 17, 0, 0), "8", 180, 7, "safety", true, false },
                new[] { ev["title"], ev["title_for_learners"], ev["location"], ev["start_date"], ev["end_date"], ev["course_units"], ev["education_time"],
                        ev["learning_type_id"], ev["learning_content"], ev["is_published"], ev["show_in_appointments_calendar"] });
            // Both trainers must be linked. Both lists are sorted because the row order of the
            // link table is not fixed.
            Assert.Equal(new[] { smith, nn }.OrderBy(g => g), Database.SelectTable("SELECT trainer_id FROM training_event_trainers WHERE event_id = @p0", ev["id"])
                .Rows.Cast<DataRow>().Select(r => (Guid)r["trainer_id"]).OrderBy(g => g));
            // The uploaded spreadsheet itself becomes the event's attachment.
            Assert.Equal(file, (Guid)BOFiles.SelectFiles(user.MandantId, BOFiles.FileClasses.TrainingXls, ev["id"].ToString(), false).Rows[0]["id"]);
            // This importer refuses to export and returns false.
            Assert.False(import.ExportToStream(new string[0], new StreamWriter(new MemoryStream())));

            // A second sheet of the same import starts from an empty event, not from the first one.
            Database.ExecuteNonQuery("UPDATE trainings SET education_time = 0 WHERE id = @p0", title);
            // With "0" for the optional texts and zero units, the second import still succeeds.
            Assert.True(import.ImportFromFile(UploadImportSheet(user, new XlsSheet { TitleForLearners = "0", LearningType = "0", LearningContent = "0", EducationUnits = 0 })), import.LastErrorMessage);
            // The second event is found by excluding the first one's id.
            ev = Database.SelectRow("SELECT * FROM training_events WHERE training_id = @p0 AND id <> @p1", title, ev["id"]);
            // All three columns come back null, which the first event's values would not give.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value }, new[] { ev["title_for_learners"], ev["learning_type_id"], ev["learning_content"] });
        }

        [Theory]
        [InlineData("end", "The end date must not be before the start date.")]
        [InlineData("trainer", "No trainer named Jane Doe was found.")]
        [InlineData("learningType", "Please select a valid learning type.")]
        [InlineData("learningContent", "Please select a valid learning content.")]
        public void XlsImport_RejectsInvalidSheets(string fault, string message)
        {
            Guid title, smith, nn;
            AppUser user = MandatorWithTrainers(out title, out smith, out nn);
            var values = new XlsSheet();
            // Each case spoils one value: an end date before the start, a trainer with no trainers
            // row, a learning type with no export key, or a learning content matching no display
            // text.
            if (fault == "end") values.End = "28.02.2027 17:00";
            if (fault == "trainer") values.Trainer1 = "Doe, Jane";
            if (fault == "learningType") values.LearningType = "WEBINAR";
            if (fault == "learningContent") values.LearningContent = "Brandschutz allgemein";

            var import = new TrainingXLSImport(user.MandantId, user) { TrainingTitleId = title };
            Assert.False(import.ImportFromFile(UploadImportSheet(user, values)));
            // Contains is used because the message may hold more text. The message names the
            // trainer first name first.
            Assert.Contains(message, import.LastErrorMessage);
            // A refused sheet writes no event for the training.
            Assert.Equal(0, Count("SELECT count(*) FROM training_events WHERE training_id = @p0", title));
        }
    }
}
