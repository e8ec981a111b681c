namespace TORLARIA.Core.MidiX.UI;

public sealed class MidiXStudioWindow : Window
{
    public MidiXStudioWindow() =>
        throw new NotImplementedException("Start: `midix` starts, probes the GPU, and opens the studio window");
}
