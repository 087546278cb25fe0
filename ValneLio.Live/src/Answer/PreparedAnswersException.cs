namespace ValneLio.Live.Answer;

/// <summary>A prepared-answers file that exists but does not validate.</summary>
public sealed class PreparedAnswersException(string message) : Exception(message);
