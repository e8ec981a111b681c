/*
 * A modal Avalonia window edits the engine's per-track, per-channel solid colour table, lists the
 * source MIDI colour events, and can start a preview or export a coloured copy. The constructor
 * snapshots the current edits and builds the controls. Changing the track or channel calls
 * RefreshAssignment, which asks the engine for the colour at the current playback position. One
 * hex box and four component boxes mirror each other through DisplayColour, and a flag stops their
 * change handlers from feeding back. Apply, remove and reset write straight to the engine, and
 * closing puts the snapshot back unless Done was pressed.
 */
using System.Globalization;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace TORLARIA.Core.MidiX.UI;

internal static class MidiXColourEditorDialog
{
    /// <summary>
    /// Builds a fresh dialog and shows it modally over the owner; the returned task completes when
    /// the dialog closes.
    /// </summary>
    internal static Task ShowAsync(Window owner, MidiEngine engine,
        Func<Window, Task> preview, bool canPreview) => new Dialog(engine, preview, canPreview).ShowDialog(owner);

    /// <summary>
    /// Combo box item for a track; with no item template set, ToString supplies the shown text,
    /// turning the zero-based index into a one-based label, e.g. index 0 with name "Piano" gives
    /// "Track 1 — Piano".
    /// </summary>
    private sealed record TrackChoice(int Index, string Name)
    {
        public override string ToString() => string.IsNullOrWhiteSpace(Name)
            ? $"Track {Index + 1}" : $"Track {Index + 1} — {Name}";
    }

    /// <summary>
    /// Window holding all editor state; each selection, colour and save action goes through the
    /// engine's Colours object rather than a local copy.
    /// </summary>
    internal sealed class Dialog : Window
    {
        /// <summary>
        /// Tag value and event channel number meaning "every channel of the track"; real channels
        /// use 0–15, so 127 cannot clash with them.
        /// </summary>
        private const int AllChannels = 127;
        private readonly MidiEngine _engine;
        private readonly Func<Window, Task> _preview;
        /// <summary>
        /// Edits as they stood when the window opened, restored by the Closed handler on any close
        /// other than Done.
        /// </summary>
        private readonly MidiColourEdit[] _originalEdits;
        private readonly ComboBox _track = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly ComboBox _channel = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        /// <summary>
        /// Starting text matches the colour passed to DisplayColour in the constructor: 192, 132,
        /// 252, 255 is C0 84 FC FF.
        /// </summary>
        private readonly TextBox _hex = new() { Text = "#C084FCFF", FontFamily = new FontFamily("Cascadia Code, Consolas") };
        /// <summary>
        /// Order is red, green, blue, alpha; DisplayColour and TryReadComponents both rely on these
        /// positions.
        /// </summary>
        private readonly TextBox[] _rgba = [new(), new(), new(), new()];
        private readonly Border _swatch = new() { Height = 42, CornerRadius = new CornerRadius(4) };
        private readonly TextBlock _assignment = Text(), _message = Text();
        private readonly StackPanel _body;
        /// <summary>
        /// _syncingColour is true only inside DisplayColour, _busy only during preview or save, and
        /// _keepChanges is set only by Done.
        /// </summary>
        private bool _syncingColour, _busy, _keepChanges;

        internal Dialog(MidiEngine engine, Func<Window, Task> preview, bool canPreview)
        {
            _engine = engine;
            _preview = preview;
            // Taken before any control can change the colour table, so the snapshot is the true
            // starting state.
            _originalEdits = engine.Colours.GetEdits();
            Title = "MidiX MIDI Colours"; Width = 760; Height = 840; MinWidth = 600; MinHeight = 450;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.Parse("#11131D")); Foreground = Brushes.White;

            // TrackNames can be shorter than TrackCount; missing names become empty strings, which
            // TrackChoice shows as a bare "Track n".
            _track.ItemsSource = Enumerable.Range(0, engine.Info.TrackCount)
                .Select(index => new TrackChoice(index,
                    index < engine.TrackNames.Length ? engine.TrackNames[index] : string.Empty)).ToArray();
            // The all-channels item sits at index 0, so MIDI channel n sits at index n + 1; the
            // event list handler depends on this layout.
            _channel.Items.Add(new ComboBoxItem { Content = "All channels in this track", Tag = AllChannels });
            for (var channel = 0; channel < 16; channel++)
                _channel.Items.Add(new ComboBoxItem { Content = $"Channel {channel + 1} (MIDI {channel})", Tag = channel });
            _track.SelectionChanged += (_, _) => RefreshAssignment();
            _channel.SelectionChanged += (_, _) => RefreshAssignment();
            // Avalonia raises TextChanged after the change, once _syncingColour is already clear,
            // so each box also ignores text that already matches the other side.
            _hex.TextChanged += (_, _) =>
            {
                // Acts only on a complete hex value that differs from the boxes, and passes false
                // so the user's own text, such as lowercase or six digits, is not rewritten while
                // typing.
                if (!_syncingColour && TryReadHex(_hex.Text, out var parsed)
                    && !(TryReadComponents(out var shown) && shown.Equals(parsed))) DisplayColour(parsed, false);
            };
            foreach (var colourBox in _rgba)
                colourBox.TextChanged += (_, _) =>
                {
                    // Any box that does not parse as a byte, such as "300" or an empty box, leaves
                    // the hex field untouched until all four are valid again.
                    if (!_syncingColour && TryReadComponents(out var parsed)
                        && !(TryReadHex(_hex.Text, out var shown) && shown.Equals(parsed))) DisplayColour(parsed, true);
                };
            DisplayColour(new MidiColour(192, 132, 252, 255));

            var apply = Button("Apply colour", true);
            apply.Click += (_, _) => ApplyColour();
            var remove = Button("Use automatic colour");
            // Drops the custom colour for the selected track and channel, then re-reads the table
            // so the label shows what now applies.
            remove.Click += (_, _) =>
            {
                if (!TryGetSelection(out var track, out var channel)) return;
                _engine.Colours.RemoveColour(track, channel);
                RefreshAssignment();
                _message.Text = "Custom colours removed for this selection. Notes use the existing automatic palette.";
            };
            var reset = Button("Reset all edits");
            // RefreshAssignment runs after the reset so the label and picker reflect the table as
            // the engine now reports it.
            reset.Click += (_, _) => { _engine.Colours.ResetEdits(); RefreshAssignment(); _message.Text = "Edits reset. The original MIDI colour metadata is active again."; };
            var previewButton = Button("Preview");
            previewButton.IsEnabled = canPreview;
            previewButton.Click += async (_, _) => await PreviewAsync();
            if (!canPreview) ToolTip.SetTip(previewButton, "Visual preview is unavailable in GPU software fallback mode.");
            var save = Button("Save MIDI copy…", true);
            save.Click += async (_, _) => await SaveAsync();
            var cancel = Button("Cancel changes");
            // Closes without setting _keepChanges, so the Closed handler puts the opening snapshot
            // back.
            cancel.Click += (_, _) => Close();
            var done = Button("Done");
            // The flag must be set before Close, because the Closed handler reads it.
            done.Click += (_, _) => { _keepChanges = true; Close(); };

            var rgbRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 10 };
            string[] labels = ["Red", "Green", "Blue", "Alpha"];
            for (var column = 0; column < _rgba.Length; column++)
            {
                var cell = new StackPanel { Spacing = 5, Children = { Hint(labels[column]), _rgba[column] } };
                Grid.SetColumn(cell, column); rgbRow.Children.Add(cell);
            }

            // Bound to the engine's source colour events; each row converts microseconds to
            // seconds, e.g. TimeUs 1_500_000 shows as "1.5s".
            var metadata = new ListBox
            {
                ItemsSource = engine.Colours.Events, Height = 180,
                Background = new SolidColorBrush(Color.Parse("#0B0D14")),
                ItemTemplate = new FuncDataTemplate<MidiColourEvent>((value, _) =>
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("30,*"), ColumnSpacing = 10 };
                    row.Children.Add(new Border { Height = 22, Width = 30, CornerRadius = new CornerRadius(3), Background = Brush(value.Colour) });
                    var text = new TextBlock
                    {
                        Text = $"Track {value.TrackIndex + 1} · {ChannelLabel(value.Channel)} · tick {value.Tick:N0} · {value.TimeUs / 1_000_000.0:0.###}s · {Hex(value.Colour)}",
                        FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#D7D4E2")), VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(text, 1); row.Children.Add(text); return row;
                })
            };
            // Changing the combo indexes fires RefreshAssignment, which may load the engine's
            // current colour into the picker. The event's colour is therefore shown afterwards,
            // and the last refresh passes false so only the label is updated.
            metadata.SelectionChanged += (_, _) =>
            {
                if (metadata.SelectedItem is not MidiColourEvent selected) return;
                _track.SelectedIndex = selected.TrackIndex;
                _channel.SelectedIndex = selected.Channel == AllChannels ? 0 : selected.Channel + 1;
                DisplayColour(selected.Colour);
                RefreshAssignment(false);
            };

            // Kept as a field so SetBusy can disable every control at once during preview or save.
            _body = new StackPanel
            {
                Spacing = 18,
                Children =
                {
                    new TextBlock { Text = "MIDI colours", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    Text("Choose a track and channel, then apply a solid colour. Changes appear in preview; your source MIDI is unchanged."),
                    Section("Selection", Row("MIDI track", _track), Row("MIDI channel", _channel), _assignment),
                    Section("Solid colour", rgbRow, Row("Hex RGBA", _hex), _swatch,
                        Hint("RGB and alpha use 0–255. Hex accepts #RRGGBB or #RRGGBBAA, with alpha last. Alpha 0 is transparent."),
                        Buttons(remove, apply)),
                    Hint("Edits start at tick 0 and replace colour changes for the selected track/channel. To give separate groups of notes different colours, use separate tracks or channels."),
                    Section($"Original MIDI colour events ({engine.Colours.Events.Count:N0})", metadata,
                        Hint(engine.Colours.Events.Count == 0
                            ? "This MIDI has no compatible solid-colour metadata. Its automatic palette is unchanged until you apply an edit."
                            : "Select an event to inspect its original colour and target. This list shows source metadata; edits are shown above.")),
                    _message,
                    Buttons(reset, previewButton, save),
                    Hint("Save creates a separate .mid file and preserves the musical events. Colours affect visualization only. Done keeps edits for this session; Cancel restores the edits present when this window opened."),
                    Buttons(cancel, done)
                }
            };
            Content = new Border
            {
                Padding = new Thickness(24), BorderBrush = new SolidColorBrush(Color.Parse("#424760")), BorderThickness = new Thickness(1),
                Child = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
            };
            // The combos start at index -1, so these assignments fire their handlers; the explicit
            // refresh then fills the label and picker for track 1, all channels.
            _track.SelectedIndex = 0; _channel.SelectedIndex = 0; RefreshAssignment();
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && !_busy) { e.Handled = true; Close(); }
            };
            // Keeps the window open while a preview or save is running, covering Escape, Cancel,
            // Done and the title bar.
            Closing += (_, e) => e.Cancel = _busy;
            Closed += (_, _) =>
            {
                // Any close without Done, including Escape and the title bar, discards this
                // session's edits by restoring the snapshot.
                if (!_keepChanges) _engine.Colours.ReplaceEdits(_originalEdits);
            };
        }

        /// <summary>
        /// Yields -1 for a side with no selection or a non-integer tag; otherwise channel is 0–15
        /// or AllChannels.
        /// </summary>
        private bool TryGetSelection(out int track, out int channel)
        {
            track = (_track.SelectedItem as TrackChoice)?.Index ?? -1;
            channel = (_channel.SelectedItem as ComboBoxItem)?.Tag is int value ? value : -1;
            return track >= 0 && channel >= 0;
        }

        /// <summary>
        /// For the all-channels selection, channel 0 stands for the track and channels 1–15 are
        /// compared with it. Any mismatch, including one set colour against an automatic one,
        /// counts as ambiguous. The picker is loaded only when exactly one explicit colour applies,
        /// e.g. "At 2.5s: #FF0000FF".
        /// </summary>
        private void RefreshAssignment(bool loadPicker = true)
        {
            if (!TryGetSelection(out var track, out var channel)) return;
            var position = _engine.PositionUs;
            var colour = _engine.Colours.GetColour(track, channel == AllChannels ? 0 : channel, position);
            // Nullable.Equals treats two nulls as equal, so a track that is fully automatic is not
            // reported as mixed.
            var ambiguous = channel == AllChannels && Enumerable.Range(1, 15)
                .Any(other => !Nullable.Equals(colour, _engine.Colours.GetColour(track, other, position)));
            var display = ambiguous ? "Multiple channel colours" : colour is null ? "Automatic palette" : Hex(colour.Value);
            _assignment.Text = $"At {position / 1_000_000.0:0.###}s: {display}";
            if (loadPicker && colour is not null && !ambiguous) DisplayColour(colour.Value);
        }

        /// <summary>
        /// Both inputs must parse and agree; the handlers keep them in step, so a mismatch means
        /// one side still holds unfinished or invalid text. AllChannels is passed through to
        /// SetColour unchanged.
        /// </summary>
        private void ApplyColour()
        {
            if (!TryGetSelection(out var track, out var channel)) return;
            if (!TryReadHex(_hex.Text, out var fromHex) || !TryReadComponents(out var fromRgba) || !fromHex.Equals(fromRgba))
            {
                _message.Text = "Enter valid RGB/alpha values from 0 to 255, or a six/eight-digit hexadecimal colour."; return;
            }
            _engine.Colours.SetColour(track, channel, fromHex);
            RefreshAssignment();
            _message.Text = $"Applied {Hex(fromHex)} to track {track + 1}, {ChannelLabel(channel)}. Preview updates immediately.";
        }

        /// <summary>
        /// Disables the form while the preview callback runs and reports any exception as a message
        /// instead of letting it escape the click handler.
        /// </summary>
        private async Task PreviewAsync()
        {
            SetBusy(true);
            try { await _preview(this); }
            catch (Exception error) { _message.Text = "Could not start preview: " + error.Message; }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Prompts for a new file, checks the path, and writes the engine's colours there on a
        /// worker thread. Every failure, including the rule checks below, is raised as an exception
        /// and ends up in the message line.
        /// </summary>
        private async Task SaveAsync()
        {
            SetBusy(true);
            try
            {
                var sourcePath = _engine.SourcePath;
                var suggested = Path.GetFileNameWithoutExtension(sourcePath) + "-coloured.mid";
                // The picker's overwrite prompt is off because existing files are rejected below
                // anyway.
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save a new MIDI file with colours",
                    DefaultExtension = "mid",
                    SuggestedFileName = suggested,
                    ShowOverwritePrompt = false,
                    FileTypeChoices = [new FilePickerFileType("MIDI file") { Patterns = ["*.mid"], MimeTypes = ["audio/midi"] }]
                });
                // Null means the picker was cancelled; the finally block still clears the busy
                // state.
                if (file is null) return;
                var path = file.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Choose a file stored on this computer.");
                // A bare name such as "song" becomes "song.mid", while "song.txt" is left as is
                // and rejected by the next check.
                if (string.IsNullOrWhiteSpace(Path.GetExtension(path))) path += ".mid";
                if (!string.Equals(Path.GetExtension(path), ".mid", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Use the .mid extension for the new MIDI file.");
                // Full paths are compared case-insensitively, so "Song.MID" beside a source named
                // "song.mid" is still refused.
                if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Choose a different filename to keep the source MIDI unchanged.");
                if (File.Exists(path)) throw new InvalidOperationException("That file already exists. Choose a new filename; MIDI colour export creates a separate file.");
                _message.Text = "Saving MIDI copy…";
                // Runs the write off the UI thread so the window stays responsive while the wait
                // cursor is shown.
                await Task.Run(() => MidiFileWriter.WriteColours(path, _engine));
                _message.Text = "Saved MIDI copy: " + path;
            }
            catch (Exception error) { _message.Text = "Could not save MIDI: " + error.Message; }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Also swaps the cursor; every caller pairs true with false in a finally block.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy; _body.IsEnabled = !busy; Cursor = busy ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
        }

        /// <summary>
        /// Sets the flag so the boxes' TextChanged handlers ignore these writes. Pass false when
        /// the hex box is the source, to keep its text as typed.
        /// </summary>
        private void DisplayColour(MidiColour colour, bool updateHex = true)
        {
            _syncingColour = true;
            try
            {
                _rgba[0].Text = colour.R.ToString(CultureInfo.InvariantCulture);
                _rgba[1].Text = colour.G.ToString(CultureInfo.InvariantCulture);
                _rgba[2].Text = colour.B.ToString(CultureInfo.InvariantCulture);
                _rgba[3].Text = colour.A.ToString(CultureInfo.InvariantCulture);
                if (updateHex) _hex.Text = Hex(colour);
                _swatch.Background = Brush(colour);
            }
            finally { _syncingColour = false; }
        }

        /// <summary>
        /// byte.TryParse rejects blanks and values outside 0–255, e.g. "256" or "-1", while
        /// surrounding whitespace is allowed.
        /// </summary>
        private bool TryReadComponents(out MidiColour colour)
        {
            colour = default;
            if (!byte.TryParse(_rgba[0].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ||
                !byte.TryParse(_rgba[1].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) ||
                !byte.TryParse(_rgba[2].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ||
                !byte.TryParse(_rgba[3].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a)) return false;
            colour = new MidiColour(r, g, b, a); return true;
        }

        /// <summary>
        /// Accepts an optional '#' followed by exactly six or eight hex digits. Six digits get
        /// alpha FF appended: "C084FC" becomes 0xC084FCFF, and the byte casts take R=C0, G=84,
        /// B=FC, A=FF. AllowHexSpecifier does not accept a "0x" prefix.
        /// </summary>
        private static bool TryReadHex(string? input, out MidiColour colour)
        {
            colour = default;
            var text = (input ?? string.Empty).Trim();
            if (text.Length > 0 && text[0] == '#') text = text.Substring(1);
            if (text.Length != 6 && text.Length != 8 || !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var raw)) return false;
            if (text.Length == 6) raw = (raw << 8) | 0xFFu;
            colour = new MidiColour((byte)(raw >> 24), (byte)(raw >> 16), (byte)(raw >> 8), (byte)raw);
            return true;
        }

        /// <summary>
        /// Always eight uppercase digits with alpha last, the same layout TryReadHex reads back.
        /// </summary>
        private static string Hex(MidiColour colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}{colour.A:X2}";
        /// <summary>
        /// Color.FromArgb takes alpha first, unlike the RGBA order used elsewhere in this dialog.
        /// </summary>
        private static SolidColorBrush Brush(MidiColour colour) => new(Color.FromArgb(colour.A, colour.R, colour.G, colour.B));
        /// <summary>
        /// Gives the lowercase one-based label used in messages, e.g. 9 becomes "channel 10".
        /// </summary>
        private static string ChannelLabel(int channel) => channel == AllChannels ? "all channels" : $"channel {channel + 1}";
        /// <summary>
        /// Static so the field initializers for _assignment and _message can call it before the
        /// constructor runs.
        /// </summary>
        internal static TextBlock Text(string value = "") => new() { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#D7D4E2")), LineHeight = 19 };
        internal static TextBlock Hint(string value) => new() { Text = value, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#A8A9BD")), LineHeight = 18 };
        /// <summary>
        /// Builds a titled vertical group, adding the given controls in order below the heading.
        /// </summary>
        internal static StackPanel Section(string title, params Control[] controls)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold });
            foreach (var control in controls) panel.Children.Add(control);
            return panel;
        }
        /// <summary>
        /// Uses a fixed 140-pixel label column so the rows of a section line up their inputs.
        /// </summary>
        internal static Grid Row(string label, Control control)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*"), ColumnSpacing = 14 };
            grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#B7AFC3")) });
            Grid.SetColumn(control, 1); grid.Children.Add(control); return grid;
        }
        /// <summary>
        /// Right-aligned horizontal strip; buttons appear left to right in argument order.
        /// </summary>
        internal static StackPanel Buttons(params Button[] buttons)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in buttons) panel.Children.Add(button);
            return panel;
        }
        /// <summary>
        /// Accent buttons get the brighter fill and border, used here for Apply and Save.
        /// </summary>
        internal static Button Button(string label, bool accent = false) => new()
        {
            Content = label, Padding = new Thickness(12, 7), Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.Parse(accent ? "#7457E8" : "#252938")),
            BorderBrush = new SolidColorBrush(Color.Parse(accent ? "#A38AFF" : "#555B77")),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4)
        };
    }
}
