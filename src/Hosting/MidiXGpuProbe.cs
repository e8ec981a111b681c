/*
 * Checks the OpenGL stack by relaunching the same executable with --midix-gpu-probe and watching
 * how that child ends. RunIsolated is the parent side: it starts the child, keeps its last 80
 * output lines, waits up to 30 seconds and kills the process tree on a timeout, then passes the
 * exit code, output and driver line to Classify. Failures to start become NotRun results instead
 * of exceptions. RunChild is the child side: it builds the Avalonia app in probe mode, whose
 * window hosts the OpenGL control and exits the process with the code the control reports, or with
 * ProbeStalledExitCode when its 25-second watchdog fires first.
 */
using System.Diagnostics;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using TORLARIA.Core.MidiX.Diagnostics;

namespace TORLARIA.Core.MidiX.Hosting;

// Probes the OpenGL stack in a disposable child process. The probe opens a
// small off-screen OpenGL window; an access violation inside the graphics
// driver only kills this child, so the parent can switch to software
// rendering instead of dying.
internal static class MidiXGpuProbe
{
    internal const string Argument = "--midix-gpu-probe";
    /// <summary>
    /// FindDriverLine looks for output lines that start with this prefix and returns the rest.
    /// </summary>
    internal const string DriverLinePrefix = "MidiX GPU probe: driver ";

    private const int TailLineLimit = 80;
    /// <summary>
    /// Longer than the window's 25-second watchdog, so a stalled child normally reports itself
    /// before the parent kills it.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    internal static int RunChild()
    {
        // UTF-8 matches the encoding the parent uses to decode output. The flush pushes the first
        // line out before the driver is touched, in case the process dies.
        Console.OutputEncoding = Encoding.UTF8;
        Console.WriteLine("MidiX GPU probe: opening a desktop OpenGL surface...");
        Console.Out.Flush();
        try
        {
            return MidiXAppHost.BuildAvaloniaApp(probe: true).StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnMainWindowClose);
        }
        catch (Exception ex)
        {
            // A managed exception during start-up becomes ProbeUnavailableExitCode; a native crash
            // inside the driver cannot be caught here and shows only as the process exit code.
            Console.Error.WriteLine("MidiX GPU probe could not start: " + ex.Message);
            return MidiXGpuDiagnostics.ProbeUnavailableExitCode;
        }
    }

    internal static MidiXGpuProbeResult RunIsolated()
    {
        ProcessStartInfo startInfo;
        try
        {
            startInfo = MidiXAppHost.CreateChildStartInfo();
        }
        catch (Exception ex)
        {
            // A start-info failure becomes NotRun with exit code 0 and the exception message as
            // detail.
            return new MidiXGpuProbeResult(MidiXGpuProbeStatus.NotRun, 0, ex.Message, string.Empty, string.Empty);
        }

        startInfo.ArgumentList.Add(Argument);
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        var tail = new Queue<string>();
        var tailLock = new object();

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return new MidiXGpuProbeResult(MidiXGpuProbeStatus.NotRun, 0, "the probe process could not be started", string.Empty, string.Empty);
            }

            // Unlike the host relay, probe output is only kept, not echoed; WriteProbeFault prints
            // the transcript later.
            DataReceivedEventHandler relay = (_, e) =>
            {
                if (e.Data == null)
                {
                    return;
                }

                lock (tailLock)
                {
                    tail.Enqueue(e.Data);
                    while (tail.Count > TailLineLimit)
                    {
                        tail.Dequeue();
                    }
                }
            };
            process.OutputDataReceived += relay;
            process.ErrorDataReceived += relay;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // On a timeout the child is killed and the result is Unavailable with
            // ProbeStalledExitCode, never DriverFault.
            if (!process.WaitForExit((int)ProbeTimeout.TotalMilliseconds))
            {
                TryKill(process);
                return new MidiXGpuProbeResult(MidiXGpuProbeStatus.Unavailable, MidiXGpuDiagnostics.ProbeStalledExitCode, "the probe did not finish within 30 seconds", string.Empty, string.Empty);
            }

            // Give the asynchronous readers a moment to drain the last lines.
            process.WaitForExit(2000);
            string output;
            lock (tailLock)
            {
                output = string.Join('\n', tail);
            }

            // The driver line is searched only in the kept tail, so it is empty if it fell outside
            // the last 80 lines.
            var result = MidiXGpuDiagnostics.Classify(process.ExitCode, output, FindDriverLine(output));
            // The transcript is cut down to the last 8 lines of output.
            return result with { Transcript = MidiXGpuDiagnostics.Tail(output, 8) };
        }
        catch (Exception ex)
        {
            return new MidiXGpuProbeResult(MidiXGpuProbeStatus.NotRun, 0, ex.Message, string.Empty, string.Empty);
        }
    }

    // The probe prints the OpenGL driver it opened the surface on.
    internal static string FindDriverLine(string output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return string.Empty;
        }

        // Splits on '\n' to match how RunIsolated joins lines, and the first matching line wins.
        // Trim removes any leftover '\r' or padding: a line "MidiX GPU probe: driver  X 4.6 "
        // yields "X 4.6".
        foreach (var raw in output.Split('\n'))
        {
            if (raw.StartsWith(DriverLinePrefix, StringComparison.Ordinal))
            {
                return raw[DriverLinePrefix.Length..].Trim();
            }
        }

        return string.Empty;
    }

    private static void TryKill(Process process)
    {
        try
        {
            // Killing the whole tree also removes any processes the child started; if the child is
            // already gone, the exception is ignored.
            process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Already gone.
        }

        try
        {
            // Waits up to 5 seconds for the kill to take effect and ignores any error.
            process.WaitForExit(5000);
        }
        catch
        {
        }
    }
}

// Avalonia app for the probe child: one hidden window hosting an OpenGL
// control. If the driver faults, this process is the one that dies and the
// parent sees the failure.
internal sealed class MidiXProbeApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the probe window ends the app; in normal runs Complete exits the process
            // first.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MidiXProbeWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}

internal sealed class MidiXProbeWindow : Window
{
    /// <summary>
    /// Shorter than the parent's 30-second limit, so the child can report a stall itself.
    /// </summary>
    private static readonly TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(25);

    private readonly MidiXProbeGlControl _control = new();
    private readonly DispatcherTimer _watchdog;
    /// <summary>
    /// Starts at 0 and is set to 1 by the first Complete call; Interlocked makes that swap atomic.
    /// </summary>
    private int _completed;

    internal MidiXProbeWindow()
    {
        // Small and parked off-screen so the user never sees it: no
        // decorations, no resizing, no taskbar entry.
        Title = "MidiX GPU probe";
        Width = 240;
        Height = 160;
        CanResize = false;
        ShowActivated = false;
        ShowInTaskbar = false;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Far off the desktop, so the window is not visible even though it really opens.
        Position = new PixelPoint(-4000, -4000);
        Background = new SolidColorBrush(Color.Parse("#07030F"));
        Content = _control;

        // The watchdog starts only once the window has opened, so time spent before then is
        // covered only by the parent's timeout.
        _watchdog = new DispatcherTimer { Interval = WatchdogTimeout };
        _watchdog.Tick += (_, _) => Complete(MidiXGpuDiagnostics.ProbeStalledExitCode, $"no frame was rendered in {(int)WatchdogTimeout.TotalSeconds} seconds");
        // The GL control reports its exit code and detail through this event.
        _control.Completed += Complete;

        Opened += (_, _) => _watchdog.Start();
    }

    private void Complete(int exitCode, string detail)
    {
        // Whichever of the control or the watchdog arrives first wins; every later call returns
        // here.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        _watchdog.Stop();
        // This line, with the detail and the described exit code, is flushed so the parent's tail
        // holds it before the process exits.
        Console.WriteLine($"MidiX GPU probe: {detail} ({MidiXGpuDiagnostics.DescribeExitCode(exitCode)})");
        Console.Out.Flush();

        // Exit on the UI thread, with a timer as a fallback in case the
        // dispatcher never gets to it.
        Dispatcher.UIThread.Post(() => Environment.Exit(exitCode), DispatcherPriority.Send);
        // The timer reference is discarded; this one-shot exits the process after 4 seconds even
        // if the posted callback never runs.
        _ = new Timer(_ => Environment.Exit(exitCode), null, TimeSpan.FromSeconds(4), Timeout.InfiniteTimeSpan);
    }
}
