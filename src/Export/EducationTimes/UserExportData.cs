/*
 * Carries one user's id, qualification period bounds and quota flag into the education-time
 * export.
 */
using System;

namespace Export.EducationTimes {
    public class UserExportData {
        public Int32 UserId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public Boolean HasQuota { get; set; }
    }
}
