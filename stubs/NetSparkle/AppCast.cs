// Stand-in for NetSparkleUpdater's appcast side: AppCastItem, UpdateInfo, SemVerLike, the
// Sparkle-namespace RSS parser and the HTTP downloader (the package is not served here).
using System.Globalization;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    /// <summary>One release in the appcast.</summary>
    public sealed class AppCastItem
    {
        public string? Version { get; set; }
        public string? ShortVersion { get; set; }
        public string? DownloadLink { get; set; }
        public string? DownloadSignature { get; set; }
        public long UpdateSize { get; set; }
        public string? OperatingSystem { get; set; }
        public string? Description { get; set; }
        public string? ReleaseNotesLink { get; set; }
        public string? ReleaseNotesSignature { get; set; }
    }

    /// <summary>The result of a check: its status and the newer releases found.</summary>
    public sealed class UpdateInfo(UpdateStatus status, List<AppCastItem>? updates = null)
    {
        public UpdateStatus Status { get; } = status;
        public List<AppCastItem> Updates { get; } = updates ?? [];
    }

    /// <summary>
    /// A version as appcasts write them: dot-separated numbers with an optional "-pre.release"
    /// tag and "+build" metadata. A release sorts above its pre-releases; build metadata is ignored.
    /// </summary>
    public sealed class SemVerLike : IComparable<SemVerLike>
    {
        private readonly long[] _numbers;

        private SemVerLike(long[] numbers, string preRelease)
        {
            _numbers = numbers;
            PreRelease = preRelease;
        }

        private string PreRelease { get; }

        public static SemVerLike Parse(string? version)
        {
            var text = (version ?? "").Trim().TrimStart('v', 'V');
            var plus = text.IndexOf('+');
            if (plus >= 0) text = text[..plus];
            var dash = text.IndexOf('-');
            var pre = dash >= 0 ? text[(dash + 1)..] : "";
            var core = dash >= 0 ? text[..dash] : text;
            var numbers = core.Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .ToArray();
            return new SemVerLike(numbers, pre);
        }

        public int CompareTo(SemVerLike? other)
        {
            if (other is null) return 1;
            for (var i = 0; i < Math.Max(_numbers.Length, other._numbers.Length); i++)
            {
                var a = i < _numbers.Length ? _numbers[i] : 0;
                var b = i < other._numbers.Length ? other._numbers[i] : 0;
                if (a != b) return a.CompareTo(b);
            }
            if (PreRelease.Length == 0 || other.PreRelease.Length == 0)
            {
                return other.PreRelease.Length.CompareTo(0) - PreRelease.Length.CompareTo(0);
            }
            var mine = PreRelease.Split('.');
            var theirs = other.PreRelease.Split('.');
            for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
            {
                var aNumeric = long.TryParse(mine[i], out var a);
                var bNumeric = long.TryParse(theirs[i], out var b);
                var order = aNumeric && bNumeric ? a.CompareTo(b)
                    : aNumeric ? -1
                    : bNumeric ? 1
                    : string.CompareOrdinal(mine[i], theirs[i]);
                if (order != 0) return Math.Sign(order);
            }
            return mine.Length.CompareTo(theirs.Length);
        }
    }
}

namespace NetSparkleUpdater.AppCastHandlers
{
    /// <summary>Reads a Sparkle RSS appcast.</summary>
    public static class AppCastParser
    {
        public static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        public static List<AppCastItem> Parse(string xml)
        {
            var document = XDocument.Parse(xml);
            var items = new List<AppCastItem>();
            foreach (var element in document.Descendants("item"))
            {
                var enclosure = element.Element("enclosure");
                var notes = element.Element(SparkleNamespace + "releaseNotesLink");
                items.Add(new AppCastItem
                {
                    // The version may sit on the enclosure or in its own element.
                    Version = Text(enclosure?.Attribute(SparkleNamespace + "version")?.Value)
                        ?? Text(element.Element(SparkleNamespace + "version")?.Value),
                    ShortVersion = Text(enclosure?.Attribute(SparkleNamespace + "shortVersionString")?.Value)
                        ?? Text(element.Element(SparkleNamespace + "shortVersionString")?.Value),
                    DownloadLink = Text(enclosure?.Attribute("url")?.Value),
                    DownloadSignature = Text(enclosure?.Attribute(SparkleNamespace + "signature")?.Value)
                        ?? Text(enclosure?.Attribute(SparkleNamespace + "edSignature")?.Value),
                    UpdateSize = long.TryParse(enclosure?.Attribute("length")?.Value, out var length) ? length : 0,
                    OperatingSystem = Text(enclosure?.Attribute(SparkleNamespace + "os")?.Value),
                    Description = element.Element("description")?.Value,
                    ReleaseNotesLink = Text(notes?.Value),
                    ReleaseNotesSignature = Text(notes?.Attribute(SparkleNamespace + "signature")?.Value),
                });
            }
            return items;
        }

        private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Fetches documents over HTTP(S).</summary>
    public sealed class WebRequestAppCastDataDownloader(HttpClient client) : IAppCastDataDownloader
    {
        public async Task<string> DownloadAndGetAppCastDataAsync(string url)
        {
            using var response = await client.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}
