/*
 * Turns tempo and time-signature changes into piecewise-linear maps between microseconds and
 * quarter-note positions, then lists beat and bar grid lines for a time window. The constructor
 * must build the tempo segments first, because each signature segment takes its quarter position
 * from QuarterAt. FillGrid walks the signature segments that cover the window, steps through whole
 * beats and converts each beat back to a time.
 */
using System;
using System.Collections.Generic;
using TORLARIA.Core.MidiX.Engine;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>A grid line at an absolute time in microseconds, flagged when it starts a bar.</summary>
internal readonly record struct NeonGridLine(long TimeUs, bool IsBar);

internal sealed class SynthesiaNeonTimeline
{
    /// <summary>
    /// The cap applies to each FillGrid call, summed across all segments.
    /// </summary>
    private const int MaximumGridLines = 256;
    private readonly TempoSegment[] _tempos;
    private readonly SignatureSegment[] _signatures;

    private readonly record struct TempoSegment(long TimeUs, double Quarter, double UsPerQuarter);
    private readonly record struct SignatureSegment(long TimeUs, double Quarter, int Numerator, double QuartersPerBeat);

    internal SynthesiaNeonTimeline(MidiEngine engine)
        : this(engine.ExportTempoPoints, engine.TimeSignatures) { }

    internal SynthesiaNeonTimeline(IReadOnlyList<MidiTempoPoint> tempos, IReadOnlyList<MidiTimeSignature> signatures)
    {
        // Until the first tempo point, the tempo is 500000 microseconds per quarter, which is 120
        // BPM by the conversion below.
        var tempoSegments = new List<TempoSegment>(tempos.Count + 1) { new(0, 0, 500000) };
        foreach (var point in tempos)
        {
            // Negative times, non-finite or non-positive tempos, and points earlier than the last
            // kept one are skipped; a point at the same time replaces the previous segment.
            if (point.TimeUs < 0 || !double.IsFinite(point.Bpm) || point.Bpm <= 0) continue;
            var previous = tempoSegments[^1];
            if (point.TimeUs < previous.TimeUs) continue;
            // The quarter position is accumulated from the previous segment: a 60 BPM point at
            // 1,000,000 us gets quarter 2 and 1,000,000 us per quarter.
            double quarter = previous.Quarter + (point.TimeUs - previous.TimeUs) / previous.UsPerQuarter;
            var segment = new TempoSegment(point.TimeUs, quarter, 60000000.0 / point.Bpm);
            if (point.TimeUs == previous.TimeUs) tempoSegments[^1] = segment;
            else tempoSegments.Add(segment);
        }
        _tempos = [.. tempoSegments];

        var signatureSegments = new List<SignatureSegment>(signatures.Count + 1) { new(0, 0, 4, 1) };
        foreach (var point in signatures)
        {
            if (point.TimeUs < 0 || point.Numerator <= 0 || point.Denominator <= 0) continue;
            var previous = signatureSegments[^1];
            if (point.TimeUs < previous.TimeUs) continue;
            // QuartersPerBeat is 4 divided by the denominator, so 6/8 gives 0.5.
            var segment = new SignatureSegment(point.TimeUs, QuarterAt(point.TimeUs), point.Numerator, 4.0 / point.Denominator);
            if (point.TimeUs == previous.TimeUs) signatureSegments[^1] = segment;
            else signatureSegments.Add(segment);
        }
        _signatures = [.. signatureSegments];
    }

    internal void FillGrid(long fromUs, long toUs, List<NeonGridLine> lines)
    {
        lines.Clear();
        fromUs = Math.Max(0, fromUs);
        if (toUs <= fromUs) return;
        for (int signatureIndex = FindSignature(fromUs); signatureIndex < _signatures.Length && lines.Count < MaximumGridLines; signatureIndex++)
        {
            var signature = _signatures[signatureIndex];
            long segmentStart = Math.Max(fromUs, signature.TimeUs);
            long segmentEnd = signatureIndex + 1 < _signatures.Length ? Math.Min(toUs, _signatures[signatureIndex + 1].TimeUs) : toUs;
            if (segmentStart >= toUs) break;
            if (segmentEnd <= segmentStart) continue;
            // Gives the first whole beat at or after the segment start, counted from the signature
            // start; the epsilon keeps a beat lying exactly on the start from moving to the next
            // beat through rounding.
            double firstSlot = Math.Ceiling((QuarterAt(segmentStart) - signature.Quarter) / signature.QuartersPerBeat - 1e-9);
            double slotCount = (QuarterAt(segmentEnd) - QuarterAt(segmentStart)) / signature.QuartersPerBeat;
            // When a segment holds more beats than the cap, beats are thinned, and the step is
            // rounded up to whole bars so every line drawn is a bar line. In 4/4 with 1100 beats,
            // step 5 becomes 8, which draws one line every two bars.
            double step = Math.Max(1, Math.Ceiling(slotCount / MaximumGridLines));
            if (step > 1)
            {
                step = Math.Ceiling(step / signature.Numerator) * signature.Numerator;
                firstSlot = Math.Ceiling(firstSlot / step) * step;
            }
            for (double slot = firstSlot; lines.Count < MaximumGridLines; slot += step)
            {
                double next = slot + step;
                // Stops once adding the step no longer changes a very large slot value.
                if (next <= slot) break;
                long time = TimeAtQuarter(signature.Quarter + slot * signature.QuartersPerBeat);
                if (time >= segmentEnd) break;
                if (time < segmentStart) continue;
                // Drops a line that has the same time as the previous one, as can happen at a
                // segment boundary.
                if (lines.Count > 0 && lines[^1].TimeUs == time) continue;
                bool bar = Math.Abs(slot % signature.Numerator) < 1e-8;
                lines.Add(new(time, bar));
            }
        }
    }

    /// <summary>
    /// Finds the last tempo segment that starts at or before the time and extends it linearly.
    /// </summary>
    private double QuarterAt(long timeUs)
    {
        int lo = 0, hi = _tempos.Length;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (_tempos[mid].TimeUs <= timeUs) lo = mid + 1; else hi = mid; }
        var segment = _tempos[Math.Max(0, lo - 1)];
        return segment.Quarter + (timeUs - segment.TimeUs) / segment.UsPerQuarter;
    }

    private long TimeAtQuarter(double quarter)
    {
        int lo = 0, hi = _tempos.Length;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (_tempos[mid].Quarter <= quarter) lo = mid + 1; else hi = mid; }
        var segment = _tempos[Math.Max(0, lo - 1)];
        double time = segment.TimeUs + (quarter - segment.Quarter) * segment.UsPerQuarter;
        // Clamps the result to 0..long.MaxValue; non-finite results become long.MaxValue, which
        // the grid loop treats as past the segment end.
        return double.IsFinite(time) ? time >= long.MaxValue ? long.MaxValue : time <= 0 ? 0 : (long)Math.Round(time) : long.MaxValue;
    }

    /// <summary>
    /// The initial segment at 0 means times before any change still map to index 0.
    /// </summary>
    private int FindSignature(long timeUs)
    {
        int lo = 0, hi = _signatures.Length;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (_signatures[mid].TimeUs <= timeUs) lo = mid + 1; else hi = mid; }
        return Math.Max(0, lo - 1);
    }
}
