using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Rendering;

namespace TORLARIA.Core.MidiX.Diagnostics;

internal static class NeonLayeringDiagnostics
{
    internal static void Run(MidiDiagnostics.Report report)
    {
        // The two events differ in track, note, time and sequence, so the checks below show which
        // of these the layer key lets win.
        var higherOrderBackgroundBlack = new MidiTimedEvent
        {
            TrackIndex = 0,
            Note = 61,
            TimeUs = 100,
            Sequence = 5
        };
        var foregroundWhite = new MidiTimedEvent
        {
            TrackIndex = 1,
            Note = 60,
            TimeUs = 0,
            Sequence = 1
        };
        ulong backgroundBlackLayer = SynthesiaNeonRenderer.GetLayerKey(
            in higherOrderBackgroundBlack,
            sourceIndex: 1,
            blackNotesAbove: true);
        ulong foregroundWhiteLayer = SynthesiaNeonRenderer.GetLayerKey(
            in foregroundWhite,
            sourceIndex: 0,
            blackNotesAbove: true);
        // The key built with sourceIndex 0 must outrank the one built with sourceIndex 1, even
        // though the latter has a later time and a higher sequence.
        report.Check(
            foregroundWhiteLayer > backgroundBlackLayer,
            "Synthesia Neon foreground-track white notes remain above background-track black notes");

        var sameTrackWhite = new MidiTimedEvent
        {
            TrackIndex = 0,
            Note = 60,
            TimeUs = 200,
            Sequence = 8
        };
        ulong sameTrackWhiteLayer = SynthesiaNeonRenderer.GetLayerKey(
            in sameTrackWhite,
            sourceIndex: 2,
            blackNotesAbove: true);
        ulong authoredSameTrackWhite = SynthesiaNeonRenderer.GetLayerKey(
            in sameTrackWhite,
            sourceIndex: 2,
            blackNotesAbove: false);
        ulong authoredBackgroundBlack = SynthesiaNeonRenderer.GetLayerKey(
            in higherOrderBackgroundBlack,
            sourceIndex: 1,
            blackNotesAbove: false);
        // With blackNotesAbove on, sourceIndex 1 outranks sourceIndex 2. With it off, the later,
        // higher-sequence event wins instead. The source index read back from a key must equal the
        // sourceIndex it was built with.
        report.Check(backgroundBlackLayer > sameTrackWhiteLayer &&
                     authoredSameTrackWhite > authoredBackgroundBlack &&
                     SynthesiaNeonRenderer.GetLayerSourceIndex(foregroundWhiteLayer) == 0 &&
                     SynthesiaNeonRenderer.GetLayerSourceIndex(sameTrackWhiteLayer) == 2,
            "Synthesia Neon applies black-note priority only within a track and preserves authored order when disabled");

        var densityBins = new SynthesiaNeonLayerBins();
        densityBins.Reset(lanes: 2, bins: 7);
        // End is exclusive, so (2, 5) covers cells 2 to 4. Each cell keeps the largest key, e.g.
        // cells 0-1 and 5-6 hold backgroundBlackLayer, and cells 2-4 hold the larger
        // foregroundWhiteLayer.
        densityBins.Paint(0, 0, 7, backgroundBlackLayer);
        densityBins.Paint(0, 2, 5, foregroundWhiteLayer);
        densityBins.Paint(0, 0, 7, sameTrackWhiteLayer);
        ulong[] expectedDenseLane = [
            backgroundBlackLayer,
            backgroundBlackLayer,
            foregroundWhiteLayer,
            foregroundWhiteLayer,
            foregroundWhiteLayer,
            backgroundBlackLayer,
            backgroundBlackLayer
        ];
        report.Check(densityBins.ResolveLane(0).SequenceEqual(expectedDenseLane) &&
                     densityBins.ResolveLane(1).ToArray().All(layer => layer == 0),
            "Synthesia Neon density bins retain the exact top authored layer without averaging or lane leakage");

        densityBins.Reset(lanes: 2, bins: 7);
        // These are the same paints in reverse order, so equal output shows a max per cell rather
        // than last write wins.
        densityBins.Paint(0, 0, 7, sameTrackWhiteLayer);
        densityBins.Paint(0, 2, 5, foregroundWhiteLayer);
        densityBins.Paint(0, 0, 7, backgroundBlackLayer);
        report.Check(densityBins.ResolveLane(0).SequenceEqual(expectedDenseLane),
            "Synthesia Neon density layering is independent of note visitation order");

        bool cacheThresholdForegroundStable = true;
        // The counts sit on either side of 512 and 32768. ShouldUseDensity must switch between
        // 32768 and 32769 at zero projected coverage.
        int[] cacheThresholdNoteCounts = [512, 513, 32768, 32769];
        foreach (int noteCount in cacheThresholdNoteCounts)
        {
            densityBins.Reset(lanes: 1, bins: 64);
            ulong expectedThresholdLayer = 0;
            for (int noteIndex = 0; noteIndex < noteCount; noteIndex++)
            {
                // One middle note, e.g. index 256 of 512, uses the other event, and noteIndex
                // serves as sourceIndex. The expected top key is tracked separately as a running
                // max.
                MidiTimedEvent note = noteIndex == noteCount / 2
                    ? foregroundWhite
                    : higherOrderBackgroundBlack;
                ulong layer = SynthesiaNeonRenderer.GetLayerKey(
                    in note,
                    noteIndex,
                    blackNotesAbove: true);
                expectedThresholdLayer = Math.Max(expectedThresholdLayer, layer);
                densityBins.Paint(0, 0, 64, layer);
            }

            ReadOnlySpan<ulong> thresholdLane = densityBins.ResolveLane(0);
            for (int bin = 0; bin < thresholdLane.Length; bin++)
                cacheThresholdForegroundStable &= thresholdLane[bin] == expectedThresholdLayer;
            // The winning key's bits from 33 up must be exactly 1.
            cacheThresholdForegroundStable &= (expectedThresholdLayer >> 33) == 1;
        }
        report.Check(cacheThresholdForegroundStable &&
                     !SynthesiaNeonRenderer.ShouldUseDensity(
                         32768L,
                         projectedCoverage: 0.0) &&
                     SynthesiaNeonRenderer.ShouldUseDensity(
                         32769L,
                         projectedCoverage: 0.0),
            "Synthesia Neon detailed and dense modes keep the same foreground across cache membership and density thresholds");

        // Reused density storage must be cleared when the window or its lanes shrink.
        densityBins.Reset(lanes: 1, bins: 3);
        // Lane 0 was painted before this Reset, so any nonzero cell here is stale data.
        report.Check(densityBins.ResolveLane(0).ToArray().All(layer => layer == 0),
            "Synthesia Neon clears reused density storage after seeks and smaller windows");
    }
}
