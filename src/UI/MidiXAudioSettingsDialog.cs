using Avalonia.Controls;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.UI;

/// <summary>The Audio Settings dialog of the studio and the visualiser.</summary>
internal static partial class MidiXAudioSettingsDialog
{
    /// <summary>
    /// The audio modes for a mode picker, each item's Tag its MidiAudioMode. MPP Live offers only
    /// the modes its audio chain plays: Silent, KDMAPI and System MIDI.
    /// </summary>
    public static List<ComboBoxItem> CreateModeItems(bool live)
    {
        MidiAudioMode[] modes = live
            ? [MidiAudioMode.Silent, MidiAudioMode.Kdmapi, MidiAudioMode.SystemMidi]
            : [MidiAudioMode.Silent, MidiAudioMode.Kdmapi, MidiAudioMode.SystemMidi, MidiAudioMode.AudioFile, MidiAudioMode.MidiFile];
        return modes.Select(mode => new ComboBoxItem { Content = DescribeMode(mode), Tag = mode }).ToList();
    }

    public static string DescribeMode(MidiAudioMode mode) => mode switch
    {
        MidiAudioMode.Kdmapi => "KDMAPI (OmniMIDI)",
        MidiAudioMode.SystemMidi => "System MIDI Output",
        MidiAudioMode.AudioFile => "Audio File",
        MidiAudioMode.MidiFile => "MIDI File",
        _ => "Silent"
    };
}
