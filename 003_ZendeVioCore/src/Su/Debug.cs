/*
 * Appends time-stamped messages, each prefixed with two dashes, to a per-day log file under
 * WU.LogRoot, creating that folder as needed.
 */
namespace ZendeVio.Core.Su;

public class Debug {
    public static bool IsDebug { get; set; }

    public static void WriteLine(string msg) {
        if (IsDebug) {
        }
    }

  
    public static string LogFilename {
        get {
            if (WU.LogRoot is string s) {
                Directory.CreateDirectory(s);
                // SetLogRoot requires LogRoot to end with a separator, so the day's file name is
                // appended directly.
                return s + $"{DateTime.Now:yyyyMMdd}.log";
            }
            return "";
        }
    }

    public static void AppendLog(string msg, bool isAddDateTime = true, string filename = null) {
        if (filename == null || filename.Length == 0) {
            filename = LogFilename;
        }

        if (isAddDateTime) {
            msg = DateTime.Now.ToString("HH:mm:ss:fff") + ", " + msg;
        }

        //增加--做區隔
        WU.AppendLog(filename, "--" + msg, false, false, false);

        WriteLine(msg);
    }

}
