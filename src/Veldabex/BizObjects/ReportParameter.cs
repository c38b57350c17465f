/*
 * Builds ReportParameter objects from the report_parameters table, either bare or joined with an
 * assignment row of a report or parameter type. That assignment row supplies context settings such
 * as the required flag, display name, default value and render hint. Every loader goes through
 * FromRow, which also loads the parameter's type through LoadType, one query per parameter that
 * has a type. GetParameterType loads the type first and then its assigned parameters in assignment
 * order; GetParameters does the same for a report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A report parameter, with its settings in the context of a report or a parameter type when
    /// it was loaded in one.
    /// </summary>
    public class ReportParameter
    {
        /// <summary>
        /// How an input for the parameter is shown; stored as an integer in render_hint and cast
        /// directly in FromRow.
        /// </summary>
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

        /// <summary>
        /// Stored as an integer in disable_parameter, which only parameter type assignments carry.
        /// </summary>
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
        /// <summary>
        /// Null unless the parameter was loaded in the context of a parameter type, or parsed from
        /// a non-empty value.
        /// </summary>
        public DisableParameterSetting? DisableParameter { get; set; }
        /// <summary>The value to run the report with; starts as the default value.</summary>
        public string Value { get; set; }

        /// <summary>
        /// Columns shared by all loaders; the alias p must name report_parameters in the FROM
        /// clause.
        /// </summary>
        private const string PARAMETER_COLUMNS = "SELECT p.id, p.mandator_id, p.is_system, p.name, p.query_parameter_name, p.parameter_type_id";
        /// <summary>
        /// Context columns from an assignment table aliased a. Only loaders that join such a table
        /// append them, because FromRow reads them when inContext is true.
        /// </summary>
        private const string CONTEXT_COLUMNS = ", a.is_required, a.allow_multi_select, a.display_name, a.default_value, a.width_pixels, a.render_hint";

        /// <summary>The parameter outside any context; throws for an unknown id.</summary>
        public static ReportParameter GetParameter(Guid parameterId)
        {
            DataRow row = Database.SelectRow(PARAMETER_COLUMNS + " FROM report_parameters p WHERE p.id = @p0", parameterId);
            if (row == null)
            {
                throw new ArgumentException("Unknown report parameter " + parameterId);
            }
            // Outside a context, IsRequired and AllowMultiSelect stay false, Name equals
            // ParameterName, RenderHint is Default and DisableParameter is null.
            return FromRow(row, false);
        }

        /// <summary>The parameter type with its parameters in its context; null for an unknown id.</summary>
        public static ReportParameterType GetParameterType(Guid parameterTypeId)
        {
            ReportParameterType type = LoadType(parameterTypeId);
            if (type != null)
            {
                // Only this query adds a.disable_parameter, which is how FromRow tells a type's
                // assignments from a report's.
                type.Parameters = Database.SelectTable(PARAMETER_COLUMNS + CONTEXT_COLUMNS + ", a.disable_parameter FROM parameter_type_assignments a " +
                    "JOIN report_parameters p ON p.id = a.parameter_id WHERE a.parameter_type_id = @p0 ORDER BY a.position", parameterTypeId)
                    .Rows.Cast<DataRow>().Select(r => FromRow(r, true)).ToList();
            }
            return type;
        }

        /// <summary>The report's parameters with their settings in the report's context.</summary>
        public static IList<ReportParameter> GetParameters(Guid reportId)
        {
            return Database.SelectTable(PARAMETER_COLUMNS + CONTEXT_COLUMNS + " FROM report_parameter_assignments a " +
                "JOIN report_parameters p ON p.id = a.parameter_id WHERE a.report_id = @p0 ORDER BY a.position", reportId)
                .Rows.Cast<DataRow>().Select(r => FromRow(r, true)).ToList();
        }

        public static IList<ReportParameter> GetParameters(DataRow report)
        {
            // Throws if the row has no "id" column or its value is not a Guid.
            return GetParameters((Guid)report["id"]);
        }

        public static RenderHints ParseRenderHints(string value)
        {
            return BOReports.Parse(value, RenderHints.Default);
        }

        public static DisableParameterSetting? ParseDisableParameterSetting(string value)
        {
            // Null or empty text gives null, meaning no setting, instead of being passed to
            // BOReports.Parse.
            return string.IsNullOrEmpty(value) ? (DisableParameterSetting?)null : BOReports.Parse(value, DisableParameterSetting.Never);
        }

        /// <summary>The type without its parameters, as a parameter refers to it.</summary>
        private static ReportParameterType LoadType(Guid parameterTypeId)
        {
            DataRow row = Database.SelectRow("SELECT id, mandator_id, is_system, name, type, query, report_id, data_value_field, data_text_field " +
                "FROM report_parameter_types WHERE id = @p0", parameterTypeId);
            if (row == null)
            {
                return null;
            }
            // is_system and type are cast directly, so a NULL there throws. The nullable columns
            // are read with as, which turns DBNull into null.
            return new ReportParameterType
            {
                Id = (Guid)row["id"],
                MandatorId = row["mandator_id"] as Guid?,
                IsSystemParameterType = (bool)row["is_system"],
                Name = row["name"] as string,
                Type = (BOReports.ParameterType)(int)row["type"],
                Query = row["query"] as string,
                ReportId = row["report_id"] as Guid?,
                DataValueField = row["data_value_field"] as string,
                DataTextField = row["data_text_field"] as string
            };
        }

        private static ReportParameter FromRow(DataRow row, bool inContext)
        {
            var parameter = new ReportParameter
            {
                Id = (Guid)row["id"],
                MandatorId = row["mandator_id"] as Guid?,
                IsSystemParameter = (bool)row["is_system"],
                ParameterName = row["name"] as string,
                Name = row["name"] as string,
                QueryParameterName = row["query_parameter_name"] as string,
                Type = row["parameter_type_id"] is Guid ? LoadType((Guid)row["parameter_type_id"]) : null
            };
            if (inContext)
            {
                parameter.IsRequired = (bool)row["is_required"];
                parameter.AllowMultiSelect = (bool)row["allow_multi_select"];
                // A NULL display name falls back to the parameter's own name; for example, name
                // "dept" with no display name shows as "dept".
                parameter.Name = row["display_name"] as string ?? parameter.ParameterName;
                parameter.DefaultValue = row["default_value"] as string;
                parameter.WidthPixels = row["width_pixels"] as int?;
                parameter.RenderHint = (RenderHints)(int)row["render_hint"];
                // The report query has no disable_parameter column, so the setting stays null for
                // report parameters.
                if (row.Table.Columns.Contains("disable_parameter"))
                {
                    parameter.DisableParameter = (DisableParameterSetting)(int)row["disable_parameter"];
                }
            }
            // Set after the context block so a context default value is used. Outside a context
            // DefaultValue is null, and so is Value.
            parameter.Value = parameter.DefaultValue;
            return parameter;
        }
    }
}
