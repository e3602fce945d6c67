using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol;

/// <summary>The single shared <see cref="JsonSerializerOptions"/> instance for all verb payload/result serialization, so nothing constructs its own serializer options by accident.</summary>
public static class VerbJson
{
    /// <summary>
    /// Web defaults (camelCase, case-insensitive reads), enums as strings, and
    /// null optional fields omitted — a JSON-Schema-typed MCP client turns an
    /// explicit null where the schema expects a string or boolean into an error.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Serializes <paramref name="value"/> to a <see cref="JsonElement"/>.</summary>
    public static JsonElement ToElement<T>(T value) => JsonSerializer.SerializeToElement(value, Options);

    /// <summary>Deserializes a <see cref="JsonElement"/> into an instance of type <typeparamref name="T"/>.</summary>
    public static T? Deserialize<T>(JsonElement element) => element.Deserialize<T>(Options);

    /// <summary>Deserializes a <see cref="JsonElement"/> into an instance of runtime type <paramref name="type"/>.</summary>
    public static object? Deserialize(JsonElement element, Type type) => element.Deserialize(type, Options);
}
