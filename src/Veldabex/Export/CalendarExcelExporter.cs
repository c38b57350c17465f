/*
 * Builds an Excel workbook of training events for one week or one month and sends it to the
 * current HTTP response as an .xlsx download. The constructor fixes the date range, and Export
 * creates a one-sheet workbook, fills it through the week or month path, then streams it. Both
 * paths pick rows of the training DataTable that overlap a range. Each event is written as a stack
 * of coloured cells, one text line per cell, in the column of every day it covers. The array
 * nextEmptyCellsInColumns holds the next free row per weekday column and is shared by every
 * writing method. The other methods rely on Export having set _xlsFile first.
 */
using FlexCel.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Veldabex.BizObjects;
using WELRODOR.Utils;

namespace Veldabex.Export
{
    public class CalendarExcelExporter
    {
        private AppUser _appUser;
        private DataTable _trainings;
        private DateTime _dateStart;
        private DateTime _dateEnd;
        private ViewType _viewType;
        private Guid? _trainingTitleId;
        private GregorianCalendar _cal = new GregorianCalendar();
        /// <summary>
        /// Next free row for each day column, index 0 for Monday to 6 for Sunday in both views.
        /// Starting at 3 leaves row 2 empty below the weekly header; the month path resets all
        /// entries from each week's date row.
        /// </summary>
        private int[] nextEmptyCellsInColumns = new int[] { 3, 3, 3, 3, 3, 3, 3 };
        private FlexCel.XlsAdapter.XlsFile _xlsFile;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public CalendarExcelExporter(AppUser appUser, DataTable trainings, DateTime start, DateTime end, int viewType,
            Guid? trainingTitleId = null)
        {
            _appUser = appUser;
            _trainings = trainings;
            _viewType = (ViewType)viewType;
            // Day 6 and day 37 after the passed start pick the month. For example, start Mon 27
            // Feb 2023 gives 5 Mar, so _dateStart is 1 Mar; start + 37 gives 5 Apr, so _dateEnd is
            // 1 Apr, used as an exclusive bound.
            _dateStart = _viewType == ViewType.MonthView ? new DateTime(start.AddDays(6).Year, start.AddDays(6).Month, 1, 0, 0, 0) : start;
            _dateEnd = _viewType == ViewType.MonthView ? new DateTime(start.AddDays(37).Year, start.AddDays(37).Month, 1, 0, 0, 0) : end;
            _trainingTitleId = trainingTitleId;
        }

        public void Export()
        {
            try
            {
                var excelIO = new ExcelFileHandler();
                _xlsFile = excelIO.XlsFile;

                // The new workbook has one sheet, which ActiveSheet selects and ClearSheet empties
                // before writing.
                _xlsFile.NewFile(1);
                var count = 1;
                if (count > 1)
                {
                    _xlsFile.InsertAndCopySheets(0, count, 1);
                }

                _xlsFile.ActiveSheet = count;
                _xlsFile.ClearSheet();

                if (_viewType == ViewType.WeekView)
                {
                    ExportWeekly();
                }
                else if (_viewType == ViewType.MonthView)
                {
                    ExportMonthly();
                }
                // On success DownloadFile ends the response, so control does not come back here
                // normally.
                DownloadFile();
            }
            catch (Exception e) when (!(e is System.Threading.ThreadAbortException))
            {
                // Failures are logged and passed on to the caller; the thread abort of Response.End is
                // no failure.
                log.Error("Export to excel failed.", e);
                throw;
            }
        }

        private void ExportWeekly()
        {
            // The ISO week and its year are those of the week's Thursday.
            _xlsFile.SheetName = $"KW {_cal.GetWeekOfYear(_dateStart.AddDays(3), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday)}, {_dateStart.AddDays(3).Year}";
            FillHeaderForWeeklyExport();
            // Here _dateEnd is the end passed by the caller, and SelectEventsForExport treats it
            // as inclusive.
            List<DataRow> events = SelectEventsForExport(_dateStart, _dateEnd);
            // Events come ordered by start hour and each one is appended below the previous ones
            // in its day columns, so earlier events sit higher.
            for (int i = 0; i < events.Count; i++)
            {
                ExportTrainingEventWeekly(events[i]);
            }
        }

        private void ExportMonthly()
        {
            var startdate = _dateStart;
            bool isFirstWeek = true;
            _xlsFile.SheetName = $"{CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(_dateStart.Month)} {_dateStart.Year}";
            FillHeaderForMonthlyExport();
            // Column 1 holds only week numbers and gets a fixed width instead of an autofit.
            _xlsFile.SetColWidth(1, 1000);
            // Each pass writes one Monday-to-Sunday band. The first pass starts on the 1st and
            // later passes start on a Monday, until the next Monday reaches _dateEnd.
            while (startdate < _dateEnd)
            {

                AddRowWithDates(startdate, isFirstWeek);
                // Sunday, which .NET numbers 0, becomes 7 so that Monday is 1. Going back
                // dayOfWeek − 1 days gives the week's Monday, e.g. Wed 1 Mar 2023 → Mon 27 Feb.
                var dayOfWeek = (int)startdate.DayOfWeek == 0 ? 7 : (int)startdate.DayOfWeek;
                var startOfTheWeek = startdate.AddDays(-dayOfWeek + 1);
                // The whole week is queried, including days outside the month; the per-event
                // method clips them to the month.
                var eventsForExport = SelectEventsForExport(startOfTheWeek, startOfTheWeek.AddDays(7).AddTicks(-1));
                for (int i = 0; i < eventsForExport.Count; i++)
                {
                    ExportTrainingEventForCurrentWeekInMonth(eventsForExport[i], startOfTheWeek);
                }
                // Every column is raised to the tallest one, so the next week's date row starts
                // below all of this week's events.
                var max = nextEmptyCellsInColumns.Max();
                for (int i = 0; i < nextEmptyCellsInColumns.Length; i++)
                {
                    nextEmptyCellsInColumns[i] = max;
                }
                isFirstWeek = false;
                startdate = startOfTheWeek.AddDays(7);
            }
        }

        private void AddRowWithDates(DateTime start, bool isFirstWeek)
        {
            // The first week's date row sits directly below the header in row 1.
            int startrow = 2;
            var dayOfWeek = (int)start.DayOfWeek == 0 ? 7 : (int)start.DayOfWeek;
            var startOfTheWeek = start.AddDays(-dayOfWeek + 1);
            if (!isFirstWeek)
            {
                AddAnEmptyRowIfNeeded();
                startrow = nextEmptyCellsInColumns.Max();
            }
            _xlsFile.SetCellValue(startrow, 1, _cal.GetWeekOfYear(startOfTheWeek.AddDays(3), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday).ToString());
            for (int i = 0; i < 7; i++)
            {
                // Days before start are left blank, which in the first week are the days of the
                // previous month.
                if (startOfTheWeek.AddDays(i) >= start)
                {
                    // The short-circuit on the 1st keeps the first week whole. For example, for 1
                    // Mar 2023 the week starts 27 Feb and i = 5 gives 27 + 5 = 32 > 31, yet Sat 4
                    // Mar must still be written. In later weeks the same sum stops numbering past
                    // the month's last day.
                    if (start.Day == 1 || (startOfTheWeek.Day + i) <= DateTime.DaysInMonth(start.Year, start.Month))
                    {
                        _xlsFile.SetCellValue(startrow, i + 2, startOfTheWeek.AddDays(i).Day.ToString());
                        _xlsFile.AutofitCol(i + 2, false, 1.1f);
                    }
                }

            }
            // Events of this week start one row below its date row.
            for (int i = 0; i < nextEmptyCellsInColumns.Length; i++)
            {
                nextEmptyCellsInColumns[i] = startrow + 1;
            }
        }

        private void AddAnEmptyRowIfNeeded()
        {
            var max = nextEmptyCellsInColumns.Max();
            // If the row above the next free row holds a week number, the previous week wrote no
            // events and so left no spacer row. Every column then moves down one row, so the weeks
            // stay visually separated.
            if ((_xlsFile.GetCellValue(max - 1, 1)) != null)
            {
                for (int i = 0; i < nextEmptyCellsInColumns.Length; i++)
                {
                    nextEmptyCellsInColumns[i] = nextEmptyCellsInColumns[i] + 1;
                }
            }
        }

        private List<DataRow> SelectEventsForExport(DateTime start, DateTime end)
        {
            // An event matches when it starts inside the range, ends inside it, or encloses it.
            // Sorting uses only the hour of the start, and because OrderBy is stable, rows with
            // the same hour keep their table order.
            var eventsForExport = _trainings.AsEnumerable()
                .Where(t => (CommonHelper.GetDate(t["startDate"]).Value >= start && CommonHelper.GetDate(t["startDate"]).Value <= end) ||
                              (CommonHelper.GetDate(t["endDate"]).Value >= start && CommonHelper.GetDate(t["endDate"]).Value <= end) ||
                              (CommonHelper.GetDate(t["startDate"]).Value <= start && CommonHelper.GetDate(t["endDate"]).Value >= end))
                .OrderBy(t => CommonHelper.GetDate(t["startDate"]).Value.Hour);
            return eventsForExport.ToList();
        }

        private void FillHeaderForWeeklyExport()
        {
            var start = _dateStart;
            // Bold text with a thin bottom border. AddFormat registers the format in the workbook
            // and returns the index that SetCellFormat needs.
            FlexCel.Core.TFlxFormat format = _xlsFile.GetDefaultFormat;
            format.Borders.Bottom.Style = FlexCel.Core.TFlxBorderStyle.Thin;
            format.Font.Style = FlexCel.Core.TFlxFontStyles.Bold;
            for (int count = 1; count <= 7; count++)
            {
                // count % 7 maps columns 1–6 to Monday–Saturday and column 7 to 0, Sunday. The day
                // number advances with the column, so the header matches the weekdays only when
                // _dateStart is a Monday.
                _xlsFile.SetCellValue(1, count, $"{_appUser.ResourceString($"AdminTargetGroupAssignmentOptions.{(DayOfWeek)(count % 7)}")} {start.Day}. {_appUser.ResourceString($"monthAbr{start.Month}")}");
                _xlsFile.SetCellFormat(1, count, _xlsFile.AddFormat(format));
                _xlsFile.AutofitCol(count, false, 1.1f);
                start = start.AddDays(1);
            }
        }

        private void FillHeaderForMonthlyExport()
        {
            FlexCel.Core.TFlxFormat format = _xlsFile.GetDefaultFormat;
            format.Borders.Bottom.Style = FlexCel.Core.TFlxBorderStyle.Thin;
            format.Font.Style = FlexCel.Core.TFlxFontStyles.Bold;
            _xlsFile.SetCellValue(1, 1, $"KW");
            _xlsFile.SetCellFormat(1, 1, _xlsFile.AddFormat(format));
            for (int count = 2; count <= 8; count++)
            {
                // (count − 1) % 7 maps column 2 to Monday and column 8 to Sunday, leaving column 1
                // for week numbers.
                _xlsFile.SetCellValue(1, count, $"{_appUser.ResourceString($"AdminTargetGroupAssignmentOptions.{(DayOfWeek)((count - 1) % 7)}")}");
                _xlsFile.SetCellFormat(1, count, _xlsFile.AddFormat(format));
                _xlsFile.AutofitCol(count, false, 1.1f);
            }
        }

        private void ExportTrainingEventWeekly(DataRow eventData)
        {
            var startEvent = CommonHelper.GetDate(eventData["startDate"]).Value;
            var endEvent = CommonHelper.GetDate(eventData["endDate"]).Value;
            // Events that began before the week are drawn from its first day, so no column before
            // Monday is written.
            startEvent = startEvent > _dateStart ? startEvent : _dateStart;
            // DateTime.Today has a time of day of midnight, so an event ending exactly at 00:00
            // counts as ending the day before. For example, an end of 8 Mar 00:00 gives a last
            // cell on 7 Mar.
            if (endEvent.TimeOfDay == DateTime.Today.TimeOfDay)
            {
                endEvent = endEvent.AddDays(-1);
            }
            // The event is clipped to the shown week's Sunday, so that no column outside it is written.
            endEvent = endEvent < _dateStart.AddDays(6) ? endEvent : _dateStart.AddDays(6);

            FlexCel.Core.TFlxFormat format = PrepareFormat(eventData);
            List<string> content = CreateEventCells(eventData);
            bool isCancelled = CommonHelper.GetBool(eventData["isCancelled"], false);
            // Only dates are compared, so a start time later than the end time still writes the
            // last day.
            for (; startEvent.Date <= endEvent.Date; startEvent = startEvent.AddDays(1))
            {
                ExportEventCells(startEvent, content, format, isCancelled);
            }
        }

        private void ExportTrainingEventForCurrentWeekInMonth(DataRow eventData, DateTime weekStart)
        {
            var startEvent = CommonHelper.GetDate(eventData["startDate"]).Value;
            startEvent = startEvent < _dateStart ? _dateStart : startEvent;
            // The start is clipped first to the month and then to the week being written,
            // whichever is later.
            startEvent = startEvent < weekStart ? weekStart : startEvent;
            var endEvent = CommonHelper.GetDate(eventData["endDate"]).Value;
            // weekEnd is the Sunday of the start's week. For example, a Wednesday (3) moves 7 − 3
            // = 4 days ahead.
            var weekEnd = (int)startEvent.DayOfWeek == 0 ? startEvent : startEvent.AddDays(7 - (int)startEvent.DayOfWeek);

            if (endEvent.TimeOfDay == DateTime.Today.TimeOfDay)
            {
                endEvent = endEvent.AddDays(-1);
            }

            FlexCel.Core.TFlxFormat format = PrepareFormat(eventData);
            List<string> content = CreateEventCells(eventData);
            bool isCancelled = CommonHelper.GetBool(eventData["isCancelled"], false);
            // Days are written until the event ends, the week ends or the month range ends,
            // whichever comes first; _dateEnd, the 1st of the next month, is not written.
            for (; startEvent.Date <= endEvent.Date && startEvent.Date <= weekEnd.Date && startEvent < _dateEnd; startEvent = startEvent.AddDays(1))
            {
                ExportEventCells(startEvent, content, format, isCancelled);
            }
        }

        private FlexCel.Core.TFlxFormat PrepareFormat(DataRow eventData)
        {
            FlexCel.Core.TFlxFormat format = _xlsFile.GetDefaultFormat;
            format.FillPattern.Pattern = FlexCel.Core.TFlxPatternStyle.Solid;
            format.Font.Color = (FlexCel.Core.TExcelColor)Color.White;
            // DBNull turns into an empty string, so a missing colour also gets the SkyBlue
            // default.
            if (!string.IsNullOrEmpty(eventData["calendarColor"].ToString()))
            {
                format.FillPattern.FgColor = (FlexCel.Core.TExcelColor)CommonHelper.GetColor(eventData["calendarColor"]);
            }
            else
            {
                format.FillPattern.FgColor = (FlexCel.Core.TExcelColor)Color.SkyBlue;
            }
            // ExportEventCells sets the font style again for each cell, replacing this one.
            format.Font.Style = FlexCel.Core.TFlxFontStyles.StrikeOut;
            return format;
        }

        private List<string> CreateEventCells(DataRow eventData)
        {
            List<string> content = new List<string>();

            // Lines are added in this order: title, start, end, organizer, trainers, location and
            // free seats. Start and end are always present, and the others appear only when their
            // field is filled.
            if (!string.IsNullOrEmpty(eventData["title"].ToString()))
            {
                content.Add(eventData["title"].ToString());
            }

            content.Add($"{_appUser.ResourceString("AdminTool.General.TimespanStart")}: {CommonHelper.GetDate(eventData["startDate"]).Value}");
            content.Add($"{_appUser.ResourceString("AdminTool.General.TimespanEnd")}: {CommonHelper.GetDate(eventData["endDate"]).Value}");

            if (!string.IsNullOrEmpty(eventData["organizerTitle"].ToString()))
            {
                content.Add($"{_appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.Organizer")}: {eventData["organizerTitle"].ToString()}");
            }

            if (!string.IsNullOrEmpty(eventData["trainerNames"].ToString()))
            {
                content.Add($"{_appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.Trainer")}: {eventData["trainerNames"].ToString()}");
            }

            if (!string.IsNullOrEmpty(eventData["location"].ToString()))
            {
                content.Add($"{_appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.Location")}: {eventData["location"].ToString()}");
            }

            // The seat line appears only for a positive count.
            if (!string.IsNullOrEmpty(eventData["releasedSeatCount"].ToString()) && int.Parse(eventData["releasedSeatCount"].ToString()) > 0)
            {
                content.Add($"{_appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEvents.Label.AvailableSeats")}: {eventData["releasedSeatCount"].ToString()}");
            }
            return content;
        }

        private void ExportEventCells(DateTime date, List<string> eventCells, FlexCel.Core.TFlxFormat format, bool isCancelled)
        {
            // Both views end up with a 0-based weekday index. For example, Wednesday is column 3
            // in week view (3 − 1 = 2) and column 4 in month view (4 − 2 = 2).
            int increasePosition = _viewType == ViewType.MonthView ? 2 : 1;
            int column = (int)date.DayOfWeek == 0 ? 7 : (int)date.DayOfWeek;
            if (_viewType == ViewType.MonthView) column++; // skip first column with week numbers
            FlexCel.Core.TFlxFormat visibleCellFormat;
            foreach (var cell in eventCells)
            {
                // The format object is shared across cells, so its style is reset each time. For a
                // cancelled event only the first line, usually the title, is struck out.
                if (isCancelled && cell == eventCells[0]) format.Font.Style = FlexCel.Core.TFlxFontStyles.StrikeOut;
                else format.Font.Style = FlexCel.Core.TFlxFontStyles.None;
                // Each line goes into the day's next free row, and the counter then moves down one
                // row.
                _xlsFile.SetCellValue(nextEmptyCellsInColumns[column - increasePosition], column, cell);
                _xlsFile.AutofitCol(column, false, 1.1f);
                _xlsFile.SetCellFormat(nextEmptyCellsInColumns[column - increasePosition], column, _xlsFile.AddFormat(format));
                nextEmptyCellsInColumns[column - increasePosition]++;
            }
            // After the event one more row is reserved as a spacer and keeps its current visible
            // format, so consecutive events in a column do not touch.
            visibleCellFormat = _xlsFile.GetCellVisibleFormatDef(nextEmptyCellsInColumns[column - increasePosition], column);
            _xlsFile.SetCellFormat(nextEmptyCellsInColumns[column - increasePosition], column, _xlsFile.AddFormat(visibleCellFormat));
            nextEmptyCellsInColumns[column - increasePosition]++;
        }

        private void DownloadFile()
        {
            // The "/" in the custom format is the culture's date separator and "d" is the
            // culture's short date. The replacement below turns slashes and dots alike into
            // dashes, including any dots in the title.
            var fileName = _appUser.ResourceString("AdminURLs.TrainingCalendar.Title") + "_" + _dateStart.Date.ToString("MM/dd/yyyy") + "_" + _dateEnd.Date.ToString("d");
            fileName = fileName.Replace("/", "-").Replace(".", "-") + ".xlsx";
            var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            var headerValue = "attachment; filename=" + fileName;
            var excelstream = new MemoryStream();
            _xlsFile.Save(excelstream, FlexCel.Core.TFileFormats.Xlsx);

            // This needs a live request context and replaces whatever the response already held.
            var response = HttpContext.Current.Response;
            response.Clear();
            response.Charset = "";
            response.AddHeader("Content-Disposition", headerValue);
            // The length is taken from the saved xlsx bytes, which are then written as the body.
            response.AddHeader("Content-Length", excelstream.ToArray().Length.ToString());
            response.ContentType = contentType;
            excelstream.WriteTo(response.OutputStream);
            // Ending the response stops the request by throwing a ThreadAbortException, which the
            // filter in Export lets through without logging.
            response.End();
        }
    }
}
