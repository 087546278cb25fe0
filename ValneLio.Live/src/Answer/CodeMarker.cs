namespace ValneLio.Live.Answer;

/// <summary>
/// A model answer that is genuinely a coding answer begins with this marker,
/// which is stripped before the text is shown.
/// </summary>
public static class CodeMarker
{
    /// <summary>
    /// Compared ordinally and case-sensitively, and recognized only after optional leading
    /// whitespace.
    /// </summary>
    public const string Marker = "[[CODE]]";

    /// <summary>Whole-string convenience for non-streamed answers.</summary>
    public static (bool Flagged, string Text) Strip(string text)
    {
        // A fresh detector per call. Finish releases a trailing partial marker such as "[[CO"
        // unchanged.
        var detector = new Detector();
        var clean = detector.Feed(text) + detector.Finish();
        return (detector.Flagged, clean);
    }

    /// <summary>
    /// Incremental marker scanner for the streaming path. The marker is only
    /// recognized as leading text (whitespace-only before it), and text that
    /// turns out not to be a marker is released immediately, so a non-coding
    /// answer streams exactly as before. When <see cref="Flagged"/>, only
    /// leading whitespace has been released: the marker is consumed whole
    /// (plus whitespace after it), and no marker fragments are emitted.
    /// </summary>
    public sealed class Detector
    {
        /// <summary>
        /// Start: only whitespace seen. Holding: buffering a possible marker prefix. AfterMarker:
        /// dropping whitespace after the marker. Passing: everything is emitted.
        /// </summary>
        private enum State { Start, Holding, AfterMarker, Passing }

        private string _held = "";
        private State _state;

        /// <summary>The marker has been confirmed in this stream.</summary>
        public bool Flagged { get; private set; }

        /// <summary>Hold-release finished: every chunk passes straight through.</summary>
        public bool IsPassing => _state == State.Passing;

        /// <summary>
        /// Feed one raw chunk; returns the text safe to emit now. Text withheld
        /// while the detector is still deciding is released by a following
        /// chunk or by <see cref="Finish"/>.
        /// </summary>
        public string Feed(string s)
        {
            // Empty chunks return without touching state.
            if (_state == State.Passing || s.Length == 0) return s;
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                var c = s[i];
                switch (_state)
                {
                    case State.Passing:
                        // Passing is entered mid-chunk via continue, and the rest of the chunk
                        // goes out in one append.
                        sb.Append(s, i, s.Length - i);
                        return sb.ToString();
                    case State.Start:
                        if (char.IsWhiteSpace(c))
                        {
                            // Leading whitespace is emitted at once, even when a marker follows
                            // it.
                            sb.Append(c);
                        }
                        else if (c == '[')
                        {
                            _state = State.Holding;
                            _held = "[";
                        }
                        else
                        {
                            _state = State.Passing;
                            // continue skips i++, so this character is handled again as Passing
                            // and emitted.
                            continue;
                        }
                        break;
                    case State.Holding:
                        // _held persists across Feed calls, so a marker split over several chunks
                        // is still recognized.
                        _held += c;
                        if (_held == Marker)
                        {
                            Flagged = true;
                            _held = "";
                            _state = State.AfterMarker;
                        }
                        else if (!Marker.StartsWith(_held, StringComparison.Ordinal))
                        {
                            // "[[CX" is no marker prefix, so it is released whole and the stream
                            // switches to passing.
                            sb.Append(_held);
                            _held = "";
                            _state = State.Passing;
                        }
                        break;
                    case State.AfterMarker:
                        if (!char.IsWhiteSpace(c))
                        {
                            _state = State.Passing;
                            // The first non-whitespace after the marker re-enters as Passing
                            // without advancing i, so it is emitted.
                            continue;
                        }
                        break;
                }
                i++;
            }
            return sb.ToString();
        }

        /// <summary>Release any held text at stream end (a candidate that never confirmed).</summary>
        public string Finish()
        {
            // Only Holding has withheld text. After Finish, later Feed calls pass straight
            // through.
            var rest = _state == State.Holding ? _held : "";
            _held = "";
            _state = State.Passing;
            return rest;
        }

        public override string ToString() =>
            $"CodeMarker.Detector {{ State = {_state}, Flagged = {Flagged} }}";
    }
}
