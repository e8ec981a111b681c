using System.Text.Json.Serialization;

namespace TORLARIA.Core.MidiX.Engine;

/// <summary>
/// Plain data holder for one load. Public getters let the source-generated JSON context write every
/// property, while internal setters keep writes inside this assembly.
/// </summary>
internal sealed class MidiLoadMetrics
{
    public double FileOpeningMilliseconds { get; internal set; }

    public double FileReadingWorkerMilliseconds { get; internal set; }

    public long FileBytesRead { get; internal set; }

    public double TrackAnalysisMilliseconds { get; internal set; }

    public double ParsingAndNoteExtractionMilliseconds { get; internal set; }

    /// <summary>
    /// Nullable, so an estimate that was never set stays null instead of reading as zero.
    /// </summary>
    public double? EventParsingEstimatedWorkerMilliseconds { get; internal set; }

    public double? NoteExtractionEstimatedWorkerMilliseconds { get; internal set; }

    public int DecodeTimingSamples { get; internal set; }

    public double TrackMergingMilliseconds { get; internal set; }

    public bool TemporaryBuffersReclaimed { get; internal set; }

    public double TemporaryBufferReclamationMilliseconds { get; internal set; }

    /// <summary>
    /// Compare with ManagedBytesAfterReclamation: 90,000,000 before and 30,000,000 after means
    /// 60,000,000 bytes freed.
    /// </summary>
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
}

[JsonSerializable(typeof(MidiLoadMetrics))]
internal partial class MidiLoadMetricsJsonContext : JsonSerializerContext;
