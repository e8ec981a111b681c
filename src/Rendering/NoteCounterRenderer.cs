/*
 * Draws a text overlay of MIDI playback statistics into an OpenGL viewport. On each RenderAt the
 * text template is filled from engine data, the text is redrawn with SkiaSharp into a bitmap only
 * when the text, size or background has changed, and the bitmap is uploaded to a GL texture. A
 * full-viewport quad then runs a fragment shader that shows the texture in the top-left corner and
 * a flat colour elsewhere. The font size is fitted once to a "maximum" text, so the layout does
 * not shift as counts change. Initialize must run on a current GL context before RenderAt does
 * anything, and Dispose frees GL and Skia objects so that Initialize can run again.
 */
using System;
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.OpenGL;
using OpenTK.Graphics.OpenGL;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using SkiaSharp;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;


namespace TORLARIA.Core.MidiX.Rendering
{
    /// <summary>
    /// Renders current and maximum note count to texture using system font on mono color background
    /// Can work on any device that supports OpenGL
    /// </summary>
    public sealed class NoteCounterRenderer : IDisposable
    {
        #region Private Data Members

        /// <summary>
        /// Supplies the playback position, file info, live statistics and note queries that feed
        /// the text.
        /// </summary>
        private readonly MidiEngine _engine;
        /// <summary>
        /// Template whose {tokens} are replaced case-insensitively in BuildDisplayText and
        /// BuildMaximumDisplayText.
        /// </summary>
        private string _textTemplate;
        
        /// <summary>
        /// Viewport size in pixels, never negative; while either is zero RenderAt draws nothing.
        /// </summary>
        private int _width, _height;
        /// <summary>
        /// GL object names; zero means not created, which is what Dispose checks before deleting.
        /// </summary>
        private int _shaderProgram;
        private int _vao;
        private int _vertexBuffer, _texCoordBuffer;
        private int _texture;
        private bool _initialized;
        /// <summary>
        /// Size of the GL texture's current storage, used for the shader's textScale and to choose
        /// between reallocating and updating in place; zero until the first rebuild.
        /// </summary>
        private int _textureWidth;
        private int _textureHeight;
        private readonly string _fontFamily;
        /// <summary>
        /// When set, the bitmap is cleared to transparent, the framebuffer is not cleared and the
        /// outside colour has alpha 0, so only the text is drawn over existing content.
        /// </summary>
        private readonly bool _transparentBackground;
        /// <summary>
        /// Factor applied to every count before display; parsed as a BigInteger so products never
        /// overflow.
        /// </summary>
        private readonly BigInteger _noteMultiplier;
        /// <summary>
        /// Skia objects reused across rebuilds and released together by ReleaseTextResources.
        /// </summary>
        private SKBitmap? _bitmap;
        private SKCanvas? _canvas;
        private SKTypeface? _typeface;
        private SKFont? _font;
        private SKPaint? _paint;
        /// <summary>
        /// Layout metrics derived from the current font; only valid while _font is non-null.
        /// </summary>
        private float _horizontalMargin;
        private float _verticalMargin;
        private float _lineHeight;
        private float _ascent;
        /// <summary>
        /// Viewport size and layout text the current font was fitted for; any change forces a new
        /// font in RebuildTexture.
        /// </summary>
        private int _layoutWidth;
        private int _layoutHeight;
        private string _layoutText = string.Empty;
        /// <summary>
        /// Uniform locations looked up after linking; -1 until then.
        /// </summary>
        private int _textureLocation = -1;
        private int _textureScaleLocation = -1;
        private int _outsideColorLocation = -1;
        /// <summary>
        /// Forces a texture rebuild on the next RenderAt even if the text is unchanged; set by
        /// template changes, resizes and Dispose.
        /// </summary>
        private bool _textureDirty = true;
        private SKColor _backgroundColor = SKColors.Black;
        /// <summary>
        /// Text and background last drawn, compared each frame to skip rebuilding an unchanged
        /// texture.
        /// </summary>
        private string _lastRenderedText = string.Empty;
        private string _lastBackgroundColor = string.Empty;
        /// <summary>
        /// Template filled with end-of-file values, used only to size the font.
        /// </summary>
        private string _maximumDisplayText = string.Empty;

        #endregion Private Data Members

        #region Constructor

        public NoteCounterRenderer(MidiEngine engine, MidiXVisualizerSettings? settings = null)
        {
            // A null engine fails at construction instead of on the first frame.
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _textTemplate = NormalizeTemplate(settings?.NoteCounterText);
            // TryParseColor already falls back to black for empty or malformed input.
            _backgroundColor = TryParseColor(settings?.NoteCounterBackgroundColor) ?? SKColors.Black;
            _fontFamily     = NormalizeFontFamily(settings?.NoteCounterFontFamily);
            _noteMultiplier = ParseMultiplier(settings?.NoteCounterMultiplier);
            // Must come after the template and multiplier are set, because it reads both along
            // with the engine's file info.
            _maximumDisplayText = BuildMaximumDisplayText();
            _transparentBackground = settings?.ShowNoteCounterOverlay ?? false;
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Setting an equivalent template (after blank values fall back to the default) does
        /// nothing; a real change rebuilds the maximum text and marks the texture dirty, which also
        /// refits the font since the layout text differs.
        /// </summary>
        public string TextTemplate
        {
            get => _textTemplate;
            set
            {
                var normalized = NormalizeTemplate(value);
                if (_textTemplate == normalized)
                    return;

                _textTemplate = normalized;
                _maximumDisplayText = BuildMaximumDisplayText();
                _textureDirty = true;
            }
        }

        #endregion Public Properties

        #region Initialization

        /// <summary>
        /// Needs a current GL context. A second call is a no-op until Dispose resets _initialized.
        /// The shader is built first so a compile or link exception leaves no vertex objects
        /// behind.
        /// </summary>
        public void Initialize()
        {
            if (_initialized) return;
            InitializeShader();

            // Quad corners in clip space, counter-clockwise from bottom-left, drawn as a triangle
            // fan to cover the whole viewport.
            float[] vertices = { -1.0f, -1.0f, 1.0f, -1.0f, 1.0f, 1.0f, -1.0f, 1.0f };
            // V is flipped (bottom corners get v = 1) so v = 0 is the top of the screen, matching
            // the bitmap's first row, which is uploaded as the texture's first row.
            float[] texCoords = { 0.0f, 1.0f, 1.0f, 1.0f, 1.0f, 0.0f, 0.0f, 0.0f };

            _vao = GL.GenVertexArray();
            GL.BindVertexArray(_vao);

            _vertexBuffer = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);
            // Attribute 0 is read as in_position and attribute 1 as in_texCoord by the vertex
            // shader's layout locations.
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);

            _texCoordBuffer = GL.GenBuffer();
            GL.BindBuffer(BufferTarget.ArrayBuffer, _texCoordBuffer);
            GL.BufferData(BufferTarget.ArrayBuffer, texCoords.Length * sizeof(float), texCoords, BufferUsageHint.StaticDraw);
            GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
            GL.EnableVertexAttribArray(1);

            _texture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            // A 1×1 placeholder so the texture exists before the first upload; because
            // _textureWidth is still zero, the first RebuildTexture reallocates it with
            // TexImage2D.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, 1, 1, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);

            // Unbinding keeps later GL calls elsewhere from changing this VAO or texture.
            GL.BindVertexArray(0);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            _initialized = true;

        }

        /// <summary>
        /// Negative sizes are clamped to zero, which disables drawing. An unchanged size returns
        /// early without dirtying the texture. RenderAt sets the viewport again every frame, so the
        /// call here only matters before the first frame.
        /// </summary>
        public void Resize(int width, int height)
        {
            var newWidth = Math.Max(0, width);
            var newHeight = Math.Max(0, height);
            if (_width == newWidth && _height == newHeight)
                return;

            _width = newWidth;
            _height = newHeight;
            _textureDirty = true;
            
            if (_initialized && _width > 0 && _height > 0)
            {
                GL.Viewport(0, 0, _width, _height);
            }
        }

        /// <summary>
        /// Uses the engine's current playback position.
        /// </summary>
        public void Render()
            => RenderAt(_engine.PositionUs);

        public void RenderAt(long positionUs)
        {
            // Nothing is drawn before Initialize or while the viewport has no area.
            if (!_initialized || _width == 0 || _height == 0)
                return;

            var text = BuildDisplayText(positionUs);
            // The background is compared through its string form so a colour change triggers a
            // rebuild. The text and the maximum text are passed separately: one is drawn, the
            // other only sizes the font.
            if (_textureDirty || _lastRenderedText != text || _lastBackgroundColor != _backgroundColor.ToString())
                RebuildTexture(text, _maximumDisplayText);

            GL.Viewport(0, 0, _width, _height);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.CullFace);
            GL.DepthMask(false);
            GL.Enable(EnableCap.Blend);
            // The texture and the outside colour are premultiplied, so the source is taken as is.
            GL.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);

            // In opaque mode the whole viewport starts as the background colour with alpha forced
            // to 1.
            if (!_transparentBackground)
            {
                GL.ClearColor(
                    _backgroundColor.Red/255f,
                    _backgroundColor.Green/255f,
                    _backgroundColor.Blue/255f,
                    1f);
                GL.Clear(ClearBufferMask.ColorBufferBit);
            }

            GL.UseProgram(_shaderProgram);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            GL.Uniform1(_textureLocation, 0);
            // The texture occupies this fraction of the viewport. For example, a 400×120 texture
            // in a 1920×1080 viewport gives (0.208, 0.111); a fragment at texcoord (0.1, 0.05)
            // maps to uv (0.48, 0.45) and samples the text, while one at texcoord x 0.3 gives uv.x
            // 1.44 and gets the outside colour.
            GL.Uniform2(
                _textureScaleLocation,
                _textureWidth/(float)_width,
                _textureHeight/(float)_height);
            // The outside colour is premultiplied to match the blend function; in transparent mode
            // it becomes (0, 0, 0, 0), which with One/OneMinusSrcAlpha leaves the framebuffer
            // unchanged.
            var alpha = _transparentBackground ? 0f : _backgroundColor.Alpha/255f;
            GL.Uniform4(
                _outsideColorLocation,
                _backgroundColor.Red/255f*alpha,
                _backgroundColor.Green/255f*alpha,
                _backgroundColor.Blue/255f*alpha,
                alpha);

            GL.BindVertexArray(_vao);
            // Four vertices in a fan form two triangles covering the viewport.
            GL.DrawArrays(PrimitiveType.TriangleFan, 0, 4);
            GL.BindVertexArray(0);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.UseProgram(0);
        }

        #endregion Initialization

        #region Dispose

        /// <summary>
        /// Deletes only objects that exist and zeroes their names, so a second Dispose skips all GL
        /// deletes. Clearing the sizes and flags lets a later Initialize start over; the GL deletes
        /// act on whichever context is current.
        /// </summary>
        public void Dispose()
        {
            if (_vao != 0)
                GL.DeleteVertexArrays(1, [_vao]);

            if (_vertexBuffer != 0)
                GL.DeleteBuffer(_vertexBuffer);

            if (_texCoordBuffer != 0)
                GL.DeleteBuffer(_texCoordBuffer);

            if (_texture != 0)
                GL.DeleteTexture(_texture);

            if (_shaderProgram != 0)
                GL.DeleteProgram(_shaderProgram);

            _vao = 0;
            _vertexBuffer = 0;
            _texCoordBuffer = 0;
            _texture = 0;
            _shaderProgram = 0;
            ReleaseTextResources();
            _textureWidth = _textureHeight = 0;

            _layoutWidth = _layoutHeight = 0;
            _textureDirty = true;
            _initialized = false;
        }

        #endregion Dispose

        #region Texture Rendering

        /// <summary>
        /// Draws text into the Skia bitmap and uploads it to the GL texture. The font is refitted
        /// only when the viewport size or layout text changes. Between refits the texture only
        /// grows, so a shorter text reuses the existing storage.
        /// </summary>
        private void RebuildTexture(string text, string layoutText)
        {
            var width = Math.Max(1, _width);
            var height = Math.Max(1, _height);
            // Lines over 1000 characters are split first, so both measuring and drawing see the
            // same lines.
            var lines = WrapLongLines(text).Split('\n');
            // A missing font means a first run or a run after ReleaseTextResources or Dispose.
            var recreatePaint = _font == null ||
                _layoutWidth != width ||
                _layoutHeight != height ||
                _layoutText != layoutText;

            if (recreatePaint)
            {
                // Also disposes the bitmap and canvas, so the bitmap is rebuilt below at the new
                // size.
                ReleaseTextResources();

                _typeface = SKTypeface.FromFamilyName(_fontFamily) ?? SKTypeface.Default;
                // Scale relative to 1920×1080, never above 1. For example, 960×540 gives 0.5, so
                // margins of 15 and 12 pixels and a starting font size of 20 before fitting.
                var scale = (float)Math.Min(width / 1920.0, height / 1080.0);
                scale = Math.Min(1, scale);
                _horizontalMargin = 30 * scale;
                _verticalMargin = 24 * scale;
                var fontSize = GetFittingFontSize(
                    WrapLongLines(layoutText).Split('\n'),
                    _typeface,
                    40 * scale,
                    width,
                    height,
                    _horizontalMargin,
                    _verticalMargin);
                _font = CreateTextFont(_typeface, fontSize);
                _paint = CreateTextPaint();

                var metrics = _font.Metrics;

                // Skia's ascent is negative, so descent minus ascent is the glyph height; leading
                // and two extra pixels are added, with at least one pixel per line.
                _lineHeight = Math.Max(1, metrics.Descent - metrics.Ascent + metrics.Leading + 2);
                _ascent = metrics.Ascent;
                _layoutWidth = width;
                _layoutHeight = height;
                _layoutText = layoutText;
            }

            var font = _font!;

            float textWidth = 0;
            foreach (var line in lines)
            {
                textWidth = Math.Max(
                    textWidth,
                    font.MeasureText(line));
            }

            // Block size is the widest line or all lines plus both margins and two pixels, rounded
            // up and clamped to between one pixel and the viewport size.
            var textBlockWidth = Math.Clamp(
                (int)Math.Ceiling(
                    textWidth +
                    _horizontalMargin * 2 + 2),
                1,
                width);
            var textBlockHeight = Math.Clamp(
                (int)Math.Ceiling(
                    _lineHeight * lines.Length +
                    _verticalMargin * 2 + 2),
                1,
                height);
            // A freshly fitted font sets the texture to the exact block size. Otherwise the
            // texture keeps its larger previous size, so counts that get shorter and longer again
            // do not reallocate it; the extra area is cleared to the background below.
            var textureWidth = recreatePaint ? textBlockWidth : Math.Max(textBlockWidth, _textureWidth);
            var textureHeight = recreatePaint ? textBlockHeight : Math.Max(textBlockHeight, _textureHeight);
            var textureSizeChanged = _textureWidth != textureWidth || _textureHeight != textureHeight;
            
            // The bitmap is reallocated only on a size change; otherwise the existing canvas is
            // reused.
            if (_bitmap == null || _bitmap.Width != textureWidth || _bitmap.Height != textureHeight)
            {
                _canvas?.Dispose();
                _bitmap?.Dispose();

                _bitmap = new SKBitmap(new SKImageInfo(
                    textureWidth, 
                    textureHeight, 
                    SKColorType.Bgra8888, 
                    SKAlphaType.Premul));
                _canvas = new SKCanvas(_bitmap);
            }

            var canvas = _canvas!;
            // Clearing the whole bitmap erases the previous text, including any area outside the
            // current block.
            canvas.Clear(
                _transparentBackground
                ? SKColors.Transparent
                : _backgroundColor);

            // The first baseline sits at the margin minus the negative ascent, so the tallest
            // glyphs of line one start exactly at the top margin.
            var y = _verticalMargin - _ascent;
            foreach (var line in lines)
            {
                canvas.DrawText(
                    line,
                    _horizontalMargin,
                    y,
                    SKTextAlign.Left,
                    font,
                    _paint);
                y += _lineHeight;
            }
            canvas.Flush();

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            // Byte alignment on upload; the finally block restores the default of 4 so other GL
            // code sees the default unpack state.
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            try
            {
                // New dimensions need new storage via TexImage2D; the same dimensions are
                // overwritten in place with TexSubImage2D. Skia's Bgra8888 pixels are uploaded
                // with a BGRA format and stored as RGBA.
                if (textureSizeChanged)
                {
                    GL.TexImage2D(
                        TextureTarget.Texture2D,
                        0,
                        PixelInternalFormat.Rgba,
                        textureWidth,
                        textureHeight,
                        0,
                        PixelFormat.Bgra,
                        PixelType.UnsignedByte,
                        _bitmap.GetPixels());
                }
                else
                {
                    GL.TexSubImage2D(
                        TextureTarget.Texture2D,
                        0,
                        0,
                        0,
                        textureWidth,
                        textureHeight,
                        PixelFormat.Bgra,
                        PixelType.UnsignedByte,
                        _bitmap.GetPixels());
                }
            }
            finally
            {
                GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
                GL.BindTexture(TextureTarget.Texture2D, 0);
            }

            // Recorded only after a successful upload, so a failed upload leaves the texture dirty
            // for the next frame.
            _textureWidth = textureWidth;
            _textureHeight = textureHeight;
            _textureDirty = false;
            _lastRenderedText = text;
            _lastBackgroundColor = _backgroundColor.ToString();
        }

        /// <summary>
        /// Nulling _font after disposal is what makes the next RebuildTexture refit the font.
        /// </summary>
        private void ReleaseTextResources()
        {
            _canvas?.Dispose();
            _canvas = null;
            _bitmap?.Dispose();
            _bitmap = null;
            _font?.Dispose();
            _font = null;
            _paint?.Dispose();
            _paint = null;
            _typeface?.Dispose();
            _typeface = null;
        }

        #endregion Texture Rendering

        #region Text Formatting

        /// <summary>
        /// With a live source the template is ignored and a fixed multi-line statistics block is
        /// shown, with a history line added only after evictions.
        /// </summary>
        private string BuildDisplayText(long positionUs)
        {
            var liveSource = _engine.LiveSource;
            if (liveSource != null)
            {
                var stats = liveSource.Statistics;
                return $"MPP Live\n" +
                    $"Received: {stats.Received:N0}\n" +
                    $"NPS: {stats.Nps:N0}\n" +
                    $"Poly: {stats.Active:N0}\n" +
                    $"Time: {FormatDuration(positionUs)}" +
                    (stats.HistoryEvictions > 0 ? $"\nHistory capped: {stats.HistoryEvictions:N0}" : "");
            }

            var info = _engine.Info;
            var noteCount = MultiplyCount(info.NoteCount);
            // Engine queries for played count, polyphony and NPS run only when the template uses
            // their tokens; otherwise the value stays zero and is never shown.
            var playedCount = HasToken("{played}") || HasToken("{pc}") || HasToken("{rawplayed}")
                ? MultiplyCount(_engine.GetPlayedNoteCountAt(positionUs))
                : BigInteger.Zero;
            var polyphony = HasToken("{poly}") ? MultiplyCount(GetPolyphonyAt(positionUs)) : BigInteger.Zero;
            var nps = HasToken("{nps}")
                ? MultiplyCount((int)Math.Round(_engine.GetNpsAt(positionUs)))
                : BigInteger.Zero;
            var formattedNoteCount = noteCount.ToString("N0", CultureInfo.InvariantCulture);
            var rawNoteCount = noteCount.ToString(CultureInfo.InvariantCulture);
            var formattedPlayed = playedCount.ToString("N0", CultureInfo.InvariantCulture);
            var rawPlayed = playedCount.ToString(CultureInfo.InvariantCulture);
            var formattedNps = nps.ToString("N0", CultureInfo.InvariantCulture);
            var formattedPolyphony = polyphony.ToString("N0", CultureInfo.InvariantCulture);
            var position = FormatDuration(positionUs);
            var duration = FormatDuration(Math.Max(0, info.DurationUs));
            // Percent of duration with one decimal, e.g. position 30 s of 120 s gives "25.0"; a
            // zero or negative duration shows "0.0".
            var percent = info.DurationUs > 0
                ? ((double)positionUs / info.DurationUs * 100).ToString("0.0", CultureInfo.InvariantCulture)
                : "0.0";
            // A blank metadata title falls back to the file name.
            var title = string.IsNullOrWhiteSpace(info.Metadata.Title) ? info.FileName : info.Metadata.Title;

            // Replacements run in sequence on the growing string; the title is replaced last, so
            // braces inside a title are left as they are.
            return _textTemplate
                .Replace("{nc}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{tn}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{rawnc}", rawNoteCount, StringComparison.OrdinalIgnoreCase)
                // {played}/{pc} means the played note count at this timestamp;
                // {poly} is retained for the actual concurrent polyphony value.
                .Replace("{played}", formattedPlayed, StringComparison.OrdinalIgnoreCase)
                .Replace("{pc}", formattedPlayed, StringComparison.OrdinalIgnoreCase)
                .Replace("{rawplayed}", rawPlayed, StringComparison.OrdinalIgnoreCase)
                .Replace("{nps}", formattedNps, StringComparison.OrdinalIgnoreCase)
                .Replace("{poly}", formattedPolyphony, StringComparison.OrdinalIgnoreCase)
                .Replace("{pos}", position, StringComparison.OrdinalIgnoreCase)
                .Replace("{time}", position, StringComparison.OrdinalIgnoreCase)
                .Replace("{dur}", duration, StringComparison.OrdinalIgnoreCase)
                .Replace("{pct}", percent, StringComparison.OrdinalIgnoreCase)
                .Replace("{title}", title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive to match the OrdinalIgnoreCase replacements.
        /// </summary>
        private bool HasToken(string token)
            => _textTemplate.Contains(token, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Negative counts become zero before multiplying; e.g. 1,500 notes with multiplier 1000
        /// shows 1,500,000.
        /// </summary>
        private BigInteger MultiplyCount(int value)
            => new BigInteger(Math.Max(0, value)) * _noteMultiplier;

        /// <summary>
        /// Fills every changing token with a value from the end of the file: counts, NPS and
        /// polyphony get the total note count, position tokens the duration, and percent "100.0".
        /// The font is fitted to this text once, not to each frame's text. It reads engine info
        /// only when called, so it reflects the file loaded at construction or at the last template
        /// change.
        /// </summary>
        private string BuildMaximumDisplayText()
        {
            var info = _engine.Info;
            var noteCount = MultiplyCount(info.NoteCount);
            var formattedNoteCount = noteCount.ToString("N0", CultureInfo.InvariantCulture);
            var rawNoteCount = noteCount.ToString(CultureInfo.InvariantCulture);
            var duration = FormatDuration(Math.Max(0, info.DurationUs));
            var title = string.IsNullOrWhiteSpace(info.Metadata.Title) ? info.FileName : info.Metadata.Title;

            return _textTemplate
                .Replace("{nc}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{tn}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{rawnc}", rawNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{played}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{pc}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{rawplayed}", rawNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{nps}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{poly}", formattedNoteCount, StringComparison.OrdinalIgnoreCase)
                .Replace("{pos}", duration, StringComparison.OrdinalIgnoreCase)
                .Replace("{time}", duration, StringComparison.OrdinalIgnoreCase)
                .Replace("{dur}", duration, StringComparison.OrdinalIgnoreCase)
                .Replace("{pct}", "100.0", StringComparison.OrdinalIgnoreCase)
                .Replace("{title}", title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null, empty, non-integer or negative input gives 1; zero is accepted and makes every
        /// count zero.
        /// </summary>
        private static BigInteger ParseMultiplier(string? value)
        {
            // This is a display-only counter. Preserve huge values by parsing
            // exact integer digits.
            return BigInteger.TryParse(
                       value,
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out var multiplier) && multiplier >= BigInteger.Zero
                ? multiplier
                : BigInteger.One;
        }

        /// <summary>
        /// Normalizes CRLF and lone CR to LF and splits lines longer than 1000 characters into
        /// chunks, e.g. a 2,500-character line becomes lines of 1000, 1000 and 500. Empty lines are
        /// kept, and the separator appended after the last line is removed before returning.
        /// </summary>
        private static string WrapLongLines(string text)
        {
            const int maxLineLength = 1000;
            var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            var wrapped = new System.Text.StringBuilder(normalized.Length + normalized.Length / maxLineLength);
            foreach (var line in normalized.Split('\n'))
            {
                for (var offset = 0; offset < line.Length; offset += maxLineLength)
                {
                    if (offset > 0)
                        wrapped.Append('\n');
                    wrapped.Append(line, offset, Math.Min(maxLineLength, line.Length - offset));
                }
                wrapped.Append('\n');
            }
            return wrapped.Length == 0 ? string.Empty : wrapped.ToString(0, wrapped.Length - 1);
        }

        /// <summary>
        /// Measures the lines at the base size and scales down so the widest line and the total
        /// line height fit inside the margins, treating both as proportional to font size. It never
        /// enlarges. For example, with 900 usable pixels and a 1200-pixel widest line at size 40,
        /// the scale is 0.75 and the size is 30. The result is at least 0.1.
        /// </summary>
        private static float GetFittingFontSize(
            string[] lines,
            SKTypeface typeface,
            float baseFontSize,
            int width,
            int height,
            float horizontalMargin,
            float verticalMargin)
        {
            if (baseFontSize <= 0)
                return 0.1f;

            using var font = CreateTextFont(typeface, baseFontSize);
            float maximumLineWidth = 0;
            foreach (var line in lines)
                maximumLineWidth = Math.Max(maximumLineWidth, font.MeasureText(line));
            var metrics = font.Metrics;
            var lineHeight = Math.Max(1, metrics.Descent - metrics.Ascent + metrics.Leading + 2);
            var totalHeight = lineHeight * Math.Max(1, lines.Length);
            var usableWidth = Math.Max(1, width - horizontalMargin * 2);
            var usableHeight = Math.Max(1, height - verticalMargin * 2);
            var maximumFitScale = Math.Min(
                1,
                Math.Min(
                    maximumLineWidth > 0 ? usableWidth / maximumLineWidth : 1,
                    totalHeight > 0 ? usableHeight / totalHeight : 1));
            return Math.Max(0.1f, baseFontSize * maximumFitScale);
        }

        /// <summary>
        /// Every line is drawn in white with antialiasing; only the background colour is
        /// configurable.
        /// </summary>
        private static SKPaint CreateTextPaint()
        {
            return new SKPaint
            {
                Color = SKColors.White,
                IsAntialias = true,
            };
        }

        /// <summary>
        /// Size is floored at 0.1 so a zero scale from a tiny viewport still yields a valid font.
        /// </summary>
        private static SKFont CreateTextFont(SKTypeface typeface, float textSize)
        {
            return new SKFont(typeface, Math.Max(0.1f, textSize))
            {
                ForceAutoHinting = true,
                Subpixel = true,
            };
        }

        private int GetPolyphonyAt(long positionUs)
            => _engine.GetActiveNoteCountAt(positionUs);

        /// <summary>
        /// Negative times show as zero. Hours appear only from one hour up, e.g. 65,250,000 µs
        /// gives "1:05.25" and 3,725,500,000 µs gives "1:02:05.50".
        /// </summary>
        private static string FormatDuration(long microseconds)
        {
            var time = TimeSpan.FromMilliseconds(Math.Max(0, microseconds) / 1000.0);
            return time.TotalHours >= 1.0
                ? time.ToString(@"h\:mm\:ss\.ff", CultureInfo.InvariantCulture)
                : time.ToString(@"m\:ss\.ff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts an optional leading '#', then six hex digits as opaque RGB or eight as AARRGGBB;
        /// e.g. "#80FF0000" gives red at alpha 0x80. Blank or any other input yields black.
        /// </summary>
        private static SKColor? TryParseColor(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return SKColors.Black;
            var text = value.Trim();
            if (text.StartsWith("#", StringComparison.Ordinal))
                text = text[1..];
            const System.Globalization.NumberStyles hexStyle =
                System.Globalization.NumberStyles.HexNumber;
            if (text.Length == 6 &&
                byte.TryParse(
                    text[..2],
                    hexStyle,
                    CultureInfo.InvariantCulture,
                    out var red) &&
                byte.TryParse(
                    text.Substring(2, 2),
                    hexStyle,
                    CultureInfo.InvariantCulture,
                    out var green) &&
                byte.TryParse(
                    text.Substring(4, 2),
                    hexStyle,
                    CultureInfo.InvariantCulture,
                    out var blue))
            {
                return new SKColor(red, green, blue);
            }

            if (text.Length == 8 &&
                uint.TryParse(
                    text,
                    hexStyle,
                    CultureInfo.InvariantCulture,
                    out var argb))
            {
                return new SKColor(
                    (byte)(argb >> 16),
                    (byte)(argb >> 8),
                    (byte)argb,
                    (byte)(argb >> 24));
            }

            return SKColors.Black;
        }

        #endregion Text Formatting

        #region Private Helper Methods

        /// <summary>
        /// The shader objects are deleted in the finally block whether linking succeeds or throws;
        /// a linked program keeps working without them.
        /// </summary>
        private void InitializeShader()
        {
            var vs = 0;
            var fs = 0;
            try
            {
                vs = CompileShader(OpenTK.Graphics.OpenGL.ShaderType.VertexShader, @"
#version 330 core
layout(location = 0) in vec2 in_position;
layout(location = 1) in vec2 in_texCoord;
out vec2 v2f_texCoord;
void main()
{
    gl_Position = vec4(in_position, 0.0, 1.0);
    v2f_texCoord = in_texCoord;
}");

                // The fragment shader divides texcoords by textScale, so only the top-left part of
                // the quad, sized like the texture, samples the text and the rest gets
                // outsideColor.
                fs = CompileShader(OpenTK.Graphics.OpenGL.ShaderType.FragmentShader, @"
#version 330 core
in vec2 v2f_texCoord;
uniform sampler2D textTexture;
uniform vec2 textScale;
uniform vec4 outsideColor;
layout(location = 0) out vec4 fragColor;
void main()
{
    vec2 uv = v2f_texCoord / textScale;
    fragColor = uv.x < 1.0 && uv.y < 1.0 ? texture(textTexture, uv) : outsideColor;
}");

                _shaderProgram = GL.CreateProgram();
                GL.AttachShader(_shaderProgram, vs);
                GL.AttachShader(_shaderProgram, fs);
                GL.LinkProgram(_shaderProgram);

                GL.GetProgram(_shaderProgram, GetProgramParameterName.LinkStatus, out int linkStatus);
                // A link failure throws with the driver's log; the uniform locations then stay at
                // -1.
                if (linkStatus == 0)
                    throw new InvalidOperationException($"Note counter shader link failed: {GL.GetProgramInfoLog(_shaderProgram)}");

                _textureLocation = GL.GetUniformLocation(_shaderProgram, "textTexture");
                _textureScaleLocation = GL.GetUniformLocation(_shaderProgram, "textScale");
                _outsideColorLocation = GL.GetUniformLocation(_shaderProgram, "outsideColor");
            }
            finally
            {
                if (vs != 0)
                    GL.DeleteShader(vs);
                if (fs != 0)
                    GL.DeleteShader(fs);
            }
        }

        /// <summary>
        /// Returns a compiled shader; on failure it deletes the shader and throws with the compile
        /// log, so the caller never has to clean up a failed shader.
        /// </summary>
        private static int CompileShader(OpenTK.Graphics.OpenGL.ShaderType type, string source)
        {
            var shader = GL.CreateShader(type);
            GL.ShaderSource(shader, source);
            GL.CompileShader(shader);
            GL.GetShader(shader, ShaderParameter.CompileStatus, out int compileStatus);
            if (compileStatus != 0)
                return shader;

            var log = GL.GetShaderInfoLog(shader);
            GL.DeleteShader(shader);
            throw new InvalidOperationException($"Note counter shader compilation failed: {log}");
        }

        /// <summary>
        /// Blank or whitespace-only templates become the default note-count text; any other value
        /// is kept untrimmed.
        /// </summary>
        private static string NormalizeTemplate(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "Notes: {nc}"
                : value;
        }

        /// <summary>
        /// Blank names fall back to Arial; others are trimmed before the typeface lookup.
        /// </summary>
        private static string NormalizeFontFamily(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "Arial"
                : value.Trim();
        }

        #endregion Private Helper Methods
    }
}
