/*
 * Exports selected target group assignment rules to XML and imports them back, building on
 * XmlImportExportBase. WriteXML wraps each rule's DataSet, inline schema included, in its own Rule
 * element under a single Rules root. CheckExistingDataForUpdate and ImportFromXml read those Rule
 * elements the same way: they step inside each one, fill a DataSet shaped like an empty rule, and
 * load it into an AssignmentRuleModel. The import then checks each rule's condition field types
 * and its query. It either updates the stored rule with the same Id or saves a clone of the
 * imported rule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Mime;
using System.Xml;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.Export.Rules
{
    public class AssignmentRuleImportExport : XmlImportExportBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AssignmentRuleImportExport));

        protected const string XML_RULES_ELEMENT = "Rules";
        protected const string XML_RULE_ELEMENT = "Rule";

        /// <summary>
        ///   Initializes the AssignmentRuleImportExport object.
        /// </summary>
        /// <param name="mandatorId">
        ///   mandator ID
        /// </param>
        public AssignmentRuleImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        {
        }

        /// <summary>
        /// Writes one Rule element for each requested ID, in the given order. Each ID must be a
        /// Guid string, because new Guid throws otherwise. An empty array writes only an empty
        /// Rules root.
        /// </summary>
        protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(XML_RULES_ELEMENT);

            foreach (string itemId in itemsToExport)
            {
                DataSet batch = BOTargetGroup.GetTargetGroupAssignmentRule(new Guid(itemId));
                writer.WriteStartElement(XML_RULE_ELEMENT);
                // WriteSchema puts an inline schema inside each Rule. Both readers below skip that
                // schema and use the tables of an empty rule instead.
                batch.WriteXml(writer, XmlWriteMode.WriteSchema);
                writer.WriteEndElement();  // XML_RULE_ELEMENT
            }

            writer.WriteEndElement();// XML_RULES_ELEMENT
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Returns true when at least one rule in the stored file has an Id that BOTargetGroup
        /// reports as already existing. The file comes from its stored bytes and is unzipped first
        /// when its MIME type equals the exporter's zip content type.
        /// </summary>
        public override Boolean CheckExistingDataForUpdate(Guid fileId)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Auto;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            DataRow fileRow = BOFiles.SelectFile(fileId);
            MemoryStream memFile = new MemoryStream((byte[])fileRow["filedata"]);

            XmlTextReader reader;
            if (new ContentType(fileRow["mimeType"].ToString()).Equals(Exporter.GetZipContentType))
            {
                reader = new XmlTextReader(Compression.UnZipFile(memFile));
            }
            else
            {
                reader = new XmlTextReader(memFile);
            }
            // With a null resolver, the reader does not resolve external entities or DTDs
            // referenced by the uploaded file.
            reader.XmlResolver = null;

            XmlReader xreader = XmlReader.Create(reader, settings);

            List<Guid> existingRuleIds = new List<Guid>();
            while (xreader.Read())
            {
                // Empty Rule elements hold no DataSet and are skipped. The extra Read moves past
                // the Rule start tag, so ReadXml begins at the DataSet content.
                if (xreader.Name == XML_RULE_ELEMENT && xreader.NodeType == XmlNodeType.Element && !xreader.IsEmptyElement)
                {
                    xreader.Read();

                    // The rule's own tables give the schema; the file's inline schema is ignored.
                    DataSet ds = BOTargetGroup.GetTargetGroupAssignmentRule(Guid.Empty);
                    ds.ReadXml(xreader, XmlReadMode.IgnoreSchema);

                    var targetGroupModel = new AssignmentRuleModel();
                    targetGroupModel.LoadRuleFromDataSet(ds, null);

                    // Rules without an Id add nothing to the list. A file whose rules have no Ids
                    // therefore passes an empty list to the existence check.
                    if (targetGroupModel.Id.HasValue)
                    {
                        existingRuleIds.Add(targetGroupModel.Id.Value);
                    }
                }
            }
            return BOTargetGroup.IsExistingAnyOfTargetGroupAssignmentRules(existingRuleIds);
        }

        /// <summary>
        /// Processes every Rule element even after a failure. A rule that fails validation is
        /// logged and skipped, the others are still saved, and the method then returns false. The
        /// description lists each failure and ends with the count of rules actually saved.
        /// </summary>
        protected override bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action)
        {
            int ruleImportCount = 0;
            logDescription = string.Empty;
            Boolean success = true;
            while (reader.Read())
            {
                if (reader.Name == XML_RULE_ELEMENT && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    reader.Read();

                    // The rule's own tables give the schema; the file's inline schema is ignored.
                    DataSet ds = BOTargetGroup.GetTargetGroupAssignmentRule(Guid.Empty);
                    ds.ReadXml(reader, XmlReadMode.IgnoreSchema);

                    var targetGroupModel = new AssignmentRuleModel();
                    targetGroupModel.LoadRuleFromDataSet(ds, null);

                    // Field types are checked first. The query itself is validated only when every
                    // condition's field is known and has the expected type.
                    string retVal = ValidateQueryDataTypes(targetGroupModel.RootQuery);
                    if (string.IsNullOrEmpty(retVal))
                    {
                        retVal = ValidateQuery(targetGroupModel); ;
                    }

                    // The error strings are used as format strings, and the rule's title is filled
                    // in for the log line below.
                    if (retVal == string.Empty)
                    {
                        AssignmentRuleModel existingModel = null;
                        // A stored rule is updated only when updating is requested, the imported
                        // rule carries an Id, and a stored rule with that Id loads. In every other
                        // case, the clone made below is what gets saved.
                        if (UpdateExistingEntries)
                        {
                            if (targetGroupModel.Id.HasValue)
                            {
                                existingModel = new AssignmentRuleModel();
                                DataSet oldRuleDataSet = BOTargetGroup.GetTargetGroupAssignmentRule(targetGroupModel.Id.Value);
                                existingModel.LoadRuleFromDataSet(oldRuleDataSet, null);
                                if (existingModel.Id.HasValue)
                                {
                                    existingModel.Update(targetGroupModel);
                                }
                            }
                        }

                        if (existingModel == null || !existingModel.Id.HasValue)
                        {
                            existingModel = targetGroupModel.Clone() as AssignmentRuleModel;
                        }

                        existingModel.ChangeDetected();

                        existingModel.Save(_user);

                        // Only rules that reach Save are counted, so the count can be lower than
                        // the number of Rule elements.
                        ruleImportCount++;
                    }
                    else
                    {
                        success = false;
                        logDescription += string.Format(retVal, targetGroupModel.Title) + Eoln;
                    }
                }
            }

            action = EnumAction.SaveAssignmentRule;
            logDescription += string.Format(_user.ResourceString("AdminTargetGroupAssignmentRule.ImportInformation.RulesImported"), ruleImportCount);
            return success;
        }

        /// <summary>
        /// Walks the query tree depth first and compares each condition with the field type that
        /// the mandator's field list reports. FieldType.Dummy marks a field name that list does not
        /// know. Only the first error found is returned, even if several fields are bad. A null
        /// tree, or one with no conditions and no children, yields an empty string.
        /// </summary>
        private string ValidateQueryDataTypes(QueryTree query)
        {
            if (query != null)
            {
                foreach (UserCondition condition in query.Conditions)
                {
                    var fieldType = AssignmentRuleModel.GetFieldType(_user.Mandator, condition.FieldName);
                    if (fieldType == FieldType.Dummy)
                    {
                        return _user.ResourceString("AdminTargetGroupAssignmentRule.ImportError.UnknownAttribute");
                    }
                    else if (condition.FieldType != fieldType)
                    {
                        return _user.ResourceString("AdminTargetGroupAssignmentRule.ImportError.WrongType");
                    }
                }
                foreach (QueryTree child in query.Children)
                {
                    string retVal = ValidateQueryDataTypes(child);
                    if (retVal != string.Empty)
                    {
                        return retVal;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Checks the query for the user's mandant first, and checks the target group only if that
        /// passes. The first failing message is returned. A null rule passes.
        /// </summary>
        private string ValidateQuery(AssignmentRuleModel rule)
        {
            if (rule != null)
            {
                if (!rule.CheckQuery(_user.MandantId))
                {
                    return _user.ResourceString("AdminTargetGroupAssignmentRule.ImportError.QueryError");
                }
                else if (!rule.IsTargetGroupValid())
                {
                    return _user.ResourceStringFormat("AdminTargetGroupAssignmentPreview.TargetGroupError", rule.Title);
                }
            }
            return string.Empty;
        }
    }
}
