using System.Globalization;

namespace Velvevio {
    public static class TextFns {
        /// <summary>
        /// True when the text parses as a number (invariant or current culture).
        /// </summary>
        public static bool IsNumeric(string str) {
            return !string.IsNullOrWhiteSpace(str)
                && (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
                    || double.TryParse(str, NumberStyles.Any, CultureInfo.CurrentCulture, out _));
        }
    }
}
