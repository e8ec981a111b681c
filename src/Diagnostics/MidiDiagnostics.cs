namespace TORLARIA.Core.MidiX.Diagnostics;

/// <summary>MidiX's built-in self-checks and the report they write into.</summary>
internal static class MidiDiagnostics
{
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

        private static void Write(ConsoleColor colour, string line)
        {
            Console.ForegroundColor = colour;
            Console.WriteLine(line);
            Console.ResetColor();
        }
    }
}
