/*
 * Keeps a profile directory of user-picked files and the caches derived from them. These are a
 * JSON manifest of attachments, a notes file, and per-fileset caches for generated notes, a
 * prepared answer bank, a role analysis and a practice-role pool. Each cache's file name and
 * content carry a files hash built by FilesHash, and its reader returns nothing unless the stored
 * hash equals the one asked for, so a changed fileset reads as a miss. Readers swallow I/O and
 * JSON errors and return empty or null. Writers call PrepareDirectory first and write through a
 * temporary file, and the four cache writers then try to delete every other file with their
 * prefix. CopyIn only copies a file in; the manifest is rewritten separately by WriteAttachments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

public static class LiveProfileStore
{
    /// <summary>
    /// At most this many attachments: CopyIn refuses a new one once the list holds five, and
    /// ReadAttachments stops after the fifth entry whose stored copy exists.
    /// </summary>
    public const int MaxFiles = 5;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; a file of exactly this size is accepted, and one byte
    /// more is refused as TooLarge.
    /// </summary>
    public const int MaxFileBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Upper bound on stored notes text: WriteNotes and WriteRole cut longer text to its first 4000
    /// chars, and ReadNotes and ReadRole treat a longer stored value as no file at all.
    /// </summary>
    public const int MaxStoredChars = 4000;
    public const string ManifestName = "attachments.json";
    public const string NotesName = "profile-notes.json";
    public const string AttachedPrefix = "attached-";
    public const string GeneratedPrefix = "generated-ai-";
    public const string PreparedPrefix = "prepared-";
    /// <summary>
    /// A search pattern such as role-*.json only matches names that begin with role-, so the role
    /// sweep never touches practice-role- files, and the reverse holds too.
    /// </summary>
    public const string RolePrefix = "role-";
    public const string PracticeRolePrefix = "practice-role-";

    /// The editor's "which content" stamp — the fileset's, matching the old notes
    /// card hash whenever there was exactly one file's worth.
    public static string? FilesHash(IReadOnlyList<LiveProfileAttachment> files) =>
        files.Count switch
        {
            0 => null,
            1 => files[0].Sha256,
            _ => Sha256(Encoding.UTF8.GetBytes(
                string.Join("\n", files.Select(f => f.Sha256).Order(StringComparer.Ordinal)))),
        };

    /// <summary>
    /// Lowercase hex of the SHA-256 digest, always 64 chars in 0-9 and a-f, which is exactly the
    /// form IsValidSha256 accepts and every cache name embeds.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Accepts only what Sha256 produces: exactly 64 chars of digits or lowercase a to f. Uppercase
    /// hex, such as the raw output of Convert.ToHexString, is rejected.
    /// </summary>
    public static bool IsValidSha256(string? value) =>
        value is { Length: 64 } && value.All(c => c is (>= 'a' and <= 'f') or (>= '0' and <= '9'));

    /// <summary>
    /// An id must parse as a hyphenated 36-char GUID in the "D" format and already be lowercase,
    /// which is the form CopyIn generates; braces, missing hyphens or uppercase letters all fail.
    /// </summary>
    public static bool IsValidId(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out _) && value == value.ToLowerInvariant();

    /// <summary>
    /// Expects the extension without its dot and in lowercase, as CopyIn stores it; an uppercase
    /// spelling fails even when its lowercase form is in the supported set.
    /// </summary>
    public static bool IsSupportedExtension(string extension) =>
        ResumeTextExtractor.SupportedExtensions.Contains(extension) && extension == extension.ToLowerInvariant();

    /// <summary>
    /// Returns the valid manifest entries whose stored copies exist, in manifest order, up to
    /// MaxFiles. A missing manifest, a non-array root or any caught read or parse error gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<LiveProfileAttachment> ReadAttachments(string directory)
    {
        try
        {
            var path = Path.Combine(directory, ManifestName);
            if (!File.Exists(path)) return [];

            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];

            var list = new List<LiveProfileAttachment>();
            foreach (var o in doc.RootElement.EnumerateArray())
            {
                if (o.ValueKind != JsonValueKind.Object) continue;
                var id = Str(o, "id");
                var name = Str(o, "name");
                var extension = Str(o, "extension");
                var sha = Str(o, "sha256");
                // A bad entry is skipped rather than failing the read: a wrong-form id or hash, a
                // missing name or extension, an unsupported or non-lowercase extension, or a size
                // that isn't a number fitting a long.
                if (!IsValidId(id) || !IsValidSha256(sha) || name is null || extension is null
                    || !IsSupportedExtension(extension)
                    || !o.TryGetProperty("size", out var size)
                    || size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out var byteSize)) continue;

                // A missing or unparseable added_at falls back to the Unix epoch instead of
                // dropping the entry; AssumeUniversal reads a time written without an offset as
                // UTC.
                var added = DateTimeOffset.TryParse(
                    Str(o, "added_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed : DateTimeOffset.UnixEpoch;
                var a = new LiveProfileAttachment(id!, name, extension, byteSize, sha!, added,
                    ContextFileKinds.Parse(Str(o, "kind")));
                // A manifest entry whose file is gone is ignored (not deleted).
                if (File.Exists(Path.Combine(directory, a.StoredName)))
                {
                    list.Add(a);
                    // Files above the cap are ignored, not deleted.
                    if (list.Count == MaxFiles) break;
                }
            }
            return list;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException) { return []; }
    }

    /// <summary>
    /// Rewrites the whole manifest from the given list in its order, with no validation here. Keys
    /// are added alphabetically and match AttachmentKeys.
    /// </summary>
    public static void WriteAttachments(IReadOnlyList<LiveProfileAttachment> list, string directory)
    {
        PrepareDirectory(directory);
        var array = new JsonArray();
        foreach (var a in list)
            array.Add(new JsonObject
            {
                ["added_at"] = Iso(a.AddedAt),
                ["extension"] = a.Extension,
                ["id"] = a.Id,
                ["kind"] = ContextFileKinds.WireName(a.Kind),
                ["name"] = a.Name,
                ["sha256"] = a.Sha256,
                ["size"] = a.Size,
            });
        // Goes through WriteAtomic, so a save that fails leaves the previous manifest file in
        // place.
        WriteAtomic(Path.Combine(directory, ManifestName), array.ToJsonString());
    }

    /// Validates and copies one picked file in. On any refusal nothing is written;
    /// the stable <see cref="LiveProfileAttachError"/> names the reason.
    public static LiveProfileAttachment CopyIn(
        string path, IReadOnlyList<LiveProfileAttachment> existing, string directory,
        DateTimeOffset? now = null, ContextFileKind? kind = null)
    {
        // Checks run cheapest first: count, extension and stated size, then the read, the actual
        // size and the duplicate hash. The first failure throws a LiveProfileAttachException, and
        // nothing has been written by then.
        var name = Path.GetFileName(path);
        if (existing.Count >= MaxFiles)
            throw Refuse(LiveProfileAttachErrorKind.TooMany);
        // The dot is trimmed and the extension lowercased, so "CV.PDF" is checked and stored as
        // "pdf", which is the form IsSupportedExtension later requires.
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (!ResumeTextExtractor.SupportedExtensions.Contains(extension))
            throw Refuse(LiveProfileAttachErrorKind.Unsupported, name);

        var declared = 0L;
        // If the length can't be read, declared stays 0 and this pre-check passes, leaving the
        // decision to the check after the read.
        try { declared = new FileInfo(path).Length; } catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Refuses before the file is read when the directory already states the
        // size; the byte check after the read stays authoritative (the file could
        // grow between the two).
        if (declared > MaxFileBytes)
            throw Refuse(LiveProfileAttachErrorKind.TooLarge, name);

        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        { throw Refuse(LiveProfileAttachErrorKind.Unreadable, name); }
        if (data.Length > MaxFileBytes)
            throw Refuse(LiveProfileAttachErrorKind.TooLarge, name);

        var sha = Sha256(data);
        // Duplicates are found by content hash, not by name. The error carries the name of the
        // file already attached, so a renamed copy is reported under the existing name.
        if (existing.FirstOrDefault(a => a.Sha256 == sha) is { } same)
            throw Refuse(LiveProfileAttachErrorKind.Duplicate, same.Name);

        // Truncated to whole seconds, the precision Iso writes, so the value held in memory equals
        // what ReadAttachments parses back later.
        var added = DateTimeOffset.FromUnixTimeSeconds((now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds());
        // An explicit kind wins; otherwise ContextFileKinds.GuessFile picks one from the path.
        var assigned = kind ?? ContextFileKinds.GuessFile(path);
        // A fresh lowercase GUID gives an id that passes IsValidId.
        var attachment = new LiveProfileAttachment(
            Guid.NewGuid().ToString("D").ToLowerInvariant(), name, extension, data.LongLength, sha, added, assigned);
        // A failure while writing the copy is also reported with the Unreadable kind; the manifest
        // is not touched here.
        try
        {
            PrepareDirectory(directory);
            WriteAtomic(Path.Combine(directory, attachment.StoredName), data);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw Refuse(LiveProfileAttachErrorKind.Unreadable, name); }
        return attachment;
    }

    /// <summary>
    /// Name defaults to empty for refusals such as TooMany, which concern no single file.
    /// </summary>
    private static LiveProfileAttachException Refuse(LiveProfileAttachErrorKind kind, string name = "") =>
        new(new LiveProfileAttachError(kind, name));

    public static string FilePath(LiveProfileAttachment attachment, string directory) =>
        Path.Combine(directory, attachment.StoredName);

    /// <summary>
    /// The method returns before any path is built unless the id has the strict GUID form, so a
    /// malformed id never becomes a file to remove.
    /// </summary>
    public static void DeleteCopy(LiveProfileAttachment attachment, string directory)
    {
        if (!IsValidId(attachment.Id)) return;
        TryDelete(FilePath(attachment, directory));
    }

    /// <summary>
    /// Returns null when the file is absent, its root isn't an object, notes isn't a string, or
    /// notes is longer than MaxStoredChars. An invalid files_hash or an unknown kind only nulls
    /// that one field, and a missing migrated flag reads as false.
    /// </summary>
    public static LiveProfileNotes? ReadNotes(string directory)
    {
        try
        {
            var path = Path.Combine(directory, NotesName);
            if (!File.Exists(path)) return null;

            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var notes = Str(doc.RootElement, "notes");
            if (notes is null || notes.Length > MaxStoredChars) return null;
            var filesHash = Str(doc.RootElement, "files_hash");
            return new LiveProfileNotes(
                notes,
                filesHash is not null && IsValidSha256(filesHash) ? filesHash : null,
                Str(doc.RootElement, "kind") switch
                {
                    "ai" => LiveProfileNotesKind.Ai,
                    "keywords" => LiveProfileNotesKind.Keywords,
                    _ => null,
                },
                Bool(doc.RootElement, "edited") ?? true,               // unreadable stamp ⇒ treat as Edited
                AnswerModes.Parse(Str(doc.RootElement, "suggested_mode")),
                Bool(doc.RootElement, "migrated") ?? false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Optional keys are left out rather than written as null, and a files hash in the wrong form
    /// is omitted. Keys are added in alphabetical order and match NotesKeys.
    /// </summary>
    public static void WriteNotes(LiveProfileNotes notes, string directory, DateTimeOffset? at = null)
    {
        PrepareDirectory(directory);
        var obj = new JsonObject
        {
            ["edited"] = notes.Edited,
        };
        if (notes.FilesHash is { } h && IsValidSha256(h)) obj["files_hash"] = h;
        if (notes.Kind is { } kind) obj["kind"] = WireName(kind);
        if (notes.Migrated) obj["migrated"] = true;
        // Cut to MaxStoredChars so that ReadNotes, which rejects longer text, can always read back
        // what is written here.
        obj["notes"] = notes.Text.Length > MaxStoredChars ? notes.Text[..MaxStoredChars] : notes.Text;
        if (notes.SuggestedMode is { } m) obj["suggested_mode"] = AnswerModes.WireName(m);
        obj["updated_at"] = Iso(at ?? DateTimeOffset.UtcNow);
        WriteAtomic(Path.Combine(directory, NotesName), obj.ToJsonString());
    }

    /// <summary>
    /// Deleting a notes file that isn't there raises no error, and I/O and access errors are
    /// ignored as well.
    /// </summary>
    public static void RemoveNotes(string directory) => TryDelete(Path.Combine(directory, NotesName));

    /// Wire name for the written kind.
    public static string WireName(LiveProfileNotesKind kind) => kind == LiveProfileNotesKind.Ai ? "ai" : "keywords";

    /// <summary>
    /// Embeds the files hash so each fileset gets its own name: generated-ai- followed by 64 hex
    /// chars and .json.
    /// </summary>
    public static string GeneratedName(string filesHash) => GeneratedPrefix + filesHash + ".json";

    /// The generate button's cache for one fileset. Only an exact match of the
    /// hash unlocks recall — a different fileset or version is a miss.
    public static (string Text, AnswerMode? Mode)? ReadGenerated(string directory, string filesHash)
    {
        // A malformed hash is a miss before any path is built from it.
        if (!IsValidSha256(filesHash)) return null;
        try
        {
            var path = Path.Combine(directory, GeneratedName(filesHash));
            if (!File.Exists(path)) return null;

            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var o = doc.RootElement;
            // Both the embedded hash and the prompt version must match, so a file renamed to
            // another hash or written by another prompt version reads as a miss.
            if (o.ValueKind != JsonValueKind.Object
                || Str(o, "files_hash") != filesHash
                || Str(o, "prompt_version") != "profile-notes-v1") return null;
            var notes = Str(o, "notes");
            // Only notes of 1 to 2000 chars count as a hit.
            if (notes is null || notes.Length <= 0 || notes.Length > 2000) return null;
            return (notes, AnswerModes.Parse(Str(o, "suggested_mode")));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Stores the generated notes for one fileset, then tries to delete every other generated-ai
    /// cache, leaving only this one when those deletes succeed.
    /// </summary>
    public static void WriteGenerated(
        string directory, string filesHash, string text, AnswerMode? mode, bool truncated, DateTimeOffset? at = null)
    {
        // Throws rather than write a name that ReadGenerated could never match.
        if (!IsValidSha256(filesHash)) throw new ArgumentException("Not a files hash.", nameof(filesHash));
        PrepareDirectory(directory);
        var obj = new JsonObject
        {
            ["files_hash"] = filesHash,
            ["generated_at"] = Iso(at ?? DateTimeOffset.UtcNow),
            ["notes"] = text,
            ["prompt_version"] = "profile-notes-v1",
        };
        if (mode is { } m) obj["suggested_mode"] = AnswerModes.WireName(m);
        obj["truncated"] = truncated;
        var name = GeneratedName(filesHash);
        WriteAtomic(Path.Combine(directory, name), obj.ToJsonString());
        // Editing a file makes the old fileset's recall unreachable anyway, but
        // its copy is as much scattered data as an old attachment's.
        foreach (var path in Files(directory, GeneratedPrefix + "*.json"))
            if (!string.Equals(Path.GetFileName(path), name, StringComparison.Ordinal))
                TryDelete(path);
    }

    /// <summary>
    /// Removes all generated caches whatever their hash. A missing directory lists no files, so
    /// nothing happens.
    /// </summary>
    public static void RemoveGenerated(string directory)
    {
        foreach (var path in Files(directory, GeneratedPrefix + "*.json"))
            TryDelete(path);
    }

    public static string PreparedName(string filesHash) => PreparedPrefix + filesHash + ".json";

    /// The answer bank's cache for one fileset. Only an exact match of the hash
    /// unlocks recall — a different fileset, prompt version OR points schema is
    /// a miss, read as no bank.
    public static PreparedBankFile? ReadPrepared(string directory, string filesHash)
    {
        if (!IsValidSha256(filesHash)) return null;
        try
        {
            var path = Path.Combine(directory, PreparedName(filesHash));
            if (!File.Exists(path)) return null;

            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var o = doc.RootElement;
            // Any header failure makes the whole file a miss: a version that IsReadable refuses, a
            // hash mismatch or a missing points array. Only bad points and QA items are skipped
            // one by one below.
            if (o.ValueKind != JsonValueKind.Object
                || !o.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var fileVersion)
                || !PreparedBankFile.IsReadable(fileVersion)       // others read as nothing, never a crash
                || Str(o, "filesHash") != filesHash
                || !o.TryGetProperty("points", out var points)
                || points.ValueKind != JsonValueKind.Array) return null;

            var parsed = new List<PreparedPoint>();
            foreach (var point in points.EnumerateArray())
            {
                if (point.ValueKind != JsonValueKind.Object) continue;
                var id = Str(point, "id");
                var header = Str(point, "header");
                if (id is null || header is null) continue;           // bad entries skipped
                // Keeps only numbers that fit an int, so [1, "x", 2.5, 3] yields [1, 3].
                var sources = point.TryGetProperty("sources", out var sourcesElement)
                              && sourcesElement.ValueKind == JsonValueKind.Array
                    ? sourcesElement.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
                        .Select(x => x.GetInt32()).ToArray()
                    : [];                                              // absent sources = point-wide
                // Entries without usable QA are skipped; a point left with none
                // is skipped too.
                var qa = new List<PreparedQA>();
                if (point.TryGetProperty("qa", out var qaElement) && qaElement.ValueKind == JsonValueKind.Array)
                    foreach (var item in qaElement.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        var qaId = Str(item, "id");
                        if (qaId is null) continue;
                        var question = Str(item, "question");
                        // A QA item needs an id, a non-empty question and a summary string.
                        // Missing details become empty, while category, tags and pq stay null when
                        // absent.
                        if (question is null or { Length: 0 }) continue;
                        var summary = Str(item, "summary");
                        if (summary is null) continue;
                        qa.Add(new PreparedQA(qaId, question, summary, Str(item, "details") ?? "")
                        {
                            Category = Str(item, "category"),
                            Tags = StrList(item, "tags"),
                            PracticeQuestion = Str(item, "pq"),
                        });
                    }
                if (qa.Count == 0) continue;
                parsed.Add(new PreparedPoint(id, header, Str(point, "detail") ?? "", sources, qa)
                {
                    Tags = StrList(point, "tags"),
                });
            }
            // A file whose points all failed reads as no bank, not as an empty one; a missing
            // createdAt becomes empty.
            return parsed.Count == 0
                ? null
                : new PreparedBankFile(filesHash, Str(o, "createdAt") ?? "", parsed, fileVersion);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// Serialises the bank into the layout ReadPrepared parses, with keys in alphabetical order per
    /// object. Category, pq and tags are written only when set, and sources is always written, even
    /// when empty.
    /// </summary>
    public static void WritePrepared(string directory, PreparedBankFile file)
    {
        if (!IsValidSha256(file.FilesHash)) throw new ArgumentException("Not a files hash.", nameof(file));
        PrepareDirectory(directory);
        var points = new JsonArray();
        foreach (var p in file.Points)
        {
            var qa = new JsonArray();
            foreach (var item in p.Qa)
            {
                var node = new JsonObject();
                if (item.Category is { } category) node["category"] = category;
                node["details"] = item.Details;
                node["id"] = item.Id;
                if (item.PracticeQuestion is { } practiceQuestion) node["pq"] = practiceQuestion;
                node["question"] = item.Question;
                node["summary"] = item.Summary;
                if (item.Tags is { } tags) node["tags"] = StrArray(tags);
                qa.Add(node);
            }
            var sources = new JsonArray();
            foreach (var index in p.Sources) sources.Add(index);
            var node2 = new JsonObject
            {
                ["detail"] = p.Detail,
                ["header"] = p.Header,
                ["id"] = p.Id,
                ["qa"] = qa,
                ["sources"] = sources,
            };
            if (p.Tags is { } pointTags) node2["tags"] = StrArray(pointTags);
            points.Add(node2);
        }

        var o = new JsonObject
        {
            ["createdAt"] = file.CreatedAt,
            ["filesHash"] = file.FilesHash,
            ["points"] = points,
            ["version"] = file.Version,
        };
        var name = PreparedName(file.FilesHash);
        WriteAtomic(Path.Combine(directory, name), o.ToJsonString());
        // Editing a file makes the old fileset's recall unreachable anyway, but
        // its copy is as much scattered data as an old attachment's.
        foreach (var path in Files(directory, PreparedPrefix + "*.json"))
            if (!string.Equals(Path.GetFileName(path), name, StringComparison.Ordinal))
                TryDelete(path);
    }

    public static void RemovePrepared(string directory)
    {
        foreach (var path in Files(directory, PreparedPrefix + "*.json"))
            TryDelete(path);
    }

    public static string PracticeRoleName(string filesHash) => PracticeRolePrefix + filesHash + ".json";

    /// The role-targeted practice pool, readable only for its exact file hash and
    /// schema. Questions retain their job references without duplicating full job texts.
    public static PracticeRoleBankFile? ReadPracticeRole(string directory, string filesHash)
    {
        if (!IsValidSha256(filesHash)) return null;
        try
        {
            var path = Path.Combine(directory, PracticeRoleName(filesHash));
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            // The root must be an object with an int version found in ReadableVersions, the
            // matching files_hash, a created_at string and a questions array; otherwise the file
            // is a miss.
            if (root.ValueKind != JsonValueKind.Object || Int(root, "version") is not { } version
                || !PracticeRoleBankFile.ReadableVersions.Contains(version)
                || Str(root, "files_hash") != filesHash || Str(root, "created_at") is not { } createdAt
                || !root.TryGetProperty("questions", out var questions)
                || questions.ValueKind != JsonValueKind.Array) return null;

            var parsed = new List<PracticeRoleQuestion>();
            foreach (var item in questions.EnumerateArray())
            {
                // One question that isn't an object or lacks a string id, q or category makes the
                // whole file a miss. An unknown category, an empty question or anything after the
                // 20th kept question is only skipped.
                if (item.ValueKind != JsonValueKind.Object || Str(item, "id") is not { } id
                    || Str(item, "q") is not { } question || Str(item, "category") is not { } category) return null;
                if (!PracticeRoleBank.Categories.Contains(category) || question.Length == 0 || parsed.Count == 20) continue;
                // Tags keep at most the first 4 strings; job and job_title stay null when absent.
                parsed.Add(new PracticeRoleQuestion(id, question, category,
                    (StrList(item, "tags") ?? []).Take(4).ToArray(), Int(item, "job"), Str(item, "job_title")));
            }
            // jobs is optional, and a missing array leaves the list empty. An entry that isn't an
            // object or lacks an int job index voids the whole file, and requirements keep at most
            // 15 strings.
            var jobs = new List<Practice.PracticeJob>();
            if (root.TryGetProperty("jobs", out var jobItems) && jobItems.ValueKind == JsonValueKind.Array)
                foreach (var item in jobItems.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object || Int(item, "job") is not { } index) return null;
                    jobs.Add(new Practice.PracticeJob(index, Str(item, "title") ?? "", Str(item, "company"),
                        Str(item, "source"), (StrList(item, "requirements") ?? []).Take(15).ToArray()));
                }
            // Jobs alone don't make a hit: with no kept questions the file reads as null.
            return parsed.Count == 0 ? null : new PracticeRoleBankFile(filesHash, createdAt, parsed, jobs, version);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// Stores exactly the text PracticeRoleJson returns, then tries to delete the other
    /// practice-role caches.
    /// </summary>
    public static void WritePracticeRole(string directory, PracticeRoleBankFile file)
    {
        if (!IsValidSha256(file.FilesHash)) throw new ArgumentException("Not a files hash.", nameof(file));
        PrepareDirectory(directory);
        var name = PracticeRoleName(file.FilesHash);
        WriteAtomic(Path.Combine(directory, name), PracticeRoleJson(file));
        foreach (var path in Files(directory, PracticeRolePrefix + "*.json"))
            if (!string.Equals(Path.GetFileName(path), name, StringComparison.Ordinal)) TryDelete(path);
    }

    /// The exact bytes of the stored practice-role bank file.
    public static string PracticeRoleJson(PracticeRoleBankFile file)
    {
        // Keys are added alphabetically per object and values are written as given; the
        // 20-question, 4-tag and 15-requirement limits apply only when reading.
        var questions = new JsonArray();
        foreach (var item in file.Questions)
            questions.Add(new JsonObject
            {
                ["category"] = item.Category,
                ["id"] = item.Id,
                ["job"] = item.Job,
                ["job_title"] = item.JobTitle,
                ["q"] = item.Question,
                ["tags"] = StrArray(item.Tags),
            });
        var jobs = new JsonArray();
        foreach (var job in file.Jobs)
            jobs.Add(new JsonObject
            {
                ["company"] = job.Company,
                ["job"] = job.Index,
                ["requirements"] = StrArray(job.Requirements),
                ["source"] = job.Source,
                ["title"] = job.Title,
            });
        var root = new JsonObject
        {
            ["created_at"] = file.CreatedAt,
            ["files_hash"] = file.FilesHash,
            ["jobs"] = jobs,
            ["questions"] = questions,
            ["version"] = file.Version,
        };
        return root.ToJsonString();
    }

    public static void RemovePracticeRole(string directory)
    {
        foreach (var path in Files(directory, PracticeRolePrefix + "*.json")) TryDelete(path);
    }

    /// The files after one is moved to another kind, keeping its position among
    /// the files of that kind where it can.
    public static IReadOnlyList<LiveProfileAttachment> Moved(
        IReadOnlyList<LiveProfileAttachment> list, string id, ContextFileKind kind)
    {
        // Example with Kind values: [A AboutMe, B Role, C AboutMe, D Role], moving C to Role. Then
        // i = 2, position = 1 (A precedes it among AboutMe files), rest = [A, B, D] and the Role
        // slots are [1, 2]. C is inserted at index 2, giving [A, B, C, D].
        var i = list.ToList().FindIndex(a => a.Id == id);
        // An unknown id returns the same list instance unchanged.
        if (i < 0) return list;
        var file = list[i];
        // The file's rank among files of its old kind, counting only those before it.
        var position = list.Take(i).Count(a => a.Kind == file.Kind);
        var rest = list.ToList();
        rest.RemoveAt(i);
        file = file with { Kind = kind };
        var slots = Enumerable.Range(0, rest.Count).Where(idx => rest[idx].Kind == kind).ToArray();
        // If the new kind has no file at that rank, the moved file goes right after the last file
        // of that kind, or at the end when there is none.
        if (position < slots.Length) rest.Insert(slots[position], file);
        else rest.Insert(slots.Length != 0 ? slots[^1] + 1 : rest.Count, file);
        return rest;
    }

    /// The about-me files the generator and the role analysis read — one about-me
    /// file, or several appended in sort order.
    public static IReadOnlyList<LiveProfileAttachment> AboutFiles(IReadOnlyList<LiveProfileAttachment> list) =>
        list.Where(a => a.Kind == ContextFileKind.AboutMe).ToArray();

    /// <summary>
    /// Role files in list order, the same filter AboutFiles applies to the AboutMe kind.
    /// </summary>
    public static IReadOnlyList<LiveProfileAttachment> RoleFiles(IReadOnlyList<LiveProfileAttachment> list) =>
        list.Where(a => a.Kind == ContextFileKind.Role).ToArray();

    public static string RoleName(string filesHash) => RolePrefix + filesHash + ".json";

    /// The role analysis for one role fileset — exact hash or nothing. Per-kind
    /// cache: editing an about-me file leaves this valid.
    public static LiveRoleNotes? ReadRole(string directory, string filesHash)
    {
        if (!IsValidSha256(filesHash)) return null;
        try
        {
            var path = Path.Combine(directory, RoleName(filesHash));
            if (!File.Exists(path)) return null;

            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var o = doc.RootElement;
            // Requires the embedded hash to match and a notes string of at most MaxStoredChars;
            // kind must be ai or keywords, or the file is a miss.
            if (o.ValueKind != JsonValueKind.Object || Str(o, "files_hash") != filesHash) return null;
            var notes = Str(o, "notes");
            if (notes is null || notes.Length > MaxStoredChars) return null;
            var kind = Str(o, "kind") switch
            {
                "ai" => (LiveProfileNotesKind?)LiveProfileNotesKind.Ai,
                "keywords" => LiveProfileNotesKind.Keywords,
                _ => null,
            };
            if (kind is null) return null;
            // Here a missing or non-boolean edited means unedited, the opposite of ReadNotes. A
            // keywords block passes the version check below whatever its prompt_version.
            var edited = Bool(o, "edited") ?? false;
            // An unedited role block with an unknown version is regenerated;
            // an edited one is kept.
            if (!edited && Str(o, "prompt_version") != "role-notes-v1"
                && kind != LiveProfileNotesKind.Keywords) return null;
            // A missing analysis defaults to empty.
            var analysis = Str(o, "analysis") ?? "";
            // A hand-edited half-megabyte file must not reopen the 12 000-char
            // block bound on the next re-image.
            if (analysis.Length > 12000) analysis = analysis[..12000];
            return new LiveRoleNotes(notes, analysis, filesHash, kind.Value, edited);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Notes are cut to MaxStoredChars as in WriteNotes, while analysis is written whole and capped
    /// only when ReadRole reads it. Afterwards the method tries to delete every other role- file.
    /// </summary>
    public static void WriteRole(string directory, LiveRoleNotes role, DateTimeOffset? at = null)
    {
        if (!IsValidSha256(role.FilesHash)) throw new ArgumentException("Not a files hash.", nameof(role));
        PrepareDirectory(directory);
        var obj = new JsonObject
        {
            ["analysis"] = role.Analysis,
            ["edited"] = role.Edited,
            ["files_hash"] = role.FilesHash,
            ["kind"] = WireName(role.Kind),
        };
        obj["notes"] = role.Notes.Length > MaxStoredChars ? role.Notes[..MaxStoredChars] : role.Notes;
        obj["prompt_version"] = "role-notes-v1";
        obj["updated_at"] = Iso(at ?? DateTimeOffset.UtcNow);
        var name = RoleName(role.FilesHash);
        WriteAtomic(Path.Combine(directory, name), obj.ToJsonString());
        foreach (var path in Files(directory, RolePrefix + "*.json"))
            if (!string.Equals(Path.GetFileName(path), name, StringComparison.Ordinal))
                TryDelete(path);
    }

    public static void RemoveRole(string directory)
    {
        foreach (var path in Files(directory, RolePrefix + "*.json")) TryDelete(path);
    }

    /// <summary>
    /// Gives the same timestamp text the writers store, in UTC to the second.
    /// </summary>
    public static string IsoNow(DateTimeOffset? at = null) => Iso(at ?? DateTimeOffset.UtcNow);

    /// Removes the retired `notes-<64 hex>.json` caches and `edited-*.json`
    /// markers.
    public static void RemoveLegacy(string directory)
    {
        // These patterns only match names that begin with notes- or edited-, so profile-notes.json
        // survives.
        foreach (var path in Files(directory, "notes-*.json")) TryDelete(path);
        foreach (var path in Files(directory, "edited-*.json")) TryDelete(path);
    }

    /// <summary>
    /// Full paths already passed to Protect in this process, compared case-insensitively; the lock
    /// below serialises concurrent calls on the set.
    /// </summary>
    private static readonly HashSet<string> s_protected = new(StringComparer.OrdinalIgnoreCase);

    /// Creates the directory if missing and protects it ONCE per directory per
    /// process — each step is already propagation-safe, so one pass per process
    /// loses nothing.
    public static void PrepareDirectory(string directory)
    {
        // Creation runs on every call. Protection runs only on the first call for a full path,
        // even if that attempt failed.
        Directory.CreateDirectory(directory);
        lock (s_protected)
            if (!s_protected.Add(Path.GetFullPath(directory))) return;
        Protect(directory);
    }

    /// Windows only: excludes the directory from content indexing and gives it an
    /// owner-only ACL. Failures are ignored.
    private static void Protect(string directory)
    {
        // On other systems the directory keeps its default permissions.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new DirectoryInfo(directory);
            info.Attributes |= FileAttributes.NotContentIndexed;
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var sid = identity.User;
            if (sid is null) return;
            var security = new System.Security.AccessControl.DirectorySecurity();
            // Turns off inheritance and drops inherited rules. After SetAccessControl, the single
            // rule added next is the directory's whole access list: full control for the current
            // user, inherited by subfolders and files.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or PlatformNotSupportedException or System.Security.SecurityException) { }
    }

    /// <summary>
    /// Null when the key is absent or its value isn't a JSON string, so the number 5 reads as null,
    /// not as "5".
    /// </summary>
    private static string? Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Also null when the number has a fraction or falls outside the Int32 range.
    /// </summary>
    private static int? Int(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value) ? value : null;

    /// <summary>
    /// Null when the key is absent or not an array, which keeps it distinct from an empty array;
    /// non-string items are dropped.
    /// </summary>
    private static IReadOnlyList<string>? StrList(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToArray()
            : null;

    private static JsonArray StrArray(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items) array.Add(item);
        return array;
    }

    /// Absent ⇒ null; wrong type ⇒ null.
    private static bool? Bool(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v)
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;

    /// <summary>
    /// Converts to UTC, drops fractions of a second and appends a literal Z, with the same output
    /// under any culture.
    /// </summary>
    private static string Iso(DateTimeOffset at) => at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing directory or a listing error gives no paths, so the sweeps and the Remove methods
    /// do nothing instead of throwing.
    /// </summary>
    private static IEnumerable<string> Files(string directory, string pattern)
    {
        try { return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern) : []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }

    private static void WriteAtomic(string target, string text) => WriteAtomic(target, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Writes the full data to target plus .tmp and only then moves it over target, so the target
    /// is replaced only by a completed copy. On any failure the temporary file is removed and the
    /// error rethrown.
    /// </summary>
    private static void WriteAtomic(string target, byte[] data)
    {
        var temporary = target + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, target, overwrite: true);
        }
        catch { TryDelete(temporary); throw; }
    }

    /// <summary>
    /// File.Delete on a missing file raises no error, and I/O and access errors are swallowed, so
    /// callers never learn whether the delete happened.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    // The frozen key sets of the stored files.
    public static readonly IReadOnlySet<string> AttachmentKeys = new HashSet<string>
        { "id", "name", "extension", "size", "sha256", "added_at", "kind" };
    /// <summary>
    /// Lists every key WriteNotes can emit, optional ones included, just as AttachmentKeys lists
    /// the keys WriteAttachments writes.
    /// </summary>
    public static readonly IReadOnlySet<string> NotesKeys = new HashSet<string>
        { "notes", "files_hash", "kind", "edited", "suggested_mode", "migrated", "updated_at" };
    /// <summary>
    /// Matches the seven keys WriteRole writes on every call.
    /// </summary>
    public static readonly IReadOnlySet<string> RoleKeys = new HashSet<string>
        { "notes", "analysis", "files_hash", "kind", "edited", "prompt_version", "updated_at" };
    /// <summary>
    /// Matches the keys WriteGenerated emits, with suggested_mode present only when a mode is
    /// given.
    /// </summary>
    public static readonly IReadOnlySet<string> GeneratedKeys = new HashSet<string>
        { "notes", "files_hash", "prompt_version", "suggested_mode", "truncated", "generated_at" };
}
