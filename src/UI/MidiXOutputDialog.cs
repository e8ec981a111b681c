/*
 * Shows a modal Avalonia window that lets the user choose one MIDI output device or a visual-only
 * entry, and returns the choice as a MidiOutputSelection task. ShowAsync wraps each device in an
 * OutputChoice, adds one entry with a null device for visual only, and preselects the saved device
 * when it is still in the list. The private Dialog window sends its accept button, cancel button,
 * Escape key and window close through Resolve, which closes the window with the selection as the
 * dialog result. The _resolved and _insideClosing flags link the Closing handler and Resolve, so a
 * close from outside the buttons still ends with a cancelled selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.UI;

internal static class MidiXOutputDialog
{
    /// <summary>
    /// Doubles as the combo box text for the null-device entry through OutputChoice.ToString, so
    /// the combo box and the help text name it the same way.
    /// </summary>
    public const string VisualOnlyLabel = "Visual only (no audio data sent)";

    public static Task<MidiOutputSelection> ShowAsync(Window owner,
        IReadOnlyList<MidiOutputDeviceInfo> devices,
        (bool available, string detail) kdmapi)
    {
        // The visual-only entry always goes last, so its index equals the device count. With three
        // devices, indices 0 to 2 are devices and 3 is visual only.
        var choices = devices.Select(device => new OutputChoice(device)).ToList();
        int visualIndex = choices.Count;
        choices.Add(new OutputChoice(null));

        // Visual only stays the default when no index is saved or the saved device is missing from
        // the list.
        int selectedIndex = visualIndex;
        if (TORLARIA.Core.MidiX.Engine.MidiEngine.SelectedMidiOutputIndex is int savedIndex)
        {
            // Matches on the device's own Index, not its list position. The visual-only entry has
            // a null Device, so it never matches. FindIndex returns -1 when nothing matches, and
            // the default is kept.
            int savedChoice = choices.FindIndex(choice => choice.Device?.Index == savedIndex);
            if (savedChoice >= 0) selectedIndex = savedChoice;
        }

        // hasDevices only changes the explanatory text. The choice list is built the same way
        // either way.
        var dialog = new Dialog(choices, selectedIndex, devices.Count > 0, kdmapi);
        return dialog.ShowDialog<MidiOutputSelection>(owner);
    }

    /// <summary>
    /// Pairs an optional device with the text the combo box shows for it. A null device stands for
    /// visual only.
    /// </summary>
    private sealed class OutputChoice
    {
        public OutputChoice(MidiOutputDeviceInfo? device) => Device = device;

        public MidiOutputDeviceInfo? Device { get; }
        public override string ToString() => Device?.Name ?? VisualOnlyLabel;
    }

    private sealed class Dialog : Window
    {
        /// <summary>
        /// Set once any selection is chosen, so the Closing handler lets the next close go through
        /// instead of cancelling it.
        /// </summary>
        private bool _resolved;
        /// <summary>
        /// True only while the Closing handler runs. It tells Resolve to defer Close rather than
        /// call it from inside Closing.
        /// </summary>
        private bool _insideClosing;

        public Dialog(IReadOnlyList<OutputChoice> choices, int selectedIndex, bool hasDevices,
            (bool available, string detail) kdmapi)
        {
            Title = "MIDI output";
            Width = 560;
            MinWidth = 420;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = false;
            Background = new SolidColorBrush(Color.Parse("#11131D"));
            Foreground = Brushes.White;

            var outputBox = new ComboBox
            {
                ItemsSource = choices,
                SelectedIndex = selectedIndex,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                MinHeight = 36,
                Padding = new Thickness(8, 5)
            };

            var acceptSelection = new Button
            {
                Content = "Use selected output",
                MinWidth = 150,
                Padding = new Thickness(14, 7),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.Parse("#7457E8")),
                BorderBrush = new SolidColorBrush(Color.Parse("#A38AFF")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                IsDefault = true
            };
            // With no selected item, the cast gives null and Choose receives a null device, the
            // same value the visual-only entry carries.
            acceptSelection.Click += (_, _) =>
                Resolve(MidiOutputSelection.Choose((outputBox.SelectedItem as OutputChoice)?.Device));

            var cancelButton = new Button
            {
                Content = "Cancel",
                MinWidth = 96,
                Padding = new Thickness(14, 7),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.Parse("#252938")),
                BorderBrush = new SolidColorBrush(Color.Parse("#555B77")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                IsCancel = true
            };
            cancelButton.Click += (_, _) => Resolve(MidiOutputSelection.CancelledSelection);

            // Escape is marked handled here so the key press goes no further once it has produced
            // a cancelled result.
            KeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                Resolve(MidiOutputSelection.CancelledSelection);
            };
            // For a close that Resolve did not start, such as the title bar button, the close is
            // cancelled and Resolve runs with a cancelled selection. Resolve then posts a fresh
            // Close. When that Close runs, _resolved is true, so the handler returns and the
            // window closes. The finally block resets the flag even if Resolve throws.
            Closing += (_, e) =>
            {
                _insideClosing = true;
                try
                {
                    if (_resolved) return;
                    e.Cancel = true;
                    Resolve(MidiOutputSelection.CancelledSelection);
                }
                finally
                {
                    _insideClosing = false;
                }
            };

            Content = new Border
            {
                Padding = new Thickness(24),
                BorderBrush = new SolidColorBrush(Color.Parse("#424760")),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Choose a MIDI output",
                            FontSize = 20,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = Brushes.White
                        },
                        new TextBlock
                        {
                            Text = BuildMessage(hasDevices, kdmapi),
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = new SolidColorBrush(Color.Parse("#D7D4E2")),
                            LineHeight = 21
                        },
                        new TextBlock
                        {
                            Text = "MIDI output",
                            Foreground = new SolidColorBrush(Color.Parse("#A8A9BD")),
                            FontSize = 13
                        },
                        outputBox,
                        new TextBlock
                        {
                            Text = "“Visual only (no audio data sent)” keeps playback silent: no MIDI data is sent to OmniMIDI or to any device, so nothing is played or recorded.",
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Color.Parse("#9A93AD")),
                            LineHeight = 18
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Children = { cancelButton, acceptSelection }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The single exit point for every outcome. The selection becomes the ShowDialog result
        /// passed to the caller of ShowAsync.
        /// </summary>
        private void Resolve(MidiOutputSelection selection)
        {
            _resolved = true;

            // If Esc/close interrupted Closing, Close() must not run reentrantly there.
            // Post it to the dispatcher so the outer close is aborted first and an
            // ordinary close follows.
            if (_insideClosing)
            {
                // The posted Close runs after this Closing event finishes. By then _resolved is
                // already true, so that close is not cancelled again.
                Dispatcher.UIThread.Post(() => Close(selection));
                return;
            }

            Close(selection);
        }

        /// <summary>
        /// Picks one of four texts from KDMAPI availability and whether any device exists. The
        /// detail string is inserted as given.
        /// </summary>
        private static string BuildMessage(bool hasDevices, (bool available, string detail) kdmapi)
        {
            if (kdmapi.available)
            {
                string kdNote = $"KDMAPI is available — {kdmapi.detail}. It can be selected separately in Audio Settings.";
                if (!hasDevices) return kdNote + "\n\nNo MIDI output devices were found on this system, so the only "
                    + "choice is visual-only mode.";
                return kdNote + "\n\nChoosing a device selects external MIDI output. Choosing visual only suppresses "
                    + "all MIDI output.";
            }

            return hasDevices
                ? "Choose the MIDI output that MidiX should send playback to. You can also run in visual-only mode."
                : "No MIDI output devices were found. You can still use MidiX in visual-only mode.";
        }
    }
}
