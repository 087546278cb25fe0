namespace ValneLio.Live.Profile;

// A resume that cannot be used at all; the message is safe to show and
// says what failed without echoing document contents.
public sealed class ResumeLoadException(string message) : Exception(message);
