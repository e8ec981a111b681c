/*
 * The result is measured from centers[sourceNote], so zero means the note stays on its own key,
 * and the bend is read in note steps, one semitone per array index.
 */
using System;

namespace TORLARIA.Core.MidiX.Rendering;

// Returns how far a pitch bend moves a note's keyboard centerline, interpolating
// between key centers and extrapolating past the outermost keys.
internal static class MidiPitchLayout
{
    internal static double BendOffset(
        ReadOnlySpan<double> centers,
        int sourceNote,
        double semitones)
    {
        // With fewer than two centers there is no spacing to extrapolate from, so that case, a
        // note outside the table, a zero bend and a NaN or infinite bend all give no shift.
        if (centers.Length < 2 || sourceNote < 0 || sourceNote >= centers.Length ||
            semitones == 0 || !double.IsFinite(semitones))
        {
            return 0;
        }

        double sourcePosition = sourceNote + semitones;
        int lastNote = centers.Length - 1;
        double bentCenter;

        if (sourcePosition < 0)
        {
            // Below the first key the spacing of the first two centers continues; with centers 10
            // and 20, note 0 bent by -2 lands at 10 + (-2)(10) = -10.
            bentCenter = centers[0] +
                         sourcePosition * (centers[1] - centers[0]);
        }
        else if (sourcePosition > lastNote)
        {
            bentCenter = centers[lastNote] +
                         (sourcePosition - lastNote) *
                         (centers[lastNote] - centers[lastNote - 1]);
        }
        else
        {
            // A fractional position blends its two neighbouring centers; Math.Min only applies
            // when the position equals lastNote exactly, where mix is zero.
            int lower = (int)Math.Floor(sourcePosition);
            double mix = sourcePosition - lower;
            bentCenter = centers[lower] +
                         (centers[Math.Min(lower + 1, lastNote)] - centers[lower]) * mix;
        }

        return bentCenter - centers[sourceNote];
    }
}
