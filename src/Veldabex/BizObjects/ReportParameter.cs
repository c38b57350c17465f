using System;
using System.Collections.Generic;
using System.Data;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A report parameter, with its settings in the context of a report or a parameter type when
    /// it was loaded in one.
    /// </summary>
    public class ReportParameter
    {
        public enum RenderHints
        {
            Default = 0,
            TextBox = 1,
            DropDown = 2,
            ListBox = 3,
            DatePicker = 4,
            CheckBox = 5,
            Hidden = 6
        }

        public enum DisableParameterSetting
        {
            Never = 0,
            Always = 1,
            WhenValueSet = 2
        }

        public Guid? Id { get; set; }
        public Guid? MandatorId { get; set; }
        public bool IsSystemParameter { get; set; }
        /// <summary>The parameter's own name.</summary>
        public string ParameterName { get; set; }
        /// <summary>The display name in the report's or type's context; the parameter's own name outside one.</summary>
        public string Name { get; set; }
        public string QueryParameterName { get; set; }
        public ReportParameterType Type { get; set; }
        public bool IsRequired { get; set; }
        public bool AllowMultiSelect { get; set; }
        public string DefaultValue { get; set; }
        public int? WidthPixels { get; set; }
        public RenderHints RenderHint { get; set; }
        public DisableParameterSetting? DisableParameter { get; set; }
        /// <summary>The value to run the report with; starts as the default value.</summary>
        public string Value { get; set; }

        public static ReportParameter GetParameter(Guid parameterId) { throw new NotImplementedException(); }
        public static ReportParameterType GetParameterType(Guid parameterTypeId) { throw new NotImplementedException(); }
        public static IList<ReportParameter> GetParameters(Guid reportId) { throw new NotImplementedException(); }
        public static IList<ReportParameter> GetParameters(DataRow report) { throw new NotImplementedException(); }
        public static RenderHints ParseRenderHints(string value) { throw new NotImplementedException(); }
        public static DisableParameterSetting? ParseDisableParameterSetting(string value) { throw new NotImplementedException(); }
    }
}
