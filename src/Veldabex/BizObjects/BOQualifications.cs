using System;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOQualifications
    {
        /// <summary>
        /// The learner's education time in [start, end) (actualTime), the same from a year before
        /// the start (actualTimeWithTransitionalYear) and the stored pre-calculated time or null
        /// (actualTimePrecalculated).
        /// </summary>
        public static DataTable GetUserQualificationDetails(int userId, Guid qualificationId, DateTime start, DateTime end)
        {
            return Database.SelectTable("SELECT " +
                "(SELECT COALESCE(SUM(education_time), 0)::integer FROM education_times WHERE user_id = @p0 AND start_date >= @p2 AND start_date < @p3) AS \"actualTime\", " +
                "(SELECT COALESCE(SUM(education_time), 0)::integer FROM education_times WHERE user_id = @p0 AND start_date >= @p4 AND start_date < @p3) AS \"actualTimeWithTransitionalYear\", " +
                "(SELECT education_time FROM qualification_precalculated_times WHERE user_id = @p0 AND qualification_id = @p1) AS \"actualTimePrecalculated\"",
                userId, qualificationId, start, end, start.AddYears(-1));
        }

        /// <summary>
        /// 1 when the minimum is reached, 2 when it is not yet but the period (periodeDuration years
        /// from start) still runs, 3 when the period is over without it.
        /// </summary>
        public static int CalculateUserQualificationStatus(DateTime start, int periodeDuration, int userCredit, int minimumEducationTime, AppUser appUser)
        {
            if (userCredit >= minimumEducationTime)
            {
                return 1;
            }
            return DateTime.Now < start.AddYears(periodeDuration) ? 2 : 3;
        }
    }
}
