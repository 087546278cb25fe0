/*
 * Converts the settings enums declared in this namespace to and from their stored string
 * spellings. Each member's spelling is its name with a lower-case first letter, unless Overrides
 * gives one. MapFor builds both directions for an enum type on first use and caches them.
 * ToPersisted and FromPersisted both reject any type outside this namespace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValneLio.Core.Models;

/// <summary>
/// Persisted spellings of the settings enums: the member name with a lower-case
/// first letter, except for the spellings listed in Overrides.
/// </summary>
public static class PersistedValues
{
    /// <summary>An enum declared in this namespace.</summary>
    internal static bool IsPersistedEnum(System.Type t) =>
        t.IsEnum && t.Namespace == typeof(PersistedValues).Namespace;

    // keyed by type + member name
    private static readonly Dictionary<(Type Type, string Name), string> Overrides =
        new()
        {
            [(typeof(OverlayBackgroundStyle), nameof(OverlayBackgroundStyle.Paper))] = "light",
            [(typeof(OutputTarget), nameof(OutputTarget.IPhone))] = "iphone",
            [(typeof(LeetCodeAnswerStatus), nameof(LeetCodeAnswerStatus.MemoryValidated))] = "memory_validated",
            [(typeof(LeetCodeAnswerStatus), nameof(LeetCodeAnswerStatus.LiveUnvalidated))] = "live_unvalidated",
            [(typeof(Preset), nameof(Preset.Leetcode))] = "leetcode",
            [(typeof(ResultKind), nameof(ResultKind.Leetcode))] = "leetcode",
        };

    /// <summary>
    /// Lookups may run at the same time; under contention GetOrAdd can run the factory more than
    /// once, but only one map is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, (Dictionary<object, string> ToNames, Dictionary<string, object> ToValues)> Maps = new();

    private static (Dictionary<object, string> ToNames, Dictionary<string, object> ToValues) MapFor(Type type) =>
        Maps.GetOrAdd(type, t =>
        {
            var toNames = new Dictionary<object, string>();
            // Ordinal comparison makes lookups exact and case-sensitive.
            var toValues = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var name in Enum.GetNames(t))
            {
                // If two names share a value, the later name's spelling wins in toNames while both
                // spellings still parse.
                var value = Enum.Parse(t, name);
                var persisted =
                    Overrides.TryGetValue((t, name), out var spelled) ? spelled
                    : char.ToLowerInvariant(name[0]) + name[1..]; // "McAnswer" -> "mcAnswer"
                toNames[value] = persisted;
                toValues[persisted] = value;
            }
            return (toNames, toValues);
        });

    /// <summary>Persisted spelling of a member.</summary>
    public static string ToPersisted<T>(T value)
    {
        var type = value!.GetType();
        if (!IsPersistedEnum(type)) throw new ArgumentException(type.Name + " is not a persisted enum.", nameof(value));
        // A value that is not a declared member, such as a cast number, is not in the map and the
        // indexer throws KeyNotFoundException.
        return MapFor(type).ToNames[value];
    }

    /// <summary>
    /// Exact inverse of <see cref="ToPersisted{T}"/>; an unknown spelling throws.
    /// </summary>
    public static T FromPersisted<T>(string? raw) where T : struct, Enum
    {
        var t = typeof(T);
        if (!IsPersistedEnum(t)) throw new ArgumentException(t.Name + " is not a persisted enum.");
        // A null spelling and an unknown one both end in the FormatException; "McAnswer" fails
        // because only "mcAnswer" is stored.
        if (raw is not null && MapFor(t).ToValues.TryGetValue(raw, out var value)) return (T)value;
        throw new FormatException("Unknown " + t.Name + " value.");
    }
}
