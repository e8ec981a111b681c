/*
 * Shows a modal Avalonia window that edits a private copy of the audio settings and passes a
 * finished copy to the caller's apply callback. The constructor fills the controls from that copy
 * and wires the volume slider and offset box to the running engine, so an audio file can be tuned
 * while it plays. A 500 ms timer polls the engine's diagnostics once the window has opened.
 * ApplyAsync reads every control into a fresh clone, normalizes it and awaits the callback while a
 * busy flag blocks closing. On close without a successful apply, any volume or offset that was
 * tuned live is put back on the engine.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
using static TORLARIA.Core.MidiX.UI.MidiXColourEditorDialog.Dialog;

namespace TORLARIA.Core.MidiX.UI;

internal static partial class MidiXAudioSettingsDialog
{
    /// <summary>
    /// Edits a clone of current and hands it to apply. A successful apply closes the dialog; a
    /// throwing one leaves it open with the message. live limits the modes to those MPP Live
    /// supports.
    /// </summary>
    public static Task ShowAsync(Window owner, MidiAudioSettings current, Func<MidiAudioSettings, Task> apply, MidiEngine? engine, bool live)
        => new Dialog(current, apply, engine, live).ShowDialog(owner);

    private sealed class Dialog : Window
    {
        /// <summary>
        /// Working copy; only DeviceChanged writes to it, so ApplyAsync starts from the opening
        /// values plus the chosen device.
        /// </summary>
        private readonly MidiAudioSettings _settings;
        private readonly Func<MidiAudioSettings, Task> _apply;
        private readonly MidiEngine? _engine;
        private readonly ComboBox _mode = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly ComboBox _device = new() { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "No MIDI output devices were found" };
        private readonly ComboBox _policy = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly TextBox _audioFile = new() { PlaceholderText = "WAV, MP3 or FLAC file" };
        private readonly TextBox _midiFile = new() { PlaceholderText = "MIDI file played as the audio stream" };
        private readonly CheckBox _midiFileKdmapi = new() { Content = "Play the MIDI file through KDMAPI (otherwise through the MIDI output device)" };
        private readonly Slider _volume = new() { Minimum = 0, Maximum = 100 };
        /// <summary>
        /// Allows up to 86,400,000 ms, one full day, either way in 10 ms steps.
        /// </summary>
        private readonly NumericUpDown _offset = Number(-86_400_000, 86_400_000, 10);
        /// <summary>
        /// Queue capacity runs from 256 to 262,144 in steps of 256.
        /// </summary>
        private readonly NumericUpDown _queue = Number(256, 262_144, 256);
        private readonly NumericUpDown _latency = Number(10, 5000, 10);
        private readonly TextBlock _status = Text(), _error = Text();
        private readonly StackPanel _body, _deviceSection, _audioFileSection, _midiFileSection;
        private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// The engine's file volume and offset at open, put back on close unless Apply succeeded,
        /// because the sliders change them live.
        /// </summary>
        private readonly double _engineVolume, _engineOffset;
        /// <summary>
        /// _busy blocks re-entry, Escape and closing; _applied skips the restore on close; the two
        /// tuned flags limit the restore to values the user actually moved.
        /// </summary>
        private bool _busy, _applied, _volumeTuned, _offsetTuned;

        internal Dialog(MidiAudioSettings current, Func<MidiAudioSettings, Task> apply, MidiEngine? engine, bool live)
        {
            // Cloned so edits never touch the caller's object until apply runs.
            _settings = current.Clone();
            _apply = apply;
            _engine = engine;
            // With no engine these stay 0, but the Closed handler returns before using them.
            _engineVolume = engine?.AudioSettings.FileVolume ?? 0;
            _engineOffset = engine?.AudioSettings.AudioOffsetMs ?? 0;
            Title = "MidiX Audio Settings"; Width = 640; MinWidth = 480; MaxHeight = 960;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#11131D")); Foreground = Brushes.White;

            // Under MPP Live a mode the game's audio chain cannot play is shown as Silent.
            List<ComboBoxItem> modes = CreateModeItems(live);
            _mode.ItemsSource = modes;
            // A saved mode that is not among the items falls back to the first item.
            _mode.SelectedItem = modes.FirstOrDefault(item => Equals(item.Tag, _settings.Mode)) ?? modes[0];
            _mode.SelectionChanged += (_, _) => RefreshSections();

            _policy.ItemsSource = Enum.GetValues<AudioOverloadPolicy>()
                .Select(policy => new ComboBoxItem { Content = PolicyLabel(policy), Tag = policy }).ToArray();
            // The items come from the same GetValues order, so the index matches; an undefined
            // policy gives -1, no selection, and ApplyAsync then uses DropAndPanic.
            _policy.SelectedIndex = Array.IndexOf(Enum.GetValues<AudioOverloadPolicy>(), _settings.OverloadPolicy);

            _audioFile.Text = _settings.AudioFilePath;
            _midiFile.Text = _settings.MidiPlaybackFilePath;
            _midiFileKdmapi.IsChecked = _settings.MidiFileUseKdmapi;
            _midiFileKdmapi.IsCheckedChanged += (_, _) => RefreshSections();
            // Stored volume is a 0-1 fraction and the slider shows percent: 0.75 becomes 75.
            _volume.Value = _settings.FileVolume * 100;
            _offset.Value = (decimal)_settings.AudioOffsetMs;
            _queue.Value = _settings.QueueCapacity;
            _latency.Value = _settings.MaxSchedulingLatencyMs;
            var volumeText = Hint($"{_volume.Value:0}%");
            // Volume and offset reach a given engine at once, so an audio file can be tuned while
            // it plays.
            _volume.ValueChanged += (_, _) =>
            {
                volumeText.Text = $"{_volume.Value:0}%";
                _volumeTuned = true;
                // Converts back to a fraction, 75 to 0.75, matching the stored form.
                _engine?.SetAudioFileVolume(_volume.Value / 100);
            };
            _offset.ValueChanged += (_, _) =>
            {
                _offsetTuned = true;
                // An empty box counts as a 0 ms offset.
                _engine?.SetAudioOffset((double)(_offset.Value ?? 0));
            };
            // The first listing runs on the UI thread; the refresh button runs it on the thread
            // pool and fills the list after the await.
            ShowDevices(MidiEngine.GetMidiOutputDevices());

            var refreshDevices = Button("Refresh devices");
            refreshDevices.Click += async (_, _) => ShowDevices(await Task.Run(MidiEngine.GetMidiOutputDevices));
            var browseAudio = Button("Browse…");
            browseAudio.Click += async (_, _) => await BrowseAsync(_audioFile, "Select an audio file",
                new FilePickerFileType("Audio files") { Patterns = ["*.wav", "*.mp3", "*.flac"], MimeTypes = ["audio/wav", "audio/mpeg", "audio/flac"] });
            var browseMidi = Button("Browse…");
            browseMidi.Click += async (_, _) => await BrowseAsync(_midiFile, "Select MIDI file for audio playback",
                MidiXStudioWindow.MidiFileType);
            var cancel = Button("Cancel");
            cancel.Click += (_, _) => Close();
            var applyButton = Button("Apply", true);
            applyButton.IsDefault = true;
            applyButton.Click += async (_, _) => await ApplyAsync();

            _deviceSection = Section("MIDI output device", Row("Device", WithButton(_device, refreshDevices)),
                Hint("Used by System MIDI, and by MIDI File when KDMAPI is off."));
            _audioFileSection = Section("Audio file", Row("File", WithButton(_audioFile, browseAudio)),
                Row("Volume", WithLabel(_volume, volumeText)), Row("Offset (ms)", _offset),
                Hint("A positive offset starts the recording later than the score. Volume and offset apply to the playing file at once."));
            _midiFileSection = Section("MIDI file", Row("File", WithButton(_midiFile, browseMidi)), _midiFileKdmapi);
            // Under live sessions the file-based sections are hidden, not just disabled.
            _audioFileSection.IsVisible = _midiFileSection.IsVisible = !live;
            _error.Foreground = new SolidColorBrush(Color.Parse("#FF8F8F"));

            _body = new StackPanel
            {
                Spacing = 18,
                Children =
                {
                    new TextBlock { Text = "Audio Settings", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    Section("Output", Row("Mode", _mode), _status),
                    _deviceSection,
                    _audioFileSection,
                    _midiFileSection,
                    Section("Overload", Row("Policy", _policy), Row("Queue capacity", _queue), Row("Max latency (ms)", _latency),
                        Hint("What happens when the output cannot keep up: Drop and Panic clears the queue and resumes, Disable Audio stays off until settings are applied again.")),
                    _error,
                    Buttons(cancel, applyButton)
                }
            };
            Content = new Border
            {
                Padding = new Thickness(24), BorderBrush = new SolidColorBrush(Color.Parse("#424760")), BorderThickness = new Thickness(1),
                Child = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
            };
            // Sets the initial enabled state and status text; the timer only starts once the
            // window has opened.
            RefreshSections();
            RefreshStatus();
            _statusTimer.Tick += (_, _) => RefreshStatus();
            Opened += (_, _) => _statusTimer.Start();
            KeyDown += (_, e) =>
            {
                // Escape is ignored while apply runs, matching the Closing guard.
                if (e.Key == Key.Escape && !_busy) { e.Handled = true; Close(); }
            };
            // The window stays open while apply runs, so its result is always shown.
            Closing += (_, e) => e.Cancel = _busy;
            // Stops polling, then restores the engine values unless apply succeeded or there is no
            // engine.
            Closed += (_, _) =>
            {
                _statusTimer.Stop();
                if (_applied || _engine is null) return;
                if (_volumeTuned) _engine.SetAudioFileVolume(_engineVolume);
                if (_offsetTuned) _engine.SetAudioOffset(_engineOffset);
            };
        }

        /// <summary>
        /// Anything other than a tagged mode item, such as no selection, reads as Silent.
        /// </summary>
        private MidiAudioMode SelectedMode => (_mode.SelectedItem as ComboBoxItem)?.Tag is MidiAudioMode mode ? mode : MidiAudioMode.Silent;

        private void ShowDevices(IReadOnlyList<MidiOutputDeviceInfo> devices)
        {
            // Matching is on the device's own Index. A saved device that is not listed keeps its
            // stored index and name until another device is picked.
            _device.SelectionChanged -= DeviceChanged;
            _device.ItemsSource = devices;
            // No match leaves the selection empty; DeviceChanged ignores that.
            _device.SelectedItem = devices.FirstOrDefault(device => device.Index == _settings.MidiOutputIndex);
            _device.SelectionChanged += DeviceChanged;
        }

        private void DeviceChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_device.SelectedItem is not MidiOutputDeviceInfo device) return;
            // Index and name are stored together so the saved device stays identified by both.
            _settings.MidiOutputIndex = device.Index;
            _settings.MidiOutputName = device.Name;
        }

        private void RefreshSections()
        {
            MidiAudioMode mode = SelectedMode;
            // && binds tighter than ||: the device is used by System MIDI, or by MIDI File when
            // the KDMAPI box is not checked (an indeterminate box counts as unchecked).
            _deviceSection.IsEnabled = mode == MidiAudioMode.SystemMidi
                || mode == MidiAudioMode.MidiFile && _midiFileKdmapi.IsChecked != true;
            _audioFileSection.IsEnabled = mode == MidiAudioMode.AudioFile;
            _midiFileSection.IsEnabled = mode == MidiAudioMode.MidiFile;
        }

        private void RefreshStatus()
        {
            if (_engine is null)
            {
                _status.Text = "No song is loaded. The settings apply when playback starts.";
                return;
            }
            MidiAudioDiagnostics audio = _engine.AudioDiagnostics;
            // Adds queue depth, peak, latency and event counts on a second line under the engine's
            // status text.
            _status.Text = audio.Status + $"\nQueue {audio.QueueDepth:N0} (peak {audio.QueueHighWatermark:N0}) · latency {audio.SchedulingLatencyMs:0} ms · sent {audio.SentEvents:N0} · dropped {audio.DroppedEvents:N0}";
        }

        private async Task BrowseAsync(TextBox target, string title, FilePickerFileType type)
        {
            // The given type is offered first, with an all-files filter as an alternative.
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = [type, FilePickerFileTypes.All]
            });
            IStorageFile? file = files.FirstOrDefault();
            if (file is null) return;
            // A picked item without a local path leaves the text box unchanged and shows an error
            // instead.
            string? path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
                _error.Text = "The selected item is not exposed as a local file by this storage provider.";
            else
                target.Text = path;
        }

        private async Task ApplyAsync()
        {
            // Guards against a second click while the callback is still running.
            if (_busy) return;
            // Starts from the working copy so fields without controls, such as the device, carry
            // over.
            MidiAudioSettings settings = _settings.Clone();
            settings.Mode = SelectedMode;
            settings.AudioFilePath = _audioFile.Text?.Trim() ?? "";
            settings.MidiPlaybackFilePath = _midiFile.Text?.Trim() ?? "";
            settings.MidiFileUseKdmapi = _midiFileKdmapi.IsChecked == true;
            settings.FileVolume = _volume.Value / 100;
            settings.AudioOffsetMs = (double)(_offset.Value ?? 0);
            // A missing or untagged selection falls back to DropAndPanic.
            settings.OverloadPolicy = (_policy.SelectedItem as ComboBoxItem)?.Tag is AudioOverloadPolicy policy ? policy : AudioOverloadPolicy.DropAndPanic;
            // An empty number box keeps the value already in the clone.
            settings.QueueCapacity = (int)(_queue.Value ?? settings.QueueCapacity);
            settings.MaxSchedulingLatencyMs = (int)(_latency.Value ?? settings.MaxSchedulingLatencyMs);
            // Settings are normalized before the callback sees them.
            settings.Normalize();

            SetBusy(true);
            _error.Text = "Applying " + DescribeMode(settings.Mode) + "…";
            try
            {
                await _apply(settings);
                // Set only after the callback returns without throwing, so a failure leaves the
                // live tuning to be restored.
                _applied = true;
            }
            catch (Exception error)
            {
                // The message replaces the "Applying" text and the dialog stays open for another
                // try.
                _error.Text = "Could not apply audio settings: " + error.Message;
            }
            finally
            {
                SetBusy(false);
                // Shows the engine's state right after the new settings took effect or failed.
                RefreshStatus();
            }
            // Closed only after the finally block cleared _busy; closing earlier would be
            // cancelled by the Closing handler.
            if (_applied) Close();
        }

        private void SetBusy(bool busy)
        {
            // Disabling the body also disables the Cancel and Apply buttons, since both sit inside
            // it.
            _busy = busy; _body.IsEnabled = !busy; Cursor = busy ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
        }

        /// <summary>
        /// The default arm covers DropAndPanic and any value not listed.
        /// </summary>
        private static string PolicyLabel(AudioOverloadPolicy policy) => policy switch
        {
            AudioOverloadPolicy.DisableAudio => "Disable audio",
            AudioOverloadPolicy.CoordinateVideoClock => "Coordinate with video clock",
            AudioOverloadPolicy.DoNothing => "Do nothing (keep every event)",
            _ => "Drop and panic"
        };

        /// <summary>
        /// FormatString "0" shows whole numbers, matching the int casts in ApplyAsync.
        /// </summary>
        private static NumericUpDown Number(int minimum, int maximum, int increment) => new()
        {
            Minimum = minimum, Maximum = maximum, Increment = increment, FormatString = "0",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        private static Grid WithButton(Control control, Button button)
        {
            // The control fills the star column and the button takes only the width it needs.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            grid.Children.Add(control);
            Grid.SetColumn(button, 1); grid.Children.Add(button); return grid;
        }
        private static Grid WithLabel(Control control, TextBlock label)
        {
            // The label gets a fixed 48-pixel column so the slider does not resize as the percent
            // text changes.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,48"), ColumnSpacing = 8 };
            label.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(control);
            Grid.SetColumn(label, 1); grid.Children.Add(label); return grid;
        }
    }
}
