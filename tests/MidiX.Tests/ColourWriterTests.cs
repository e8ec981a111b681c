using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Tests;

public sealed class ColourWriterTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("midix-colours-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    private static readonly MidiColour Red = new(255, 0, 0, 255), Blue = new(0, 0, 255, 255);

    /// <summary>
    /// The delta is a single byte, so it must stay under 128. Channel 127 stands for all channels,
    /// as the tests below use it.
    /// </summary>
    private static byte[] Colour(int delta, int channel, MidiColour colour) =>
        [(byte)delta, 0xFF, 10, 8, 0, 15, (byte)channel, 0, colour.R, colour.G, colour.B, colour.A];

    /// <summary>An extended 9-byte MThd, an unknown chunk before the tracks and three trailing bytes.</summary>
    private static byte[] File(params byte[][] tracks)
    {
        // The MThd length is 9, not 6, so three extra header bytes follow the division 0x01E0
        // (480). The two-byte JUNK chunk must be skipped. The track count is one byte.
        List<byte> bytes = [.. "MThd"u8, 0, 0, 0, 9, 0, 1, 0, (byte)tracks.Length, 1, 0xE0, 0xDE, 0xAD, 0x42, .. "JUNK"u8, 0, 0, 0, 2, 9, 8];
        foreach (byte[] track in tracks)
            bytes.AddRange([.. "MTrk"u8, (byte)(track.Length >> 24), (byte)(track.Length >> 16), (byte)(track.Length >> 8), (byte)track.Length, .. track]);
        // These bytes after the last track must come through a rewrite unchanged.
        return [.. bytes, 0xFE, 0xED, 0x42];
    }

    /// <summary>
    /// The delta 0x83 0x60 is 3 × 128 + 96 = 480 ticks.
    /// </summary>
    private static readonly byte[] NoteTrack = [0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0, 0xFF, 0x2F, 0];

    private string Save(string name, byte[] bytes)
    {
        string path = Path.Combine(_directory, name);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void EditedColoursAreSavedIntoACopyAndReadBack()
    {
        string source = Save("two-tracks.mid", File([.. Colour(0, 0, Blue), .. NoteTrack], [0, 0xC1, 5, .. NoteTrack]));
        using MidiEngine engine = new() { SuppressMidiOutput = true };
        Assert.True(engine.LoadFile(source, null, TestContext.Current.CancellationToken), engine.LastLoadError);
        engine.Colours.SetColour(0, 0, Red);
        engine.Colours.SetColour(1, 127, Blue);
        string output = Path.Combine(_directory, "two-tracks-coloured.mid");
        MidiFileWriter.WriteColours(output, engine, TestContext.Current.CancellationToken);

        MidiColourEvent[] colours = KivaMidiLoader.Parse(output, cancellationToken: TestContext.Current.CancellationToken).ColourEvents;
        // The file's Blue on track 0 channel 0 is replaced, not joined by Red, and both colours
        // sit at tick 0.
        Assert.Equal([(0, 0, 0L, Red), (1, 127, 0L, Blue)], colours.Select(c => (c.TrackIndex, c.Channel, c.Tick, c.Colour)));
    }

    [Fact]
    public void EditedLaneLosesItsColoursWhileOtherEventsKeepTheirTicks()
    {
        // Track 0: note at 0, colour ch0 at +10, ch1 at +0, all-channels at +0, running-status note-off at +5.
        byte[] edited = [0, 0x90, 60, 100, .. Colour(10, 0, Blue), .. Colour(0, 1, Blue), .. Colour(0, 127, Blue), 5, 60, 0, 0, 0xFF, 0x2F, 0];
        byte[] bytes = File(edited, NoteTrack);
        string output = Path.Combine(_directory, "removed.mid");
        MidiColourFileWriter.Write(Save("source.mid", bytes), output, [new MidiColourEdit(0, 0, Red)], TestContext.Current.CancellationToken);

        // The replacement goes first at tick 0; channel 1 keeps its event with the carried delta;
        // the all-channels event is split over the 15 unedited lanes.
        List<byte> track = [.. Colour(0, 0, Red), 0, 0x90, 60, 100, .. Colour(10, 1, Blue)];
        for (int channel = 1; channel < 16; channel++) track.AddRange(Colour(0, channel, Blue));
        track.AddRange([5, 60, 0, 0, 0xFF, 0x2F, 0]);
        // The header, the JUNK chunk, the trailing bytes and track 1 must match byte for byte.
        // Only track 0 and its length change.
        Assert.Equal(File([.. track], NoteTrack), System.IO.File.ReadAllBytes(output));
    }
}
