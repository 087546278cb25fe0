using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Settings;

/// <summary>The acceptance record for the current terms/privacy documents.
///
/// The record is a file of its own rather than a settings key. It stays on this computer,
/// and a lost file only means the next explicit action asks once more.
///
/// Accept writes the record, and IsCurrent is what every explicit-action gate reads. So
/// "no record" and "an unreadable record" both mean "ask", which is the fail-closed
/// direction for a consent gate.</summary>
public sealed class LegalAcceptance
{
    /// <summary>
    /// The stored version is compared to this string exactly. Changing it makes every existing
    /// record not current, so the next explicit action asks again.
    /// </summary>
    public const string CurrentVersion = "2026-10-18";

    public LegalAcceptance(string filePath)
    {
        _filePath = filePath;
        Sleep = Thread.Sleep;
    }

    internal Action<TimeSpan> Sleep { get; init; }

    public bool IsCurrent
    {
        get
        {
            try
            {
                string? json = DataFile.ReadWithRetry(_filePath, Sleep);
                // Anything other than a JSON object whose "version" is a string equal to
                // CurrentVersion reads as false. That includes a literal null, an array, or a
                // numeric version.
                return json is not null
                    && JsonNode.Parse(json) is JsonObject root
                    && root["version"] is JsonValue version
                    && version.TryGetValue<string>(out string? value)
                    && value == CurrentVersion;
            }
            catch (Exception e) when (e is JsonException || DataFile.IsReadFailure(e))
            {
                // An unreadable record reads as not accepted.
                return false;
            }
        }
    }

    public void Accept(IClock clock)
    {
        // Unlike the other stores, a failed write here is not caught and reaches the caller.
        var record = new JsonObject
        {
            ["version"] = CurrentVersion,
            ["acceptedAt"] = clock.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        // The write goes through a temporary file that replaces the target, so a reader sees
        // either the previous record or the new one.
        DataFile.WriteAtomically(_filePath, record.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The published documents the Terms view links to.</summary>
    public static readonly Uri TermsUrl = new("https://legal-docs.example/terms");
    public static readonly Uri PrivacyUrl = new("https://legal-docs.example/privacy");

    private readonly string _filePath;
}
