/*
 * Builds an Excel workbook that lists, for each user in a batch, their education-time (credit
 * point) records within one qualification. The constructor copies the qualification into the
 * filter settings, builds the list of per-user header fields once, and opens the exporter. Export
 * then writes the title and the active filter lines, and for each user fetches and formats that
 * user's item table, fills the shared header values, and hands the table to ExportSingleUser.
 * Every write goes through the shared _printRow cursor, and _userValues is cleared and refilled
 * for each user, so RetrieveProvideExportUserData must run before ExportSingleUser.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOCreditPoints;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Export;

namespace Export.EducationTimes
{
    public partial class UserEducationTimeExport
    {
        /// <summary>
        /// Next worksheet row to write; the title takes row 2 and leaves row 3 empty, so the first
        /// filter line lands on row 4 because ExportFilters pre-increments.
        /// </summary>
        private int _printRow = 2;
        /// <summary>
        /// Maps short column keys to the resource keys that ExportUserItems resolves into the
        /// captions of the item columns.
        /// </summary>
        private readonly Dictionary<string, string> _itemCaptions = new Dictionary<string, string>
        {
            { "title", "AdminTool.Stats.AdminCreditPointStatisticUser.Title" },
            { "itemType", "AdminTool.Stats.AdminCreditPointStatisticUser.ItemType" },
            { "startDate", "AdminTool.Stats.AdminCreditPointStatisticUser.StartDate" },
            { "endDate", "AdminTool.Stats.AdminCreditPointStatisticUser.EndDate" },
            { "eduTime", "AdminTool.Stats.AdminCreditPointStatisticUser.EducationTime" },
            { "exported", "AdminTool.Stats.AdminCreditPointStatisticUser.Exported" },
            { "acknowledged", "AdminTool.Stats.AdminCreditPointStatisticUser.Acknowledged" }
        };
        /// <summary>
        /// Resource key whose resolved text is the date-and-time format string passed to
        /// DateTime.ToString; it is always resolved through the exporting user, _appUser.
        /// </summary>
        private const string DATETIMEFORMAT = "AdminTool.DateTimePicker.ServerDateFormat";
        private const string DATEFORMAT = "AdminTool.DateTimePicker.ShortDateFormat";

        /// <summary>
        /// Header fields written for each user, built once in the constructor; only their Value
        /// properties change from one user to the next.
        /// </summary>
        private List<ExportKeyValuePair> _userValues;
        /// <summary>
        /// Exposed so the caller can set OrgUnitsText, TargetGroupsText and
        /// EducationTimeExportingValue before calling Export; ExportFilters and
        /// RetrieveUserQualificationItems read them.
        /// </summary>
        public FilterSettings Filters { get { return _filters; } }

        private Exporter _exporter;
        private readonly List<UserExportData> _values;
        private readonly QualificationDTO _qualification;
        private readonly AppUser _appUser;
        private readonly FilterSettings _filters;

        /// <summary>
        /// The qualification title, period title and transition-year flag become filter texts for
        /// the sheet header. The user list is copied into a new list, so adding or removing entries
        /// in the caller's list later does not change the export. The workbook file name is
        /// pageTitle followed by ".xlsx".
        /// </summary>
        public UserEducationTimeExport(HttpContext context, Page page, string pageTitle, QualificationDTO qualificationDTO, AppUser appUser, List<UserExportData> usersForExport)
        {
            _appUser = appUser;

            _filters = new FilterSettings(appUser.ResourceString);
            _filters.QualificationText = qualificationDTO.Title;
            _filters.QualificationPeriodeText = qualificationDTO.PeriodeTitle;
            _filters.TransitionYear = qualificationDTO.IncludeTransitionYear;

            _qualification = qualificationDTO;
            _values = new List<UserExportData>(usersForExport);
            _userValues = new List<ExportKeyValuePair>();
            RetrieveExportUserColumns(_appUser, qualificationDTO.MultiYearPeriode, qualificationDTO.PreCalculationTime).ForEach(x => _userValues.Add(x));

            _exporter = new Exporter(context, page, _appUser);
            _exporter.InitExportToXLS(pageTitle + ".xlsx");
        }

        /// <summary>
        /// Writes the title on row 2, the filter lines below it, then one empty row. For each user
        /// it then writes a block and leaves one empty row after it, which is why _printRow
        /// advances by 2. For example, with three filters set, the filters fill rows 4 to 6, and
        /// _printRow is 7 before the first user.
        /// </summary>
        public string Export()
        {
            _exporter.ExportKeyValuePairToXls(_printRow++, 1, _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.Export.Title"), "");

            ExportFilters();
            _printRow++;
            foreach (var value in _values)
            {
                var table = RetrieveUserQualificationItems(value.UserId, value.StartDate, value.EndDate, _qualification.Id, _qualification.IncludeTransitionYear);
                // Must run before ExportSingleUser, because it fills the shared _userValues for
                // this user.
                RetrieveProvideExportUserData(value);
                ExportSingleUser(table);
                _printRow += 2;
            }

            return _exporter.FinishExportToXLS();
        }

        /// <summary>
        /// Writes one "caption:" and value row for each filter that is set and skips the rest.
        /// TransitionYear is written as the resource text for Yes or No, and is left out when it is
        /// null. EducationTimeExportingText is empty for ExportFilterEnum.All, so that filter is
        /// never listed.
        /// </summary>
        private void ExportFilters()
        {
            if (!string.IsNullOrEmpty(_filters.OrgUnitsText))
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, _appUser.ResourceString("AdminTool.General.Caption.User.OrganisationalUnit") + ":", _filters.OrgUnitsText);
            if (!string.IsNullOrEmpty(_filters.TargetGroupsText))
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, _appUser.ResourceString("AdminThemeEdit.LabelTargetGroups") + ":", _filters.TargetGroupsText);
            if (!string.IsNullOrEmpty(_filters.QualificationText))
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, _appUser.ResourceString("AdminQualificationItems.Qualification") + ":", _filters.QualificationText);
            if (!string.IsNullOrEmpty(_filters.QualificationPeriodeText))
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, _appUser.ResourceString("LearnerDesktop.Stats.History.PeriodSelection") + ":", _filters.QualificationPeriodeText);
            if (_filters.TransitionYear.HasValue)
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.CheckBoxWithTransitionYear") + ":", _filters.TransitionYear.Value ? _appUser.ResourceString("General.Yes") : _appUser.ResourceString("General.No"));
            if (!string.IsNullOrEmpty(_filters.EducationTimeExportingText))
                _exporter.ExportKeyValuePairToXls(++_printRow, 1, _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.Exportfilter") + ":", _filters.EducationTimeExportingText);
        }

        /// <summary>
        /// When the transition year is included, the start is moved back one year, so a start of 1
        /// January of one year fetches items from 1 January of the year before. A null start is
        /// passed on unchanged.
        /// </summary>
        private DataTable RetrieveUserQualificationItems(int userId, DateTime? start, DateTime? end, Guid qualificationId, bool? includeTransitionYear)
        {
            if (includeTransitionYear.HasValue && includeTransitionYear.Value && start.HasValue)
            {
                start = start.Value.AddYears(-1);
            }

            // The filter value is turned into an integer (0 if that fails) and parsed back into
            // ExportFilterEnum.
            var filterEnum = (ExportFilterEnum)Enum.Parse(typeof(ExportFilterEnum), CommonHelper.GetInt(_filters.EducationTimeExportingValue, 0).ToString());
            var table = BOCreditPoints.GetUsersCreditPoints(userId, start, end, qualificationId, true, filterEnum);

            // Each display column is added only if the source table lacks it, because
            // DataColumnCollection.Add throws DuplicateNameException when the name already exists.
            if (!table.Columns.Contains("itemType"))
                table.Columns.Add("itemType", typeof(string));
            if (!table.Columns.Contains("educationTimeString"))
                table.Columns.Add("educationTimeString", typeof(string));
            if (!table.Columns.Contains("startDateString"))
                table.Columns.Add("startDateString");
            if (!table.Columns.Contains("endDateString"))
                table.Columns.Add("endDateString");


            foreach (DataRow row in table.Rows)
            {
                // The type caption comes from a resource key built from the raw Type value.
                // External items get an external-type caption instead, and their title gains the
                // resolved "Additional" text in parentheses, as in "Title (Additional text)".
                row["itemType"] = _appUser.ResourceString("AdminTool.AdminModuleDesigner.ModuleItemTypes." + row["Type"]);
                if (table.Columns.Contains("isExternal") && CommonHelper.GetBool(row["isExternal"], false))
                {
                    var itemType = BOItems.ParseItemType(row["Type"].ToString());
                    row["itemType"] = _appUser.ResourceString(string.Format("AdminTool.General.ItemTypes.External.{0}", itemType));
                    row["title"] = string.Format("{0} ({1})", row["title"], _appUser.ResourceString("AdminTool.Stats.AdminCreditPointStatisticUser.Additional"));
                }

                row["educationTimeString"] = CommonHelper.GetDurationString(row["educationTime"], true);

                // When the mandator setting is on, start and end keep only their date part. DBNull
                // cells are skipped so that GetDate(...).Value is only called on cells that hold a
                // value.
                if (_appUser.Mandator.RemoveTimeFromDatesInEducationHistory)
                {
                    if (table.Columns.Contains("startDate") && row["startDate"] != DBNull.Value)
                        row["startDate"] = CommonHelper.GetDate(row["startDate"]).Value.Date;

                    if (table.Columns.Contains("endDate") && row["endDate"] != DBNull.Value)
                        row["endDate"] = CommonHelper.GetDate(row["endDate"]).Value.Date;
                }

                // The display strings are formatted after any truncation, so they show the same
                // values as the date columns.
                row["startDateString"] = DateRangeFormatter.FormatDateRange(row["startDate"], null);
                row["endDateString"] = DateRangeFormatter.FormatDateRange(row["endDate"], null);
            }
            // Newest start first, then newest end, then item_id ascending, then newest created.
            // ToTable copies the rows in this view order, because setting DefaultView.Sort does
            // not reorder table.Rows itself.
            table.DefaultView.Sort = "startDate DESC, endDate DESC, item_id ASC, created DESC";

            return table.DefaultView.ToTable();
        }

        /// <summary>
        /// A key that starts with ":" marks a resource key, which ExportKeyValuePair.ToString
        /// resolves. The pre-calculated field is added only for multi-year periods and sits between
        /// the actual and the nominal time, which gives 10 fields in that case and 9 otherwise.
        /// Without a pre-calculation time, its caption is the "missing" text and its placeholder
        /// stays empty. With one, the time is formatted and placed into the caption.
        /// </summary>
        private List<ExportKeyValuePair> RetrieveExportUserColumns(AppUser appUser, bool multiYearPeriode, DateTime? preCalculationTime)
        {
            var keyValuePair = new List<ExportKeyValuePair>
            {
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.Fullname) { Key = ":AdminTool.Stats.User" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.Username) { Key = ":AdminTool.General.Caption.User.LoginName" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.RegisterId) { Key = ":AdminTool.Teilnehmer.Label.GutBeratenID" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.DateTime) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.Date" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.EducationTimeActualValue) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.ActualEducationTime" },
            };

            if (multiYearPeriode)
            {
                var key = ":AdminTool.Stats.AdminCreditPointStatisticUser.MissingPrecalculationDate";
                string precalculationValue = string.Empty;
                if (preCalculationTime.HasValue)
                {
                    key = ":AdminTool.Stats.AdminCreditPointStatisticUser.EducationTimePrecalculated";
                    precalculationValue = preCalculationTime.Value.ToString(appUser.ResourceString(DATETIMEFORMAT));
                }

                keyValuePair.Add(new ExportKeyValuePair(ExportKeyValuePair.Identifiers.EducationTimePreCalculatedValue) { Key = key, Placeholders = new object[] { precalculationValue } });
            }

            keyValuePair.Add(new ExportKeyValuePair(ExportKeyValuePair.Identifiers.EducationTimeNominalValue) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.NominalValueCurrentYearDetail" });

            keyValuePair.AddRange(new List<ExportKeyValuePair>
                {
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.Status) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.Status" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.QualificationStartDate) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.StartDateDetails" },
                new ExportKeyValuePair(ExportKeyValuePair.Identifiers.QualificationEndDate) { Key = ":AdminTool.Stats.AdminCreditPointStatisticUser.EndDateDetails" }
            });
            return keyValuePair;
        }

        /// <summary>
        /// The exported user is loaded through AppUser.Get(userId, true), but every format string
        /// still comes from the exporting user, _appUser. All values are cleared first, so nothing
        /// from the previous user remains when a field is not filled. SingleOrDefault throws if an
        /// identifier appears twice, and RetrieveExportUserColumns adds each identifier only once.
        /// </summary>
        private void RetrieveProvideExportUserData(UserExportData value)
        {
            var useInterleafed = true;
            var appUser = AppUser.Get(value.UserId, useInterleafed);

            ExportKeyValuePair keyValuePair = null;
            _userValues.ForEach(a => a.Value = null);

            // fullname
            keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.Fullname);
            if (keyValuePair != null)
            {
                keyValuePair.Value = string.Format("{0}, {1}", appUser.Lastname, appUser.Surname);
            }

            // username
            keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.Username);
            if (keyValuePair != null)
            {
                // The name after the domain of a DOMAIN\name logon, or the whole logon name.
                keyValuePair.Value = appUser.LogonName.Split('\\').Last();
            }

            // regid
            keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.RegisterId);
            if (keyValuePair != null)
            {
                keyValuePair.Value = appUser.RegisterNumber;
            }

            // date and time
            keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.DateTime);
            if (keyValuePair != null)
            {
                // The timestamp is the database server's time, not the web server's clock.
                keyValuePair.Value = Database.GetDatabaseTime().ToString(_appUser.ResourceString(DATETIMEFORMAT));
            }

            // Requires StartDate and EndDate to be set, because .Value throws
            // InvalidOperationException on a null DateTime?.
            var table = BOQualifications.GetUserQualificationDetails(value.UserId, _qualification.Id, value.StartDate.Value, value.EndDate.Value);
            // With no qualification details row, the time, date and status values stay empty.
            if (table.Rows.Count > 0)
            {
                // Only an IncludeTransitionYear of exactly true selects the transition-year total;
                // null or false uses actualTime. A missing or unreadable value counts as 0.
                var userCredit = _qualification.IncludeTransitionYear == true
                    ? CommonHelper.GetInt(table.Rows[0]["actualTimeWithTransitionalYear"], 0)
                    : CommonHelper.GetInt(table.Rows[0]["actualTime"], 0);

                // actualTimeFormatted
                keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.EducationTimeActualValue);
                if (keyValuePair != null)
                {
                    keyValuePair.Value = CommonHelper.GetDurationString(userCredit, true);
                }

                // neededTimeFormatted
                keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.EducationTimeNominalValue);
                if (keyValuePair != null)
                {
                    keyValuePair.Value = CommonHelper.GetDurationString(_qualification.MinimumEducationTime, true);
                }

                // qualificationStart
                keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.QualificationStartDate);
                if (keyValuePair != null)
                {
                    keyValuePair.Value = value.StartDate.Value.ToString(_appUser.ResourceString(DATEFORMAT));
                }

                // qualificationEnd
                keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.QualificationEndDate);
                if (keyValuePair != null)
                {
                    // Shown as the day before EndDate, so an EndDate of 1 January appears as 31
                    // December of the year before.
                    keyValuePair.Value = value.EndDate.Value.AddDays(-1).ToString(_appUser.ResourceString(DATEFORMAT));
                }

                // status
                keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.Status);
                if (keyValuePair != null)
                {
                    var statusReport = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusGrey");
                    var status = BOQualifications.CalculateUserQualificationStatus(
                        value.StartDate.Value,
                        _qualification.PeriodeDuration,
                        userCredit,
                        _qualification.MinimumEducationTime,
                        _appUser);
                    // Status 1 maps to green, 2 to yellow, 3 to red, and any other result to grey.
                    switch (status)
                    {
                        case 1:
                            statusReport = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusGreen");
                            break;
                        case 2:
                            statusReport = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusYellow");
                            break;
                        case 3:
                            statusReport = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusRed");
                            break;
                        default:
                            statusReport = _appUser.ResourceString("AdminTool.Stats.AdminCreditPointExport.StatusGrey");
                            break;
                    }

                    keyValuePair.Value = statusReport;
                }

                // keyValuePairPrecalculated
                keyValuePair = _userValues.SingleOrDefault(a => a.Id == ExportKeyValuePair.Identifiers.EducationTimePreCalculatedValue);
                // Only quota users get a pre-calculated value; for others it is empty.
                if (keyValuePair != null)
                {
                    // A DBNull pre-calculated value also gives an empty string instead of a
                    // formatted duration.
                    keyValuePair.Value = value.HasQuota && table.Rows[0]["actualTimePrecalculated"] != DBNull.Value ? CommonHelper.GetDurationString(table.Rows[0]["actualTimePrecalculated"], true) : string.Empty;
                }
            }
        }

        /// <summary>
        /// Reduces an item table to the seven sheet columns: title, type, start, end, education
        /// time, export details and acknowledgement details. It fills the last two from the
        /// exchanger records looked up by each row's id, and drops id at the end because it is only
        /// needed for that lookup. The raw startDate and endDate columns are kept, not their
        /// formatted string versions.
        /// </summary>
        private void ExportUserItems(DataTable table)
        {
            // remove columns
            for (int i = table.Columns.Count - 1; i >= 0; i--)
            {
                var keepColumn = new List<string> { "title", "itemType", "startDate", "endDate", "educationTimeString", "id" };
                if (!keepColumn.Contains(table.Columns[i].ColumnName))
                {
                    table.Columns.RemoveAt(i);
                }
            }

            if (!table.Columns.Contains("exported"))
                table.Columns.Add("exported", typeof(string));
            if (!table.Columns.Contains("acknowledged"))
                table.Columns.Add("acknowledged", typeof(string));


            // The columns get their final order in sequence. This assumes all seven columns exist,
            // because a missing name returns null here.
            table.Columns["title"].SetOrdinal(0);
            table.Columns["itemType"].SetOrdinal(1);
            table.Columns["startDate"].SetOrdinal(2);
            table.Columns["endDate"].SetOrdinal(3);
            table.Columns["educationTimeString"].SetOrdinal(4);
            table.Columns["exported"].SetOrdinal(5);
            table.Columns["acknowledged"].SetOrdinal(6);

            // rename columns
            table.Columns["title"].Caption = _appUser.ResourceString(_itemCaptions["title"]);
            table.Columns["itemType"].Caption = _appUser.ResourceString(_itemCaptions["itemType"]);
            table.Columns["startDate"].Caption = _appUser.ResourceString(_itemCaptions["startDate"]);
            table.Columns["endDate"].Caption = _appUser.ResourceString(_itemCaptions["endDate"]);
            table.Columns["educationTimeString"].Caption = _appUser.ResourceString(_itemCaptions["eduTime"]);
            table.Columns["exported"].Caption = _appUser.ResourceString(_itemCaptions["exported"]);
            table.Columns["acknowledged"].Caption = _appUser.ResourceString(_itemCaptions["acknowledged"]);

            // set value
            if (table != null && table.Rows.Count > 0)
            {
                foreach (DataRow dr in table.Rows)
                {
                    var exchangerValue = "-";
                    var ackValue = "-";

                    // Rows whose id is missing or not a Guid skip the lookup and keep "-" in both
                    // columns.
                    Guid educationTimeId = CommonHelper.GetGuid(dr["id"], Guid.Empty);
                    if (educationTimeId != Guid.Empty)
                    {
                        var exps = RetrieveEducationTimeExchangerDetails(educationTimeId, _qualification.Id);
                        if (exps != null)
                        {
                            if (exps.Exports != null && exps.Exports.Rows.Count > 0)
                            {
                                foreach (DataRow exp in exps.Exports.Rows)
                                {
                                    // Each export entry reads "createdBy, created
                                    // (exchangerCodeKey)", and entries are joined with a "\n\r"
                                    // separator.
                                    var txt = string.Format("{1} ({0})", exp["exchangerCodeKey"].ToString(), string.Format("{1}, {0}", exp["created"], exp["createdBy"]));

                                    if (!string.IsNullOrEmpty(exchangerValue))
                                    {
                                        exchangerValue += "\n\r";
                                    }

                                    exchangerValue += string.Format("{0}", txt);
                                }
                            }
                            if (exps.Exports != null && exps.Acknowledge.Rows.Count > 0)
                            {
                                foreach (DataRow exp in exps.Acknowledge.Rows)
                                {
                                    // Each acknowledgement entry reads "acknowledgementBy,
                                    // acknowledgementDate. Info: acknowledgementInfo
                                    // (exchangerCodeKey)".
                                    var txt = string.Format("{1} ({0})", exp["exchangerCodeKey"].ToString(), string.Format("{1}, {0}. Info: {2}", exp["acknowledgementDate"], exp["acknowledgementBy"], exp["acknowledgementInfo"]));

                                    if (!string.IsNullOrEmpty(ackValue))
                                    {
                                        ackValue += "\n\r";
                                    }

                                    ackValue += string.Format("{0}", txt);
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(exchangerValue))
                    {
                        dr["exported"] = exchangerValue;
                    }

                    if (!string.IsNullOrEmpty(ackValue))
                    {
                        dr["acknowledged"] = ackValue;
                    }
                }
            }

            table.Columns.Remove("id");
        }

        /// <summary>
        /// Splits one score-export table into export rows, which have a created value, and
        /// acknowledgement rows, which have an acknowledgementDate. A row with both values appears
        /// in both tables. CopyToDataTable throws InvalidOperationException on an empty row set, so
        /// an empty result uses Clone, which gives an empty table with the same schema.
        /// </summary>
        private ScoreExportData RetrieveEducationTimeExchangerDetails(Guid educationTimeId, Guid qualificationId)
        {
            var table = BOCreditPoints.GetScoreExportInfo(educationTimeId, qualificationId);
            ScoreExportData ret = new ScoreExportData();

            var exports = table.Select("created is not null");
            ret.Exports = exports.Length > 0 ? exports.CopyToDataTable() : table.Clone();

            var acks = table.Select("acknowledgementDate is not null");
            ret.Acknowledge = acks.Length > 0 ? acks.CopyToDataTable() : table.Clone();

            return ret;
        }

        /// <summary>
        /// Qualification data for the export. MultiYearPeriode adds the pre-calculated field, and
        /// PreCalculationTime chooses that field's caption and placeholder. A null
        /// IncludeTransitionYear is treated like false when fetching data, and the transition-year
        /// filter line is left out.
        /// </summary>
        public class QualificationDTO
        {
            public Guid Id { get; set; }
            public string Title { get; set; }

            public int PeriodeDuration { get; set; }
            public string PeriodeTitle { get; set; }
            public int MinimumEducationTime { get; set; }
            public bool MultiYearPeriode { get; set; }
            public bool? IncludeTransitionYear { get; set; }

            public DateTime? PreCalculationTime { get; set; }
        }

        /// <summary>
        /// Display texts for the filter lines. The qualification texts and transition year have
        /// internal setters and are filled by the export's constructor. The resource function
        /// passed in is used only to resolve EducationTimeExportingText.
        /// </summary>
        public class FilterSettings
        {
            private readonly Func<string, string> _resourceBundle;

            internal FilterSettings(Func<string, string> resourceBundle)
            {
                _resourceBundle = resourceBundle;
            }

            public string OrgUnitsText { get; set; }

            public string TargetGroupsText { get; set; }

            public string QualificationText { get; internal set; }

            public string QualificationPeriodeText { get; internal set; }

            /// <summary>
            /// Empty when no resource function was given or the value is All. Otherwise it is the
            /// resource for "AdminTool.Stats.AdminCreditPointStatisticUser." followed by the enum
            /// member name.
            /// </summary>
            public string EducationTimeExportingText
            {
                get
                {
                    var ret = string.Empty;
                    if (_resourceBundle != null && EducationTimeExportingValue != ExportFilterEnum.All)
                    {
                        ret = _resourceBundle.Invoke(string.Format("AdminTool.Stats.AdminCreditPointStatisticUser.{0}", EducationTimeExportingValue));
                    }
                    return ret;
                }
            }

            public bool? TransitionYear { get; internal set; }
            /// <summary>
            /// Defaults to All, so unless the caller changes it, no export filter line is written
            /// and items are fetched with All.
            /// </summary>
            public ExportFilterEnum EducationTimeExportingValue { get; set; } = ExportFilterEnum.All;
        }

        /// <summary>
        /// One header field of a user block: a caption key with optional format placeholders, and a
        /// value that is refilled for each user.
        /// </summary>
        private class ExportKeyValuePair
        {
            internal ExportKeyValuePair(Identifiers identifier)
            {
                Id = identifier;
            }

            public object[] Placeholders { get; set; }

            public string Key { get; set; }
            public string Value { get; set; }

            public Identifiers Id { get; private set; }

            /// <summary>
            /// A key starting with ":" has the colon removed, is resolved through resourceBundle,
            /// and is formatted with Placeholders; any other key is returned unchanged. Null
            /// Placeholders are replaced by a single empty string and stored back, so a "{0}" in
            /// the resource becomes empty text instead of throwing FormatException.
            /// </summary>
            public string ToString(Func<string, string> resourceBundle)
            {
                var ret = Key;
                if (Placeholders == null)
                {
                    Placeholders = new object[] { string.Empty };
                }
                if (ret.StartsWith(":"))
                {
                    ret = string.Format(resourceBundle.Invoke(Key.Substring(1)), Placeholders);
                }

                return ret;
            }

            /// <summary>
            /// Each identifier occurs at most once in _userValues, which is what the
            /// SingleOrDefault lookups rely on.
            /// </summary>
            public enum Identifiers
            {
                Fullname,
                Username,
                RegisterId,
                DateTime,
                EducationTimeActualValue,
                EducationTimeNominalValue,
                EducationTimePreCalculatedValue,
                Status,
                QualificationStartDate,
                QualificationEndDate
            }
        }
    }
}
