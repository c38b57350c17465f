/*
 * Supplies the shared XML plumbing for importers and exporters built on ImportExportBase, so
 * subclasses only implement WriteXML and ImportFromXml. Exports create an indented XmlWriter over
 * a file or a StreamWriter, let the subclass write, and turn any exception into a false result
 * with the message kept in _errorMsg. Imports load a stored file by id, unzip it when its MIME
 * type equals the zip type, read it as XML, and log the action with its duration whether it
 * succeeded or not.
 */
using System;
using System.IO;
using System.Net.Mime;
using System.Reflection;
using System.Text;
using System.Xml;

using Veldabex.BizObjects;

using WELRODOR.Utils;

namespace Veldabex.Export {

    public abstract class XmlImportExportBase : ImportExportBase {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(XmlImportExportBase));

        internal const string XMLATTR_VELDABEX_APPVERSION_NAME = "appversion";

        private const string XMLATTR_VELDABEX_DEFAULT_IMPORT_APPVERSION = "7.0"; 

        public static string XMLAppVersionName { get { return XMLATTR_VELDABEX_APPVERSION_NAME; } }
        /// <summary>
        /// Returns the four-part version of the assembly that contains this class, not of the
        /// calling assembly.
        /// </summary>
        public static string ApplicationVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }


        private bool _updateExistingEntries;
        public bool UpdateExistingEntries {
            get { return _updateExistingEntries; }
            set { _updateExistingEntries = value; }
        }

        public XmlImportExportBase(Guid mandatorId, AppUser user)
            : base(mandatorId, user) { }

        public XmlImportExportBase(Guid mandatorId, AppUser user, TextWriter progressLogger)
            : base(mandatorId, user, progressLogger) { }


        public override bool ExportToFile(string[] itemsToExport, string filePath) {
            XmlWriter xmlWriter = null;
            try
            {
                xmlWriter = XmlWriter.Create(filePath, StandardXmlWriterSettings);
                WriteXML(xmlWriter, itemsToExport);
                // Flushing inside the try makes write errors surface here, where they are reported
                // as a false result.
                xmlWriter.Flush();
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                log.Warn("Export to file failed! filePath=" + filePath, e);
                return false;
            }
            finally
            {
                if (xmlWriter != null)
                    xmlWriter.Close();
            }
            return true;
        }

        public override bool ExportToStream(string[] itemsToExport, StreamWriter stream) {
            XmlWriter xmlWriter = null;
            try
            {
                // CloseOutput defaults to false, so closing the XmlWriter in the finally block
                // leaves the caller's StreamWriter open. The UTF-8 setting does not apply to a
                // TextWriter, whose own encoding is used for the declaration.
                xmlWriter = XmlWriter.Create(stream, StandardXmlWriterSettings);
                WriteXML(xmlWriter, itemsToExport);
                xmlWriter.Flush();
                stream.Flush();
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                log.Warn("Export to Stream failed!", e);
                return false;
            }
            finally
            {
                if (xmlWriter != null)
                    xmlWriter.Close();
            }
            return true;
        }
        
        protected abstract void WriteXML(XmlWriter writer, string[] itemsToExport);

        /// <summary>
        /// A new settings object is built on each access, and Auto conformance accepts either a
        /// full document or a fragment from WriteXML.
        /// </summary>
        private XmlWriterSettings StandardXmlWriterSettings {
            get {
                return new XmlWriterSettings() {
                    Indent = true,
                    IndentChars = "  ",
                    OmitXmlDeclaration = false,
                    ConformanceLevel = ConformanceLevel.Auto,
                    Encoding = Encoding.UTF8,
                };
            }
        }


        public override bool ImportFromFile(Guid fileId, bool updateExistingEntries = false) {
            // Stored before parsing so that ImportFromXml in the subclass can read it through
            // UpdateExistingEntries.
            _updateExistingEntries = updateExistingEntries;
            DateTime execStart = DateTime.Now;            
            string logDescription = string.Empty; 
            XmlReader xmlReader = null;           
            // Stays UNDEFINED if anything fails before ImportFromXml sets it, and is then logged
            // that way.
            EnumAction action = EnumAction.UNDEFINED;
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Auto;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;

                System.Data.DataRow dataRow = BOFiles.SelectFile(fileId);
                this.filename = dataRow["filename"].ToString();
                ContentType contentType = new ContentType(dataRow["mimeType"].ToString());
                MemoryStream memoryStream = new MemoryStream((byte[])dataRow["filedata"]);
                // The data is decompressed only when the stored MIME type equals the zip content
                // type; any other type is parsed as plain XML.
                XmlTextReader xmlTextReader = null;
                // unzip if possible
                if (contentType.Equals(Exporter.GetZipContentType))   {
                    xmlTextReader = new XmlTextReader(Compression.UnZipFile(memoryStream));
                }
                else {
                    xmlTextReader = new XmlTextReader(memoryStream);
                }
                // With no resolver, DTDs or entities that point to external resources are not
                // fetched while reading.
                xmlTextReader.XmlResolver = null;
                xmlReader = XmlReader.Create(xmlTextReader, settings);

                bool ret = this.ImportFromXml(xmlReader, out logDescription, out action);
                if (!ret)
                {
                    _logMsg = logDescription;
                }

                return ret;
            }
            catch (Exception e) {
                // If ImportFromXml threw after filling its out description, that text is kept and
                // appended on a new line.
                logDescription = "Import from file failed! fileId=" + fileId.ToString() + (!string.IsNullOrEmpty(logDescription) ? Eoln + logDescription : string.Empty);
                log.Warn(logDescription, e);
                WriteError(e.Message + " " + logDescription);
                return false;
            }
            finally {
                if (xmlReader != null) {
                    xmlReader.Close();
                }

                // Runs on every path, including the return inside the try, so _logMsg ends up with
                // the final description and the action is logged once, with the elapsed time in
                // milliseconds (1.5 seconds logs 1500).
                _logMsg = logDescription;
                _user.LogAction(action, logDescription, Convert.ToInt32((DateTime.Now.Subtract(execStart)).TotalMilliseconds));
            }
        }
        protected abstract bool ImportFromXml(XmlReader reader, out string logDescription, out EnumAction action);


        /// <summary>
        /// The reader must be on an element. Without an appversion attribute the default import
        /// version is returned.
        /// </summary>
        protected virtual string ReadApplicationVersion(XmlReader reader) {
            string applicationVersion = XMLATTR_VELDABEX_DEFAULT_IMPORT_APPVERSION;

            if (reader != null && reader.AttributeCount > 0) {
                try {
                    // A failure while reading the attribute is swallowed and leaves the default
                    // version.
                    applicationVersion = reader.GetAttribute(XMLATTR_VELDABEX_APPVERSION_NAME) ?? XMLATTR_VELDABEX_DEFAULT_IMPORT_APPVERSION;
                }
                catch { }
            }
            return applicationVersion;
        }

    }
}
