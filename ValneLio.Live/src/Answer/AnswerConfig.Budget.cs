namespace ValneLio.Live.Answer;

public sealed partial record AnswerConfig
{
    /// <summary>A translated reply carries two languages, so it gets the translated budget when the
    /// relay gave one.</summary>
    public bool UsesTranslatedAnswerBudget => TranslationTarget is not null && AnswerTranslatedMaxTokens is not null;
}
