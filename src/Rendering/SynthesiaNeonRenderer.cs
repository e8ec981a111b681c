/*
 * Draws a falling-note piano roll with OpenGL for a MidiEngine's notes, together with a lit
 * keyboard, grid lines, key glows and spark particles. The constructor builds the key layout and
 * per-key arrays, Initialize creates the shader program and two instanced vertex buffers, Resize
 * stores the viewport size, and RenderAt draws one frame at a playback position. RenderAt calls
 * BuildNoteWindow to rebuild the cached note instances only when the engine revision, the fall
 * time or the density binning changes, or when the position leaves the cached span; between
 * rebuilds only the clock uniform moves. Busy windows switch to a binned mode that merges
 * overlapping notes per lane. Decorations are refilled and uploaded on every frame, in batches
 * that follow the draw order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using OpenTK.Mathematics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;
namespace TORLARIA.Core.MidiX.Rendering;
/// <summary>
/// Every on-screen element is a 16-float instance drawn as a 4-vertex triangle strip by a single
/// shader program. Notes use a "timed" path, where y and height hold start and end times;
/// decorations give y and height in pixels. In both cases x and width are fractions of the viewport
/// width.
/// </summary>
public sealed class SynthesiaNeonRenderer : IDisposable
{
    private readonly MidiEngine _engine;
    private readonly int _visibleNoteThreshold;
    private readonly SynthesiaNeonSettings _settings;
    private readonly bool _visualizePitchBends, _blackNotesAbove, _showKeyboard;
    private readonly MidiXPalette _palette;
    private readonly SynthesiaNeonAssets _assets;
    private readonly SynthesiaNeonKeyLayout _layout;
    private readonly SynthesiaNeonTimeline _grid;
    private readonly bool _duplicateSourceLayout;
    private readonly bool _followMidiTempo;
    /// <summary>
    /// The source-layout counts come from MidiXVisualizerSettings. _visibleSourcePitchCount bounds
    /// every per-pitch loop and filter: notes whose pitch is at or above it are dropped in
    /// BuildNoteWindow.
    /// </summary>
    private readonly int _sourceNoteCount, _sourceBlockSize, _duplicateCount, _visibleSourcePitchCount;
    /// <summary>
    /// The configured fall time, clamped in the constructor to 0.1–30 s. RenderAt passes it through
    /// ResolveEffectiveNoteFallUs, which can scale it by tempo.
    /// </summary>
    private readonly long _noteFallUs;
    /// <summary>
    /// Per source pitch, the start and end times of the cached notes. ResolveKeyLights runs binary
    /// searches on both lists; the end lists are sorted after filling whenever _keyEndsOrdered
    /// shows they came in out of order.
    /// </summary>
    private readonly List<long>[] _keyStarts, _keyEnds;
    private readonly bool[] _keyEndsOrdered;
    /// <summary>
    /// Per source pitch, each note's end time and colours, in insertion order. _keyColorEndTree
    /// holds, at each implicit-tree midpoint, the largest EndUs in that subtree, so FindActiveColor
    /// can skip spans that have already ended.
    /// </summary>
    private readonly List<KeyColorSpan>[] _keyColorSpans;
    private readonly long[][] _keyColorEndTree;
    /// <summary>
    /// The current left and right key tints per source pitch. ResolveKeyLights rewrites them on
    /// every frame; BuildNoteWindow seeds them, and they fall back to white when no span is active.
    /// </summary>
    private readonly Color4[] _keyColors, _keyColorsRight;
    /// <summary>
    /// Key brightness from 0 to 1: it is 1 while a note is held and fades linearly over
    /// ReleaseFadeUs after the last release.
    /// </summary>
    private readonly float[] _keyLight;
    /// <summary>
    /// Pre-sliced sprites for the first and last white keys, indexed [displayIndex, part]. Parts
    /// 0/1 are the unpressed left/right slices and 2/3 the pressed ones.
    /// </summary>
    private readonly int[,] _whiteEdgeSprites;
    private readonly Color4 _background;
    private readonly List<NeonGridLine> _gridLines = new(128);
    /// <summary>
    /// Per-channel pitch bend in semitones, uploaded as 4 vec4 to uPitchBends[4].
    /// </summary>
    private readonly float[] _pitchBends = new float[16];
    /// <summary>
    /// Key centre x for each visible pitch, as a fraction of the width. The array's 512 floats fill
    /// the shader's 128-vec4 uPitchCenters array exactly.
    /// </summary>
    private readonly float[] _pitchCenterValues = new float[512];
    private readonly MidiXWatermark _watermark = new();
    /// <summary>
    /// Note instance data for the cached window. It grows through EnsureCapacity and is only
    /// rewritten by BuildNoteWindow.
    /// </summary>
    private float[] _notes = Array.Empty<float>();
    /// <summary>
    /// Notes collected before sorting, so that the draw order follows the layer key and not the
    /// query order.
    /// </summary>
    private readonly List<LayeredNote> _layeredNotes = new(4096);
    /// <summary>
    /// Decoration instances for the current batch. _decorationCount is reset to 0 before each batch
    /// in RenderAt.
    /// </summary>
    private float[] _decorations = new float[InstanceFloats * 4096];
    private readonly SynthesiaNeonLayerBins _density = new();
    /// <summary>
    /// Maps a MIDI channel to a density row (_densityChannelRows, -1 when unseen) and a row back to
    /// its channel (_densityChannels). Rows are handed out in the order channels first appear in
    /// the window.
    /// </summary>
    private readonly int[] _densityChannels = new int[16], _densityChannelRows = new int[16];
    /// <summary>
    /// _densityBins records the bin count used by the last density build. RenderAt compares it with
    /// a fresh count to notice height changes.
    /// </summary>
    private int _densityChannelCount = 1, _densityBins;
    private int _noteCount, _decorationCount, _program, _noteVao, _noteBuffer, _decorationVao, _decorationBuffer;
    private int _viewportUniform, _clockUniform, _fallUniform, _strikeUniform, _timedUniform, _aaUniform, _pitchBendsUniform, _pitchCenterUniform, _pitchCenterTotal;
    /// <summary>
    /// _revision and _cachedQueryRevision hold the engine revisions the cache was built against.
    /// _revision starts at -1, so it cannot match on the first frame.
    /// </summary>
    private int _width, _height, _revision = -1, _cachedQueryRevision;
    /// <summary>
    /// _cachedAtUs is the time origin of the note instances, whose times are stored in seconds
    /// relative to it. _validatedAtUs is the last time the window was re-queried. _cachedFallUs is
    /// the fall time the cache was built with.
    /// </summary>
    private long _cachedAtUs, _validatedAtUs, _cachedFallUs;
    /// <summary>
    /// _cacheUnclipped is true when every note in the last build lay wholly inside its window. Only
    /// then can a later query with an unchanged engine revision reuse the uploaded instances.
    /// </summary>
    private bool _cacheUnclipped, _cacheValid, _initialized;
    public long LastNoteCount { get; private set; }
    public int LastDrawnInstanceCount => _noteCount;
    public bool IsDensitySimplified { get; private set; }
    public int LastQueriedNoteCount { get; private set; }
    public double LastWindowBuildMilliseconds { get; private set; }
    public double LastRenderCallMilliseconds { get; private set; }
    public long LastUploadedNoteBytes { get; private set; }
    /// <summary>
    /// Constants: the cache is re-validated every 250 ms, key lights fade over 120 ms, and more
    /// than 32,768 note instances forces density mode. The constructor clamps the fall time to
    /// 0.1–30 s. It picks the black/white key width ratio from the sprite sizes, except for the
    /// "Synthesia 8" style, which uses 0.62. It then stores each visible key's centre for the
    /// shader's pitch-bend interpolation.
    /// </summary>
    private const long CacheAdvanceUs = 250_000;     private const long ReleaseFadeUs = 120_000;     private const int DetailedNoteLimit = 32_768;     private const int InstanceFloats = 16;     private const int InstanceBytes = 64;     internal const float BlackKeySeamOverlapPixels = 1.5f;     internal const float UnpressedWhiteKeyTint = .68f;     public SynthesiaNeonRenderer(MidiEngine engine,MidiXVisualizerSettings? settings=null){_engine=engine??throw new ArgumentNullException(nameof(engine));settings??=new();_visibleNoteThreshold=Math.Max(0,settings.VisibleNoteThreshold);_settings=(settings.SynthesiaNeon??new()).Clone().Normalize();_visualizePitchBends=settings.VisualizePitchBends;_blackNotesAbove=settings.BlackNotesAbove;_showKeyboard=settings.ShowKeyboard;_noteFallUs=Math.Clamp(settings.NoteFallUs,100_000,30_000_000);_followMidiTempo=settings.FollowMidiTempo;int displayKeyCount=settings.GetDisplayKeyCount();_duplicateSourceLayout=settings.DuplicateSourceLayout;_sourceNoteCount=MidiXVisualizerSettings.GetSourceNoteCount(engine.Info.MaxNote);_duplicateCount=MidiXVisualizerSettings.GetDuplicateCount(displayKeyCount,_sourceNoteCount,_duplicateSourceLayout);_sourceBlockSize=MidiXVisualizerSettings.GetSourceBlockSize(displayKeyCount,_sourceNoteCount);_visibleSourcePitchCount=_duplicateSourceLayout?_sourceBlockSize:Math.Min(displayKeyCount,_sourceNoteCount);_palette=MidiXPalette.Load(settings.PaletteName);_assets=new(_settings);_background=ParseColor(_settings.BackgroundColor,new Color4(8f/255f,8f/255f,8f/255f,1f));float keyScale=_settings.KeyboardStyle=="Synthesia 8"?.62f:_assets.OriginalSize(_assets.BlackKey[0]).X/_assets.OriginalSize(_assets.WhiteKey[0]).X;_layout=new(displayKeyCount,_sourceNoteCount,_sourceBlockSize,_duplicateSourceLayout,_duplicateCount,keyScale,_assets.BlackKeyOffsets);_grid=new(engine);_pitchCenterTotal=Math.Min(_pitchCenterValues.Length,_duplicateSourceLayout?_visibleSourcePitchCount:_layout.DisplayKeyCount);for(int i=0;i<_pitchCenterTotal;i++)_pitchCenterValues[i]=_layout.X[i]+_layout.Width[i]/2f;
        // Every per-pitch collection is sized by the source note count, while the edge-sprite
        // table is sized by the display key count. PrepareEdgeSprites needs _layout and _assets,
        // so it runs last.
        _keyStarts=new List<long>[_sourceNoteCount];_keyEnds=new List<long>[_sourceNoteCount];_keyEndsOrdered=new bool[_sourceNoteCount];_keyColorSpans=new List<KeyColorSpan>[_sourceNoteCount];_keyColorEndTree=new long[_sourceNoteCount][];_keyColors=new Color4[_sourceNoteCount];_keyColorsRight=new Color4[_sourceNoteCount];_keyLight=new float[_sourceNoteCount];_whiteEdgeSprites=new int[displayKeyCount,4];for(int i=0;i<_sourceNoteCount;i++){_keyStarts[i]=new();_keyEnds[i]=new();_keyColorSpans[i]=new();_keyColorEndTree[i]=Array.Empty<long>();_keyColors[i]=_keyColorsRight[i]=Color4.White;}PrepareEdgeSprites();
    }
    /// <summary>
    /// Does nothing if already initialized. Uniforms that never change per frame (atlas unit 0,
    /// atlas size, sprite rectangles, the six note sprite ids, pitch centres) are set once here
    /// while the program is bound. Any failure calls Dispose to release what was created, then
    /// rethrows.
    /// </summary>
    public void Initialize(){if(_initialized)return;try{_program=CreateProgram();_assets.Initialize();_watermark.Initialize();_viewportUniform=GL.GetUniformLocation(_program,"uViewport");_clockUniform=GL.GetUniformLocation(_program,"uClock");_fallUniform=GL.GetUniformLocation(_program,"uFall");_strikeUniform=GL.GetUniformLocation(_program,"uStrike");_timedUniform=GL.GetUniformLocation(_program,"uTimed");_aaUniform=GL.GetUniformLocation(_program,"uAA");_pitchBendsUniform=GL.GetUniformLocation(_program,"uPitchBends[0]");GL.UseProgram(_program);GL.Uniform1(GL.GetUniformLocation(_program,"uAtlas"),0);GL.Uniform2(GL.GetUniformLocation(_program,"uAtlasSize"),_assets.AtlasSize);GL.Uniform1(GL.GetUniformLocation(_program,"uVisualizePitchBends"),_visualizePitchBends?1:0);GL.Uniform1(GL.GetUniformLocation(_program,"uPitchCenterCount"),_pitchCenterTotal);_pitchCenterUniform=GL.GetUniformLocation(_program,"uPitchCenters[0]");GL.Uniform4(_pitchCenterUniform,_pitchCenterValues.Length/4,_pitchCenterValues);for(int i=0;i<_assets.Rectangles.Length;i++)GL.Uniform4(GL.GetUniformLocation(_program,$"uSprites[{i}]"),_assets.Rectangles[i]);for(int i=0;i<6;i++)GL.Uniform1(GL.GetUniformLocation(_program,$"uNoteSprites[{i}]"),_assets.NoteSprites[i]);GL.UseProgram(0);CreateInstanceBuffer(out _noteVao,out _noteBuffer);CreateInstanceBuffer(out _decorationVao,out _decorationBuffer);_initialized=true;}catch{Dispose();throw;}}
    /// <summary>
    /// Negative sizes are stored as 0, and RenderAt then draws nothing. RenderAt also returns at
    /// once until Initialize has succeeded.
    /// </summary>
    public void Resize(int width,int height){width=Math.Max(0,width);height=Math.Max(0,height);_width=width;_height=height;}public void RenderAt(long positionUs){if(!_initialized||_width==0||_height==0)return;long renderStart=Stopwatch.GetTimestamp();
        // Depth, culling and scissor are turned off and straight alpha blending is set, because
        // the renderer may share a context with other drawing. The atlas is bound to unit 0 to
        // match the uAtlas uniform.
        GL.Viewport(0,0,_width,_height);GL.Disable(EnableCap.DepthTest);GL.Disable(EnableCap.CullFace);GL.Disable(EnableCap.ScissorTest);GL.ColorMask(true,true,true,true);GL.ClearColor(_background.R,_background.G,_background.B,1);GL.Clear(ClearBufferMask.ColorBufferBit);GL.Enable(EnableCap.Blend);GL.BlendFunc(BlendingFactor.SrcAlpha,BlendingFactor.OneMinusSrcAlpha);GL.UseProgram(_program);GL.ActiveTexture(TextureUnit.Texture0);GL.BindTexture(TextureTarget.Texture2D,_assets.Texture);
        long effectiveNoteFallUs=MidiXVisualizerSettings.ResolveEffectiveNoteFallUs(_noteFallUs,_engine.GetScoreTempoBpmAt(positionUs),_followMidiTempo);
        if(_visualizePitchBends){for(int i=0;i<_pitchBends.Length;i++)_pitchBends[i]=(float)_engine.GetPitchBendSemitonesAt(i,positionUs);GL.Uniform4(_pitchBendsUniform,_pitchBends.Length/4,_pitchBends);}
        // strike is the keyboard height in pixels, measured from the bottom, and notes are clipped
        // below it; it is 0 when the keyboard is hidden. scale grows with height above 900 px: for
        // example, 1080 px gives 1.2, and heights below 450 px stay at 0.5. uFall is sent in
        // seconds.
        var strike=_showKeyboard?(float)(_height*_settings.KeyboardHeight):0f;var scale=Math.Max(.5f,_height/900f);GL.Uniform2(_viewportUniform,(float)_width,(float)_height);GL.Uniform1(_strikeUniform,strike);GL.Uniform1(_fallUniform,effectiveNoteFallUs/1_000_000f);GL.Uniform1(_aaUniform,_settings.AntiAliasing?1:0);
        // The cache is kept only if the revision, fall time and (in density mode) bin count are
        // unchanged. It is rebuilt when the position moves backwards past _cachedAtUs or more than
        // 250 ms past the last validation. Reuse is allowed only for a forward move on a
        // still-valid cache.
        int revision=_engine.RenderNoteRevision;bool cacheValid=_cacheValid&&revision==_revision&&effectiveNoteFallUs==_cachedFallUs&&(!IsDensitySimplified||_densityBins==DensityBinCount(strike,_densityChannelCount));if(!cacheValid||positionUs<_cachedAtUs||positionUs>=SaturatingAdd(_validatedAtUs,CacheAdvanceUs))BuildNoteWindow(positionUs,revision,strike,effectiveNoteFallUs,cacheValid&&positionUs>=_cachedAtUs);if(_showKeyboard)ResolveKeyLights(positionUs);
        // The grid is drawn before the notes, so notes cover it. The clock is the time since
        // _cachedAtUs in seconds, matching how AddNote stored note times.
        _decorationCount=0;if(_settings.ShowGrid)AddGrid(positionUs,strike,scale,effectiveNoteFallUs);DrawDecorations();GL.Uniform1(_timedUniform,1);GL.Uniform1(_clockUniform,(float)((positionUs-_cachedAtUs)/1_000_000.0));GL.BindVertexArray(_noteVao);if(_noteCount>0)GL.DrawArraysInstanced(PrimitiveType.TriangleStrip,0,4,_noteCount);
        // The keyboard goes over the notes. Glows then use additive colour blending (SrcAlpha,
        // One) while keeping the destination alpha (Zero, One). Spark particles are drawn last
        // with normal blending. With the keyboard hidden, the final DrawDecorations sees a count
        // of 0 and draws nothing.
        _decorationCount=0;if(_showKeyboard){AddKeyboard(strike,scale);DrawDecorations();_decorationCount=0;AddKeyGlows(strike,scale);GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha,BlendingFactorDest.One,BlendingFactorSrc.Zero,BlendingFactorDest.One);DrawDecorations();GL.BlendFunc(BlendingFactor.SrcAlpha,BlendingFactor.OneMinusSrcAlpha);_decorationCount=0;AddContacts(positionUs,strike,scale);}DrawDecorations();GL.BindVertexArray(0);GL.BindBuffer(BufferTarget.ArrayBuffer,0);GL.BindTexture(TextureTarget.Texture2D,0);GL.UseProgram(0);_watermark.Render(_width,_height);
        LastRenderCallMilliseconds=Stopwatch.GetElapsedTime(renderStart).TotalMilliseconds;
    }
    private void BuildNoteWindow(long nowUs,int revision,float strike,long effectiveNoteFallUs,bool allowReuse)
    {
	        long buildStart=Stopwatch.GetTimestamp();
	        // The window runs from 120 ms in the past (so released keys can fade) to fall time
	        // plus 250 ms ahead, so positions up to CacheAdvanceUs past the build still have every
	        // visible note. SaturatingAdd keeps extreme positions from wrapping.
	        long windowStart=SaturatingAdd(nowUs,-ReleaseFadeUs),windowEnd=SaturatingAdd(nowUs,effectiveNoteFallUs+CacheAdvanceUs);
	        var notes=_engine.GetVisibleNotesForRender(windowStart,windowEnd,true,_visibleNoteThreshold);int engineRevision=_engine.RenderQueryRevision;
	        LastQueriedNoteCount=notes.Count;_validatedAtUs=nowUs;
	        // Reuse path: when the previous build had no clipped notes and the engine query
	        // revision is unchanged, the uploaded instances still cover the new window. Only
	        // _validatedAtUs moves; _cachedAtUs stays, so the clock uniform keeps growing from the
	        // old origin.
	        if(allowReuse&&_cacheUnclipped&&engineRevision==_cachedQueryRevision){LastWindowBuildMilliseconds=Stopwatch.GetElapsedTime(buildStart).TotalMilliseconds;return;}
	        _cachedAtUs=nowUs;_cachedFallUs=effectiveNoteFallUs;_revision=revision;_cachedQueryRevision=engineRevision;_cacheUnclipped=true;
	        _noteCount=0;_layeredNotes.Clear();LastNoteCount=0;
	        // Key state is rebuilt only when the keyboard is shown. Otherwise these lists are left
	        // as they were.
	        if(_showKeyboard)for(int i=0;i<_sourceNoteCount;i++){_keyStarts[i].Clear();_keyEnds[i].Clear();_keyEndsOrdered[i]=true;_keyColorSpans[i].Clear();_keyColors[i]=_keyColorsRight[i]=Color4.White;}
	        Array.Fill(_densityChannelRows,-1);_densityChannelCount=0;
	        // First pass: estimate the number of instances and the projected coverage (note area
	        // as a fraction of the note field) to decide on density mode, and collect the channels
	        // in use.
	        long estimatedCount=0;double estimatedCoverage=0;
	        for(int i=0;i<notes.Count;i++){var note=notes[i];int pitchIndex=note.Note;
	            if(pitchIndex<0||pitchIndex>=_visibleSourcePitchCount||note.Velocity<=0)continue;long noteEnd=NoteEnd(note);if(noteEnd<=windowStart||noteEnd<=note.TimeUs)continue;
		            estimatedCount+=_duplicateCount;
		            // Coverage adds the note's visible fraction of the fall time times its key
		            // width times the duplicate count. For example, a note filling half the fall
		            // on a key of width 0.01 with one duplicate adds 0.005. Accumulation stops
		            // once the count exceeds the limit or the coverage passes 8, since the
		            // decision is already made.
		            if(estimatedCount<=DetailedNoteLimit&&estimatedCoverage<=8)estimatedCoverage+=((double)Math.Min(noteEnd,windowEnd)-(double)Math.Max(note.TimeUs,windowStart))/effectiveNoteFallUs*_layout.Width[note.Note]*_duplicateCount;
		            if(!_visualizePitchBends)continue;
		            int channel=Math.Clamp(note.Channel,0,15);if(_densityChannelRows[channel]<0){_densityChannelRows[channel]=_densityChannelCount;_densityChannels[_densityChannelCount++]=channel;}}
	        // With no channels found, channel 0 is used as row 0, so the density code always has
	        // at least one row.
	        if(_densityChannelCount==0){_densityChannelCount=1;_densityChannels[0]=0;_densityChannelRows[0]=0;}
	        // Without pitch-bend display, every channel shares row 0, because lanes only need to
	        // be separated when channels move apart horizontally.
	        if(!_visualizePitchBends){_densityChannelCount=1;Array.Fill(_densityChannelRows,0);}
	        // checked makes an overflowing lane count throw instead of wrapping.
	        IsDensitySimplified=ShouldUseDensity(estimatedCount,estimatedCoverage);int densityBins=DensityBinCount(strike,_densityChannelCount);if(IsDensitySimplified){_densityBins=densityBins;_density.Reset(checked(_visibleSourcePitchCount*_densityChannelCount),densityBins);}
	        double windowDuration=(double)windowEnd-(double)windowStart;
	        for(int i=0;i<notes.Count;i++){var note=notes[i];int pitchIndex=note.Note;
	            // The same filters as the first pass. Colours are skipped in density mode without
	            // a keyboard, because density spans look their colours up later from the winning
	            // note.
	            if(pitchIndex<0||pitchIndex>=_visibleSourcePitchCount||note.Velocity<=0)continue;long noteEnd=NoteEnd(note);if(noteEnd<=windowStart||noteEnd<=note.TimeUs)continue;_cacheUnclipped&=note.TimeUs>=windowStart&&noteEnd<=windowEnd;var (left,right)=_showKeyboard||!IsDensitySimplified?GetNoteColors(note):default;
	            // Each key's last-added span sets its seed colour. An end smaller than the
	            // previous end marks the list for sorting below.
	            if(_showKeyboard){_keyStarts[pitchIndex].Add(note.TimeUs);if(_keyEnds[pitchIndex].Count>0&&_keyEnds[pitchIndex][^1]>noteEnd)_keyEndsOrdered[pitchIndex]=false;_keyEnds[pitchIndex].Add(noteEnd);_keyColors[pitchIndex]=left;_keyColorsRight[pitchIndex]=right;_keyColorSpans[pitchIndex].Add(new(noteEnd,left,right));}
	            LastNoteCount++;
	            // Bin range: floor of the start and ceiling of the end, with at least one bin per
	            // note. For example, with a 2.37 s window and 400 bins, a note from 0.5 s to 0.6 s
	            // into the window paints bins 84 to 102 (end exclusive). The lane index
	            // row*count+pitch matches ResolveLane below.
	            if(IsDensitySimplified){int firstBin=Math.Clamp((int)Math.Floor(((double)note.TimeUs-(double)windowStart)/windowDuration*densityBins),0,densityBins-1);int lastBin=Math.Clamp((int)Math.Ceiling(((double)noteEnd-(double)windowStart)/windowDuration*densityBins),firstBin+1,densityBins);int channelIndex=Math.Clamp(note.Channel,0,15);int row=_visualizePitchBends?_densityChannelRows[channelIndex]:0;_density.Paint(row*_visibleSourcePitchCount+pitchIndex,firstBin,lastBin,GetLayerKey(note,i,_blackNotesAbove));}
	            else _layeredNotes.Add(new(GetLayerKey(note,i,_blackNotesAbove),pitchIndex,note.Channel,Math.Max(note.TimeUs,windowStart),Math.Min(noteEnd,windowEnd),left,right));
	        }
	        // End lists must be sorted for UpperBound, and the colour tree must be rebuilt for
	        // FindActiveColor, before the next ResolveKeyLights.
	        for(int pitch=0;pitch<_visibleSourcePitchCount;pitch++){if(_showKeyboard){if(!_keyEndsOrdered[pitch])_keyEnds[pitch].Sort();BuildColorTree(pitch);}
	            // Density readout walks each lane's bins and turns each run of equal layer keys
	            // into one span. The extra step at bin==densityBins reads as 0 and flushes the
	            // last run. A key of 0 means an empty bin; real keys are never 0, because their
	            // low word is index+1.
	            if(IsDensitySimplified)for(int channelIndex=0;channelIndex<_densityChannelCount;channelIndex++){int start=0;ulong active=0;var spans=_density.ResolveLane(channelIndex*_visibleSourcePitchCount+pitch);
	                for(int bin=0;bin<=densityBins;bin++){ulong current=bin<densityBins?spans[bin]:0;if(current==active)continue;
	                    // The layer key's low word gives the source note index, which supplies the
	                    // span's colours. Span times map bin edges back onto the window.
	                    if(active!=0){var note=notes[GetLayerSourceIndex(active)];var (left,right)=GetNoteColors(note);_layeredNotes.Add(new(active,pitch,_densityChannels[channelIndex],windowStart+(long)(windowDuration*start/densityBins),windowStart+(long)(windowDuration*bin/densityBins),left,right));}
	                    start=bin;active=current;}}}
	        // Sorting by layer puts higher tracks, then black keys, later in the buffer, so they
	        // draw on top. The cache is only marked valid after the upload.
	        _layeredNotes.Sort();foreach(var entry in _layeredNotes)AddNote(entry.Pitch,entry.Channel,entry.StartUs,entry.EndUs,entry.Left,entry.Right);Upload(_noteBuffer,_notes,_noteCount);LastUploadedNoteBytes=(long)_noteCount*InstanceBytes;LastWindowBuildMilliseconds=Stopwatch.GetElapsedTime(buildStart).TotalMilliseconds;_cacheValid=true;
	    }
	    /// <summary>
	    /// One bin per 2 px of note field, at least 64. The upper limit is 2160 divided by the
	    /// channel rows. For example, height 1080 and strike 162 give 459 bins with one channel;
	    /// with 8 channels the cap lowers this to 270.
	    /// </summary>
	    private int DensityBinCount(float strike,int channels)=>Math.Clamp((int)Math.Ceiling((_height-strike)/2f),64,2160/Math.Clamp(channels,1,16));
	    /// <summary>
	    /// Density mode is used above 32,768 instances, or above 512 instances when notes would
	    /// cover the field more than 8 times over.
	    /// </summary>
	    internal static bool ShouldUseDensity(long displayedNoteCount,double projectedCoverage)=>displayedNoteCount>DetailedNoteLimit||(displayedNoteCount>512&&projectedCoverage>8);
	    /// <summary>
	    /// Key layout: track index in bits 33 and up, a black-key flag in bit 32 (only when
	    /// blackNotesAbove), and sourceIndex+1 in the low 32 bits. For example, track 2, a black
	    /// key and index 5 give (2&lt;&lt;33)|(1&lt;&lt;32)|6. Negative tracks count as 0.
	    /// </summary>
	    internal static ulong GetLayerKey(in MidiTimedEvent note,int sourceIndex,bool blackNotesAbove)=>(ulong)(uint)Math.Max(0,note.TrackIndex)<<33|(blackNotesAbove&&SynthesiaNeonKeyLayout.IsBlack(note.Note)?1UL<<32:0)|(uint)(sourceIndex+1);
	    /// <summary>
	    /// Reverses the +1 in GetLayerKey. checked throws if the low word does not fit in an int.
	    /// </summary>
	    internal static int GetLayerSourceIndex(ulong layer)=>checked((int)((layer&0xFFFF_FFFFUL)-1));
	    /// <summary>
	    /// Emits one instance per duplicate. Copies are offset by whole source blocks when the
	    /// source layout is duplicated, and skipped past the last display key. The y and height
	    /// slots carry start and end in seconds from _cachedAtUs. kind is 0 for white and 1 for
	    /// black, the sprite slot carries the outline flag, and the metadata slot carries
	    /// pitch*16+channel for the shader's bend lookup.
	    /// </summary>
	    private void AddNote(int pitch,int channel,long startUs,long endUs,Color4 left,Color4 right){bool black=SynthesiaNeonKeyLayout.IsBlack(pitch);for(int duplicate=0;duplicate<_duplicateCount;duplicate++){int renderedPitch=pitch+(_duplicateSourceLayout?duplicate*_sourceNoteCount:0);if(renderedPitch>=_layout.DisplayKeyCount)continue;EnsureCapacity(ref _notes,_noteCount+1);WriteInstance(_notes,_noteCount++,_layout.X[renderedPitch],(float)((startUs-_cachedAtUs)/1_000_000.0),_layout.Width[renderedPitch],(float)((endUs-_cachedAtUs)/1_000_000.0),left,right,black?1:0,_settings.NoteOutlines?1:0,0,pitch*16+Math.Clamp(channel,0,15));}}
    /// <summary>
    /// held = starts ≤ now minus ends ≤ now. When nothing is held, light fades from the last end;
    /// for example, 60 ms after it the light is 0.5. The colour comes from the latest started span
    /// still active. Failing that, the span active just before the last release is used, so a
    /// fading key keeps its colour; otherwise the key is white.
    /// </summary>
    private void ResolveKeyLights(long nowUs){for(int i=0;i<_visibleSourcePitchCount;i++){var starts=_keyStarts[i];var ends=_keyEnds[i];int ended=UpperBound(ends,nowUs),held=UpperBound(starts,nowUs)-ended;float light=held>0?1:0;int started=UpperBound(starts,nowUs),color=FindActiveColor(i,0,starts.Count,started,nowUs);if(color<0&&ended>0)color=FindActiveColor(i,0,starts.Count,started,ends[ended-1]-1);if(color>=0){_keyColors[i]=_keyColorSpans[i][color].Left;_keyColorsRight[i]=_keyColorSpans[i][color].Right;}else _keyColors[i]=_keyColorsRight[i]=Color4.White;if(held==0&&ended>0)light=(float)Math.Clamp(1-(nowUs-ends[ended-1])/(double)ReleaseFadeUs,0,1);_keyLight[i]=light;}}
    /// <summary>
    /// Vertical lines sit at each white key's left edge, 0.65*scale px wide, converted to a width
    /// fraction with a floor of 0.0001. Horizontal lines map a time to a pixel y of strike + (t −
    /// now) × field height / fall. Bar lines are thicker and more opaque than beat lines.
    /// </summary>
    private void AddGrid(long nowUs,float strike,float scale,long effectiveNoteFallUs){var line=new Color4(23f/255f,23f/255f,23f/255f,.6f);for(int i=0;i<_layout.DisplayKeyCount;i++)if(!SynthesiaNeonKeyLayout.IsBlack(_layout.GeometryPitch(i)))AddSolid(_layout.X[i],strike,MathF.Max(.65f*scale/_width,.0001f),_height-strike,line);_grid.FillGrid(nowUs,SaturatingAdd(nowUs,effectiveNoteFallUs),_gridLines);double fallPerUs=(double)(_height-strike)/effectiveNoteFallUs;foreach(var gridLine in _gridLines){float y=strike+(float)(((double)gridLine.TimeUs-nowUs)*fallPerUs);AddSolid(0,y,1,Math.Max(.65f,scale*(gridLine.IsBar?.85f:.6f)),new Color4(23f/255f,23f/255f,23f/255f,gridLine.IsBar?.85f:.5f));}}
    /// <summary>
    /// WhitePart maps C, D, E, F, G, A to sprites 0–5 and everything else to 6; BlackPart maps C#,
    /// D#, F#, G# to 0–3 and the rest to 4. PrepareEdgeSprites fills only the first and last
    /// display keys, and only when they are white. The outer slice of each uses the whole-key
    /// sprite.
    /// </summary>
    private static int WhitePart(int pitch)=>(pitch%12)switch{0=>0,2=>1,4=>2,5=>3,7=>4,9=>5,_=>6};private static int BlackPart(int pitch)=>(pitch%12)switch{1=>0,3=>1,6=>2,8=>3,_=>4};private static float WhiteSplit(int pitch)=>pitch%.5f;private void PrepareEdgeSprites(){for(int i=0;i<_layout.DisplayKeyCount;i++){int pitch=_layout.GeometryPitch(i);if(SynthesiaNeonKeyLayout.IsBlack(pitch))continue;bool first=i==0,last=i==_layout.DisplayKeyCount-1;if(!(first||last))continue;int part=WhitePart(pitch);float split=WhiteSplit(pitch);_whiteEdgeSprites[i,0]=_assets.TrySlice(first?_assets.WhiteWhole:_assets.WhiteKey[part],0,split);_whiteEdgeSprites[i,1]=_assets.TrySlice(last?_assets.WhiteWhole:_assets.WhiteKey[part],split,1);_whiteEdgeSprites[i,2]=_assets.TrySlice(first?_assets.WhiteWholePressed:_assets.WhitePressed[part],0,split);_whiteEdgeSprites[i,3]=_assets.TrySlice(last?_assets.WhiteWholePressed:_assets.WhitePressed[part],split,1);}}
    private void AddKeyboard(float strike,float scale){bool glow=_settings.KeyboardStyle.StartsWith("Glow",StringComparison.Ordinal),seven=_settings.KeyboardStyle=="Synthesia 7",eight=_settings.KeyboardStyle=="Synthesia 8";
        // White keys span y from 0 up to whiteY; y is 0 at the bottom in this shader. The bar
        // above them takes 2% of the keyboard height for Glow styles, 7% for Synthesia 8 and 5%
        // otherwise.
        float whiteH=strike*(glow?.02f:seven?.05f:eight?.07f:.05f),whiteY=strike-whiteH;
        // A negative SourcePitch marks a display key with no source pitch: it stays unlit and
        // white.
        for(int displayIndex=0;displayIndex<_layout.DisplayKeyCount;displayIndex++){int pitch=_layout.GeometryPitch(displayIndex);if(SynthesiaNeonKeyLayout.IsBlack(pitch))continue;int part=WhitePart(pitch);int sourcePitch=_layout.SourcePitch(displayIndex);float x=_layout.X[displayIndex],width=_layout.Width[displayIndex];float lit=_settings.KeyboardLighting&&sourcePitch>=0?_keyLight[sourcePitch]:0;Color4 leftColor=sourcePitch>=0?_keyColors[sourcePitch]:Color4.White,rightColor=sourcePitch>=0?_keyColorsRight[sourcePitch]:Color4.White;
            // The edge keys are drawn as two sliced halves that meet at the mixed colour, so the
            // gradient stays continuous across the split.
            if(displayIndex==0||displayIndex==_layout.DisplayKeyCount-1){float split=WhiteSplit(pitch);Color4 middle=Mix(leftColor,rightColor,split);
                AddSprite(x,0,width*split,whiteY,_whiteEdgeSprites[displayIndex,0],WhiteKeyTint,WhiteKeyTint);AddSprite(x+width*split,0,width*(1-split),whiteY,_whiteEdgeSprites[displayIndex,1],WhiteKeyTint,WhiteKeyTint);
                if(lit>0){AddSprite(x,0,width*split,whiteY,_whiteEdgeSprites[displayIndex,2],WithAlpha(leftColor,lit),WithAlpha(middle,lit));AddSprite(x+width*split,0,width*(1-split),whiteY,_whiteEdgeSprites[displayIndex,3],WithAlpha(middle,lit),WithAlpha(rightColor,lit));}
            } else {AddSprite(x,0,width,whiteY,_assets.WhiteKey[part],WhiteKeyTint,WhiteKeyTint);if(lit>0)AddSprite(x,0,width,whiteY,_assets.WhitePressed[part],WithAlpha(leftColor,lit),WithAlpha(rightColor,lit));}
            // A white key directly above a black key gets a shadow from the black key's overhang,
            // using the pressed variant when the key below is lit. The width comes from the
            // sprite's aspect at whiteY height, converted to a fraction and capped at the key
            // width. Otherwise the first key can get the large shadow.
            if(_assets.ShadowUnpressed>=0&&ShouldDrawBlackKeyShadow(pitch,0)){int lowerPitch=pitch-1,shadowSprite=lowerPitch<_sourceNoteCount&&_keyLight[lowerPitch]>0?_assets.ShadowPressed:_assets.ShadowUnpressed;float shadowWidth=whiteY*_assets.AspectRatio(shadowSprite)/_width;AddSprite(x,0,Math.Min(width,shadowWidth),whiteY,shadowSprite,Color4.White,Color4.White);}
            else if(_assets.ShadowLarge>=0&&displayIndex==0)AddSprite(x,0,Math.Min(width,whiteY*_assets.AspectRatio(_assets.ShadowLarge)/_width),whiteY,_assets.ShadowLarge,Color4.White,Color4.White);}
	        // The bar spans the full width above the white keys.
	        AddSprite(0,whiteY,1,whiteH,_assets.Bar,Color4.White,Color4.White);
        // Black keys are drawn in a second loop, so they always cover the white keys and shadows.
        for(int displayIndex=0;displayIndex<_layout.DisplayKeyCount;displayIndex++){int pitch=_layout.GeometryPitch(displayIndex);if(!SynthesiaNeonKeyLayout.IsBlack(pitch))continue;int part=BlackPart(pitch);int sourcePitch=_layout.SourcePitch(displayIndex);float lit=_settings.KeyboardLighting&&sourcePitch>=0?_keyLight[sourcePitch]:0;Color4 leftColor=sourcePitch>=0?_keyColors[sourcePitch]:Color4.White,rightColor=sourcePitch>=0?_keyColorsRight[sourcePitch]:Color4.White;
            // The black key top sits above the bar by 2.3% of the keyboard height for Synthesia 8,
            // 0 for Synthesia 7, and otherwise 1.5% minus 0.9%×light, so a lit key dips. The key
            // reaches down to height, which is the keyboard height divided by 2.5 or 2.9.
            float blackY=whiteY+strike*(eight?.023f:seven?0:.015f-.009f*lit),height=strike/(seven?2.5f:2.9f);(float x,float width)=ExpandBlackKeyBounds(_layout.X[displayIndex],_layout.Width[displayIndex],_width);
            AddSprite(x,height,width,blackY-height,_assets.BlackKey[part],Color4.White,Color4.White);if(_settings.KeyboardLighting&&lit>0)AddSprite(x,height,width,blackY-height,_assets.BlackPressed[part],WithAlpha(leftColor,lit),WithAlpha(rightColor,lit));}
    }
    /// <summary>
    /// Returns without drawing unless lighting, glow and a positive intensity are all set.
    /// </summary>
    private void AddKeyGlows(float strike,float scale){if(!_settings.KeyboardLighting||!_settings.KeyboardGlowEnabled||_settings.KeyboardGlowIntensity<=0)return;
        // Two glows per lit key: a tall halo centred at 58% of the keyboard height, and a smaller
        // flare on the strike line. Width and height are in pixels here and are converted by
        // AddGlow. Alpha scales each colour's own alpha by light × intensity × 0.7 or 1.1.
        for(int displayIndex=0;displayIndex<_layout.DisplayKeyCount;displayIndex++){int sourcePitch=_layout.SourcePitch(displayIndex);if(sourcePitch<0)continue;float light=_keyLight[sourcePitch]*(float)_settings.KeyboardGlowIntensity;if(light<=0)continue;float keyWidth=_layout.Width[displayIndex]*_width,width=Math.Min(keyWidth*2.6f,strike*.85f),height=Math.Min(strike*.55f,Math.Max(18*scale,keyWidth*2.2f)),center=_layout.X[displayIndex]+_layout.Width[displayIndex]/2f;var left=_keyColors[sourcePitch];var right=_keyColorsRight[sourcePitch];AddGlow(center,strike*.58f,width*2,strike*1.5f,WithAlpha(left,left.A*light*.7f),WithAlpha(right,right.A*light*.7f));AddGlow(center,strike,width*1.65f,height,WithAlpha(left,left.A*light*1.1f),WithAlpha(right,right.A*light*1.1f));}}
    private void AddContacts(long nowUs,float strike,float scale){for(int displayIndex=0;displayIndex<_layout.DisplayKeyCount;displayIndex++){int sourcePitch=_layout.SourcePitch(displayIndex);if(sourcePitch<0)continue;float light=_keyLight[sourcePitch];if(light<=0)continue;float keyWidth=_layout.Width[displayIndex]*_width,center=_layout.X[displayIndex]+_layout.Width[displayIndex]/2f;var left=_keyColors[sourcePitch];var right=_keyColorsRight[sourcePitch];
        // Each lit key gets 3 sparks on a 240 ms sawtooth. Their phases are spread by a
        // golden-ratio step per key and a third per particle. For example, key 0, particle 0 at
        // 120 ms has progress 0.5 and alpha light×0.325. A sine of the indices sets the sideways
        // drift and the rotation, and sparks rise above the strike line while shrinking and
        // fading.
        if(_settings.ShowParticles)for(int particle=0;particle<3;particle++){double time=nowUs/240_000.0+displayIndex*.61803398875+particle/3.0;float progress=(float)(time-Math.Floor(time));float alpha=light*(1-progress)*.65f;float side=MathF.Sin(displayIndex*2.1f+particle*4.7f),size=Math.Max(5*scale,keyWidth*(.6f-progress*.25f));float x=center+side*progress*keyWidth*.7f/_width,y=strike+progress*Math.Max(keyWidth*1.6f,35*scale);AddSprite(x-size/(2*_width),y-size/2,size/_width,size,_assets.Spark,WithAlpha(left,alpha),WithAlpha(right,alpha),side*progress);}}}
    /// <summary>
    /// True for a white pitch above lowestPitch whose lower neighbour is black, which is where a
    /// black key's overhang would cast a shadow.
    /// </summary>
    internal static bool ShouldDrawBlackKeyShadow(int pitch,int lowestPitch)=>pitch>lowestPitch&&!SynthesiaNeonKeyLayout.IsBlack(pitch)&&SynthesiaNeonKeyLayout.IsBlack(pitch-1);
    /// <summary>
    /// Black keys are widened by 1.5 px on each side, converted to a width fraction; at 1920 px
    /// that is about 0.00078. A zero viewport width gives no widening. AddSprite writes kind 2
    /// (textured) and AddSolid kind 3, which the fragment shader fills without sampling the atlas.
    /// </summary>
    internal static (float X,float Width) ExpandBlackKeyBounds(float x,float width,int viewportWidth){float overhang=viewportWidth>0?BlackKeySeamOverlapPixels/viewportWidth:0;return(x-overhang,width+overhang*2);}private void AddSprite(float x,float y,float width,float height,int sprite,Color4 left,Color4 right,float rotation=0){EnsureCapacity(ref _decorations,_decorationCount+1);WriteInstance(_decorations,_decorationCount++,x,y,width,height,left,right,2,sprite,rotation);}private void AddSolid(float x,float y,float width,float height,Color4 color){EnsureCapacity(ref _decorations,_decorationCount+1);WriteInstance(_decorations,_decorationCount++,x,y,width,height,color,color,3,0,0);}
    /// <summary>
    /// Kind 4 is shaded as a Gaussian falloff that fades to nothing at the quad edge. The centre is
    /// converted to the left edge; x is given as a fraction and the width in pixels.
    /// </summary>
    private void AddGlow(float centerX,float centerY,float width,float height,Color4 left,Color4 right){EnsureCapacity(ref _decorations,_decorationCount+1);WriteInstance(_decorations,_decorationCount++,centerX-width/(2*_width),centerY-height/2,width/_width,height,left,right,4,0,0);}
    /// <summary>
    /// Decorations always use the untimed path, and the batch is uploaded just before drawing. A
    /// live colour from the engine overrides the palette and tints both sides alike; otherwise the
    /// palette gives a per-track, per-channel gradient.
    /// </summary>
    private void DrawDecorations(){if(_decorationCount==0)return;GL.Uniform1(_timedUniform,0);GL.BindVertexArray(_decorationVao);Upload(_decorationBuffer,_decorations,_decorationCount);GL.DrawArraysInstanced(PrimitiveType.TriangleStrip,0,4,_decorationCount);}internal (Color4 Left,Color4 Right) GetNoteColors(in MidiTimedEvent note){if(_engine.TryGetLiveColour(note,out var colour)){var liveColour=new Color4(colour.R/255f,colour.G/255f,colour.B/255f,colour.A/255f);return(liveColour,liveColour);}var gradient=_palette.GetGradient(note.TrackIndex,note.Channel);return(ToColor4(gradient.Left),ToColor4(gradient.Right));}
    private static Color4 ToColor4(MidiXPaletteColor color)=>new(color.R/255f,color.G/255f,color.B/255f,color.A/255f);
    private readonly record struct KeyColorSpan(long EndUs,Color4 Left,Color4 Right);
    /// <summary>
    /// The tree array is reused when it is already big enough. It forms an implicit balanced tree
    /// over span indices, with the root at the middle of [0, count).
    /// </summary>
    private void BuildColorTree(int pitch){var spans=_keyColorSpans[pitch];if(_keyColorEndTree[pitch].Length<spans.Count)_keyColorEndTree[pitch]=new long[spans.Count];if(spans.Count>0)BuildColorSubtree(pitch,0,spans.Count);}
    /// <summary>
    /// Returns the largest EndUs in [start, end), or long.MinValue when the range is empty, and
    /// stores it at the midpoint. For example, ends [5, 9, 3] store 9 at index 1, 5 at index 0 and
    /// 3 at index 2.
    /// </summary>
    private long BuildColorSubtree(int pitch,int start,int end){if(start>=end)return long.MinValue;int middle=start+((end-start)>>1);long value=Math.Max(_keyColorSpans[pitch][middle].EndUs,Math.Max(BuildColorSubtree(pitch,start,middle),BuildColorSubtree(pitch,middle+1,end)));_keyColorEndTree[pitch][middle]=value;return value;}
    /// <summary>
    /// Finds the highest span index below started whose EndUs is after nowUs, or -1 if there is
    /// none. A subtree is skipped when its stored maximum has already ended or when it starts at or
    /// past started. The right side is searched first so the latest span wins.
    /// </summary>
    private int FindActiveColor(int pitch,int start,int end,int started,long nowUs){if(start>=end||start>=started)return-1;int middle=start+((end-start)>>1);if(_keyColorEndTree[pitch][middle]<=nowUs)return-1;int found=FindActiveColor(pitch,middle+1,end,started,nowUs);if(found>=0)return found;if(middle<started&&_keyColorSpans[pitch][middle].EndUs>nowUs)return middle;return FindActiveColor(pitch,start,middle,started,nowUs);}
    /// <summary>
    /// The layout matches the four vertex attributes: rect, left colour, right colour, then kind,
    /// sprite, metadata and rotation.
    /// </summary>
    private static void WriteInstance(float[] buffer,int index,float x,float y,float width,float height,Color4 left,Color4 right,float kind,float sprite,float rotation,float metadata=0){int offset=index*InstanceFloats;buffer[offset]=x;buffer[offset+1]=y;buffer[offset+2]=width;buffer[offset+3]=height;buffer[offset+4]=left.R;buffer[offset+5]=left.G;buffer[offset+6]=left.B;buffer[offset+7]=left.A;buffer[offset+8]=right.R;buffer[offset+9]=right.G;buffer[offset+10]=right.B;buffer[offset+11]=right.A;buffer[offset+12]=kind;buffer[offset+13]=sprite;buffer[offset+14]=metadata;buffer[offset+15]=rotation;}
    /// <summary>
    /// Growth at least doubles the array, with a floor of 4096 floats, so appending one instance at
    /// a time stays cheap. Upload re-specifies the whole buffer store with exactly count*64 bytes.
    /// </summary>
    private static void EnsureCapacity(ref float[] buffer,int count){var required=checked(count*InstanceFloats);if(buffer.Length<required)Array.Resize(ref buffer,Math.Max(required,Math.Max(4096,buffer.Length*2)));}private static void Upload(int buffer,float[] data,int count){GL.BindBuffer(BufferTarget.ArrayBuffer,buffer);GL.BufferData(BufferTarget.ArrayBuffer,count*InstanceBytes,data,BufferUsageHint.StreamDraw);}
    /// <summary>
    /// Four vec4 attributes with a 64-byte stride and a divisor of 1, so each value advances per
    /// instance. Quad corners come from gl_VertexID in the shader, so no per-vertex buffer is
    /// needed.
    /// </summary>
    private static void CreateInstanceBuffer(out int vao,out int buffer){GL.GenVertexArrays(1,out vao);GL.BindVertexArray(vao);GL.GenBuffers(1,out buffer);GL.BindBuffer(BufferTarget.ArrayBuffer,buffer);for(int i=0;i<4;i++){GL.EnableVertexAttribArray(i);GL.VertexAttribPointer(i,4,VertexAttribPointerType.Float,false,InstanceBytes,i*16);GL.VertexAttribDivisor(i,1);}}
    /// <summary>
    /// In the vertex shader, timed notes that end before uClock or start after uClock+uFall are
    /// moved off-screen at (2, 2). Other notes have times mapped to pixel y and are clamped 16 px
    /// past the strike and the top. Pitch bends shift x by the difference in interpolated key
    /// centres. The fragment shader discards timed fragments below the strike line and builds notes
    /// from top, body and bottom sprites with a rounded-rectangle edge. Shaders are deleted after
    /// linking either way; a link failure deletes the program and throws with the log.
    /// </summary>
    private static int CreateProgram(){int vertex=0,fragment=0,program=0;try{vertex=Compile(ShaderType.VertexShader,"""
#version 330 core
layout(location=0) in vec4 rect;
layout(location=1) in vec4 colorLeft;
layout(location=2) in vec4 colorRight;
layout(location=3) in vec4 parameters;
uniform vec2 uViewport;
uniform vec2 uAtlasSize;
uniform float uClock, uFall, uStrike;
uniform int uTimed, uVisualizePitchBends, uPitchCenterCount;
uniform vec4 uSprites[96];
uniform int uNoteSprites[6];
uniform vec4 uPitchBends[4];
uniform vec4 uPitchCenters[128];
out vec2 local;
flat out vec2 size;
flat out vec4 leftTint, rightTint, instance, spriteBounds, noteTopBounds, noteBottomBounds;
float storedPitchCenter(int pitch) {
    return uPitchCenters[pitch / 4][pitch % 4];
}
float pitchCenter(float pitch) {
    int last = uPitchCenterCount - 1;
    if (pitch < 0.0) return storedPitchCenter(0) + pitch * (storedPitchCenter(1) - storedPitchCenter(0));
    if (pitch > float(last)) return storedPitchCenter(last) + (pitch - float(last)) * (storedPitchCenter(last) - storedPitchCenter(last - 1));
    int lower = int(floor(pitch));
    return mix(storedPitchCenter(lower), storedPitchCenter(min(lower + 1, last)), fract(pitch));
}
void main() {
    vec2 corner = vec2(float(gl_VertexID & 1), float(gl_VertexID >> 1));
    int kind=int(parameters.x+0.5);
    int sprite=kind<2 ? uNoteSprites[kind*3] : int(parameters.y+0.5);
    spriteBounds=uSprites[sprite];
    noteTopBounds=kind<2 ? uSprites[uNoteSprites[kind*3+1]] : spriteBounds;
    noteBottomBounds=kind<2 ? uSprites[uNoteSprites[kind*3+2]] : spriteBounds;
    float y = rect.y;
    float h = rect.w;
    float x = rect.x*uViewport.x;
    float w = rect.z*uViewport.x;
    instance=parameters;
    if (uTimed == 1) {
        if (uVisualizePitchBends == 1) {
            int noteId = int(parameters.z + 0.5);
            int pitch = noteId / 16, channel = noteId % 16;
            float bend = uPitchBends[channel / 4][channel % 4];
            x += (pitchCenter(float(pitch) + bend) - storedPitchCenter(pitch)) * uViewport.x;
        }
        if (rect.w <= uClock || rect.y >= uClock + uFall) {
            gl_Position = vec4(2.0,2.0,0.0,1.0);
            local=vec2(0.0); size=vec2(1.0);
            leftTint=colorLeft; rightTint=colorRight;
            return;
        }
        float factor = (uViewport.y - uStrike) / uFall;
        y = max(uStrike - 16.0, uStrike + (rect.y-uClock)*factor);
        float top = min(uViewport.y + 16.0, uStrike + (rect.w-uClock)*factor);
        h = max(0.85, top-y);
        float scale=max(0.5,uViewport.y/900.0);
        float inset=min(0.7*scale,w*0.07);
        x+=inset; w-=inset*2.0;
    }
    size=vec2(w, h);
    float pad=kind<2 ? max(3.0, uViewport.y/900.0*5.0) : 1.0;
    local=corner*(size+2.0*pad)-pad;
    vec2 center=vec2(x,y)+size*0.5;
    vec2 rotated=local-size*0.5;
    float sine=sin(parameters.w), cosine=cos(parameters.w);
    rotated=mat2(cosine,-sine,sine,cosine)*rotated;
    vec2 p=center+rotated;
    gl_Position=vec4(p/uViewport*2.0-1.0,0.0,1.0);
    leftTint=colorLeft;
    rightTint=colorRight;
}
""");fragment=Compile(ShaderType.FragmentShader,"""
#version 330 core
in vec2 local;
flat in vec2 size;
flat in vec4 leftTint, rightTint, instance, spriteBounds, noteTopBounds, noteBottomBounds;
uniform sampler2D uAtlas;
uniform vec2 uAtlasSize;
uniform float uStrike;
uniform int uTimed, uAA;
out vec4 fragColor;
void main() {
    if (uTimed==1 && gl_FragCoord.y<uStrike) discard;
    int kind=int(instance.x+0.5);
    vec2 uv=clamp(local/max(size,vec2(1.0)),0.0,1.0);
    vec4 bounds=spriteBounds;
    float verticalUv=1.0-uv.y;
    if(kind<2) {
        float topAspect=noteTopBounds.z*uAtlasSize.x/(noteTopBounds.w*uAtlasSize.y);
        float bottomAspect=noteBottomBounds.z*uAtlasSize.x/(noteBottomBounds.w*uAtlasSize.y);
        float topHeight=min(size.y*0.49,size.x/topAspect);
        float bottomHeight=min(size.y*0.49,size.x/bottomAspect);
        if(local.y>size.y-topHeight) {
            bounds=noteTopBounds;
            verticalUv=clamp((size.y-local.y)/max(topHeight,1.0),0.0,1.0);
        } else if(local.y<bottomHeight) {
            bounds=noteBottomBounds;
            verticalUv=clamp(1.0-local.y/max(bottomHeight,1.0),0.0,1.0);
        }
    }
    vec2 atlasUv=bounds.xy+vec2(uv.x,verticalUv)*bounds.zw;
    vec4 texel=kind>=3 ? vec4(1.0) : texture(uAtlas,atlasUv);
    float across=clamp(local.x/max(size.x,1.0),0.0,1.0);
    vec4 tint=mix(leftTint,rightTint,across);
    float coverage=texel.a;
    if(kind==4) {
        vec2 radius=local/max(size,vec2(1.0))*2.0-1.0;
        float distanceSquared=dot(radius,radius);
        coverage=exp(-4.0*distanceSquared)*(1.0-smoothstep(0.55,1.0,distanceSquared));
    }
    if(kind<2) {
        float radius=min(4.0,min(size.x*0.2,size.y*0.2));
        vec2 q=abs(local-size*0.5)-(size*0.5-radius);
        float sdfDistance=length(max(q,0.0))+min(max(q.x,q.y),0.0)-radius;
        float aa=uAA==1 ? max(fwidth(sdfDistance),0.65) : 0.01;
        float body=1.0-smoothstep(-aa*0.5,aa*0.5,sdfDistance);
        if(instance.y>0.5) {
            float edge=1.0-smoothstep(0.5,1.5,abs(sdfDistance));
            texel.rgb=mix(texel.rgb,vec3(0.12),edge*0.65);
        }
        coverage*=body;
    }
    if(coverage<0.002) discard;
    vec3 color=texel.rgb*tint.rgb;
    fragColor=vec4(color,coverage*tint.a);
}
""");program=GL.CreateProgram();GL.AttachShader(program,vertex);GL.AttachShader(program,fragment);GL.LinkProgram(program);GL.GetProgram(program,GetProgramParameterName.LinkStatus,out int ok);if(ok==0)throw new InvalidOperationException("Synthesia Neon shader link failed: "+GL.GetProgramInfoLog(program));return program;}catch{if(program!=0)GL.DeleteProgram(program);throw;}finally{if(vertex!=0)GL.DeleteShader(vertex);if(fragment!=0)GL.DeleteShader(fragment);}}private static int Compile(ShaderType type,string source){int shader=GL.CreateShader(type);GL.ShaderSource(shader,source);GL.CompileShader(shader);GL.GetShader(shader,ShaderParameter.CompileStatus,out int ok);if(ok!=0)return shader;string log=GL.GetShaderInfoLog(shader);GL.DeleteShader(shader);throw new InvalidOperationException("Synthesia Neon shader compilation failed: "+log);}
    /// <summary>
    /// Each handle is deleted only if non-zero and then reset to 0, so a second call skips them.
    /// Clearing _initialized and _cacheValid stops RenderAt from drawing.
    /// </summary>
    public void Dispose(){if(_noteVao!=0){GL.DeleteVertexArray(_noteVao);_noteVao=0;}if(_decorationVao!=0){GL.DeleteVertexArray(_decorationVao);_decorationVao=0;}if(_noteBuffer!=0){GL.DeleteBuffer(_noteBuffer);_noteBuffer=0;}if(_decorationBuffer!=0){GL.DeleteBuffer(_decorationBuffer);_decorationBuffer=0;}if(_program!=0){GL.DeleteProgram(_program);_program=0;}_watermark.Dispose();_assets.Dispose();_initialized=false;_cacheValid=false;}
    /// <summary>
    /// Negative durations count as zero, so the end is never before the start.
    /// </summary>
    internal static long NoteEnd(in MidiTimedEvent note)=>SaturatingAdd(note.TimeUs,Math.Max(0L,note.DurationUs));
    internal static long SaturatingAdd(long value,long increment)
    {
        if(increment==0)return value;
        if(increment>0){
            // Clamps instead of wrapping; for example, long.MaxValue − 10 plus 100 gives
            // long.MaxValue.
            if(value>long.MaxValue-increment)return long.MaxValue;
            return value+increment;
        }
        // The same check for negative increments, clamping at long.MinValue.
        if(value<long.MinValue-increment)return long.MinValue;
        return value+increment;
    }
    /// <summary>
    /// Returns the number of values ≤ time in a sorted list. For example, [1, 3, 3, 7] with time 3
    /// gives 3. The span view avoids copying the list.
    /// </summary>
    internal static int UpperBound(List<long> values,long time){Span<long> list=CollectionsMarshal.AsSpan(values);int left=0,right=list.Length;while(left<right){int middle=left+((right-left)>>1);if(list[middle]<=time)left=middle+1;else right=middle;}return left;}
	    /// <summary>
	    /// Moves red and green toward 1 and scales blue down by the same amount. For example, (0.2,
	    /// 0.2, 0.8) with 0.5 gives (0.6, 0.6, 0.4).
	    /// </summary>
	    private static Color4 Highlight(Color4 color,float amount)=>new(color.R+(1-color.R)*amount,color.G+(1-color.G)*amount,color.B*(1-amount),color.A);
    /// <summary>
    /// Uses SkiaSharp's colour parser and falls back when the string does not parse.
    /// </summary>
    private static Color4 ParseColor(string value,Color4 fallback)=>SkiaSharp.SKColor.TryParse(value,out var c)?new Color4(c.Red/255f,c.Green/255f,c.Blue/255f,c.Alpha/255f):fallback;
    /// <summary>
    /// Unpressed white keys are drawn at 68% grey, so lit tints stand out against them.
    /// </summary>
    private static readonly Color4 WhiteKeyTint=new(UnpressedWhiteKeyTint,UnpressedWhiteKeyTint,UnpressedWhiteKeyTint,1f);
	    private static Color4 Mix(Color4 a,Color4 b,float t)=>new(a.R+(b.R-a.R)*t,a.G+(b.G-a.G)*t,a.B+(b.B-a.B)*t,a.A+(b.A-a.A)*t);
    /// <summary>
    /// Replaces the alpha rather than multiplying it, so callers pass the final alpha.
    /// </summary>
    private static Color4 WithAlpha(Color4 color,float alpha)=>new(color.R,color.G,color.B,alpha);
    /// <summary>
    /// Orders by layer key, then start, pitch and channel. Density spans, which may share a layer
    /// key, therefore still sort in a fixed order.
    /// </summary>
    private readonly record struct LayeredNote(ulong Layer,int Pitch,int Channel,long StartUs,long EndUs,Color4 Left,Color4 Right):IComparable<LayeredNote>{public int CompareTo(LayeredNote other){int result=Layer.CompareTo(other.Layer);if(result!=0)return result;result=StartUs.CompareTo(other.StartUs);if(result!=0)return result;result=Pitch.CompareTo(other.Pitch);return result!=0?result:Channel.CompareTo(other.Channel);}}
}
