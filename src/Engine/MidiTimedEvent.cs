using System.Runtime.InteropServices;

namespace TORLARIA.Core.MidiX;

/// <summary>Kind of a timeline event. Note is the NoteOn value under the name the engine uses.</summary>
public enum MidiEventType
{
    NoteOn = 0,
    Note = NoteOn,
    NoteOff = 1,
    ControlChange = 2,
    ProgramChange = 3,
    PitchBend = 4,
    ChannelPressure = 5,
    PolyPressure = 6,
    SysEx = 7,
    Meta = 8,
    Other = 9
}

/// <summary>
/// One event of the merged timeline. Notes carry their sounding length in DurationUs (extended by
/// sustain) and the key's own length in KeyDurationUs.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MidiTimedEvent
{
    public long TimeUs;
    public long DurationUs;
    public long KeyDurationUs;
    public int TrackIndex;
    public int Sequence;
    public int Channel;
    public int Note;
    public int Velocity;
    public int Data1;
    public int Data2;
    public MidiEventType Type;
    public int Status;

    public readonly bool IsNoteEvent => Type is MidiEventType.NoteOn or MidiEventType.NoteOff;

    public readonly bool IsChannelVoiceEvent => Type is MidiEventType.ControlChange or MidiEventType.ProgramChange
        or MidiEventType.PitchBend or MidiEventType.ChannelPressure or MidiEventType.PolyPressure;

    /// <summary>Data bytes that follow the status byte: one for program change and channel pressure.</summary>
    public readonly int ChannelDataLength => (Status & 0xf0) is 0xc0 or 0xd0
        || Type is MidiEventType.ProgramChange or MidiEventType.ChannelPressure ? 1 : 2;
}
