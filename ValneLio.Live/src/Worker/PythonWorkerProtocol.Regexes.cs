/*
 * Source-generated anchored patterns matching revision identifiers, .dll file names in any case
 * that start alphanumerically, and 64-digit hexadecimal SHA-256 strings.
 */
using System.Text.RegularExpressions;

namespace ValneLio.Live.Worker;

internal static partial class WorkerProtocolLine
{
    [GeneratedRegex("^[A-Za-z0-9._-]+$")]
    private static partial Regex ImmutableRevisionIdentifierPattern();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*\.[Dd][Ll][Ll]$")]
    private static partial Regex NativeRuntimeFileNamePattern();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial Regex Sha256HexPattern();
}
