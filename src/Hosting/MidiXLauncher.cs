/*
 * Runs the midix command: it splits off the GPU options, checks that any file named in the
 * remaining arguments exists, then hands those arguments to MidiXAppHost.LaunchChild and turns a
 * non-zero exit code into console guidance, recording a graphics driver fault when OpenGL was in
 * use. TryCreateVisualizer builds a MidiEngine from MidiXLaunchSettings and gives it to a
 * MidiXWindow that disposes it on close. ParseFileArg and TryCreateVisualizer both hold speed to
 * 0.1–10 and volume to 0–127.
 */
using TORLARIA.Core.MidiX.Diagnostics;
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;
using TORLARIA.Core.MidiX.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;

namespace TORLARIA.Core.MidiX.Hosting;
internal sealed class MidiXLauncher
{
    public string Name
        => "midix";
    public string Description
        => "Open the Avalonia MidiX Studio";

    /// <summary>
    /// Problems with the launch itself, including exceptions thrown while starting or waiting for
    /// the UI, end as console messages rather than exceptions.
    /// </summary>
    public void Execute(string[] args)
    {
        if (!MidiXGpuDiagnostics.TryParseLaunchArguments(
                args, out var gpuMode, out var runStartupProbe,
                out var remaining, out var error))
        {
            WriteError(error);
            return;
        }

        // With no arguments left, the UI starts with no file. Otherwise the named file must exist
        // before anything is launched. The arguments are passed on unchanged, not the resolved
        // path.
        if (remaining.Length != 0)
        {
            var filePath = ParseFileArg(remaining, out var commandSpeed, out var commandVolume, out var commandRenderer);
            // This is null when every argument was an option, for example "-s 2" alone, and usage
            // is printed instead.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                ShowUsage();
                return;
            }

            filePath = ResolvePath(filePath);
            if (!File.Exists(filePath))
            {
                WriteError("File not found: " + filePath);
                return;
            }
        }
        try
        {
            // The UI's outcome comes back as an exit code plus flags describing any crash; zero
            // means it closed normally and nothing is printed.
            var result = MidiXAppHost.LaunchChild(remaining, gpuMode, runStartupProbe);
            if (result.ExitCode == 0)
                return;

            // A fault is recorded only when the crash was in the driver and OpenGL was in use. The
            // kind is "open-gl-control-crash" when the output named the OpenGL control and
            // "native-crash" otherwise, and it is stored with a description of the code.
            if (result.IsDriverFault && result.OpenGlWasUsed)
            {
                MidiXGpuState.RecordDriverFault(
                    result.MentionsOpenGlCrash ? "open-gl-control-crash" : "native-crash",
                    MidiXGpuDiagnostics.DescribeExitCode(result.ExitCode));
                WriteDriverFaultGuidance(result);
                return;
            }

            // An access violation outside that OpenGL case gets the short notice instead of the
            // generic exit-code message.
            if (MidiXGpuDiagnostics.IsAccessViolationExitCode(result.ExitCode))
            {
                WriteAccessViolationNotice();
                return;
            }

            // The code is printed in decimal and in hex; for example, 255 appears as 255 (FF).
            WriteError(
                $"MidiX UI exited with code {result.ExitCode} ({result.ExitCode:X}).");
        }
        catch (Exception ex)
        {
            WriteError("Error launching MidiX UI: " + ex.Message);
        }
    }

    /// <summary>
    /// On success the window owns the engine and disposes it when it closes. On failure the engine
    /// is disposed here, the visualizer stays null and error holds the message. Settings are
    /// clamped before loading: transpose to ±24 semitones and volume to 0–127.
    /// </summary>
    internal static bool TryCreateVisualizer(
        MidiXLaunchSettings settings, out MidiXWindow? visualizer, out string error)
    {
        visualizer = null;
        error = string.Empty;
        var engine = new MidiEngine
        {
            Settings =
            {
               Speed = NormalizePlaybackSpeed(settings.Speed),
               Volume = Math.Clamp(settings.Volume, 0, 127),
               TransposeSemitones = Math.Clamp(settings.Transpose, -24, 24),
               Loop = settings.Loop,
               ShowKeyboard = settings.ShowKeyboard
            }
        };
        if (!engine.LoadFile(settings.FilePath))
        {
            // The engine's reason (an importer's refusal, a parse error) is shown when there is one.
            error = string.IsNullOrWhiteSpace(engine.LastLoadError)
                ? "Failed to load the MIDI file. It may be corrupted or empty."
                : "Failed to load the file: " + engine.LastLoadError;
            engine.Dispose();
            return false;
        }

        // The loaded visualiser settings keep their other values; renderer and keyboard visibility
        // are taken from this launch.
        var visualizerSettings = MidiXVisualizerSettings.Load();
        visualizerSettings.Renderer = settings.Renderer;
        visualizerSettings.ShowKeyboard = settings.ShowKeyboard;
        visualizer = new MidiXWindow(engine, visualizerSettings);
        visualizer.Closed += (_, _) => engine.Dispose();
        return true;
    }

    /// <summary>
    /// Options match after lowercasing, so "-S" works like "-s". Every argument not starting with
    /// '-' is part of the file name, and the parts are joined with single spaces so that a path
    /// split by the shell comes back whole. For example, [My, Song.mid, -s, 2] gives "My Song.mid"
    /// with speed 2.0. Unknown dash options are dropped, and the defaults stay when an option is
    /// absent.
    /// </summary>
    internal static string? ParseFileArg(string[] args, out double speed,
                                        out int volume, out MidiXRendererKind renderer)
    {
        speed = 1.0;
        volume = 100;
        renderer = MidiXRendererKind.Pfa;
        var pieces = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                // The value is consumed only when it parses as an invariant-culture number.
                // Otherwise the guard fails, the flag falls to the default branch and is dropped,
                // and the next argument is read as a file-name part.
                case "--speed" or "-s" when i + 1 < args.Length
                    && double.TryParse(args[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var parsedSpeed):
                    speed = NormalizePlaybackSpeed(parsedSpeed);
                    i++;
                    break;
                // The renderer flag always consumes the next argument. Names match ignoring case,
                // and any other name, "pfa" included, selects Pfa.
                case "--renderer" or "-r" when i + 1 < args.Length:
                    var rendererName = args[++i].Trim();
                    renderer = rendererName.Equals("miditrail", StringComparison.OrdinalIgnoreCase)
                        || rendererName.Equals("trail", StringComparison.OrdinalIgnoreCase)
                        ? MidiXRendererKind.MidiTrail
                        : rendererName.Equals("counter", StringComparison.OrdinalIgnoreCase)
                           || rendererName.Equals("notecounter", StringComparison.OrdinalIgnoreCase)
                        ? MidiXRendererKind.NoteCounter
                        : rendererName.Equals("synthesia-neon", StringComparison.OrdinalIgnoreCase)
                           || rendererName.Equals("synthesianeon", StringComparison.OrdinalIgnoreCase)
                           || rendererName.Equals("neon", StringComparison.OrdinalIgnoreCase)
                        ? MidiXRendererKind.SynthesiaNeon
                        : MidiXRendererKind.Pfa;
                    break;
                // The value must parse as an integer and is then clamped, so 300 becomes 127 and
                // -5 becomes 0.
                case "--volume" or "-v" when i + 1 < args.Length
                    && int.TryParse(args[i + 1], out var parsedVolume):
                    volume = Math.Clamp(parsedVolume, 0, 127);
                    i++;
                    break;
                default:
                    if (!args[i].StartsWith("-", StringComparison.Ordinal))
                        pieces.Add(args[i]);
                    break;
            }
        }
        if (pieces.Count == 0)
            return null;
        // Quotes are trimmed from each part and from the joined result, so the parts "My and
        // Song.mid" give My Song.mid.
        for (var i = 0; i < pieces.Count; i++) pieces[i] = pieces[i].Trim('"');
        return string.Join(' ', pieces).Trim('"');
    }
    /// <summary>
    /// NaN or infinity falls back to 1.0, and other values are clamped: 0 becomes 0.1 and 25
    /// becomes 10.0.
    /// </summary>
    private static double NormalizePlaybackSpeed(double speed)
        => double.IsFinite(speed) ? Math.Clamp(speed, 0.1, 10.0) : 1.0;
    /// <summary>
    /// A relative path is combined with the current directory, and both branches normalise through
    /// GetFullPath. For example, ../song.mid from /home/a/work becomes /home/a/song.mid.
    /// </summary>
    internal static string ResolvePath(string filePath)
        => Path.IsPathRooted(filePath)
           ? Path.GetFullPath(filePath)
           : Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, filePath));

    /// <summary>
    /// The ranges shown match the clamps in NormalizePlaybackSpeed and the volume option.
    /// </summary>
    private static void ShowUsage()
    {
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("Usage: midix [file.mid|file.dms] [options]");
        Console.ResetColor();
        Console.WriteLine("  (no arguments)            Open MidiX Studio");
        Console.WriteLine("  --speed,  -s <1.0>        Playback speed (0.1-10.0)");
        Console.WriteLine("  --volume, -v <100>        Volume (0-127)");
        Console.WriteLine("  --renderer, -r <name>     pfa, miditrail, counter, or synthesia-neon");
        Console.WriteLine("  --gpu <mode>              auto (probe the driver), opengl (visualiser), software");
        Console.WriteLine("  --no-gpu-probe            Skip the graphics driver check on this launch");
    }

    /// <summary>
    /// This runs only after the fault is recorded. It adds the access-violation notice when the
    /// code is one, and the OpenGL remark only when the crash output named the control path.
    /// </summary>
    private static void WriteDriverFaultGuidance(MidiXChildRunResult result)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("  ✖ The MidiX UI crashed inside the graphics driver.");
        Console.ResetColor();

        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine("    " + MidiXGpuDiagnostics.DescribeExitCode(result.ExitCode));
        if (MidiXGpuDiagnostics.IsAccessViolationExitCode(result.ExitCode))
            WriteAccessViolationNotice();
        if (result.MentionsOpenGlCrash)
        {
            Console.WriteLine("    The trace names Avalonia's OpenGL control path.");
            Console.WriteLine("    The failure happens in native graphics code, so MidiX cannot catch it.");
        }
        Console.ResetColor();

        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("    Next launch uses safe mode (software rendering, no visualiser).");
        Console.WriteLine("    " + MidiXAppHost.GraphicsUpdateGuidance + ", then run: midix --gpu=opengl <file.mid>");
        Console.ResetColor();
    }

    private static void WriteAccessViolationNotice()
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("    MidiX crashed due to frequent soundfont changing in OmniMidi or your graphics card sent invaild data to MidiX.");
        Console.ResetColor();
    }

    /// <summary>
    /// Every launcher error goes through here, prefixed with a cross in red.
    /// </summary>
    private static void WriteError(string message)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("  ✖ " + message);
        Console.ResetColor();
    }
}
