using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

/// <summary>What generating <see cref="LiveProfileNotes"/> is for.</summary>
public static class LiveProfileNotesLogic
{
    /// <summary>
    /// What resuming should do with notes already shown.
    /// <para>
    /// <paramref name="filesHash"/> is the files as they are now.
    /// </para>
    /// </summary>
    public static LiveProfileNotesAction Action(LiveProfileNotes? notes, string? filesHash, bool useAINotes)
    {
        if (filesHash is null)
            // Nothing to base notes on. Notes the user wrote stay; notes the app
            // generated from files that no longer exist are removed, since nothing
            // will ever regenerate them.
            return notes?.FilesHash is null ? LiveProfileNotesAction.None
                : notes.Edited ? LiveProfileNotesAction.Detach
                : LiveProfileNotesAction.Clear;
        // Files exist but nothing is stored yet, so notes are made for them.
        if (notes is null) return LiveProfileNotesAction.Generate;
        if (notes.FilesHash == filesHash)
        {
            // Edited notes for the same files are never touched, whatever their kind or whichever
            // mode is on.
            if (notes.Edited) return LiveProfileNotesAction.None;
            // An unedited keyword fallback should switch to AI when AI notes are back.
            return notes.Kind == (useAINotes ? LiveProfileNotesKind.Ai : LiveProfileNotesKind.Keywords)
                ? LiveProfileNotesAction.None : LiveProfileNotesAction.Generate;
        }
        // The files changed. Unedited notes are regenerated; edited ones wait for the user to
        // confirm losing their edits.
        return notes.Edited ? LiveProfileNotesAction.ConfirmReplace : LiveProfileNotesAction.Generate;
    }

    /// <summary>
    /// What notes an accepted edit stores. Text up to the limit is kept whole;
    /// longer text is clamped to the longer of the limit and what was shown before,
    /// and never beyond 4000 characters.
    /// </summary>
    public static string AcceptedEdit(string text, string previous)
    {
        const int headroom = 2000;  // MaxUserChars and the panel's limit
        // For example, 1500 characters are kept whole. 3000 with 2500 shown before keep 2500. 3000
        // with 100 shown before keep 2000. 6000 with 5000 shown before keep 4000.
        if (text.Length <= headroom) return text;
        return text[..Math.Min(text.Length, Math.Min(4000, Math.Max(headroom, previous.Length)))];
    }

    /// <summary>
    /// Keeps the part generated from the file and the part typed in notes apart.
    /// The typed part becomes an "other" line, so it ranks and prompts as notes
    /// rather than as part of the resume.
    /// </summary>
    public static string Folded(string? resumePart, bool resumePartIsOldAINotes, string? manual)
    {
        var lines = new List<string>();
        var structured = resumePart?.Trim();
        // Old AI notes without a label are given one, so they present under a label rather than as
        // an unlabelled section.
        if (!string.IsNullOrEmpty(structured)) lines.Add(
            resumePartIsOldAINotes && ProfileNotes.LabelledLine(structured) is null
            ? "Experience: " + structured : structured);

        var typed = manual?.Trim();
        if (!string.IsNullOrEmpty(typed))
            lines.Add(ProfileNotes.LabelledLine(typed) is null ? "Other: " + typed : typed);
        // Both parts empty gives an empty string; otherwise the resume part always comes first.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// What the stored notes answer with, or null when there are none.
    /// <paramref name="role"/> is normalized separately and can stand on its own
    /// when there are no resume notes.
    /// </summary>
    public static ResumeProfileResult? Result(LiveProfileNotes? notes, bool hasFiles, string? role = null)
    {
        var rolePart = AnswerConfig.NormalizedProfile(role);
        // Notes that normalize to nothing still leave the role; with neither, the result is null.
        if (AnswerConfig.NormalizedProfile(notes?.Text) is not { } profile)
            return rolePart is null ? null : new ResumeProfileResult
            {
                RoleProfile = rolePart,
                ResumeConfigured = hasFiles
            };
        // Any other kind, including none, counts as manual whether or not the notes are marked
        // edited.
        var source = (notes.Kind, notes.Edited) switch
        {
            (LiveProfileNotesKind.Ai, false) => ResumeProfileSource.ResumeNotes,
            (LiveProfileNotesKind.Ai, true) => ResumeProfileSource.ManualResumeNotes,
            (LiveProfileNotesKind.Keywords, false) => ResumeProfileSource.Resume,
            (LiveProfileNotesKind.Keywords, true) => ResumeProfileSource.ManualResume,
            _ => ResumeProfileSource.Manual
        };
        return new ResumeProfileResult
        {
            Profile = profile,
            RoleProfile = rolePart,
            Source = source,
            ResumeConfigured = hasFiles,
            ResumeSha256 = notes.FilesHash,
            AutoNotes = notes.Kind is { } k && k == LiveProfileNotesKind.Ai
                ? new AutoNotes(profile, DateTimeOffset.UnixEpoch, true, null, null,
                    notes.FilesHash is { } h ? LiveProfileStore.GeneratedName(h) : "", false,
                    notes.SuggestedMode)
                : null
        };
    }

    /// <summary>
    /// Splits notes text into its labelled lines: label then trimmed text, or a null
    /// label for a line the generator left unlabelled. The one reader of the stored
    /// form.
    /// </summary>
    public static IReadOnlyList<(string? Label, string Body)> DisplayLines(string text)
        => text.Split('\n', '\r')
               .Select(raw => raw.Trim(' ', '\t'))
               .Where(line => line.Length > 0)
               .Select(line => ProfileNotes.LabelledLine(line) is var (label, body)
                   ? (Label: (string?)label, body) : (null, line))
               .ToArray();

    /// <summary>
    /// Labels whose items are shown as chips, split on commas as well as semicolons.
    /// </summary>
    public static IReadOnlySet<string> ChipLabels { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "Skills" };
    private static readonly char[] ChipSeparators = [';', ','];
    private static readonly char[] LineSeparators = [';'];

    /// <summary>The stored notes as presentation groups, in order of first appearance.</summary>
    public static IReadOnlyList<NotesSection> Presentation(string text)
    {
        // Item lists are mutable so unlabelled lines can be appended to the section before them.
        var sections = new List<(string? Label, List<string> Items, bool Chips)>();
        // An unlabelled line starts a section only when it comes first. Later ones join the
        // section before them and split with that section's separators, so a line after Skills is
        // cut at commas.
        foreach (var (label, body) in DisplayLines(text))
        {
            // A label opens a new section even when the same label appeared earlier, so a repeated
            // label gives two sections.
            if (label is not null)
            {
                var chips = ChipLabels.Contains(label);
                sections.Add((label, NoteItems(body, chips), chips));
            }
            else if (sections.Count == 0)
                sections.Add((null, NoteItems(body, false), false));
            else
                sections[^1].Items.AddRange(NoteItems(body, sections[^1].Chips));
        }
        // A section whose body is only full stops and separators yields no items and is dropped.
        return sections.Where(s => s.Items.Count > 0)
            .Select(s => new NotesSection(s.Label, s.Items, s.Chips)).ToArray();
    }

    /// <summary>
    /// A line's body split into items. Chip labels split on commas as well as
    /// semicolons; all other labels split on semicolons only, so a long role,
    /// qualification or experience description with a comma is still one item.
    /// Full stops around an item are trimmed.
    /// </summary>
    private static List<string> NoteItems(string body, bool chips)
        => body.Split(chips ? ChipSeparators : LineSeparators)
            .Select(item => item.Trim().Trim('.').Trim())
            .Where(item => item.Length > 0)
            .ToList();

    /// <summary>The message for a resume file that could no longer be found.</summary>
    public static string LegacyMovedMessage(string? name) =>
        $"Your resume{(name is null ? "" : $" “{name}”")} could not be found where it was. " +
        "Add it again with Add files.";

    /// <summary>The same file told when it was over the cap rather than missing.</summary>
    public static string LegacyMessage(LiveProfileAttachError error, string? name)
        => error.Kind == LiveProfileAttachErrorKind.TooLarge
            ? $"Your resume “{name}” is over 5 MB, " +
              "so it could not be kept. Add a smaller copy with Add files."
            : LegacyMovedMessage(name);
}
