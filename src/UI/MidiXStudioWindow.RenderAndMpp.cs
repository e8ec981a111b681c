/*
 * Drives two features of the studio window: capturing a loaded MIDI file to video through FFmpeg,
 * and joining live MPP server sessions. A set of busy flags (_isLoading, _isRendering,
 * _preparingRender, _startingPreview, _updatingAudioSettings, _editingColours, _windowClosing)
 * gates every action, and RefreshLoadedState turns those flags into button states, with
 * RefreshServerRestrictions applying MPP limits on top. A render checks its inputs, stops
 * playback, opens a capture MidiXWindow, waits for it to be ready, then runs the FFmpeg service on
 * a worker task that pulls frames from that window. It is cancelled through _renderCancellation
 * from the stop button, from the capture window closing, or from the main window closing. The MPP
 * session is created on first use, and its change events are merged onto the UI thread, which
 * saves the audio settings on connect and restores them on disconnect.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Diagnostics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Export;
using TORLARIA.Core.MidiX.Hosting;
using TORLARIA.Core.MidiX.MPP;
using TORLARIA.Core.MidiX.Settings;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TORLARIA.Core.MidiX.UI;

public partial class MidiXStudioWindow : Window
{
    /// <summary>
    /// Async void handler: failures after the try begins are reported in the catch blocks, and the
    /// finally always resets the busy flags and closes the capture window.
    /// </summary>
    private async void StartRenderButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // RefreshServerRestrictions already disables this button while an MPP session is connected
        // or busy; this check also refuses a click that still arrives in those states.
        if (_mpp is { Connected: true } || _mpp is { Busy: true })
        {
            return;
        }

        // These are the same flags RefreshLoadedState uses for its ready check, so no render
        // starts while another operation is running.
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender
            || _updatingAudioSettings || _editingColours)
        {
            return;
        }

        // Capture reads frames from the OpenGL visualiser, so in compatibility mode the handler
        // stops here and shows the start-up notice.
        if (MidiXAppHost.CompatibilityMode)
        {
            RenderStatusText.Text = "Render unavailable — visualiser disabled";
            await ShowErrorAsync("FFmpeg render unavailable",
                new InvalidOperationException(
                    "Rendering captures the OpenGL visualiser, which is off because the graphics driver failed the MidiX start-up check."
                    + Environment.NewLine + Environment.NewLine
                    + MidiXAppHost.CompatibilityNotice));
            return;
        }

        // Returns null after showing a "load a MIDI file first" dialog when no engine is loaded.
        var engine = await GetLoadedEngineAsync();
        if (engine == null)
        {
            return;
        }

        // Set before any await inside the try so controls stay disabled during validation and the
        // overwrite prompt; the finally clears it on every exit, including the early return.
        _preparingRender = true;
        RefreshLoadedState();
        RenderProgress.Value = 0;
        RenderProgress.IsVisible = false;
        RenderStatusText.Text = string.Empty;
        try
        {
            var outputPath = (OutputPathText.Text ?? string.Empty).Trim();
            // Also refreshes the FFmpeg labels, and returns an empty string when FFmpeg is not
            // found.
            var ffmpegPath = RefreshFfmpegStatus();
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new InvalidOperationException("Choose an output video path.");
            }

            if (string.IsNullOrWhiteSpace(ffmpegPath))
            {
                throw new InvalidOperationException(
                    "FFmpeg was not found. Click Setup beside FFmpeg for platform-specific installation steps.");
            }

            // A path with no extension gets ".mp4": "clip" becomes "clip.mp4", while "clip.mkv" is
            // left as it is. The box is updated so it shows the real target.
            if (string.IsNullOrWhiteSpace(Path.GetExtension(outputPath)))
            {
                outputPath += ".mp4";
                OutputPathText.Text = outputPath;
            }

            string? audioPath = null;
            // The audio path is only required when Audio is checked; otherwise it stays null.
            if (IncludeAudioCheck.IsChecked == true)
            {
                audioPath = (AudioPathText.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(audioPath))
                {
                    throw new InvalidOperationException("Choose an external audio file or turn off Audio.");
                }
            }

            if (File.Exists(outputPath))
            {
                // The window can start closing, or a different engine can be loaded, while the
                // dialog is open; ReferenceEquals catches a replaced engine and the render is
                // dropped.
                if (!await MidiXDialogWindow.ConfirmAsync(this,
                        "MidiX Studio", "That video already exists. Replace it?")
                    || _windowClosing || !ReferenceEquals(engine, _loadedEngine))
                {
                    return;
                }
            }

            var rendererKind = SelectedRendererKind();
            // Each ReadInt throws InvalidOperationException with its range, which the general
            // catch shows as "Render failed". Note fall time is entered in milliseconds and stored
            // in microseconds: 2000 becomes 2,000,000.
            var settings = new FfmpegRenderSettings
            {
                FfmpegPath = ffmpegPath,
                OutputPath = outputPath,
                AudioPath = audioPath,
                Renderer = rendererKind,
                Width = ReadInt(WidthBox, 320, 7680, "Width"),
                Height = ReadInt(HeightBox, 180, 4320, "Height"),
                FramesPerSecond = ReadInt(FpsBox, 1, 240, "FPS"),
                Crf = ReadInt(CrfBox, 0, 51, "CRF"),
                Preset = ReadComboValue(PresetCombo, "medium"),
                Encoder = ReadComboValue(EncoderCombo, "libx264"),
                PixelFormat = ReadComboValue(PixelFormatCombo, "yuv420p"),
                NoteFallUs = ReadInt(NoteFallBox, 100, 30000, "Note fall time") * 1000L,
                TempoMultiplier = SpeedSlider.Value,
                PaletteName = SelectedPaletteName(),
                NoteBorderWidth = BorderSlider.Value,
                BlackNotesAbove = BlackAboveCheck.IsChecked == true,
                ShowKeyboard = KeyboardCheck.IsChecked == true
            };

            // Mirrors the render settings for the capture window. FollowMidiTempo is true here,
            // while the live preview sets it to false.
            var visualiserSettings = new MidiXVisualizerSettings
            {
                Renderer = settings.Renderer,
                NoteFallUs = settings.NoteFallUs,
                FollowMidiTempo = true,
                FramesPerSecond = settings.FramesPerSecond,
                PaletteName = settings.PaletteName,
                NoteBorderWidth = settings.NoteBorderWidth,
                BlackNotesAbove = settings.BlackNotesAbove,
                ShowKeyboard = settings.ShowKeyboard,
                NoteCounterText = NoteCounterTextBox.Text ?? "Played: {played}/{nc}",
                NoteCounterBackgroundColor = NoteCounterBackgroundColorBox.Text ?? "#000000",
                NoteCounterFontFamily = SelectedNoteCounterFontFamily(),
                NoteCounterMultiplier = NoteCounterMultiplierBox.Text ?? "1",
                ShowNoteCounterOverlay = IsNoteCounterOverlaySelected()
            };
            ApplyKeysLayout(visualiserSettings);
            ApplyNeonSettingsAndSave(visualiserSettings);

            // Preview and playback are stopped before the engine settings change, so the capture
            // starts from a stopped engine.
            StopPreview();
            if (engine.IsPlaying || engine.IsPaused)
            {
                engine.Stop();
            }

            engine.Settings.Speed = settings.TempoMultiplier;
            engine.Settings.Volume = (int)Math.Round(VolumeSlider.Value);
            engine.Settings.TransposeSemitones = ReadInt(TransposeBox, -24, 24, "Transpose");
            // Loop is forced off for the capture.
            engine.Settings.Loop = false;
            engine.Settings.ShowKeyboard = settings.ShowKeyboard;
            engine.SuppressMidiOutput = true;

            // _isRendering is set in the same step that _preparingRender is cleared, so the ready
            // check never sees both as false while the render is being set up.
            _isRendering = true;
            _preparingRender = false;
            // Created here and disposed in the finally. StopRenderButton_Click,
            // RenderWindow_Closing and Window_Closing cancel it.
            _renderCancellation = new CancellationTokenSource();
            var token = _renderCancellation.Token;
            // Used only in status text. Any kind not listed shows as PFA, which is also
            // SelectedRendererKind's default.
            var rendererLabel = settings.Renderer switch
            {
                MidiXRendererKind.MidiTrail => "MIDITrail EXPERIMENTAL",
                MidiXRendererKind.SynthesiaNeon => "Synthesia Neon",
                MidiXRendererKind.NoteCounter => "Note Counter",
                _ => "PFA"
            };
            SetRenderingState(true);
            RenderStatusText.Text = "Preparing the " + rendererLabel + " capture window…";
            RenderLogText.Text =
                $"Live {rendererLabel} capture: {settings.Width}×{settings.Height} → {Path.GetFullPath(outputPath)}";

            // Stored in _renderWindow so the finally can close it; the Closing hook lets the
            // user's close of this window cancel the render.
            var renderWindow = new MidiXWindow(engine, visualiserSettings, true);
            _renderWindow = renderWindow;
            renderWindow.Closing += RenderWindow_Closing;
            renderWindow.Show(this);
            renderWindow.Activate();

            // Both waits take the token, so a cancel before the renderer is ready ends here with
            // OperationCanceledException.
            await renderWindow.RendererReady.WaitAsync(token);
            await renderWindow.PrepareCaptureAsync(settings.Width, settings.Height, token);

            // Progress<T> is created on the UI thread, so its callback updates controls there even
            // though the render runs on a worker task. The lead-in count rounds up and never drops
            // below 1: 2.3 s left shows "3s", and 0.2 s or 0 shows "1s".
            var progress = new Progress<FfmpegRenderProgress>(value =>
            {
                RenderProgress.Value = value.Percent;
                RenderStatusText.Text = value.IsPreRoll
                    ? $"Capturing lead-in  •  starts in {Math.Max(1, (int)Math.Ceiling(value.PreRollRemainingSeconds))}s"
                    : $"Capturing {rendererLabel} frame {value.Frame:N0} / {value.TotalFrames:N0}  •  {value.Percent:0.0}%";
            });

            // Task.Run keeps the render loop off the UI thread. Frames come from the capture
            // window through CaptureFrameAsync, wrapped as a BgraFrameProvider.
            await Task.Run(() => FfmpegMidiRenderService.RenderAsync(
                engine, settings, new BgraFrameProvider(renderWindow.CaptureFrameAsync), progress, token), token);
            RenderProgress.Value = 100;
            RenderStatusText.Text = "Render complete";
            RenderLogText.Text = "Saved: " + Path.GetFullPath(outputPath);
        }
        catch (OperationCanceledException)
        {
            // A TaskCanceledException from the waits or the worker task also lands here, because
            // it derives from OperationCanceledException.
            RenderStatusText.Text = "Render cancelled";
            RenderLogText.Text = "The temporary video was removed.";
        }
        catch (Exception error)
        {
            RenderStatusText.Text = "Render failed";
            RenderLogText.Text = error.Message;
            await ShowErrorAsync("FFmpeg render failed", error);
        }
        finally
        {
            // The field is cleared and the Closing handler removed before Close, and
            // _closingRenderWindow stays true during Close, so closing the window here never sets
            // off a second cancel.
            var renderWindow = _renderWindow;
            _renderWindow = null;
            if (renderWindow != null)
            {
                renderWindow.Closing -= RenderWindow_Closing;
                if (renderWindow.IsVisible)
                {
                    _closingRenderWindow = true;
                    try
                    {
                        renderWindow.Close();
                    }
                    finally
                    {
                        _closingRenderWindow = false;
                    }
                }
            }

            // Disposed only after the render task has finished; later cancel paths use ?. on the
            // null field.
            _renderCancellation?.Dispose();
            _renderCancellation = null;
            _isRendering = false;
            _preparingRender = false;
            SetRenderingState(false);
            // Set by Window_Closing when the user closed the studio during a render. The posted
            // Close re-enters Window_Closing after _isRendering is false, so the full shutdown
            // runs then.
            if (_closeAfterRender)
            {
                _closeAfterRender = false;
                Dispatcher.UIThread.Post(Close);
            }
        }
    }

    /// <summary>
    /// A user close of the capture window during a render cancels it. A close with reason
    /// WindowClosing is vetoed, so the window stays open until the render loop stops and the
    /// finally closes it. Closes for other reasons, such as the owner closing, go ahead.
    /// </summary>
    private void RenderWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (!_isRendering || _closingRenderWindow)
        {
            return;
        }

        RenderStatusText.Text = "Stopping FFmpeg…";
        _renderCancellation?.Cancel();
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// The button is disabled at once so a second click cannot cancel again; SetRenderingState
    /// re-enables it only for the next render.
    /// </summary>
    private void StopRenderButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_renderCancellation == null)
        {
            return;
        }

        RenderStatusText.Text = "Stopping FFmpeg…";
        StopRenderButton.IsEnabled = false;
        _renderCancellation.Cancel();
    }

    /// <summary>
    /// The bar stays visible after a render that made progress, for example showing 100 after
    /// completion; the start of a render resets it to 0 and hidden.
    /// </summary>
    private void SetRenderingState(bool rendering)
    {
        RenderProgress.IsVisible = rendering || RenderProgress.Value > 0;
        StopRenderButton.IsEnabled = rendering;
        RefreshLoadedState();
    }

    /// <summary>
    /// Recomputes every action button from the busy flags. RefreshServerRestrictions runs last and
    /// can only narrow the result, so it must stay after these assignments.
    /// </summary>
    private void RefreshLoadedState()
    {
        var loaded = _loadedEngine != null;
        var ready = !_windowClosing && !_isLoading && !_isRendering && !_startingPreview && !_preparingRender
                    && !_updatingAudioSettings && !_editingColours;
        LoadMidiButton.IsEnabled = ready;
        UnloadMidiButton.IsEnabled = loaded && ready;
        StartPreviewButton.IsEnabled = loaded && ready && _previewWindow == null;
        StartRenderButton.IsEnabled = loaded && ready;
        EditMidiColoursButton.IsEnabled = loaded && ready;
        SelectMidiOutputButton.IsEnabled = MidiOutputDeviceBox.IsEnabled = ready;
        VisibleNoteThresholdBox.IsEnabled = AudioNoteThresholdBox.IsEnabled = AudioPlayerThreadsBox.IsEnabled = ready;
        ApplyPerformanceSettingsButton.IsEnabled = ready;
        RefreshServerRestrictions(ready);
        UpdateBackgroundMotion();
    }

    /// <summary>
    /// FindFfmpeg's result is shown in the path box and tooltip; an empty result means not found,
    /// and callers test for that.
    /// </summary>
    private string RefreshFfmpegStatus()
    {
        var detected = FfmpegMidiRenderService.FindFfmpeg();
        if (!string.IsNullOrWhiteSpace(detected))
        {
            FfmpegPathText.Text = detected;
            FfmpegStatusText.Text = "FFmpeg auto-detected";
            ToolTip.SetTip(FfmpegStatusText, detected);
            return detected;
        }

        FfmpegPathText.Text = "Not found. Add FFmpeg to PATH or set TORLARIA_FFMPEG_PATH.";
        FfmpegStatusText.Text = "FFmpeg not found";
        ToolTip.SetTip(FfmpegStatusText, "Click Setup for platform-specific installation steps.");
        return string.Empty;
    }

    private async Task<MidiEngine?> GetLoadedEngineAsync()
    {
        if (_loadedEngine != null)
        {
            return _loadedEngine;
        }

        await MidiXDialogWindow.ShowAsync(this, "MidiX Studio", "Load a MIDI file first.");
        return null;
    }

    /// <summary>
    /// Checked in this order: Synthesia Neon, MIDITrail, PFA, Note Counter, then PFA if none is
    /// checked. If more than one radio is checked, the first in this order wins.
    /// </summary>
    private MidiXRendererKind SelectedRendererKind()
    {
        return SynthesiaNeonRendererRadio.IsChecked == true
            ? MidiXRendererKind.SynthesiaNeon
            : MidiTrailRendererRadio.IsChecked == true
                ? MidiXRendererKind.MidiTrail
                : PfaRendererRadio.IsChecked == true ? MidiXRendererKind.Pfa
                : NoteCounterRendererRadio.IsChecked == true ? MidiXRendererKind.NoteCounter
                : MidiXRendererKind.Pfa;
    }

    /// <summary>
    /// True only when the Note Counter radio is checked together with one of the other three
    /// renderers. In that case SelectedRendererKind picks the other renderer and the counter is
    /// drawn as an overlay.
    /// </summary>
    private bool IsNoteCounterOverlaySelected() =>
        (PfaRendererRadio.IsChecked == true || MidiTrailRendererRadio.IsChecked == true
         || SynthesiaNeonRendererRadio.IsChecked == true)
        && NoteCounterRendererRadio.IsChecked == true;

    /// <summary>
    /// Parses trimmed text with the invariant culture. NumberStyles.Integer rejects group
    /// separators, so "1,920" fails while "1920" passes. Out-of-range or unparsable text throws
    /// with the label and range.
    /// </summary>
    private static int ReadInt(TextBox box, int minimum, int maximum, string label)
    {
        if (!int.TryParse(box.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var value) || value < minimum || value > maximum)
        {
            throw new InvalidOperationException(
                $"{label} must be between {minimum:N0} and {maximum:N0}.");
        }

        return value;
    }

    /// <summary>
    /// Passes only when Value is whole and in range and the box's text, parsed with its own
    /// NumberFormat, equals Value. Value 12 with text "12" passes; Value 12 with text "13" (not yet
    /// committed) fails and sets result to 0.
    /// </summary>
    private static bool TryReadInt(NumericUpDown box, int minimum, int maximum, out int result)
    {
        if (box.Value is decimal value && value == decimal.Truncate(value) && value >= minimum && value <= maximum
            && decimal.TryParse(box.Text, NumberStyles.Integer, box.NumberFormat, out var exactValue)
            && exactValue == value)
        {
            result = (int)value;
            return true;
        }

        result = 0;
        return false;
    }

    private static int ReadInt(NumericUpDown box, int minimum, int maximum, string label)
    {
        if (!TryReadInt(box, minimum, maximum, out var value))
        {
            throw new InvalidOperationException(
                $"{label} must be a whole number from {minimum} to {maximum}.");
        }

        return value;
    }

    /// <summary>
    /// NaN would pass the range test because every comparison with NaN is false, so NaN and
    /// infinities are rejected explicitly.
    /// </summary>
    private static double ReadDouble(TextBox box, double minimum, double maximum, string label)
    {
        if (!double.TryParse(box.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var value) || double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
        {
            throw new InvalidOperationException(
                $"{label} must be between {minimum} and {maximum}.");
        }

        return value;
    }


    /// <summary>
    /// Takes the content of a ComboBoxItem or a plain string item, trimmed; a null selection, or a
    /// blank string item, returns the fallback.
    /// </summary>
    private static string ReadComboValue(ComboBox combo, string fallback)
    {
        if (combo.SelectedItem is ComboBoxItem item)
        {
            return Convert.ToString(item.Content, CultureInfo.InvariantCulture)?.Trim() ?? fallback;
        }

        var text = combo.SelectedItem as string;
        return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
    }

    /// <summary>
    /// Converts microseconds to a clock string, with negatives clamped to zero: 95,000,000 gives
    /// "1:35", and 3,725,000,000 gives "1:02:05" once an hour is reached.
    /// </summary>
    private static string FormatDuration(long microseconds)
    {
        var time = TimeSpan.FromMilliseconds(Math.Max(0, microseconds) / 1000d);
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    private Task ShowErrorAsync(string title, Exception exception) =>
        MidiXDialogWindow.ShowAsync(this, title, exception.Message);

    /// <summary>
    /// Closing is vetoed outright while colours are being edited. During a render the close is
    /// deferred: the render is cancelled and _closeAfterRender makes the render's finally close the
    /// window again.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_editingColours)
        {
            e.Cancel = true;
            return;
        }

        // Set before the render check so the handlers still running see the window as closing and
        // skip UI refreshes.
        _windowClosing = true;
        UpdateBackgroundMotion();
        if (_isRendering)
        {
            e.Cancel = true;
            _closeAfterRender = true;
            RenderStatusText.Text = "Stopping FFmpeg before closing…";
            StopRenderButton.IsEnabled = false;
            _renderCancellation?.Cancel();
            return;
        }

        _renderCancellation?.Cancel();
        _serversWindow?.Close();
        _roomsWindow?.Close();
        if (_mpp != null)
        {
            _mpp.Changed -= ServerStateChanged;
            // Disposal is started without being awaited. The audio settings saved at connect are
            // put back before the settings saves below run.
            _ = _mpp.DisposeAsync();
            if (_beforeMppAudio != null)
            {
                _audioSettings = _beforeMppAudio;
                _beforeMppAudio = null;
            }
        }

        SaveVisualSettingsOnClose();
        SavePerformanceAudioSettingsOnClose();

        // Unloads the MIDI and frees the preview bitmaps last, after the settings saves above have
        // run.
        UnloadMidi();
        _modulePreviewBitmap?.Dispose();
        _modulePreviewBitmap = null;
        _palettePreviewBitmap?.Dispose();
        _palettePreviewBitmap = null;
    }

    private void OpenExportTabButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Finds the tab by its "Export" tag rather than its position, so tab order does not
        // matter.
        for (var index = 0; index < StudioTabs.Items.Count; index++)
        {
            if (StudioTabs.Items[index] is TabItem { Tag: "Export" })
            {
                StudioTabs.SelectedIndex = index;
                return;
            }
        }
    }

    private void ServerButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The session is created once, on first click. CanConnect reads the busy flags each time
        // it is called, so it reflects the current state.
        if (_mpp == null)
        {
            _mpp = new MppSession
            {
                CanConnect = () => !_windowClosing && !_isLoading && !_isRendering && !_startingPreview
                                   && !_preparingRender && !_updatingAudioSettings && !_editingColours
            };
            _mpp.Source.SetPalette(SelectedPaletteName());
            _mpp.Source.ShowParticipantNames = ShowParticipantNamesCheck.IsChecked == true;
            _mpp.Changed += ServerStateChanged;
        }

        if (_serversWindow != null)
        {
            _serversWindow.Activate();
            return;
        }

        _serversWindow = new MppServersWindow(_mpp);
        // Clearing the field on Closed lets the next click open a new window; while one is open,
        // clicks just activate it.
        _serversWindow.Closed += (_, _) => _serversWindow = null;
        _serversWindow.Show(this);
    }

    private void RoomsButton_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Rooms are only reachable while connected; RefreshServerRestrictions hides the button
        // otherwise.
        if (_mpp is not { Connected: true })
        {
            return;
        }
        if (_roomsWindow != null)
        {
            _roomsWindow.Activate();
            return;
        }
        _roomsWindow = new MppRoomsWindow(_mpp);
        _roomsWindow.Closed += (_, _) => _roomsWindow = null;
        _roomsWindow.Show(this);
    }

    private void ServerStateChanged()
    {
        // Changed may fire on any thread and often. The Interlocked flag lets at most one refresh
        // wait in the UI queue, and the flag is reset first inside the callback, so changes that
        // arrive during the refresh post another.
        if (Interlocked.Exchange(ref _serverRefreshPending, 1) != 0)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _serverRefreshPending, 0);
            if (_windowClosing || _mpp == null)
            {
                return;
            }
            if (_mpp.Connected)
            {
                // _beforeMppAudio doubles as the "already switched to live" marker, so only the
                // first connected refresh stops playback, saves a copy of the audio settings and
                // starts releasing the file engine's audio.
                if (_beforeMppAudio == null)
                {
                    StopPreview();
                    _loadedEngine?.Stop();
                    _beforeMppAudio = _audioSettings.Clone();
                    // The release task is awaited, with a time limit, in StartLivePreviewAsync
                    // before live audio starts.
                    _fileAudioRelease = _loadedEngine?.ReleaseAudioForLiveAsync() ?? Task.CompletedTask;
                }
                MidiStatusText.Text = "MPP Live — " + _mpp.Server?.Name + " / " + _mpp.CurrentRoom;
                MidiTitleText.Text = "MPP Live";
            }
            else if (_beforeMppAudio != null)
            {
                StopPreview();
                _audioSettings = _beforeMppAudio;
                _beforeMppAudio = null;
                MidiTitleText.Text = _loadedEngine?.Info.FileName
                    ?? "No MIDI loaded";
                MidiStatusText.Text = _mpp.Status == "Disconnected"
                    ? "MPP disconnected"
                    : "MPP: " + _mpp.Status;
            }
            RoomsButton.IsVisible = _mpp.Connected;
            // Also resyncs the mode box; the status line follows the restored settings.
            UpdateAudioOutputStatus();
            RefreshLoadedState();
        });
    }

    private void ShowParticipantNamesCheck_Changed(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignores changes raised while the window is still being set up, so they are not saved.
        if (!_componentReady)
        {
            return;
        }

        _visualSettings.ShowParticipantNames = ShowParticipantNamesCheck.IsChecked == true;
        if (_mpp != null)
        {
            _mpp.Source.ShowParticipantNames = _visualSettings.ShowParticipantNames;
        }
        SaveVisualSettings(_visualSettings);
    }

    /// <summary>
    /// Opens a visualiser fed by the MPP session's engine. It uses the shared busy flag
    /// _startingPreview, and activates an existing preview window instead of opening a second one.
    /// </summary>
    private async Task StartLivePreviewAsync()
    {
        if (_mpp is not { Connected: true } || _startingPreview)
        {
            return;
        }
        if (_previewWindow != null)
        {
            _previewWindow.Activate();
            return;
        }
        _startingPreview = true;
        RefreshLoadedState();
        try
        {
            var settings = _visualSettings.Clone();
            settings.Renderer = SelectedRendererKind();
            settings.PaletteName = SelectedPaletteName();
            // In live mode the same box sets how much note history is shown, again in milliseconds
            // converted to microseconds.
            settings.NoteFallUs = ReadInt(NoteFallBox, 100, 30000, "History window") * 1000L;
            settings.FollowMidiTempo = false;
            settings.NoteBorderWidth = BorderSlider.Value;
            settings.BlackNotesAbove = BlackAboveCheck.IsChecked == true;
            settings.ShowKeyboard = KeyboardCheck.IsChecked == true;
            settings.ShowNoteCounterOverlay = IsNoteCounterOverlaySelected();
            ApplyKeysLayout(settings);
            ApplyNeonSettingsAndSave(settings);
            _mpp.Source.SetPalette(settings.PaletteName);
            _mpp.Source.Volume = VolumeSlider.Value / 127d;
            _mpp.Source.ShowParticipantNames = ShowParticipantNamesCheck.IsChecked == true;
            // WaitAsync throws TimeoutException after 15 seconds; the catch shows it and stops the
            // preview.
            await _fileAudioRelease.WaitAsync(TimeSpan.FromSeconds(15));
            await _mpp.StartPreviewAsync(_audioSettings);
            // The session can disconnect, or the window start closing, during the awaits; the
            // preview is then stopped instead of opening a window.
            if (_windowClosing || !_mpp.Connected)
            {
                _mpp.StopPreview();
                return;
            }
            _livePreview = true;
            _previewWindow = new MidiXWindow(_mpp.Engine, settings);
            _previewWindow.Closed += LivePreviewClosed;
            _previewWindow.Show(this);
            StopPreviewButton.IsEnabled = true;
            MidiStatusText.Text = MidiXAppHost.CompatibilityMode
                ? "MPP Live — audio only (software fallback)"
                : "MPP Live Preview";
        }
        catch (Exception error)
        {
            _mpp.StopPreview();
            CloseLivePreview();
            if (!_windowClosing)
            {
                await MidiXDialogWindow.ShowAsync(this,
                    "MPP Live Preview", error.Message);
            }
        }
        finally
        {
            _startingPreview = false;
            if (!_windowClosing)
            {
                RefreshLoadedState();
            }
        }
    }

    private void LivePreviewClosed(object? sender, EventArgs e)
    {
        // The sender check ignores a Closed event from a window that is no longer the current
        // preview.
        if (_livePreview && sender == _previewWindow)
        {
            CompleteLivePreview();
        }
    }

    private void CloseLivePreview()
    {
        if (!_livePreview)
        {
            return;
        }
        // CompleteLivePreview runs before Close and unhooks LivePreviewClosed, so the completion
        // does not run a second time when the window closes.
        var window = _previewWindow;
        CompleteLivePreview();
        window?.Close();
    }

    /// <summary>
    /// Resets the live-preview state and stops the session's preview; it does not close the window
    /// itself.
    /// </summary>
    private void CompleteLivePreview()
    {
        _livePreview = false;
        if (_previewWindow != null)
        {
            _previewWindow.Closed -= LivePreviewClosed;
        }
        _previewWindow = null;
        _mpp?.StopPreview();
        StopPreviewButton.IsEnabled = false;
        if (!_windowClosing)
        {
            RefreshLoadedState();
        }
    }

    /// <summary>
    /// Applied after RefreshLoadedState and only ever disables. "remote" means the session is busy
    /// but not connected. In either state the file loading, editing, rendering and export controls
    /// are turned off.
    /// </summary>
    private void RefreshServerRestrictions(bool ready)
    {
        var connected = _mpp?.Connected == true;
        var remote = _mpp?.Busy == true && !connected;
        ServerButton.IsEnabled = ready;
        RoomsButton.IsVisible = connected;
        RoomsButton.IsEnabled = connected && _mpp?.Busy != true && ready;
        if (connected)
        {
            LoadMidiButton.IsEnabled = UnloadMidiButton.IsEnabled = EditMidiColoursButton.IsEnabled = false;
            StartPreviewButton.IsEnabled = ready && _previewWindow == null;
            StartPreviewButton.Content = "Start MPP Live Preview";
            StartRenderButton.IsEnabled = OpenExportTabButton.IsEnabled = false;
        }
        else
        {
            StartPreviewButton.Content = "Start Preview";
            OpenExportTabButton.IsEnabled = ready;
        }
        if (remote)
        {
            LoadMidiButton.IsEnabled = UnloadMidiButton.IsEnabled = EditMidiColoursButton.IsEnabled = false;
            StartPreviewButton.IsEnabled = StartRenderButton.IsEnabled = OpenExportTabButton.IsEnabled = false;
            SelectMidiOutputButton.IsEnabled = MidiOutputDeviceBox.IsEnabled = false;
        }
        foreach (var tab in StudioTabs.Items.OfType<TabItem>())
        {
            if (Equals(tab.Tag, "Export"))
            {
                tab.IsEnabled = !connected && !remote;
            }
        }
        // Speed, transpose and loop apply to file playback, so they are locked while connected.
        SpeedSlider.IsEnabled = TransposeBox.IsEnabled = LoopCheck.IsEnabled = !connected;
    }
}
