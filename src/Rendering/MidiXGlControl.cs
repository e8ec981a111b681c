/*
 * Draws the MIDI visualization with whichever renderer the settings select, inside an Avalonia
 * OpenGL control, either as a continuous interactive preview or, in export mode, as frames
 * rendered only on request and read into caller buffers. Callers on any thread post at most one
 * prepare or capture request under a lock and get a task back. The GL render callback takes that
 * request, builds the offscreen capture surface or renders and reads one frame, and then completes
 * the task. Interactive frames go to an offscreen canvas scaled toward 1440 rows and are then
 * presented, with repaints throttled while playback is still. Init creates the renderers and
 * completes RendererReady. Deinit, context loss or a render error cancel or fault pending
 * requests, and Fail marks the control unusable once.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Export;
using TORLARIA.Core.MidiX.Settings;
using OpenTK.Graphics.OpenGL;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>
/// GL work happens only inside the Avalonia GL callbacks; the request methods may be called from
/// other threads because the shared request slots and the state flags are handled under
/// _requestLock or marked volatile.
/// </summary>
internal sealed class MidiXGlControl : OpenGlControlBase
{
    internal const int PreviewCanvasWidth = 2560;
    /// <summary>
    /// Target height the interactive canvas is scaled up toward; a window shorter than this gets a
    /// larger canvas that is then presented at window size.
    /// </summary>
    internal const int PreviewCanvasHeight = 1440;
    /// <summary>
    /// Pixel budget of 4096×4096; GetPreviewCanvasSize limits the scale by the square root of
    /// budget over window area so the canvas area stays within it.
    /// </summary>
    private const long MaximumPreviewPixels = 16_777_216;
    /// <summary>
    /// One eighth of a second in Stopwatch ticks: the minimum gap between idle repaints when
    /// position and size have not changed.
    /// </summary>
    private static readonly long PreviewIdleRenderTicks = Stopwatch.Frequency / 8;
    private readonly MidiEngine _engine;
    private readonly MidiXVisualizerSettings _settings;
    /// <summary>
    /// In export mode the capture methods are allowed, the preview draws straight at window size,
    /// and no frame is requested after one finishes.
    /// </summary>
    private readonly bool _exportMode;
    /// <summary>
    /// Created once in the constructor so every preview frame passes the same delegate instances to
    /// RenderAndPresent instead of converting the method groups again.
    /// </summary>
    private readonly Action<int, int> _resizePreviewRenderer;
    private readonly Action<long> _renderPreviewAt;
    /// <summary>
    /// Guards the two request slots and the setting of _deinitialized and _failed, so a request
    /// can't be stored after shutdown or failure has begun.
    /// </summary>
    private readonly object _requestLock = new();
    /// <summary>
    /// Completed with true after a successful init, canceled by deinit, or faulted by Fail; the
    /// TrySet calls make later completions harmless no-ops.
    /// </summary>
    private readonly TaskCompletionSource<bool> _rendererReady = NewCompletion();
    /// <summary>
    /// CreateActiveRenderers sets at most one of the first three renderer fields; the note counter
    /// may be set alone or as an overlay beside one of them.
    /// </summary>
    private PfaRenderer? _pfaRenderer;
    private MidiTrailRenderer? _midiTrailRenderer;
    private SynthesiaNeonRenderer? _synthesiaNeonRenderer;
    private NoteCounterRenderer? _noteCounterRenderer;
    /// <summary>
    /// Offscreen target sized by the last PrepareCaptureAsync call and used by Capture; the preview
    /// canvas below is separate and sized from the window.
    /// </summary>
    private PfaOpenGlCaptureSurface? _captureSurface;
    private PfaOpenGlCaptureSurface? _previewSurface;
    /// <summary>
    /// Zero means the renderbuffer size limit has not been queried yet; reset on every init because
    /// the limit belongs to the current context.
    /// </summary>
    private int _maximumPreviewDimension;
    /// <summary>
    /// At most one of these two slots is non-null at a time; both request methods throw while
    /// either one is occupied.
    /// </summary>
    private PrepareRequest? _prepareRequest;
    private CaptureRequest? _captureRequest;
    /// <summary>
    /// Volatile because request methods on other threads read these flags, partly outside the lock.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _deinitialized;
    private volatile bool _failed;
    /// <summary>
    /// Size last applied to the renderers by ResizeActiveRenderer; Capture resizes the renderers
    /// back to this after drawing at capture size.
    /// </summary>
    private int _width;
    private int _height;
    private long _lastPreviewRenderTicks;
    // Null until a state is applied to the current context, so a new context is always told.
    private bool? _vsyncApplied;
    /// <summary>
    /// Stays null off Windows or when the driver does not expose wglSwapIntervalEXT; ToggleVSync
    /// does nothing in that case.
    /// </summary>
    private SwapIntervalDelegate? _swapInterval;
    /// <summary>
    /// These start at values a real frame can't match, so the first idle comparison always counts
    /// as changed.
    /// </summary>
    private long _lastPreviewPositionUs = long.MinValue;
    private int _lastPreviewWidth = -1;
    private int _lastPreviewHeight = -1;
    /// <summary>
    /// Set by QueueFrame and cleared by the next preview frame; it bypasses the idle throttle once.
    /// </summary>
    private volatile bool _previewDirty = true;
    /// <summary>
    /// Requested state only; it reaches the driver in ApplyVSync, which runs in the render callback
    /// while the context is current.
    /// </summary>
    private bool _vsyncEnabled = true;

    internal MidiXGlControl(
        MidiEngine engine,
        MidiXVisualizerSettings settings,
        bool exportMode)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings.Clone();
        _exportMode = exportMode;
        _resizePreviewRenderer = ResizeActiveRenderer;
        _renderPreviewAt = RenderActiveAt;
        Focusable = true;
        ClipToBounds = true;
    }

    internal bool VSyncEnabled => _vsyncEnabled;

    /// <summary>
    /// Runs during init while the new context is current; clearing _vsyncApplied first makes
    /// ApplyVSync send the interval to this context even if the previous one had the same setting.
    /// </summary>
    private void InitializeSwapInterval()
    {
        _swapInterval = null;
        _vsyncApplied = null;

        if (!OperatingSystem.IsWindows())
            return;

        var procAddress = wglGetProcAddress("wglSwapIntervalEXT");

        // Besides zero, wglGetProcAddress can return these small values or -1 when a function is
        // unavailable, so none of them is turned into a callable delegate.
        if (procAddress == IntPtr.Zero || procAddress == new IntPtr(1)
            || procAddress == new IntPtr(2) || procAddress == new IntPtr(3)
            || procAddress == new IntPtr(-1))
            return;

        _swapInterval = Marshal.GetDelegateForFunctionPointer<SwapIntervalDelegate>(procAddress);
        ApplyVSync();
    }

    private void ReleaseSwapInterval()
    {
        _swapInterval = null;
        _vsyncApplied = null;
    }

    /// <summary>
    /// Example: with _vsyncEnabled true and _vsyncApplied null, this calls the driver with 1 and
    /// stores true, so later frames return early until ToggleVSync flips the requested state.
    /// </summary>
    private void ApplyVSync()
    {
        if (_swapInterval is null || _vsyncApplied == _vsyncEnabled)
            return;

        _swapInterval(_vsyncEnabled ? 1 : 0);
        _vsyncApplied = _vsyncEnabled;
    }

    /// <summary>
    /// Only the MidiTrail renderer receives the flag; the other renderers are not told about vsync.
    /// </summary>
    private void PublishVSyncState()
    {
        if (_midiTrailRenderer is not null)
            _midiTrailRenderer.VSyncEnabled = _vsyncEnabled;
    }

    /// <summary>
    /// When set, supplies the preview position in microseconds in place of the engine's position;
    /// captured frames always use the position in the capture request.
    /// </summary>
    internal Func<long>? VisualPositionProvider { get; set; }

    internal Task RendererReady => _rendererReady.Task;

    internal event Action<Exception>? RendererFailed;

    /// <summary>
    /// QueueFrame marks the preview dirty, so the debug menu change is drawn at once even while
    /// paused and throttled.
    /// </summary>
    internal void ToggleMidiTrailDebug()
    {
        if (_midiTrailRenderer is null)
            return;

        _midiTrailRenderer.ToggleDebugMenu();
        QueueFrame();
    }

    /// <summary>
    /// Flips only the requested state; the next render callback applies it through ApplyVSync, and
    /// QueueFrame makes sure such a callback happens.
    /// </summary>
    internal void ToggleVSync()
    {
        if (_swapInterval is null)
            return;

        _vsyncEnabled = !_vsyncEnabled;
        PublishVSyncState();
        QueueFrame();
    }

    /// <summary>
    /// The returned task completes after the next render callback has replaced the capture surface
    /// with one of this size. It completes as canceled if the token fires before then. A capture
    /// run without a prepared surface throws inside the render callback and fails the control for
    /// good, so this task should finish before the first CaptureFrameAsync.
    /// </summary>
    internal Task PrepareCaptureAsync(
        int width,
        int height,
        CancellationToken cancellationToken)
    {
        if (!_exportMode)
            throw new InvalidOperationException("Frame capture is only available in export mode.");
        // The error names width even when only height is out of range.
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Capture dimensions must be positive.");

        cancellationToken.ThrowIfCancellationRequested();
        var completion = NewCompletion();
        PrepareRequest request;
        lock (_requestLock)
        {
            // Checked inside the lock: deinit sets its flag under the same lock before taking
            // pending requests, so any request stored here is either rejected or later canceled by
            // deinit.
            ThrowIfUnavailable();
            if (_prepareRequest is not null || _captureRequest is not null)
                throw new InvalidOperationException(
                    "Another OpenGL capture operation is still pending.");

            request = new PrepareRequest(
                width,
                height,
                cancellationToken,
                completion);
            _prepareRequest = request;
        }

        // Registered after the lock is released because the callback takes the lock itself, and an
        // already-canceled token runs the callback synchronously inside Register.
        RegisterCancellation(request);
        QueueFrame();
        return completion.Task;
    }

    /// <summary>
    /// The target buffer is written later, on the render thread, at the request's PositionUs, so it
    /// should not be reused until the returned task finishes.
    /// </summary>
    internal Task CaptureFrameAsync(
        FfmpegCaptureFrameRequest request,
        byte[] target,
        CancellationToken cancellationToken)
    {
        if (!_exportMode)
            throw new InvalidOperationException("Frame capture is only available in export mode.");
        ArgumentNullException.ThrowIfNull(target);
        cancellationToken.ThrowIfCancellationRequested();

        var completion = NewCompletion();
        CaptureRequest captureRequest;
        lock (_requestLock)
        {
            ThrowIfUnavailable();
            if (_prepareRequest is not null || _captureRequest is not null)
                throw new InvalidOperationException(
                    "Another OpenGL capture operation is still pending.");

            captureRequest = new CaptureRequest(
                request,
                target,
                cancellationToken,
                completion);
            _captureRequest = captureRequest;
        }

        RegisterCancellation(captureRequest);
        QueueFrame();
        return completion.Task;
    }

    /// <summary>
    /// Bindings load first because every later step issues OpenTK GL calls. RendererReady is
    /// completed only after the renderers are created and initialized. On failure, partial
    /// resources are disposed with cleanup errors ignored, so the original exception is the one
    /// passed to Fail and rethrown.
    /// </summary>
    protected override void OnOpenGlInit(GlInterface gl)
    {
        // Clearing this lets requests be accepted again after a reinit; _failed is not cleared, so
        // a failed control stays unavailable.
        _deinitialized = false;
        _maximumPreviewDimension = 0;
        try
        {
            OpenTK.Graphics.OpenGL.GL.LoadBindings(new AvaloniaGlBindingsContext(gl));
            InitializeSwapInterval();
            CreateActiveRenderers();
            InitializeActiveRenderer();
            PublishVSyncState();
            _initialized = true;
            _rendererReady.TrySetResult(true);
            // Starts the first frame; in export mode the later frames come only from QueueFrame
            // when a request is posted.
            RequestNextFrameRendering();
        }
        catch (Exception ex)
        {
            try
            {
                DisposeGlResources();
            }
            catch
            {
            }

            Fail(ex);
            throw;
        }
    }

    /// <summary>
    /// Both slots are taken and cleared together. A prepare request is handled first and returns
    /// early. After a surface is created, the preview is also drawn so the window is not left
    /// blank. The finally block restores the window framebuffer and full viewport even after the
    /// early returns.
    /// </summary>
    protected override void OnOpenGlRender(GlInterface gl, int framebuffer)
    {
        if (_failed || _deinitialized || !_initialized)
            return;

        // Vsync is applied here because this callback is where the context is current.
        ApplyVSync();

        PrepareRequest? prepareRequest;
        CaptureRequest? captureRequest;
        lock (_requestLock)
        {
            prepareRequest = _prepareRequest;
            captureRequest = _captureRequest;
            _prepareRequest = null;
            _captureRequest = null;
        }

        var (width, height) = GetPhysicalSize();

        try
        {
            if (prepareRequest is not null)
            {
                prepareRequest.CancellationToken.ThrowIfCancellationRequested();
                _captureSurface?.Dispose();
                _captureSurface = new PfaOpenGlCaptureSurface(
                    prepareRequest.Width,
                    prepareRequest.Height);
                // Checked again after creating the surface; if cancellation landed in between, the
                // new surface is kept but the task ends as canceled.
                prepareRequest.CancellationToken.ThrowIfCancellationRequested();
                prepareRequest.Completion.TrySetResult(true);
                // In export mode IsPreviewFrameDue always returns true, so this draws the
                // renderers directly at window size.
                RenderPreview(framebuffer, width, height);
                return;
            }

            if (captureRequest is not null)
            {
                captureRequest.CancellationToken.ThrowIfCancellationRequested();
                Capture(framebuffer, width, height, captureRequest.Request, captureRequest.Target);
                captureRequest.CancellationToken.ThrowIfCancellationRequested();
                captureRequest.Completion.TrySetResult(true);
                return;
            }

            // Interactive mode continuously presents the preview.
            // Export/capture frames must remain explicit and sequential.
            if (!_exportMode)
            {
                RenderPreview(framebuffer, width, height);
            }
            // Export mode requests no further frame here, so the next render waits for QueueFrame
            // from a new request.
            if (!_exportMode)
                RequestNextFrameRendering();
        }
        catch (OperationCanceledException)
        {
            prepareRequest?.Completion.TrySetCanceled(prepareRequest.CancellationToken);
            captureRequest?.Completion.TrySetCanceled(captureRequest.CancellationToken);
        }
        catch (Exception ex)
        {
            // Any other error faults the taken task and then marks the whole control failed
            // through Fail.
            prepareRequest?.Completion.TrySetException(ex);
            captureRequest?.Completion.TrySetException(ex);
            Fail(ex);
        }
        finally
        {
            // Surfaces and renderers may bind their own framebuffers and viewports, so the
            // framebuffer Avalonia passed in and its full size are restored here.
            OpenTK.Graphics.OpenGL.GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
            OpenTK.Graphics.OpenGL.GL.Viewport(0, 0, width, height);
        }
    }

    /// <summary>
    /// The flag is set under the lock before pending requests are taken, so no new request can be
    /// stored after the cancel. DisposeGlResources may still throw after all flags and tasks have
    /// been updated.
    /// </summary>
    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        lock (_requestLock) _deinitialized = true;
        CancelPendingRequests();
        _rendererReady.TrySetCanceled();
        _initialized = false;
        ReleaseSwapInterval();
        DisposeGlResources();
        _width = 0;
        _height = 0;
    }

    /// <summary>
    /// References are only dropped here, without calling Dispose on them. Pending requests are
    /// faulted rather than canceled. _failed is left unset so a later init can create everything
    /// again.
    /// </summary>
    protected override void OnOpenGlLost()
    {
        ReleaseSwapInterval();
        _initialized = false;
        _captureSurface = null;
        _previewSurface = null;
        _pfaRenderer = null;
        _midiTrailRenderer = null;
        _synthesiaNeonRenderer = null;
        _noteCounterRenderer = null;
        _width = 0;
        _height = 0;

        FailPendingRequests(new InvalidOperationException(
            "The OpenGL context was lost before the capture operation completed."));
    }

    /// <summary>
    /// The early return keeps an init from replacing renderers that still exist. MidiTrail and
    /// SynthesiaNeon may add a note counter overlay. The NoteCounter kind uses the counter alone.
    /// Any other kind falls through to the PFA renderer, with the overlay if enabled.
    /// </summary>
    private void CreateActiveRenderers()
    {
        if (_pfaRenderer is not null || _midiTrailRenderer is not null
            || _synthesiaNeonRenderer is not null || _noteCounterRenderer is not null)
            return;
        if (_settings.Renderer == MidiXRendererKind.MidiTrail)
        {
            // Preview note caching and width filling are turned on only for interactive mode,
            // never for export.
            _midiTrailRenderer = new MidiTrailRenderer(_engine, _settings)
            {
                CachePreviewNotes = !_exportMode,
                FillPreviewWidth = !_exportMode
            };

            if (_settings.ShowNoteCounterOverlay)
                _noteCounterRenderer = new NoteCounterRenderer(_engine, _settings);

            return;
        }

        if (_settings.Renderer == MidiXRendererKind.NoteCounter)
        {
            _noteCounterRenderer = new NoteCounterRenderer(_engine, _settings);
            return;
        }

        if (_settings.Renderer == MidiXRendererKind.SynthesiaNeon)
        {
            _synthesiaNeonRenderer = new SynthesiaNeonRenderer(_engine, _settings);
            if (_settings.ShowNoteCounterOverlay)
                _noteCounterRenderer = new NoteCounterRenderer(_engine, _settings);
            return;
        }

        _pfaRenderer = new PfaRenderer(_engine, _settings);

        if (_settings.ShowNoteCounterOverlay)
            _noteCounterRenderer = new NoteCounterRenderer(_engine, _settings);
    }

    private void InitializeActiveRenderer()
    {
        _pfaRenderer?.Initialize();
        _midiTrailRenderer?.Initialize();
        _synthesiaNeonRenderer?.Initialize();
        _noteCounterRenderer?.Initialize();

        if (_pfaRenderer is null && _midiTrailRenderer is null
            && _synthesiaNeonRenderer is null && _noteCounterRenderer is null)
            throw new InvalidOperationException("No MidiX renderer was selected.");
    }

    /// <summary>
    /// The position comes from VisualPositionProvider when it is set and from the engine otherwise.
    /// In interactive mode the renderers draw into an offscreen canvas of computed size that is
    /// then presented to the window. In export mode they draw straight into the window framebuffer.
    /// </summary>
    private void RenderPreview(int framebuffer, int width, int height)
    {
        OpenTK.Graphics.OpenGL.GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
        var positionUs = VisualPositionProvider?.Invoke() ?? _engine.PositionUs;
        if (!IsPreviewFrameDue(positionUs, width, height))
        {
            // The window's framebuffer keeps no earlier frame, so the last preview is shown again.
            _previewSurface?.Present(width, height, framebuffer);
            return;
        }

        if (!_exportMode)
        {
            // Queried lazily on the first due interactive frame and then reused until the next
            // init resets it.
            if (_maximumPreviewDimension == 0)
            {
                OpenTK.Graphics.OpenGL.GL.GetInteger(
                    GetPName.MaxRenderbufferSize,
                    out _maximumPreviewDimension);
            }

            var previewSize = GetPreviewCanvasSize(
                width,
                height,
                _maximumPreviewDimension);
            if (_previewSurface is null
                || _previewSurface.Width != previewSize.Width
                || _previewSurface.Height != previewSize.Height)
            {
                // The new surface is built before the old one is disposed, so a failing
                // constructor leaves the previous canvas in place.
                var replacement = new PfaOpenGlCaptureSurface(
                    previewSize.Width,
                    previewSize.Height);
                _previewSurface?.Dispose();
                _previewSurface = replacement;
            }

            _previewSurface.RenderAndPresent(
                _resizePreviewRenderer,
                _renderPreviewAt,
                positionUs,
                width,
                height,
                framebuffer);
            return;
        }

        ResizeActiveRenderer(width, height);
        RenderActiveAt(positionUs);
    }

    /// <summary>
    /// Example: a 1280×720 window with a 16384 limit scales by 1440/720 = 2, the pixel cap allows
    /// about 4.27 and the limit 12.8, giving 2560×1440. With a 2048 limit the scale becomes
    /// 2048/1280 = 1.6, giving 2048×1152. A 3840×2160 window stays at scale 1 because scaling never
    /// goes below 1.
    /// </summary>
    internal static (int Width, int Height) GetPreviewCanvasSize(
        int width,
        int height,
        int maximumDimension)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        maximumDimension = Math.Max(1, maximumDimension);

        var scale = Math.Max(1d, PreviewCanvasHeight / (double)height);
        scale = Math.Min(
            scale,
            Math.Sqrt(MaximumPreviewPixels / ((double)width * height)));
        scale = Math.Min(
            scale,
            Math.Min(
                maximumDimension / (double)width,
                maximumDimension / (double)height));
        var previewWidth = Math.Clamp(
            (int)Math.Floor(width * scale),
            1,
            maximumDimension);
        var previewHeight = Math.Clamp(
            (int)Math.Floor(height * scale),
            1,
            maximumDimension);
        return (previewWidth, previewHeight);
    }

    /// <summary>
    /// The engine frame starts before any renderer draws, and the note counter draws last, after
    /// the main renderer.
    /// </summary>
    private void RenderActiveAt(long positionUs)
    {
        _engine.BeginLiveFrame(positionUs);
        _pfaRenderer?.RenderAt(positionUs);
        _midiTrailRenderer?.RenderAt(positionUs);
        _synthesiaNeonRenderer?.RenderAt(positionUs);
        _noteCounterRenderer?.RenderAt(positionUs);
    }

    /// <summary>
    /// Each true result records the position, size and time that the next call compares against.
    /// Example when still: position and size unchanged and under 125 ms since the last render gives
    /// false, so RenderPreview shows the last canvas again. That holds repaints to about eight per
    /// second.
    /// </summary>
    private bool IsPreviewFrameDue(long positionUs, int width, int height)
    {
        if (_exportMode)
            return true;

        // Always render after a dirty request so visual setting changes do
        // not wait for the slower idle cadence.
        if (_previewDirty)
        {
            _previewDirty = false;
            _lastPreviewPositionUs = positionUs;
            _lastPreviewWidth = width;
            _lastPreviewHeight = height;
            _lastPreviewRenderTicks = Stopwatch.GetTimestamp();
            return true;
        }

        // During playback every frame can visibly advance, so never throttle it.
        if (_engine.IsPlaying && !_engine.IsPaused)
        {
            _lastPreviewPositionUs = positionUs;
            _lastPreviewWidth = width;
            _lastPreviewHeight = height;
            _lastPreviewRenderTicks = Stopwatch.GetTimestamp();
            return true;
        }

        // At a standstill the visual position and viewport are stable.
        // Repainting at only eight FPS produces an identical frame while
        // avoiding continuous renderer work and swap/vsync use.
        if (positionUs != _lastPreviewPositionUs || width != _lastPreviewWidth || height != _lastPreviewHeight)
        {
            _lastPreviewPositionUs = positionUs;
            _lastPreviewWidth = width;
            _lastPreviewHeight = height;
            _lastPreviewRenderTicks = Stopwatch.GetTimestamp();
            return true;
        }

        var now = Stopwatch.GetTimestamp();
        if (now - _lastPreviewRenderTicks >= PreviewIdleRenderTicks)
        {
            _lastPreviewRenderTicks = now;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The first matching pair is used in the order PFA, MidiTrail, SynthesiaNeon, each together
    /// with the note counter when present, then the note counter alone. The surface renders at the
    /// request's position into its own size, fills target, and presents to the window at preview
    /// size.
    /// </summary>
    private void Capture(
        int framebuffer,
        int previewWidth,
        int previewHeight,
        FfmpegCaptureFrameRequest request,
        byte[] target)
    {
        // This exception reaches the general catch in OnOpenGlRender and fails the control for
        // good.
        if (_captureSurface is null)
            throw new InvalidOperationException("The OpenGL capture surface has not been prepared.");

        try
        {
            if (_pfaRenderer is not null && _noteCounterRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _pfaRenderer,
                    _noteCounterRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            if (_pfaRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _pfaRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            if (_midiTrailRenderer is not null && _noteCounterRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _midiTrailRenderer,
                    _noteCounterRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            if (_midiTrailRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _midiTrailRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            if (_synthesiaNeonRenderer is not null && _noteCounterRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _synthesiaNeonRenderer,
                    _noteCounterRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            if (_synthesiaNeonRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _synthesiaNeonRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            if (_noteCounterRenderer is not null)
            {
                _captureSurface.RenderReadAndPresent(
                    _noteCounterRenderer,
                    request.PositionUs,
                    target,
                    previewWidth,
                    previewHeight,
                    framebuffer);
                return;
            }

            throw new InvalidOperationException(
                "No OpenGL renderer is available for FFmpeg capture.");
        }
        finally
        {
            // Keep the viewport used by the last interactive paint (or its
            // export equivalent), not the temporary offscreen canvas size.
            _pfaRenderer?.Resize(_width, _height);
            _midiTrailRenderer?.Resize(_width, _height);
            _synthesiaNeonRenderer?.Resize(_width, _height);
            _noteCounterRenderer?.Resize(_width, _height);
        }
    }

    /// <summary>
    /// Renderers are resized only when the size really changes; the stored size is also what
    /// Capture restores after drawing at capture size.
    /// </summary>
    private void ResizeActiveRenderer(int width, int height)
    {
        if (_width == width && _height == height)
            return;

        _width = width;
        _height = height;
        _pfaRenderer?.Resize(width, height);
        _midiTrailRenderer?.Resize(width, height);
        _synthesiaNeonRenderer?.Resize(width, height);
        _noteCounterRenderer?.Resize(width, height);
    }

    /// <summary>
    /// Bounds are in device-independent units. Example: 800×450 at scaling 1.25 gives 1000×562,
    /// since 562.5 is truncated. Each side is at least 1.
    /// </summary>
    private (int Width, int Height) GetPhysicalSize()
    {
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
        var width = Math.Max(1, (int)(Bounds.Width * scale));
        var height = Math.Max(1, (int)(Bounds.Height * scale));
        return (width, height);
    }

    /// <summary>
    /// Tokens that can never cancel need no registration. The registration is disposed once the
    /// task completes in any way.
    /// </summary>
    private void RegisterCancellation(PrepareRequest request)
    {
        if (!request.CancellationToken.CanBeCanceled)
            return;

        var registration = request.CancellationToken.Register(
            () => CancelPendingRequest(request));
        DisposeRegistrationWhenComplete(request.Completion.Task, registration);
    }

    private void RegisterCancellation(CaptureRequest request)
    {
        if (!request.CancellationToken.CanBeCanceled)
            return;

        var registration = request.CancellationToken.Register(
            () => CancelPendingRequest(request));
        DisposeRegistrationWhenComplete(request.Completion.Task, registration);
    }

    /// <summary>
    /// The request is canceled only if it is still the one waiting in the slot; once the render
    /// callback has taken it, that callback's own token checks decide the outcome.
    /// </summary>
    private void CancelPendingRequest(PrepareRequest request)
    {
        bool wasPending;
        lock (_requestLock)
        {
            wasPending = ReferenceEquals(_prepareRequest, request);
            if (wasPending)
                _prepareRequest = null;
        }

        if (wasPending)
            request.Completion.TrySetCanceled(request.CancellationToken);
    }

    private void CancelPendingRequest(CaptureRequest request)
    {
        bool wasPending;
        lock (_requestLock)
        {
            wasPending = ReferenceEquals(_captureRequest, request);
            if (wasPending)
                _captureRequest = null;
        }

        if (wasPending)
            request.Completion.TrySetCanceled(request.CancellationToken);
    }

    /// <summary>
    /// The registration is passed as state to a static lambda, so no closure is captured.
    /// CancellationToken.None lets the continuation run whether the task succeeded, failed or was
    /// canceled.
    /// </summary>
    private static void DisposeRegistrationWhenComplete(
        Task completion,
        CancellationTokenRegistration registration)
    {
        completion.ContinueWith(
            static (_, state) => ((CancellationTokenRegistration)state!).Dispose(),
            registration,
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The fields are cleared before anything is disposed, so none of them points at a disposed
    /// object even if disposal throws. Every resource is attempted, and only the first error is
    /// wrapped and thrown.
    /// </summary>
    private void DisposeGlResources()
    {
        var captureSurface = _captureSurface;
        var previewSurface = _previewSurface;
        var pfaRenderer = _pfaRenderer;
        var midiTrailRenderer = _midiTrailRenderer;
        var synthesiaNeonRenderer = _synthesiaNeonRenderer;
        var noteCounterRenderer = _noteCounterRenderer;
        _captureSurface = null;
        _previewSurface = null;
        _pfaRenderer = null;
        _midiTrailRenderer = null;
        _synthesiaNeonRenderer = null;
        _noteCounterRenderer = null;
        Exception? firstError = null;

        TryDispose(captureSurface, ref firstError);
        TryDispose(previewSurface, ref firstError);
        TryDispose(pfaRenderer, ref firstError);
        TryDispose(midiTrailRenderer, ref firstError);
        TryDispose(synthesiaNeonRenderer, ref firstError);
        TryDispose(noteCounterRenderer, ref firstError);

        if (firstError is not null)
            throw new InvalidOperationException(
                "One or more MidiX OpenGL resources could not be released.",
                firstError);
    }

    /// <summary>
    /// Used by deinit: pending tasks end as canceled; FailPendingRequests below faults them with
    /// the given exception instead.
    /// </summary>
    private void CancelPendingRequests()
    {
        TakePendingRequests(out var prepareRequest, out var captureRequest);
        prepareRequest?.Completion.TrySetCanceled();
        captureRequest?.Completion.TrySetCanceled();
    }

    private void FailPendingRequests(Exception exception)
    {
        TakePendingRequests(out var prepareRequest, out var captureRequest);
        prepareRequest?.Completion.TrySetException(exception);
        captureRequest?.Completion.TrySetException(exception);
    }

    private void TakePendingRequests(
        out PrepareRequest? prepareRequest,
        out CaptureRequest? captureRequest)
    {
        lock (_requestLock)
        {
            prepareRequest = _prepareRequest;
            captureRequest = _captureRequest;
            _prepareRequest = null;
            _captureRequest = null;
        }
    }

    private static void TryDispose(IDisposable? disposable, ref Exception? firstError)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception ex)
        {
            firstError ??= ex;
        }
    }

    /// <summary>
    /// Marks the preview dirty and asks for a frame directly on the UI thread, or posts the request
    /// at Render priority from any other thread.
    /// </summary>
    private void QueueFrame()
    {
        _previewDirty = true;

        if (Dispatcher.UIThread.CheckAccess())
        {
            RequestNextFrameRendering();
            return;
        }

        Dispatcher.UIThread.Post(RequestNextFrameRendering, DispatcherPriority.Render);
    }

    /// <summary>
    /// A failed control reports failure even if it has since been deinitialized.
    /// </summary>
    private void ThrowIfUnavailable()
    {
        if (_failed)
            throw new InvalidOperationException("The MidiX OpenGL renderer is unavailable.");
        if (_deinitialized)
            throw new ObjectDisposedException(nameof(MidiXGlControl));
    }

    /// <summary>
    /// Only the first call does anything. _failed is set under the lock so requests posted
    /// afterwards throw. The pending tasks, RendererReady and the RendererFailed event are handled
    /// outside the lock, with the event handlers running on the calling thread.
    /// </summary>
    private void Fail(Exception exception)
    {
        lock (_requestLock)
        {
            if (_failed)
                return;

            _failed = true;
            _initialized = false;
        }

        FailPendingRequests(exception);
        _rendererReady.TrySetException(exception);
        RendererFailed?.Invoke(exception);
    }

    /// <summary>
    /// Awaiting code resumes asynchronously instead of running inline inside the GL callback that
    /// completes the task.
    /// </summary>
    private static TaskCompletionSource<bool> NewCompletion() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed record PrepareRequest(
        int Width,
        int Height,
        CancellationToken CancellationToken,
        TaskCompletionSource<bool> Completion);

    private sealed record CaptureRequest(
        FfmpegCaptureFrameRequest Request,
        byte[] Target,
        CancellationToken CancellationToken,
        TaskCompletionSource<bool> Completion);

    /// <summary>
    /// StdCall matches the WGL calling convention; ApplyVSync passes 1 to enable and 0 to disable.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SwapIntervalDelegate(int interval);

    /// <summary>
    /// Called only when OperatingSystem.IsWindows is true, and only from InitializeSwapInterval
    /// while the new context is current.
    /// </summary>
    [DllImport(
        "opengl32.dll",
        ExactSpelling = true,
        CallingConvention = CallingConvention.StdCall,
        EntryPoint = "wglGetProcAddress")]
    private static extern IntPtr wglGetProcAddress(
        [MarshalAs(UnmanagedType.LPStr)] string procName);
}
