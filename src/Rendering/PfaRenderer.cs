/*
 * Draws a falling-notes piano roll with OpenGL: each frame asks the engine for notes between the
 * playback position and that position plus the effective fall time. It projects them into a 0..1
 * screen space above a keyboard band, and batches lane lines, notes and keys as coloured quads.
 * Note geometry is staged into a linked list and reused across frames while its inputs stay
 * unchanged, so only a vertical offset advances with time. Quads collect in CPU arrays and are
 * uploaded and drawn by FlushQuadBuffer when the batch fills and once at the end of each frame.
 * Initialize must run on a current GL context before RenderAt draws anything.
 */
using System.Runtime.CompilerServices;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Rendering;

public sealed class PfaRenderer : IDisposable
{
    // The PFA falling field starts at note 0 (C-1). The bottom band is the piano.
    private const int FirstNote = 0;
    /// <summary>
    /// Height of the keyboard band at the bottom, in the same 0..1 units as quad coordinates; notes
    /// fall through the remaining 0.854 of the screen, which is why 0.854 appears in every
    /// time-to-height projection.
    /// </summary>
    private const double PianoHeight = 0.146;

    // Default visible note duration
    private const long DefaultNoteScreenTimeUs = 2_600_000;
    private const double DefaultBorderWidth = 0.8;
    /// <summary>
    /// Quads per GPU batch; each quad uses 8 position floats, 16 colour floats, 8 attribute floats
    /// and 6 indices, which sizes the four arrays below.
    /// </summary>
    private const int QuadBufferLength = 131072;

    private readonly MidiEngine _engine;
    /// <summary>
    /// Passed to the engine's visible-note query each frame; negative settings become 0.
    /// </summary>
    private readonly int _visibleNoteThreshold;
    private MidiXPalette _palette;
    private string _paletteName = "Random";
    private long _noteSpeedUs = DefaultNoteScreenTimeUs;
    private double _noteBorderWidth = DefaultBorderWidth;
    /// <summary>
    /// Pitch bend in semitones for each of the 16 MIDI channels, refreshed each frame only while
    /// VisualizePitchBends is on.
    /// </summary>
    private readonly double[] _pitchBends = new double[16];
    /// <summary>
    /// CPU-side batch arrays, written by AddVertex and uploaded by FlushQuadBuffer.
    /// </summary>
    private readonly float[] _quadVertices = new float[QuadBufferLength * 8];
    private readonly float[] _quadColors = new float[QuadBufferLength * 16];
    private readonly float[] _quadAttributes = new float[QuadBufferLength * 8];
    /// <summary>
    /// Fixed index pattern shared by every batch, built once in Initialize and uploaded as a static
    /// element buffer.
    /// </summary>
    private readonly uint[] _quadIndices = new uint[QuadBufferLength * 6];
    private readonly int _displayKeyCount;
    private readonly bool _duplicateSourceLayout;
    /// <summary>
    /// _sourceNoteCount is the spacing, in display keys, between duplicate blocks; _sourceBlockSize
    /// is the number of source keys laid out and staged per block; both come from
    /// MidiXVisualizerSettings.
    /// </summary>
    private readonly int _sourceNoteCount;
    private readonly int _sourceBlockSize;
    private readonly int _duplicateCount;
    private readonly bool[] _blackKeys;
    /// <summary>
    /// White and black keys are numbered separately in pitch order; the extra slot holds the
    /// white-key count that BuildKeyLayout uses as a right-edge sentinel.
    /// </summary>
    private readonly int[] _keyNumbers;
    private readonly double[] _keyX;
    private readonly double[] _keyWidth;
    /// <summary>
    /// Horizontal centre of each key for MidiPitchLayout.BendOffset; in duplicate layout only the
    /// first block is needed because bends are applied per source note.
    /// </summary>
    private readonly double[] _pitchCenters;
    /// <summary>
    /// Keyboard press state and accumulated note colours per display key, filled during staging.
    /// </summary>
    private readonly bool[] _keyPressed;
    private readonly Color4[] _keyColorsLeft;
    private readonly Color4[] _keyColorsRight;
    /// <summary>
    /// Index in _stagedNotes of the latest staged note for each source key, or -1; StageSourceNote
    /// uses it to find an identical predecessor to replace.
    /// </summary>
    private readonly int[] _lastStagedNoteForSource;
    private readonly List<StagedNote> _stagedNotes = new(4096);
    private MidiColourLookup _stagedColours;
    private MidiXPalette _stagedPalette;
    /// <summary>
    /// Head and tail indices of the linked list threaded through _stagedNotes, -1 when empty; list
    /// order is draw order.
    /// </summary>
    private int _firstStagedNote = -1;
    private int _lastStagedNote = -1;
    /// <summary>
    /// Snapshot of the inputs the staged geometry was built from; RenderAt restages when any of
    /// them differs from the current frame.
    /// </summary>
    private long _stagedAtUs;
    private long _stagedFallUs;
    private int _stagedQueryRevision = -1;
    /// <summary>
    /// Start of the earliest upcoming note inside the window while the keyboard is shown, else
    /// long.MaxValue; reaching it forces a restage so the keyboard shows the new press.
    /// </summary>
    private long _nextKeyChangeUs;
    private bool _stagedShowKeyboard;
    private bool _stagedVisualizePitchBends;
    /// <summary>
    /// Vertical shift added to staged Y values; zero right after staging and negative as playback
    /// moves past _stagedAtUs.
    /// </summary>
    private double _stagedTimeOffsetY;
    /// <summary>
    /// Quads written to the CPU arrays since the last flush.
    /// </summary>
    private int _quadCount;
    private int _shaderProgram;
    private int _vao;
    private int _vertexBuffer;
    private int _colorBuffer;
    private int _attributeBuffer;
    private int _indexBuffer;
    private readonly MidiXWatermark _watermark = new();
    private int _width;
    private int _height;
    private bool _initialized;
    /// <summary>
    /// Inset between a note's dark outline and its bright fill, in normalized units; X and Y differ
    /// so the inset covers the same number of pixels on both axes.
    /// </summary>
    private double _paddingX;
    private double _paddingY;

    /// <summary>
    /// Note rectangles counted during the last staging, duplicate copies included; reused frames
    /// keep the previous value.
    /// </summary>
    public long LastNoteCount { get; private set; }
    public long LastEffectiveNoteFallUs { get; private set; } = DefaultNoteScreenTimeUs;
    public bool BlackNotesAbove { get; set; } = true;
    public bool ShowKeyboard { get; set; } = true;
    public bool VisualizePitchBends { get; set; }
    public bool FollowMidiTempo { get; set; } = true;

    public string PaletteName
    {
        get => _paletteName;
        set
        {
            // Blank names fall back to Gold. Reuse compares the palette by reference, so a palette
            // object from Load that differs from the staged one makes the next frame restage.
            _paletteName = string.IsNullOrWhiteSpace(value) ? "Gold" : value.Trim();
            _palette = MidiXPalette.Load(_paletteName);
        }
    }

    public long NoteSpeedUs
    {
        get => _noteSpeedUs;
        // Clamped to between 0.05 s and 30 s.
        set => _noteSpeedUs = Math.Clamp(value, 50_000, 30_000_000);
    }

    public double NoteBorderWidth
    {
        get => _noteBorderWidth;
        // Clamped to 0.2..2.0; RenderAt turns it into the note inset at 0.0011 per unit.
        set => _noteBorderWidth = Math.Clamp(value, 0.2, 2.0);
    }

    /// <summary>
    /// Key counts, duplicate layout and the threshold are read once and size the per-key arrays for
    /// the renderer's life; the other settings go through the public setters and can change later.
    /// A null engine throws ArgumentNullException; null settings use defaults.
    /// </summary>
    public PfaRenderer(MidiEngine engine, MidiXVisualizerSettings? settings = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        settings ??= new MidiXVisualizerSettings();
        _visibleNoteThreshold = Math.Max(0, settings.VisibleNoteThreshold);
        _displayKeyCount = settings.GetDisplayKeyCount();
        _duplicateSourceLayout = settings.DuplicateSourceLayout;
        _sourceNoteCount = MidiXVisualizerSettings.GetSourceNoteCount(_engine.Info.MaxNote);
        _duplicateCount = MidiXVisualizerSettings.GetDuplicateCount(_displayKeyCount, _sourceNoteCount, _duplicateSourceLayout);
        _sourceBlockSize = MidiXVisualizerSettings.GetSourceBlockSize(_displayKeyCount, _sourceNoteCount);
        _lastStagedNoteForSource = new int[_sourceBlockSize];
        _blackKeys = new bool[_displayKeyCount];
        _keyNumbers = new int[_displayKeyCount + 1];
        _keyX = new double[_displayKeyCount];
        _keyWidth = new double[_displayKeyCount];
        _pitchCenters = new double[_duplicateSourceLayout ? _sourceBlockSize : _displayKeyCount];
        _keyPressed = new bool[_displayKeyCount];
        _keyColorsLeft = new Color4[_displayKeyCount];
        _keyColorsRight = new Color4[_displayKeyCount];
        _paletteName = string.IsNullOrWhiteSpace(settings.PaletteName) ? "Gold" : settings.PaletteName.Trim();
        _palette = MidiXPalette.Load(_paletteName);
        // Assigned through the setters so the same clamps apply as for later changes.
        NoteSpeedUs = settings.NoteFallUs;
        FollowMidiTempo = settings.FollowMidiTempo;
        NoteBorderWidth = settings.NoteBorderWidth;
        BlackNotesAbove = settings.BlackNotesAbove;
        ShowKeyboard = settings.ShowKeyboard;
        VisualizePitchBends = settings.VisualizePitchBends;
        // Layout must run first, because the centres below read _keyX and _keyWidth.
        BuildKeyLayout();
        for (var note = 0; note < _pitchCenters.Length; note++)
            _pitchCenters[note] = _keyX[note] + (_keyWidth[note] * 0.5);
    }

    /// <summary>
    /// Creates the shader, vertex array and buffers once; repeated calls return immediately.
    /// </summary>
    public void Initialize()
    {
        if (_initialized) return;
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        InitializeShader();

        // Four vertices and six indices per quad.
        for (uint quad = 0; quad < QuadBufferLength; quad++)
        {
            var index = (int)quad * 6;
            var vertex = quad * 4;
            // Triangles (0,1,3) and (1,2,3) of each quad; with AddQuad's corner order (x2,y1),
            // (x2,y2), (x1,y2), (x1,y1) they split the rectangle along a diagonal. Quad 2 uses
            // vertices 8..11 at indices 12..17.
            _quadIndices[index] = vertex;
            _quadIndices[index + 1] = vertex + 1;
            _quadIndices[index + 2] = vertex + 3;
            _quadIndices[index + 3] = vertex + 1;
            _quadIndices[index + 4] = vertex + 2;
            _quadIndices[index + 5] = vertex + 3;
        }

        GL.GenVertexArrays(1, out _vao);
        GL.BindVertexArray(_vao);
        GL.GenBuffers(1, out _vertexBuffer);
        GL.GenBuffers(1, out _colorBuffer);
        GL.GenBuffers(1, out _attributeBuffer);
        GL.GenBuffers(1, out _indexBuffer);
        _watermark.Initialize();

        GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
        // Storage is reserved at full batch size; FlushQuadBuffer re-specifies each buffer at the
        // size of the chunk it uploads.
        GL.BufferData(BufferTarget.ArrayBuffer, QuadBufferLength * 8 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _colorBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, QuadBufferLength * 16 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _attributeBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, QuadBufferLength * 8 * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, _indexBuffer);
        GL.BufferData(BufferTarget.ElementArrayBuffer, _quadIndices.Length * sizeof(uint), _quadIndices, BufferUsageHint.StaticDraw);
        _initialized = true;
    }

    /// <summary>
    /// Negative sizes clamp to 0, which makes RenderAt skip drawing; the viewport is set here only
    /// once GL is ready, and RenderAt sets it again each frame anyway.
    /// </summary>
    public void Resize(int width, int height)
    {
        _width = Math.Max(width, 0);
        _height = Math.Max(height, 0);
        if (_initialized && _width > 0 && _height > 0)
            GL.Viewport(0, 0, _width, _height);
    }

    /// <summary>
    /// Draws at the engine's current playback position.
    /// </summary>
    public void Render() => RenderAt(_engine.PositionUs);

    /// <summary>
    /// Draws one frame at positionUs in a fixed order: lanes, notes, keyboard, then the watermark.
    /// Later layers cover earlier ones, so the keyboard hides note parts below the piano line.
    /// </summary>
    public void RenderAt(long positionUs)
    {
        // Skipping before Initialize or at zero size also keeps the padding calculation below from
        // dividing by a zero height.
        if (!_initialized || _width == 0 || _height == 0) return;
        // GL state is reset every frame, so the frame does not depend on state left by earlier
        // drawing.
        GL.Viewport(0, 0, _width, _height);
        GL.BindVertexArray(_vao);
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        GL.Disable(EnableCap.ScissorTest);
        GL.ColorMask(true, true, true, true);
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit);
        GL.UseProgram(_shaderProgram);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        if (VisualizePitchBends)
        {
            for (var channel = 0; channel < _pitchBends.Length; channel++)
                _pitchBends[channel] = _engine.GetPitchBendSemitonesAt(channel, positionUs);
        }

        var effectiveNoteFallUs = ResolveEffectiveNoteFallUs(positionUs);
        LastEffectiveNoteFallUs = effectiveNoteFallUs;
        // Saturating add: a position within the fall time of long.MaxValue yields long.MaxValue
        // instead of wrapping negative.
        var renderCutoffUs = positionUs > long.MaxValue - effectiveNoteFallUs ? long.MaxValue : positionUs + effectiveNoteFallUs;
        var visibleNotes = _engine.GetVisibleNotesForRender(positionUs, renderCutoffUs, false, _visibleNoteThreshold);
        // Captured every frame so that reuse can compare the lookup by reference.
        var colours = _engine.Colours.CaptureLookup();
        var queryRevision = _engine.RenderQueryRevision;
        // Staged geometry stays valid only while the note set, fall time, colours, palette and
        // flags match and no upcoming note has started. A saturated cutoff always restages, and so
        // does seeking backwards, since positionUs must not be before _stagedAtUs.
        var canReuseStaging =
            _stagedQueryRevision == queryRevision &&
            _stagedFallUs == effectiveNoteFallUs &&
            positionUs >= _stagedAtUs &&
            positionUs < _nextKeyChangeUs &&
            renderCutoffUs != long.MaxValue &&
            _stagedShowKeyboard == ShowKeyboard &&
            _stagedVisualizePitchBends == VisualizePitchBends &&
            ReferenceEquals(_stagedColours, colours) &&
            ReferenceEquals(_stagedPalette, _palette);
        _paddingX = 0.0011 * _noteBorderWidth;
        // Example: 1920x1080 with border width 0.8 gives padX 0.00088 and padY about 0.00156, each
        // about 1.69 pixels.
        _paddingY = _paddingX * _width / _height;
        // The quad count is always reset; staged notes and key state are cleared only when
        // restaging.
        ResetFrameState(!canReuseStaging);

        RenderLanes();

        if (canReuseStaging)
        {
            // Moves staged notes down by the elapsed time: with a 2.6 s fall, 100 ms after staging
            // the offset is -100000 * 0.854 / 2600000, about -0.0328.
            _stagedTimeOffsetY = ((double)_stagedAtUs - positionUs) * (0.854 / effectiveNoteFallUs);
        }
        else
        {
            _stagedTimeOffsetY = 0;
            StageNotes(visibleNotes, positionUs, renderCutoffUs, effectiveNoteFallUs, colours);
            // Records every input that canReuseStaging compares on later frames.
            _stagedQueryRevision = queryRevision;
            _stagedAtUs = positionUs;
            _stagedFallUs = effectiveNoteFallUs;
            _stagedShowKeyboard = ShowKeyboard;
            _stagedVisualizePitchBends = VisualizePitchBends;
            _stagedColours = colours;
            _stagedPalette = _palette;
        }

        if (BlackNotesAbove)
        {
            // Notes on white keys are drawn first, then black-key notes over them; with the flag
            // off, notes draw in staging order whatever the key colour.
            EmitNotes(true);
            EmitNotes(false);
        }
        else
        {
            EmitNotes(null);
        }

        if (ShowKeyboard)
            RenderKeyboard();

        // Draws what remains of the batch; full batches were already drawn from AddQuad.
        FlushQuadBuffer(false);

        _watermark.Render(_width, _height);

        // FlushQuadBuffer leaves attributes 0..2 enabled; they and the program are unbound at the
        // end of the frame.
        GL.DisableVertexAttribArray(0);
        GL.DisableVertexAttribArray(1);
        GL.DisableVertexAttribArray(2);
        GL.UseProgram(0);
    }

    /// <summary>
    /// Combines the configured fall time with the score tempo at positionUs, as
    /// MidiXVisualizerSettings decides for the FollowMidiTempo setting.
    /// </summary>
    private long ResolveEffectiveNoteFallUs(long positionUs)
    {
        return MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(
            _noteSpeedUs,
            _engine.GetScoreTempoBpmAt(positionUs),
            FollowMidiTempo);
    }

    /// <summary>
    /// The watermark is disposed on every call, GL objects only while initialized; clearing
    /// _initialized makes a repeated call skip the GL deletes.
    /// </summary>
    public void Dispose()
    {
        _watermark.Dispose();
        if (!_initialized) return;
        GL.DeleteVertexArrays(1, new[] { _vao });
        GL.DeleteBuffers(4, new[] { _vertexBuffer, _colorBuffer, _attributeBuffer, _indexBuffer });
        GL.DeleteProgram(_shaderProgram);
        _initialized = false;
    }

    private void InitializeShader()
    {
        // Positions arrive in 0..1 and map to clip space -1..1; the colour is rgb * attrib.y +
        // attrib.x with alpha untouched. AddVertex writes attrib.x as 0, so attrib.y acts as a
        // per-vertex brightness multiplier.
        var vertexShader = CompileShader(ShaderType.VertexShader, """
            #version 330 core
            in vec2 position;
            in vec4 glColor;
            in vec2 attrib;
            out vec4 color;
            void main()
            {
                gl_Position = vec4(position.x * 2.0 - 1.0, position.y * 2.0 - 1.0, 0.0, 1.0);
                color = vec4(glColor.xyz * attrib.y + attrib.x, glColor.w);
            }
            """);
        var fragmentShader = CompileShader(ShaderType.FragmentShader, """
            #version 330 core
            in vec4 color;
            out vec4 fragColor;
            void main()
            {
                fragColor = color;
            }
            """);
        _shaderProgram = GL.CreateProgram();
        GL.AttachShader(_shaderProgram, vertexShader);
        GL.AttachShader(_shaderProgram, fragmentShader);
        // Locations must be bound before linking to take effect; they match the attribute indices
        // used in FlushQuadBuffer.
        GL.BindAttribLocation(_shaderProgram, 0, "position");
        GL.BindAttribLocation(_shaderProgram, 1, "glColor");
        GL.BindAttribLocation(_shaderProgram, 2, "attrib");
        GL.LinkProgram(_shaderProgram);
        GL.GetProgram(_shaderProgram, GetProgramParameterName.LinkStatus, out var linked);
        var error = linked == 0 ? GL.GetProgramInfoLog(_shaderProgram) : string.Empty;
        // Both shaders are deleted whether or not linking succeeded, before any exception is
        // thrown.
        GL.DeleteShader(vertexShader);
        GL.DeleteShader(fragmentShader);
        if (linked == 0) throw new InvalidOperationException("PFA shader link failed: " + error);
    }

    /// <summary>
    /// Compiles one stage and returns its handle; throws with the driver's info log when
    /// compilation fails.
    /// </summary>
    internal static int CompileShader(ShaderType type, string source)
    {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var compiled);
        if (compiled == 0)
            throw new InvalidOperationException("PFA shader compilation failed: " + GL.GetShaderInfoLog(shader));
        return shader;
    }

    /// <summary>
    /// Key press state is rebuilt only together with the staging, because reused frames show the
    /// keyboard as it was staged.
    /// </summary>
    private void ResetFrameState(bool rebuildStaging)
    {
        _quadCount = 0;
        if (!rebuildStaging) return;
        _stagedNotes.Clear();
        _firstStagedNote = -1;
        _lastStagedNote = -1;
        // -1 marks source keys with no staged note yet.
        Array.Fill(_lastStagedNoteForSource, -1);
        LastNoteCount = 0;
        for (var note = 0; note < _displayKeyCount; note++)
        {
            _keyPressed[note] = false;
            _keyColorsLeft[note] = Color4.Transparent;
            _keyColorsRight[note] = Color4.Transparent;
        }
    }

    // Stage notes once and reuse them while only the vertical time offset advances.
    private void StageNotes(
        IReadOnlyList<MidiTimedEvent> notes,
        long nowUs,
        long renderCutoffUs,
        long effectiveNoteFallUs,
        MidiColourLookup colours)
    {
        // Height units per microsecond: the full fall time spans the 0.854 of screen above the
        // piano.
        var projectionVelocity = 0.854 / effectiveNoteFallUs;
        _nextKeyChangeUs = long.MaxValue;
        var count = notes.Count;
        for (var index = 0; index < count; index++)
        {
            var note = notes[index];
            var rawNote = note.Note;
            // Only notes within the first source block are staged; duplicate copies are produced
            // when notes are emitted.
            if (rawNote < 0 || rawNote >= _sourceBlockSize) continue;
            var noteEnd = NoteEnd(note);
            // Drops notes already over at nowUs and notes starting at or after the cutoff.
            if (noteEnd <= nowUs || note.TimeUs >= renderCutoffUs) continue;
            // Only starts strictly after now count here; a note sounding now is already shown as
            // pressed.
            if (ShowKeyboard && note.TimeUs > nowUs) _nextKeyChangeUs = Math.Min(_nextKeyChangeUs, note.TimeUs);
            var pressed = note.TimeUs <= nowUs && nowUs < noteEnd;
            // The cutoff maps to y = 1 and nowUs to y = PianoHeight. Example: fall 2.6 s, now 0, a
            // note at 1.3 s lasting 0.26 s gives yStart 1 - 1,300,000 * 0.854 / 2,600,000 = 0.573
            // and yEnd 1 - 1,040,000 * 0.854 / 2,600,000, about 0.658.
            var yStart = 1.0 - ((renderCutoffUs - note.TimeUs) * projectionVelocity);
            var yEnd = 1.0 - ((renderCutoffUs - noteEnd) * projectionVelocity);
            // Visible when some part lies between the piano line and the top edge.
            var visible = yEnd > PianoHeight && yStart < 1.0;
            if (!pressed && !visible) continue;

            var (left, right) = GetNoteColors(note, colours);
            if (ShowKeyboard && pressed)
            {
                _keyPressed[rawNote] = true;
                AccumulateKeyColor(rawNote, left, right, colours.HasColours);
            }
            if (visible)
            {
                // One note is stored per source key in the first duplicate lane;
                // later duplicate lanes repeat it left to right.
                LastNoteCount += Math.Min(_duplicateCount, (_displayKeyCount - 1 - rawNote) / _sourceNoteCount + 1);
                // The channel is masked to 0..15 so it can index _pitchBends.
                StageSourceNote(new StagedNote(rawNote, note.Channel & 0x0F, yStart, yEnd, left, right));
            }
        }

        if (ShowKeyboard)
        {
            // Mirrors the first block's key state into each duplicate block, matching how notes
            // are repeated.
            for (var copy = 1; copy < _duplicateCount; copy++)
            {
                var sourceOffset = copy * _sourceNoteCount;
                for (var note = 0; note < _sourceBlockSize && note + sourceOffset < _displayKeyCount; note++)
                {
                    var index = note + sourceOffset;
                    _keyPressed[index] = _keyPressed[note];
                    _keyColorsLeft[index] = _keyColorsLeft[note];
                    _keyColorsRight[index] = _keyColorsRight[note];
                }
            }
        }
    }

    /// <summary>
    /// Appends a note to the draw-order list. When the latest note on the same source key has
    /// exactly the same vertical span, and the same channel while bends are shown since the bend
    /// depends on it, and the new note is fully opaque, the old slot is unlinked and reused.
    /// Stacked identical notes thus draw once, in the newest note's colours, at the list tail.
    /// </summary>
    private void StageSourceNote(StagedNote note)
    {
        var previousIndex = _lastStagedNoteForSource[note.SourceNote];
        var reused = false;
        if (previousIndex >= 0 && note.Left.A == 1f && note.Right.A == 1f)
        {
            // StagedNote is a struct, so each list read is a copy that must be written back after
            // its links change.
            var previous = _stagedNotes[previousIndex];
            if ((!VisualizePitchBends || previous.Channel == note.Channel) &&
                previous.Y1 == note.Y1 && previous.Y2 == note.Y2)
            {
                // Unlinking must finish before the re-append below reads _lastStagedNote; if the
                // reused slot was the tail, the tail first moves to its predecessor, so the node
                // never links to itself.
                if (previous.Previous >= 0)
                {
                    var before = _stagedNotes[previous.Previous];
                    before.Next = previous.Next;
                    _stagedNotes[previous.Previous] = before;
                }
                else
                {
                    _firstStagedNote = previous.Next;
                }
                if (previous.Next >= 0)
                {
                    var after = _stagedNotes[previous.Next];
                    after.Previous = previous.Previous;
                    _stagedNotes[previous.Next] = after;
                }
                else
                {
                    _lastStagedNote = previous.Previous;
                }
                reused = true;
            }
        }

        if (!reused)
        {
            previousIndex = _stagedNotes.Count;
            // Placeholder so the slot exists; it is overwritten once the links are set.
            _stagedNotes.Add(default);
        }

        // New or reused, the node always goes to the tail.
        note.Previous = _lastStagedNote;
        if (_lastStagedNote >= 0)
        {
            var previousTail = _stagedNotes[_lastStagedNote];
            previousTail.Next = previousIndex;
            _stagedNotes[_lastStagedNote] = previousTail;
        }
        else
        {
            _firstStagedNote = previousIndex;
        }
        _stagedNotes[previousIndex] = note;
        _lastStagedNote = previousIndex;
        _lastStagedNoteForSource[note.SourceNote] = previousIndex;
    }

    /// <summary>
    /// Walks the staged list from head to tail and emits, for each note and each duplicate copy
    /// that fits, an outline quad and an inset fill quad. whitePass true keeps only notes on white
    /// keys, false only those on black keys, and null keeps all.
    /// </summary>
    private void EmitNotes(bool? whitePass)
    {
        var whiteOnly = whitePass == true;
        var blackOnly = whitePass == false;
        var padX = _paddingX;
        var padY = _paddingY;
        var staged = _stagedNotes;

        for (var stagedIndex = _firstStagedNote; stagedIndex >= 0; stagedIndex = staged[stagedIndex].Next)
        {
            var note = staged[stagedIndex];
            // The bend is computed once per staged note and shared by all its copies.
            var bend = VisualizePitchBends
                ? MidiPitchLayout.BendOffset(_pitchCenters, note.SourceNote, _pitchBends[note.Channel])
                : 0d;
            for (var copy = 0; copy < _duplicateCount; copy++)
            {
                var rawNote = note.SourceNote + (copy * _sourceNoteCount);
                // Copies ascend, so the first one past the last display key ends this note.
                if (rawNote >= _displayKeyCount) break;
                if (whiteOnly && _blackKeys[rawNote]) continue;
                if (blackOnly && !_blackKeys[rawNote]) continue;
                var x1 = _keyX[rawNote] + bend;
                var x2 = x1 + _keyWidth[rawNote];
                var yStart = note.Y1 + _stagedTimeOffsetY;
                var yEnd = note.Y2 + _stagedTimeOffsetY;
                // The full rectangle at 18% and 12% brightness forms the outline.
                AddQuad(x1, yStart, x2, yEnd, note.Left, note.Right, 0.18f, 0.12f);
                // The fill is drawn only when the note is taller than both insets; a fill too
                // narrow to draw is dropped by AddQuad.
                if (yEnd - yStart > (padY * 2))
                    AddQuad(x1 + padX, yStart + padY, x2 - padX, yEnd - padY, note.Left, note.Right, 0.95f, 0.45f);
            }
        }
    }

    /// <summary>
    /// Draws thin divider lines through the falling field at the left edge of every third white
    /// key, never at a block's first key. Black keys don't advance the counter, and in duplicate
    /// layout it restarts with each block. From key 0, white keys 5, 11 and 16 get lines.
    /// </summary>
    private void RenderLanes()
    {
        var laneColor = new Color4(0.075f, 0.075f, 0.075f, 1.0f);
        // Whichever is wider of one pixel and 0.0005 of the screen width.
        var borderWidth = Math.Max(1.0 / _width, 0.0005);
        var visibleLaneIndex = 0;
        for (var note = 0; note < _displayKeyCount; note++)
        {
            var sourceNote = _duplicateSourceLayout ? note % _sourceNoteCount : note;
            if (_duplicateSourceLayout && sourceNote == 0)
                visibleLaneIndex = 0;
            if (_blackKeys[note]) continue;
            if ((visibleLaneIndex++ % 3) != 0 || sourceNote == 0) continue;
            AddQuad(_keyX[note], PianoHeight, _keyX[note] + borderWidth, 1.0, laneColor, laneColor, 1f, 1f);
        }
    }

    /// <summary>
    /// Draws the keyboard band from y 0 up to PianoHeight: a red strip and a dark strip across the
    /// top of the band, then every white key, then every black key over them so black keys cover
    /// the white seams. Pressed keys sit lower by a bevel and take colours blended from the notes
    /// pressing them.
    /// </summary>
    private void RenderKeyboard()
    {
        var height = PianoHeight;
        var whiteTop = 0.14162;
        var whiteStart = 0.1387;
        var whiteBottom = 0.1314;
        // Black keys span from about 0.0511 up to 0.14162, the upper part of the band.
        var blackTop = PianoHeight * 0.35;
        var blackBorderEnd = 0.14162;
        var bevel = 0.00365;
        var borderWidth = Math.Max(1.0 / _width, 0.0005);

        AddQuad(0, whiteTop, 1, height,
            new Color4(0.55f, 0.015f, 0.01f, 1f),
            new Color4(0.55f, 0.015f, 0.01f, 1f), 1f, 1f);
        AddQuad(0, whiteStart, 1, whiteTop,
            new Color4(0.1f, 0.1f, 0.1f, 1f),
            new Color4(0.1f, 0.1f, 0.1f, 1f), 1f, 1f);
        var black = _blackKeys;
        var keyX = _keyX;
        var keyWidth = _keyWidth;
        var keyPressed = _keyPressed;

        // White keys come first; black keys then render on top of the seam.
        for (var note = 0; note < _displayKeyCount; note++)
        {
            if (black[note]) continue;
            var x1 = keyX[note];
            var x2 = x1 + keyWidth[note];
            var pressed = keyPressed[note];
            var (left, right) = KeyboardColors(note);
            // A pressed white key's body ends 0.00365 lower, so the 92-93% brightness band above
            // it grows by the same amount.
            var bottom = pressed ? whiteBottom - bevel : whiteBottom;
            AddQuad(x1, 0, x2, bottom, left, right, 1f, 1f);
            AddQuad(x1, bottom, x2, whiteStart, left, right, pressed ? 0.92f : 0.93f, 1f);
            // Marks key 60 and, in duplicate layout, the key at the same position in each block.
            if (note == 60 || (_duplicateSourceLayout && note % _sourceNoteCount == 60))
            {
                var markerWidth = keyWidth[note] * 0.28;
                var markerHeight = PianoHeight * 0.085;
                var markerCenter = (x1 + x2) * 0.5;
                var markerColor = new Color4(0.55f, 0.55f, 0.55f, 1f);
                AddQuad(markerCenter - markerWidth * 0.5, 0.01022,
                    markerCenter + markerWidth * 0.5, 0.01022 + markerHeight, markerColor, markerColor, 1f, 1f);
            }
            // Separator line centred on the key's left edge; skipped when it would start at or
            // left of x 0.
            var border = x1 - borderWidth * 0.5;
            if (border > 0) AddQuad(border, 0, border + borderWidth, whiteStart,
                new Color4(0.18f, 0.18f, 0.18f, 1f),
                new Color4(0.18f, 0.18f, 0.18f, 1f), 1f, 1f);
        }

        for (var note = 0; note < _displayKeyCount; note++)
        {
            if (!black[note]) continue;
            var x1 = keyX[note];
            var x2 = x1 + keyWidth[note];
            var highlightLeft = x1 + keyWidth[note] * 0.125;
            var highlightRight = x2 - keyWidth[note] * 0.125;
            var pressed = keyPressed[note];
            // Pressing lowers the whole black key by about 0.00175, 48% of the bevel.
            var pressedOffset = pressed ? -0.00365 * 0.48 : 0.0;
            var (left, right) = KeyboardColors(note);
            // Pressed keys take shades of their note colours; unpressed ones use fixed greys.
            var borderColor = pressed ? Shade(left, 1.10f) : Gray(0.12f);
            var borderColorRight = pressed ? Shade(right, 1.10f) : Gray(0.12f);
            var shadow = pressed ? Shade(left, 0.64f) : Gray(0.065f);
            var shadowRight = pressed ? Shade(right, 0.64f) : Gray(0.065f);
            var top = blackTop + pressedOffset;
            var blackBorderBottom = blackBorderEnd + pressedOffset;
            // Three layers: the body from its lower edge to just below the bevel, a highlight in
            // the bevel band inset by an eighth of the key width on each side, and a thin strip
            // along the lower edge.
            AddQuad(x1, top, x2, blackBorderBottom - bevel, shadow, shadowRight, 0.72f, 0.9f);
            AddQuad(highlightLeft, blackBorderBottom - bevel, highlightRight, blackBorderBottom, borderColor, borderColorRight, 0.25f, 0.15f);
            AddQuad(highlightLeft, top, highlightRight, top + 0.00365,
                pressed ? left : Gray(0.025f), pressed ? right : Gray(0.025f), 0.7f, 0.7f);
        }
    }

    /// <summary>
    /// Appends one rectangle to the batch, flushing first if it is full, and drops rectangles with
    /// zero or negative width or height. Corners at x2 take colorLeft and attributeRight, corners
    /// at x1 take colorRight and attributeLeft, so the GPU interpolates a horizontal gradient
    /// between them.
    /// </summary>
    private void AddQuad(double x1, double y1, double x2, double y2, Color4 colorLeft, Color4 colorRight, float attributeRight, float attributeLeft)
    {
        if (x2 <= x1 || y2 <= y1) return;
        if (_quadCount >= QuadBufferLength) FlushQuadBuffer(false);
        var vertexPos = _quadCount * 8;
        var colorPos = _quadCount * 16;
        var attributePos = _quadCount * 8;
        AddVertex(ref vertexPos, ref colorPos, ref attributePos, (float)x2, (float)y1, colorLeft, attributeRight);
        AddVertex(ref vertexPos, ref colorPos, ref attributePos, (float)x2, (float)y2, colorLeft, attributeRight);
        AddVertex(ref vertexPos, ref colorPos, ref attributePos, (float)x1, (float)y2, colorRight, attributeLeft);
        AddVertex(ref vertexPos, ref colorPos, ref attributePos, (float)x1, (float)y1, colorRight, attributeLeft);
        _quadCount++;
    }

    /// <summary>
    /// Writes one vertex into the three parallel arrays and advances each cursor; the first
    /// attribute is always 0, so the shader's brightness comes from attribute alone.
    /// </summary>
    private void AddVertex(ref int vertexPosition, ref int colorPosition, ref int attributePosition, float x, float y, Color4 color, float attribute)
    {
        _quadVertices[vertexPosition++] = x;
        _quadVertices[vertexPosition++] = y;
        _quadColors[colorPosition++] = color.R;
        _quadColors[colorPosition++] = color.G;
        _quadColors[colorPosition++] = color.B;
        _quadColors[colorPosition++] = color.A;
        _quadAttributes[attributePosition++] = 0f;
        _quadAttributes[attributePosition++] = attribute;
    }

    /// <summary>
    /// Uploads and draws the pending quads, then empties the batch. With check set it flushes only
    /// a full batch; with it clear any nonzero count is drawn.
    /// </summary>
    private void FlushQuadBuffer(bool check)
    {
        if (_quadCount == 0 || (check && _quadCount < QuadBufferLength)) return;

        // Orphan and upload only the written part of each buffer, then draw the chunk.
        var size = _quadCount * 4 * 2 * sizeof(float);
        var colorSize = _quadCount * 4 * 4 * sizeof(float);
        var attributeSize = _quadCount * 4 * 2 * sizeof(float);
        GL.EnableVertexAttribArray(0);
        GL.EnableVertexAttribArray(1);
        GL.EnableVertexAttribArray(2);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, size, IntPtr.Zero, BufferUsageHint.StreamDraw);
        GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, size, _quadVertices);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _colorBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, colorSize, IntPtr.Zero, BufferUsageHint.StreamDraw);
        GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, colorSize, _quadColors);
        GL.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _attributeBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, attributeSize, IntPtr.Zero, BufferUsageHint.StreamDraw);
        GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, attributeSize, _quadAttributes);
        GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, _indexBuffer);
        // Six indices per quad; the static index buffer covers any count up to QuadBufferLength.
        GL.DrawElements(PrimitiveType.Triangles, _quadCount * 6, DrawElementsType.UnsignedInt, IntPtr.Zero);
        _quadCount = 0;
    }

    /// <summary>
    /// Computes each key's normalized x and width: white keys are equal slices, black keys are
    /// narrower and straddle the seam before the next white key. In duplicate layout one block is
    /// laid out, shrunk to 1/_duplicateCount of the width and copied into each later lane. Example:
    /// 128 keys from 0 hold 75 white keys, so white keys are 1/75, about 0.0133 wide, and black
    /// keys 0.64/75, about 0.0085.
    /// </summary>
    private void BuildKeyLayout()
    {
        var renderedKeys = _duplicateSourceLayout ? _sourceBlockSize : _displayKeyCount;
        var blackCount = 0;
        var whiteCount = 0;
        for (var note = 0; note < renderedKeys; note++)
        {
            _blackKeys[note] = IsBlackNote(note);
            _keyNumbers[note] = _blackKeys[note] ? blackCount++ : whiteCount++;
        }
        // The edge sentinel is the white key one past the visible range, which a trailing black
        // key is placed against.
        _keyNumbers[renderedKeys] = whiteCount;

        // _keyNumbers[0] is always 0, because both counters start at 0.
        var first = (double)_keyNumbers[0];
        var last = (double)_keyNumbers[renderedKeys - 1];
        // A trailing black key gets half a white key of extra room, making count whiteCount + 0.5.
        if (_blackKeys[renderedKeys - 1]) last = _keyNumbers[renderedKeys] - 0.5;
        var count = last - first + 1;
        for (var note = 0; note < renderedKeys; note++)
        {
            if (!_blackKeys[note])
            {
                _keyX[note] = (_keyNumbers[note] - first) / count;
                _keyWidth[note] = 1.0 / count;
                continue;
            }
            // Black keys are 64% of a white key wide.
            var width = 0.6400 / count;
            var borderWidth = width * 0.5;
            // Counting black keys from note 0, index mod 5 runs C#, D#, F#, G#, A# as 0..4: C# and
            // F# sit 70% left of the seam, D# and A# 30%, and G# is centred.
            switch (_keyNumbers[note] % 5)
            {
                case 0:
                case 2:
                    borderWidth *= 1.4;
                    break;
                case 1:
                case 4:
                    borderWidth *= 0.6;
                    break;
            }
            // _keyNumbers[note + 1] is the white key after this black key, or the sentinel at the
            // end, so x is that key's left edge minus the offset.
            _keyX[note] = ((_keyNumbers[note + 1] - first) / count) - borderWidth;
            _keyWidth[note] = width;
        }

        if (_duplicateSourceLayout)
        {
            var laneWidth = 1.0 / _duplicateCount;
            for (var note = 0; note < renderedKeys; note++)
            {
                // Shrinks the block into the first lane before copying it.
                _keyX[note] *= laneWidth;
                _keyWidth[note] *= laneWidth;
            }
            for (var copy = 1; copy < _duplicateCount; copy++)
            {
                var offset = copy * laneWidth;
                // Copies stop at the last display key, so the final lane may be partial.
                for (var note = 0; note < renderedKeys && copy * _sourceNoteCount + note < _displayKeyCount; note++)
                {
                    var index = copy * _sourceNoteCount + note;
                    _blackKeys[index] = _blackKeys[note];
                    _keyX[index] = _keyX[note] + offset;
                    _keyWidth[index] = _keyWidth[note];
                }
            }
        }
    }

    /// <summary>
    /// Combines the colours of every note pressing one key. The first colour is stored as is, since
    /// a cleared key has alpha 0; each later one is averaged with the running value, so later notes
    /// weigh more: with three notes the weights are 1/4, 1/4 and 1/2. Average returns alpha 1, so
    /// alpha is averaged only with preserveAlpha set.
    /// </summary>
    private void AccumulateKeyColor(int note, Color4 left, Color4 right, bool preserveAlpha)
    {
        if (_keyColorsLeft[note].A == 0)
        {
            _keyColorsLeft[note] = left;
            _keyColorsRight[note] = right;
        }
        else
        {
            var existingLeft = _keyColorsLeft[note];
            var existingRight = _keyColorsRight[note];
            _keyColorsLeft[note] = Average(existingLeft, left);
            _keyColorsRight[note] = Average(existingRight, right);
            if (preserveAlpha)
            {
                // Array elements are variables, so setting A here changes the stored colour
                // directly.
                _keyColorsLeft[note].A = (existingLeft.A + left.A) * 0.5f;
                _keyColorsRight[note].A = (existingRight.A + right.A) * 0.5f;
            }
        }
    }

    // A positive-length note is active over [TimeUs, TimeUs + DurationUs);
    // an overflowing end clamps to long.MaxValue.
    internal static long NoteEnd(MidiTimedEvent note) =>
        note.DurationUs <= 0 ? note.TimeUs :
            long.MaxValue - note.TimeUs < note.DurationUs ? long.MaxValue :
            note.TimeUs + note.DurationUs;

    /// <summary>
    /// Uses this renderer's engine and current palette.
    /// </summary>
    internal (Color4 Left, Color4 Right) GetNoteColors(MidiTimedEvent note, MidiColourLookup colours) =>
        GetNoteColors(_engine, _palette, note, colours);

    /// <summary>
    /// Velocity scales brightness from 0.65 at 0 to 1.0 at 127; velocity 64 gives about 0.826. A
    /// live or captured colour fills both sides, while a palette gradient for the note's track and
    /// channel gives separate left and right colours.
    /// </summary>
    internal static (Color4 Left, Color4 Right) GetNoteColors(MidiEngine engine, MidiXPalette palette, MidiTimedEvent note, MidiColourLookup colours)
    {
        var factor = 0.65f + (Math.Clamp(note.Velocity, 0, 127) / 127f) * 0.35f;

        // Live colours are consulted first, then the captured lookup, then the palette gradient.
        if (engine.TryGetLiveColour(in note, out var colour) || colours.TryGetColour(in note, out colour))
        {
            var liveColour = Shade(new Color4(colour.R / 255f, colour.G / 255f, colour.B / 255f, colour.A / 255f), factor);
            return (liveColour, liveColour);
        }
        var gradient = palette.GetGradient(note.TrackIndex, note.Channel);
        var left = Shade(ToColor4(gradient.Left), factor);
        var right = Shade(ToColor4(gradient.Right), factor);
        return (left, right);
    }

    private static Color4 ToColor4(MidiXPaletteColor color) =>
        new(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);

    /// <summary>
    /// Unpressed keys keep plain white or black; pressed keys blend the accumulated note colour
    /// over that base by the colour's alpha.
    /// </summary>
    private (Color4 Left, Color4 Right) KeyboardColors(int note)
    {
        var baseColor = _blackKeys[note] ? Color4.Black : Color4.White;
        if (!_keyPressed[note])
            return (baseColor, baseColor);
        return (Blend(baseColor, _keyColorsLeft[note]), Blend(baseColor, _keyColorsRight[note]));
    }

    /// <summary>
    /// Negative notes are folded into 0..11 first, so -1 maps to 11 (white) and -11 to 1 (black);
    /// pitch classes 1, 3, 6, 8 and 10 are black.
    /// </summary>
    internal static bool IsBlackNote(int note)
    {
        return ((note % 12 + 12) % 12) switch
        {
            1 or 3 or 6 or 8 or 10 => true,
            _ => false
        };
    }

    /// <summary>
    /// Linear mix by the overlay's alpha clamped to 0..1, always returned opaque; alpha 0.25 keeps
    /// 75% of the base.
    /// </summary>
    internal static Color4 Blend(Color4 baseColor, Color4 overlay)
    {
        var alpha = Math.Clamp(overlay.A, 0f, 1f);
        return new Color4(
            (baseColor.R * (1f - alpha)) + (overlay.R * alpha),
            (baseColor.G * (1f - alpha)) + (overlay.G * alpha),
            (baseColor.B * (1f - alpha)) + (overlay.B * alpha),
            1f);
    }

    /// <summary>
    /// Equal mix of two colours, always returned with alpha 1.
    /// </summary>
    private static Color4 Average(Color4 first, Color4 second)
    {
        return new Color4((first.R + second.R) * 0.5f, (first.G + second.G) * 0.5f, (first.B + second.B) * 0.5f, 1f);
    }

    /// <summary>
    /// Scales RGB by factor and clamps each channel to 0..1, so factors above 1 brighten until
    /// saturation; alpha is kept.
    /// </summary>
    internal static Color4 Shade(Color4 color, float factor)
    {
        return new Color4(
            Math.Clamp(color.R * factor, 0f, 1f),
            Math.Clamp(color.G * factor, 0f, 1f),
            Math.Clamp(color.B * factor, 0f, 1f),
            color.A);
    }

    internal static Color4 Gray(float value) => new(value, value, value, 1f);

    /// <summary>
    /// Node of the staging list stored in _stagedNotes: Y1 and Y2 are the projected start and end
    /// heights at staging time, and Previous and Next are list indices, -1 at either end.
    /// </summary>
    private struct StagedNote
    {
        public readonly int SourceNote;
        public readonly int Channel;
        public readonly double Y1;
        public readonly double Y2;
        public readonly Color4 Left;
        public readonly Color4 Right;
        public int Previous;
        public int Next;

        public StagedNote(int sourceNote, int channel, double y1, double y2, Color4 left, Color4 right)
        {
            SourceNote = sourceNote;
            Channel = channel;
            Y1 = y1;
            Y2 = y2;
            Left = left;
            Right = right;
            Previous = -1;
            Next = -1;
        }
    }
}
