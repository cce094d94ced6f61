using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// Date helpers working in whole days and whole calendar months.
    /// </summary>
    public class DateHelper
    {
        /// <summary>
        /// Expand compressed date data into the specific dates. Segments are separated by '#'; in each segment the year
        /// follows the last '/', the dates before it are separated by ';' and a range is written with '-'
        /// Note: The year must be filled in, and ranges across years are not available
        /// </summary>
        /// <param name="sourceDates">Raw data</param>
        /// <returns></returns>
        public static List<DateTime> Decompress(string sourceDates)
        {
            // For example, "1/5;2/10-2/12/YYYY" gives January 5 plus February 10, 11 and 12 of
            // that year.
            List<DateTime> ltDate = new List<DateTime>();

            foreach (var cust in sourceDates.Split('#'))
            {
                // The year is the text after the last '/'. A segment without any '/' throws on the
                // Substring below.
                var year = cust.Substring(cust.LastIndexOf("/") + 1);
                try
                {
                    // A year outside 2000 to 2100 makes the whole result null, not just this
                    // segment.
                    if (year.ToInt32() < 2000 || year.ToInt32() > 2100)
                    { return null; }
                }
                catch (Exception) { }
                foreach (var month in cust.Substring(0, cust.LastIndexOf("/")).Split(';'))
                {
                    if (month.Contains("-"))
                    {
                        var ltTemp = month.Split('-');
                        // More than one '-' makes the whole result null. So does an invalid date,
                        // or an end that is not after its start.
                        if (ltTemp.Length > 2) { return null; }
                        try
                        {
                            var dateFrom = year + "/" + ltTemp[0];
                            if (!dateFrom.IsDate()) { return null; }
                            var dateTo = year + "/" + ltTemp[1];
                            if (!dateTo.IsDate()) { return null; }
                            if (dateTo.ToDate() <= dateFrom.ToDate()) { return null; }

                            // Both ends are included, so 2/10-2/12 adds three days.
                            for (int i = 0; i <= DateHelper.DateDiffDAYS(dateFrom.ToDate().Value, dateTo.ToDate().Value); i++)
                            {
                                ltDate.Add(dateFrom.ToDate().Value.AddDays(i));
                            }
                        }
                        catch (Exception) { throw; }
                    }
                    else
                    {
                        var date = year + "/" + month;
                        if (!date.IsDate()) { return null; }
                        ltDate.Add(date.ToDate().Value);
                    }
                }

            }

            // The dates are sorted ascending, and duplicates from overlapping items are kept.
            if (ltDate.Count > 0) { ltDate = ltDate.OrderBy(x => x).ToList(); }

            return ltDate;
        }
        /// <summary>
        /// Compare time difference in days
        /// </summary>
        /// <param name="sDate">Start time</param>
        /// <param name="eDate">End time</param>
        /// <returns></returns>
        public static int DateDiffDAYS(DateTime sDate, DateTime eDate)
        {
            // Counts whole days only, truncated toward zero, so 1 day 23 hours gives 1.
            TimeSpan t = new TimeSpan(eDate.Ticks - sDate.Ticks);
            return t.Days;
        }
        /// <summary>
        /// Compare the month difference
        /// </summary>
        /// <param name="startDate">Start time</param>
        /// <param name="endDate">End time</param>
        /// <returns></returns>
        public static int MonthDiff(DateTime startDate, DateTime endDate)
        {
            // Counts calendar months only and ignores the days: January 31 to February 1 gives 1.
            int yearDiff = endDate.Year - startDate.Year;
            int monthDiff = endDate.Month - startDate.Month;

            return yearDiff * 12 + monthDiff;
        }
    }
}
