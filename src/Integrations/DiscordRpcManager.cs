/*
 * Builds Discord Rich Presence payloads from playback state and sends them through one static
 * client, and runs a self-check that feeds CreatePresence fixed inputs. Initialize must succeed
 * before UpdatePresence does anything. Any failure in either method calls Shutdown, after which
 * updates are ignored until Initialize succeeds again. CreatePresence depends only on its
 * arguments, including the current time, which lets the checks compare exact timestamps. It trims
 * the filename to Discord's byte limit and turns score time into wall-clock start and end times
 * scaled by playback speed.
 */
using System;
using System.Linq;
using TORLARIA.Core.MidiX.Diagnostics;
using TORLARIA.Core.MidiX.Engine;
using DiscordRPC;
using DiscordRPC.Logging;

namespace TORLARIA.Core.MidiX.Integrations;

internal static class DiscordRpcDiagnosticsChecks
{
    internal static void Run(MidiDiagnostics.Report report)
    {
        try
        {
            // A fixed clock makes the expected timestamps exact.
            var utcNow = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Both names exceed 128 UTF-8 bytes. One uses single-byte characters and the other
            // characters that each take several bytes, which would break if cut mid-sequence.
            foreach (var fileName in new[] { new string('a', 250) + ".mid", string.Concat(Enumerable.Repeat("🎹", 70)) + ".mid" })
            {
                // Duration 10 s, position 4 s, speed 2: the start is 4 s / 2 = 2 s before utcNow
                // and the end 6 s / 2 = 3 s after, as the second check expects.
                var presence = DiscordRpcManager.CreatePresence(fileName, 10_000_000L, 4_000_000L, true, false, 2, utcNow);
                report.Check(System.Text.Encoding.UTF8.GetByteCount(presence.State!) <= 128
                    && presence.State!.EndsWith("...", StringComparison.Ordinal)
                    && !presence.State!.Contains('\uFFFD'),
                    $"Discord presence safely bounds long {(fileName[0] == 'a' ? "ASCII" : "Unicode")} MIDI filenames");
                report.Check(presence.Timestamps.Start == utcNow.AddSeconds(-2) && presence.Timestamps.End == utcNow.AddSeconds(3),
                    "Discord playback timestamps account for the selected speed");
            }
            var paused = DiscordRpcManager.CreatePresence("test.mid", 10_000_000L, 4_000_000L, true, true, 2, utcNow);
            var stopped = DiscordRpcManager.CreatePresence("test.mid", 10_000_000L, 4_000_000L, false, false, 2, utcNow);
            report.Check(paused.Details == "Paused" && paused.Timestamps == null
                && stopped.Details == "Stopped" && stopped.Timestamps == null,
                "Discord paused and stopped presence omit playback timestamps");
            // A maximal duration at the slowest speed makes both offsets far exceed the DateTime
            // range, so both ends must come back clamped.
            var longTimeline = DiscordRpcManager.CreatePresence("test.mid", long.MaxValue, 4_611_686_018_427_387_903L,
                true, false, 0.1, utcNow);
            report.Check(longTimeline.Timestamps.Start == DateTime.UnixEpoch
                && longTimeline.Timestamps.End == DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc),
                "Very long MIDI timelines keep Discord timestamps inside their supported date range");
        }
        catch (Exception exception)
        {
            report.Fail($"Discord presence diagnostics: {exception.Message}");
        }
    }
}

/// <summary>
/// Manages Discord Rich Presence integration for MidiX.
/// </summary>
public static class DiscordRpcManager
{
    private static DiscordRpcClient? _client;
    private static bool _initialized;
    private const string ClientId = "YOUR_DISCORD_CLIENT_ID";

    /// <summary>
    /// Initializes the Discord RPC client.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
            return;

        try
        {
            _client = new DiscordRpcClient(ClientId)
            {
                Logger = new ConsoleLogger
                {
                    Level = LogLevel.Warning
                }
            };

            // DiscordRpcClient.Initialize reports failure by its return value, and a false result
            // is cleaned up the same way as an exception.
            _initialized = _client.Initialize();
            if (!_initialized)
            {
                Shutdown();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[MidiX Discord] {ex.Message}");
            Shutdown();
        }
    }

    /// <summary>
    /// Updates the Discord presence with current playback status.
    /// </summary>
    public static void UpdatePresence(MidiEngine? engine)
    {
        if (!_initialized || _client == null)
            return;

        try
        {
            // With no engine or no loaded file name, a fixed idle status is sent instead of
            // calling CreatePresence.
            if (engine == null || string.IsNullOrEmpty(engine.Info.FileName))
            {
                _client.SetPresence(new RichPresence
                {
                    Details = "Idle",
                    State = "Not playing anything"
                });
                return;
            }

            _client.SetPresence(CreatePresence(engine.Info.FileName, engine.DurationUs, engine.PositionUs,
                engine.IsPlaying, engine.IsPaused, engine.Settings.Speed, DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            // Shutting down on any failure makes later calls return at the guard above instead of
            // repeating the error.
            Console.Error.WriteLine($"[MidiX Discord] {ex.Message}");
            Shutdown();
        }
    }

    /// <summary>
    /// Creates Discord's UTF-8-bounded status payload. The playback window
    /// starts after an elapsed prefix and ends after the remaining score time,
    /// both divided by the selected playback speed.
    /// </summary>
    internal static RichPresence CreatePresence(string fileName, long durationUs, long positionUs,
        bool playing, bool paused, double speed, DateTime utcNow)
    {
        // Inputs are normalized first. Negative durations become 0, the position stays within the
        // duration, and speed is held to 0.1 through 10, with NaN or infinity treated as 1.
        durationUs = Math.Max(0, durationUs);
        positionUs = Math.Clamp(positionUs, 0, durationUs);
        speed = double.IsFinite(speed) ? Math.Clamp(speed, 0.1, 10.0) : 1.0;
        long remainingUs = durationUs - positionUs;
        var presence = new RichPresence { Details = "Playing MIDI", State = LimitState(fileName) };
        // Timestamps are set only while playing, unpaused and with time remaining. At the end of
        // the score, Details stays "Playing MIDI" with no countdown. Passing both playing and
        // paused as true counts as paused.
        if (playing && !paused)
        {
            if (remainingUs > 0)
            {
                presence.Timestamps = new Timestamps
                {
                    Start = PlaybackTime(utcNow, positionUs, speed, subtract: true),
                    End = PlaybackTime(utcNow, remainingUs, speed, subtract: false)
                };
            }
        }
        else if (paused)
        {
            presence.Details = "Paused";
        }
        else
        {
            presence.Details = "Stopped";
        }
        return presence;
    }

    /// <summary>
    /// Discord's activity state field is limited to 128 UTF-8 bytes.
    /// Enumerating runes never splits a scalar while preparing the ellipsis.
    /// </summary>
    private static string LimitState(string text)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(text) <= 128)
        {
            return text;
        }
        var limited = new System.Text.StringBuilder(128);
        int bytes = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // Keeps whole runes while they fit in 125 bytes, leaving room for the three-byte
            // ellipsis; 250 ASCII letters keep 125 and end at exactly 128 bytes.
            if (bytes + rune.Utf8SequenceLength > 128 - "...".Length)
            {
                break;
            }
            limited.Append(rune.ToString());
            bytes += rune.Utf8SequenceLength;
        }
        return limited.Append("...").ToString();
    }

    private static DateTime PlaybackTime(DateTime utcNow, long scoreUs, double speed, bool subtract)
    {
        // Score microseconds times 10 gives 100-nanosecond DateTime ticks, divided by speed for
        // wall-clock time. The offset is capped at the distance back to the Unix epoch or forward
        // to DateTime.MaxValue. The comparison is made in double before the cast, so oversized
        // values never overflow long.
        double playbackTicks = scoreUs * 10.0 / speed;
        long limit = subtract ? utcNow.Ticks - DateTime.UnixEpoch.Ticks : DateTime.MaxValue.Ticks - utcNow.Ticks;
        long tickOffset = playbackTicks >= limit ? limit : (long)playbackTicks;
        return new DateTime(subtract ? utcNow.Ticks - tickOffset : utcNow.Ticks + tickOffset, DateTimeKind.Utc);
    }

    /// <summary>
    /// Disposes the Discord RPC client.
    /// </summary>
    public static void Shutdown()
    {
        _initialized = false;
        // The fields are cleared before Dispose, so a throwing Dispose still leaves the manager
        // uninitialized with no client.
        var client = _client;
        _client = null;
        try
        {
            client?.Dispose();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[MidiX Discord] {ex.Message}");
        }
    }
}
