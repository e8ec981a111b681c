/*
 * Builds modal Avalonia dialogs in code and hands back the clicked button as the task's result.
 * Each public method builds a private Dialog window in one of two layouts, then awaits or returns
 * ShowDialog on the given owner. The yes/no layout resolves to a bool, which is true from the
 * accept button. The option layout resolves to an int: 1 for primary, 2 for secondary, 3 for
 * tertiary and 0 for cancel. The button click lambdas call Close with these values, and closing
 * the window any other way yields the default, false or 0.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TORLARIA.Core.MidiX.UI;

internal static class MidiXDialogWindow
{
    /// <summary>
    /// Shows an information dialog with a single OK button; it awaits the close and discards the
    /// bool, so callers only learn that it was dismissed.
    /// </summary>
    public static async Task ShowAsync(Window owner, string title, string message)
    {
        Dialog dialog = new(title, message, false);
        await dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Shows a Yes/No confirmation that resolves true for Yes and false for No or Escape.
    /// </summary>
    public static Task<bool> ConfirmAsync(Window owner, string title, string message)
    {
        Dialog dialog = new(title, message, true);
        return dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Works like ConfirmAsync with custom labels; cancelText labels the left button, which returns
    /// false.
    /// </summary>
    public static Task<bool> ChooseAsync(Window owner, string title, string message, string acceptText, string cancelText)
    {
        Dialog dialog = new(title, message, true, acceptText, cancelText);
        return dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Resolves 1 for primary, 2 for secondary and 0 for cancel; a blank or whitespace cancelText
    /// produces no cancel button at all.
    /// </summary>
    public static Task<int> ChooseOptionAsync(
        Window owner,
        string title,
        string message,
        string primaryText,
        string secondaryText,
        string cancelText)
    {
        Dialog dialog = new(title, message, primaryText, secondaryText, cancelText);
        return dialog.ShowDialog<int>(owner);
    }

    /// <summary>
    /// Passing null sends the option constructor into its no-cancel path, so only the secondary (2)
    /// and primary (1) buttons appear and Escape is bound to neither.
    /// </summary>
    public static Task<int> ChooseTwoOptionAsync(
        Window owner,
        string title,
        string message,
        string primaryText,
        string secondaryText)
    {
        Dialog dialog = new(title, message, primaryText, secondaryText, null);
        return dialog.ShowDialog<int>(owner);
    }

    /// <summary>
    /// Sets isThreeOption, so the third text becomes a button returning 3 rather than a cancel
    /// button; none of the three buttons is marked IsCancel.
    /// </summary>
    public static Task<int> ChooseThreeOptionAsync(
        Window owner,
        string title,
        string message,
        string primaryText,
        string secondaryText,
        string tertiaryText)
    {
        Dialog dialog = new(title, message, primaryText, secondaryText, tertiaryText, true);
        return dialog.ShowDialog<int>(owner);
    }

    /// <summary>
    /// Window subclass with two constructors, one for bool results and one for int results, both
    /// using the same dark styling.
    /// </summary>
    private sealed class Dialog : Window
    {
        /// <summary>
        /// A fixed width of 500 with SizeToContent.Height lets the height follow the message, up to
        /// MaxHeight 640.
        /// </summary>
        public Dialog(string title, string message, bool confirmation, string? acceptText = null, string? cancelText = null)
        {
            Title = title;
            Width = 500;
            MinWidth = 360;
            MaxWidth = 680;
            MaxHeight = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = false;
            Background = new SolidColorBrush(Color.Parse("#11131D"));
            Foreground = Brushes.White;

            // Footer buttons are right-aligned and laid out left to right in insertion order, 10
            // pixels apart.
            StackPanel footer = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10
            };

            // Cancel is added before accept so that it sits to the left of it in the footer.
            if (confirmation)
            {
                Button cancelButton = CreateButton(cancelText ?? "No", false);
                cancelButton.IsCancel = true;
                cancelButton.Click += (_, _) => Close(false);
                footer.Children.Add(cancelButton);
            }

            // Without confirmation the single OK button is both default and cancel, so Enter and
            // Escape both close with true.
            Button acceptButton = CreateButton(confirmation ? (acceptText ?? "Yes") : "OK", true);
            acceptButton.IsDefault = true;
            acceptButton.IsCancel = !confirmation;
            acceptButton.Click += (_, _) => Close(true);
            footer.Children.Add(acceptButton);

            Border shell = new()
            {
                Padding = new Thickness(22),
                BorderBrush = new SolidColorBrush(Color.Parse("#424760")),
                BorderThickness = new Thickness(1)
            };

            StackPanel content = new()
            {
                Spacing = 18
            };
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 19,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            });
            // The message scrolls vertically beyond 420 pixels, which keeps the title and footer
            // inside the 640 cap; horizontal scrolling is disabled so the text wraps instead.
            content.Children.Add(new ScrollViewer
            {
                MaxHeight = 420,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = message,
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#D7D4E2")),
                    LineHeight = 21,
                    Padding = new Thickness(0, 0, 8, 0)
                }
            });
            content.Children.Add(footer);

            shell.Child = content;
            Content = shell;
        }

        /// <summary>
        /// isThreeOption decides whether tertiaryOrCancelText labels a button returning 3 or a
        /// cancel button returning 0; the message here has no ScrollViewer, so long text is bounded
        /// only by MaxHeight.
        /// </summary>
        public Dialog(string title, string message, string primaryText, string secondaryText, string? tertiaryOrCancelText, bool isThreeOption = false)
        {
            Title = title;
            Width = 560;
            MinWidth = 400;
            MaxWidth = 700;
            MaxHeight = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = false;
            Background = new SolidColorBrush(Color.Parse("#11131D"));
            Foreground = Brushes.White;

            StackPanel footer = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10
            };

            // Add third option button first (appears in leftmost position)
            if (isThreeOption)
            {
                // A null label yields an empty-text button rather than leaving the button out.
                Button tertiaryButton = CreateButton(tertiaryOrCancelText ?? string.Empty, false);
                tertiaryButton.Click += (_, _) => Close(3);
                footer.Children.Add(tertiaryButton);
            }
            else if (!string.IsNullOrWhiteSpace(tertiaryOrCancelText))
            {
                Button cancelButton = CreateButton(tertiaryOrCancelText, false);
                cancelButton.IsCancel = true;
                cancelButton.Click += (_, _) => Close(0);
                footer.Children.Add(cancelButton);
            }

            // The secondary button is present in every option layout and closes with 2.
            Button secondaryButton = CreateButton(secondaryText, false);
            secondaryButton.Click += (_, _) => Close(2);
            footer.Children.Add(secondaryButton);

            // Primary is added last, so it ends up rightmost, and IsDefault makes Enter close with
            // 1.
            Button primaryButton = CreateButton(primaryText, true);
            primaryButton.IsDefault = true;
            primaryButton.Click += (_, _) => Close(1);
            footer.Children.Add(primaryButton);

            Border shell = new()
            {
                Padding = new Thickness(22),
                BorderBrush = new SolidColorBrush(Color.Parse("#424760")),
                BorderThickness = new Thickness(1)
            };

            StackPanel content = new()
            {
                Spacing = 18
            };
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 19,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White
            });
            content.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#D7D4E2")),
                LineHeight = 21
            });
            content.Children.Add(footer);

            shell.Child = content;
            Content = shell;
        }

        /// <summary>
        /// Accent buttons get the purple fill and border, the others the dark gray pair; all share
        /// a minimum width of 88 so the footer buttons line up evenly.
        /// </summary>
        private static Button CreateButton(string text, bool accent)
        {
            return new Button
            {
                Content = text,
                MinWidth = 88,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(14, 7),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.Parse(accent ? "#7457E8" : "#252938")),
                BorderBrush = new SolidColorBrush(Color.Parse(accent ? "#A38AFF" : "#555B77")),
                BorderThickness = new Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(4)
            };
        }

        private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(false);
        }

        private void OnConfirmClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(true);
        }

        private void OnTertiaryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(3);
        }

        private void OnOptionCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(0);
        }

        private void OnSecondaryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(2);
        }

        private void OnPrimaryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(1);
        }
    }
}
