/*
 * Serializes a timeline of microsecond-timed events into a Standard MIDI File of format 1. The
 * file holds a header, then a conductor track with tempo and time-signature meta events, then one
 * track chunk per distinct TrackIndex in ascending order. Times become ticks through TempoTickMap,
 * which is built from the same tempo points the conductor track writes, so tick positions match
 * the tempo changes stored in the file. Each track body is built in a TrackBuffer first, because
 * an MTrk chunk's length must be written before its body. WriteColours is separate: it passes the
 * loaded source path and the colour edits to MidiColourFileWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TORLARIA.Core.MidiX.Engine
{
    /// <summary>
    /// A tempo change at an absolute time in microseconds. Bpm goes through TempoMicroseconds, so a
    /// non-finite or non-positive value is written as 120 bpm.
    /// </summary>
    public readonly struct MidiTempoPoint
    {
        public MidiTempoPoint(long timeUs, double bpm)
        {
            TimeUs = timeUs;
            Bpm = bpm;
        }

        public long TimeUs { get; }
        public double Bpm { get; }
    }

    public static class MidiFileWriter
    {
        /// <summary>
        /// Division used when the file info reports zero or a negative ticks-per-quarter value.
        /// </summary>
        const int DefaultTicksPerQuarterNote = 480;

        /// <summary>
        /// Needs a loaded MIDI source path and throws InvalidOperationException before the colour
        /// writer is called if there is none. The source path, destination, engine colour edits and
        /// cancellation token are passed through unchanged.
        /// </summary>
        public static void WriteColours(string path, MidiEngine engine, System.Threading.CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(engine);
            if (string.IsNullOrWhiteSpace(engine.MidiSourcePath))
                throw new InvalidOperationException("Load a MIDI file before saving colour metadata.");

            MidiColourFileWriter.Write(engine.MidiSourcePath, path, engine.Colours.GetEdits(), cancellationToken);
        }

        public static void Write(string path, MidiEngine engine)
        {
            ArgumentNullException.ThrowIfNull(engine);
            // Writes the engine's file info, export timeline, tempo points and time signatures
            // using the full overload below.
            Write(path, engine.Info, engine.ExportTimeline, engine.ExportTempoPoints, engine.ExportTimeSignatures);
        }

        public static void Write(string path,
                                 MidiFileInfo info,
                                 IReadOnlyList<MidiTimedEvent> events,
                                 IReadOnlyList<MidiTempoPoint> tempoPoints,
                                 IReadOnlyList<MidiTimeSignature> timeSignatures)
        {
            ArgumentNullException.ThrowIfNull(path);
            ArgumentNullException.ThrowIfNull(info);
            ArgumentNullException.ThrowIfNull(events);
            ArgumentNullException.ThrowIfNull(tempoPoints);
            ArgumentNullException.ThrowIfNull(timeSignatures);

            int ticksPerQuarter = info.TicksPerQuarterNote > 0 ? info.TicksPerQuarterNote : DefaultTicksPerQuarterNote;
            TempoTickMap tempoMap = new(tempoPoints, ticksPerQuarter);

            // The SortedDictionary keys put track chunks in ascending TrackIndex order whatever
            // the input order. The sequence counter records each event's position in the whole
            // input, which is used later to break ties in input order.
            SortedDictionary<int, List<OrderedEvent>> grouped = new();
            int sequence = 0;
            foreach (MidiTimedEvent evt in events)
            {
                if (!grouped.TryGetValue(evt.TrackIndex, out List<OrderedEvent>? list))
                    grouped[evt.TrackIndex] = list = new List<OrderedEvent>();

                list.Add(new OrderedEvent(evt, sequence++));
            }

            // One extra chunk is counted for the conductor track, which is always written. An
            // empty event list therefore gives a file holding only the conductor.
            int trackCount = grouped.Count + 1;
            using FileStream stream = File.Create(path);
            using BinaryWriter writer = new(stream);

            // Header chunk fields: length 6, format 1 (simultaneous tracks), track count, and the
            // division in ticks per quarter note, all big-endian.
            writer.Write(new byte[] { (byte)'M', (byte)'T', (byte)'h', (byte)'d' });
            WriteUInt32(writer, 6);
            WriteUInt16(writer, 1);
            WriteUInt16(writer, (ushort)trackCount);
            WriteUInt16(writer, (ushort)ticksPerQuarter);

            TrackBuffer conductor = new();
            // Meta type 3 is the sequence/track name.
            WriteTextMeta(conductor, 0, 3, "TORLARIA tempo");
            // Order breaks ties. Time signatures take 0 to n-1 and tempo points follow from n, so
            // at equal times every time signature is written before any tempo change, and each
            // kind keeps its input order.
            List<ConductorEvent> conductorEvents = new(timeSignatures.Count + tempoPoints.Count);
            for (int i = 0; i < timeSignatures.Count; i++)
                conductorEvents.Add(new ConductorEvent(timeSignatures[i].TimeUs, false, i, i));
            for (int i = 0; i < tempoPoints.Count; i++)
                conductorEvents.Add(new ConductorEvent(tempoPoints[i].TimeUs, true, i, timeSignatures.Count + i));
            conductorEvents.Sort((a, b) =>
            {
                int time = a.TimeUs.CompareTo(b.TimeUs);
                return time != 0 ? time : a.Order.CompareTo(b.Order);
            });

            long currentTick = 0;
            foreach (ConductorEvent item in conductorEvents)
            {
                // Deltas are differences of absolute tick positions rather than sums of rounded
                // per-event deltas, so rounding in ToTicks does not build up over the track.
                long tick = tempoMap.ToTicks(item.TimeUs);
                WriteVariableLength(conductor, tick - currentTick);
                currentTick = tick;
                if (item.IsTempo)
                {
                    // Tempo meta FF 51 carries microseconds per quarter note in three big-endian
                    // bytes; for example, 140 bpm gives 428571, written as 06 8A 1B.
                    int microseconds = TempoMicroseconds(tempoPoints[item.Index].Bpm);
                    conductor.Write(0xff, 0x51, 0x03,
                                    (byte)((microseconds >> 16) & 0xff),
                                    (byte)((microseconds >> 8) & 0xff),
                                    (byte)(microseconds & 0xff));
                }
                else
                {
                    // Time signature meta FF 58 writes the numerator, the denominator as a
                    // power-of-two exponent, MIDI clocks per metronome click, and notated 32nd
                    // notes per quarter note. For example, 6/8 writes 6 then 3.
                    MidiTimeSignature signature = timeSignatures[item.Index];
                    conductor.Write(0xff, 0x58, 0x04,
                                    (byte)signature.Numerator,
                                    DenominatorPowerOfTwo(signature.Denominator),
                                    (byte)signature.ClocksPerClick,
                                    (byte)signature.Notated32ndPerQuarterNote);
                }
            }
            // Each track ends with a zero-delta end-of-track meta event, FF 2F 00.
            WriteVariableLength(conductor, 0);
            conductor.Write(0xff, 0x2f, 0x00);
            WriteChunk(writer, conductor);

            foreach (KeyValuePair<int, List<OrderedEvent>> pair in grouped)
            {
                TrackBuffer track = new();
                // Releases are synthesized only when the track contains no NoteOff at all. A track
                // with even one NoteOff uses its own release events, and the durations of its
                // NoteOns are ignored.
                bool needsSyntheticReleases = !pair.Value.Exists(item => item.Event.Type == MidiEventType.NoteOff);
                if (needsSyntheticReleases)
                {
                    // The count is captured first because the loop appends to the same list, so
                    // the releases it adds are not visited again.
                    int originalCount = pair.Value.Count;
                    for (int i = 0; i < originalCount; i++)
                    {
                        OrderedEvent item = pair.Value[i];
                        if (item.Event.Type != MidiEventType.NoteOn)
                            continue;

                        // The release time is TimeUs plus the duration clamped to zero or more,
                        // and it saturates at long.MaxValue instead of overflowing. Zero-length
                        // notes are flagged so that sorting keeps each release after its own
                        // note-on.
                        long duration = Math.Max(0L, item.Event.DurationUs);
                        long releaseTime = item.Event.TimeUs > long.MaxValue - duration ? long.MaxValue : item.Event.TimeUs + duration;
                        pair.Value.Add(new OrderedEvent(new MidiTimedEvent
                        {
                            TimeUs = releaseTime,
                            TrackIndex = item.Event.TrackIndex,
                            Type = MidiEventType.NoteOff,
                            Channel = item.Event.Channel,
                            Note = item.Event.Note,
                            Sequence = item.Event.Sequence
                        }, item.Order, ReleaseAfterNoteOn: duration == 0));
                    }
                }

                // Sort keys in order: time, event-type priority, Sequence, input Order, then the
                // flag. A zero-length release is ranked with NoteOn priority. Because it also
                // shares its note-on's time, Sequence and Order, the final false-before-true step
                // places it just after that note-on rather than before it.
                pair.Value.Sort((a, b) =>
                {
                    int comparison = a.Event.TimeUs.CompareTo(b.Event.TimeUs);
                    if (comparison != 0)
                        return comparison;
                    int aPriority = a.ReleaseAfterNoteOn ? MidiEventPriority.For(MidiEventType.NoteOn) : MidiEventPriority.For(a.Event.Type);
                    int bPriority = b.ReleaseAfterNoteOn ? MidiEventPriority.For(MidiEventType.NoteOn) : MidiEventPriority.For(b.Event.Type);
                    comparison = aPriority.CompareTo(bPriority);
                    if (comparison != 0)
                        return comparison;
                    comparison = a.Event.Sequence.CompareTo(b.Event.Sequence);
                    if (comparison != 0)
                        return comparison;
                    comparison = a.Order.CompareTo(b.Order);
                    return comparison != 0 ? comparison : a.ReleaseAfterNoteOn.CompareTo(b.ReleaseAfterNoteOn);
                });
                // currentTime counts ticks, and Math.Max keeps each delta from going negative.
                long currentTime = 0;
                foreach (OrderedEvent ordered in pair.Value)
                {
                    MidiTimedEvent midiEvent = ordered.Event;
                    // Only note and channel-voice events are written. currentTime advances only
                    // for written events, so the time of a skipped event becomes part of the next
                    // written delta.
                    if (!midiEvent.IsNoteEvent && !midiEvent.IsChannelVoiceEvent)
                        continue;

                    long tick = tempoMap.ToTicks(midiEvent.TimeUs);
                    WriteVariableLength(track, Math.Max(0, tick - currentTime));
                    currentTime = tick;
                    // Each event is written with its full status byte; running status is not used.
                    WriteChannelVoice(track, midiEvent);
                }

                WriteVariableLength(track, 0);
                track.Write(0xff, 0x2f, 0x00);
                WriteChunk(writer, track);
            }
        }

        /// <summary>
        /// Encodes one channel message. The channel is masked to 0-15 and data bytes to 0-127, so
        /// out-of-range values wrap instead of throwing; for example, Note 130 is written as 2.
        /// </summary>
        static void WriteChannelVoice(TrackBuffer buffer, MidiTimedEvent midiEvent)
        {
            int channel = midiEvent.Channel & 0x0f;
            switch (midiEvent.Type)
            {
                case MidiEventType.NoteOn:
                    buffer.Write((byte)(0x90 | channel), (byte)(midiEvent.Note & 0x7f), (byte)(midiEvent.Velocity & 0x7f));
                    break;
                case MidiEventType.ControlChange:
                    buffer.Write((byte)(0xb0 | channel), (byte)(midiEvent.Data1 & 0x7f), (byte)(midiEvent.Data2 & 0x7f));
                    break;
                case MidiEventType.ProgramChange:
                    buffer.Write((byte)(0xc0 | channel), (byte)(midiEvent.Data1 & 0x7f));
                    break;
                case MidiEventType.PitchBend:
                    buffer.Write((byte)(0xe0 | channel), (byte)(midiEvent.Data1 & 0x7f), (byte)(midiEvent.Data2 & 0x7f));
                    break;
                case MidiEventType.ChannelPressure:
                    buffer.Write((byte)(0xd0 | channel), (byte)(midiEvent.Data1 & 0x7f));
                    break;
                case MidiEventType.PolyPressure:
                    buffer.Write((byte)(0xa0 | channel), (byte)(midiEvent.Note & 0x7f), (byte)(midiEvent.Data2 & 0x7f));
                    break;
                case MidiEventType.NoteOff:
                    buffer.Write((byte)(0x80 | channel), (byte)(midiEvent.Note & 0x7f), (byte)(midiEvent.Velocity & 0x7f));
                    break;
                // Other event types fall back on the high nibble of Status when it names a channel
                // message (0x80 to 0xE0). One or two data bytes follow, depending on
                // ChannelDataLength.
                default:
                    int status = midiEvent.Status & 0xf0;
                    if (status is >= 0x80 and <= 0xe0)
                    {
                        if (midiEvent.ChannelDataLength == 1)
                            buffer.Write((byte)(status | channel), (byte)(midiEvent.Data1 & 0x7f));
                        else
                            buffer.Write((byte)(status | channel), (byte)(midiEvent.Data1 & 0x7f), (byte)(midiEvent.Data2 & 0x7f));
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes a delta, then FF, the meta type and a one-byte length. Capping the length at 127
        /// keeps it a single-byte variable-length value.
        /// </summary>
        static void WriteTextMeta(TrackBuffer buffer, int delta, byte metaType, string text)
        {
            WriteVariableLength(buffer, delta);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            buffer.Write(0xff, metaType, (byte)Math.Min(bytes.Length, 127));
            buffer.Write(bytes);
        }

        /// <summary>
        /// The track body was buffered so that its byte count can go first, as the 32-bit
        /// big-endian chunk length.
        /// </summary>
        static void WriteChunk(BinaryWriter writer, TrackBuffer buffer)
        {
            writer.Write(new byte[] { (byte)'M', (byte)'T', (byte)'r', (byte)'k' });
            WriteUInt32(writer, (uint)buffer.Length);
            buffer.CopyTo(writer);
        }

        /// <summary>
        /// Converts beats per minute to microseconds per quarter note. NaN, infinities, zero and
        /// negative values use 120 bpm (500000). The result is clamped to 1 through 0xFFFFFF so it
        /// fits the three-byte tempo field; for example, 60 bpm gives 1000000.
        /// </summary>
        static int TempoMicroseconds(double bpm)
        {
            double safe = double.IsFinite(bpm) && bpm > 0 ? bpm : 120.0;
            return (int)Math.Clamp(Math.Round(60000000.0 / safe), 1.0, 0xffffff);
        }

        /// <summary>
        /// Returns the exponent n where 2^n equals the denominator, for 2 through 128; for example,
        /// 8 gives 3. A value of 1 or less gives 0, and any other value gives 2, the exponent for a
        /// quarter-note denominator.
        /// </summary>
        static byte DenominatorPowerOfTwo(int denominator)
        {
            if (denominator <= 1)
                return 0;
            for (byte power = 0; power < 8; power++)
            {
                if ((1 << power) == denominator)
                    return power;
            }
            return 2;
        }

        /// <summary>
        /// Appends the encoded bytes one at a time, using a five-byte stack scratch buffer so no
        /// heap allocation is needed per delta.
        /// </summary>
        static void WriteVariableLength(TrackBuffer buffer, long value)
        {
            foreach (byte data in VariableLength(value, stackalloc byte[5]))
                buffer.Write(data);
        }

        /// <summary>
        /// Encodes 7 bits per byte, most significant group first, with the high bit set on every
        /// byte but the last. For example, 480 becomes 83 60. The bytes are placed at the end of
        /// <paramref name="scratch"/>, whose five bytes hold any 35-bit value, and the part used is
        /// returned. A negative value counts as 0.
        /// </summary>
        internal static ReadOnlySpan<byte> VariableLength(long value, Span<byte> scratch)
        {
            if (value < 0)
                value = 0;

            int start = scratch.Length;
            // Groups are filled from the end of scratch backwards: the lowest group is written
            // first without the continuation bit, and each higher group gets 0x80. For example,
            // 128 becomes 81 00.
            scratch[--start] = (byte)(value & 0x7f);
            value >>= 7;
            while (value > 0)
            {
                scratch[--start] = (byte)((value & 0x7f) | 0x80);
                value >>= 7;
            }
            return scratch[start..];
        }

        /// <summary>
        /// MIDI chunk fields are big-endian, so the bytes are written high byte first rather than
        /// through BinaryWriter's little-endian integer overloads.
        /// </summary>
        static void WriteUInt16(BinaryWriter writer, ushort value)
        {
            writer.Write((byte)((value >> 8) & 0xff));
            writer.Write((byte)(value & 0xff));
        }

        /// <summary>
        /// Uses the same big-endian order for 32-bit chunk lengths.
        /// </summary>
        static void WriteUInt32(BinaryWriter writer, uint value)
        {
            writer.Write((byte)((value >> 24) & 0xff));
            writer.Write((byte)((value >> 16) & 0xff));
            writer.Write((byte)((value >> 8) & 0xff));
            writer.Write((byte)(value & 0xff));
        }

        /// <summary>
        /// Order is the event's position in the whole input. Synthetic releases copy their
        /// note-on's Order, and ReleaseAfterNoteOn marks the releases of zero-length notes.
        /// </summary>
        readonly record struct OrderedEvent(MidiTimedEvent Event, int Order, bool ReleaseAfterNoteOn = false);

        /// <summary>
        /// Index points into timeSignatures or tempoPoints, depending on IsTempo; Order breaks ties
        /// between events at equal times.
        /// </summary>
        readonly record struct ConductorEvent(long TimeUs, bool IsTempo, int Index, int Order);

        /// <summary>
        /// A growable byte buffer for one track body. Capacity starts at 256 and doubles when full,
        /// and Length counts only the bytes written.
        /// </summary>
        sealed class TrackBuffer
        {
            byte[] _data = new byte[256];
            int _length;

            public int Length => _length;

            public void Write(byte value)
            {
                if (_length == _data.Length)
                    Array.Resize(ref _data, _data.Length * 2);
                _data[_length++] = value;
            }

            public void Write(byte a, byte b)
            {
                Write(a); Write(b);
            }

            public void Write(byte a, byte b, byte c)
            {
                Write(a); Write(b); Write(c);
            }

            public void Write(byte a, byte b, byte c, byte d)
            {
                Write(a); Write(b); Write(c); Write(d);
            }

            public void Write(byte a, byte b, byte c, byte d, byte e)
            {
                Write(a); Write(b); Write(c); Write(d); Write(e);
            }

            public void Write(byte a, byte b, byte c, byte d, byte e, byte f)
            {
                Write(a); Write(b); Write(c); Write(d); Write(e); Write(f);
            }

            public void Write(byte a, byte b, byte c, byte d, byte e, byte f, byte g)
            {
                Write(a); Write(b); Write(c); Write(d); Write(e); Write(f); Write(g);
            }

            public void Write(byte[] bytes)
            {
                foreach (byte value in bytes)
                    Write(value);
            }

            public void CopyTo(BinaryWriter writer)
            {
                writer.Write(_data, 0, _length);
            }
        }

        /// <summary>
        /// Maps absolute microseconds to ticks piece by piece. Segment 0 starts at time 0 with
        /// 500000 microseconds per quarter (120 bpm) and applies before the first tempo point; each
        /// later segment starts at a tempo point.
        /// </summary>
        sealed class TempoTickMap
        {
            readonly (long TimeUs, double Tick, int MicrosecondsPerQuarter)[] _segments;
            readonly int _division;

            public TempoTickMap(IReadOnlyList<MidiTempoPoint> points, int division)
            {
                _division = division;
                var ordered = new List<(MidiTempoPoint Point, int Index)>(points.Count);
                for (int i = 0; i < points.Count; i++)
                    ordered.Add((points[i], i));
                // A stable sort by time: points at equal times keep their input order, so the
                // later one is the one ToTicks uses.
                ordered.Sort((a, b) =>
                {
                    int time = a.Point.TimeUs.CompareTo(b.Point.TimeUs);
                    return time != 0 ? time : a.Index.CompareTo(b.Index);
                });

                _segments = new (long TimeUs, double Tick, int MicrosecondsPerQuarter)[ordered.Count + 1];
                _segments[0] = (0, 0, 500000);
                for (int i = 0; i < ordered.Count; i++)
                {
                    var previous = _segments[i];
                    // A start time earlier than the previous segment's, such as a negative time,
                    // is raised to it, keeping segment times non-decreasing for the binary search.
                    long timeUs = Math.Max(previous.TimeUs, ordered[i].Point.TimeUs);
                    // The start tick adds the previous segment's span at the previous tempo. With
                    // division 480 and a 60 bpm point at 1000000 microseconds, this gives 0 +
                    // 1000000 × 480 / 500000 = 960 ticks, and the new segment runs at 1000000
                    // microseconds per quarter.
                    double tick = previous.Tick + (timeUs - previous.TimeUs) * division / (double)previous.MicrosecondsPerQuarter;
                    _segments[i + 1] = (timeUs, tick, TempoMicroseconds(ordered[i].Point.Bpm));
                }
            }

            public long ToTicks(long timeUs)
            {
                // Negative times count as 0.
                timeUs = Math.Max(0, timeUs);
                int low = 0;
                int high = _segments.Length;
                // Upper-bound binary search: low ends at the first segment starting after timeUs,
                // so low - 1 is the last segment starting at or before it. Among segments with
                // equal start times, the last one is chosen.
                while (low < high)
                {
                    int mid = low + ((high - low) >> 1);
                    if (_segments[mid].TimeUs <= timeUs)
                        low = mid + 1;
                    else
                        high = mid;
                }

                var segment = _segments[Math.Max(0, low - 1)];
                // Continuing the example, 1500000 microseconds falls in the second segment: 960 +
                // 500000 × 480 / 1000000 = 1200 ticks. The result is rounded to the nearest tick.
                return (long)Math.Round(segment.Tick + (timeUs - segment.TimeUs) * _division / (double)segment.MicrosecondsPerQuarter);
            }
        }
    }
}
