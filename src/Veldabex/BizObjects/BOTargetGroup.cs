using System;
using System.Collections.Generic;
using System.Data;

namespace Veldabex.BizObjects
{
    public static class BOTargetGroup
    {
        /// <summary>The rule as a data set: its row, its query groups and its conditions.</summary>
        public static DataSet GetTargetGroupAssignmentRule(Guid ruleId) { throw new NotImplementedException(); }

        public static bool IsExistingAnyOfTargetGroupAssignmentRules(List<Guid> ruleIds) { throw new NotImplementedException(); }
    }
}
