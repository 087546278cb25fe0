/*
 * Converts auth enums to and from lowercase wire strings in both directions.
 */
using System.Text.Json.Serialization;

namespace ValneLio.Core.Auth;

public static class AuthWire
{
    /// <summary>
    /// Any other provider, Github included, writes as "github".
    /// </summary>
    public static string Provider(AuthProvider p) => p switch
    {
        AuthProvider.Google => "google",
        AuthProvider.Facebook => "facebook",
        _ => "github",
    };

    public static bool TryParseProvider(string? raw, out AuthProvider provider)
    {
        // Matching is exact and case-sensitive, so "Google" fails.
        switch (raw)
        {
            case "google": provider = AuthProvider.Google; return true;
            case "facebook": provider = AuthProvider.Facebook; return true;
            case "github": provider = AuthProvider.Github; return true;
            // Unknown or null input still sets provider to Google, so check the false result
            // first.
            default: provider = AuthProvider.Google; return false;
        }
    }

    /// <summary>
    /// Any intent but Link writes as "sign_in".
    /// </summary>
    public static string Intent(AuthIntent i) => i == AuthIntent.Link ? "link" : "sign_in";

    /// Unknown values fall back to the most restrictive known mode rather than
    /// guessing open signup.
    public static SignupMode ParseSignupMode(string? raw) => raw switch
    {
        "open" => SignupMode.Open,
        "closed" => SignupMode.Closed,
        _ => SignupMode.Invite,
    };
}
