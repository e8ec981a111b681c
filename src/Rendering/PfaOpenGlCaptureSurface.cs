using OpenTK.Graphics.OpenGL;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>
/// An offscreen framebuffer that renderers draw into, scaled into the window's framebuffer. Its
/// colour and depth/stencil storage are renderbuffers of Width x Height, so renderers always draw
/// at the surface's size whatever the window's size is.
/// </summary>
public sealed class PfaOpenGlCaptureSurface : IDisposable
{
    private int _framebuffer;
    private int _colorRenderbuffer;
    private int _depthStencilRenderbuffer;
    private byte[]? _rowBuffer;

    /// <summary>
    /// Needs a current GL context. The framebuffer and renderbuffer bindings in place before the
    /// call are bound again afterwards, also when the framebuffer cannot be completed.
    /// </summary>
    public PfaOpenGlCaptureSurface(int width, int height)
    {
        Width = width;
        Height = height;

        GL.GetInteger(GetPName.FramebufferBinding, out var previousFramebuffer);
        GL.GetInteger(GetPName.RenderbufferBinding, out var previousRenderbuffer);
        try
        {
            _colorRenderbuffer = CreateRenderbuffer(RenderbufferStorage.Rgba8, width, height);
            _depthStencilRenderbuffer = CreateRenderbuffer(RenderbufferStorage.Depth24Stencil8, width, height);
            _framebuffer = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
            GL.FramebufferRenderbuffer(
                FramebufferTarget.Framebuffer,
                FramebufferAttachment.ColorAttachment0,
                RenderbufferTarget.Renderbuffer,
                _colorRenderbuffer);
            GL.FramebufferRenderbuffer(
                FramebufferTarget.Framebuffer,
                FramebufferAttachment.DepthStencilAttachment,
                RenderbufferTarget.Renderbuffer,
                _depthStencilRenderbuffer);
            // A size beyond the driver's renderbuffer limit or an unsupported format shows up here.
            var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            if (status != FramebufferErrorCode.FramebufferComplete)
                throw new InvalidOperationException(
                    $"The {width}x{height} OpenGL capture framebuffer is incomplete ({status}).");
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, previousFramebuffer);
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, previousRenderbuffer);
        }
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Resizes the renderers to the surface, draws <paramref name="positionUs"/> into it and scales
    /// the result into <paramref name="framebuffer"/>. The window's framebuffer is left bound.
    /// </summary>
    public void RenderAndPresent(Action<int, int> resize, Action<long> render, long positionUs,
        int presentWidth, int presentHeight, int framebuffer)
    {
        Draw(resize, render, positionUs);
        Present(presentWidth, presentHeight, framebuffer);
    }

    public void RenderReadAndPresent(PfaRenderer renderer, NoteCounterRenderer overlay, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(
            (width, height) => { renderer.Resize(width, height); overlay.Resize(width, height); },
            position => { renderer.RenderAt(position); overlay.RenderAt(position); },
            positionUs, target, presentWidth, presentHeight, framebuffer);

    public void RenderReadAndPresent(PfaRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(renderer.Resize, renderer.RenderAt, positionUs, target, presentWidth, presentHeight, framebuffer);

    public void RenderReadAndPresent(MidiTrailRenderer renderer, NoteCounterRenderer overlay, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(
            (width, height) => { renderer.Resize(width, height); overlay.Resize(width, height); },
            position => { renderer.RenderAt(position); overlay.RenderAt(position); },
            positionUs, target, presentWidth, presentHeight, framebuffer);

    public void RenderReadAndPresent(MidiTrailRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(renderer.Resize, renderer.RenderAt, positionUs, target, presentWidth, presentHeight, framebuffer);

    public void RenderReadAndPresent(SynthesiaNeonRenderer renderer, NoteCounterRenderer overlay, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(
            (width, height) => { renderer.Resize(width, height); overlay.Resize(width, height); },
            position => { renderer.RenderAt(position); overlay.RenderAt(position); },
            positionUs, target, presentWidth, presentHeight, framebuffer);

    public void RenderReadAndPresent(SynthesiaNeonRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(renderer.Resize, renderer.RenderAt, positionUs, target, presentWidth, presentHeight, framebuffer);

    public void RenderReadAndPresent(NoteCounterRenderer renderer, long positionUs, byte[] target, int presentWidth, int presentHeight, int framebuffer) =>
        RenderReadAndPresent(renderer.Resize, renderer.RenderAt, positionUs, target, presentWidth, presentHeight, framebuffer);

    /// <summary>
    /// Deletes only the objects that were created, so a surface whose constructor failed early, or
    /// one disposed twice, makes no further GL calls.
    /// </summary>
    public void Dispose()
    {
        if (_framebuffer != 0)
            GL.DeleteFramebuffer(_framebuffer);
        if (_colorRenderbuffer != 0)
            GL.DeleteRenderbuffer(_colorRenderbuffer);
        if (_depthStencilRenderbuffer != 0)
            GL.DeleteRenderbuffer(_depthStencilRenderbuffer);

        _framebuffer = 0;
        _colorRenderbuffer = 0;
        _depthStencilRenderbuffer = 0;
    }

    /// <summary>
    /// The one capture path: draw at the surface's size, read the frame back as BGRA with the top
    /// row first, then show a scaled copy in the window.
    /// </summary>
    private void RenderReadAndPresent(Action<int, int> resize, Action<long> render, long positionUs,
        byte[] target, int presentWidth, int presentHeight, int framebuffer)
    {
        var stride = Width * 4;

        Draw(resize, render, positionUs);

        // Rows are Width * 4 bytes, so the default pack alignment of 4 never pads them.
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _framebuffer);
        GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
        GL.ReadPixels(0, 0, Width, Height, PixelFormat.Bgra, PixelType.UnsignedByte, target);

        // OpenGL returns the bottom row first; swapping rows in place puts the top row first.
        var row = _rowBuffer ??= new byte[stride];
        var pixels = target.AsSpan();
        for (int top = 0, bottom = Height - 1; top < bottom; top++, bottom--)
        {
            var upper = pixels.Slice(top * stride, stride);
            var lower = pixels.Slice(bottom * stride, stride);
            upper.CopyTo(row);
            lower.CopyTo(upper);
            row.CopyTo(lower);
        }

        Present(presentWidth, presentHeight, framebuffer);
    }

    private static int CreateRenderbuffer(RenderbufferStorage format, int width, int height)
    {
        var renderbuffer = GL.GenRenderbuffer();
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, renderbuffer);
        GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, format, width, height);
        return renderbuffer;
    }

    private void Draw(Action<int, int> resize, Action<long> render, long positionUs)
    {
        if (_framebuffer == 0)
            throw new ObjectDisposedException(nameof(PfaOpenGlCaptureSurface));

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _framebuffer);
        GL.Viewport(0, 0, Width, Height);
        // Masks are opened first, because a renderer may have left depth writes off, and the
        // clear gives every frame a known start even where a renderer only draws over it.
        GL.Disable(EnableCap.ScissorTest);
        GL.ColorMask(true, true, true, true);
        GL.DepthMask(true);
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
        resize(Width, Height);
        render(positionUs);
    }

    /// <summary>
    /// Scales the surface into the window keeping its aspect ratio, centred, with black bars where
    /// the shapes differ. For example, 640x360 in a 1000x800 window fills 1000x562 at y 119.
    /// </summary>
    internal void Present(int presentWidth, int presentHeight, int framebuffer)
    {
        GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _framebuffer);
        GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, framebuffer);
        if (presentWidth > 0 && presentHeight > 0)
        {
            var scale = Math.Min(presentWidth / (double)Width, presentHeight / (double)Height);
            var width = Math.Clamp((int)Math.Round(Width * scale), 1, presentWidth);
            var height = Math.Clamp((int)Math.Round(Height * scale), 1, presentHeight);
            var x = (presentWidth - width) / 2;
            var y = (presentHeight - height) / 2;

            GL.Disable(EnableCap.ScissorTest);
            GL.ColorMask(true, true, true, true);
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            GL.BlitFramebuffer(
                0, 0, Width, Height,
                x, y, x + width, y + height,
                ClearBufferMask.ColorBufferBit,
                BlitFramebufferFilter.Linear);
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
    }
}
