/*
 * Loads an assignment rule as three named tables of one data set, each filled by its own query
 * keyed on the rule id. It also counts how many of a list of rule ids are stored. The table names
 * are public so that a reader such as AssignmentRuleModel.LoadRuleFromDataSet can find each table
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOTargetGroup
    {
        public const string RULE_TABLE = "AssignmentRule";
        public const string GROUP_TABLE = "QueryGroup";
        public const string CONDITION_TABLE = "QueryCondition";

        /// <summary>
        /// The rule as a data set: its row, its query groups and its conditions; the tables are
        /// empty for an unknown id.
        /// </summary>
        public static DataSet GetTargetGroupAssignmentRule(Guid ruleId)
        {
            DataSet ruleData = new DataSet("AssignmentRuleData");
            AddTable(ruleData, RULE_TABLE, "SELECT id, mandator_id, title, target_group_id FROM assignment_rules WHERE id = @p0", ruleId);
            AddTable(ruleData, GROUP_TABLE, "SELECT id, rule_id, parent_id, operator, position FROM assignment_rule_groups WHERE rule_id = @p0 ORDER BY position", ruleId);
            // The join limits the conditions to groups of this rule. They are ordered by position
            // across all groups, so a reader must still sort them within each group.
            AddTable(ruleData, CONDITION_TABLE, "SELECT c.id, c.group_id, c.field_name, c.field_type, c.comparison, c.value, c.position " +
                "FROM assignment_rule_conditions c JOIN assignment_rule_groups g ON g.id = c.group_id WHERE g.rule_id = @p0 ORDER BY c.position", ruleId);
            return ruleData;
        }

        private static void AddTable(DataSet dataSet, string name, string sql, Guid ruleId)
        {
            DataTable table = Database.SelectTable(sql, ruleId);
            // The lookups by RULE_TABLE, GROUP_TABLE and CONDITION_TABLE depend on this name being
            // set before the table is added.
            table.TableName = name;
            dataSet.Tables.Add(table);
        }

        public static bool IsExistingAnyOfTargetGroupAssignmentRules(List<Guid> ruleIds)
        {
            // count(*) comes back as a PostgreSQL bigint, hence the cast to long; an empty list
            // gives 0 and so false.
            return (long)Database.ExecuteScalar("SELECT count(*) FROM assignment_rules WHERE id = ANY(@p0)", ruleIds.ToArray()) > 0;
        }
    }
}
