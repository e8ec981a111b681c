using System.Diagnostics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Integrations;

namespace TORLARIA.Core.MidiX.Tests;

/// <summary>
/// Runs apart from the other tests: DiscordRpcManager is static and the IPC folder is set through the
/// process-wide XDG_RUNTIME_DIR.
/// </summary>
[CollectionDefinition(nameof(DiscordPresenceTests), DisableParallelization = true)]
[Collection(nameof(DiscordPresenceTests))]
public class DiscordPresenceTests
{
    [Fact]
    public async Task TimedUpdatesSendThePlayingFileToTheDiscordClient()
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        string folder = Directory.CreateTempSubdirectory("midix-discord-").FullName;
        string? runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // The stand-in (stubs/DiscordIpc, copied beside the tests) and the library both take the first of
        // XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP that is set, so XDG_RUNTIME_DIR alone places the socket.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DiscordIpc"))
        {
            RedirectStandardOutput = true, UseShellExecute = false, Environment = { ["XDG_RUNTIME_DIR"] = folder },
        };
        using var standIn = Process.Start(start)!;
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        try
        {
            Assert.StartsWith("[discord-ipc] listening", await standIn.StandardOutput.ReadLineAsync(timeout.Token));
            // 480 PPQ at the default 120 BPM: C4 held for 57,600 ticks, one minute.
            byte[] track = [0, 0x90, 60, 100, 0x83, 0xC2, 0x00, 0x80, 60, 0, 0, 0xFF, 0x2F, 0];
            string path = Path.Combine(folder, "Prelude.mid");
            File.WriteAllBytes(path, [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0, .. "MTrk"u8, 0, 0, 0, (byte)track.Length, .. track]);
            Assert.True(engine.LoadFile(path, null, timeout.Token), engine.LastLoadError);
            engine.Play();

            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
            DiscordRpcManager.Initialize();
            var presence = NextPresenceAsync();
            // Updates once a second, as MidiXWindow's timer does, until the stand-in prints a presence.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            do DiscordRpcManager.UpdatePresence(engine);
            while (!presence.IsCompleted && await timer.WaitForNextTickAsync(timeout.Token));

            Assert.StartsWith("[presence] details=\"Playing MIDI\" state=\"Prelude.mid\" start=", await presence);
        }
        finally
        {
            DiscordRpcManager.Shutdown();
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtimeDir);
            standIn.Kill();
            await standIn.WaitForExitAsync(TestContext.Current.CancellationToken);
            Directory.Delete(folder, true);
        }

        async Task<string?> NextPresenceAsync()
        {
            string? line;
            do line = await standIn.StandardOutput.ReadLineAsync(timeout.Token);
            while (line != null && !line.StartsWith("[presence]", StringComparison.Ordinal));
            return line;
        }
    }
}
