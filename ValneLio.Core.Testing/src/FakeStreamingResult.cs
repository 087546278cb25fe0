using System.Text;
using ValneLio.Core.Analysis;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>A live streaming result that records its lifecycle: <see cref="Text"/> is whatever the
/// appends added, <see cref="FinishedResult"/> the answer a Finish supplied,
/// <see cref="FailMessage"/> the message a Fail showed, and <see cref="CallsAfterClose"/> every further
/// touch after the stream closed (the contract says all silent).</summary>
public sealed class FakeStreamingResult : IStreamingResult
{
    private readonly StringBuilder _text = new();

    public string Text => _text.ToString();
    public bool IsOpen { get; private set; } = true;
    public AnalysisResult? FinishedResult { get; private set; }
    public bool FinishedCopied { get; private set; }
    public string? FailMessage { get; private set; }
    public List<string> CallsAfterClose { get; } = [];

    /// <summary>
    /// After Finish or Fail, text is dropped and the call is logged in CallsAfterClose.
    /// </summary>
    public void Append(string text) { if (Closed(nameof(Append))) return; _text.Append(text); }

    public void Finish(AnalysisResult result, bool copied)
    {
        if (Closed(nameof(Finish))) return;
        FinishedResult = result;
        FinishedCopied = copied;
        // Once finished, a later Fail is ignored and FailMessage stays null.
        IsOpen = false;
    }

    public void Fail(string message)
    {
        if (Closed(nameof(Fail))) return;
        FailMessage = message;
        // A failed stream keeps FinishedResult null.
        IsOpen = false;
    }

    /// <summary>Records a touch after the stream closed and reports true so the caller returns silently.</summary>
    private bool Closed(string call)
    {
        if (IsOpen) return false;
        CallsAfterClose.Add(call);
        return true;
    }
}
