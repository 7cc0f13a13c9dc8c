/*
 * Maps a model's ChatToolField-marked public properties to and from a chat tool's JSON input
 * schema. Both directions enumerate the same attributed properties through GetFields, so the
 * schema keys and the input keys they read are the attribute names. Schema building emits a JSON
 * type for each supported CLR type and throws on anything else. Applying input converts each value
 * with TryConvert and leaves a property untouched when its key is missing or its value has the
 * wrong JSON kind.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalteRex.Common.Actions;

namespace RalteRex.Gui.Actions.AiChat;

/// <summary>
/// Builds a chat-tool input schema from a model's
/// <see cref="ChatToolFieldAttribute"/>-marked properties, and copies values
/// from that same schema shape onto the model.
/// </summary>
internal static class ChatToolFieldMapper
{
    /// <summary>
    /// Builds the <c>inputSchema.properties</c> object for a chat tool — one entry
    /// per <see cref="ChatToolFieldAttribute"/> property on <paramref name="modelType"/>,
    /// keyed by the attribute's name.
    /// </summary>
    public static JsonObject BuildFieldSchemas(Type modelType)
    {
        var properties = new JsonObject();
        foreach (var (property, attribute) in GetFields(modelType))
        {
            // A later field with the same attribute name replaces the earlier entry's schema.
            properties[attribute.Name] = BuildPropertySchema(property, attribute.Description);
        }

        return properties;
    }

    /// <summary>
    /// Copies each <see cref="ChatToolFieldAttribute"/> field on <paramref name="model"/>
    /// that <paramref name="input"/> carries a typed-correct value for onto the model.
    /// Only assigns when the value actually parsed.
    /// </summary>
    public static void ApplyFields(object model, IReadOnlyDictionary<string, JsonElement> input)
    {
        foreach (var (property, attribute) in GetFields(model.GetType()))
        {
            // A missing key or a value of the wrong kind is skipped silently, so the property
            // keeps whatever value it already had.
            if (input.TryGetValue(attribute.Name, out var element) &&
                TryConvert(element, property.PropertyType, out var value))
            {
                property.SetValue(model, value);
            }
        }
    }

    private static IEnumerable<(PropertyInfo Property, ChatToolFieldAttribute Attribute)> GetFields(
        Type modelType)
    {
        // Only public instance properties, including inherited ones, are considered; static and
        // non-public properties are never mapped.
        foreach (var property in modelType.GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<ChatToolFieldAttribute>() is { } attribute)
            {
                yield return (property, attribute);
            }
        }
    }

    private static JsonObject BuildPropertySchema(PropertyInfo property, string description)
    {
        var schema = new JsonObject { ["description"] = description };
        var type = property.PropertyType;

        if (type == typeof(string))
        {
            schema["type"] = "string";
        }
        else if (type == typeof(bool))
        {
            schema["type"] = "boolean";
        }
        else if (type == typeof(int) || type == typeof(TimeSpan))
        {
            // TimeSpan is exposed as an integer count of seconds, matching the conversion in
            // TryConvert.
            schema["type"] = "integer";
        }
        else if (type == typeof(float) || type == typeof(double))
        {
            schema["type"] = "number";
        }
        else if (type == typeof(string[]))
        {
            schema["type"] = "array";
            schema["items"] = new JsonObject { ["type"] = "string" };
        }
        else
        {
            // Failing here surfaces an unsupported attributed property when the schema is built
            // rather than when input arrives.
            throw new NotSupportedException(
                $"[ChatToolField] on {property.DeclaringType?.Name}.{property.Name} has unsupported type {type}.");
        }

        return schema;
    }

    private static bool TryConvert(JsonElement element, Type targetType, out object? value)
    {
        value = null;

        if (targetType == typeof(string))
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            value = element.GetString() ?? string.Empty;
            return true;
        }

        if (targetType == typeof(bool))
        {
            if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }
            value = element.GetBoolean();
            return true;
        }

        if (targetType == typeof(int))
        {
            // TryGetInt32 rejects fractional or out-of-range numbers, e.g. 2.5 or 3000000000, so
            // such values are not applied.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var intValue))
            {
                return false;
            }
            value = intValue;
            return true;
        }

        if (targetType == typeof(TimeSpan))
        {
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var seconds))
            {
                return false;
            }
            // For example, 90 becomes a TimeSpan of 1 minute 30 seconds.
            value = TimeSpan.FromSeconds(seconds);
            return true;
        }

        if (targetType == typeof(float))
        {
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetSingle(out var floatValue))
            {
                return false;
            }
            value = floatValue;
            return true;
        }

        if (targetType == typeof(string[]))
        {
            if (element.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            // Non-string items are dropped rather than failing the whole array, e.g. ["a", 1, "b"]
            // yields ["a", "b"]; an empty array gives an empty array.
            value = element.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString())
                .ToArray();
            return true;
        }

        // Any other target type is reported as not converted, so ApplyFields leaves that property
        // unchanged.
        return false;
    }
}
