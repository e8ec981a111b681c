/*
 * Draws a falling-note piano roll with OpenGL: bars for notes within a lookahead window move down
 * toward a 128-key keyboard filling the bottom 15% of the view. Initialize must run with a GL
 * context current before Render. It builds a shader program and one vertex array with three
 * dynamic buffers, one per vertex attribute. Each Render asks the engine for visible notes and
 * sounding keys and emits every bar and key as quads into growable CPU arrays through AddQuad and
 * AddVertex. Flush uploads and draws those arrays when a batch fills, after the notes and after
 * the keys. Positions are in 0 to 1 view units with y rising upward.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Legacy;

/// <summary>
/// OpenGL renderer for the MIDI piano roll using OpenTK.
/// </summary>
public sealed class OpenTKRenderer : IDisposable
{
    // Minimum capacity allocated for every position, color, and attribute
    // component. The arrays grow geometrically when one frame needs more.
    private const int InitialVertexCapacity = 4096;

    // Vertices buffered before a draw call is issued. Keeping this limit well
    // below Int32.MaxValue also prevents byte-count overflow in GL.BufferData.
    private const int MaxVerticesPerBatch = 65536;
    /// <summary>
    /// Two triangles per quad, with no index buffer.
    /// </summary>
    private const int VerticesPerQuad = 6;

    // OpenGL places each vertex attribute in its own tightly packed VBO.
    private const int PositionComponents = 2;
    private const int ColorComponents = 4;
    private const int AttributeComponents = 2;

    /// <summary>
    /// Parallel arrays indexed by vertex number. They must keep the same vertex capacity, because
    /// one _vertexCount indexes all three.
    /// </summary>
    private float[] _vertexData = new float[InitialVertexCapacity * PositionComponents];
    private float[] _colorData = new float[InitialVertexCapacity * ColorComponents];
    private float[] _attribData = new float[InitialVertexCapacity * AttributeComponents];
    
    /// <summary>
    /// Zero means not allocated, which DeleteGlResources relies on to skip handles that were never
    /// created.
    /// </summary>
    private int _vao, _vbo, _colorVbo, _attribVbo;
    private int _vertexCount;

    private readonly MidiEngine _engine;
    private int _width, _height;
    private int _shaderProgram;
    private bool _initialized;
    private bool _disposed;

    private const float PianoHeight = 0.15f;
    /// <summary>
    /// Render divides this window by the playback speed.
    /// </summary>
    private const long LookaheadUs = 2000000; // 2 seconds

    public OpenTKRenderer(MidiEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public void Initialize()
    {
        ThrowIfDisposed();
        if (_initialized) { return; }

        try
        {
            GL.ClearColor(0.05f, 0.05f, 0.05f, 1.0f);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

            // Initialize shaders
            InitShaders();

            // Create VAO and VBOs
            _vao = GL.GenVertexArray();
            _vbo = GL.GenBuffer();
            _colorVbo = GL.GenBuffer();
            _attribVbo = GL.GenBuffer();
            // OpenGL returns 0 when it cannot create an object. The catch below then deletes
            // whatever was created, including the shader program.
            if (_vao == 0 || _vbo == 0 || _colorVbo == 0 || _attribVbo == 0)
            {
                throw new InvalidOperationException("OpenGL could not allocate the legacy renderer buffers.");
            }

            GL.BindVertexArray(_vao);

            GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
            // Storage is sized to the initial arrays here, but Flush respecifies each buffer with
            // its used prefix on every draw.
            GL.BufferData(BufferTarget.ArrayBuffer, _vertexData.Length * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            // Attribute locations 0, 1 and 2 match the layout qualifiers in the vertex shader, and
            // a stride of 0 means tightly packed.
            GL.VertexAttribPointer(0, PositionComponents, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);

            GL.BindBuffer(BufferTarget.ArrayBuffer, _colorVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, _colorData.Length * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.VertexAttribPointer(1, ColorComponents, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
            GL.EnableVertexAttribArray(1);

            GL.BindBuffer(BufferTarget.ArrayBuffer, _attribVbo);
            GL.BufferData(BufferTarget.ArrayBuffer, _attribData.Length * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
            GL.VertexAttribPointer(2, AttributeComponents, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
            GL.EnableVertexAttribArray(2);

            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindVertexArray(0);

            // Applies a size given to Resize before initialization.
            if (_width > 0 && _height > 0)
            {
                GL.Viewport(0, 0, _width, _height);
            }
            _initialized = true;
        }
        catch
        {
            DeleteGlResources();
            throw;
        }
    }

    private void InitShaders()
    {
        int vertexShader = 0;
        int fragmentShader = 0;
        int shaderProgram = 0;
        try
        {
            // Maps 0..1 positions to -1..1 clip space and multiplies the colour's RGB by attrib.y
            // before adding attrib.x. Every quad here passes attrib.x as 0, so attrib.y acts as a
            // brightness factor, for example 0.4 for note borders.
            vertexShader = CompileShader(ShaderType.VertexShader, @"
#version 330 core
layout(location = 0) in vec2 position;
layout(location = 1) in vec4 color;
layout(location = 2) in vec2 attrib;

out vec4 vColor;

void main() {
    gl_Position = vec4(position.x * 2.0 - 1.0, position.y * 2.0 - 1.0, 1.0, 1.0);
    vColor = vec4(color.rgb * attrib.y + attrib.x, color.a);
}");
            fragmentShader = CompileShader(ShaderType.FragmentShader, @"
#version 330 core
in vec4 vColor;
layout(location = 0) out vec4 fragColor;

void main() {
    fragColor = vColor;
}");

            shaderProgram = GL.CreateProgram();
            if (shaderProgram == 0)
            {
                throw new InvalidOperationException("OpenGL could not create the legacy renderer shader program.");
            }
            GL.AttachShader(shaderProgram, vertexShader);
            GL.AttachShader(shaderProgram, fragmentShader);
            GL.LinkProgram(shaderProgram);

            GL.GetProgram(shaderProgram, GetProgramParameterName.LinkStatus, out int linkStatus);
            if (linkStatus == 0)
            {
                string info = GL.GetProgramInfoLog(shaderProgram);
                throw new InvalidOperationException($"The legacy renderer shader program could not be linked: {info}");
            }

            // Linked programs retain their compiled stages; the objects can
            // therefore be detached immediately instead of lingering until
            // disposal.
            GL.DetachShader(shaderProgram, vertexShader);
            GL.DetachShader(shaderProgram, fragmentShader);
            _shaderProgram = shaderProgram;
            // Ownership moves to the field, and zeroing the local stops the finally block from
            // deleting the linked program.
            shaderProgram = 0;
        }
        finally
        {
            // The finally deletes both shader objects on every path, since they are detached after
            // a successful link, but deletes the program only on failure.
            if (shaderProgram != 0)
            {
                GL.DeleteProgram(shaderProgram);
            }
            if (vertexShader != 0)
            {
                GL.DeleteShader(vertexShader);
            }
            if (fragmentShader != 0)
            {
                GL.DeleteShader(fragmentShader);
            }
        }
    }

    private static int CompileShader(ShaderType type, string source)
    {
        int shader = GL.CreateShader(type);
        if (shader == 0)
        {
            throw new InvalidOperationException($"OpenGL could not create a {type} shader.");
        }

        try
        {
            GL.ShaderSource(shader, source);
            GL.CompileShader(shader);

            GL.GetShader(shader, ShaderParameter.CompileStatus, out int status);
            if (status == 0)
            {
                string info = GL.GetShaderInfoLog(shader);
                throw new InvalidOperationException($"The legacy renderer {type} failed to compile: {info}");
            }

            return shader;
        }
        catch
        {
            // A failed compile deletes its own shader, so callers only release shaders that were
            // returned.
            GL.DeleteShader(shader);
            throw;
        }
    }

    public void Resize(int width, int height)
    {
        ThrowIfDisposed();
        // Negative sizes become 0, which Render treats as nothing to draw after clearing.
        _width = Math.Max(0, width);
        _height = Math.Max(0, height);
        if (_initialized && _width > 0 && _height > 0)
        {
            GL.Viewport(0, 0, _width, _height);
        }
    }

    public void Render()
    {
        ThrowIfDisposed();
        if (!_initialized)
        {
            throw new InvalidOperationException("The legacy OpenGL renderer has not been initialized.");
        }

        GL.ClearColor(0.05f, 0.05f, 0.05f, 1.0f);
        GL.Clear(ClearBufferMask.ColorBufferBit);

        if (_width == 0 || _height == 0) { return; }

        // Depth, culling and blending are set every frame rather than relying on Initialize, so GL
        // state changed between frames does not affect the roll.
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

        GL.UseProgram(_shaderProgram);

        try
        {
            long currentTime = _engine.PositionUs;
            // Faster playback shortens the window so bars fall at the rate notes are heard: at
            // speed 2 it covers 1,000,000 µs. The minimum of 1 keeps unitsPerUs finite.
            long lookaheadUs = Math.Max(1L, (long)(LookaheadUs / _engine.Settings.Speed));
            // Saturates at long.MaxValue instead of overflowing when the position is near the top
            // of the long range.
            long visibleTimeEnd = checked(currentTime > long.MaxValue - lookaheadUs
                ? long.MaxValue
                : currentTime + lookaheadUs);
            IReadOnlyList<MidiTimedEvent> events = _engine.GetVisibleNotes(currentTime, visibleTimeEnd);

            _vertexCount = 0;

            float keyWidth = 1.0f / 128.0f;
            // The window spans the 0.85 view units above the keyboard, which at speed 1 is 0.85 /
            // 2,000,000 units per microsecond.
            double unitsPerUs = 1.0 / lookaheadUs * (1.0 - PianoHeight);

            // One pixel in view units, used to inset borders.
            float pixelX = 1f / _width;
            float pixelY = 1f / _height;

            // Only note numbers 0 through 127 light a key; any other keys in ActiveNotes are
            // ignored.
            bool[] activeKeys = new bool[128];
            foreach (KeyValuePair<int, long> activeNote in _engine.ActiveNotes)
            {
                if (activeNote.Key >= 0 && activeNote.Key < activeKeys.Length)
                {
                    activeKeys[activeNote.Key] = true;
                }
            }

            // A thin grey strip lying on the keyboard's upper edge.
            AddQuad(0, PianoHeight, 1.0f, 0.005f, 0.3f, 0.3f, 0.3f, 1.0f, 0f, 1f);

            foreach (MidiTimedEvent note in events)
            {
                long noteEndTime = NoteEnd(note);
                // Drops notes that have already ended or that start after the window.
                if (noteEndTime <= currentTime || note.TimeUs >= visibleTimeEnd) { continue; }

                float x = note.Note * keyWidth;
                float w = keyWidth;
                // Both edges are measured back from the window end. With a lookahead of 2,000,000
                // µs, a note starting 1,000,000 µs ahead gets top = 1 - 1,000,000 × 0.85 /
                // 2,000,000 = 0.575. top holds the start's y, nearer the keyboard, and bottom
                // holds the end's y, higher up.
                float bottom = (float)(1.0 - (visibleTimeEnd - noteEndTime) * unitsPerUs);
                float top = (float)(1.0 - (visibleTimeEnd - note.TimeUs) * unitsPerUs);
                // A sounding note is pinned to the keyboard edge so its bar meets its key.
                if (note.TimeUs <= currentTime && currentTime < noteEndTime)
                {
                    top = PianoHeight;
                }

                // Bars outside the 0.15 to 1 band are skipped, and partly visible ones are clipped
                // to it. A zero-duration note gets no height and is also skipped.
                if (bottom > PianoHeight && top < 1.0f)
                {
                    if (bottom > 1.0f) { bottom = 1.0f; }
                    if (top < PianoHeight) { top = PianoHeight; }
                    if (bottom <= top) { continue; }

                    // Velocity sets red from 0.2 at velocity 0 up to 1.0 at 127.
                    float r = 0.2f + note.Velocity / 127f * 0.8f;
                    float g = 0.5f;
                    float b = 0.8f;
                    // Drawing the full bar at 0.4 brightness and then the same bar one pixel
                    // smaller at full brightness leaves a darker one-pixel border.
                    AddQuad(x, top, w, bottom - top, r, g, b, 1f, 0f, 0.4f);

                    float insetX = x + pixelX;
                    float insetWidth = w - pixelX * 2;
                    float insetTop = top + pixelY;
                    float insetHeight = bottom - top - pixelY * 2;
                    if (insetWidth > 0 && insetHeight > 0)
                    {
                        AddQuad(insetX, insetTop, insetWidth, insetHeight, r, g, b, 1f, 0f, 1f);
                    }
                }
            }

            // Draws the strip and all bars before any key.
            Flush();

            for (int n = 0; n < 128; n++)
            {
                // Pitch classes 0, 2, 4, 5, 7, 9 and 11 are drawn as light keys.
                bool isWhite = n % 12 == 0 || n % 12 == 2 || n % 12 == 4 || n % 12 == 5 ||
                               n % 12 == 7 || n % 12 == 9 || n % 12 == 11;

                float r = isWhite ? 0.9f : 0.2f;
                float g = isWhite ? 0.9f : 0.2f;
                float b = isWhite ? 0.9f : 0.2f;

                if (activeKeys[n])
                {
                    // A pressed key blends 60% toward (0.5, 0.8, 1.0), so a light key's 0.9
                    // becomes 0.66, 0.84 and 0.96.
                    float t = 0.6f;
                    r = r * (1f - t) + 0.5f * t;
                    g = g * (1f - t) + 0.8f * t;
                    b = b * (1f - t) + 1.0f * t;
                }

                float x = n * keyWidth;
                float w = keyWidth;
                float top = 0f;
                float h = PianoHeight;

                if (activeKeys[n])
                {
                    // Pressed keys are drawn shorter, by 0.015 for light keys and 0.010 for the
                    // others.
                    h -= isWhite ? 0.015f : 0.010f;
                }

                // Keys outside the isWhite set start at 0.06 and take the middle 80% of their slot
                // width.
                if (!isWhite)
                {
                    top = 0.06f;
                    w *= 0.8f;
                    x += (keyWidth - w) / 2f;
                }

                // Drawing the fill, then a black cover, then the fill again one pixel in leaves a
                // black one-pixel outline around each key.
                AddQuad(x, top, w, h - top, r, g, b, 1f, 0f, 1f);

                AddQuad(x, top, w, h - top, 0f, 0f, 0f, 1f, 0f, 0.2f);

                AddQuad(x + pixelX, top + pixelY, w - pixelX * 2, h - top - pixelY * 2, r, g, b, 1f, 0f, 1f);
            }

            Flush();
        }
        finally
        {
            // Clearing the count discards a partly built frame if drawing throws, and unbinding
            // leaves no program or buffers bound for other GL code.
            _vertexCount = 0;
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindVertexArray(0);
            GL.UseProgram(0);
        }
    }

    private static long NoteEnd(MidiTimedEvent note)
    {
        // A non-positive duration ends at the start time, and a sum past long.MaxValue saturates.
        if (note.DurationUs <= 0) { return note.TimeUs; }
        return long.MaxValue - note.TimeUs >= note.DurationUs ? note.TimeUs + note.DurationUs : long.MaxValue;
    }

    private void AddQuad(float x, float y, float w, float h, float r, float g, float b, float a, float attrX, float attrY)
    {
        // 65536 is not a multiple of 6, so a batch holds at most 10922 quads, or 65532 vertices.
        if (_vertexCount + VerticesPerQuad > MaxVerticesPerBatch)
        {
            Flush();
        }
        // Capacity is checked after any flush, so the arrays never need more than
        // MaxVerticesPerBatch vertices, and doubling from 4096 stops at 65536.
        EnsureVertexCapacity(checked(_vertexCount + VerticesPerQuad));

        // The triangles (x,y)-(x+w,y)-(x+w,y+h) and (x,y)-(x+w,y+h)-(x,y+h) share the diagonal.
        AddVertex(x,     y,     r, g, b, a, attrX, attrY);
        AddVertex(x + w, y,     r, g, b, a, attrX, attrY);
        AddVertex(x + w, y + h, r, g, b, a, attrX, attrY);

        AddVertex(x,     y,     r, g, b, a, attrX, attrY);
        AddVertex(x + w, y + h, r, g, b, a, attrX, attrY);
        AddVertex(x,     y + h, r, g, b, a, attrX, attrY);
    }

    private void AddVertex(float x, float y, float r, float g, float b, float a, float attrX, float attrY)
    {
        int vi = _vertexCount * PositionComponents;
        int ci = _vertexCount * ColorComponents;
        int ai = _vertexCount * AttributeComponents;

        _vertexData[vi + 0] = x;
        _vertexData[vi + 1] = y;
        _colorData[ci + 0]  = r;
        _colorData[ci + 1]  = g;
        _colorData[ci + 2]  = b;
        _colorData[ci + 3]  = a;
        _attribData[ai + 0] = attrX;
        _attribData[ai + 1] = attrY;
        _vertexCount++;
    }

    /// <summary>
    /// Ensures that every attribute array can address the requested
    /// number of vertices.
    /// </summary>
    private void EnsureVertexCapacity(int requiredVertices)
    {
        int currentVertices = _vertexData.Length / PositionComponents;
        if (requiredVertices <= currentVertices) { return; }

        int newVertices = currentVertices;
        while (newVertices < requiredVertices)
        {
            newVertices = checked(newVertices * 2);
        }

        // All three arrays grow to the same vertex count, and Array.Resize keeps the existing
        // data.
        Array.Resize(ref _vertexData, checked(newVertices * PositionComponents));
        Array.Resize(ref _colorData, checked(newVertices * ColorComponents));
        Array.Resize(ref _attribData, checked(newVertices * AttributeComponents));
    }

    private void Flush()
    {
        if (_vertexCount == 0) { return; }

        GL.BindVertexArray(_vao);

        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // Each upload covers only the used prefix and respecifies the buffer's storage, so the GPU
        // buffer size follows the batch.
        GL.BufferData(BufferTarget.ArrayBuffer, _vertexCount * PositionComponents * sizeof(float), _vertexData, BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _colorVbo);
        GL.BufferData(BufferTarget.ArrayBuffer, _vertexCount * ColorComponents * sizeof(float), _colorData, BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _attribVbo);
        GL.BufferData(BufferTarget.ArrayBuffer, _vertexCount * AttributeComponents * sizeof(float), _attribData, BufferUsageHint.DynamicDraw);

        GL.DrawArrays(PrimitiveType.Triangles, 0, _vertexCount);

        GL.BindVertexArray(0);
        // Resetting lets the next batch start again at vertex 0.
        _vertexCount = 0;
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        // After a failed or skipped Initialize, all handles are zero and nothing is deleted.
        DeleteGlResources();
        GC.SuppressFinalize(this);
    }

    private void DeleteGlResources()
    {
        if (_vbo != 0) { GL.DeleteBuffer(_vbo); }
        if (_colorVbo != 0) { GL.DeleteBuffer(_colorVbo); }
        if (_attribVbo != 0) { GL.DeleteBuffer(_attribVbo); }
        if (_vao != 0) { GL.DeleteVertexArray(_vao); }
        if (_shaderProgram != 0) { GL.DeleteProgram(_shaderProgram); }
        _vbo = 0;
        _colorVbo = 0;
        _attribVbo = 0;
        _vao = 0;
        _shaderProgram = 0;
        _vertexCount = 0;
        // Dropping _initialized makes Render refuse to draw with deleted objects.
        _initialized = false;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
