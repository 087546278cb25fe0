/*
 * Appends formatted log lines to one file per UTC day in a single directory, and deletes day files
 * older than the retention window. Each Log call formats its line outside the lock. Under the lock
 * it opens the writer, or rolls it when the UTC date changes, and purges old files at each roll;
 * the constructor does the first purge. Any I/O-type failure closes the writer so that the next
 * call tries to reopen it. Dispose stops all later writes.
 */
using System.Globalization;
using System.Security;
using System.Text;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Logging;

/// <summary>Writes to the given directory, one file per UTC day, retaining a fixed number of days. Disk failure is swallowed.</summary>
public sealed class RollingFileLog : ILogSink, IDisposable
{
    internal const int MaxMessageChars = 8_192;
    private const string Prefix = "valnelio-";
    private const string Suffix = ".log";

    private readonly string _directory;
    private readonly IClock _clock;
    /// <summary>
    /// Days kept behind today: with 14, a file dated 14 days before today survives a purge and one
    /// dated 15 days before is deleted; with 0, only today's file is kept.
    /// </summary>
    private readonly int _retainDays;
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private DateOnly _writerDate;
    private bool _disposed;

    public RollingFileLog(string directory, IClock clock, int retainDays = 14)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentOutOfRangeException.ThrowIfNegative(retainDays);
        _directory = directory;
        _clock = clock;
        _retainDays = retainDays;
        try
        {
            Directory.CreateDirectory(_directory);
            Purge(DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime));
        }
        catch (Exception ex) when (IsIo(ex))
        {
            // Logging is best effort.
        }
    }

    public void Log(LogCategory category, LogLevel level, string message)
    {
        var utc = _clock.UtcNow.ToUniversalTime();
        var line = Format(utc, category, level, message);
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                var date = DateOnly.FromDateTime(utc.UtcDateTime);
                // A null writer means either first use or a failure on the previous call; a
                // changed date means midnight UTC has passed since the file was opened.
                if (_writer is null || date != _writerDate)
                {
                    var rolled = _writer is not null;
                    CloseWriter();
                    if (rolled)
                    {
                        // Purges only when replacing a writer that was open; a first open and a
                        // reopen after a failure both skip this.
                        Purge(date);
                    }
                    Directory.CreateDirectory(_directory);
                    // Append keeps earlier lines from the same day, and ReadWrite sharing lets
                    // another process read or write the file while it is open.
                    var stream = new FileStream(Path.Combine(_directory, FileName(date)),
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _writer = new StreamWriter(stream, new UTF8Encoding(false))
                    {
                        AutoFlush = true,
                        NewLine = "\n"
                    };
                    _writerDate = date;
                }
                _writer.WriteLine(line);
            }
            catch (Exception ex) when (IsIo(ex))
            {
                // Dropping the writer makes the next Log reopen the file instead of writing to a
                // broken stream; the line that failed is lost.
                CloseWriter();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            CloseWriter();
        }
    }

    internal static string Format(DateTimeOffset utc, LogCategory category, LogLevel level, string message)
    {
        var stamp = utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        // The category is lower-cased and the level upper-cased, giving lines of the form stamp
        // [capture] WARNING text.
        return $"{stamp} [{category.ToString().ToLowerInvariant()}] {level.ToString().ToUpperInvariant()} {Clean(message)}";
    }

    internal static string FileName(DateOnly date) =>
        Prefix + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + Suffix;

    private static string Clean(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return "";
        }
        // Truncates to the first 8192 characters, then replaces every control character, including
        // CR, LF and tab, with a space so that each entry stays on one line.
        var span = message.AsSpan(0, Math.Min(message.Length, MaxMessageChars));
        var builder = new StringBuilder(span.Length);
        foreach (var ch in span)
        {
            builder.Append(char.IsControl(ch) ? ' ' : ch);
        }
        return builder.ToString();
    }

    private void Purge(DateOnly today)
    {
        var cutoff = today.AddDays(-_retainDays);
        try
        {
            foreach (var path in Directory.EnumerateFiles(_directory, Prefix + "*" + Suffix))
            {
                var name = Path.GetFileName(path);
                // Only the rolling files this class writes; anything else in the directory is not ours to delete.
                if (name.Length != Prefix.Length + 8 + Suffix.Length)
                {
                    // The prefix, eight date digits and the suffix make 21 characters; the
                    // wildcard on its own would also match longer names.
                    continue;
                }
                if (!DateOnly.TryParseExact(name.AsSpan(Prefix.Length, 8), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate))
                {
                    continue;
                }
                if (fileDate >= cutoff)
                {
                    continue;
                }
                try
                {
                    File.Delete(path);
                }
                catch (Exception ex) when (IsIo(ex))
                {
                    // One file that cannot be deleted does not stop purging the rest.
                }
            }
        }
        catch (Exception ex) when (IsIo(ex))
        {
        }
    }

    private void CloseWriter()
    {
        try
        {
            _writer?.Dispose();
        }
        catch (Exception ex) when (IsIo(ex))
        {
        }
        _writer = null;
    }

    private static bool IsIo(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or SecurityException or NotSupportedException;
}
