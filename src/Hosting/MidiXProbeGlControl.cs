/*
 * Checks that OpenGL drawing works through Avalonia's control. On init it binds OpenTK to
 * Avalonia's GL interface, logs the driver strings, compiles a GLSL 3.30 program and uploads one
 * triangle. It then draws that triangle over a dark background, requesting each next frame until
 * 20 have rendered. The result goes out once through Completed as one of MidiXGpuDiagnostics'
 * probe codes with a detail message: a context or shader failure at init, a render failure, or a
 * pass with the elapsed time. GL objects are deleted at deinit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using TORLARIA.Core.MidiX.Diagnostics;
using TORLARIA.Core.MidiX.Rendering;
using OpenTK.Graphics.OpenGL;

namespace TORLARIA.Core.MidiX.Hosting;

internal sealed class MidiXProbeGlControl : OpenGlControlBase
{
    /// <summary>
    /// This is the number of frames that must draw without error before the probe passes.
    /// </summary>
    private const int RequiredFrames = 20;
    private const string VertexSource = """
        #version 330 core
        layout(location=0) in vec2 position;
        void main(){ gl_Position=vec4(position,0.0,1.0); }
        """;
    private const string FragmentSource = """
        #version 330 core
        out vec4 color;
        void main(){ color=vec4(0.30,0.72,1.0,1.0); }
        """;

    /// <summary>
    /// The clock starts when the control is constructed, so the reported time includes the wait
    /// before the first frame as well as the drawing.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _program, _vertexArray, _vertexBuffer;
    private int _frames;
    /// <summary>
    /// This is 0 until the first report and then 1. Swapping it atomically means Completed fires at
    /// most once, whichever failure or pass comes first.
    /// </summary>
    private int _reported;

    internal event Action<int, string>? Completed;

    protected override void OnOpenGlInit(GlInterface gl)
    {
        try
        {
            // Bindings must be loaded before any GL call; every OpenTK call below goes through the
            // context Avalonia supplies.
            GL.LoadBindings(new AvaloniaGlBindingsContext(gl));
            var renderer = GL.GetString(StringName.Renderer) ?? "unknown";
            var version = GL.GetString(StringName.Version) ?? "unknown";
            var vendor = GL.GetString(StringName.Vendor) ?? "unknown";
            Console.WriteLine($"MidiX GPU probe: driver GL {version} | {vendor} | {renderer}");
            // A throw from here on is reported as a shader failure and no frame is requested. If
            // CreateProgram itself threw, _program stays 0.
            _program = CreateProgram();
            GL.GenVertexArrays(1, out _vertexArray);
            GL.BindVertexArray(_vertexArray);
            GL.GenBuffers(1, out _vertexBuffer);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            // Six floats make 24 bytes: three clip-space vertices (-0.75,-0.6), (0.75,-0.6) and
            // (0,0.7). Attribute 0 reads them as pairs with an 8-byte stride.
            GL.BufferData(BufferTarget.ArrayBuffer, sizeof(float) * 6,
                          new[] { -0.75f, -0.6f, 0.75f, -0.6f, 0f, 0.7f },
                          BufferUsageHint.StaticDraw);
            GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
            GL.EnableVertexAttribArray(0);
            GL.BindVertexArray(0);
            Console.WriteLine("MidiX GPU probe: desktop GLSL 3.30 shaders compiled");
            Console.Out.Flush();
            // This starts the frame chain that OnOpenGlRender keeps going until RequiredFrames is
            // reached.
            RequestNextFrameRendering();
        }
        catch (Exception ex)
        {
            Report(MidiXGpuDiagnostics.ProbeShaderExitCode, "the OpenGL context or shaders failed: " + ex.Message);
        }
    }

    protected override void OnOpenGlRender(GlInterface gl, int framebuffer)
    {
        // Drawing is skipped when init never produced a program.
        if (_program == 0) return;
        try
        {
            // Avalonia hands in its own framebuffer, which is bound every frame. The viewport is
            // at least 1×1, so a control with zero size still gets a valid viewport.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
            GL.Viewport(0, 0, Math.Max(1, (int)Bounds.Width), Math.Max(1, (int)Bounds.Height));
            GL.ClearColor(0.027f, 0.012f, 0.059f, 1.0f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            GL.UseProgram(_program);
            GL.BindVertexArray(_vertexArray);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            GL.BindVertexArray(0);
            GL.UseProgram(0);
        }
        catch (Exception ex)
        {
            Report(MidiXGpuDiagnostics.ProbeUnavailableExitCode, "rendering failed: " + ex.Message);
            return;
        }
        // A frame counts only after a draw with no exception. A failed draw reports and stops
        // requesting frames.
        _frames++;
        if (_frames < RequiredFrames)
        {
            RequestNextFrameRendering();
            return;
        }
        Report(MidiXGpuDiagnostics.ProbePassedExitCode, $"rendered {_frames} composited frames in {_clock.ElapsedMilliseconds} ms");
    }

    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        DeleteGlObjects();
    }

    private void Report(int exitCode, string detail)
    {
        if (Interlocked.Exchange(ref _reported, 1) != 0) return;
        Completed?.Invoke(exitCode, detail);
    }

    /// <summary>
    /// The shaders are deleted in the finally once linking is done, and the linked program keeps
    /// working without them. A link failure throws with the driver's info log.
    /// </summary>
    private static int CreateProgram()
    {
        var vertex = CompileShader(ShaderType.VertexShader, VertexSource);
        var fragment = CompileShader(ShaderType.FragmentShader, FragmentSource);
        try
        {
            var program = GL.CreateProgram();
            GL.AttachShader(program, vertex);
            GL.AttachShader(program, fragment);
            GL.LinkProgram(program);
            GL.GetProgram(program, GetProgramParameterName.LinkStatus, out var linked);
            if (linked == 0)
                throw new InvalidOperationException("shader link failed: " + GL.GetProgramInfoLog(program));
            return program;
        }
        finally
        {
            GL.DeleteShader(vertex);
            GL.DeleteShader(fragment);
        }
    }

    /// <summary>
    /// This throws with the compile log when the driver rejects the source.
    /// </summary>
    private static int CompileShader(ShaderType type, string source)
    {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var compiled);
        if (compiled == 0)
            throw new InvalidOperationException($"{type} compile failed: {GL.GetShaderInfoLog(shader)}");
        return shader;
    }

    /// <summary>
    /// Each name is zeroed after deletion, so a repeated call does nothing.
    /// </summary>
    private void DeleteGlObjects()
    {
        if (_vertexBuffer != 0) { GL.DeleteBuffers(1, ref _vertexBuffer); _vertexBuffer = 0; }
        if (_vertexArray != 0) { GL.DeleteVertexArrays(1, ref _vertexArray); _vertexArray = 0; }
        if (_program != 0) { GL.DeleteProgram(_program); _program = 0; }
    }
}
