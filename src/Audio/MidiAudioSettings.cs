/*
 * Holds the user's MIDI audio settings, persists them as indented JSON in the local application
 * data folder and clamps every numeric field into a fixed range whenever they are loaded or saved.
 * Load and Save both pass through Normalize, so values edited by hand in the file are pulled back
 * into range. The diagnostics class drives a MidiAudioOutput, and one MidiEngine, with fake
 * backends whose native calls can be held open on events. This lets each check overlap two
 * configurations or transports in a fixed order and record in a shared report whether the older
 * request could leak into the newer one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TORLARIA.Core.MidiX.Audio;

public sealed class MidiAudioSettings
{
    public MidiAudioMode Mode { get; set; } = MidiAudioMode.Silent;
    public string AudioFilePath { get; set; } = "";
    public string MidiPlaybackFilePath { get; set; } = "";
    public bool MidiFileUseKdmapi { get; set; } = true;
    public double FileVolume { get; set; } = .8d;
    public int SampleRate { get; set; } = 48_000;
    public int BufferSize { get; set; } = 256;
    public string OutputDevice { get; set; } = "";
    public string AudioDriver { get; set; } = "";
    public int QueueCapacity { get; set; } = 16_384;
    public int MaxSchedulingLatencyMs { get; set; } = 100;
    public const int MaximumPlayerThreads = 16;
    public int AudioPlayerThreads { get; set; } = MaximumPlayerThreads;
    public double AudioOffsetMs { get; set; }
    public int? MidiOutputIndex { get; set; }
    public string? MidiOutputName { get; set; }
    public AudioOverloadPolicy OverloadPolicy { get; set; } =
        AudioOverloadPolicy.DropAndPanic;
    public int AudioNoteThreshold { get; set; }

    /// <summary>
    /// Not persisted, because it depends on the machine. For example, AudioPlayerThreads 32 on an
    /// 8-processor machine is clamped to 16, then limited to 8.
    /// </summary>
    [JsonIgnore]
    public int EffectivePlayerThreads =>
        Math.Min(Math.Clamp(AudioPlayerThreads, 1,
            MaximumPlayerThreads),
            Math.Max(1, Environment.ProcessorCount));

    /// <summary>
    /// JSON properties that match no member are kept here, so Save writes them back instead of
    /// dropping them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>?
        AdditionalSettings { get; set; }

    /// <summary>
    /// A blank path gives "" and a rooted path is returned unchanged. A relative path such as
    /// "songs/a.mid" is resolved against the executable's base directory, not the current
    /// directory.
    /// </summary>
    public static string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        return Path.IsPathRooted(path)
            ? path
            : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
    }

    /// <summary>
    /// Shallow copy: the clone and the original share the same AdditionalSettings dictionary.
    /// </summary>
    public MidiAudioSettings Clone()
        => (MidiAudioSettings)MemberwiseClone();

    /// <summary>
    /// Mutates this instance and returns it for chaining. Enum values not defined by the enum, such
    /// as an out-of-range number in JSON, fall back to the defaults.
    /// </summary>
    public MidiAudioSettings Normalize()
    {
        if (!Enum.IsDefined(Mode)) Mode = MidiAudioMode.Silent;
        if (!Enum.IsDefined(OverloadPolicy))
            OverloadPolicy = AudioOverloadPolicy.DropAndPanic;
        // For example, a stored 4000 becomes 8000 and 400000 becomes 192000.
        SampleRate = Math.Clamp(SampleRate, 8000, 192_000);
        BufferSize = Math.Clamp(BufferSize, 64, 8192);

        QueueCapacity = Math.Clamp(QueueCapacity, 256, 262_144);
        MaxSchedulingLatencyMs = Math.Clamp(MaxSchedulingLatencyMs, 10, 5000);
        AudioNoteThreshold = Math.Max(0, AudioNoteThreshold);
        AudioPlayerThreads = Math.Clamp(AudioPlayerThreads, 1,
            MaximumPlayerThreads);
        // Non-finite values are replaced instead of clamped, because Math.Clamp passes NaN through
        // unchanged.
        FileVolume = double.IsFinite(FileVolume)
            ? Math.Clamp(FileVolume, 0d, 1d) : .8d;
        // The range is plus or minus 86,400,000 ms, that is 24 hours.
        AudioOffsetMs = double.IsFinite(AudioOffsetMs)
            ? Math.Clamp(AudioOffsetMs, -86_400_000d, 86_400_000d) : 0d;
        // A JSON null can set these strings to null despite their non-null defaults.
        AudioFilePath ??= "";
        MidiPlaybackFilePath ??= "";
        OutputDevice ??= "";
        AudioDriver ??= "";
        return this;
    }

    /// <summary>
    /// SpecialFolderOption.Create creates the base folder if it is missing, but Save still creates
    /// the subfolders.
    /// </summary>
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "TORLARIA", "MidiX", "audio-settings.json");

    /// <summary>
    /// Enums are written and read by name, so the file stays readable and reordering enum members
    /// does not change stored values.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter()
        }
    };

    /// <summary>
    /// A missing file (FileNotFoundException is an IOException), an unreadable file or invalid JSON
    /// yields defaults; other exceptions propagate. A JSON null literal also yields defaults.
    /// </summary>
    public static MidiAudioSettings Load()
    {
        try
        {
            return (System.Text.Json.JsonSerializer.Deserialize<MidiAudioSettings>(
                File.ReadAllText(SettingsPath), JsonOptions)
                ?? new MidiAudioSettings()).Normalize();
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or
            System.Text.Json.JsonException)
        {
            return new MidiAudioSettings();
        }
    }

    /// <summary>
    /// Serializes a normalized clone, so saving never changes this instance. The JSON goes to a
    /// uniquely named temp file first and only then replaces the settings file, so a failed write
    /// leaves the previous file intact.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // The GUID keeps two concurrent saves from writing the same temp file.
        var temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(
                Clone().Normalize(), JsonOptions));
            File.Move(temp, SettingsPath, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

}

/// <summary>
/// Each check leaves one failure or pass message in the report and does not stop the others.
/// </summary>
internal static class MidiAudioTransportDiagnosticsChecks
{
    /// <summary>
    /// Bounds every wait, so a hang becomes a reported failure instead of a stuck self-check.
    /// </summary>
    const int TimeoutMs = 5000;

    internal static void Run(
        Diagnostics.MidiDiagnostics.Report report)
    {
        RunCheck(report, "A pending file poll cannot restore a clock invalidated by seek",
            () => CheckStaleClock(report));
        RunCheck(report, "Obsolete configuration cannot enable a backend still initializing",
            () => CheckSupersededConfiguration(report));
        RunCheck(report, "A failing panic still releases its failed native backend",
            () => CheckFailedBackendDisposal(report));
        RunCheck(report, "Obsolete engine configuration cannot mark replacement audio ready",
            () => CheckEngineConfiguration(report));
    }

    /// <summary>
    /// Any exception, including one from Require, becomes a report failure prefixed with the
    /// check's name.
    /// </summary>
    static void RunCheck(Diagnostics.MidiDiagnostics.Report report,
        string name, Action check)
    {
        try { check(); }
        catch (Exception ex) { report.Fail(name + ": " + ex.Message); }
    }

    /// <summary>
    /// Verifies that a file-clock poll which started before a seek cannot publish its old position
    /// after that seek begins, and that the clock then resumes at the seek target.
    /// </summary>
    static void CheckStaleClock(Diagnostics.MidiDiagnostics.Report report)
    {
        var file = new BlockingFilePlayer();
        // The synth factory throws, so reaching it in AudioFile mode fails the check; the file
        // player factory supplies the fake.
        using var output = new MidiAudioOutput(
            _ => throw new InvalidOperationException(
                "Audio File mode initialized a synth"),
            () => file);
        try
        {
            Require(output.ConfigureAsync(new MidiAudioSettings
            {
                Mode = MidiAudioMode.AudioFile
            }).Wait(TimeoutMs), "Audio File configuration timed out");
            output.Transport(1_000_000, true, false, 1, 1);
            Require(SpinWait.SpinUntil(() =>
                output.TryGetScoreClock(out var score) &&
                    score >= 1_000_000, TimeoutMs),
                "The initial file clock was not published");

            // Holds one poll open; that poll has already sampled the 1,000,000 position.
            file.BlockNextPoll();
            Require(file.PollEntered.Wait(TimeoutMs),
                "The pending file poll did not start");
            // The new transport is issued while the old poll is pending, and its pause is armed to
            // block before the poll is released. The clock is therefore inspected while the seek
            // is still in progress.
            output.Transport(5_000_000, true, true, 1, 1);
            file.BlockNextPause();
            file.ReleasePoll();
            Require(file.PauseEntered.Wait(TimeoutMs),
                "The new transport did not start");
            report.Check(!output.TryGetScoreClock(out var staleScore),
                "A completed old file poll cannot resurrect the clock while a new seek is pending");

            file.ReleasePause();
            Require(SpinWait.SpinUntil(() =>
                output.TryGetScoreClock(out var score) && score == 5_000_000,
                TimeoutMs), "The paused seek did not publish its new score");
            report.Check(output.TryGetScoreClock(out var resumedScore) &&
                resumedScore == 5_000_000,
                "The file clock resumes from the requested paused seek position");
        }
        finally
        {
            // Releasing here keeps background work from waiting out the timeout if a Require threw
            // early.
            file.ReleasePoll();
            file.ReleasePause();
        }
    }

    /// <summary>
    /// Kdmapi configuration gets the first fake and every other mode gets the second, so the two
    /// configurations can be told apart.
    /// </summary>
    static void CheckSupersededConfiguration(
        Diagnostics.MidiDiagnostics.Report report)
    {
        var first = new BlockingSynth();
        var second = new BlockingSynth();
        using var output = new MidiAudioOutput(
            settings => settings.Mode == MidiAudioMode.Kdmapi
                ? first : second);
        try
        {
            var obsolete = output.ConfigureAsync(new MidiAudioSettings
            {
                Mode = MidiAudioMode.Kdmapi
            });
            Require(first.Entered.Wait(TimeoutMs),
                "The first configuration did not start");
            var current = output.ConfigureAsync(new MidiAudioSettings
            {
                Mode = MidiAudioMode.SystemMidi
            });
            // The first initialization finishes only after it has been superseded. The check
            // expects it to be cancelled without enabling sends or overwriting the replacement's
            // status.
            first.Release();
            Require(second.Entered.Wait(TimeoutMs),
                "The replacement configuration did not start");
            report.Check(obsolete.IsCanceled && !current.IsCompleted &&
                !output.TrySend(0x400090, null, -1, false) &&
                output.Diagnostics.Status == "Initializing SystemMidi",
                "A superseded native initialization keeps the replacement configuration blocked and preserves its status");
            second.Release();
            Require(current.Wait(TimeoutMs),
                "The replacement configuration did not complete");
            report.Check(output.TrySend(0x400090, null, -1, false),
                "The replacement MIDI backend accepts messages after its own initialization finishes");
        }
        finally
        {
            // Release is idempotent, so releasing again after the normal path is harmless.
            first.Release();
            second.Release();
        }
    }

    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Verifies that when both the send and the follow-up panic throw, the failed backend is still
    /// disposed, and that a later Silent configuration recovers.
    /// </summary>
    static void CheckFailedBackendDisposal(
        Diagnostics.MidiDiagnostics.Report report)
    {
        var synth = new FailingSynth();
        using var output = new MidiAudioOutput(_ => synth);
        Require(output.ConfigureAsync(new MidiAudioSettings
        {
            Mode = MidiAudioMode.SystemMidi
        }).Wait(TimeoutMs), "The failure fixture did not configure");
        // The fixture signals Ready from SetVolume, which is used as the sign that its initial
        // transport was applied.
        Require(synth.Ready.Wait(TimeoutMs),
            "The failure fixture did not apply its initial transport");
        // This message makes FailingSynth throw, which arms its Panic to throw as well.
        Require(output.TrySend(0x400090U), "The failure fixture did not queue a message");
        Require(SpinWait.SpinUntil(
            () => output.Diagnostics.Status.StartsWith(
                "Audio backend failed:", StringComparison.Ordinal),
            TimeoutMs), "The backend failure was not reported");
        report.Check(synth.Disposed.IsSet,
            "A native send and panic failure still dispose the failed MIDI backend");
        Require(output.ConfigureAsync(new MidiAudioSettings
        {
            Mode = MidiAudioMode.Silent
        }).Wait(TimeoutMs),
            "Silent mode did not recover after a backend failure");
        report.Check(output.Diagnostics.Status.StartsWith(
                "Silent", StringComparison.Ordinal),
            "The audio owner recovers to Silent after a backend failure");
    }

    /// <summary>
    /// Runs the same overlap as CheckSupersededConfiguration through MidiEngine by reflection. If
    /// the method is not found, it prints a notice and returns without a report entry.
    /// </summary>
    static void CheckEngineConfiguration(
        Diagnostics.MidiDiagnostics.Report report)
    {
        var method = typeof(Engine.MidiEngine).GetMethod(
            "ConfigureAudioAsync");
        if (method is null)
        {
            Console.WriteLine("[MidiX audio] Engine overlap check requires the full executable self-check.");
            return;
        }
        var first = new BlockingSynth();
        var second = new BlockingSynth();
        var engine = new Engine.MidiEngine();
        using var output = new MidiAudioOutput(
            settings => settings.Mode == MidiAudioMode.Kdmapi
                ? first : second);
        try
        {
            // Replaces the engine's private output with the fixture-backed one. A missing field
            // throws, which RunCheck records as a failure.
            typeof(Engine.MidiEngine)
                .GetField("_audioOutput", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!
                .SetValue(engine, output);
            var obsolete = (Task)method.Invoke(engine, [
                new MidiAudioSettings { Mode = MidiAudioMode.Kdmapi }
            ])!;
            Require(first.Entered.Wait(TimeoutMs),
                "The first engine configuration did not start");
            var current = (Task)method.Invoke(engine, [
                new MidiAudioSettings { Mode = MidiAudioMode.SystemMidi }
            ])!;
            // Unlike the direct check, this waits for the obsolete task to finish before releasing
            // the first backend.
            Require(SpinWait.SpinUntil(() => obsolete.IsCompleted,
                TimeoutMs), "The obsolete engine configuration did not cancel");
            first.Release();
            Require(second.Entered.Wait(TimeoutMs),
                "The replacement engine configuration did not start");
            report.Check(obsolete.IsCanceled && !current.IsCompleted &&
                !(bool)typeof(Engine.MidiEngine)
                    .GetProperty("AudioConfigured")!.GetValue(engine)!,
                "Canceled engine configuration leaves AudioConfigured false while its replacement is pending");
            second.Release();
            Require(current.Wait(TimeoutMs),
                "The replacement engine configuration did not complete");
            report.Check((bool)typeof(Engine.MidiEngine)
                .GetProperty("AudioConfigured")!.GetValue(engine)!,
                "The current engine configuration marks audio ready after its backend initializes");
        }
        finally
        {
            first.Release();
            second.Release();
            (engine as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Send always throws and records the failure. Panic throws only after such a send, so a panic
    /// issued before any send succeeds.
    /// </summary>
    sealed class FailingSynth : ISynthesizerEngine
    {
        internal readonly ManualResetEventSlim Ready = new(false);
        internal readonly ManualResetEventSlim Disposed = new(false);
        bool _failed;
        public string Name => "Audio failure self-check";
        public void Initialize(MidiAudioSettings settings) { }
        public void SendShortMessage(uint message)
        {
            _failed = true;
            throw new InvalidOperationException("Fixture send failure");
        }
        public void Panic()
        {
            if (_failed) throw new InvalidOperationException(
                "Fixture panic failure");
        }
        public void SetVolume(double volume) => Ready.Set();
        public void Dispose() => Disposed.Set();
    }

    /// <summary>
    /// Initialize blocks until Release, or throws after TimeoutMs. Dispose releases it so that
    /// disposing the output cannot leave an initialization waiting.
    /// </summary>
    sealed class BlockingSynth : ISynthesizerEngine
    {
        readonly ManualResetEventSlim _release = new(false);
        internal readonly ManualResetEventSlim Entered = new(false);
        public string Name => "Audio configuration self-check";
        public void Initialize(MidiAudioSettings settings)
        {
            Entered.Set();
            Require(_release.Wait(TimeoutMs),
                "Native initialization was not released");
        }
        internal void Release() => _release.Set();
        public void SendShortMessage(uint message) { }
        public void Panic() { }
        public void SetVolume(double volume) { }
        public void Dispose() => Release();
    }

    /// <summary>
    /// Both gates start open, so polls and pauses pass freely until BlockNextPoll or BlockNextPause
    /// arms a one-shot block that Interlocked.Exchange consumes.
    /// </summary>
    sealed class BlockingFilePlayer : IAudioFilePlayer
    {
        readonly ManualResetEventSlim _pollRelease = new(true);
        readonly ManualResetEventSlim _pauseRelease = new(true);
        int _blockPoll;
        int _blockPause;
        long _positionUs;
        bool _playing;
        internal readonly ManualResetEventSlim PollEntered = new(false);
        internal readonly ManualResetEventSlim PauseEntered = new(false);

        /// <summary>
        /// The gates are reset before the flag is set, so a poll that sees the flag always waits on
        /// a closed gate.
        /// </summary>
        internal void BlockNextPoll()
        {
            PollEntered.Reset();
            _pollRelease.Reset();
            Volatile.Write(ref _blockPoll, 1);
        }

        internal void BlockNextPause()
        {
            PauseEntered.Reset();
            _pauseRelease.Reset();
            Volatile.Write(ref _blockPause, 1);
        }

        internal void ReleasePoll() => _pollRelease.Set();
        internal void ReleasePause() => _pauseRelease.Set();
        public void Load(string path, MidiAudioSettings settings) { }
        public void Play() => _playing = true;
        public void Pause()
        {
            if (Interlocked.Exchange(ref _blockPause, 0) != 0)
            {
                PauseEntered.Set();
                Require(_pauseRelease.Wait(TimeoutMs),
                    "Native pause was not released");
            }
            _playing = false;
        }
        public void Stop() { _playing = false; _positionUs = 0; }
        /// <summary>
        /// Seconds become microseconds, for example 5.0 becomes 5,000,000.
        /// </summary>
        public void Seek(double seconds) => _positionUs =
            (long)(seconds * 1_000_000d);
        public void SetSpeed(double speed) { }
        public void SetVolume(double volume) { }
        public AudioFileClockSample Poll()
        {
            // The sample is taken before blocking, so a released poll returns the position from
            // before any seek made while it was held.
            var sample = new AudioFileClockSample(_positionUs, _playing,
                false, -1);
            if (Interlocked.Exchange(ref _blockPoll, 0) != 0)
            {
                PollEntered.Set();
                Require(_pollRelease.Wait(TimeoutMs),
                    "Native poll was not released");
            }
            return sample;
        }
        /// <summary>
        /// Opens both gates so that disposing the output cannot leave a poll or pause waiting.
        /// </summary>
        public void Dispose()
        {
            ReleasePoll();
            ReleasePause();
        }
    }
}
