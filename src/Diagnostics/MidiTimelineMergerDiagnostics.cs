/*
 * Checks MidiTimelineMerger.Merge against a reference ordering produced by a LINQ sort. A seeded
 * run of 257 pre-sorted random streams is merged while its progress callback is checked. Follow-up
 * cases cover ownership transfer of a single list, empty inputs, dense equal-time tracks,
 * cancellation and a wrong preallocation count. Any unexpected exception ends the run as one Fail
 * entry instead of escaping.
 */
using System.Diagnostics.CodeAnalysis;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Diagnostics;

internal static class MidiTimelineMergerDiagnostics
{
    internal static void Run(MidiDiagnostics.Report report)
    {
        try
        {
            // A fixed seed keeps the random streams the same from run to run.
            Random random = new(0x434D4458);
            List<MidiTimedEvent>[] streams = new List<MidiTimedEvent>[257];
            for (int streamIndex = 0; streamIndex < streams.Length; streamIndex++)
            {
                List<MidiTimedEvent> events = [];
                // A stream's length is (streamIndex % 13) * 31, which ranges from 0 to 372, so
                // every 13th stream is empty. Stream 14, for example, gets 31 events. Times are
                // drawn from only 24 values spaced 500000 apart, so many events tie on time.
                for (int eventIndex = 0; eventIndex < (streamIndex % 13) * 31; eventIndex++)
                    events.Add(new MidiTimedEvent { TimeUs = random.Next(0, 24) * 500000L, Type = (MidiEventType)random.Next(0, 10), TrackIndex = random.Next(0, 7), Sequence = random.Next(0, 11), Channel = random.Next(0, 16), Note = random.Next(0, 128), Velocity = random.Next(0, 128), Data1 = eventIndex, Data2 = streamIndex, Status = 0x90, DurationUs = 100000 + eventIndex, KeyDurationUs = eventIndex });
                // Each input stream is sorted with the same key that builds the expected timeline.
                streams[streamIndex] = Order(events).ToList();
            }

            // OrderBy is stable, so events with equal keys keep their stream order and then their
            // order within the stream.
            MidiTimedEvent[] expected = Order(streams.SelectMany(track => track)).ToArray();
            int previousProgress = -1;
            bool progressValid = true;
            // The callback requires each reported count to be no lower than the last and no higher
            // than the total.
            List<MidiTimedEvent> merged = MidiTimelineMerger.Merge(streams, expected.Length, CancellationToken.None, done =>
            {
                progressValid &= done >= previousProgress && done <= expected.Length;
                previousProgress = done;
            });
            report.Check(expected.SequenceEqual(merged), "Tournament merge preserves every event field, same-time priority, authored sequence and stable ties");
            // Merge must leave every slot of the input array null, and the last progress value
            // must equal the total.
            report.Check(streams.All(track => track is null) && progressValid && previousProgress == expected.Length, "Tournament merge releases consumed tracks and reports monotonic completion");

            List<MidiTimedEvent> sole = [new() { TimeUs = 10, Note = 60 }];
            List<MidiTimedEvent>[] solePopulated = [[], sole, []];
            // With one non-empty list, Merge must return that same list instance.
            report.Check(ReferenceEquals(sole, MidiTimelineMerger.Merge(solePopulated, 1)) && solePopulated.All(track => track is null), "A single populated track transfers ownership without copying its events");
            report.Check(MidiTimelineMerger.Merge([], 0).Count == 0 && MidiTimelineMerger.Merge([[], []], 0).Count == 0, "Tournament merge supports empty streams and timelines");

            List<MidiTimedEvent>[] dense = new List<MidiTimedEvent>[2];
            // Two tracks of 40000 NoteOn events at one time with rising Sequence mean the expected
            // order is simply track 0 followed by track 1.
            for (int track = 0; track < dense.Length; track++) { dense[track] = new(40000); for (int i = 0; i < 40000; i++) dense[track].Add(new MidiTimedEvent { TimeUs = 500000, Type = MidiEventType.NoteOn, TrackIndex = track, Sequence = i, Note = i % 128 }); }
            MidiTimedEvent[] denseExpected = dense.SelectMany(track => track).ToArray();
            // A copy of the array is passed so that `dense` keeps its slots for the cancellation
            // run.
            report.Check(denseExpected.SequenceEqual(MidiTimelineMerger.Merge((List<MidiTimedEvent>[])dense.Clone(), denseExpected.Length)), "Dense equal-time merge blocks retain every authored note in order");

            using CancellationTokenSource cancellation = new();
            bool cancelled = false;
            // Cancellation is requested once progress reaches 16384 of the 80000 events.
            try { MidiTimelineMerger.Merge(dense, denseExpected.Length, cancellation.Token, done => { if (done >= 16384) cancellation.Cancel(); }); }
            catch (OperationCanceledException) { cancelled = true; }
            report.Check(cancelled, "Dense tournament merging observes cancellation before completion");

            bool mismatchRejected = false;
            // One event paired with a declared count of 0 must raise ArgumentException.
            try { MidiTimelineMerger.Merge([sole], 0); }
            catch (ArgumentException) { mismatchRejected = true; }
            report.Check(mismatchRejected, "Tournament merge rejects a mismatched preallocation count");
        }
        catch (Exception ex)
        {
            report.Fail($"Tournament merge diagnostics: {ex}");
        }
    }

    /// <summary>
    /// The reference sort key is time, then MidiEventPriority for the event type, then track, then
    /// sequence.
    /// </summary>
    [UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "Diagnostics sort small test lists and never run in playback.")]
    private static IOrderedEnumerable<MidiTimedEvent> Order(IEnumerable<MidiTimedEvent> events) => events.OrderBy(midiEvent => midiEvent.TimeUs).ThenBy(midiEvent => MidiEventPriority.For(midiEvent.Type)).ThenBy(midiEvent => midiEvent.TrackIndex).ThenBy(midiEvent => midiEvent.Sequence);
}
