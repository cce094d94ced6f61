using ZendeVio.Core.Enums;
using System;
using System.Collections.Generic;
using System.Net;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// Error message
    /// </summary>
    public class ErrorHelper
    {
        /// <summary>
        /// Carries an HTTP status, an internal code, a message for the caller, and optional
        /// per-field validation messages.
        /// </summary>
        public class CustomException : Exception
        {
            /// <summary>
            /// Http status code
            /// </summary>
            public HttpStatusCode code;
            /// <summary>
            /// Internal error code
            /// </summary>
            public ApiStatus.ApiStatusEnum errorCode = new ApiStatus.ApiStatusEnum();
            /// <summary>
            /// Processing error message to the caller
            /// </summary>
            public Dictionary<string, string> option;
            /// <summary>
            /// Invalid payload fields and their messages
            /// </summary>
            public Dictionary<string, List<string>> invalidatedPayload;
            /// <summary>
            /// Invalid payload fields and their error codes
            /// </summary>
            public Dictionary<string, List<ApiStatus.ApiStatusEnum>> invalidatedPayloadCode;
            /// <summary>
            /// Whether to record the debug information print module
            /// </summary>
            public bool isAddStackTrace = new bool();
            /// <summary>
            /// Debug information that is not shown to the caller
            /// </summary>
            public string debugInfo;

            /// <summary>
            /// Custom error message
            /// </summary>
            /// <param name="errorCode">Internal error for reference </param>
            /// <param name="code">Http status code</param>
            /// <param name="option">Processing error message to the caller</param>
            /// <param name="debugInfo">Debug information that is not shown to the caller</param>
            /// <param name="isAddStackTrace">Whether to record the debug information print module</param>
            public CustomException(ApiStatus.ApiStatusEnum errorCode, HttpStatusCode code = HttpStatusCode.BadRequest, Dictionary<string, string> option = null, Dictionary<string, List<string>> invalidatedPayload = null, string debugInfo = null, bool isAddStackTrace = false)
            {
                // code defaults to 400. option, invalidatedPayload and debugInfo stay null when
                // they are not given, so readers must check them before use.
                this.code = code;
                this.errorCode = errorCode;
                this.option = option;
                this.invalidatedPayload = invalidatedPayload;
                this.debugInfo = debugInfo;
                this.isAddStackTrace = isAddStackTrace;
            }
            /// <summary>
            /// Custom error message
            /// </summary>
            /// <param name="errorCode">Internal error for reference </param>
            /// <param name="debugInfo">Debug information that is not shown to the caller</param>
            /// <param name="code">Http status code</param>
            public CustomException(ApiStatus.ApiStatusEnum errorCode, string debugInfo, HttpStatusCode code = HttpStatusCode.BadRequest)
            {
                this.errorCode = errorCode;
                this.debugInfo = debugInfo;
                this.code = code;
            }
        }
        /// <summary>
        /// Returns the DisplayAttribute text of the code. It is empty when the member has no
        /// attribute or the value is not a named member.
        /// </summary>
        public static string GetErrorMessageByCode(ApiStatus.ApiStatusEnum code)
        {
            return EnumHelper<ApiStatus.ApiStatusEnum>.GetDisplayValue(code);
        }
    }
}
