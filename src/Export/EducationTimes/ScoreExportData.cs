/*
 * Holds two tables for a score export: the export rows and an acknowledgement table.
 */
namespace Export.EducationTimes
{
    using System.Data;

    [System.Serializable]
    public class ScoreExportData
    {
        /// <summary>
        /// The export table.
        /// </summary>
        public DataTable Exports { get; set; }

        public DataTable Acknowledge { get; set; }

    }
}
