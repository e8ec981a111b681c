namespace TORLARIA.Core.MidiX.Settings;

/// <summary>
/// Pfa is the first member, so a default value or a missing JSON field selects the PFA renderer.
/// </summary>
public enum MidiXRendererKind
{
    Pfa,
    MidiTrail,
    SynthesiaNeon,
    NoteCounter
}
