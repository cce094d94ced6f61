/*
 * Thin System.Text.Json wrappers, as extension methods, for serializing any value and
 * deserializing strings; each takes optional JsonSerializerOptions that defaults to null, which
 * uses the library defaults.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZendeVio.Core.Helpers
{
	public static class JsonHelper
	{
		public static string ToJson<T>(this T obj, JsonSerializerOptions options = null)
		{
			return System.Text.Json.JsonSerializer.Serialize(obj, options);
		}

		/// <summary>
		/// Serializes into a memory stream, rewinds to position 0 so the reader starts at the
		/// beginning, and reads the text back.
		/// </summary>
		public static async Task<string> ToJsonAsync<T>(this T obj, JsonSerializerOptions options = null)
		{
			using var stream = new MemoryStream();
			await System.Text.Json.JsonSerializer.SerializeAsync(stream, obj, options);
			stream.Position = 0;
			using var reader = new StreamReader(stream);
			return await reader.ReadToEndAsync();
		}
		/// <summary>
		/// With object as the target type the result is a JsonElement, not a typed model.
		/// </summary>
		public static object Deserialize(this string value, JsonSerializerOptions options = null)
		{
			return System.Text.Json.JsonSerializer.Deserialize(value, typeof(object), options);
		}

		/// <summary>
		/// A null string becomes empty text, which the parser rejects with a JsonException.
		/// </summary>
		public static async Task<object> DeserializeAsync(this string value, JsonSerializerOptions options = null)
		{
			using var reader = new StreamReader(new MemoryStream(UTF8Encoding.UTF8.GetBytes(value ?? "")));
			return System.Text.Json.JsonSerializer.Deserialize(await reader.ReadToEndAsync(), typeof(object), options);
		}

		public static T Deserialize<T>(this string value, JsonSerializerOptions options = null)
		{
			return System.Text.Json.JsonSerializer.Deserialize<T>(value, options);
		}

		/// <summary>
		/// Reads from a UTF-8 memory stream of the string; null is treated as empty, so it fails
		/// the same way as empty input.
		/// </summary>
		public static async Task<T> DeserializeAsync<T>(this string value, JsonSerializerOptions options = null)
		{
			return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(new MemoryStream(UTF8Encoding.UTF8.GetBytes(value ?? "")), options);
		}
	}
}
