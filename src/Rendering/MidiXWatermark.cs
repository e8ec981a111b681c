using OpenTK.Graphics.OpenGL;
using SkiaSharp;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>
/// The program's name, drawn small and faint in the top-right corner over each frame. The text is
/// drawn with SkiaSharp into a texture, as the note counter does, and rebuilt only when the
/// viewport height changes.
/// </summary>
internal sealed class MidiXWatermark : IDisposable
{
    private const string Text = "MidiX";
    private const float Opacity = 0.35f;

    private int _program;
    private int _vao;
    private int _texture;
    private int _rectLocation = -1;
    private int _opacityLocation = -1;
    private int _textureLocation = -1;
    private int _textureWidth;
    private int _textureHeight;
    private int _builtForHeight;
    private bool _initialized;

    public void Initialize()
    {
        if (_initialized)
            return;

        try
        {
            _program = CreateProgram();
            _rectLocation = GL.GetUniformLocation(_program, "uRect");
            _opacityLocation = GL.GetUniformLocation(_program, "uOpacity");
            _textureLocation = GL.GetUniformLocation(_program, "uText");
            // The quad's corners come from gl_VertexID, so the vertex array holds no buffers. Core
            // profiles still need one bound to draw.
            _vao = GL.GenVertexArray();
            _texture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, _texture);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.BindTexture(TextureTarget.Texture2D, 0);
            _initialized = true;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Draws over whatever the framebuffer holds. The vertex array bound by the caller is bound
    /// again afterwards, and the alpha channel is left as the renderer wrote it.
    /// </summary>
    public void Render(int width, int height)
    {
        if (!_initialized || width <= 0 || height <= 0)
            return;

        if (_builtForHeight != height)
            RebuildTexture(height);

        // The text sits one margin in from the top-right corner at one texel per pixel. At 1080
        // rows the font is 23.8 px with a 12 px margin; below 455 rows it stays at 10 px.
        var margin = Math.Max(4, (int)(height * 0.012));
        var right = width - margin;
        var top = height - margin;
        var left = right - _textureWidth;
        var bottom = top - _textureHeight;

        GL.GetInteger(GetPName.VertexArrayBinding, out var previousVertexArray);
        GL.Viewport(0, 0, width, height);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        GL.ColorMask(true, true, true, false);
        GL.UseProgram(_program);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        GL.Uniform1(_textureLocation, 0);
        GL.Uniform1(_opacityLocation, Opacity);
        GL.Uniform4(
            _rectLocation,
            left * 2f / width - 1f,
            bottom * 2f / height - 1f,
            right * 2f / width - 1f,
            top * 2f / height - 1f);
        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        GL.BindVertexArray(previousVertexArray);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.ColorMask(true, true, true, true);
        GL.UseProgram(0);
    }

    /// <summary>
    /// Deletes only what Initialize created, so without a GL context a watermark that never
    /// initialised makes no GL call.
    /// </summary>
    public void Dispose()
    {
        if (_texture != 0)
            GL.DeleteTexture(_texture);
        if (_vao != 0)
            GL.DeleteVertexArray(_vao);
        if (_program != 0)
            GL.DeleteProgram(_program);

        _texture = 0;
        _vao = 0;
        _program = 0;
        _textureWidth = _textureHeight = 0;
        _builtForHeight = 0;
        _initialized = false;
    }

    private void RebuildTexture(int height)
    {
        using var typeface = SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
        using var font = new SKFont(typeface, Math.Max(10f, height * 0.022f))
        {
            ForceAutoHinting = true,
            Subpixel = true,
        };
        using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
        var metrics = font.Metrics;
        // One pixel of padding on each side keeps the anti-aliased edges inside the texture.
        var textureWidth = (int)Math.Ceiling(font.MeasureText(Text)) + 2;
        var textureHeight = (int)Math.Ceiling(metrics.Descent - metrics.Ascent) + 2;

        using var bitmap = new SKBitmap(new SKImageInfo(
            textureWidth,
            textureHeight,
            SKColorType.Bgra8888,
            SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawText(Text, 1, 1 - metrics.Ascent, SKTextAlign.Left, font, paint);
            canvas.Flush();
        }

        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _texture);
        GL.TexImage2D(
            TextureTarget.Texture2D,
            0,
            PixelInternalFormat.Rgba,
            textureWidth,
            textureHeight,
            0,
            PixelFormat.Bgra,
            PixelType.UnsignedByte,
            bitmap.GetPixels());
        GL.BindTexture(TextureTarget.Texture2D, 0);

        _textureWidth = textureWidth;
        _textureHeight = textureHeight;
        _builtForHeight = height;
    }

    private static int CreateProgram()
    {
        var vertexShader = 0;
        var fragmentShader = 0;
        try
        {
            // Vertices 0..3 give the corners (0,0), (1,0), (0,1), (1,1) of a triangle strip. Bitmap
            // row 0 is the top of the text, so V runs from 1 at the bottom to 0 at the top.
            vertexShader = PfaRenderer.CompileShader(ShaderType.VertexShader, """
                #version 330 core
                uniform vec4 uRect;
                out vec2 vUv;
                void main()
                {
                    vec2 corner = vec2(float(gl_VertexID & 1), float(gl_VertexID >> 1));
                    vUv = vec2(corner.x, 1.0 - corner.y);
                    gl_Position = vec4(mix(uRect.xy, uRect.zw, corner), 0.0, 1.0);
                }
                """);
            // The text is white, so the premultiplied texel's alpha alone carries the glyph
            // coverage, and straight alpha blending draws it exactly.
            fragmentShader = PfaRenderer.CompileShader(ShaderType.FragmentShader, """
                #version 330 core
                in vec2 vUv;
                uniform sampler2D uText;
                uniform float uOpacity;
                layout(location = 0) out vec4 fragColor;
                void main()
                {
                    fragColor = vec4(1.0, 1.0, 1.0, texture(uText, vUv).a * uOpacity);
                }
                """);

            var program = GL.CreateProgram();
            GL.AttachShader(program, vertexShader);
            GL.AttachShader(program, fragmentShader);
            GL.LinkProgram(program);
            GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var linkStatus);
            if (linkStatus != 0)
                return program;

            var log = GL.GetProgramInfoLog(program);
            GL.DeleteProgram(program);
            throw new InvalidOperationException($"Watermark shader link failed: {log}");
        }
        finally
        {
            if (vertexShader != 0)
                GL.DeleteShader(vertexShader);
            if (fragmentShader != 0)
                GL.DeleteShader(fragmentShader);
        }
    }
}
