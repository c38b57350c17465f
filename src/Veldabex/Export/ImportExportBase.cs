using System;
using System.IO;

using Veldabex.BizObjects;

using log4net;

namespace Veldabex.Export
{
    public abstract class ImportExportBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ImportExportBase));

        protected BOFiles.FileClasses _fileClass = BOFiles.FileClasses.EXPORT_FILE;
        protected string _errorMsg = string.Empty;
        protected string _logMsg = string.Empty;
        protected const string _eoln = "\r\n";

        protected Guid _mandatorId = Guid.Empty;
        protected AppUser _user;
        protected string filename;
        protected TextWriter _progressLogger;

        /// <summary>
        /// Exports the data specified by the itemsToExport array into the file given by
        /// filePath. itemsToExport is an array of strings which has to correspond with a
        /// descending class of the S3Item BusinessObject.
        /// </summary>
        /// <param name="itemsToExport"></param>
        /// <param name="filePath"></param>
        public abstract bool ExportToFile(String[] itemsToExport, string filePath);

        public abstract bool ExportToStream(String[] itemsToExport, StreamWriter stream);

        public ImportExportBase(Guid mandatorId, AppUser user)
        {
            _mandatorId = mandatorId;
            _user = user;
        }

        public ImportExportBase(Guid mandatorId, AppUser user, TextWriter progressLogger)
        {
            _mandatorId = mandatorId;
            _user = user;
            _progressLogger = progressLogger;
        }

        protected void WriteProgress(string text)
        {
            if (_progressLogger != null)
            {
                _progressLogger.WriteLine(text);
                // The flush after each line makes progress visible while a long import or export
                // is running.
                _progressLogger.Flush();
            }
        }

        protected void WriteLog(string text)
        {
            // Messages build up for the life of the instance and are never cleared. Each ends with
            // CRLF.
            _logMsg += text + _eoln;
        }

        protected void WriteError(string text)
        {
            _errorMsg += text + _eoln;
        }

        /// <summary>
        /// Imports the data from the file given by fileName in the storage specified by
        /// the initialization configuration.
        /// </summary>
        /// <param name="fileName"></param>
        public  bool ImportFromFile(string fileName)
        {
            // A missing file returns false without writing an error message.
            if (!File.Exists(fileName))
            {
                return false;
            }
            Guid fileId = Guid.Empty;

            try
            {
                System.Net.Mime.ContentType contType = Exporter.DetermineContentType(fileName);
                using (FileStream fs = File.OpenRead(fileName))
                {
                    byte[] fileContent = new byte[fs.Length];
                    // The read is cast to Int32, so a file of 2 GB or more cannot be read whole.
                    fs.Read(fileContent, 0, (Int32)fs.Length);

                    fileId = BOFiles.UploadNewFile(_mandatorId, fileName, fileName, "TestImported File", contType.ToString(), _fileClass, fileContent, null, _user.UserId);
                }
            }
            catch (Exception ex)
            {
                string msg = "Import from file failed! fileName=" + fileName;
                log.Warn(msg, ex);
                WriteError(ex.Message + " " + msg);
            }

            // When the upload failed, fileId is still Guid.Empty and that is passed on to the
            // overload, whose handling decides the result.
            return ImportFromFile(fileId);
        }

        /// <summary>
        /// Imports the data from the file given by fileId in the storage specified by
        /// the initialization configuration.
        /// </summary>
        /// <param name="fileId"></param>
        public abstract bool ImportFromFile(Guid fileId, bool updateExistingEntries = false);

        /// <summary>
        /// default implementation = no check
        /// </summary>
        /// <param name="fileId"></param>
        public virtual bool CheckExistingDataForUpdate(Guid fileId)
        {
            // Returning false means there is no existing data, so callers do not treat the import
            // as an update.
            return false;
        }

        public string LastErrorMessage
        {
            get { return _errorMsg; }
        }


        public string LogMessage
        {
            get { return _logMsg; }
        }

        public String Eoln
        {
            get { return _eoln; }
        }

    }
}
