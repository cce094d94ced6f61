/*
 * Holds an exception type that carries an HTTP status, an API status code and optional details on
 * invalid payload fields, plus a lookup that turns an API status code into its DisplayAttribute
 * text through EnumHelper.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ZendeVio.Core.Enums;

namespace ZendeVio.Core.Helpers
{
	public class ErrorHelper
	{
		/// <summary>
		/// Details travel in public fields; neither constructor assigns invalidatedPayloadCode.
		/// </summary>
		public class CustomException : Exception
		{
			public HttpStatusCode code;
			public ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum errorCode;
			public Dictionary<string, string>? option;
			public Dictionary<string, List<string>>? invalidatedPayload;
			public Dictionary<string, List<ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum>>? invalidatedPayloadCode;
			public bool isAddStackTrace;
			public string debugInfo;

			public CustomException(
				ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum errorCode,
				 HttpStatusCode code = HttpStatusCode.BadRequest,
				Dictionary<string, string>? option = null,
				Dictionary<string, List<string>>? invalidatedPayload = null,
				string debugInfo = null,
				bool isAddStackTrace = false
				)
			{
				this.code = code;
				this.errorCode = errorCode;
				this.option = option;
				this.invalidatedPayload = invalidatedPayload;
				this.debugInfo = debugInfo;
				this.isAddStackTrace = isAddStackTrace;
			}

			/// <summary>
			/// This overload leaves option and both payload maps null and isAddStackTrace false.
			/// </summary>
			public CustomException(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum errorCode, string debugInfo, HttpStatusCode code = HttpStatusCode.BadRequest)
			{
				this.errorCode = errorCode;
				this.debugInfo = debugInfo;
				this.code = code;
			}

		}
		/// <summary>
		/// Returns an empty string when the code has no DisplayAttribute.
		/// </summary>
		public static string GetErrorMessageByCode(ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum code)
		{
			return EnumHelper<ZendeVio.Core.Enums.ApiStatus.ApiStatusEnum>.GetDisplayValue(code);
		}
	}
}
