/*
 * Splits a byte stream into length-prefixed frames and builds such frames: each frame is a 4-byte
 * big-endian unsigned length followed by that many payload bytes. The decoder keeps partial header
 * and payload bytes between Append calls, so input may arrive in chunks of any size, and the
 * encoder writes the same layout. Both sides reject an empty payload and one longer than the
 * configured maximum with CompanionFrameException. Once the decoder rejects a length it stays
 * failed, and every later Append throws.
 */
using System.Buffers.Binary;

namespace ValneLio.Core.Companion;

/// <summary>
/// A frame declared a length the decoder will not buffer. Unrecoverable for the stream.
/// </summary>
public sealed class CompanionFrameException : Exception
{
    public CompanionFrameException(CompanionFrameError error, long length = 0)
        : base(error == CompanionFrameError.EmptyFrame
            ? "Empty frame."
            : $"Frame too large ({length} bytes).")
    {
        Error = error;
        Length = length;
    }

    public CompanionFrameError Error { get; }
    public long Length { get; }
}

/// <summary>
/// Reassembles whole frames from an arbitrary-chunked byte stream.
/// Once a declared length fails validation the decoder refuses further input: the next bytes
/// would be read as a header they are not.
/// </summary>
public sealed class CompanionFrameDecoder
{
    private const int HeaderLength = 4;

    private readonly byte[] _header = new byte[HeaderLength];
    private int _headerCount;

    /// <summary>
    /// Null while a header is being collected; otherwise it is the buffer of the frame in progress,
    /// sized to its declared length.
    /// </summary>
    private byte[]? _payload;
    private int _payloadCount;

    private int _maxFrameLength;
    /// <summary>
    /// Set by Validate; once it is non-null, Append throws on every call.
    /// </summary>
    private CompanionFrameException? _failure;

    public CompanionFrameDecoder(int maxFrameLength) => _maxFrameLength = maxFrameLength;

    /// <summary>Applies <paramref name="maxFrameLength"/> to the next frame.</summary>
    public void SetMaxFrameLength(int maxFrameLength) => _maxFrameLength = maxFrameLength;

    /// <exception cref="CompanionFrameException"/>
    public IReadOnlyList<byte[]> Append(ReadOnlySpan<byte> bytes)
    {
        if (_failure is not null)
            throw Rethrow(_failure);

        var frames = new List<byte[]>();
        var i = 0;
        while (i < bytes.Length)
        {
            if (_payload is null)
            {
                // Copies at most the bytes still missing from the header, so a header split across
                // calls, for example 2 bytes now and 2 later, is joined in _header.
                var take = Math.Min(HeaderLength - _headerCount, bytes.Length - i);
                bytes.Slice(i, take).CopyTo(_header.AsSpan(_headerCount));
                _headerCount += take;
                i += take;

                if (_headerCount == HeaderLength)
                {
                    // For example, header bytes 00 00 01 00 give a length of 256, so the next 256
                    // input bytes form the payload.
                    var length = BinaryPrimitives.ReadUInt32BigEndian(_header);
                    _headerCount = 0;
                    // Validate throws before any allocation, which also keeps the int cast below
                    // in range because the length cannot exceed _maxFrameLength. A throw here
                    // discards the frames already completed in this call.
                    Validate(length);
                    _payload = new byte[(int)length];
                    _payloadCount = 0;
                }
            }
            else
            {
                var take = Math.Min(_payload.Length - _payloadCount, bytes.Length - i);
                bytes.Slice(i, take).CopyTo(_payload.AsSpan(_payloadCount));
                _payloadCount += take;
                i += take;

                if (_payloadCount == _payload.Length)
                {
                    frames.Add(_payload);
                    _payload = null;
                    _payloadCount = 0;
                }
            }
        }
        return frames;
    }

    private void Validate(uint length)
    {
        CompanionFrameException? failure = null;
        if (length == 0)
            failure = new CompanionFrameException(CompanionFrameError.EmptyFrame);
        else if (length > (uint)Math.Max(0, _maxFrameLength))
            failure = new CompanionFrameException(CompanionFrameError.FrameTooLarge, length);

        if (failure is null)
            return;
        _failure = failure;
        throw failure;
    }

    /// <summary>
    /// Each later call gets a new exception that carries the same Error and Length.
    /// </summary>
    private static CompanionFrameException Rethrow(CompanionFrameException failure)
        => new(failure.Error, failure.Length);
}

/// <summary>Outbound framing.</summary>
public static class CompanionFrameEncoder
{
    private const int HeaderLength = 4;

    public static byte[] Frame(ReadOnlySpan<byte> payload, int maxFrameLength)
    {
        if (payload.IsEmpty)
            throw new CompanionFrameException(CompanionFrameError.EmptyFrame);
        // With a negative maxFrameLength every payload is rejected, since the empty case is
        // already handled above.
        if (payload.Length > maxFrameLength)
            throw new CompanionFrameException(CompanionFrameError.FrameTooLarge, payload.Length);

        var frame = new byte[HeaderLength + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderLength));
        return frame;
    }
}
