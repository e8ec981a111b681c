/*
 * Hosts MidiX playback or offline rendering in an Avalonia window. The constructor either mounts
 * the OpenGL visualiser control or a safe-mode notice, and adds a participant overlay for live
 * sources. Once the window opens, it waits up to 30 seconds for the renderer, configures audio if
 * needed, then runs a three-second pre-roll before calling the engine's Play. In export mode it
 * skips all of that, and an exporter drives PrepareCaptureAsync and CaptureFrameAsync instead.
 * Closing and renderer failures set shared flags (_isClosing, _uiInitFailed) that every later step
 * checks before it touches the engine or the UI.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Export;
using TORLARIA.Core.MidiX.Hosting;
using TORLARIA.Core.MidiX.Integrations;
using TORLARIA.Core.MidiX.Rendering;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.UI;

public sealed partial class MidiXWindow : Window
{
    /// <summary>
    /// Used when capture is requested but no GL control exists, which happens when compatibility
    /// mode replaced it with the notice.
    /// </summary>
    private static readonly string VisualiserDisabledMessage =
        "The OpenGL visualiser is disabled because the graphics driver failed the MidiX start-up check. " +
        "Capturing frames needs the GPU path. " + MidiXAppHost.GraphicsUpdateGuidance + ", then run 'midix --gpu=opengl <file.mid>'.";

    /// <summary>
    /// Single engine shared by playback, audio configuration, key handling and the preview position
    /// callback.
    /// </summary>
    private readonly MidiEngine _engine;
    /// <summary>
    /// Stays null in compatibility mode, because it is assigned only in the non-compatibility
    /// branch, so every use goes through a null check.
    /// </summary>
    private readonly MidiXGlControl _glView;
    private readonly Panel _rendererHost;
    private readonly bool _exportMode;
    private readonly string _playbackTitle;
    private DispatcherTimer? _preRollTimer;
    /// <summary>
    /// Stopwatch timestamps, not milliseconds. Resuming from a pre-roll pause pushes the start
    /// forward so that the paused time is not counted.
    /// </summary>
    private long _preRollStartedAt;
    private long _preRollPausedAt;
    /// <summary>
    /// Becomes true after the countdown, on R, or after audio settings are applied. From then on
    /// Space controls the engine instead of the countdown.
    /// </summary>
    private bool _playbackStarted;
    private bool _preRollPaused;
    /// <summary>
    /// Guards against key auto-repeat, so holding Space toggles only once until KeyUp clears it.
    /// </summary>
    private bool _spaceDown;
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private bool _isClosing;
    private bool _isClosed;
    /// <summary>
    /// Set once by ShowFallbackMessage and never cleared. It blocks the pre-roll, key handling and
    /// capture.
    /// </summary>
    private bool _uiInitFailed;
    private bool _audioSettingsOpen;
    private WindowState _windowStateBeforeFullscreen;
    private DispatcherTimer? _discordRpcTimer;

    public MidiXWindow() : this(new MidiEngine(), new MidiXVisualizerSettings(), false)
    {
    }

    public MidiXWindow(MidiEngine engine, MidiXVisualizerSettings? visualizerSettings = null)
        : this(engine, visualizerSettings, false)
    {
    }

    /// <summary>
    /// Order matters here: the XAML must load before RendererHost can be found, and the title
    /// depends on the engine's file info and renderer kind.
    /// </summary>
    internal MidiXWindow(MidiEngine engine, MidiXVisualizerSettings? visualizerSettings, bool exportMode)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _exportMode = exportMode;
        visualizerSettings ??= new MidiXVisualizerSettings();
        // Copies the keyboard visibility into the engine's settings before the GL control is
        // created with the same settings object.
        _engine.Settings.ShowKeyboard = visualizerSettings.ShowKeyboard;

        AvaloniaXamlLoader.Load(this);

        _rendererHost = this.FindControl<Panel>("RendererHost") ??
                        throw new InvalidOperationException("The renderer host could not be found.");
        _playbackTitle = CreatePlaybackTitle(_engine, visualizerSettings.Renderer);
        // A live source overrides the file-based title, whatever renderer is chosen.
        if (_engine.LiveSource is not null)
            _playbackTitle = "MidiX — MPP Live Preview";
        Title = _exportMode ? _playbackTitle + " — preparing render" : _playbackTitle;
        if (MidiXAppHost.CompatibilityMode)
        {
            // Skip the OpenGL path entirely and show a plain notice instead.
            ShowCompatibilityNotice();
        }
        else
        {
            _glView = new MidiXGlControl(_engine, visualizerSettings, _exportMode)
            {
                VisualPositionProvider = GetPreviewVisualPositionUs
            };
            _glView.RendererFailed += RendererFailed;
            _rendererHost.Children.Add(_glView);
        }

        var liveSource = _engine.LiveSource;
        if (liveSource is not null)
        {
            // In a Grid, the renderer children move to the star row 1, and the overlay added below
            // falls into the default row 0 sized by Auto.
            if (_rendererHost is Grid liveRendererGrid)
            {
                liveRendererGrid.RowDefinitions = new RowDefinitions("Auto,*");
                foreach (var child in liveRendererGrid.Children)
                    Grid.SetRow(child, 1);
            }

            // The overlay is capped at 180 pixels high and scrolls vertically, so a long
            // participant list cannot push the renderer off screen.
            _rendererHost.Children.Add(new ScrollViewer
            {
                Content = new MppParticipantOverlay(liveSource),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 180
            });
        }
        Opened += Window_Opened;
        Closing += Window_Closing;
        Closed += Window_Closed;
    }

    /// <summary>
    /// Times out after 30 seconds. In compatibility mode it completes at once, because there is no
    /// renderer to wait for.
    /// </summary>
    internal Task RendererReady => _glView?.RendererReady.WaitAsync(TimeSpan.FromSeconds(30)) ?? Task.CompletedTask;

    /// <summary>
    /// The checks run in this order: wrong mode, closing window, missing GL control, failed
    /// renderer. Only when all pass does the work go to the GL control.
    /// </summary>
    internal Task PrepareCaptureAsync(int width, int height, CancellationToken cancellationToken)
    {
        if (!_exportMode)
            throw new InvalidOperationException("Frame capture is only available in export mode.");
        if (_isClosing)
            throw new OperationCanceledException("The render window was closed.", cancellationToken);
        if (_glView is not { } gl)
            throw new InvalidOperationException(VisualiserDisabledMessage);
        if (_uiInitFailed)
            throw new InvalidOperationException("The OpenGL renderer failed to initialize.");

        return gl.PrepareCaptureAsync(width, height, cancellationToken);
    }

    internal async Task CaptureFrameAsync(
        FfmpegCaptureFrameRequest request,
        byte[] target,
        CancellationToken cancellationToken)
    {
        if (!_exportMode)
            throw new InvalidOperationException("Frame capture is only available in export mode.");
        cancellationToken.ThrowIfCancellationRequested();
        // The flags and IsVisible are read on the UI thread because the caller may be awaiting
        // from elsewhere. Both values come from one snapshot.
        var (closing, visible, initFailed) = await Dispatcher.UIThread.InvokeAsync(() => (_isClosing, IsVisible, _uiInitFailed));
        if (closing || !visible)
            throw new OperationCanceledException("The render window was closed.", cancellationToken);
        if (initFailed)
            throw new InvalidOperationException("The OpenGL renderer failed during capture.");
        if (_glView is not { } gl)
            throw new InvalidOperationException(VisualiserDisabledMessage);

        // ConfigureAwait(false) lets the frame copy finish off the UI thread. The title update
        // after it is sent back through the dispatcher.
        await gl.CaptureFrameAsync(request, target, cancellationToken).ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (request.PreRollRemainingSeconds > 0)
            {
                // Rounds up and never shows less than 1. For example, 0.2 seconds remaining
                // becomes ceil(0.2) = 1, so the title says "starts in 1s" rather than 0s.
                var seconds = Math.Max(1, (int)Math.Ceiling(request.PreRollRemainingSeconds));
                Title = $"{_playbackTitle} — render starts in {seconds}s";
                return;
            }

            // Frame is treated as zero-based. For frame 0 of 200, the title shows (0+1)*100/200 =
            // 0.5%, and the last frame, 199, shows 100.0%. A TotalFrames of zero or less shows 0.
            var percent = request.TotalFrames <= 0 ? 0 : (request.Frame + 1) * 100.0 / request.TotalFrames;
            Title = $"{_playbackTitle} — rendering {percent:0.0}%";
        });
    }

    /// <summary>
    /// Async void event handler, so every failure is caught inside it. Each await is followed by a
    /// closing check, because the window may close while it waits.
    /// </summary>
    private async void Window_Opened(object? sender, EventArgs e)
    {
        _glView?.Focus();
        if (_glView is not null)
        {
            try
            {
                // The lifetime token is cancelled by Window_Closing, which wakes this wait early.
                // That cancellation is swallowed only while the window is closing, and any other
                // failure shows the fallback message.
                await _glView.RendererReady.WaitAsync(TimeSpan.FromSeconds(30), _lifetimeCancellation.Token);
            }
            catch (OperationCanceledException) when (_isClosing)
            {
                return;
            }
            catch (TimeoutException ex)
            {
                ShowFallbackMessage(new InvalidOperationException(
                    "OpenGL initialization did not complete within 30 seconds.", ex));
                return;
            }
            catch (Exception ex)
            {
                ShowFallbackMessage(ex);
                return;
            }

            if (_isClosing || _uiInitFailed)
                return;
        }

        // Export mode stops here. The exporter controls timing, so neither audio nor the pre-roll
        // is started.
        if (_exportMode)
            return;

        // Audio is configured only if the engine has no audio yet and MIDI output is not
        // suppressed. A failure is shown as a dialog but does not stop the visualisation.
        if (!_engine.AudioConfigured && !_engine.SuppressMidiOutput)
        {
            try
            {
                await _engine.ConfigureAudioAsync(_engine.AudioSettings);
            }
            catch (Exception ex)
            {
                if (!_isClosing)
                {
                    await MidiXDialogWindow.ShowAsync(this, "Audio unavailable", ex.Message +
                        "\n\nVisualization can continue. Press A for Audio Settings to choose a recording, or Silent mode.");
                }
            }
            if (_isClosing)
                return;
        }

        // Live sources skip both the Discord presence and the pre-roll countdown.
        if (_engine.LiveSource is not null)
            return;

        DiscordRpcManager.Initialize();
        _discordRpcTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Pushes the engine state to the presence manager once a second until the window closes.
        _discordRpcTimer.Tick += (s, ev) => DiscordRpcManager.UpdatePresence(_engine);
        _discordRpcTimer.Start();

        StartPreRoll();
    }

    /// <summary>
    /// Can run more than once, so the first call wins. Cancelling the token here releases the
    /// renderer wait in Window_Opened.
    /// </summary>
    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_isClosing)
            return;
        _isClosing = true;
        _lifetimeCancellation.Cancel();
        StopPreRoll();
    }

    /// <summary>
    /// Sets _isClosing as well, in case Closed arrives without Closing. The token is disposed last,
    /// after every path that cancels or reads it has been shut down.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        if (_isClosed)
            return;
        _isClosed = true;
        _isClosing = true;
        StopPreRoll();
        _discordRpcTimer?.Stop();
        DiscordRpcManager.Shutdown();
        if (_glView is not null)
            _glView.RendererFailed -= RendererFailed;
        _engine.Stop();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Does nothing if playback has already begun, a countdown is already running, or the window is
    /// closing or failed, so repeated calls cannot stack timers.
    /// </summary>
    private void StartPreRoll()
    {
        if (_playbackStarted || _preRollTimer is not null || _isClosing || _uiInitFailed)
            return;

        _preRollStartedAt = Stopwatch.GetTimestamp();
        _preRollPaused = false;
        _preRollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(25)
        };
        _preRollTimer.Tick += PreRollTimer_Tick;
        _preRollTimer.Start();
    }

    private void PreRollTimer_Tick(object? sender, EventArgs e)
    {
        if (_preRollPaused)
            return;

        // Converts timestamp ticks to seconds. The timer polls every 25 ms, so playback starts
        // within about one interval after the 3-second mark.
        var elapsed = (Stopwatch.GetTimestamp() - _preRollStartedAt) / (double)Stopwatch.Frequency;
        if (elapsed < 3)
            return;
        StopPreRoll();
        // The timer is stopped before this check, so a closed, failed or hidden window leaves the
        // countdown finished without starting the engine.
        if (_isClosing || _uiInitFailed || !IsVisible)
            return;
        _engine.Play();
        _playbackStarted = true;
        _glView?.Focus();
    }

    /// <summary>
    /// Gives the renderer a position before playback. During the countdown it runs from -3,000,000
    /// up to 0. For example, one second in gives 1,000,000 - 3,000,000 = -2,000,000.
    /// </summary>
    private long GetPreviewVisualPositionUs()
    {
        if (_preRollTimer is null)
            return _engine.PositionUs;
        var now = _preRollPaused ? _preRollPausedAt : Stopwatch.GetTimestamp();
        var elapsedUs = (long)((now - _preRollStartedAt) * (1_000_000.0 / Stopwatch.Frequency));
        // Math.Min clamps to 0, because a late tick can let the elapsed time pass 3 seconds before
        // the timer is stopped.
        return Math.Min(0, elapsedUs - 3_000_000L);
    }

    private void StopPreRoll()
    {
        if (_preRollTimer is null)
            return;

        _preRollTimer.Stop();
        _preRollTimer.Tick -= PreRollTimer_Tick;
        _preRollTimer = null;
        _preRollPaused = false;
    }

    /// <summary>
    /// Resuming adds the paused duration to the start time. For example, pausing at 1.0 s for 2 s
    /// shifts the start by 2 s, so the elapsed time resumes at 1.0 s.
    /// </summary>
    private void TogglePreRollPause()
    {
        if (_preRollTimer is null)
            return;

        var now = Stopwatch.GetTimestamp();
        if (_preRollPaused)
        {
            _preRollStartedAt += now - _preRollPausedAt;
            _preRollPaused = false;
        }
        else
        {
            _preRollPausedAt = now;
            _preRollPaused = true;
        }
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // For live sources, transport and audio keys are consumed and ignored, because there is no
        // file timeline to control.
        if (_engine.LiveSource is not null && e.Key is Key.Space or Key.Left or Key.Right or Key.A or Key.R)
        {
            e.Handled = true;
            return;
        }

        if (_uiInitFailed)
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space)
        {
            if (!_spaceDown)
            {
                _spaceDown = true;
                TogglePlayPause();
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F5)
        {
            _glView?.ToggleMidiTrailDebug();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.V)
        {
            _glView?.ToggleVSync();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.A && !_exportMode)
        {
            _ = ShowAudioSettingsAsync();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.R && !_exportMode)
        {
            StopPreRoll();
            _engine.Stop();
            _engine.Play();
            _playbackStarted = true;
            e.Handled = true;
            return;
        }

        // The `&&` binds after the `is` pattern, so this reads as "Left or Right, and not export
        // mode". The seek step is 5,000,000 either way.
        if (e.Key is Key.Left or Key.Right && !_exportMode)
        {
            _engine.Seek(e.Key == Key.Left ? -5_000_000 : 5_000_000);
            e.Handled = true;
            return;
        }

        // F11 and Alt+Enter share one toggle, and neither is blocked in export mode.
        if (e.Key == Key.F11 || (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key == Key.Enter))
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    private void Window_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            _spaceDown = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Before playback has begun, Space pauses or resumes the countdown instead of the engine.
    /// </summary>
    private void TogglePlayPause()
    {
        if (!_playbackStarted)
        {
            TogglePreRollPause();
            return;
        }
        if (_engine.IsPaused || !_engine.IsPlaying)
            _engine.Play();
        else if (_engine.IsPlaying)
            _engine.Pause();
    }

    /// <summary>
    /// The _audioSettingsOpen flag stops a second A press from opening another dialog. The finally
    /// block clears it and returns focus to the GL view, even if the dialog throws.
    /// </summary>
    private async Task ShowAudioSettingsAsync()
    {
        if (_audioSettingsOpen || _isClosing)
            return;

        _audioSettingsOpen = true;
        try
        {
            await MidiXAudioSettingsDialog.ShowAsync(this, _engine.AudioSettings, async settings =>
            {
                // Applying settings ends any countdown and pauses playback. It also marks playback
                // as started, so the countdown never restarts on its own afterwards.
                StopPreRoll();
                if (_engine.IsPlaying)
                    _engine.Pause();
                _playbackStarted = true;
                MidiEngine.SetDefaultAudioSettings(settings);
                // Saving runs on the thread pool so file input/output does not block the UI, and
                // it finishes before the engine is reconfigured.
                await Task.Run(settings.Save);
                await _engine.ConfigureAudioAsync(settings);
            }, _engine, false);
        }
        finally
        {
            _audioSettingsOpen = false;
            _glView?.Focus();
        }
    }

    /// <summary>
    /// Remembers the state before fullscreen, so leaving fullscreen restores a maximised or normal
    /// window rather than a fixed default.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (WindowState == WindowState.FullScreen)
        {
            WindowState = _windowStateBeforeFullscreen;
            return;
        }

        _windowStateBeforeFullscreen = WindowState;
        WindowState = WindowState.FullScreen;
    }

    /// <summary>
    /// The GL control may raise this off the UI thread, so the fallback is posted to the dispatcher
    /// before any controls are touched.
    /// </summary>
    private void RendererFailed(Exception exception)
    {
        Dispatcher.UIThread.Post(() => ShowFallbackMessage(exception));
    }

    private void ShowFallbackMessage(Exception exception)
    {
        // Runs only once. Setting _uiInitFailed here makes later renderer errors, captures and key
        // presses no-ops.
        if (_uiInitFailed || _isClosing)
            return;
        _uiInitFailed = true;
        StopPreRoll();

        Console.Error.WriteLine("MIDI UI initialization failed: " + exception);
        // Clearing the host also removes the live participant overlay, and replaces the whole area
        // with the error panel.
        _rendererHost.Children.Clear();
        _rendererHost.Children.Add(new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 760,
            Children =
            {
                new TextBlock
                {
                    Text = "MIDI renderer unavailable",
                    Foreground = Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Text = exception.Message,
                    Foreground = new SolidColorBrush(Color.Parse("#C9C5DB")),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                },
                new TextBlock
                {
                    Text = "MidiX requires a desktop OpenGL 3.3-capable driver.",
                    Foreground = new SolidColorBrush(Color.Parse("#8E91A7")),
                    TextAlignment = TextAlignment.Center
                }
            }
        });
    }

    private void ShowCompatibilityNotice()
    {
        // Logged to standard output as well, so headless or console runs still see why nothing is
        // drawn.
        Console.WriteLine("MidiX: visualiser disabled - safe mode. " + MidiXAppHost.CompatibilityNotice);

        _rendererHost.Children.Clear();
        _rendererHost.Children.Add(new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 760,
            Children =
            {
                new TextBlock
                {
                    Text = "Visualiser disabled - safe mode",
                    Foreground = Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    Text = MidiXAppHost.CompatibilityNotice,
                    Foreground = new SolidColorBrush(Color.Parse("#C9C5DB")),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                },
                new TextBlock
                {
                    Text = "Space pauses and F11 toggles fullscreen - audio playback continues.",
                    Foreground = new SolidColorBrush(Color.Parse("#8E91A7")),
                    TextAlignment = TextAlignment.Center
                }
            }
        });
    }

    /// <summary>
    /// A blank file name falls back to the generic title. For example, NoteCounter with the file
    /// "song.mid" gives "MidiX — song.mid — Note Counter".
    /// </summary>
    private static string CreatePlaybackTitle(MidiEngine engine, MidiXRendererKind renderer)
    {
        var file = string.IsNullOrWhiteSpace(engine.Info.FileName) ? "MidiX Visualizer" : "MidiX — " + engine.Info.FileName;
        return renderer switch
        {
            MidiXRendererKind.MidiTrail => file + " — MIDITrail (experimental)",
            MidiXRendererKind.NoteCounter => file + " — Note Counter",
            MidiXRendererKind.SynthesiaNeon => file + " — Synthesia Neon",
            _ => file,
        };
    }
}
