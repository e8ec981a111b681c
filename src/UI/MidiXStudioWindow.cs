/*
 * Starts and stops the desktop preview of the loaded song, lets the user pick video and audio
 * paths, switches the audio engine, and fills the export quality fields, either from fixed presets
 * or from a check of the encoders the local FFmpeg can run. Entry points first check a shared set
 * of busy flags (_isLoading, _isRendering, _startingPreview, _preparingRender,
 * _updatingAudioSettings, _editingColours) and do nothing, or throw, while another operation runs.
 * When the in-game visualiser is connected, Play and audio changes go to it instead of a desktop
 * engine. _audioSettings, _audioSettingsError and _previewWindow hold the shared state that
 * UpdateAudioOutputStatus and RefreshLoadedState turn into control text and enabled states.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Export;
using TORLARIA.Core.MidiX.Hosting;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.UI;

public partial class MidiXStudioWindow : Window
{
    /// <summary>The picker filter of every MIDI file prompt: the studio's and the audio settings'.</summary>
    internal static readonly FilePickerFileType MidiFileType = new FilePickerFileType("MIDI files") { Patterns = ["*.mid", "*.midi", "*.kar", "*.rmi", "*.dms"], MimeTypes = ["audio/midi", "audio/x-midi"] };

    private async Task StartPreviewAsync(Window? previewOwner = null)
    {
        // Any busy flag blocks a new preview. While colours are being edited, only a call that
        // passes an owner window gets through, which is how the colour dialog's own preview button
        // starts one.
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours && previewOwner is null)
            return;

        // When the in-game visualiser is open, Play drives it instead of a desktop preview.
        if (_mpp?.Connected ?? false)
        {
            await StartLivePreviewAsync();
            return;
        }

        // A null engine means no song is loaded, so Play does nothing.
        MidiEngine? engine = await GetLoadedEngineAsync();
        if (engine is null)
            return;

        // Only one desktop preview runs at a time. A second Play brings the existing window to the
        // front instead of opening another.
        if (_previewWindow is not null)
        {
            _previewWindow.Activate();
            return;
        }

        // The flag is set before the first await so repeated clicks are refused while setup runs.
        // The finally block clears it on every exit path, including the early returns.
        _startingPreview = true;
        RefreshLoadedState();
        MidiStatusText.Text = "Preparing preview…";
        try
        {
            // Every control value is read up front, before the awaits below, so the preview uses
            // what was on screen when Play was pressed.
            double speed = SpeedSlider.Value;
            int volume = (int)Math.Round(VolumeSlider.Value);
            int transpose = ReadInt(TransposeBox, -24, 24, "Transpose");
            bool loop = LoopCheck.IsChecked == true;
            bool showKeyboard = KeyboardCheck.IsChecked == true;
            string paletteName = SelectedPaletteName();
            double noteBorderWidth = BorderSlider.Value;
            bool blackNotesAbove = BlackAboveCheck.IsChecked == true;
            // ReadInt is given the 100 to 30000 range in milliseconds, and the result is scaled to
            // microseconds. For example, 1500 becomes 1,500,000 µs. An exception thrown while
            // reading ends up in the catch block below as a failed preview.
            long noteFallUs = ReadInt(NoteFallBox, 100, 30000, "Note fall time") * 1000L;

            // A playing or paused song is stopped before its speed, volume, transpose and loop
            // settings are overwritten.
            if (engine.IsPlaying || engine.IsPaused)
                engine.Stop();
            engine.Settings.Speed = speed;
            engine.Settings.Volume = volume;
            engine.Settings.TransposeSemitones = transpose;
            engine.Settings.Loop = loop;
            engine.Settings.ShowKeyboard = showKeyboard;
            engine.SuppressMidiOutput = false; // audio must be audible during preview

            // The engine is reconfigured with the studio's current audio settings on every
            // preview. Success clears any earlier audio error shown in the status.
            await engine.ConfigureAudioAsync(_audioSettings);
            _audioSettingsError = null;
            UpdateAudioOutputStatus();

            // The window may have started closing, or another song may have replaced this engine,
            // during the await. In either case nothing is opened for a stale engine.
            if (_windowClosing || !ReferenceEquals(engine, _loadedEngine))
                return;

            MidiXVisualizerSettings settings = new()
            {
                Renderer = SelectedRendererKind(),
                NoteFallUs = noteFallUs,
                FollowMidiTempo = true,
                PaletteName = paletteName,
                NoteBorderWidth = noteBorderWidth,
                BlackNotesAbove = blackNotesAbove,
                ShowKeyboard = showKeyboard,
                NoteCounterText = NoteCounterTextBox.Text ?? "Played: {played}/{nc}",
                NoteCounterBackgroundColor = NoteCounterBackgroundColorBox.Text ?? "#000000",
                NoteCounterFontFamily = SelectedNoteCounterFontFamily(),
                NoteCounterMultiplier = NoteCounterMultiplierBox.Text ?? "1",
                ShowNoteCounterOverlay = IsNoteCounterOverlaySelected()
            };
            // The keys layout and the neon options are copied into the visualiser settings before
            // the preview window is built from them.
            ApplyKeysLayout(settings);
            ApplyNeonSettingsAndSave(settings);
            _previewWindow = new MidiXWindow(engine, settings);
            _previewWindow.Closed += PreviewWindow_Closed;
            StopPreviewButton.IsEnabled = true;
            // Compatibility mode takes precedence over the renderer choice because the visualiser
            // is off in that mode. Otherwise the text names the selected renderer, and any
            // renderer not listed gets the PFA text.
            MidiStatusText.Text = MidiXAppHost.CompatibilityMode
                ? "Preview running in safe mode (visualiser off)"
                : settings.Renderer == MidiXRendererKind.MidiTrail
                    ? "MIDITrail preview running (EXPERIMENTAL)"
                    : settings.Renderer == MidiXRendererKind.SynthesiaNeon
                        ? "Synthesia Neon preview running"
                        : settings.Renderer == MidiXRendererKind.NoteCounter
                            ? "Note Counter preview running"
                            : "PFA preview running";
            // The preview is owned by the caller's window when one is given, such as the colour
            // dialog, and by the studio otherwise.
            _previewWindow.Show(previewOwner ?? this);
        }
        catch (Exception ex)
        {
            // A failure during shutdown is dropped silently, since the controls and dialogs are
            // being torn down.
            if (_windowClosing)
                return;

            // StopPreview closes a preview window that was created before the failure and clears
            // _previewWindow, so the next Play starts fresh.
            StopPreview();
            _audioSettingsError = ex.Message;
            UpdateAudioOutputStatus();
            MidiStatusText.Text = "Preview failed";
            StartPreviewButton.IsEnabled = true;
            await MidiXDialogWindow.ShowAsync(previewOwner ?? this, "Could not start preview", ex.Message);
        }
        finally
        {
            _startingPreview = false;
            if (!_windowClosing)
                RefreshLoadedState();
        }
    }

    /// <summary>
    /// async void is required by the click event signature. StartPreviewAsync catches its own
    /// errors.
    /// </summary>
    private async void StartPreviewButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await StartPreviewAsync();

    private void StopPreviewButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => StopPreview();

    private async void EditMidiColoursButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Colour editing needs a loaded engine and no other operation in progress.
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours || _loadedEngine is null)
            return;

        // While the flag is set the studio's controls stay disabled and the window refuses to
        // close; the dialog's own preview passes itself as the owner, which StartPreviewAsync
        // accepts during colour editing.
        _editingColours = true;
        RefreshLoadedState();
        try
        {
            // StartPreviewAsync is handed to the dialog so it can open a preview with itself as
            // owner. The last argument is false in compatibility mode.
            await MidiXColourEditorDialog.ShowAsync(this, _loadedEngine, StartPreviewAsync, !MidiXAppHost.CompatibilityMode);
        }
        catch (Exception ex)
        {
            if (!_windowClosing)
                await ShowErrorAsync("Could not edit MIDI colours", ex);
        }
        finally
        {
            _editingColours = false;
            if (!_windowClosing)
                RefreshLoadedState();
        }
    }

    // Reads the selected palette's name, falling back to the saved one when nothing is selected.
    private string SelectedPaletteName()
        => PaletteCombo.SelectedItem is ComboBoxItem { Tag: string name }
            ? name
            : _visualSettings.PaletteName;

    // Reads the selected note-counter font, falling back to Arial when nothing is selected.
    private string SelectedNoteCounterFontFamily()
        => NoteCounterFontFamilyCombo.SelectedItem is FontFamily selected
            ? selected.Name
            : "Arial";

    /// <summary>
    /// Runs when the user closes the preview window. The handler is detached, and the engine's
    /// audio settings, which the preview may have changed, become the studio's current settings.
    /// </summary>
    private void PreviewWindow_Closed(object? sender, EventArgs e)
    {
        if (_previewWindow is not null)
            _previewWindow.Closed -= PreviewWindow_Closed;
        _previewWindow = null;
        StopPreviewButton.IsEnabled = false;
        RefreshLoadedState();
        if (_loadedEngine is not null)
        {
            _audioSettings = _loadedEngine.AudioSettings;
            MidiStatusText.Text = "MIDI loaded";
        }
        UpdateAudioOutputStatus();
    }

    /// <summary>
    /// Used both by the Stop button and as cleanup before audio changes or after a failed start. It
    /// is harmless when no preview is open.
    /// </summary>
    private void StopPreview()
    {
        // The in-game visualiser streams into this window; closing it stops that stream.
        if (_livePreview)
        {
            CloseLivePreview();
            return;
        }

        // The field is cleared and the Closed handler is detached before Close. Without this,
        // PreviewWindow_Closed would run a second time for a window already handled here.
        MidiXWindow? previewWindow = _previewWindow;
        _previewWindow = null;
        if (previewWindow is not null)
        {
            if (_loadedEngine is not null)
            {
                _audioSettings = _loadedEngine.AudioSettings;
                MidiStatusText.Text = "MIDI loaded";
            }
            previewWindow.Closed -= PreviewWindow_Closed;
            previewWindow.Close();
            UpdateAudioOutputStatus();
        }
        StopPreviewButton.IsEnabled = false;
        RefreshLoadedState();
    }

    private async void BrowseOutputButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The suggested name is built from the loaded MIDI file's name plus a render suffix with
        // an .mp4 extension. A generic name is used when no file path is known.
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save rendered video",
            DefaultExtension = "mp4",
            SuggestedFileName = string.IsNullOrWhiteSpace(_loadedMidiPath) ? "torlaria-midi-render.mp4" : Path.GetFileNameWithoutExtension(_loadedMidiPath) + "-torlaria-render.mp4",
            FileTypeChoices =
            [
                new FilePickerFileType("MP4 video") { Patterns = ["*.mp4"], MimeTypes = ["video/mp4"] },
                new FilePickerFileType("Matroska video") { Patterns = ["*.mkv"], MimeTypes = ["video/x-matroska"] },
                FilePickerFileTypes.All
            ]
        });
        // The picker is modal but asynchronous, so the window can start closing while it is open.
        if (_windowClosing)
            return;

        if (file is null)
            return;
        // TryGetLocalPath gives null for storage items with no file system path. The render needs
        // a real path, so such picks are refused with a message.
        string? selectedPath = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            await MidiXDialogWindow.ShowAsync(this, "MidiX Studio", "The selected destination is not exposed as a local path by this storage provider.");
            return;
        }
        OutputPathText.Text = selectedPath;
    }

    private void IncludeAudioCheck_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The handler can fire while the XAML is still being loaded, before the controls exist.
        // The guard skips those calls.
        if (!_componentReady || AudioPathText is null || BrowseAudioButton is null)
            return;

        // The audio path box and its browse button are usable only while the include-audio box is
        // ticked.
        bool enabled = IncludeAudioCheck.IsChecked == true;
        AudioPathText.IsEnabled = enabled;
        BrowseAudioButton.IsEnabled = enabled;
    }

    private async void BrowseAudioButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select an external audio track",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Audio files") { Patterns = ["*.wav", "*.mp3", "*.flac", "*.m4a", "*.aac", "*.ogg"], MimeTypes = ["audio/*"] },
                FilePickerFileTypes.All
            ]
        });
        if (_windowClosing)
            return;

        IStorageFile? file = files.FirstOrDefault();

        if (file is null)
            return;
        // Same local-path requirement as the video output: an item the provider cannot map to a
        // file is refused.
        string? selectedPath = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            await MidiXDialogWindow.ShowAsync(this, "MidiX Studio", "The selected audio item is not exposed as a local file by this storage provider.");
            return;
        }
        AudioPathText.Text = selectedPath;
    }

    private async void SelectMidiOutputButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours)
            return;
        // While the in-game visualiser is connected, the dialog gets its engine and the connected
        // flag instead of the studio's loaded engine. ApplyAudioSettingsAsync is what it calls to
        // commit a choice.
        await MidiXAudioSettingsDialog.ShowAsync(this, _audioSettings, ApplyAudioSettingsAsync, _mpp?.Connected ?? false ? _mpp.Engine : _loadedEngine, _mpp?.Connected ?? false);
        UpdateAudioOutputStatus();
    }

    private async void MidiOutputDeviceBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // _updatingMidiOutputBox stops the selection that ResyncMidiOutputDeviceBox sets in code
        // from being treated as a user choice. Picking the mode already in use also does nothing.
        if (!_componentReady || _windowClosing || _updatingMidiOutputBox || _updatingAudioSettings || MidiOutputDeviceBox.SelectedItem is not ComboBoxItem { Tag: MidiAudioMode mode } || mode == _audioSettings.Mode)
            return;
        // The combo has already moved to the new mode, so while another operation is busy it is
        // set back to the current mode instead of being left out of sync.
        if (_isLoading || _isRendering || _startingPreview || _preparingRender || _editingColours)
        {
            ResyncMidiOutputDeviceBox();
            return;
        }
        // Changes go into a copy so _audioSettings stays as it was if the user cancels or applying
        // fails.
        MidiAudioSettings candidate = _audioSettings.Clone();
        candidate.Mode = mode;
        if (mode == MidiAudioMode.MidiFile)
        {
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select MIDI file for audio playback",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    MidiFileType,
                    FilePickerFileTypes.All
                ]
            });
            if (_windowClosing)
                return;
            IStorageFile? file = files.FirstOrDefault();
            string? path = file is null ? null : file.TryGetLocalPath();
            // A cancelled picker or an item without a local path cancels the mode change and puts
            // the combo back.
            if (string.IsNullOrWhiteSpace(path))
            {
                ResyncMidiOutputDeviceBox();
                return;
            }
            // Ask whether to use KDMAPI or an external MIDI device
            int choice = await MidiXDialogWindow.ChooseOptionAsync(
                this,
                "Midi File Audio Output",
                "Choose which output backend to use for audio playback:\n\n• KDMAPI: Play through OmniMIDI / KDMAPI driver\n• MIDI Output Device: Send MIDI to a hardware or software MIDI device",
                "KDMAPI",
                "MIDI Output Device",
                "Cancel");
            // The code treats 0 as cancelled and 1 as the first option, KDMAPI. Any other value
            // means an external MIDI output device.
            if (_windowClosing || choice == 0)
            {
                ResyncMidiOutputDeviceBox();
                return;
            }
            bool useKdmapi = choice == 1;

            // Only ask for a MIDI device if the user chose MIDI Output Device
            int? selectedOutput = candidate.MidiOutputIndex;
            if (!useKdmapi)
            {
                // Device enumeration runs on the thread pool to keep the UI responsive. An empty
                // list ends the change with a message.
                IReadOnlyList<MidiOutputDeviceInfo> available = await Task.Run(MidiEngine.GetMidiOutputDevices);
                if (available.Count == 0)
                {
                    await MidiXDialogWindow.ShowAsync(this, "No MIDI Devices", "No MIDI output devices were found on this system.");
                    ResyncMidiOutputDeviceBox();
                    return;
                }
                MidiOutputSelection selection = await MidiXOutputDialog.ShowAsync(this, available, MidiEngine.DetectAudio());
                if (_windowClosing || selection.Cancelled || selection.Device is null)
                {
                    ResyncMidiOutputDeviceBox();
                    return;
                }
                selectedOutput = selection.Device.Index;
            }

            candidate.MidiPlaybackFilePath = path;
            candidate.MidiFileUseKdmapi = useKdmapi;
            candidate.MidiOutputIndex = selectedOutput;
        }
        // Failures, including the busy-state exception thrown by ApplyAudioSettingsAsync, are
        // shown as an error dialog unless the window is closing.
        try { await ApplyAudioSettingsAsync(candidate); }
        catch (Exception ex) { if (!_windowClosing) await ShowErrorAsync("Could not change audio engine", ex); }
        UpdateAudioOutputStatus();
    }

    /// <summary>
    /// Commits audio settings for both the combo and the audio settings dialog. It throws instead
    /// of returning quietly when busy, so the calling dialog sees the failure. Errors are recorded
    /// for the status text and then rethrown.
    /// </summary>
    private async Task ApplyAudioSettingsAsync(MidiAudioSettings settings)
    {
        // With the in-game visualiser open, the game's audio chain owns audio — retune that instead of a desktop engine.
        if (_mpp?.Connected ?? false)
        {
            await ApplyLiveAudioSettingsAsync(settings);
            return;
        }
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours)
            throw new InvalidOperationException("Wait until the current studio operation has finished before changing the audio engine.");
        _updatingAudioSettings = true;
        RefreshLoadedState();
        // Both audio controls stay disabled for the whole apply, in addition to what
        // RefreshLoadedState decides.
        SelectMidiOutputButton.IsEnabled = MidiOutputDeviceBox.IsEnabled = false;
        try
        {
            // Any open preview is closed first so no playback is running while the engine's audio
            // backend is replaced.
            StopPreview();
            // The stored copy is normalised, made the default for engines created later, and saved
            // on a background thread before the new mode is tried on an engine.
            _audioSettings = settings.Clone().Normalize();
            MidiEngine.SetDefaultAudioSettings(_audioSettings);
            await Task.Run(_audioSettings.Save);
            if (_windowClosing)
                return;
            if (_loadedEngine is not null)
            {
                // Keep the loaded song intact. The next preview uses the selected audio mode.
                await _loadedEngine.ConfigureAudioAsync(settings);
            }
            else
            {
                using MidiEngine validationEngine = new ();
                // With no song loaded, a temporary engine is configured just to find out whether
                // the settings work, and the using statement disposes it afterwards.
                await validationEngine.ConfigureAudioAsync(settings);
            }
            _audioSettingsError = null;
        }
        catch (Exception ex)
        {
            // The message is kept so the status shows the failure, then the exception is rethrown
            // to the caller.
            _audioSettingsError = ex.Message;
            throw;
        }
        finally
        {
            _updatingAudioSettings = false;
            if (!_windowClosing)
            {
                RefreshLoadedState();
                UpdateAudioOutputStatus();
            }
        }
    }

    private void UpdateAudioOutputStatus()
    {
        ResyncMidiOutputDeviceBox();
        string status = MidiXAudioSettingsDialog.DescribeMode(_audioSettings.Mode);
        // The detail text comes from the first of these that exists: the last audio error, the
        // loaded engine's diagnostic status, or a description of the mode. For example, MidiFile
        // mode with path song.mid and KDMAPI chosen gives "song.mid via KDMAPI".
        string detail = _audioSettingsError ?? _loadedEngine?.AudioDiagnostics.Status ?? _audioSettings.Mode switch
        {
            MidiAudioMode.Kdmapi => "Windows-only OmniMIDI output. Initialized only when this mode is selected.",
            MidiAudioMode.SystemMidi => "Choose an external MIDI output device in Audio Settings.",
            MidiAudioMode.AudioFile => string.IsNullOrWhiteSpace(_audioSettings.AudioFilePath) ? "Choose a WAV, MP3 or FLAC recording in Audio Settings. No MIDI output is sent." : Path.GetFileName(_audioSettings.AudioFilePath) + " — no MIDI output is sent.",
            MidiAudioMode.MidiFile => string.IsNullOrWhiteSpace(_audioSettings.MidiPlaybackFilePath) ? "Choose a MIDI file in Audio Settings. Visuals use loaded song." : Path.GetFileName(_audioSettings.MidiPlaybackFilePath) + " via " + (_audioSettings.MidiFileUseKdmapi ? "KDMAPI" : "MIDI Output Device"),
            _ => "Visualization only; no audio or MIDI output is sent."
        };
        AudioStatusText.Text = status;
        ToolTip.SetTip(AudioStatusText, detail);
        MidiOutputStatusText.Text = status;
        MidiOutputDetailText.Text = detail;
    }

    /// <summary>
    /// The mode list is rebuilt because its items depend on whether the in-game visualiser is
    /// connected. The item whose Tag matches the current mode is selected, and the selection is
    /// empty if none matches. The flag keeps the SelectionChanged handler from acting on these
    /// assignments.
    /// </summary>
    private void ResyncMidiOutputDeviceBox()
    {
        _updatingMidiOutputBox = true;
        try
        {
            MidiOutputDeviceBox.ItemsSource = MidiXAudioSettingsDialog.CreateModeItems(_mpp?.Connected ?? false);
            MidiOutputDeviceBox.SelectedItem = MidiOutputDeviceBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, _audioSettings.Mode));
        }
        finally { _updatingMidiOutputBox = false; }
    }

    private async void FfmpegSetupButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Windows gets PATH-based instructions, and other systems get package manager examples.
        // The environment variable note is added for every platform.
        string instructions = OperatingSystem.IsWindows()
            ? "Install FFmpeg from ffmpeg.org or a trusted Windows build, add its bin folder to PATH, then restart TORLARIA."
            : "Install FFmpeg with your distribution's package manager (for example `sudo apt install ffmpeg`, `sudo dnf install ffmpeg`, or `sudo pacman -S ffmpeg`), then restart TORLARIA.";
        await MidiXDialogWindow.ShowAsync(this, "FFmpeg setup", instructions + "\n\nOn every platform you can instead set TORLARIA_FFMPEG_PATH to the full path of the ffmpeg executable.");
    }

    /// <summary>
    /// "Balanced" is the fallback name when the combo has no readable value.
    /// </summary>
    private void ApplyQualityPresetButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ApplyQualityPreset(ReadComboValue(QualityPresetCombo, "Balanced"));

    /// <summary>
    /// The button is disabled and relabelled during the check, which can take up to about 12
    /// seconds. The finally block restores it whatever happens.
    /// </summary>
    private async void RecommendedPresetButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        RecommendedPresetButton.IsEnabled = false;
        RecommendedPresetButton.Content = "Checking system...";
        try
        {
            bool hasNvidiaEncoder = await Task.Run(HasNvidiaHardwareEncoder);
            ApplyRecommendedQuality(hasNvidiaEncoder);
            RenderStatusText.Text = hasNvidiaEncoder
                ? "Recommended NVENC export settings applied."
                : $"Recommended CPU export settings applied for {Environment.ProcessorCount} logical cores.";
        }
        finally
        {
            RecommendedPresetButton.Content = "Use system recommendation";
            RecommendedPresetButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only "Fastest" and "Best quality" have their own values. Any other name, including
    /// "Balanced", gets 60 fps, CRF 20 and the fast preset. All three use libx264 with yuv420p.
    /// </summary>
    private void ApplyQualityPreset(string presetName)
    {
        switch (presetName)
        {
            case "Fastest":
                FpsBox.Text = "30"; CrfBox.Text = "28"; SelectComboItem(PresetCombo, "ultrafast"); SelectComboItem(EncoderCombo, "libx264"); SelectComboItem(PixelFormatCombo, "yuv420p"); break;
            case "Best quality":
                FpsBox.Text = "60"; CrfBox.Text = "14"; SelectComboItem(PresetCombo, "slow"); SelectComboItem(EncoderCombo, "libx264"); SelectComboItem(PixelFormatCombo, "yuv420p"); break;
            default:
                FpsBox.Text = "60"; CrfBox.Text = "20"; SelectComboItem(PresetCombo, "fast"); SelectComboItem(EncoderCombo, "libx264"); SelectComboItem(PixelFormatCombo, "yuv420p"); break;
        }
        RenderStatusText.Text = presetName + " export settings applied.";
    }

    /// <summary>
    /// Tiers are picked by hardware. A working NVENC encoder wins regardless of core count.
    /// Otherwise logical cores decide: 12 gives slow with CRF 18, 8 gives medium with CRF 20 at 60
    /// fps, and 4 gives veryfast with CRF 23 at 30 fps.
    /// </summary>
    private void ApplyRecommendedQuality(bool hasNvidiaEncoder)
    {
        string encoder;
        string preset;
        string crf;
        string fps;

        if (hasNvidiaEncoder)
        {
            encoder = "h264_nvenc";
            preset = "p4";
            crf = "21";
            fps = "60";
        }
        else if (Environment.ProcessorCount >= 12)
        {
            encoder = "libx264";
            preset = "slow";
            crf = "18";
            fps = "60";
        }
        else if (Environment.ProcessorCount >= 6)
        {
            encoder = "libx264";
            preset = "medium";
            crf = "20";
            fps = "60";
        }
        else
        {
            encoder = "libx264";
            preset = "veryfast";
            crf = "23";
            fps = "30";
        }

        FpsBox.Text = fps;
        CrfBox.Text = crf;
        SelectComboItem(PresetCombo, preset);
        SelectComboItem(EncoderCombo, encoder);
        SelectComboItem(PixelFormatCombo, "yuv420p");
        // The quality preset combo is reset to Balanced even though the fields now hold values
        // from the recommendation.
        SelectComboItem(QualityPresetCombo, "Balanced");
    }

    /// <summary>
    /// Returns true only if an FFmpeg executable is found, lists h264_nvenc among its encoders, and
    /// encodes one frame with it successfully. A missing executable, a timeout or any exception
    /// gives false.
    /// </summary>
    private static bool HasNvidiaHardwareEncoder()
    {
        string? ffmpegPath = FfmpegMidiRenderService.FindFfmpeg();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
            return false;

        try
        {
            using Process process = new()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = "-hide_banner -encoders",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            // The encoder listing gets 2 seconds. A process still running after that is killed and
            // counts as no encoder.
            if (!process.WaitForExit(2000))
            {
                // Kill can throw if the process exits in the meantime. That outcome is ignored
                // because the answer is false either way.
                try { process.Kill(); } catch { }
                return false;
            }

            // A match only means this ffmpeg build lists the h264_nvenc encoder in its output
            // (Debian's ffmpeg lists it everywhere), so a one-frame encode checks that an NVIDIA
            // GPU and driver are there to run it.
            if (!output.Contains("h264_nvenc", StringComparison.OrdinalIgnoreCase))
                return false;

            using Process probe = new()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = "-hide_banner -loglevel error -f lavfi -i color=c=black:s=256x256:d=0.1 -frames:v 1 -c:v h264_nvenc -f null -",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            probe.Start();
            // Both pipes are drained without waiting so the child cannot block on a full output
            // buffer while WaitForExit is pending.
            _ = probe.StandardOutput.ReadToEndAsync();
            _ = probe.StandardError.ReadToEndAsync();
            // A real encode may need to initialise the GPU, so it gets 10 seconds before being
            // killed.
            if (!probe.WaitForExit(10000))
            {
                try { probe.Kill(); } catch { }
                return false;
            }

            return probe.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches the item's displayed text without regard to case. If no item matches, the current
    /// selection is left unchanged.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string value)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }
}
