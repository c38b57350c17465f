using System;
using System.Data;

namespace Export.EducationTimes
{
    public partial class UserEducationTimeExport
    {
        private void ExportSingleUser(DataTable table) { throw new NotImplementedException(); }
    }
}
