/*
 * Formats a date as its eight-digit year-month-day text, with an optional suffix appended.
 */
namespace ZendeVio.Core.Su {
    public static class DateTimeExtension {
        /// <summary>yyyyMMdd 格式</summary>
        public static string Ymd(this DateTime dt, string postfix = "") {
            return dt.ToString("yyyyMMdd") + postfix;
        }
    }
}
