/*
 * Wraps each pipeline response in a BaseApiResponse serialized with the injected JSON options. On
 * success it reads back what downstream wrote, clears it and writes the wrapped form; when
 * downstream throws, it logs the stack trace, sets status 400 and builds an error response from
 * the exception message, whose "code|detail" form matches what CustomException<T> throws.
 */
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZendeVio.Core.Middlewares
{
    public class ApiResponseMiddleware
    {
        private JsonSerializerOptions _jsonSerializerOptions;
        private readonly RequestDelegate _next;
        private ILogger _logger;
        private IApiStatus _apiStatus;

        public ApiResponseMiddleware(RequestDelegate next, ILogger<ApiResponseMiddleware> logger, IApiStatus apiStatus
            , JsonSerializerOptions jsonSerializerOptions)
        {
            _jsonSerializerOptions = jsonSerializerOptions;
            _next = next;
            _logger = logger;
            _apiStatus = apiStatus;
        }

        /// <summary>
        /// Middleware to set up unified error handling
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                // Downstream runs first; everything below works on the body it has already
                // written.
                await _next(context);
                // Only a readable response stream is wrapped; otherwise the response passes
                // through unchanged.
                if (context.Response.Body.CanRead) // Determine whether the response stream is readable
                {
                    ///Payload that has not yet been modified
                    BaseApiResponse apiResponse;
                    // Rewinds so reading starts at the first byte written, not at the end.
                    if (context.Response.Body.CanSeek) { context.Response.Body.Position = 0; }
                    // The final true keeps the body stream open after the reader is disposed,
                    // since it is written again below.
                    using (var reader = new System.IO.StreamReader(context.Response.Body, System.Text.Encoding.UTF8, true, 1024, true))
                    {
                        apiResponse = new BaseApiResponse(await reader.ReadToEndAsync());
                    }
                    // Empties the stream so the wrapped JSON replaces the original text instead of
                    // following it.
                    if (context.Response.Body.CanSeek) { context.Response.Body.SetLength(0); }
                    ///After modification
                    await context.Response.WriteAsync(await apiResponse.ToJsonAsync(_jsonSerializerOptions));
                }
            }
            catch (Exception Error)
            {
                if (context.Response.Body.CanRead) // Determine whether the response stream is readable
                {
                    ///Payload that has not yet been modified
                    BaseApiResponse originalResponse;
                    if (context.Response.Body.CanSeek) { context.Response.Body.Position = 0; }
                    using (var reader = new System.IO.StreamReader(context.Response.Body, System.Text.Encoding.UTF8, true, 1024, true))
                    {
                        originalResponse = new BaseApiResponse(await reader.ReadToEndAsync());
                    }
                    _logger.LogInformation((Error.StackTrace != null ? $"StackTrace: {Error.StackTrace}" : string.Empty), originalResponse);
                }
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                /// <summary>
                /// A specific exception that can be determined at the currently defined level
                /// </summary>
                var Message = Error.Message ?? string.Empty;
                /// Optional second level information
                string Detail = null;
                // Splits at the first '|' only when it is not the first character: "TypeError|bad
                // id" gives Message "TypeError" and Detail "bad id", while "|x" or a message
                // without '|' stays whole.
                var idx = Message.IndexOf('|');
                if (idx > 0)
                {
                    /// Payload with additional message
                    Detail = Message.Substring(idx + 1);
                    Message = Message.Substring(0, idx);
                }
                // Only the code part goes to _apiStatus.Check; its result, with a false flag,
                // builds the error response.
                var apiResponse = new BaseApiResponse(_apiStatus, false, _apiStatus.Check(Message));
                /// Optional second level information
                if (Detail != null) { apiResponse.Detail = Detail; }

                /// Modified payload
                await context.Response.WriteAsync(await apiResponse.ToJsonAsync(_jsonSerializerOptions));
            }
        }
    }
}
