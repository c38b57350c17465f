/*
 * Tests the education time spreadsheet built by UserEducationTimeExport and the status calculation
 * behind it. Learning items, export records and precalculated times are inserted straight into the
 * database. The export runs with a qualification and a list of learners, and its result is read
 * back through the file id in the returned URL, using NPOI. The checks find label rows by their
 * first-column text and compare the value beside each label, or the columns of the item table
 * under its Title header row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Export.EducationTimes;
using NPOI.SS.UserModel;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class EducationTimeTests
    {
        /// <summary>
        /// The period is the year 2026 with an end date of 1 January 2027. The sheet is expected to
        /// show 31.12.2026 as the end of the period.
        /// </summary>
        private static readonly DateTime PeriodStart = new DateTime(2026, 1, 1);
        private static readonly DateTime PeriodEnd = new DateTime(2027, 1, 1);

        /// <summary>
        /// The end date is always eight hours after the start, and item_id is a new random id.
        /// Minutes go into education_time, so 90 appears in the sheet as 1:30.
        /// </summary>
        private static Guid AddItem(AppUser user, string title, string type, int minutes, DateTime start, bool external = false)
        {
            Guid id = Guid.NewGuid();
            Database.ExecuteNonQuery("INSERT INTO education_times (id, user_id, item_id, title, item_type, is_external, education_time, start_date, end_date) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", id, user.UserId, Guid.NewGuid(), title, type, external, minutes, start, start.AddHours(8));
            return id;
        }

        /// <summary>
        /// A minimum of 120 minutes is shown as the nominal time 2:00. PreCalculationTime becomes
        /// part of the label of the precalculated-time row. The default transition year of false is
        /// shown as No.
        /// </summary>
        private static UserEducationTimeExport.QualificationDTO Qualification(bool? transitionYear = false)
        {
            return new UserEducationTimeExport.QualificationDTO
            {
                Id = Guid.NewGuid(), Title = "IDD", PeriodeTitle = "2026", PeriodeDuration = 1, MinimumEducationTime = 120,
                MultiYearPeriode = true, IncludeTransitionYear = transitionYear, PreCalculationTime = new DateTime(2026, 6, 30, 12, 0, 0)
            };
        }

        /// <summary>The first column's text of each row and the rows by that text.</summary>
        private static ISheet Export(UserEducationTimeExport.QualificationDTO qualification, AppUser admin, List<UserExportData> users, Action<UserEducationTimeExport> setup = null)
        {
            var context = TestData.CreateContext();
            var export = new UserEducationTimeExport(context, TestData.CreatePage(context), "Education times", qualification, admin, users);
            // The setup runs before Export, so filters set in it take effect. The file id is the
            // 36-character GUID that follows fileId= in the returned URL, and only the first sheet
            // is read.
            setup?.Invoke(export);
            string url = export.Export();
            Guid fileId = new Guid(Regex.Match(url, "fileId=([0-9a-f-]{36})").Groups[1].Value);
            return FileReaders.Workbook((byte[])BOFiles.SelectFile(fileId)["filedata"]).GetSheetAt(0);
        }

        /// <summary>
        /// Reads rows 1 to LastRowNum + 1 and columns 1 to 7, so list index 0 is sheet row 1. The
        /// item table checks expect a null first column right after the last item, and the
        /// TakeWhile calls stop on it.
        /// </summary>
        private static List<string[]> Rows(ISheet sheet)
        {
            var rows = new List<string[]>();
            for (int r = 1; r <= sheet.LastRowNum + 1; r++)
                rows.Add(Enumerable.Range(1, 7).Select(c => sheet.Cell(r, c)).ToArray());
            return rows;
        }

        /// <summary>
        /// Returns the first row whose first column equals the text; skip selects the block of a
        /// later learner.
        /// </summary>
        private static string[] Row(List<string[]> rows, string first, int skip = 0)
        {
            return rows.Where(r => r[0] == first).Skip(skip).First();
        }

        [Fact]
        public void Export_ShowsEachLearnersValuesAndItems()
        {
            AppUser admin = TestData.CreateUser();
            AppUser anna = TestData.CreateUser(admin.MandantId, "Miller", "Anna");
            AppUser bob = TestData.CreateUser(admin.MandantId, "Baker", "Bob");
            var qualification = Qualification();
            // For Anna, Safety 90, Outside course 60 and Ethics 30 fall in 2026 and add up to 180
            // minutes, which is 3:00. The 2024 course is not counted. Bob has no items and shows
            // 0:00.
            AddItem(anna, "Safety", "Training", 90, new DateTime(2026, 3, 1, 9, 0, 0));
            AddItem(anna, "Old course", "Course", 45, new DateTime(2024, 5, 1));
            AddItem(anna, "Outside course", "Course", 60, new DateTime(2026, 5, 1), true);
            Guid exported = AddItem(anna, "Ethics", "Training", 30, new DateTime(2026, 9, 1));
            // This export record gives Ethics its Exported and Acknowledged texts, and the
            // exchanger code GBW is expected in both.
            Database.ExecuteNonQuery("INSERT INTO education_time_exports (id, education_time_id, qualification_id, exchanger_code_key, created, created_by, " +
                "acknowledgement_date, acknowledgement_by, acknowledgement_info) VALUES (@p0, @p1, @p2, 'GBW', @p3, 'Admin', @p4, 'Exchange', 'ok')",
                Guid.NewGuid(), exported, qualification.Id, new DateTime(2026, 9, 5), new DateTime(2026, 9, 6));
            // The 300 precalculated minutes appear as 5:00 for Anna, while Bob's value in that row
            // is empty.
            Database.ExecuteNonQuery("INSERT INTO qualification_precalculated_times (user_id, qualification_id, education_time) VALUES (@p0, @p1, 300)", anna.UserId, qualification.Id);
            Database.ExecuteNonQuery("UPDATE users SET logonname = 'bob' WHERE id = @p0", bob.UserId);

            ISheet sheet = Export(qualification, admin, new List<UserExportData>
            {
                new UserExportData { UserId = anna.UserId, StartDate = PeriodStart, EndDate = PeriodEnd, HasQuota = true },
                new UserExportData { UserId = bob.UserId, StartDate = PeriodStart, EndDate = PeriodEnd, HasQuota = false }
            });
            List<string[]> rows = Rows(sheet);

            Assert.Equal("Education times", sheet.Cell(2, 1));
            Assert.Equal("IDD", Row(rows, "Qualification:")[1]);
            Assert.Equal("2026", Row(rows, "Period:")[1]);
            Assert.Equal("No", Row(rows, "With transition year:")[1]);
            Assert.Equal(new[] { "Miller, Anna", "Baker, Bob" }, rows.Where(r => r[0] == "Name").Select(r => r[1]));
            Assert.Equal(new[] { "anna", "bob" }, rows.Where(r => r[0] == "Login name").Select(r => r[1]));
            Assert.Equal("R-" + anna.UserId, Row(rows, "Register id")[1]);
            Assert.Equal(new[] { "3:00", "0:00" }, rows.Where(r => r[0] == "Actual education time").Select(r => r[1]));
            Assert.Equal("2:00", Row(rows, "Nominal education time")[1]);
            // Anna meets the 120-minute minimum and shows Green; Bob, with no time and HasQuota
            // false, shows Yellow.
            Assert.Equal(new[] { "Green", "Yellow" }, rows.Where(r => r[0] == "Status").Select(r => r[1]));
            Assert.Equal(new[] { "01.01.2026", "31.12.2026" }, new[] { Row(rows, "Start of period")[1], Row(rows, "End of period")[1] });
            Assert.Equal(new[] { "5:00", "" }, rows.Where(r => r[0] == "Education time calculated on 30.06.2026 12:00").Select(r => r[1]));

            Assert.Equal(new[] { "Title", "Type", "Start date", "End date", "Education time", "Exported", "Acknowledged" }, Row(rows, "Title"));
            int header = rows.IndexOf(Row(rows, "Title"));
            // Items are listed newest start date first. The external item gets the suffix
            // (additional) and the type External course.
            Assert.Equal(new[] { "Ethics", "Outside course (additional)", "Safety" }, rows.Skip(header + 1).Take(3).Select(r => r[0]));
            Assert.Equal(new[] { "Training", "External course", "Training" }, rows.Skip(header + 1).Take(3).Select(r => r[1]));
            Assert.Equal("1:30", rows[header + 3][4]);
            Assert.Contains("Admin, " + new DateTime(2026, 9, 5) + " (GBW)", rows[header + 1][5]);
            Assert.Contains("Exchange, " + new DateTime(2026, 9, 6) + ". Info: ok (GBW)", rows[header + 1][6]);
            // An item with no export record shows a dash in the Exported column.
            Assert.Equal("-", rows[header + 3][5]);
            Assert.Null(rows[header + 4][0]);
        }

        [Fact]
        public void ExportFilterAndTransitionYear_SelectTheItems()
        {
            AppUser admin = TestData.CreateUser();
            AppUser anna = TestData.CreateUser(admin.MandantId);
            var qualification = Qualification(true);
            AddItem(anna, "Safety", "Training", 90, new DateTime(2026, 3, 1));
            AddItem(anna, "Last year", "Course", 45, new DateTime(2025, 5, 1));
            Guid exported = AddItem(anna, "Ethics", "Training", 30, new DateTime(2026, 9, 1));
            Database.ExecuteNonQuery("INSERT INTO education_time_exports (id, education_time_id, qualification_id, exchanger_code_key, created, created_by) " +
                "VALUES (@p0, @p1, @p2, 'GBW', LOCALTIMESTAMP, 'Admin')", Guid.NewGuid(), exported, qualification.Id);
            var users = new List<UserExportData> { new UserExportData { UserId = anna.UserId, StartDate = PeriodStart, EndDate = PeriodEnd, HasQuota = false } };

            List<string[]> rows = Rows(Export(qualification, admin, users));
            Assert.Equal("Yes", Row(rows, "With transition year:")[1]);
            // With the transition year included, the 2025 item also counts: 90 + 45 + 30 = 165
            // minutes, which is 2:45. It is listed after the 2026 items.
            Assert.Equal("2:45", Row(rows, "Actual education time")[1]);
            Assert.Equal(new[] { "Ethics", "Safety", "Last year" }, rows.SkipWhile(r => r[0] != "Title").Skip(1).TakeWhile(r => r[0] != null).Select(r => r[0]));

            // The Exported filter keeps only Ethics, the one item with an export record.
            // NotExported keeps the other two, in the same order as before.
            rows = Rows(Export(qualification, admin, users, e => e.Filters.EducationTimeExportingValue = BOCreditPoints.ExportFilterEnum.Exported));
            Assert.Equal("Exported", Row(rows, "Export filter:")[1]);
            Assert.Equal(new[] { "Ethics" }, rows.SkipWhile(r => r[0] != "Title").Skip(1).TakeWhile(r => r[0] != null).Select(r => r[0]));

            rows = Rows(Export(qualification, admin, users, e => e.Filters.EducationTimeExportingValue = BOCreditPoints.ExportFilterEnum.NotExported));
            Assert.Equal("Not exported", Row(rows, "Export filter:")[1]);
            Assert.Equal(new[] { "Safety", "Last year" }, rows.SkipWhile(r => r[0] != "Title").Skip(1).TakeWhile(r => r[0] != null).Select(r => r[0]));
        }

        [Fact]
        public void Status_FollowsMinimumAndPeriod()
        {
            DateTime now = DateTime.Now;
            // With a one-year duration and 120 minutes required, 120 minutes over a period that
            // started three years ago gives 1. 119 minutes over a period that started a month ago
            // gives 2, and 119 minutes over a period that started a year and a day ago gives 3.
            Assert.Equal(1, BOQualifications.CalculateUserQualificationStatus(now.AddYears(-3), 1, 120, 120, null));
            Assert.Equal(2, BOQualifications.CalculateUserQualificationStatus(now.AddMonths(-1), 1, 119, 120, null));
            Assert.Equal(3, BOQualifications.CalculateUserQualificationStatus(now.AddYears(-1).AddDays(-1), 1, 119, 120, null));
        }
    }
}
