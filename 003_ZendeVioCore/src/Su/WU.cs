using System.Text.RegularExpressions;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Middlewares;

namespace ZendeVio.Core.Su {
    
    public class WU {
        private static string _LogRoot = null;
        public static string LogRoot => _LogRoot;

        public static void SetLogRoot(string LogRoot) {
            // Callers append file names directly to the root, so it must end with a separator.
            if (!LogRoot.EndsWith("\\") && !LogRoot.EndsWith("/")) {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.LogRootError);
            }
            // Callers may write the root with backslashes; it is kept in this machine's form.
            _LogRoot = Template.ToLocalPath(LogRoot);
        }

        public static void AddLog(string msg, string FileName, string SubPath = "", bool isThrowException = false) {
            // AddLog throws when no root has been set.
            if (_LogRoot == null) {
                Debug.AppendLog("請先指定 Log Root.");
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.LogRootError);
            }
            // An empty SubPath writes directly under the root.
            if (SubPath != "") {
                if (!SubPath.EndsWith("\\") && !SubPath.EndsWith("/")) {
                    // A root that starts with "/" is treated as Unix-style and gets "/"; any other
                    // root gets "\\".
                    if (_LogRoot.StartsWith("/")) {
                        SubPath += "/";
                    } else {
                        SubPath += "\\";
                    }
                }
            }
            // Missing folders are created on every call; existing ones are left as they are.
            Directory.CreateDirectory(_LogRoot + SubPath);
            string FullPath = _LogRoot + SubPath + FileName + ".log";
            try {
                // Each entry starts with a blank line and the current-culture timestamp.
                File.AppendAllText(FullPath, "\r\n\r\n" + DateTime.Now.ToString() + "\r\n" + msg);
            } catch (Exception) {
                if (isThrowException) {
                    throw;
                }
            }
        }

        /// <summary>
        /// File存檔(Log檔)
        /// </summary>
        public static void AppendLog(string FileName, string Info,
            bool IsAddDateTime = true, bool IsCRLF = true, bool IsThrowException = false
            ) {
            try {
                // The file is created if it is missing and written as UTF-8.
                StreamWriter lw = File.AppendText(FileName);
                if (IsAddDateTime) {
                    if (IsCRLF) {
                        lw.WriteLine("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "\r\n" + Info);
                    } else {
                        lw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "\r\n" + Info);
                    }
                } else {
                    if (IsCRLF) {
                        lw.WriteLine("\r\n" + Info);
                    } else {
                        lw.WriteLine(Info);
                    }

                }
                lw.Flush();
                lw.Close();
            } catch (Exception) {
                if (IsThrowException) {
                    throw;
                }
            }
        }

        private static string _DataRoot = null;
        /// <summary>
        /// Folder of the program's data (uploads, logs); set once at start-up. Callers append
        /// paths to it, so it ends with a separator.
        /// </summary>
        public static string DataRoot => _DataRoot;

        public static void SetDataRoot(string DataRoot) {
            if (!DataRoot.EndsWith("\\") && !DataRoot.EndsWith("/")) {
                DataRoot += Path.DirectorySeparatorChar;
            }
            _DataRoot = Template.ToLocalPath(DataRoot);
        }

        /// <summary>
        /// Connection string for contexts built outside dependency injection.
        /// </summary>
        public static string DBConnectionString { get; set; }

        /// <summary>
        /// Sets a cookie on the current response; isExpire deletes it instead.
        /// </summary>
        public static void AddCookie(string name, string value, bool isExpire = false) {
            var context = Velvevio.HttpContext.Current;
            if (context == null) {
                return;
            }
            if (isExpire) {
                context.Response.Cookies.Delete(name, new Microsoft.AspNetCore.Http.CookieOptions { Path = "/" });
            } else {
                context.Response.Cookies.Append(name, value ?? "", new Microsoft.AspNetCore.Http.CookieOptions { Path = "/", HttpOnly = true, IsEssential = true });
            }
        }

        /// <summary>
        /// The cookie's value on the current request, or null when it is not sent.
        /// </summary>
        public static string ReadCookie(string name) {
            return Velvevio.HttpContext.Current?.Request.Cookies[name];
        }

        /// <summary>
        /// Appends msg to today's file of that log name (directory, or LogRoot/name/ when none
        /// is given), and removes that folder's files older than removeFilesBeforeDays days.
        /// </summary>
        public static void AddOneDayLog(string name, string msg, int removeFilesBeforeDays = 3, bool isThrowException = false, string directory = null) {
            try {
                if (string.IsNullOrEmpty(directory)) {
                    if (_LogRoot == null) {
                        return;
                    }
                    directory = _LogRoot + name + Path.DirectorySeparatorChar;
                }
                Directory.CreateDirectory(directory);
                var fileName = Path.Combine(directory, name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                AppendLog(fileName, DateTime.Now.ToString("HH:mm:ss:fff") + ", " + msg, false, false, isThrowException);
                FileUtility.RemoveOldFile(directory, DateTime.Now.AddDays(-removeFilesBeforeDays), isThrowException);
            } catch (Exception) {
                if (isThrowException) {
                    throw;
                }
            }
        }

        public static bool VerifyComplexity(string str) {
            // Requires 6 to 15 characters, with at least one digit and one letter.
            Regex validcode = new Regex("^(?=.*\\d)(?=.*[a-zA-Z]).{6,15}$");
            // Surrounding spaces don't count toward the length, and the lowercasing has no effect
            // because both cases are matched.
            return validcode.IsMatch(str.ToLower().Trim());
        }
    }
}
