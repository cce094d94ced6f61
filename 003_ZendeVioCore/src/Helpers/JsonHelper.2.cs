/*
 * Extension methods that wrap System.Text.Json serialization and deserialization, passing the
 * optional options straight through; null options mean default settings.
 */
using System.Text.Json;

namespace ZendeVio.Core.Helpers;

public static class JsonHelper
{
    public static string ToJson<T>(this T obj, JsonSerializerOptions options = null)
    {
        return JsonSerializer.Serialize(obj, options);
    }

    public static async Task<string> ToJsonAsync<T>(this T obj, JsonSerializerOptions options = null)
    {
        using var stream = new MemoryStream();
        await JsonSerializer.SerializeAsync(stream, obj, options);
        // Rewinding is required; otherwise the reader starts at the end of the stream and returns
        // an empty string.
        stream.Position = 0;
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// With typeof(object) as the target, System.Text.Json returns a JsonElement rather than a
    /// typed object.
    /// </summary>
    public static object Deserialize(this string value, JsonSerializerOptions options = null)
    {
        return JsonSerializer.Deserialize(value, typeof(object), options);
    }

    public static async Task<object> DeserializeAsync(this string value, JsonSerializerOptions options = null)
    {
        using var reader = new StringReader(value);
        // The StringReader only returns the same text, so the parse itself runs synchronously.
        return JsonSerializer.Deserialize(await reader.ReadToEndAsync(), typeof(object), options);
    }

    public static T Deserialize<T>(this string value, JsonSerializerOptions options = null)
    {
        return JsonSerializer.Deserialize<T>(value, options);
    }

    public static async Task<T> DeserializeAsync<T>(this string value, JsonSerializerOptions options = null)
    {
        // A null value becomes empty input, which JsonSerializer rejects with a JsonException.
        return await JsonSerializer.DeserializeAsync<T>(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(value ?? "")), options);
    }
}
