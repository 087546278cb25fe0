/*
 * Splits a byte stream into newline-terminated lines with a per-line byte cap. Feed takes chunks
 * in arrival order and keeps a partial line across calls. It returns a WorkerFrame for each
 * completed non-empty line, or one TooLong frame when a line outgrows the cap. Finish flushes an
 * unterminated final line, and Clear drops any pending state.
 */
namespace ValneLio.Live.Worker;

public sealed class WorkerFrame
{
    /// <summary>
    /// The factories set exactly one of Line or OversizedBytes, so a null Line marks an oversized
    /// frame.
    /// </summary>
    private WorkerFrame(byte[]? line, int? oversizedBytes)
    {
        if (line is not null)
            Line = new ReadOnlyMemory<byte>(line);
        OversizedBytes = oversizedBytes;
    }

    public ReadOnlyMemory<byte>? Line { get; }
    public int? OversizedBytes { get; }

    internal static WorkerFrame Success(byte[] line) => new(line, null);
    internal static WorkerFrame TooLong(int bytes) => new(null, bytes);
}

public sealed class LineFramer
{
    public const int DefaultMaxLineBytes = 1024 * 1024;

    private readonly byte[] _buffer;
    private int _count;
    private bool _discarding;

    public LineFramer(int maxLineBytes = DefaultMaxLineBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLineBytes);
        _buffer = new byte[maxLineBytes];
    }

    public int BufferedBytes => _count;

    public IReadOnlyList<WorkerFrame> Feed(ReadOnlySpan<byte> chunk)
    {
        var frames = new List<WorkerFrame>();
        foreach (var value in chunk)
        {
            if (value == (byte)'\n')
            {
                if (!_discarding && _count > 0)
                    frames.Add(WorkerFrame.Success(_buffer.AsSpan(0, _count).ToArray()));
                ClearBuffer();
                _discarding = false;
                continue;
            }

            // After an overflow, bytes up to the next newline are dropped, and that newline emits
            // no frame.
            if (_discarding) continue;
            if (_count == _buffer.Length)
            {
                // Reports the cap plus one, not the full line length: with a 4-byte cap, the fifth
                // byte yields TooLong(5).
                frames.Add(WorkerFrame.TooLong(_count + 1));
                ClearBuffer();
                _discarding = true;
                continue;
            }
            _buffer[_count++] = value;
        }
        return frames;
    }

    /// <summary>Return any retained unterminated final line, otherwise null.</summary>
    public ReadOnlyMemory<byte>? Finish()
    {
        ReadOnlyMemory<byte>? result = null;
        if (!_discarding && _count > 0)
            result = _buffer.AsSpan(0, _count).ToArray();
        ClearBuffer();
        _discarding = false;
        return result;
    }

    public void Clear()
    {
        ClearBuffer();
        _discarding = false;
    }

    private void ClearBuffer()
    {
        Array.Clear(_buffer, 0, _count);
        _count = 0;
    }
}

public sealed record LoadParameters(
    string AsrModel,
    string Backend = "cpu",
    int ChunkMs = 160,
    int HangoverMs = 400,
    double EnergyThresholdDb = -45,
    int MinSpeechMs = 60,
    int MaxUtteranceMs = 15000,
    bool RuntimeEndpointing = false)
{
    public override string ToString() => "LoadParameters";
}
