/*
 * Holds an assignment rule in memory as a title, a target group and a tree of query groups, and
 * loads that tree from BOTargetGroup's data set. It tests the tree by turning it into a SQL WHERE
 * clause over the users table, and saves it back. LoadGroup and SaveGroup walk the tree
 * recursively, in the shape the assignment_rule_groups table stores with parent_id and position.
 * Save writes nothing until ChangeDetected has been called, so callers must mark a change after
 * editing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;

namespace Veldabex.Web.Model.AdminTool
{
    /// <summary>
    /// A target-group assignment rule: the target group it fills and the query that selects the users.
    /// </summary>
    public class AssignmentRuleModel : ICloneable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AssignmentRuleModel));

        /// <summary>The user attributes (columns of the users table) a rule may test.</summary>
        private static readonly Dictionary<string, FieldType> UserFields = new Dictionary<string, FieldType>(StringComparer.OrdinalIgnoreCase)
        {
            { "id", FieldType.Integer },
            { "lastname", FieldType.String },
            { "surname", FieldType.String },
            { "logonname", FieldType.String },
            { "registernumber", FieldType.String }
        };

        /// <summary>
        /// Only these comparison texts are accepted by BuildWhere, compared exactly, so "like" in
        /// lower case is rejected.
        /// </summary>
        private static readonly string[] Comparisons = { "=", "<>", "<", "<=", ">", ">=", "LIKE" };

        /// <summary>
        /// False after construction, after Clone and after a finished Save; only ChangeDetected
        /// sets it.
        /// </summary>
        private bool _changed;

        public Guid? Id { get; set; }
        public string Title { get; set; }
        public Guid? TargetGroupId { get; set; }
        public QueryTree RootQuery { get; set; }

        /// <summary>
        /// Reads the rule from the data set of BOTargetGroup.GetTargetGroupAssignmentRule; without a
        /// rule row the model stays empty (no Id).
        /// </summary>
        public void LoadRuleFromDataSet(DataSet ruleDataSet, Mandator mandator)
        {
            DataTable rules = ruleDataSet.Tables[BOTargetGroup.RULE_TABLE];
            // An unknown rule id yields empty tables, so the model keeps the values it had before.
            if (rules == null || rules.Rows.Count == 0)
            {
                return;
            }
            DataRow rule = rules.Rows[0];
            Id = (Guid)rule["id"];
            Title = rule["title"].ToString();
            TargetGroupId = rule["target_group_id"] as Guid?;

            DataTable groups = ruleDataSet.Tables[BOTargetGroup.GROUP_TABLE];
            DataTable conditions = ruleDataSet.Tables[BOTargetGroup.CONDITION_TABLE];
            // The root is the first parentless group in position order; any further parentless
            // groups are not loaded.
            DataRow root = groups == null ? null : groups.Rows.Cast<DataRow>().FirstOrDefault(g => g["parent_id"] == DBNull.Value);
            RootQuery = root == null ? null : LoadGroup(root, groups, conditions);
        }

        private static QueryTree LoadGroup(DataRow group, DataTable groups, DataTable conditions)
        {
            // Convert.ToInt32 accepts whichever integer type the column has. An unknown number is
            // kept as an undefined QueryOperator, which BuildWhere joins with AND.
            QueryTree tree = new QueryTree { Operator = (QueryOperator)Convert.ToInt32(group["operator"]) };
            Guid id = (Guid)group["id"];
            // Conditions are filtered to this group and sorted by position within it, since the
            // data set orders them across all groups.
            foreach (DataRow condition in conditions.Rows.Cast<DataRow>().Where(c => (Guid)c["group_id"] == id).OrderBy(c => Convert.ToInt32(c["position"])))
            {
                tree.Conditions.Add(new UserCondition
                {
                    FieldName = condition["field_name"].ToString(),
                    FieldType = (FieldType)Convert.ToInt32(condition["field_type"]),
                    Comparison = condition["comparison"].ToString(),
                    Value = condition["value"] as string
                });
            }
            foreach (DataRow child in groups.Rows.Cast<DataRow>().Where(g => g["parent_id"] is Guid && (Guid)g["parent_id"] == id).OrderBy(g => Convert.ToInt32(g["position"])))
            {
                tree.Children.Add(LoadGroup(child, groups, conditions));
            }
            return tree;
        }

        /// <summary>The type of the user attribute; Dummy for a name that is no user attribute.</summary>
        public static FieldType GetFieldType(Mandator mandator, string fieldName)
        {
            FieldType type;
            // The lookup ignores case, so "LastName" gives String; a null name gives Dummy rather
            // than throwing.
            return fieldName != null && UserFields.TryGetValue(fieldName, out type) ? type : FieldType.Dummy;
        }

        /// <summary>
        /// Runs the rule's query against the mandator's users; false when it cannot run.
        /// </summary>
        public bool CheckQuery(Guid mandatorId)
        {
            try
            {
                List<object> values = new List<object> { mandatorId };
                // values starts with the mandator id as @p0, so condition values are numbered from
                // @p1.
                string where = RootQuery == null ? "TRUE" : BuildWhere(RootQuery, values);
                // The count is not used: success only means the generated SQL and values were
                // accepted. A bad condition or value throws and leads to false.
                Database.ExecuteScalar("SELECT count(*) FROM users WHERE mandator_id = @p0 AND " + where, values.ToArray());
                return true;
            }
            catch (Exception e)
            {
                log.Warn("Query of assignment rule " + Title + " cannot run", e);
                return false;
            }
        }

        private static string BuildWhere(QueryTree query, List<object> values)
        {
            List<string> parts = new List<string>();
            foreach (UserCondition condition in query.Conditions)
            {
                FieldType type = GetFieldType(null, condition.FieldName);
                // Field names and comparisons go into the SQL text, so they must be found in
                // UserFields and Comparisons; only the value becomes a parameter.
                if (type == FieldType.Dummy || !Comparisons.Contains(condition.Comparison))
                {
                    throw new ArgumentException("Invalid condition on " + condition.FieldName);
                }
                values.Add(ConvertValue(condition.Value, type));
                parts.Add(string.Format("{0} {1} @p{2}", condition.FieldName.ToLowerInvariant(), condition.Comparison, values.Count - 1));
            }
            foreach (QueryTree child in query.Children)
            {
                parts.Add(BuildWhere(child, values));
            }
            // Parts are joined by the group's operator and wrapped in parentheses so nesting keeps
            // its meaning. For example, a root AND with lastname = Smith and an OR child with id >
            // 5 and id < 9 gives (lastname = @p1 AND (id > @p2 OR id < @p3)). An empty group gives
            // TRUE.
            return parts.Count == 0 ? "TRUE" : "(" + string.Join(query.Operator == QueryOperator.Or ? " OR " : " AND ", parts) + ")";
        }

        private static object ConvertValue(string value, FieldType type)
        {
            switch (type)
            {
                // Parsing throws on text that does not fit the type, such as "abc" for an Integer
                // field, and on a null value; CheckQuery turns this into false.
                case FieldType.Integer: return int.Parse(value, CultureInfo.InvariantCulture);
                case FieldType.Date: return DateTime.Parse(value, CultureInfo.InvariantCulture);
                case FieldType.Boolean: return bool.Parse(value);
                default: return value;
            }
        }

        /// <summary>True when the rule's target group exists.</summary>
        public bool IsTargetGroupValid()
        {
            // ExecuteScalar gives null when no row matches, so any returned value means the group
            // exists. Without a target group id, no query runs.
            return TargetGroupId.HasValue && Database.ExecuteScalar("SELECT 1 FROM target_groups WHERE id = @p0", TargetGroupId.Value) != null;
        }

        /// <summary>Takes the other rule's title, target group and query; the id stays.</summary>
        public void Update(AssignmentRuleModel other)
        {
            Title = other.Title;
            TargetGroupId = other.TargetGroupId;
            // Copy builds new groups and conditions, so later edits of either model do not reach
            // the other.
            RootQuery = other.RootQuery == null ? null : other.RootQuery.Copy();
        }

        /// <summary>A copy that is a new rule, with a new id.</summary>
        public object Clone()
        {
            // The copy's _changed is false, so it is not saved until ChangeDetected is called on
            // it.
            AssignmentRuleModel copy = new AssignmentRuleModel { Id = Guid.NewGuid() };
            copy.Update(this);
            return copy;
        }

        /// <summary>Marks the rule as changed, so Save writes it.</summary>
        public void ChangeDetected()
        {
            _changed = true;
        }

        /// <summary>
        /// Writes a changed rule for the user's mandator: inserted when its id is not stored yet,
        /// else updated; its query is written anew.
        /// </summary>
        public void Save(AppUser user)
        {
            if (!_changed)
            {
                return;
            }
            if (!Id.HasValue)
            {
                Id = Guid.NewGuid();
            }
            // The update runs first. An affected count of 0 means no rule with this id is stored,
            // so the rule is inserted for the user's mandator.
            int updated = Database.ExecuteNonQuery("UPDATE assignment_rules SET title = @p1, target_group_id = @p2, modified = LOCALTIMESTAMP, modified_by = @p3 WHERE id = @p0",
                Id.Value, Title, TargetGroupId, user.UserId);
            if (updated == 0)
            {
                Database.ExecuteNonQuery("INSERT INTO assignment_rules (id, mandator_id, title, target_group_id, modified_by) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    Id.Value, user.MandantId, Title, TargetGroupId, user.UserId);
            }
            // All stored groups are removed and the whole tree is written with new group ids, so
            // group ids do not survive a save.
            Database.ExecuteNonQuery("DELETE FROM assignment_rule_groups WHERE rule_id = @p0", Id.Value);
            if (RootQuery != null)
            {
                SaveGroup(RootQuery, null, 0);
            }
            // Reset only after all writes, so a failure leaves the rule marked as changed.
            _changed = false;
        }

        private void SaveGroup(QueryTree query, Guid? parentId, int position)
        {
            Guid groupId = Guid.NewGuid();
            // The group is written before its conditions and children, which refer to its new id.
            // Position is the index in the parent's list, and 0 for the root.
            Database.ExecuteNonQuery("INSERT INTO assignment_rule_groups (id, rule_id, parent_id, operator, position) VALUES (@p0, @p1, @p2, @p3, @p4)",
                groupId, Id.Value, parentId, (int)query.Operator, position);
            for (int i = 0; i < query.Conditions.Count; i++)
            {
                UserCondition condition = query.Conditions[i];
                Database.ExecuteNonQuery("INSERT INTO assignment_rule_conditions (id, group_id, field_name, field_type, comparison, value, position) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", Guid.NewGuid(), groupId, condition.FieldName, (int)condition.FieldType, condition.Comparison, condition.Value, i);
            }
            for (int i = 0; i < query.Children.Count; i++)
            {
                SaveGroup(query.Children[i], groupId, i);
            }
        }
    }
}
