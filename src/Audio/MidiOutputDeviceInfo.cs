/*
 * Holds one MIDI output's index and display name; a blank name becomes a one-based label, so index
 * 0 reads "MIDI output 1".
 */
using System.Collections.Concurrent;

namespace TORLARIA.Core.MidiX.Audio;

public sealed class MidiOutputDeviceInfo
{
    internal MidiOutputDeviceInfo(int index, string name)
    {
        Index = index;
        Name = string.IsNullOrWhiteSpace(name)
            ? $"MIDI output {index + 1}" : name;
    }

    internal int Index { get; }
    public string Name { get; }
    public override string ToString() => Name;
}
