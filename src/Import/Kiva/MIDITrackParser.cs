/*
 * Decodes the events of a single MIDI track from a BufferByteReader, one per TryRead call. Each
 * event's delta time is added into an absolute tick, and running status is resolved into an
 * explicit status byte. Each TrackEvent also records the event's zero-based index as Sequence.
 * Every 4096 events the parser checks for cancellation and reports the reader's byte position, and
 * it times one event in each 4096 to estimate total decode cost. Reading stops at the end-of-track
 * meta event or at the end of the reader, and Reset rewinds everything so the track can be parsed
 * again.
 */
using System.Diagnostics;

namespace TORLARIA.Core.MidiX.Import.Kiva;

/// <summary>
/// Data1 and Data2 stay zero for events that carry no such bytes, and Payload is set only for meta
/// events short enough to retain.
/// </summary>
internal readonly record struct TrackEvent(
    long Tick,
    int Sequence,
    byte Status,
    int Data1,
    int Data2,
    byte MetaType,
    byte[]? Payload)
{
    public bool IsMeta => Status == 0xFF;
    public bool IsSysEx => Status is 0xF0 or 0xF7;
}

internal sealed class MIDITrackParser : IDisposable
{
    /// <summary>
    /// Meta payloads longer than 1,048,576 bytes are skipped and yield an event whose Payload is
    /// null.
    /// </summary>
    internal const int MaximumRetainedMetaPayloadLength = 1024 * 1024;
    private readonly BufferByteReader _reader;
    private readonly CancellationToken _cancellationToken;
    private long _tick;
    private int _sequence;
    /// <summary>
    /// Zero means no channel status is available for running status.
    /// </summary>
    private byte _runningStatus;
    private bool _ended;

    internal long FileReadTicks => _reader.FileReadTicks;
    internal long FileReadBytes => _reader.FileReadBytes;
    /// <summary>Number of events whose decoder durations are included in <see cref="DecodeEstimatedTicks" />.</summary>
    internal int DecodeTimingSamples => _decodeSamples;
    /// <summary>Sampled decoder time represents one event in every 4096.</summary>
    internal long DecodeEstimatedTicks => _decodeSamples == 0
        ? 0
        : (long)(_decodeSampleTicks * ((double)_sequence / _decodeSamples));
    private readonly Action<long>? _progress;
    private long _decodeSampleTicks;
    private int _decodeSamples;

    public MIDITrackParser(
        BufferByteReader reader,
        CancellationToken cancellationToken,
        Action<long>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
        _cancellationToken = cancellationToken;
        _progress = progress;
    }

    /// <summary>
    /// Timing totals are cleared along with the position, so the estimates describe only the
    /// current pass.
    /// </summary>
    public void Reset()
    {
        _reader.Reset();
        _tick = 0;
        _sequence = 0;
        _runningStatus = 0;
        _ended = false;
        _decodeSampleTicks = 0;
        _decodeSamples = 0;
    }

    public void Dispose() => _reader.Dispose();

    public bool TryRead(out TrackEvent trackEvent)
    {
        trackEvent = default;
        // Cancellation is still observed when the track is exhausted, so a caller looping on
        // TryRead sees it here as well.
        if (_ended || _reader.Location == _reader.Length)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
        // The mask keeps the low 12 bits, so this runs for events 0, 4096, 8192 and so on,
        // including the very first one.
        if ((_sequence & ((1 << 12) - 1)) == 0)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            _progress?.Invoke(_reader.Location);
        }
        // Events 2047, 6143 and so on are timed: one in every 4096, placed midway between progress
        // checks.
        var sampleDecode = (_sequence & ((1 << 12) - 1)) == ((1 << 11) - 1);
        var decodeStarted = sampleDecode ? Stopwatch.GetTimestamp() : 0;

        // checked makes an absurd total throw an OverflowException instead of wrapping to a
        // negative tick.
        _tick = checked(_tick + ReadVariableLength());
        var status = _reader.ReadFast();
        var explicitStatus = -1;
        // A byte below 0x80 is the first data byte of a running-status event. For example, after
        // 90 3C 64, the bytes 3E 64 decode as status 0x90 with data1 0x3E and data2 0x64.
        if (status < 0x80)
        {
            if (_runningStatus == 0)
            {
                throw new InvalidDataException("MIDI running status has no preceding channel status.");
            }
            explicitStatus = status;
            status = _runningStatus;
        }

        var data1 = 0;
        var data2 = 0;
        byte metaType = 0;
        byte[]? payload = null;

        if (status < 0xF0)
        {
            // Only channel messages (0x80 to 0xEF) set running status.
            _runningStatus = status;
            data1 = explicitStatus >= 0 ? explicitStatus : ReadDataByte();
            var high = status & 0xF0;
            // Program change (Cx) and channel pressure (Dx) carry a single data byte.
            var singleDataEvent = high is 0xC0 or 0xD0;
            if (!singleDataEvent)
            {
                data2 = ReadDataByte();
            }
        }
        else if (status == 0xFF)
        {
            metaType = (byte)ReadDataByte();
            var length = ReadVariableLength();
            if (metaType == 0x2F && length != 0)
            {
                throw new InvalidDataException(
                    "MIDI end-of-track metadata must have an empty payload.");
            }
            if (length <= MaximumRetainedMetaPayloadLength)
            {
                payload = _reader.ReadPayload(length);
            }
            else
            {
                _reader.Skip(length);
            }
            // After end-of-track, later TryRead calls return false even if bytes remain in the
            // reader.
            _ended = metaType == 0x2F;
        }
        else if (status is 0xF0 or 0xF7)
        {
            // SysEx clears running status, and its bytes are skipped without keeping a payload.
            _runningStatus = 0;
            _reader.Skip(ReadVariableLength());
        }
        else
        {
            // System common statuses F1 to F6 clear running status; real-time statuses F8 and
            // above leave it intact.
            if (status < 0xF8)
            {
                _runningStatus = 0;
            }
            switch (status)
            {
                // F1 and F3 take one data byte and F2 takes two; every other status here takes
                // none.
                case 0xF1:
                case 0xF3:
                    data1 = ReadDataByte();
                    break;
                case 0xF2:
                    data1 = ReadDataByte();
                    data2 = ReadDataByte();
                    break;
            }
        }

        trackEvent = new TrackEvent(_tick, _sequence, status, data1, data2, metaType, payload);
        _sequence = checked(_sequence + 1);

        if (sampleDecode)
        {
            _decodeSampleTicks += Stopwatch.GetTimestamp() - decodeStarted;
            // DecodeEstimatedTicks scales these sums by events per sample: 10,000 events with 2
            // samples totalling 600 ticks gives 600 × 5,000 = 3,000,000.
            _decodeSamples++;
        }

        return true;
    }

    private int ReadDataByte()
    {
        var value = _reader.Read();
        if (value >= 0x80)
        {
            throw new InvalidDataException(
                "A MIDI data byte contains an unexpected status bit.");
        }
        return value;
    }

    /// <summary>
    /// Big-endian, seven bits per byte, with the high bit meaning more bytes follow; at most four
    /// bytes are allowed, so the largest value is 0x0FFFFFFF. For example, 81 00 decodes to 128.
    /// </summary>
    private int ReadVariableLength()
    {
        var value = 0;
        for (var read = 0; read < 4; read++)
        {
            var octet = _reader.ReadFast();
            value = (value << 7) | (octet & 0x7F);
            if ((octet & 0x80) == 0)
            {
                return value;
            }
        }

        throw new InvalidDataException(
            "A MIDI variable-length quantity exceeds four bytes.");
    }
}
