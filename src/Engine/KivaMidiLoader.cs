namespace TORLARIA.Core.MidiX.Engine;

/// <summary>Parses a Standard MIDI File into the engine's merged timeline and its metadata.</summary>
public static class KivaMidiLoader
{
    private const string Issue = "Open a MIDI file and watch it play: loader, visualiser window, PFA and Note Counter";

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

    public static Result Parse(string path, Action<MidiLoadProgress>? progress = null, bool lowMemory = false,
        bool domino = false, CancellationToken cancellationToken = default, bool replaceColourBag = true) =>
        throw new NotImplementedException(Issue);

    public static Result ParseWithMemoryRecovery(Func<bool, Result> parse) => throw new NotImplementedException(Issue);

    public static bool IsOutOfMemory(Exception exception) => throw new NotImplementedException(Issue);
}

/// <summary>Merges per-track event lists into one timeline ordered by time, priority, track and sequence.</summary>
public static class MidiTimelineMerger
{
    public static List<MidiTimedEvent> Merge(List<MidiTimedEvent>[] tracks, int totalCount,
        CancellationToken cancellationToken = default, Action<int>? progress = null) =>
        throw new NotImplementedException("Open a MIDI file and watch it play: loader, visualiser window, PFA and Note Counter");
}
