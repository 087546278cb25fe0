namespace ValneLio.Core.Auth;

/// <summary>
/// The client-side rules for a handle: 3 to 15 ASCII letters and digits, underscore and period,
/// nothing else, and never one of the names set aside that no signup may take. All of them are pure, so
/// the client knows immediately, with no network round-trip.
/// </summary>
public static class HandleRules
{
    public const int MinimumLength = 3;
    public const int MaximumLength = 15;

    /// <summary>3 to 15 characters, each ASCII [A-Za-z0-9_.], and nothing else.</summary>
    public static bool IsValidFormat(string handle)
    {
        // Length is in UTF-16 units. Since only ASCII survives the next loop, that equals the
        // character count.
        if (handle.Length is < MinimumLength or > MaximumLength)
        {
            return false;
        }

        foreach (var character in handle)
        {
            // Explicit ranges rather than char.IsLetterOrDigit, so letters like 'é' fail the
            // format.
            var ascii = character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '.';
            if (!ascii)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Trims surrounding whitespace and leading "@" characters, so "  @Chris " is what a user typed meant and "c hris" is not.
    /// Interior whitespace is left in place on purpose, or "c hris" would reach the server as "chris".
    /// </summary>
    public static string Normalise(string value) => value.Trim().TrimStart('@');

    /// <remarks>
    /// Mirrors the server's reserved-handle set so the answer is instant. It is compared after an
    /// invariant lower-case fold; the served filter and the server's own check remain the actual check.
    /// </remarks>
    public static bool IsReserved(string handle) => Reserved.Contains(handle.ToLowerInvariant());

    /// <summary>
    /// The set uses the default case-sensitive comparer. Entries must be lower-case, and lookups
    /// must be lowered first, as IsReserved does.
    /// </summary>
    private static readonly HashSet<string> Reserved = new()
    {
        // "api" and "me" are themselves well-formed handles, which is exactly why this must be a
        // normalised-set check and not a format check.
        "admin", "administrator", "root", "support", "help", "security", "abuse",
        "api", "www", "mail", "smtp", "valnelio", "valnelio",
        "account", "accounts", "settings", "login", "logout", "signin", "signup",
        "oauth", "auth", "me", "my", "system", "staff", "official",
        "null", "undefined", "none", "anonymous", "user", "users",
        "device", "devices", "handle", "handles", "profile",
        "billing", "payments", "privacy", "terms", "legal", "status", "health",
        "healthz", "livez", "docs", "blog", "about", "contact",
    };
}
