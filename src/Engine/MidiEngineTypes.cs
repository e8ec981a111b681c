/*
 * Shared engine types: the order of events that fall on the same time, channel state at its reset
 * values, file statistics, playback settings, small timeline records, and step curves for
 * controllers and pitch bend. The controller curve and both pitch-bend lookups find their step
 * through the same binary search in StepIndex, which reads each curve's parallel time and value
 * arrays.
 */
namespace TORLARIA.Core.MidiX.Engine;

/// <summary>Order of events that share a time: releases, then channel state, then attacks.</summary>
public static class MidiEventPriority
{
    /// <summary>
    /// Lower numbers mean earlier: NoteOff 0, channel voice messages 1, NoteOn 2, and anything else
    /// (SysEx, Meta, Other) 3. For example, a program change and a NoteOn at the same time are
    /// ordered so the program change comes first.
    /// </summary>
    public static int For(MidiEventType type) => type switch
    {
        MidiEventType.NoteOff => 0,
        MidiEventType.NoteOn => 2,
        MidiEventType.ControlChange or MidiEventType.ProgramChange or MidiEventType.PitchBend
            or MidiEventType.ChannelPressure or MidiEventType.PolyPressure => 1,
        _ => 3
    };
}

public static class MidiControl
{
    /// <summary>All sound off (120) and all notes off (123) end sounding notes.</summary>
    public static bool TerminatesNotes(int controller) => controller is 120 or 123;
}

public sealed class MidiMetadata
{
    public string Title { get; set; } = string.Empty;
}

public sealed class MidiFileInfo
{
    public string SourceFormat { get; set; } = "Standard MIDI File";
    public int[] OutputPorts { get; set; } = [];
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public long DurationUs { get; set; }
    public long TotalTicks { get; set; }
    public int TrackCount { get; set; }
    public int NoteCount { get; set; }
    public int ControlChangeCount { get; set; }
    public int ProgramChangeCount { get; set; }
    public int PitchBendCount { get; set; }
    public int ChannelPressureCount { get; set; }
    public int PolyPressureCount { get; set; }
    public int SysExCount { get; set; }
    public int TimeSignatureCount { get; set; }
    public int KeySignatureCount { get; set; }
    public int LyricCount { get; set; }
    public int MarkerCount { get; set; }
    public int TempoBpm { get; set; } = 120;
    public int TicksPerQuarterNote { get; set; } = 480;
    /// <summary>
    /// Starts above every 7-bit note number, so any real note is lower.
    /// </summary>
    public int MinNote { get; set; } = 255;
    public int MaxNote { get; set; }
    public int MaxModulation { get; set; }
    public int SmpteFramesPerSecond { get; set; }
    public int Format { get; set; }
    public bool IsSmpteTiming { get; set; }
    public MidiMetadata Metadata { get; set; } = new();
    public int[] UsedControllers { get; set; } = [];
    public int[] UsedChannels { get; set; } = [];
}

public sealed class MidiPlaybackSettings
{
    public double Speed { get; set; } = 1.0;
    public int Volume { get; set; } = 100;
    public int TransposeSemitones { get; set; }
    public bool Loop { get; set; }
    public bool ShowKeyboard { get; set; } = true;
    public HashSet<int> MutedTracks { get; } = [];
    public HashSet<int> SoloTracks { get; } = [];
}

/// <summary>Controller and pitch state of one channel, at General MIDI's reset values.</summary>
public struct MidiChannelState
{
    /// <summary>
    /// Only this constructor sets the reset values. A default-initialised struct leaves
    /// PitchBendValue at 0, which PitchBendSemitones reads as full downward deflection, not centre.
    /// </summary>
    public MidiChannelState(int channel)
    {
        Channel = channel;
        ChannelVolume = 100;
        Expression = 127;
        Pan = 64;
        PitchBendRange = 2;
        PitchBendValue = 8192;
        // 127 for both bytes is MIDI's null RPN selection.
        RpnMsb = RpnLsb = 127;
    }

    public int Channel;
    public int Program;
    public int BankMsb;
    public int BankLsb;
    public int Modulation;
    public int ChannelVolume;
    public int Pan;
    public int Expression;
    public int Sustain;
    public int RpnMsb;
    public int RpnLsb;
    public int PitchBendRange;
    public int PitchBendCents;
    public int PitchBendValue;
    public int ChannelPressure;

    /// <summary>The bend in semitones: full deflection times the RPN 0 range (semitones plus cents).</summary>
    public readonly double PitchBendSemitones => (PitchBendValue - 8192) / 8192.0 * (PitchBendRange + PitchBendCents / 100.0);
}

public readonly record struct MidiTimeSignature(int Numerator, int Denominator, int ClocksPerClick, int Notated32ndPerQuarterNote, long TimeUs);

public readonly record struct MidiKeySignature(int Key, bool IsMinor, long TimeUs);

public readonly record struct MidiLyric(long TimeUs, int TrackIndex, string Text);

public readonly record struct MidiMarker(long TimeUs, int TrackIndex, string Text);

public readonly record struct MidiLoadProgress(string Phase, int Percent, int TracksCompleted, int TrackCount,
    long Notes, long Events, long ElapsedMilliseconds);

/// <summary>The value steps of one controller on one channel, in time order.</summary>
public sealed class MidiControllerCurve(int channel, int controller, int trackIndex)
{
    public int Channel { get; } = channel;
    public int Controller { get; } = controller;
    public int TrackIndex { get; } = trackIndex;
    /// <summary>
    /// Times and Values are parallel arrays, and Times must be in ascending order for the binary
    /// search in StepIndex.
    /// </summary>
    public long[] Times { get; init; } = [];
    public int[] Values { get; init; } = [];

    /// <summary>The last value at or before the position; before the first point, the first value.</summary>
    public int ValueAt(long positionUs) => Values.Length == 0 ? 0 : Values[StepIndex(Times, positionUs)];

    /// <summary>
    /// Returns the last index whose time is at or before the position. With times [0, 100, 100,
    /// 200]: a position of 100 moves forward to index 2, so the latest of equal times wins. A
    /// position of 150 is not found, the insertion point is 3, and 3 - 1 gives 2.
    /// </summary>
    internal static int StepIndex(long[] times, long positionUs)
    {
        int index = Array.BinarySearch(times, positionUs);
        // A miss gives the complement of the insertion point, and one less is the step before it.
        // A position before the first time gives -1 here.
        if (index < 0) index = ~index - 1;
        else while (index + 1 < times.Length && times[index + 1] == positionUs) index++;
        // Clamps -1 to 0. An empty array also ends at 0, so callers check for zero length first.
        return Math.Max(0, index);
    }
}

/// <summary>The pitch-bend steps of one channel: raw 14-bit values, ±1 deflection and effective semitones.</summary>
public sealed class MidiPitchBendCurve(int channel, int trackIndex)
{
    public int Channel { get; } = channel;
    public int TrackIndex { get; } = trackIndex;
    /// <summary>
    /// Times indexes both RawValues and NormalizedValues.
    /// </summary>
    public long[] Times { get; init; } = [];
    public int[] RawValues { get; init; } = [];
    public float[] NormalizedValues { get; init; } = [];
    /// <summary>
    /// SemitoneValues has its own timeline, so its steps need not line up with Times.
    /// </summary>
    public long[] SemitoneTimes { get; init; } = [];
    public float[] SemitoneValues { get; init; } = [];

    /// <summary>
    /// Unlike ValueAt, returns 0 rather than the first value before the first point.
    /// </summary>
    public double DeflectionAt(long positionUs) => At(Times, NormalizedValues, positionUs);

    public double SemitonesAt(long positionUs) => At(SemitoneTimes, SemitoneValues, positionUs);

    // Before the first point the bend is still centred.
    private static double At(long[] times, float[] values, long positionUs) =>
        values.Length == 0 || positionUs < times[0] ? 0 : values[MidiControllerCurve.StepIndex(times, positionUs)];
}
