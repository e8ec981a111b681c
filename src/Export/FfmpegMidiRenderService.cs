using TORLARIA.Core.MidiX.Settings;
using System;

namespace TORLARIA.Core.MidiX.Export;
internal sealed class FfmpegRenderSettings
{
    /// <summary>
    /// Filled from FindFfmpeg when each instance is created, or empty if nothing is found.
    /// </summary>
    public string FfmpegPath { get; init; } = FfmpegMidiRenderService.FindFfmpeg() ?? "";
    public string? AudioPath { get; init; }
    public string OutputPath { get; init; } = "";
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int FramesPerSecond { get; init; } = 60;
    public int Crf { get; init; } = 17;
    public string Preset { get; init; } = "medium";
    public string Encoder { get; init; } = "libx264";
    public string PixelFormat { get; init; } = "yuv420p";

    /// <summary>
    /// In microseconds, so the default is 2.6 seconds.
    /// </summary>
    public long NoteFallUs { get; init; } = 2_600_000L;
    public double NoteBorderWidth { get; init; } = 0.8;
    public bool BlackNotesAbove { get; init; } = true;
    public bool ShowKeyboard { get; init; } = true;

    public string PaletteName { get; init; } = "Random";

    public double TempoMultiplier { get; init; } = 1.0;
    public MidiXRendererKind Renderer { get; init; } = MidiXRendererKind.Pfa;
}
/// <summary>
/// PositionUs is in microseconds. A request is pre-roll only while more than zero seconds of
/// pre-roll remain.
/// </summary>
internal readonly record struct FfmpegCaptureFrameRequest(long PositionUs, int Frame,
                                                           int TotalFrames, double PreRollRemainingSeconds)
{
    public bool IsPreRoll => PreRollRemainingSeconds > 0;
}
/// <summary>
/// Same pre-roll rule as the request. When PositionUs and the pre-roll are left out, they default
/// to 0, which means the progress is not in pre-roll.
/// </summary>
internal readonly record struct FfmpegRenderProgress(int Frame, int TotalFrames,
                                                     double Percent, TimeSpan RenderedTime,
                                                     long PositionUs = 0,
                                                     double PreRollRemainingSeconds = 0)
{
    public bool IsPreRoll => PreRollRemainingSeconds > 0;
}
/// <summary>Fills the buffer with one BGRA frame, top row first, for the requested position.</summary>
internal delegate Task BgraFrameProvider(FfmpegCaptureFrameRequest request, byte[] target, CancellationToken cancellationToken);

internal static class FfmpegMidiRenderService
{
    /// <summary>TORLARIA_FFMPEG_PATH when it names an existing file, else the first ffmpeg on PATH.</summary>
    public static string? FindFfmpeg()
    {
        string? configured = Environment.GetEnvironmentVariable("TORLARIA_FFMPEG_PATH");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        string name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = Path.Combine(folder.Trim('"'), name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static Task RenderAsync(Engine.MidiEngine engine, FfmpegRenderSettings settings, BgraFrameProvider frameProvider,
        IProgress<FfmpegRenderProgress>? progress, CancellationToken cancellationToken) =>
        throw new NotImplementedException("Video export: render the visualiser to a video file with ffmpeg");
}
