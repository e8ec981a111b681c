using System.Collections.ObjectModel;

namespace TORLARIA.Core.MidiX.Engine;

/// <summary>Shared constants and decoding for MidiScrolls `0x0A` colour events.</summary>
public static class MidiColourEventFormat
{
    /// <summary>MIDI meta event type reserved for MidiScrolls note colours.</summary>
    public const byte MetaType = 10;

    /// <summary>Exact payload length: colour version, selector, channel, flags, and RGBA.</summary>
    public const int PayloadLength = 8;

    /// <summary>Target channel sentinel meaning every track/channel lane.</summary>
    public const int AllChannels = 127;

    /// <summary>Validate and decode the payload after the `FF 0A` prefix and VLQ length.</summary>
    public static bool TryDecodePayload(ReadOnlySpan<byte> payload, out int channel, out MidiColour colour)
    {
        channel = 0;
        colour = default;
        // Rejects any payload that is not exactly 8 bytes, has an unexpected leading byte or flags
        // byte, or names a channel outside 0 to 15 other than 127.
        if (payload.Length != PayloadLength || payload[0] != 0x00 || payload[1] != 0x0F ||
            payload[3] != 0x00 || ((payload[2] > 15) && payload[2] != AllChannels))
        {
            return false;
        }

        channel = payload[2];
        colour = new MidiColour(payload[4], payload[5], payload[6], payload[7]);
        return true;
    }

    /// <summary>
    /// Packs the channel into the low 5 bits and the track above it, so channels 0 to 16 fit
    /// without overlapping the track. For example, track 3 with the all-channels lane 16 gives (3
    /// &lt;&lt; 5) | 16 = 112.
    /// </summary>
    internal static long ChannelKey(int track, int channel) => ((long)track << 5) | (uint)channel;
}

/// <summary>
/// Immutable deterministic colour lookup including exact per-lane edits and reset.
/// Lane state is last-writer-wins by stable parse sequence; edits win at every time.
/// </summary>
public sealed class MidiColourLookup
{
    private readonly Dictionary<long, MidiColourEvent[]> _lanes;
    private readonly Dictionary<long, MidiColour?> _edits;

    internal MidiColourLookup(Dictionary<long, MidiColourEvent[]> lanes,
        Dictionary<long, MidiColour?> edits, bool sourceHasTranslucentColours)
    {
        _lanes = lanes;
        _edits = edits;
        HasTranslucentColours = sourceHasTranslucentColours;
        foreach (MidiColour? edit in edits.Values)
        {
            // Only a present colour with alpha below 255 sets the flag. Removals never do.
            if (edit is { A: < 255 }) { HasTranslucentColours = true; break; }
        }
    }

    /// <summary>True when any source or render-session colour is present.</summary>
    public bool HasColours => _lanes.Count != 0 || _edits.Count != 0;

    /// <summary>True when the source or an explicit replacement includes any alpha less than 255.</summary>
    public bool HasTranslucentColours { get; }

    /// <summary>True when any explicit per-channel edit or removal is present.</summary>
    public bool HasEdits => _edits.Count != 0;

    /// <summary>Find the effective colour for a decoded note's complete identity.</summary>
    public bool TryGetColour(in MidiTimedEvent note, out MidiColour colour) =>
        TryGetColour(note.TrackIndex, note.Channel, note.TimeUs, note.Sequence, out colour);

    /// <summary>Find the last colour at or before the supplied track, channel, and note timestamp.</summary>
    public bool TryGetColour(int track, int channel, long timeUs, int sequence, out MidiColour colour)
    {
        colour = default;
        // Lookups accept only real channels 0 to 15. The all-channels lane is reached internally
        // through channel 16.
        if (track < 0 || (uint)channel >= 16 || (_lanes.Count == 0 && _edits.Count == 0)) return false;
        long exactKey = MidiColourEventFormat.ChannelKey(track, channel);
        // Edits win before any source lookup and ignore time. A null edit hides every source
        // colour on that lane, including all-channels events.
        if (_edits.TryGetValue(exactKey, out MidiColour? edit))
        {
            if (edit is not { } replacement) return false;
            colour = replacement; return true;
        }
        bool hasExact = TryGetLast(exactKey, timeUs, sequence, out MidiColourEvent exact);
        bool hasAll = TryGetLast(MidiColourEventFormat.ChannelKey(track, 16), timeUs, sequence, out MidiColourEvent all);
        if (!hasExact && !hasAll) return false;
        // On a tie in time and sequence the all-channels event wins. The exact-channel event wins
        // only when it is strictly later.
        colour = hasAll && (!hasExact || !IsLater(in exact, in all)) ? all.Colour : exact.Colour;
        return true;
    }

    private bool TryGetLast(long key, long timeUs, int sequence, out MidiColourEvent colourEvent)
    {
        colourEvent = default;
        if (!_lanes.TryGetValue(key, out MidiColourEvent[]? lane)) return false;
        int low = 0, high = lane.Length;
        while (low < high)
        {
            int mid = (low + high) >> 1;
            ref readonly MidiColourEvent candidate = ref lane[mid];
            // Upper-bound search: low ends at the first event after (timeUs, sequence), so low - 1
            // is the last event at or before it. This relies on each lane being sorted by time and
            // then sequence, as Load does.
            if (candidate.TimeUs < timeUs || (candidate.TimeUs == timeUs && candidate.Sequence <= sequence)) low = mid + 1;
            else high = mid;
        }
        // No event in this lane lies at or before the query.
        if (low == 0) return false;
        colourEvent = lane[low - 1];
        return true;
    }

    private static bool IsLater(in MidiColourEvent a, in MidiColourEvent b) =>
        a.TimeUs > b.TimeUs || (a.TimeUs == b.TimeUs && a.Sequence > b.Sequence);

    internal MidiColourEdit[] GetEdits()
    {
        var result = new MidiColourEdit[_edits.Count];
        var i = 0;
        foreach (KeyValuePair<long, MidiColour?> edit in _edits)
            result[i++] = new MidiColourEdit((int)(edit.Key >> 5), (int)(edit.Key & 31), edit.Value);
        Array.Sort(result, (a, b) => { int d = a.TrackIndex.CompareTo(b.TrackIndex); return d == 0 ? a.Channel.CompareTo(b.Channel) : d; });
        return result;
    }
}

/// <summary>
/// Source colours plus an atomically-published immutable render lookup. Normal and even-power
/// generation lifetimes may retain captured lookups independently while edits are serialised.
/// </summary>
public sealed class MidiColourEvents
{
    private int _trackCount;
    private bool _sourceHasTranslucentColours;
    private readonly object _editLock = new();
    private Dictionary<long, MidiColourEvent[]> _lanes = new();

    /// <summary>
    /// An empty lookup lets readers query before Load and get no colour instead of a null
    /// reference.
    /// </summary>
    private MidiColourLookup _lookup = new(new(), new(), false);

    /// <summary>Raw colour events in source order; populated by Load or the convenience constructor.</summary>
    public IReadOnlyList<MidiColourEvent> Events { get; private set; } = Array.Empty<MidiColourEvent>();

    /// <summary>Create an empty collection to populate through Load.</summary>
    public MidiColourEvents() { }

    /// <summary>Create and load a collection for the supplied track count.</summary>
    public MidiColourEvents(int trackCount, IEnumerable<MidiColourEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        Load([.. events], trackCount);
    }

    /// <summary>True when the current render session has any exact per-channel edit.</summary>
    public bool HasEdits => CaptureLookup().HasEdits;

    /// <summary>Capture the current generation-immutable colour lookup.</summary>
    public MidiColourLookup CaptureLookup() => Volatile.Read(ref _lookup);

    /// <summary>Find the colour the decoded note actually received after edits/reset.</summary>
    public bool TryGetColour(in MidiTimedEvent note, out MidiColour colour) =>
        CaptureLookup().TryGetColour(in note, out colour);

    /// <summary>Compatibility lookup matching the renderer's legacy last-writer-wins metadata tie rule.</summary>
    public MidiColour? GetColour(int track, int channel, long timeUs)
    {
        // Passing int.MaxValue as the sequence counts every event at exactly timeUs, so the last
        // one parsed at that time wins.
        bool found = CaptureLookup().TryGetColour(track, channel, timeUs, int.MaxValue, out MidiColour colour);
        return found ? colour : null;
    }

    /// <summary>Current exact per-channel edit overlay, sorted by track then channel.</summary>
    public MidiColourEdit[] GetEdits() => CaptureLookup().GetEdits();

    internal void Load(MidiColourEvent[] events, int trackCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(trackCount);
        var scratch = new Dictionary<long, List<MidiColourEvent>>();
        var sourceHasTranslucentColours = false;
        foreach (MidiColourEvent colour in events)
        {
            sourceHasTranslucentColours |= colour.Colour.A < 255;
            // Channel 127 is stored as lane 16 so the key stays within 5 channel bits.
            int channel = colour.Channel == MidiColourEventFormat.AllChannels ? 16 : colour.Channel;
            long key = MidiColourEventFormat.ChannelKey(colour.TrackIndex, channel);
            if (!scratch.TryGetValue(key, out List<MidiColourEvent>? lane)) scratch[key] = lane = new();
            lane.Add(colour);
        }

        var lanes = new Dictionary<long, MidiColourEvent[]>(scratch.Count);
        foreach (KeyValuePair<long, List<MidiColourEvent>> lane in scratch)
        {
            MidiColourEvent[] data = lane.Value.ToArray();
            Array.Sort(data, (a, b) => { int d = a.TimeUs.CompareTo(b.TimeUs); return d == 0 ? a.Sequence.CompareTo(b.Sequence) : d; });
            lanes.Add(lane.Key, data);
        }
        // Taken so that a concurrent SetEdit cannot pair the old lanes with new edits, or publish
        // over this load.
        lock (_editLock)
        {
            _trackCount = trackCount;
            Events = new ReadOnlyCollection<MidiColourEvent>(events);
            _lanes = lanes;
            _sourceHasTranslucentColours = sourceHasTranslucentColours;
            // Loading publishes a lookup with no edits, so any earlier edits are dropped.
            Volatile.Write(ref _lookup, new MidiColourLookup(lanes, new(), sourceHasTranslucentColours));
        }
    }

    /// <summary>Set a colour for one target, or every channel on a track with channel 127.</summary>
    public void SetColour(int track, int channel, MidiColour colour) => SetEdit(track, channel, colour);

    /// <summary>Remove/reset out one target, or every channel on a track with channel 127.</summary>
    public void RemoveColour(int track, int channel) => SetEdit(track, channel, null);

    private void SetEdit(int track, int channel, MidiColour? colour)
    {
        lock (_editLock)
        {
            ValidateTarget(track, channel);
            var next = new Dictionary<long, MidiColour?>();
            // Builds a fresh dictionary instead of mutating the current one. Lookups already
            // captured by readers keep their own unchanged edits.
            foreach (MidiColourEdit edit in _lookup.GetEdits()) next.Add(MidiColourEventFormat.ChannelKey(edit.TrackIndex, edit.Channel), edit.Colour);
            AddEdit(next, track, channel, colour);
            Volatile.Write(ref _lookup, new MidiColourLookup(_lanes, next, _sourceHasTranslucentColours));
        }
    }

    /// <summary>Reset all user colour edits and restore source colours.</summary>
    public void ResetEdits()
    {
        lock (_editLock) Volatile.Write(ref _lookup, new MidiColourLookup(_lanes, new(), _sourceHasTranslucentColours));
    }

    /// <summary>Atomically validate and replace the complete edit overlay.</summary>
    public void ReplaceEdits(IEnumerable<MidiColourEdit> replacements)
    {
        ArgumentNullException.ThrowIfNull(replacements);
        lock (_editLock)
        {
            var next = new Dictionary<long, MidiColour?>();
            foreach (MidiColourEdit edit in replacements)
            {
                ValidateTarget(edit.TrackIndex, edit.Channel);
                AddEdit(next, edit.TrackIndex, edit.Channel, edit.Colour);
            }
            // Written only after every replacement has validated. If one throws, the previous
            // overlay stays published unchanged.
            Volatile.Write(ref _lookup, new MidiColourLookup(_lanes, next, _sourceHasTranslucentColours));
        }
    }

    private void ValidateTarget(int track, int channel)
    {
        // Unsigned comparison rejects negative tracks in the same test as >= count.
        if ((uint)track >= (uint)_trackCount)
            throw new ArgumentOutOfRangeException(nameof(track));
        if (!(channel is >= 0 and <= 15 or MidiColourEventFormat.AllChannels))
            throw new ArgumentOutOfRangeException(nameof(channel));
    }

    private static void AddEdit(Dictionary<long, MidiColour?> edits, int track, int channel, MidiColour? colour)
    {
        if (channel == MidiColourEventFormat.AllChannels)
            for (int lane = 0; lane < 16; lane++) edits[MidiColourEventFormat.ChannelKey(track, lane)] = colour;
        else edits[MidiColourEventFormat.ChannelKey(track, channel)] = colour;
    }
}
