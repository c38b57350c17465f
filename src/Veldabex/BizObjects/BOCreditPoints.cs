using System;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>Education times (credit points) of learners and their exports.</summary>
    public static class BOCreditPoints
    {
        public enum ExportFilterEnum
        {
            All = 0,
            Exported = 1,
            NotExported = 2
        }

        /// <summary>
        /// The learner's education times starting in [start, end) (open where null); Exported and
        /// NotExported keep those that were or were not exported for the qualification.
        /// </summary>
        public static DataTable GetUsersCreditPoints(int userId, DateTime? start, DateTime? end, Guid qualificationId, bool onlyVisible, ExportFilterEnum exportFilter)
        {
            return Database.SelectTable("SELECT e.id, e.item_id, e.title, e.item_type AS \"Type\", e.is_external AS \"isExternal\", " +
                "e.education_time AS \"educationTime\", e.start_date AS \"startDate\", e.end_date AS \"endDate\", e.created " +
                "FROM education_times e WHERE e.user_id = @p0 AND (@p1::timestamp IS NULL OR e.start_date >= @p1) AND (@p2::timestamp IS NULL OR e.start_date < @p2) " +
                "AND (NOT @p3 OR e.is_visible) AND (@p5 = 0 OR (@p5 = 1) = EXISTS (SELECT 1 FROM education_time_exports x " +
                "WHERE x.education_time_id = e.id AND x.qualification_id = @p4 AND x.created IS NOT NULL))",
                userId, start, end, onlyVisible, qualificationId, (int)exportFilter);
        }

        /// <summary>The exports of the education time for the qualification, with their acknowledgements.</summary>
        public static DataTable GetScoreExportInfo(Guid educationTimeId, Guid qualificationId)
        {
            return Database.SelectTable("SELECT exchanger_code_key AS \"exchangerCodeKey\", created, created_by AS \"createdBy\", " +
                "acknowledgement_date AS \"acknowledgementDate\", acknowledgement_by AS \"acknowledgementBy\", acknowledgement_info AS \"acknowledgementInfo\" " +
                "FROM education_time_exports WHERE education_time_id = @p0 AND qualification_id = @p1 ORDER BY created",
                educationTimeId, qualificationId);
        }
    }
}
