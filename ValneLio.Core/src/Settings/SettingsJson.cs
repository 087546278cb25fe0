using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ValneLio.Core.Models;

namespace ValneLio.Core.Settings;

/// <summary>
/// One centralised serialization policy: camelCase names, tolerant reads.
/// Unknown keys are ignored; a known key with an invalid value (wrong type or
/// out-of-range enum) is dropped so its default applies — NOT deserialized with
/// <c>UnmappableMemberHandling.Disallow</c>, which would throw on a non-camelCase
/// unmapped member and lose the valid fields that load alongside it.
/// </summary>
public static class SettingsJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>settings.json property name (camelCase) -> PropertyInfo.</summary>
    private static readonly Dictionary<string, PropertyInfo> Properties =
        typeof(AppSettings)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .ToDictionary(p => JsonNamingPolicy.CamelCase.ConvertName(p.Name), StringComparer.Ordinal);

    public static string Serialize(AppSettings settings)
        => JsonSerializer.Serialize(settings, Options);

    public static AppSettings Deserialize(string json)
    {
        // A literal null, array or scalar root throws JsonException, the same failure type as a
        // syntax error.
        if (JsonNode.Parse(json) is not JsonObject settingsObject)
        {
            throw new JsonException("Settings must be a JSON object.");
        }

        // ToList snapshots the members so removing entries inside the loop does not disturb
        // enumeration.
        foreach (var (name, node) in settingsObject.ToList())
        {
            // Names match ordinally and case-sensitively against camelCase names, so a PascalCase
            // key is dropped and its default applies.
            if (!Properties.TryGetValue(name, out var prop) || !IsValid(node, prop.PropertyType))
            {
                settingsObject.Remove(name);
            }
        }

        return settingsObject.Deserialize<AppSettings>(Options) ?? AppSettings.Defaults;
    }

    /// <summary>Deserializable into the target type (and an enum value in range).</summary>
    private static bool IsValid(JsonNode? node, Type type)
    {
        // A null node can only pass for a nullable target: assigning null to a
        // non-nullable property would slip through as "valid" here and surface
        // later as a nullability warning (or NRE) when the property is set.
        try
        {
            // A JSON null passes only for Nullable<T> value types; a null for a reference-type
            // property such as a string is dropped, even if the property is declared nullable.
            return node.Deserialize(type, Options) is not null ||
                Nullable.GetUnderlyingType(type) is not null;
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or FormatException)
        {
            // Invalid for the target type — treat as unmappable and drop the member.
            return false;
        }
    }
}
