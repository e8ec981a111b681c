/*
 * Immutable snapshots of playback state: queue, latency and event counters, plus a position sample
 * for audio-file playback.
 */
namespace TORLARIA.Core.MidiX.Audio;

public sealed record MidiAudioDiagnostics(
    int QueueDepth,
    int QueueHighWatermark,
    double SchedulingLatencyMs,
    long DroppedEvents,
    long SentEvents,
    long AudioUnderruns,
    string Status,
    long RejectedNoteOns = 0,
    long LimitedNoteOns = 0);

/// <summary>
/// Underruns defaults to -1, unlike the zero defaults above.
/// </summary>
public readonly record struct AudioFileClockSample(
    long PositionUs,
    bool IsPlaying,
    bool EndOfFile,
    long Underruns = -1);
