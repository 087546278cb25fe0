using System.Collections.Generic;
using System.Text;

namespace ValneLio.Live.Answer;

/// <summary>
/// Splits a streamed answer into the lead and the continuation at a
/// horizontal-rule line (three or more dashes).
/// </summary>
public sealed class LeadSplitter
{
    /// <summary>
    /// Gates the delimiter: a rule line seen before any lead has gone out is dropped rather than
    /// routed.
    /// </summary>
    private bool _leadEmitted;

    // Line breaks (and blank lines) held ahead of a candidate line; they go out
    // before its text if it turns out not to be a rule.
    private readonly StringBuilder _heldNewlines;

    /// <summary>
    /// Characters of the current line, held back while it may still be a rule. They persist across
    /// Feed calls, so "a\n--" yields only "a" until a later chunk decides the dashes.
    /// </summary>
    private readonly StringBuilder _line;

    // True while the current line may still be a rule: leading spaces/tabs,
    // a run of dashes, trailing spaces/tabs.
    private bool _candidate;

    /// <summary>
    /// Set at the first non-whitespace character after the delimiter; whitespace
    /// before it is dropped.
    /// </summary>
    private bool _continuationStarted;

    // Matching phase of the current line: 0 leading spaces/tabs, 1 the dash run,
    // 2 trailing spaces/tabs. _dashes counts the dashes in the run.
    private int _phase;
    private int _dashes;

    // resumingLead: a lead was already emitted earlier; afterDelimiter: the
    // delimiter was already seen, so everything fed is continuation.
    public LeadSplitter(bool resumingLead = false, bool afterDelimiter = false)
    {
        // A delimiter already seen implies a lead came before it.
        _leadEmitted = resumingLead || afterDelimiter;
        _heldNewlines = new StringBuilder();
        _line = new StringBuilder();
        _candidate = true;
        SawDelimiter = afterDelimiter;
    }

    /// <summary>
    /// True once a rule line was seen after some lead text; everything after it
    /// is continuation.
    /// </summary>
    public bool SawDelimiter { get; private set; }

    /// <summary>
    /// Resets the splitter for a new answer. <paramref name="resuming"/> treats a
    /// lead as already emitted.
    /// </summary>
    public void Clear(bool resuming = false)
    {
        _leadEmitted = resuming;
        _heldNewlines.Clear();
        ResetLine();
        _candidate = true;
        _continuationStarted = false;
        SawDelimiter = false;
    }

    /// <summary>Pieces in arrival order.</summary>
    public IReadOnlyList<AnswerPiece> Feed(string text)
    {
        var output = new List<AnswerPiece>();
        var lead = new StringBuilder();

        // Never emits an empty lead piece.
        void FlushLead()
        {
            if (lead.Length == 0) return;

            output.Add(new AnswerPiece.Lead(lead.ToString()));
            _leadEmitted = true;
            lead.Clear();
        }

        // Collected for the whole call and added last, after any lead and delimiter, so pieces
        // stay in arrival order.
        var continuation = new StringBuilder();
        foreach (var ch in text)
        {
            if (SawDelimiter)
            {
                // Whitespace right after the delimiter is dropped, even across Feed calls, since
                // the flag persists.
                if (_continuationStarted || !char.IsWhiteSpace(ch))
                {
                    _continuationStarted = true;
                    continuation.Append(ch);
                }

                continue;
            }

            if (_candidate)
            {
                if (IsNewline(ch))
                {
                    if (_dashes >= 3)
                    {
                        // The rule line ends; it and the held breaks are dropped.
                        _heldNewlines.Clear();
                        ResetLine();
                        // With no lead yet, the rule and its held breaks are discarded and
                        // splitting stays in lead mode. Example: "a\n---\nb" gives Lead "a",
                        // Delimiter, Continuation "b".
                        if (_leadEmitted || lead.Length > 0)
                        {
                            FlushLead();
                            SawDelimiter = true;
                            output.Add(new AnswerPiece.Delimiter());
                        }
                    }
                    else if (_dashes == 0)
                    {
                        // Only whitespace so far: held, not routed, since the next
                        // line's fate is not decided yet.
                        _heldNewlines.Append(_line).Append(ch);
                        ResetLine();
                    }
                    else
                    {
                        // Too few dashes: the line is text, preceded by the held
                        // breaks; this newline is held for the next line.
                        lead.Append(_heldNewlines).Append(_line);
                        _heldNewlines.Clear().Append(ch);
                        ResetLine();
                    }
                }
                else if (AdvanceCandidate(ch))
                {
                    _line.Append(ch);
                }
                else
                {
                    // The line is text: the held breaks precede its content.
                    if (_leadEmitted || lead.Length > 0) lead.Append(_heldNewlines);
                    lead.Append(_line).Append(ch);
                    _heldNewlines.Clear();
                    ResetLine();
                    // The rest of this line goes straight to lead until the next break.
                    _candidate = false;
                }
            }
            else if (IsNewline(ch))
            {
                // The next line's start is unknowable until after this newline.
                _heldNewlines.Clear().Append(ch);
                ResetLine();
                _candidate = true;
            }
            else
            {
                lead.Append(ch);
            }
        }

        FlushLead();

        if (continuation.Length > 0)
            output.Add(new AnswerPiece.Continuation(continuation.ToString()));

        return output;
    }

    /// <summary>
    /// Resolves what <see cref="Feed"/> left unrouted at stream end.
    /// </summary>
    /// <remarks>
    /// A trailing rule line closes with a delimiter when a lead was emitted; a
    /// trailing line of one or two dashes goes out as lead.
    /// </remarks>
    public IReadOnlyList<AnswerPiece> Finish()
    {
        var output = new List<AnswerPiece>();
        // After the delimiter nothing is held, since continuation already went out in Feed.
        if (!SawDelimiter)
        {
            if (_dashes >= 3)
            {
                if (_leadEmitted)
                {
                    SawDelimiter = true;
                    output.Add(new AnswerPiece.Delimiter());
                }
            }
            else if (_dashes > 0)
            {
                // Held breaks go first only when lead came earlier. A trailing whitespace-only
                // line and its breaks are dropped.
                output.Add(new AnswerPiece.Lead((_leadEmitted ? _heldNewlines.ToString() : "") + _line));
                _leadEmitted = true;
            }
        }

        _heldNewlines.Clear();
        ResetLine();
        return output;
    }

    /// <summary>
    /// Returns whether the line can still be a rule. A dash after trailing space fails, so "- - -"
    /// is text.
    /// </summary>
    private bool AdvanceCandidate(char ch)
    {
        switch (_phase)
        {
            case 0:
                if (ch == '-')
                {
                    _phase = 1;
                    _dashes++;
                    return true;
                }
                return ch is '\t' or ' ';
            case 1:
                if (ch is '\t' or ' ') { _phase = 2; return true; }
                if (ch == '-') { _dashes++; return true; }
                return false;
            default:
                return ch is '\t' or ' ';
        }
    }

    private void ResetLine()
    {
        _line.Clear();
        _phase = 0;
        _dashes = 0;
    }

    // Any Unicode line break ends a line.
    private static bool IsNewline(char ch) => ch is
        '\n' or '\u000B' or '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029';
}
