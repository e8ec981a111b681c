using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Reflection;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Hosting;
using TORLARIA.Core.MidiX.Settings;
using TORLARIA.Core.MidiX.UI;

[assembly: AvaloniaTestApplication(typeof(TORLARIA.Core.MidiX.Tests.HeadlessStudioApp))]

namespace TORLARIA.Core.MidiX.Tests;

/// <summary>The program's own application (theme and styles) on Avalonia's headless platform.</summary>
public static class HeadlessStudioApp
{
    /// <summary>
    /// Skia drawing stays on, so the real theme renders without a screen; the picker factory stands
    /// in for every file dialog.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<MidiXApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .With<IStorageProviderFactory>(new StudioWindowTests.PickerFactory());
}

public class StudioWindowTests
{
    [AvaloniaFact]
    public void StudioOpensWithItsTabsAndFilledControls()
    {
        var studio = new MidiXStudioWindow();
        studio.Show();

        Assert.Equal(["Studio", "Visuals", "Audio", "Performance", "Export"],
            studio.StudioTabs.Items.OfType<TabItem>().Select(tab => tab.Header as string));
        Assert.Equal("Export", studio.StudioTabs.Items.OfType<TabItem>().Last().Tag);
        Assert.NotNull(studio.PaletteCombo.SelectedItem);
        Assert.NotNull(studio.KeysLayoutCombo.SelectedItem);
        Assert.NotNull(studio.NoteCounterFontFamilyCombo.SelectedItem);
        Assert.NotNull(studio.NeonNoteStyleCombo.SelectedItem);
        // Each audio mode must appear exactly once; sorting ignores the order the box lists them
        // in.
        Assert.Equal(Enum.GetValues<MidiAudioMode>(),
            studio.MidiOutputDeviceBox.Items.OfType<ComboBoxItem>().Select(item => (MidiAudioMode)item.Tag!).Order());
        Assert.NotNull(studio.MidiOutputDeviceBox.SelectedItem);
        Assert.Equal("Balanced", (studio.QualityPresetCombo.SelectedItem as ComboBoxItem)?.Content);
        // Nothing is loaded, so only loading is offered.
        Assert.True(studio.LoadMidiButton.IsEnabled);
        Assert.False(studio.StartPreviewButton.IsEnabled || studio.StartRenderButton.IsEnabled || studio.EditMidiColoursButton.IsEnabled);
        studio.Close();
    }

    [AvaloniaFact]
    public void SavedSettingsAreRestoredAndClosingSavesTheEdits()
    {
        // The settings are saved before the window is built, so the window starts from them.
        new MidiXVisualizerSettings
        {
            Renderer = MidiXRendererKind.SynthesiaNeon,
            ShowNoteCounterOverlay = true,
            NoteFallUs = 2_500_000,
            PaletteName = "ember",
            KeyboardWidth = 512
        }.Save();

        var studio = new MidiXStudioWindow();
        studio.Show();

        // The overlay keeps Note Counter checked beside the saved renderer.
        Assert.True(studio.SynthesiaNeonRendererRadio.IsChecked);
        Assert.True(studio.NoteCounterRendererRadio.IsChecked);
        Assert.False(studio.PfaRendererRadio.IsChecked);
        // The note fall is shown in milliseconds: 2_500_000 µs is shown as "2500", and typing
        // "3000" saves 3_000_000.
        Assert.Equal("2500", studio.NoteFallBox.Text);
        // The lower-case saved name still selects the item tagged "Ember".
        Assert.Equal("Ember", (studio.PaletteCombo.SelectedItem as ComboBoxItem)?.Tag);
        Assert.Equal(512, (studio.KeysLayoutCombo.SelectedItem as ComboBoxItem)?.Tag);

        studio.NoteFallBox.Text = "3000";
        studio.Close();

        var saved = MidiXVisualizerSettings.Load();
        Assert.Equal(3_000_000, saved.NoteFallUs);
        Assert.Equal(MidiXRendererKind.SynthesiaNeon, saved.Renderer);
        Assert.True(saved.ShowNoteCounterOverlay);
    }

    [AvaloniaFact]
    public void StopPreviewLeavesTheLoadedStatus()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("midix-studio-").FullName, "song.mid");
        File.WriteAllBytes(path, [.. "MThd"u8, 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0,
            .. "MTrk"u8, 0, 0, 0, 13, 0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0, 0xFF, 0x2F, 0]);
        // The studio's Open dialog picks that file.
        Picker.Picked = path;
        var studio = new MidiXStudioWindow();
        studio.Show();

        Click(studio.LoadMidiButton, () => studio.MidiStatusText.Text == "MIDI loaded");
        Click(studio.StartPreviewButton, () => studio.StopPreviewButton.IsEnabled);
        Assert.EndsWith("preview running", studio.MidiStatusText.Text);
        // Stopping puts the status back to the loaded text rather than leaving a stopped message.
        Click(studio.StopPreviewButton, () => !studio.StopPreviewButton.IsEnabled);

        Assert.Equal("MIDI loaded", studio.MidiStatusText.Text);
        Assert.Equal(MidiXAudioSettingsDialog.DescribeMode(MidiEngine.DefaultAudioSettings.Mode), studio.AudioStatusText.Text);
        studio.Close();
    }

    [AvaloniaFact]
    public void FailedLoadShowsTheEnginesError()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("midix-studio-").FullName, "broken.mid");
        File.WriteAllText(path, "not a MIDI file");
        Picker.Picked = path;
        var studio = new MidiXStudioWindow();
        studio.Show();

        // The load error opens as a window owned by the studio, so the wait ends once that window
        // exists.
        Click(studio.LoadMidiButton, () => studio.OwnedWindows.Count == 1);

        Assert.Equal("Load failed", studio.MidiStatusText.Text);
        // The engine's own error text, which names MThd, must reach the dialog.
        Assert.Contains(studio.OwnedWindows[0].GetLogicalDescendants().OfType<TextBlock>(), text => text.Text!.Contains("MThd"));
        studio.OwnedWindows[0].Close();
        studio.Close();
    }

    private static void Click(Button button, Func<bool> done)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The handlers finish on the UI thread, so its queue is pumped until the condition holds;
        // after 10 s the test fails.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            Dispatcher.UIThread.RunJobs();
            return done();
        }, 10_000));
    }

    internal sealed class PickerFactory : IStorageProviderFactory
    {
        /// <summary>
        /// The proxy implements IStorageProvider and sends every call to Picker.Invoke.
        /// </summary>
        public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Picker>();
    }

    /// <summary>A file picker that answers with <see cref="Picked"/>, and that file.</summary>
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// This is static and shared by all tests, so each test sets it before opening the studio.
        /// </summary>
        internal static string Picked = "";

        /// <summary>
        /// Only the open picker and a file's Path are answered: one proxy file whose path is
        /// Picked. Any other member throws, so unexpected storage use fails the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
        {
            nameof(IStorageProvider.OpenFilePickerAsync) => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile, Picker>()]),
            "get_" + nameof(IStorageFile.Path) => new Uri(Picked),
            _ => throw new NotSupportedException(method?.Name)
        };
    }
}
