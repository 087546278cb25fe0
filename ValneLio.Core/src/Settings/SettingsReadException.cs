namespace ValneLio.Core.Settings;

/// <summary>
/// <c>settings.json</c> exists but cannot be read (I/O failure, not a JSON syntax
/// problem). Distinguished from a syntax failure because an I/O failure is
/// transient: recovering by rewriting defaults would silently destroy a valid
/// settings file (FR-026).
/// </summary>
public sealed class SettingsReadException : Exception
{
    /// <summary>
    /// The I/O failure is kept as InnerException, so callers can log its cause.
    /// </summary>
    public SettingsReadException(Exception inner)
        : base("The settings file could not be read.", inner)
    {
    }
}
