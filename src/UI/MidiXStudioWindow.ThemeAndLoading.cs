/*
 * Supplies the studio window's colour brushes and code-built control templates, and drives loading
 * and unloading of a MIDI file. LoadMidiButton_Click checks the busy flags and asks for a local
 * file. It then unloads the current engine, sets _loadedMidiPath and _isLoading, bumps
 * _loadProgressRequest and starts LoadMidiFile without awaiting it. LoadMidiFile parses on the
 * thread pool into a fresh MidiEngine and merges its progress callbacks into UI-thread posts,
 * which are dropped once loading ends or a newer request exists. On success the engine becomes
 * _loadedEngine and its summary is shown; on failure an error dialog appears and UnloadMidi-style
 * state stays empty.
 */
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
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using OpenTK.Mathematics;
using System.Text.Json;
using TORLARIA.Core.MidiX.Engine;
using Avalonia.Threading;

namespace TORLARIA.Core.MidiX.UI;

public partial class MidiXStudioWindow : Window
{
    /// <summary>
    /// Each brush is an expression-bodied property, so every read builds a new SolidColorBrush;
    /// callers never share one instance. Values are ARGB with a leading 0xFF alpha for fully
    /// opaque.
    /// </summary>
    private static IBrush StudioBackgroundBrush => new SolidColorBrush(Color.FromUInt32(0xFF141414));

    /// <summary>
    /// Same base colour as the background, but alpha 0xB8 is 184 of 255, about 72% opaque, so
    /// content behind the overlay stays faintly visible.
    /// </summary>
    private static IBrush StudioOverlayBrush => new SolidColorBrush(Color.FromUInt32(0xB8141414));

    private static IBrush StudioPanelBrush => new SolidColorBrush(Color.FromUInt32(0xFF202023));

    private static IBrush StudioPanelBorderBrush => new SolidColorBrush(Color.FromUInt32(0xFF343038));

    private static IBrush StudioMutedTextBrush => new SolidColorBrush(Color.FromUInt32(0xFFBBB6C2));

    private static IBrush StudioAccentBrush => new SolidColorBrush(Color.FromUInt32(0xFFC084FC));

    private static IBrush StudioAccentLightBrush => new SolidColorBrush(Color.FromUInt32(0xFFE0C2FF));

    private static IBrush StudioAccentDarkBrush => new SolidColorBrush(Color.FromUInt32(0xFF7936B5));

    /// <summary>
    /// Lays out an 18x18 frame holding a 10x10 mark in a 20-wide first column, with the content in
    /// the second. The mark starts hidden and the template itself binds nothing to the checked
    /// state.
    /// </summary>
    private static readonly FuncControlTemplate TrackCheckBoxTemplate = new((_, scope) =>
    {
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
        // Column 1 is the "*" column, 6 units to the right of the 20-wide frame column because of
        // ColumnSpacing.
        Grid.SetColumn(contentPresenter, 1);
        // TemplateBindings pass the checkbox's Content and ContentTemplate through, so whatever
        // label the control is given shows beside the frame.
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

        // A fully transparent brush rather than no background keeps the whole grid hit-testable,
        // so pointer input over the gap and label area still reaches the control.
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

    /// <summary>
    /// Background, border and padding are bound from the templated button, so values set on each
    /// button show through. The template adds no hover or pressed visuals of its own.
    /// </summary>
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
    /// Row 0 is a 60-high header whose grid has a 194-wide left column, a "*" middle holding the
    /// tab strip and a 132-wide right column; row 1 holds the selected content.
    /// </summary>
    private static readonly FuncControlTemplate StudioTabControlTemplate = new((_, scope) =>
    {
        var itemsPresenter = new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        }.RegisterInNameScope(scope);
        Grid.SetColumn(itemsPresenter, 1);
        // The strip uses whatever ItemsPanel the tab control defines, so its layout is set on the
        // control and not here.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("194,*,132")
        };
        headerGrid.Children.Add(itemsPresenter);

        // This second host is hidden and added to the panel before the primary host, so it sits
        // under the primary one in the same cell.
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

        // ClipToBounds keeps oversized tab content from drawing outside the content row.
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
    /// failure into an error window. LoadMidiButton_Click sets _loadedMidiPath and _isLoading
    /// before it runs this.
    /// </summary>
    private async void LoadMidiFile()
    {
        // Runs only when a file was chosen; the parsed engine becomes _loadedEngine further
        // down.
        if (string.IsNullOrWhiteSpace(_loadedMidiPath))
        {
            return;
        }

        try
        {
            try
            {
                bool loaded;
                var path = _loadedMidiPath;
                var progressSync = new object();
                bool acceptingProgress = true;
                MidiLoadProgress latestProgress = default;
                bool progressQueued = false;
                // Captured once so that after another load bumps _loadProgressRequest, posts
                // queued by this load compare unequal and write nothing.
                long request = _loadProgressRequest;

                // Runs on the parse thread. Under the lock it always stores the newest progress,
                // but posts to the UI thread only when no post is pending; for example, 500
                // callbacks before the UI thread runs yield one post showing the 500th.
                void OnMidiLoadProgress(MidiLoadProgress progress)
                {
                    lock (progressSync)
                    {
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
                            // Cleared before the snapshot is read, so a callback arriving after
                            // this point queues a fresh post instead of being lost.
                            progressQueued = false;

                            if (!acceptingProgress)
                            {
                                return;
                            }

                            progressSnapshot = latestProgress;
                        }

                        // A post can run after the window starts closing, after loading finished
                        // or after a newer load began; any of these leaves the labels alone.
                        if (_windowClosing || !_isLoading || request != _loadProgressRequest)
                        {
                            return;
                        }

                        // With no track count yet the phase reads "Reading track headers".
                        // Otherwise completed tracks are clamped into range, e.g. 12 completed of
                        // 10 shows "10/10 tracks".
                        string phase = progressSnapshot.TrackCount > 0
                            ? $"{Math.Clamp(progressSnapshot.TracksCompleted, 0, progressSnapshot.TrackCount):N0}/{progressSnapshot.TrackCount:N0} tracks"
                            : "Reading track headers";

                        // Negative counts show as 0 and milliseconds become seconds with one
                        // decimal, e.g. 2345 ms shows "2.3 s" in the current culture.
                        string detail =
                            $"{phase}  •  {Math.Max(0, progressSnapshot.Notes):N0} notes  •  {Math.Max(0, progressSnapshot.Events):N0} events  •  {Math.Max(0, progressSnapshot.ElapsedMilliseconds) / 1000.0:N1} s";

                        // Percent is clamped to 0–100 before display.
                        MidiStatusText.Text = $"{Math.Clamp(progressSnapshot.Percent, 0, 100)}% · {progressSnapshot.Phase}";
                        MidiStatsText.Text = detail;
                        ToolTip.SetTip(MidiStatusText, progressSnapshot.Phase + Environment.NewLine + detail);
                    });
                }

                // Written on the pool thread and read after the await, which orders the write
                // before the read.
                string? loadError = null;

                // Parses on the thread pool into a separate engine. On success it becomes
                // _loadedEngine. On failure or exception it is disposed, so only one engine
                // survives.
                MidiEngine? parsedEngine = await Task.Run(() =>
                {
                    var engine = new MidiEngine();
                    engine.LoadProgressChanged += OnMidiLoadProgress;

                    try
                    {
                        // No cancellation token is supplied, so a parse runs to its end even if
                        // the window closes; the result is discarded further down in that case.
                        bool engineLoaded = engine.LoadFile(path, null, CancellationToken.None);

                        if (engineLoaded)
                        {
                            return engine;
                        }

                        if (!string.IsNullOrWhiteSpace(engine.LastLoadError))
                        {
                            loadError = engine.LastLoadError;
                        }

                        // A false result with no exception disposes the engine here and returns
                        // null, with any LastLoadError saved for the dialog.
                        engine.Dispose();
                        return null;
                    }
                    catch
                    {
                        engine.Dispose();
                        throw;
                    }
                    finally
                    {
                        // Runs on success and failure alike: unsubscribes and stops accepting
                        // progress, so any post still queued returns at its own acceptingProgress
                        // check.
                        engine.LoadProgressChanged -= OnMidiLoadProgress;

                        lock (progressSync)
                        {
                            acceptingProgress = false;
                        }
                    }
                });

                loaded = parsedEngine != null;

                // The window may have closed during the parse; the parsed engine is then not
                // kept.
                if (_windowClosing)
                {
                    parsedEngine?.Dispose();
                    return;
                }

                if (loaded)
                {
                    // LoadMidiButton_Click has already run UnloadMidi, so no live engine is
                    // overwritten here.
                    _loadedEngine = parsedEngine!;
                }

                if (!loaded && string.IsNullOrWhiteSpace(loadError))
                {
                    loadError = "The sequence is empty or could not be loaded.";
                }

                // A failed parse shows the load error; the studio stays empty.
                if (!loaded)
                {
                    // Clearing the path keeps RefreshLoadedState from treating the failed file as
                    // loaded.
                    _loadedMidiPath = null;
                    MidiTitleText.Text = "No MIDI loaded";
                    MidiStatusText.Text = "Load failed";
                    MidiStatsText.Text = string.Empty;
                    await MidiXDialogWindow.ShowAsync(this, "MIDI Load Error", loadError ?? "The sequence is empty or could not be loaded.");
                    return;
                }

                // Cleared before the status is written, so progress posts still queued see
                // !_isLoading and cannot rewrite the status text.
                _isLoading = false;

                // Title, tooltip and stats now come from the parsed engine's info rather than the
                // picked file name shown during loading.
                MidiTitleText.Text = _loadedEngine.Info.FileName;
                MidiStatusText.Text = "MIDI loaded";
                ToolTip.SetTip(MidiStatusText, _loadedEngine.SourcePath);
                MidiStatsText.Text =
                    $"{_loadedEngine.Info.NoteCount:N0} notes  •  {_loadedEngine.Info.TrackCount:N0} tracks  •  {FormatDuration(_loadedEngine.DurationUs)}";
                // Both summaries are refreshed because they depend on the newly loaded engine.
                UpdateKeysLayoutSummary();
                UpdateAudioOutputStatus();
            }
            finally
            {
                // Repeats the cleanup for early returns and exceptions.
                _isLoading = false;
            }
        }
        catch (Exception ex)
        {
            // Reached by exceptions rethrown from the parse task as well as failures in the UI
            // updates above; the full exception goes to stderr while the dialog shows only its
            // message.
            Console.Error.WriteLine("[MidiX UI] Failed to load MIDI file: " + ex);
            _loadedMidiPath = null;
            // UI elements are touched only while the window is still open.
            if (!_windowClosing)
            {
                MidiTitleText.Text = "No MIDI loaded";
                MidiStatusText.Text = "Load failed";
                MidiStatsText.Text = string.Empty;
                await MidiXDialogWindow.ShowAsync(this,
                    "MIDI Load Error",
                    "MidiX Studio could not prepare this MIDI file." + Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }
        finally
        {
            _isLoading = false;
            if (!_windowClosing)
            {
                // Runs after _isLoading is cleared, so the controls reflect the finished state,
                // whether loaded or failed.
                RefreshLoadedState();
            }
        }
    }

    private async void LoadMidiButton_Click(object? sender, RoutedEventArgs e)
    {
        // Opening a file is ignored while any other studio operation is busy, so a load never
        // overlaps rendering, preview startup or settings edits.
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours)
        {
            return;
        }

        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a MIDI file",
            AllowMultiple = false,
            FileTypeFilter =
            [
                MidiFileType,
                FilePickerFileTypes.All
            ]
        });
        // The studio may have become busy or started closing while the picker was open.
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours)
        {
            return;
        }

        // AllowMultiple is false, so at most one file comes back; a cancelled picker gives an
        // empty list and returns here.
        IStorageFile? file = files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        // Storage providers that do not map items to the file system return null, and the engine
        // needs a path.
        string? path = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            await MidiXDialogWindow.ShowAsync(this, "MidiX Studio", "The selected MIDI item is not exposed as a local file by this storage provider.");
            return;
        }

        // The order matters: the old engine is disposed first, then the flags are set, then the
        // request number moves past any earlier load's progress posts. RefreshLoadedState shows
        // the busy state before parsing begins, and LoadMidiFile is started without awaiting it.
        UnloadMidi();
        _loadedMidiPath = path;
        _isLoading = true;
        _loadProgressRequest++;
        MidiTitleText.Text = Path.GetFileName(path);
        MidiStatusText.Text = "Reading MIDI file";
        MidiStatsText.Text = string.Empty;
        RefreshLoadedState();
        LoadMidiFile();
    }

    private void UnloadMidiButton_Click(object? sender, RoutedEventArgs e)
    {
        // Same busy guard as loading, so an engine in use by a load, render or preview is never
        // disposed from here.
        if (_windowClosing || _isLoading || _isRendering || _startingPreview || _preparingRender || _updatingAudioSettings || _editingColours)
        {
            return;
        }

        // Safe to run with nothing loaded, since UnloadMidi uses null-conditional calls; the
        // status still reads "MIDI unloaded".
        UnloadMidi();
        MidiTitleText.Text = "No MIDI loaded";
        MidiStatusText.Text = "MIDI unloaded";
        MidiStatsText.Text = string.Empty;
        UpdateKeysLayoutSummary();
        UpdateAudioOutputStatus();
        RefreshLoadedState();
    }

    /// <summary>
    /// Closes the preview and disposes the loaded engine (Unload and Window_Closing). Whether a
    /// preview was open is read before StopPreview clears it; the engine is stopped directly only
    /// when none was.
    /// </summary>
    private void UnloadMidi()
    {
        // Read before StopPreview, which clears the preview window field.
        var preview = _previewWindow != null;
        var engine = _loadedEngine;
        StopPreview();
        if (!preview)
        {
            // With no preview the engine may still be playing on its own, so it is stopped here;
            // otherwise StopPreview has handled playback.
            engine?.Stop();
        }

        // Dispose runs in both cases, and the fields are cleared afterwards so no reference to a
        // disposed engine remains.
        engine?.Dispose();
        _loadedEngine = null;
        _loadedMidiPath = null;
    }
}
