using OpenTK.Mathematics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Rendering;

public sealed class MidiTrailRenderer : IDisposable
{
    private const string Issue = "Synthesia Neon and MIDITrail: the two renderers that can't draw yet";

    public MidiTrailRenderer(MidiEngine engine, MidiXVisualizerSettings settings) => throw new NotImplementedException(Issue);

    public bool CachePreviewNotes { get; set; }
    public bool FillPreviewWidth { get; set; }
    public bool VSyncEnabled { set => throw new NotImplementedException(Issue); }
    public bool VisualizePitchBends => throw new NotImplementedException(Issue);

    public void Initialize() => throw new NotImplementedException(Issue);
    public void Resize(int width, int height) => throw new NotImplementedException(Issue);
    public void RenderAt(long positionUs) => throw new NotImplementedException(Issue);
    public void ToggleDebugMenu() => throw new NotImplementedException(Issue);

    public static Matrix4 CreateLivePreviewMvp(int width, int height, float cutoff, float activeDepth) =>
        throw new NotImplementedException(Issue);

    public void Dispose() { }
}
