// Stand-in for OpenTK 4, written from MidiX's callers (src/Rendering/AvaloniaGlBindingsContext.cs).
using System;

namespace OpenTK;

/// <summary>Resolves OpenGL entry points by name for <c>GL.LoadBindings</c>.</summary>
public interface IBindingsContext
{
    IntPtr GetProcAddress(string procName);
}
