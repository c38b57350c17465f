/*
 * Tests ReportImportExport, which writes reports, report parameters and parameter types to XML and
 * reads them back. Each ReportSet creates fresh GUIDs and seeds a small graph: report R1 with
 * parameters P1 (type T1) and P2 (type T2), where T2 takes its values from report R2 and holds P3.
 * R1 also gets roles, a second mandator and result formats. Export tests check that each reachable
 * dependency appears once for each export mode. Import tests rebuild deleted data, apply renames
 * and delete flags, rewrite mandators, handle name prefixes and report failures. The last test
 * checks the download popup URL built from a report's parameter defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Veldabex.BizObjects;
using Veldabex.DataAccess;
using Veldabex.Export.Reports;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Report 1 with parameters 1 (type 1) and 2 (type 2); type 2 takes its values from report 2
        /// and has parameter 3 in its context.
        /// </summary>
        private class ReportSet
        {
            public AppUser User;
            public string OtherMandator;
            /// <summary>
            /// New GUIDs for each ReportSet, so tests that share the database never touch each
            /// other's rows.
            /// </summary>
            public Guid R1 = Guid.NewGuid(), R2 = Guid.NewGuid(), T1 = Guid.NewGuid(), T2 = Guid.NewGuid(), P1 = Guid.NewGuid(), P2 = Guid.NewGuid(), P3 = Guid.NewGuid();

            public ReportSet()
            {
                User = TestData.CreateUser();
                Guid m = User.MandantId;
                // A second, newly created mandator; R1 is assigned to it by name further down, and
                // the export and import compare that name.
                OtherMandator = BOMandator.GetMandator(TestData.CreateMandator()).Name;
                foreach (var report in new[] { Tuple.Create(R1, "Participants"), Tuple.Create(R2, "Trainers") })
                {
                    // Both reports use PlainTable, the command "SELECT 1", category "Statistics"
                    // and the fixed creation time 2027-01-04 08:30, which the import test compares
                    // after the round trip.
                    BOReports.ImportReportCreate(report.Item1, m, BOReports.MandatorMode.Assigned, null, report.Item2.ToUpper(), report.Item2, report.Item2 + " report",
                        null, BOReports.CommandType.Text, "SELECT 1", null, null, null, BOReports.ResultFormat.PlainTable, false, true, User.UserId, "Admin",
                        new DateTime(2027, 1, 4, 8, 30, 0), "Statistics", true, false, true, null);
                }
                BOReports.UpdateReportParameterType(T1, m, false, "Text", BOReports.ParameterType.String, null, null, null, null);
                // T2 is a list type whose entries come from report R2 through the "id" and "name"
                // columns; this link is what pulls R2 into an export of R1.
                BOReports.UpdateReportParameterType(T2, m, false, "Trainer", BOReports.ParameterType.List, null, R2, "id", "name");
                // Each tuple gives the parameter id, its name, its SQL placeholder and its type.
                foreach (var p in new[] { Tuple.Create(P1, "From", "@from", T1), Tuple.Create(P2, "Trainer", "@trainer", T2), Tuple.Create(P3, "Region", "@region", T1) })
                {
                    BOReports.UpdateReportParameter(p.Item1, m, false, p.Item2, p.Item3);
                    BOReports.SetParameterTypeToParameter(p.Item1, p.Item4);
                }
                BOReports.AssignParameter(R1, ReportParameter.GetParameter(P1), null, true);
                // P1 on R1: context name "Start date", default "2027-01-01", DatePicker. These
                // values return in the import and popup assertions.
                BOReports.UpdateReportParameterForReport(P1, m, false, "From", "@from", R1, true, "Start date", "2027-01-01", 120, ReportParameter.RenderHints.DatePicker, false);
                BOReports.AssignParameter(R1, ReportParameter.GetParameter(P2), null, false);
                // P2 on R1 has no context name; the export test still expects "Trainer" as its
                // contextName. Its default is "all", shown as a DropDown.
                BOReports.UpdateReportParameterForReport(P2, m, false, "Trainer", "@trainer", R1, false, null, "all", null, ReportParameter.RenderHints.DropDown, true);
                // P3 belongs to type T2, not to a report, and its disable setting is Always.
                BOReports.AssignParameterToParameterType(T2, ReportParameter.GetParameter(P3), null, false);
                BOReports.UpdateReportParameterForParameterType(P3, m, false, "Region", "@region", T2, false, "Region", "North", null,
                    ReportParameter.RenderHints.TextBox, ReportParameter.DisableParameterSetting.Always, false);
                BOReports.AssignReportToRole(R1, 3);
                BOReports.AssignReportToRole(R1, 5);
                BOReports.ApplyMandatorToReport(R1, OtherMandator);
                // The format values are inserted directly as 0 and 2; the export test expects them
                // to appear as "EXCEL" and "PDF".
                Database.ExecuteNonQuery("INSERT INTO report_formats (report_id, format) VALUES (@p0, 0), (@p0, 2)", R1);
            }

            /// <summary>
            /// Exports the given ids as strings through a StreamWriter into memory and parses the
            /// bytes as XML. ExportToStream must return true.
            /// </summary>
            public XDocument Export(ReportImportExport.ExportMode mode, params Guid[] ids)
            {
                var stream = new MemoryStream();
                Assert.True(new ReportImportExport(User.MandantId, User, mode).ExportToStream(ids.Select(i => i.ToString()).ToArray(), new StreamWriter(stream)));
                return XDocument.Load(new MemoryStream(stream.ToArray()));
            }

            /// <summary>
            /// Physically removes all seeded rows in this order: reports, then parameters, then
            /// parameter types.
            /// </summary>
            public void DeleteAll()
            {
                foreach (Guid r in new[] { R1, R2 }) BOReports.DeleteReportPhysical(r);
                foreach (Guid p in new[] { P1, P2, P3 }) BOReports.DeleteReportParameterPhysical(p);
                foreach (Guid t in new[] { T1, T2 }) BOReports.DeleteReportParameterTypePhysical(t);
            }
        }

        /// <summary>
        /// Returns the sorted id attributes of one section's elements. A missing section gives an
        /// empty array, so an absent section and an empty one compare the same.
        /// </summary>
        private static string[] Ids(XDocument doc, string section, string element)
        {
            XElement root = doc.Root.Element(section);
            return root == null ? new string[0] : root.Elements(element).Select(e => (string)e.Attribute("id")).OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Sorts the expected ids the same way as Ids, so the comparisons ignore document order.
        /// </summary>
        private static string[] Sorted(params Guid[] ids)
        {
            return ids.Select(i => i.ToString()).OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Uploads the XML text as a UTF-8 file with class All, then imports it by file id.
        /// RewriteMandatorToCurrent must be set before ImportFromFile runs.
        /// </summary>
        private static ReportImportExport Import(AppUser user, XDocument doc, bool rewriteMandator = false)
        {
            byte[] data = Encoding.UTF8.GetBytes(doc.ToString());
            Guid file = BOFiles.UploadNewFile(user.MandantId, "reports.xml", "reports.xml", null, "text/xml", BOFiles.FileClasses.All, data, null, user.UserId);
            var import = new ReportImportExport(user.MandantId, user) { RewriteMandatorToCurrent = rewriteMandator };
            import.ImportFromFile(file);
            return import;
        }

        [Fact]
        public void ExportOfReports_FollowsEveryDependencyOnce()
        {
            var set = new ReportSet();
            // Exporting R1 alone must also bring in R2 through T2, all three parameters and both
            // types, each exactly once.
            XDocument doc = set.Export(ReportImportExport.ExportMode.Reports, set.R1);

            Assert.Equal(Sorted(set.R1, set.R2), Ids(doc, "Reports", "Report"));
            Assert.Equal(Sorted(set.P1, set.P2, set.P3), Ids(doc, "Parameters", "Parameter"));
            Assert.Equal(Sorted(set.T1, set.T2), Ids(doc, "ParameterTypes", "ParameterType"));
            XElement r1 = doc.Root.Element("Reports").Elements("Report").Single(r => (string)r.Attribute("id") == set.R1.ToString());
            Assert.Equal(new[] { "3", "5" }, r1.Element("Roles").Elements("Role").Select(r => (string)r.Attribute("id")));
            Assert.Equal(set.OtherMandator, (string)r1.Element("Mandators").Element("Mandator").Attribute("mandatorName"));
            Assert.Equal(new[] { "EXCEL", "PDF" }, r1.Element("ResultFormats").Elements("ResultFormat").Select(r => (string)r.Attribute("format")));
            Assert.Equal(new[] { "Start date", "Trainer" }, r1.Element("Parameters").Elements("Parameter").Select(p => (string)p.Attribute("contextName")));
            Assert.Equal("SELECT 1", (string)r1.Element("command"));
            // The exported T2 keeps its link to the report that supplies its values.
            Assert.Equal(set.R2.ToString(), (string)doc.Root.Element("ParameterTypes").Elements().Single(t => (string)t.Attribute("id") == set.T2.ToString()).Attribute("report_id"));
        }

        [Fact]
        public void ExportOfParametersAndTypes_HoldsWhatTheyReference()
        {
            var set = new ReportSet();
            // Parameters mode with P2 brings in P3 from T2's context, both types (P3's type is T1)
            // and R2 as T2's source, but neither R1 nor P1.
            XDocument doc = set.Export(ReportImportExport.ExportMode.Parameters, set.P2);
            Assert.Equal(Sorted(set.P2, set.P3), Ids(doc, "Parameters", "Parameter"));
            Assert.Equal(Sorted(set.T1, set.T2), Ids(doc, "ParameterTypes", "ParameterType"));
            Assert.Equal(Sorted(set.R2), Ids(doc, "Reports", "Report"));

            // T1 references nothing, so its export holds only itself.
            doc = set.Export(ReportImportExport.ExportMode.ParameterTypes, set.T1);
            Assert.Equal(Sorted(set.T1), Ids(doc, "ParameterTypes", "ParameterType"));
            Assert.Empty(Ids(doc, "Parameters", "Parameter"));
            Assert.Empty(Ids(doc, "Reports", "Report"));
        }

        [Fact]
        public void Import_CreatesUpdatesAndDeletes()
        {
            var set = new ReportSet();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The export runs under this culture and the import under the original one, and the
            // 08:30 creation time must still come back exactly.
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI"); // time separator "."
            XDocument doc;
            try { doc = set.Export(ReportImportExport.ExportMode.Reports, set.R1); }
            finally { CultureInfo.CurrentCulture = culture; }
            // With everything deleted, the import must create each row anew.
            set.DeleteAll();

            ReportImportExport import = Import(set.User, doc);
            // An empty LastErrorMessage means the import succeeded.
            Assert.Equal("", import.LastErrorMessage);
            Assert.Equal("Participants", BOReports.SelectReport(set.R1)["name"]);
            Assert.Equal(new DateTime(2027, 1, 4, 8, 30, 0), BOReports.SelectReport(set.R1)["created"]);
            Assert.NotNull(BOReports.SelectReport(set.R2));
            // Parameters come back in assignment order, with their context name, default value and
            // render hint.
            Assert.Equal(new[] { "Start date:2027-01-01:DatePicker", "Trainer:all:DropDown" },
                ReportParameter.GetParameters(set.R1).Select(p => p.Name + ":" + p.Value + ":" + p.RenderHint));
            ReportParameterType t2 = ReportParameter.GetParameterType(set.T2);
            Assert.Equal(set.R2, t2.ReportId);
            Assert.Equal(ReportParameter.DisableParameterSetting.Always, t2.Parameters.Single().DisableParameter);
            Assert.Equal(set.T1, ReportParameter.GetParameter(set.P1).Type.Id);
            Assert.Equal(new[] { 3, 5 }, BOReports.GetRolesForReport(set.R1));
            Assert.Equal(set.OtherMandator, BOReports.GetReportMandators(set.R1).Rows[0]["mandatorName"]);
            // The report's mandator_id becomes the importing user's mandator.
            Assert.Equal(set.User.MandantId, BOReports.SelectReport(set.R1)["mandator_id"]);

            XElement r2 = doc.Root.Element("Reports").Elements("Report").Single(r => (string)r.Attribute("id") == set.R2.ToString());
            // Second pass on the existing rows: R1 is renamed and R2 carries delete="true". The
            // log then counts one deleted report.
            doc.Root.Element("Reports").Elements("Report").Single(r => (string)r.Attribute("id") == set.R1.ToString()).SetAttributeValue("name", "Participants 2027");
            r2.SetAttributeValue("delete", "true");
            import = Import(set.User, doc);
            Assert.Equal("Participants 2027", BOReports.SelectReport(set.R1)["name"]);
            Assert.Null(BOReports.SelectReport(set.R2));
            Assert.Contains("1 reports deleted, 0 parameters deleted, 0 parameter types deleted", import.LogMessage);

            // With the delete flag and the disableParameter attribute removed, another user
            // imports with mandator rewriting. R2 is recreated, the missing setting comes back as
            // Never, and reports, types and parameters all take the new mandator.
            r2.SetAttributeValue("delete", null);
            doc.Root.Element("ParameterTypes").Descendants("Parameter").Single().SetAttributeValue("disableParameter", null);
            AppUser other = TestData.CreateUser();
            Assert.Equal("", Import(other, doc, true).LastErrorMessage);
            Assert.Equal(ReportParameter.DisableParameterSetting.Never, ReportParameter.GetParameterType(set.T2).Parameters.Single().DisableParameter);
            Assert.Equal(other.MandantId, BOReports.SelectReport(set.R2)["mandator_id"]);
            Assert.Equal(other.MandantId, ReportParameter.GetParameterType(set.T2).MandatorId);
            Assert.Equal(other.MandantId, ReportParameter.GetParameter(set.P1).MandatorId);
        }

        [Fact]
        public void Import_ReadsNamePrefixesAndRethrowsWhenEveryPassFails()
        {
            var set = new ReportSet();
            XDocument doc = set.Export(ReportImportExport.ExportMode.Reports, set.R1);
            XElement[] reports = doc.Root.Element("Reports").Elements("Report").ToArray();
            // The expected values: the "[S] " and "[T] " prefixes are removed from the names,
            // "[S]" gives isStandard 1 and keeps the "Statistics" category, and "[T]" gives
            // isStandard 0 with category "Testing".
            reports.Single(r => (string)r.Attribute("id") == set.R1.ToString()).SetAttributeValue("name", "[S] Participants");
            reports.Single(r => (string)r.Attribute("id") == set.R2.ToString()).SetAttributeValue("name", "[T] Trainers");
            Import(set.User, doc);
            Assert.Equal(new object[] { "Participants", 1, "Statistics" }, new[] { BOReports.SelectReport(set.R1)["name"], BOReports.SelectReport(set.R1)["isStandard"], BOReports.SelectReport(set.R1)["categoryCodekey"] });
            Assert.Equal(new object[] { "Trainers", 0, "Testing" }, new[] { BOReports.SelectReport(set.R2)["name"], BOReports.SelectReport(set.R2)["isStandard"], BOReports.SelectReport(set.R2)["categoryCodekey"] });

            // A Role element without an id makes the import fail, and the exception's message
            // lands in LastErrorMessage.
            reports[0].Element("Roles").Add(new XElement("Role"));
            ReportImportExport failed = Import(set.User, doc);
            Assert.StartsWith("Nullable object must have a value", failed.LastErrorMessage);
        }

        [Fact]
        public void FilestreamPopup_CarriesTheReportsParameterDefaults()
        {
            var set = new ReportSet();
            var context = TestData.CreateContext();
            // The URL holds the report name with the format's extension, the format name and the
            // report id. It then lists "placeholder=default;" for each of R1's own parameters in
            // order; P3, which belongs to type T2, is left out.
            string url = new ExcelExporter(context, TestData.CreatePage(context)).OpenFilestreamPopup("Participants", Helper.ExportFormat.EXCEL, set.R1, null);
            Assert.Equal("/app/AdminTool/Stats/Reports/AdminReportDownload.aspx/Participants.xlsx?format=EXCEL&ReportId=" + set.R1 +
                         "&params=@from=2027-01-01;@trainer=all;", url);
        }
    }
}
