using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Live.Answer;
using ValneLio.Live.Config;
using ValneLio.Live.Embedding;

namespace ValneLio.Live.Profile;

/// <summary>
/// Owns the attached files and the notes generated from them in memory, reflecting the last write
/// the app has made to the cache folder.
/// </summary>
public sealed class LiveProfileService : ObservableObject
{
    /// <summary>The length the user may type for notes — the cap on what gets sent.</summary>
    public const int MaxNotesUserTextChars = 20000;

    /// <summary>
    /// How long activation waits for notes to be ready before going on without them.
    /// </summary>
    public static readonly TimeSpan DefaultActivationTimeout = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// How long editing notes waits after the last key before writing to disk, so fast typing
    /// rewrites the cache once rather than once per key.
    /// </summary>
    public static readonly TimeSpan DefaultNotesSaveDelay = TimeSpan.FromSeconds(0.6);

    /// <summary>The file types the attach picker offers.</summary>
    public static IReadOnlyList<string> PickerExtensions { get; } =
        new[] { ".pdf", ".docx", ".rtf", ".txt", ".text", ".md", ".markdown" };

    private readonly Func<LiveSettings> _settings;
    private readonly Func<Func<LiveSettings, LiveSettings>, Task> _change;
    private readonly string? _cacheDirectory;
    private readonly IResumeTextExtracting _extractor;
    private readonly Func<IAnswerStreaming> _makeNotesClient;
    private readonly TimeSpan _generationTimeout;
    private readonly TimeSpan _activationTimeout;
    private readonly TimeSpan _notesSaveDelay;
    /// <summary>
    /// About hashes whose current-version bank has already had one labelling run; cleared for a
    /// hash when a new bank is written for it.
    /// </summary>
    private readonly HashSet<string>  _relabelledHashes = new(StringComparer.Ordinal);
    private readonly bool  _preparesAnswers;
    private readonly ISentenceEmbedderSource? _embedding;
    private readonly Func<IAnswerStreaming> _makePrepareClient;
    private readonly TimeSpan  _prepareTimeout;
    private readonly TimeSpan _roleTimeout;

    private LiveProfileNotes? _notes;
    private bool _isLoading;
    private bool _isPreparingNotes;
    private string? _notesError;
    private string? _attachMessage;
    private string? _legacyNotice;
    private bool _needsReplaceConfirmation;
    /// <summary>
    /// The tail of the load chain; each new load awaits this one.
    /// </summary>
    private Task _lastLoad = Task.CompletedTask;
    private ValneLio.Live.Answer.PreparedBankFile? _prepared;
    private (int Done, int Total)? _preparingProgress;
    private string? _preparedError;
    private CancellationTokenSource? _preparedCts;
    private string? _preparedFailedHash;
    /// <summary>
    /// Key of the cached matching index plus the index itself; any change in the key rebuilds it.
    /// </summary>
    private (string CreatedAt, string FilesHash, int QuestionCount, bool Semantic, ValneLio.Live.Answer.PreparedAnswerBank Bank)? _bankCache;
    private (string Id, ContextFileKind Kind)?  _kindHint;
    private ValneLio.Live.Profile.LiveRoleNotes? _roleNotes;
    private bool _isPreparingRole;
    private string? _roleError;
    /// <summary>Whether practice preparation (labels, role bank) is wanted right now.</summary>
    public Func<bool> PracticeWanted { get; set; } = () => false;

    /// <summary>
    /// Practice preparation needs both this service to prepare answers and the host to want
    /// practice right now.
    /// </summary>
    private bool RunsPracticePreparation => _preparesAnswers && PracticeWanted();
    private CancellationTokenSource? _labelCts;
    private string? _labelFailedHash;
    private bool _isLabelingPreparedAnswers;
    private PracticeRoleBankFile? _practiceRoleBank;
    private bool _isPreparingPracticeRole;
    private string? _practiceRoleError;
    private CancellationTokenSource? _practiceRoleCts;
    private string? _practiceRoleFailedHash;

    public LiveProfileService(Func<LiveSettings> settings, Func<Func<LiveSettings, LiveSettings>, Task> change,
        string? cacheDirectory, IResumeTextExtracting extractor, Func<IAnswerStreaming> makeNotesClient,
        TimeSpan? generationTimeout = null, TimeSpan? activationTimeout = null, TimeSpan? notesSaveDelay = null,
        bool preparesAnswers = false,
        ISentenceEmbedderSource? embedding = null,
        TimeSpan? prepareTimeout = null,
        Func<IAnswerStreaming>? makePrepareClient = null,
        TimeSpan? roleTimeout = null)
    {
        _roleTimeout = roleTimeout ?? ValneLio.Live.Profile.RoleNotes.Timeout;
        // Without its own factory, answer preparation uses the notes client factory.
        _makePrepareClient = makePrepareClient ?? makeNotesClient;
        _preparesAnswers   = preparesAnswers;
        _embedding         = embedding;
        _prepareTimeout    = prepareTimeout ?? Answer.PreparedAnswersGenerator.Timeout;
        _settings = settings;
        _change = change;
        _cacheDirectory = cacheDirectory;
        _extractor = extractor;
        _makeNotesClient = makeNotesClient;
        _generationTimeout = generationTimeout ?? ProfileNotes.Timeout;
        _activationTimeout = activationTimeout ?? DefaultActivationTimeout;
        _notesSaveDelay = notesSaveDelay ?? DefaultNotesSaveDelay;
        // Without a cache folder nothing is read and every file list and cache stays empty.
        if (cacheDirectory is not null)
        {
            _attachments = LiveProfileStore.ReadAttachments(cacheDirectory);
            _notes = LiveProfileStore.ReadNotes(cacheDirectory);
            string? hash = LiveProfileStore.FilesHash(LiveProfileStore.AboutFiles(_attachments));
            // A stored bank is read only for the current About files; with no About files the hash
            // is null and nothing is read.
            if (hash is not null) _prepared = LiveProfileStore.ReadPrepared(cacheDirectory, hash);
            ReadRoleCaches();
        }
    }


    /// <summary>The last file put in the wrong file-kind area, still awaiting an answer; <c>null</c> when there is none.</summary>
    public (string Id, ContextFileKind Kind)? KindHint
    {
        get => _kindHint;
        private set => SetProperty(ref _kindHint, value);
    }

    /// <summary>The role notes from the Role &amp; work files, or <c>null</c> when there are none.</summary>
    public LiveRoleNotes? RoleNotes { get => _roleNotes; private set { if (SetProperty(ref _roleNotes, value)) RaiseDerived(); } }
    /// <summary>Whether role notes are being generated right now.</summary>
    public bool IsPreparingRole { get => _isPreparingRole; private set => SetProperty(ref _isPreparingRole, value); }
    /// <summary>The reason role notes could not be generated, or <c>null</c> when nothing has failed.</summary>
    public string? RoleError { get => _roleError; private set => SetProperty(ref _roleError, value); }

    /// <summary>The Notes section's own files, oldest first.</summary>
    public IReadOnlyList<LiveProfileAttachment> AboutFiles => LiveProfileStore.AboutFiles(Attachments);

    /// <summary>The Role &amp; work files, oldest first.</summary>
    public IReadOnlyList<LiveProfileAttachment> RoleFiles => LiveProfileStore.RoleFiles(Attachments);

    /// <summary>The Notes section's files as one hash — the key the answer profile uses.</summary>
    public string? AboutHash => LiveProfileStore.FilesHash(AboutFiles);

    /// <summary>The Notes section's files paired with their real paths, for delegating work (prepared answers, etc.) off the UI thread.</summary>
    public IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> AboutAttachedFiles
    {
        get
        {
            // Without a cache folder there are no real paths, so callers get an empty list.
            if (_cacheDirectory is not { } dir) return [];

            return AboutFiles.Select(a => (a, LiveProfileStore.FilePath(a, dir))).ToArray();
        }
    }

    /// <summary>The Role files paired with their real paths, for delegating work (prepared answers, etc.) off the UI thread.</summary>
    private IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> RoleAttachedFiles
    {
        get
        {
            if (_cacheDirectory is not { } dir) return [];

            return RoleFiles.Select(a => (a, LiveProfileStore.FilePath(a, dir))).ToArray();
        }
    }

    /// <summary>
    /// Both role caches are keyed on the role files' hash and become null when there are no role
    /// files.
    /// </summary>
    private void ReadRoleCaches()
    {
        if (_cacheDirectory is not { } dir) return;

        string? roleHash = LiveProfileStore.FilesHash(RoleFiles);
        RoleNotes = roleHash is null ? null : LiveProfileStore.ReadRole(dir, roleHash);
        string? h = LiveProfileStore.FilesHash(RoleFiles);
        PracticeRoleBank = h is null ? null : LiveProfileStore.ReadPracticeRole(dir, h);
    }

    // ---------------- prepared-point labelling (AI) ----------------

    /// <summary>Whether prepared answers are being labelled right now.</summary>
    public bool IsLabelingPreparedAnswers { get => _isLabelingPreparedAnswers; private set => SetProperty(ref _isLabelingPreparedAnswers, value); }

    /// <summary>The current prepared answers, or <c>null</c> when there are none for the current files.</summary>
    public PreparedBankFile? PracticeBank
    {
        get
        {
            PreparedBankFile? f = Prepared;
            // Prepared can briefly hold a bank for older files; this filters it out.
            return f is not null && f.FilesHash == AboutHash ? f : null;
        }
    }

    /// <summary>The cached role QA-bank, or <c>null</c>.</summary>
    public PracticeRoleBankFile? PracticeRoleBank { get => _practiceRoleBank; private set => SetProperty(ref _practiceRoleBank, value); }
    /// <summary>Whether the role bank is being generated right now.</summary>
    public bool IsPreparingPracticeRole { get => _isPreparingPracticeRole; private set => SetProperty(ref _isPreparingPracticeRole, value); }
    /// <summary>The reason the role bank could not be generated, or <c>null</c>.</summary>
    public string? PracticeRoleError { get => _practiceRoleError; private set => SetProperty(ref _practiceRoleError, value); }

    /// <summary>Prepare the practice questions (labels, role bank) for the current CV and
    /// role files. Safe to call repeatedly: each step checks the current file set.</summary>
    public void PreparePracticeQuestions()
    {
        if (!RunsPracticePreparation) return;
        LabelPreparedAnswers();
        EnsurePracticeRoleBank(force: false);
    }

    /// <summary>Retry practice preparation after a cancellation or a failure.</summary>
    public void RetryPracticePreparation()
    {
        if (!RunsPracticePreparation) return;
        // Only the labelling failure marker is cleared, and only when no labelling run is in
        // flight.
        if (_labelCts is null && _labelFailedHash is not null) _labelFailedHash = null;
        PreparePracticeQuestions();
    }

    /// <summary>Label the current prepared answers (one AI call). Safe to call repeatedly; each
    /// call checks the current files. Banks older than version 3 are brought up to date; current
    /// banks label only their unlabelled points, once per hash.</summary>
    public void LabelPreparedAnswers()
    {
        if (!_settings().UseAINotes) return;
        if (_cacheDirectory is not { } dir) return;
        if (AboutHash is not { } hash) return;
        if (Prepared is not { } f || f.FilesHash != hash) return;
        // Nothing starts while labelling or answer preparation is running, since a new bank would
        // replace the one being labelled, nor after a failure for this same hash.
        if (_labelCts is not null || _preparedCts is not null || _labelFailedHash == hash) return;

        IReadOnlyList<PreparedPoint> pending = Answer.PreparedBankLabeler.Unlabelled(f.Points);
        bool upgrade = f.Version < 3;

        // A current-version bank is labelled at most once per hash, which ends the repeat call
        // from RunLabelAsync even if some points stay unlabelled; a bank older than version 3 is
        // always brought up to date.
        if (!upgrade && (pending.Count == 0 || _relabelledHashes.Contains(hash))) return;

        // An older bank with nothing pending is still rewritten in the current form.
        if (pending.Count == 0)
        {
            var normalized = Answer.PreparedBankLabeler.Apply(new Dictionary<string, Answer.PreparedBankLabeler.Label>(), f);
            try { LiveProfileStore.WritePrepared(dir, normalized); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Prepared = normalized;
            return;
        }
        if (_makePrepareClient() is not { } client) return;

        // Only runs on current banks are recorded, so an upgrade run does not use up the single
        // labelling allowed for the hash.
        if (!upgrade) _relabelledHashes.Add(hash);
        var cts = _labelCts = new CancellationTokenSource();
        IsLabelingPreparedAnswers = true;
        // The file generation is captured so the result is discarded if the file set changes
        // before the AI call returns.
        _ = RunLabelAsync(pending, hash, _filesGeneration, client, cts, dir);
    }

    private async Task RunLabelAsync(
        IReadOnlyList<PreparedPoint> pending, string hash, int generation,
        IAnswerStreaming client, CancellationTokenSource cts, string dir)
    {
        IReadOnlyDictionary<string, Answer.PreparedBankLabeler.Label>? labels = null;
        TimeSpan timeout = _prepareTimeout;
        try
        {
            // Task.Run keeps the AI call, including any synchronous start, off the UI thread;
            // passing the token makes a cancel before it starts surface as
            // OperationCanceledException.
            labels = await Task.Run(() =>
                Answer.PreparedBankLabeler.LabelsAsync(pending, client, timeout, cts.Token), cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { labels = null; }
        finally { (client as IDisposable)?.Dispose(); }

        // Stale results are dropped, and only the run whose token is still current clears the
        // indicator.
        if (cts.IsCancellationRequested || _filesGeneration != generation || _labelCts != cts) return;
        _labelCts = null; IsLabelingPreparedAnswers = false;

        // Marks the hash as failed so it is not retried automatically; RetryPracticePreparation or
        // a freshly written bank clears the marker.
        if (labels is null) { _labelFailedHash = hash; _relabelledHashes.Remove(hash); return; }

        // The user may have removed points while the AI call ran; re-read the current bank and
        // apply labels to whatever is there.
        var current = Prepared;
        if (current is null || current.FilesHash != hash) return;
        var updated = Answer.PreparedBankLabeler.Apply(labels, current);
        try { LiveProfileStore.WritePrepared(dir, updated); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Prepared = updated;
        // Runs again for any points still pending; for a current bank the once-per-hash set stops
        // this from looping.
        if (RunsPracticePreparation) LabelPreparedAnswers();
    }

    private void CancelLabelling()
    {
        // Nulling the field makes the running task's _labelCts check fail, so its late result is
        // thrown away.
        _labelCts?.Cancel(); _labelCts = null;
        IsLabelingPreparedAnswers = false;
    }

    /// <summary>Generate the role QA-bank (one value-aligned pass) and cache it; safe to call repeatedly.</summary>
    public void EnsurePracticeRoleBank(bool force)
    {
        if (!_settings().UseAINotes) return;
        if (_cacheDirectory is not { } dir) return;
        if (LiveProfileStore.FilesHash(RoleFiles) is not { } hash) return;

        if (!force)
        {
            if (_practiceRoleCts is not null || _practiceRoleFailedHash == hash) return;
            // Version 3 and up counts as current; an older cached bank is regenerated.
            if (PracticeRoleBank is { } cached && cached.FilesHash == hash && cached.Version >= 3) return;

            // Another live window may already have a current bank on disk.
            var onDisk = LiveProfileStore.ReadPracticeRole(dir, hash);
            // An older bank found on disk is shown while a current one is generated.
            if (onDisk is not null) { PracticeRoleBank = onDisk; if (onDisk.Version >= 3) return; }
        }
        if (_makePrepareClient() is not { } client) return;

        // A forced call may overlap a running one; cancelling it means only the newest run writes
        // the bank.
        _practiceRoleCts?.Cancel();
        var cts = _practiceRoleCts = new CancellationTokenSource();
        PracticeRoleError = null; IsPreparingPracticeRole = true;

        // Files, paths and notes are read here on the calling thread, so the background work never
        // touches this service's state.
        IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files = RoleAttachedFiles;
        string[] aboutPaths = AboutAttachedFiles.Select(f => f.Path).ToArray();
        string? notesText = Notes?.Text;
        _ = RunPracticeRoleAsync(files, aboutPaths, notesText, hash, _filesGeneration, client, cts, dir);
    }

    private async Task RunPracticeRoleAsync(
        IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files, IReadOnlyList<string> aboutPaths, string? notesText,
        string hash, int generation, IAnswerStreaming client, CancellationTokenSource cts, string dir)
    {
        IResumeTextExtracting extractor = _extractor;
        TimeSpan timeout = _prepareTimeout;
        PracticeRoleBankFile? bank = null;
        string? error = null;
        try
        {
            (bank, error) = await Task.Run(async () =>
            {
                var sources = new List<ProfileNotes.Source>();
                var attachedNames = new List<string>();
                var denied = new List<string>();
                foreach ((LiveProfileAttachment attachment, string path) in files)
                {
                    try
                    {
                        var output = extractor.RoleBankSource(path);
                        // File names are redacted before they are sent; deny terms are gathered
                        // from every readable role file.
                        sources.Add(new(LiveResumeProfile.Redact(attachment.Name), output.WorkText));
                        attachedNames.Add(attachment.Name);
                        denied.AddRange(output.DenyTerms);
                    }
                    catch (ResumeLoadException) { }
                }
                var aboutDenied = new List<string>();
                foreach (var path in aboutPaths)
                {
                    // About files contribute only their deny terms here, not their text.
                    try { aboutDenied.AddRange(extractor.NotesSource(path).DenyTerms); }
                    catch (ResumeLoadException) { }
                }
                // When no role file yields text, no AI call is made and this message becomes the
                // error.
                if (sources.Count == 0) return (null, "No text found in the job or thesis description.")!;
                try
                {
                    ValneLio.Live.Profile.PracticeRoleBank.Generated generated = await ValneLio.Live.Profile.PracticeRoleBank
                        .GenerateBankAsync(
                            sources, aboutDenied, notesText, client, MaxNotesUserTextChars,
                            attachedNames, denied,
                            timeout, cts.Token)
                        .ConfigureAwait(false);
                    return (new PracticeRoleBankFile(hash, LiveProfileStore.IsoNow(), generated.Questions, generated.Jobs), (string?)null);
                }
                catch (ValneLio.Live.Answer.PreparedAnswersException ex) { return (null, ex.Message); }
            }, cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { error = "Couldn’t prepare practice questions for the role right now."; }
        finally { (client as IDisposable)?.Dispose(); }

        // Same guard as for labelling: a cancelled, outdated or replaced run changes nothing.
        if (cts.IsCancellationRequested || _filesGeneration != generation || _practiceRoleCts != cts) return;
        _practiceRoleCts = null; IsPreparingPracticeRole = false;
        if (bank is not null)
        {
            // A failed write is ignored; the bank is still used in memory for this session.
            try { LiveProfileStore.WritePracticeRole(dir, bank); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ArgumentException) { }
            PracticeRoleBank = bank; _practiceRoleFailedHash = null;
        }
        else { PracticeRoleError = error ?? "Couldn’t prepare practice questions for the role right now."; _practiceRoleFailedHash = hash; }
    }


    /// <summary>Move a file between the Notes section and Role &amp; work, dropping the hint that prompted the move.</summary>
    public void SetKind(string id, ContextFileKind kind)
    {
        // The hint is dropped even when the move turns out to do nothing.
        if (KindHint?.Id == id) KindHint = null;

        string? dir = _cacheDirectory;
        // An unknown id or an unchanged kind writes nothing.
        if (dir is null || Attachments.FirstOrDefault(a => a.Id == id) is not { } attachment || attachment.Kind == kind) return;

        IReadOnlyList<LiveProfileAttachment> moved = LiveProfileStore.Moved(Attachments, id, kind);
        // A failed write is ignored; the move still applies in memory and on disk the old kinds
        // remain until the next successful write.
        try { LiveProfileStore.WriteAttachments(moved, dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Moving a file changes both the About and the role hash, so all dependent work is reset.
        SetFiles(moved);
    }

    /// <summary>Dismiss the file-kind hint without moving anything.</summary>
    public void DismissKindHint() => KindHint = null;

    /// <summary>Regenerate the role notes now.</summary>
    public Task RegenerateRoleAsync() => LoadRoleAsync(force: true);

    private async Task LoadRoleAsync(bool force)
    {
        if (_cacheDirectory is not { } dir || LiveProfileStore.FilesHash(RoleFiles) is not { } hash)
        {
            RoleNotes = null;
            RoleError = null;
            return;
        }

        bool useAI = _settings().UseAINotes;
        LiveProfileNotesKind kind = useAI ? LiveProfileNotesKind.Ai : LiveProfileNotesKind.Keywords;
        // Edited notes are kept whatever the mode; unedited notes are rebuilt when the AI setting
        // no longer matches their kind.
        if (!force && RoleNotes is { } current && current.FilesHash == hash
            && (current.Edited || current.Kind == kind)) return;
        // Another live window may already have written matching role notes.
        if (!force && LiveProfileStore.ReadRole(dir, hash) is { } onDisk && (onDisk.Edited || onDisk.Kind == kind))
        {
            RoleNotes = onDisk;
            return;
        }

        int generation = _filesGeneration;

        IsPreparingRole = true;
        try
        {
            IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files = RoleAttachedFiles;
            // A null client makes the generator work without AI.
            LiveProfileGenerator generator = MakeGenerator(useAI ? _makeNotesClient() : null);
            TimeSpan timeout = _roleTimeout;
            (LiveRoleNotes? roleNotes, string? error, _) = await Task.Run(
                () => generator.RoleAsync(files, useAI, timeout));

            // Results for an older file set or a flipped AI setting are dropped; the finally still
            // clears the indicator.
            if (generation != _filesGeneration || _settings().UseAINotes != useAI) return;

            // Set even when null, so a success clears an earlier error, while RoleNotes keep their
            // old value when nothing was built.
            RoleError = error;
            if (roleNotes is not { } built) return;

            RoleNotes = built;
            try { LiveProfileStore.WriteRole(dir, built); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        finally { IsPreparingRole = false; }
    }

    // ---------------- prepared answers (AI) ----------------

    /// <summary>The current prepared answers, or <c>null</c> when there are none for the current files.</summary>
    public ValneLio.Live.Answer.PreparedBankFile? Prepared
    {
        get => _prepared;
        private set { if (SetProperty(ref _prepared, value)) OnPropertyChanged(nameof(PracticeBank)); }
    }

    /// <summary><c>(processed, total)</c> while prepared answers are being written; <c>null</c> when idle or already written.</summary>
    public (int Done, int Total)? PreparingProgress { get => _preparingProgress; private set { if (SetProperty(ref _preparingProgress, value)) OnPropertyChanged("IsPreparingAnswers"); } }
    public bool IsPreparingAnswers => PreparingProgress is not null;

    /// <summary>The last prepared-answers failure, or <c>null</c> when it ran fine (or none is running). Not a notes failure: whatever else was prepared still applies.</summary>
    public string? PreparedError { get => _preparedError; private set => SetProperty(ref _preparedError, value); }

    /// <summary>Prepare interview answers for the current files if they are missing or stale. Safe to call repeatedly: each call checks the current files.</summary>
    public void EnsurePreparedAnswers(bool force)
    {
        if (!_settings().UseAINotes) return;
        if (_cacheDirectory is not { } dir) return;
        if (AboutHash is not { } hash) return;

        // Without force, nothing starts when the bank already matches, a run is in flight, or this
        // hash already failed.
        if (!force && (Prepared?.FilesHash == hash || _preparedCts is not null || _preparedFailedHash == hash)) return;
        if (_makePrepareClient() is not { } client) return;

        _preparedCts?.Cancel();
        // Labelling is cancelled because the bank it would label is about to be replaced.
        CancelLabelling();
        var cts = _preparedCts = new CancellationTokenSource();
        PreparedError = null;
        // (0, 0) marks a started run before a total is known; Progress only applies while this
        // stays non-null.
        PreparingProgress = (0, 0);

        IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files = AboutAttachedFiles;
        string? notesText = Notes?.Text;
        int generation = _filesGeneration;
        // Captured on the calling thread; when there is none, progress is applied directly on the
        // worker thread.
        var ui = SynchronizationContext.Current;

        // Progress arrives off the UI thread; it is applied on the UI context when there is one.
        void Progress(int done, int total)
        {
            void Apply()
            {
                // Checks generation, token and non-null so a post that arrives after the run ended
                // or was replaced does not revive the indicator.
                if (_filesGeneration == generation && !cts.IsCancellationRequested && PreparingProgress is not null) PreparingProgress = (done, total);
            }

            if (ui is null) Apply();
            else ui.Post(static s => ((Action)s!)(), Apply);
        }

        _ = RunPrepareAsync(files, notesText, hash, generation, client, cts, Progress, dir);
    }

    private async Task RunPrepareAsync(IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files,
        string? notesText, string hash, int generation, IAnswerStreaming client, CancellationTokenSource cts, Action<int, int> progress, string dir)
    {
        IResumeTextExtracting extractor = _extractor;
        TimeSpan timeout = _prepareTimeout;
        Answer.PreparedBankFile? bank = null;
        string? error = null;
        try
        {
            (bank, error) = await Task.Run(async () =>
            {
                var sources = new List<ProfileNotes.Source>();
                var denied = new List<string>();
                foreach ((LiveProfileAttachment attachment, string path) in files)
                {
                    try
                    {
                        var output = extractor.NotesSource(path);
                        sources.Add(new(LiveResumeProfile.Redact(attachment.Name), output.WorkText));
                        denied.AddRange(output.DenyTerms);
                    }
                    catch (ResumeLoadException) { } // unreadable right now: skip it, the rest still prepare
                }
                // Every About file was unreadable: no AI call is made.
                if (sources.Count == 0) return (null, "No work content found in the resume.")!;
                try
                {
                    IReadOnlyList<ValneLio.Live.Answer.PreparedPoint> points = await ValneLio.Live.Answer.PreparedAnswersGenerator
                        .GenerateAsync(sources, denied, notesText, client, MaxNotesUserTextChars, timeout, progress, cts.Token)
                        .ConfigureAwait(false);
                    // New banks are written at version 3, the version labelling and role-bank
                    // checks treat as current, so they never take the upgrade path.
                    return (new ValneLio.Live.Answer.PreparedBankFile(
                        hash,
                        LiveProfileStore.IsoNow(),
                        points,
                        3), (string?)null);
                }
                catch (ValneLio.Live.Answer.PreparedAnswersException ex) { return (null, ex.Message); }
            }, cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            error = "Couldn’t prepare answers right now.";
        }
        finally { (client as IDisposable)?.Dispose(); }

        // The file set changed while this ran, or a newer run replaced this one: leave the new
        // run's progress and indicator alone.
        if (cts.IsCancellationRequested || _filesGeneration != generation || _preparedCts != cts) return;
        // Only the current run clears the progress and its own token.
        _preparedCts = null; PreparingProgress = null;
        if (bank is not null)
        {
            // A failed write is ignored; the new bank is still used in memory.
            try { LiveProfileStore.WritePrepared(dir, bank); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Prepared = bank; _preparedFailedHash = null;
            // Prime the semantic embedding model off the first-Ask path while the user is still setting up.
            _embedding?.Prepare();
            // Newly generated prepared answers need labelling even if the previous labelling
            // run was cancelled — drop any failed-hash marker for this hash, and forget any
            // previous labelling so a rebuilt same-hash bank is labelled again.
            _labelFailedHash = null;
            _relabelledHashes.Remove(hash);
            // Label the new prepared answers for the practice view only when practice preparation runs.
            if (RunsPracticePreparation) LabelPreparedAnswers();
        }
        else { PreparedError = error ?? "Couldn’t prepare answers right now."; _preparedFailedHash = hash; }
    }

    /// <summary>Regenerate the prepared answers now.</summary>
    public void RegeneratePreparedAnswers() => EnsurePreparedAnswers(force: true);

    /// <summary>
    /// Remove one generated question — and its point when it was the last — from
    /// the prepared answers, and rewrite them.
    /// </summary>
    public void RemovePreparedQuestion(string id)
    {
        if (Prepared is not { } bank || _cacheDirectory is not { } dir) return;

        // Every question with this id is removed from every point, and points left with no
        // questions are dropped.
        var points = bank.Points
            .Select(point => point with { Qa = point.Qa.Where(q => q.Id != id).ToArray() })
            .Where(point => point.Qa.Count > 0)
            .ToArray();
        // When the last question goes, the bank file is deleted rather than written empty.
        if (points.Length == 0)
        {
            LiveProfileStore.RemovePrepared(dir);
            Prepared = null;
            return;
        }

        // CreatedAt and FilesHash stay the same, so the matching cache only notices this change
        // through QuestionCount.
        var updated = bank with { Points = points };
        try { LiveProfileStore.WritePrepared(dir, updated); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Prepared = updated;
    }

    /// <summary>The matching layer over the current prepared answers, or <c>null</c> when there are none.
    /// The index is cached, so it is not rebuilt per lookup.</summary>
    public async Task<ValneLio.Live.Answer.PreparedAnswerBank?> PreparedBankAsync()
    {
        ValneLio.Live.Answer.PreparedBankFile? file = Prepared;
        // A bank left over from an earlier file set yields nothing.
        if (file is null || file.FilesHash != AboutHash) return null;

        var embedder = _embedding?.Current;
        if (embedder is null) _embedding?.Prepare(); // first miss primes the next index; this one stays lexical
        // The cached index is reused only when it was built from the same bank and with the same
        // embedder availability, so a lexical index is rebuilt once the embedder is ready.
        if (_bankCache is { } cached && cached.CreatedAt == file.CreatedAt
            && cached.FilesHash == file.FilesHash && cached.QuestionCount == file.QuestionCount
            && cached.Semantic == (embedder is not null)) return cached.Bank;

        IReadOnlyList<ValneLio.Live.Answer.PreparedPoint> points = file.Points;
        // Building the index runs off the UI thread.
        var bank = await Task.Run(() => new ValneLio.Live.Answer.PreparedAnswerBank(points, embedder));
        _bankCache = (file.CreatedAt, file.FilesHash, file.QuestionCount, embedder is not null, bank);
        return bank;
    }

    // ---------------- Attachments ----------------

    /// <summary>The attached files, oldest first; at most 5.</summary>
    public IReadOnlyList<LiveProfileAttachment> Attachments { get => _attachments; private set => SetProperty(ref _attachments, value); }
    /// <summary>
    /// Starts empty; without a cache folder it stays that way.
    /// </summary>
    private IReadOnlyList<LiveProfileAttachment> _attachments = [];

    // ---------------- Notes ----------------

    /// <summary>Which file set the notes refer to.</summary>
    public LiveProfileNotes? Notes { get => _notes; private set { if (SetProperty(ref _notes, value)) RaiseDerived(); } }

    /// <summary><c>true</c> while a load is queued or running.</summary>
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    /// <summary><c>true</c> while the resume text is being read and the model is working.</summary>
    public bool IsPreparingNotes { get => _isPreparingNotes; private set => SetProperty(ref _isPreparingNotes, value); }
    /// <summary>The last notes failure, or <c>null</c> when it ran fine (or none is running).</summary>
    public string? NotesError { get => _notesError; private set => SetProperty(ref _notesError, value); }
    /// <summary>The reason attaching was refused or failed in part; cleared by the next attach.</summary>
    public string? AttachMessage { get => _attachMessage; private set => SetProperty(ref _attachMessage, value); }
    /// <summary>A one-time notice that an older setup was used instead of what it said. Cleared by the next attach.</summary>
    public string? LegacyNotice { get => _legacyNotice; private set => SetProperty(ref _legacyNotice, value); }
    /// <summary>Whether the last attach changed files the user had edited notes for, waiting on a choice.</summary>
    public bool NeedsReplaceConfirmation { get => _needsReplaceConfirmation; private set => SetProperty(ref _needsReplaceConfirmation, value); }

    /// <summary><c>false</c> at the five-file limit.</summary>
    public bool CanAddFiles => Attachments.Count < 5;

    /// <summary>Same hash as the answer profile, so a seeded round's context matches the summary beside it.</summary>
    public string? FilesHash => LiveProfileStore.FilesHash(Attachments);

    /// <summary><see cref="Attachments"/> paired with the real path of each one, for delegating parsing off the UI thread.</summary>
    public IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> AttachedFiles
    {
        get
        {
            if (_cacheDirectory is not {  } dir) return [];

            return Attachments.Select(a => (a, LiveProfileStore.FilePath(a, dir))).ToArray();
        }
    }

    /// <summary>The cache folder, so a window can delegate file parsing to a background thread. <c>null</c> in tests.</summary>
    public string? CacheDirectory => _cacheDirectory;

    /// <summary>Raised when the file set changes (add, remove, or load), so the pin panel can offer re-seeding/clearing the qa-bank.</summary>
    public event Action? FilesChanged;

    /// <summary>Everything profiling produced for the current notes.</summary>
    public ResumeProfileResult? Result => LiveProfileNotesLogic.Result(Notes, Attachments.Count > 0, RoleNotes?.Notes);

    /// <summary>The summary.</summary>
    public string? WhatIsSent => Result?.Profile;

    /// <summary>The mode those notes recommend for the persona — the auto style, when nothing is chosen explicitly.</summary>
    public AnswerMode? RecommendedAnswerStyle => Result?.SuggestedMode;

    // ---------------- Attach ----------------

    /// <summary>
    /// Copies the chosen files into the cache folder and regenerates notes, in the order chosen.
    /// A file that is too large, unreadable, or a sixth one on the way to a full set does not stop
    /// the rest of the batch; <see cref="AttachMessage"/> reports what was skipped.
    /// </summary>
    /// <returns>How many files were added.</returns>
    public async Task<int> AddFilesAsync(IReadOnlyList<string> paths, ContextFileKind? kind = null)
    {
        // Both are cleared even when the call returns early below.
        AttachMessage = null;
        KindHint = null;
        if (_cacheDirectory is not {  } dir || paths.Count == 0) return 0;

        // Copying and pulling text out are both file I/O; the rest — including generating notes — starts from that.
        IReadOnlyList<LiveProfileAttachment> before = Attachments;
        (List<LiveProfileAttachment> all, LiveProfileAttachError? trouble, (string Id, ContextFileKind Kind)? hint) = await Task.Run(() =>
        {
            // The working list grows as files are copied, so each copy sees the earlier ones in
            // the same batch.
            var all = before.ToList();
            LiveProfileAttachError? trouble = null;
            (string Id, ContextFileKind Kind)? hint = null;
            foreach (string path in paths)
            {
                try
                {
                    LiveProfileAttachment added = LiveProfileStore.CopyIn(path, all, dir, kind: kind);
                    all.Add(added);
                    // Only when a kind was chosen explicitly, and only the first mismatch in a
                    // batch becomes the hint.
                    if (kind is { } chosen && hint is null)
                    {
                        ContextFileKind guessed = ContextFileKinds.GuessFile(path);
                        if (guessed != chosen) hint = (added.Id, guessed);
                    }
                }
                catch (LiveProfileAttachException ex) { trouble ??= ex.Error; }
            }

            return (all, trouble, hint);
        });
        AttachMessage = trouble?.Message;
        // For example, 3 files before and 5 after gives 2 added.
        int added2 = all.Count - before.Count;
        if (added2 <= 0) return 0;

        // A failed write must not leave the copies in the folder with no record of them, nor the old record half-updated.
        try { LiveProfileStore.WriteAttachments(all, dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only this batch's copies are deleted; earlier files stay.
            foreach (LiveProfileAttachment copy in all.Skip(before.Count)) LiveProfileStore.DeleteCopy(copy, dir);
            AttachMessage = new LiveProfileAttachError(LiveProfileAttachErrorKind.Unreadable, Path.GetFileName(paths[0])).Message;
            return 0;
        }

        // The legacy notice and the new hint change only after the record was written.
        LegacyNotice = null;
        KindHint = hint;
        SetFiles(all);
        return added2;
    }

    /// <summary>Removes one file by its stable id; removing every file discards the notes and points at the default style again.</summary>
    public void RemoveFile(string id)
    {
        // An unknown id changes nothing, not even AttachMessage.
        if (_cacheDirectory is not {  } dir || Attachments.FirstOrDefault(a => a.Id == id) is not {  } attachment) return;

        AttachMessage = null;
        if (KindHint?.Id == id) KindHint = null;
        LiveProfileAttachment[] remaining = Attachments.Where(a => a.Id != id).ToArray();
        // A failed write is ignored; the copy is still deleted and the file leaves the list in
        // memory.
        try { LiveProfileStore.WriteAttachments(remaining, dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        LiveProfileStore.DeleteCopy(attachment, dir);
        // An About file removes the generated notes and prepared answers; a role file removes the
        // role bank.
        if (attachment.Kind == ContextFileKind.AboutMe)
        {
            LiveProfileStore.RemoveGenerated(dir);
            LiveProfileStore.RemovePrepared(dir);
        }
        else LiveProfileStore.RemovePracticeRole(dir);
        SetFiles(remaining);
    }

    /// <summary>Swaps in a new file set, retiring the state that no longer applies.</summary>
    private void SetFiles(IReadOnlyList<LiveProfileAttachment> list)
    {
        // A pending edit is written before the file set changes, so regeneration starts from the
        // text on screen.
        FlushNotes();
        Attachments = list;
        // Any run started before this sees a different generation and discards its result.
        _filesGeneration++;
        NeedsReplaceConfirmation = false;
        NotesError = null;
        RaiseFiles();
        StartLoad(force: false);
    }

    /// <summary>Everything that must follow a change of the file set: cancels in-flight work,
    /// rereads the dependent caches and raises the dependent properties.</summary>
    private void RaiseFiles()
    {
        // Nulling each token makes the running task's ownership check fail.
        _preparedCts?.Cancel(); _preparedCts = null;
        PreparingProgress = null; PreparedError = null;
        CancelLabelling();
        _practiceRoleCts?.Cancel(); _practiceRoleCts = null; IsPreparingPracticeRole = false; PracticeRoleError = null;
        // With no role files left, the cached role bank is deleted.
        if (LiveProfileStore.FilesHash(RoleFiles) is null && _cacheDirectory is { } roleDir) LiveProfileStore.RemovePracticeRole(roleDir);
        string? hash = AboutHash;
        if (_cacheDirectory is { } dir && hash is not null) Prepared = LiveProfileStore.ReadPrepared(dir, hash);
        else Prepared = null;
        RoleError = null;
        ReadRoleCaches();
        OnPropertyChanged(nameof(CanAddFiles));
        OnPropertyChanged(nameof(FilesHash));
        OnPropertyChanged(nameof(AttachedFiles));
        OnPropertyChanged(nameof(AboutFiles));
        OnPropertyChanged(nameof(RoleFiles));
        OnPropertyChanged(nameof(AboutHash));
        OnPropertyChanged(nameof(AboutAttachedFiles));
        RaiseDerived();
        FilesChanged?.Invoke();
    }

    // ---------------- Editing ----------------

    /// <summary>Stores edited notes; clears them when they are all whitespace. Returns the value the editor should display.</summary>
    public string EditNotes(string text)
    {
        // Edits are refused while notes are being generated; the editor keeps showing the current
        // text.
        if (IsPreparingNotes) return Notes?.Text ?? "";

        string current = Notes?.Text ?? "";
        string accepted = LiveProfileNotesLogic.AcceptedEdit(text, current);
        if (accepted == current) return current;

        // Typing with no notes yet starts manual notes keyed to the current About files.
        LiveProfileNotes entry = Notes ?? new LiveProfileNotes("", AboutHash, null, Edited: true);
        Notes = entry with { Text = accepted, Edited = true };
        _notesWritePending = true;

        // Each keystroke restarts this delay, so a burst of typing becomes a single write once it settles.
        _pendingNotesWrite?.Cancel();
        var delay = _pendingNotesWrite = new CancellationTokenSource();
        _ = DelayedFlushAsync(delay.Token);

        return accepted;
    }

    /// <summary>Waits out the save delay, then writes the pending edit — unless a key, a reload, or a file change gets there first.</summary>
    private async Task DelayedFlushAsync(CancellationToken token)
    {
        try { await Task.Delay(_notesSaveDelay, token); }
        catch (OperationCanceledException) { return; }
        // Checked again because a key can cancel the token after the delay finished but before
        // this continuation ran.
        if (!token.IsCancellationRequested) FlushNotes();
    }

    /// <summary>
    /// Writes a pending edit now, and cancels the delayed write.
    /// Called before anything that reads them back or generates from them, so neither works on
    /// an older version than the one on screen.
    /// </summary>
    public void FlushNotes()
    {
        _pendingNotesWrite?.Cancel();
        _pendingNotesWrite = null;
        if (!_notesWritePending) return;

        _notesWritePending = false;
        // The pending flag is cleared even when there is nothing to write or nowhere to write it.
        if (Notes is not {} notes || _cacheDirectory is not {} dir) return;

        try { LiveProfileStore.WriteNotes(notes, dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Always generates fresh notes for the current files.</summary>
    public Task RegenerateAsync()
    {
        NeedsReplaceConfirmation = false;
        return StartLoad(force: true);
    }

    /// <summary>Generates fresh notes over the edited ones. The user has already confirmed.</summary>
    public void ReplaceEditedNotes()
    {
        NeedsReplaceConfirmation = false;
        StartLoad(force: true);
    }

    /// <summary>Keeps the edited notes, re-keying them against the files now present.</summary>
    public void KeepEditedNotes()
    {
        NeedsReplaceConfirmation = false;
        if (Notes is not {} notes) return;

        // Notes are keyed on the About files' hash, not the hash over all attachments.
        SetNotes(notes with { FilesHash = AboutHash });
    }

    private void SetNotes(LiveProfileNotes? notes)
    {
        // A pending delayed edit would otherwise write the old text back once it fired.
        _pendingNotesWrite?.Cancel();
        _pendingNotesWrite = null;
        _notesWritePending = false;

        Notes = notes;
        if (_cacheDirectory is not {} dir) return;

        try
        {
            if (notes is {} n) LiveProfileStore.WriteNotes(n, dir);
            else LiveProfileStore.RemoveNotes(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ---------------- Activation ----------------

    /// <summary>The profile for activation, waiting at most the activation timeout for notes.</summary>
    public async Task<ResumeProfileResult?> ProfileAsync()
    {
        FlushNotes();
        // Waits for the load or the timeout, whichever comes first; the load keeps running in the
        // background.
        await Task.WhenAny(StartLoad(force: false), Task.Delay(_activationTimeout));
        if (Result?.Profile is not null) return Result;

        // No notes yet: fall back to keywords from the files, with the role notes.
        if (Notes is null && AboutFiles.Count > 0 && _cacheDirectory is { } dir && AboutHash is { } hash)
        {
            IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files = AboutAttachedFiles;
            // A null client builds the keyword fallback without AI.
            LiveProfileGenerator generator = MakeGenerator(null);
            string? role = RoleNotes?.Notes;
            return await Task.Run(() => LiveProfileNotesLogic.Result(generator.Keywords(files, hash, null).Notes, true, role));
        }

        return Result;
    }

    /// <summary>Loads (or regenerates) unless a load is already running.</summary>
    public void Preload() => StartLoad(force: false);

    // ---------------- Loading ----------------

    private int _loadCounter;
    private int _loadsRunning;
    private int? _queuedId;
    private Task? _queuedTask;
    private bool _notesWritePending;
    private CancellationTokenSource? _pendingNotesWrite;
    private int _filesGeneration;

    private Task StartLoad(bool force)
    {
        // A non-forced load that is already queued serves every other non-forced caller.
        if (!force && _queuedId is not null && _queuedTask is not null) return _queuedTask;

        int id = ++_loadCounter;
        // Each load awaits the one before it, so loads never overlap and always finish in the
        // order they were started.
        Task previous = _lastLoad;
        _loadsRunning++;
        IsLoading = true;
        if (!force) _queuedId = id;
        Task task = RunLoadAsync(previous, id, force);
        _lastLoad = task;
        // Only a non-forced load is stored as the shared queued task that later non-forced callers
        // get back.
        if (!force && _queuedId == id) _queuedTask = task;
        return task;
    }

    private async Task RunLoadAsync(Task previous, int id, bool force)
    {
        // Yields before anything else so StartLoad has stored this task in _lastLoad and
        // _queuedTask before the body can clear the queue slot; without it, an already finished
        // previous load would let the body run first and the slot would be cleared before it was
        // set.
        await Task.Yield();
        // A failed earlier load does not stop this one.
        try { await previous; }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        // Clear the queue slot only once this id is the one running.
        if (_queuedId == id) { _queuedId = null; _queuedTask = null; }
        try
        {
            await LoadAsync(force);
            await LoadRoleAsync(force: false);
            // Prepare only after the notes generation above, and only when this service prepares answers.
            if (_preparesAnswers) EnsurePreparedAnswers(force: false);
            if (RunsPracticePreparation) { LabelPreparedAnswers(); EnsurePracticeRoleBank(force: false); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        finally
        {
            // A counter rather than a flag, so IsLoading stays true while any queued or running
            // load remains.
            _loadsRunning--;
            IsLoading = _loadsRunning > 0;
        }
    }

    private async Task LoadAsync(bool force)
    {
        // Migration runs first, so a legacy resume has joined the files before the notes action is
        // chosen from the About hash.
        await MigrateIfNeededAsync();

        bool useAI = _settings().UseAINotes;
        string? hash = AboutHash;
        // A forced load with no About files falls back to the normal action rather than generating
        // from nothing.
        LiveProfileNotesAction action = force && hash is not null ? LiveProfileNotesAction.Generate : LiveProfileNotesLogic.Action(Notes, hash, useAI);
        switch (action)
        {
            case    LiveProfileNotesAction.None: return;
            case LiveProfileNotesAction.ConfirmReplace:
                NeedsReplaceConfirmation = true;
                return;
            case LiveProfileNotesAction.Clear:
                NotesError = null;
                SetNotes(null);
                return;
            case LiveProfileNotesAction.Detach:
                if (Notes is {} detached) SetNotes(detached with { FilesHash = null, Kind = null });
                return;
            case LiveProfileNotesAction.Generate:
                int generation = _filesGeneration;
                var result = await GenerateAsync(useAI, bypassCache: force);
                // The result is dropped if the files changed or the AI setting flipped while
                // generating; a newer load will handle the new state.
                if (generation != _filesGeneration || _settings().UseAINotes != useAI) return;

                NotesError = result.Error;
                if (result.Notes is {} generated) SetNotes(generated);
                // Keep edited notes detached when generation fails; clear only what was never edited.
                else if (Notes?.Edited != true) SetNotes(null);
                break;
        }
    }

    private async Task<LiveProfileGenerator.Output> GenerateAsync(bool useAI, bool bypassCache)
    {
        // Without a cache folder there is nothing to read, so an empty output is returned.
        if (_cacheDirectory is null) return new LiveProfileGenerator.Output(null, null, false);

        IsPreparingNotes = true;
        try
        {
            IReadOnlyList<(LiveProfileAttachment Attachment, string Path)> files = AboutAttachedFiles;
            LiveProfileGenerator generator = MakeGenerator(useAI ? _makeNotesClient() : null);
            return await Task.Run(() => generator.RunAsync(files, useAI, bypassCache));
        }
        finally { IsPreparingNotes = false; }
    }

    private LiveProfileGenerator MakeGenerator(IAnswerStreaming? client) => new(_cacheDirectory, _extractor, client, _generationTimeout, MaxNotesUserTextChars);

    // ---------------- Migration ----------------

    /// <summary>
    /// Runs once: folds the old resume (and its AI notes) and the old manual notes into the
    /// notes, then removes the old settings.
    /// </summary>
    private async Task MigrateIfNeededAsync()
    {
        LiveSettings live = _settings();
        string experienceNotes = live.ExperienceNotes.Trim();
        // Neither legacy setting is present, so there is nothing to migrate.
        if (live.ResumePath is null && experienceNotes.Length == 0) return;
        if (_cacheDirectory is not { } dir) return;
        if (Notes?.Migrated == true)
        {
            // Already migrated, but the crash may have come before the settings were cleared.
            await ClearLegacySettingsAsync();
            return;
        }

        // When the old notes were AI-filled for the resume, they are not carried over as manual
        // text.
        bool aiFilled = live.AINotesFilledForResume != null;
        string manualPart = aiFilled ? "" : experienceNotes;
        string? resumePart = null;
        bool resumePartIsOldAINotes = false;
        LiveProfileNotesKind? carriedKind = null;
        AnswerMode? carriedMode = null;

        if (live.ResumePath is { } path)
        {
            string name = Path.GetFileName(path);
            LiveProfileAttachment? attachment = null;
            // A missing resume only sets a notice; migration still carries over the manual notes
            // and clears the settings.
            if (!File.Exists(path)) LegacyNotice = LiveProfileNotesLogic.LegacyMovedMessage(string.IsNullOrEmpty(name) ? null : name);
            else
            {
                var existing = Attachments;
                // Copying can be refused, for example at the file limit; the notice reports why
                // and migration continues.
                try { attachment = await Task.Run(() => LiveProfileStore.CopyIn(path, existing, dir)); }
                catch (LiveProfileAttachException ex) { LegacyNotice = LiveProfileNotesLogic.LegacyMessage(ex.Error, name); }
            }

            if (attachment is not null)
            {
                // It joins the cache first, so the pin panel has something to show even if generation below throws.
                LiveProfileAttachment[] added = Attachments.Append(attachment).ToArray();
                try { LiveProfileStore.WriteAttachments(added, dir); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                Attachments = added;
                // Bumping the generation makes any run started before this discard its result.
                _filesGeneration++;
                RaiseFiles();

                // Still on file from when it was last generated: no need to call the model again.
                if (!aiFilled && live.UseAINotes && AutoNotesCache.Read(dir, attachment.Sha256) is { } cached)
                {
                    resumePart                = cached.Text;
                    resumePartIsOldAINotes    = true;
                    carriedKind               = LiveProfileNotesKind.Ai;
                    carriedMode               = cached.SuggestedMode;
                }
                else
                {
                    LiveProfileGenerator.Output generated = await GenerateAsync(useAI: live.UseAINotes, bypassCache: false);
                    resumePart                = generated.Notes?.Text;
                    carriedKind               = generated.Notes?.Kind;
                    carriedMode               = generated.Notes?.SuggestedMode;
                    NotesError                = generated.Error;
                }
            }
        }

        string folded = LiveProfileNotesLogic.Folded(resumePart, resumePartIsOldAINotes, manualPart);
        if (folded.Length > 0)
        {
            // Text is capped at 4000 characters: 5000 folded characters keep the first 4000. The
            // migrated flag is what lets a restart skip straight to clearing the settings.
            SetNotes(new LiveProfileNotes(
                Text:           folded.Length > 4000 ? folded[..4000] : folded,
                FilesHash:      AboutHash,
                Kind:           carriedKind,
                Edited:         manualPart.Length > 0,
                SuggestedMode:  carriedMode,
                Migrated:       true));
        }

        // The notes are written before the legacy data and settings are cleared, so a crash in
        // between leaves migrated notes for the next run to find.
        LiveProfileStore.RemoveLegacy(dir);
        await ClearLegacySettingsAsync();
    }

    /// <summary>
    /// Clearing these two settings is what stops migration from running again, since they are the
    /// ones it checks first.
    /// </summary>
    private Task ClearLegacySettingsAsync() => _change(l => l with { ExperienceNotes = "", ResumePath = null });

    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(WhatIsSent));
        OnPropertyChanged(nameof(RecommendedAnswerStyle));
    }

    // ---------------- Style resolution ----------------

    /// <summary>The identity used to resolve <see cref="LiveSettings.AnswerStyleChosenForResume"/>.</summary>
    public static string ResumeKey(ResumeProfileResult? profile) => profile?.ResumeSha256 ?? "none";

    /// <summary>
    /// The answer style for the current persona: an explicit choice for that exact resume wins,
    /// otherwise the notes recommendation, otherwise the default. Keyed on the resume, so
    /// switching personas always switches styles too.
    /// </summary>
    public static AnswerMode ResolvedAnswerStyle(LiveSettings live, string resumeKey, AnswerMode? recommended)
        => live.AnswerStyleChosenForResume == resumeKey ? live.AnswerStyle : recommended ?? live.AnswerStyle;
}
