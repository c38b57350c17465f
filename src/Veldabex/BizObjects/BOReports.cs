using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Reports: their definitions, parameters, roles and mandator assignments.
    /// </summary>
    public static class BOReports
    {
        /// <summary>
        /// How a report's result is laid out. The file handlers name the same layouts in their own
        /// words, so each layout has one value and the other names are aliases of it.
        /// </summary>
        public enum ResultFormat
        {
            /// <summary>A table: header row and data rows.</summary>
            PlainTable = 0,
            XLS = PlainTable,
            LIST = PlainTable,
            DATA = PlainTable,
            asArrayWithHeader = PlainTable,
            /// <summary>Caption/value pairs of the first row.</summary>
            Parameters = 1,
            FORM = Parameters,
            SINGLE = Parameters,
            asExplicitKeyValueList = Parameters,
            /// <summary>The report returns no result.</summary>
            NoResult = 2,
            NONE = NoResult,
            /// <summary>The report only executes its command and reads no result.</summary>
            ExecuteReader = 3,
            // ExcelPdfFileHandler lists noResponse beside NoResult in one switch, so it names the
            // other layout without a result.
            noResponse = ExecuteReader,
            /// <summary>A chart.</summary>
            CHART = 4,
            GRAPH = CHART
        }

        public enum CommandType
        {
            StoredProcedure = 0,
            Text = 1
        }

        public enum MandatorMode
        {
            /// <summary>The report belongs to the mandators assigned to it.</summary>
            Assigned = 0,
            /// <summary>The report is available to every mandator.</summary>
            All = 1
        }

        public enum ParameterType
        {
            String = 0,
            Integer = 1,
            Date = 2,
            Boolean = 3,
            Guid = 4,
            List = 5
        }

        private const string REPORT_COLUMNS =
            "SELECT r.id, r.codekey, r.category_codekey AS \"categoryCodekey\", r.name, r.description, " +
            "r.created, r.created_by AS \"createdBy\", r.created_by_user_id AS \"createdBy_user_id\", " +
            "r.modified, r.modified_by AS \"modifiedBy\", r.modified_by_user_id AS \"modifiedBy_user_id\", " +
            "r.format_id, r.command_type_id AS \"commandType_id\", r.command, r.export_handler AS \"exportHandler\", " +
            "r.admin_control AS \"adminControl\", r.extra_params AS \"extraParams\", " +
            "r.export_multiple_tables_to_sheets AS \"exportMultipleTablesToSheets\", r.dates_with_time AS \"datesWithTime\", " +
            "r.mandator_mode AS \"mandatorMode\", r.mandator_id, m.name AS \"mandatorName\", " +
            "r.is_standard AS \"isStandard\", r.is_used_by_menu AS \"isUsedByMenu\" " +
            "FROM reports r LEFT JOIN mandators m ON m.id = r.mandator_id ";

        /// <summary>
        /// The report's row, its columns named as the report XML names them; null for an unknown id.
        /// </summary>
        public static DataRow SelectReport(Guid reportId)
        {
            return Database.SelectRow(REPORT_COLUMNS + "WHERE r.id = @p0", reportId);
        }

        /// <summary>The mandators the report is assigned to (column mandatorName).</summary>
        public static DataTable GetReportMandators(Guid reportId)
        {
            return Database.SelectTable("SELECT m.id AS mandator_id, m.name AS \"mandatorName\" FROM report_mandators rm " +
                "JOIN mandators m ON m.id = rm.mandator_id WHERE rm.report_id = @p0 ORDER BY m.name", reportId);
        }

        public static int[] GetRolesForReport(Guid reportId)
        {
            return Database.SelectTable("SELECT role_id FROM report_roles WHERE report_id = @p0 ORDER BY role_id", reportId)
                .Rows.Cast<DataRow>().Select(r => (int)r["role_id"]).ToArray();
        }

        public static List<ReportResultFormat> GetReportFormatList(Guid reportId)
        {
            return Database.SelectTable("SELECT format FROM report_formats WHERE report_id = @p0 ORDER BY format", reportId)
                .Rows.Cast<DataRow>().Select(r => (ReportResultFormat)(int)r["format"]).ToList();
        }

        /// <summary>Deletes the report with its parameter, role and mandator assignments.</summary>
        public static void DeleteReportPhysical(Guid reportId)
        {
            Database.ExecuteNonQuery("DELETE FROM reports WHERE id = @p0", reportId);
        }

        /// <summary>Deletes the parameter with its assignments to reports and parameter types.</summary>
        public static void DeleteReportParameterPhysical(Guid parameterId)
        {
            Database.ExecuteNonQuery("DELETE FROM report_parameters WHERE id = @p0", parameterId);
        }

        /// <summary>Deletes the parameter type with the settings of its parameters.</summary>
        public static void DeleteReportParameterTypePhysical(Guid parameterTypeId)
        {
            Database.ExecuteNonQuery("DELETE FROM report_parameter_types WHERE id = @p0", parameterTypeId);
        }

        public static ParameterType ParseParameterType(string value)
        {
            return Parse(value, ParameterType.String);
        }

        public static CommandType ParseCommandType(string value)
        {
            return Parse(value, CommandType.StoredProcedure);
        }

        public static ResultFormat ParseResultFormat(string value)
        {
            return Parse(value, ResultFormat.PlainTable);
        }

        public static MandatorMode ParseMandatorMode(string value)
        {
            return Parse(value, MandatorMode.Assigned);
        }

        /// <summary>Reads an enum value by name (or number); null or empty gives the default.</summary>
        internal static T Parse<T>(string value, T defaultValue) where T : struct
        {
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>Creates the parameter type or updates the one with that id.</summary>
        public static void UpdateReportParameterType(Guid parameterTypeId, Guid? mandatorId, bool isSystem, string name, ParameterType type,
            string query, Guid? reportId, string dataValueField, string dataTextField)
        {
            Database.ExecuteNonQuery("INSERT INTO report_parameter_types (id, mandator_id, is_system, name, type, query, report_id, data_value_field, data_text_field) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8) ON CONFLICT (id) DO UPDATE SET mandator_id = @p1, is_system = @p2, name = @p3, type = @p4, " +
                "query = @p5, report_id = @p6, data_value_field = @p7, data_text_field = @p8",
                parameterTypeId, mandatorId, isSystem, name, (int)type, query, reportId, dataValueField, dataTextField);
        }

        public static void RemoveParametersFromType(Guid parameterTypeId)
        {
            Database.ExecuteNonQuery("DELETE FROM parameter_type_assignments WHERE parameter_type_id = @p0", parameterTypeId);
        }

        /// <summary>Creates the parameter or updates the one with that id; its type is kept.</summary>
        public static void UpdateReportParameter(Guid parameterId, Guid? mandatorId, bool isSystem, string name, string queryParameterName)
        {
            Database.ExecuteNonQuery("INSERT INTO report_parameters (id, mandator_id, is_system, name, query_parameter_name) VALUES (@p0, @p1, @p2, @p3, @p4) " +
                "ON CONFLICT (id) DO UPDATE SET mandator_id = @p1, is_system = @p2, name = @p3, query_parameter_name = @p4",
                parameterId, mandatorId, isSystem, name, queryParameterName);
        }

        public static void SetParameterTypeToParameter(Guid parameterId, Guid parameterTypeId)
        {
            Database.ExecuteNonQuery("UPDATE report_parameters SET parameter_type_id = @p1 WHERE id = @p0", parameterId, parameterTypeId);
        }

        /// <summary>Adds the parameter to the type's parameters, after the ones it has.</summary>
        public static void AssignParameterToParameterType(Guid parameterTypeId, ReportParameter parameter, int? sortOrder, bool isRequired)
        {
            Database.ExecuteNonQuery("INSERT INTO parameter_type_assignments (parameter_type_id, parameter_id, is_required) VALUES (@p0, @p1, @p2) " +
                "ON CONFLICT DO NOTHING", parameterTypeId, parameter.Id, isRequired);
        }

        /// <summary>Adds the parameter to the report's parameters, after the ones it has.</summary>
        public static void AssignParameter(Guid reportId, ReportParameter parameter, int? sortOrder, bool isRequired)
        {
            Database.ExecuteNonQuery("INSERT INTO report_parameter_assignments (report_id, parameter_id, is_required) VALUES (@p0, @p1, @p2) " +
                "ON CONFLICT DO NOTHING", reportId, parameter.Id, isRequired);
        }

        /// <summary>Stores the parameter's own data and its settings in the type's context.</summary>
        public static void UpdateReportParameterForParameterType(Guid parameterId, Guid? mandatorId, bool isSystem, string parameterName, string queryParameterName,
            Guid parameterTypeId, bool isRequired, string displayName, string defaultValue, int? widthPixels, ReportParameter.RenderHints renderHint,
            ReportParameter.DisableParameterSetting? disableParameter, bool allowMultiSelect)
        {
            UpdateReportParameter(parameterId, mandatorId, isSystem, parameterName, queryParameterName);
            Database.ExecuteNonQuery("UPDATE parameter_type_assignments SET is_required = @p2, display_name = @p3, default_value = @p4, width_pixels = @p5, " +
                "render_hint = @p6, disable_parameter = @p7, allow_multi_select = @p8 WHERE parameter_type_id = @p0 AND parameter_id = @p1",
                parameterTypeId, parameterId, isRequired, displayName, defaultValue, widthPixels, (int)renderHint,
                (int)(disableParameter ?? ReportParameter.DisableParameterSetting.Never), allowMultiSelect);
        }

        /// <summary>Stores the parameter's own data and its settings in the report's context.</summary>
        public static void UpdateReportParameterForReport(Guid parameterId, Guid? mandatorId, bool isSystem, string parameterName, string queryParameterName,
            Guid reportId, bool isRequired, string displayName, string defaultValue, int? widthPixels, ReportParameter.RenderHints renderHint,
            bool allowMultiSelect)
        {
            UpdateReportParameter(parameterId, mandatorId, isSystem, parameterName, queryParameterName);
            Database.ExecuteNonQuery("UPDATE report_parameter_assignments SET is_required = @p2, display_name = @p3, default_value = @p4, width_pixels = @p5, " +
                "render_hint = @p6, allow_multi_select = @p7 WHERE report_id = @p0 AND parameter_id = @p1",
                reportId, parameterId, isRequired, displayName, defaultValue, widthPixels, (int)renderHint, allowMultiSelect);
        }

        /// <summary>
        /// Creates the report as imported from the file. The parent and the active flag are
        /// accepted but not stored.
        /// </summary>
        public static void ImportReportCreate(Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name,
            string description, Guid? parentId, CommandType commandType, string command, string exportHandler, string adminControl, string extraParams,
            ResultFormat resultFormat, bool exportMultipleTablesToSheets, bool exportDatesWithTime, int userId, string createdBy, DateTime? created,
            string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string importFileName)
        {
            Database.ExecuteNonQuery("INSERT INTO reports (id, mandator_id, mandator_mode, codekey, name, description, command_type_id, command, export_handler, " +
                "admin_control, extra_params, format_id, export_multiple_tables_to_sheets, dates_with_time, created_by_user_id, created_by, created, " +
                "category_codekey, is_used_by_menu, is_standard, import_file_name) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, " +
                "@p13, @p14, @p15, COALESCE(@p16, LOCALTIMESTAMP), @p17, @p18, @p19, @p20)",
                reportId, mandatorId, (int)mandatorMode, codekey, name, description, (int)commandType, command, exportHandler, adminControl, extraParams,
                (int)resultFormat, exportMultipleTablesToSheets ? 1 : 0, exportDatesWithTime ? 1 : 0, userId, createdBy, created, categoryCodekey,
                isUsedByMenu ? 1 : 0, isStandard ? 1 : 0, importFileName);
        }

        /// <summary>
        /// Updates the report from the file, with its modification data. The parent and the active
        /// flag are accepted but not stored.
        /// </summary>
        public static void ImportReportChange(Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name,
            string description, Guid? parentId, CommandType commandType, string command, string exportHandler, string adminControl, string extraParams,
            ResultFormat resultFormat, bool exportMultipleTablesToSheets, bool exportDatesWithTime, int userId, string modifiedBy, DateTime? modified,
            string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string importFileName)
        {
            Database.ExecuteNonQuery("UPDATE reports SET mandator_id = @p1, mandator_mode = @p2, codekey = @p3, name = @p4, description = @p5, command_type_id = @p6, " +
                "command = @p7, export_handler = @p8, admin_control = @p9, extra_params = @p10, format_id = @p11, export_multiple_tables_to_sheets = @p12, " +
                "dates_with_time = @p13, modified_by_user_id = @p14, modified_by = @p15, modified = COALESCE(@p16, LOCALTIMESTAMP), category_codekey = @p17, " +
                "is_used_by_menu = @p18, is_standard = @p19, import_file_name = @p20 WHERE id = @p0",
                reportId, mandatorId, (int)mandatorMode, codekey, name, description, (int)commandType, command, exportHandler, adminControl, extraParams,
                (int)resultFormat, exportMultipleTablesToSheets ? 1 : 0, exportDatesWithTime ? 1 : 0, userId, modifiedBy, modified, categoryCodekey,
                isUsedByMenu ? 1 : 0, isStandard ? 1 : 0, importFileName);
        }

        public static void RemoveParameters(Guid reportId)
        {
            Database.ExecuteNonQuery("DELETE FROM report_parameter_assignments WHERE report_id = @p0", reportId);
        }

        public static void RemoveReportToRole(Guid reportId)
        {
            Database.ExecuteNonQuery("DELETE FROM report_roles WHERE report_id = @p0", reportId);
        }

        public static void AssignReportToRole(Guid reportId, int roleId)
        {
            Database.ExecuteNonQuery("INSERT INTO report_roles (report_id, role_id) VALUES (@p0, @p1) ON CONFLICT DO NOTHING", reportId, roleId);
        }

        public static void RemoveMandatorFromReport(Guid reportId)
        {
            Database.ExecuteNonQuery("DELETE FROM report_mandators WHERE report_id = @p0", reportId);
        }

        /// <summary>Assigns the report to the mandator of that name; throws when there is none.</summary>
        public static void ApplyMandatorToReport(Guid reportId, string mandatorName)
        {
            Database.ExecuteNonQuery("INSERT INTO report_mandators (report_id, mandator_id) VALUES (@p0, @p1) ON CONFLICT DO NOTHING",
                reportId, BOMandator.MandantId(mandatorName));
        }
    }
}
