namespace TORLARIA.Core.MidiX.Settings;

/// <summary>
/// One palette entry as 0-255 channels, in the order red, green, blue, alpha.
/// </summary>
public readonly record struct MidiXPaletteColor(byte R, byte G, byte B, byte A);
