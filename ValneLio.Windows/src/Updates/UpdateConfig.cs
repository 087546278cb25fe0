using ValneLio.Core.Platform;

namespace ValneLio.Windows.Updates;

/// <summary>
/// Thrown when a compiled-in update configuration is unusable; the message says why.
/// </summary>
public sealed class UpdateConfigException : Exception
{
    public UpdateConfigException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The compiled-in route to the releases feed, plus the pin on who signs them.
///
/// A build without a feed address and update key stays silent about updates. A build with a
/// route that is not trustworthy — an appcast away from HTTPS, a relative route, an embedded
/// credential, a route into the loopback, the <c>.invalid</c> sample, or a public key that is not
/// a well-formed ed25519 key — is likewise off: the app logs once and behaves as if no update URL
/// had been shipped.
/// </summary>
public sealed class UpdateConfig
{
    /// <summary>
    /// Assembly metadata key carrying the release-route address.
    /// </summary>
    public const string AppcastMetadataKey = "ValneLioAppcastUrl";

    /// <summary>
    /// Metadata key for the base64 ed25519 public key that is the trust root for update
    /// signatures.
    /// </summary>
    public const string PublicKeyMetadataKey = "ValneLioUpdatePublicKey";

    /// <summary>The length of an ed25519 public key.</summary>
    public const int PublicKeyBytes = 32;

    /// <summary>
    /// Only Create and Disabled call this, so any non-null URL and key pair has already passed
    /// validation.
    /// </summary>
    private UpdateConfig(Uri? appcastUrl, string? publicKey, bool allowsLoopbackHttp)
    {
        AppcastUrl = appcastUrl;
        PublicKey = publicKey;
        AllowsLoopbackHttp = allowsLoopbackHttp;
    }

    /// <summary>
    /// The address of the release feed; null when updates are off.
    /// </summary>
    public Uri? AppcastUrl { get; }

    /// <summary>
    /// The base64 of the 32-byte ed25519 public key that signs the downloads, or null when
    /// updates are off.
    /// </summary>
    public string? PublicKey { get; }

    /// <summary>
    /// True only where a loopback address is legitimate; otherwise loopback is refused like any
    /// other invalid URL.
    /// </summary>
    public bool AllowsLoopbackHttp { get; }

    /// <summary>
    /// False when the address or the key is missing: updates were off, or the compiled-in route
    /// was refused.
    /// </summary>
    public bool Enabled => AppcastUrl is not null && PublicKey is not null;

    /// <summary>
    /// Builds a pinned configuration, or throws when either value is unusable, e.g.
    /// <c>Create("https://updates.example.invalid/windows/appcast.xml", key)</c> reports that the
    /// URL is the non-routable sample rather than a real update home.
    /// </summary>
    public static UpdateConfig Create(string? appcastUrl, string? publicKey, bool allowLoopbackHttp = false)
    {
        if (string.IsNullOrWhiteSpace(appcastUrl))
        {
            throw new UpdateConfigException("The appcast URL is missing.");
        }

        if (string.IsNullOrWhiteSpace(publicKey))
        {
            throw new UpdateConfigException("The update public key is missing.");
        }

        // Both values are trimmed before use, so stray whitespace in the metadata is tolerated.
        if (!Uri.TryCreate(appcastUrl.Trim(), UriKind.Absolute, out var uri))
        {
            throw new UpdateConfigException("The appcast URL is not an absolute URL.");
        }

        var address = Refusal(uri, allowLoopbackHttp);
        if (address is not null)
        {
            throw new UpdateConfigException(address);
        }

        var key = publicKey.Trim();
        byte[] decoded;
        try
        {
            // Convert.FromBase64String skips embedded whitespace, so a decoded length of 32 alone
            // does not prove the 44-character form.
            decoded = Convert.FromBase64String(key);
        }
        catch (FormatException)
        {
            throw new UpdateConfigException("The update public key is not base64.");
        }

        // The length is confirmed both ways — decoded bytes and the 44-character rendering of 32
        // bytes.
        if (decoded.Length != PublicKeyBytes || key.Length != 44)
        {
            throw new UpdateConfigException(
                "The update public key must be a 32-byte ed25519 public key (44 base64 characters).");
        }

        // The trimmed key is stored, not the raw input.
        return new UpdateConfig(uri, key, allowLoopbackHttp);
    }

    public static UpdateConfig Disabled { get; } = new(null, null, false);

    /// <summary>
    /// Resolves the compiled-in configuration — both values empty or null means updates are
    /// switched off — logging once when a configuration that was supplied is refused rather
    /// than silently ignored.
    /// </summary>
    public static UpdateConfig Resolve(
        string? appcastUrl,
        string? publicKey,
        bool debugBuild,
        ILogSink log)
    {
        ArgumentNullException.ThrowIfNull(log);

        // Only both values blank means the build is unconfigured. If just one is blank, Create
        // throws and the case is logged below as refused.
        if (string.IsNullOrWhiteSpace(appcastUrl) && string.IsNullOrWhiteSpace(publicKey))
        {
            log.Log(
                LogCategory.App,
                debugBuild ? LogLevel.Information : LogLevel.Warning,
                "Updates not configured in this build; update checks are off");
            return Disabled;
        }

        try
        {
            // debugBuild doubles as the loopback allowance, so only debug builds accept a loopback
            // feed.
            return Create(appcastUrl, publicKey, debugBuild);
        }
        catch (UpdateConfigException e)
        {
            log.Log(
                LogCategory.App,
                LogLevel.Warning,
                "Update configuration refused; update checks are off; reason=" + e.Message);
            return Disabled;
        }
    }

    /// <summary>
    /// Whether a URL taken from the feed is acceptable: HTTPS, with a real host, without
    /// embedded credentials and without the non-routable sample home. Loopback is the one
    /// concession, and only where the configuration allows it.
    /// </summary>
    public bool Allows(Uri url) => Refusal(url, AllowsLoopbackHttp) is null;

    /// <summary>
    /// The reason a URL is not a trustworthy feed or download address, or null when it is.
    /// </summary>
    internal static string? Refusal(Uri url, bool allowLoopbackHttp)
    {
        // This check must come first: reading UserInfo on a relative Uri throws, and Allows can
        // receive relative URLs taken from the feed.
        if (!url.IsAbsoluteUri)
        {
            return "The URL is not absolute.";
        }

        if (!String.IsNullOrEmpty(url.UserInfo))
        {
            return "The URL must not contain credentials.";
        }

        // IdnHost yields the ASCII host. Dropping the trailing dot and lowercasing makes
        // "localhost." and "x.INVALID." match the ordinal checks below.
        var host = url.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0)
        {
            return "The URL has no host.";
        }

        // The reserved sample: it is not routable and not a home anyone controls.
        if (host == "invalid" || host.EndsWith(".invalid", StringComparison.Ordinal))
        {
            return "The URL is the non-routable .invalid sample.";
        }

        // An HTTPS loopback address is still refused unless allowed. Any scheme other than HTTP or
        // HTTPS gets the HTTPS refusal.
        var loopback = url.IsLoopback || host == "localhost";

        if (url.Scheme == Uri.UriSchemeHttps)
        {
            if (loopback && !allowLoopbackHttp)
            {
                return "The URL must not be loopback.";
            }

            return null;
        }

        // Plain HTTP is only accepted for loopback, and only where allowed.
        return url.Scheme == Uri.UriSchemeHttp && loopback && allowLoopbackHttp
            ? null
            : "The URL must be HTTPS.";
    }
}
