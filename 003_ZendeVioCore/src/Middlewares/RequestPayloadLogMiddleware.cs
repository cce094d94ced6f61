using ZendeVio.Core.Su;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZendeVio.Core.Middlewares
{
    /// <summary>
    /// Writes the body of each /api request to a per-site daily log file, with password fields
    /// masked, and then passes the request on.
    /// </summary>
    public class RequestPayloadLogMiddleware
    {
        /// <summary>
        /// Logged body text is cut after 64 * 1024 = 65,536 characters.
        /// </summary>
        private const int MaxBodyChars = 64 * 1024;
        /// <summary>
        /// Log files older than this many days are removed from the RequestPayload folder on each
        /// write.
        /// </summary>
        private const int RetainDays = 30;

        private readonly RequestDelegate _next;
        private readonly string _siteName;

        public RequestPayloadLogMiddleware(RequestDelegate next, string siteName)
        {
            _next = next;
            _siteName = siteName;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // StartsWithSegments matches "/api" and "/api/..." but not "/apix".
            if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await WriteLogAsync(context);
                }
                catch (Exception)
                {
                    // The logging point must never break the request
                    // Reset the position just in case it has already consumed a part of the body
                    if (context.Request.Body.CanSeek) { context.Request.Body.Position = 0; }
                }
            }
            // This runs whether or not logging succeeded.
            await _next(context);
        }

        // It must be lock that is process-level, because the same source may have multiple logs
        // running at the same time
        private static readonly object _fileLock = new object();

        // Mask the secret in the body first and then write to the log, so that plaintext
        // secrets never end up in the logs
        private static readonly Regex _jsonSecret = new Regex(
            @"(""[^""]*(?:password|pwd)[^""]*""\s*:\s*)""(?:[^""\\]|\\.)*""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Masks form fields whose key contains password or pwd, so "user=a&amp;newPwd=x" becomes
        /// "user=a&amp;newPwd=***".
        /// </summary>
        private static readonly Regex _formSecret = new Regex(
            @"((?:^|&)[^=&]*(?:password|pwd)[^=&]*=)[^&]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private async Task WriteLogAsync(HttpContext context)
        {
            var root = WU.LogRoot; // Shared log root; no root means no logging
            if (root == null) { return; }

            var request = context.Request;
            var body = await ReadBodyAsync(request);

            // GET / HEAD requests without payload are not logged
            if (body == null && (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)))
            {
                return;
            }

            var sb = new StringBuilder();
            sb.Append(request.Method).Append(' ').Append(request.Path).Append(request.QueryString)
              .Append(" | IP: ").Append(context.Connection.RemoteIpAddress)
              .Append(" | TraceId: ").Append(context.TraceIdentifier);
            if (!string.IsNullOrEmpty(request.ContentType))
            {
                sb.Append(" | ContentType: ").Append(request.ContentType);
            }
            if (body != null) { sb.Append("\r\n").Append(body); }

            // Own subdirectory, one file per site and day
            var dir = root + "RequestPayload" + Path.DirectorySeparatorChar;
            // Local time decides which day's file receives the entry.
            var fileName = dir + _siteName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log";

            // Multiple concurrent requests concurrently perform three actions: create directory -
            // append - clean up and delete (all concurrent threads are within the process)
            lock (_fileLock)
            {
                Directory.CreateDirectory(dir);
                WU.AppendLog(fileName, sb.ToString());
                // Cleanup happens under the same lock as the append, so no other request in this
                // process writes to the folder while old files are removed.
                FileUtility.RemoveOldFile(dir, DateTime.Now.AddDays(-RetainDays), false);
            }
        }

        private static async Task<string> ReadBodyAsync(HttpRequest request)
        {
            // A known zero length means no body. An unknown length without Transfer-Encoding also
            // means no body, while chunked bodies carry no Content-Length.
            if (request.ContentLength == 0) { return null; }
            if (request.ContentLength == null && !request.Headers.ContainsKey("Transfer-Encoding"))
            {
                return null; // No body
            }

            // multipart The file content must not be read - large volume,binary and privacy can't write
            // the log,writing it back after reading may break uploads
            if (request.HasFormContentType && request.ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                // Only the declared size is logged, or "?" when the body is chunked.
                return "[multipart，" + (request.ContentLength?.ToString() ?? "?") + " bytes，內容不記錄]";
            }

            // Fully buffer so that it can be replayed downstream
            var buffered = new MemoryStream();
            // Copying consumes the original stream. It must therefore be replaced by the buffer,
            // rewound to 0, or downstream readers would see an empty body.
            await request.Body.CopyToAsync(buffered);
            buffered.Position = 0;
            request.Body = buffered; // Give it back for downstream deserialization
            // The buffer stays alive until the response ends and is disposed with it.
            request.HttpContext.Response.RegisterForDispose(buffered);

            // GetBuffer can be longer than the data, so only Length bytes are decoded.
            var body = Encoding.UTF8.GetString(buffered.GetBuffer(), 0, (int)buffered.Length);

            // Mask key fields
            // Cover password,resetPassword,originalPassword, password/pwd key names
            body = _jsonSecret.Replace(body, "$1\"***\"");
            // Form masking applies only to form content types, while JSON masking runs on every
            // body.
            if (request.HasFormContentType)
            {
                body = _formSecret.Replace(body, "$1***");
            }

            if (body.Length > MaxBodyChars)
            {
                body = body.Substring(0, MaxBodyChars) + "...[截斷，原長度 " + body.Length + " 字元]";
            }
            return body;
        }
    }
}
