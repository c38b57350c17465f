using System;
using System.Collections.Generic;
using System.Data;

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

        public static DataRow SelectReport(Guid reportId) { throw new NotImplementedException(); }
        public static DataTable GetReportMandators(Guid reportId) { throw new NotImplementedException(); }
        public static int[] GetRolesForReport(Guid reportId) { throw new NotImplementedException(); }
        public static List<ReportResultFormat> GetReportFormatList(Guid reportId) { throw new NotImplementedException(); }
        public static void DeleteReportPhysical(Guid reportId) { throw new NotImplementedException(); }
        public static void DeleteReportParameterPhysical(Guid parameterId) { throw new NotImplementedException(); }
        public static void DeleteReportParameterTypePhysical(Guid parameterTypeId) { throw new NotImplementedException(); }
        public static ParameterType ParseParameterType(string value) { throw new NotImplementedException(); }
        public static CommandType ParseCommandType(string value) { throw new NotImplementedException(); }
        public static ResultFormat ParseResultFormat(string value) { throw new NotImplementedException(); }
        public static MandatorMode ParseMandatorMode(string value) { throw new NotImplementedException(); }

        public static void UpdateReportParameterType(Guid parameterTypeId, Guid? mandatorId, bool isSystem, string name, ParameterType type,
            string query, Guid? reportId, string dataValueField, string dataTextField) { throw new NotImplementedException(); }
        public static void RemoveParametersFromType(Guid parameterTypeId) { throw new NotImplementedException(); }
        public static void UpdateReportParameter(Guid parameterId, Guid? mandatorId, bool isSystem, string name, string queryParameterName) { throw new NotImplementedException(); }
        public static void SetParameterTypeToParameter(Guid parameterId, Guid parameterTypeId) { throw new NotImplementedException(); }
        public static void AssignParameterToParameterType(Guid parameterTypeId, ReportParameter parameter, int? sortOrder, bool isRequired) { throw new NotImplementedException(); }
        public static void AssignParameter(Guid reportId, ReportParameter parameter, int? sortOrder, bool isRequired) { throw new NotImplementedException(); }
        public static void UpdateReportParameterForParameterType(Guid parameterId, Guid? mandatorId, bool isSystem, string parameterName, string queryParameterName,
            Guid parameterTypeId, bool isRequired, string displayName, string defaultValue, int? widthPixels, ReportParameter.RenderHints renderHint,
            ReportParameter.DisableParameterSetting? disableParameter, bool allowMultiSelect) { throw new NotImplementedException(); }
        public static void UpdateReportParameterForReport(Guid parameterId, Guid? mandatorId, bool isSystem, string parameterName, string queryParameterName,
            Guid reportId, bool isRequired, string displayName, string defaultValue, int? widthPixels, ReportParameter.RenderHints renderHint,
            bool allowMultiSelect) { throw new NotImplementedException(); }

        public static void ImportReportCreate(Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name,
            string description, Guid? parentId, CommandType commandType, string command, string exportHandler, string adminControl, string extraParams,
            ResultFormat resultFormat, bool exportMultipleTablesToSheets, bool exportDatesWithTime, int userId, string createdBy, DateTime? created,
            string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string importFileName) { throw new NotImplementedException(); }
        public static void ImportReportChange(Guid reportId, Guid mandatorId, MandatorMode mandatorMode, string mandatorName, string codekey, string name,
            string description, Guid? parentId, CommandType commandType, string command, string exportHandler, string adminControl, string extraParams,
            ResultFormat resultFormat, bool exportMultipleTablesToSheets, bool exportDatesWithTime, int userId, string modifiedBy, DateTime? modified,
            string categoryCodekey, bool isUsedByMenu, bool isStandard, bool isActive, string importFileName) { throw new NotImplementedException(); }

        public static void RemoveParameters(Guid reportId) { throw new NotImplementedException(); }
        public static void RemoveReportToRole(Guid reportId) { throw new NotImplementedException(); }
        public static void AssignReportToRole(Guid reportId, int roleId) { throw new NotImplementedException(); }
        public static void RemoveMandatorFromReport(Guid reportId) { throw new NotImplementedException(); }
        public static void ApplyMandatorToReport(Guid reportId, string mandatorName) { throw new NotImplementedException(); }
    }
}
