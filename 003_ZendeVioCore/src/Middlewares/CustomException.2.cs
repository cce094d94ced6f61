/*
 * Exception type whose constructor logs the enum name through Debug.AppendLog, except for the four
 * listed names. It then throws a plain Exception whose message is that name, so callers catch an
 * Exception carrying the enum text rather than this type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonSerializer = System.Text.Json.JsonSerializer;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Su;

namespace ZendeVio.Core.Middlewares
{
	public class CustomException<T> : Exception where T : IApiStatus
	{
		public CustomException(Enum error)
		{
			bool verify = new List<string> { "NotAuth", "NotLogin", "TemplateStartPositionError", "TemplateEndPositionError" }.Contains(error.ToString());
			if (!verify)
				Debug.AppendLog("\r\n=========================================================================== \r\nCustomException: \r\n" + error.ToString() + "\r\n===========================================================================\r\n", true);
			throw new Exception(error.ToString());
		}
	}
}
