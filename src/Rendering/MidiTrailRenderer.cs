using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>
/// The experimental 3D view: notes are shaded boxes in one lane per displayed key, moving along
/// the time axis to a play line with a keyboard under it. World units: the keyboard spans x -0.5
/// to 0.5, y is up with notes resting on y = 0, and z is time, 0 at the play line and FieldDepth
/// at the end of the note-fall window.
/// </summary>
public sealed class MidiTrailRenderer : IDisposable
{
    private const float FieldDepth = 14f;
    /// <summary>Note boxes are this many lane widths high and inset by this fraction of a lane on each side.</summary>
    private const float NoteHeightLanes = 1f;
    private const float LaneInset = 0.08f;
    /// <summary>A cached note window reaches this far past the fall and is rebuilt once playback moves this far.</summary>
    private const long CacheAdvanceUs = 250_000;
    /// <summary>x, y, time (or z), end time, r, g, b, a, channel.</summary>
    private const int VertexFloats = 9;
    private const int VertexBytes = VertexFloats * sizeof(float);
    // Face shading of a box: the top takes the full colour, the face towards the play line and the
    // sides are darker.
    private const float TopShade = 1f, FrontShade = 0.7f, SideShade = 0.5f;

    // The camera: the eye sits EyeHeight above and EyeDistance in front of the keyboard's near
    // edge, looking at the floor at CameraTargetDepth. CreateMvp then fits the lens to the framing.
    private const float EyeHeight = 5f, EyeDistance = 8f, CameraTargetDepth = 6f;
    private const float ReferenceAspect = 16f / 9f;
    private const float FramedHalfWidth = 0.9f, FramedBottom = -0.84f, FramedActiveTop = 1.015f;
    private const float NearPlane = 1f, FarPlane = 100f;

    private readonly MidiEngine _engine;
    private readonly MidiXPalette _palette;
    private readonly int _visibleNoteThreshold;
    private readonly long _noteFallUs;
    private readonly bool _followMidiTempo;
    private readonly bool _visualizePitchBends;
    private readonly bool _showKeyboard;
    private readonly int _keyCount;
    private readonly bool _duplicateSourceLayout;
    private readonly int _sourceNoteCount;
    private readonly int _sourceBlockSize;
    private readonly int _duplicateCount;
    private readonly float _laneWidth;
    private readonly float _cutoff;
    private readonly float _activeDepth;
    private readonly float[] _pitchBends = new float[16];
    private readonly bool[] _keyPressed;
    private readonly Color4[] _keyLeft;
    private readonly Color4[] _keyRight;
    private readonly List<NoteSpan> _spans = new(4096);
    private readonly MidiXWatermark _watermark = new();
    private float[] _noteVertices = new float[VertexFloats * 6 * 1024];
    private float[] _sceneVertices = new float[VertexFloats * 6 * 1024];
    private MidiTrailDebugOverlay? _debugOverlay;
    private bool _debugVisible;
    private bool _vsyncEnabled = true;
    private int _program, _mvpUniform, _clockUniform, _depthUniform, _laneUniform, _fieldUniform, _timedUniform, _bendUniform;
    private int _noteVao, _noteBuffer, _sceneVao, _sceneBuffer;
    private int _noteVertexCount, _noteBoxCount, _sceneVertexCount, _floorVertexCount;
    private int _noteBufferBytes, _sceneBufferBytes;
    private int _width, _height;
    private bool _initialized, _cacheValid;
    private int _cachedRevision;
    private long _cachedAtUs, _cachedFallUs;
    private MidiColourLookup? _cachedColours;

    public MidiTrailRenderer(MidiEngine engine, MidiXVisualizerSettings settings)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        ArgumentNullException.ThrowIfNull(settings);
        _palette = MidiXPalette.Load(string.IsNullOrWhiteSpace(settings.PaletteName) ? "Gold" : settings.PaletteName.Trim());
        _visibleNoteThreshold = Math.Max(0, settings.VisibleNoteThreshold);
        _noteFallUs = Math.Clamp(settings.NoteFallUs, 50_000, 30_000_000);
        _followMidiTempo = settings.FollowMidiTempo;
        _visualizePitchBends = settings.VisualizePitchBends;
        _showKeyboard = settings.ShowKeyboard;
        _keyCount = settings.GetDisplayKeyCount();
        _duplicateSourceLayout = settings.DuplicateSourceLayout;
        _sourceNoteCount = MidiXVisualizerSettings.GetSourceNoteCount(engine.Info.MaxNote);
        _duplicateCount = MidiXVisualizerSettings.GetDuplicateCount(_keyCount, _sourceNoteCount, _duplicateSourceLayout);
        _sourceBlockSize = MidiXVisualizerSettings.GetSourceBlockSize(_keyCount, _sourceNoteCount);
        _laneWidth = 1f / _keyCount;
        // The keyboard's top lies 0.54 lanes below the notes and the keyboard reaches 10.3 lanes
        // in front of the play line. These two values also frame the camera.
        _cutoff = -0.3f / _keyCount * 2f * 0.9f;
        _activeDepth = -5.1f / _keyCount * 2f * 1.01f;
        _keyPressed = new bool[_keyCount];
        _keyLeft = new Color4[_keyCount];
        _keyRight = new Color4[_keyCount];
    }

    /// <summary>Reuse the note geometry between frames (live preview); off, every frame rebuilds it (export).</summary>
    public bool CachePreviewNotes { get; set; }

    /// <summary>The keyboard fills the width at every aspect (live preview); off, the 16:9 framing keeps its height.</summary>
    public bool FillPreviewWidth { get; set; }

    public bool VSyncEnabled { set => _vsyncEnabled = value; }

    public bool VisualizePitchBends => _visualizePitchBends;

    public void Initialize()
    {
        if (_initialized) return;
        try
        {
            CreateProgram();
            CreateVertexBuffer(out _noteVao, out _noteBuffer);
            CreateVertexBuffer(out _sceneVao, out _sceneBuffer);
            _watermark.Initialize();
            _initialized = true;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void Resize(int width, int height)
    {
        _width = Math.Max(0, width);
        _height = Math.Max(0, height);
    }

    /// <summary>F5: shows or hides the stats panel. Only flips a flag, so it may be called without a GL context.</summary>
    public void ToggleDebugMenu()
    {
        _debugVisible = !_debugVisible;
        _debugOverlay?.Invalidate();
    }

    public void RenderAt(long positionUs)
    {
        if (!_initialized || _width == 0 || _height == 0) return;
        GL.Viewport(0, 0, _width, _height);
        GL.Disable(EnableCap.CullFace);
        GL.Disable(EnableCap.ScissorTest);
        GL.ColorMask(true, true, true, true);
        GL.DepthMask(true);
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        // Faces are also drawn far to near, so the picture holds where the target has no depth
        // buffer.
        GL.Enable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

        long fallUs = MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(_noteFallUs, _engine.GetScoreTempoBpmAt(positionUs), _followMidiTempo);
        int revision = _engine.RenderNoteRevision;
        MidiColourLookup colours = _engine.Colours.CaptureLookup();
        if (!CachePreviewNotes || !_cacheValid || revision != _cachedRevision || fallUs != _cachedFallUs
            || !ReferenceEquals(colours, _cachedColours) || positionUs < _cachedAtUs
            || positionUs - _cachedAtUs >= CacheAdvanceUs)
        {
            BuildNotes(positionUs, fallUs, colours);
            _cachedRevision = revision;
        }

        int visibleNotes = ResolveKeys(positionUs, fallUs);
        BuildScene();

        Matrix4 mvp = CreateMvp(_width, _height, _cutoff, _activeDepth, FillPreviewWidth);
        GL.UseProgram(_program);
        GL.UniformMatrix4(_mvpUniform, false, ref mvp);
        GL.Uniform1(_laneUniform, _laneWidth);
        GL.Uniform1(_fieldUniform, FieldDepth);
        if (_visualizePitchBends)
            for (int channel = 0; channel < _pitchBends.Length; channel++)
                _pitchBends[channel] = (float)_engine.GetPitchBendSemitonesAt(channel, positionUs);
        GL.Uniform4(_bendUniform, _pitchBends.Length / 4, _pitchBends);

        // The floor lies behind everything and writes no depth, so its lines need no lift above it.
        // The notes come next and the keyboard and play line, nearest to the eye, last.
        GL.Uniform1(_timedUniform, 0);
        GL.BindVertexArray(_sceneVao);
        GL.DepthMask(false);
        GL.DrawArrays(PrimitiveType.Triangles, 0, _floorVertexCount);
        GL.DepthMask(true);
        GL.Uniform1(_timedUniform, 1);
        GL.Uniform1(_clockUniform, (float)((positionUs - _cachedAtUs) / 1_000_000.0));
        GL.Uniform1(_depthUniform, (float)(FieldDepth * 1_000_000.0 / fallUs));
        GL.BindVertexArray(_noteVao);
        if (_noteVertexCount > 0) GL.DrawArrays(PrimitiveType.Triangles, 0, _noteVertexCount);
        GL.Uniform1(_timedUniform, 0);
        GL.BindVertexArray(_sceneVao);
        GL.DrawArrays(PrimitiveType.Triangles, _floorVertexCount, _sceneVertexCount - _floorVertexCount);

        GL.BindVertexArray(0);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        GL.UseProgram(0);
        GL.Disable(EnableCap.DepthTest);
        _watermark.Render(_width, _height);

        if (_debugVisible)
        {
            _debugOverlay ??= new MidiTrailDebugOverlay(_engine);
            _debugOverlay.Initialize();
            _debugOverlay.Resize(_width, _height);
            int vertexCount = _noteVertexCount + _sceneVertexCount;
            _debugOverlay.Render(positionUs, _noteBoxCount, visibleNotes, vertexCount / 3, vertexCount,
                _noteBufferBytes + _sceneBufferBytes, _vsyncEnabled);
        }
    }

    /// <summary>
    /// The live preview's camera. The keyboard's near corners (±0.5, cutoff, activeDepth) land at
    /// NDC x ±0.9, y -0.84, and the floor's far centre (0, 0, 14) at y 1.015 in 16:9. At other
    /// aspects the picture keeps its width and everything above y -0.84 scales with the aspect.
    /// </summary>
    public static Matrix4 CreateLivePreviewMvp(int width, int height, float cutoff, float activeDepth) =>
        CreateMvp(width, height, cutoff, activeDepth, fillWidth: true);

    private static Matrix4 CreateMvp(int width, int height, float cutoff, float activeDepth, bool fillWidth)
    {
        var eye = new Vector3(0f, EyeHeight, activeDepth - EyeDistance);
        Matrix4 view = Matrix4.LookAt(eye, new Vector3(0f, 0f, CameraTargetDepth), new Vector3(0f, 1f, 0f));
        Vector4 corner = Vector4.TransformRow(new Vector4(0.5f, cutoff, activeDepth, 1f), view);
        Vector4 top = Vector4.TransformRow(new Vector4(0f, 0f, FieldDepth, 1f), view);
        // The eye looks along -z in view space, so depth is -z. World +x is the camera's left
        // (the view looks towards +z), so a negative x scale puts low keys on the left.
        float xScale = FramedHalfWidth * -corner.Z / corner.X;
        float cornerSlope = corner.Y / -corner.Z, topSlope = top.Y / -top.Z;
        float yScale = (FramedActiveTop - FramedBottom) / (topSlope - cornerSlope);
        float yShift = FramedBottom - yScale * cornerSlope;
        float aspect = width > 0 && height > 0 ? (float)width / height : ReferenceAspect;
        float lift = 1f;
        if (fillWidth)
            lift = aspect / ReferenceAspect;
        else
            xScale *= ReferenceAspect / aspect;
        // NDC y' = lift * y - (lift - 1) * -0.84 keeps y -0.84 in place and scales the height above
        // it. In clip space that is clip.y' = lift * yScale * y + wShift * w, with w = -z.
        float wShift = lift * yShift - FramedBottom * (lift - 1f);
        float depthScale = -(FarPlane + NearPlane) / (FarPlane - NearPlane);
        float depthOffset = -2f * FarPlane * NearPlane / (FarPlane - NearPlane);
        var projection = new Matrix4(
            new Vector4(xScale, 0f, 0f, 0f),
            new Vector4(0f, lift * yScale, 0f, 0f),
            new Vector4(0f, -wShift, depthScale, -1f),
            new Vector4(0f, 0f, depthOffset, 0f));
        return view * projection;
    }

    public void Dispose()
    {
        _debugOverlay?.Dispose();
        _debugOverlay = null;
        _watermark.Dispose();
        if (_noteVao != 0) { GL.DeleteVertexArray(_noteVao); _noteVao = 0; }
        if (_sceneVao != 0) { GL.DeleteVertexArray(_sceneVao); _sceneVao = 0; }
        if (_noteBuffer != 0) { GL.DeleteBuffer(_noteBuffer); _noteBuffer = 0; }
        if (_sceneBuffer != 0) { GL.DeleteBuffer(_sceneBuffer); _sceneBuffer = 0; }
        if (_program != 0) { GL.DeleteProgram(_program); _program = 0; }
        _initialized = false;
        _cacheValid = false;
    }

    /// <summary>
    /// Queries the notes from now to the end of the fall (plus CacheAdvanceUs when cached) and
    /// writes their boxes, farthest first. Times are seconds from _cachedAtUs; the shader turns
    /// them into depth and drops a box once its end has passed.
    /// </summary>
    private void BuildNotes(long nowUs, long fallUs, MidiColourLookup colours)
    {
        long reach = CachePreviewNotes ? fallUs + CacheAdvanceUs : fallUs;
        long endUs = nowUs > long.MaxValue - reach ? long.MaxValue : nowUs + reach;
        IReadOnlyList<MidiTimedEvent> notes = _engine.GetVisibleNotesForRender(nowUs, endUs, false, _visibleNoteThreshold);
        _cachedAtUs = nowUs;
        _cachedFallUs = fallUs;
        _cachedColours = colours;
        _spans.Clear();
        _noteVertexCount = 0;
        _noteBoxCount = 0;
        float height = _laneWidth * NoteHeightLanes;
        for (int index = notes.Count - 1; index >= 0; index--)
        {
            MidiTimedEvent note = notes[index];
            if (note.Note < 0 || note.Note >= _sourceBlockSize || note.Velocity <= 0) continue;
            long noteEnd = PfaRenderer.NoteEnd(note);
            if (noteEnd <= nowUs || note.TimeUs >= endUs) continue;
            (Color4 left, Color4 right) = PfaRenderer.GetNoteColors(_engine, _palette, note, colours);
            _spans.Add(new NoteSpan(note.Note, note.TimeUs, noteEnd, left, right));
            float start = (float)((note.TimeUs - nowUs) / 1_000_000.0);
            float end = (float)((Math.Min(noteEnd, endUs) - nowUs) / 1_000_000.0);
            for (int copy = 0; copy < _duplicateCount; copy++)
            {
                int lane = note.Note + copy * _sourceNoteCount;
                if (lane >= _keyCount) break;
                float x1 = LaneX(lane) + _laneWidth * LaneInset, x2 = LaneX(lane + 1) - _laneWidth * LaneInset;
                AddBox(ref _noteVertices, ref _noteVertexCount, x1, x2, 0f, height, start, end, end, left, right, note.Channel & 0x0F);
                _noteBoxCount++;
            }
        }
        // Spans were added farthest first; key lighting wants them in start order.
        _spans.Reverse();
        _noteBufferBytes = Upload(_noteBuffer, _noteVertices, _noteVertexCount);
        _cacheValid = true;
    }

    /// <summary>
    /// Lights each key held now with the colours of its latest note, and returns how many notes
    /// lie in the visible window.
    /// </summary>
    private int ResolveKeys(long nowUs, long fallUs)
    {
        Array.Clear(_keyPressed);
        long horizonUs = nowUs > long.MaxValue - fallUs ? long.MaxValue : nowUs + fallUs;
        int visible = 0;
        foreach (NoteSpan span in _spans)
        {
            if (span.EndUs <= nowUs || span.StartUs >= horizonUs) continue;
            visible++;
            if (span.StartUs > nowUs) continue;
            for (int lane = span.Note; lane < _keyCount; lane += _sourceNoteCount)
            {
                _keyPressed[lane] = true;
                _keyLeft[lane] = span.Left;
                _keyRight[lane] = span.Right;
                if (!_duplicateSourceLayout) break;
            }
        }
        return visible;
    }

    /// <summary>The floor with its octave lines, then the keyboard and the play line.</summary>
    private void BuildScene()
    {
        _sceneVertexCount = 0;
        Color4 floor = PfaRenderer.Gray(0.045f), line = PfaRenderer.Gray(0.14f);
        AddFace(ref _sceneVertices, ref _sceneVertexCount, -0.5f, 0f, 0f, 0.5f, 0f, 0f, 0.5f, 0f, FieldDepth, -0.5f, 0f, FieldDepth, 0f, floor, floor, -1);
        float lineWidth = Math.Max(_laneWidth * 0.12f, 0.0006f);
        for (int lane = 1; lane < _keyCount; lane++)
        {
            if ((_duplicateSourceLayout ? lane % _sourceNoteCount : lane) % 12 != 0) continue;
            float x = LaneX(lane);
            AddFace(ref _sceneVertices, ref _sceneVertexCount, x - lineWidth / 2, 0f, 0f, x + lineWidth / 2, 0f, 0f,
                x + lineWidth / 2, 0f, FieldDepth, x - lineWidth / 2, 0f, FieldDepth, 0f, line, line, -1);
        }
        _floorVertexCount = _sceneVertexCount;

        if (_showKeyboard)
        {
            // White lanes are long keys whose top lies at the cutoff. Black lanes are shorter and
            // stand higher, with their front face reaching down to the white keys' base.
            float baseY = _cutoff * 2.5f, blackTop = _cutoff * 0.35f, blackFront = _activeDepth * 0.4f;
            for (int lane = 0; lane < _keyCount; lane++)
            {
                int pitch = _duplicateSourceLayout ? lane % _sourceNoteCount : lane;
                bool black = PfaRenderer.IsBlackNote(pitch);
                Color4 left = black ? Color4.Black : PfaRenderer.Gray(0.86f), right = left;
                if (_keyPressed[lane])
                {
                    left = PfaRenderer.Blend(left, _keyLeft[lane]);
                    right = PfaRenderer.Blend(right, _keyRight[lane]);
                }
                else if (black)
                {
                    left = right = PfaRenderer.Gray(0.2f);
                }
                float inset = _laneWidth * (black ? LaneInset * 1.5f : LaneInset * 0.5f);
                float x1 = LaneX(lane) + inset, x2 = LaneX(lane + 1) - inset;
                float top = black ? blackTop : _cutoff;
                // A held key sinks by a quarter of its height above the base.
                if (_keyPressed[lane]) top -= (top - baseY) * 0.25f;
                AddBox(ref _sceneVertices, ref _sceneVertexCount, x1, x2, baseY, top, black ? blackFront : _activeDepth, 0f, 0f, left, right, -1);
            }
        }

        // The play line: a translucent band standing on the floor across the keyboard's width.
        Color4 gate = new(0.85f, 0.9f, 1f, 0.45f);
        float gateHeight = _laneWidth * NoteHeightLanes * 1.6f;
        AddFace(ref _sceneVertices, ref _sceneVertexCount, -0.5f, 0f, 0f, 0.5f, 0f, 0f, 0.5f, gateHeight, 0f, -0.5f, gateHeight, 0f, 0f, gate, gate, -1);
        _sceneBufferBytes = Upload(_sceneBuffer, _sceneVertices, _sceneVertexCount);
    }

    private float LaneX(int lane) => -0.5f + lane * _laneWidth;

    /// <summary>
    /// Writes the faces of a box the eye can see: the top, the face towards the play line and the
    /// side facing the centre. The hidden bottom, back and outer side are left out, so the three
    /// faces never overlap on screen and need no depth sorting among themselves. Left colours go
    /// on the x2 edge and right colours on the x1 edge, as in PfaRenderer.AddQuad.
    /// </summary>
    private static void AddBox(ref float[] buffer, ref int count, float x1, float x2, float y1, float y2,
        float z1, float z2, float end, Color4 left, Color4 right, int channel)
    {
        Color4 topLeft = PfaRenderer.Shade(left, TopShade), topRight = PfaRenderer.Shade(right, TopShade);
        AddFace(ref buffer, ref count, x1, y2, z1, x2, y2, z1, x2, y2, z2, x1, y2, z2, end, topRight, topLeft, channel);
        Color4 frontLeft = PfaRenderer.Shade(left, FrontShade), frontRight = PfaRenderer.Shade(right, FrontShade);
        AddFace(ref buffer, ref count, x1, y1, z1, x2, y1, z1, x2, y2, z1, x1, y2, z1, end, frontRight, frontLeft, channel);
        if (x1 > 0f)
        {
            Color4 side = PfaRenderer.Shade(right, SideShade);
            AddFace(ref buffer, ref count, x1, y1, z1, x1, y2, z1, x1, y2, z2, x1, y1, z2, end, side, side, channel);
        }
        else if (x2 < 0f)
        {
            Color4 side = PfaRenderer.Shade(left, SideShade);
            AddFace(ref buffer, ref count, x2, y1, z1, x2, y2, z1, x2, y2, z2, x2, y1, z2, end, side, side, channel);
        }
    }

    /// <summary>
    /// Two triangles over the corners a, b, c, d. Corners a and d take colour first, b and c take
    /// colour second. For timed geometry z is a time in seconds and end the note's end time.
    /// </summary>
    private static void AddFace(ref float[] buffer, ref int count,
        float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz, float dx, float dy, float dz,
        float end, Color4 first, Color4 second, int channel)
    {
        int required = checked((count + 6) * VertexFloats);
        if (buffer.Length < required) Array.Resize(ref buffer, Math.Max(required, buffer.Length * 2));
        Vertex(buffer, count++, ax, ay, az, end, first, channel);
        Vertex(buffer, count++, bx, by, bz, end, second, channel);
        Vertex(buffer, count++, cx, cy, cz, end, second, channel);
        Vertex(buffer, count++, ax, ay, az, end, first, channel);
        Vertex(buffer, count++, cx, cy, cz, end, second, channel);
        Vertex(buffer, count++, dx, dy, dz, end, first, channel);
    }

    private static void Vertex(float[] buffer, int index, float x, float y, float z, float end, Color4 color, int channel)
    {
        int offset = index * VertexFloats;
        buffer[offset] = x;
        buffer[offset + 1] = y;
        buffer[offset + 2] = z;
        buffer[offset + 3] = end;
        buffer[offset + 4] = color.R;
        buffer[offset + 5] = color.G;
        buffer[offset + 6] = color.B;
        buffer[offset + 7] = color.A;
        buffer[offset + 8] = channel;
    }

    private static int Upload(int buffer, float[] data, int vertexCount)
    {
        int bytes = vertexCount * VertexBytes;
        GL.BindBuffer(BufferTarget.ArrayBuffer, buffer);
        GL.BufferData(BufferTarget.ArrayBuffer, bytes, data, BufferUsageHint.StreamDraw);
        return bytes;
    }

    private static void CreateVertexBuffer(out int vao, out int buffer)
    {
        GL.GenVertexArrays(1, out vao);
        GL.BindVertexArray(vao);
        GL.GenBuffers(1, out buffer);
        GL.BindBuffer(BufferTarget.ArrayBuffer, buffer);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 4, VertexAttribPointerType.Float, false, VertexBytes, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, VertexBytes, 4 * sizeof(float));
        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 1, VertexAttribPointerType.Float, false, VertexBytes, 8 * sizeof(float));
        GL.BindVertexArray(0);
        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
    }

    /// <summary>
    /// Timed vertices carry seconds from the cache base in z; the shader turns them into depth,
    /// clamps a started note's front to the play line and a later note's back to the end of the
    /// floor, drops the whole box once its end has passed and shifts it by its channel's pitch
    /// bend.
    /// </summary>
    private void CreateProgram()
    {
        int vertex = 0, fragment = 0;
        try
        {
            vertex = PfaRenderer.CompileShader(ShaderType.VertexShader, """
                #version 330 core
                layout(location = 0) in vec4 position;
                layout(location = 1) in vec4 color;
                layout(location = 2) in float channel;
                uniform mat4 uMvp;
                uniform float uClock, uDepthPerSecond, uFieldDepth, uLaneWidth;
                uniform int uTimed;
                uniform vec4 uPitchBends[4];
                out vec4 vColor;
                void main()
                {
                    vec3 p = position.xyz;
                    vColor = color;
                    if (uTimed == 1)
                    {
                        if (position.w <= uClock)
                        {
                            gl_Position = vec4(2.0, 2.0, 2.0, 1.0);
                            return;
                        }
                        p.z = clamp((p.z - uClock) * uDepthPerSecond, 0.0, uFieldDepth);
                        int c = int(channel + 0.5);
                        p.x += uPitchBends[c / 4][c % 4] * uLaneWidth;
                    }
                    gl_Position = uMvp * vec4(p, 1.0);
                }
                """);
            fragment = PfaRenderer.CompileShader(ShaderType.FragmentShader, """
                #version 330 core
                in vec4 vColor;
                out vec4 fragColor;
                void main()
                {
                    fragColor = vColor;
                }
                """);
            _program = GL.CreateProgram();
            GL.AttachShader(_program, vertex);
            GL.AttachShader(_program, fragment);
            GL.LinkProgram(_program);
            GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out int linked);
            if (linked == 0) throw new InvalidOperationException("MidiTrail shader link failed: " + GL.GetProgramInfoLog(_program));
            _mvpUniform = GL.GetUniformLocation(_program, "uMvp");
            _clockUniform = GL.GetUniformLocation(_program, "uClock");
            _depthUniform = GL.GetUniformLocation(_program, "uDepthPerSecond");
            _laneUniform = GL.GetUniformLocation(_program, "uLaneWidth");
            _fieldUniform = GL.GetUniformLocation(_program, "uFieldDepth");
            _timedUniform = GL.GetUniformLocation(_program, "uTimed");
            _bendUniform = GL.GetUniformLocation(_program, "uPitchBends[0]");
        }
        finally
        {
            if (vertex != 0) GL.DeleteShader(vertex);
            if (fragment != 0) GL.DeleteShader(fragment);
        }
    }

    private readonly record struct NoteSpan(int Note, long StartUs, long EndUs, Color4 Left, Color4 Right);
}
