/*
 * Carries a GPU probe's status, exit code and text, and flags DriverFault.
 */
namespace TORLARIA.Core.MidiX.Diagnostics;

internal sealed record MidiXGpuProbeResult(MidiXGpuProbeStatus Status, int ExitCode, string Detail, string Driver, string Transcript)
{
    internal bool IsDriverFault => Status == MidiXGpuProbeStatus.DriverFault;
}
