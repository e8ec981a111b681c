/*
 * Plays a loaded MIDI or Domino sequence and answers the renderer's and UI's questions about it.
 * LoadFile parses the file into one time-ordered event list. BuildTimelineIndexes derives note and
 * channel-event indexes from that list, and BuildControllerCurves turns controller and pitch-bend
 * events into per-channel curves. Play configures the audio output if needed, then starts a
 * long-running AudioLoop that compares the wall clock, or an audio file's clock, with event times
 * and sends due events through a MidiAudioOutput backed by KDMAPI or a DryWetMidi output device.
 * Seek, pause, speed and mute changes go through PublishTransport, which stores a position
 * snapshot and bumps a revision counter that the loop watches to re-find its cursor. Render
 * queries find visible notes through an implicit interval tree over the start-ordered notes, and
 * an attached MPP Live source takes over clock, statistics and render queries.
 */
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.MPP;
using TORLARIA.Core.MidiX;
using OutputDevice = Melanchall.DryWetMidi.Multimedia.OutputDevice;
using MidiEvent = TORLARIA.Core.MidiX.MidiTimedEvent;
namespace TORLARIA.Core.MidiX.Engine;

/// <summary>
/// Public members are called from UI and render threads while AudioLoop runs on its own
/// long-running task. The shared fields are therefore either replaced whole and published with
/// Volatile or volatile fields, or read and written under one of the four Lock instances declared
/// below.
/// </summary>
public class MidiEngine : IDisposable
{
    /// <summary>
    /// Binary searches over this list assume events are ordered by TimeUs. Loading and clearing
    /// assign a new list under _lock, and the loop and render queries compare references to detect
    /// that swap.
    /// </summary>
    private List<MidiEvent> _timeline = [];
    /// <summary>
    /// The next score event the audio loop will examine. The loop re-derives it by lower bound
    /// whenever the transport revision changes, and GetUpcomingNotes starts its scan here.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Stays ordered by time so GetScoreTempoBpmAt can binary search it. An empty sequence keeps a
    /// single 120 bpm point at time 0.
    /// </summary>
    private TempoPoint[] _tempoPoints = [new(0, 120d)];
    private MidiTimeSignature[] _timeSignatures = [];
    private MidiKeySignature[] _keySignatures = [];
    private MidiLyric[] _lyrics = [];
    private MidiMarker[] _markers = [];
    /// <summary>
    /// Guards _timeline, the shared result buffers, _noteOnTimes and the render index arrays
    /// against the audio loop and concurrent queries.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly BytesToMidiEventConverter _midiEventConverter = new();
    /// <summary>
    /// Maps a channel/note key to the start time of the note sounding on it.
    /// </summary>
    private readonly Dictionary<int, long> _noteOnTimes = [];
    /// <summary>
    /// Stopwatch tick at which score position 0 would have played at the current speed; PositionUs
    /// derives the running position from the ticks elapsed since this value.
    /// </summary>
    private long _effectiveStartTimestamp;
    private double _effectiveSpeed = 1.0;
    private int _effectiveVolume = 100;
    private int _effectiveTranspose;
    /// <summary>
    /// Position reported while stopped, and the resume point read by BeginPlayback; read and
    /// written with Volatile because the audio loop also writes it at the end of the sequence.
    /// </summary>
    private long _positionUs;
    private volatile bool _playing;
    private volatile bool _paused;
    /// <summary>
    /// Score position held while paused; PositionUs returns it directly in that state, and Seek
    /// also updates it.
    /// </summary>
    private long _pauseOffset;
    /// <summary>
    /// Indexed by track; each entry says whether that track's events are sent and rendered.
    /// UpdateTrackAudible replaces the whole array instead of editing it, and readers cache the
    /// reference.
    /// </summary>
    private bool[] _trackAudible = new bool[256];
    private readonly Lock _audibilityLock = new();
    /// <summary>
    /// Together with the next two fields, records the solo/mute sets and track count the current
    /// _trackAudible array was built from, so unchanged settings skip a rebuild.
    /// </summary>
    private TrackAudibilityFingerprint _trackAudibilityFingerprint;
    private bool _trackAudibilityInitialized;
    private int _trackAudibilityTrackCount;
    /// <summary>
    /// Channel voice events of the separate audio MIDI file, used in place of the score's events
    /// when PublishTransport restores output state in MidiFile mode.
    /// </summary>
    private MidiEvent[] _audioMidiChannelEvents = [];
    private bool _applyChannelAutomation = true;
    private bool _kdmapiReady;
    private OutputDevice? _midiOutput;
    private CancellationTokenSource? _audioCts;
    private Task? _audioTask;
    private List<MidiEvent>? _audioMidiTimeline;
    private int _audioMidiCurrentIndex;
    private bool[]? _audioMidiTrackAudible;
    private DominoMidiImporter.ImportedFile? _dominoImport;
    private MidiAudioOutput? _audioOutput;
    private bool _disposed;
    /// <summary>
    /// Reused data buffers for SendMidiOutputMessage: one data byte for program change and channel
    /// pressure, two for all other messages.
    /// </summary>
    private readonly byte[] _oneByteMessage = new byte[1];
    private readonly byte[] _twoByteMessage = new byte[2];
    private readonly List<MidiEvent> _upcomingNoteBuffer = [];
    private readonly List<MidiEvent> _visibleNoteBuffer = [];
    private readonly List<MidiEvent> _channelEventBuffer = [];
    /// <summary>
    /// Timeline positions of every note event in start order, muted tracks included; entry i is the
    /// i-th note by start time and is the base array of the render tree.
    /// </summary>
    private int[] _renderNoteTimelineIndexes = [];
    /// <summary>
    /// Holds each note's saturated end time until BuildRenderNoteSubtree rewrites every slot as the
    /// largest end within that slot's implicit subtree.
    /// </summary>
    private long[] _renderNoteSubtreeMaxEndUs = [];
    // Key durations can differ from note durations. These arrays index the key
    // intervals in the same start order as the note intervals.
    private long[] _renderKeySubtreeMaxEndUs = [];
    /// <summary>
    /// Reused result array for ActiveNotes, resized to the exact entry count on each read.
    /// </summary>
    private KeyValuePair<int, long>[] _activeNotesCache = [];
    /// <summary>
    /// Every note's end time in ascending order; UpperBoundTime over it counts notes that ended at
    /// or before a time, and the render cache uses that count as a key.
    /// </summary>
    private long[] _renderNoteSortedEndUs = [];
    /// <summary>
    /// Same as the sorted note ends but for key durations; it aliases the note array when no note's
    /// key duration differs.
    /// </summary>
    private long[] _renderKeySortedEndUs = [];
    private readonly Lock _noteStatisticsLock = new();
    /// <summary>
    /// Immutable snapshot of note indexes, timeline and sorted ends, replaced with Volatile.Write
    /// after each index build so statistics readers never see half-built arrays.
    /// </summary>
    private NoteTimingSource _noteTimingSource = new([], [], [], 0);
    /// <summary>
    /// Lazily built statistics index matching the current timing source and audibility array;
    /// cleared on rebuild and recreated by GetNoteStatisticsIndex.
    /// </summary>
    private NoteStatisticsIndex? _noteStatistics;
    /// <summary>
    /// This field and the six after it record the arguments and ranks of the last
    /// GetVisibleNotesForRender result, so an equal query can return _visibleNoteBuffer untouched.
    /// </summary>
    private bool _visibleNoteCacheValid;
    private int _visibleNoteCacheRevision;
    private int _visibleNoteCacheStartRank;
    private int _visibleNoteCacheEndRank;
    private bool _visibleNoteCacheKeyDurations;
    private int _visibleNoteCacheThreshold;
    private MidiColourLookup? _visibleNoteCacheColours;
    // Bumped whenever a note query result may have changed.
    private int _renderQueryRevision;
    internal int RenderQueryRevision => _renderQueryRevision;
    /// <summary>
    /// Longest note and key durations in the sequence; GetVisibleNotesForRender uses them to bound
    /// how far before a window a visible note can start.
    /// </summary>
    private long _maxNoteDurationUs;
    private long _maxKeyDurationUs;
    /// <summary>
    /// Bumped when indexes or audibility change; the render cache compares it so stale results are
    /// not reused.
    /// </summary>
    private int _renderNoteRevision;
    internal int RenderNoteRevision
    {
        get
        {
            // In live mode the revision combines the source's own revision with the per-frame
            // counter bumped by BeginLiveFrame, so every live frame reads as changed.
            if (LiveSource is { } live) return live.Revision + _liveFrameRevision;
            // Refreshing audibility first may bump _renderNoteRevision, so the value returned
            // already reflects the latest solo/mute settings.
            UpdateTrackAudible();
            return _renderNoteRevision;
        }
    }
    // Channel automation is incremental during normal playback and resets on
    // backward movement.  The scan cursor/state snapshot are updated together
    // under _channelStateLock so random renderer/UI queries cannot tear them.
    private int[] _channelEventTimelineIndexes = [];
    /// <summary>
    /// Channel voice events copied out of the timeline in time order; channel-state replay, curve
    /// building and output-state restore all read this array.
    /// </summary>
    private MidiEvent[] _channelEvents = [];
    private MidiControllerCurve[] _controllerCurves = [];
    private MidiPitchBendCurve[] _pitchBendCurves = [];
    /// <summary>
    /// Volatile so readers always get a complete array; AdvanceChannelStateTo builds changes in a
    /// copy and swaps the reference.
    /// </summary>
    private volatile MidiChannelState[] _channelStates = CreateInitialChannelStates();
    private readonly Lock _channelStateLock = new();
    /// <summary>
    /// Number of channel events already folded into _channelStates, paired with the position in
    /// _channelStateScanUs.
    /// </summary>
    private int _channelStateScanIndex;
    private long _channelStateScanUs;
    /// <summary>
    /// Process-wide because every engine shares one KDMAPI stream; read and changed only under
    /// _kdmapiLifecycleLock.
    /// </summary>
    private static bool _sharedKdmapiStreamReady;
    private static readonly Lock _kdmapiLifecycleLock = new();
    private const uint KdmapiDefaultOutputVolume = 10_000;
    /// <summary>
    /// The engine that last began playback; held weakly so a disposed or dropped engine is not kept
    /// alive just to receive routing changes.
    /// </summary>
    private static WeakReference<MidiEngine>? _routingTarget;

    private static bool IsKdmapiSupportedPlatform => OperatingSystem.IsWindows();
    public static int? SelectedMidiOutputIndex { get; private set; }
    public static string? SelectedMidiOutputName { get; private set; }
    public static bool VisualOnlyOutput { get; private set; }

    public MidiFileInfo Info { get; } = new();
    public MidiColourEvents Colours { get; } = new();
    public MidiPlaybackSettings Settings { get; } = new();
    private static readonly Comparer<MidiEvent> _timeComparer =
        Comparer<MidiEvent>.Create(static (a, b) => a.TimeUs.CompareTo(b.TimeUs));
    public string SourcePath { get; private set; } = string.Empty;
    internal string MidiSourcePath { get; private set; } = string.Empty;
    public string LastLoadError { get; private set; } = string.Empty;
    public MidiLoadMetrics? LastLoadMetrics { get; private set; }
    public string[] LastLoadWarnings { get; private set; } = [];
    public string[] TrackNames { get; private set; } = [];
    public event Action<MidiLoadProgress>? LoadProgressChanged;
    private int _playedNoteCount;

    public bool IsPlaying => _playing;
    public bool IsPaused => _paused;
    public long DurationUs => Info.DurationUs;
    public bool SuppressMidiOutput { get; set; }
    /// <summary>
    /// Setting a new value republishes the transport so the output re-runs its state restore with
    /// or without the replayed controller automation.
    /// </summary>
    public bool ApplyChannelAutomation
    {
        get => _applyChannelAutomation;
        set
        {
            if (_applyChannelAutomation == value) return;
            _applyChannelAutomation = value;
            PublishTransport(PositionUs);
        }
    }
    /// <summary>
    /// During unpaused playback this returns the snapshot the audio loop advances. Otherwise it
    /// first folds events up to the paused or stopped position, so after Stop it reflects events at
    /// time 0.
    /// </summary>
    public MidiChannelState[] ChannelStates
    {
        get
        {
            if (_playing && !_paused)
                return _channelStates;

            AdvanceChannelStateTo(_paused ? _pauseOffset : PositionUs);
            return _channelStates;
        }
    }
    /// <summary>
    /// Channels outside 0..15 get a fresh default state for the clamped channel instead of the
    /// tracked one; for example channel 20 yields a new state for channel 15.
    /// </summary>
    public MidiChannelState GetChannelState(int channel) => (uint)channel < 16
        ? ChannelStates[channel] : new(Math.Clamp(channel, 0, 15));
    public IReadOnlyList<MidiControllerCurve> ControllerCurves => _controllerCurves;
    public IReadOnlyList<MidiPitchBendCurve> PitchBendCurves => _pitchBendCurves;
    /// <summary>
    /// Returns the controller value at a score position, or the controller's
    /// default when the sequence has no curve for it.
    /// </summary>
    public int GetControllerValueAt(int channel, int controller, long positionUs)
    {
        for (int i = 0; i < _controllerCurves.Length; i++)
        {
            var curve = _controllerCurves[i];
            if (curve.Channel == channel && curve.Controller == controller)
                return curve.ValueAt(positionUs);
        }
        return GetDefaultControllerValue(controller);
    }
    /// <summary>
    /// Volume, expression and pan defaults come from a fresh MidiChannelState, so they track that
    /// type's initial values; every other controller defaults to 0.
    /// </summary>
    private static int GetDefaultControllerValue(int controller) => controller switch
    {
        7 => new MidiChannelState(0).ChannelVolume,
        11 => new MidiChannelState(0).Expression,
        10 => new MidiChannelState(0).Pan,
        _ => 0
    };
    /// <summary>
    /// Returns the first curve for the channel; BuildControllerCurves creates at most one per
    /// channel, and a channel with no bends reads as 0.
    /// </summary>
    public double GetPitchBendAt(int channel, long positionUs)
    {
        for (int i = 0; i < _pitchBendCurves.Length; i++)
            if (_pitchBendCurves[i].Channel == channel)
                return _pitchBendCurves[i].DeflectionAt(positionUs);
        return 0;
    }
    /// <summary>
    /// Uses the curve's effective-semitone points, which already account for RPN range changes; a
    /// channel without a curve reads as 0 semitones.
    /// </summary>
    public double GetPitchBendSemitonesAt(int channel, long positionUs)
    {
        for (int i = 0; i < _pitchBendCurves.Length; i++)
            if (_pitchBendCurves[i].Channel == channel)
                return _pitchBendCurves[i].SemitonesAt(positionUs);
        return 0;
    }
    /// <summary>
    /// Replays every channel event up to the position into fresh states on each call, so its cost
    /// grows with the number of channel events before that point.
    /// </summary>
    public int GetProgramAt(int channel, long positionUs)
        => (uint)channel < 16 ? GetChannelStatesAt(positionUs)[channel].Program : 0;

    public IReadOnlyList<MidiTimeSignature> TimeSignatures => _timeSignatures;
    public IReadOnlyList<MidiKeySignature> KeySignatures => _keySignatures;
    public IReadOnlyList<MidiLyric> Lyrics => _lyrics;
    public IReadOnlyList<MidiMarker> Markers => _markers;
    public IReadOnlyList<MidiEvent> ExportTimeline { get { lock (_lock) return _timeline.ToArray(); } }
    public IReadOnlyList<MidiTempoPoint> ExportTempoPoints =>
        [.. _tempoPoints.Select(point => new MidiTempoPoint(point.TimeUs, point.Bpm))];
    public IReadOnlyList<MidiTimeSignature> ExportTimeSignatures => _timeSignatures;
    /// <summary>
    /// Walks forward until a signature starts after the position. A position before the first
    /// signature still returns that first signature, and 4/4 is returned only when the sequence has
    /// none.
    /// </summary>
    public MidiTimeSignature GetTimeSignatureAt(long positionUs)
    {
        var current = _timeSignatures.Length == 0
            ? new MidiTimeSignature(4, 4, 24, 8, 0)
            : _timeSignatures[0];
        foreach (var signature in _timeSignatures)
        {
            if (signature.TimeUs > positionUs) break;
            current = signature;
        }
        return current;
    }
    /// <summary>
    /// Same walk as GetTimeSignatureAt: before the first key signature it returns that signature,
    /// and C major (0, false) only when there are none.
    /// </summary>
    public MidiKeySignature GetKeySignatureAt(long positionUs)
    {
        var current = _keySignatures.Length == 0
            ? new MidiKeySignature(0, false, 0)
            : _keySignatures[0];
        foreach (var signature in _keySignatures)
        {
            if (signature.TimeUs > positionUs) break;
            current = signature;
        }
        return current;
    }
    /// <summary>
    /// Both ends are inclusive: the lower bound keeps events at fromUs and the upper bound keeps
    /// events at toUs. The returned list is a shared buffer that the next call clears.
    /// </summary>
    public IReadOnlyList<MidiEvent> GetChannelEventsInWindow(long fromUs, long toUs)
    {
        UpdateTrackAudible();
        // A reversed window is swapped, so (500, 100) is handled as (100, 500).
        if (toUs < fromUs) (fromUs, toUs) = (toUs, fromUs);
        lock (_lock)
        {
            _channelEventBuffer.Clear();
            int first = LowerBoundChannelEventTime(fromUs);
            int until = UpperBoundChannelEventTime(toUs);
            for (int i = first; i < until; i++)
            {
                var midiEvent = _channelEvents[i];
                if (_trackAudible[_timeline[_channelEventTimelineIndexes[i]].TrackIndex])
                    _channelEventBuffer.Add(midiEvent);
            }
            return _channelEventBuffer;
        }
    }
    /// <summary>
    /// Returns the index of the first channel event at or after the position, or the array length
    /// when none is.
    /// </summary>
    private int LowerBoundChannelEventTime(long positionUs)
    {
        int lo = 0, hi = _channelEvents.Length;
        while (lo < hi)
        {
            int mid = lo + (hi - lo >> 1);
            if (_channelEvents[mid].TimeUs < positionUs) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }
    /// <summary>
    /// Packs the channel above bit 8 and the 7-bit note below it; channel 2, note 60 gives (2
    /// &lt;&lt; 8) | 60 = 572, and key &gt;&gt; 8 recovers the channel.
    /// </summary>
    private static int NoteKey(int channel, int note) => (channel << 8) | (note & 127);
    /// <summary>
    /// Callers hold _lock. Keys are gathered into a temporary array first because a Dictionary
    /// cannot have entries removed while its keys are being enumerated.
    /// </summary>
    private void ReleaseChannelNotes(int channel)
    {
        if (_noteOnTimes.Count == 0) return;
        int[]? keys = null;
        int count = 0;
        foreach (var key in _noteOnTimes.Keys)
            if (key >> 8 == channel) (keys ??= new int[_noteOnTimes.Count])[count++] = key;
        if (keys == null) return;
        for (int i = 0; i < count; i++) _noteOnTimes.Remove(keys[i]);
    }
    /// <summary>
    /// Binary search leaves hi on the last point at or before the time. With points at 0 (120) and
    /// 2,000,000 (90), a query at 2,000,000 ends with hi = 1 and returns 90, and negative positions
    /// are treated as 0.
    /// </summary>
    public double GetScoreTempoBpmAt(long positionUs)
    {
        var points = _tempoPoints;
        if (points.Length == 0) return 120;
        long time = Math.Max(0, positionUs);
        int lo = 0, hi = points.Length - 1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo >> 1);
            if (points[mid].TimeUs <= time) lo = mid + 1;
            else hi = mid - 1;
        }
        return points[Math.Max(0, hi)].Bpm;
    }
    /// <summary>
    /// Sources in priority order: the live source's clock, the stored stopped position, the pause
    /// offset, the audio file's clock, then the stopwatch estimate. Both clock-derived results are
    /// clamped to [0, DurationUs].
    /// </summary>
    public long PositionUs
    {
        get
        {
            if (LiveSource is not null)
                return LiveSource.ElapsedUs;
            if (!_playing && !_paused) return Volatile.Read(ref _positionUs);
            if (_paused) return _pauseOffset;
            // In AudioFile mode the getter itself rewrites _effectiveStartTimestamp, so reading
            // the position has a side effect on later wall-clock estimates.
            if (_audioSettings.Mode == MidiAudioMode.AudioFile && !SuppressMidiOutput
                && _audioOutput is not null && _audioOutput.TryGetScoreClock(out long clock))
            {
                // Rebase the wall-clock estimate on the audio clock so later
                // estimates stay continuous.
                _effectiveStartTimestamp = Stopwatch.GetTimestamp()
                    - (long)(clock * Stopwatch.Frequency / (1_000_000 * _effectiveSpeed));
                return Math.Clamp(clock, 0, Info.DurationUs);
            }
            // Elapsed ticks are converted to microseconds and multiplied by speed; 0.5 s of wall
            // time at speed 2 gives 1,000,000 µs of score time.
            return Math.Clamp((long)((Stopwatch.GetTimestamp() - _effectiveStartTimestamp)
                * (1_000_000.0 / Stopwatch.Frequency) * _effectiveSpeed), 0, Info.DurationUs);
        }
    }

    /// <summary>
    /// Collapses the channel/note keys to one entry per pitch 0..127, so the same pitch held on two
    /// channels appears once. The duplicate check is a linear scan of entries already written.
    /// </summary>
    public KeyValuePair<int, long>[] ActiveNotes
    {
        get
        {
            lock (_lock)
            {
                // One entry per pitch, with the earliest active start retained.
                if (_activeNotesCache.Length < _noteOnTimes.Count)
                    _activeNotesCache = new KeyValuePair<int, long>[Math.Max(4, _noteOnTimes.Count * 2)];
                // The cache grows to at least twice the key count (minimum 4), so it always has
                // room for one entry per key before duplicates are merged.
                int count = 0;
                foreach (var on in _noteOnTimes)
                {
                    int note = on.Key & 127;
                    bool duplicate = false;
                    for (int i = 0; i < count; i++)
                    {
                        if (_activeNotesCache[i].Key != note) continue;
                        duplicate = true;
                        if (on.Value < _activeNotesCache[i].Value)
                            _activeNotesCache[i] = new KeyValuePair<int, long>(note, on.Value);
                        break;
                    }
                    if (!duplicate) _activeNotesCache[count++] = new KeyValuePair<int, long>(note, on.Value);
                }
                // Trimming makes the array length equal the entry count. Callers receive the cache
                // itself, which the next read may overwrite or resize.
                if (_activeNotesCache.Length != count)
                    Array.Resize(ref _activeNotesCache, count);
                return _activeNotesCache;
            }
        }
    }
    /// <summary>
    /// Counts channel/note keys, so one pitch held on two channels counts twice here but once in
    /// ActiveNotes.
    /// </summary>
    public int Polyphony => _noteOnTimes.Count;
    public double CurrentNPS => GetNpsAt(PositionUs);
    public double GetNpsAt(long positionUs)
    {
        if (LiveSource is not null) return LiveSource.Statistics.Nps;
        UpdateTrackAudible();
        long at = Math.Max(0, positionUs);
        // Counts audible notes starting in (at - 1 s, at]. At 2,500,000 this covers starts after
        // 1,500,000 up to 2,500,000. Near the start the window reaches below 0, so notes at 0 count.
        long since = at - 1_000_000;
        // The statistics index filters by the current audibility; when every track is audible its
        // Starts array is null and starts are counted from the shared source instead.
        var index = GetNoteStatisticsIndex();
        return index.Starts is null
            ? index.Source.UpperBoundStart(at) - index.Source.UpperBoundStart(since)
            : UpperBoundTime(index.Starts, at) - UpperBoundTime(index.Starts, since);
    }
    public int PlayedNoteCount => _playedNoteCount;
    /// <summary>
    /// Counts notes starting at or before the position from the render index, which includes muted
    /// tracks; negative positions and empty sequences give 0.
    /// </summary>
    public int GetPlayedNoteCountAt(long positionUs)
    {
        if (LiveSource is not null)
            return (int)Math.Min(int.MaxValue, LiveSource.Statistics.Received);
        lock (_lock)
        {
            if (positionUs < 0 || _renderNoteTimelineIndexes.Length == 0) return 0;
            return UpperBoundRenderNoteStart(positionUs);
        }
    }
    public bool IsLooping => Settings.Loop;
    public int CurrentTrackCount => Info.TrackCount;

    /// <summary>
    /// Loaded once per process and cloned into each new engine, so later changes to the defaults do
    /// not alter existing engines' settings.
    /// </summary>
    private static MidiAudioSettings _defaultAudioSettings = MidiAudioSettings.Load();
    private MidiAudioSettings _audioSettings = _defaultAudioSettings.Clone();
    /// <summary>
    /// Serializes lazy creation of the audio output, the configuration version and the configured
    /// flag.
    /// </summary>
    private readonly Lock _audioOutputGate = new();
    /// <summary>
    /// Position of the last PublishTransport; the audio loop repositions from this value rather
    /// than the live clock.
    /// </summary>
    private long _transportPositionUs;
    private volatile bool _audioConfigured;
    /// <summary>
    /// Incremented by each configuration or release, so only the newest configuration may mark
    /// audio as configured.
    /// </summary>
    private int _audioConfigurationVersion;
    /// <summary>
    /// Incremented after each transport snapshot; the audio loop compares it to notice seeks,
    /// pauses and setting changes and to abandon a batch in progress.
    /// </summary>
    private int _transportRevision;
    /// <summary>
    /// Incremented by Play and Stop, so a deferred play from PrepareAndPlayAsync runs only if
    /// nothing newer happened while audio was being configured.
    /// </summary>
    private int _playRequest;
    /// <summary>
    /// Returns a clone, so callers cannot change the engine's active settings object.
    /// </summary>
    public MidiAudioSettings AudioSettings => _audioSettings.Clone();
    public bool AudioConfigured => _audioConfigured;
    public MidiAudioDiagnostics AudioDiagnostics => _audioOutput?.Diagnostics ?? new(0, 0, 0, 0, 0,
        -1, "Audio is not initialized", 0, 0);
    public static MidiAudioSettings DefaultAudioSettings => _defaultAudioSettings.Clone();
    public static void SetDefaultAudioSettings(MidiAudioSettings settings)
        => _defaultAudioSettings = settings.Clone().Normalize();

    /// <summary>
    /// Reconfigures this engine's audio output. In Midi File mode a separate
    /// MIDI file is loaded and played for audio.
    /// </summary>
    public async Task ConfigureAudioAsync(MidiAudioSettings settings)
    {
        // A live source accepts only the three direct-output modes; other modes throw before any
        // state changes.
        if (LiveSource is not null && settings.Mode is not (MidiAudioMode.Silent
            or MidiAudioMode.Kdmapi or MidiAudioMode.SystemMidi))
            throw new InvalidOperationException("MPP Live supports Silent, KDMAPI or System MIDI Output.");
        // Captured before any await so the transport is republished at the point where
        // configuration began.
        long position = PositionUs;
        List<MidiEvent>? loaded = null;
        MidiEvent[]? channels = null;
        bool[]? tracks = null;
        if (settings.Mode == MidiAudioMode.MidiFile)
        {
            string? source = settings.MidiPlaybackFilePath;
            if (string.IsNullOrWhiteSpace(source))
                throw new InvalidOperationException("Select a MIDI file for audio playback before using Midi File mode.");
            string path = MidiAudioSettings.ResolvePath(source);
            if (!File.Exists(path))
                throw new FileNotFoundException("The selected audio MIDI file was not found: " + path);
            // The audio file gets its own timeline; the score timeline and its
            // navigation state stay unchanged.
            var result = await Task.Run(() => KivaMidiLoader.Parse(path)).ConfigureAwait(false);
            loaded = result.Events;
            // Only channel voice events are kept for state restore, and every track of the audio
            // file is marked audible.
            channels = [.. result.Events.Where(e => e.IsChannelVoiceEvent)];
            tracks = new bool[result.TrackCount];
            Array.Fill(tracks, true);
        }
        Task configuration;
        int version;
        lock (_audioOutputGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            version = ++_audioConfigurationVersion;
            _audioSettings = settings.Clone().Normalize();
            _audioConfigured = false;
            _audioMidiTimeline = loaded;
            _audioMidiChannelEvents = channels ?? [];
            _audioMidiTrackAudible = tracks;
            // GetAudioOutput takes the same gate again; System.Threading.Lock lets the thread that
            // holds it enter again.
            configuration = GetAudioOutput().ConfigureAsync(_audioSettings);
            PublishTransport(position);
        }
        try
        {
            await configuration.ConfigureAwait(false);
        }
        finally
        {
            // The flag is set even when configuration throws; the exception still propagates, so
            // the final republish below is skipped, and Play will not call PrepareAndPlayAsync
            // again while the flag stays set.
            lock (_audioOutputGate)
                if (version == _audioConfigurationVersion && !_disposed)
                    _audioConfigured = true;
        }
        // Republishing lets the now-configured output receive the current transport and run a
        // fresh state restore.
        lock (_audioOutputGate)
            if (version == _audioConfigurationVersion && !_disposed)
                PublishTransport(PositionUs);
    }
    /// <summary>
    /// Creates the output once per engine; every later configuration reuses it with different
    /// settings.
    /// </summary>
    private MidiAudioOutput GetAudioOutput()
    {
        lock (_audioOutputGate)
            return _audioOutput ??= new MidiAudioOutput(CreateSynthesizer);
    }
    /// <summary>
    /// Passed to MidiAudioOutput as its synthesizer factory; Kdmapi, SystemMidi and MidiFile modes
    /// get a LegacySynthesizer bound to this engine, and any other mode throws.
    /// </summary>
    private ISynthesizerEngine CreateSynthesizer(MidiAudioSettings settings)
        => settings.Mode switch
        {
            MidiAudioMode.Kdmapi or MidiAudioMode.SystemMidi or MidiAudioMode.MidiFile
                => new LegacySynthesizer(this),
            _ => throw new NotSupportedException($"{settings.Mode} is not a MIDI synthesizer.")
        };
    /// <summary>
    /// The position snapshot is written and the output told of the transport first, and the
    /// revision is bumped last so the loop never sees a new revision with an old position. While
    /// actively playing with MIDI allowed, a state restore is queued with the channel events and
    /// audibility to replay.
    /// </summary>
    private void PublishTransport(long position)
    {
        Volatile.Write(ref _transportPositionUs, position);
        _audioOutput?.Transport(position, _playing, _paused, _effectiveSpeed, 1);
        if (_playing && !_paused && MidiOutputAllowed && _audioOutput is { })
        {
            // In MidiFile mode with a loaded audio file, its own channel events are replayed;
            // otherwise the score's events are.
            var channels = _audioSettings.Mode == MidiAudioMode.MidiFile && _audioMidiChannelEvents.Length > 0
                ? _audioMidiChannelEvents : _channelEvents;
            bool automation = _applyChannelAutomation;
            var audible = _audioSettings.Mode == MidiAudioMode.MidiFile && _audioMidiTrackAudible is not null
                ? _audioMidiTrackAudible : (bool[])_trackAudible.Clone();
            // The audibility array is cloned (or the audio file's array used), so mute changes
            // made after this call do not alter the restore already queued.
            _audioOutput.RestoreState(delegate(ISynthesizerEngine synth, Func<bool> cancelled)
            {
                RestoreOutputState(synth, channels, audible, automation, position, cancelled);
            });
        }
        Interlocked.Increment(ref _transportRevision);
    }
    // The output dialog reads Success as KDMAPI being offered, which it never is off Windows.
    public static (bool Success, string Channel) DetectAudio()
        => (IsKdmapiSupportedPlatform && _defaultAudioSettings.Mode == MidiAudioMode.Silent, GetAudioRoutingDescription()
            + " selected; native availability is checked asynchronously when initialized");

    /// <summary>
    /// Returns an empty list off Windows and when enumeration throws; each device is disposed right
    /// after its index and name are read.
    /// </summary>
    public static IReadOnlyList<MidiOutputDeviceInfo> GetMidiOutputDevices()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            // OutputDevice.Dispose() closes the OS handle. Snapshot the stable
            // index/name pair first, then release each device.
            return OutputDevice.GetAll().Select((device, index) =>
            {
                var info = new MidiOutputDeviceInfo(index, device.Name);
                device.Dispose();
                return info;
            }).ToArray();
        }
        catch { return []; }
    }

    /// <summary>
    /// A null output selects Silent mode and marks output as visual only; otherwise System MIDI on
    /// the chosen index and name. Both the static selection and the default audio settings change.
    /// </summary>
    public static void SelectMidiOutput(MidiOutputDeviceInfo? output)
    {
        SelectedMidiOutputIndex = output?.Index;
        SelectedMidiOutputName = output?.Name;
        VisualOnlyOutput = output is null;

        var settings = DefaultAudioSettings;
        settings.Mode = output is null ? MidiAudioMode.Silent : MidiAudioMode.SystemMidi;
        settings.MidiOutputIndex = output?.Index;
        settings.MidiOutputName = output?.Name;
        SetDefaultAudioSettings(settings);

        // Apply immediately, including while an engine is playing.
        ReapplyActiveOutputRouting();
    }

    /// <summary>
    /// Clears the selected device and switches the defaults to Silent, then applies that to the
    /// last playing engine.
    /// </summary>
    public static void UseDefaultMidiOutput()
    {
        SelectedMidiOutputIndex = null;
        SelectedMidiOutputName = null;
        VisualOnlyOutput = true;

        var settings = DefaultAudioSettings;
        settings.Mode = MidiAudioMode.Silent;
        SetDefaultAudioSettings(settings);
        ReapplyActiveOutputRouting();
    }

    private static void ReapplyActiveOutputRouting()
    {
        // Only the engine that last started playback receives the new route.
        if (_routingTarget is not null && _routingTarget.TryGetTarget(out var engine))
            _ = engine.ConfigureAudioObservedAsync(DefaultAudioSettings);
    }
    /// <summary>
    /// Wraps ConfigureAudioAsync for fire-and-forget callers: failures are written to standard
    /// error instead of leaving an unobserved faulted task.
    /// </summary>
    private async Task ConfigureAudioObservedAsync(MidiAudioSettings settings)
    {
        try { await ConfigureAudioAsync(settings).ConfigureAwait(false); }
        catch (Exception ex) { Console.Error.WriteLine("[MidiX audio] " + ex.Message); }
    }
    /// <summary>
    /// Describes the process-wide default mode, not any one engine's active settings.
    /// </summary>
    public static string GetAudioStatusText() => _defaultAudioSettings.Mode switch
    {
        MidiAudioMode.Kdmapi => "KDMAPI / OmniMIDI",
        MidiAudioMode.SystemMidi => "System MIDI",
        MidiAudioMode.AudioFile => "Audio File — zero MIDI output",
        MidiAudioMode.MidiFile => "Midi File (" + (_defaultAudioSettings.MidiFileUseKdmapi ? "KDMAPI" : "System MIDI") + ")",
        _ => "Silent — zero MIDI output"
    };
    public static string GetAudioRoutingDescription() => GetAudioStatusText();
    // Both overloads ignore the tuple and return the current routing text.
    public static string FormatAudioStatusText((bool Success, string Channel) audio) => GetAudioStatusText();
    public static string FormatAudioRoutingDescription((bool Success, string Channel) audio) => GetAudioRoutingDescription();
    /// <summary>
    /// Returns false with LastLoadError set on any failure. Once the file is known to exist,
    /// playback is stopped and the old sequence cleared, so a failure after that point leaves the
    /// engine empty instead of holding the previous sequence.
    /// </summary>
    public bool LoadFile(string path, string? dominoModulePath = null,
        CancellationToken cancellationToken = default)
    {
        if (LiveSource is not null) throw new InvalidOperationException("Use a file playback engine to load MIDI or DMS files.");
        LastLoadError = string.Empty;
        LastLoadMetrics = null;
        DominoMidiImporter.ImportedFile? converted = null;
        bool loadStarted = false;
        bool committed = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(path)) throw new FileNotFoundException("The sequence file was not found.", path);
            loadStarted = true;
            // Stops the audio loop's playback and clears note state before the timeline it reads
            // is replaced.
            Stop();
            _dominoImport?.Dispose();
            _dominoImport = null;
            ClearLoadedSequence();
            bool domino = Path.GetExtension(path).Equals(".dms", StringComparison.OrdinalIgnoreCase);
            // A .dms file is converted first and its produced MIDI path is loaded in place of the
            // original; the converted result stays owned by this method until commit.
            if (domino) converted = DominoMidiImporter.Convert(path, dominoModulePath, cancellationToken);
            if (!LoadMidiFile(converted?.MidiPath ?? path, domino, cancellationToken))
            {
                if (string.IsNullOrWhiteSpace(LastLoadError))
                    LastLoadError = "The sequence is empty or could not be loaded.";
                return false;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // LoadMidiFile set SourcePath to the file it parsed, which is the converted MIDI for
            // .dms input; that value moves to MidiSourcePath and SourcePath becomes the user's
            // file.
            MidiSourcePath = SourcePath;
            SourcePath = Path.GetFullPath(path);
            Info.FileName = Path.GetFileName(path);
            Info.FileSizeBytes = new FileInfo(path).Length;
            Info.SourceFormat = domino ? "Domino Sequence File" : "Standard MIDI File";
            Info.OutputPorts = converted?.Ports ?? [];
            LastLoadWarnings = converted?.Warnings ?? [];
            // Ownership of the converted import moves to the engine; clearing the local keeps the
            // finally block from disposing it.
            _dominoImport = converted;
            converted = null;
            committed = true;
            return true;
        }
        catch (Exception ex)
        {
            // Cancellation and out-of-memory failures get fixed messages; every other exception's
            // message is used as is.
            LastLoadError = ex is OperationCanceledException ? "Loading was cancelled."
                : KivaMidiLoader.IsOutOfMemory(ex)
                ? "Windows could not provide enough virtual memory to load this MIDI. "
                  + "When a pagefile is enabled, Windows uses it automatically as RAM fills. "
                  + "Available system commit capacity and process allocation limits still apply. "
                  + "Close memory-heavy applications or enable/increase the Windows paging file, then try again."
                :  ex.Message;
            Console.WriteLine("[MidiEngine] Load error: " + LastLoadError);
            return false;
        }
        finally
        {
            converted?.Dispose();
            // Only a load that got past the existence check and did not commit clears the sequence
            // and metrics again.
            if (loadStarted && !committed)
            {
                LastLoadMetrics = null;
                ClearLoadedSequence();
            }
        }
    }
    /// <summary>
    /// Empties every score structure: the timeline and buffers under _lock, then tempo, signatures,
    /// curves, channel state, file info and colours. BuildTimelineIndexes on the empty list
    /// publishes empty indexes and bumps the revisions so renderer caches drop old notes.
    /// </summary>
    private void ClearLoadedSequence()
    {
        lock (_lock)
        {
            _timeline = [];
            _currentIndex = 0;
            _upcomingNoteBuffer.Clear();
            _visibleNoteBuffer.Clear();
            _channelEventBuffer.Clear();
            _noteOnTimes.Clear();
            BuildTimelineIndexes(0, 0);
        }
        _tempoPoints = [new(0, 120)];
        _timeSignatures = []; _keySignatures = [];
        _lyrics = []; _markers = [];
        BuildControllerCurves(); ResetChannelState(); SourcePath = MidiSourcePath = string.Empty;
        TrackNames = LastLoadWarnings = [];
        Info.SourceFormat = "Standard MIDI File"; Info.OutputPorts = [];
        Info.FileName = string.Empty; Info.FileSizeBytes = Info.DurationUs = Info.TotalTicks = 0;
        Info.TrackCount = Info.NoteCount = Info.ControlChangeCount = Info.ProgramChangeCount = 0;
        Info.PitchBendCount = Info.ChannelPressureCount = Info.PolyPressureCount = Info.SysExCount = 0;
        Info.TimeSignatureCount = Info.KeySignatureCount = Info.LyricCount = Info.MarkerCount = 0;
        Info.TempoBpm = 120; Info.TicksPerQuarterNote = 480;
        Info.MinNote = 255; Info.MaxNote = Info.MaxModulation = Info.SmpteFramesPerSecond = Info.Format = 0;
        Info.IsSmpteTiming = false; Info.Metadata = new();
        Info.UsedControllers = Info.UsedChannels = [];
        Colours.Load([], 0);
        // Forces the next UpdateTrackAudible to rebuild even if the solo/mute sets are unchanged.
        lock (_audibilityLock) _trackAudibilityInitialized = false;
        PublishTransport(0);
    }
    /// <summary>
    /// Parses the file, copies its summary into Info, then publishes the new timeline and indexes
    /// under _lock. Returns true only when the parsed timeline has events; parse errors return
    /// false except cancellation and out-of-memory, which propagate.
    /// </summary>
    private bool LoadMidiFile(string path, bool domino, CancellationToken cancellationToken)
    {
        try
        {
            Console.WriteLine("\n[MidiEngine] Loading '" + Path.GetFileName(path) + "'");
            var watch = Stopwatch.StartNew();
            long allocatedBefore = GC.GetTotalAllocatedBytes();
            int gen0Before = GC.CollectionCount(0), gen1Before = GC.CollectionCount(1), gen2Before = GC.CollectionCount(2);
            // ParseWithMemoryRecovery hands the callback a lowMemory flag, which is passed
            // straight to the parser together with the Domino flag and cancellation token.
            var loaded = KivaMidiLoader.ParseWithMemoryRecovery(lowMemory =>
                KivaMidiLoader.Parse(path, progress =>
                {
                    LoadProgressChanged?.Invoke(new MidiLoadProgress(progress.Phase, progress.Percent,
                        progress.TracksCompleted, progress.TrackCount, progress.Notes, progress.Events,
                        progress.ElapsedMilliseconds));
                    Console.WriteLine($"\n[MidiEngine] {progress.Phase}: {progress.Percent}%" +
                        $" | tracks {progress.TracksCompleted}/{progress.TrackCount}" +
                        $" | notes {progress.Notes:N0} | events {progress.Events:N0}" +
                        $" | {progress.ElapsedMilliseconds:N0} ms");
                }, lowMemory, domino, cancellationToken));
            Info.FileName = Path.GetFileName(path);
            Info.FileSizeBytes = new FileInfo(path).Length;
            Info.TrackCount = loaded.TrackCount; TrackNames = loaded.TrackNames;
            Info.TicksPerQuarterNote = loaded.TicksPerQuarterNote;
            Info.NoteCount = loaded.NoteCount; Info.DurationUs = loaded.DurationUs;
            // Info shows the first tempo rounded to a whole bpm, or 120 when the file has none.
            Info.TempoBpm = loaded.TempoPoints.Length == 0 ? 120 : (int)Math.Round(loaded.TempoPoints[0].Bpm);
            Info.MinNote = loaded.MinNote; Info.MaxNote = loaded.MaxNote; Info.Metadata = loaded.Metadata;
            // When metadata has no title, the first track's name is used as the title.
            if (loaded.TrackNames.Length > 0 && string.IsNullOrWhiteSpace(Info.Metadata.Title))
                Info.Metadata.Title = loaded.TrackNames[0];
            Info.Format = loaded.Format; Info.IsSmpteTiming = loaded.IsSmpteTiming;
            Info.SmpteFramesPerSecond = loaded.SmpteFramesPerSecond;
            Info.ControlChangeCount = loaded.ControlChangeCount;
            Info.ProgramChangeCount = loaded.ProgramChangeCount;
            Info.PitchBendCount = loaded.PitchBendCount;
            Info.ChannelPressureCount = loaded.ChannelPressureCount;
            Info.PolyPressureCount = loaded.PolyPressureCount;
            Info.SysExCount = loaded.SysExCount; Info.MaxModulation = loaded.MaxModulation;
            Info.UsedControllers = loaded.UsedControllers; Info.UsedChannels = loaded.UsedChannels;
            Info.TimeSignatureCount = loaded.TimeSignatures.Length;
            Info.KeySignatureCount = loaded.KeySignatures.Length;
            Info.LyricCount = loaded.Lyrics.Length;
            Info.MarkerCount = loaded.Markers.Length;
            // The timeline and its indexes are published under _lock, so the readers that take it
            // never pair the new timeline with indexes still being built.
            long preparationStartTimestamp;
            lock (_lock)
            {
                _timeline = loaded.Events;
                _tempoPoints = [.. loaded.TempoPoints.Select(point => new TempoPoint(point.TimeUs, point.Bpm))];
                _timeSignatures = loaded.TimeSignatures;
                _keySignatures = loaded.KeySignatures;
                _lyrics = loaded.Lyrics;
                _markers = loaded.Markers;
                _visibleNoteBuffer.Clear();
                // Notify before the renderer indexes are built from the loaded timeline.
                preparationStartTimestamp = Stopwatch.GetTimestamp();
                LoadProgressChanged?.Invoke(new MidiLoadProgress("Preparing playback indexes", 97,
                    loaded.TrackCount, loaded.TrackCount, loaded.NoteCount, loaded.Events.Count,
                    watch.ElapsedMilliseconds));
                // This is the only index construction performed while loading or
                // replacing a file. It publishes a fresh timing snapshot after all
                // random-access tables are complete.
                BuildTimelineIndexes(
                    loaded.NoteCount,
                    loaded.ControlChangeCount + loaded.ProgramChangeCount
                        + loaded.PitchBendCount + loaded.ChannelPressureCount
                        + loaded.PolyPressureCount,
                    cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Runs after the lock is released; both steps read the _channelEvents array that
            // BuildTimelineIndexes just published.
            BuildControllerCurves();
            ResetChannelState();
            Colours.Load(loaded.ColourEvents, loaded.TrackCount);
            SourcePath = Path.GetFullPath(path);
            watch.Stop();
            // Preparation time is measured from just before the index build to now, so it also
            // covers curve building, state reset and colour loading.
            loaded.Metrics.PlaybackPreparationMilliseconds = MidiLoadMetrics.Milliseconds(
                Stopwatch.GetTimestamp() - preparationStartTimestamp);
            loaded.Metrics.TotalMilliseconds = watch.Elapsed.TotalMilliseconds;
            loaded.Metrics.AllocatedBytes = GC.GetTotalAllocatedBytes() - allocatedBefore;
            loaded.Metrics.Gen0Collections = GC.CollectionCount(0) - gen0Before;
            loaded.Metrics.Gen1Collections = GC.CollectionCount(1) - gen1Before;
            loaded.Metrics.Gen2Collections = GC.CollectionCount(2) - gen2Before;
            // Playback is ready once the renderer indexes and controller curves are built.
            loaded.Metrics.PlaybackReady = _timeline.Count > 0;
            loaded.Metrics.CaptureMemory();
            LastLoadMetrics = loaded.Metrics;
            if (loaded.Metrics.PlaybackReady)
                LoadProgressChanged?.Invoke(new MidiLoadProgress("Playback ready", 100,
                    loaded.TrackCount, loaded.TrackCount, loaded.NoteCount, loaded.Events.Count,
                    watch.ElapsedMilliseconds));
            Console.WriteLine("[MidiEngine] Load metrics: " + loaded.Metrics);
            Console.WriteLine($"[MidiEngine] Finished loading {Info.NoteCount} note(s), {Info.ControlChangeCount} CC, {Info.ProgramChangeCount} program, {Info.PitchBendCount} bend in {watch.ElapsedMilliseconds} ms");
            return _timeline.Count > 0;
        }
        catch (Exception ex)
        {
            // A cancellation surfaces as OperationCanceledException, and out-of-memory is rethrown
            // so LoadFile can show its memory message; only other errors are turned into a false
            // result.
            cancellationToken.ThrowIfCancellationRequested();
            if (KivaMidiLoader.IsOutOfMemory(ex)) throw;
            LastLoadError = ex.Message;
            Console.WriteLine("[MidiEngine] Kiva loader error: " + ex.Message);
            return false;
        }
    }

    private static MidiChannelState[] CreateInitialChannelStates()
    {
        var states = new MidiChannelState[16];
        for (int i = 0; i < states.Length; i++) states[i] = new MidiChannelState(i);
        return states;
    }

    /// <summary>
    /// Callers hold _lock. One pass over the start-ordered timeline collects note positions,
    /// saturated note ends and, when needed, key ends, plus channel voice events; it then builds
    /// the sorted end copies and the interval trees and publishes them with revision bumps.
    /// </summary>
    private void BuildTimelineIndexes(int noteCount, int channelEventCount,
        CancellationToken cancellationToken = default)
    {
        var noteTimelineIndexes = noteCount > 0
            ? GC.AllocateUninitializedArray<int>(noteCount) : [];
        var noteEndsUs = noteCount > 0 ? GC.AllocateUninitializedArray<long>(noteCount) : [];
        // Key end times are only allocated once a note's key duration differs
        // from its duration.
        long[]? noteKeyEndsUs = null;
        var channelEvents = channelEventCount > 0
            ? GC.AllocateUninitializedArray<MidiEvent>(channelEventCount) : [];
        var channelSourceIndexes = channelEventCount > 0
            ? GC.AllocateUninitializedArray<int>(channelEventCount) : [];
        int noteCursor = 0, channelCursor = 0;
        long maxNoteDurationUs = 0, maxKeyDurationUs = 0;
        bool noteEndsSorted = true, keyEndsSorted = true;
        long previousNoteEndUs = long.MinValue, previousKeyEndUs = long.MinValue;
        int renderTrackLimit = -1;
        // The timeline is already in start order.
        var source = CollectionsMarshal.AsSpan(_timeline);
        for (int sourceIndex = 0; sourceIndex < source.Length; sourceIndex++)
        {
            // The mask 0x3fff checks cancellation once every 16,384 events to keep the check
            // cheap.
            if ((sourceIndex & 0x3fff) == 0) cancellationToken.ThrowIfCancellationRequested();
            ref var midiEvent = ref source[sourceIndex];
            if (midiEvent.Type == MidiEventType.Note)
            {
                // Highest track index that has notes; plus one, it becomes the track count the
                // statistics index checks for audibility.
                renderTrackLimit = Math.Max(renderTrackLimit, midiEvent.TrackIndex);
                long keyDurationUs = midiEvent.KeyDurationUs;
                // Compute the exclusive ending with saturation, so a start +
                // duration overflow stays a stable, queryable interval.
                long noteEndUs = NoteEndUs(midiEvent);
                // Tracks whether ends already arrive in ascending order so the sort below can be
                // skipped.
                if (noteEndsSorted)
                {
                    if (noteEndUs < previousNoteEndUs) noteEndsSorted = false;
                    previousNoteEndUs = noteEndUs;
                }
                noteTimelineIndexes[noteCursor] = sourceIndex;
                noteEndsUs[noteCursor++] = noteEndUs;
                // Until a note's key duration first differs from its duration, key ends equal note
                // ends, so those are copied. If the fourth note is the first to differ, four
                // entries are copied and slot 3 is then overwritten with the key end, with slot 2
                // as the previous key end.
                if (noteKeyEndsUs is null && keyDurationUs != midiEvent.DurationUs)
                {
                    noteKeyEndsUs = GC.AllocateUninitializedArray<long>(noteCount);
                    Array.Copy(noteEndsUs, noteKeyEndsUs, noteCursor);
                    keyEndsSorted = noteEndsSorted;
                    previousKeyEndUs = noteCursor > 1 ? noteKeyEndsUs[noteCursor - 2] : long.MinValue;
                }
                if (noteKeyEndsUs is not null)
                {
                    // Same saturating end rule as NoteEndUs, applied to the key duration.
                    long noteKeyEndUs = keyDurationUs <= 0 ? midiEvent.TimeUs
                        : long.MaxValue - midiEvent.TimeUs < keyDurationUs
                        ? long.MaxValue : midiEvent.TimeUs + keyDurationUs;
                    noteKeyEndsUs[noteCursor - 1] = noteKeyEndUs;
                    if (keyEndsSorted)
                    {
                        if (noteKeyEndUs < previousKeyEndUs) keyEndsSorted = false;
                        previousKeyEndUs = noteKeyEndUs;
                    }
                }
                // Maxima include every note, muted tracks too, so the render fast-path bound holds
                // for any audibility.
                maxNoteDurationUs = Math.Max(maxNoteDurationUs, midiEvent.DurationUs);
                maxKeyDurationUs = Math.Max(maxKeyDurationUs, keyDurationUs);
            }
            else if (midiEvent.IsChannelVoiceEvent)
            {
                channelEvents[channelCursor] = midiEvent;
                channelSourceIndexes[channelCursor++] = sourceIndex;
            }
        }
        // Trims the arrays when the caller's note count was larger than the number of note events
        // found.
        if (noteCursor != noteTimelineIndexes.Length)
        {
            Array.Resize(ref noteTimelineIndexes, noteCursor);
            Array.Resize(ref noteEndsUs, noteCursor);
            if (noteKeyEndsUs is not null) Array.Resize(ref noteKeyEndsUs, noteCursor);
        }
        if (channelCursor != channelEvents.Length)
        {
            Array.Resize(ref channelEvents, channelCursor);
            Array.Resize(ref channelSourceIndexes, channelCursor);
        }
        _renderNoteTimelineIndexes = noteTimelineIndexes;
        _renderNoteSubtreeMaxEndUs = noteEndsUs;
        // Without separate key ends, key queries share the note tree and sorted ends.
        _renderKeySubtreeMaxEndUs = noteKeyEndsUs ?? noteEndsUs;
        // The sorted copy covers every note, muted tracks included, and is
        // sorted only when the ends were not already in order.
        _renderNoteSortedEndUs = (long[])noteEndsUs.Clone();
        if (!noteEndsSorted) Array.Sort(_renderNoteSortedEndUs);
        cancellationToken.ThrowIfCancellationRequested();
        if (noteKeyEndsUs is not null)
        {
            _renderKeySortedEndUs = (long[])noteKeyEndsUs.Clone();
            if (!keyEndsSorted) Array.Sort(_renderKeySortedEndUs);
        }
        else _renderKeySortedEndUs = _renderNoteSortedEndUs;
        // Published with Volatile.Write only after the sorted ends are complete, so statistics
        // readers on other threads get a consistent snapshot.
        Volatile.Write(ref _noteTimingSource,
            new NoteTimingSource(noteTimelineIndexes, _timeline, _renderNoteSortedEndUs, renderTrackLimit + 1));
        // Dropping the statistics index and visible-note cache makes the next queries rebuild from
        // the new indexes.
        _noteStatistics = null;
        _visibleNoteCacheValid = false;
        _renderQueryRevision++;
        _maxNoteDurationUs = maxNoteDurationUs; _maxKeyDurationUs = maxKeyDurationUs;
        if (noteCursor > 0)
        {
            // Builds the note tree in _renderNoteSubtreeMaxEndUs, which is the same array as
            // noteEndsUs, then the key tree in the separate key-end array.
            BuildRenderNoteSubtree(0, noteCursor, null, cancellationToken);
            if (noteKeyEndsUs is not null)
                BuildRenderNoteSubtree(0, noteCursor, noteKeyEndsUs, cancellationToken);
        }
        // Channel events are published after the note indexes; the revision bump then tells
        // renderers the result set may have changed.
        _channelEvents = channelEvents;
        _channelEventTimelineIndexes = channelSourceIndexes;
        _renderNoteRevision++;
    }

    /// <summary>
    /// Replays channel events through fresh channel states once, collecting controller points per
    /// channel and controller, raw pitch-bend points per channel, and the effective bend in
    /// semitones whenever a bend or RPN range message could change it.
    /// </summary>
    private void BuildControllerCurves()
    {
        if (_channelEvents.Length == 0)
        {
            _controllerCurves = [];
            _pitchBendCurves = [];
            return;
        }

        // One pass groups controller and pitch-bend points and tracks the
        // effective per-channel bend in semitones.
        var states = CreateInitialChannelStates();
        var controls = new Dictionary<(int Channel, int Controller), List<(long TimeUs, int Value, int Track)>>();
        var bends = new Dictionary<int, List<(long TimeUs, int Raw, int Track)>>();
        var semitones = new Dictionary<int, List<(long TimeUs, float Semitones)>>();
        for (int i = 0; i < _channelEvents.Length; i++)
        {
            var midiEvent = _channelEvents[i];
            int track = midiEvent.TrackIndex;
            int channel = midiEvent.Channel;
            if ((uint)channel < 16)
            {
                ApplyChannelEvent(ref states[channel], midiEvent);
                // && binds tighter than ||, so this means any pitch bend, or a control change of
                // data entry, RPN select or reset-all-controllers.
                if (midiEvent.Type == MidiEventType.PitchBend
                    || midiEvent.Type == MidiEventType.ControlChange
                    && midiEvent.Data1 is 6 or 38 or 100 or 101 or 121)
                {
                    // Record the effective bend whenever the bend or its RPN
                    // range can change.
                    if (!semitones.TryGetValue(channel, out var effective))
                        semitones[channel] = effective = new();
                    // A message at the same time as the last point replaces it; otherwise a point
                    // is added only on change, and the first only if nonzero, so a channel that
                    // ends at 0 after +2 gets two points.
                    float value = (float)states[channel].PitchBendSemitones;
                    // Same-timestamp RPNs/bends coalesce to the final state.
                    if (effective.Count > 0 && effective[^1].TimeUs == midiEvent.TimeUs)
                        effective[^1] = (midiEvent.TimeUs, value);
                    else if (effective.Count == 0 ? value != 0 : effective[^1].Semitones != value)
                        effective.Add((midiEvent.TimeUs, value));
                }
            }
            // Curves are grouped for every channel value, including ones outside 0..15 that the
            // state replay above skips.
            switch (midiEvent.Type)
            {
                case MidiEventType.ControlChange:
                    var controlKey = (midiEvent.Channel, midiEvent.Data1);
                    if (!controls.TryGetValue(controlKey, out var points))
                        controls[controlKey] = points = [];
                    points.Add((midiEvent.TimeUs, midiEvent.Data2, track));
                    break;
                case MidiEventType.PitchBend:
                    if (!bends.TryGetValue(midiEvent.Channel, out var pitchPoints))
                        bends[midiEvent.Channel] = pitchPoints = [];
                    int raw = midiEvent.Data1 | (midiEvent.Data2 << 7);
                    pitchPoints.Add((midiEvent.TimeUs, raw, track));
                    break;
            }
        }
        // One curve per channel and controller, with points in score time
        // order across tracks.
        var controllerCurves = new List<MidiControllerCurve>(controls.Count);
        foreach (var (key, points) in controls)
        {
            var xs = new long[points.Count]; var ys = new int[points.Count];
            for (int j = 0; j < points.Count; j++) { xs[j] = points[j].TimeUs; ys[j] = points[j].Value; }
            // Each curve records the track of its first point even when later points come from
            // other tracks.
            controllerCurves.Add(new(key.Channel, key.Controller, points[0].Track)
            { Times = xs, Values = ys });
        }
        // Sorted by channel then controller, the order GetControllerValueAt scans in.
        controllerCurves.Sort((a, b) => a.Channel == b.Channel
            ? a.Controller.CompareTo(b.Controller) : a.Channel.CompareTo(b.Channel));
        _controllerCurves = [.. controllerCurves];
        var pitchCurves = new List<MidiPitchBendCurve>(bends.Count);
        foreach (var (channel, points) in bends)
        {
            long[] xs = new long[points.Count];
            int[] raw = new int[points.Count];
            float[] normalized = new float[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                xs[i] = points[i].TimeUs;
                raw[i] = points[i].Raw;
                // 0 is centre, +/-1 is full deflection.
                normalized[i] = (float)((points[i].Raw - 8192) / 8192.0);
            }
            var effectiveXs = Array.Empty<long>();
            var effectiveSemitones = Array.Empty<float>();
            if (semitones.TryGetValue(channel, out var effective))
            {
                effectiveXs = new long[effective.Count];
                effectiveSemitones = new float[effective.Count];
                for (int i = 0; i < effective.Count; i++)
                {
                    effectiveXs[i] = effective[i].TimeUs;
                    effectiveSemitones[i] = effective[i].Semitones;
                }
            }
            pitchCurves.Add(new(channel, points[0].Track)
            { Times = xs, RawValues = raw, NormalizedValues = normalized,
              SemitoneTimes = effectiveXs, SemitoneValues = effectiveSemitones });
        }
        pitchCurves.Sort((a, b) => a.Channel.CompareTo(b.Channel));
        _pitchBendCurves = [.. pitchCurves];
    }
    /// <summary>
    /// Restarts incremental channel-state replay from time 0 with default states; the next
    /// AdvanceChannelStateTo replays from the first event.
    /// </summary>
    private void ResetChannelState()
    {
        lock (_channelStateLock)
        {
            _channelStates = CreateInitialChannelStates();
            _channelStateScanIndex = 0;
            _channelStateScanUs = 0;
        }
    }
    /// <summary>
    /// Folds one channel event into a state. Data entry (6 and 38) changes the bend range only
    /// while RPN 0/0 is selected by 101 and 100, and a range of 0 becomes 1.
    /// </summary>
    private static void ApplyChannelEvent(ref MidiChannelState state, MidiEvent midiEvent)
    {
        switch (midiEvent.Type)
        {
            case MidiEventType.ControlChange:
                switch (midiEvent.Data1)
                {
                    case 0: state.BankMsb = midiEvent.Data2; break;
                    case 32: state.BankLsb = midiEvent.Data2; break;
                    case 1: state.Modulation = midiEvent.Data2; break;
                    case 7: state.ChannelVolume = midiEvent.Data2; break;
                    case 10: state.Pan = midiEvent.Data2; break;
                    case 11: state.Expression = midiEvent.Data2; break;
                    // Data entry applies to the pitch-bend range RPN (0, 0) only.
                    case 6:
                        if (state.RpnMsb == 0 && state.RpnLsb == 0)
                            state.PitchBendRange = Math.Max(1, midiEvent.Data2);
                        break;
                    case 38:
                        if (state.RpnMsb == 0 && state.RpnLsb == 0)
                            state.PitchBendCents = midiEvent.Data2;
                        break;
                    case 64: state.Sustain = midiEvent.Data2; break;
                    case 100: state.RpnLsb = midiEvent.Data2; break;
                    case 101: state.RpnMsb = midiEvent.Data2; break;
                    // All-sound-off, reset-all-controllers and all-notes-off all reset the state
                    // through ResetToDefaults.
                    case 120:
                    case 121:
                    case 123:
                        ResetToDefaults(ref state);
                        break;
                }
                break;
            case MidiEventType.ProgramChange:
                state.Program = midiEvent.Data1;
                break;
            case MidiEventType.PitchBend:
                state.PitchBendValue = midiEvent.Data1 | (midiEvent.Data2 << 7);
                break;
            case MidiEventType.ChannelPressure:
                state.ChannelPressure = midiEvent.Data1;
                break;
        }
    }
    /// <summary>
    /// Restores defaults but carries over volume, expression, bank select and program, which these
    /// resets leave unchanged.
    /// </summary>
    private static void ResetToDefaults(ref MidiChannelState state)
    {
        int channel = state.Channel;
        int volume = state.ChannelVolume, expression = state.Expression;
        int bankMsb = state.BankMsb, bankLsb = state.BankLsb, program = state.Program;
        state = new(channel);
        state.ChannelVolume = volume; state.Expression = expression;
        state.BankMsb = bankMsb; state.BankLsb = bankLsb; state.Program = program;
    }
    /// <summary>
    /// Builds a fresh replay for any position without touching the shared incremental state, so its
    /// cost grows with the number of events up to that position.
    /// </summary>
    public MidiChannelState[] GetChannelStatesAt(long positionUs)
    {
        var states = CreateInitialChannelStates();
        if (_channelEvents.Length == 0) return states;
        int index = UpperBoundChannelEventTime(positionUs);
        for (int i = 0; i < index; i++)
        {
            var midiEvent = _channelEvents[i];
            int channel = midiEvent.Channel;
            if ((uint)channel >= 16) continue;
            ApplyChannelEvent(ref states[channel], midiEvent);
        }
        return states;
    }
    /// <summary>
    /// Moving forward applies only the events since the last scan. Moving backward, for example
    /// from 10 s to 4 s, restarts from defaults and replays every event up to 4 s.
    /// </summary>
    private void AdvanceChannelStateTo(long positionUs)
    {
        if (_channelEvents.Length == 0) return;
        lock (_channelStateLock)
        {
            var states = _channelStates;
            int index = _channelStateScanIndex;
            if (positionUs < _channelStateScanUs)
            {
                states = CreateInitialChannelStates();
                index = 0;
            }
            int upper = UpperBoundChannelEventTime(positionUs);
            // The published array is copied before any change, so readers holding it never see it
            // modified; if no event applies, the same array stays published.
            if (index < upper && states == _channelStates)
                states = (MidiChannelState[])states.Clone();
            while (index < upper)
            {
                var midiEvent = _channelEvents[index];
                int channel = midiEvent.Channel;
                if ((uint)channel < 16)
                    ApplyChannelEvent(ref states[channel], midiEvent);
                index++;
            }
            _channelStateScanIndex = index;
            _channelStateScanUs = positionUs;
            // Publish only after the index/time cursor is replaced.  A waiter
            // can use the old complete snapshot, but cannot observe state that
            // does not correspond to its ScanIndex/ScanUs counterpart.
            _channelStates = states;
        }
    }
    /// <summary>
    /// Returns the count of channel events at or before the position, which is the exclusive end
    /// for a replay up to it.
    /// </summary>
    private int UpperBoundChannelEventTime(long positionUs)
    {
        int lo = 0, hi = _channelEvents.Length;
        while (lo < hi)
        {
            int mid = lo + (hi - lo >> 1);
            if (_channelEvents[mid].TimeUs <= positionUs) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
    /// <summary>
    /// Resuming from pause and starting from stop both go through here; a second call while already
    /// playing does nothing.
    /// </summary>
    public void Play()
    {
        // An MPP Live source owns its own clock.
        if (LiveSource is not null)
            return;
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_playing && !_paused) return;
        // Each call gets a request number; a later Play or a Stop makes an earlier deferred start
        // stale.
        int request = Interlocked.Increment(ref _playRequest);
        // Output must be configured before events are sent, so the first start configures
        // asynchronously and plays once that completes.
        if (!SuppressMidiOutput && !_audioConfigured)
        {
            _ = PrepareAndPlayAsync(request);
            return;
        }
        BeginPlayback();
    }
    private async Task PrepareAndPlayAsync(int request)
    {
        await ConfigureAudioObservedAsync(_audioSettings).ConfigureAwait(false);
        if (request == Volatile.Read(ref _playRequest) && !_disposed) BeginPlayback();
    }
    /// <summary>
    /// Captures speed, transpose and volume once per start, so later Settings edits take effect
    /// only through the setters or the next start.
    /// </summary>
    private void BeginPlayback()
    {
        _effectiveSpeed = Settings.Speed;
        _effectiveTranspose = Settings.TransposeSemitones;
        _effectiveVolume = Settings.Volume;
        long startUs = _paused ? _pauseOffset : Volatile.Read(ref _positionUs);
        // Starting at or past the end restarts from 0 instead of ending immediately.
        if (startUs >= DurationUs) startUs = 0;
        _playing = true; _paused = false;
        // Backdates the start tick by the resume point at this speed; resuming at 3,000,000 µs at
        // speed 1.5 backdates it by 2 seconds of ticks.
        _effectiveStartTimestamp = Stopwatch.GetTimestamp()
            - (long)(startUs * Stopwatch.Frequency / (1_000_000 * _effectiveSpeed));
        // Marks this engine as the one that receives output routing changes made while it plays.
        _routingTarget = new(this);
        PublishTransport(startUs);
        StartAudioLoop();
    }
    /// <summary>
    /// Freezes the current position into the pause offset and the stopped position before
    /// publishing, so all readers agree on where playback halted.
    /// </summary>
    public void Pause()
    {
        if (!_playing || _paused) return;
        _pauseOffset = PositionUs;
        Volatile.Write(ref _positionUs, _pauseOffset);
        _paused = true;
        PublishTransport(_pauseOffset);
    }
    /// <summary>
    /// Rewinds to 0 and clears active notes, the played-note count and channel state; the request
    /// bump cancels any deferred start. The audio loop keeps running and idles because _playing is
    /// false.
    /// </summary>
    public void Stop()
    {
        // A live source keeps its own clock; only its audio is disabled.
        if (LiveSource is not null)
        {
            LiveSource.EnableAudio(false);
            return;
        }
        Interlocked.Increment(ref _playRequest);
        _playing = false; _paused = false;
        StopAudioLoop();
        _pauseOffset = 0;
        Volatile.Write(ref _positionUs, 0);
        PublishTransport(0);
        lock (_lock) _noteOnTimes.Clear();
        _playedNoteCount = 0;
        ResetChannelState();
    }
    /// <summary>
    /// Moves relative to the current position, clamped to [0, DurationUs]. It works while playing,
    /// paused or stopped by updating all three position sources, then rebuilds counters and channel
    /// state for the new point.
    /// </summary>
    public bool Seek(long offsetUs)
    {
        if (_timeline.Count == 0) return false;
        long positionUs = Math.Clamp(PositionUs + offsetUs, 0, DurationUs);
        _pauseOffset = positionUs;
        Volatile.Write(ref _positionUs, positionUs);
        // Rebasing the start tick keeps the wall-clock estimate continuous from the new point at
        // the current speed.
        _effectiveStartTimestamp = Stopwatch.GetTimestamp()
            - (long)(positionUs * Stopwatch.Frequency / (1_000_000 * _effectiveSpeed));
        PublishTransport(positionUs);
        lock (_lock) _noteOnTimes.Clear();
        _playedNoteCount = GetPlayedNoteCountAt(positionUs);
        ResetChannelState();
        return true;
    }
    /// <summary>
    /// First timeline index at or after the position; the loop uses it as the send cursor so events
    /// at that exact time are still sent.
    /// </summary>
    private static int LowerBoundTimelineTime(List<MidiEvent> timeline,long positionUs)
    {
        int lo = 0, hi = timeline.Count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo >> 1);
            if (timeline[mid].TimeUs < positionUs) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
    private int LowerBoundTimelineTime(long positionUs) => LowerBoundTimelineTime(_timeline, positionUs);
    /// <summary>
    /// Called by the audio loop at the end when looping; it restarts the clock at 0 and re-reads
    /// the playback settings. StartAudioLoop returns at once because the calling loop is still
    /// running.
    /// </summary>
    public void RestartFromLoop()
    {
        _pauseOffset = 0;
        Volatile.Write(ref _positionUs, 0);
        _effectiveStartTimestamp = Stopwatch.GetTimestamp();
        _playedNoteCount = 0; _paused = false; _playing = true;
        _effectiveSpeed = Settings.Speed;
        _effectiveTranspose = Settings.TransposeSemitones;
        _effectiveVolume = Settings.Volume;
        ResetChannelState();
        PublishTransport(0);
        StartAudioLoop();
    }
    /// <summary>
    /// Volume scales note-on velocities when they are sent, so it takes effect on the next note
    /// without a transport change.
    /// </summary>
    public void SetVolume(int volume) { Settings.Volume = Math.Clamp(volume, 0, 127); _effectiveVolume = Settings.Volume; }
    /// <summary>
    /// Replaces the settings object with an edited clone, so code holding the previous settings
    /// reference does not see it change.
    /// </summary>
    public void SetAudioFileVolume(double volume)
    {
        if (!double.IsFinite(volume)) return;
        var settings = _audioSettings.Clone();
        settings.FileVolume = Math.Clamp(volume, 0, 1);
        _audioSettings = settings;
        _audioOutput?.SetFileVolume(settings.FileVolume);
    }
    /// <summary>
    /// A new offset needs a full reconfiguration, run in the background with failures only logged.
    /// </summary>
    public void SetAudioOffset(double offsetMs)
    {
        if (!double.IsFinite(offsetMs)) return;
        var settings = _audioSettings.Clone();
        settings.AudioOffsetMs = offsetMs;
        settings.Normalize();
        _ = ConfigureAudioObservedAsync(settings);
    }
    /// <summary>
    /// Transpose is applied at send time; republishing restores output state at the current
    /// position.
    /// </summary>
    public void SetTranspose(int semitones) { Settings.TransposeSemitones = Math.Clamp(semitones, -24, 24); _effectiveTranspose = Settings.TransposeSemitones; PublishTransport(PositionUs); }
    /// <summary>
    /// Non-finite speeds throw and others are clamped to 0.1..10. While playing, the start tick is
    /// rebased so position stays continuous: at 4,000,000 µs switching to speed 2 backdates it by 2
    /// seconds of ticks.
    /// </summary>
    public void SetSpeed(double speed)
    {
        if (!double.IsFinite(speed)) throw new ArgumentOutOfRangeException(nameof(speed));
        Settings.Speed = Math.Clamp(speed, 0.1, 10.0);
        long currentUs = _paused ? _pauseOffset : PositionUs;
        _effectiveSpeed = Settings.Speed;
        if (_playing && !_paused)
        {
            _effectiveStartTimestamp = Stopwatch.GetTimestamp()
                - (long)(currentUs * Stopwatch.Frequency / (1_000_000 * _effectiveSpeed));
        }
        PublishTransport(currentUs);
    }
    public void ToggleLoop() => Settings.Loop = !Settings.Loop;

    /// <summary>
    /// Muting a track also removes it from the solo set, and audibility is rebuilt under the same
    /// lock before the transport is republished.
    /// </summary>
    public void ToggleTrackMute(int trackIndex)
    {
        lock (_audibilityLock)
        {
            if (Settings.MutedTracks.Contains(trackIndex))
                Settings.MutedTracks.Remove(trackIndex);
            else { Settings.MutedTracks.Add(trackIndex); Settings.SoloTracks.Remove(trackIndex); }
            UpdateTrackAudible();
        }
        PublishTransport(PositionUs);
    }

    public void ToggleTrackSolo(int trackIndex)
    {
        lock (_audibilityLock)
        {
            if (Settings.SoloTracks.Contains(trackIndex))
                Settings.SoloTracks.Remove(trackIndex);
            else { Settings.SoloTracks.Add(trackIndex); Settings.MutedTracks.Remove(trackIndex); }
            UpdateTrackAudible();
        }
        PublishTransport(PositionUs);
    }

    public void ClearSolo() { lock (_audibilityLock) { Settings.SoloTracks.Clear(); UpdateTrackAudible(); } PublishTransport(PositionUs); }
    public void ClearMute() { lock (_audibilityLock) { Settings.MutedTracks.Clear(); UpdateTrackAudible(); } PublishTransport(PositionUs); }

    private void UpdateTrackAudible()
    {
        // Rebuild and replace the array only when the solo/mute set or track
        // count changes. A changed reference invalidates renderer caches.
        lock (_audibilityLock)
        {
            var fingerprint = CreateTrackAudibilityFingerprint();
            int trackCount = Info.TrackCount;
            if (_trackAudibilityInitialized && trackCount == _trackAudibilityTrackCount
                && fingerprint.Equals(_trackAudibilityFingerprint))
                return;
            // The array never shrinks, and new slots default to false. With 3 tracks and solo {1},
            // only index 1 is true; with no solos and mute {2}, indexes 0..3 are true except 2.
            var audible = new bool[Math.Max(trackCount + 1, _trackAudible.Length)];
            if (Settings.SoloTracks.Count > 0)
            {
                Array.Clear(audible, 0, trackCount + 1);
                foreach (int track in Settings.SoloTracks)
                    if ((uint)track <= (uint)trackCount) audible[track] = true;
            }
            else
            {
                Array.Fill(audible, true, 0, trackCount + 1);
                foreach (int track in Settings.MutedTracks)
                    if ((uint)track <= (uint)trackCount) audible[track] = false;
            }
            Volatile.Write(ref _trackAudible, audible);
            _trackAudibilityFingerprint = fingerprint;
            _trackAudibilityTrackCount = trackCount;
            _trackAudibilityInitialized = true;
            // A new audibility array changes which notes render, so render caches keyed on this
            // revision refresh.
            _renderNoteRevision++;
        }
    }

    /// <summary>
    /// Summarises each set by its count, the sum of its members and the xor of each member
    /// multiplied by a fixed constant.
    /// </summary>
    private TrackAudibilityFingerprint CreateTrackAudibilityFingerprint()
    {
        int soloSum = 0, soloXor = 0;
        foreach (int track in Settings.SoloTracks)
        {
            soloSum += track;
            soloXor ^= (int)((uint)track * 0x9e3779b9);
        }
        int mutedSum = 0, mutedXor = 0;
        foreach (int track in Settings.MutedTracks)
        {
            mutedSum += track;
            mutedXor ^= (int)((uint)track * 0x9e3779b9);
        }
        return new(Settings.SoloTracks.Count, soloSum, soloXor,
            Settings.MutedTracks.Count, mutedSum, mutedXor);
    }

    private readonly record struct TrackAudibilityFingerprint(
        int SoloCount, int SoloSum, int SoloXor,
        int MutedCount, int MutedSum, int MutedXor);

    #region KDMAPI / MIDI Output

    /// <summary>
    /// The first engine to need KDMAPI initializes the shared stream under the static lock; later
    /// engines reuse it. A failed or throwing initialization leaves both flags false.
    /// </summary>
    private void InitKDMAPI()
    {
        if (!IsKdmapiSupportedPlatform)
        {
            _kdmapiReady = false;
            return;
        }

        lock (_kdmapiLifecycleLock)
        {
            if (_sharedKdmapiStreamReady)
            {
                _kdmapiReady = true;
                return;
            }

            try
            {
                _sharedKdmapiStreamReady = KDMAPI.IsKDMAPIAvailable() && KDMAPI.InitializeKDMAPIStream();
                _kdmapiReady = _sharedKdmapiStreamReady;
            }
            catch
            {
                _sharedKdmapiStreamReady = false;
                _kdmapiReady = false;
            }
        }
    }

    /// <summary>
    /// Clears this engine's flag, then under the static lock resets the shared stream and driver
    /// volume, ignoring errors.
    /// </summary>
    private void TerminateKDMAPI()
    {
        if (!IsKdmapiSupportedPlatform || !_kdmapiReady)
            return;

        _kdmapiReady = false;
        lock (_kdmapiLifecycleLock)
        {
            try
            {
                if (_sharedKdmapiStreamReady)
                {
                    // Reset only: the KDMAPI stream is shared process-wide.
                    KDMAPI.ResetKDMAPIStream();
                    ResetKDMAPIDriverSettings();
                }
            }
            catch { }
        }
    }
    private void ApplyKDMAPISettings()
    {
        if (!IsKdmapiSupportedPlatform || !_kdmapiReady) return;
        ResetKDMAPIDriverSettings();
    }

    // Restores the process-wide driver output volume.
    private static void ResetKDMAPIDriverSettings()
    {
        if (!IsKdmapiSupportedPlatform) return;
        bool sessionOpen = false;
        try
        {
            sessionOpen = KDMAPI.DriverSettings(KDMAPI.OMSetting.OM_MANAGE,
                KDMAPI.OMSettingMode.OM_SET, IntPtr.Zero, 0);
            if (!sessionOpen) return;
            SetKDMAPIDword(KDMAPI.OMSetting.OM_OUTPUTVOLUME, KdmapiDefaultOutputVolume);
        }
        catch { }
        finally
        {
            if (sessionOpen)
                try { KDMAPI.DriverSettings(KDMAPI.OMSetting.OM_LEAVE, KDMAPI.OMSettingMode.OM_SET, IntPtr.Zero, 0); }
                catch { }
        }
    }

    /// <summary>
    /// Does nothing when KDMAPI is ready or no output index is set; a device that fails to open or
    /// prepare is disposed and left null.
    /// </summary>
    private void InitMidiOutput()
    {
        if (_kdmapiReady || _audioSettings.MidiOutputIndex is not { } index) return;
        try { _midiOutput = OutputDevice.GetByIndex(index); _midiOutput.PrepareForEventsSending(); }
        catch { _midiOutput?.Dispose(); _midiOutput = null; }
    }

    /// <summary>
    /// Detaches the device first so later sends find no output, then sends all-notes-off and
    /// disposes it, ignoring errors from either.
    /// </summary>
    private void TerminateMidiOutput()
    {
        var output = _midiOutput;
        _midiOutput = null;
        if (output == null) return;
        try { output.TurnAllNotesOff(); } catch { }
        try { output.Dispose(); } catch { }
    }

    private static void SetKDMAPIDword(KDMAPI.OMSetting setting, uint value)
    {
        if (!IsKdmapiSupportedPlatform) return;
        // Writes the value into a four-byte unmanaged buffer for the driver call and frees it in
        // finally.
        var payload = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            Marshal.WriteInt32(payload, unchecked((int)value));
            KDMAPI.DriverSettings(setting, KDMAPI.OMSettingMode.OM_SET, payload, sizeof(uint));
        }
        finally { Marshal.FreeHGlobal(payload); }
    }

    #endregion

    #region Transport Loop

    public bool IsKDMAPIAvailable() => IsKdmapiSupportedPlatform && _kdmapiReady;
    
    /// <summary>
    /// Non-null only while this engine is auditioning an MPP Live source.
    /// File timelines, their indexes and playback caches are unchanged.
    /// </summary>
    internal MppLiveNoteSource? LiveSource { get; private set; }
    /// <summary>
    /// Binds a live note source; its audio is sent through this engine's output.
    /// </summary>
    internal void AttachLiveSource(MppLiveNoteSource source)
    {
        // Requires an engine with no file timeline and no source yet. Info gets fixed live values,
        // and the source's audio callbacks forward to this engine's output, reporting false when
        // none exists.
        if (_timeline.Count != 0 || LiveSource is not null)
            throw new InvalidOperationException("A live engine cannot contain a file timeline.");
        LiveSource = source;
        Info.FileName = "MPP Live"; Info.MaxNote = 127; Info.TrackCount = 512;
        source.SendAudio = message => _audioOutput?.TrySend(message) ?? false;
        source.PanicAudio = () => _audioOutput?.Panic();
    }
    private int _liveFrameRevision;
    internal void BeginLiveFrame(long positionUs)
    {
        if (LiveSource is null) return;
        // Advances the live source to the frame position, and the counter then makes
        // RenderNoteRevision change on every frame.
        LiveSource.BeginFrame(positionUs);
        // RenderNoteRevision adds this to the source revision.
        _liveFrameRevision++;
    }
    /// <summary>
    /// Per-track colour of a live note.
    /// </summary>
    internal bool TryGetLiveColour(in MidiEvent note, out MidiColour colour)
    {
        colour = default;
        return LiveSource?.TryColour(note.TrackIndex, out colour) == true;
    }
    /// <summary>
    /// Releases the audio output used for live playback.
    /// </summary>
    internal void ReleaseLiveAudio()
    {
        // Runs the release in the background; the continuation only logs a faulted release as a
        // trace warning.
        ReleaseAudioForLiveAsync().ContinueWith(task =>
        {
            if (task.Exception is not null)
                Trace.TraceWarning("MPP output release: {0}", task.Exception.GetBaseException().Message);
        }, TaskScheduler.Default);
    }
    internal Task ReleaseAudioForLiveAsync()
    {
        lock (_audioOutputGate)
        {
            _audioOutput?.Panic();
            // Sends a panic, then reconfigures the output as Silent. Clearing the flag and bumping
            // the version makes the next Play reconfigure and stops an in-flight configuration
            // from marking audio configured.
            var disposing = _audioOutput?.ConfigureAsync(new MidiAudioSettings { Mode = MidiAudioMode.Silent })
                ?? Task.CompletedTask;
            _audioConfigured = false;
            _audioConfigurationVersion++;
            return disposing;
        }
    }
    /// <summary>
    /// Starts a loop only when none is running with a live token; otherwise the existing loop
    /// continues with the new transport.
    /// </summary>
    private void StartAudioLoop()
    {
        if (_audioTask is { IsCompleted: false } && _audioCts is { IsCancellationRequested: false }) return;
        _audioCts = new();
        var token = _audioCts.Token;
        _audioTask = Task.Factory.StartNew(() => AudioLoop(token), token,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void StopAudioLoop() { }

    // _playing and the transport can change from other threads while this runs.
    private void AudioLoop(CancellationToken token)
    {
        // -1 differs from the revision read on the first pass, so the loop always positions its
        // cursors before sending anything.
        int observedTransport = -1;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Refresh track audibility before consuming events.
                UpdateTrackAudible();
                int transport = Volatile.Read(ref _transportRevision);
                if (transport != observedTransport)
                {
                    observedTransport = transport;
                    long transportUs = Volatile.Read(ref _transportPositionUs);
                    // Schedule from this transport snapshot. Reading
                    // _positionUs here could briefly disagree with a resume's
                    // _pauseOffset.
                    _currentIndex = LowerBoundTimelineTime(transportUs);
                    // Each cursor starts at the first event at or after the snapshot, and active
                    // notes are cleared because the output state is being restored anew.
                    _audioMidiCurrentIndex = _audioMidiTimeline is not null
                        ? LowerBoundTimelineTime(_audioMidiTimeline, transportUs) : 0;
                    lock (_lock) _noteOnTimes.Clear();
                }
                if (_playing && !_paused)
                {
                    var timeline = _timeline;
                    // While MIDI output is expected but not yet ready, the loop waits 1 ms and
                    // checks again without moving its cursors.
                    if (MidiOutputAllowed && _audioOutput is { ReadyForMidi: false })
                    {
                        token.WaitHandle.WaitOne(1);
                        continue;
                    }
                    long currentUs = PositionUs;

                    // In MidiFile mode the score cursor only tracks position for queries, and
                    // audio comes from the separate audio timeline with its own cursor.
                    if (_audioSettings.Mode == MidiAudioMode.MidiFile && _audioMidiTimeline is { } audibleEvents)
                    {
                        _currentIndex = LowerBoundTimelineTime(currentUs);
                        // The audio MIDI file has its own cursor; late events are
                        // discarded unless the overload policy is DoNothing.
                        if (MidiOutputAllowed && _audioSettings.OverloadPolicy != AudioOverloadPolicy.DoNothing
                            && _audioMidiCurrentIndex < audibleEvents.Count
                            && currentUs - audibleEvents[_audioMidiCurrentIndex].TimeUs
                                > _audioSettings.MaxSchedulingLatencyMs * 1_000)
                        {
                            // With a 50 ms latency limit, an event at 1,000,000 µs still pending
                            // at 1,080,000 µs is 80 ms late, so every event up to now is skipped
                            // and counted as discarded.
                            int caughtUp = LowerBoundTimelineTime(audibleEvents, currentUs);
                            _audioOutput?.DiscardLateEvents(caughtUp - _audioMidiCurrentIndex);
                            _audioMidiCurrentIndex = caughtUp;
                            lock (_lock) _noteOnTimes.Clear();
                            if (_audioSettings.OverloadPolicy == AudioOverloadPolicy.CoordinateVideoClock)
                                PublishTransport(currentUs);
                        }
                        if (_audioMidiCurrentIndex < audibleEvents.Count)
                        {
                            _audioOutput?.ReportSchedulingLatency(Math.Max(0,
                                currentUs - audibleEvents[_audioMidiCurrentIndex].TimeUs) / 1_000d);
                        }
                        // At most 512 events are sent per pass; a failed send leaves the cursor on
                        // that event so it is retried on a later pass.
                        int sent = 0; bool queueFull = false;
                        while (_audioMidiCurrentIndex < audibleEvents.Count
                            && audibleEvents[_audioMidiCurrentIndex].TimeUs <= currentUs)
                        {
                            // Bound each pass.
                            if (sent++ >= 512) break;
                            // A newer transport snapshot supersedes this batch.
                            if (token.IsCancellationRequested || !_playing || _paused
                                || transport != Volatile.Read(ref _transportRevision)
                                || !ReferenceEquals(audibleEvents, _audioMidiTimeline))
                                break;
                            var midiEvent = audibleEvents[_audioMidiCurrentIndex];
                            if (midiEvent.Type == MidiEventType.Note)
                            {
                                if (!SendNoteOn(midiEvent))
                                {
                                    queueFull = true;
                                    break;
                                }
                                lock (_lock)
                                {
                                    // A zero-length or zero-velocity note does not stay active;
                                    // any other note records its start under its channel/note key.
                                    if (midiEvent.DurationUs > 0 && midiEvent.Velocity > 0)
                                        _noteOnTimes[NoteKey(midiEvent.Channel, midiEvent.Note)] = midiEvent.TimeUs;
                                    else
                                        _noteOnTimes.Remove(NoteKey(midiEvent.Channel, midiEvent.Note));
                                }
                            }
                            else if (midiEvent.Type == MidiEventType.NoteOff)
                            {
                                if (!SendNoteOff(midiEvent))
                                {
                                    queueFull = true;
                                    break;
                                }
                                lock (_lock) _noteOnTimes.Remove(NoteKey(midiEvent.Channel, midiEvent.Note));
                            }
                            else if (midiEvent.IsChannelVoiceEvent && _applyChannelAutomation)
                            {
                                if (!SendChannelMessage(midiEvent)) { queueFull = true; break; }
                                // Controllers that end notes remove the channel's entries from the
                                // active set as well as being sent.
                                if (midiEvent.Type == MidiEventType.ControlChange
                                    && MidiControl.TerminatesNotes(midiEvent.Data1))
                                    // Controllers that end notes release the channel's active notes.
                                    lock (_lock) ReleaseChannelNotes(midiEvent.Channel);
                            }
                            _audioMidiCurrentIndex++;
                        }
                        // A timeline swapped during the batch restarts the pass with the new list.
                        if (!ReferenceEquals(audibleEvents, _audioMidiTimeline)) continue;

                        _playedNoteCount = GetPlayedNoteCountAt(currentUs);
                        // At the end, the loop either waits for queued MIDI to drain, restarts
                        // when looping, or stops at DurationUs and tells the output playback
                        // ended.
                        if (currentUs >= DurationUs)
                        {
                            if (_audioSettings.OverloadPolicy == AudioOverloadPolicy.DoNothing
                                && MidiOutputAllowed && _audioOutput is { MidiQueueDrained: false })
                            {
                                // Let queued MIDI drain before looping or stopping.
                            }
                            else if (Settings.Loop)
                                RestartFromLoop();
                            else
                            {
                                // Storing DurationUs as the stopped position keeps PositionUs at
                                // the end after _playing clears.
                                Volatile.Write(ref _positionUs, DurationUs);
                                _playing = false;
                                _audioOutput?.Transport(DurationUs, false, false, _effectiveSpeed, 1);
                                lock (_lock) _noteOnTimes.Clear();
                                continue;
                            }
                        }
                        // A full 512-event batch with no full queue yields and runs again at once;
                        // otherwise the loop reaches the short wait.
                        if (!queueFull && sent >= 512)
                        {
                            // Yield before the next batch.
                            Thread.Yield();
                            continue;
                        }
                    }
                    else
                    {
                    // Score playback folds channel events into the shared channel states before
                    // sending, so ChannelStates matches what is playing.
                    AdvanceChannelStateTo(currentUs);
                    // Same late-event catch-up as the audio file branch, applied to the score
                    // cursor.
                    if (MidiOutputAllowed && _audioSettings.OverloadPolicy != AudioOverloadPolicy.DoNothing
                        && _currentIndex < timeline.Count
                        && currentUs - timeline[_currentIndex].TimeUs > _audioSettings.MaxSchedulingLatencyMs * 1_000)
                    {
                        int caughtUp = LowerBoundTimelineTime(currentUs);
                        _audioOutput?.DiscardLateEvents(caughtUp - _currentIndex);
                        _currentIndex = caughtUp;
                        lock (_lock) _noteOnTimes.Clear();
                        if (_audioSettings.OverloadPolicy == AudioOverloadPolicy.CoordinateVideoClock)
                            // Republish the transport at the caught-up position.
                            PublishTransport(currentUs);
                    }
                    if (_currentIndex < timeline.Count)
                    {
                        _audioOutput?.ReportSchedulingLatency(Math.Max(0,
                            currentUs - timeline[_currentIndex].TimeUs) / 1_000d);
                    }
                    int sent = 0; bool queueFull = false;
                    while (_currentIndex < timeline.Count && timeline[_currentIndex].TimeUs <= currentUs)
                    {
                        if (sent++ >= 512) break;
                        // Stop the batch when the transport or timeline changes.
                        if (token.IsCancellationRequested || !_playing || _paused
                            || transport != Volatile.Read(ref _transportRevision) || !ReferenceEquals(timeline, _timeline))
                            break;
                        
                        var midiEvent = timeline[_currentIndex];
                        // Events on tracks outside the audibility array are skipped, as are
                        // muted-track events except note-offs, so a note that started before a
                        // mute still ends.
                        if ((uint)midiEvent.TrackIndex >= (uint)_trackAudible.Length
                            || midiEvent.Type != MidiEventType.NoteOff && !_trackAudible[midiEvent.TrackIndex])
                        { _currentIndex++; continue; }
                        if (midiEvent.Type == MidiEventType.Note)
                        {
                            if (!SendNoteOn(midiEvent)) { queueFull = true; break; }
                            lock (_lock)
                            {
                                if (midiEvent.DurationUs > 0 && midiEvent.Velocity > 0)
                                    _noteOnTimes[NoteKey(midiEvent.Channel, midiEvent.Note)] = midiEvent.TimeUs;
                                else
                                    _noteOnTimes.Remove(NoteKey(midiEvent.Channel, midiEvent.Note));
                            }
                        }
                        else if (midiEvent.Type == MidiEventType.NoteOff)
                        {
                            if (!SendNoteOff(midiEvent))
                            {
                                queueFull = true;
                                break;
                            }
                            lock (_lock) _noteOnTimes.Remove(NoteKey(midiEvent.Channel, midiEvent.Note));
                        }
                        else if (midiEvent.IsChannelVoiceEvent && _applyChannelAutomation)
                        {
                            if (!SendChannelMessage(midiEvent)) { queueFull = true; break; }
                            if (midiEvent.Type == MidiEventType.ControlChange
                                && MidiControl.TerminatesNotes(midiEvent.Data1))
                                lock (_lock) ReleaseChannelNotes(midiEvent.Channel);
                        }
                        _currentIndex++;
                    }
                    if (!ReferenceEquals(timeline, _timeline)) continue;

                    // The played count is read from the index at the current position rather than
                    // counted per sent note, so skipped and muted notes are included.
                    _playedNoteCount = GetPlayedNoteCountAt(currentUs);

                    // A full queue falls through to the short wait below instead
                    // of spinning.
                    if (_currentIndex >= timeline.Count && currentUs >= DurationUs)
                    {
                        // The end is reached only once the cursor has passed every event and the
                        // clock has reached DurationUs.
                        if (_audioSettings.OverloadPolicy == AudioOverloadPolicy.DoNothing
                            && MidiOutputAllowed && _audioOutput is { MidiQueueDrained: false })
                        {
                            // Let queued MIDI drain before looping or stopping.
                        }
                        else if (Settings.Loop)
                            RestartFromLoop();
                        else
                        {
                            Volatile.Write(ref _positionUs, DurationUs);
                            _playing = false;
                            _audioOutput?.Transport(DurationUs, false, false, _effectiveSpeed, 1);
                            lock (_lock) _noteOnTimes.Clear();
                            continue;
                        }
                    }
                    // A full queue falls past this check to the 1 ms wait; only an unfinished
                    // batch of 512 yields and loops at once.
                    if (!queueFull && sent >= 512)
                    {
                        Thread.Yield();
                        continue;
                    }
                    }
                }
                // Paused or idle polls coarsely.
                token.WaitHandle.WaitOne(_paused || !_playing ? 10 : 1);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// False when output is suppressed or the mode is AudioFile or Silent; sends then report
    /// success without doing anything.
    /// </summary>
    private bool MidiOutputAllowed => !SuppressMidiOutput
        && _audioSettings.Mode is not MidiAudioMode.AudioFile and not MidiAudioMode.Silent;

    private bool QueueMessage(int status, int data1, int data2, uint? followingMessage = null,
        int trackIndex = -1, bool suppressedAttack = false)
    {
        // Packs status and 7-bit data into one word: status 0x90, note 60, velocity 100 becomes
        // 0x643C90. A false result means the caller should stop the batch and retry the same
        // event.
        if (!MidiOutputAllowed || _audioOutput is not { } output) return true;
        // A failed send is reported, and retried later, only when the output
        // retries on a full queue.
        return output.TrySend(unchecked((uint)(status | ((data1 & 0x7f) << 8) | ((data2 & 0x7f) << 16))),
            followingMessage, trackIndex, suppressedAttack) || !output.RetryMidiOnFullQueue;
    }

    private bool SendNoteOn(MidiEvent ev)
    {
        if (ev.Velocity <= 0 || !MidiOutputAllowed) return true;
        // Transpose is applied at send time, and a transposed note outside 0..127 is dropped while
        // still reporting success.
        int note = ev.Note + _effectiveTranspose;
        if (note < 0 || note > 127) return true;

        // Velocity is scaled by volume/127: velocity 100 at volume 64 becomes 50, and velocity 1
        // at volume 64 becomes 0, which takes the path below.
        int velocity = Math.Clamp((int)(ev.Velocity * (_effectiveVolume / 127.0)), 0, 127);
        if (velocity > 0)
        {
            // A zero-length note carries its note-off as the following message.
            uint? markSuppression = ev.DurationUs > 0 ? null
                : 0x80u | (uint)(ev.Channel & 0x0f) | ((uint)(note & 127) << 8);
            // A zero-length note carries its matching note-off (0x80 with the same channel and
            // transposed note) as the following message.
            return QueueMessage(0x90 | (ev.Channel & 0x0f), note, velocity, markSuppression, ev.TrackIndex);
        }
        // A note whose scaled velocity is 0 sends nothing unless AudioNoteThreshold is positive;
        // then a velocity-0 note-on is sent with the suppressedAttack flag set.
        if (_audioSettings.AudioNoteThreshold <= 0) return true;
        uint? keySuppression = ev.DurationUs > 0 ? null : 0x80u | (uint)(ev.Channel & 0x0f)
            | ((uint)(note & 127) << 8);
        return QueueMessage(0x90 | (ev.Channel & 0x0f), note, 0, keySuppression, ev.TrackIndex, true);
    }

    private bool SendNoteOff(MidiEvent ev)
    {
        // A NoteOff event whose status byte is 0x90 sends nothing and counts as sent; the loop
        // still removes its key from the active set.
        if (ev.Status == 0x90) return true;
        int note = ev.Note + _effectiveTranspose;
        return note is < 0 or > 127 || QueueMessage(0x80 | (ev.Channel & 0x0f), note, ev.Velocity, trackIndex: ev.TrackIndex);
    }

    /// <summary>
    /// Combines the event's message type nibble with its channel and sends both data bytes
    /// unchanged apart from 7-bit masking.
    /// </summary>
    private bool SendChannelMessage(MidiEvent ev) => QueueMessage(
        (ev.Status & 0xf0) | (ev.Channel & 0x0f), ev.Data1, ev.Data2);

    /// <summary>
    /// Resets each channel to fixed controller, program, bend and pressure values, sets the bend
    /// range to 2 semitones through RPN 0/0 and then deselects with RPN 127/127. When automation is
    /// on, it replays audible channel events before the position.
    /// </summary>
    private static void RestoreOutputState(ISynthesizerEngine synth, MidiEvent[] channels,
        bool[] audible, bool automation, long position, Func<bool> cancelled)
    {
        // Runs on the output queue; it must not touch the engine's channel
        // states or note counters.
        for (int channel = 0; channel < 16; channel++)
        {
            if (cancelled()) return;
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 121, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 7, 100));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 11, 127));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 10, 64));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 1, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 0, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 32, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xc0, 0, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xe0, 0, 64));
            synth.SendShortMessage(PackShortMessage(channel, 0xd0, 0, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 101, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 100, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 6, 2));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 38, 0));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 101, 127));
            synth.SendShortMessage(PackShortMessage(channel, 0xb0, 100, 127));
        }
        if (!automation) return;
        // Replays events strictly before the position; events at the position are sent by the loop
        // itself, and cancellation is checked every 512 events.
        for (int i = 0;i < channels.Length && channels[i].TimeUs < position;i++)
        {
            if ((i & 0x1ff) == 0 && cancelled()) return;
            var e = channels[i];
            if ((uint)e.TrackIndex < (uint)audible.Length && audible[e.TrackIndex])
                synth.SendShortMessage(PackShortMessage(e.Channel & 0x0f, e.Status & 0xf0, e.Data1, e.Data2));
        }
    }

    /// <summary>
    /// Channel 3, status 0xB0, data 7 and 100 pack to 0x6407B3: status and channel in the low byte,
    /// then the two 7-bit data bytes.
    /// </summary>
    internal static uint PackShortMessage(int channel, int status, int data1, int data2 = 0)
        => (uint)(status | channel | ((data1 & 127) << 8) | ((data2 & 127) << 16));

    private void SendMidiOutputMessage(int status, int data1, int data2)
    {
        if (_midiOutput == null) return;
        // Program change and channel pressure carry one data byte, so they use the one-byte
        // buffer; every other status uses two.
        var data = (status & 0xf0) is 0xc0 or 0xd0
            ? _oneByteMessage : _twoByteMessage;
        data[0] = (byte)(data1 & 0x7f);
        if (data.Length == 2) data[1] = (byte)(data2 & 0x7f);
        _midiOutput.SendEvent(_midiEventConverter.Convert((byte)status, data));
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
        if (_disposed) return;
        // Stop runs before the disposed flag is set, so its playback and output resets still
        // happen; afterwards Play throws.
        Stop();
        _disposed = true;
        _dominoImport?.Dispose();
        _dominoImport = null;
        _audioMidiTimeline = null;
        _audioMidiChannelEvents = [];
        _audioMidiTrackAudible = null;
        var cancellation = _audioCts;
        cancellation?.Cancel();
        // The cancellation source is disposed only after the loop task has finished with its
        // token.
        if (_audioTask is not null && cancellation is not null)
            _ = _audioTask.ContinueWith(_ => cancellation.Dispose(), TaskScheduler.Default);
        _audioOutput?.Dispose();
    }

    #endregion

    #region Queries

    /// <summary>
    /// Lists audible notes from the loop cursor up to the current or paused position plus the
    /// look-ahead; the returned list is a shared buffer that the next call clears.
    /// </summary>
    public IReadOnlyList<MidiEvent> GetUpcomingNotes(long aheadUs)
    {
        UpdateTrackAudible();
        long now = (_paused ? _pauseOffset : PositionUs) + aheadUs;
        lock (_lock)
        {
            _upcomingNoteBuffer.Clear();
            for (int i = _currentIndex; i < _timeline.Count && _timeline[i].TimeUs <= now; i++)
            {
                var evt = _timeline[i];
                if (evt.Type == MidiEventType.Note && _trackAudible[evt.TrackIndex])
                    _upcomingNoteBuffer.Add(evt);
            }
            return _upcomingNoteBuffer;
        }
    }

    public IReadOnlyList<MidiEvent> GetVisibleNotes(long fromUs, long toUs)
    {
        // This query overwrites the buffer the render cache returns, so the cache is invalidated
        // before anything else.
        _visibleNoteCacheValid = false;
        _renderQueryRevision++;
        UpdateTrackAudible();
        if (toUs < fromUs) (fromUs, toUs) = (toUs, fromUs);
        lock (_lock)
        {
            _visibleNoteBuffer.Clear();
            if (toUs == fromUs || _renderNoteTimelineIndexes.Length == 0)
                return _visibleNoteBuffer;
            // Notes at or after this rank start at or after toUs, so the tree walk stops before
            // them; the window is half-open, [fromUs, toUs).
            int startTimeEndIndex = LowerBoundRenderNoteStart(toUs);
            CollectVisibleNotes(0, _renderNoteTimelineIndexes.Length, startTimeEndIndex, fromUs);
            return _visibleNoteBuffer;
        }
    }

    /// <summary>
    /// Render query with a result cache. A positive threshold thins the result
    /// to at most that many notes.
    /// </summary>
    public IReadOnlyList<MidiEvent> GetVisibleNotesForRender(long fromUs, long toUs,
        bool keyDurations = false, int noteThreshold = 0)
    {
        if (LiveSource is not null)
        {
            _renderQueryRevision++;
            return LiveSource.GetRenderNotes(fromUs, toUs);
        }
        // Zero keeps every note.
        noteThreshold = Math.Max(0, noteThreshold);
        UpdateTrackAudible();
        if (toUs < fromUs) (fromUs, toUs) = (toUs, fromUs);
        // An empty window or an empty sequence clears the cache and returns an empty buffer.
        int noteCount = _renderNoteTimelineIndexes.Length;
        if (toUs == fromUs || noteCount == 0)
        {
            _visibleNoteCacheValid = false; _renderQueryRevision++;
            _visibleNoteBuffer.Clear();
            return _visibleNoteBuffer;
        }
        // Notes with start before toUs form a prefix of start order and notes ending at or before
        // fromUs a prefix of sorted ends, so together with the revision and flags these two counts
        // fully determine the visible set.
        int startCandidateCount = LowerBoundRenderNoteStart(toUs);
        // End times are saturated, so the sorted ends and the scan below agree
        // on notes whose end would overflow.
        int endTimeCandidateCount = UpperBoundTime(keyDurations ? _renderKeySortedEndUs : _renderNoteSortedEndUs, fromUs);
        // Colours matter only when thinning, so without a threshold the colour lookup is left out
        // of the cache key.
        var colours = noteThreshold == 0 ? null : Colours.CaptureLookup();
        if (_visibleNoteCacheValid
            && _visibleNoteCacheRevision == _renderNoteRevision
            && _visibleNoteCacheKeyDurations == keyDurations
            && _visibleNoteCacheThreshold == noteThreshold
            && ReferenceEquals(_visibleNoteCacheColours, colours)
            && _visibleNoteCacheStartRank == startCandidateCount
            && _visibleNoteCacheEndRank == endTimeCandidateCount)
            return _visibleNoteBuffer;
        _visibleNoteCacheValid = true;
        _visibleNoteCacheRevision = _renderNoteRevision;
        _visibleNoteCacheKeyDurations = keyDurations;
        _visibleNoteCacheThreshold = noteThreshold;
        _visibleNoteCacheColours = colours;
        _visibleNoteCacheStartRank = startCandidateCount;
        _visibleNoteCacheEndRank = endTimeCandidateCount;
        _renderQueryRevision++;
        _visibleNoteBuffer.Clear();
        long maxDurationUs = keyDurations ? _maxKeyDurationUs : _maxNoteDurationUs;
        // When the window is at least as long as the longest note, every visible note starts
        // within maxDuration before fromUs. With a 2 s longest note and a 10..15 s window, the
        // scan covers starts from 8 s up to 15 s.
        if (maxDurationUs >= 0 && maxDurationUs <= toUs - fromUs)
        {
            // The longest note bounds how early a visible note can start, so
            // only that start range needs a linear scan.
            long lowerBoundTimeUs = maxDurationUs > 0 && fromUs < long.MinValue + maxDurationUs
                ? long.MinValue : fromUs - maxDurationUs;
            // The lower bound saturates at long.MinValue instead of wrapping when fromUs minus the
            // longest duration would overflow.
            int candidateStart = LowerBoundRenderNoteStart(lowerBoundTimeUs);
            int candidateEndExclusive = startCandidateCount;
            var timeline = CollectionsMarshal.AsSpan(_timeline);
            var noteTimelineIndexes = _renderNoteTimelineIndexes;
            var audible = _trackAudible;
            for (int i = candidateStart; i < candidateEndExclusive; i++)
            {
                // Reads local copies of the arrays, so index bounds are checked here instead of by
                // holding _lock.
                if ((uint)i >= (uint)noteTimelineIndexes.Length) break;
                int timelineIndex = noteTimelineIndexes[i];
                if ((uint)timelineIndex >= (uint)timeline.Length) continue;
                ref var midiEvent = ref timeline[timelineIndex];
                long durationUs = keyDurations ? midiEvent.KeyDurationUs : midiEvent.DurationUs;
                long eventEndUs = durationUs <= 0 ? midiEvent.TimeUs
                    : long.MaxValue - midiEvent.TimeUs < durationUs
                    ? long.MaxValue : midiEvent.TimeUs + durationUs;
                // Notes that end at or before fromUs, on tracks outside the audibility array, or
                // on muted tracks are left out.
                if (eventEndUs <= fromUs || (uint)midiEvent.TrackIndex >= (uint)audible.Length
                    || !audible[midiEvent.TrackIndex]) continue;
                _visibleNoteBuffer.Add(RenderInterval(midiEvent, durationUs));
            }
            return ReduceVisibleNotes(noteThreshold);
        }
        // Windows shorter than the longest note use the interval tree, which prunes subtrees whose
        // latest end is at or before fromUs.
        lock (_lock)
        {
            _visibleNoteBuffer.Clear();
            if (_renderNoteTimelineIndexes.Length == 0)
                return _visibleNoteBuffer;
            int startTimeEndIndex = LowerBoundRenderNoteStart(toUs);
            CollectVisibleNotes(0, _renderNoteTimelineIndexes.Length, startTimeEndIndex, fromUs, keyDurations);
            return ReduceVisibleNotes(noteThreshold);
        }
    }

    private IReadOnlyList<MidiEvent> ReduceVisibleNotes(int threshold)
    {
        // Picks evenly spaced indexes: with 10 candidates and a budget of 4 it keeps indexes 0, 3,
        // 6 and 9, and a budget of 1 keeps only the last.
        bool Select(int seen, int kept, int budget, int total)
            => budget > 0 && kept < budget &&
                seen == (budget == 1 ? total - 1
                    : (int)((long)kept * (total - 1) / (budget - 1)));
        int visibleNoteCount = _visibleNoteBuffer.Count;
        // Results at or under the threshold, or with no threshold, are returned whole.
        if (threshold <= 0 || visibleNoteCount <= threshold) return _visibleNoteBuffer;
        var lookup = _visibleNoteCacheColours;
        // Coloured notes are sampled separately: with 10 notes, 2 coloured and a threshold of 4,
        // both coloured notes are kept plus uncoloured indexes 0 and 7.
        if (lookup is not null && lookup.HasColours)
        {
            // Coloured notes get up to threshold slots; uncoloured notes share
            // the rest. Sampling compacts the buffer in place.
            int coloured = 0;
            foreach (var note in _visibleNoteBuffer)
                if (lookup.TryGetColour(note, out _)) coloured++;
            int colouredBudget = Math.Min(threshold, coloured),
                uncolouredBudget = threshold - colouredBudget;
            int colouredSeen = 0, uncolouredSeen = 0, colouredKept = 0, uncolouredKept = 0, write = 0;
            for (int read = 0; read < visibleNoteCount; read++)
            {
                var note = _visibleNoteBuffer[read];
                bool hasColour = lookup.TryGetColour(note, out _);
                if (hasColour
                    ? Select(colouredSeen++, colouredKept, colouredBudget, coloured)
                    : Select(uncolouredSeen++, uncolouredKept, uncolouredBudget, visibleNoteCount - coloured))
                {
                    if (hasColour) colouredKept++; else uncolouredKept++;
                    _visibleNoteBuffer[write++] = note;
                }
            }
            _visibleNoteBuffer.RemoveRange(write, visibleNoteCount - write);
            return _visibleNoteBuffer;
        }
        // The read index is never below the write index, so each kept note is copied forward
        // before its old slot is overwritten.
        for (int output = 0; output < threshold; output++)
        {
            int input = threshold == 1
                ? visibleNoteCount - 1
                : (int)((long)output * (visibleNoteCount - 1) / (threshold - 1));
            _visibleNoteBuffer[output] = _visibleNoteBuffer[input];
        }
        _visibleNoteBuffer.RemoveRange(threshold, visibleNoteCount - threshold);
        return _visibleNoteBuffer;
    }
    /// <summary>
    /// Active means started at or before the time and not yet ended. For notes [0, 500,000) and
    /// [200,000, 900,000) at 500,000, starts give 2 and ends give 1, so 1 note is active.
    /// </summary>
    public int GetActiveNoteCountAt(long positionUs)
    {
        if (LiveSource is not null) return LiveSource.Statistics.Active;
        UpdateTrackAudible();
        long at = Math.Max(0, positionUs);
        // Negative times are counted as 0, matching GetNpsAt.
        var index = GetNoteStatisticsIndex();
        // Starts stay on the shared index when every track is audible.
        return (index.Starts is null ? index.Source.UpperBoundStart(at) : UpperBoundTime(index.Starts, at))
            - UpperBoundTime(index.Ends, at);
    }
    private NoteStatisticsIndex GetNoteStatisticsIndex()
    {
        var source = Volatile.Read(ref _noteTimingSource);
        var audible = _trackAudible;
        var published = Volatile.Read(ref _noteStatistics);
        // The index is reused while both the timing source and the audibility array are the same
        // references; the locked re-check keeps concurrent callers from building it twice.
        if (published is not null && ReferenceEquals(published.Source, source)
            && ReferenceEquals(published.Audible, audible))
            return published;
        lock (_noteStatisticsLock)
        {
            published = _noteStatistics;
            if (published is not null && ReferenceEquals(published.Source, source)
                && ReferenceEquals(published.Audible, audible)) return published;
            // Avoid the separate start array for the common all-track case.
            bool allAudible = true;
            for (int track = 0; track < source.TrackCount; track++)
                if ((uint)track >= (uint)audible.Length || !audible[track]) { allAudible = false; break; }
            // When every track with notes is audible, the shared sorted ends are reused and no
            // start array is built.
            if (allAudible)
                published = new(source, audible, null, source.Ends);
            else
            {
                // Two passes: the first counts audible notes so the arrays are sized exactly, the
                // second fills starts (already in order) and ends, which are then sorted.
                var timeline = CollectionsMarshal.AsSpan(source.Timeline);
                int count = 0;
                foreach (int timelineIndex in source.NoteIndexes)
                    if ((uint)timelineIndex < (uint)timeline.Length
                        && (uint)timeline[timelineIndex].TrackIndex < (uint)audible.Length
                        && audible[timeline[timelineIndex].TrackIndex]) count++;
                var starts = new long[count]; var ends = new long[count]; int j = 0;
                foreach (int timelineIndex in source.NoteIndexes)
                    if ((uint)timelineIndex < (uint)timeline.Length)
                    {
                        ref var note = ref timeline[timelineIndex];
                        if ((uint)note.TrackIndex < (uint)audible.Length && audible[note.TrackIndex])
                        { starts[j] = note.TimeUs; ends[j++] = NoteEndUs(note); }
                    }
                Array.Sort(ends);
                published = new(source, audible, starts, ends);
            }
            Volatile.Write(ref _noteStatistics, published);
            return published;
        }
    }
    /// <summary>
    /// Returns how many entries are at or below the time in an ascending array.
    /// </summary>
    private static int UpperBoundTime(long[] times, long timeUs)
    {
        int low = 0, high = times.Length;
        while (low < high)
        {
            int mid = low + ((high - low) >> 1);
            if (times[mid] <= timeUs) low = mid + 1; else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Treats the start-ordered notes as an implicit balanced tree whose node is the middle index
    /// of each range, storing in that slot the largest end in its range. Ends 10, 50, 20, 15, 30
    /// become 10, 50, 50, 15, 30.
    /// </summary>
    private long BuildRenderNoteSubtree(int start, int end, long[]? endTimes = null,
        CancellationToken cancellationToken = default)
    {
        if (start >= end) return long.MinValue;

        int mid = start + ((end - start) >> 1);
        endTimes ??= _renderNoteSubtreeMaxEndUs;
        long maxEndUs = endTimes[mid];
        if ((mid & 0x3fff) == 0) cancellationToken.ThrowIfCancellationRequested();
        maxEndUs = Math.Max(maxEndUs, BuildRenderNoteSubtree(start, mid, endTimes, cancellationToken));
        maxEndUs = Math.Max(maxEndUs, BuildRenderNoteSubtree(mid + 1, end, endTimes, cancellationToken));
        endTimes[mid] = maxEndUs;
        return maxEndUs;
    }

    /// <summary>
    /// Number of notes starting strictly before the time.
    /// </summary>
    private int LowerBoundRenderNoteStart(long timeUs)
    {
        int low = 0, high = _renderNoteTimelineIndexes.Length;
        while (low < high)
        {
            int mid = low + ((high - low) >> 1);
            if (_timeline[_renderNoteTimelineIndexes[mid]].TimeUs < timeUs) low = mid + 1; else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Number of notes starting at or before the time.
    /// </summary>
    private int UpperBoundRenderNoteStart(long timeUs)
    {
        int low = 0, high = _renderNoteTimelineIndexes.Length;
        while (low < high)
        {
            int mid = low + ((high - low) >> 1);
            if (_timeline[_renderNoteTimelineIndexes[mid]].TimeUs <= timeUs) low = mid + 1; else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Walks the implicit tree in order, so results stay in start order. A subtree is skipped when
    /// its largest end is at or before fromUs, and the right side only when the middle note starts
    /// before toUs, since everything right of it starts no earlier.
    /// </summary>
    private void CollectVisibleNotes(int subtreeStart, int subtreeEnd, int startTimeEndIndex,
        long fromUs, bool keyDurations = false)
    {
        if (subtreeStart >= subtreeEnd || subtreeStart >= startTimeEndIndex) return;
        int mid = subtreeStart + ((subtreeEnd - subtreeStart) >> 1);
        if ((keyDurations ? _renderKeySubtreeMaxEndUs : _renderNoteSubtreeMaxEndUs)[mid] <= fromUs) return;
        CollectVisibleNotes(subtreeStart, mid, startTimeEndIndex, fromUs, keyDurations);
        if (mid < startTimeEndIndex)
        {
            var timeline = CollectionsMarshal.AsSpan(_timeline);
            ref var midiEvent = ref timeline[_renderNoteTimelineIndexes[mid]];
            long durationUs = keyDurations ? midiEvent.KeyDurationUs : midiEvent.DurationUs;
            long eventEndUs = durationUs <= 0 ? midiEvent.TimeUs
                : long.MaxValue - midiEvent.TimeUs < durationUs
                ? long.MaxValue : midiEvent.TimeUs + durationUs;
            // Muted tracks are filtered here, after the tree prune, because the tree covers every
            // track.
            if (eventEndUs > fromUs && _trackAudible[midiEvent.TrackIndex])
                _visibleNoteBuffer.Add(RenderInterval(midiEvent, durationUs));
            CollectVisibleNotes(mid + 1, subtreeEnd, startTimeEndIndex, fromUs, keyDurations);
        }
    }

    /// <summary>
    /// Returns a copy whose note and key durations both equal the chosen duration, so renderers
    /// read one length whichever mode was queried.
    /// </summary>
    private static MidiEvent RenderInterval(MidiEvent note, long durationUs)
    {
        if (note.DurationUs != durationUs)
        {
            note.DurationUs = durationUs;
            note.KeyDurationUs = durationUs;
        }
        return note;
    }

    /// <summary>
    /// Zero or negative durations end at the start; an end past long.MaxValue saturates to
    /// long.MaxValue.
    /// </summary>
    private static long NoteEndUs(MidiEvent note)
    {
        if (note.DurationUs <= 0)
            return note.TimeUs;
        return long.MaxValue - note.TimeUs >= note.DurationUs
            ? note.TimeUs + note.DurationUs : long.MaxValue;
    }

    public string[] GetTrackVisibility()
    {
        var trackVisibility = new string[Info.TrackCount];
        for (int i = 0; i < Info.TrackCount; i++)
        {
            // Any solo marks non-solo tracks with a dot regardless of mutes; without solos, muted
            // tracks show M and the rest a play sign.
            if (Settings.SoloTracks.Count > 0)
                trackVisibility[i] = Settings.SoloTracks.Contains(i) ? "S" : ".";
            else if (Settings.MutedTracks.Contains(i))
                trackVisibility[i] = "M";
            else
                trackVisibility[i] = "▶";
        }
        return trackVisibility;
    }

    #endregion

    #region Private Types

    private readonly record struct TempoPoint(long TimeUs, double Bpm);

    /// <summary>
    /// UpperBoundStart counts notes starting at or before a time by binary search through the note
    /// indexes into the timeline.
    /// </summary>
    private sealed record NoteTimingSource(int[] NoteIndexes, List<MidiEvent> Timeline,
        long[] Ends, int TrackCount)
    {
        internal int UpperBoundStart(long timeUs)
        {
            int low = 0, high = NoteIndexes.Length;
            while (low < high)
            {
                int mid = low + ((high - low) >> 1);
                if (Timeline[NoteIndexes[mid]].TimeUs <= timeUs) low = mid + 1; else high = mid;
            }
            return low;
        }
    }
    /// <summary>
    /// Starts is null when every track is audible; callers then count starts through Source
    /// instead.
    /// </summary>
    private sealed record NoteStatisticsIndex(NoteTimingSource Source,
        bool[] Audible, long[]? Starts, long[] Ends);

    /// <summary>
    /// Adapts the engine's KDMAPI stream or DryWetMidi output device to the synthesizer interface
    /// MidiAudioOutput drives.
    /// </summary>
    private sealed class LegacySynthesizer : ISynthesizerEngine, IDisposable
    {
        private readonly MidiEngine _owner;
        private bool _kdmapi;

        public LegacySynthesizer(MidiEngine owner) => _owner = owner;

        public string Name => _kdmapi ? "KDMAPI / OmniMIDI" : "System MIDI";

        public void Initialize(MidiAudioSettings settings)
        {
            // KDMAPI is used in Kdmapi mode, and in MidiFile mode when the settings ask for it;
            // every other mode opens a system MIDI device.
            _kdmapi = settings.Mode == MidiAudioMode.Kdmapi
                || settings.Mode == MidiAudioMode.MidiFile && settings.MidiFileUseKdmapi;
            if (_kdmapi)
            {
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("KDMAPI / OmniMIDI is Windows only.");
                _owner.InitKDMAPI();
                if (!_owner._kdmapiReady)
                    throw new InvalidOperationException("KDMAPI / OmniMIDI could not initialize. Select Silent in Audio Settings.");
                _owner.ApplyKDMAPISettings();
                return;
            }
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("The current DryWetMidi System MIDI backend supports Windows only.");
            if (!settings.MidiOutputIndex.HasValue)
                throw new InvalidOperationException("Select a System MIDI output device.");
            // Live sources need a named output, and after opening, the device name must still
            // match, so a changed device list is reported instead of sending to another device.
            if (_owner.LiveSource is not null && string.IsNullOrWhiteSpace(settings.MidiOutputName))
                throw new InvalidOperationException("Refresh MIDI devices in Audio Settings and select the intended output for MPP Live.");
            _owner.InitMidiOutput();
            if (_owner._midiOutput == null)
                throw new InvalidOperationException("The selected MIDI output device could not be opened.");
            if (_owner.LiveSource is not null
                && !string.Equals(settings.MidiOutputName, _owner._midiOutput.Name, StringComparison.Ordinal))
                throw new InvalidOperationException("The selected MIDI output device has changed. Refresh MIDI devices and select it again.");
        }

        public void SendShortMessage(uint message)
        {
            if (_kdmapi)
            {
                KDMAPI.SendDirectDataNoBuf(message);
                return;
            }
            // Unpacks the low byte as status and the next two bytes as 7-bit data for the
            // DryWetMidi path.
            _owner.SendMidiOutputMessage((int)(message & 0xff), (int)(message >> 8) & 0x7f, (int)(message >> 16) & 0x7f);
        }

        public void Panic()
        {
            for (int channel = 0; channel < 16; channel++)
            {
                // For each channel: sustain off (CC 64 with value 0), then all sound off and all
                // notes off.
                SendShortMessage(PackShortMessage(channel, 0xb0, 64));
                SendShortMessage(PackShortMessage(channel, 0xb0, 120));
                SendShortMessage(PackShortMessage(channel, 0xb0, 123));
            }
        }

        public void SetVolume(double volume) { }

        /// <summary>
        /// Releases whichever backend Initialize chose: a reset of the shared KDMAPI stream, or
        /// closing the system MIDI device.
        /// </summary>
        public void Dispose()
        {
            if (_kdmapi)
            {
                _owner.TerminateKDMAPI();
                return;
            }
            _owner.TerminateMidiOutput();
        }
    }

    #endregion
}
