using Avalonia.Controls;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.UI;

/// <summary>The Audio Settings dialog of the studio and the visualiser.</summary>
internal static partial class MidiXAudioSettingsDialog
{
}
