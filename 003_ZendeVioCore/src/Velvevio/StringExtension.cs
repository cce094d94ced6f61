using System.Text.RegularExpressions;

namespace Velvevio {
    public static class StringExtension {
        /// <summary>
        /// Taiwan mobile number: 09 and eight more digits (e.g. 0912345678).
        /// </summary>
        public static bool IsMobile(this string str) {
            return str != null && Regex.IsMatch(str.Trim(), @"^09\d{8}$");
        }

        /// <summary>
        /// Writes the text to the debug log.
        /// </summary>
        public static void AppendLog(this string msg) {
            Debug.AppendLog(msg);
        }
    }
}
