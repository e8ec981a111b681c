using TORLARIA.Core.MidiX.Audio;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Integrations;

namespace TORLARIA.Core.MidiX.Diagnostics;

/// <summary>MidiX's built-in self-checks and the report they write into.</summary>
internal static class MidiDiagnostics
{
    internal const string Argument = "--midix-self-check";

    /// <summary>
    /// Runs every check group once in a fresh temporary folder, prints the failures again and the totals,
    /// and returns the report. A group that throws counts as one failure and the others still run.
    /// </summary>
    internal static Report Run()
    {
        var report = new Report();
        // A new GUID-named folder for each run, so files from an earlier or concurrent run never
        // collide with this one.
        string directory = Path.Combine(Path.GetTempPath(), "midix-self-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // This check builds its own report, so its lines are already printed and only its
            // counts and failures are merged.
            Group(report, "GPU", () => report.Merge(MidiXGpuDiagnostics.RunSelfCheck()));
            Group(report, "Timeline merger", () => MidiTimelineMergerDiagnostics.Run(report));
            Group(report, "Performance", () =>
            {
                string path = Path.Combine(directory, "self-check.mid");
                File.WriteAllBytes(path, SmallMidiFile());
                // The using ends with the lambda, so the engine is disposed before the folder
                // holding its file is deleted.
                using var engine = new MidiEngine { SuppressMidiOutput = true };
                if (!engine.LoadFile(path)) throw new InvalidDataException("The self-check MIDI file did not load: " + engine.LastLoadError);
                MidiPerformanceDiagnostics.Run(report, engine);
            });
            Group(report, "Domino", () => DominoDiagnostics.Run(report, directory));
            Group(report, "MIDI colours", () => MidiColourDiagnostics.Run(report, directory));
            Group(report, "MIDI colour export", () => MidiColourExportDiagnostics.Run(report, directory));
            Group(report, "Synthesia Neon", () => SynthesiaNeonDiagnostics.Run(report, directory));
            Group(report, "Audio", () => MidiAudioDiagnosticsChecks.Run(report));
            Group(report, "Discord", () => DiscordRpcDiagnosticsChecks.Run(report));
        }
        finally
        {
            // Only cleanup errors are swallowed, so a locked or undeletable folder cannot hide the
            // report; other exceptions still propagate.
            try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Failures were printed as they occurred; listing them again keeps them from getting lost
        // among the passes.
        if (report.Failures.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Failures:");
            foreach (string failure in report.Failures) Report.Write(ConsoleColor.Red, "  ✖ " + failure);
        }
        Console.WriteLine();
        Console.WriteLine($"{report.Passed} passed, {report.Failures.Count} failed");
        return report;
    }

    private static void Group(Report report, string name, Action run)
    {
        Report.Write(ConsoleColor.Cyan, name);
        try { run(); }
        catch (Exception ex) { report.Fail($"{name} checks stopped: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>Two tracks at 480 ticks per quarter: a tempo change, nine notes and a sustained pair.</summary>
    private static byte[] SmallMidiFile()
    {
        byte[] conductor = [0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20, 0x83, 0x60, 0xFF, 0x51, 3, 0x0F, 0x42, 0x40, 0, 0xFF, 0x2F, 0];
        var notes = new List<byte> { 0, 0xC0, 0 };
        for (int i = 0; i < 7; i++) notes.AddRange([0, 0x90, (byte)(60 + i), 100, 0x83, 0x60, 0x80, (byte)(60 + i), 0]);
        notes.AddRange([0, 0xB0, 64, 127, 0, 0x90, 48, 90, 0, 0x90, 52, 90, 0x83, 0x60, 0x80, 48, 0, 0, 0x80, 52, 0,
            0x83, 0x60, 0xB0, 64, 0, 0, 0xFF, 0x2F, 0]);
        var file = new List<byte> { (byte)'M', (byte)'T', (byte)'h', (byte)'d', 0, 0, 0, 6, 0, 1, 0, 2, 0x01, 0xE0 };
        foreach (byte[] track in new[] { conductor, notes.ToArray() })
        {
            // The length is a big-endian 32-bit field with only the low 16 bits filled, so a track
            // must stay under 65,536 bytes.
            file.AddRange([(byte)'M', (byte)'T', (byte)'r', (byte)'k', 0, 0, (byte)(track.Length >> 8), (byte)track.Length]);
            file.AddRange(track);
        }
        return [.. file];
    }

    internal sealed class Report
    {
        private readonly List<string> _failures = [];

        internal int Passed { get; private set; }
        internal IReadOnlyList<string> Failures => _failures;

        internal void Check(bool condition, string description)
        {
            if (!condition) { Fail(description); return; }
            Passed++;
            Write(ConsoleColor.Green, "  ✔ " + description);
        }

        internal void Fail(string description)
        {
            _failures.Add(description);
            Write(ConsoleColor.Red, "  ✖ " + description);
        }

        internal void Info(string message) => Write(ConsoleColor.DarkGray, "  " + message);

        /// <summary>Takes over the results of a group that wrote its own report (already printed).</summary>
        internal void Merge(Report other)
        {
            Passed += other.Passed;
            _failures.AddRange(other._failures);
        }

        internal static void Write(ConsoleColor colour, string line)
        {
            // Reset after each line so later plain Console output is not left in this colour.
            Console.ForegroundColor = colour;
            Console.WriteLine(line);
            Console.ResetColor();
        }
    }
}
