using System;

namespace WELRODOR.Utils.DateFormatting
{
    public static class DateRangeFormatter
    {
        /// <summary>
        /// dd.MM.yyyy, with " HH:mm" when the time is not midnight, and " - " between start and
        /// end; empty when there is no start.
        /// </summary>
        public static string FormatDateRange(object start, object end)
        {
            DateTime? startDate = CommonHelper.GetDate(start);
            if (!startDate.HasValue)
            {
                return string.Empty;
            }
            DateTime? endDate = CommonHelper.GetDate(end);
            return endDate.HasValue ? Format(startDate.Value) + " - " + Format(endDate.Value) : Format(startDate.Value);
        }

        private static string Format(DateTime date)
        {
            return date.TimeOfDay == TimeSpan.Zero ? date.ToString("dd.MM.yyyy") : date.ToString("dd.MM.yyyy HH:mm");
        }
    }
}
