using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using OpenTK.Mathematics;
using System.Text.Json;
using TORLARIA.Core.Common.Configuration;
using TORLARIA.Core.MidiX.Engine;
using Avalonia.Threading;

namespace TORLARIA.Core.MidiX.UI;

public partial class MidiXStudioWindow : Window
{
    /// <summary>
    /// Expression-bodied: every read builds a new brush. Colours are ARGB, so the overlay's 0xB8
    /// alpha is about 72% opacity.
    /// </summary>
    private static IBrush StudioBackgroundBrush => new SolidColorBrush(Color.FromUInt32(0xFF141414));

    private static IBrush StudioOverlayBrush => new SolidColorBrush(Color.FromUInt32(0xB8141414));

    private static IBrush StudioPanelBrush => new SolidColorBrush(Color.FromUInt32(0xFF202023));

    private static IBrush StudioPanelBorderBrush => new SolidColorBrush(Color.FromUInt32(0xFF343038));

    private static IBrush StudioMutedTextBrush => new SolidColorBrush(Color.FromUInt32(0xFFBBB6C2));

    private static IBrush StudioAccentBrush => new SolidColorBrush(Color.FromUInt32(0xFFC084FC));

    private static IBrush StudioAccentLightBrush => new SolidColorBrush(Color.FromUInt32(0xFFE0C2FF));

    private static IBrush StudioAccentDarkBrush => new SolidColorBrush(Color.FromUInt32(0xFF7936B5));

    private static readonly FuncControlTemplate TrackCheckBoxTemplate = new((_, scope) =>
    {
        // Starts hidden; it is registered by name so it can be found through the template's name
        // scope.
        var checkMark = new Border
        {
            Name = "CheckMark",
            Width = 10,
            Height = 10,
            Background = new ImmutableSolidColorBrush(0xFFA855F7),
            IsVisible = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        }.RegisterInNameScope(scope);

        var checkFrame = new Border
        {
            Name = "CheckFrame",
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(2),
            BorderBrush = new ImmutableSolidColorBrush(0xFF8954B0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = checkMark
        }.RegisterInNameScope(scope);

        var contentPresenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            RecognizesAccessKey = true
        }.RegisterInNameScope(scope);
        // Column 1 is the "*" column. The 18 px frame sits in the 20 px column 0.
        Grid.SetColumn(contentPresenter, 1);
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

        // A fully transparent background, unlike a null one, makes the whole row hit-testable, so
        // clicks on the gaps still toggle the box.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*"),
            ColumnSpacing = 6,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        grid.Children.Add(checkFrame);
        grid.Children.Add(contentPresenter);
        return grid;
    });

    private static readonly FuncControlTemplate StudioButtonTemplate = new((_, scope) =>
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var contentPresenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        }.RegisterInNameScope(scope);
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

        border.Child = contentPresenter;
        return border;
    });

    /// <summary>
    /// Header row of 60 px with the tab strip in the middle column of "194,*,132". Both content
    /// hosts share the clipped panel in row 1, and the secondary host starts hidden.
    /// </summary>
    private static readonly FuncControlTemplate StudioTabControlTemplate = new((_, scope) =>
    {
        var itemsPresenter = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        }.RegisterInNameScope(scope);
        Grid.SetColumn(itemsPresenter, 1);
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("194,*,132")
        };
        headerGrid.Children.Add(itemsPresenter);

        var secondaryContentHost = new ContentPresenter
        {
            Name = "PART_SelectedContentHost2",
            IsVisible = false,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        }.RegisterInNameScope(scope);

        var selectedContentHost = new ContentPresenter
        {
            Name = "PART_SelectedContentHost",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        }.RegisterInNameScope(scope);

        var contentPanel = new Panel
        {
            ClipToBounds = true
        };
        Grid.SetRow(contentPanel, 1);
        contentPanel.Children.Add(secondaryContentHost);
        contentPanel.Children.Add(selectedContentHost);

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("60,*")
        };
        rootGrid.Children.Add(headerGrid);
        rootGrid.Children.Add(contentPanel);
        return rootGrid;
    });

    /// <summary>
    /// async void, so an escaping exception would not reach a caller. The outer catch turns every
    /// failure into a logged error and an error window.
    /// </summary>
    private async void LoadMidiFile()
    {
        // Runs only when an engine already exists; that engine is replaced by a fresh one further
        // down.
        if (_midiEngine == null)
        {
            return;
        }

        // Constant switch. With false, no log directory or logger is made, logger stays null, and
        // every logger?. call below does nothing.
        const bool enableMidiLogs = true;

        MidiPerfLogger? logger = null;
        MidiPerfTimer.ResetFrame();

        string? debugLogDir = null;
        string? logPath = null;

        try
        {
            if (enableMidiLogs)
            {
                var midiName = Path.GetFileNameWithoutExtension(_midiFilename) ?? "unknown";
                var midiSafeName = MakeSafeFileStem(midiName);

                debugLogDir = MidiXStudioDebugLogDirectory.CreateForMidi(midiName);

                int nextLogIndex = DetermineNextMidiLogFileIndex(debugLogDir, midiSafeName);
                // Each load gets its own numbered file. For example, stem "Intro" and index 2 give
                // "Intro_log2.txt".
                string midiLogFileName = $"{midiSafeName}_log{nextLogIndex}.txt";
                string midiLogFilePath = Path.Combine(debugLogDir, midiLogFileName);

                logPath = TryEnableMidiLog(midiLogFilePath, midiName, new[]
                {
                    "WL_START",
                    "WL_ON",
                    "WL_OFF",

                    "KEY_KEYDOWN",
                    "KEY_KEYUP",
                    "KEY_PAUSE_ON",
                    "KEY_PAUSE_OFF",

                    "SESSION_START",
                    "PAUSE_ON",
                    "PAUSE_RESUME",
                    "LOAD_MIDI_RESET",
                    "CLEAR_ACTIVE_NOTES_BEGIN",
                    "CLEAR_ACTIVE_NOTES_DONE",
                    "WL_IPC_ERROR"
                });

                if (!string.IsNullOrWhiteSpace(logPath))
                {
                    logger = MidiPerfLogger.TryCreate(logPath);
                    logger?.LogEvent("xm", "startup", "PERF_TEST");
                    logger?.LogEvent("xm", "startup", $"MIDI_LOG_FILE={midiLogFileName}");

                    const string prefix = "TORLARIA_PERF_LOG_FILE:";
                    // Case-insensitive search. The path runs from after the prefix to the next ';'
                    // or the end, trimmed. For example, "a;TORLARIA_PERF_LOG_FILE: b.json ;c"
                    // gives "b.json".
                    int idx = logPath.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        string after = logPath.Substring(idx + prefix.Length);
                        int end = after.IndexOf(';');
                        string jsonPath = (end >= 0 ? after.Substring(0, end) : after).Trim();
                        if (!string.IsNullOrWhiteSpace(jsonPath))
                        {
                            logger?.LogEvent("xm", "startup", $"BROWSER_JSON_FILE={jsonPath}");
                        }
                    }
                }
            }

            // The pending trigger source and context name are consumed once: moved into the
            // context and cleared, so a later load cannot reuse them. The context itself is
            // cleared in the outer finally.
            if (logger?.IsEnabled == true)
            {
                PendingChartLoadLogContext = new ChartPerfLoadLogContext(
                    logger,
                    PendingChartLoadTriggerSource,
                    PendingChartLoadContextName);
                PendingChartLoadTriggerSource = null;
                PendingChartLoadContextName = null;
            }

            // All timings are cumulative from here. Phase durations are differences: parseOrWait =
            // loadMs - setSynthMs.
            var stopwatch = Stopwatch.StartNew();
            _midiStudioWindow = new MidiStudioWindow(_windowWidth, _windowHeight, windowName: "MidiX Studio");

            if (logger != null && logger.IsEnabled)
            {
                PerformanceDebugController.SetCurrentLogger(logger);
                _midiStudioWindow.SetPerformanceLogger(logger);
                logger.LogEvent("xm", "startup", $"SESSION_BACKEND={MidiXStudioSessionBackend.CurrentName}");
                logger.LogEvent("xm", "startup", $"SESSION_SCOPED_CLOCKS={(MidiXStudioSessionBackend.UseScopedGameClocks ? "ON" : "OFF")}");
                logger.LogEvent("xm", "startup", $"THREE_SESSION_BACKEND={MidiXStudioThreeSessionBackend.CurrentName}");
                logger.LogEvent("xm", "startup", $"THREE_SESSION_MAX_CUB_GENERATIONS={MidiXStudioThreeSessionBackend.MaxCubGenerationsOptionName}={(MidiXStudioThreeSessionBackend.MaxCubGenerationsConfigured.HasValue ? MidiXStudioThreeSessionBackend.MaxCubGenerationsConfigured.Value.ToString(CultureInfo.InvariantCulture) : "unset")}");
                logger.LogEvent("xm", "startup", $"THREE_SESSION_VISIBLE_CUB_TARGET={MidiXStudioThreeSessionBackend.VisibleCubTargetOptionName}={(MidiXStudioThreeSessionBackend.VisibleCubTargetConfigured.HasValue ? MidiXStudioThreeSessionBackend.VisibleCubTargetConfigured.Value.ToString(CultureInfo.InvariantCulture) : "unset")}");
                logger.LogEvent("xm", "startup", $"THREE_SESSION_CUB_DESTROY_RETRIES={MidiXStudioThreeSessionBackend.CubDestroyRetriesOptionName}={(MidiXStudioThreeSessionBackend.CubDestroyRetriesConfigured.HasValue ? MidiXStudioThreeSessionBackend.CubDestroyRetriesConfigured.Value.ToString(CultureInfo.InvariantCulture) : "unset")}");
            }

            _midiStudioWindow.SetMidiFile(_midiFilename);
            _midiStudioWindow.Show();
            var showMs = stopwatch.Elapsed.TotalMilliseconds;

            // A synth setup failure is only reported; the load continues without it.
            if (!_midiStudioWindow.SetSynthEngine(_musicController2, true, false))
            {
                Console.WriteLine($"[MidiX UI] ERROR: {_midiStudioWindow.GetLastSynthSourceError()}");
            }

            var setSynthMs = stopwatch.Elapsed.TotalMilliseconds;
            _midiEngine = new MidiEngine();

            MidiLoadResult? loadResult = null;
            if (MidiLoadResults.TryGet(_midiFilename, out var cachedResult))
            {
                loadResult = cachedResult;
                Console.WriteLine($"[MidiX UI] Using prepared MIDI data for {_midiFilename}");
            }

            try
            {
                // Handed to the progress overlay and disposed when this try block exits.
                using var loadCts = new CancellationTokenSource();
                ShowMidiLoadProgress(0, 0, 0, 0, 0, "Reading MIDI file", loadCts);

                // A parsed result is looked up only when a cached load result exists. Otherwise
                // the file is parsed again below.
                var parsedResult = loadResult != null
                    ? PreloadedMidiLoadResult.TryGetForLoad(_midiFilename, MidiLoadCacheKey)
                    : null;

                bool loaded;
                if (parsedResult != null)
                {
                    PublishPreloadedMidiProgress();
                }

                if (parsedResult != null)
                {
                    loaded = _midiEngine.ApplyPreparedMidiData(parsedResult);
                    string loadError = _midiEngine.LastLoadError;
                }
                else
                {
                    var path = _midiFilename;
                    var progressSync = new object();
                    bool acceptingProgress = true;
                    MidiLoadProgress latestProgress = default;
                    bool progressQueued = false;
                    // Captures the request number. A post that runs after _loadProgressRequest has
                    // moved on belongs to an older load and is dropped below.
                    long request = _loadProgressRequest;

                    // Coalesces progress: each callback overwrites latestProgress, and only the
                    // first callback after a UI update posts to the dispatcher. The rest are
                    // folded into that pending post.
                    void OnMidiLoadProgress(MidiLoadProgress progress)
                    {
                        lock (progressSync)
                        {
                            // Once the load finishes, acceptingProgress is false, so late
                            // callbacks and posts already queued do nothing.
                            if (!acceptingProgress)
                            {
                                return;
                            }

                            latestProgress = progress;

                            if (progressQueued)
                            {
                                return;
                            }

                            progressQueued = true;
                        }

                        // Progress is coalesced because this callback can fire for
                        // every loaded MIDI event.
                        Dispatcher.UIThread.Post(() =>
                        {
                            MidiLoadProgress progressSnapshot;
                            lock (progressSync)
                            {
                                // Cleared before the snapshot is read, so any progress arriving
                                // after this point queues a fresh post instead of being lost.
                                progressQueued = false;

                                if (!acceptingProgress)
                                {
                                    return;
                                }

                                progressSnapshot = latestProgress;
                            }

                            if (_windowClosing || !_isLoading || request != _loadProgressRequest)
                            {
                                return;
                            }

                            string phase = progressSnapshot.TrackCount > 0
                                ? $"{Math.Clamp(progressSnapshot.TracksCompleted, 0, progressSnapshot.TrackCount):N0}/{progressSnapshot.TrackCount:N0} tracks"
                                : "Reading track headers";

                            string detail =
                                $"{phase}  •  {Math.Max(0, progressSnapshot.Notes):N0} notes  •  {Math.Max(0, progressSnapshot.Events):N0} events  •  {Math.Max(0, progressSnapshot.ElapsedMilliseconds) / 1000.0:N1} s";

                            MidiStatusText.Text = $"{Math.Clamp(progressSnapshot.Percent, 0, 100)}% · {progressSnapshot.Phase}";
                            MidiStatsText.Text = detail;
                            ToolTip.SetTip(MidiStatusText, progressSnapshot.Phase + Environment.NewLine + detail);
                        });
                    }

                    string? loadError = null;

                    // Parses on the thread pool into a separate engine. On success it replaces
                    // _midiEngine. On failure or exception it is disposed, so only one engine
                    // survives.
                    MidiEngine? fallbackEngine = await Task.Run(() =>
                    {
                        var fallbackEngine = new MidiEngine();
                        fallbackEngine.LoadProgressChanged += OnMidiLoadProgress;

                        try
                        {
                            bool fallbackLoaded = fallbackEngine.LoadFile(path, null, CancellationToken.None);

                            if (fallbackLoaded)
                            {
                                return fallbackEngine;
                            }

                            if (!string.IsNullOrWhiteSpace(fallbackEngine.LastLoadError))
                            {
                                // Written on the worker thread and read after the await; the
                                // closure carries it back.
                                loadError = fallbackEngine.LastLoadError;
                            }

                            fallbackEngine.Dispose();
                            return null;
                        }
                        catch
                        {
                            fallbackEngine.Dispose();
                            throw;
                        }
                        finally
                        {
                            // Unsubscribes and closes the progress gate before the await resumes,
                            // so no progress text can land after the load result is handled.
                            fallbackEngine.LoadProgressChanged -= OnMidiLoadProgress;

                            lock (progressSync)
                            {
                                acceptingProgress = false;
                            }
                        }
                    });

                    loaded = fallbackEngine != null;

                    if (loaded)
                    {
                        // The placeholder engine created above is disposed before the parsed one
                        // replaces it.
                        _midiEngine.Dispose();
                        _midiEngine = fallbackEngine!;
                    }

                    if (!loaded && string.IsNullOrWhiteSpace(loadError))
                    {
                        // fallbackEngine is always null here, so this falls through to the
                        // placeholder engine's error.
                        loadError = fallbackEngine?.LastLoadError ?? _midiEngine.LastLoadError;
                    }
                }

                var loadMs = stopwatch.Elapsed.TotalMilliseconds;

                // A failed parse closes the studio without an error window. Only exceptions reach
                // the error dialog below.
                if (!loaded)
                {
                    HideMidiLoadProgress();
                    CloseMidiLoadErrorWindow();

                    // Redraws only if progress was shown, so the overlay does not linger.
                    if (_midiLoadProgress > 0)
                    {
                        Invalidate();
                    }

                    CloseMidiStudioWindow();
                    return;
                }

                // Stores the result only on the first load of this file and marks the preload as
                // used.
                if (loadResult == null)
                {
                    loadResult = new MidiLoadResult(_midiEngine);
                    MidiLoadResults.Store(_midiFilename, loadResult);
                    PreloadedMidiLoadResult.MarkConsumed(_midiFilename);
                    Console.WriteLine($"[MidiX UI] Stored prepared MIDI data for {_midiFilename}");
                }

                ShowMidiLoadProgress(100, 0, 0, 0, 0, "Preparing studio");

                _midiStudioWindow.SetMidiEngine(_midiEngine);
                try
                {
                    using var channelAssignmentCts = new CancellationTokenSource();
                    // Timing scope for channel assignment, ended when the try block exits.
                    using var _ = new PerformanceDebugController("LoadMidiFile.AssignMidiChannels", toggleOnDispose: false);

                    ShowMidiLoadProgress(1, 0, 0, 0, _midiEngine.EventCount, "Classifying MIDI channels", channelAssignmentCts);

                    var individualTrackToChannel = await AssignMidiChannelsOffUiThreadAsync(
                        _midiEngine.GetTracksCopy(),
                        channelAssignmentCts.Token);

                    // The window can close during the await; bail out before touching the studio.
                    if (_windowClosing)
                    {
                        HideMidiLoadProgress();
                        CloseMidiLoadErrorWindow();
                        CloseMidiStudioWindow();
                        return;
                    }

                    ShowMidiLoadProgress(1, 0, 0, 0, _midiEngine.EventCount, "Applying channel assignments");

                    await Task.Run(() =>
                    {
                        try
                        {
                            _midiStudioWindow.SetIndividualMidiNoteMap(individualTrackToChannel);
                            _midiStudioWindow.RebuildPlaybackAssignmentsFromSettings();
                        }
                        catch (ThreadInterruptedException)
                        {
                            // An interrupt during shutdown is swallowed. Any other interrupt is
                            // rethrown and ends up in the warning handler below.
                            if (_windowClosing)
                            {
                                // Shutdown interrupt. Let the UI close normally.
                            }
                            else
                            {
                                throw;
                            }
                        }
                    });

                    if (_windowClosing)
                    {
                        HideMidiLoadProgress();
                        CloseMidiLoadErrorWindow();
                        CloseMidiStudioWindow();
                        return;
                    }

                    ShowMidiLoadProgress(1, 0, 0, 0, _midiEngine.EventCount, "Finalizing track filters");
                    BuildTrackFilterControls();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MidiX UI] WARNING: automatic MIDI channel assignment failed: {ex.Message}");
                }
                var studioMs = stopwatch.Elapsed.TotalMilliseconds;
                LogMidiUi(
                    $"LoadMidiFile timings show={showMs:0.0}ms setSynth={setSynthMs:0.0}ms " +
                    $"parseOrWait={(loadMs - setSynthMs):0.00}ms finalizeTotal={(studioMs - loadMs):0.00}ms");
                logger?.LogEvent("xm", "startup_timing", $"show_ms={showMs:0.0};set_synth_ms={setSynthMs:0.0};parse_or_wait_ms={(loadMs - setSynthMs):0.00};finalize_total_ms={(studioMs - loadMs):0.00}");

                // Cleared before the progress overlay is hidden, so progress posts still queued
                // see !_isLoading and cannot rewrite the status text.
                _isLoading = false;

                HideMidiLoadProgress();
                CloseMidiLoadErrorWindow();

                // Raised around programmatic control updates and always lowered in finally, even
                // if a step throws.
                _suppressTrackFilterEvents = true;
                try
                {
                    // Truncates to whole seconds. For example, 125,900 ms gives 125 s, shown as
                    // "02:05". D2 is a minimum width, so 6,000 s shows "100:00".
                    int length = (int)(_midiEngine.DurationMs() / 1000);
                    int minutes = length / 60;
                    int seconds = length % 60;

                    MidiTimeText.Text = $"00:00 / {minutes:D2}:{seconds:D2}";
                    MidiTimeline.Minimum = 0;
                    // The timeline is in milliseconds, the same unit as DurationMs.
                    MidiTimeline.Maximum = _midiEngine.DurationMs();
                    MidiTimeline.Value = 0;

                    MidiTracksScroller.Cursor = new Cursor(StandardCursorType.Hand);
                    MidiTimeline.Cursor = new Cursor(StandardCursorType.Hand);

                    var tempo = _midiEngine.GetInitialTempo();
                    // With no initial tempo, the interpolation yields an empty BPM text.
                    MidiBpmText.Text = $"{tempo?.BeatsPerMinute:0.00}";

                    RefreshMidiActionButtons();
                }
                finally
                {
                    _suppressTrackFilterEvents = false;
                }

                ScheduleSynchronizeMilliseconds(0);

                RefreshMidiRenderCache();

                var uiMs = stopwatch.Elapsed.TotalMilliseconds;
                LogMidiUi(
                    $"Load timings show={showMs:0.0}ms setSynth={setSynthMs:0.0}ms " +
                    $"parseOrWait={(loadMs - setSynthMs):0.00}ms studioSetup={(studioMs - loadMs):0.00}ms " +
                    $"uiSetup={(uiMs - studioMs):0.00}ms total={uiMs:0.00}ms");
                logger?.LogEvent("xm", "startup_timing", $"show_ms={showMs:0.0};set_synth_ms={setSynthMs:0.0};parse_or_wait_ms={(loadMs - setSynthMs):0.00};studio_setup_ms={(studioMs - loadMs):0.00};ui_setup_ms={(uiMs - studioMs):0.00};total_ms={uiMs:0.00}");
            }
            finally
            {
                // Repeats the cleanup for early returns and exceptions; these calls run more than
                // once on the success path.
                _isLoading = false;
                HideMidiLoadProgress();
                CloseMidiLoadErrorWindow();
            }
        }
        catch (Exception ex)
        {
            GlobalExceptionHandler.LogException(ex, "Failed to load MIDI file");
            // The studio is closed before the error dialog is awaited, so the dialog does not sit
            // over a half-built studio.
            CloseMidiStudioWindow();
            await ShowMidiLoadErrorAsync(
                "MIDI Load Error",
                "MidiX Studio could not prepare this MIDI file.",
                Path.GetFileName(_midiFilename),
                "The file contains an event value outside MIDI's valid range, or another parser limit was exceeded. Press ` to return without playing this MIDI.");
        }
        finally
        {
            _isLoading = false;
            PendingChartLoadLogContext = null;
            HideMidiLoadProgress();
            CloseMidiLoadErrorWindow();
            // The global logger is cleared before the logger is disposed, so nothing logs into a
            // disposed logger.
            PerformanceDebugController.SetCurrentLogger(null);
            // Focus restore errors are ignored so the logger below is still disposed.
            try
            {
                _windowToUse.Activate();
                _windowToUse.RefreshInputFocusAfterModalClose();
            }
            catch
            {
            }
            logger?.Dispose();
        }
    }
}
