/*
 * Exports trainings to XML and creates new trainings from such XML. WriteXML writes one Training
 * element per ID, holding its title, description, dates, location and the IDs of its attached
 * files. ImportFromXml loads the whole document, calls CreateTraining once for every Training
 * element, and attaches the listed files by ID. Dates are stored as invariant-culture strings in
 * the formats below. GetOptionalAttributeDate parses with the same format that
 * WriteOptionalAttribute writes.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Mime;
using System.Xml;
using log4net;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.Export.Trainings
{
    public class TrainingImportExport : XmlImportExportBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingImportExport));

        protected const string XML_TRAININGS_ELEMENT = "Trainings";
        protected const string XML_TRAINING_ELEMENT = "Training";
        protected const string XML_ATT_ID = "id";
        protected const string XML_ATT_TITLE = "title";
        protected const string XML_ATT_DESCRIPTION = "description";
        protected const string XML_ATT_MAX_PARTICIPANTS = "maxParticipants";
        protected const string XML_ATT_START_DATE = "startDate";
        protected const string XML_ATT_END_DATE = "endDate";
        protected const string XML_ATT_LOCATION = "location";

        protected const string XML_FILES_ELEMENT = "Files";
        protected const string XML_FILE_ELEMENT = "File";
        protected const string XML_ATT_FILE_ID = "id";

        /// <summary>
        /// These formats are shared by export and import. The date-only form keeps no time of day.
        /// </summary>
        protected const string DATE_FORMAT_DATE = "yyyy-MM-dd";
        protected const string DATE_FORMAT_DATETIME = "yyyy-MM-ddTHH:mm";


        /// <summary>
        ///   Initializes the TrainingImportExport object.
        /// </summary>
        /// <param name="mandatorId">
        ///   mandator ID
        /// </param>
        public TrainingImportExport(Guid mandatorId, AppUser user)
            : base(mandatorId, user)
        {
        }

        protected void WriteOptionalAttribute(XmlWriter writer, DataRow trainingRow, string columnName, string attributeName)
        {
            WriteOptionalAttribute(writer, trainingRow, columnName, attributeName, false);
        }

        /// <summary>
        /// Writes nothing when the column is DBNull, so the importer finds no attribute and reads
        /// null. A DateTime is written in invariant culture, either date only or with hours and
        /// minutes depending on onlyDate. Any other value is written with its ToString.
        /// </summary>
        protected void WriteOptionalAttribute(XmlWriter writer, DataRow trainingRow, string columnName, string attributeName, bool onlyDate)
        {
            if (trainingRow[columnName] != DBNull.Value)
            {
                if (trainingRow[columnName] is DateTime)
                {
                    writer.WriteAttributeString(attributeName, ((DateTime)trainingRow[columnName]).ToString(onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME, CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteAttributeString(attributeName, trainingRow[columnName].ToString());
                }
            }
        }

        protected override void WriteXML(XmlWriter writer, string[] itemsToExport)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(XML_TRAININGS_ELEMENT);

            foreach (string trainingId in itemsToExport)
            {
                Guid id = new Guid(trainingId);
                DataRow trainingRow = BOTraining.Select(_mandatorId, id);

                writer.WriteStartElement(XML_TRAINING_ELEMENT);
                writer.WriteAttributeString(XML_ATT_ID, trainingId);
                // The DataRow's column names match the attribute names, so one constant serves as
                // both. The title is always written, because the import reads it without a null
                // check.
                writer.WriteAttributeString(XML_ATT_TITLE, trainingRow[XML_ATT_TITLE].ToString());

                WriteOptionalAttribute(writer, trainingRow, XML_ATT_DESCRIPTION, XML_ATT_DESCRIPTION);
                // Start and end dates are written date only, so any time of day is dropped on
                // export.
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_START_DATE, XML_ATT_START_DATE, true);
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_END_DATE, XML_ATT_END_DATE, true);
                WriteOptionalAttribute(writer, trainingRow, XML_ATT_LOCATION, XML_ATT_LOCATION);

                // write files
                DataTable files = BOFiles.SelectFiles(_mandatorId, BOFiles.FileClasses.All, trainingId, false);
                // The Files element is written only when the training has attachments. Only file
                // IDs are written, not file contents, so the importer refers to the files by ID.
                if (files.Rows.Count > 0)
                {
                    writer.WriteStartElement(XML_FILES_ELEMENT);
                    foreach (DataRow fileRow in files.Rows)
                    {
                        writer.WriteStartElement(XML_FILE_ELEMENT);
                        writer.WriteAttributeString(XML_ATT_FILE_ID, fileRow[XML_ATT_FILE_ID].ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();// XML_TRAINING_ELEMENT
            }

            writer.WriteEndElement();// XML_TRAININGS_ELEMENT
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Loads the whole document into memory and handles every Training element in it. The
        /// exported id attribute is never read, and each element leads to its own CreateTraining
        /// call. The method returns true unless an exception escapes. The count covers all Training
        /// elements processed.
        /// </summary>
        protected override bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            int trainingCount = 0;

            foreach (XmlElement trainingElement in doc.GetElementsByTagName(XML_TRAINING_ELEMENT))
            {
                trainingCount++;
                // The title attribute must be present. If it is missing, Attributes returns null
                // and reading Value throws.
                string title = trainingElement.Attributes[XML_ATT_TITLE].Value;
                string description = GetOptionalAttribute(trainingElement, XML_ATT_DESCRIPTION);
                string location = GetOptionalAttribute(trainingElement, XML_ATT_LOCATION);
                DateTime? startDate = GetOptionalAttributeDate(trainingElement, XML_ATT_START_DATE, true);
                DateTime? endDate = GetOptionalAttributeDate(trainingElement, XML_ATT_END_DATE, true);

                // Item type, language, learning type, education time and visibility are set here
                // as fixed values, not taken from the file.
                Item item = new Item()
                {
                    Title = title,
                    ItemTypeId = 2,
                    LanguageId = 1031,
                    Description = description,
                    EducationTime = 0,
                    LearningTypeId = 1,
                    LearningContent = null,
                    IsVisibleInEducationCard = 1
                };

                // Most positional arguments are literals. Only the mandator, the item, the
                // location, the two dates and the current user's ID vary.
                Guid trainingId = BOTraining.CreateTraining(_mandatorId.ToString(),
                    item, location, string.Empty, string.Empty, null, startDate, endDate, null, null, null, null, false, true, null, null, null, null, 1, 0, null, null, false, false, null, _user.UserId, true);
                    
                // apply files to the training
                foreach (XmlElement fileElement in trainingElement.GetElementsByTagName(XML_FILE_ELEMENT))
                {
                    // Each file id must be a Guid string. GetElementsByTagName here searches only
                    // inside the current Training element.
                    Guid fileId = new Guid(fileElement.Attributes[XML_ATT_FILE_ID].Value);
                    BOFiles.ApplyAttachment(trainingId, fileId);
                }
            }

            action = EnumAction.ImportTrainings;
            logDescription = string.Format("{0} trainings imported", trainingCount);
            return true;
        }

        protected string GetOptionalAttribute(XmlElement element, string attributeName)
        {
            if (element.Attributes[attributeName] != null)
            {
                return element.Attributes[attributeName].Value;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the attribute is absent. A value that is present must match the format
        /// exactly, or ParseExact throws a FormatException that ends the import.
        /// </summary>
        protected DateTime? GetOptionalAttributeDate(XmlElement element, string attributeName, bool onlyDate)
        {
            string dateString = GetOptionalAttribute(element, attributeName);
            if (dateString != null)
            {
                return DateTime.ParseExact(dateString, onlyDate ? DATE_FORMAT_DATE : DATE_FORMAT_DATETIME, CultureInfo.InvariantCulture);
            }
            return null;
        }
    }
}
