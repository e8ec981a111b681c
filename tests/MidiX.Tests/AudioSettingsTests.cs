/*
 * Exercises MidiX's audio settings along three paths: the settings dialog's Apply button, loading
 * and saving the settings file, and engine audio configuration off Windows. The dialog test passes
 * an apply callback that fails once and then succeeds, and checks that the refusal text appears in
 * the dialog and that the ShowAsync task completes only after the successful Apply. The file test
 * writes out-of-range and unknown values to the settings path and checks what Load returns. The
 * engine test checks each native mode's refusal message and then that the same engine still falls
 * back to Silent.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.UI;

namespace TORLARIA.Core.MidiX.Tests;

public class AudioSettingsTests
{
    [AvaloniaFact]
    public void ApplyShowsTheRefusalInTheDialogAndClosesOnceItSucceeds()
    {
        var owner = new Window();
        owner.Show();
        var applied = new List<MidiAudioMode>();
        var shown = MidiXAudioSettingsDialog.ShowAsync(owner, new MidiAudioSettings { Mode = MidiAudioMode.Kdmapi }, settings =>
        {
            applied.Add(settings.Mode);
            // Only the first Apply is refused; every later Apply succeeds, so the second click is
            // the one that closes the dialog.
            return applied.Count == 1 ? Task.FromException(new PlatformNotSupportedException("KDMAPI / OmniMIDI is Windows only.")) : Task.CompletedTask;
        }, null, false);
        var dialog = owner.OwnedWindows.Single();
        var apply = dialog.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "Apply"));

        apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // RunJobs drains the dispatcher queue so that the Apply handler's awaited continuation has
        // run before the asserts.
        Dispatcher.UIThread.RunJobs();
        Assert.False(shown.IsCompleted);
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text?.Contains("Windows only") == true);

        apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(shown.IsCompleted);
        // The dialog resubmits the same mode after a refusal, so both attempts carry Kdmapi.
        Assert.Equal([MidiAudioMode.Kdmapi, MidiAudioMode.Kdmapi], applied);
    }

    [Fact]
    public void SavedSettingsLoadNormalisedAndKeepUnknownEntries()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MidiAudioSettings.SettingsPath)!);
        File.WriteAllText(MidiAudioSettings.SettingsPath,
            """{"Mode":"AudioFile","QueueCapacity":1,"MaxSchedulingLatencyMs":99999,"FileVolume":3,"OverloadPolicy":9,"future":7}""");
        var loaded = MidiAudioSettings.Load();
        // Each saved value comes back normalised: QueueCapacity 1 becomes 256,
        // MaxSchedulingLatencyMs 99999 becomes 5000, FileVolume 3 becomes 1, and the undefined
        // OverloadPolicy 9 becomes DropAndPanic.
        Assert.Equal((MidiAudioMode.AudioFile, 256, 5000, 1d, AudioOverloadPolicy.DropAndPanic),
            (loaded.Mode, loaded.QueueCapacity, loaded.MaxSchedulingLatencyMs, loaded.FileVolume, loaded.OverloadPolicy));

        loaded.Save();
        // The unknown "future" key survives a save and reload through AdditionalSettings.
        Assert.Equal(7, MidiAudioSettings.Load().AdditionalSettings!["future"].GetInt32());
        File.WriteAllText(MidiAudioSettings.SettingsPath, "{ not json");
        // Malformed JSON makes Load return defaults instead of throwing, and the default Mode is
        // Silent.
        Assert.Equal(MidiAudioMode.Silent, MidiAudioSettings.Load().Mode);
        File.Delete(MidiAudioSettings.SettingsPath);
    }

    [Theory]
    [InlineData(MidiAudioMode.Kdmapi, "KDMAPI / OmniMIDI is Windows only.")]
    [InlineData(MidiAudioMode.SystemMidi, "The current DryWetMidi System MIDI backend supports Windows only.")]
    [InlineData(MidiAudioMode.AudioFile, "MidiX native audio currently supports Windows x64 only.")]
    public async Task NativeModesRefuseOffWindowsAndSilentStillWorks(MidiAudioMode mode, string refusal)
    {
        // On Windows these backends can start, so their refusal messages can only be checked on
        // other platforms.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The native backends are reachable on Windows.");
        string wav = Path.Combine(Path.GetTempPath(), "midix-test-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(wav, new byte[44]);
        using var engine = new MidiEngine();
        try
        {
            var error = await Assert.ThrowsAnyAsync<Exception>(() => engine.ConfigureAudioAsync(new MidiAudioSettings { Mode = mode, AudioFilePath = wav }));
            Assert.Equal(refusal, error.Message);
            // After a refusal, the same engine still accepts default settings, which give Silent
            // mode as reported in AudioDiagnostics.Status.
            await engine.ConfigureAudioAsync(new MidiAudioSettings());
            Assert.StartsWith("Silent", engine.AudioDiagnostics.Status);
        }
        finally { File.Delete(wav); }
    }
}
