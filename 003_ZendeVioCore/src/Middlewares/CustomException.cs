/*
 * Exception type whose constructors never return normally: each logs the error and throws a plain
 * Exception, so callers catch Exception, not CustomException<T>, and the message is the enum name,
 * plus '|' and the detail in the two-argument form.
 */
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Su;
using System;
using System.Collections.Generic;
using static ZendeVio.Core.Enums.ApiStatus;

namespace ZendeVio.Core.Middlewares
{
    public class CustomException<T> : Exception where T : IApiStatus
    {
        public CustomException(Enum error)
        {
            // Errors with these names are thrown without the log block.
            var exclude = new List<string>() { "NotAuth", "NotLogin" , "TemplateStartPositionError", "TemplateEndPositionError"} ;
            
            if (!exclude.Contains(error.ToString()))
            {
                Debug.AppendLog("\r\n" +
                    "=========================================================================== \r\n" +
                    "CustomException: \r\n" +
                    $"{error.ToString()}\r\n" +
                    "===========================================================================\r\n");
            }
            throw new Exception(error.ToString());
        }

        public CustomException(Enum error, string detail)
        {
            Debug.AppendLog("\r\n" +
                "=========================================================================== \r\n" +
                "CustomException: \r\n" +
                $"{error.ToString()} | {detail}\r\n" +
                "===========================================================================\r\n");
            // The '|' lets ApiResponseMiddleware split name and detail apart; this overload logs
            // every error.
            throw new Exception(error.ToString() + "|" + detail);
        }
    }
}
