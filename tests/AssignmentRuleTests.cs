/*
 * Tests that export assignment rules to XML with AssignmentRuleImportExport and import them again.
 * Helpers build each case directly: they insert a target group row, save rules whose query trees
 * come from the builders, export the rules by id into bytes, upload those bytes as a stored file,
 * and then reload or count rules in the database. The import and the update check both work from
 * the uploaded file id, not from the bytes. Each test creates its own user, and rows are counted
 * per mandator, so the tests do not see one another's rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using Veldabex.Export.Rules;
using Veldabex.Web.Model.AdminTool;
using Xunit;

namespace Veldabex.Export.Tests
{
    public class AssignmentRuleTests
    {
        /// <summary>
        /// Writes the group row straight into target_groups under the user's mandator, so that a
        /// saved rule has an existing group to point to.
        /// </summary>
        private static Guid CreateTargetGroup(AppUser user)
        {
            Guid id = Guid.NewGuid();
            Database.ExecuteNonQuery("INSERT INTO target_groups (id, mandator_id, name) VALUES (@p0, @p1, 'Sales')", id, user.MandantId);
            return id;
        }

        /// <summary>
        /// ChangeDetected is called before Save; the same pair of calls is used when the import
        /// test changes a loaded rule. The returned model's Id is what Export and Load use
        /// afterwards.
        /// </summary>
        private static AssignmentRuleModel SaveRule(AppUser user, string title, Guid? targetGroup, QueryTree query)
        {
            var rule = new AssignmentRuleModel { Title = title, TargetGroupId = targetGroup, RootQuery = query };
            rule.ChangeDetected();
            rule.Save(user);
            return rule;
        }

        /// <summary>
        /// A tree with a single condition. The value is always a string and its type is given
        /// separately, which lets the rejection test pair a field with the wrong type or with an
        /// unparsable value.
        /// </summary>
        private static QueryTree Condition(string field, FieldType type, string comparison, string value)
        {
            var tree = new QueryTree();
            tree.Conditions.Add(new UserCondition { FieldName = field, FieldType = type, Comparison = comparison, Value = value });
            return tree;
        }

        /// <summary>lastname = 'Miller' AND (id > 10 OR surname LIKE 'A%')</summary>
        private static QueryTree NestedQuery()
        {
            // The root keeps its one condition and gets one child group with the Or operator and
            // two conditions. The import test checks exactly this shape after the restore, and the
            // export test counts two QueryGroup elements for it: the root and the child.
            QueryTree root = Condition("lastname", FieldType.String, "=", "Miller");
            QueryTree or = Condition("id", FieldType.Integer, ">", "10");
            or.Operator = QueryOperator.Or;
            or.Conditions.Add(new UserCondition { FieldName = "surname", FieldType = FieldType.String, Comparison = "LIKE", Value = "A%" });
            root.Children.Add(or);
            return root;
        }

        private static byte[] Export(AppUser user, params AssignmentRuleModel[] rules)
        {
            var stream = new MemoryStream();
            // Rules are passed by their ids as strings, and the export must report success.
            Assert.True(new AssignmentRuleImportExport(user.MandantId, user).ExportToStream(rules.Select(r => r.Id.ToString()).ToArray(), new StreamWriter(stream)));
            return stream.ToArray();
        }

        private static Guid Upload(AppUser user, byte[] xml)
        {
            return BOFiles.UploadNewFile(user.MandantId, "rules.xml", "rules.xml", null, "text/xml", BOFiles.FileClasses.All, xml, null, user.UserId);
        }

        /// <summary>
        /// The cast to long expects the database to return count(*) as a 64-bit integer.
        /// </summary>
        private static long RulesTitled(AppUser user, string title)
        {
            return (long)Database.ExecuteScalar("SELECT count(*) FROM assignment_rules WHERE mandator_id = @p0 AND title = @p1", user.MandantId, title);
        }

        private static AssignmentRuleModel Load(Guid id)
        {
            var rule = new AssignmentRuleModel();
            rule.LoadRuleFromDataSet(BOTargetGroup.GetTargetGroupAssignmentRule(id), null);
            return rule;
        }

        [Fact]
        public void ExportAndUpdateCheck_CarryTheRules()
        {
            AppUser user = TestData.CreateUser();
            Guid group = CreateTargetGroup(user);
            AssignmentRuleModel nested = SaveRule(user, "Sales staff", group, NestedQuery());
            AssignmentRuleModel simple = SaveRule(user, "Millers", group, Condition("lastname", FieldType.String, "=", "Miller"));

            byte[] xml = Export(user, nested, simple);
            XElement[] rules = XDocument.Load(new MemoryStream(xml)).Root.Elements("Rule").ToArray();
            Assert.Equal(2, rules.Length);
            // Every exported Rule is expected to lead with an element whose first child is named
            // schema.
            Assert.All(rules, r => Assert.Equal("schema", r.Elements().First().Elements().First().Name.LocalName));
            Assert.Equal("Sales staff", (string)rules[0].Descendants("AssignmentRule").Single().Element("title"));
            Assert.Equal(2, rules[0].Descendants("QueryGroup").Count());

            var check = new AssignmentRuleImportExport(user.MandantId, user);
            Guid file = Upload(user, xml);
            // The check is true while the exported ids still exist. After both rows are deleted,
            // the same file gives false.
            Assert.True(check.CheckExistingDataForUpdate(file));
            Database.ExecuteNonQuery("DELETE FROM assignment_rules WHERE id = @p0 OR id = @p1", nested.Id, simple.Id);
            Assert.False(check.CheckExistingDataForUpdate(file));
        }

        [Fact]
        public void Import_UpdatesOrAddsRules()
        {
            AppUser user = TestData.CreateUser();
            Guid group = CreateTargetGroup(user);
            AssignmentRuleModel nested = SaveRule(user, "Sales staff", group, NestedQuery());
            AssignmentRuleModel simple = SaveRule(user, "Millers", group, Condition("lastname", FieldType.String, "=", "Miller"));
            Guid file = Upload(user, Export(user, nested, simple));

            // Renaming the nested rule and replacing its query in the database gives the update
            // import something to overwrite.
            AssignmentRuleModel changed = Load(nested.Id.Value);
            changed.Update(new AssignmentRuleModel { Title = "Renamed", TargetGroupId = group, RootQuery = Condition("surname", FieldType.String, "=", "Bob") });
            changed.ChangeDetected();
            changed.Save(user);

            var import = new AssignmentRuleImportExport(user.MandantId, user);
            // With true, existing rules are overwritten. The renamed rule gets back its exported
            // title and nested query, and there is still only one rule titled Sales staff.
            Assert.True(import.ImportFromFile(file, true));
            Assert.Equal("2 rules imported", import.LogMessage);
            AssignmentRuleModel restored = Load(nested.Id.Value);
            Assert.Equal("Sales staff", restored.Title);
            Assert.Equal("lastname", restored.RootQuery.Conditions.Single().FieldName);
            Assert.Equal(QueryOperator.Or, restored.RootQuery.Children.Single().Operator);
            Assert.Equal(new[] { "id", "surname" }, restored.RootQuery.Children.Single().Conditions.Select(c => c.FieldName));
            Assert.Equal(1, RulesTitled(user, "Sales staff"));

            // With false, the file's rules are added as new rows, so each title now counts two:
            // the saved rule plus the imported copy.
            Assert.True(new AssignmentRuleImportExport(user.MandantId, user).ImportFromFile(file, false));
            Assert.Equal(2, RulesTitled(user, "Sales staff"));
            Assert.Equal(2, RulesTitled(user, "Millers"));
        }

        [Theory]
        [InlineData("unknown", "Rule 'Broken' tests an unknown user attribute.")]
        [InlineData("type", "Rule 'Broken' tests a user attribute with the wrong type.")]
        [InlineData("query", "The query of rule 'Broken' cannot be run.")]
        [InlineData("group", "The target group of rule 'Broken' does not exist.")]
        public void Import_RejectsInvalidRulesAndKeepsTheValidOnes(string fault, string message)
        {
            AppUser user = TestData.CreateUser();
            Guid group = CreateTargetGroup(user);
            // Each case breaks one thing: salary is not a known attribute, lastname is compared as
            // an integer, id is compared with "abc", or, for "group", a valid query is saved with
            // a random group id that does not exist.
            QueryTree query = fault == "unknown" ? Condition("salary", FieldType.Integer, ">", "1")
                : fault == "type" ? Condition("lastname", FieldType.Integer, "=", "1")
                : fault == "query" ? Condition("id", FieldType.Integer, "=", "abc")
                : Condition("lastname", FieldType.String, "=", "Miller");
            AssignmentRuleModel broken = SaveRule(user, "Broken", fault == "group" ? Guid.NewGuid() : group, query);
            AssignmentRuleModel valid = SaveRule(user, "Valid", group, NestedQuery());
            Guid file = Upload(user, Export(user, broken, valid));

            var import = new AssignmentRuleImportExport(user.MandantId, user);
            // The import reports failure when any rule is rejected, yet it still adds the valid
            // rule, which gives two Valid rows. Broken keeps only its original row.
            Assert.False(import.ImportFromFile(file, false));
            Assert.Contains(message, import.LogMessage);
            Assert.Contains("1 rules imported", import.LogMessage);
            Assert.Equal(2, RulesTitled(user, "Valid"));
            Assert.Equal(1, RulesTitled(user, "Broken"));
        }
    }
}
