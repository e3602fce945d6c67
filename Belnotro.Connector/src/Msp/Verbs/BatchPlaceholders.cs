using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnotro.Protocol;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// The <c>$ref:N</c> placeholders of a batch: a string value <c>"$ref:N"</c> anywhere in a call's
/// payload stands for the uid that the batch's call with placeholder N minted (or, for a moved row,
/// its new uid). Substitute writes the known ones in as numbers; HasUnresolved tells whether any
/// is left.
/// </summary>
internal static class BatchPlaceholders
{
    private const string Prefix = "$ref:";

    /// <summary>The payload with every <c>$ref:N</c> whose N is in <paramref name="minted"/>
    /// replaced by that uid; the payload itself when it holds none.</summary>
    public static JsonElement? Substitute(JsonElement? payload, Dictionary<int, int> minted)
    {
        if (payload is not { } element || minted.Count == 0 || !HasRefs(element)) return payload;
        var node = JsonNode.Parse(element.GetRawText());
        // A bare "$ref:N" payload is itself the value.
        if (Resolved(node, minted) is { } whole) node = whole;
        else Rewrite(node, minted);
        return JsonSerializer.SerializeToElement(node, VerbJson.Options);
    }

    /// <summary>True when the payload still holds a <c>$ref:N</c> with no uid minted for it.</summary>
    public static bool HasUnresolved(JsonElement? payload, Dictionary<int, int> minted)
    {
        if (payload is not { } element) return false;
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return TryParse(element.GetString(), out var n) && !minted.ContainsKey(n);
            case JsonValueKind.Object:
                foreach (var p in element.EnumerateObject())
                    if (HasUnresolved(p.Value, minted)) return true;
                return false;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    if (HasUnresolved(item, minted)) return true;
                return false;
            default:
                return false;
        }
    }

    private static bool HasRefs(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => TryParse(element.GetString(), out _),
        JsonValueKind.Object => element.EnumerateObject().Any(p => HasRefs(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(HasRefs),
        _ => false,
    };

    /// <summary>Replaces the resolvable refs under <paramref name="node"/> in place.</summary>
    private static void Rewrite(JsonNode? node, Dictionary<int, int> minted)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    if (Resolved(obj[key], minted) is { } uid) obj[key] = uid;
                    else Rewrite(obj[key], minted);
                }
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    if (Resolved(array[i], minted) is { } uid) array[i] = uid;
                    else Rewrite(array[i], minted);
                }
                break;
        }
    }

    /// <summary>The uid a <c>$ref:N</c> string value resolves to, else null.</summary>
    private static JsonNode? Resolved(JsonNode? node, Dictionary<int, int> minted)
        => node is JsonValue value && value.TryGetValue<string>(out var text)
           && TryParse(text, out var n) && minted.TryGetValue(n, out var uid)
            ? JsonValue.Create(uid)
            : null;

    private static bool TryParse(string? text, out int placeholder)
    {
        placeholder = 0;
        return text is not null
            && text.StartsWith(Prefix, StringComparison.Ordinal)
            && int.TryParse(text.Substring(Prefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out placeholder);
    }
}
