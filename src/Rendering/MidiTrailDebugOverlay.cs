/*
 * Draws a panel of playback and rendering statistics in the top-right corner of an OpenGL frame.
 * On each call, Render updates a smoothed frame rate and draws a textured quad. At most about ten
 * times a second, or after Resize or Invalidate, it first redraws the panel text into a SkiaSharp
 * bitmap and uploads the pixels into that texture. Initialize must run on a current GL context,
 * and Resize must supply a positive size, before Render draws anything. Dispose frees the Skia and
 * GL objects and resets the state so Initialize can run again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using TORLARIA.Core.MidiX.Engine;
using OpenTK.Graphics.OpenGL;
using SkiaSharp;


namespace TORLARIA.Core.MidiX.Rendering;

internal sealed class MidiTrailDebugOverlay : IDisposable
{
    /// <summary>
    /// A tenth of a second in Stopwatch ticks, kept at one tick or more.
    /// </summary>
    private static readonly long PanelRefreshTicks = Math.Max(1, Stopwatch.Frequency / 10);
    private readonly MidiEngine _engine;
    private int _program;
    private int _vao;
    private int _vertexBuffer;
    private int _texture;
    private int _width;
    private int _height;
    /// <summary>
    /// Size of the GL texture storage last allocated, where zero means none yet; RefreshPanel
    /// compares against it to choose between reallocating and updating in place.
    /// </summary>
    private int _textureWidth;
    private int _textureHeight;
    private bool _initialized;
    private SKBitmap? _bitmap;
    private SKCanvas? _canvas;
    private SKTypeface? _typeface;
    private SKFont? _titleFont;
    private SKFont? _textFont;
    private SKPaint? _panelPaint;
    private SKPaint? _borderPaint;
    private SKPaint? _titlePaint;
    private SKPaint? _textPaint;
    private SKPaint? _mutedPaint;
    private bool _panelReady;
    private long _lastPanelTimestamp;
    /// <summary>
    /// Zero means no previous frame, so the next Render records a timestamp without taking a
    /// frame-rate sample.
    /// </summary>
    private long _lastTimestamp;
    private double _fps;
    private int _textureLocation = -1;
    /// <summary>
    /// Minus one never equals a real scale, so the first EnsureDrawingResources call always applies
    /// the font sizes.
    /// </summary>
    private float _drawingScale = -1f;
    /// <summary>
    /// Four vertices of x, y, u, v each: clip-space position, then texture coordinate.
    /// </summary>
    private readonly float[] _quadVertices = new float[16];
    /// <summary>
    /// Set by Resize and Dispose so that Render rebuilds the quad from the current viewport size.
    /// </summary>
    private bool _quadDirty = true;

    public MidiTrailDebugOverlay(MidiEngine engine) => _engine = engine ?? throw new ArgumentNullException(nameof(engine));

    public void Initialize()
    {
        // Repeated calls do nothing until Dispose clears the flag.
        if (_initialized)
            return;

        int vertexShader = CompileShader(ShaderType.VertexShader, """
            #version 330 core
            layout(location = 0) in vec2 position;
            layout(location = 1) in vec2 texCoord;
            out vec2 vTexCoord;
            void main()
            {
                gl_Position = vec4(position, 0.0, 1.0);
                vTexCoord = texCoord;
            }
            """);

        int fragmentShader;
        try
        {
            fragmentShader = CompileShader(ShaderType.FragmentShader, """
            #version 330 core
            in vec2 vTexCoord;
            uniform sampler2D debugTexture;
            out vec4 fragColor;
            void main()
            {
                fragColor = texture(debugTexture, vTexCoord);
            }
            """);
        }
        catch
        {
            // The vertex shader already compiled; nothing else would delete it.
            GL.DeleteShader(vertexShader);
            throw;
        }

        // Attached shaders are only flagged for deletion in GL, so the finally block can free both
        // names whether linking succeeds or throws.
        try
        {
            _program = GL.CreateProgram();
            GL.AttachShader(_program, vertexShader);
            GL.AttachShader(_program, fragmentShader);
            GL.LinkProgram(_program);
            GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out int linked);
            if (linked == 0)
                throw new InvalidOperationException("MidiTrail debug shader link failed: " + GL.GetProgramInfoLog(_program));
            _textureLocation = GL.GetUniformLocation(_program, "debugTexture");
            if (_textureLocation < 0)
                throw new InvalidOperationException("MidiTrail debug shader does not expose its texture uniform.");
        }
        finally
        {
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);
        }

        // The vertex array records the layout: a 16-byte stride, position at offset 0 and texture
        // coordinate at offset 8.
        GL.GenVertexArrays(1, out _vao);
        GL.BindVertexArray(_vao);
        GL.GenBuffers(1, out _vertexBuffer);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
        // Storage is sized once for the 16 floats, which are still zero here; Render later
        // overwrites the same range with BufferSubData.
        GL.BufferData(BufferTarget.ArrayBuffer, _quadVertices.Length * sizeof(float), _quadVertices, BufferUsageHint.DynamicDraw);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 0);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), 2 * sizeof(float));
        GL.EnableVertexAttribArray(1);

        // The texture gets no pixel storage until the first RefreshPanel call.
        GL.GenTextures(1, out _texture);
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        GL.BindVertexArray(0);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        _initialized = true;
    }

    /// <summary>
    /// Negative sizes clamp to zero, which makes Render skip drawing. An unchanged size returns
    /// early; otherwise the quad and panel are marked for rebuild.
    /// </summary>
    public void Resize(int width, int height)
    {
        width = Math.Max(0, width);
        height = Math.Max(0, height);
        if (_width == width && _height == height)
            return;
        _width = width;
        _height = height;
        _quadDirty = true;
        _panelReady = false;
    }

    /// <summary>
    /// Forces a panel redraw on the next Render and drops the old timestamp, so the gap since the
    /// last frame is not counted as a frame time.
    /// </summary>
    public void Invalidate()
    {
        _panelReady = false;
        _lastTimestamp = 0;
    }

    public void Render(long positionUs, int notesDrawn, int visibleNotes, int faceCount, int vertexCount,
        int rendererBufferBytes, bool vsyncEnabled)
    {
        // Render needs both Initialize and a positive size from Resize.
        if (!_initialized || _width <= 0 || _height <= 0)
            return;

        long now = Stopwatch.GetTimestamp();
        if (_lastTimestamp != 0)
        {
            double seconds = (now - _lastTimestamp) / (double)Stopwatch.Frequency;
            if (seconds > 0)
                _fps = _fps == 0 ? 1 / seconds : _fps * 0.9 + 1 / seconds * 0.1;
        }
        _lastTimestamp = now;

        // Scale shrinks the panel with the viewport but never enlarges it. For a 640 x 720
        // viewport, scale is 0.5, the panel is 220 x 188 pixels (375 * 0.5 = 187.5, rounded up), x
        // = 640 - 10 - 220 = 410 and y = 10.
        float scale = (float)Math.Min(1.0, Math.Min(_width / 1280.0, _height / 720.0));
        float x = MathF.Max(10f, _width - 20f * scale - 440f * scale);
        float y = 20f * scale;
        int requiredTextureWidth = Math.Max(1, (int)Math.Ceiling(440f * scale));
        int requiredTextureHeight = Math.Max(1, (int)Math.Ceiling(375f * scale));

        // The texture is bound before RefreshPanel because its uploads target whatever texture is
        // bound on unit 0.
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        if (!_panelReady || now - _lastPanelTimestamp >= PanelRefreshTicks)
        {
            RefreshPanel(scale, requiredTextureWidth, requiredTextureHeight, positionUs, notesDrawn, visibleNotes,
                faceCount, vertexCount, rendererBufferBytes, vsyncEnabled);
            _lastPanelTimestamp = now;
            _panelReady = true;
        }

        // Depth testing, culling and depth writes are turned off so the panel is drawn over the
        // scene regardless of depth.
        GL.Viewport(0, 0, _width, _height);
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        GL.DepthMask(false);
        GL.Enable(EnableCap.Blend);
        // The panel's bitmap is premultiplied, so the source is taken as is.
        GL.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);

        GL.UseProgram(_program);
        // The sampler reads texture unit 0, where the panel texture was bound above.
        GL.Uniform1(_textureLocation, 0);
        GL.BindVertexArray(_vao);
        if (_quadDirty)
        {
            // Pixel edges map to clip space with y flipped. In the 640 x 720 example, left = 410 /
            // 640 * 2 - 1 = 0.28125 and top = 1 - 10 / 720 * 2 ≈ 0.972.
            float right = x + requiredTextureWidth;
            float bottom = y + requiredTextureHeight;
            float left = x / _width * 2f - 1f;
            float quadRight = right / _width * 2f - 1f;
            float top = 1f - y / _height * 2f;
            float quadBottom = 1f - bottom / _height * 2f;
            // Vertices run bottom-left, bottom-right, top-right, top-left. The top edge takes v =
            // 0 because the bitmap's first row is uploaded as the texture's first row.
            _quadVertices[0] = left; _quadVertices[1] = quadBottom; _quadVertices[2] = 0f; _quadVertices[3] = 1f;
            _quadVertices[4] = quadRight; _quadVertices[5] = quadBottom; _quadVertices[6] = 1f; _quadVertices[7] = 1f;
            _quadVertices[8] = quadRight; _quadVertices[9] = top; _quadVertices[10] = 1f; _quadVertices[11] = 0f;
            _quadVertices[12] = left; _quadVertices[13] = top; _quadVertices[14] = 0f; _quadVertices[15] = 0f;
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, _quadVertices.Length * sizeof(float), _quadVertices);
            _quadDirty = false;
        }
        // The four vertices in that order make a two-triangle fan covering the panel.
        GL.DrawArrays(PrimitiveType.TriangleFan, 0, 4);

        GL.BindVertexArray(0);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.UseProgram(0);
        // Depth writes are turned back on for later drawing.
        GL.DepthMask(true);
    }

    private void RefreshPanel(float scale, int textureWidth, int textureHeight, long positionUs, int notesDrawn,
        int visibleNotes, int faceCount, int vertexCount, int rendererBufferBytes, bool vsyncEnabled)
    {
        // The bitmap and fonts are matched to this frame's size and scale before any drawing.
        EnsureBitmap(textureWidth, textureHeight);
        EnsureDrawingResources(scale);
        var bitmap = _bitmap!;
        var canvas = _canvas!;
        // Clearing to transparent keeps the corners outside the rounded rectangle see-through
        // after blending.
        canvas.Clear(SKColors.Transparent);
        // The same rectangle is drawn twice: filled with the panel paint, then outlined with the
        // stroked border paint.
        canvas.DrawRoundRect(0, 0, textureWidth, textureHeight, 8 * scale, 8 * scale, _panelPaint!);
        canvas.DrawRoundRect(0, 0, textureWidth, textureHeight, 8 * scale, 8 * scale, _borderPaint!);

        float left = 18 * scale;
        float baseline = 34 * scale;
        canvas.DrawText("MIDITRAIL DEBUG", left, baseline, SKTextAlign.Left, _titleFont!, _titlePaint!);
        baseline += 30 * scale;
        float lineHeight = 25 * scale;
        DrawPanelLine($"FPS              {_fps,7:0.0}", left, ref baseline, lineHeight);
        DrawPanelLine("Position         " + FormatTime(positionUs), left, ref baseline, lineHeight);
        DrawPanelLine($"Notes drawn      {notesDrawn,7:N0}", left, ref baseline, lineHeight);
        DrawPanelLine($"Notes visible    {visibleNotes,7:N0}", left, ref baseline, lineHeight);
        DrawPanelLine($"Faces / vertices {faceCount,7:N0} / {vertexCount:N0}", left, ref baseline, lineHeight);
        // Passing false reads the current managed heap size without forcing a collection.
        DrawPanelLine($"Managed memory   {GC.GetTotalMemory(false),7:N0} bytes", left, ref baseline, lineHeight);
        DrawPanelLine($"Renderer buffers  {rendererBufferBytes,7:N0} bytes", left, ref baseline, lineHeight);
        DrawPanelLine($"Viewport         {_width} x {_height}", left, ref baseline, lineHeight);
        DrawPanelLine($"Tempo            {_engine.GetScoreTempoBpmAt(positionUs),7:0.00} BPM", left, ref baseline, lineHeight);
        DrawPanelLine("Playback         " + (_engine.IsPlaying ? "playing" : "stopped"), left, ref baseline, lineHeight);
        DrawPanelLine("VSync            " + (vsyncEnabled ? "on" : "off"), left, ref baseline, lineHeight);
        DrawPanelLine("F5               close debug menu", left, ref baseline, lineHeight, muted: true);
        DrawPanelLine("V                toggle vsync", left, ref baseline, lineHeight, muted: true);
        canvas.Flush();

        // Unpack alignment is set to 1 for the upload and restored to GL's default of 4 in
        // finally, even if an upload throws.
        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        try
        {
            // TexImage2D allocates new storage when the size changed; otherwise TexSubImage2D
            // overwrites the existing storage.
            if (_textureWidth != textureWidth || _textureHeight != textureHeight)
            {
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, textureWidth, textureHeight, 0,
                    PixelFormat.Bgra, PixelType.UnsignedByte, bitmap.GetPixels());
            }
            else
            {
                GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, textureWidth, textureHeight,
                    PixelFormat.Bgra, PixelType.UnsignedByte, bitmap.GetPixels());
            }
        }
        finally
        {
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        }

        _textureWidth = textureWidth;
        _textureHeight = textureHeight;
    }

    /// <summary>
    /// Draws one text line at the current baseline, then advances the caller's baseline by one line
    /// height.
    /// </summary>
    private void DrawPanelLine(string text, float x, ref float baseline, float lineHeight, bool muted = false)
    {
        _canvas!.DrawText(text, x, baseline, SKTextAlign.Left, _textFont!, muted ? _mutedPaint! : _textPaint!);
        baseline += lineHeight;
    }

    private void EnsureDrawingResources(float scale)
    {
        // All fonts and paints are created together on first use, so a non-null title font implies
        // the others exist.
        if (_titleFont is null)
        {
            _typeface = SKTypeface.FromFamilyName("Consolas");
            // If the family lookup returns null, the default typeface is used without being stored
            // in _typeface, so Dispose never disposes it.
            var typeface = _typeface ?? SKTypeface.Default;
            _titleFont = new SKFont(typeface, 22f * scale);
            _textFont = new SKFont(typeface, 16f * scale);
            _panelPaint = new SKPaint
            {
                Color = new SKColor(7, 10, 18, 232),
                IsAntialias = true
            };
            _borderPaint = new SKPaint
            {
                Color = new SKColor(80, 190, 255, 220),
                Style = SKPaintStyle.Stroke,
                IsAntialias = true
            };
            _titlePaint = new SKPaint
            {
                Color = new SKColor(110, 220, 255, 255),
                IsAntialias = true
            };
            _textPaint = new SKPaint
            {
                Color = new SKColor(235, 242, 250, 255),
                IsAntialias = true
            };
            _mutedPaint = new SKPaint
            {
                Color = new SKColor(160, 175, 195, 255),
                IsAntialias = true
            };
        }

        // Sizes are reapplied only when the scale changes. The border width stays at least one
        // pixel: scale 0.3 gives max(1, 0.6) = 1.
        if (_drawingScale == scale)
            return;
        _titleFont.Size = 22f * scale;
        _textFont!.Size = 16f * scale;
        _borderPaint!.StrokeWidth = MathF.Max(1f, scale * 2f);
        _drawingScale = scale;
    }

    /// <summary>
    /// Safe to call before Initialize: each GL name is deleted only when nonzero, and Skia objects
    /// are freed only when they exist.
    /// </summary>
    public void Dispose()
    {
        _canvas?.Dispose();
        _bitmap?.Dispose();
        _titleFont?.Dispose();
        _textFont?.Dispose();
        _typeface?.Dispose();
        _panelPaint?.Dispose();
        _borderPaint?.Dispose();
        _titlePaint?.Dispose();
        _textPaint?.Dispose();
        _mutedPaint?.Dispose();
        _canvas = null;
        _bitmap = null;
        _titleFont = null;
        _textFont = null;
        _typeface = null;
        _panelPaint = null;
        _borderPaint = null;
        _titlePaint = null;
        _textPaint = null;
        _mutedPaint = null;
        _drawingScale = -1f;
        if (_texture != 0)
            GL.DeleteTexture(_texture);
        if (_vertexBuffer != 0)
            GL.DeleteBuffer(_vertexBuffer);
        if (_vao != 0)
            GL.DeleteVertexArray(_vao);
        if (_program != 0)
            GL.DeleteProgram(_program);
        _texture = 0;
        _vertexBuffer = 0;
        _vao = 0;
        _program = 0;
        _textureWidth = 0;
        _textureHeight = 0;
        _quadDirty = true;
        _fps = 0;
        // Invalidate and the cleared flag return the object to its constructed state, so
        // Initialize and Render can be used again.
        Invalidate();
        _initialized = false;
    }

    /// <summary>
    /// The bitmap is replaced only when its size differs. Bgra8888 with premultiplied alpha matches
    /// the Bgra upload format and the One, OneMinusSrcAlpha blend used in Render.
    /// </summary>
    private void EnsureBitmap(int width, int height)
    {
        if (_bitmap is { Width: var bitmapWidth, Height: var bitmapHeight } &&
            bitmapWidth == width && bitmapHeight == height)
        {
            return;
        }

        // The canvas draws into the old bitmap, so it is disposed and recreated together with the
        // bitmap.
        _canvas?.Dispose();
        _bitmap?.Dispose();
        _bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        _canvas = new SKCanvas(_bitmap);
    }

    private static string FormatTime(long positionUs)
    {
        if (positionUs < 0)
            return "pre-roll";
        // Microseconds times 10 gives TimeSpan ticks of 100 ns; for example, 83,250,000 µs formats
        // as 01:23.250.
        return TimeSpan.FromTicks(positionUs * 10).ToString(@"mm\:ss\.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compiles one shader stage and returns its name. On failure it reads the info log, deletes
    /// the shader and throws with the log text.
    /// </summary>
    private static int CompileShader(ShaderType type, string source)
    {
        int shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
        if (compiled != 0)
            return shader;
        string log = GL.GetShaderInfoLog(shader);
        GL.DeleteShader(shader);
        throw new InvalidOperationException("MidiTrail debug shader compilation failed: " + log);
    }
}
