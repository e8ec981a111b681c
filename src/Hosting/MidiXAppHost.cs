/*
 * Chooses how the MidiX window renders and starts it, either in this process (Run) or by
 * relaunching the same executable as a child (LaunchChild) with the host marker, a --gpu= value
 * and the user's arguments. An explicit Software or OpenGl request wins outright; otherwise stored
 * GPU state decides, and only then does an isolated probe run. RenderingMode is static shared
 * state that Run must set before BuildAvaloniaApp reads it through CompatibilityMode. The parent
 * relays the child's output, keeps its last lines, and wraps mode, exit code and tail in
 * MidiXChildRunResult for fault classification.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.OpenGL;
using TORLARIA.Core.MidiX.Diagnostics;

namespace TORLARIA.Core.MidiX.Hosting;

// MidiX runs as two processes that share one executable. The thin console
// parent decides how the window should be rendered, runs the GPU probe and
// launches the real window as a child process, so a graphics driver crash
// only takes down the child.
internal static class MidiXAppHost
{
    /// <summary>
    /// LaunchChild puts this first in the child's argument list, ahead of the resolved --gpu= value
    /// and the caller's own arguments.
    /// </summary>
    internal const string HostArgument = "--midix-host";

    /// <summary>
    /// At most this many relayed child lines are kept for OutputTail; the oldest are dropped first.
    /// </summary>
    private const int OutputTailLimit = 120;

    /// <summary>
    /// BuildAvaloniaApp reads this to choose the software-only renderers, so RenderingMode has to
    /// be resolved before the app is built.
    /// </summary>
    internal static bool CompatibilityMode => RenderingMode == MidiXGpuMode.Software;

    internal static string CompatibilityNotice =>
        "The graphics driver failed the MidiX OpenGL start-up check, so the " +
        "visualiser was turned off instead of taking the app down with it. " +
        "Audio playback still works." + Environment.NewLine + Environment.NewLine +
        GraphicsUpdateGuidance + ", then run 'midix --gpu=opengl <file.mid>' to switch the visualiser back on.";

    internal static string GraphicsUpdateGuidance => "Update the graphics driver";

    /// <summary>
    /// Arguments left after TryParseLaunchArguments removes the launch options; Avalonia itself is
    /// started with an empty array, so the app sees the user's arguments only through this.
    /// </summary>
    internal static string[] StartupArguments { get; private set; } = [];

    /// <summary>
    /// Stays OpenGl until Run resolves it.
    /// </summary>
    internal static MidiXGpuMode RenderingMode { get; private set; } = MidiXGpuMode.OpenGl;

    // The real window. A prepared child already got a resolved mode from the
    // parent and only resolves it itself when that mode is still automatic.
    internal static int Run(string[] args, bool preparedChild = false)
    {
        // A parse failure prints the error to stderr and returns exit code 2 without opening any
        // window.
        if (!MidiXGpuDiagnostics.TryParseLaunchArguments(args, out var requested, out var skipProbe, out var cleanArgs, out var error))
        {
            Console.Error.WriteLine(error);
            return 2;
        }

        StartupArguments = cleanArgs;
        // A child launched with --gpu=software or --gpu=opengl keeps that mode as given, without
        // reading stored state or probing; a normal run, or a child still given Auto, goes through
        // ResolveLaunchMode.
        RenderingMode = preparedChild && requested != MidiXGpuMode.Auto
            ? requested
            : ResolveLaunchMode(requested, skipProbe);
        // The lifetime ends when the main window closes, and its exit code becomes this method's
        // result.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnMainWindowClose);
    }

    // The thin parent process: resolve the render mode, spawn the real window
    // as a child process, relay its console output and report how it ended.
    internal static MidiXChildRunResult LaunchChild(string[] args, MidiXGpuMode requested, bool skipProbe)
    {
        // Any probe or stored-fault check happens here, before the child window exists.
        var mode = ResolveLaunchMode(requested, skipProbe);
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine("MidiX graphics: " + DescribeMode(mode));
        Console.ResetColor();

        // Unlike RunIsolated, this does not catch a failure from CreateChildStartInfo or
        // Process.Start; both reach the caller as exceptions.
        var startInfo = CreateChildStartInfo();
        startInfo.ArgumentList.Add(HostArgument);
        startInfo.ArgumentList.Add("--gpu=" + MidiXGpuDiagnostics.FormatMode(mode));
        foreach (var argument in args)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Both streams are redirected so they can be echoed and tailed, and both are decoded as
        // UTF-8.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        // The stdout and stderr callbacks may run on different threads, so every access to tail is
        // taken under tailLock.
        var tail = new Queue<string>();
        var tailLock = new object();

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The MidiX UI process could not be started.");

        DataReceivedEventHandler relay = (_, e) =>
        {
            // A null Data value marks the end of a stream and is not recorded.
            if (e.Data == null)
            {
                return;
            }

            lock (tailLock)
            {
                tail.Enqueue(e.Data);
                // With a limit of 120, the 121st line evicts the first one.
                while (tail.Count > OutputTailLimit)
                {
                    tail.Dequeue();
                }
            }

            // Every line, whether it came from stdout or stderr, is echoed to the parent's
            // standard output as it arrives.
            Console.WriteLine(e.Data);
        };
        process.OutputDataReceived += relay;
        process.ErrorDataReceived += relay;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
        // Give the asynchronous readers a moment to drain the last lines.
        process.WaitForExit(2000);

        string outputTail;
        lock (tailLock)
        {
            // Lines are joined with '\n' in arrival order; how stdout and stderr lines interleave
            // depends on callback timing.
            outputTail = string.Join('\n', tail);
        }

        // The record's properties later read this exit code and tail to decide whether the driver
        // crashed.
        return new MidiXChildRunResult(mode, process.ExitCode, outputTail);
    }

    /// <summary>
    /// An explicit Software returns at once and leaves stored state alone. An explicit OpenGl
    /// clears stored state, so an earlier recorded fault stops forcing safe mode, and skips the
    /// probe. Any other request falls through to stored state and the probe.
    /// </summary>
    private static MidiXGpuMode ResolveLaunchMode(MidiXGpuMode requested, bool skipProbe)
    {
        switch (requested)
        {
            case MidiXGpuMode.Software:
                return MidiXGpuMode.Software;

            case MidiXGpuMode.OpenGl:
                MidiXGpuState.Clear();
                return MidiXGpuMode.OpenGl;
        }

        // A recorded fault keeps forcing Software on every automatic launch until an explicit
        // OpenGl request clears it.
        var state = MidiXGpuState.Load();
        if (state.DisableOpenGl)
        {
            WriteDriverFaultState(state);
            return MidiXGpuMode.Software;
        }

        // Either flag trusts OpenGL without starting a probe process.
        if (skipProbe || state.HasFreshProbePass)
        {
            return MidiXGpuMode.OpenGl;
        }

        // Blocks while the probe child runs; RunIsolated maps its own failures to a status instead
        // of throwing.
        var probe = MidiXGpuProbe.RunIsolated();
        switch (probe.Status)
        {
            case MidiXGpuProbeStatus.Passed:
                MidiXGpuState.RecordProbePass(probe.Driver);
                WriteProbePass(probe);
                return MidiXGpuMode.OpenGl;

            case MidiXGpuProbeStatus.DriverFault:
                MidiXGpuState.RecordDriverFault("open-gl-probe", probe.Detail, probe.Driver);
                WriteProbeFault(probe);
                return MidiXGpuMode.Software;

            // Any status other than Passed or DriverFault keeps OpenGL and records nothing, so
            // only a classified driver fault turns the visualiser off.
            default:
                WriteProbeInconclusive(probe);
                return MidiXGpuMode.OpenGl;
        }
    }

    /// <summary>
    /// Auto, or any value not listed, is shown as "automatic".
    /// </summary>
    internal static string DescribeMode(MidiXGpuMode mode) => mode switch
    {
        MidiXGpuMode.OpenGl => "OpenGL visualiser",
        MidiXGpuMode.Software => "safe mode - software rendering, visualiser off",
        _ => "automatic",
    };

    private static void WriteProbePass(MidiXGpuProbeResult probe)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        // The driver text is empty when the probe output had no driver line.
        Console.WriteLine(probe.Driver.Length > 0 ? "  GPU check passed: " + probe.Driver : "  GPU check passed.");
        Console.ResetColor();
    }

    private static void WriteProbeFault(MidiXGpuProbeResult probe)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("  The graphics driver crashed while MidiX opened its OpenGL surface.");
        Console.WriteLine("  Probe result: " + probe.Detail + ".");
        Console.WriteLine("  MidiX will use software rendering so the preview cannot take the app down.");
        Console.ResetColor();
        // The transcript holds the last lines of probe output, printed indented under the summary.
        if (probe.Transcript.Length > 0)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            foreach (var line in probe.Transcript.Split(Environment.NewLine))
            {
                Console.WriteLine("    " + line);
            }
            Console.ResetColor();
        }

        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine("  " + GraphicsUpdateGuidance + ", then run 'midix --gpu=opengl <file.mid>' to re-enable the visualiser.");
        Console.ResetColor();
    }

    private static void WriteProbeInconclusive(MidiXGpuProbeResult probe)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine("  GPU check was inconclusive (" + probe.Detail + "); starting MidiX normally.");
        Console.ResetColor();
    }

    /// <summary>
    /// Printed when a stored fault, not a fresh probe, forces software rendering; the detail is
    /// added only when one was recorded.
    /// </summary>
    private static void WriteDriverFaultState(MidiXGpuState state)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine(
            state.Detail.Length > 0
                ? "  Visualiser still off after an earlier graphics driver crash (" + state.Detail + ")."
                : "  Visualiser still off after an earlier graphics driver crash.");
        Console.WriteLine("  " + GraphicsUpdateGuidance + ", then run 'midix --gpu=opengl <file.mid>' to re-enable it.");
        Console.ResetColor();
    }

    // Shared Avalonia setup. The probe window skips the software renderer so
    // the child process can report a driver failure instead of hiding it.
    internal static AppBuilder BuildAvaloniaApp(bool probe = false)
    {
        // Three cases: the probe allows OpenGL only, so a failure cannot be hidden by a fallback;
        // compatibility mode allows software only; a normal run lists OpenGL first with software
        // as the fallback.
        var renderingModes = probe
            ? new[] { Win32RenderingMode.Wgl }
            : CompatibilityMode
                ? new[] { Win32RenderingMode.Software }
                : new[] { Win32RenderingMode.Wgl, Win32RenderingMode.Software };

        var builder = probe ? AppBuilder.Configure<MidiXProbeApp>() : AppBuilder.Configure<MidiXApp>();
        // The OpenGL profiles are listed from 4.1 down to 3.3, and the same list is given for X11
        // below.
        var win32 = new Win32PlatformOptions
        {
            RenderingMode = renderingModes,
            WglProfiles = [new GlVersion(GlProfileType.OpenGL, 4, 1), new GlVersion(GlProfileType.OpenGL, 4, 0), new GlVersion(GlProfileType.OpenGL, 3, 3)],
        };
        var x11 = new X11PlatformOptions
        {
            RenderingMode = probe
                ? [X11RenderingMode.Glx]
                : CompatibilityMode
                    ? [X11RenderingMode.Software]
                    : [X11RenderingMode.Glx, X11RenderingMode.Software],
            GlProfiles = [new GlVersion(GlProfileType.OpenGL, 4, 1), new GlVersion(GlProfileType.OpenGL, 4, 0), new GlVersion(GlProfileType.OpenGL, 3, 3)],
        };

        // Platform detection chooses Win32 or X11 at runtime, so only the matching options set
        // takes effect.
        return builder
            .UsePlatformDetect()
            .With(win32)
            .With(x11)
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
    }

    /// <summary>
    /// Relaunches the current executable in the current working directory, without the shell, so
    /// ArgumentList entries reach the child as separate arguments. Callers append their own
    /// arguments after anything added here.
    /// </summary>
    internal static ProcessStartInfo CreateChildStartInfo()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("The current MidiX executable path could not be determined.");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = processPath,
            WorkingDirectory = Environment.CurrentDirectory,
            UseShellExecute = false,
        };

        if (IsDotnetHost(processPath))
        {
            // When running under the dotnet host, ProcessPath is the host itself, so the entry
            // assembly's .dll in the base directory is passed as the first argument; if it cannot
            // be named or found, this throws.
            var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty;
            var managedEntry = string.IsNullOrWhiteSpace(entryAssemblyName)
                ? string.Empty
                : Path.Combine(AppContext.BaseDirectory, entryAssemblyName + ".dll");
            if (string.IsNullOrWhiteSpace(managedEntry) || !File.Exists(managedEntry))
            {
                throw new InvalidOperationException("The MidiX managed entry assembly could not be determined.");
            }

            startInfo.ArgumentList.Add(managedEntry);
        }

        return startInfo;
    }

    /// <summary>
    /// The extension is ignored and the comparison is case-insensitive, so both "dotnet" and
    /// "dotnet.exe" match.
    /// </summary>
    private static bool IsDotnetHost(string processPath) =>
        string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase);
}

// Typed result of running the MidiX window as a child process.
internal sealed record MidiXChildRunResult(MidiXGpuMode Mode, int ExitCode, string OutputTail)
{
    /// <summary>
    /// Any mode other than Software counts as OpenGL having been used.
    /// </summary>
    internal bool OpenGlWasUsed => Mode != MidiXGpuMode.Software;
    internal bool IsDriverFault => MidiXGpuDiagnostics.IsDriverFaultExitCode(ExitCode, OutputTail);
    internal bool MentionsOpenGlCrash => MidiXGpuDiagnostics.ContainsOpenGlCrashMarker(OutputTail);
}
