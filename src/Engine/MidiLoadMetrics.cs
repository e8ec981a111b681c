/*
 * Holds timing, size, count and memory figures for a MIDI load. The setters are internal, so the
 * values are filled within this assembly and only read outside it, and ToString renders the whole
 * set as JSON.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORLARIA.Core.MidiX.Engine;

public sealed class MidiLoadMetrics
{
    public double FileOpeningMilliseconds { get; internal set; }
    public double FileReadingWorkerMilliseconds { get; internal set; }
    public long FileBytesRead { get; internal set; }
    public double TrackAnalysisMilliseconds { get; internal set; }
    public double ParsingAndNoteExtractionMilliseconds { get; internal set; }
    public double? EventParsingEstimatedWorkerMilliseconds { get; internal set; }
    public double? NoteExtractionEstimatedWorkerMilliseconds { get; internal set; }
    public int DecodeTimingSamples { get; internal set; }
    public double TrackMergingMilliseconds { get; internal set; }
    public bool TemporaryBuffersReclaimed { get; internal set; }
    public double TemporaryBufferReclamationMilliseconds { get; internal set; }
    public long ManagedBytesBeforeReclamation { get; internal set; }
    public long ManagedBytesAfterReclamation { get; internal set; }
    public double ResultPreparationMilliseconds { get; internal set; }
    public double PlaybackPreparationMilliseconds { get; internal set; }
    public double TotalMilliseconds { get; internal set; }
    public int TracksProcessed { get; internal set; }
    public int TotalNotes { get; internal set; }
    public int TotalEvents { get; internal set; }
    public long ManagedBytes { get; internal set; }
    public long AllocatedBytes { get; internal set; }
    public long PeakWorkingSetBytes { get; internal set; }
    public long PeakCommitBytes { get; internal set; }
    public int Gen0Collections { get; internal set; }
    public int Gen1Collections { get; internal set; }
    public int Gen2Collections { get; internal set; }
    public bool PlaybackReady { get; internal set; }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds using the timer frequency; at 10,000,000 ticks per
    /// second, 25,000 ticks give 2.5 ms.
    /// </summary>
    internal static double Milliseconds(long ticks) => ticks * (1000.0 / Stopwatch.Frequency);

    /// <summary>
    /// GC.GetTotalMemory(false) reads the managed heap size without forcing a collection. The peaks
    /// are read from the current process object, which is disposed afterwards, and PeakCommitBytes
    /// takes the peak paged memory size.
    /// </summary>
    internal void CaptureMemory()
    {
        ManagedBytes = GC.GetTotalMemory(false);
        using Process process = Process.GetCurrentProcess();
        PeakWorkingSetBytes = process.PeakWorkingSet64;
        PeakCommitBytes = process.PeakPagedMemorySize64;
    }

    public override string ToString()
    {
        // Serializes this instance to a JSON string using the type metadata from
        // MidiLoadMetricsJsonContext rather than runtime reflection.
        return JsonSerializer.Serialize(this, MidiLoadMetricsJsonContext.Default.MidiLoadMetrics);
    }
}
