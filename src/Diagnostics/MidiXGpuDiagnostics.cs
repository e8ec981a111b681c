/*
 * Classifies how a MidiX GPU probe child process ended, parses the GPU launch switches, and runs
 * these rules in a self-check report. An exit code passes through IsNativeFaultExitCode and
 * IsDriverFaultExitCode into Classify. Classify picks Passed, DriverFault or Unavailable and pairs
 * the code with the text from DescribeExitCode. TryParseLaunchArguments removes --gpu and
 * --no-gpu-probe from the arguments before the rest reach the player, and it parses each mode
 * value with TryParseMode. RunSelfCheck feeds fixed cases through these methods and through
 * preview-sizing, camera-framing, argument and compiled-UI checks, and reads the persisted GPU
 * state only to report it.
 */
using System;
using System.Collections.Generic;

namespace TORLARIA.Core.MidiX.Diagnostics;

/// <summary>
/// Pure decision logic behind the MidiX GPU self-check, kept free of process and filesystem side
/// effects so the crash-classification rules can be verified on any machine.
/// </summary>
internal static class MidiXGpuDiagnostics
{
    // The probe session's exit codes. Zero means the OpenGL visualiser rendered normally.
    internal const int ProbePassedExitCode = 0;
    /// <summary>
    /// These nonzero probe outcomes are not crashes, so Classify maps all three, including the
    /// shader rejection, to Unavailable rather than DriverFault.
    /// </summary>
    internal const int ProbeUnavailableExitCode = 2;
    internal const int ProbeStalledExitCode = 3;
    internal const int ProbeShaderExitCode = 4;

    /// <summary>Command-line switch that selects the GPU mode.</summary>
    internal const string ModeArgument = "--gpu";

    /// <summary>
    /// This switch is removed from the argument list and reported through skipProbe, and it takes
    /// no value.
    /// </summary>
    internal const string SkipProbeArgument = "--no-gpu-probe";

    // NTSTATUS codes with error severity. Apart from interruption and loader failures, these
    // mean the process died natively, so they may point at the visualiser's OpenGL path.
    private const int NativeStatusMask = unchecked((int)0xC0000000);
    private const int AccessViolationCode = unchecked((int)0xC0000005);
    private const int IllegalInstructionCode = unchecked((int)0xC000001D);
    private const int FailFastCode = unchecked((int)0xC0000409);  // __fastfail() / stack buffer overrun
    /// <summary>
    /// IsNativeFaultExitCode excludes these three codes even though their severity bits match the
    /// mask.
    /// </summary>
    private const int ControlCExitCode = unchecked((int)0xC000013A);
    private const int MissingDllCode = unchecked((int)0xC0000135);
    private const int DllInitFailedCode = unchecked((int)0xC0000142);

    // Substrings that show a crash happened inside the Avalonia/OpenGL window and not somewhere
    // else in the process.
    private static readonly string[] OpenGlCrashMarkers =
    [
        "Avalonia.OpenGL",
        "OpenGlControlBase",
        "FramebufferTexture2D",
        "CheckFramebufferStatus",
        "BeginDraw",
    ];

    /// <summary>True for a native fault status code or a fatal Unix signal.</summary>
    internal static bool IsNativeFaultExitCode(int exitCode)
    {
        // Because && binds tighter than ||, the three exclusions apply only to the severity test,
        // and off Windows a listed signal exit is accepted on its own. Example: 0xC0000096 passes
        // the mask and no exclusion applies, so it is a native fault. 0xC000013A passes the mask
        // but is excluded, and probe exit 2 fails the mask.
        return (exitCode & NativeStatusMask) == NativeStatusMask
               && exitCode != ControlCExitCode
               && exitCode != MissingDllCode
               && exitCode != DllInitFailedCode
            || !OperatingSystem.IsWindows() && IsUnixNativeFaultExitCode(exitCode);
    }

    internal static bool IsAccessViolationExitCode(int exitCode) => exitCode == AccessViolationCode;

    /// <summary>
    /// Each value is 128 plus the signal number, with Linux numbering where SIGBUS is 7. Any other
    /// value, such as 130, 137 or 143, never counts.
    /// </summary>
    private static bool IsUnixNativeFaultExitCode(int exitCode) =>
        exitCode is 132      // SIGILL
                 or 134      // SIGABRT
                 or 135      // SIGBUS
                 or 139;     // SIGSEGV

    /// <summary>
    /// Whether fatal output points at the Avalonia/OpenGL window rather than some other native
    /// failure that happens to share its status code.
    /// </summary>
    internal static bool ContainsOpenGlCrashMarker(string? output)
    {
        // Null or empty output has no trace to match, so the fault is not attributed to OpenGL.
        if (string.IsNullOrEmpty(output))
        {
            return false;
        }

        foreach (string marker in OpenGlCrashMarkers)
        {
            // The match is ordinal and case-sensitive, so a marker must appear with exactly this
            // casing, anywhere in the output, including inside a longer word.
            if (output.Contains(marker, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool IsDriverFaultExitCode(int exitCode, string? output)
    {
        // These three codes count as driver faults without looking at the output, so an empty
        // string still yields true.
        if (exitCode == AccessViolationCode || exitCode == IllegalInstructionCode || exitCode == FailFastCode)
        {
            return true;
        }

        // Any other native fault counts only when the output shows the crash inside the
        // Avalonia/OpenGL window.
        return IsNativeFaultExitCode(exitCode) && ContainsOpenGlCrashMarker(output);
    }

    internal static string DescribeExitCode(int exitCode)
    {
        // The signal arms are guarded so that on Windows 132, 134 and 139 fall through to the hex
        // default, and 135 gets its name only on Linux. Example: -1073741819, which is 0xC0000005,
        // gets the access-violation text, while 42 becomes "exit code 42 (0x0000002A)".
        return exitCode switch
        {
            ProbePassedExitCode => "the OpenGL path rendered normally",
            ProbeUnavailableExitCode => "no usable OpenGL context",
            ProbeStalledExitCode => "the OpenGL path stopped rendering",
            ProbeShaderExitCode => "the driver rejected the visualiser shaders",
            AccessViolationCode => "access violation inside the graphics driver (0xC0000005)",
            IllegalInstructionCode => "illegal instruction inside the graphics driver (0xC000001D)",
            FailFastCode => "graphics driver fail-fast (0xC0000409)",
            ControlCExitCode => "interrupted (Ctrl+C)",
            132 when OperatingSystem.IsWindows() is false => "native illegal instruction (SIGILL)",
            134 when OperatingSystem.IsWindows() is false => "native process abort (SIGABRT)",
            139 when OperatingSystem.IsWindows() is false => "native segmentation fault (SIGSEGV)",
            135 when OperatingSystem.IsLinux() => "native bus error (SIGBUS)",
            _ => $"exit code {exitCode} (0x{exitCode:X8})",
        };
    }

    /// <summary>
    /// The driver string is carried into the result unchanged, and the last constructor argument is
    /// always empty here.
    /// </summary>
    internal static MidiXGpuProbeResult Classify(int exitCode, string? output, string driver = "")
    {
        MidiXGpuProbeStatus status;
        if (exitCode == ProbePassedExitCode)
        {
            status = MidiXGpuProbeStatus.Passed;
        }
        else if (IsDriverFaultExitCode(exitCode, output) || !OperatingSystem.IsWindows() && IsUnixNativeFaultExitCode(exitCode))
        {
            // This branch is reached for the three fixed driver codes and for other native
            // statuses that carry an OpenGL marker. Off Windows it is also reached for any listed
            // fatal signal even without a marker, because the Unix check is repeated here outside
            // the marker test.
            status = MidiXGpuProbeStatus.DriverFault;
        }
        else
        {
            // Everything else lands here, including probe exits 2, 3 and 4, Ctrl+C, loader
            // failures and uncommon statuses without a marker.
            status = MidiXGpuProbeStatus.Unavailable;
        }

        return new MidiXGpuProbeResult(status, exitCode, DescribeExitCode(exitCode), driver, string.Empty);
    }

    /// <summary>Last lines of captured output.</summary>
    internal static string Tail(string? output, int lineCount)
    {
        // Whitespace-only output also yields an empty tail.
        if (string.IsNullOrWhiteSpace(output))
        {
            return string.Empty;
        }

        string[] lines = output.Split('\n');
        // Math.Max(1, lineCount) keeps at least one line even for zero or negative counts.
        // Example: "a\nb\nc" with lineCount 2 gives start 1 and returns b and c joined by the
        // platform newline. A trailing newline leaves an empty last element that uses up one of
        // the counted slots.
        int start = Math.Max(0, lines.Length - Math.Max(1, lineCount));
        // Trim removes the carriage returns that CRLF input leaves at the ends, but inner lines
        // keep theirs.
        return string.Join(Environment.NewLine, lines[start..]).Trim();
    }

    internal static bool TryParseMode(string? value, out MidiXGpuMode mode)
    {
        // The value is trimmed and lowered with the invariant culture, so " WGL " matches. A null
        // value skips both calls and falls to the default case.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "auto" or "probe":
                mode = MidiXGpuMode.Auto;
                return true;
            case "wgl" or "gpu" or "gl" or "opengl":
                mode = MidiXGpuMode.OpenGl;
                return true;
            case "soft" or "safe" or "none" or "off" or "software":
                mode = MidiXGpuMode.Software;
                return true;
            default:
                // Mode is still assigned Auto on failure because an out parameter must be set, so
                // callers must go by the return value.
                mode = MidiXGpuMode.Auto;
                return false;
        }
    }

    internal static string FormatMode(MidiXGpuMode mode)
    {
        // This is the inverse of TryParseMode for the canonical names, and any other enum value
        // also prints as auto.
        return mode switch
        {
            MidiXGpuMode.OpenGl => "opengl",
            MidiXGpuMode.Software => "software",
            _ => "auto",
        };
    }

    /// <summary>Splits the GPU switches out of MidiX's own launch arguments.</summary>
    internal static bool TryParseLaunchArguments(
        string[] args,
        out MidiXGpuMode mode,
        out bool skipProbe,
        out string[] passthrough,
        out string error)
    {
        // These defaults hold when no switch is present. A later --gpu overrides an earlier one
        // because each match reassigns mode.
        mode = MidiXGpuMode.Auto;
        skipProbe = false;
        error = string.Empty;

        var rest = new List<string>(args.Length);
        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index];
            if (arg.Equals(SkipProbeArgument, StringComparison.OrdinalIgnoreCase))
            {
                skipProbe = true;
                continue;
            }

            // The joined form is matched case-insensitively before the bare form. An empty value
            // after '=' fails TryParseMode and returns an error.
            if (arg.StartsWith(ModeArgument + "=", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryParseMode(arg[(ModeArgument.Length + 1)..], out mode))
                {
                    error = $"'{arg}' is not a valid {ModeArgument} value. Use auto, opengl or software.";
                    // On any error, passthrough is empty, mode has been reset to Auto by
                    // TryParseMode, and skipProbe keeps whatever was seen before the bad switch.
                    passthrough = [];
                    return false;
                }

                continue;
            }

            if (arg.Equals(ModeArgument, StringComparison.OrdinalIgnoreCase))
            {
                // The separate-value form needs a following element, and a trailing --gpu has
                // none.
                if (index + 1 >= args.Length)
                {
                    error = $"'{ModeArgument}' needs a value: auto, opengl or software.";
                    passthrough = [];
                    return false;
                }

                // The next element is always taken as the value, even if it looks like a file or
                // another switch.
                if (!TryParseMode(args[index + 1], out mode))
                {
                    error = $"'{args[index + 1]}' is not a valid {ModeArgument} value. Use auto, opengl or software.";
                    passthrough = [];
                    return false;
                }

                // Skipping the consumed value keeps it from also being passed through.
                index++;
                continue;
            }

            // Unrecognised arguments keep their original order.
            rest.Add(arg);
        }

        passthrough = rest.ToArray();
        return true;
    }

    /// <summary>Executable self-checks. Touches neither OpenGL nor the state file on disk beyond reading it.</summary>
    internal static MidiDiagnostics.Report RunSelfCheck()
    {
        // This method only reads the state file's path and contents, and no probe process is
        // launched.
        var report = new MidiDiagnostics.Report();
        report.Info("State file: " + MidiXGpuState.FilePath);

        // Real native fault exit codes, exactly as the OS reports them.
        report.Check(IsDriverFaultExitCode(AccessViolationCode, string.Empty), "0xC0000005 counts as a graphics driver fault");
        report.Check(IsAccessViolationExitCode(AccessViolationCode), "0xC0000005 triggers the MidiX access-violation notice");
        report.Check(IsDriverFaultExitCode(FailFastCode, string.Empty), "0xC0000409 counts as a graphics driver fault");
        report.Check(!IsDriverFaultExitCode(ControlCExitCode, string.Empty), "Ctrl+C (0xC000013A) is not a graphics driver fault");
        report.Check(!IsDriverFaultExitCode(MissingDllCode, string.Empty), "a missing DLL (0xC0000135) is not a graphics driver fault");
        report.Check(!IsDriverFaultExitCode(ProbeUnavailableExitCode, string.Empty), "probe exit 2 is not a graphics driver fault");
        report.Check(!IsDriverFaultExitCode(ProbeStalledExitCode, string.Empty), "probe exit 3 is not a graphics driver fault");
        report.Check(!IsDriverFaultExitCode(ProbePassedExitCode, string.Empty), "exit 0 is not a graphics driver fault");
        report.Check(IsUnixNativeFaultExitCode(139), "SIGSEGV is a fatal native signal on Linux");
        report.Check(IsUnixNativeFaultExitCode(135), "SIGBUS uses the native platform signal number");
        // 130, 137 and 143 are 128 plus SIGINT, SIGKILL and SIGTERM.
        report.Check(!IsUnixNativeFaultExitCode(130) && !IsUnixNativeFaultExitCode(137) && !IsUnixNativeFaultExitCode(143), "Unix interrupt, kill and termination do not disable the visualiser");

        // An uncommon native status code is tied to the graphics driver once the child leaves
        // an Avalonia OpenGL crash trace in its output.
        report.Check(
            IsDriverFaultExitCode(unchecked((int)0xC0000096), "Fatal error.\n0xC0000005\nat Avalonia.OpenGL.GlInterface.FramebufferTexture2D(Int32, Int32, Int32, Int32, Int32)\nat Avalonia.OpenGL.Controls.OpenGlControlBaseResources.BeginDraw(Avalonia.PixelSize)"),
            "an uncommon status code plus an Avalonia OpenGL trace counts as a driver fault");

        // The same code alone, with no OpenGL crash trace, is not a verdict.
        report.Check(
            !IsDriverFaultExitCode(unchecked((int)0xC0000096), "System.OutOfMemoryException"),
            "an uncommon status code without an OpenGL trace is reported as-is");

        // Full classification.
        report.Check(Classify(ProbePassedExitCode, string.Empty, "GL 4.4").Status == MidiXGpuProbeStatus.Passed, "probe exit 0 classifies as Passed");
        // Exit 4 is a controlled probe failure, so it classifies as Unavailable rather than
        // DriverFault.
        report.Check(Classify(ProbeShaderExitCode, string.Empty, "").Status == MidiXGpuProbeStatus.Unavailable, "a rejected shader classifies as Unavailable");
        // AccessViolationCode counts even without the trace, so the output here only mirrors a
        // real crash log.
        report.Check(
            Classify(AccessViolationCode, "Fatal error.\n0xC0000005\nat Avalonia.OpenGL.GlInterface.FramebufferTexture2D(Int32, Int32, Int32, Int32, Int32)\nat Avalonia.OpenGL.Controls.OpenGlControlBaseResources.BeginDraw(Avalonia.PixelSize)", "").IsDriverFault,
            "a crashing probe classifies as DriverFault");

        CheckModes(report);
        CheckArgumentSplitting(report);
        CheckPreviewSizing(report);
        CheckLiveTrailFraming(report);
        CheckCompiledUi(report);

        // Load falls back to a default state when the file is missing or unreadable, so in that
        // case this reports OpenGL as enabled.
        MidiXGpuState current = MidiXGpuState.Load();
        report.Info(current.DisableOpenGl
            ? "This machine currently starts MidiX in safe mode (software rendering)."
            : "This machine currently starts MidiX with the OpenGL visualiser.");

        return report;
    }

    private static void CheckPreviewSizing(MidiDiagnostics.Report report)
    {
        (int Width, int Height)[] samples =
        [
            (1280, 720), (1920, 990), (2560, 1270), (3440, 1440), (640, 900), (3840, 2160)
        ];
        // Each sample must match the window's proportions and also reach about 1440 rows, so
        // smaller windows get a canvas larger than themselves.
        foreach ((int width, int height) in samples)
        {
            (int pixelWidth, int pixelHeight) = TORLARIA.Core.MidiX.Rendering.MidiXGlControl.GetPreviewCanvasSize(width, height, 16384);
            // Cross-multiplication compares aspect ratios without division. For 1920x990, a canvas
            // matches when |w*990 - h*1920| is at most 1920, which allows roughly one pixel of
            // rounding, and the long casts keep the products from overflowing.
            long cross = Math.Abs((long)pixelWidth * height - (long)pixelHeight * width);
            report.Check(
                cross <= Math.Max(width, height) && pixelHeight >= 1439,
                $"Preview fills {width}x{height} with matching proportions and high-resolution geometry");
        }

        (int wide4KWidth, int wide4KHeight) = TORLARIA.Core.MidiX.Rendering.MidiXGlControl.GetPreviewCanvasSize(3840, 2160, 16384);
        report.Check(
            wide4KWidth == 3840 && wide4KHeight == 2160,
            "4K preview retains native pixel resolution");

        (int boundedWidth, int boundedHeight) = TORLARIA.Core.MidiX.Rendering.MidiXGlControl.GetPreviewCanvasSize(7680, 4320, 16384);
        // 16777216 is 4096 * 4096, the pixel count an 8K request must fit within.
        report.Check(
            (long)boundedWidth * boundedHeight <= 16777216L,
            "Large previews keep a bounded GPU pixel budget");

        (int dimensionLimitedWidth, int dimensionLimitedHeight) = TORLARIA.Core.MidiX.Rendering.MidiXGlControl.GetPreviewCanvasSize(1920, 1080, 1024);
        // With a maximum dimension of 1024, neither side may exceed 1024 even for a 1080p window.
        report.Check(
            dimensionLimitedWidth <= 1024 && dimensionLimitedHeight <= 1024,
            "Preview sizing respects the actual GPU dimension limit");

        (int zeroWidth, int zeroHeight) = TORLARIA.Core.MidiX.Rendering.MidiXGlControl.GetPreviewCanvasSize(0, 0, 16384);
        // A 0x0 window must still yield a positive size on both axes.
        report.Check(
            zeroWidth > 0 && zeroHeight > 0,
            "Zero-size preview transitions retain valid allocation dimensions");
    }

    /// <summary>
    /// CreateLivePreviewMvp builds the live camera from the window size, a cutoff y and an active
    /// depth z. The checks transform points as row vectors and divide by W to get normalised device
    /// coordinates.
    /// </summary>
    private static void CheckLiveTrailFraming(MidiDiagnostics.Report report)
    {
        int[] keyCounts = [128, 1024];
        foreach (int keyCount in keyCounts)
        {
            (int Width, int Height)[] sizes =
            [
                (640, 800), (1280, 720), (2560, 1440), (1600, 600), (3440, 1440), (3840, 2160)
            ];
            foreach ((int width, int height) in sizes)
            {
                // Example for 128 keys: the cutoff is -0.3/128*2*0.9 = -0.00421875 and the active
                // depth is -5.1/128*2*1.01 = -0.080484375. For 1024 keys both values are eight
                // times smaller.
                float requestedCutoff = -0.3f / keyCount * 2f * 0.9f;
                float requestedActiveDepth = -5.1f / keyCount * 2f * 1.01f;
                OpenTK.Mathematics.Matrix4 mvp = TORLARIA.Core.MidiX.Rendering.MidiTrailRenderer.CreateLivePreviewMvp(
                    width,
                    height,
                    requestedCutoff,
                    requestedActiveDepth);
                OpenTK.Mathematics.Vector4 leftCutoff = OpenTK.Mathematics.Vector4.TransformRow(new OpenTK.Mathematics.Vector4(-0.5f, requestedCutoff, requestedActiveDepth, 1f), mvp);
                OpenTK.Mathematics.Vector4 rightCutoff = OpenTK.Mathematics.Vector4.TransformRow(new OpenTK.Mathematics.Vector4(0.5f, requestedCutoff, requestedActiveDepth, 1f), mvp);
                // This point is the top of the active region at depth 14 and is used to measure
                // vertical framing.
                OpenTK.Mathematics.Vector4 activeTop = OpenTK.Mathematics.Vector4.TransformRow(new OpenTK.Mathematics.Vector4(0f, 0f, 14f, 1f), mvp);
                // 2560x1440 is the reference framing that every other size is compared against.
                OpenTK.Mathematics.Matrix4 referenceMvp = TORLARIA.Core.MidiX.Rendering.MidiTrailRenderer.CreateLivePreviewMvp(2560, 1440, requestedCutoff, requestedActiveDepth);
                OpenTK.Mathematics.Vector4 referenceActiveTop = OpenTK.Mathematics.Vector4.TransformRow(new OpenTK.Mathematics.Vector4(0f, 0f, 14f, 1f), referenceMvp);
                // This is the window aspect relative to 16:9. 1280x720 gives 1, 640x800 gives 0.45
                // and 3440x1440 gives 1.34375.
                float aspectScale = (float)width / height / 1.7777778f;
                // A positive W puts all three points in front of the camera. The cutoff edge must
                // span 1.8 in NDC x with its y at -0.84, and the reference active top must sit at
                // y 1.015. The height above -0.84 at this size must equal the reference height
                // times aspectScale, with each test within 0.002.
                report.Check(
                    leftCutoff.W > 0 && rightCutoff.W > 0 && activeTop.W > 0
                        && Math.Abs((rightCutoff.X / rightCutoff.W - leftCutoff.X / leftCutoff.W) / 2f - 0.9f) < 0.002f
                        && Math.Abs(leftCutoff.Y / leftCutoff.W + 0.84f) < 0.002f
                        && Math.Abs(referenceActiveTop.Y / referenceActiveTop.W - 1.015f) < 0.002f
                        && Math.Abs((activeTop.Y / activeTop.W + 0.84f) / aspectScale
                            - (referenceActiveTop.Y / referenceActiveTop.W + 0.84f)) < 0.002f,
                    $"Live MIDITrail scales {keyCount} keys uniformly from the 1440p framing at {width}x{height}");

                bool preservesReferenceRenderer = true;
                OpenTK.Mathematics.Vector4[] samplePoints =
                [
                    new OpenTK.Mathematics.Vector4(-0.5f, requestedCutoff, requestedActiveDepth, 1f),
                    new OpenTK.Mathematics.Vector4(0.5f, 0.02f, 0f, 1f),
                    new OpenTK.Mathematics.Vector4(0.25f, 0f, 5f, 1f),
                ];
                foreach (OpenTK.Mathematics.Vector4 point in samplePoints)
                {
                    OpenTK.Mathematics.Vector4 actual = OpenTK.Mathematics.Vector4.TransformRow(point, mvp);
                    OpenTK.Mathematics.Vector4 reference = OpenTK.Mathematics.Vector4.TransformRow(point, referenceMvp);
                    // Matching W means the same camera distance as the reference. x must match
                    // directly, while the y offset from -0.84 scales by aspectScale, so only
                    // vertical framing adapts to the window shape.
                    preservesReferenceRenderer &= Math.Abs(actual.W - reference.W) < 0.0001f
                        && Math.Abs(actual.X / actual.W - reference.X / reference.W) < 0.002f
                        && Math.Abs((actual.Y / actual.W + 0.84f) / aspectScale
                            - (reference.Y / reference.W + 0.84f)) < 0.002f;
                }

                report.Check(
                    preservesReferenceRenderer,
                    $"Live MIDITrail preserves the 1440p camera and key proportions at {width}x{height} ({keyCount} keys)");
            }
        }

        (int width, int height)[] unusualSizes =
        [
            (0, 0), (1, 16000), (16000, 1),
        ];
        foreach ((int width, int height) in unusualSizes)
        {
            // A finite, nonzero determinant means the matrix is invertible, including for a 0x0
            // window or a one-pixel-wide or one-pixel-tall window.
            OpenTK.Mathematics.Matrix4 mvp = TORLARIA.Core.MidiX.Rendering.MidiTrailRenderer.CreateLivePreviewMvp(width, height, -0.004f, -0.08f);
            report.Check(
                float.IsFinite(mvp.Determinant) && mvp.Determinant != 0f,
                $"Live MIDITrail keeps a valid camera for minimized/extreme size {width}x{height}");
        }
    }

    private static void CheckCompiledUi(MidiDiagnostics.Report report)
    {
        Type[] windows =
        [
            typeof(TORLARIA.Core.MidiX.Hosting.MidiXApp),
            typeof(TORLARIA.Core.MidiX.UI.MidiXSplashWindow),
            typeof(TORLARIA.Core.MidiX.UI.MidiXStudioWindow),
            typeof(TORLARIA.Core.MidiX.UI.MidiXWindow),
        ];
        foreach (Type window in windows)
        {
            // Reflection searches the static methods of any visibility for the name
            // !XamlIlPopulate, and a null result fails the check for that window type.
            report.Check(window.GetMethod("!XamlIlPopulate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) is not null,
                $"{window.Name} contains its compiled Avalonia XAML");
        }
    }

    private static void CheckModes(MidiDiagnostics.Report report)
    {
        report.Check(TryParseMode("auto", out MidiXGpuMode auto) && auto == MidiXGpuMode.Auto, "'--gpu auto' selects the probe");
        // The uppercase WGL confirms that mode parsing ignores case.
        report.Check(TryParseMode("WGL", out MidiXGpuMode legacyWgl) && legacyWgl == MidiXGpuMode.OpenGl, "the legacy '--gpu wgl' alias forces the OpenGL visualiser");
        report.Check(TryParseMode("opengl", out MidiXGpuMode opengl) && opengl == MidiXGpuMode.OpenGl, "'--gpu opengl' forces the OpenGL visualiser");
        report.Check(TryParseMode("software", out MidiXGpuMode soft) && soft == MidiXGpuMode.Software, "'--gpu software' forces safe mode");
        report.Check(!TryParseMode("banana", out _), "'--gpu banana' is rejected");
        report.Check(FormatMode(MidiXGpuMode.OpenGl) == "opengl" && FormatMode(MidiXGpuMode.Software) == "software" && FormatMode(MidiXGpuMode.Auto) == "auto",
            "mode names round-trip through FormatMode");
    }

    private static void CheckArgumentSplitting(MidiDiagnostics.Report report)
    {
        // This case covers the joined form, the passthrough of unknown switches together with
        // their values, and the skip switch placed at the end of the list.
        bool parsed = TryParseLaunchArguments(
            ["--gpu=software", "--speed", "1.5", "song.mid", SkipProbeArgument],
            out MidiXGpuMode mode,
            out bool skip,
            out string[] pass,
            out string error);
        report.Check(parsed && error.Length == 0, "'--gpu=software' parses without an error");
        report.Check(mode == MidiXGpuMode.Software, "'--gpu=software' selects safe mode");
        report.Check(skip, "'--no-gpu-probe' is picked up");
        report.Check(pass.Length == 3 && pass[0] == "--speed" && pass[1] == "1.5" && pass[2] == "song.mid", "the MIDI arguments survive the split");

        // The bare form must consume wgl so that only song.mid is passed through.
        parsed = TryParseLaunchArguments([ModeArgument, "wgl", "song.mid"], out mode, out _, out pass, out error);
        report.Check(parsed && mode == MidiXGpuMode.OpenGl && pass.Length == 1 && pass[0] == "song.mid", "'--gpu wgl' consumes its value instead of treating it as a file");

        parsed = TryParseLaunchArguments([ModeArgument], out _, out _, out _, out error);
        report.Check(!parsed && error.Length > 0, "a bare '--gpu' reports a usage error");

        parsed = TryParseLaunchArguments(["song.mid"], out mode, out skip, out pass, out _);
        report.Check(parsed && mode == MidiXGpuMode.Auto && !skip && pass.Length == 1 && pass[0] == "song.mid", "a plain file keeps the default auto mode");

        string[] nonFiniteSpeeds = ["NaN", "Infinity", "-Infinity"];
        // These cases expect ParseFileArg to turn non-finite speeds into 1 and to keep returning
        // the file argument.
        foreach (string rawSpeed in nonFiniteSpeeds)
        {
            string? file = TORLARIA.Core.MidiX.Hosting.MidiXLauncher.ParseFileArg(
                ["--speed", rawSpeed, "song.mid"],
                out double speed,
                out _,
                out _);
            report.Check(file == "song.mid" && speed == 1d,
                $"non-finite playback speed '{rawSpeed}' falls back to normal speed and preserves the file argument");
        }

        (string RawSpeed, double ExpectedSpeed)[] finiteSpeeds =
        [
            ("0.01", 0.1d),
            ("1.5", 1.5d),
            ("100", 10d),
        ];
        // The expected values require 0.01 to rise to 0.1 and 100 to fall to 10, so finite speeds
        // land between 0.1 and 10.
        foreach ((string rawSpeed, double expectedSpeed) in finiteSpeeds)
        {
            string? file = TORLARIA.Core.MidiX.Hosting.MidiXLauncher.ParseFileArg(
                ["--speed", rawSpeed, "song.mid"],
                out double speed,
                out _,
                out _);
            report.Check(file == "song.mid" && speed == expectedSpeed,
                $"finite playback speed '{rawSpeed}' retains the supported range");
        }
    }
}
