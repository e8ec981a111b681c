/*
 * Reads one bounded byte range of a readable, seekable stream, such as one MIDI track, through a
 * buffer rented from the shared array pool. Read, ReadPayload and Skip all advance a logical
 * position counted from the start of that range. Refill loads the next buffer's worth of bytes at
 * that position, by positional reads from a FileStream or under a lock from any other stream. Each
 * request is checked against the range end first, so running past it throws InvalidDataException.
 * Reset rewinds to the range start and Dispose returns the buffer.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace TORLARIA.Core.MidiX.Import.Kiva;

internal sealed class BufferByteReader : IDisposable
{
    private readonly Stream _stream;
    private readonly long _streamStart;
    private readonly int _capacity;

    private byte[] _buffer;
    /// <summary>
    /// Bytes consumed since the range start; _bufferPosition and _bufferCount index only into the
    /// current buffer.
    /// </summary>
    private long _position;
    private int _bufferPosition;
    private int _bufferCount;
    private bool _disposed;

    public BufferByteReader(Stream stream, int bufferSize, long streamStart, long streamLength)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new ArgumentException("MIDI input must be readable and seekable.", nameof(stream));
        }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferSize);
        ArgumentOutOfRangeException.ThrowIfNegative(streamStart);
        ArgumentOutOfRangeException.ThrowIfNegative(streamLength);
        // The length test subtracts rather than adding streamStart and streamLength, so huge
        // values cannot overflow long before the comparison.
        if (streamStart > stream.Length || streamLength > stream.Length - streamStart)
        {
            throw new InvalidDataException("The MIDI track exceeds the input file length.");
        }

        _stream = stream;
        _streamStart = streamStart;
        Length = streamLength;
        // The buffer never exceeds the range itself: a 4096-byte request for a 1000-byte track
        // asks the pool for only 1000. A zero-length range gets an empty array and no rental.
        _capacity = (int)Math.Min(bufferSize, streamLength);
        // ArrayPool avoids one fully zero-initialized heap allocation per track
        // while retaining exclusive ownership for the lifetime of the reader.
        _buffer = _capacity == 0 ? [] : ArrayPool<byte>.Shared.Rent(_capacity);
    }

    public long Location => _position;
    public long Length { get; }

    internal long FileReadTicks { get; private set; }
    internal long FileReadBytes { get; private set; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte Read()
    {
        // The disposed and end checks sit only on the refill path. Dispose zeroes both buffer
        // counters, so a Read after disposal always reaches them.
        if (_bufferPosition >= _bufferCount)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_position >= Length)
            {
                throw new InvalidDataException("The MIDI track ended inside an event.");
            }
            Refill();
        }
        _position++;
        return _buffer[_bufferPosition++];
    }

    // The public methods perform all end checks. This alias keeps existing
    // callers fast without exposing unchecked byte access.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte ReadFast() => Read();

    public byte[] ReadPayload(int count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // ValidateCount guarantees the range still holds count bytes, so each Refill in the loop
        // has data to load and the loop ends.
        ValidateCount(count);
        if (count == 0)
        {
            return [];
        }

        var destination = new byte[count];
        int copied = 0;
        while (copied < count)
        {
            if (_bufferPosition >= _bufferCount)
            {
                Refill();
            }
            // Copies whatever is buffered, up to what is still needed; a payload larger than the
            // buffer spans several refills.
            int chunk = Math.Min(count - copied, _bufferCount - _bufferPosition);
            Buffer.BlockCopy(_buffer, _bufferPosition, destination, copied, chunk);
            _bufferPosition += chunk;
            _position += chunk;
            copied += chunk;
        }
        return destination;
    }

    public void Skip(long count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateCount(count);
        int cached = _bufferCount - _bufferPosition;
        // A skip within the buffered bytes just moves the cursor. A longer one drops the buffer
        // and lets the next Refill read from the advanced position. For example, with 10 bytes
        // buffered, Skip(25) discards them and the next read starts 25 bytes further on.
        if (count <= cached)
        {
            _bufferPosition += (int)count;
        }
        else
        {
            _bufferPosition = _bufferCount = 0;
        }
        _position += count;
    }

    public void Reset()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _position = 0;
        _bufferPosition = _bufferCount = 0;
    }

    private void ValidateCount(long count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        if (count > Length - _position)
        {
            throw new InvalidDataException("The MIDI event payload exceeds its track boundary.");
        }
    }

    private void Refill()
    {
        // Loads from _position, not from where the previous buffer ended, which is why Skip and
        // Reset only need to clear the counters. The amount is capped by the bytes left in the
        // range.
        int requested = (int)Math.Min(_capacity, Length - _position);
        _bufferPosition = 0;
        _bufferCount = 0;
        long started = Stopwatch.GetTimestamp();
        // RandomAccess.Read takes an explicit offset and leaves the FileStream's own position
        // untouched, so this branch takes no lock.
        if (_stream is FileStream fileStream)
        {
            while (_bufferCount < requested)
            {
                int read = RandomAccess.Read(
                    fileStream.SafeFileHandle,
                    _buffer.AsSpan(_bufferCount, requested - _bufferCount),
                    _streamStart + _position + _bufferCount);
                // A zero-byte read means the stream is shorter than its range promised, because
                // requested never reaches past the range end.
                if (read == 0)
                {
                    throw new InvalidDataException("The MIDI input ended before its declared track boundary.");
                }
                _bufferCount += read;
            }
        }
        else
        {
            // The lock keeps positioning and reading of a shared stream together.
            lock (_stream)
            {
                _stream.Position = _streamStart + _position;
                while (_bufferCount < requested)
                {
                    int read = _stream.Read(_buffer, _bufferCount, requested - _bufferCount);
                    if (read == 0)
                    {
                        throw new InvalidDataException("The MIDI input ended before its declared track boundary.");
                    }
                    _bufferCount += read;
                }
            }
        }
        // These are Stopwatch timestamp units, not TimeSpan ticks, and the byte count includes
        // bytes later skipped inside the buffer.
        FileReadTicks += Stopwatch.GetTimestamp() - started;
        FileReadBytes += _bufferCount;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The empty array used for zero-length ranges was never rented, so it is not returned.
        if (_buffer.Length != 0)
        {
            ArrayPool<byte>.Shared.Return(_buffer);
        }
        _buffer = [];
        _bufferPosition = _bufferCount = 0;
    }
}
