/*
 * Runs self-checks for per-channel solid colour metadata in MIDI files. It builds small MIDI files
 * byte by byte, loads them through KivaMidiLoader and MidiEngine, and records each expectation on
 * the shared Report through Check, Info or Fail. Run writes the main fixture once, and the
 * timeline, loader and export checks all read that one file, while the uncoloured and dense checks
 * build their own. Exports go through MidiFileWriter.WriteColours to fresh paths. MusicalEvents
 * reparses raw bytes so that every non-colour event can be compared by track, absolute tick and
 * bytes.
 */
using TORLARIA.Core.MidiX.Engine;
using Melanchall.DryWetMidi.Core;
using OpenTK.Mathematics;
using System.Diagnostics;
using System.Text;
using TORLARIA.Core.MidiX.Rendering;

namespace TORLARIA.Core.MidiX.Diagnostics;

internal static class MidiColourDiagnostics
{
    /// <summary>
    /// The order matters: the three checks after CheckFormat read the fixture written here. An
    /// exception from any check skips all later checks and is reported as one failure carrying the
    /// full exception text.
    /// </summary>
    internal static void Run(MidiDiagnostics.Report report, string directory)
    {
        try {
            CheckFormat(report);
            // The fixed name is overwritten on each run; CheckExport later expects writing back
            // over this source path to be refused.
            string path = Path.Combine(directory, "image-to-midi-colours.mid");
            File.WriteAllBytes(path, Fixture());
            CheckTimeline(report, path);
            CheckLoaderIntegration(report, path);
            CheckExport(report, path, directory);
            CheckUncoloured(report, directory);
            CheckDense(report, directory);
        } catch (Exception ex) {
            report.Fail($"Colour diagnostics: {ex}");
        }
    }

    /// <summary>
    /// A solid payload is eight bytes: two signature bytes (0, 15), a channel byte, a reserved zero
    /// byte, then R, G, B and A, as the first case shows with channel 3.
    /// </summary>
    private static void CheckFormat(MidiDiagnostics.Report report)
    {
        byte[] payload = [0, 15, 3, 0, 18, 52, 86, 120];
        report.Check(MidiColourEventFormat.TryDecodePayload(payload, out int channel, out MidiColour colour) && channel == 3 && colour == new MidiColour(18, 52, 86, 120), "ImageToMidi exact solid RGBA payload decodes");
        // Channel 127 is the all-channel value; it stays in byte 2 for the loop below, so each
        // corrupted copy differs from a valid payload in exactly one byte.
        payload[2] = 127;
        report.Check(MidiColourEventFormat.TryDecodePayload(payload, out channel, out colour) && channel == 127, "ImageToMidi all-channel signature decodes");
        foreach (int index in new[] { 0, 1, 2, 3 }) {
            // Index 2 gets 16, the first channel past 15, while the signature and reserved bytes
            // get 254; cloning keeps payload valid for the next iteration.
            byte[] invalid = (byte[])payload.Clone(); invalid[index] = index == 2 ? (byte)16 : (byte)254;
            report.Check(!MidiColourEventFormat.TryDecodePayload(invalid, out channel, out colour), $"Colour payload rejects invalid signature/channel/reserved byte {index}");
        }
        // Seven bytes is one short of a solid payload, and twelve bytes is the length the message
        // calls a gradient; neither may decode.
        report.Check(!MidiColourEventFormat.TryDecodePayload(payload.AsSpan(0, 7), out channel, out colour) && !MidiColourEventFormat.TryDecodePayload(new byte[12], out channel, out colour), "Truncated payloads and gradients are not solid colour events");
    }

    private static void CheckTimeline(MidiDiagnostics.Report report, string path)
    {
        KivaMidiLoader.Result normal = KivaMidiLoader.Parse(path);
        // Passing true as the third argument selects the low-memory parse, whose colours and
        // events must equal the fast parse's exactly.
        KivaMidiLoader.Result compact = KivaMidiLoader.Parse(path, null, true);
        report.Check(normal.ColourEvents.SequenceEqual(compact.ColourEvents) && normal.Events.SequenceEqual(compact.Events), "Fast and low-memory parsing agree on colours and the untouched audio timeline");
        using MidiEngine engine = new() { SuppressMidiOutput = true };
        report.Check(engine.LoadFile(path), "ImageToMidi-style palette fixture loads");
        MidiColourEvents colours = engine.Colours;
        // Six is four valid events in the first track (channels 0 and 1 at tick 0, channel 0 at
        // tick 480, channel 127 at tick 960) plus two in the second; the five malformed payloads
        // must be dropped.
        report.Check(colours.Events.Count == 6 && colours.Events.Any(e => e.Tick == 480), "Only validated colour events are stored, including nonzero ticks");
        MidiTimedEvent[] notes = engine.ExportTimeline.Where(e => e.Type == MidiEventType.NoteOn).ToArray();
        // Looks up the first NoteOn for a track and key in the snapshot taken before any edit;
        // First throws if no such note exists, which Run reports as a failure.
        bool Colour(int track, int note, MidiColour expected) => colours.TryGetColour(notes.First(e => e.TrackIndex == track && e.Note == note), out MidiColour actual) && actual == expected;
        report.Check(Colour(0, 60, new(255, 0, 0, 255)) && Colour(0, 61, new(0, 255, 0, 128)), "One track supports distinct channel RGB and alpha");
        report.Check(Colour(1, 70, new(0, 0, 255, 255)) && Colour(1, 71, new(255, 255, 0, 255)), "Independent tracks retain their colours");
        // Keys 62 and 63 both start at tick 480 with the channel 0 colour event between them in
        // the file, so 62 keeps red and 63 takes the new colour with alpha 0: ties are settled by
        // authored order, not tick alone.
        report.Check(Colour(0, 62, new(255, 0, 0, 255)) && Colour(0, 63, new(255, 0, 255, 0)), "Same-tick notes use colour active at their authored start, including alpha zero");
        // Key 64 is on channel 1 at tick 960, after the all-channel event, so that event beats
        // channel 1's earlier green.
        report.Check(Colour(0, 64, new(20, 30, 40, 255)), "A later all-channel event overrides earlier per-channel colours");
        // Key 65 is on channel 2 of the first track, which has no channel 2 event and starts
        // before that track's all-channel event.
        MidiTimedEvent uncoloured = notes.First(e => e.Note == 65);
        report.Check(!colours.TryGetColour(in uncoloured, out _), "Channels without colours keep the automatic palette");
        // Seeking past the end, back to zero, then stopping must not alter colour lookup, which
        // depends on note start, not playback position.
        engine.Seek(900000); engine.Seek(0); engine.Stop();
        report.Check(Colour(0, 60, new(255, 0, 0, 255)) && Colour(0, 64, new(20, 30, 40, 255)), "Seeking and restarting preserve note-start colour association");
        MidiTimedEvent[] before = engine.ExportTimeline.ToArray();
        // The channel edit must win over both the authored green and the later all-channel event,
        // which is why key 64 also becomes 1,2,3,4.
        colours.SetColour(0, 1, new(1, 2, 3, 4));
        report.Check(Colour(0, 61, new(1, 2, 3, 4)) && Colour(0, 64, new(1, 2, 3, 4)), "Editor replaces the selected channel throughout the timeline");
        colours.RemoveColour(0, 1);
        MidiTimedEvent uncolouredAfterRemoval = notes.First(e => e.Note == 64);
        // After removal, key 64 must resolve to no colour, although the authored all-channel event
        // still covers it.
        report.Check(!colours.TryGetColour(in uncolouredAfterRemoval, out _), "Removing a channel suppresses both specific and all-channel source colours");
        colours.SetColour(0, 127, new(12, 34, 56, 78));
        // The check expects the all-channel edit to cover every note of the track, including
        // channel 1, which was removed just before.
        report.Check(notes.Where(e => e.TrackIndex == 0).All(e => colours.TryGetColour(e, out MidiColour c) && c == new MidiColour(12, 34, 56, 78)), "Editor applies a solid colour to all channels of one track");
        // The snapshot was taken before any edit; colour edits must leave ExportTimeline equal
        // event for event.
        report.Check(before.SequenceEqual(engine.ExportTimeline), "Colour edits leave every scheduled note, velocity, controller and audio message unchanged");
        colours.ResetEdits(); report.Check(!colours.HasEdits && Colour(0, 60, new(255, 0, 0, 255)), "Reset restores original timed metadata");
        // DryWetMidi must still read the file and find both track chunks despite the custom meta
        // events and SysEx.
        report.Check(TrackChunkUtilities.GetTrackChunks(MidiFile.Read(path)).Count() == 2, "Colour metadata coexists with standard audible MIDI and unknown metadata");
    }

    /// <summary>
    /// Every save goes to a path cleared by FreshPath, because the writer is expected to refuse
    /// existing destinations, as checked further down.
    /// </summary>
    private static void CheckExport(MidiDiagnostics.Report report, string source, string directory)
    {
        using MidiEngine engine = new() { SuppressMidiOutput = true };
        engine.LoadFile(source);
        string unchanged = FreshPath(directory, "colour-exact-copy.mid");
        MidiFileWriter.WriteColours(unchanged, engine);
        report.Check(File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(unchanged)), "Saving without edits preserves the complete original file byte-for-byte");

        // One save combines three edits: replace channel 0 of the first track, remove channel 1
        // there, and set an all-channel colour on the second track.
        engine.Colours.SetColour(0, 0, new MidiColour(9, 8, 7, 6));
        engine.Colours.RemoveColour(0, 1);
        engine.Colours.SetColour(1, 127, new MidiColour(5, 6, 7, 255));
        string output = FreshPath(directory, "colour-edited.mid");
        MidiFileWriter.WriteColours(output, engine);

        // MusicalEvents leaves out colour events and records absolute ticks, so the writer may
        // re-encode deltas around added or removed colour events and still match.
        report.Check(MusicalEvents(source).SequenceEqual(MusicalEvents(output)), "Colour export preserves exact track/tick/order and bytes of every musical or unrelated meta/SysEx event");
        // The first 14 bytes are the MThd tag, its length, the format, the track count and the
        // division.
        report.Check(File.ReadAllBytes(source).AsSpan(0, 14).SequenceEqual(File.ReadAllBytes(output).AsSpan(0, 14)), "Colour export preserves format, track count and PPQ header");
        KivaMidiLoader.Result written = KivaMidiLoader.Parse(output);
        report.Check(written.ColourEvents.Count(e => e.TrackIndex == 0 && e.Channel == 0) == 1 && written.ColourEvents.Any(e => e.TrackIndex == 0 && e.Channel == 0 && e.Tick == 0 && e.Colour == new MidiColour(9, 8, 7, 6)) && !written.ColourEvents.Any(e => e.TrackIndex == 0 && e.Channel is 1 or 127), "Export writes one exact initial replacement and removes affected timed colours");
        report.Check(written.ColourEvents.Count(e => e.TrackIndex == 1) == 1 && written.ColourEvents.Any(e => e.TrackIndex == 1 && e.Channel == 127 && e.Tick == 0), "All-channel export uses one tick-zero event without duplicate palette events");
        using MidiEngine reloaded = new() { SuppressMidiOutput = true };
        reloaded.LoadFile(output);
        MidiTimedEvent[] expectedNotes = engine.ExportTimeline.Where(e => e.Type == MidiEventType.NoteOn).ToArray();
        MidiTimedEvent[] actualNotes = reloaded.ExportTimeline.Where(e => e.Type == MidiEventType.NoteOn).ToArray();
        // Pairing by index assumes both timelines list NoteOns in the same order; a length
        // mismatch makes match false and skips the loop.
        bool match = expectedNotes.Length == actualNotes.Length;
        for (int i = 0; match && i < expectedNotes.Length; i++) {
            bool expected = engine.Colours.TryGetColour(in expectedNotes[i], out MidiColour expectedColour);
            bool actual = reloaded.Colours.TryGetColour(in actualNotes[i], out MidiColour actualColour);
            // Both engines must agree on whether a colour exists, and colours are compared only
            // when one does.
            match &= expected == actual && (!expected || expectedColour == actualColour);
        }
        report.Check(match, "Saved and reopened notes resolve exactly the editor's preview colours, including split all-channel events");
        using MidiEngine editedReloaded = new() { SuppressMidiOutput = true };
        editedReloaded.LoadFile(output);
        // Reapplying the same channel 0 colour to the saved file must rewrite its existing
        // tick-zero event, so the colour event count equals the first save's.
        editedReloaded.Colours.SetColour(0, 0, new MidiColour(9, 8, 7, 6));
        string output2 = FreshPath(directory, "colour-edited-again.mid");
        MidiFileWriter.WriteColours(output2, editedReloaded);
        report.Check(KivaMidiLoader.Parse(output2).ColourEvents.Length == written.ColourEvents.Length, "Repeated colour saves do not accumulate duplicate initial events");
        byte[] sourceBefore = File.ReadAllBytes(source);
        // Writing onto the source, and onto output which exists from the earlier save, must each
        // throw IOException, and the source bytes must be unchanged afterwards.
        bool sourceRefused = false; try { MidiFileWriter.WriteColours(source, engine); }
        catch (IOException) { sourceRefused = true; }
        bool destinationRefused = false; try { MidiFileWriter.WriteColours(output, engine); } catch (IOException) { destinationRefused = true; }
        report.Check(sourceRefused && destinationRefused && sourceBefore.SequenceEqual(File.ReadAllBytes(source)), "Colour export refuses source and existing destination overwrites");
        foreach (ushort division in new ushort[] { 960, 59176 }) {
            // Bytes 12 and 13 hold the big-endian division; 960 is a ticks-per-quarter value,
            // while 59176 has its top bit set, which the MIDI file standard reads as SMPTE frame
            // timing.
            byte[] variant = Fixture(); variant[12] = (byte)(division >> 8); variant[13] = (byte)division;
            string sourceVariant = Path.Combine(directory, $"colour-division-{division}.mid");
            File.WriteAllBytes(sourceVariant, variant);
            using MidiEngine engineVariant = new() { SuppressMidiOutput = true };
            engineVariant.LoadFile(sourceVariant);
            engineVariant.Colours.SetColour(0, 0, new MidiColour(4, 3, 2, 1));
            string outputVariant = FreshPath(directory, $"colour-division-{division}-saved.mid");
            MidiFileWriter.WriteColours(outputVariant, engineVariant);
            report.Check(MusicalEvents(sourceVariant).SequenceEqual(MusicalEvents(outputVariant)) && File.ReadAllBytes(outputVariant).AsSpan(0, 14).SequenceEqual(variant.AsSpan(0, 14)), $"Colour export retains original tick timing and division {division:X4}");
        }
        // The check below expects removing channel 127 on every track to leave no colour events at
        // all, including the channel 0 edit made earlier.
        for (int track = 0; track < engine.Info.TrackCount; track++) engine.Colours.RemoveColour(track, 127);
        string uncolouredExport = FreshPath(directory, "colour-audio-equivalence.mid");
        MidiFileWriter.WriteColours(uncolouredExport, engine);
        KivaMidiLoader.Result sourceParsed = KivaMidiLoader.Parse(source), outputParsed = KivaMidiLoader.Parse(uncolouredExport);
        // Sequence is set to zero on both sides, so the comparison ignores only that field.
        report.Check(outputParsed.ColourEvents.Length == 0 && sourceParsed.Events.Count == outputParsed.Events.Count && sourceParsed.Events.Zip(outputParsed.Events).All(pair => { var left = pair.First; var right = pair.Second; left.Sequence = right.Sequence = 0; return left.Equals(right); }), "Removing all colour metadata leaves the complete scheduled audio timeline identical");
    }

    private static void CheckLoaderIntegration(MidiDiagnostics.Report report, string path)
    {
        KivaMidiLoader.Result loaded = KivaMidiLoader.Parse(path);
        using MidiEngine engine = new() { SuppressMidiOutput = true };
        bool ok = engine.LoadFile(path);
        // The engine's timeline, note and track counts, duration and track names must equal a
        // direct loader parse.
        report.Check(ok && engine.ExportTimeline.SequenceEqual(loaded.Events) && engine.Info.NoteCount == loaded.NoteCount && engine.Info.TrackCount == loaded.TrackCount && engine.Info.DurationUs == loaded.DurationUs && engine.TrackNames.SequenceEqual(loaded.TrackNames), "The engine uses the Kiva loader's complete musical timeline and track metadata");
        report.Check(ok && engine.Colours.Events.SequenceEqual(loaded.ColourEvents), "The Kiva loader's validated colours reach the engine without changing tick or authored sequence");
    }

    private static void CheckUncoloured(MidiDiagnostics.Report report, string directory)
    {
        string path = Path.Combine(directory, "colour-uncoloured.mid");
        // One note: key 60 on channel 0 at velocity 100, released after 480 ticks (0x83 0x60 is
        // 3*128+96) with release velocity 17, then end of track.
        File.WriteAllBytes(path, FileWithTracks([ new byte[] { 0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 17, 0, 0xFF, 0x2F, 0 } ]));
        using MidiEngine engine = new() { SuppressMidiOutput = true };
        engine.LoadFile(path);
        MidiTimedEvent note = engine.ExportTimeline.First(e => e.Type == MidiEventType.NoteOn);
        report.Check(engine.Colours.Events.Count == 0 && !engine.Colours.TryGetColour(in note, out _), "Uncoloured MIDI has no custom lookup state");
        using PfaRenderer renderer = new(engine, null);
        // A lookup is captured again after each edit, so each GetNoteColors call sees the palette
        // before any edit, with a channel 0 colour, and after reset.
        var before = renderer.GetNoteColors(note, engine.Colours.CaptureLookup());
        engine.Colours.SetColour(0, 0, new MidiColour(80, 40, 20, 128));
        var colouredBeforePreview = renderer.GetNoteColors(note, engine.Colours.CaptureLookup());
        engine.Colours.ResetEdits();
        var reset = renderer.GetNoteColors(note, engine.Colours.CaptureLookup());
        // A custom colour must be solid (left equals right) with alpha 128/255, about 0.502; after
        // reset the palette colours must equal the first ones exactly.
        report.Check(before.Left == reset.Left && before.Right == reset.Right && colouredBeforePreview.Left == colouredBeforePreview.Right && colouredBeforePreview.Left.A == 128f / 255f, "PFA reset preserves exact original palette values; custom colours are solid with RGBA alpha");
        // Velocity scales brightness from 0.65 to 1.0; for velocity 100 it is 0.65 + 100/127 *
        // 0.35, about 0.926.
        float velocity = 0.65f + note.Velocity / 127f * 0.35f;
        var gradient = MidiX.Settings.MidiXPalette.Load("Random").GetGradient(note.TrackIndex, note.Channel);
        // Expected channels are the Random palette gradient's left colour divided by 255, times
        // that factor, clamped to 0..1; exact float equality means the renderer must compute the
        // same value.
        report.Check(before.Left.R == Math.Clamp(gradient.Left.R / 255f * velocity, 0, 1) && before.Left.G == Math.Clamp(gradient.Left.G / 255f * velocity, 0, 1) && before.Left.B == Math.Clamp(gradient.Left.B / 255f * velocity, 0, 1), "Uncoloured PFA RGB follows the pre-existing palette and velocity formula exactly");
    }

    private static void CheckDense(MidiDiagnostics.Report report, string directory)
    {
        // The capacity is 1,048,576 bytes, close to the 8 bytes per note this track needs for
        // 131,072 notes.
        List<byte> track = new(1 << 20);
        // Sixteen tick-zero colour events, one per channel, with red stepping by 16 from 0 to 240.
        for (int channel = 0; channel < 16; channel++) Colour(track, 0, channel, new MidiColour((byte)(channel * 16), 60, 100, 255));
        // Each iteration adds a one-tick NoteOn at velocity 1 and a one-tick NoteOff at velocity 0
        // on channel i mod 16 and key i mod 128, each with an explicit status byte, giving 131,072
        // notes over 262,144 ticks.
        for (int i = 0; i < 131072; i++) { track.AddRange([1, (byte)(0x90 | i & 15), (byte)(i & 127), 1]); track.AddRange([1, (byte)(0x80 | i & 15), (byte)(i & 127), 0]); }
        track.AddRange([0, 0xFF, 0x2F, 0]);
        string path = Path.Combine(directory, "colour-black-midi.mid");
        File.WriteAllBytes(path, FileWithTracks([track.ToArray()]));
        Stopwatch load = Stopwatch.StartNew();
        using MidiEngine engine = new() { SuppressMidiOutput = true };
        bool ok = engine.LoadFile(path); load.Stop();
        report.Check(ok && engine.Info.NoteCount == 131072 && engine.Colours.Events.Count == 16, "Bounded Black MIDI fixture retains 131,072 notes with only 16 sparse colour events");
        var lookup = engine.Colours.CaptureLookup();
        MidiTimedEvent note = engine.ExportTimeline.First(e => e.Type == MidiEventType.NoteOn);
        // One query runs before measuring so that any first-call allocation is not counted; the
        // next 100,000 must allocate nothing on this thread.
        lookup.TryGetColour(in note, out _);
        long before = GC.GetAllocatedBytesForCurrentThread();
        bool all = true; for (int i = 0; i < 100000; i++) all &= lookup.TryGetColour(in note, out _);
        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        report.Check(all && allocated == 0, "100,000 render colour queries allocate zero bytes");
        report.Info($"Colour Black MIDI fixture: {131072:N0} notes loaded in {load.ElapsedMilliseconds:N0} ms; no colour data added to note structs.");
        engine.Colours.SetColour(0, 127, new MidiColour(80, 90, 100, 255));
        string output = FreshPath(directory, "colour-black-midi-saved.mid");
        // The load stopwatch is reused to time the export.
        load.Restart(); MidiFileWriter.WriteColours(output, engine); load.Stop();
        KivaMidiLoader.Result parsed = KivaMidiLoader.Parse(output);
        // The single all-channel edit must yield exactly one colour event, and the parsed timeline
        // must match the engine's in time, duration, track, channel, key, velocity and type.
        report.Check(parsed.NoteCount == 131072 && parsed.ColourEvents.Length == 1 && parsed.Events.Count == engine.ExportTimeline.Count && parsed.Events.Zip(engine.ExportTimeline).All(pair => pair.First.TimeUs == pair.Second.TimeUs && pair.First.DurationUs == pair.Second.DurationUs && pair.First.TrackIndex == pair.Second.TrackIndex && pair.First.Channel == pair.Second.Channel && pair.First.Note == pair.Second.Note && pair.First.Velocity == pair.Second.Velocity && pair.First.Type == pair.Second.Type), "Streaming Black MIDI colour export keeps every note, release, timing and velocity");
        report.Info($"Bounded Black MIDI colour export: {load.ElapsedMilliseconds:N0} ms.");
    }

    /// <summary>
    /// Builds a two-track file whose first track mixes valid and malformed colour payloads with
    /// unrelated meta, SysEx and channel messages before its notes.
    /// </summary>
    private static byte[] Fixture()
    {
        List<byte> meta = [];
        // A track name and a tempo meta event open the first track.
        meta.AddRange([0, 0xFF, 3, 3, 65, 114, 116, 0, 0xFF, 0x51, 3, 7, 0xA1, 0x20]);
        Colour(meta, 0, 0, new MidiColour(255, 0, 0, 255));
        Colour(meta, 0, 1, new MidiColour(0, 255, 0, 128));
        // Each malformed payload breaks one rule: wrong second signature byte, nonzero reserved
        // byte, channel 16, three bytes, twelve bytes; all use meta type 10 like valid ones, so
        // the loader must reject them by content.
        foreach (byte[] malformed in new[] { new byte[] { 0, 14, 0, 0, 1, 2, 3, 4 }, new byte[] { 0, 15, 0, 1, 1, 2, 3, 4 }, new byte[] { 0, 15, 16, 0, 1, 2, 3, 4 }, new byte[] { 0, 15, 0 }, new byte[] { 0, 15, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 } })
        { meta.AddRange([0, 0xFF, 10, (byte)malformed.Length]); meta.AddRange(malformed); }
        meta.AddRange([ 0, 0xFF, 126, 3, 1, 2, 3 ]); // unrelated meta event
        meta.AddRange([ 0, 0xF0, 3, 0x7D, 1, 0xF7 ]); // third-party SysEx
        meta.AddRange([ 0, 0xB0, 7, 100, 0, 0xC0, 2, 0, 0xE0, 0, 0x40 ]); // audio after metadata

        // NoteOns at tick 0: key 60 on channel 0, key 65 on channel 2, and key 61 on channel 1 at
        // velocity 1.
        meta.AddRange([0, 0x90, 60, 100, 0, 0x92, 65, 80, 0, 0x91, 61, 1]);
        // The bytes 131 96 encode a delta of 480, one quarter note at the division set by
        // FileWithTracks, so key 62 on channel 0 starts at tick 480.
        meta.AddRange([131, 96, 0x90, 62, 1]);
        Colour(meta, 0, 0, new MidiColour(255, 0, 255, 0));
        // With running status, key 63 on channel 0 starts at tick 480 too, after the new channel 0
        // colour.
        meta.AddRange([0, 63, 1]);
        // A delta of 480 puts the all-channel event at tick 960.
        Colour(meta, 480, 127, new MidiColour(20, 30, 40, 255));
        // Key 64 on channel 1 starts at tick 960, followed by a second tempo meta event.
        meta.AddRange([0, 0x91, 64, 127, 0, 0xFF, 0x51, 3, 6, 26, 128]);
        // All notes are released at tick 1440 using running status plus explicit NoteOff statuses
        // 130 (channel 2) and 129 (channel 1); these follow zero deltas, so they are status bytes,
        // not deltas. End of track follows.
        meta.AddRange([131, 96, 0x80, 60, 17, 0, 62, 0,0,63,0,0, 130,65,0,0, 129,61,0,0, 64,0,0,0xFF,0x2F,0]);

        List<byte> second = [];
        // The second track opens with an all-channel colour and a channel 2 colour, then keys 70
        // on channel 0 and 71 on channel 2, released 480 ticks later.
        Colour(second, 0, 127, new MidiColour(0, 0, 255, 255));
        Colour(second, 0, 2, new MidiColour(255, 255, 0, 255));
        second.AddRange([0, 0x90, 70, 90, 0, 0x92, 71, 90, 131, 96, 0x80, 70, 0, 0, 0x82, 71, 0, 0, 0xFF, 0x2F, 0]);
        return FileWithTracks([meta.ToArray(), second.ToArray()]);
    }

    /// <summary>
    /// Writes a delta, then a type 10 meta event whose eight-byte payload uses the layout
    /// CheckFormat decodes.
    /// </summary>
    private static void Colour(List<byte> track, int delta, int channel, MidiColour colour)
    {
        Vlq(track, delta);
        track.AddRange([0xFF, 10, 8, 0, 15, (byte)channel, 0, colour.R, colour.G, colour.B, colour.A]);
    }

    /// <summary>
    /// Writes a MIDI variable-length quantity. The lowest seven bits sit in buffer's low byte
    /// without the continuation bit; each higher group is shifted in with 0x80 set. Bytes are then
    /// emitted from the low end until one lacks 0x80. For 480: buffer becomes 0x6083, emitting 0x83
    /// then 0x60.
    /// </summary>
    private static void Vlq(List<byte> bytes, int value)
    {
        uint buffer = (uint)(value & 0x7F);
        while ((value >>= 7) > 0) buffer = buffer << 8 | (uint)(value & 0x7F | 0x80);
        while (true) { bytes.Add((byte)buffer); if ((buffer & 0x80) == 0) break; buffer >>= 8; }
    }

    /// <summary>
    /// Writes a format 1 header with a big-endian track count and division 0x01E0, which is 480
    /// ticks per quarter. Each track gets MTrk and a big-endian 32-bit length; callers must add end
    /// of track themselves.
    /// </summary>
    private static byte[] FileWithTracks(params byte[][] tracks)
    {
        using MemoryStream stream = new(); using BinaryWriter writer = new(stream);
        writer.Write(Encoding.ASCII.GetBytes("MThd")); writer.Write([0,0,0,6,0,1,(byte)(tracks.Length>>8),(byte)tracks.Length,1,0xE0]);
        foreach (byte[] track in tracks) { writer.Write(Encoding.ASCII.GetBytes("MTrk")); writer.Write([(byte)(track.Length>>24),(byte)(track.Length>>16),(byte)(track.Length>>8),(byte)track.Length]); writer.Write(track); }
        return stream.ToArray();
    }

    /// <summary>
    /// Deletes any earlier file so the writer, which refuses existing destinations, can write
    /// there.
    /// </summary>
    private static string FreshPath(string directory, string name) { string path = Path.Combine(directory, name); if (File.Exists(path)) File.Delete(path); return path; }

    /// <summary>
    /// Lists every event except solid colour payloads as track:absoluteTick:hex, and any non-track
    /// chunk as its tag plus hex body, so two files can be compared while ignoring colour metadata
    /// and delta encoding.
    /// </summary>
    private static List<string> MusicalEvents(string path)
    {
        byte[] bytes = File.ReadAllBytes(path); List<string> result = [];
        // Reading starts after the 14-byte header, which callers compare separately.
        int position = 14;

        int ReadVlq() {
            int value = 0;
            byte current;
            do {
                current = bytes[position++];
                value = (value << 7) | (current & 0x7f);
            } while ((current & 0x80) != 0);
            return value;
        }

        int trackNumber = 0;

        while (position < bytes.Length) {
            string type = Encoding.ASCII.GetString(bytes, position, 4);
            position += 4;

            int length =
                (bytes[position] << 24) |
                (bytes[position + 1] << 16) |
                (bytes[position + 2] << 8) |
                bytes[position + 3];

            position += 4;

            int trackEnd = position + length;

            if (type != "MTrk") {
                result.Add(type +
                    Convert.ToHexString(bytes.AsSpan(position, length)));

                position = trackEnd;
                continue;
            }

            long tick = 0;
            int status = 0;

            while (position < trackEnd) {
                // Ticks accumulate per track, so the output carries absolute times.
                tick += ReadVlq();

                // A data byte where a status is expected reuses the previous channel status; the
                // recorded bytes always include the status, so files with and without running
                // status compare equal.
                int current = bytes[position] < 0x80
                    ? status
                    : bytes[position++];

                List<byte> eventBytes = [(byte)current];

                bool own = false;

                if (current < 0xF0) {
                    // Only channel messages update running status; meta and SysEx leave it as it
                    // was.
                    status = current;

                    int high = current & 0xF0;

                    // Program change and channel pressure take one data byte; every other channel
                    // message takes two.
                    int dataBytes =
                        high is 0xC0 or 0xD0
                        ? 1
                        : 2;

                    for (int i = 0; i < dataBytes; i++)
                        eventBytes.Add(bytes[position++]);
                }
                else {
                    // Meta events carry a type byte; SysEx gets -1 here, so it is recorded with
                    // its status byte and data only.
                    int meta =
                        current == 0xFF
                        ? bytes[position++]
                        : -1;

                    if (meta >= 0)
                        eventBytes.Add((byte)meta);

                    int dataLength = ReadVlq();

                    // Matches the same rules as Colour's payload; type 10 events of other lengths,
                    // like the malformed ones, are kept.
                    own =
                        meta == 10 &&
                        dataLength == 8 &&
                        bytes[position] == 0 &&
                        bytes[position + 1] == 15 &&
                        bytes[position + 3] == 0 &&
                        (bytes[position + 2] <= 15 ||
                         bytes[position + 2] == 0x7f);

                    for (int i = 0; i < dataLength; i++)
                        eventBytes.Add(bytes[position++]);
                }

                if (!own) {
                    result.Add(
                        $"{trackNumber}:{tick}:" +
                        $"{Convert.ToHexString(eventBytes.ToArray())}");
                }
            }

            // Only MTrk chunks advance the track number, because other chunks continue before
            // reaching it.
            trackNumber++;
        }

        return result;
    }
}
