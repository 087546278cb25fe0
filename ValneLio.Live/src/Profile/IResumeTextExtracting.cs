/*
 * Defines the contract for turning a resume or related document into either a keyword profile with
 * file metadata or redacted work text with deny terms, plus the records those calls return.
 */
using ValneLio.Live;

namespace ValneLio.Live.Profile;

public sealed record ResumeKeywordOutput(
    string Profile,
    string File,
    string Sha256,
    string MTime,
    IReadOnlyList<string> Warnings);

public sealed record WorkTextOutput(
    string WorkText,
    IReadOnlyList<string> DenyTerms,
    string? Sha256 = null)
{
    public override string ToString() =>
        $"WorkTextOutput {{ Chars = {WorkText.Length}, Deny = {DenyTerms.Count} }}";
}

public interface IResumeTextExtracting
{
    ResumeKeywordOutput KeywordProfile(string resumePath);

    WorkTextOutput WorkText(string resumePath);

    WorkTextOutput NotesSource(string path);

    /// <summary>
    /// Role and role-bank sources fall back to the notes path by default, and an implementer may
    /// override either one.
    /// </summary>
    WorkTextOutput RoleSource(string path) => NotesSource(path);

    WorkTextOutput RoleBankSource(string path) => NotesSource(path);
}
