namespace TORLARIA.Core.MidiX.Engine;

/// <summary>RGBA colour carried by a MidiScrolls colour event.</summary>
public readonly record struct MidiColour(byte R, byte G, byte B, byte A);

/// <summary>A decoded MidiScrolls `0x0A` colour event.</summary>
/// <param name="TrackIndex">Track that contained the colour event.</param>
/// <param name="Channel">Target channel from 0 to 15, or 127 for all channels.</param>
/// <param name="Tick">Absolute MIDI tick of the event.</param>
/// <param name="TimeUs">Absolute microsecond time after tempo conversion.</param>
/// <param name="Sequence">Stable parse-order value for ties at the same time.</param>
/// <param name="Colour">Decoded RGBA colour.</param>
public readonly record struct MidiColourEvent(
    int TrackIndex, int Channel, long Tick, long TimeUs, int Sequence, MidiColour Colour);

/// <summary>An exact colour replacement for one track/channel, or a removal when Colour is null.</summary>
/// <param name="TrackIndex">Zero-based target track.</param>
/// <param name="Channel">Zero-based target channel, or 127 for all channels.</param>
/// <param name="Colour">New colour to apply, or null to remove an existing colour.</param>
public readonly record struct MidiColourEdit(int TrackIndex, int Channel, MidiColour? Colour);
