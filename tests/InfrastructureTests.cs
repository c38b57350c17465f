/*
 * Checks three pieces of shared infrastructure. CommonHelper.GetDate parses dates day first and
 * returns null for DBNull or unreadable text. BOFiles.PurgeTempDBFiles removes export files whose
 * age falls past a cutoff between 19 and 21 minutes, while other file classes stay. AppUser
 * resource lookups fill placeholders, append a separator and fall back to the key itself.
 */
using System;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class InfrastructureTests
    {
        [Fact]
        public void GetDate_ReadsGermanDatesDayFirst()
        {
            // "01.03.2027" must mean 1 March, not 3 January; the time part is optional.
            Assert.Equal(new DateTime(2027, 3, 1, 9, 0, 0), CommonHelper.GetDate("01.03.2027 09:00"));
            Assert.Equal(new DateTime(2027, 3, 1), CommonHelper.GetDate("01.03.2027"));
            Assert.Null(CommonHelper.GetDate(DBNull.Value));
            Assert.Null(CommonHelper.GetDate("no date"));
        }

        [Fact]
        public void PurgeTempDBFiles_RemovesOnlyOldExportFiles()
        {
            Guid mandator = TestData.CreateMandator();
            Guid oldExport = BOFiles.UploadNewFile(mandator, "old.csv", "old.csv", null, "text/csv", BOFiles.FileClasses.EXPORT_FILE, new byte[] { 1 }, null, 1);
            Guid newExport = BOFiles.UploadNewFile(mandator, "new.csv", "new.csv", null, "text/csv", BOFiles.FileClasses.EXPORT_FILE, new byte[] { 2 }, null, 1);
            Guid oldUpload = BOFiles.UploadNewFile(mandator, "up.xlsx", "up.xlsx", null, "text/csv", BOFiles.FileClasses.TrainingXls, new byte[] { 3 }, null, 1);
            // The ages sit on both sides of the cutoff: the old export and the upload are 21
            // minutes old, the new export 19.
            Database.ExecuteNonQuery("UPDATE files SET created = LOCALTIMESTAMP - interval '21 minutes' WHERE id = @p0 OR id = @p1", oldExport, oldUpload);
            Database.ExecuteNonQuery("UPDATE files SET created = LOCALTIMESTAMP - interval '19 minutes' WHERE id = @p0", newExport);

            BOFiles.PurgeTempDBFiles();

            Assert.Null(BOFiles.SelectFile(oldExport));
            Assert.NotNull(BOFiles.SelectFile(newExport));
            // The upload is just as old as the purged export, but its TrainingXls class keeps it.
            Assert.NotNull(BOFiles.SelectFile(oldUpload));
        }

        [Fact]
        public void ResourceStrings_FillPlaceholdersAndFallBackToTheKey()
        {
            AppUser user = TestData.CreateUser();
            // The count 3 fills the resource's placeholder, the separator variant appends ':', and
            // an unknown key comes back as the key text.
            Assert.Equal("3 rules imported", user.ResourceStringFormat("AdminTargetGroupAssignmentRule.ImportInformation.RulesImported", 3));
            Assert.Equal("Location:", user.ResourceStringWithSeparator("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.Location"));
            Assert.Equal("No.Such.Key", user.ResourceString("No.Such.Key"));
        }
    }
}
