using Avalonia.Controls;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.UI;

/// <summary>The Audio Settings dialog of the studio and the visualiser.</summary>
internal static class MidiXAudioSettingsDialog
{
    public static Task ShowAsync(Window owner, MidiAudioSettings current, Func<MidiAudioSettings, Task> apply, MidiEngine? engine, bool live) =>
        throw new NotImplementedException("Audio settings: choose how MidiX sounds, at start, in the studio and in the visualiser");
}
