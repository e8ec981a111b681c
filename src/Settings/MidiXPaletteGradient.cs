namespace TORLARIA.Core.MidiX.Settings;

/// <summary>
/// The two ends of a note's colour. A 16-wide palette gives both ends the same colour.
/// </summary>
public readonly record struct MidiXPaletteGradient(MidiXPaletteColor Left, MidiXPaletteColor Right);
