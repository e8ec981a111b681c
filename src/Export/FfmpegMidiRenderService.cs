using TORLARIA.Core.MidiX.Settings;
using System;
using System.Diagnostics;
using System.Globalization;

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

    /// <summary>
    /// The capture plays the visualiser window's 3 s count-in first: positions run from
    /// -3,000,000 µs up to 0 in real time (MidiXWindow's pre-roll), then the song at the tempo
    /// multiplier.
    /// </summary>
    private const long LeadInUs = 3_000_000L;
    private const int ErrorTailLines = 20;

    /// <summary>
    /// Asks the provider for every frame in turn and pipes it to ffmpeg, which encodes into a
    /// temporary file beside the output; the file is moved to OutputPath once ffmpeg has finished.
    /// On cancellation or failure ffmpeg is stopped and the temporary file deleted; a failure of
    /// ffmpeg itself throws with the end of its error output.
    /// </summary>
    public static async Task RenderAsync(Engine.MidiEngine engine, FfmpegRenderSettings settings, BgraFrameProvider frameProvider,
        IProgress<FfmpegRenderProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        int fps = settings.FramesPerSecond;
        double tempo = settings.TempoMultiplier;
        long durationUs = Math.Max(0, engine.DurationUs);
        // At 30 fps the lead-in is 90 frames, and a 10 s song at speed 2 adds 150 more.
        int leadInFrames = (int)Math.Round(LeadInUs / 1_000_000.0 * fps);
        int totalFrames = checked(leadInFrames + (int)Math.Ceiling(durationUs / 1_000_000.0 / tempo * fps));

        string outputPath = Path.GetFullPath(settings.OutputPath);
        string temporaryPath = Path.Combine(Path.GetDirectoryName(outputPath)!,
            Path.GetFileNameWithoutExtension(outputPath) + ".partial-" + Guid.NewGuid().ToString("N")[..8]
            + Path.GetExtension(outputPath));

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(settings.FfmpegPath)
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        foreach (string argument in BuildArguments(settings, temporaryPath, totalFrames))
            process.StartInfo.ArgumentList.Add(argument);

        var errorTail = new Queue<string>();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
                return;
            lock (errorTail)
            {
                errorTail.Enqueue(e.Data);
                if (errorTail.Count > ErrorTailLines)
                    errorTail.Dequeue();
            }
        };

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            throw new InvalidOperationException($"FFmpeg could not be started from '{settings.FfmpegPath}': {ex.Message}", ex);
        }
        process.BeginErrorReadLine();

        bool moved = false;
        try
        {
            var frame = new byte[checked(settings.Width * settings.Height * 4)];
            Stream input = process.StandardInput.BaseStream;
            for (int index = 0; index < totalFrames; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                long positionUs;
                double preRollRemainingSeconds;
                if (index < leadInFrames)
                {
                    preRollRemainingSeconds = (leadInFrames - index) / (double)fps;
                    positionUs = -(long)Math.Round(preRollRemainingSeconds * 1_000_000.0);
                }
                else
                {
                    preRollRemainingSeconds = 0;
                    positionUs = Math.Min(durationUs, (long)Math.Round((index - leadInFrames) * 1_000_000.0 / fps * tempo));
                }

                await frameProvider(new FfmpegCaptureFrameRequest(positionUs, index, totalFrames, preRollRemainingSeconds),
                    frame, cancellationToken).ConfigureAwait(false);
                try
                {
                    await input.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    // ffmpeg closed its input, which it only does when it stops early.
                    throw await CreateFailureAsync(process, errorTail, ex).ConfigureAwait(false);
                }

                int written = index + 1;
                progress?.Report(new FfmpegRenderProgress(written, totalFrames, written * 100.0 / totalFrames,
                    TimeSpan.FromSeconds(written / (double)fps), positionUs, preRollRemainingSeconds));
            }

            try
            {
                // End of input lets ffmpeg finish the file.
                process.StandardInput.Close();
            }
            catch (IOException ex)
            {
                throw await CreateFailureAsync(process, errorTail, ex).ConfigureAwait(false);
            }
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (process.ExitCode != 0)
                throw await CreateFailureAsync(process, errorTail, null).ConfigureAwait(false);

            File.Move(temporaryPath, outputPath, overwrite: true);
            moved = true;
        }
        finally
        {
            if (!moved)
            {
                StopProcess(process);
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static List<string> BuildArguments(FfmpegRenderSettings settings, string temporaryPath, int totalFrames)
    {
        string crf = settings.Crf.ToString(CultureInfo.InvariantCulture);
        var arguments = new List<string>
        {
            "-hide_banner", "-nostats", "-loglevel", "error", "-y",
            "-f", "rawvideo", "-pixel_format", "bgra",
            "-video_size", $"{settings.Width}x{settings.Height}",
            "-framerate", settings.FramesPerSecond.ToString(CultureInfo.InvariantCulture),
            "-i", "pipe:0"
        };
        bool withAudio = !string.IsNullOrWhiteSpace(settings.AudioPath);
        if (withAudio)
            arguments.AddRange(["-i", settings.AudioPath!]);

        arguments.AddRange(["-map", "0:v:0"]);
        if (withAudio)
        {
            // The audio starts with the song, after the lead-in, and is cut where the video ends.
            // The container's default audio codec is used.
            arguments.AddRange([
                "-map", "1:a:0",
                "-af", $"adelay={LeadInUs / 1000}:all=1",
                "-t", (totalFrames / (double)settings.FramesPerSecond).ToString("0.######", CultureInfo.InvariantCulture)
            ]);
        }

        arguments.AddRange(["-c:v", settings.Encoder]);
        if (!string.IsNullOrWhiteSpace(settings.Preset))
            arguments.AddRange(["-preset", settings.Preset]);
        // NVENC takes its constant quality as -cq under variable bit rate; the software encoders
        // take -crf.
        if (settings.Encoder.Contains("nvenc", StringComparison.OrdinalIgnoreCase))
            arguments.AddRange(["-rc", "vbr", "-cq", crf]);
        else
            arguments.AddRange(["-crf", crf]);
        arguments.AddRange(["-pix_fmt", settings.PixelFormat, temporaryPath]);
        return arguments;
    }

    /// <summary>
    /// Waits briefly for ffmpeg to exit, so its error output is complete, and builds the exception
    /// from the last lines of it.
    /// </summary>
    private static async Task<Exception> CreateFailureAsync(Process process, Queue<string> errorTail, Exception? inner)
    {
        using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            try
            {
                await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        string exit = process.HasExited ? $"exit code {process.ExitCode}" : "still running";
        string tail;
        lock (errorTail)
            tail = errorTail.Count == 0 ? "(FFmpeg wrote no error output.)" : string.Join(Environment.NewLine, errorTail);
        return new InvalidOperationException($"FFmpeg failed ({exit}):{Environment.NewLine}{tail}", inner);
    }

    private static void StopProcess(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }
    }
}
