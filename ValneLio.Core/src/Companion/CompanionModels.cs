/*
 * Defines the companion payload records: multiple-choice question sets, coding-problem details
 * with their solutions, capture failure reports and pairing requests. Each record converts itself
 * to and from a CompanionJsonValue tree. ToJsonValue writes an object through
 * CompanionJsonObjectBuilder, and the static FromJsonValue reads it back through
 * CompanionJsonObjectReader. The detail records read every key as optional and fall back to empty
 * strings or empty arrays. The failure and pairing records instead use the reader's non-optional
 * String and Decode accessors. Records that hold lists override Equals, because a record's
 * generated equality would compare the list references rather than their elements.
 */
using System.Text.Json;

namespace ValneLio.Core.Companion;

public sealed record CompanionMcqDetail(
    IReadOnlyList<CompanionMcqDetail.Question> Questions) : ICompanionJsonCodable<CompanionMcqDetail>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("questions", Questions)
            .Build();

    /// <summary>
    /// A missing "questions" key yields an empty array, so Questions is never null after decoding.
    /// </summary>
    public static CompanionMcqDetail FromJsonValue(CompanionJsonValue value) =>
        new(new CompanionJsonObjectReader(value).OptionalArray(
                "questions",
                static questionValue => Question.FromJsonValue(questionValue))
            ?? Array.Empty<Question>());

    /// <summary>
    /// Overriding Equals on a sealed record replaces the generated member comparison, so two
    /// details with separately built but identical question lists compare equal.
    /// </summary>
    public bool Equals(CompanionMcqDetail? other) =>
        other is not null && CompanionEquality.Sequence(Questions, other.Questions);

    /// <summary>
    /// Hashes on the list length alone, which avoids walking every question and nested option.
    /// </summary>
    public override int GetHashCode() => Questions.Count;

    /// <summary>
    /// Prints only the question count instead of the list object the generated ToString would show.
    /// </summary>
    public override string ToString() => $"CompanionMcqDetail {{ Questions = {Questions.Count} }}";

    public sealed record Option(string Id, string Text) : ICompanionJsonCodable<Option>
    {
        public CompanionJsonValue ToJsonValue() =>
            new CompanionJsonObjectBuilder()
                .Add("id", Id)
                .Add("text", Text)
                .Build();

        /// <summary>
        /// Absent "id" or "text" become empty strings, keeping the non-nullable properties
        /// non-null.
        /// </summary>
        public static Option FromJsonValue(CompanionJsonValue value)
        {
            var reader = new CompanionJsonObjectReader(value);
            return new Option(
                reader.OptionalString("id") ?? string.Empty,
                reader.OptionalString("text") ?? string.Empty);
        }

        /// <summary>
        /// Text is left out of the printed form, so only Id appears.
        /// </summary>
        public override string ToString() => $"Option {{ Id = {Id} }}";
    }

    public sealed record Question(
        string? Label,
        IReadOnlyList<Option> Options) : ICompanionJsonCodable<Question>
    {
        /// <summary>
        /// A null Label is omitted rather than written, and OptionalString reads the missing key
        /// back as null, so null round-trips.
        /// </summary>
        public CompanionJsonValue ToJsonValue() =>
            new CompanionJsonObjectBuilder()
                .AddIfPresent("label", Label)
                .Add("options", Options)
                .Build();

        public static Question FromJsonValue(CompanionJsonValue value)
        {
            var reader = new CompanionJsonObjectReader(value);
            return new Question(
                reader.OptionalString("label"),
                reader.OptionalArray(
                        "options",
                        static optionValue => Option.FromJsonValue(optionValue))
                    ?? Array.Empty<Option>());
        }

        /// <summary>
        /// The string == comparison is ordinal, and two null labels count as equal.
        /// </summary>
        public bool Equals(Question? other) =>
            other is not null
            && Label == other.Label
            && CompanionEquality.Sequence(Options, other.Options);

        public override int GetHashCode() => HashCode.Combine(Label, Options.Count);

        public override string ToString() => $"Question {{ Label = {Label}, Options = {Options.Count} }}";
    }
}

public sealed record CompanionLeetCodeDetail(
    string Title,
    IReadOnlyList<CompanionLeetCodeDetail.Solution> Solutions,
    string? Status = null) : ICompanionJsonCodable<CompanionLeetCodeDetail>
{
    /// <summary>
    /// Status is written only when non-null, while solutions are always written, even as an empty
    /// array.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("title", Title)
            .AddIfPresent("status", Status)
            .Add("solutions", Solutions)
            .Build();

    public static CompanionLeetCodeDetail FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionLeetCodeDetail(
            reader.OptionalString("title") ?? string.Empty,
            reader.OptionalArray(
                    "solutions",
                    static solutionValue => Solution.FromJsonValue(solutionValue))
                ?? Array.Empty<Solution>(),
            reader.OptionalString("status"));
    }

    /// <summary>
    /// Status takes part in equality even though the hash below ignores it, which only widens
    /// collisions.
    /// </summary>
    public bool Equals(CompanionLeetCodeDetail? other) =>
        other is not null
        && Title == other.Title
        && Status == other.Status
        && CompanionEquality.Sequence(Solutions, other.Solutions);

    public override int GetHashCode() => HashCode.Combine(Title, Solutions.Count);

    /// <summary>
    /// Title and Status are left out of the printed form.
    /// </summary>
    public override string ToString() => $"CompanionLeetCodeDetail {{ Solutions = {Solutions.Count} }}";

    /// <summary>
    /// Uses an explicit constructor instead of positional parameters so that a null steps argument
    /// can be normalized before it is stored.
    /// </summary>
    public sealed record Solution : ICompanionJsonCodable<Solution>
    {
        public Solution(
            string label,
            string idea,
            string time,
            string space,
            string language,
            string code,
            IReadOnlyList<string>? steps = null,
            string? timeNote = null,
            string? spaceNote = null)
        {
            Label = label;
            Idea = idea;
            // Steps falls back to an empty array so that ToJsonValue and Equals can enumerate it
            // without a null check.
            Steps = steps ?? Array.Empty<string>();
            Time = time;
            TimeNote = timeNote;
            Space = space;
            SpaceNote = spaceNote;
            Language = language;
            Code = code;
        }

        public string Label { get; init; }
        public string Idea { get; init; }
        public IReadOnlyList<string> Steps { get; init; }
        public string Time { get; init; }
        public string? TimeNote { get; init; }
        public string Space { get; init; }
        public string? SpaceNote { get; init; }
        public string Language { get; init; }
        public string Code { get; init; }

        /// <summary>
        /// Steps is mapped element by element into string JSON values and is always emitted. The
        /// two notes appear only when they are non-null.
        /// </summary>
        public CompanionJsonValue ToJsonValue() =>
            new CompanionJsonObjectBuilder()
                .Add("label", Label)
                .Add("idea", Idea)
                .Add("steps", CompanionJsonValue.FromArray(Steps.Select(CompanionJsonValue.FromString)))
                .Add("time", Time)
                .AddIfPresent("time_note", TimeNote)
                .Add("space", Space)
                .AddIfPresent("space_note", SpaceNote)
                .Add("language", Language)
                .Add("code", Code)
                .Build();

        /// <summary>
        /// Arguments follow constructor order, not key order. For example, "time" is the third
        /// argument here while "steps" is seventh, even though steps follows idea in the written
        /// object.
        /// </summary>
        public static Solution FromJsonValue(CompanionJsonValue value)
        {
            var reader = new CompanionJsonObjectReader(value);
            return new Solution(
                reader.OptionalString("label") ?? string.Empty,
                reader.OptionalString("idea") ?? string.Empty,
                reader.OptionalString("time") ?? string.Empty,
                reader.OptionalString("space") ?? string.Empty,
                reader.OptionalString("language") ?? string.Empty,
                reader.OptionalString("code") ?? string.Empty,
                reader.OptionalArray(
                        "steps",
                        static stepValue => CompanionJsonObjectReader.AsString("steps", stepValue))
                    ?? Array.Empty<string>(),
                reader.OptionalString("time_note"),
                reader.OptionalString("space_note"));
        }

        /// <summary>
        /// Compares every scalar property and then the steps sequence, so a difference in Code
        /// alone makes two solutions unequal.
        /// </summary>
        public bool Equals(Solution? other) =>
            other is not null
            && Label == other.Label
            && Idea == other.Idea
            && Time == other.Time
            && Space == other.Space
            && Language == other.Language
            && Code == other.Code
            && TimeNote == other.TimeNote
            && SpaceNote == other.SpaceNote
            && CompanionEquality.Sequence(Steps, other.Steps);

        /// <summary>
        /// The hash skips Idea, Code, the notes and Steps, so solutions that differ only in those
        /// fields hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Label, Time, Space, Language);

        public override string ToString() => $"Solution {{ Label = {Label}, Language = {Language} }}";
    }
}

public sealed record CompanionCaptureFailed(
    CompanionTriggerId TriggerId,
    string Code,
    string Message) : ICompanionJsonCodable<CompanionCaptureFailed>
{
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("trigger_id", TriggerId)
            .Add("code", Code)
            .Add("message", Message)
            .Build();

    /// <summary>
    /// Unlike the detail records, this reads the trigger id through Decode and the two strings
    /// through String, with no empty-string fallback.
    /// </summary>
    public static CompanionCaptureFailed FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionCaptureFailed(
            reader.Decode<CompanionTriggerId>("trigger_id"),
            reader.String("code"),
            reader.String("message"));
    }

    /// <summary>
    /// Message is omitted from the printed form.
    /// </summary>
    public override string ToString() => $"CompanionCaptureFailed {{ TriggerId = {TriggerId}, Code = {Code} }}";
}

public sealed record CompanionPairingRequest(
    string PhoneIdentityPubkey,
    string DeviceName,
    CompanionApnsEnvironment ApnsEnvironment) : ICompanionJsonCodable<CompanionPairingRequest>
{
    /// <summary>
    /// The environment enum is written as its wire string through CompanionWireNames, and
    /// ParseApnsEnvironment below maps it back.
    /// </summary>
    public CompanionJsonValue ToJsonValue() =>
        new CompanionJsonObjectBuilder()
            .Add("phone_identity_pubkey", PhoneIdentityPubkey)
            .Add("device_name", DeviceName)
            .Add("apns_environment", CompanionWireNames.ToWire(ApnsEnvironment))
            .Build();

    public static CompanionPairingRequest FromJsonValue(CompanionJsonValue value)
    {
        var reader = new CompanionJsonObjectReader(value);
        return new CompanionPairingRequest(
            reader.String("phone_identity_pubkey"),
            reader.String("device_name"),
            CompanionWireNames.ParseApnsEnvironment(reader.String("apns_environment")));
    }

    /// <summary>
    /// Prints only the environment, keeping the public key and device name out of the output.
    /// </summary>
    public override string ToString() => $"CompanionPairingRequest {{ ApnsEnvironment = {ApnsEnvironment} }}";
}
