using System;
using System.Data;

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

        public static DataTable GetUsersCreditPoints(int userId, DateTime? start, DateTime? end, Guid qualificationId, bool onlyVisible, ExportFilterEnum exportFilter) { throw new NotImplementedException(); }

        public static DataTable GetScoreExportInfo(Guid educationTimeId, Guid qualificationId) { throw new NotImplementedException(); }
    }
}
