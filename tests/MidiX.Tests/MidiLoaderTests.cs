using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Tests;

public class MidiLoaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("midix-loader-").FullName;

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void LoadFileYieldsTheNotesDurationsSustainAndTempoTheFileHolds()
    {
        // 480 PPQ. Conductor: 120 BPM, then 60 BPM at tick 960 (1 s). Piano: C4 held to tick 480
        // under the pedal, which lifts at tick 960; E4 released by 9n kk 00. Bass: two notes.
        byte[] conductor = [0, 0xFF, 0x03, 4, .. "Song"u8, 0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20,
            0x87, 0x40, 0xFF, 0x51, 3, 0x0F, 0x42, 0x40, 0x87, 0x40, 0xFF, 0x2F, 0];
        // Tempo 0x07A120 is 500,000 µs per quarter (120 BPM) and 0x0F4240 is 1,000,000 µs (60
        // BPM). Delta 0x87 0x40 is 960 ticks and 0x83 0x60 is 480. C4's key lifts at 480, but the
        // note sounds until the pedal lifts at 960. So its DurationUs is 1 s and its KeyDurationUs
        // 0.5 s.
        byte[] piano = [0, 0xB0, 64, 127, 0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0, 0x90, 64, 90,
            0x83, 0x60, 0x90, 64, 0, 0, 0xB0, 64, 0, 0, 0xFF, 0x2F, 0];
        // Note 43 runs from tick 960 to 1920, which is 960 ticks at 60 BPM, or 2 s. So the file
        // ends at 3 s.
        byte[] bass = [0, 0x91, 36, 100, 0x87, 0x40, 0x81, 36, 0, 0, 0x91, 43, 100, 0x87, 0x40, 0x81, 43, 0, 0, 0xFF, 0x2F, 0];
        using var engine = new MidiEngine { SuppressMidiOutput = true };

        Assert.True(engine.LoadFile(Write(conductor, piano, bass), null, Token), engine.LastLoadError);

        // The conductor counts as a track even though it holds no notes.
        Assert.Equal(3, engine.Info.TrackCount);
        Assert.Equal(4, engine.Info.NoteCount);
        Assert.Equal("Song", engine.Info.Metadata.Title);
        Assert.Equal([(0L, 120.0), (1_000_000L, 60.0)], engine.ExportTempoPoints.Select(p => (p.TimeUs, p.Bpm)));
        var notes = engine.ExportTimeline.Where(e => e.Type == MidiEventType.NoteOn)
            .Select(e => (e.Note, e.TimeUs, e.DurationUs, e.KeyDurationUs));
        Assert.Equal([(60, 0L, 1_000_000L, 500_000L), (36, 0L, 1_000_000L, 1_000_000L),
            (64, 500_000L, 500_000L, 500_000L), (43, 1_000_000L, 2_000_000L, 2_000_000L)], notes);
        // E4's release, written as 9n with velocity 0, is stored with status 0x80.
        Assert.Equal(0x80, engine.ExportTimeline.Single(e => e.Type == MidiEventType.NoteOff && e.Note == 64).Status);
        Assert.Equal(3_000_000, engine.Info.DurationUs);
    }

    [Fact]
    public void RepeatedKeyReleasesPairLatestFirstAndTerminationEndsHeldNotes()
    {
        // C4 at 0 and again at 120; releases at 240 and 360; All Notes Off at 480 ends D4, never released.
        byte[] track = [0, 0x90, 60, 100, 0, 0x90, 62, 100, 0x78, 0x90, 60, 100, 0x78, 0x80, 60, 0,
            0x78, 0x80, 60, 0, 0x78, 0xB0, 123, 0, 0x78, 0xFF, 0x2F, 0];

        var result = KivaMidiLoader.Parse(Write(track), cancellationToken: Token);

        // At 120 BPM, 120 ticks are 125,000 µs. The release at 240 pairs with the C4 from tick 120
        // (125,000). The release at 360 pairs with the C4 from tick 0 (375,000). D4 lasts to tick
        // 480 (500,000).
        Assert.Equal([(0L, 375_000L), (0L, 500_000L), (125_000L, 125_000L)], result.Events
            .Where(e => e.Type == MidiEventType.NoteOn).Select(e => (e.TimeUs, e.DurationUs)));
    }

    [Fact]
    public void NotMidiAndEmptyMidiFailToLoad()
    {
        string notMidi = Path.Combine(_folder, "not.mid");
        File.WriteAllText(notMidi, "not a MIDI file");
        using var engine = new MidiEngine { SuppressMidiOutput = true };

        Assert.False(engine.LoadFile(notMidi, null, Token));
        Assert.Contains("MThd", engine.LastLoadError);
        // A track without notes fails to load, and the failed load leaves no tracks in Info.
        Assert.False(engine.LoadFile(Write([0, 0xFF, 0x2F, 0]), null, Token));
        Assert.Equal(0, engine.Info.TrackCount);
    }

    [Fact]
    public void CancelledParseThrowsAndOutOfMemoryRetriesWithLowMemory()
    {
        string path = Write([0, 0x90, 60, 100, 0x60, 0x80, 60, 0, 0, 0xFF, 0x2F, 0]);

        // A token that is already cancelled throws rather than returning a partial result.
        Assert.ThrowsAny<OperationCanceledException>(() => KivaMidiLoader.Parse(path, cancellationToken: new CancellationToken(true)));
        var modes = new List<bool>();
        var result = KivaMidiLoader.ParseWithMemoryRecovery(lowMemory =>
        {
            modes.Add(lowMemory);
            // An OutOfMemoryException wrapped in an AggregateException still triggers one retry,
            // this time with lowMemory true.
            return lowMemory ? KivaMidiLoader.Parse(path, null, true, cancellationToken: Token) : throw new AggregateException(new OutOfMemoryException());
        });
        Assert.Equal([false, true], modes);
        Assert.Equal(1, result.NoteCount);
    }

    [Fact]
    public void ReaderDuringALoadGetsTheNotesOfTheNewFile()
    {
        byte[] track = [0, 0x90, 60, 100, 0x60, 0x80, 60, 0, 0, 0x90, 62, 100, 0x60, 0x80, 62, 0, 0, 0xFF, 0x2F, 0];
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        Task<int>? reader = null;
        // Another thread asks for the notes while the new timeline is published and its indexes
        // are about to be built.
        engine.LoadProgressChanged += progress =>
        {
            // Only the 97 percent report starts the reader.
            if (progress.Percent != 97) return;
            reader = Task.Run(() => engine.GetVisibleNotes(0, long.MaxValue).Count);
            // The wait is bounded, so the load goes on even if the read blocks until the load
            // finishes.
            reader.Wait(500);
        };

        Assert.True(engine.LoadFile(Write(track), null, Token), engine.LastLoadError);
        // The reader must see both notes of the new file, not an empty result.
        Assert.Equal(2, reader!.Result);
    }

    private string Write(params byte[][] tracks)
    {
        var bytes = new List<byte>();
        // Header length 6, format 1, a one-byte track count, and division 0x01E0 = 480 ticks per
        // quarter.
        bytes.AddRange([.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, (byte)tracks.Length, 0x01, 0xE0]);
        foreach (byte[] track in tracks)
            bytes.AddRange([.. "MTrk"u8, 0, 0, (byte)(track.Length >> 8), (byte)track.Length, .. track]);
        string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".mid");
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }
}
