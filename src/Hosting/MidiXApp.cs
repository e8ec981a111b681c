/*
 * Runs the desktop startup sequence. When the host supplies no startup arguments, a splash window
 * is shown first and is swapped for the startup window once it raises LaunchCompleted; otherwise
 * the startup window is shown at once. The startup window is a small loading window. Once it
 * opens, it lists the MIDI outputs and detected audio, asks the user to choose an output, and
 * selects that device in the engine. It then opens the studio, a visualizer for a supplied file,
 * or an error window. Each hand-off assigns desktop.MainWindow before closing the old window,
 * because the app shuts down when its main window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;
using TORLARIA.Core.MidiX.UI;

namespace TORLARIA.Core.MidiX.Hosting;

public sealed class MidiXApp : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Because closing the main window ends the app, each swap below sets the new
            // MainWindow before closing the window it replaces.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var startupArguments = MidiXAppHost.StartupArguments;
            if (startupArguments.Length == 0)
            {
                var splashWindow = new MidiXSplashWindow();
                // The handler is declared before it is assigned so the lambda can refer to itself
                // and unsubscribe on its first call; a repeated LaunchCompleted therefore cannot
                // build a second startup window.
                EventHandler launchHandler = null!;
                launchHandler = (_, _) =>
                {
                    splashWindow.LaunchCompleted -= launchHandler;
                    CompleteSplashLaunch(desktop, splashWindow, startupArguments);
                };
                splashWindow.LaunchCompleted += launchHandler;
                desktop.MainWindow = splashWindow;
            }
            else
            {
                desktop.MainWindow = CreateStartupWindow(desktop, startupArguments);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void CompleteSplashLaunch(
        IClassicDesktopStyleApplicationLifetime desktop,
        MidiXSplashWindow splashWindow,
        string[] startupArguments)
    {
        // The splash is the main window, so if the user already closed it the app is shutting down
        // and no further window is created.
        if (!splashWindow.IsVisible)
        {
            return;
        }

        Window mainWindow;
        try
        {
            mainWindow = CreateStartupWindow(desktop, startupArguments);
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("MidiX startup failed: " + ex);
            splashWindow.Opacity = 1;
            mainWindow = CreateErrorWindow("MidiX could not finish launching.\n\n" + ex.Message);
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
        }

        // The splash is closed only after MainWindow points at the new window, so closing it does
        // not trigger shutdown.
        splashWindow.Close();
    }

    private static Window CreateStartupWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        string[] startupArguments)
    {
        // Every startup path goes through output selection before the real main window is built.
        return CreateOutputSelectionWindow(desktop, startupArguments);
    }

    private static Window CreateMainWindow(string[] args)
    {
        // An empty argument list opens the studio; otherwise the arguments name a file to
        // visualize, plus the speed, volume and renderer to use.
        if (args.Length == 0)
        {
            return new MidiXStudioWindow();
        }

        var filePath = MidiXLauncher.ParseFileArg(
            args,
            out var speed,
            out var volume,
            out var renderer);

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return CreateErrorWindow("No MIDI file was supplied.");
        }

        // The resolved path is what gets checked and, on failure, shown in the error text.
        filePath = MidiXLauncher.ResolvePath(filePath);
        if (!File.Exists(filePath))
        {
            return CreateErrorWindow("File not found: " + filePath);
        }

        var settings = new MidiXLaunchSettings
        {
            FilePath = filePath,
            Speed = speed,
            Volume = volume,
            Renderer = renderer,
        };
        // A visualizer failure does not throw; its error text becomes an error window.
        return MidiXLauncher.TryCreateVisualizer(settings, out var window, out var error)
            ? window
            : CreateErrorWindow(error);
    }

    private static Window CreateOutputSelectionWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        string[] args)
    {
        var loading = new Window
        {
            Title = "MidiX",
            Width = 420,
            Height = 180,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.Parse("#090A13")),
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 10,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Preparing MidiX…",
                        FontSize = 22,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                    },
                    new TextBlock
                    {
                        Text = "Checking available MIDI outputs",
                        Foreground = new SolidColorBrush(Color.Parse("#C9C5DB")),
                    },
                },
            },
        };

        // The work runs on Opened, so the loading window is on screen while outputs are
        // enumerated, and it is passed to the dialog as its first argument.
        loading.Opened += async (_, _) =>
        {
            var outputs = MidiEngine.GetMidiOutputDevices();
            var audio = MidiEngine.DetectAudio();
            var selection = await MidiXOutputDialog.ShowAsync(
                loading,
                outputs,
                audio);
            // Cancelling does not abort the launch: it selects no output (null), and the main
            // window still opens.
            MidiEngine.SelectMidiOutput(selection.Cancelled ? null : selection.Device);

            // If the user closed the loading window while the dialog was open, that window was the
            // main window and the app is already exiting.
            if (!loading.IsVisible)
            {
                return;
            }

            var mainWindow = CreateMainWindow(args);
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            loading.Close();
        };
        return loading;
    }

    private static Window CreateErrorWindow(string message)
    {
        var closeButton = new Button
        {
            Content = "Close",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Padding = new Thickness(18, 7),
        };
        var window = new Window
        {
            Title = "MidiX",
            Width = 620,
            Height = 260,
            MinWidth = 420,
            MinHeight = 220,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = new SolidColorBrush(Color.Parse("#090A13")),
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 16,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "MidiX could not start",
                        FontSize = 22,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                    },
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.Parse("#C9C5DB")),
                    },
                    closeButton,
                },
            },
        };
        // Closing this window ends the app whenever it is the current main window.
        closeButton.Click += (_, _) => window.Close();
        return window;
    }
}
