/*
 * Converts report definitions, report parameters and parameter types between the data layer and
 * one XML document, in both directions. On export, WriteXML writes the requested kind of item,
 * each writer queues the ids of items it references, and a loop drains those queues so referenced
 * items land in the same file. On import, the whole document is loaded and processed as parameter
 * types, then parameters, then reports. An item that refers to one missing from the database
 * imports that item first from this document by id. A pass in which any item throws is repeated,
 * with at most three passes in total.
 */
using System;
using System.Xml;
using System.Linq;
using System.Data;
using System.Text;
using System.Collections.Generic;

using log4net;

using Veldabex.BizObjects;
using Veldabex.DataAccess;
using System.Collections;
using System.Globalization;

namespace Veldabex.Export.Reports
{
    public class ReportImportExport : XmlImportExportBase
    {
        /// <summary>
        /// Selects which writer handles the ids given to WriteXML; items those writers reference
        /// are added afterwards whatever the mode.
        /// </summary>
        public enum ExportMode
        {
            Reports,
            Parameters,
            ParameterTypes
        }

        #region XML Element/Attribute Constants
        //Main Elements
        public const String XML_ELEMENT_REPORT_MAIN = "ReportsExport";
        public const String XML_ELEMENT_PARAMETER_TYPES = "ParameterTypes";
        public const String XML_ELEMENT_PARAMETER_TYPE = "ParameterType";
        public const String XML_ELEMENT_PARAMETERS = "Parameters";
        public const String XML_ELEMENT_PARAMETER = "Parameter";
        public const String XML_ELEMENT_REPORTS = "Reports";
        public const String XML_ELEMENT_REPORT = "Report";
        public const String XML_ELEMENT_ROLES = "Roles";
        public const String XML_ELEMENT_ROLE = "Role";
        public const String XML_ELEMENT_MANDATORS = "Mandators";
        public const String XML_ELEMENT_MANDATOR = "Mandator";
        public const String XML_ELEMENT_RESULT_FORMATS = "ResultFormats";
        public const String XML_ELEMENT_RESULT_FORMAT = "ResultFormat";
        public const String XML_ELEMENT_METADATA = "MetaData";
        public const String XML_ELEMENT_EXECUTION_DETAILS = "ExecutionDetails";

        public const String XML_ATT_ID = "id";
        public const String XML_ATT_DELETE = "delete";
        public const String XML_ATT_MANDATOR_ID = "mandator_id";
        public const String XML_ATT_MANDATOR_MODE = "mandatorMode";
        public const String XML_ATT_MANDATOR_NAME = "mandatorName";
        public const String XML_ATT_CODEKEY = "codekey";
        public const String XML_ATT_CATEGORY_CODEKEY = "categoryCodekey";
        public const String XML_ATT_IS_STANDARD = "isStandard";
        public const String XML_ATT_IS_USED_BY_MENU = "isUsedByMenu";
        public const String XML_ATT_NAME = "name";
        public const String XML_ATT_NAME_CONTEXT = "contextName";
        public const String XML_ATT_DESCRIPTION = "description";
        /// <summary>
        /// Used both as the name of a report's child element and as the data row column it is read
        /// from.
        /// </summary>
        public const String XML_ELEMENT_COMMAND = "command";

        public const String XML_ATT_EXPORT_HANDLER = "exportHandler";
        public const String XML_ATT_ADMIN_CONTROL = "adminControl";
        public const String XML_ATT_FORMAT = "format";
        public const String XML_ATT_COMMAND_TYPE = "commandType";
        public const String XML_ATT_EXTRA_PARAMS = "extraParams";
        public const String XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS = "exportMultipleTablesToSheets";
        public const String XML_ATT_EXPORT_DATES_WITH_TIME = "datesWithTime";

        public const String XML_ATT_CREATED_DATE = "created";
        public const String XML_ATT_CREATED_BY = "createdBy";
        public const String XML_ATT_CREATED_BY_USER_ID = "createdBy_user_id";
        public const String XML_ATT_LASTMODIFIED_DATE = "modified";
        public const String XML_ATT_LASTMODIFIED_BY = "modifiedBy";
        public const String XML_ATT_LASTMODIFIED_BY_USER_ID = "modifiedBy_user_id";
        public const String XML_ATT_IS_SYSTEM = "isSystem";

        public const String XML_ATT_DATATYPE = "datatype";
        public const String XML_ELEMENT_QUERY = "query";

        public const String XML_ATT_REPORT_ID = "report_id";
        public const String XML_ATT_DATA_VALUE_FIELD = "dataValueField";
        public const String XML_ATT_DATA_TEXT_FIELD = "dataTextField";

        public const String XML_ATT_IS_REQUIRED = "isRequired";
        public const String XML_ATT_ALLOW_MULTISELECT = "allowMultiSelect";
        public const String XML_ATT_DEFAULT_VALUE = "defaultValue";
        public const String XML_ATT_WIDTH_PIXELS = "widthPixels";
        public const String XML_ATT_RENDER_HINT = "renderHint";
        public const String XML_ATT_DISABLE_PARAMETER = "disableParameter";
        public const String XML_ATT_QUERY_PARAMETER_NAME = "queryParameterName";
        public const String XML_ATT_PARAMETER_TYPE_ID = "reportParameterType_id";

        private static readonly ILog log = LogManager.GetLogger(typeof(ReportImportExport));
        #endregion       
        
        #region Content Properties

        /// <summary>
        /// Set only by the three-argument constructor; otherwise it keeps the enum's default
        /// member, Reports.
        /// </summary>
        private ExportMode _exportMode;
        private bool _rewriteMandatorToCurrent = false;

        /// <summary>
        /// When true, GetValidatedMandatorID replaces every mandator id read during import with the
        /// importing instance's own mandator, even if that id exists; when false, only ids that
        /// cannot be found are replaced.
        /// </summary>
        public bool RewriteMandatorToCurrent
        {
            get { return _rewriteMandatorToCurrent; }
            set { _rewriteMandatorToCurrent = value; }
        }
        #endregion

        /// <summary>
        /// Ids referenced by already written items that are still waiting to be written; WriteXML
        /// keeps draining these sets until all three are empty.
        /// </summary>
        private HashSet<Guid> dependentReports = new HashSet<Guid>();
        private HashSet<Guid> dependentParameters = new HashSet<Guid>();
        private HashSet<Guid> dependentParameterTypes = new HashSet<Guid>();
        /// <summary>
        /// Ids already written by this instance. Writers check these before queueing a reference,
        /// so an item written once is not queued again, which lets the drain loop in WriteXML come
        /// to an end.
        /// </summary>
        private HashSet<Guid> dependentReportsCompleted = new HashSet<Guid>();
        private HashSet<Guid> dependentParametersCompleted = new HashSet<Guid>();
        private HashSet<Guid> dependentParameterTypesCompleted = new HashSet<Guid>();

        public ReportImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        {

        }

        public ReportImportExport(Guid mandatorId, AppUser user, ExportMode exportMode)
            : this(mandatorId, user)
        {
            this._exportMode = exportMode;
        }

        #region XML Helper methods

        /// <summary>
        /// Shorthand that formats dates with both date and time.
        /// </summary>
        protected void WriteOptionalAttribute(XmlElement elem, String attributeName, Object value)
        {
            WriteOptionalAttribute(elem, attributeName, value, false);
        }

        /// <summary>
        /// Adds an attribute only when the value is neither null nor DBNull, so absent columns
        /// produce no attribute; a boxed Guid? or int? without a value arrives here as null. Dates
        /// use the invariant long or date-only pattern that GetOptionalAttributeDate parses back.
        /// Everything else uses ToString, so a bool is written as True or False, which
        /// Convert.ToBoolean accepts on import.
        /// </summary>
        protected void WriteOptionalAttribute(XmlElement elem, String attributeName, Object value, bool onlyDate)
        {
            if (value != null && !value.Equals(DBNull.Value))
            {
                if (value is DateTime)
                {
                    elem.SetAttribute(attributeName, ((DateTime)value).ToString(onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME_LONG, CultureInfo.InvariantCulture));
                    return;
                }
                elem.SetAttribute(attributeName, value.ToString());
            }
        }



        #endregion

        #region Export
        /// <summary>
        /// Builds the whole export in memory before writing any of it. The requested ids are
        /// written first, then the pending dependency sets are drained; items written during the
        /// drain can queue further items, which is why it loops instead of running once.
        /// </summary>
        protected override void WriteXML(XmlWriter writer, String[] itemsToExport)
        {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            doc.InsertBefore(xmldecl, doc.DocumentElement);

            XmlElement reportMain = doc.CreateElement(XML_ELEMENT_REPORT_MAIN);
            doc.AppendChild(reportMain);

            // Every entry must be a Guid string; a malformed one throws FormatException here,
            // before any item is written.
            List<Guid> ids = new List<Guid>();
            foreach (String s in itemsToExport)
            {
                ids.Add(new Guid(s));
            }

            switch (_exportMode)
            {
                case ExportMode.ParameterTypes:
                    WriteParameterTypesXML(doc, reportMain, ids);
                    break;
                case ExportMode.Parameters:
                    WriteParametersXML(doc, reportMain, ids);
                    break;
                case ExportMode.Reports:
                    WriteReportsXML(doc, reportMain, ids);
                    break;
                default:
                    break;
            }

            //Test if any additional objects were referenced when exporting reports or parameters
            //In that case add them to export file
            while (dependentReports.Count > 0 || dependentParameters.Count > 0 || dependentParameterTypes.Count > 0)
            {
                // None of the writers adds to the kind it writes itself, so clearing a set right
                // after its writer runs drops nothing newly queued. Example for a report with one
                // parameter: the first turn writes the parameter, which queues its type, and the
                // second turn writes that type.
                if (dependentParameterTypes.Count > 0)
                {
                    WriteParameterTypesXML(doc, reportMain, new List<Guid>(dependentParameterTypes));
                    dependentParameterTypes.Clear();
                }

                if (dependentReports.Count > 0)
                {
                    WriteReportsXML(doc, reportMain, new List<Guid>(dependentReports));
                    dependentReports.Clear();
                }

                if (dependentParameters.Count > 0)
                {
                    WriteParametersXML(doc, reportMain, new List<Guid>(dependentParameters));
                    dependentParameters.Clear();
                }
            }

            //Write Document to stream
            // Only the content of the document is written, through the caller's writer. The
            // declaration node created above is part of that content.
            doc.WriteContentTo(writer);
        }


        #region Export - Parameter Types
        /// <summary>
        /// Container elements for each kind, created on first use by the Get...RootElement methods
        /// and reused afterwards, so all items of one kind end up under a single container however
        /// many times their writer runs.
        /// </summary>
        private XmlElement rootReports;
        private XmlElement rootParameters;
        private XmlElement rootParameterTypes;

        /// <summary>
        /// Containers appear in order of first use; in the report example above the root holds
        /// Reports, then Parameters, then ParameterTypes. Import finds them by absolute path, so
        /// this order does not matter there.
        /// </summary>
        private XmlElement GetParameterTypesRootElement(XmlDocument doc, XmlElement reportMain)
        {
            if (rootParameterTypes == null)
            {
                rootParameterTypes = doc.CreateElement(XML_ELEMENT_PARAMETER_TYPES);
                reportMain.AppendChild(rootParameterTypes);
            }
            return rootParameterTypes;
        }

        private XmlElement GetParametersRootElement(XmlDocument doc, XmlElement reportMain)
        {
            if (rootParameters == null)
            {
                rootParameters = doc.CreateElement(XML_ELEMENT_PARAMETERS);
                reportMain.AppendChild(rootParameters);
            }
            return rootParameters;
        }

        private XmlElement GetReportsRootElement(XmlDocument doc, XmlElement reportMain)
        {
            if (rootReports == null)
            {
                rootReports = doc.CreateElement(XML_ELEMENT_REPORTS);
                reportMain.AppendChild(rootReports);
            }
            return rootReports;
        }

        /// <summary>
        /// Writes one ParameterType element per id with its identity, data type, optional query
        /// text and value and text field names, plus a nested Parameters list when the type has
        /// parameters. A referenced report is queued unless it has already been written.
        /// </summary>
        private void WriteParameterTypesXML(XmlDocument doc, XmlElement parent, List<Guid> itemIDs)
        {
            XmlElement rootParameterTypes = GetParameterTypesRootElement(doc, parent);

            foreach (Guid id in itemIDs)
            {
                // The looked-up type is used without a null check, so every id must resolve to an
                // existing type.
                ReportParameterType parameterType = ReportParameter.GetParameterType(id);

                XmlElement paramTypeElem = doc.CreateElement(XML_ELEMENT_PARAMETER_TYPE);
                rootParameterTypes.AppendChild(paramTypeElem);

                WriteOptionalAttribute(paramTypeElem, XML_ATT_ID, parameterType.Id, false);
                WriteOptionalAttribute(paramTypeElem, XML_ATT_MANDATOR_ID, parameterType.MandatorId, false);
                WriteOptionalAttribute(paramTypeElem, XML_ATT_IS_SYSTEM, parameterType.IsSystemParameterType, false);
                WriteOptionalAttribute(paramTypeElem, XML_ATT_NAME, parameterType.Name, false);

                WriteOptionalAttribute(paramTypeElem, XML_ATT_DATATYPE, parameterType.Type, false);

                // An empty or null query produces no element; import then reads the query as null,
                // and otherwise reads it back from the element's inner text.
                if (!String.IsNullOrEmpty(parameterType.Query))
                {
                    XmlElement paramElement = doc.CreateElement(XML_ELEMENT_QUERY);
                    paramTypeElem.AppendChild(paramElement);
                    XmlText newText = doc.CreateTextNode(parameterType.Query);
                    paramElement.AppendChild(newText);
                }

                // ReportId is nullable; without a value nothing is written and nothing is queued.
                WriteOptionalAttribute(paramTypeElem, XML_ATT_REPORT_ID, parameterType.ReportId, false);
                if (parameterType.ReportId.HasValue)
                {
                    if (!dependentReportsCompleted.Contains(parameterType.ReportId.Value))
                    {
                        dependentReports.Add(parameterType.ReportId.Value);
                    }
                }

                WriteOptionalAttribute(paramTypeElem, XML_ATT_DATA_VALUE_FIELD, parameterType.DataValueField, false);
                WriteOptionalAttribute(paramTypeElem, XML_ATT_DATA_TEXT_FIELD, parameterType.DataTextField, false);

                if (parameterType.Parameters != null && parameterType.Parameters.Count > 0)
                {
                    AddParameters(doc, paramTypeElem, parameterType.Parameters);
                }

                // Marked written only once its element is complete; a report queued above is still
                // written by the drain loop unless it was already handled.
                dependentParameterTypesCompleted.Add(id);
            }
        }

        /// <summary>
        /// Writes a parent's parameter assignments: each nested Parameter carries the settings of
        /// that assignment, such as required flag, display name, default and width, and import
        /// reads it back with ImportParameterContextDetails. Each parameter is also queued so its
        /// standalone definition appears in the top-level Parameters section. Every parameter's Id
        /// must have a value.
        /// </summary>
        private void AddParameters(XmlDocument doc, XmlElement parameterTypeElement, IList<ReportParameter> parameters)
        {
            XmlElement parametersElem = doc.CreateElement(XML_ELEMENT_PARAMETERS);
            parameterTypeElement.AppendChild(parametersElem);

            foreach (ReportParameter reportParameter in parameters)
            {
                XmlElement paramElem = doc.CreateElement(XML_ELEMENT_PARAMETER);
                parametersElem.AppendChild(paramElem);

                WriteOptionalAttribute(paramElem, XML_ATT_ID, reportParameter.Id);

                WriteOptionalAttribute(paramElem, XML_ATT_IS_REQUIRED, reportParameter.IsRequired);
                WriteOptionalAttribute(paramElem, XML_ATT_ALLOW_MULTISELECT, reportParameter.AllowMultiSelect);

                // Here name holds ParameterName and contextName holds Name, whereas the standalone
                // Parameter element stores Name under name.
                WriteOptionalAttribute(paramElem, XML_ATT_NAME, reportParameter.ParameterName);
                WriteOptionalAttribute(paramElem, XML_ATT_NAME_CONTEXT, reportParameter.Name);

                WriteOptionalAttribute(paramElem, XML_ATT_DEFAULT_VALUE, reportParameter.DefaultValue);
                WriteOptionalAttribute(paramElem, XML_ATT_WIDTH_PIXELS, reportParameter.WidthPixels);
                WriteOptionalAttribute(paramElem, XML_ATT_RENDER_HINT, reportParameter.RenderHint);
                WriteOptionalAttribute(paramElem, XML_ATT_DISABLE_PARAMETER, reportParameter.DisableParameter);

                if (!dependentParametersCompleted.Contains(reportParameter.Id.Value))
                {
                    dependentParameters.Add(reportParameter.Id.Value);
                }
            }
        }
        #endregion

        #region Export - Parameters

        /// <summary>
        /// Writes the standalone definition of each parameter: identity, mandator, system flag,
        /// name, query parameter name and the id of its parameter type. The type is queued unless
        /// already written, so the parameter must have a type whose Id has a value.
        /// </summary>
        private void WriteParametersXML(XmlDocument doc, XmlElement parent, List<Guid> itemIDs)
        {
            XmlElement rootParameters = GetParametersRootElement(doc, parent);

            foreach (Guid id in itemIDs)
            {
                ReportParameter parameter = ReportParameter.GetParameter(id);

                XmlElement paramElem = doc.CreateElement(XML_ELEMENT_PARAMETER);
                rootParameters.AppendChild(paramElem);

                WriteOptionalAttribute(paramElem, XML_ATT_ID, parameter.Id, false);
                WriteOptionalAttribute(paramElem, XML_ATT_MANDATOR_ID, parameter.MandatorId, false);
                WriteOptionalAttribute(paramElem, XML_ATT_IS_SYSTEM, parameter.IsSystemParameter, false);
                WriteOptionalAttribute(paramElem, XML_ATT_NAME, parameter.Name, false);

                WriteOptionalAttribute(paramElem, XML_ATT_PARAMETER_TYPE_ID, parameter.Type.Id, false);

                WriteOptionalAttribute(paramElem, XML_ATT_QUERY_PARAMETER_NAME, parameter.QueryParameterName, false);

                if (!dependentParameterTypesCompleted.Contains(parameter.Type.Id.Value))
                {
                    dependentParameterTypes.Add(parameter.Type.Id.Value);
                }

                dependentParametersCompleted.Add(id);
            }
        }
        #endregion

        #region Export - Reports


        /// <summary>
        /// Writes one Report element per id from its data row, with MetaData, ExecutionDetails,
        /// Mandators, nested Parameters, Roles, optional ResultFormats and optional command text.
        /// Its parameters are queued through AddParameters; reports queue nothing else.
        /// </summary>
        private void WriteReportsXML(XmlDocument doc, XmlElement parent, List<Guid> itemIDs)
        {
            XmlElement rootReports = GetReportsRootElement(doc, parent);

            foreach (Guid id in itemIDs)
            {
                // Row columns are read by the same names as the attribute constants, so renaming a
                // constant also changes the column that is read.
                DataRow dr = BOReports.SelectReport(id);

                XmlElement reportElement = doc.CreateElement(XML_ELEMENT_REPORT);
                rootReports.AppendChild(reportElement);

                WriteOptionalAttribute(reportElement, XML_ATT_ID, id, false);
                WriteOptionalAttribute(reportElement, XML_ATT_CODEKEY, dr[XML_ATT_CODEKEY], false);
                WriteOptionalAttribute(reportElement, XML_ATT_CATEGORY_CODEKEY, dr[XML_ATT_CATEGORY_CODEKEY], false);
                WriteOptionalAttribute(reportElement, XML_ATT_NAME, dr[XML_ATT_NAME], false);
                WriteOptionalAttribute(reportElement, XML_ATT_DESCRIPTION, dr[XML_ATT_DESCRIPTION], false);

                #region MetaData
                XmlElement metaDataElement = doc.CreateElement(XML_ELEMENT_METADATA);
                reportElement.AppendChild(metaDataElement);

                WriteOptionalAttribute(metaDataElement, XML_ATT_CREATED_DATE, dr[XML_ATT_CREATED_DATE], false);
                WriteOptionalAttribute(metaDataElement, XML_ATT_CREATED_BY, dr[XML_ATT_CREATED_BY], false);
                WriteOptionalAttribute(metaDataElement, XML_ATT_CREATED_BY_USER_ID, dr[XML_ATT_CREATED_BY_USER_ID], false);

                WriteOptionalAttribute(metaDataElement, XML_ATT_LASTMODIFIED_DATE, dr[XML_ATT_LASTMODIFIED_DATE], false);
                WriteOptionalAttribute(metaDataElement, XML_ATT_LASTMODIFIED_BY, dr[XML_ATT_LASTMODIFIED_BY], false);
                WriteOptionalAttribute(metaDataElement, XML_ATT_LASTMODIFIED_BY_USER_ID, dr[XML_ATT_LASTMODIFIED_BY_USER_ID], false);
                #endregion

                #region Execution Details
                XmlElement executionDetailsElement = doc.CreateElement(XML_ELEMENT_EXECUTION_DETAILS);
                reportElement.AppendChild(executionDetailsElement);

                // format_id is cast straight to the enum, so the column must not be DBNull; the
                // enum is then written in its ToString form.
                WriteOptionalAttribute(executionDetailsElement, XML_ATT_FORMAT, ((BOReports.ResultFormat)dr["format_id"]), false);

                // A missing command type is exported as StoredProcedure, so the file always
                // carries an explicit command type.
                if (dr.IsNull("commandType_id"))
                    WriteOptionalAttribute(executionDetailsElement, XML_ATT_COMMAND_TYPE, BOReports.CommandType.StoredProcedure, false);
                else
                    WriteOptionalAttribute(executionDetailsElement, XML_ATT_COMMAND_TYPE, ((BOReports.CommandType)dr["commandType_id"]), false);

                WriteOptionalAttribute(executionDetailsElement, XML_ATT_EXPORT_HANDLER, dr[XML_ATT_EXPORT_HANDLER], false);
                WriteOptionalAttribute(executionDetailsElement, XML_ATT_ADMIN_CONTROL, dr[XML_ATT_ADMIN_CONTROL], false);
                // The two flags use different tests: a stored 2 gives false for
                // exportMultipleTablesToSheets, where only 1 counts, but true for datesWithTime,
                // where anything but 0 counts. Both columns must convert to Int32.
                WriteOptionalAttribute(executionDetailsElement, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, System.Convert.ToInt32(dr[XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS]) == 1, false);
                WriteOptionalAttribute(executionDetailsElement, XML_ATT_EXPORT_DATES_WITH_TIME, System.Convert.ToInt32(dr[XML_ATT_EXPORT_DATES_WITH_TIME]) != 0, false);
                WriteOptionalAttribute(executionDetailsElement, XML_ATT_EXTRA_PARAMS, dr[XML_ATT_EXTRA_PARAMS], false);
                #endregion

                #region Assignments - Mandators (Applications)
                // Mandators carries the report's own mandator mode, id and name as attributes,
                // while its Mandator children hold only the names of the further assigned
                // mandators.
                XmlElement assignedMandatorsElement = doc.CreateElement(XML_ELEMENT_MANDATORS);
                WriteOptionalAttribute(assignedMandatorsElement, XML_ATT_MANDATOR_MODE, ((BOReports.MandatorMode)dr[XML_ATT_MANDATOR_MODE]).ToString(), false);
                WriteOptionalAttribute(assignedMandatorsElement, XML_ATT_MANDATOR_ID, dr[XML_ATT_MANDATOR_ID], false);
                WriteOptionalAttribute(assignedMandatorsElement, XML_ATT_MANDATOR_NAME, dr[XML_ATT_MANDATOR_NAME], false);
                // The as int? conversion yields null for DBNull or a non-int value, and null == 1
                // is false, so such rows export as False.
                WriteOptionalAttribute(assignedMandatorsElement, XML_ATT_IS_STANDARD, (dr[XML_ATT_IS_STANDARD] as int?) == 1, false);
                WriteOptionalAttribute(assignedMandatorsElement, XML_ATT_IS_USED_BY_MENU, (dr[XML_ATT_IS_USED_BY_MENU] as int?) == 1, false);
                reportElement.AppendChild(assignedMandatorsElement);

                foreach (DataRow assignedMandatorRow in BOReports.GetReportMandators(id).Rows)
                {
                    XmlElement assignedMandatorElement = doc.CreateElement(XML_ELEMENT_MANDATOR);
                    assignedMandatorsElement.AppendChild(assignedMandatorElement);

                    WriteOptionalAttribute(assignedMandatorElement, XML_ATT_MANDATOR_NAME, assignedMandatorRow[XML_ATT_MANDATOR_NAME], false);

                }
                #endregion

                #region Parameters
                IList<ReportParameter> parameterList = ReportParameter.GetParameters(id);

                if (parameterList.Count > 0)
                {
                    AddParameters(doc, reportElement, parameterList);
                }

                #endregion

                #region Roles
                // Roles is always written, even with no roles, while ResultFormats appears only
                // when the list is non-empty.
                XmlElement rolesElement = doc.CreateElement(XML_ELEMENT_ROLES);
                reportElement.AppendChild(rolesElement);

                int[] roles = BOReports.GetRolesForReport(id);

                foreach (int role in roles)
                {
                    XmlElement assignedRoleElement = doc.CreateElement(XML_ELEMENT_ROLE);
                    rolesElement.AppendChild(assignedRoleElement);

                    WriteOptionalAttribute(assignedRoleElement, XML_ATT_ID, role, false);
                }
                #endregion

                List<ReportResultFormat> formats = BOReports.GetReportFormatList(id);
                if (formats.Count > 0)
                {
                    XmlElement formatsElement = doc.CreateElement(XML_ELEMENT_RESULT_FORMATS);
                    reportElement.AppendChild(formatsElement);

                    foreach (ReportResultFormat format in formats)
                    {
                        XmlElement resultFormatElement = doc.CreateElement(XML_ELEMENT_RESULT_FORMAT);
                        formatsElement.AppendChild(resultFormatElement);

                        WriteOptionalAttribute(resultFormatElement, XML_ATT_FORMAT, format, false);
                    }
                }

                // The command text is written only when the column is neither DBNull nor empty;
                // import then stores an empty command for the missing element.
                if (!dr.IsNull(XML_ELEMENT_COMMAND) && !String.IsNullOrEmpty((String)dr[XML_ELEMENT_COMMAND]))
                {
                    XmlElement commandElem = doc.CreateElement(XML_ELEMENT_COMMAND);
                    reportElement.AppendChild(commandElem);
                    XmlText newText = doc.CreateTextNode(dr[XML_ELEMENT_COMMAND].ToString());
                    commandElem.AppendChild(newText);
                }

                dependentReportsCompleted.Add(id);
            }
        }
        #endregion
        #endregion

        #region Import
        /// <summary>
        /// Exception from the most recent failed item; it is thrown if the last allowed pass still
        /// fails.
        /// </summary>
        private Exception lastException;
        /// <summary>
        /// Deletions counted in the current pass; they are reset at the start of each pass, so the
        /// log reports the last pass only.
        /// </summary>
        private int deletedReportsCounter;
        private int deletedParametersCounter;
        private int deletedParameterTypesCounter;

        /// <summary>
        /// Loads the document once and reuses the three node lists in every pass. Passes continue
        /// only while each one has failed: the first pass without an exception ends the loop, and
        /// after three failing passes the last recorded exception is thrown. Each pass imports
        /// every element again, including those that already succeeded.
        /// </summary>
        protected override Boolean ImportFromXml(XmlReader reader, out String logDescription, out EnumAction action)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            XmlNodeList reports = doc.SelectNodes(String.Format("/{0}/{1}/{2}", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_REPORTS, XML_ELEMENT_REPORT));
            XmlNodeList parameters = doc.SelectNodes(String.Format("/{0}/{1}/{2}", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER));
            XmlNodeList parameterTypes = doc.SelectNodes(String.Format("/{0}/{1}/{2}", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETER_TYPES, XML_ELEMENT_PARAMETER_TYPE));

            // These counts include elements marked for deletion, so the imported figures in the
            // log count deleted items too.
            int reportCount = reports.Count;
            int parametersCount = parameters.Count;
            int parameterTypeCount = parameterTypes.Count;

            bool repeatImport = true;
            lastException = null;

            for (int i = 0; i < 3 && repeatImport; i++)
            {
                deletedReportsCounter = 0;
                deletedParametersCounter = 0;
                deletedParameterTypesCounter = 0;

                // repeatImport stays true only while every pass so far reported a failure; one
                // clean pass makes it false and ends the loop.
                repeatImport &= ImportAllReportStuff(doc, reports, parameters, parameterTypes);
            }

            if (repeatImport)
            {
                throw lastException;
            }

            // Assigned only on success; the throw above leaves the out values unassigned, which C#
            // allows on an exception path.
            action = EnumAction.ALL;

            logDescription = String.Format("{0} reports imported, {1} parameters imported, {2} parameter types imported" + Eoln +
                                           "{3} reports deleted, {4} parameters deleted, {5} parameter types deleted" + Eoln,
                                            reportCount, parametersCount, parameterTypeCount, deletedReportsCounter, deletedParametersCounter, deletedParameterTypesCounter);

            return true;
        }

        /// <summary>
        /// Runs one pass in dependency order: parameter types, then parameters, then reports. Each
        /// element has its own try, so a failure is logged and remembered while the rest of the
        /// pass still runs; the result is true when anything failed.
        /// </summary>
        private bool ImportAllReportStuff(XmlDocument doc, XmlNodeList reports, XmlNodeList parameters, XmlNodeList parameterTypes)
        {
            bool retry = false;

            log.InfoFormat("Importing {0} parameter types", parameterTypes.Count);

            foreach (XmlElement parameterType in parameterTypes)
            {
                try
                {
                    ImportParameterType(doc, parameterType);
                }
                catch (Exception ex)
                {
                    retry = true;

                    lastException = ex;
                    log.Error("Exception while importing parameter types", ex);
                }
            }

            log.InfoFormat("Importing {0} parameters", parameters.Count);

            foreach (XmlElement parameter in parameters)
            {
                try
                {
                    ImportParameter(doc, parameter);
                }
                catch (Exception ex)
                {
                    retry = true;

                    lastException = ex;
                    log.Error("Exception while importing parameters", ex);
                }
            }

            log.InfoFormat("Importing {0} reports", reports.Count);

            foreach (XmlElement reportElement in reports)
            {
                try
                {
                    ImportReport(doc, reportElement);
                }
                catch (Exception ex)
                {
                    retry = true;

                    lastException = ex;
                    log.Error("Exception while importing reports", ex);
                }
            }

            return retry;
        }

        #region Import - Parameter Types
        /// <summary>
        /// Creates or updates one parameter type from its element, or physically deletes it when
        /// delete is true. The id, isSystem and datatype attributes are required; a missing one
        /// throws and fails the element for this pass. The stored parameter assignments are
        /// replaced by the nested Parameters list.
        /// </summary>
        private void ImportParameterType(XmlDocument doc, XmlElement parameterType)
        {
            Guid parameterTypeID = new Guid(parameterType.Attributes[XML_ATT_ID].Value);

            // The delete check ignores case, so True and TRUE also delete; a deleted type skips
            // everything below.
            if (parameterType.Attributes[XML_ATT_DELETE] != null &&
                parameterType.Attributes[XML_ATT_DELETE].Value.ToLower().Equals("true"))
            {
                BOReports.DeleteReportParameterTypePhysical(parameterTypeID);
                log.WarnFormat("Deleted report parameter type {0} during import", parameterTypeID);

                deletedParameterTypesCounter++;
                return;
            }

            // A null mandator stays null; a present one may be swapped for the importing mandator,
            // as GetValidatedMandatorID decides.
            Guid? mandatorID = GetOptionalAttributeGuid(parameterType, XML_ATT_MANDATOR_ID);
            mandatorID = GetValidatedMandatorID(mandatorID);

            bool isSystem = System.Convert.ToBoolean(parameterType.Attributes[XML_ATT_IS_SYSTEM].Value);

            String name = GetOptionalAttribute(parameterType, XML_ATT_NAME);

            BOReports.ParameterType reportParameterType = BOReports.ParseParameterType(parameterType.Attributes[XML_ATT_DATATYPE].Value);

            //Check query
            String query = null;
            // The query comes from the child element's text, mirroring the export; without that
            // element it stays null.
            XmlNode elementQuery = parameterType.SelectSingleNode(String.Format("{0}", XML_ELEMENT_QUERY));
            if (elementQuery != null)
            {
                query = elementQuery.InnerText;
            }

            Guid? reportID = GetOptionalAttributeGuid(parameterType, XML_ATT_REPORT_ID);

            // When the referenced report is not in the database, its element is imported first
            // from this document so the type's report reference resolves. If the document has no
            // such report, the cast yields null and ImportReport throws, failing this type for the
            // pass. The report is imported again later in the reports loop of the same pass.
            if (reportID.HasValue && BOReports.SelectReport(reportID.Value) == null)
            {
                String XML_QUERY_REPORT_BY_ID = String.Format(@"/{0}/{1}/{2}[@id='{3}']", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_REPORTS, XML_ELEMENT_REPORT, reportID);

                ImportReport(doc, (XmlElement)doc.SelectSingleNode(XML_QUERY_REPORT_BY_ID));
            }

            String dataValueField = GetOptionalAttribute(parameterType, XML_ATT_DATA_VALUE_FIELD);
            String dataTextField = GetOptionalAttribute(parameterType, XML_ATT_DATA_TEXT_FIELD);

            log.InfoFormat("  Importing parameter type: {0} ({1}) for mandator: {2}", name, parameterTypeID, mandatorID);
            BOReports.UpdateReportParameterType(parameterTypeID, mandatorID, isSystem, name, reportParameterType, query, reportID, dataValueField, dataTextField);

            // Existing assignments are removed before the nested ones are added, so the stored set
            // matches the file and an empty list leaves none.
            BOReports.RemoveParametersFromType(parameterTypeID);
            //Import parameters within parameter type section
            foreach (XmlElement param in parameterType.SelectNodes(String.Format("{0}/{1}", XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER)))
            {
                ImportParameterContextDetails(doc, null, parameterTypeID, param);
            }
        }
        #endregion

        #region Import - Parameters
        /// <summary>
        /// Creates or updates one parameter's standalone definition, then links it to its type,
        /// importing that type from this document first when the database lacks it. The link is set
        /// last so the type exists when SetParameterTypeToParameter runs.
        /// </summary>
        private void ImportParameter(XmlDocument doc, XmlElement parameter)
        {
            Guid parameterID = new Guid(parameter.Attributes[XML_ATT_ID].Value);

            if (parameter.Attributes[XML_ATT_DELETE] != null &&
                parameter.Attributes[XML_ATT_DELETE].Value.ToLower().Equals("true"))
            {
                BOReports.DeleteReportParameterPhysical(parameterID);
                log.WarnFormat("Deleted report parameter {0} during import", parameterID);

                deletedParametersCounter++;
                return;
            }

            Guid? mandatorID = GetOptionalAttributeGuid(parameter, XML_ATT_MANDATOR_ID);
            mandatorID = GetValidatedMandatorID(mandatorID);

            bool isSystem = System.Convert.ToBoolean(parameter.Attributes[XML_ATT_IS_SYSTEM].Value);

            String name = GetOptionalAttribute(parameter, XML_ATT_NAME);

            String queryParameterName = GetOptionalAttribute(parameter, XML_ATT_QUERY_PARAMETER_NAME);

            log.InfoFormat("  Importing parameter: {0} ({1}) for mandator: {2}", name, parameterID, mandatorID);

            BOReports.UpdateReportParameter(parameterID, mandatorID, isSystem, name, queryParameterName);

            // reportParameterType_id is required; if it is absent this throws after the parameter
            // row has already been updated.
            Guid parameterTypeId = new Guid(parameter.Attributes[XML_ATT_PARAMETER_TYPE_ID].Value);

            //Test if parameter type referenced by parameter exists and import it if not
            if (ReportParameter.GetParameterType(parameterTypeId) == null)
            {
                string XML_QUERY_PARAMETER_TYPE_BY_ID = String.Format(@"/{0}/{1}/{2}[@id='{3}']", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETER_TYPES, XML_ELEMENT_PARAMETER_TYPE, parameterTypeId);

                ImportParameterType(doc, (XmlElement)doc.SelectSingleNode(XML_QUERY_PARAMETER_TYPE_BY_ID));
            }

            BOReports.SetParameterTypeToParameter(parameterID, parameterTypeId);
        }
        #endregion

        #region Import - Parameters Context Data
        /// <summary>
        /// Applies one nested Parameter element as an assignment to either a parameter type or a
        /// report; callers pass exactly one of the two ids. When GetParameter throws, the
        /// standalone element with this id is imported from the document and fetched again; a null
        /// result without an exception does not trigger that import.
        /// </summary>
        private void ImportParameterContextDetails(XmlDocument doc, Guid? reportID, Guid? parameterTypeID, XmlElement parameter)
        {
            Guid parameterID = new Guid(parameter.Attributes[XML_ATT_ID].Value);

            ReportParameter parameterObject = null;

            //Test if parameter referenced in report exists and import it if not
            try
            {
                parameterObject = ReportParameter.GetParameter(parameterID);
            }
            catch
            {
                String XML_QUERY_PARAMETER_BY_ID = String.Format(@"/{0}/{1}/{2}[@id='{3}']", XML_ELEMENT_REPORT_MAIN, XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER, parameterID);

                ImportParameter(doc, (XmlElement)doc.SelectSingleNode(XML_QUERY_PARAMETER_BY_ID));

                parameterObject = ReportParameter.GetParameter(parameterID);
            }

            // isRequired and renderHint are required attributes; allowMultiSelect falls back to
            // false when it is missing or not a boolean, because any exception from reading it is
            // swallowed.
            bool isRequired = System.Convert.ToBoolean(parameter.Attributes[XML_ATT_IS_REQUIRED].Value);
            bool allowMultiSelect = false;
            try
            {
                allowMultiSelect = System.Convert.ToBoolean(parameter.Attributes[XML_ATT_ALLOW_MULTISELECT].Value);
            }
            catch { }

            String displayName = GetOptionalAttribute(parameter, XML_ATT_NAME_CONTEXT);
            String defaultValue = GetOptionalAttribute(parameter, XML_ATT_DEFAULT_VALUE);
            int? widthPixels = GetOptionalAttributeInt(parameter, XML_ATT_WIDTH_PIXELS);
            ReportParameter.RenderHints renderHint = ReportParameter.ParseRenderHints(parameter.Attributes[XML_ATT_RENDER_HINT].Value);


            //Assign parameters either to parameter types or to reports
            //Note: Exactly one of parameterTypeID or reportID needs to be non null
            if (parameterTypeID != null)
            {
                // Parameter-type assignments also carry disableParameter, which report assignments
                // do not; both paths pass the parameter's identity fields from the loaded object
                // plus the context values read above.
                BOReports.AssignParameterToParameterType(parameterTypeID.Value, parameterObject, null, isRequired);

                ReportParameter.DisableParameterSetting? disableParameter =
                    ReportParameter.ParseDisableParameterSetting(GetOptionalAttribute(parameter, XML_ATT_DISABLE_PARAMETER));

                BOReports.UpdateReportParameterForParameterType(parameterID, parameterObject.MandatorId, parameterObject.IsSystemParameter,
                                                                parameterObject.ParameterName, parameterObject.QueryParameterName,
                                                                parameterTypeID.Value, isRequired, displayName, defaultValue,
                                                                widthPixels, renderHint, disableParameter, allowMultiSelect);
            }
            else if (reportID != null)
            {
                BOReports.AssignParameter(reportID.Value, parameterObject, null, isRequired);

                BOReports.UpdateReportParameterForReport(parameterID, parameterObject.MandatorId, parameterObject.IsSystemParameter,
                                                                parameterObject.ParameterName, parameterObject.QueryParameterName,
                                                                reportID.Value, isRequired, displayName, defaultValue,
                                                                widthPixels, renderHint, allowMultiSelect);
            }
        }
        #endregion

        #region Import - Reports
        /// <summary>
        /// Creates or updates one report and rebuilds its parameter, role and mandator relations
        /// from the element, or deletes it when delete is true. Most settings are looked up on
        /// ExecutionDetails, MetaData and the Report element in turn, and a value found on a later
        /// one overrides an earlier one.
        /// </summary>
        private void ImportReport(XmlDocument doc, XmlElement reportElement)
        {
            Guid reportID = new Guid(reportElement.Attributes[XML_ATT_ID].Value);

            if (reportElement.Attributes[XML_ATT_DELETE] != null &&
                reportElement.Attributes[XML_ATT_DELETE].Value.ToLower().Equals("true"))
            {
                BOReports.DeleteReportPhysical(reportID);
                log.WarnFormat("Deleted report {0} during import", reportID);

                deletedReportsCounter++;
                return;
            }

            //Read XML elements of current node
            XmlElement mandatorsElement = (XmlElement)reportElement.SelectSingleNode(String.Format("{0}", XML_ELEMENT_MANDATORS));

            XmlElement metaDataElement = (XmlElement)reportElement.SelectSingleNode(String.Format("{0}", XML_ELEMENT_METADATA));

            XmlElement executionDetailsElement = (XmlElement)reportElement.SelectSingleNode(String.Format("{0}", XML_ELEMENT_EXECUTION_DETAILS));

            //Get values of current node
            String mandatorName = GetOptionalAttribute(mandatorsElement, XML_ATT_MANDATOR_NAME);
            // The Report element's own mandator_id, when present, overrides the one on Mandators.
            Guid? mandatorID = GetOptionalAttributeGuid(mandatorsElement, XML_ATT_MANDATOR_ID);
            // readd main app id
            mandatorID = GetOptionalAttributeGuid(reportElement, XML_ATT_MANDATOR_ID, mandatorID);
            // set Standard Out of box Report
            var isStandardOutOfBox = false;
            // A report with no mandator id on either element is treated as standard out of box,
            // which later forces the mandator mode to -1.
            if (!mandatorID.HasValue)
            {
                isStandardOutOfBox = true;
            }
            Guid mandatorIDFinal = Guid.Empty;
            if (mandatorID != null)
                mandatorIDFinal = mandatorID.Value;

            // A mandator name wins over the id when its lookup succeeds; lookup errors are ignored
            // and the id is kept. Example: no id and no name leave Guid.Empty, so the fixed named
            // mandator below is used and then validated like any other id.
            if (!String.IsNullOrEmpty(mandatorName))
            {
                try
                {
                    mandatorIDFinal = BOMandator.MandantId(mandatorName);
                }
                catch { }
            }

            if (mandatorIDFinal.Equals(Guid.Empty))
            {
                mandatorIDFinal = BOMandator.MandantId("VIWIS");
            }

            mandatorIDFinal = GetValidatedMandatorID(new Guid?(mandatorIDFinal)).Value;

            BOReports.MandatorMode mandatorMode = BOReports.ParseMandatorMode(GetOptionalAttribute(mandatorsElement, XML_ATT_MANDATOR_MODE));
            // For an out-of-box report the mode read from the file is discarded and the raw value
            // -1 is stored.
            if (isStandardOutOfBox)
                mandatorMode = (BOReports.MandatorMode)(-1);

            bool isStandard = GetOptionalAttributeBool(mandatorsElement, XML_ATT_IS_STANDARD, false);
            bool isUsedByMenu = GetOptionalAttributeBool(mandatorsElement, XML_ATT_IS_USED_BY_MENU, false);

            String codekey = GetOptionalAttribute(reportElement, XML_ATT_CODEKEY);

            String categoryCodekey = GetOptionalAttribute(reportElement, XML_ATT_CATEGORY_CODEKEY);

            String name = GetOptionalAttribute(reportElement, XML_ATT_NAME);

            // name must be present, since StartsWith on null throws. Replace strips every
            // occurrence of the prefix followed by a space, not just the leading one, and the [T]
            // test runs on the already stripped name: '[S] [T] Sales' becomes 'Sales' with
            // isStandard true and category Testing, while '[S]Sales' sets isStandard but keeps its
            // name.
            if (name.StartsWith("[S]"))
            {
                isStandard = true;
                name = name.Replace("[S] ", "");
            }
            if (name.StartsWith("[T]"))
            {
                categoryCodekey = "Testing";
                name = name.Replace("[T] ", "");
            }

            String description = GetOptionalAttribute(reportElement, XML_ATT_DESCRIPTION);

            //Optional elements
            String commandType = GetOptionalAttribute(executionDetailsElement, XML_ATT_COMMAND_TYPE);
            // Precedence is Report, then MetaData, then ExecutionDetails: each call keeps the
            // previous value only when its element lacks the attribute or the element itself is
            // null.
            commandType = GetOptionalAttribute(metaDataElement, XML_ATT_COMMAND_TYPE, commandType);
            commandType = GetOptionalAttribute(reportElement, XML_ATT_COMMAND_TYPE, commandType);
            BOReports.CommandType commandTypeId = BOReports.ParseCommandType(commandType);

            String command = null;
            XmlNode cmd = reportElement.SelectSingleNode(String.Format("{0}", XML_ELEMENT_COMMAND));
            if (cmd != null)
            {
                command = cmd.InnerText;
            }
            // A missing or empty command element is stored as an empty string, not null.
            if (String.IsNullOrEmpty(command)) command = String.Empty;

            String exportHandler = GetOptionalAttribute(executionDetailsElement, XML_ATT_EXPORT_HANDLER);
            exportHandler = GetOptionalAttribute(metaDataElement, XML_ATT_EXPORT_HANDLER, exportHandler);
            exportHandler = GetOptionalAttribute(reportElement, XML_ATT_EXPORT_HANDLER, exportHandler);

            String adminControl = GetOptionalAttribute(executionDetailsElement, XML_ATT_ADMIN_CONTROL);
            adminControl = GetOptionalAttribute(metaDataElement, XML_ATT_ADMIN_CONTROL, adminControl);
            adminControl = GetOptionalAttribute(reportElement, XML_ATT_ADMIN_CONTROL, adminControl);

            String extraParams = GetOptionalAttribute(executionDetailsElement, XML_ATT_EXTRA_PARAMS);
            extraParams = GetOptionalAttribute(metaDataElement, XML_ATT_EXTRA_PARAMS, extraParams);
            extraParams = GetOptionalAttribute(reportElement, XML_ATT_EXTRA_PARAMS, extraParams);

            bool exportMultipleTablesToSheets = GetOptionalAttributeBool(executionDetailsElement, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, false);
            exportMultipleTablesToSheets = GetOptionalAttributeBool(metaDataElement, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, exportMultipleTablesToSheets);
            exportMultipleTablesToSheets = GetOptionalAttributeBool(reportElement, XML_ATT_EXPORT_MULTIPLE_TABLES_TO_SHEETS, exportMultipleTablesToSheets);

            // datesWithTime is read only from ExecutionDetails, unlike the other execution
            // settings.
            bool exportDatesWithTime = GetOptionalAttributeBool(executionDetailsElement, XML_ATT_EXPORT_DATES_WITH_TIME, false);

            String resultformat = GetOptionalAttribute(executionDetailsElement, XML_ATT_FORMAT);
            resultformat = GetOptionalAttribute(metaDataElement, XML_ATT_FORMAT, resultformat);
            resultformat = GetOptionalAttribute(reportElement, XML_ATT_FORMAT, resultformat);
            BOReports.ResultFormat reportResultFormat = BOReports.ParseResultFormat(resultformat);

            String createdBy = GetOptionalAttribute(metaDataElement, XML_ATT_CREATED_BY);
            createdBy = GetOptionalAttribute(reportElement, XML_ATT_CREATED_BY, createdBy);

            String lastmodifiedBy = GetOptionalAttribute(metaDataElement, XML_ATT_LASTMODIFIED_BY);
            // On the Report element the modifier is read from the attribute lastmodifiedBy, not
            // from modifiedBy as on MetaData.
            lastmodifiedBy = GetOptionalAttribute(reportElement, "lastmodifiedBy", lastmodifiedBy);

            // For the dates MetaData wins and the Report attributes createdDate and
            // lastmodifiedDate are only a fallback, the reverse of the precedence used for the
            // string settings above.
            DateTime? created = GetOptionalAttributeDate(metaDataElement, XML_ATT_CREATED_DATE, false);
            if (created == null) created = GetOptionalAttributeDate(reportElement, "createdDate", false);

            DateTime? lastmodified = GetOptionalAttributeDate(metaDataElement, XML_ATT_LASTMODIFIED_DATE, false);
            if (lastmodified == null) lastmodified = GetOptionalAttributeDate(reportElement, "lastmodifiedDate", false);

            // A lookup error counts as report not found, so the report is then created.
            DataRow drReport = null;
            try
            {
                //Select report to find out if it already exists
                drReport = BOReports.SelectReport(reportID);
            }
            catch { }

            // Do not save full name path on Export/Import
            if (filename.Contains("\\"))
            {
                // Keeps only the part after the last backslash, so dir\sub\r.xml becomes r.xml;
                // the field itself is changed, so later reports in the same import see the
                // shortened name.
                filename = filename.Substring(filename.LastIndexOf("\\") + 1);
            }

            // A new report is created with the creation metadata; when the file also has a
            // modification date, the change call below runs on it too and records the modification
            // metadata.
            if (drReport == null)
            {
                //Import new report
                log.InfoFormat("  Creating report: {0} ({1}) for mandator: {2}", name, reportID, mandatorIDFinal);

                // insert Report
                BOReports.ImportReportCreate(reportID,
                                             mandatorIDFinal, mandatorMode,
                                             mandatorName, codekey, name, description,
                                             null, commandTypeId, command,
                                             exportHandler, adminControl, extraParams,
                                             reportResultFormat, exportMultipleTablesToSheets, exportDatesWithTime,
                                             _user.UserId, createdBy, created,
                                             categoryCodekey, isUsedByMenu, isStandard, true, filename);
            }

            // An existing report is always updated; a new one only when a modification date was
            // given.
            if (drReport != null || lastmodified != null)
            {
                if (drReport != null)
                {
                    log.InfoFormat("  Updating existing report: {0} ({1}) for mandator: {2}", name, reportID, mandatorIDFinal);
                }

                BOReports.ImportReportChange(reportID,
                                             mandatorIDFinal, mandatorMode,
                                             mandatorName, codekey, name, description,
                                             null, commandTypeId, command,
                                             exportHandler, adminControl, extraParams,
                                             reportResultFormat, exportMultipleTablesToSheets, exportDatesWithTime,
                                             _user.UserId, lastmodifiedBy, lastmodified,
                                             categoryCodekey, isUsedByMenu, isStandard, true, filename);
            }

            // Each relation is cleared and rebuilt from the element, so the stored parameters,
            // roles and mandators end up exactly as listed in the file, and an empty list removes
            // all of them.
            BOReports.RemoveParameters(reportID);
            //Import parameters
            foreach (XmlElement param in reportElement.SelectNodes(String.Format("{0}/{1}", XML_ELEMENT_PARAMETERS, XML_ELEMENT_PARAMETER)))
            {
                ImportParameterContextDetails(doc, reportID, null, param);
            }

            BOReports.RemoveReportToRole(reportID);
            //Import roles
            foreach (XmlElement assignedRole in reportElement.SelectNodes(String.Format("{0}/{1}", XML_ELEMENT_ROLES, XML_ELEMENT_ROLE)))
            {
                // Each Role needs an integer id; a missing one throws on .Value.
                BOReports.AssignReportToRole(reportID, GetOptionalAttributeInt(assignedRole, XML_ATT_ID).Value);
            }

            BOReports.RemoveMandatorFromReport(reportID);
            //Import Mandators  
            foreach (XmlElement assignedMandator in reportElement.SelectNodes(String.Format("{0}/{1}", XML_ELEMENT_MANDATORS, XML_ELEMENT_MANDATOR)))
            {
                BOReports.ApplyMandatorToReport(reportID, GetOptionalAttribute(assignedMandator, XML_ATT_MANDATOR_NAME));
            }
        }
        #endregion

        /// <summary>
        /// Returns null unchanged. With RewriteMandatorToCurrent a present id always becomes the
        /// importing mandator; otherwise it is kept when GetMandator finds it and replaced by the
        /// importing mandator when the lookup returns null or throws. Example: an id unknown in
        /// this database is stored as the current mandator.
        /// </summary>
        private Guid? GetValidatedMandatorID(Guid? mandatorID)
        {
            if (mandatorID != null)
            {
                if (this.RewriteMandatorToCurrent)
                {
                    mandatorID = _mandatorId;
                }
                else
                {
                    Mandator mandator = null;

                    try
                    {
                        mandator = BOMandator.GetMandator(mandatorID.Value);
                    }
                    catch
                    {
                    }

                    if (mandator == null)
                    {
                        mandatorID = _mandatorId;
                    }
                }
            }
            return mandatorID;
        }

        #region Helper methods

        /// <summary>
        /// Gets the value of an optional attribute from an element.
        /// If attribute is not found, defaultValue is returned
        /// </summary>
        /// <param name="element">Element to read attribute from</param>
        /// <param name="attributeName">Name of attribute to read</param>
        /// <param name="defaultValue">Defaultvalue for attribute if it is not found</param>
        /// <returns>Value of attribute or defaultValue if it is not found</returns>
        public static String GetOptionalAttribute(XmlElement element, String attributeName, String defaultValue)
        {
            return GetOptionalAttribute(element, attributeName) ?? defaultValue;
        }

        /// <summary>
        /// Gets the value of an optional attribute from an element
        /// If attribute is not found, null is returned.
        /// </summary>
        /// <param name="element">Element to read attribute from</param>
        /// <param name="attributeName">Name of attribute to read</param>
        /// <returns>Value of attribute or null if it is not found</returns>
        public static String GetOptionalAttribute(XmlElement element, String attributeName)
        {
            // A null element returns null, so the fallback chains in ImportReport still work when
            // MetaData or ExecutionDetails is absent.
            if (element != null && element.Attributes[attributeName] != null)
            {
                return element.Attributes[attributeName].Value;
            }
            return null;
        }

        /// <summary>
        /// Convert.ToBoolean accepts True or False in any case but throws FormatException on values
        /// such as 1 or yes; only a missing attribute yields the default.
        /// </summary>
        public static bool GetOptionalAttributeBool(XmlElement element, String attributeName, bool defaultValue)
        {
            string attrtxt = GetOptionalAttribute(element, attributeName);

            if (attrtxt != null)
            {
                return System.Convert.ToBoolean(attrtxt);
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets an integer from the value of an optional attribute from an element.
        /// </summary>
        /// <param name="element">Element to read attribute from</param>
        /// <param name="attributeName">Name of attribute to read</param>
        /// <returns>Value of attribute or null if attribute is not found.</returns>
        public static int? GetOptionalAttributeInt(XmlElement element, String attributeName)
        {
            String value = GetOptionalAttribute(element, attributeName);

            if (value != null)
            {
                // int.Parse uses the current culture and throws on a non-numeric value, so only
                // absence yields null.
                return int.Parse(value);
            }
            return null;
        }

        /// <summary>
        /// Falls back to defaultValue only when the attribute is absent; a malformed Guid still
        /// throws.
        /// </summary>
        public static Guid? GetOptionalAttributeGuid(XmlElement element, String attributeName, Guid? defaultValue)
        {
            Guid? result = GetOptionalAttributeGuid(element, attributeName);
            if (result == null)
            {
                return defaultValue;
            }
            return result;
        }

        public static Guid? GetOptionalAttributeGuid(XmlElement element, String attributeName)
        {
            String value = GetOptionalAttribute(element, attributeName);

            if (value != null)
            {
                return new Guid(value);
            }
            return null;
        }

        /// <summary>
        /// Tries the long pattern with seconds first and falls back to the minute-precision
        /// pattern, so both forms can be read; a value matching neither throws from the second
        /// ParseExact. With onlyDate both attempts use the date-only pattern.
        /// </summary>
        public static DateTime? GetOptionalAttributeDate(XmlElement element, String attributeName, bool onlyDate)
        {
            String value = GetOptionalAttribute(element, attributeName);

            if (value == null)
            {
                return null;
            }

            try
            {
                return DateTime.ParseExact(value, 
                    onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME_LONG,
                    CultureInfo.InvariantCulture);
            }
            catch
            {
                return DateTime.ParseExact(value, 
                    onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME_SHORT, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Shared by WriteOptionalAttribute and GetOptionalAttributeDate so written and parsed
        /// dates use the same invariant patterns; the short form is used only when parsing.
        /// </summary>
        protected const String DATE_FORMAT_DATE = "yyyy-MM-dd";
        protected const String DATE_FORMAT_DATETIME_SHORT = "yyyy-MM-ddTHH:mm";
        protected const String DATE_FORMAT_DATETIME_LONG = "yyyy-MM-ddTHH:mm:ss";
        #endregion

        #endregion
    }
}
