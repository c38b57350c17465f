using System;
using System.Data;

namespace Veldabex.BizObjects
{
    public static class BOQualifications
    {
        public static DataTable GetUserQualificationDetails(int userId, Guid qualificationId, DateTime start, DateTime end) { throw new NotImplementedException(); }

        public static int CalculateUserQualificationStatus(DateTime start, int periodeDuration, int userCredit, int minimumEducationTime, AppUser appUser) { throw new NotImplementedException(); }
    }
}
