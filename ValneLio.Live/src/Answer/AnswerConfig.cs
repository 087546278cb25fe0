/*
 * Holds init-only settings for answer generation and derives from them the reply language, the
 * translation target and the token budget; profile text is cleaned by NormalizedProfile before it
 * counts as set.
 */
using System;
using ValneLio.Live.Config;

namespace ValneLio.Live.Answer;

public sealed partial record AnswerConfig
{
    public const int MaxProfileChars = 2000;

    public int AnswerMaxTokens { get; init; } = 1620;
    public double ExpressFirstTokenTimeout { get; init; } = 12.0;
    public double? HedgeAfterSeconds { get; init; } = 2.0;
    public double? SecondHedgeAfterSeconds { get; init; } = 4.0;
    public double? StallAfterSeconds { get; init; } = 3.0;
    public (double Min, double Max) RetryBackoff { get; init; } = (0.2, 0.5);
    public double SecondRetryMaxAgeS { get; init; } = 5.0;
    public int MaxContinuations { get; init; } = 2;
    public int MaxConcurrentChains { get; init; } = 5;
    public bool ProtectUnshown { get; init; } = true;
    public bool EffortSupported { get; init; } = true;
    public bool SoftLink { get; init; } = true;
    public AnswerMode Mode { get; init; } = AnswerMode.ExpressOnly;
    public string? Profile { get; init; }
    public string ProfileSource { get; init; } = "";
    public CaptureContextSlot? CaptureContext { get; init; }
    public bool SpeechRule { get; init; }
    public string ResponseLanguage { get; init; } = LiveLanguages.English.Id;
    public string TranslationLanguage { get; init; } = LiveLanguages.English.Id;
    public int? AnswerTranslatedMaxTokens { get; init; } = 3240;
    public LiveLanguage? ReplyLanguage
    {
        get
        {
            if (LiveLanguages.IsEnglish(ResponseLanguage)) return null;
            LiveLanguage? l = LiveLanguages.Resolve(ResponseLanguage);
            // Null means English, whether caught by IsEnglish or by the resolved language having
            // Id "en"; a language that does not resolve also gives null.
            return l is { Id: "en" } ? null : l;
        }
    }
    public LiveLanguage? TranslationTarget
    {
        get
        {
            LiveLanguage? l = LiveLanguages.Resolve(TranslationLanguage);
            // The target is compared with the reply language, or with "en" when there is none, so
            // translating into the language already answered in gives null; English in both fields
            // yields no target.
            return l is not null && l.Id != (ReplyLanguage?.Id ?? "en") ? l : null;
        }
    }
    /// <summary>
    /// When UsesTranslatedAnswerBudget is true, AnswerTranslatedMaxTokens must hold a value, since
    /// Value on an empty int? throws.
    /// </summary>
    public int EffectiveAnswerMaxTokens => UsesTranslatedAnswerBudget
        ? AnswerTranslatedMaxTokens!.Value
        : AnswerMaxTokens;
    public bool ProfileUsesNotes => ProfileSource is "notes" or "manual+notes" or "resume-notes" or "manual+resume-notes";
    public static string? NormalizedProfile(string? raw)
    {
        string? trimmed = raw?.Trim();
        // Whitespace-only input yields null; a 2500-character profile is cut to its first 2000
        // characters and trimmed again, so the result can be shorter than the cap.
        return string.IsNullOrEmpty(trimmed)
            ? null
            : (trimmed.Length > MaxProfileChars ? trimmed[..MaxProfileChars] : trimmed).Trim();
    }
    public int MaxSystemChars { get; init; } = 24_000;
    public PreparedAnswerBank PreparedAnswers { get; init; }
    public bool CodingMarker { get; init; }
    public string? RoleProfile { get; init; }

    public bool NewTopicHint { get; init; }

    public bool NewTopicNamesEarlier { get; init; }

    /// <summary>
    /// Shows only whether a profile is set, never its text.
    /// </summary>
    public override string ToString() =>
        $"AnswerConfig {{ Mode = {Mode}, ProfileSet = {NormalizedProfile(Profile) is not null}, SoftLink = {SoftLink}, Translated = {TranslationTarget is not null} }}";
}
