using System;
using Avalonia.OpenGL;
using OpenTK;

namespace TORLARIA.Core.MidiX.Rendering;

// OpenTK receives Avalonia's live GL interface rather than a duplicate context.
internal sealed class AvaloniaGlBindingsContext : IBindingsContext
{
    private readonly GlInterface _gl;

    public AvaloniaGlBindingsContext(GlInterface gl)
    {
        // Null is rejected at construction, so GetProcAddress never calls through a null
        // interface.
        _gl = gl ?? throw new ArgumentNullException(nameof(gl));
    }

    /// <summary>
    /// OpenTK resolves its entry points from the GL interface Avalonia already set up, not from a
    /// second context.
    /// </summary>
    public IntPtr GetProcAddress(string procName) =>
        _gl.GetProcAddress(procName);
}
