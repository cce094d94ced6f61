/*
 * Middleware that runs the rest of the pipeline, then reads whatever was written to the response
 * body, wraps that text in a BaseApiResponse and writes the wrapper as JSON with the injected
 * serializer options. If an exception escapes, it logs the stack trace, sets status 400 and writes
 * a failure BaseApiResponse built from the IApiStatus check of the exception message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using ZendeVio.Core.Models;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;

namespace ZendeVio.Core.Middlewares
{
	public class ApiResponseMiddleware
	{
		//建立委派物件以請求下個處理程序
		private readonly Microsoft.AspNetCore.Http.RequestDelegate _next;
		private Microsoft.Extensions.Logging.ILogger _logger;
		private IApiStatus _apiStatus;

		private JsonSerializerOptions _jsonSerializerOptions;

		public ApiResponseMiddleware(
			RequestDelegate next,
			ILogger<ApiResponseMiddleware> logger,
			IApiStatus apiStatus,
			JsonSerializerOptions jsonSerializerOptions)
		{
			_jsonSerializerOptions = jsonSerializerOptions;


			_next = next;
			_logger = logger;
			_apiStatus = apiStatus;
		}

		public async Task InvokeAsync(HttpContext context)
		{
			try
			{
				await _next.Invoke(context);

				//取得Response body中的字串並反序列化為Object類型
				if (context.Response.Body.CanRead)
				{
					BaseApiResponse obj;
					// leaveOpen is true, so disposing the reader leaves the response stream open
					// for the write that follows.
					using (var reader = new StreamReader(context.Response.Body, System.Text.Encoding.UTF8, true, 1024, true))
					{
						if (context.Response.Body.CanSeek) context.Response.Body.Seek(0, SeekOrigin.Begin);
						var body = await reader.ReadToEndAsync();
						// The rewind lets the reader see the whole body, and truncating to zero
						// afterwards makes the wrapper replace the original text rather than
						// follow it.
						if (context.Response.Body.CanSeek) context.Response.Body.SetLength(0);

						obj = new BaseApiResponse(body);
					}
					await context.Response.WriteAsync(await JsonHelper.ToJsonAsync(obj, _jsonSerializerOptions));
				}
			}
			catch (Exception ex)
			{
				//取得Response body中的字串並反序列化為Object類型
				if (context.Response.Body.CanRead)
				{
					using var reader = new StreamReader(context.Response.Body, System.Text.Encoding.UTF8, true, 1024, true);
					var body = await reader.ReadToEndAsync();
					var obj = new BaseApiResponse(body);

					string info = ex.StackTrace == null ? string.Empty : "StackTrace: " + ex.StackTrace;
					_logger.LogInformation(info, obj);

				}

				// Setting the status throws if the response has already started.
				context.Response.StatusCode = 400;


				// The exception message goes through _apiStatus.Check, and the result becomes the
				// failure response's detail.
				var obj2 = new BaseApiResponse(_apiStatus, false, _apiStatus.Check(ex.Message));
				await context.Response.WriteAsync(await JsonHelper.ToJsonAsync(obj2, _jsonSerializerOptions));
			}
		}
	}
}
