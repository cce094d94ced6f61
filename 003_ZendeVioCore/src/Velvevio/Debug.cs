using System.Text;

namespace Velvevio {
    /// <summary>
    /// Velvevio.Debug is ZendeVio.Core.Su.Debug (same daily log file); it adds the in-memory log
    /// that GetLog returns.
    /// </summary>
    public class Debug : ZendeVio.Core.Su.Debug {
        private static readonly StringBuilder _log = new StringBuilder();

        /// <summary>
        /// Writes msg to the daily log. consoleLog also keeps it for GetLog and writes it to the
        /// console; is_path puts the current request path in front of it. The log has no table of
        /// its own, so isSaveToDB lines go to the daily file like the others.
        /// </summary>
        public static void AppendLog(string msg, bool isAddDateTime = true, string filename = null, bool consoleLog = false, bool is_path = false, bool isSaveToDB = false) {
            if (is_path) {
                msg = HttpContext.Current?.Request.Path.ToString() + " " + msg;
            }
            ZendeVio.Core.Su.Debug.AppendLog(msg, isAddDateTime, filename);
            if (consoleLog) {
                Console.WriteLine(msg);
                lock (_log) {
                    _log.AppendLine(msg);
                }
            }
        }

        /// <summary>
        /// Returns the lines kept by AppendLog(consoleLog: true) since the last call, and clears
        /// them.
        /// </summary>
        public static string GetLog() {
            lock (_log) {
                var s = _log.ToString();
                _log.Clear();
                return s;
            }
        }
    }
}
