namespace TORLARIA.Core.MidiX.Engine;

/// <summary>Writes a copy of a MIDI file with the colour edits applied as FF 0A events.</summary>
public static class MidiColourFileWriter
{
    public static void Write(string sourcePath, string outputPath, IReadOnlyList<MidiColourEdit> edits, CancellationToken cancellationToken) =>
        throw new NotImplementedException("MIDI colours: edit track colours and save a coloured copy");
}
