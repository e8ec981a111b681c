namespace TORLARIA.Core.MidiX.Diagnostics;

public enum MidiXGpuMode
{
    Auto,
    OpenGl,
    Software
}

/// <summary>
/// NotRun is 0, the value of a status never assigned.
/// </summary>
public enum MidiXGpuProbeStatus
{
    NotRun,
    Passed,
    Unavailable,
    DriverFault
}
