using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>The attribute types a rule condition may test.</summary>
    public enum FieldType
    {
        /// <summary>No user attribute of that name.</summary>
        Dummy = 0,
        String = 1,
        Integer = 2,
        Date = 3,
        Boolean = 4
    }

    public enum QueryOperator
    {
        And = 0,
        Or = 1
    }

    /// <summary>
    /// A group of an assignment rule's query: its conditions and child groups, joined by AND or OR.
    /// </summary>
    public class QueryTree
    {
        public QueryOperator Operator { get; set; }
        public List<UserCondition> Conditions { get; } = new List<UserCondition>();
        public List<QueryTree> Children { get; } = new List<QueryTree>();

        public QueryTree Copy()
        {
            QueryTree copy = new QueryTree { Operator = Operator };
            Conditions.ForEach(c => copy.Conditions.Add(new UserCondition { FieldName = c.FieldName, FieldType = c.FieldType, Comparison = c.Comparison, Value = c.Value }));
            Children.ForEach(c => copy.Children.Add(c.Copy()));
            return copy;
        }
    }

    /// <summary>One test of a user attribute.</summary>
    public class UserCondition
    {
        public string FieldName { get; set; }
        public FieldType FieldType { get; set; }
        /// <summary>=, &lt;&gt;, &lt;, &lt;=, &gt;, &gt;= or LIKE</summary>
        public string Comparison { get; set; }
        public string Value { get; set; }
    }
}
