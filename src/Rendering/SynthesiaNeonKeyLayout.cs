/*
 * Builds normalized horizontal positions and widths for a piano-style keyboard. One block of keys
 * is laid out in white-key units and scaled into 0..1, or into 1/n of that range for each copy
 * when the block is repeated. Lookups then map a display pitch back to its block position and to
 * its source note.
 */
using System;

namespace TORLARIA.Core.MidiX.Rendering;

/// <summary>Normalized key positions and widths for the Synthesia-style keyboard; the source layout can be repeated in blocks across the display, and black keys may be shifted by per-key offsets.</summary>
internal sealed class SynthesiaNeonKeyLayout
{
    private readonly int _sourceNoteCount;
    private readonly int _sourceBlockSize;
    private readonly bool _duplicateSourceLayout;

    internal int DisplayKeyCount { get; }
    internal float[] X { get; }
    internal float[] Width { get; }

    internal SynthesiaNeonKeyLayout(int displayKeyCount, int sourceNoteCount, int sourceBlockSize,
        bool duplicateSourceLayout, int duplicateCount, float blackWidthRatio = .6f,
        ReadOnlySpan<float> blackKeyOffsets = default)
    {
        DisplayKeyCount = Math.Max(1, displayKeyCount);
        _sourceNoteCount = Math.Max(1, sourceNoteCount);
        _sourceBlockSize = Math.Clamp(sourceBlockSize, 1, DisplayKeyCount);
        _duplicateSourceLayout = duplicateSourceLayout;
        X = new float[DisplayKeyCount];
        Width = new float[DisplayKeyCount];
        // Non-finite ratios fall back to .6, and other ratios are kept within .1 to .9.
        blackWidthRatio = float.IsFinite(blackWidthRatio) ? Math.Clamp(blackWidthRatio, .1f, .9f) : .6f;
        int blockSize = duplicateSourceLayout ? _sourceBlockSize : DisplayKeyCount;
        int white = 0;
        double minWorld = double.MaxValue;
        double maxWorld = double.MinValue;
        var worldX = new double[blockSize];
        var widths = new double[blockSize];
        for (int pitch = 0; pitch < blockSize; pitch++)
        {
            bool black = IsBlack(pitch);
            double width = black ? blackWidthRatio : 1;
            // Each black key is centred on the boundary before the next white key, so with the
            // default ratio pitch 1 spans 0.7 to 1.3 units. A 12-key block spans 7 units, which
            // gives pitch 0 an X of 0 and a width of 1/7, halved again when two copies are drawn.
            double x = black ? white - width / 2 : white;
            // Offsets are applied only when exactly five are given, one for each black key in the
            // octave, in pitch order 1, 3, 6, 8, 10.
            if (black && blackKeyOffsets.Length == 5)
            {
                int offsetIndex = (pitch % 12) switch { 1 => 0, 3 => 1, 6 => 2, 8 => 3, _ => 4 };
                x += blackKeyOffsets[offsetIndex];
            }
            if (!black) white++;
            worldX[pitch] = x;
            widths[pitch] = width;
            minWorld = Math.Min(minWorld, x);
            maxWorld = Math.Max(maxWorld, x + width);
        }
        // The span is never zero, because pitch 0 is always a white key of width 1.
        double span = maxWorld - minWorld;
        int blocks = duplicateSourceLayout ? Math.Max(1, duplicateCount) : 1;
        double blockFraction = 1d / blocks;
        for (int block = 0; block < blocks; block++)
        {
            for (int pitch = 0; pitch < blockSize; pitch++)
            {
                int displayPitch = block * blockSize + pitch;
                // Copies that would run past the display key count are cut off.
                if (displayPitch >= DisplayKeyCount) break;
                X[displayPitch] = (float)(block * blockFraction + (worldX[pitch] - minWorld) / span * blockFraction);
                Width[displayPitch] = (float)(widths[pitch] / span * blockFraction);
            }
        }
    }

    internal int GeometryPitch(int displayPitch)
        => _duplicateSourceLayout ? displayPitch % _sourceBlockSize : displayPitch;

    /// <summary>
    /// With a repeated 12-key block and 10 source notes, display pitch 25 maps to 1, while 22 maps
    /// to 10 and so returns -1.
    /// </summary>
    internal int SourcePitch(int displayPitch)
    {
        if ((uint)displayPitch >= (uint)DisplayKeyCount) return -1;
        int pitch = GeometryPitch(displayPitch);
        // Display pitches with no source note give -1.
        return pitch >= _sourceNoteCount || (_duplicateSourceLayout && pitch >= _sourceBlockSize)
            ? -1
            : pitch;
    }
    /// <summary>
    /// Negative pitches leave a negative remainder and count as white.
    /// </summary>
    internal static bool IsBlack(int pitch) => pitch % 12 is 1 or 3 or 6 or 8 or 10;
}
