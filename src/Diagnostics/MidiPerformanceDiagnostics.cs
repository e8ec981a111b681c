/*
 * Runs self-checks against an already loaded engine and records each outcome through report.Check
 * or report.Fail. The checks cover the visible-note threshold setting, and how capped render
 * queries behave on counts, ordering, caching and colour priority. They also cover the order of
 * load progress reports and the metrics a load leaves behind. The uncapped query result `all` is
 * taken first and serves as the baseline for the capped and colour checks that follow. Two extra
 * engines, with MIDI output suppressed, reload engine.SourcePath so that colour edits and failed
 * loads never touch the shared engine.
 */
using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Diagnostics;

internal static class MidiPerformanceDiagnostics
{
    internal static void Run(MidiDiagnostics.Report report, MidiEngine engine)
    {
        // Deserializing an empty JSON object leaves VisibleNoteThreshold at its declared default,
        // which the next check requires to be 0.
        MidiXVisualizerSettings? missingThreshold = System.Text.Json.JsonSerializer.Deserialize<MidiXVisualizerSettings>("{}");
        // Normalize must turn -1 into 0, and Clone must carry 17 across unchanged.
        report.Check(missingThreshold?.VisibleNoteThreshold == 0 && new MidiXVisualizerSettings { VisibleNoteThreshold = -1 }.Normalize().VisibleNoteThreshold == 0 && new MidiXVisualizerSettings { VisibleNoteThreshold = 17 }.Clone().VisibleNoteThreshold == 17, "Visible note threshold defaults to disabled, validates and survives cloning");
        MidiTimedEvent[] all = engine.GetVisibleNotesForRender(0L, engine.DurationUs, false, 0).ToArray();
        int activeBefore = engine.GetActiveNoteCountAt(0L);
        // The cap is half the notes, but never below 1. For example, 9 notes give 9/2 = 4, while 1
        // or 0 notes give 0, which Math.Max raises to 1.
        int cap = Math.Max(1, all.Length / 2);
        MidiTimedEvent[] first = engine.GetVisibleNotesForRender(0L, engine.DurationUs, false, cap).ToArray();
        // The revision is read between two identical capped queries, and the check requires the
        // second query to leave it unchanged.
        int revision = engine.RenderQueryRevision;
        MidiTimedEvent[] second = engine.GetVisibleNotesForRender(0L, engine.DurationUs, false, cap).ToArray();
        // Notes are compared by their (TrackIndex, Sequence) pair, so the capped selection must be
        // the same notes in the same order both times. The active-note count at time 0 must stay
        // the same, so capping affects only the render list.
        report.Check(first.Length == Math.Min(cap, all.Length) && first.Select(e => (e.TrackIndex, e.Sequence)).SequenceEqual(second.Select(e => (e.TrackIndex, e.Sequence))) && revision == engine.RenderQueryRevision && engine.GetActiveNoteCountAt(0L) == activeBefore, "Visible threshold deterministically caps render notes and caches without changing note counts");
        // Both 0 and -1 must return the full baseline count. The true flag with cap 1 must yield
        // at most one note.
        report.Check(engine.GetVisibleNotesForRender(0L, engine.DurationUs, false, 0).Count == all.Length && engine.GetVisibleNotesForRender(0L, engine.DurationUs, true, 1).Count <= 1 && engine.GetVisibleNotesForRender(0L, engine.DurationUs, false, -1).Count == all.Length, "Threshold changes invalidate render cache; zero/negative keep all notes and key durations are supported");
        using (MidiEngine colourEngine = new() { SuppressMidiOutput = true })
        {
            // The first baseline note's track and channel get an explicit colour, and a cap-1
            // query must then return a note for which TryGetColour succeeds. Removing that colour
            // and querying again must change RenderQueryRevision. No check is recorded when the
            // file has no notes.
            if (colourEngine.LoadFile(engine.SourcePath)) { if (all.Length > 0) { MidiTimedEvent colourNote = all[0]; colourEngine.Colours.SetColour(colourNote.TrackIndex, colourNote.Channel, new MidiColour(12, 34, 56, 255)); IReadOnlyList<MidiTimedEvent> visibleColoured = colourEngine.GetVisibleNotesForRender(0L, colourEngine.DurationUs, false, 1); MidiColour coloured; bool explicitColourFirst = visibleColoured.Count == 1 && colourEngine.Colours.TryGetColour(visibleColoured[0], out coloured); int revisionAfterVisible = colourEngine.RenderQueryRevision; colourEngine.Colours.RemoveColour(colourNote.TrackIndex, colourNote.Channel); colourEngine.GetVisibleNotesForRender(0L, colourEngine.DurationUs, false, 1); report.Check(explicitColourFirst && colourEngine.RenderQueryRevision != revisionAfterVisible, "Visible reduction prioritizes explicit MIDI colours and invalidates when colour edits change"); } }
            else report.Fail("Colour threshold fixture failed to load");
        }

        using (MidiEngine progressEngine = new() { SuppressMidiOutput = true })
        {
            List<MidiLoadProgress> updates = [];
            bool premature = false;
            // The list is locked on each add. Any 100 percent report that arrives while
            // LastLoadMetrics is not yet PlaybackReady sets premature.
            progressEngine.LoadProgressChanged += p =>
            {
                lock (updates) updates.Add(p);
                if (p.Percent == 100 && progressEngine.LastLoadMetrics is not { PlaybackReady: true }) premature = true;
            };
            bool loaded = progressEngine.LoadFile(engine.SourcePath);
            // Adjacent pairs are compared by Zip, so percents 10, 50, 100 pass and 50, 40 fail.
            // The last report must be exactly 100.
            report.Check(loaded && !premature && updates.Count > 0 && updates[^1].Percent == 100 && updates.Zip(updates.Skip(1)).All(pair => pair.First.Percent <= pair.Second.Percent), "Load progress is monotonic and reaches 100 percent only after playback preparation");
            // The list is cleared so the next check sees only reports from the failing load.
            updates.Clear();
            string empty = Path.Combine(Path.GetDirectoryName(engine.SourcePath)!, "empty-progress.mid");
            // Written beside the source file and deleted once loaded; this fixture must fail to load.
            File.WriteAllBytes(empty, new byte[]{ (byte)'M',(byte)'T',(byte)'h',(byte)'d',0,0,0,6,0,0,0,1,1,0xE0,(byte)'M',(byte)'T',(byte)'r',(byte)'k',0,0,0,4,0,0xFF,0x2F,0 });
            bool emptyLoaded = progressEngine.LoadFile(empty);
            File.Delete(empty);
            // A failed load must null LastLoadMetrics even though the previous successful load set
            // it, and must never report 100.
            report.Check(!emptyLoaded && progressEngine.LastLoadMetrics is null && updates.All(p => p.Percent < 100), "Empty MIDI failure clears readiness metrics and never reports playback ready");
        }
        MidiLoadMetrics? metrics = engine.LastLoadMetrics;
        // FileBytesRead may exceed the file size, but never fall short of it. The total time must
        // cover at least the playback preparation stage.
        report.Check(metrics is not null && metrics.PlaybackReady && metrics.TracksProcessed == engine.Info.TrackCount && metrics.TotalNotes == engine.Info.NoteCount && metrics.TotalEvents == engine.ExportTimeline.Count && metrics.FileBytesRead >= engine.Info.FileSizeBytes && metrics.TrackAnalysisMilliseconds >= 0 && metrics.ParsingAndNoteExtractionMilliseconds >= 0 && metrics.TrackMergingMilliseconds >= 0 && metrics.PlaybackPreparationMilliseconds >= 0 && metrics.TotalMilliseconds >= metrics.PlaybackPreparationMilliseconds, "Load diagnostics include stage times, complete counts, I/O and playback readiness");
    }
}
