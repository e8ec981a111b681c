/*
 * Carries the file and playback choices that TryCreateVisualizer turns into an engine and a
 * window, defaulting to speed 1.0, volume 100, the Pfa renderer and the keyboard shown.
 */
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Hosting;
internal sealed class MidiXLaunchSettings
{
    public string FilePath { get; init; } = string.Empty;
    public double Speed { get; init; } = 1.0;
    public int Volume { get; init; } = 100;
    public int Transpose { get; init; }
    public bool Loop { get; init; }
    public MidiXRendererKind Renderer { get; init; } = MidiXRendererKind.Pfa;
    public bool ShowKeyboard { get; init; } = true;
}
