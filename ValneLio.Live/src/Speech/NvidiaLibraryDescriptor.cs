using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ValneLio.Live.Speech;
/// One DLL carried by an archive: where it comes from inside the
/// archive, its on-disk name, and its integrity.
public sealed record NvidiaLibraryFile(
    string Entry,
    string Name,
    long   Bytes,
    string Sha256)
{
    public override string ToString() =>
        $"NvidiaLibraryFile {{ Name = {Name}, Bytes = {Bytes} }}";
}
/// One archive of the product: where it is fetched from, its
/// integrity, and the DLLs worth keeping.
public sealed record NvidiaLibraryArchive(
    Uri   Url,
    long  Bytes,
    string Sha256,
    IReadOnlyList<NvidiaLibraryFile> Files)
{
    public override string ToString() =>
        $"NvidiaLibraryArchive {{ Bytes = {Bytes}, Files = {Files.Count} }}";
}
/// The contract of the product: which archives carry the libraries
/// and which of their files are kept. Every field is length-bounded
/// and checked before anyone reads it.
public sealed partial record NvidiaLibraryDescriptor(
    string Version,
    IReadOnlyList<NvidiaLibraryArchive> Archives)
{
    public const int MaxArchives = 8;
    /// <summary>
    /// 8 GiB, that is 8,589,934,592 bytes per archive.
    /// </summary>
    public const long MaxArchiveBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// 4 GiB, that is 4,294,967,296 bytes per kept file.
    /// </summary>
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// On a valid descriptor this is at most 8 archives × 8 GiB = 64 GiB, well inside a long.
    /// </summary>
    public long TotalBytes => Archives.Sum(a => a.Bytes);
    public long InstalledBytes =>
        Archives.Sum(a => a.Files.Sum(f => f.Bytes));
    /// A version that cannot escape its own folder.
    public static bool IsSafeVersion(string? version) =>
        version is { Length: > 0 and <= 64 }
        && SafeVersion().IsMatch(version)
        && version.Trim('.').Length > 0;
    /// A leaf file name: a real DLL, not a path.
    public static bool IsSafeName(string? name) =>
        name is { Length: > 4 and <= 64 } && SafeName().IsMatch(name);
    [GeneratedRegex(@"^[A-Za-z0-9._-]+$")]
    private static partial Regex SafeVersion();
    /// <summary>
    /// The leading alphanumeric rules out hidden or dot-prefixed names, and the pattern forces at
    /// least one character before ".dll".
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*\.[Dd][Ll][Ll]$")]
    private static partial Regex SafeName();
    [GeneratedRegex(@"^[0-9A-Fa-f]{64}$")]
    private static partial Regex Sha256Hex();
    /// The whole contract is safe or it is not used: positive sizes,
    /// safe non-colliding names, HTTPS archives.
    public bool IsValid()
    {
        if (!IsSafeVersion(Version) || Archives is not { Count: > 0 and <= MaxArchives })
            return false;
        // Names are matched ignoring case and across all archives, so no two archives may supply
        // the same DLL even in different casing.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in Archives)
        {
            // Embedded user info is refused, and only absolute HTTPS URLs pass.
            if (a is null || a.Url is not { IsAbsoluteUri: true } u
                || u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0
                || a.Bytes is <= 0 or > MaxArchiveBytes
                || a.Sha256 is null || !Sha256Hex().IsMatch(a.Sha256)
                || a.Files is not { Count: > 0 })
                return false;
            foreach (var f in a.Files)
            {
                // The entry is capped at 512 characters and may not hold a NUL.
                if (f is null || f.Entry is not { Length: > 0 and <= 512 }
                    || f.Entry.Contains('\0')
                    || !IsSafeName(f.Name) || !seen.Add(f.Name)
                    || f.Bytes is <= 0 or > MaxFileBytes
                    || f.Sha256 is null || !Sha256Hex().IsMatch(f.Sha256))
                    return false;
            }
        }
        return true;
    }
    /// Reads the lock. Malformed data is a typed error, not a crash
    /// and not a value that gets used.
    public static NvidiaLibraryDescriptor Parse(Stream lockJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(lockJson);
            var root = doc.RootElement;
            var archives = new List<NvidiaLibraryArchive>();
            foreach (var a in root.GetProperty("archives").EnumerateArray())
            {
                var files = new List<NvidiaLibraryFile>();
                foreach (var f in a.GetProperty("files").EnumerateArray())
                    files.Add(new NvidiaLibraryFile(
                        Text(f, "entry"),
                        Text(f, "name"),
                        f.GetProperty("bytes").GetInt64(),
                        Text(f, "sha256")));
                // Only absoluteness is checked here; IsValid enforces the HTTPS scheme.
                if (!Uri.TryCreate(Text(a, "url"), UriKind.Absolute, out var url))
                    throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid);
                archives.Add(new NvidiaLibraryArchive(
                    url,
                    a.GetProperty("bytes").GetInt64(),
                    Text(a, "sha256"),
                    files));
            }
            var d = new NvidiaLibraryDescriptor(Text(root, "version"), archives);
            // Parse never returns a descriptor that fails IsValid.
            if (!d.IsValid())
                throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid);
            return d;
        }
        catch (Exception e) when (e is JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid);
        }
    }
    private static string Text(JsonElement o, string name) =>
        o.GetProperty(name).GetString()
        ?? throw new NvidiaLibraryException(NvidiaLibraryErrorKind.DescriptorInvalid);
    public override string ToString() =>
        $"NvidiaLibraryDescriptor {{ Version = {Version}, Archives = {Archives.Count}, Bytes = {TotalBytes} }}";
}
/// Typed failures of the library install. Every one says what
/// went wrong.
public sealed class NvidiaLibraryException : Exception
{
    public NvidiaLibraryException(NvidiaLibraryErrorKind kind, long? required = null, long? available = null,
        int? status = null, string? code = null) : base(kind.ToString())
        => (Kind, Required, Available, Status, Code) = (kind, required, available, status, code);

    public NvidiaLibraryErrorKind Kind { get; }
    public long? Required { get; }
    public long? Available { get; }
    public int? Status { get; }
    public string? Code { get; }
}
