using System.Globalization;
using System.Text;
using ValneLio.Core.Companion;

namespace ValneLio.Core.CompanionService;

/// <summary>
/// Builds the encoded payloads this device writes to the phone.
/// </summary>
public static class CompanionWire
{
    /// <summary>
    /// Encodes one payload to its wire form through <see cref="CompanionJson.EncodeToString"/>.
    /// </summary>
    public static string Encode(ICompanionJsonEncodable payload)
    {
        return CompanionJson.EncodeToString(payload.ToJsonValue());
    }

    /// <summary>
    /// Encodes a payload built field by field with a <see cref="CompanionJsonObjectBuilder"/>.
    /// </summary>
    public static string Encode(CompanionJsonObjectBuilder builder)
    {
        return CompanionJson.EncodeToString(builder.Build());
    }

    /// <summary>
    /// The capture-started relay body: <c>trigger_id</c>, <c>preset</c>, and <c>local_link</c>,
    /// which reports whether this capture is also running over the local link.
    /// </summary>
    public static string CaptureStartedRelayBody(string triggerId, string preset, bool localLink)
    {
        return Encode(new CompanionJsonObjectBuilder()
            .Add("trigger_id", triggerId)
            .Add("preset", preset)
            .Add("local_link", localLink));
    }

    public static string CaptureStarted(
        string triggerId,
        string preset,
        string computerName,
        DateTimeOffset startedAt)
    {
        return Encode(new CompanionCaptureStarted(TriggerId(triggerId), preset, computerName, startedAt));
    }

    public static string CaptureFailed(string triggerId, string code, string message)
    {
        return Encode(new CompanionCaptureFailed(TriggerId(triggerId), code, message));
    }

    /// <exception cref="ArgumentException">Not a canonical trigger id.</exception>
    private static CompanionTriggerId TriggerId(string raw)
    {
        // CaptureStarted and CaptureFailed throw here for a non-canonical id.
        return CompanionTriggerId.Parse(raw)
            ?? throw new ArgumentException("Not a canonical trigger id.", nameof(raw));
    }

    /// <summary>
    /// Cleans a computer name for display: control and format characters are dropped, the result
    /// is capped at 64 characters and trimmed, and an empty result becomes a default name.
    /// </summary>
    public static string SanitizeName(string raw)
    {
        // Control and format characters are skipped before counting, so they never use up the
        // 64-rune cap.
        StringBuilder builder = new();
        int count = 0;
        foreach (Rune rune in (raw ?? "").Trim().EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format)
            {
                continue;
            }
            // The cap counts runes, not chars: 64 characters outside the BMP are 128 UTF-16 chars.
            if (count == 64)
            {
                break;
            }
            builder.Append(rune);
            count++;
        }
        string value = builder.ToString().Trim();
        // Null, blank or all-control input ends here with the default name.
        return value.Length == 0 ? "Windows PC" : value;
    }
}
