using System.Data;

namespace Export.EducationTimes
{
    public partial class UserEducationTimeExport
    {
        /// <summary>
        /// Writes the learner's key/value rows, an empty row and the learner's items; _printRow
        /// stays on the last row written.
        /// </summary>
        private void ExportSingleUser(DataTable table)
        {
            foreach (var userValue in _userValues)
            {
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, userValue.ToString(_appUser.ResourceString), userValue.Value);
            }
            _printRow++;

            ExportUserItems(table);
            _printRow += _exporter.ExportDataTableToXLS(_printRow + 1, 1, table);
        }
    }
}
