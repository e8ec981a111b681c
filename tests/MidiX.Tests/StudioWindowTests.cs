using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Hosting;
using TORLARIA.Core.MidiX.Settings;
using TORLARIA.Core.MidiX.UI;

[assembly: AvaloniaTestApplication(typeof(TORLARIA.Core.MidiX.Tests.HeadlessStudioApp))]

namespace TORLARIA.Core.MidiX.Tests;

/// <summary>The program's own application (theme and styles) on Avalonia's headless platform.</summary>
public static class HeadlessStudioApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<MidiXApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();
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
        Assert.Equal("2500", studio.NoteFallBox.Text);
        Assert.Equal("Ember", (studio.PaletteCombo.SelectedItem as ComboBoxItem)?.Tag);
        Assert.Equal(512, (studio.KeysLayoutCombo.SelectedItem as ComboBoxItem)?.Tag);

        studio.NoteFallBox.Text = "3000";
        studio.Close();

        var saved = MidiXVisualizerSettings.Load();
        Assert.Equal(3_000_000, saved.NoteFallUs);
        Assert.Equal(MidiXRendererKind.SynthesiaNeon, saved.Renderer);
        Assert.True(saved.ShowNoteCounterOverlay);
    }
}
