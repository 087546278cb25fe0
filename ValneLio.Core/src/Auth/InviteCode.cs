namespace ValneLio.Core.Auth;

using System.Text;

/// <summary>
/// Invite verification codes, shown as TE-XXXX-XXXX.
///
/// Normalization: I, i, L, l → 1; O, o → 0; uppercase; hyphens and spaces are formatting. The server keeps
/// its own normalization; this one exists so the client can refuse an obviously wrong code without a round-trip.
/// </summary>
public static class InviteCode
{
    /// <summary>A TE- code body is eight characters.</summary>
    private const int BodyLength = 8;

    private const string Prefix = "TE";
    /// <summary>
    /// 32 symbols, with no I, L, O or U.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Normalize(string raw)
    {
        var builder = new StringBuilder();
        // Upper-casing first lets lower-case i, l and o map as well.
        foreach (var character in raw.ToUpperInvariant())
        {
            var mapped = character switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => character,
            };
            // Any other character is dropped, including hyphens, spaces and U.
            if (Alphabet.Contains(mapped))
            {
                builder.Append(mapped);
            }
        }

        // For example, "te-abcd-efgh" becomes "TEABCDEFGH", then "ABCDEFGH". A bare 8-character
        // body starting "TE" keeps its TE. Longer input keeps its first 8 characters, and shorter
        // input is returned whole.
        return builder.Length >= BodyLength + Prefix.Length && builder[0] == 'T' && builder[1] == 'E'
            ? builder.ToString(Prefix.Length, BodyLength)
            : builder.Length > BodyLength ? builder.ToString(0, BodyLength) : builder.ToString();
    }

    /// <summary>Cheap local sanity check before calling the token service.</summary>
    public static bool LooksValid(string raw)
    {
        // Unlike Normalize, this drops nothing but whitespace and hyphens, so a U or a stray
        // symbol fails the check.
        var stripped = new string(raw.Where(c => c is not (' ' or '-') && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        var body = stripped.Length == BodyLength + Prefix.Length && stripped.StartsWith(Prefix, StringComparison.Ordinal)
            ? stripped[Prefix.Length..]
            : stripped;

        return body.Length == BodyLength && body.All(c => c is 'I' or 'L' or 'O' || Alphabet.Contains(c));
    }

    /// <summary>
    /// For example, "ABCD1234" becomes "TE-ABCD-1234", and "AB" becomes "TE-AB".
    /// </summary>
    public static string Display(string normalized) =>
        normalized.Length > 4 ? $"TE-{normalized[..4]}-{normalized[4..]}" : $"TE-{normalized}";

    /// <summary>
    /// What gets sent. The server normalises too, so this only removes surrounding whitespace,
    /// preserving whatever the user typed otherwise.
    /// </summary>
    public static string WireValue(string raw) => raw.Trim();
}
