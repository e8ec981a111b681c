using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using TORLARIA.Core.MidiX.Import.Kiva;

namespace TORLARIA.Core.MidiX.Engine;

/// <summary>Parses a Standard MIDI File into the engine's merged timeline and its metadata.</summary>
public static class KivaMidiLoader
{
    /// <summary>
    /// Private marker of a sequence converted from Domino (.dms). DominoMidiImporter writes it once,
    /// at tick 0 of the first track, as the sequencer-specific meta event FF 7F 10 followed by these
    /// 16 bytes: 0x7D (the non-commercial manufacturer ID, shown as '}') and ASCII "TORLARIA Domino".
    /// A file carrying it in any track loads with the Domino rules, as when Parse gets domino = true:
    /// its track names, lyrics and markers are Windows code page 932 text.
    /// </summary>
    public static ReadOnlySpan<byte> DominoMarker => "}TORLARIA Domino"u8;

    /// <summary>
    /// Prefix of the Domino gate event FF 7F 12: these 14 bytes ('}' = 0x7D, then ASCII
    /// "TORLARIA gate"), then the gate in ticks as a 32-bit big-endian number. DominoMidiImporter
    /// writes one just before each note-on, at that note's tick. The gate is the length of the next
    /// note-on (9n, whatever its velocity) of the same track: the note's key ends at its tick plus
    /// its gate, a release of its pitch at that tick pairs with it even when notes of one pitch
    /// cross, and a gated note of velocity 0 is a silent note whose release keeps Status 0x90.
    /// </summary>
    public static ReadOnlySpan<byte> DominoGatePrefix => "}TORLARIA gate"u8;

    // Temporary note states held in DurationUs while a track is parsed; KeyDurationUs then holds the
    // absolute key-end tick.
    private const long OpenNote = -1, GatedNote = -2, ClosedNote = 0;
    private const int FastBufferSize = 1 << 20, LowMemoryBufferSize = 64 << 10;
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public sealed class Result
    {
        public List<MidiTimedEvent> Events { get; init; } = [];
        public int TrackCount { get; init; }
        public string[] TrackNames { get; init; } = [];
        public int TicksPerQuarterNote { get; init; }
        public int NoteCount { get; init; }
        public long DurationUs { get; init; }
        public MidiTempoPoint[] TempoPoints { get; init; } = [];
        public MidiTimeSignature[] TimeSignatures { get; init; } = [];
        public MidiKeySignature[] KeySignatures { get; init; } = [];
        public MidiLyric[] Lyrics { get; init; } = [];
        public MidiMarker[] Markers { get; init; } = [];
        public MidiColourEvent[] ColourEvents { get; init; } = [];
        public int MinNote { get; init; }
        public int MaxNote { get; init; }
        public MidiMetadata Metadata { get; init; } = new();
        public int Format { get; init; }
        public bool IsSmpteTiming { get; init; }
        public int SmpteFramesPerSecond { get; init; }
        public int ControlChangeCount { get; init; }
        public int ProgramChangeCount { get; init; }
        public int PitchBendCount { get; init; }
        public int ChannelPressureCount { get; init; }
        public int PolyPressureCount { get; init; }
        public int SysExCount { get; init; }
        public int MaxModulation { get; init; }
        public int[] UsedControllers { get; init; } = [];
        public int[] UsedChannels { get; init; } = [];
        public MidiLoadMetrics Metrics { get; init; } = new();
    }

    /// <summary>
    /// Reads every track (in parallel, or one at a time with small buffers when lowMemory is set;
    /// both give the same result), converts ticks through the tempo map and merges the tracks into
    /// one timeline. Progress stays below 97 percent: the engine reports the rest. With
    /// replaceColourBag false the file's colour events are not collected.
    /// </summary>
    public static Result Parse(string path, Action<MidiLoadProgress>? progress = null, bool lowMemory = false,
        bool domino = false, CancellationToken cancellationToken = default, bool replaceColourBag = true)
    {
        ArgumentNullException.ThrowIfNull(path);
        cancellationToken.ThrowIfCancellationRequested();
        var metrics = new MidiLoadMetrics();
        long stage = Stopwatch.GetTimestamp();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess);
        long fileLength = stream.Length;
        Span<byte> header = stackalloc byte[14];
        long headerBytes = ReadAt(stream, 0, header);
        if (headerBytes < 14 || !header[..4].SequenceEqual("MThd"u8))
            throw new InvalidDataException("The file is not a Standard MIDI File: it does not start with an MThd header.");
        uint headerLength = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
        if (headerLength < 6)
            throw new InvalidDataException("The MIDI header chunk is shorter than six bytes.");
        int format = BinaryPrimitives.ReadUInt16BigEndian(header[8..]);
        int division = BinaryPrimitives.ReadUInt16BigEndian(header[12..]);
        var timing = Timing.From(division);
        metrics.FileOpeningMilliseconds = Elapsed(ref stage);

        // The declared track count is not trusted: every MTrk chunk found is a track, and other
        // chunks are skipped. A last chunk longer than the file is cut at the file end.
        var chunks = new List<(long Offset, long Length)>();
        Span<byte> chunkHeader = stackalloc byte[8];
        long position = 8L + headerLength;
        while (position + 8 <= fileLength)
        {
            cancellationToken.ThrowIfCancellationRequested();
            headerBytes += ReadAt(stream, position, chunkHeader);
            long length = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader[4..]);
            position += 8;
            if (chunkHeader[..4].SequenceEqual("MTrk"u8))
                chunks.Add((position, Math.Min(length, fileLength - position)));
            position += length;
        }
        metrics.TrackAnalysisMilliseconds = Elapsed(ref stage);

        int trackCount = chunks.Count;
        long totalBytes = 0;
        foreach (var chunk in chunks) totalBytes += chunk.Length;
        var reporter = new ProgressReporter(progress, trackCount, totalBytes);
        reporter.Publish("Reading tracks", 1);

        var tracks = new TrackData[trackCount];
        int bufferSize = lowMemory ? LowMemoryBufferSize : FastBufferSize;
        void ParseOne(int index) =>
            tracks[index] = ParseTrack(stream, chunks[index], index, bufferSize, replaceColourBag, reporter, cancellationToken);
        ForEachTrack(trackCount, lowMemory, cancellationToken, ParseOne);

        // Tempo events of every track form one map; at one tick the last in track order wins.
        var tempoEvents = new List<(long Tick, int Track, int Sequence, int UsPerQuarter)>();
        bool dominoText = domino;
        for (int track = 0; track < trackCount; track++)
        {
            dominoText |= tracks[track].HasDominoMarker;
            foreach (var meta in tracks[track].Metas)
                if (meta.Type == 0x51 && meta.Payload.Length >= 3)
                {
                    int usPerQuarter = meta.Payload[0] << 16 | meta.Payload[1] << 8 | meta.Payload[2];
                    if (usPerQuarter > 0) tempoEvents.Add((meta.Tick, track, meta.Sequence, usPerQuarter));
                }
        }
        tempoEvents.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick)
            : a.Track != b.Track ? a.Track.CompareTo(b.Track) : a.Sequence.CompareTo(b.Sequence));
        var tempoMap = new TempoMap(timing, tempoEvents);
        ForEachTrack(trackCount, lowMemory, cancellationToken, index => ConvertTrack(tracks[index], tempoMap));
        metrics.ParsingAndNoteExtractionMilliseconds = Elapsed(ref stage);

        var lists = new List<MidiTimedEvent>[trackCount];
        int totalEvents = 0, noteCount = 0, controlChanges = 0, programChanges = 0, pitchBends = 0;
        int channelPressures = 0, polyPressures = 0, sysEx = 0, maxModulation = 0, minNote = 255, maxNote = 0;
        int usedChannels = 0;
        var usedControllers = new bool[128];
        long readTicks = 0, readBytes = headerBytes, decodeTicks = 0, workerTicks = 0, fileEndUs = 0;
        int decodeSamples = 0;
        for (int track = 0; track < trackCount; track++)
        {
            TrackData data = tracks[track];
            lists[track] = data.Events;
            data.Events = null!;
            totalEvents = checked(totalEvents + lists[track].Count);
            noteCount += data.NoteCount; controlChanges += data.ControlChangeCount;
            programChanges += data.ProgramChangeCount; pitchBends += data.PitchBendCount;
            channelPressures += data.ChannelPressureCount; polyPressures += data.PolyPressureCount;
            sysEx += data.SysExCount;
            maxModulation = Math.Max(maxModulation, data.MaxModulation);
            minNote = Math.Min(minNote, data.MinNote); maxNote = Math.Max(maxNote, data.MaxNote);
            usedChannels |= data.UsedChannels;
            for (int controller = 0; controller < 128; controller++) usedControllers[controller] |= data.UsedControllers[controller];
            readTicks += data.FileReadTicks; readBytes += data.FileReadBytes;
            decodeTicks += data.DecodeTicks; decodeSamples += data.DecodeSamples; workerTicks += data.WorkerTicks;
            fileEndUs = Math.Max(fileEndUs, tempoMap.ToUs(data.EndTick));
        }
        metrics.FileReadingWorkerMilliseconds = MidiLoadMetrics.Milliseconds(readTicks);
        metrics.FileBytesRead = readBytes;
        metrics.DecodeTimingSamples = decodeSamples;
        if (decodeSamples > 0)
        {
            metrics.EventParsingEstimatedWorkerMilliseconds = MidiLoadMetrics.Milliseconds(decodeTicks);
            metrics.NoteExtractionEstimatedWorkerMilliseconds =
                MidiLoadMetrics.Milliseconds(Math.Max(0, workerTicks - readTicks - decodeTicks));
        }

        reporter.Publish("Merging tracks", 80);
        List<MidiTimedEvent> timeline = MidiTimelineMerger.Merge(lists, totalEvents, cancellationToken,
            done => reporter.Publish("Merging tracks", 80 + (int)(12L * done / Math.Max(1, totalEvents))));
        metrics.TrackMergingMilliseconds = Elapsed(ref stage);
        if (lowMemory)
        {
            // The merged track lists are unreferenced now; collecting them before the result is
            // prepared keeps the peak lower.
            metrics.ManagedBytesBeforeReclamation = GC.GetTotalMemory(false);
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            metrics.ManagedBytesAfterReclamation = GC.GetTotalMemory(false);
            metrics.TemporaryBuffersReclaimed = true;
            metrics.TemporaryBufferReclamationMilliseconds = Elapsed(ref stage);
        }

        reporter.Publish("Resolving sustain", 93);
        long durationUs = ResolveSoundingDurations(timeline, fileEndUs, cancellationToken);
        reporter.Publish("Reading metadata", 95);
        Encoding? textEncoding = dominoText ? DominoMidiImporter.Japanese : null;
        var trackNames = new string[trackCount];
        var timeSignatures = new List<(long Tick, int Track, int Sequence, MidiTimeSignature Value)>();
        var keySignatures = new List<(long Tick, int Track, int Sequence, MidiKeySignature Value)>();
        var lyrics = new List<(long Tick, int Track, int Sequence, MidiLyric Value)>();
        var markers = new List<(long Tick, int Track, int Sequence, MidiMarker Value)>();
        var colours = new List<MidiColourEvent>();
        for (int track = 0; track < trackCount; track++)
        {
            trackNames[track] = string.Empty;
            bool named = false;
            foreach (var meta in tracks[track].Metas)
            {
                byte[] payload = meta.Payload;
                switch (meta.Type)
                {
                    case 0x03 when !named:
                        trackNames[track] = DecodeText(payload, textEncoding);
                        named = true;
                        break;
                    case 0x05:
                        lyrics.Add((meta.Tick, track, meta.Sequence,
                            new MidiLyric(tempoMap.ToUs(meta.Tick), track, DecodeText(payload, textEncoding))));
                        break;
                    case 0x06:
                        markers.Add((meta.Tick, track, meta.Sequence,
                            new MidiMarker(tempoMap.ToUs(meta.Tick), track, DecodeText(payload, textEncoding))));
                        break;
                    case 0x58 when payload.Length >= 4 && payload[1] < 31:
                        timeSignatures.Add((meta.Tick, track, meta.Sequence, new MidiTimeSignature(payload[0],
                            1 << payload[1], payload[2], payload[3], tempoMap.ToUs(meta.Tick))));
                        break;
                    case 0x59 when payload.Length >= 2:
                        keySignatures.Add((meta.Tick, track, meta.Sequence,
                            new MidiKeySignature((sbyte)payload[0], payload[1] == 1, tempoMap.ToUs(meta.Tick))));
                        break;
                    case MidiColourEventFormat.MetaType when MidiColourEventFormat.TryDecodePayload(payload, out int channel, out MidiColour colour):
                        colours.Add(new MidiColourEvent(track, channel, meta.Tick, tempoMap.ToUs(meta.Tick), meta.Sequence, colour));
                        break;
                }
            }
        }

        var controllers = new List<int>();
        for (int controller = 0; controller < 128; controller++) if (usedControllers[controller]) controllers.Add(controller);
        var channels = new List<int>();
        for (int channel = 0; channel < 16; channel++) if ((usedChannels & 1 << channel) != 0) channels.Add(channel);
        metrics.ResultPreparationMilliseconds = Elapsed(ref stage);
        metrics.TracksProcessed = trackCount;
        metrics.TotalNotes = noteCount;
        metrics.TotalEvents = timeline.Count;
        reporter.Publish("Reading metadata", 96);
        return new Result
        {
            Events = timeline,
            TrackCount = trackCount,
            TrackNames = trackNames,
            TicksPerQuarterNote = timing.TicksPerQuarterNote,
            NoteCount = noteCount,
            DurationUs = durationUs,
            TempoPoints = tempoMap.TempoPoints,
            TimeSignatures = InFileOrder(timeSignatures),
            KeySignatures = InFileOrder(keySignatures),
            Lyrics = InFileOrder(lyrics),
            Markers = InFileOrder(markers),
            ColourEvents = [.. colours],
            MinNote = minNote,
            MaxNote = maxNote,
            // The first track's name is the sequence name in format 0 and 1 files.
            Metadata = new MidiMetadata { Title = format != 2 && trackCount > 0 ? trackNames[0] : string.Empty },
            Format = format,
            IsSmpteTiming = timing.IsSmpte,
            SmpteFramesPerSecond = timing.FramesPerSecond,
            ControlChangeCount = controlChanges,
            ProgramChangeCount = programChanges,
            PitchBendCount = pitchBends,
            ChannelPressureCount = channelPressures,
            PolyPressureCount = polyPressures,
            SysExCount = sysEx,
            MaxModulation = maxModulation,
            UsedControllers = [.. controllers],
            UsedChannels = [.. channels],
            Metrics = metrics
        };
    }

    /// <summary>Parses normally and, when memory runs out, once more in low-memory mode.</summary>
    public static Result ParseWithMemoryRecovery(Func<bool, Result> parse)
    {
        ArgumentNullException.ThrowIfNull(parse);
        try
        {
            return parse(false);
        }
        catch (Exception ex) when (IsOutOfMemory(ex))
        {
            Console.WriteLine("[KivaMidiLoader] Out of memory; loading again in low-memory mode.");
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
            return parse(true);
        }
    }

    /// <summary>True when the exception, or one it wraps, is the runtime running out of memory.</summary>
    public static bool IsOutOfMemory(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OutOfMemoryException) return true;
            if (current is AggregateException aggregate)
                return aggregate.InnerExceptions.Any(IsOutOfMemory);
        }
        return false;
    }

    private static void ForEachTrack(int count, bool sequential, CancellationToken cancellationToken, Action<int> body)
    {
        if (sequential || count < 2)
        {
            for (int index = 0; index < count; index++) body(index);
            return;
        }
        try
        {
            Parallel.For(0, count, new ParallelOptions { CancellationToken = cancellationToken }, body);
        }
        catch (AggregateException ex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Unwrapped, so a failed load reports the track's own message.
            ExceptionDispatchInfo.Throw(ex.InnerExceptions[0]);
        }
    }

    private static TrackData ParseTrack(FileStream stream, (long Offset, long Length) chunk, int trackIndex,
        int bufferSize, bool keepColours, ProgressReporter reporter, CancellationToken cancellationToken)
    {
        long started = Stopwatch.GetTimestamp();
        var data = new TrackData();
        var events = data.Events;
        long reportedBytes = 0;
        int reportedNotes = 0, reportedEvents = 0;
        void Report(long location, bool done)
        {
            reporter.Parsed(location - reportedBytes, data.NoteCount - reportedNotes, events.Count - reportedEvents, done);
            reportedBytes = location; reportedNotes = data.NoteCount; reportedEvents = events.Count;
        }

        // Notes still held, per channel and key, as indexes into events, latest last.
        var held = new List<int>?[16 * 128];
        var heldPerChannel = new int[16];
        long gate = -1;
        bool gated = false;
        using var parser = new MIDITrackParser(new BufferByteReader(stream, bufferSize, chunk.Offset, chunk.Length),
            cancellationToken, location => Report(location, false));
        while (parser.TryRead(out TrackEvent trackEvent))
        {
            long tick = trackEvent.Tick;
            data.EndTick = tick;
            if (trackEvent.Status < 0xF0)
            {
                int channel = trackEvent.Status & 0x0F;
                int kind = trackEvent.Status & 0xF0;
                data.UsedChannels |= 1 << channel;
                var midiEvent = new MidiTimedEvent
                {
                    TimeUs = tick, TrackIndex = trackIndex, Sequence = trackEvent.Sequence, Channel = channel,
                    Data1 = trackEvent.Data1, Data2 = trackEvent.Data2, Status = kind
                };
                switch (kind)
                {
                    case 0x90 when trackEvent.Data2 > 0 || gate >= 0:
                        midiEvent.Type = MidiEventType.NoteOn;
                        midiEvent.Note = trackEvent.Data1;
                        midiEvent.Velocity = trackEvent.Data2;
                        midiEvent.DurationUs = gate >= 0 ? GatedNote : OpenNote;
                        midiEvent.KeyDurationUs = gate >= 0 ? tick + gate : 0;
                        (held[channel << 7 | trackEvent.Data1] ??= []).Add(events.Count);
                        heldPerChannel[channel]++;
                        data.NoteCount++;
                        data.MinNote = Math.Min(data.MinNote, trackEvent.Data1);
                        data.MaxNote = Math.Max(data.MaxNote, trackEvent.Data1);
                        gate = -1;
                        break;
                    case 0x80:
                    case 0x90:
                        // A plain 9n kk 00 is a release, stored like 8n with Status 0x80.
                        midiEvent.Type = MidiEventType.NoteOff;
                        midiEvent.Note = trackEvent.Data1;
                        midiEvent.Velocity = kind == 0x80 ? trackEvent.Data2 : 0;
                        midiEvent.Data2 = midiEvent.Velocity;
                        midiEvent.Status = Release(events, held[channel << 7 | trackEvent.Data1], heldPerChannel, channel, tick, gated);
                        break;
                    case 0xA0:
                        midiEvent.Type = MidiEventType.PolyPressure;
                        midiEvent.Note = trackEvent.Data1;
                        data.PolyPressureCount++;
                        break;
                    case 0xB0:
                        midiEvent.Type = MidiEventType.ControlChange;
                        data.ControlChangeCount++;
                        data.UsedControllers[trackEvent.Data1] = true;
                        if (trackEvent.Data1 == 1) data.MaxModulation = Math.Max(data.MaxModulation, trackEvent.Data2);
                        if (MidiControl.TerminatesNotes(trackEvent.Data1) && heldPerChannel[channel] > 0)
                            Terminate(events, held, heldPerChannel, channel, tick);
                        break;
                    case 0xC0:
                        midiEvent.Type = MidiEventType.ProgramChange;
                        data.ProgramChangeCount++;
                        break;
                    case 0xD0:
                        midiEvent.Type = MidiEventType.ChannelPressure;
                        data.ChannelPressureCount++;
                        break;
                    default:
                        midiEvent.Type = MidiEventType.PitchBend;
                        data.PitchBendCount++;
                        break;
                }
                events.Add(midiEvent);
            }
            else if (trackEvent.IsMeta)
            {
                byte[]? payload = trackEvent.Payload;
                if (payload is null) continue;
                switch (trackEvent.MetaType)
                {
                    case 0x7F:
                        if (payload.Length == DominoGatePrefix.Length + 4 && payload.AsSpan().StartsWith(DominoGatePrefix))
                        {
                            gate = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(DominoGatePrefix.Length));
                            gated = true;
                        }
                        else if (payload.AsSpan().SequenceEqual(DominoMarker)) data.HasDominoMarker = true;
                        break;
                    case 0x03 or 0x05 or 0x06 or 0x51 or 0x58 or 0x59:
                    case MidiColourEventFormat.MetaType when keepColours:
                        data.Metas.Add(new RawMeta(tick, trackEvent.Sequence, trackEvent.MetaType, payload));
                        break;
                }
            }
            else if (trackEvent.IsSysEx)
            {
                data.SysExCount++;
            }
        }

        // Keys never released end with their track.
        var span = CollectionsMarshal.AsSpan(events);
        foreach (var keys in held)
        {
            if (keys is null) continue;
            foreach (int index in keys)
                if (span[index].DurationUs == OpenNote) span[index].KeyDurationUs = data.EndTick;
        }
        Report(chunk.Length, true);
        data.FileReadTicks = parser.FileReadTicks;
        data.FileReadBytes = parser.FileReadBytes;
        data.DecodeTicks = parser.DecodeEstimatedTicks;
        data.DecodeSamples = parser.DecodeTimingSamples;
        data.WorkerTicks = Stopwatch.GetTimestamp() - started;
        return data;
    }

    /// <summary>
    /// Pairs a release with a held note of its key: first a gated note whose gate ends at this
    /// tick, otherwise the latest note still held. Returns the release's Status: 0x90 when it
    /// ends a silent (velocity 0) gated note, else 0x80.
    /// </summary>
    private static int Release(List<MidiTimedEvent> events, List<int>? keys, int[] heldPerChannel, int channel,
        long tick, bool gated)
    {
        if (keys is null || keys.Count == 0) return 0x80;
        var span = CollectionsMarshal.AsSpan(events);
        int found = -1;
        if (gated)
            for (int i = keys.Count - 1; i >= 0 && found < 0; i--)
                if (span[keys[i]].DurationUs == GatedNote && span[keys[i]].KeyDurationUs == tick) found = i;
        for (int i = keys.Count - 1; i >= 0 && found < 0; i--)
            if (span[keys[i]].DurationUs == OpenNote) found = i;
        if (found < 0) return 0x80;
        ref MidiTimedEvent note = ref span[keys[found]];
        int status = note.DurationUs == GatedNote && note.Velocity == 0 ? 0x90 : 0x80;
        if (note.DurationUs == OpenNote) note.KeyDurationUs = tick;
        note.DurationUs = ClosedNote;
        keys.RemoveAt(found);
        heldPerChannel[channel]--;
        return status;
    }

    /// <summary>
    /// A terminating controller ends the channel's held notes that started before it; a note
    /// starting at the same tick follows the controller in the timeline and keeps sounding.
    /// </summary>
    private static void Terminate(List<MidiTimedEvent> events, List<int>?[] held, int[] heldPerChannel, int channel, long tick)
    {
        var span = CollectionsMarshal.AsSpan(events);
        for (int key = 0; key < 128; key++)
        {
            List<int>? keys = held[channel << 7 | key];
            if (keys is null) continue;
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                ref MidiTimedEvent note = ref span[keys[i]];
                if (note.TimeUs >= tick) continue;
                if (note.DurationUs == OpenNote) note.KeyDurationUs = tick;
                note.DurationUs = ClosedNote;
                keys.RemoveAt(i);
                heldPerChannel[channel]--;
            }
        }
    }

    /// <summary>
    /// Turns the track's ticks into microseconds and orders events that share a time by priority,
    /// then by sequence, the order the merger expects of each track.
    /// </summary>
    private static void ConvertTrack(TrackData data, TempoMap tempoMap)
    {
        var span = CollectionsMarshal.AsSpan(data.Events);
        int segment = 0;
        for (int i = 0; i < span.Length; i++)
        {
            ref MidiTimedEvent midiEvent = ref span[i];
            long start = tempoMap.ToUs(midiEvent.TimeUs, ref segment);
            if (midiEvent.Type == MidiEventType.NoteOn)
                midiEvent.KeyDurationUs = midiEvent.DurationUs = Math.Max(0, tempoMap.ToUs(midiEvent.KeyDurationUs) - start);
            midiEvent.TimeUs = start;
        }
        int runStart = 0;
        for (int i = 1; i <= span.Length; i++)
        {
            if (i < span.Length && span[i].TimeUs == span[runStart].TimeUs) continue;
            if (i - runStart > 1)
            {
                var run = span[runStart..i];
                for (int k = 1; k < run.Length; k++)
                    if (TimelineOrder.Instance.Compare(run[k - 1], run[k]) > 0)
                    {
                        run.Sort(TimelineOrder.Instance);
                        break;
                    }
            }
            runStart = i;
        }
    }

    /// <summary>
    /// Extends each note's DurationUs past its key release while its channel's sustain pedal
    /// (CC 64 at 64 or more) stays down, and ends notes at the controllers MidiControl.TerminatesNotes
    /// names, which also cut the key length. Returns the timeline's length: the last track end or
    /// sounding note end.
    /// </summary>
    private static long ResolveSoundingDurations(List<MidiTimedEvent> timeline, long fileEndUs, CancellationToken cancellationToken)
    {
        var span = CollectionsMarshal.AsSpan(timeline);
        var pedalTimes = new List<long>?[16];
        var pedalDown = new List<bool>?[16];
        var terminations = new List<long>?[16];
        bool any = false;
        foreach (ref readonly MidiTimedEvent midiEvent in span)
        {
            if (midiEvent.Type != MidiEventType.ControlChange || (uint)midiEvent.Channel >= 16) continue;
            int channel = midiEvent.Channel;
            // Reset all controllers (121) lifts the pedal as well.
            if (midiEvent.Data1 is 64 or 121)
            {
                (pedalTimes[channel] ??= []).Add(midiEvent.TimeUs);
                (pedalDown[channel] ??= []).Add(midiEvent.Data1 == 64 && midiEvent.Data2 >= 64);
                any = true;
            }
            if (MidiControl.TerminatesNotes(midiEvent.Data1))
            {
                (terminations[channel] ??= []).Add(midiEvent.TimeUs);
                any = true;
            }
        }

        // For each pedal point, the index of the first pedal-up at or after it (-1 when none).
        var nextUp = new int[16][];
        for (int channel = 0; channel < 16; channel++)
        {
            if (pedalTimes[channel] is null) continue;
            var down = pedalDown[channel]!;
            var next = nextUp[channel] = new int[down.Count];
            int up = -1;
            for (int i = down.Count - 1; i >= 0; i--)
            {
                if (!down[i]) up = i;
                next[i] = up;
            }
        }

        long endUs = fileEndUs;
        for (int index = 0; index < span.Length; index++)
        {
            if ((index & 0x3FFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            ref MidiTimedEvent note = ref span[index];
            if (note.Type != MidiEventType.NoteOn) continue;
            long keyEnd = note.TimeUs + note.KeyDurationUs;
            long soundEnd = keyEnd;
            if (any && (uint)note.Channel < 16)
            {
                List<long>? times = pedalTimes[note.Channel];
                if (times is not null)
                {
                    // The pedal state the release meets: pedal events at the release's own time
                    // come after it.
                    int last = LowerBound(times, keyEnd) - 1;
                    if (last >= 0 && pedalDown[note.Channel]![last])
                    {
                        int up = nextUp[note.Channel][last];
                        soundEnd = Math.Max(keyEnd, up >= 0 ? times[up] : fileEndUs);
                    }
                }
                List<long>? ends = terminations[note.Channel];
                if (ends is not null)
                {
                    int first = LowerBound(ends, note.TimeUs + 1);
                    if (first < ends.Count && ends[first] < soundEnd)
                    {
                        soundEnd = ends[first];
                        keyEnd = Math.Min(keyEnd, soundEnd);
                    }
                }
            }
            note.DurationUs = soundEnd - note.TimeUs;
            note.KeyDurationUs = keyEnd - note.TimeUs;
            endUs = Math.Max(endUs, soundEnd);
        }
        return endUs;
    }

    private static int LowerBound(List<long> values, long value)
    {
        int low = 0, high = values.Count;
        while (low < high)
        {
            int mid = (low + high) >>> 1;
            if (values[mid] < value) low = mid + 1;
            else high = mid;
        }
        return low;
    }

    private static T[] InFileOrder<T>(List<(long Tick, int Track, int Sequence, T Value)> items)
    {
        items.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick)
            : a.Track != b.Track ? a.Track.CompareTo(b.Track) : a.Sequence.CompareTo(b.Sequence));
        var result = new T[items.Count];
        for (int i = 0; i < result.Length; i++) result[i] = items[i].Value;
        return result;
    }

    /// <summary>Domino text is CP932; other text is UTF-8 when valid, else Latin-1. Trailing NULs are dropped.</summary>
    private static string DecodeText(byte[] bytes, Encoding? encoding)
    {
        int length = bytes.Length;
        while (length > 0 && bytes[length - 1] == 0) length--;
        if (encoding is not null) return encoding.GetString(bytes, 0, length);
        try
        {
            return StrictUtf8.GetString(bytes, 0, length);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes, 0, length);
        }
    }

    private static int ReadAt(FileStream stream, long offset, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = RandomAccess.Read(stream.SafeFileHandle, buffer[total..], offset + total);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    private static double Elapsed(ref long stage)
    {
        long now = Stopwatch.GetTimestamp();
        double milliseconds = MidiLoadMetrics.Milliseconds(now - stage);
        stage = now;
        return milliseconds;
    }

    private readonly record struct RawMeta(long Tick, int Sequence, byte Type, byte[] Payload);

    private sealed class TrackData
    {
        public List<MidiTimedEvent> Events = [];
        public readonly List<RawMeta> Metas = [];
        public readonly bool[] UsedControllers = new bool[128];
        public long EndTick;
        public bool HasDominoMarker;
        public int NoteCount, ControlChangeCount, ProgramChangeCount, PitchBendCount, ChannelPressureCount;
        public int PolyPressureCount, SysExCount, MaxModulation, UsedChannels, MinNote = 255, MaxNote;
        public long FileReadTicks, FileReadBytes, DecodeTicks, WorkerTicks;
        public int DecodeSamples;
    }

    /// <summary>The file's time division: ticks per quarter note under a tempo map, or SMPTE frames.</summary>
    private readonly record struct Timing(bool IsSmpte, int TicksPerQuarterNote, int FramesPerSecond, long UsNumerator, long TickDenominator)
    {
        public static Timing From(int division)
        {
            if (division == 0) throw new InvalidDataException("The MIDI header has a time division of zero.");
            if ((division & 0x8000) == 0) return new Timing(false, division, 0, 0, 0);
            int framesPerSecond = -(sbyte)(division >> 8);
            int ticksPerFrame = division & 0xFF;
            if (framesPerSecond is not (24 or 25 or 29 or 30) || ticksPerFrame == 0)
                throw new InvalidDataException("The MIDI header has an unsupported SMPTE time division.");
            // 29 stands for 29.97 drop-frame. Tempo events do not change SMPTE time; the quarter
            // note reported is the one a 120 BPM tempo map would give, so the default tempo of an
            // export keeps the timing.
            long denominator = framesPerSecond == 29 ? 2997L * ticksPerFrame : (long)framesPerSecond * ticksPerFrame;
            long numerator = framesPerSecond == 29 ? 100_000_000 : 1_000_000;
            int ticksPerQuarter = (int)Math.Max(1, Math.Round(denominator * 500_000.0 / numerator));
            return new Timing(true, ticksPerQuarter, framesPerSecond, numerator, denominator);
        }
    }

    /// <summary>Tick to microsecond conversion through tempo segments (one segment for SMPTE).</summary>
    private sealed class TempoMap
    {
        private readonly long[] _ticks, _startUs, _numerators;
        private readonly long _denominator;

        public TempoMap(Timing timing, List<(long Tick, int Track, int Sequence, int UsPerQuarter)> tempos)
        {
            var ticks = new List<long> { 0 };
            var startUs = new List<long> { 0 };
            var numerators = new List<long> { timing.IsSmpte ? timing.UsNumerator : 500_000 };
            _denominator = timing.IsSmpte ? timing.TickDenominator : timing.TicksPerQuarterNote;
            if (!timing.IsSmpte)
            {
                foreach (var tempo in tempos)
                {
                    int last = ticks.Count - 1;
                    if (tempo.Tick == ticks[last])
                    {
                        numerators[last] = tempo.UsPerQuarter;
                        continue;
                    }
                    startUs.Add(startUs[last] + Scale(tempo.Tick - ticks[last], numerators[last], _denominator));
                    ticks.Add(tempo.Tick);
                    numerators.Add(tempo.UsPerQuarter);
                }
            }
            _ticks = [.. ticks];
            _startUs = [.. startUs];
            _numerators = [.. numerators];
            TempoPoints = new MidiTempoPoint[_ticks.Length];
            for (int i = 0; i < _ticks.Length; i++)
                TempoPoints[i] = new MidiTempoPoint(_startUs[i], timing.IsSmpte ? 120 : 60_000_000.0 / _numerators[i]);
        }

        public MidiTempoPoint[] TempoPoints { get; }

        public long ToUs(long tick)
        {
            int segment = Array.BinarySearch(_ticks, tick);
            if (segment < 0) segment = ~segment - 1;
            return At(tick, Math.Max(0, segment));
        }

        /// <summary>For ascending ticks: the segment found last is where the next search starts.</summary>
        public long ToUs(long tick, ref int segment)
        {
            while (segment + 1 < _ticks.Length && _ticks[segment + 1] <= tick) segment++;
            return At(tick, segment);
        }

        private long At(long tick, int segment) =>
            _startUs[segment] + Scale(tick - _ticks[segment], _numerators[segment], _denominator);

        private static long Scale(long ticks, long numerator, long denominator) => ticks * numerator / denominator;
    }

    /// <summary>
    /// Serialises progress from the track workers and keeps it rising and below 97 percent.
    /// </summary>
    private sealed class ProgressReporter(Action<MidiLoadProgress>? callback, int trackCount, long totalBytes)
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly object _gate = new();
        private string _phase = string.Empty;
        private int _percent = -1, _tracksCompleted;
        private long _bytes, _notes, _events;

        public void Parsed(long bytes, long notes, long events, bool trackDone)
        {
            if (callback is null) return;
            lock (_gate)
            {
                _bytes += bytes; _notes += notes; _events += events;
                if (trackDone) _tracksCompleted++;
                Publish("Reading tracks", 1 + (int)(79 * _bytes / Math.Max(1, totalBytes)), trackDone);
            }
        }

        public void Publish(string phase, int percent, bool force = false)
        {
            if (callback is null) return;
            lock (_gate)
            {
                percent = Math.Min(96, Math.Max(_percent, percent));
                if (!force && percent == _percent && phase == _phase) return;
                _percent = percent;
                _phase = phase;
                callback(new MidiLoadProgress(phase, percent, _tracksCompleted, trackCount, _notes, _events,
                    _watch.ElapsedMilliseconds));
            }
        }
    }
}

/// <summary>Timeline order: time, then MidiEventPriority, then track, then authored sequence.</summary>
internal sealed class TimelineOrder : IComparer<MidiTimedEvent>
{
    public static readonly TimelineOrder Instance = new();

    public int Compare(MidiTimedEvent x, MidiTimedEvent y)
    {
        int order = x.TimeUs.CompareTo(y.TimeUs);
        if (order != 0) return order;
        order = MidiEventPriority.For(x.Type).CompareTo(MidiEventPriority.For(y.Type));
        if (order != 0) return order;
        order = x.TrackIndex.CompareTo(y.TrackIndex);
        return order != 0 ? order : x.Sequence.CompareTo(y.Sequence);
    }
}

/// <summary>Merges per-track event lists into one timeline ordered by time, priority, track and sequence.</summary>
public static class MidiTimelineMerger
{
    /// <summary>
    /// Merges tracks that are each already in timeline order. The array's lists are taken over:
    /// every slot is set to null, and a single non-empty track is returned as it is. totalCount
    /// must equal the number of events the tracks hold. Progress reports the events merged so far.
    /// </summary>
    public static List<MidiTimedEvent> Merge(List<MidiTimedEvent>[] tracks, int totalCount,
        CancellationToken cancellationToken = default, Action<int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(tracks);
        long count = 0;
        int populated = 0, sole = -1;
        for (int index = 0; index < tracks.Length; index++)
        {
            int trackCount = tracks[index]?.Count ?? 0;
            count += trackCount;
            if (trackCount > 0) { populated++; sole = index; }
        }
        if (count != totalCount)
            throw new ArgumentException($"The tracks hold {count} events, not the {totalCount} stated.", nameof(totalCount));
        cancellationToken.ThrowIfCancellationRequested();
        if (populated == 1)
        {
            List<MidiTimedEvent> only = tracks[sole];
            Array.Clear(tracks);
            progress?.Invoke(totalCount);
            return only;
        }

        var streams = new IEnumerable<MidiTimedEvent>[populated];
        for (int index = 0, stream = 0; index < tracks.Length; index++)
        {
            if (tracks[index] is { Count: > 0 }) streams[stream++] = Drain(tracks, index);
            else tracks[index] = null!;
        }
        var merged = new List<MidiTimedEvent>(totalCount);
        foreach (MidiTimedEvent midiEvent in TimedMerger<MidiTimedEvent>.MergeMany(streams, TimelineOrder.Instance))
        {
            if ((merged.Count & 0xFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(merged.Count);
            }
            merged.Add(midiEvent);
        }
        progress?.Invoke(merged.Count);
        return merged;
    }

    /// <summary>Takes a track out of the array when merging starts and lets it go once consumed.</summary>
    private static IEnumerable<MidiTimedEvent> Drain(List<MidiTimedEvent>[] tracks, int index)
    {
        List<MidiTimedEvent>? events = tracks[index];
        tracks[index] = null!;
        for (int i = 0; i < events.Count; i++) yield return events[i];
        events = null;
    }
}
