namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>An offscreen framebuffer that renderers draw into, scaled into the window's framebuffer.</summary>
public sealed class PfaOpenGlCaptureSurface : IDisposable
{
    public PfaOpenGlCaptureSurface(int width, int height) =>
        throw new NotImplementedException("Open a MIDI file and watch it play: loader, visualiser window, PFA and Note Counter");

    public int Width { get; }
    public int Height { get; }

    public void RenderAndPresent(Action<int, int> resize, Action<long> render, long positionUs,
        int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Open a MIDI file and watch it play: loader, visualiser window, PFA and Note Counter");

    public void RenderReadAndPresent(PfaRenderer renderer, NoteCounterRenderer overlay, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
    public void RenderReadAndPresent(PfaRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
    public void RenderReadAndPresent(MidiTrailRenderer renderer, NoteCounterRenderer overlay, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
    public void RenderReadAndPresent(MidiTrailRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
    public void RenderReadAndPresent(SynthesiaNeonRenderer renderer, NoteCounterRenderer overlay, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
    public void RenderReadAndPresent(SynthesiaNeonRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
    public void RenderReadAndPresent(NoteCounterRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");

    public void Dispose() { }
}
