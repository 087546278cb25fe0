using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

/// One attached profile document. The file body is stored under <see cref="StoredName"/> while
/// this record holds only its metadata.
public sealed record LiveProfileAttachment(string Id, string Name, string Extension, long Size,
    string Sha256, DateTimeOffset AddedAt, ContextFileKind Kind = ContextFileKind.AboutMe)
{
    /// <summary>
    /// Extension is joined after a dot, so it is held without one: Id "a1" with Extension "pdf"
    /// gives "attached-a1.pdf".
    /// </summary>
    public string StoredName => "attached-" + Id + "." + Extension;

    /// <summary>
    /// Replaces the generated record ToString, which would print every property; only the extension
    /// and size appear.
    /// </summary>
    public override string ToString() => $"LiveProfileAttachment {{ Extension = {Extension}, Size = {Size} }}";
}

/// The optional free notes for a role: one body (<see cref="Text"/>) plus the files hash, kind,
/// edited flag and suggested answer mode. <see cref="Kind"/> may be null.
public sealed record LiveProfileNotes(
    string Text,
    string FilesHash,
    LiveProfileNotesKind? Kind,
    bool Edited,
    AnswerMode? SuggestedMode = null,
    bool Migrated = false)
{
    /// <summary>
    /// Prints the length of the notes body, never the body itself.
    /// </summary>
    public override string ToString() => $"LiveProfileNotes {{ Chars = {Text.Length}, Kind = {Kind}, Edited = {Edited} }}";
}

/// The notes and analysis held for one role, with the files hash they were built from.
public sealed record LiveRoleNotes(
    string Notes,
    string Analysis,
    string FilesHash,
    LiveProfileNotesKind Kind,
    bool Edited = false)
{
    /// <summary>
    /// Prints only the lengths of the notes and analysis, never their text.
    /// </summary>
    public override string ToString() => $"LiveRoleNotes {{ NotesChars = {Notes.Length}, AnalysisChars = {Analysis.Length}, Kind = {Kind} }}";
}

/// Why an import of profile documents could not proceed. <see cref="Message"/> is user-facing
/// and carries no file contents - the offending file's NAME is the only path-derived detail.
public sealed record LiveProfileAttachError(LiveProfileAttachErrorKind Kind, string Name = "")
{
    /// <summary>
    /// Every kind except TooMany quotes Name. Any kind not listed here falls to the
    /// could-not-be-read message.
    /// </summary>
    public string Message => Kind switch
    {
        LiveProfileAttachErrorKind.TooMany => $"You can attach up to {5} files. Remove one to add another.",
        LiveProfileAttachErrorKind.TooLarge => $"“{Name}” is over 5 MB, so it was not added. Attach a smaller file.",
        LiveProfileAttachErrorKind.Unsupported => $"“{Name}” was not added: use PDF, Word, RTF, text or Markdown.",
        LiveProfileAttachErrorKind.Duplicate => $"“{Name}” is already attached.",
        _ => $"“{Name}” could not be read, so it was not added."
    };
}

/// A profile attach failure carrying the typed, user-facing error.
public sealed class LiveProfileAttachException : Exception
{
    public LiveProfileAttachException(LiveProfileAttachError error) : base(error.Message) => Error = error;

    public LiveProfileAttachError Error { get; }
}
