namespace ValneLio.Core.Settings;

/// <summary>Reads and writes the small data files. A missing file reads as null, a busy or
/// locked file is retried a few times, and a write goes through a temporary file that then
/// replaces the target.</summary>
internal static class DataFile
{
    public const int ReadAttempts = 5;
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    public static string? ReadWithRetry(string path, Action<TimeSpan> sleep)
    {
        // With ReadAttempts 5 the caller sleeps at most 4 times at 50ms, about 200ms, before the
        // fifth failure is thrown.
        for (int attempt = 1; ; attempt++)
        {
            // A missing file or directory returns null at once, with no retry.
            try { return File.ReadAllText(path); }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { return null; }
            catch (Exception e) when (IsReadFailure(e) && attempt < ReadAttempts) { sleep(RetryDelay); }
        }
    }

    public static bool IsReadFailure(Exception e) =>
        e is IOException || e is UnauthorizedAccessException;

    public static void WriteAtomically(string path, string contents)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's own directory, with a unique name, so concurrent
        // writers don't share it.
        string temp = Path.Combine(directory, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, contents);
            File.Move(temp, path, true);
        }
        finally
        {
            // This only finds a file when the write or the move failed. After a successful move
            // the temporary name no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
