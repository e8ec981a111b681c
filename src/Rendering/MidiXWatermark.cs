namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>The program's name, drawn small and faint over each frame.</summary>
internal sealed class MidiXWatermark : IDisposable
{
    public void Initialize() =>
        throw new NotImplementedException("Open a MIDI file and watch it play: loader, visualiser window, PFA and Note Counter");

    public void Render(int width, int height) =>
        throw new NotImplementedException("Open a MIDI file and watch it play: loader, visualiser window, PFA and Note Counter");

    public void Dispose() { }
}
