using System;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

namespace Veldabex.Web.Model.AdminTool
{
    /// <summary>
    /// A target-group assignment rule: the target group it fills and the query that selects the users.
    /// </summary>
    public class AssignmentRuleModel : ICloneable
    {
        public Guid? Id { get; set; }
        public string Title { get; set; }
        public Guid? TargetGroupId { get; set; }
        public QueryTree RootQuery { get; set; }

        public void LoadRuleFromDataSet(DataSet ruleDataSet, Mandator mandator) { throw new NotImplementedException(); }
        public static FieldType GetFieldType(Mandator mandator, string fieldName) { throw new NotImplementedException(); }
        public bool CheckQuery(Guid mandatorId) { throw new NotImplementedException(); }
        public bool IsTargetGroupValid() { throw new NotImplementedException(); }
        public void Update(AssignmentRuleModel other) { throw new NotImplementedException(); }
        public object Clone() { throw new NotImplementedException(); }
        public void ChangeDetected() { throw new NotImplementedException(); }
        public void Save(AppUser user) { throw new NotImplementedException(); }
    }
}
