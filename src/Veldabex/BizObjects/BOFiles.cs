using System;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Files stored in the database: uploads, exports and the attachments of trainings.
    /// </summary>
    public static class BOFiles
    {
        public enum FileClasses
        {
            All = 0,
            EXPORT_FILE = 1,
            TrainingXls = 2,
            Exports = EXPORT_FILE,
            eExport = EXPORT_FILE
        }

        /// <summary>
        /// Stores the bytes as a new file and returns its id. The reference is accepted but not used.
        /// </summary>
        public static Guid UploadNewFile(Guid mandatorId, string fileName, string title, string description, string mimeType,
            FileClasses fileClass, byte[] fileData, string reference, int userId)
        {
            Guid id = Guid.NewGuid();
            Database.ExecuteNonQuery("INSERT INTO files (id, mandator_id, filename, title, description, mimetype, file_class, filedata, user_id) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                id, mandatorId, fileName, title, description, mimeType, (int)fileClass, fileData, userId);
            return id;
        }

        /// <summary>The file's row (filename, mimeType, filedata); null when there is none.</summary>
        public static DataRow SelectFile(Guid fileId)
        {
            return Database.SelectRow("SELECT id, filename, title, description, mimetype AS \"mimeType\", file_class, filedata, created FROM files WHERE id = @p0", fileId);
        }

        /// <summary>
        /// The files of the mandator attached to the object, of one class or, with All, of any.
        /// </summary>
        public static DataTable SelectFiles(Guid mandatorId, FileClasses fileClass, string objectId, bool withData)
        {
            return Database.SelectTable("SELECT f.id, f.filename, f.title, f.mimetype AS \"mimeType\" FROM files f " +
                "JOIN file_attachments a ON a.file_id = f.id WHERE f.mandator_id = @p0 AND a.object_id = @p1 AND (@p2 = 0 OR f.file_class = @p2) ORDER BY f.created",
                mandatorId, new Guid(objectId), (int)fileClass);
        }

        public static void ApplyAttachment(Guid objectId, Guid fileId)
        {
            Database.ExecuteNonQuery("INSERT INTO file_attachments (object_id, file_id) VALUES (@p0, @p1) ON CONFLICT DO NOTHING", objectId, fileId);
        }

        /// <summary>Deletes the export files older than the exporter's timeout.</summary>
        public static void PurgeTempDBFiles()
        {
            Database.ExecuteNonQuery("DELETE FROM files WHERE file_class = @p0 AND created < LOCALTIMESTAMP - make_interval(mins => @p1)",
                (int)FileClasses.EXPORT_FILE, (int)Veldabex.Export.Exporter.TIMEOUT_MINS);
        }

        /// <summary>The URL of the application's download page for the file.</summary>
        public static string GetFileURL(string appRoot, string fileId, string fileName, bool inline)
        {
            return string.Format("{0}Common/FileDownload.aspx?fileId={1}&fileName={2}", appRoot, fileId, Uri.EscapeDataString(fileName ?? string.Empty));
        }
    }
}
