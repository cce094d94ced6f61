/*
 * Extension methods that wrap System.Text.Json to turn objects into JSON text and JSON text back
 * into objects. Each passes its optional options straight to the serializer, where null means the
 * serializer's defaults.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZendeVio.Core.Helpers
{
    public static class JsonHelper
    {
        /// <summary>
        /// 轉成Json字串
        /// </summary>
        public static string ToJson<T>(this T obj, JsonSerializerOptions options = null)
        {
            return JsonSerializer.Serialize(obj, options);
        }
        /// <summary>
        /// 轉成Json字串
        /// </summary>
        public static async Task<string> ToJsonAsync<T>(this T obj, JsonSerializerOptions options = null)
        {
            // Serializes into an in-memory buffer as UTF-8, then reads it back as a string. The
            // StreamReader's default UTF-8 decoding matches the serializer's output.
            using (var stream = new MemoryStream())
            {
                await JsonSerializer.SerializeAsync(stream, obj, options);
                // Rewinds after writing; without this the reader would start at the end and return
                // an empty string.
                stream.Position = 0;
                using (var reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync();
                }
            }
        }

        /// <summary>
        /// Json字串轉 對應物件
        /// </summary>
        /// <param name="value">Json字串</param>
        /// <param name="options">JsonSerializerOptions 可以不傳入</param>
        public static object Deserialize(this string value, JsonSerializerOptions options = null)
        {
            // Targeting object makes the serializer return a JsonElement rather than a typed
            // object.
            return JsonSerializer.Deserialize(value, typeof(object), options);
        }

        /// <summary>
        /// Json字串轉 對應物件
        /// </summary>
        /// <param name="value">Json字串</param>
        /// <param name="options">JsonSerializerOptions 可以不傳入</param>
        public static async Task<object> DeserializeAsync(this string value, JsonSerializerOptions options = null)
        {
            using var reader = new StringReader(value);
            // The StringReader only supplies something to await. The parse itself is synchronous
            // and gives the same result as Deserialize.
            return JsonSerializer.Deserialize(await reader.ReadToEndAsync(), typeof(object), options);
        }

        /// <summary>
        /// Json字串轉 對應物件
        /// </summary>
        /// <typeparam name="T">物件類型</typeparam>
        /// <param name="value">Json字串</param>
        /// <param name="options">JsonSerializerOptions 可以不傳入</param>
        /// <returns></returns>
        public static T Deserialize<T>(this string value, JsonSerializerOptions options = null)
        {
            return JsonSerializer.Deserialize<T>(value, options);
        }

        /// <summary>
        /// Json字串轉 對應物件
        /// </summary>
        /// <typeparam name="T">物件類型</typeparam>
        /// <param name="value">Json字串</param>
        /// <param name="options">JsonSerializerOptions 可以不傳入</param>
        public static async Task<T> DeserializeAsync<T>(this string value, JsonSerializerOptions options = null)
        {
            // A null value is replaced with an empty string and encoded to UTF-8 bytes, so the
            // stream-based async deserializer can read it.
            return await JsonSerializer.DeserializeAsync<T>(new MemoryStream(Encoding.UTF8.GetBytes(value ?? "")), options);
        }
    }
}
