/*
 * Runs FfmpegMidiRenderService.RenderAsync against a real ffmpeg and checks the frame requests it
 * makes, how it handles cancellation and encoder failure, and the finished video as reported by
 * ffprobe. Each test instance gets its own temporary folder, which Dispose deletes, so any file
 * left behind after a cancelled or failed render makes the folder non-empty.
 */
using System.Diagnostics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Export;

namespace TORLARIA.Core.MidiX.Tests;

public class VideoExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("midix-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private FfmpegRenderSettings Settings(string encoder = "libx264") => new()
    {
        OutputPath = Path.Combine(_folder, "out.mp4"),
        Width = 64,
        Height = 36,
        FramesPerSecond = 10,
        TempoMultiplier = 2,
        Preset = "ultrafast",
        Crf = 30,
        Encoder = encoder
    };

    // A one-second song at double speed: 3 s of lead-in (30 frames) then 0.5 s (5 frames).
    private static MidiEngine Song()
    {
        var engine = new MidiEngine();
        engine.Info.DurationUs = 1_000_000;
        return engine;
    }

    [Fact]
    public async Task RenderWritesEveryFrameWithTheLeadInThenTheSongAtTempo()
    {
        var requests = new List<FfmpegCaptureFrameRequest>();
        await FfmpegMidiRenderService.RenderAsync(Song(), Settings(), (request, target, _) =>
        {
            requests.Add(request);
            // Each frame gets its own fill value. The largest is 34 × 7 = 238, which still fits in
            // a byte.
            Array.Fill(target, (byte)(request.Frame * 7));
            return Task.CompletedTask;
        }, null, TestContext.Current.CancellationToken);

        Assert.Equal(35, requests.Count);
        // Frame 0 sits the full 3 s lead-in before the song starts.
        Assert.Equal((-3_000_000L, 3.0), (requests[0].PositionUs, requests[0].PreRollRemainingSeconds));
        Assert.True(requests[29].IsPreRoll);
        Assert.Equal((0L, false), (requests[30].PositionUs, requests[30].IsPreRoll));
        // Frame 34 is four frames after the song starts. Each frame is 0.1 s at tempo 2, so 4 ×
        // 200,000 µs = 800,000 µs.
        Assert.Equal(800_000L, requests[34].PositionUs);
        Assert.All(requests, request => Assert.Equal(35, request.TotalFrames));

        Assert.Equal("64,36,35", Probe(Path.Combine(_folder, "out.mp4")));
        // Only the finished video is left in the folder.
        Assert.Equal(["out.mp4"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CancelStopsFfmpegAndLeavesNoFile()
    {
        using var cancellation = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FfmpegMidiRenderService.RenderAsync(
            Song(), Settings(), (request, _, _) =>
            {
                // Frame 20 falls inside the lead-in, so the render is cancelled while ffmpeg is
                // still taking input.
                if (request.Frame == 20)
                    cancellation.Cancel();
                return Task.CompletedTask;
            }, null, cancellation.Token));

        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    [Fact]
    public async Task FailingFfmpegThrowsItsErrorOutputAndLeavesNoFile()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => FfmpegMidiRenderService.RenderAsync(
            Song(), Settings("no_such_encoder"), (_, _, _) => Task.CompletedTask, null,
            TestContext.Current.CancellationToken));

        // The exception message carries ffmpeg's error output, which names the bad encoder.
        Assert.Contains("no_such_encoder", error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    /// <summary>Width, height and decoded frame count of the first video stream.</summary>
    private static string Probe(string path)
    {
        // With -count_frames, ffprobe decodes the whole stream, so nb_read_frames is the real
        // frame count. With csv=p=0 the output is just "width,height,frames".
        var info = new ProcessStartInfo("ffprobe", ["-v", "error", "-count_frames", "-select_streams", "v:0",
            "-show_entries", "stream=width,height,nb_read_frames", "-of", "csv=p=0", path])
        {
            RedirectStandardOutput = true
        };
        using var process = Process.Start(info)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child process.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }
}
