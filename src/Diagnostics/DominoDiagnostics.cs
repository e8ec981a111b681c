/*
 * Builds Domino sequence (.dms) and Standard MIDI fixtures byte by byte in a per-run folder, then
 * pushes them through the Domino converter, the MIDI parser and the engine, recording each
 * expectation on the report. Run sends every scenario through Check, so an exception in one
 * scenario becomes a reported failure and the remaining scenarios still run. WriteProject and its
 * Note/Control/Text/Chunk helpers emit Domino's nested type-length-body chunks, and WriteMidi/Midi
 * emit single-track MIDI files. CanonicalEvents flattens MIDI files into comparable event strings,
 * and Us converts ticks to microseconds at 500,000 µs per 480-tick quarter.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Diagnostics;

internal static class DominoDiagnostics
{
    internal static void Run(MidiDiagnostics.Report report, string directory)
    {
        // A GUID in "N" format names the folder, so repeated runs in the same directory never
        // reuse each other's fixture files.
        var fixtures = Path.Combine(directory, $"domino-{Guid.NewGuid():N}");
        Directory.CreateDirectory(fixtures);
        // All scenarios share this folder, so each one writes its fixtures under different file
        // names.
        Check(report, "Domino reference exports", () => CheckReferences(report, fixtures));
        Check(report, "Domino gates and colours", () => CheckNotesAndExport(report, fixtures));
        Check(report, "Domino sustain and termination", () => CheckSustain(report, fixtures));
        Check(report, "Domino malformed input and cancellation", () => CheckFailures(report, fixtures));
        Check(report, "Dense sustained MIDI", () => CheckDenseSustain(report, fixtures));
        Check(report, "Parser cancellation and silent reload", () => CheckCancellationAndReload(report, fixtures));
    }

    /// <summary>
    /// Catches any exception, including those thrown by Require, and reports it as a failure
    /// prefixed with the label instead of letting it abort the run.
    /// </summary>
    static void Check(MidiDiagnostics.Report report, string label, Action action)
    {
        try { action(); }
        catch (Exception ex) { report.Fail($"{label}: {ex.Message}"); }
    }

    static void CheckReferences(MidiDiagnostics.Report report, string directory)
    {
        foreach (var name in new[] { "probe", "probe2" })
        {
            // The working-directory path is tried first, then the application base directory; the
            // first candidate that exists becomes the source.
            var candidates = new[]
            {
                Path.Combine(Environment.CurrentDirectory, "Core", "Resources", "Samples", "Domino", name + ".dms"),
                Path.Combine(AppContext.BaseDirectory, "Samples", "Domino", name + ".dms")
            };
            var source = candidates.FirstOrDefault(File.Exists);
            // When the assembly embeds both the source and its reference export, they replace any
            // on-disk candidate and are copied side by side into the fixture folder, because the
            // reference is later looked up next to the source.
            using (var embeddedSource = typeof(DominoDiagnostics).Assembly.GetManifestResourceStream("TORLARIA.DominoFixtures." + name + ".dms"))
            using (var embeddedReference = typeof(DominoDiagnostics).Assembly.GetManifestResourceStream("TORLARIA.DominoFixtures." + name + "_out.mid"))
            {
                if (embeddedSource is not null && embeddedReference is not null)
                {
                    source = Path.Combine(directory, name + ".dms");
                    using (var output = File.Create(source))
                        embeddedSource.CopyTo(output);
                    using (var output = File.Create(Path.Combine(directory, name + "_out.mid")))
                        embeddedReference.CopyTo(output);
                }
            }
            // Source stays null only when no disk candidate exists and the embedded pair is
            // incomplete; this is reported as info, not as a failure.
            if (source == null)
            {
                report.Info($"Domino {name} reference fixture is unavailable in this package; generated fixtures still run.");
                continue;
            }

            var reference = Path.Combine(Path.GetDirectoryName(source)!, name + "_out.mid");
            // The source hash is taken before conversion so that the final check can prove Convert
            // left the .dms bytes untouched.
            var sourceHash = Hash(source);
            string expected;
            // The converted MIDI file exists only while the conversion object is alive, so every
            // comparison against it happens inside this using block.
            using (var converted = DominoMidiImporter.Convert(source))
            {
                expected = converted.MidiPath;
                // Both sides go through CanonicalEvents, so colour metadata is ignored while every
                // other event byte and absolute tick must match.
                report.Check(CanonicalEvents(expected).SequenceEqual(CanonicalEvents(reference)), $"Domino {name} raw tick/event bytes agree with the author's independent MIDI export");
                var parsed = KivaMidiLoader.Parse(expected);
                report.Check(parsed.TrackCount == 9 && parsed.NoteCount == 18 && parsed.TicksPerQuarterNote == 480,
                    $"Domino {name} retains tracks, all 18 notes and 480 PPQ");
            }
            // After disposal, the converted file and its containing directory must both be gone,
            // and the source hash must be unchanged.
            report.Check(!File.Exists(expected) && !Directory.Exists(Path.GetDirectoryName(expected)!) && Hash(source).SequenceEqual(sourceHash), $"Domino {name} conversion disposes its private files without modifying the source");
        }
    }

    static void CheckNotesAndExport(MidiDiagnostics.Report report, string directory)
    {
        // On .NET Core, code page 932 is only available after the code-pages provider is
        // registered, so GetEncoding would fail without this line.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var japanese = Encoding.GetEncoding(932);
        // Four notes on key 60: ticks 0 to 30, 10 to 40 (crossing the first), 12 to 17 (nested
        // inside both) and a velocity-zero note from 14 to 22. Chunk types 2011 and 2017 are
        // checked below as a lyric and a marker, and the track is written with a CP932 name on
        // port 2.
        var source = WriteProject(directory, "nested.dms", track =>
        {
            Note(track, 0, 60, 100, 30);
            Note(track, 10, 60, 90, 30);
            Note(track, 12, 60, 80, 5);
            Note(track, 14, 60, 0, 8);
            Text(track, 2011, 18, japanese.GetBytes("歌詞"));
            Text(track, 2017, 20, japanese.GetBytes("目印"));
        }, japanese.GetBytes("日本語トラック"), 2);
        var sourceHash = Hash(source);

        string converted;
        using (var engine = new MidiEngine { SuppressMidiOutput = true })
        {
            // LoadFile reports failure through its return value, so Require turns a false result
            // into an exception that carries LastLoadError.
            Require(engine.LoadFile(source), engine.LastLoadError);
            // MidiSourcePath is the engine's private converted MIDI file; SourcePath is expected
            // to stay the original .dms path.
            converted = engine.MidiSourcePath;
            report.Check(engine.SourcePath == Path.GetFullPath(source) && engine.Info.SourceFormat == "Domino Sequence File" && engine.Info.OutputPorts.SequenceEqual(new[] { 2 }),
                "Domino engine keeps original file identity and separate output-port metadata");
            report.Check(engine.TrackNames[0] == "日本語トラック" && engine.Lyrics.Any(l => l.Text == "歌詞") && engine.Markers.Any(m => m.Text == "目印"),
                "Domino track names, lyrics and markers decode Windows CP932 text");

            // Expected ends are start plus gate, for example the nested note at 12 with gate 5
            // ends at Us(17). KeyDurationUs must equal DurationUs because no sustain is involved.
            var notes = engine.ExportTimeline.Where(e => e.Type == MidiEventType.NoteOn).OrderBy(e => e.TimeUs).ToArray();
            var starts = new[] { Us(0), Us(10), Us(12), Us(14) };
            var ends = new[] { Us(30), Us(40), Us(17), Us(22) };
            report.Check(notes.Length == 4 && notes.Select(e => e.TimeUs).SequenceEqual(starts) && notes.Select(e => e.TimeUs + e.DurationUs).SequenceEqual(ends) && notes.All(e => e.KeyDurationUs == e.DurationUs),
                "Domino gates preserve crossing, nested and velocity-zero notes on one pitch");
            // The velocity-zero note ends at 14 + 8 = 22 ticks, and its release must still carry
            // status 0x90.
            report.Check(engine.ExportTimeline.Any(e => e.Type == MidiEventType.NoteOff && e.TimeUs == Us(22) && e.Status == 0x90),
                "Velocity-zero Domino note releases are marked visual-only instead of releasing an audible voice");

            var streamedConversion = KivaMidiLoader.Parse(converted);
            // The third argument selects the memory-recovery parser, and its event list must equal
            // the streamed parse element for element.
            var recoveryConversion = KivaMidiLoader.Parse(converted, null, true);
            report.Check(streamedConversion.Events.SequenceEqual(recoveryConversion.Events), "Domino fast and memory-recovery parsers retain identical gate pairing and authored order");

            // Sets one colour entry on the loaded sequence so that WriteColours has non-default
            // colour metadata to export.
            engine.Colours.SetColour(0, 0, new MidiColour(10, 20, 30, 255));
            var colourCopy = Path.Combine(directory, "nested-colours.mid");
            MidiFileWriter.WriteColours(colourCopy, engine);
            // CanonicalEvents strips colour events, so this fails if the colour export changed any
            // non-colour byte or tick, or if the .dms source changed.
            report.Check(CanonicalEvents(converted).SequenceEqual(CanonicalEvents(colourCopy)) && Hash(source).SequenceEqual(sourceHash), "Domino colour export changes only visual metadata and never writes to the DMS source");
            report.Check(KivaMidiLoader.Parse(colourCopy).ColourEvents.Any(c => c.Colour == new MidiColour(10, 20, 30, 255)), "Converted Domino colour copies contain the requested solid RGBA metadata");

            // A second engine reloads the colour copy as an ordinary file, proving that gates,
            // velocities and CP932 text survive the round trip.
            using (var reopened = new MidiEngine { SuppressMidiOutput = true })
            {
                Require(reopened.LoadFile(colourCopy), reopened.LastLoadError);
                var reopenedNotes = reopened.ExportTimeline.Where(e => e.Type == MidiEventType.NoteOn).OrderBy(e => e.TimeUs).ToArray();
                report.Check(reopenedNotes.Length == notes.Length &&
                    reopenedNotes.Select(e => e.TimeUs + e.DurationUs).SequenceEqual(ends) &&
                    reopenedNotes.Select(e => e.Velocity).SequenceEqual(notes.Select(e => e.Velocity)) &&
                    reopened.TrackNames[0] == "日本語トラック" &&
                    reopened.Lyrics.Any(l => l.Text == "歌詞") &&
                    reopened.Markers.Any(m => m.Text == "目印"), "Reopened Domino MIDI colour copies retain nested gates, silent notes and CP932 text through their private format marker");
            }

            // No tempo event is written, so the default 500,000 µs per quarter applies and 480
            // ticks last 500,000 µs.
            var normal = WriteMidi(directory, "normal.mid", track =>
            {
                Midi(track, 0, 0x90, 65, 100);
                Midi(track, 480, 0x80, 65, 0);
            });
            Require(engine.LoadFile(normal), engine.LastLoadError);
            // Loading a different file must delete the previous Domino conversion and report the
            // plain MIDI format.
            report.Check(!File.Exists(converted) && engine.Info.NoteCount == 1 && engine.Info.SourceFormat == "Standard MIDI File" && engine.ExportTimeline.Single(e => e.Type == MidiEventType.NoteOn).DurationUs == 500_000,
                "Reloading ordinary MIDI disposes the DMS conversion and restores normal note semantics");
        }
        // Disposing the engine must also remove the directory that held the conversion.
        report.Check(!Directory.Exists(Path.GetDirectoryName(converted)!), "Engine disposal leaves no private Domino conversion directory");
    }

    static void CheckSustain(MidiDiagnostics.Report report, string directory)
    {
        // The pedal goes down at 0. Key 60 is held from 0 to 120 and key 61 from 60 to 420. All
        // Notes Off arrives at 240 and the pedal goes up at 480.
        var source = WriteProject(directory, "sustain.dms", track =>
        {
            Control(track, 0, 64, 127);
            Note(track, 0, 60, 100, 120);
            Note(track, 60, 61, 100, 360);
            Control(track, 240, 123, 0); // All Notes Off is channel termination, not CC64 sustain release.
            Control(track, 480, 64, 0);
        });
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        Require(engine.LoadFile(source), engine.LastLoadError);
        var sustained = engine.ExportTimeline.Single(e => e.Type == MidiEventType.NoteOn && e.Note == 60);
        var terminated = engine.ExportTimeline.Single(e => e.Type == MidiEventType.NoteOn && e.Note == 61);
        // Key 60 keeps sounding past its release at 120 until All Notes Off at 240, not until
        // pedal-up at 480, while its key duration stays at the authored 120 ticks.
        report.Check(sustained.DurationUs == Us(240) && sustained.KeyDurationUs == Us(120),
            "Domino sustain extends sounding duration while preserving the authored physical key release");
        // Key 61 is cut at 240, so it sounds for 240 − 60 = 180 ticks, and its key duration is cut
        // to match instead of reaching the authored release at 420.
        report.Check(terminated.DurationUs == Us(240) - Us(60) && terminated.KeyDurationUs == terminated.DurationUs,
            "Domino All Notes Off terminates pending notes without resurrecting them at their later authored release");
        report.Check(engine.GetActiveNoteCountAt(Us(239)) == 2 && engine.GetActiveNoteCountAt(Us(241)) == 0,
            "Domino render queries agree with sustain and channel-termination semantics");
    }

    static void CheckFailures(MidiDiagnostics.Report report, string directory)
    {
        // A one-note valid project supplies the baseline load and the bytes from which the
        // truncated and wrong-size cases are derived.
        var valid = WriteProject(directory, "valid-for-errors.dms", track => Note(track, 0, 64, 100, 480));
        var validBytes = File.ReadAllBytes(valid);
        // These cases cover a missing header, half a file, a different header, and a sequence
        // header whose size field is followed by bytes that are not zlib data.
        var cases = new Dictionary<string, byte[]>
        {
            ["missing-header"] = "not a sequence"u8.ToArray(),
            ["truncated"] = validBytes[..(validBytes.Length / 2)],
            ["part-file"] = "PortalPartData\0\0\0\0"u8.ToArray(),
            ["invalid-zlib"] = "PortalSequenceData\x01\0\0\0not-zlib"u8.ToArray()
        };
        var wrongSize = (byte[])validBytes.Clone();
        // The 18-byte ASCII header is followed by the little-endian unpacked size, so flipping the
        // low bit of byte 18 changes that size by one.
        wrongSize[18] ^= 1;
        cases.Add("wrong-unpacked-size", wrongSize);
        foreach (var item in cases)
        {
            var path = Path.Combine(directory, item.Key + ".dms");
            File.WriteAllBytes(path, item.Value);
            using var engine = new MidiEngine { SuppressMidiOutput = true };
            // A valid file is loaded first so that the failed load has previous state that it must
            // clear.
            Require(engine.LoadFile(valid), engine.LastLoadError);
            var previous = engine.MidiSourcePath;
            report.Check(!engine.LoadFile(path) && !string.IsNullOrWhiteSpace(engine.LastLoadError) && engine.MidiSourcePath.Length == 0,
                $"Domino {item.Key} fails gracefully without leaving an exportable partial conversion");
            // A failed load must leave the engine fully empty, and it must also delete the
            // previous conversion file.
            report.Check(engine.SourcePath.Length == 0 && engine.ExportTimeline.Count == 0 && engine.Info.NoteCount == 0 &&
                engine.DurationUs == 0 && engine.TrackNames.Length == 0 && engine.GetVisibleNotesForRender(0, 1_000_000, false, 0).Count == 0 && !File.Exists(previous),
                $"Domino {item.Key} reload clears stale file identity, timeline and render indices");
        }

        // WriteProject writes the ppq argument into the sequence chunk, so this fixture declares 0
        // ticks per quarter.
        var unsupported = WriteProject(directory, "unsupported-ppq.dms", track => Note(track, 0, 64, 100, 480), ppq: 0);
        using (var engine = new MidiEngine { SuppressMidiOutput = true })
            report.Check(!engine.LoadFile(unsupported) && !string.IsNullOrWhiteSpace(engine.LastLoadError), "Domino unusable PPQ is rejected");

        // The token is cancelled before LoadFile runs. Unlike the failure cases above, this load
        // must leave the previously loaded sequence and its conversion file in place.
        using (var cancelled = new CancellationTokenSource())
        {
            cancelled.Cancel();
            using (var engine = new MidiEngine { SuppressMidiOutput = true })
            {
                Require(engine.LoadFile(valid), engine.LastLoadError);
                var previous = engine.MidiSourcePath;
                report.Check(!engine.LoadFile(valid, null, cancelled.Token) && engine.LastLoadError.Contains("cancelled", StringComparison.OrdinalIgnoreCase),
                    "Domino pre-cancelled loading starts no conversion");
                report.Check(engine.Info.NoteCount == 1 && engine.SourcePath == Path.GetFullPath(valid) && engine.MidiSourcePath == previous && File.Exists(previous),
                    "A Domino request cancelled before loading preserves the previous valid sequence");
            }
        }
        // 50,000 one-tick notes give a large fixture, and with CancelAfter(1) the load is expected
        // to report cancellation.
        var cancellable = WriteProject(directory, "cancellable.dms", track =>
        {
            for (uint i = 0; i < 50_000; i++)
                Note(track, i, 60, 100, 1);
        });
        // Existing temp directories with this prefix are recorded first, so only directories
        // created by this cancelled load count as leftovers.
        var before = Directory.GetDirectories(Path.GetTempPath(), "torlaria-domino-*").ToHashSet(StringComparer.OrdinalIgnoreCase);
        using (var tokenSource = new CancellationTokenSource())
        {
            tokenSource.CancelAfter(1);
            using var engine = new MidiEngine { SuppressMidiOutput = true };
            report.Check(!engine.LoadFile(cancellable, null, tokenSource.Token) && engine.LastLoadError.Contains("cancelled", StringComparison.OrdinalIgnoreCase),
                "Domino cancellation terminates an active isolated helper");
        }
        // Any new matching directory in the temp folder means the cancelled conversion left files
        // behind.
        report.Check(!Directory.GetDirectories(Path.GetTempPath(), "torlaria-domino-*").Any(path => !before.Contains(path)),
            "Cancelled Domino conversion cleans up its private temporary files");
    }

    static void CheckDenseSustain(MidiDiagnostics.Report report, string directory)
    {
        // The pedal goes down, then 600 note-ons start at tick 0 with keys cycling 0 to 127, so
        // keys repeat up to five times. All key releases happen at tick 120 (125,000 µs) and
        // pedal-up at 480 (500,000 µs).
        var source = WriteMidi(directory, "dense-sustain.mid", track =>
        {
            Midi(track, 0, 0xB0, 64, 127);
            for (var key = 0; key < 600; key++)
                Midi(track, 0, 0x90, key % 128, 100);
            for (var key = 0; key < 600; key++)
                Midi(track, key == 0 ? 120u : 0, 0x80, key % 128, 0);
            Midi(track, 360, 0xB0, 64, 0);
        });

        var fast = KivaMidiLoader.Parse(source);
        var recovery = KivaMidiLoader.Parse(source, null, true, replaceColourBag: false);
        var notes = fast.Events.Where(e => e.Type == MidiEventType.NoteOn).ToArray();
        // Every note must sound until pedal-up (500,000 µs) while keeping a 125,000 µs key
        // duration, and the fast and recovery parsers must produce identical events.
        report.Check(notes.Length == 600 && notes.All(e => e.DurationUs == 500_000 && e.KeyDurationUs == 125_000) && fast.Events.SequenceEqual(recovery.Events),
            "More than 512 sustained notes retain all sounding/key durations in fast and memory-recovery parsing");

        using var engine = new MidiEngine { SuppressMidiOutput = true };
        Require(engine.LoadFile(source), engine.LastLoadError);
        // At 250,000 µs all 600 voices are held by the pedal, and one microsecond after pedal-up
        // none remain.
        report.Check(engine.GetActiveNoteCountAt(250_000) == 600 && engine.GetActiveNoteCountAt(500_001) == 0,
            "Dense sustain render queries release every retained voice at pedal-up");
    }

    static void CheckCancellationAndReload(MidiDiagnostics.Report report, string directory)
    {
        var first = WriteMidi(directory, "silent-reload-first.mid", track =>
        {
            Midi(track, 0, 0x90, 60, 100);
            Midi(track, 480, 0x80, 60, 0);
        });
        var second = WriteMidi(directory, "silent-reload-second.mid", track =>
        {
            Midi(track, 0, 0xB0, 7, 64);
            Midi(track, 0, 0x90, 61, 100);
            Midi(track, 480, 0x80, 61, 0);
        });

        using var engine = new MidiEngine { SuppressMidiOutput = true };
        var cancelled = false;
        // Console output is captured so the check can detect any message mentioning a fallback
        // reader during the cancelled load.
        var originalOutput = Console.Out;
        using (var output = new StringWriter())
        {
            try
            {
                Console.SetOut(output);
                using var cancellation = new CancellationTokenSource();
                cancellation.Cancel();
                cancelled = !engine.LoadFile(first, null, cancellation.Token) && engine.LastLoadError.Contains("cancelled", StringComparison.OrdinalIgnoreCase);
            }
            finally { Console.SetOut(originalOutput); }
            report.Check(cancelled && !output.ToString().Contains("fallback", StringComparison.OrdinalIgnoreCase),
                "Cancellation stops MIDI loading without starting a fallback reader");

            // These private fields are read by reflection; if either is missing, the exception is
            // reported through Check as a failure of this scenario.
            var scheduler = typeof(MidiEngine).GetField("_audioTask", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?? throw new InvalidOperationException("Could not locate the playback scheduler.");
            var audioBackend = typeof(MidiEngine).GetField("_audioOutput", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?? throw new InvalidOperationException("Could not inspect silent output isolation.");
            var stable = true;
            try
            {
                Console.SetOut(output);
                // After the first Play, 32 reloads alternate between the two files with Play after
                // each one. Every pass must find the same scheduler Task instance still running.
                Require(engine.LoadFile(first), engine.LastLoadError);
                engine.Play();
                var loop = scheduler.GetValue(engine) as Task ?? throw new InvalidOperationException("Silent playback did not create its scheduler.");
                for (var i = 0; i < 32; i++)
                {
                    Thread.Sleep(2);
                    Require(engine.LoadFile(i % 2 == 0 ? second : first), engine.LastLoadError);
                    engine.Play();
                    var active = scheduler.GetValue(engine) as Task;
                    stable &= active is not null && !active.IsCompleted && ReferenceEquals(loop, active);
                }
                // Even after Stop and a short wait, the scheduler task captured at the first Play
                // must not have completed.
                engine.Stop();
                Thread.Sleep(10);
                stable &= !loop.IsCompleted;
            }
            finally { Console.SetOut(originalOutput); }
            // With output suppressed, the engine must never create an audio output object.
            report.Check(stable && audioBackend.GetValue(engine) is null,
                "Repeated reloads during suppressed playback keep one live scheduler and create no native output backend");
        }
    }

    /// <summary>
    /// Layout: the track holds a port chunk (1000), a name chunk (1002), two one-byte chunks, the
    /// caller's events and then a tempo chunk (2009). The sequence holds ppq (1002) and the track
    /// (1003). The file is the ASCII header, the unpacked sequence size and a zlib stream.
    /// </summary>
    static string WriteProject(string directory, string name, Action<List<byte>> events, byte[]? trackName = null, ushort port = 0, ushort ppq = 480)
    {
        var track = new List<byte>();
        // BitConverter writes in machine byte order, so the ushort port takes two bytes and the
        // uint fields four.
        Chunk(track, 1000, BitConverter.GetBytes(port));
        Chunk(track, 1001, new byte[1]);
        Chunk(track, 1002, trackName ?? "diagnostic"u8.ToArray());
        Chunk(track, 1003, new byte[1]);
        events(track);

        var tempo = new List<byte>();
        Chunk(tempo, 1001, BitConverter.GetBytes(60_000u));
        // The tempo chunk is appended after the caller's events, so event chunks always precede it
        // in the track.
        Chunk(track, 2009, tempo.ToArray());

        var sequence = new List<byte>();
        Chunk(sequence, 1002, BitConverter.GetBytes(ppq));
        Chunk(sequence, 1003, track.ToArray());
        var path = Path.Combine(directory, name);
        using var output = File.Create(path);
        output.Write("PortalSequenceData"u8);
        // This is the uncompressed sequence length, the field that the wrong-unpacked-size case
        // corrupts.
        output.Write(BitConverter.GetBytes((uint)sequence.Count));
        // leaveOpen lets disposing the zlib stream flush its final block without closing the file,
        // which the outer using closes afterwards.
        using (var compressed = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            compressed.Write(sequence.ToArray());
        return path;
    }

    /// <summary>
    /// A note is a 2001 chunk wrapping tick, key, velocity and gate subchunks; the gate is a length
    /// in ticks, not an end tick.
    /// </summary>
    static void Note(List<byte> track, uint tick, byte key, byte velocity, uint gate)
    {
        var body = new List<byte>();
        Chunk(body, 1001, BitConverter.GetBytes(tick));
        Chunk(body, 2001, [key]);
        Chunk(body, 2002, [velocity]);
        Chunk(body, 2003, BitConverter.GetBytes(gate));
        Chunk(track, 2001, body.ToArray());
    }

    /// <summary>
    /// A control event stores the controller number as a ushort and its start and end values as
    /// floats, each wrapped in a type-0 chunk; the start value is always 0.
    /// </summary>
    static void Control(List<byte> track, uint tick, ushort controller, float value)
    {
        var body = new List<byte>();
        Chunk(body, 1001, BitConverter.GetBytes(tick));
        Chunk(body, 2001, BitConverter.GetBytes(controller));
        var from = new List<byte>();
        Chunk(from, 0x00, BitConverter.GetBytes(0f));
        var to = new List<byte>();
        Chunk(to, 0x00, BitConverter.GetBytes(value));
        Chunk(body, 2002, from.ToArray());
        Chunk(body, 2003, to.ToArray());
        Chunk(track, 2003, body.ToArray());
    }

    /// <summary>
    /// The caller supplies the chunk type, for example 2011 for the lyric and 2017 for the marker
    /// above, with the text bytes already encoded.
    /// </summary>
    static void Text(List<byte> track, ushort type, uint tick, byte[] text)
    {
        var body = new List<byte>();
        Chunk(body, 1001, BitConverter.GetBytes(tick));
        Chunk(body, 2001, text);
        Chunk(track, type, body.ToArray());
    }

    /// <summary>
    /// Each chunk is a two-byte type, a four-byte body length and then the body, so chunks nest by
    /// passing one list's bytes as another's body.
    /// </summary>
    static void Chunk(List<byte> output, ushort type, byte[] body)
    {
        output.AddRange(BitConverter.GetBytes(type));
        output.AddRange(BitConverter.GetBytes((uint)body.Length));
        output.AddRange(body);
    }

    static string WriteMidi(string directory, string name, Action<List<byte>> events)
    {
        var track = new List<byte>();
        events(track);
        // Every track ends with a delta-0 end-of-track meta event.
        track.AddRange([0, 0xFF, 0x2F, 0]);
        var path = Path.Combine(directory, name);
        using var output = File.Create(path);
        output.Write("MThd"u8);
        // Header length 6, format 0, one track and a division of 0x01E0, which is 480 ticks per
        // quarter.
        output.Write([0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0]);
        output.Write("MTrk"u8);
        Span<byte> length = stackalloc byte[4];
        // MIDI chunk lengths are big-endian, unlike the Domino chunk fields above.
        BinaryPrimitives.WriteInt32BigEndian(length, track.Count);
        output.Write(length);
        output.Write(track.ToArray());
        return path;
    }

    /// <summary>
    /// Writes a delta-time followed by a full status and two data bytes, never using running
    /// status.
    /// </summary>
    static void Midi(List<byte> track, uint delta, byte status, int first, int second)
    {
        // These fixtures are intentionally below 0x0FFFFFFF; small variable-length encoder avoids an engine dependency.
        Span<byte> bytes = stackalloc byte[5];
        var i = bytes.Length;
        bytes[--i] = (byte)(delta & 0x7F);
        // Seven bits are filled from the end backwards, with the continuation bit on every byte
        // except the last. Example: 480 = 3 × 128 + 96 gives 0x83 0x60.
        while ((delta >>= 7) != 0)
            bytes[--i] = (byte)((delta & 0x7F) | 0x80);
        // The loop copies only the bytes used, from index i to the end of the buffer.
        for (; i < bytes.Length; i++) track.Add(bytes[i]);
        track.Add(status);
        track.Add((byte)first);
        track.Add((byte)second);
    }

    /// <summary>
    /// Skips the 14-byte file header and returns one "track:absolute tick:hex bytes" string per
    /// event. Meta types 89 and 127, and type-10 events whose payload MidiColourEventFormat
    /// accepts, are omitted.
    /// </summary>
    static List<string> CanonicalEvents(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var events = new List<string>();
        var position = 14;
        uint Vlq()
        {
            uint value = 0;
            byte next;
            do { next = bytes[position++]; value = (value << 7) | (uint)(next & 0x7F); }
            while ((next & 0x80) != 0);
            return value;
        }

        var trackIndex = 0;
        while (position < bytes.Length)
        {
            // Only MTrk chunks are accepted after the header; any other chunk makes Require throw.
            Require(bytes.AsSpan(position, 4).SequenceEqual("MTrk"u8), "Expected a MIDI track chunk.");
            position += 4;
            // The track end is measured from after the length field, and checked arithmetic makes
            // an oversized length throw instead of wrapping.
            var trackEnd = checked(position + 4 + BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(position, 4)));
            position += 4;
            var time = 0L;
            byte running = 0;
            while (position < trackEnd)
            {
                time += Vlq();
                // A data byte in the status position means running status, so the previous channel
                // status is reused and the byte is not consumed.
                var status = bytes[position] < 0x80 ? (int)running : bytes[position++];
                var data = new List<byte> { (byte)status };
                var colourDataChunk = false;
                if (status < 0xF0)
                {
                    running = (byte)status;
                    // Program change (0xC0) and channel pressure (0xD0) take one data byte; the
                    // other channel messages take two.
                    var dataBytes = (running & 0xF0) is 0xC0 or 0xD0 ? 1 : 2;
                    for (var i = 0; i < dataBytes; i++) data.Add(bytes[position++]);
                }
                else
                {
                    // For meta events the type byte is kept in the output string; for other system
                    // events metaType is −1 and only the status is kept before the payload.
                    var metaType = status == 0xFF ? bytes[position++] : -1;
                    if (metaType >= 0) data.Add((byte)metaType);
                    var len = checked((int)Vlq());
                    colourDataChunk = metaType is 89 or 127 || (metaType == 10 && MidiColourEventFormat.TryDecodePayload(bytes.AsSpan(position, len), out _, out _));
                    for (var i = 0; i < len; i++) data.Add(bytes[position++]);
                }
                if (!colourDataChunk) events.Add($"{trackIndex}:{time}:{Convert.ToHexString(data.ToArray())}");
            }
            trackIndex++;
        }
        return events;
    }

    /// <summary>
    /// Multiplies before dividing to keep precision; for example, Us(22) = 11,000,000 / 480 =
    /// 22,916 after integer truncation.
    /// </summary>
    static long Us(long tick) => tick * 500_000 / 480;
    /// <summary>
    /// A SHA-256 digest of the whole file, compared before and after operations to prove a source
    /// file is unchanged.
    /// </summary>
    static byte[] Hash(string path) => SHA256.HashData(File.ReadAllBytes(path));
    /// <summary>
    /// Throws instead of returning, so the enclosing Check records the message as a failure.
    /// </summary>
    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
