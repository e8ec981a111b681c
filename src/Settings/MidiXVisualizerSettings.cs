using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using TORLARIA.Core.MidiX.Audio;

namespace TORLARIA.Core.MidiX.Settings;

public sealed class MidiXVisualizerSettings
{
    private const int DefaultKeyWidth = 128;
    private const int ExtendedSourceNoteCount = 256;
    private const long DefaultNoteFallUs = 1_800_000;
    private const double DefaultNoteBorderWidth = 0.8;
    private const string DefaultPaletteName = "Random";
    private const string DefaultNoteCounterText = "Played: {played}/{nc}";
    private const string DefaultNoteCounterBackgroundColor = "#000000";
    private const string DefaultNoteCounterFontFamily = "Arial";
    private const string DefaultNoteCounterMultiplier = "1";
    private static readonly int[] KeyWidthChoices = [128, 256, 512, 1024];

    private bool _visualizePitchBends;
    /// <summary>
    /// Set by any write to VisualizePitchBends, including one from JSON. Normalize only migrates
    /// the legacy nested flag while this is false, so an explicit shared value always wins.
    /// </summary>
    private bool _visualizePitchBendsAssigned;

    public MidiXRendererKind Renderer { get; set; } = MidiXRendererKind.Pfa;

    /// <summary>
    /// Base fall time in microseconds. With FollowMidiTempo it is scaled by
    /// ResolveEffectiveNoteFallUs.
    /// </summary>
    public long NoteFallUs { get; set; } = DefaultNoteFallUs;

    /// <summary>
    /// Chosen per launch by the caller (true for files, false for live sessions), so it is not
    /// stored: a saved live session cannot switch tempo scaling off for later file playback.
    /// </summary>
    [JsonIgnore]
    public bool FollowMidiTempo { get; set; } = true;

    public int FramesPerSecond { get; set; } = 60;
    public string PaletteName { get; set; } = DefaultPaletteName;
    public double NoteBorderWidth { get; set; } = DefaultNoteBorderWidth;
    public bool BlackNotesAbove { get; set; } = true;
    public bool ShowKeyboard { get; set; } = true;

    public bool VisualizePitchBends
    {
        get => _visualizePitchBends;
        set
        {
            _visualizePitchBends = value;
            _visualizePitchBendsAssigned = true;
        }
    }

    /// <summary>
    /// 0 means no cap on the notes queried per frame. Negative values normalize to 0.
    /// </summary>
    public int VisibleNoteThreshold { get; set; }

    /// <summary>
    /// Display key count, one of AvailableKeyWidths once normalized.
    /// </summary>
    public int KeyboardWidth { get; set; } = DefaultKeyWidth;

    /// <summary>
    /// Repeats the source keyboard across the display instead of leaving keys past the source
    /// unlit.
    /// </summary>
    public bool DuplicateSourceLayout { get; set; } = true;

    public bool ShowParticipantNames { get; set; } = true;
    public string NoteCounterText { get; set; } = DefaultNoteCounterText;
    public string NoteCounterBackgroundColor { get; set; } = DefaultNoteCounterBackgroundColor;
    public string NoteCounterFontFamily { get; set; } = DefaultNoteCounterFontFamily;
    public string NoteCounterMultiplier { get; set; } = DefaultNoteCounterMultiplier;

    /// <summary>
    /// Draws the note counter over the PFA, MIDITrail or Neon renderer. The NoteCounter renderer
    /// itself ignores it.
    /// </summary>
    public bool ShowNoteCounterOverlay { get; set; }

    public SynthesiaNeonSettings SynthesiaNeon { get; set; } = new();

    /// <summary>
    /// JSON properties that this type does not know are kept here and written back on Save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalSettings { get; set; }

    public static IReadOnlyList<int> AvailableKeyWidths => KeyWidthChoices;

    public static string DescribeKeyWidth(int width) =>
        width == DefaultKeyWidth ? $"{width} keys (standard)" : $"{width} keys";

    /// <summary>
    /// Files whose highest note fits in MIDI's 0-127 range use a 128-key source. Higher notes
    /// switch to the extended 256-key source. With no file loaded, 0 gives 128.
    /// </summary>
    public static int GetSourceNoteCount(int maxNote) =>
        maxNote < DefaultKeyWidth ? DefaultKeyWidth : ExtendedSourceNoteCount;

    /// <summary>
    /// The keys of the source drawn in one block: the whole source, or the display width when the
    /// display is narrower.
    /// </summary>
    public static int GetSourceBlockSize(int displayKeyCount, int sourceNoteCount) =>
        Math.Max(1, Math.Min(displayKeyCount, sourceNoteCount));

    /// <summary>
    /// Whole copies of the source that fit the display, at least 1: 512 keys over a 128-note
    /// source give 4. Without duplication, or when the display is narrower than the source, 1.
    /// </summary>
    public static int GetDuplicateCount(int displayKeyCount, int sourceNoteCount, bool duplicateSourceLayout) =>
        duplicateSourceLayout && sourceNoteCount > 0
            ? Math.Max(1, displayKeyCount / sourceNoteCount)
            : 1;

    /// <summary>
    /// Tempo scaling is inversely proportional to the score tempo: 1.8 s at 120 bpm gives 0.18 s
    /// and at 60 bpm 0.36 s. With scaling off, or a tempo that is not a positive finite number,
    /// the base value is returned unchanged. The result is at least 1 µs.
    /// </summary>
    public static long ResolveEffectiveNoteFallUs(long noteFallUs, double tempoBpm, bool followMidiTempo)
    {
        if (!followMidiTempo || !double.IsFinite(tempoBpm) || tempoBpm <= 0)
            return noteFallUs;

        double scaled = Math.Round(noteFallUs * 12d / tempoBpm);
        return scaled >= long.MaxValue ? long.MaxValue : Math.Max(1L, (long)scaled);
    }

    /// <summary>
    /// The key width the renderers draw. A width outside AvailableKeyWidths gives 128.
    /// </summary>
    public int GetDisplayKeyCount() =>
        KeyWidthChoices.Contains(KeyboardWidth) ? KeyboardWidth : DefaultKeyWidth;

    public MidiXVisualizerSettings Clone()
    {
        // MemberwiseClone shares reference fields, so the Neon settings and the dictionary are
        // copied to keep the clone independent. The pitch-bend assignment flag is copied as is.
        var clone = (MidiXVisualizerSettings)MemberwiseClone();
        clone.SynthesiaNeon = SynthesiaNeon?.Clone() ?? new SynthesiaNeonSettings();
        clone.AdditionalSettings = AdditionalSettings?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone());
        return clone;
    }

    /// <summary>
    /// Mutates in place and returns this. A legacy SynthesiaNeon.VisualizePitchBends moves up to
    /// the shared VisualizePitchBends unless that was assigned explicitly; the nested flag is
    /// always cleared, so it is no longer written.
    /// </summary>
    public MidiXVisualizerSettings Normalize()
    {
        // A numeric enum value in the file that matches no member is reset.
        if (!Enum.IsDefined(Renderer)) Renderer = MidiXRendererKind.Pfa;
        NoteFallUs = Math.Clamp(NoteFallUs, 100_000L, 30_000_000L);
        FramesPerSecond = Math.Clamp(FramesPerSecond, 1, 240);
        PaletteName = string.IsNullOrWhiteSpace(PaletteName) ? DefaultPaletteName : PaletteName.Trim();
        NoteBorderWidth = double.IsFinite(NoteBorderWidth)
            ? Math.Clamp(NoteBorderWidth, 0.2, 2.0) : DefaultNoteBorderWidth;
        VisibleNoteThreshold = Math.Max(0, VisibleNoteThreshold);
        KeyboardWidth = GetDisplayKeyCount();
        NoteCounterText ??= DefaultNoteCounterText;
        NoteCounterBackgroundColor ??= DefaultNoteCounterBackgroundColor;
        NoteCounterFontFamily ??= DefaultNoteCounterFontFamily;
        NoteCounterMultiplier ??= DefaultNoteCounterMultiplier;

        SynthesiaNeon = (SynthesiaNeon ?? new SynthesiaNeonSettings()).Normalize();
        if (SynthesiaNeon.VisualizePitchBends)
        {
            if (!_visualizePitchBendsAssigned) VisualizePitchBends = true;
            SynthesiaNeon.VisualizePitchBends = false;
        }
        return this;
    }

    /// <summary>
    /// Stored beside audio-settings.json.
    /// </summary>
    public static string SettingsPath => Path.Combine(
        Path.GetDirectoryName(MidiAudioSettings.SettingsPath)!, "visual-settings.json");

    /// <summary>The same JSON form as the audio settings: indented, enums by name.</summary>
    static System.Text.Json.JsonSerializerOptions JsonOptions => MidiAudioSettings.JsonOptions;

    public static MidiXVisualizerSettings Load()
    {
        try
        {
            // A file containing JSON null yields defaults. Any other result passes through
            // Normalize, which also migrates the legacy Neon pitch-bend flag.
            return (System.Text.Json.JsonSerializer.Deserialize<MidiXVisualizerSettings>(
                File.ReadAllText(SettingsPath), JsonOptions)
                ?? new MidiXVisualizerSettings()).Normalize();
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or
            System.Text.Json.JsonException)
        {
            return new MidiXVisualizerSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // The settings file is only ever replaced by a fully written temp file; the finally block
        // removes the temp file if the write or move failed.
        var temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // This normalizes a copy, so saving never changes the live instance.
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(
                Clone().Normalize(), JsonOptions));
            File.Move(temp, SettingsPath, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
