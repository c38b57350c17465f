using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The type of a report parameter: its data type and where its choices come from (a query or
    /// another report).
    /// </summary>
    public class ReportParameterType
    {
        public Guid? Id { get; set; }
        public Guid? MandatorId { get; set; }
        public bool IsSystemParameterType { get; set; }
        public string Name { get; set; }
        public BOReports.ParameterType Type { get; set; }
        public string Query { get; set; }
        public Guid? ReportId { get; set; }
        public string DataValueField { get; set; }
        public string DataTextField { get; set; }
        /// <summary>The parameters with their settings in the context of this type.</summary>
        public IList<ReportParameter> Parameters { get; set; } = new List<ReportParameter>();
    }
}
